/*
 * Converts each PDF in a list into either a folder of numbered page images or one watermarked PDF,
 * and records the outcome of each file in a BatchReport. Run drives the loop. WindowsPdf reaches
 * the Windows.Data.Pdf renderer through reflection: it opens a document once, then renders pages
 * one at a time into streams the caller supplies. The token is checked between files and pages and
 * inside each blocking WinRT wait. Cancelling ends the batch and keeps partial results.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace BriveNix {
    internal static class PdfImages {
        /// <summary>
        /// Reports problems in the returned BatchReport instead of throwing. Each source's item is
        /// added before work starts and stays Failed until a page or the watermark file succeeds.
        /// </summary>
        public static BatchReport Run(string[] paths, string output, ImageOutput format,
                                       int dpi, Action<string> progress, CancellationToken token,
                                       WatermarkOptions watermark=null) {
            var report=new BatchReport { Directory=output };
            PdfEngine engine;
            // The WindowsPdf constructor throws if any WinRT type or AsTask overload cannot be
            // resolved; pdfium through DocnetPdf then takes its place.
            try { engine=new WindowsPdf(); }
            catch { try { engine=new DocnetPdf(); } catch { report.Errors.Add("当前 Windows 的 PDF 渲染组件不可用。"); report.Items.Add(new BatchItem { Source="PDF 处理",Place=BatchPlace.Failed,Message=report.Errors[0] }); return report; } }
            for(int i=0;i<paths.Length;i++){
                if(token.IsCancellationRequested){report.Cancelled=true;break;}
                string name=Path.GetFileName(paths[i]);
                string stage=null;
                var item=new BatchItem { Source=paths[i],Place=BatchPlace.Failed };
                report.Items.Add(item);
                try {
                    progress(i+1+" / "+paths.Length+"  打开 "+name);
                    item.Before=FileStamp.Read(paths[i]);
                    object doc=engine.Open(paths[i],token);
                    int pages=engine.PageCount(doc);
                    if(pages==0) throw new InvalidDataException("PDF 没有可导出的页面。");
                    // Writes one PDF instead of an image folder. The finally still runs on
                    // continue, but does nothing because stage is null.
                    if(watermark!=null) {
                        WriteWatermark(engine,doc,pages,output,item,watermark,dpi,message=>progress(name+" · "+message),token);
                        report.Files++;
                        continue;
                    }
                    // Pages go into a new folder named after the source that does not collide with
                    // existing ones. stage keeps its path so the finally can remove it if it stays
                    // empty.
                    string guard=BatchOutput.UniquePath(output,Path.GetFileNameWithoutExtension(paths[i]),"");
                    stage=guard;
                    Directory.CreateDirectory(guard);
                    for(int page=0;page<pages;page++){
                        token.ThrowIfCancellationRequested();
                        progress(i+1+" / "+paths.Length+"  "+name+" · "+(page+1)+" / "+pages+" 页");
                        // Zero-pads the page number to three digits, or to the page total's digit
                        // count if that is larger, so names sort in order. With 12 pages the names
                        // start 第 001 页; with 1200 pages, 第 0001 页.
                        string file=Path.Combine(guard,"第 "+(page+1).ToString("D"+Math.Max(3,pages.ToString().Length))+" 页"+ImageTools.Extension(format));
                        int currentPage=page;
                        // A failed page is logged and later pages still render. Cancellation is
                        // rethrown so it ends the batch instead of counting as a page error.
                        try {
                            BatchOutput.Write(file,stream=>engine.Render(doc,currentPage,format,dpi,stream,token),token);
                            report.Files++; item.Pages++;
                            item.Place=BatchPlace.Written;
                            item.Message="已导出 "+item.Pages+" / "+pages+" 页";
                        } catch(OperationCanceledException){ throw; }
                        catch(Exception ex) {
                            item.Message="第 "+(page+1)+" 页处理失败："+ex.Message;
                            report.Errors.Add(name+" · "+item.Message);
                        }
                    }
                } catch(OperationCanceledException) {
                    report.Cancelled=true;
                    // A file cancelled partway through counts as Written if any page reached disk,
                    // and as Unchanged otherwise.
                    item.Place=item.Pages>0?BatchPlace.Written:BatchPlace.Unchanged;
                    item.Message="已取消，导出 "+item.Pages+" 页";
                    break;
                } catch(Exception ex) { item.Message=ex.Message; report.Errors.Add(name+"  "+ex.Message); }
                finally {
                    // The non-recursive delete succeeds only on an empty folder, so the folder is
                    // removed only when no page was written. The IOException raised for a
                    // non-empty folder is expected.
                    if(stage!=null) try { Directory.Delete(stage,false); } catch(IOException) {} catch(UnauthorizedAccessException) {}
                }
            }
            return report;
        }
        static void WriteWatermark(PdfEngine engine,object doc,int pages,string output,BatchItem item,
                                   WatermarkOptions watermark,int dpi,Action<string> progress,CancellationToken token) {
            string destination=BatchOutput.UniquePath(output,Path.GetFileNameWithoutExtension(item.Source)+"_水印",".pdf");
            // An image watermark is loaded once and shared by every page. Non-image watermarks
            // pass null.
            using(Bitmap mark=watermark.IsImage?ImageTools.Load(watermark.ImagePath):null)
                BatchOutput.Write(destination,stream=>ImagePdfWriter.Write(pages,stream,page=>{
                    using(var bitmapStream=new MemoryStream()) {
                        // Each page is rendered to PNG in memory. The returned size, in points,
                        // sizes the PDF page.
                        SizeF pageSize=engine.Render(doc,page,ImageOutput.Png,dpi,bitmapStream,token);
                        bitmapStream.Position=0;
                        using(var source=Image.FromStream(bitmapStream,false,true)) {
                            // ImagePdfWriter takes ownership of the returned bitmap. If applying
                            // the watermark fails, the bitmap is disposed here before the error
                            // propagates.
                            Bitmap rendered=ImageTools.Scale(source,source.Size);
                            try { ImageWatermark.Apply(rendered,mark,watermark,token); return Tuple.Create(rendered,pageSize); }
                            catch { rendered.Dispose(); throw; }
                        }
                    }
                }, message=>progress(message),token),token);
            // These are set only after Write returns, so a failure leaves the item Failed with
            // Run's message.
            item.Place=BatchPlace.Written; item.Pages=pages; item.Destination=destination;
            item.After=FileStamp.Read(destination); item.Message="已为 "+pages+" 页添加水印";
        }
        sealed class WindowsPdf : PdfEngine {
            readonly Type file=RuntimeType("Windows.Storage.StorageFile","Windows.Storage");
            readonly Type document=RuntimeType("Windows.Data.Pdf.PdfDocument","Windows.Data.Pdf");
            readonly Type page=RuntimeType("Windows.Data.Pdf.PdfPage","Windows.Data.Pdf");
            readonly Type options=RuntimeType("Windows.Data.Pdf.PdfPageRenderOptions","Windows.Data.Pdf");
            readonly Type memory=RuntimeType("Windows.Storage.Streams.InMemoryRandomAccessStream","Windows.Storage.Streams");
            readonly Type encoder=RuntimeType("Windows.Graphics.Imaging.BitmapEncoder","Windows.Graphics.Imaging");
            readonly MethodInfo asOperation;
            readonly MethodInfo asAction;
            readonly MethodInfo asStream;
            public WindowsPdf(){
                var extensions=Type.GetType("System.WindowsRuntimeSystemExtensions, System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",true).GetMethods().Where(m=>m.Name=="AsTask").ToArray();
                // Selects AsTask(IAsyncOperation<T>, CancellationToken) for awaiting results and
                // AsTask(IAsyncAction, CancellationToken) for rendering. First throws if either
                // overload is missing, which Run reports as the renderer being unavailable.
                asOperation=extensions.First(m=>m.IsGenericMethod && m.GetGenericArguments().Length==1&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType.Name.StartsWith("IAsyncOperation",StringComparison.Ordinal)&&m.GetParameters()[1].ParameterType==typeof(CancellationToken));
                asAction=extensions.First(m=>!m.IsGenericMethod&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType.Name=="IAsyncAction"&&m.GetParameters()[1].ParameterType==typeof(CancellationToken));
                asStream=Type.GetType("System.IO.WindowsRuntimeStreamExtensions, System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",true).GetMethods().First(m=>m.Name=="AsStreamForRead"&&m.GetParameters().Length==1);
            }
            public object Open(string path,CancellationToken token) {
                // StorageFile needs an absolute path. The file is resolved first and then loaded,
                // through the one-parameter overload, as a PdfDocument.
                object operation=Call(file.GetMethod("GetFileFromPathAsync"),null,Path.GetFullPath(path));
                object storage=Await(file,operation,token);
                MethodInfo load=document.GetMethods().First(m=>m.Name=="LoadFromFileAsync"&&m.GetParameters().Length==1);
                return Await(document,Call(load,null,storage),token);
            }
            /// <summary>
            /// PageCount is unsigned. checked turns a count above int.MaxValue into an
            /// OverflowException instead of a negative number.
            /// </summary>
            public int PageCount(object doc){ return checked((int)(uint)document.GetProperty("PageCount").GetValue(doc)); }
            public SizeF Render(object doc,int number,ImageOutput format,int dpi,Stream output,CancellationToken token){
                object rendered=Call(document.GetMethod("GetPage"),doc,(uint)number);
                try {
                    object size=page.GetProperty("Size").GetValue(rendered);
                    double width=Convert.ToDouble(size.GetType().GetProperty("Width").GetValue(size)),
                           height=Convert.ToDouble(size.GetType().GetProperty("Height").GetValue(size));
                    // The negated comparisons also reject NaN, which fails every comparison, as
                    // well as zero and negative sizes.
                    if(!(width>0)||!(height>0)||double.IsInfinity(width)||double.IsInfinity(height))
                        throw new InvalidDataException("PDF 页面尺寸无效。");
                    // The page size is in 96-per-inch units, so dpi/96 reaches the requested
                    // resolution, but the longer side is capped at 5000 pixels. An A4 page of
                    // about 794 x 1123 at 300 dpi gives min(3.125, 4.45) = 3.125, which is about
                    // 2480 x 3508 pixels. At 600 dpi the cap wins and the long side becomes 5000.
                    double scale=Math.Min(dpi/96d,5000/Math.Max(width,height));
                    object renderOptions=Activator.CreateInstance(options);
                    options.GetProperty("DestinationWidth").SetValue(renderOptions,(uint)Math.Max(1,Math.Round(width*scale)));
                    options.GetProperty("DestinationHeight").SetValue(renderOptions,(uint)Math.Max(1,Math.Round(height*scale)));
                    // Stops the system's high-contrast theme from recolouring the output.
                    options.GetProperty("IsIgnoringHighContrast").SetValue(renderOptions,true);
                    string encoderName=format==ImageOutput.Png?"PngEncoderId":"JpegEncoderId";
                    options.GetProperty("BitmapEncoderId").SetValue(renderOptions,encoder.GetProperty(encoderName).GetValue(null));
                    object stream=Activator.CreateInstance(memory);
                    try {
                        MethodInfo render=page.GetMethods().First(m=>m.Name=="RenderToStreamAsync"&&m.GetParameters().Length==2);
                        // Blocks until rendering finishes. The following check catches a
                        // cancellation that arrived after rendering completed.
                        var renderTask=(System.Threading.Tasks.Task)Call(asAction,null,Call(render,rendered,stream,renderOptions),token);
                        renderTask.GetAwaiter().GetResult();
                        token.ThrowIfCancellationRequested();
                        // Reads from offset zero, regardless of where rendering left the stream's
                        // position.
                        object input=Call(memory.GetMethod("GetInputStreamAt"),stream,0UL);
                        using(Stream copy=(Stream)Call(asStream,null,input)) copy.CopyTo(output);
                    } finally { Dispose(stream); }
                    // Multiplying by 0.75 converts 96-per-inch units to 72-per-inch points, so a
                    // width of 794 becomes about 595.
                    return new SizeF((float)(width*.75),(float)(height*.75));
                } finally { Dispose(rendered); }
            }
            /// <summary>
            /// Builds AsTask&lt;T&gt; for the given result type and blocks on it. Result is read
            /// reflectively because T is known only at run time.
            /// </summary>
            object Await(Type result,object operation,CancellationToken token){
                MethodInfo convert=asOperation.MakeGenericMethod(result);
                var task=(System.Threading.Tasks.Task)Call(convert,null,operation,token);
                task.GetAwaiter().GetResult();
                return task.GetType().GetProperty("Result").GetValue(task);
            }
            static Type RuntimeType(string type,string ns){ return Type.GetType(type+","+ns+",ContentType=WindowsRuntime",true); }
            /// <summary>
            /// Rethrows the inner exception with its original stack, so cancellation reaches Run's
            /// handlers as an OperationCanceledException. The bare throw that follows is never
            /// reached.
            /// </summary>
            static object Call(MethodInfo method,object target,params object[] args){
                try { return method.Invoke(target,args); }
                catch(TargetInvocationException ex) when(ex.InnerException!=null){ ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
            }
            /// <summary>
            /// Releases WinRT objects that expose IDisposable and leaves anything else alone.
            /// </summary>
            static void Dispose(object target){ IDisposable disposable=target as IDisposable; if(disposable!=null) disposable.Dispose(); }
        }
    }
}
