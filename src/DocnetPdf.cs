/*
 * Renders PDF pages through pdfium (the Docnet.Core package) where the Windows.Data.Pdf component
 * is not there, as under Mono. PdfImages reaches it through PdfEngine, the calls it makes on
 * WindowsPdf: the same page size in points and the same 5000-pixel cap on the longer side.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Docnet.Core;
using Docnet.Core.Models;

namespace BriveNix {
    internal interface PdfEngine {
        object Open(string path,CancellationToken token);
        int PageCount(object doc);
        SizeF Render(object doc,int number,ImageOutput format,int dpi,Stream output,CancellationToken token);
    }
    internal sealed class DocnetPdf : PdfEngine {
        // Touching the library loads pdfium, so a missing native library fails here as in WindowsPdf.
        readonly DocLib library=DocLib.Instance;
        // PdfImages calls PageCount right after Open, in the same try, so a file pdfium cannot read
        // is reported there.
        public object Open(string path,CancellationToken token) { return Path.GetFullPath(path); }
        public int PageCount(object doc) { using(var reader=library.GetDocReader((string)doc,new PageDimensions(1d))) return reader.GetPageCount(); }
        public SizeF Render(object doc,int number,ImageOutput format,int dpi,Stream output,CancellationToken token) {
            double width,height;
            using(var reader=library.GetDocReader((string)doc,new PageDimensions(1d)))
            using(var page=reader.GetPageReader(number)) { width=page.GetPageWidth(); height=page.GetPageHeight(); }
            if(!(width>0)||!(height>0)) throw new InvalidDataException("PDF 页面尺寸无效。");
            double scale=Math.Min(dpi/72d,5000/Math.Max(width,height));
            token.ThrowIfCancellationRequested();
            using(var reader=library.GetDocReader((string)doc,new PageDimensions(scale)))
            using(var page=reader.GetPageReader(number)) {
                int pixelWidth=page.GetPageWidth(),pixelHeight=page.GetPageHeight();
                byte[] pixels=page.GetImage();
                using(var bitmap=new Bitmap(pixelWidth,pixelHeight,PixelFormat.Format32bppArgb)) {
                    BitmapData data=bitmap.LockBits(new Rectangle(0,0,pixelWidth,pixelHeight),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
                    try { for(int row=0;row<pixelHeight;row++) Marshal.Copy(pixels,row*pixelWidth*4,data.Scan0+row*data.Stride,pixelWidth*4); }
                    finally { bitmap.UnlockBits(data); }
                    // pdfium leaves the paper transparent; the page is drawn on white like the Windows renderer's.
                    using(var flat=ImageTools.Flatten(bitmap))
                        ImageTools.Save(flat,output,format==ImageOutput.Png?ImageOutput.Png:ImageOutput.Jpeg,90);
                }
            }
            return new SizeF((float)width,(float)height);
        }
    }
}
