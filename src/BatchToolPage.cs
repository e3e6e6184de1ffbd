/*
 * Lets the user build a list of input files (images, or PDF files when the `pdf` flag is set),
 * pick an operation and its parameters, and run the whole list as one batch. Files arrive from the
 * file and folder dialogs, a background folder scan, or drag and drop, and each becomes a ListView
 * item whose Tag holds its full path. Start snapshots those paths and the current options, runs
 * PdfImages or ImageTools inside the shared BatchJob, and then swaps the editor for a
 * BatchResultsPage. The running, replacing and loadingInputs flags gate every control through
 * RefreshButtons, and the settings object restores and saves most field values.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows.Forms;
 namespace BriveNix;
 /// <summary>
 /// One instance serves either the image tools or the PDF tools, fixed by the constructor's `pdf`
 /// argument. Many members are built or used only in one of the two modes.
 /// </summary>
 internal sealed class BatchToolPage : UserControl {
 /// <summary>
 /// BytesPerMegabyte turns the target size in MB into bytes. DefaultQuality is passed as the
 /// quality for the convert, resize and watermark operations instead of the quality control's
 /// value. StatusHeight is the unscaled height of the status row once it has been opened.
 /// </summary>
 const long BytesPerMegabyte = 1024L * 1024; const int DefaultQuality = 80; const int StatusHeight = 30;
 /// <summary>
 /// ModeRow, NoticeRow and PresetsRow are row indices in resizeFields and must match the order of
 /// rows added in BuildResizeFields: width 0, height 1, mode 2, notice 3, save 4, presets 5.
 /// OperationNames is indexed by the ImageOperation value cast from the loop counter, so its order
 /// must follow that enum.
 /// </summary>
 const int ModeRow = 2,NoticeRow=3,PresetsRow=5; static readonly string[] OperationNames={"图片压缩","格式切换","修改尺寸","添加水印","合并为图片","合并为 PDF"};
 /// <summary>
 /// outputSetting is the settings key for the output folder. It is "pdf.output" or "images.output",
 /// so the two modes remember separate folders.
 /// </summary>
 readonly bool pdf;readonly BatchJob jobs;readonly WorkbenchSettings settings;readonly string outputSetting;
 /// <summary>
 /// output is the current output folder. It stays null until the restore callback or
 /// SetOutputFolder assigns it, and Start asks for a folder when it is empty.
 /// </summary>
 ImageOperation selectedOperation;bool pdfWatermark;BatchReport currentReport;string output; readonly FlowLayoutPanel fields=new FlowLayoutPanel();readonly Control editor;readonly BatchResultsPage results;
 /// <summary>
 /// Each item's Tag holds the normalized full path, used for de-duplication in AddFiles and read
 /// back by Start and SampleWatermarkColor.
 /// </summary>
 readonly ListView files=new ListView{View=View.Details,FullRowSelect=true,HideSelection=false,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,AllowDrop=true,ShowItemToolTips=true,Tag=Theme.Role.Surface,AccessibleName="待处理文件"};
 /// <summary>
 /// In image mode format's SelectedIndex is cast straight to ImageOutput. In PDF mode
 /// ConfigureFields removes the third entry, so the indices there refer to the shortened list.
 /// </summary>
 readonly ComboBox format=Choice("JPG","PNG","BMP"); readonly NumericUpDown quality=Theme.Number(10,100,80,0);
 /// <summary>
 /// resolution's SelectedIndex indexes the array {96,144,200,300} in Start, so both lists must keep
 /// the same length and order.
 /// </summary>
 readonly ComboBox arrangement=Choice("纵向拼接","横向拼接");readonly NumericUpDown gap=Theme.Number(0,500,0,0);readonly ComboBox resolution=Choice("96 DPI","144 DPI","200 DPI","300 DPI");
 /// <summary>
 /// Each of the three flags makes RefreshButtons treat the page as not idle. loadingInputs covers a
 /// folder scan, running covers a batch and replacing covers the replace-originals job.
 /// </summary>
 bool running,replacing,loadingInputs;readonly Label hint=LabelFor("",9,Theme.Role.Note);readonly Label outputPath=LabelFor("尚未选择输出文件夹",9,Theme.Role.Note);
 readonly Label info=LabelFor("就绪",9,Theme.Role.Note);readonly Button add=Theme.Button("添加文件",false,90),addFolder=Theme.Button("添加文件夹",false,96),clearImages=Theme.Button("清空全部图片",false,112),remove=Theme.Button("移除",false,65),up=Theme.Button("上移",false,62),down=Theme.Button("下移",false,62);
 readonly Button chooseOutput=Theme.Button("输出文件夹",false,102),openOutput=Theme.Button("打开目录",false,86),execute=Theme.Button("开始处理",true,96),cancel=Theme.Button("取消任务",false,90);
 /// <summary>
 /// rows maps each parameter control to the container RefreshFields shows or hides. AddField maps a
 /// control to its labelled row, and AddWideField maps a control to itself.
 /// </summary>
 readonly Dictionary<Control,Control> rows=new Dictionary<Control,Control>();readonly Button[] operationButtons=new Button[OperationNames.Length];readonly Button[] pdfOperationButtons=new Button[2];readonly Button[] formatButtons=new Button[FormatNames.Length];
 ImageOutput conversionFormat=ImageOutput.Png;
 /// <summary>
 /// FormatNames and FormatTargets are parallel arrays: index i gives both the label and the
 /// ImageOutput of the i-th conversion button. "JPEG" and "JPG" are separate entries with separate
 /// targets.
 /// </summary>
 int runNumber;Control formatPicker;static readonly string[] FormatNames={"PNG","JPEG","JPG","WebP","TIFF","AVIF","BMP","GIF","ICO"};
 static readonly ImageOutput[] FormatTargets={ImageOutput.Png,ImageOutput.JpegLong,ImageOutput.Jpeg,ImageOutput.WebP,ImageOutput.Tiff,ImageOutput.Avif,ImageOutput.Bmp,ImageOutput.Gif,ImageOutput.Ico};
 /// <summary>
 /// The slider and the quality NumericUpDown mirror each other through handlers added in
 /// ConfigureFields. Start reads the NumericUpDown.
 /// </summary>
 readonly ThemeSlider qualitySlider=new ThemeSlider(80,10,100){AccessibleName="压缩质量滑块",Tag=Theme.Role.Surface};
 SliderValueEditor qualityEditor;
 readonly Label maximumQuality=LabelFor("100",8.5f,Theme.Role.Note),qualityNote=LabelFor("数值越高，JPG 文件通常越大。",9,Theme.Role.Note);
 readonly NumericTextBox targetSize=new NumericTextBox(false);readonly Label fileCount=LabelFor("0 个文件",9,Theme.Role.Note),parameterTitle=LabelFor("压缩质量",13,Theme.Role.Surface);
 /// <summary>
 /// resultOpened becomes true once ShowResult has run and opens the status row. Clearing the list
 /// sets it back to false.
 /// </summary>
 TableLayoutPanel imageWorkspace;Panel fileListArea;ImageDropZone dropZone;Control qualityDivider;bool resultOpened;
 readonly NumericTextBox resizeWidth=new NumericTextBox(true),resizeHeight=new NumericTextBox(true);
 /// <summary>
 /// resizePresets holds the saved sizes, newest first, and resizePresetList is rebuilt from it by
 /// RebuildResizePresets.
 /// </summary>
 readonly ResizeModePicker resizeMode=new ResizeModePicker();readonly List<ImageResize> resizePresets=new List<ImageResize>();readonly TableLayoutPanel resizePresetList=Grid(1,1);
 readonly Label resizeNotice=LabelFor("",9,Theme.Role.Note);readonly Button saveResizePreset=Theme.Button("保存为常用尺寸",false);
 readonly TableLayoutPanel resizeFields=Grid(1,6);
 /// <summary>
 /// imageMark selects the watermark kind. markTypes[0] is the text button and markTypes[1] is the
 /// image button, matching SelectMarkType(false/true).
 /// </summary>
 bool imageMark;readonly Button[] markTypes={Theme.Button("文本水印",true),Theme.Button("图片水印",false)};readonly TextBox markText=new TextBox{MaxLength=80};
 readonly Button chooseMark=Theme.Button("选择水印图片",false);readonly MarkColorButton markSwatch=new MarkColorButton();
 readonly Button sampleMarkColor=Theme.Button("取色",false);readonly NumericUpDown markFont=Theme.Number(1,WatermarkOptions.MaxFontSize,WatermarkOptions.DefaultFontSize,0);readonly NumericUpDown markMargin=Theme.Number(0,WatermarkOptions.MaxMargin,WatermarkOptions.DefaultMargin,0);
 readonly NumericUpDown markAngle=Theme.Number(-180,180,0,0),markOpacity=Theme.Number(0,100,WatermarkOptions.DefaultOpacity,0);readonly WatermarkAngleDial angleDial=new WatermarkAngleDial{Tag=Theme.Role.Surface};
 readonly ThemeSlider opacitySlider=new ThemeSlider(WatermarkOptions.DefaultOpacity,0,100){Tag=Theme.Role.Surface};readonly ThemeCheckBox tileMark=new ThemeCheckBox("平铺水印"){Tag=Theme.Role.Surface};
 /// <summary>
 /// markPositions is filled in the same order as the static MarkPositions array, so index i in one
 /// matches index i in the other.
 /// </summary>
 readonly Button saveMarkPreset=Theme.Button("保存为常用",false);readonly Button[] markPositions=new Button[MarkPositions.Length];readonly TableLayoutPanel markFields=Grid(1,11),markPresets=Grid(1,1);
 /// <summary>
 /// watermark is the chosen watermark image path, and an empty string means none. pickingColor
 /// blocks a second color-sampling session while one is loading or open.
 /// </summary>
 readonly List<WatermarkOptions> savedMarks=new List<WatermarkOptions>();WatermarkPosition markPosition;string watermark="";Color markColor=Color.White;bool pickingColor;
 /// <summary>
 /// True while any background work is in progress. The PDF operation buttons check it before
 /// switching.
 /// </summary>
 public bool IsBusy=>running||replacing||loadingInputs;

 /// <summary>
 /// The order matters. ConfigureFields fills `fields` before BuildBatchLayout places it.
 /// imageWorkspace must exist before it becomes `editor`. RefreshButtons needs fileListArea and
 /// dropZone, so it runs only after the layout is built.
 /// </summary>
 public BatchToolPage(bool pdf,BatchJob jobs,WorkbenchSettings settings){this.pdf=pdf;this.jobs=jobs;this.settings=settings;outputSetting=pdf?"pdf.output":"images.output";
     Dock=DockStyle.Fill;Tag=Theme.Role.WorkArea;Padding=Padding.Empty;SuspendLayout();
     fields.Dock=DockStyle.Fill;fields.FlowDirection=FlowDirection.TopDown;fields.WrapContents=false;fields.AutoScroll=true;fields.Padding=new Padding(16,10,16,10);fields.Margin=Padding.Empty;
     ConfigureFields();add.Text=pdf?"添加 PDF":"添加图片";clearImages.Text=pdf?"清空全部 PDF":"清空全部图片";add.Width=addFolder.Width;BuildBatchLayout();editor=imageWorkspace;
     // The results page is added to the same parent as the editor. PresentReport and
     // ContinueEditing switch between the two by showing one and hiding the other.
     results=new BatchResultsPage(!pdf){Visible=false};editor.Parent.Controls.Add(results);results.Continue+=ContinueEditing;
     results.Replace+=ReplaceOriginals;results.Reveal+=()=>{if(currentReport!=null)OpenDirectory(currentReport.Directory);};
     // Clearing is ignored while busy and also resets resultOpened, which closes the status row.
     // The remove handler copies SelectedItems into an array first, because removing items changes
     // the live selection collection it would otherwise be enumerating.
     add.Click+=(_,_)=>PickFiles();addFolder.Click+=(_,_)=>PickFolder();clearImages.Click+=(_,_)=>{if(running||loadingInputs||replacing)return;files.Items.Clear();info.Text="就绪";resultOpened=false;RefreshButtons();};remove.Click+=(_,_)=>{foreach(ListViewItem item in files.SelectedItems.Cast<ListViewItem>().ToArray())files.Items.Remove(item);RefreshButtons();};
     up.Click+=(_,_)=>MoveSelected(-1);down.Click+=(_,_)=>MoveSelected(1);chooseOutput.Click+=(_,_)=>PickOutput();
     // Cancel disables itself at once. The progress callback in Start checks cancel.Enabled, so
     // progress text still arriving cannot overwrite the cancelling message.
     openOutput.Click+=(_,_)=>OpenDirectory(output);execute.Click+=(_,_)=>Start();cancel.Click+=(_,_)=>{jobs.Cancel();cancel.Enabled=false;info.Text="正在取消…";};
     files.SelectedIndexChanged+=(_,_)=>RefreshButtons();format.SelectedIndexChanged+=(_,_)=>RefreshFields();ConfigurePersistence();RefreshFields();RefreshButtons();ResumeLayout(true);}
 /// <summary>
 /// Callbacks passed to RestoreWith set fields from stored values. When no output folder is stored,
 /// BatchFiles.Downloads() supplies the default. The PDF branch returns early, so the image-only
 /// bindings below are never made in PDF mode.
 /// </summary>
 void ConfigurePersistence(){settings.RestoreWith(()=>{output=settings.Read(outputSetting,"");if(string.IsNullOrWhiteSpace(output))output=BatchFiles.Downloads();outputPath.Text=output;RefreshButtons();});
     if(pdf){settings.Bind("pdf.format",format);settings.Bind("pdf.resolution",resolution);ConfigureWatermarkPersistence();settings.RestoreWith(()=>ApplyPdfOperation(settings.ReadBool("pdf.watermark")));return;}
     // Before the saved target size is parsed the text is trimmed, and Commit is called so the box
     // settles the restored text. The TextChanged handler then saves ValueText rather than the raw
     // text.
     settings.Bind("images.quality",quality);settings.RestoreWith(()=>{targetSize.Text=settings.Read("images.target_mb","").Trim();targetSize.Commit();});
     targetSize.TextChanged+=(_,_)=>settings.Set("images.target_mb",targetSize.ValueText);
     ConfigureResizePersistence();ConfigureWatermarkPersistence();settings.Bind("images.merge_arrangement",arrangement);settings.Bind("images.merge_gap",gap);
     // Restoring the operation runs ApplyOperation, which also reloads that operation's saved
     // output-format index.
     settings.RestoreWith(()=>{ApplyOperation(settings.ReadEnum("images.operation",ImageOperation.Compress));ApplyConversionFormat(settings.ReadEnum("images.conversion_format",ImageOutput.Png));});
     // The output format is stored per operation: OperationFormatKey is built from
     // selectedOperation at the moment the choice is committed.
     format.SelectionChangeCommitted+=(_,_)=>settings.Set(OperationFormatKey,format.SelectedIndex);}
 /// <summary>
 /// Every combo box is a non-editable drop-down that starts on its first item, so SelectedIndex is
 /// never -1 unless items are removed.
 /// </summary>
 static ComboBox Choice(params string[] names){var c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,IntegralHeight=true};c.Items.AddRange(names);c.SelectedIndex=0;return c;}
 /// <summary>
 /// The font size is multiplied by Theme.UiScaleFactor, and sizes of 11 and up become bold. For
 /// example, the 12-point heading is bold and the 9-point notes are regular.
 /// </summary>
 internal static Label LabelFor(string text,float size,Theme.Role role)=>new Label{Text=text,Dock=DockStyle.Fill,Font=new Font("Microsoft YaHei UI",size*Theme.UiScaleFactor,size>=11?FontStyle.Bold:FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Margin=Padding.Empty,Tag=role};
 /// <summary>
 /// Builds a 245×38 row with a fixed 99 px caption column and a fill column for the control. The
 /// row is recorded in `rows` so RefreshFields can hide it; adding the same control twice would
 /// throw from the dictionary.
 /// </summary>
 void AddField(string title,Control control){var row=new TableLayoutPanel{Width=245,Height=38,ColumnCount=2,RowCount=1,Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,99));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.RowStyles.Add(new RowStyle(SizeType.Percent,100));control.AccessibleName=title;control.Margin=new Padding(0,2,0,2);control.Anchor=AnchorStyles.Left|AnchorStyles.Right;row.Controls.Add(LabelFor(title,10,Theme.Role.Surface),0,0);row.Controls.Add(control,1,0);rows.Add(control,row);fields.Controls.Add(row);}
 /// <summary>
 /// PDF mode shows the format row only for page export and the watermark fields only for the
 /// watermark operation, then sets the hint to the matching explanation.
 /// </summary>
 void RefreshFields(){if(pdf){rows[format].Visible=!pdfWatermark;RefreshWatermarkFields(pdfWatermark);hint.Text=pdfWatermark?"每页加水印后另存为 PDF。输出页面为图片，文字无法选取。":"逐页导出，每份 PDF 单独建立文件夹。页面最长边最多 5000 px。";return;}
     // The jpg test is true for every operation except merge-to-image, where it checks whether
     // output format index 0 is selected. So the separate JPG quality row appears only when
     // merging to a JPG image. rows[maximumQuality] is the whole scale header, registered in
     // ConfigureFields, not the single label.
     var operation=selectedOperation;bool resize=operation==ImageOperation.Resize,watermark=operation==ImageOperation.Watermark,combine=operation==ImageOperation.CombineImage,pdfMerge=operation==ImageOperation.CombinePdf,convert=operation==ImageOperation.Convert;fields.SuspendLayout();bool compress=operation==ImageOperation.Compress;bool jpg=(combine?format.SelectedIndex:0)==0;rows[formatPicker].Visible=convert;rows[quality].Visible=combine&&jpg;rows[qualityEditor].Visible=compress;rows[maximumQuality].Visible=compress;rows[qualityNote].Visible=compress;rows[qualityDivider].Visible=compress;rows[targetSize].Visible=compress;rows[format].Visible=combine;RefreshResizeFields(resize);RefreshWatermarkFields(watermark);rows[arrangement].Visible=combine;rows[gap].Visible=combine;hint.Visible=combine||pdfMerge;if(combine||pdfMerge)hint.Text=pdfMerge?"按列表顺序，每张图片单独占一页，透明区域填白。":"按列表顺序拼为一张图。选中文件后可上移或下移。";fields.ResumeLayout(true);}
 /// <summary>
 /// idle is false while any of the three busy flags is set. Up and down need exactly one selected
 /// item, and the toolbar row and file list appear only when there are items.
 /// </summary>
 void RefreshButtons(){bool selected=files.SelectedItems.Count>0,items=files.Items.Count>0,idle=!running&&!loadingInputs&&!replacing;fileListArea.Visible=items;add.Enabled=addFolder.Enabled=chooseOutput.Enabled=idle;remove.Enabled=selected&&idle;up.Enabled=down.Enabled=files.SelectedItems.Count==1&&idle;execute.Enabled=items&&idle;openOutput.Enabled=!string.IsNullOrEmpty(output);cancel.Enabled=running;cancel.Visible=running;openOutput.Visible=items&&!string.IsNullOrEmpty(output);clearImages.Visible=items;clearImages.Enabled=items&&idle;
     foreach(var button in pdf?pdfOperationButtons:operationButtons)button.Enabled=idle;
     // Also updates layout and watermark actions, and disables the whole parameter panel while
     // busy, so no value can change mid-run.
     dropZone.FileButton.Enabled=dropZone.FolderButton.Enabled=idle;RefreshMarkActions();UpdateImageLayout();fields.Enabled=idle;}
 void PickFiles(){using var dialog=new OpenFileDialog{Title=pdf?"添加 PDF":"添加图片",Multiselect=true,Filter=pdf?"PDF 文件 (*.pdf)|*.pdf":"图片文件 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"};if(dialog.ShowDialog(this)==DialogResult.OK)AddFiles(dialog.FileNames);}
 void PickFolder(){using var dialog=new FolderBrowserDialog{Description="选择要导入的文件夹（含子文件夹）",ShowNewFolderButton=false};if(dialog.ShowDialog(this)==DialogResult.OK)ImportPaths(new[]{dialog.SelectedPath});}
 /// <summary>
 /// When none of the paths is an existing directory, the files are added directly on the UI thread.
 /// Otherwise BatchFiles.Scan runs on a worker thread, with loadingInputs set so buttons and drops
 /// are blocked until the finally block clears it.
 /// </summary>
 async void ImportPaths(string[] paths){if(paths==null||paths.Length==0||running||loadingInputs)return;if(paths.All(path=>!Directory.Exists(path))){AddFiles(paths);return;}loadingInputs=true;ShowResult("正在读取文件夹…");RefreshButtons();
     // The IsDisposed checks after the await stop the method from touching controls if the page
     // was closed while the scan ran.
     try{ImportList imported=await Task.Run(()=>BatchFiles.Scan(paths,pdf));if(IsDisposed)return;AddFiles(imported.Paths.ToArray());ShowResult(files.Items.Count+" 个文件待处理"+(imported.Skipped>0?" · 跳过 "+imported.Skipped+" 项":""));}
     catch(Exception ex){if(!IsDisposed)ShowResult("导入失败："+ex.Message);}finally{loadingInputs=false;if(!IsDisposed)RefreshButtons();}}
 /// <summary>
 /// Paths are compared case-insensitively against the existing list. A path that is not accepted
 /// for the current mode or does not exist adds one to `skipped`, while a duplicate is dropped
 /// silently without being counted.
 /// </summary>
 internal void AddFiles(string[] paths){if(paths==null||running)return;var existing=new HashSet<string>(files.Items.Cast<ListViewItem>().Select(i=>(string)i.Tag),StringComparer.OrdinalIgnoreCase);int skipped=0;files.BeginUpdate();try{foreach(string path in paths){if(!BatchFiles.Accepts(path,pdf)||!File.Exists(path)){skipped++;continue;}
         // Path.GetFullPath normalizes the path before the duplicate test. For example,
         // "a\..\x.png" and "X.PNG" from the same folder end up as one entry.
         string full=Path.GetFullPath(path);if(!existing.Add(full))continue;var item=new ListViewItem(Path.GetFileName(full)){Tag=full,ToolTipText=full};item.SubItems.Add(Path.GetDirectoryName(full));files.Items.Add(item);}}
     finally{files.EndUpdate();}var total=files.Items.Count+" 个文件待处理";if(skipped>0)ShowResult(total+" · "+skipped+" 个文件格式不支持或无法读取");else if(pdf)info.Text=total;RefreshButtons();}
 /// <summary>
 /// The bounds are checked against the count before removal, and the item is then reinserted at its
 /// old index plus delta. For example, with five items, the item at 2 moving down is removed and
 /// inserted at 3, which lands it after the item that was at 3. The last item moving down gives 5
 /// and is rejected.
 /// </summary>
 void MoveSelected(int delta){if(files.SelectedItems.Count!=1)return;var item=files.SelectedItems[0];int index=item.Index+delta;if(index<0||index>=files.Items.Count)return;files.Items.Remove(item);files.Items.Insert(index,item);item.Selected=true;item.Focused=true;item.EnsureVisible();}
 /// <summary>
 /// Returns false when the dialog is cancelled, so Start can abort without running.
 /// </summary>
 bool PickOutput(){using var dialog=new FolderBrowserDialog{Description="选择输出文件夹",SelectedPath=output??""};if(dialog.ShowDialog(this)!=DialogResult.OK)return false;SetOutputFolder(dialog.SelectedPath);return true;}
 void SetOutputFolder(string folder){output=folder;outputPath.Text=output;settings.Set(outputSetting,output);RefreshButtons();}
 /// <summary>
 /// The run is refused while the shared BatchJob reports Busy, so two batches never run through it
 /// at once.
 /// </summary>
 async void Start(){if(files.Items.Count==0||running||loadingInputs)return;if(jobs.Busy){ShowResult("已有批量任务在运行，请完成或取消后再开始。");return;}
     // ValidateChildren pushes any half-typed value in the child controls into its control before
     // it is read. The paths are copied into an array, so later edits to the list do not affect
     // this run.
     ValidateChildren();string[] documents=files.Items.Cast<ListViewItem>().Select(i=>(string)i.Tag).ToArray();ImageOperation operation=selectedOperation;bool converting=!pdf&&operation==ImageOperation.Convert;bool resizing=!pdf&&operation==ImageOperation.Resize;ImageResize resize=null;
     if(resizing&&!TryGetResize(out resize)){ShowResult("请填写至少一边的尺寸，可输入正整数像素或百分比，例如 800 或 50%。");return;}
     // A watermark is required only when the current mode's watermark operation is selected. It is
     // rejected before any output folder prompt when it has neither text nor an image.
     bool markEnabled=pdf?pdfWatermark:operation==ImageOperation.Watermark;WatermarkOptions mark=markEnabled?CurrentWatermark():null;
     if(mark!=null&&!mark.HasSource){ShowResult(mark.IsImage?"请先选择水印图片。":"请先填写水印文字。");return;}
     // The target size is taken in MB using the invariant culture. For example, 2.5 gives 2.5 ×
     // 1,048,576 = 2,621,440 bytes. Empty text leaves targetBytes null, and values outside
     // 0.01–1024 stop the run with focus on the box.
     if(string.IsNullOrEmpty(output)&&!PickOutput())return;string directory=output;long? targetBytes=null;if(!pdf&&operation==ImageOperation.Compress){targetSize.Commit();if(targetSize.Text.Length>0){decimal mb=decimal.Parse(targetSize.Text,CultureInfo.InvariantCulture);
         // When converting, the format comes from the conversion buttons; otherwise it is format's
         // SelectedIndex cast to ImageOutput. Quality is fixed at 80 for convert, resize and
         // watermark runs, and comes from the quality control otherwise. The DPI is looked up even
         // in image mode, where it goes unused.
         if(mb<0.01M||mb>1024M){ShowResult("目标文件大小须在 0.01 到 1024 MB 之间。");targetSize.Focus();return;}targetBytes=(long)(mb*BytesPerMegabyte);}}var options=new ImageOptions{Operation=operation,Format=(ImageOutput)(converting?(int)conversionFormat:format.SelectedIndex),Quality=converting||resizing||markEnabled?DefaultQuality:(int)quality.Value,Resize=resize,TargetBytes=targetBytes,Watermark=mark,Horizontal=arrangement.SelectedIndex==1,Gap=(int)gap.Value};int dpi=new[]{96,144,200,300}[resolution.SelectedIndex];
     // currentRun tags this run so a late progress callback from an earlier run is ignored.
     // reportProgress lets through at most one message per 90 ms: calls at 10 ms and 50 ms are
     // dropped, and one at 95 ms is sent and restarts the timer. Progress<T> created here posts
     // its callback back to the UI thread.
     int currentRun=++runNumber;var refresh=Stopwatch.StartNew();IProgress<string> progress=new Progress<string>(text=>{if(!IsDisposed&&running&&runNumber==currentRun&&cancel.Enabled)info.Text=text;});Action<string> reportProgress=text=>{if(refresh.ElapsedMilliseconds<90)return;refresh.Restart();progress.Report(text);};running=true;RefreshButtons();ShowResult("正在处理 "+documents.Length+" 个文件…");
     // Everything inside the lambda runs under jobs.Run with its cancellation token. The output
     // directory is created first. PDF runs write straight into it, while image runs get a folder
     // made by BatchFiles.CreateImageFolder.
     try{BatchReport report=await jobs.Run(token=>{Directory.CreateDirectory(directory);if(pdf)return PdfImages.Run(documents,directory,options.Format,dpi,reportProgress,token,mark);
      // OwnsOutputFolder marks the run folder as belonging to this report, and
      // DeleteEmptyRunFolder is then given the finished report.
      string folder=BatchFiles.CreateImageFolder(directory);var created=ImageTools.Run(documents,folder,options,reportProgress,token);created.OwnsOutputFolder=true;BatchFiles.DeleteEmptyRunFolder(created);return created;});
      if(IsDisposed)return;PresentReport(report);}
     catch(Exception ex){if(!IsDisposed){var failed=new BatchReport();failed.Errors.Add(ex.Message);failed.Items.Add(new BatchItem{Source="批量处理",Place=BatchPlace.Failed,Message=ex.Message});PresentReport(failed);}}finally{running=false;if(!IsDisposed)RefreshButtons();}}
 /// <summary>
 /// The folder is opened through the shell. If that fails, the error is shown in a message box
 /// instead of being thrown.
 /// </summary>
 void OpenDirectory(string directory){try{Process.Start(new ProcessStartInfo{FileName=directory,UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message,"无法打开输出文件夹",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// currentReport is kept so the Reveal and Replace handlers act on the report being shown.
 /// </summary>
 void PresentReport(BatchReport source){currentReport=source;results.Present(source,!pdf);results.Show();results.BringToFront();editor.Hide();}
 /// <summary>
 /// Returning to the editor is blocked while originals are being replaced, so the results view
 /// stays up until that job ends.
 /// </summary>
 void ContinueEditing(){if(replacing)return;results.Hide();editor.Show();editor.BringToFront();RefreshButtons();}
 /// <summary>
 /// Image mode only. The dialog states how many items have CanReplace set, and defaults to the
 /// second button (No), so pressing Enter does not replace files.
 /// </summary>
 async void ReplaceOriginals(){var report=currentReport;if(pdf||report==null)return;int replaceable=report.Items.Count(item=>item.CanReplace);if(replaceable==0||jobs.Busy)return;if(MessageBox.Show(this,
     "将用同格式的处理结果替换 "+replaceable+" 张原图。确认替换？","替换原图",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
     // completed is assigned inside the job lambda and read only after the await returns.
     replacing=true;results.BeginReplace();RefreshButtons();int completed=0;string message;
     try{await jobs.Run(token=>{completed=BatchFiles.Replace(report,token);return report;});
         // The message reports the count replaced out of the count offered, and whether the
         // report's output directory still exists afterwards.
         message="已替换 "+completed+" / "+replaceable+" 张原图"+(Directory.Exists(report.Directory)?" · 未清理的输出仍保留在结果目录":" · 已清理本次输出文件夹");}
     catch(Exception ex){message="替换未完成："+ex.Message;}finally{replacing=false;}
     // The report is presented again, with the message, whether or not the replace succeeded.
     if(!IsDisposed){results.Present(report,true,message);RefreshButtons();}}
 /// <summary>
 /// The three columns are the operation list, the parameter panel and a fill column. imageWorkspace
 /// has six rows: heading 54, toolbar 0, file area fill, divider 1, footer 55 and status 0.
 /// UpdateImageLayout later opens the toolbar and status rows.
 /// </summary>
 void BuildBatchLayout(){var columns=Grid(3,1);columns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,152));columns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,286));columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));columns.RowStyles.Add(new RowStyle(SizeType.Percent,100));Controls.Add(columns);columns.Controls.Add(pdf?BuildPdfOperations():BuildOperations(),0,0);columns.Controls.Add(BuildParameters(true),1,0);imageWorkspace=Grid(1,6);imageWorkspace.Tag=Theme.Role.Canvas;imageWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute,54));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute,0));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent,100));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute,1));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute,55));imageWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute,0));var rightPanel=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Tag=Theme.Role.Canvas};
     rightPanel.Controls.Add(imageWorkspace);columns.Controls.Add(rightPanel,2,0);var heading=Grid(3,1);heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
     heading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,94));heading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));heading.RowStyles.Add(new RowStyle(SizeType.Percent,100));heading.Padding=new Padding(16,0,16,1);
     // Draws a one-pixel border line along the bottom of the heading, inset by the heading's left
     // and right padding.
     heading.Paint+=(_,e)=>{using var pen=new Pen(Theme.Border);e.Graphics.DrawLine(pen,heading.Padding.Left,heading.Height-1,heading.Width-heading.Padding.Right,heading.Height-1);};heading.Controls.Add(LabelFor("待处理文件",12,Theme.Role.Surface),0,0);
     fileCount.TextAlign=ContentAlignment.MiddleRight;heading.Controls.Add(fileCount,1,0);clearImages.Anchor=AnchorStyles.Right;clearImages.Margin=new Padding(12,0,0,0);heading.Controls.Add(clearImages,2,0);imageWorkspace.Controls.Add(heading,0,0);
     imageWorkspace.Controls.Add(BuildFileToolbar(true),0,1);imageWorkspace.Controls.Add(BuildFileArea(true),0,2);imageWorkspace.Controls.Add(new WorkspaceDivider(false),0,3);imageWorkspace.Controls.Add(BuildFooter(true),0,4);imageWorkspace.Controls.Add(BuildStatus(),0,5);
     // Below 1030 scaled pixels of width, the first two columns shrink from 152/286 to 134/248.
     // The handler runs once now and again on every resize.
     Action resize=()=>{bool narrow=ClientSize.Width<ScaleX(1030);columns.ColumnStyles[0].Width=ScaleX(narrow?134:152);columns.ColumnStyles[1].Width=ScaleX(narrow?248:286);};Resize+=(_,_)=>resize();resize();}
 Control BuildPdfOperations(){var panel=Grid(1,3);panel.Tag=Theme.Role.Surface;panel.Padding=new Padding(8);panel.Margin=new Padding(0,0,8,0);panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
     // Button 0 is the watermark operation and button 1 is page export to images.
     // ApplyPdfOperation relies on these positions.
     for(int i=0;i<pdfOperationButtons.Length;i++){bool watermark=i==0;var button=new WorkspaceMenuButton(watermark?"PDF 水印":"PDF 转图片",watermark?WorkspaceIcon.Stack:WorkspaceIcon.Document,true){Dock=DockStyle.Fill,Margin=new Padding(0,0,0,5)};
         // A click is ignored while busy. It leaves the results view first, then applies the
         // operation and saves it as "pdf.watermark".
         button.Click+=(_,_)=>{if(IsBusy)return;if(results.Visible)ContinueEditing();ApplyPdfOperation(watermark);settings.Set("pdf.watermark",watermark);};pdfOperationButtons[i]=button;panel.Controls.Add(button,0,i);}return panel;}
 /// <summary>
 /// Highlights the chosen button, retitles the parameter panel and refreshes the fields.
 /// </summary>
 void ApplyPdfOperation(bool watermark){pdfWatermark=watermark;Theme.SetPrimary(pdfOperationButtons[0],watermark);Theme.SetPrimary(pdfOperationButtons[1],!watermark);parameterTitle.Text=watermark?"PDF 水印参数":"导出图片参数";RefreshFields();}
 Control BuildOperations(){var panel=Grid(1,8);panel.Tag=Theme.Role.Surface;panel.Padding=new Padding(8,8,8,8);panel.Margin=new Padding(0,0,8,0);panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
     // There are seven fixed rows of 42 px, except row 4, which is a 16 px divider, plus a fill
     // row at the end.
     for(int i=0;i<7;i++)panel.RowStyles.Add(new RowStyle(SizeType.Absolute,i==4?16:42));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.Controls.Add(new WorkspaceDivider(false),0,4);
     // Operations 0–3 take rows 0–3 and operations 4–5 skip the divider into rows 5–6. The icon is
     // the operation index plus 4, cast to WorkspaceIcon, so that enum's order must line up.
     for(int i=0;i<OperationNames.Length;i++){var item=(ImageOperation)i;var button=new WorkspaceMenuButton(OperationNames[i],(WorkspaceIcon)(i+4),true){Dock=DockStyle.Fill,Margin=new Padding(0,0,0,5)};button.Click+=(_,_)=>SelectOperation(item);operationButtons[i]=button;Theme.SetPrimary(button,item==selectedOperation);panel.Controls.Add(button,0,i<4?i:i+1);}
     return panel;}
 /// <summary>
 /// Clicking any operation, even the current one, returns from the results view. The setting is
 /// written only when the operation actually changes.
 /// </summary>
 void SelectOperation(ImageOperation item){if(running||replacing)return;if(results.Visible)ContinueEditing();if(selectedOperation==item)return;ApplyOperation(item);settings.Set("images.operation",item);}
 /// <summary>
 /// Keyed by the enum's name, for example "images.format.CombineImage", so each operation keeps its
 /// own output format.
 /// </summary>
 string OperationFormatKey=>"images.format."+selectedOperation;
 /// <summary>
 /// The old button is un-highlighted before selectedOperation is replaced, because the index of the
 /// old button is taken from it.
 /// </summary>
 void ApplyOperation(ImageOperation item){Theme.SetPrimary(operationButtons[(int)selectedOperation],false);selectedOperation=item;Theme.SetPrimary(operationButtons[(int)item],true);parameterTitle.Text=item==ImageOperation.Resize?"尺寸参数":item==ImageOperation.Convert?"目标图片格式":item==ImageOperation.Compress?"压缩质量":OperationNames[(int)item]+"参数";
     // Except for Resize, the format index is reloaded for the new operation, defaulting to 1 and
     // clamped to 0..Count-1.
     if(item!=ImageOperation.Resize)format.SelectedIndex=settings.ReadInt(OperationFormatKey,1,0,format.Items.Count-1);RefreshFields();}
 /// <summary>
 /// Three rows: a 53 px title, a 1 px divider and the scrolling `fields` panel.
 /// </summary>
 Control BuildParameters(bool images){var panel=Grid(1,3);panel.Tag=Theme.Role.Surface;panel.Margin=new Padding(0,0,images?8:0,0);panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,53));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,1));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
     var title=images?parameterTitle:LabelFor("导出参数",12,Theme.Role.Surface);title.Padding=new Padding(16,0,0,0);panel.Controls.Add(title,0,0);panel.Controls.Add(new WorkspaceDivider(false){Margin=new Padding(16,0,16,0)},0,1);panel.Controls.Add(fields,0,2);return panel;}
 /// <summary>
 /// In PDF mode, removing the third format entry leaves two items, and index 1 is then the second
 /// of them. Resolution index 1 means 144 DPI. The order of Add calls below sets the top-to-bottom
 /// order of the parameter rows.
 /// </summary>
 void ConfigureFields(){if(pdf){format.Items.RemoveAt(2);format.SelectedIndex=1;resolution.SelectedIndex=1;AddField("图片格式",format);AddField("分辨率",resolution);BuildWatermarkFields();}
     else{formatPicker=BuildFormatPicker();AddWideField(formatPicker,138);qualityEditor=new SliderValueEditor(qualitySlider);AddWideField(qualityEditor,65);maximumQuality.TextAlign=ContentAlignment.MiddleRight;var scaleHeader=Grid(2,1);scaleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));scaleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));scaleHeader.RowStyles.Add(new RowStyle(SizeType.Percent,100));scaleHeader.Controls.Add(LabelFor("10",8.5f,Theme.Role.Note),0,0);scaleHeader.Controls.Add(maximumQuality,1,0);AddWideField(scaleHeader,24);rows.Add(maximumQuality,scaleHeader);AddWideField(qualityNote,44);qualityNote.Padding=new Padding(0,0,0,7);qualityDivider=new WorkspaceDivider(false);AddWideField(qualityDivider,15);AddTargetSizeField();BuildResizeFields();BuildWatermarkFields();AddField("输出格式",format);AddField("JPG 质量",quality);quality.Width=64;quality.Anchor=AnchorStyles.Right;AddField("排列",arrangement);AddField("间隔（px）",gap);
         // Each of the quality control and the slider copies the other's value, keeping both in
         // step.
         quality.ValueChanged+=(_,_)=>qualitySlider.Value=(int)quality.Value;qualitySlider.ValueChanged+=(_,_)=>quality.Value=qualitySlider.Value;}
     // The hint is added last so it sits at the bottom. FitFields runs now and whenever the panel
     // is resized, so every row matches the panel width.
     hint.TextAlign=ContentAlignment.TopLeft;hint.Padding=new Padding(0,8,0,0);AddWideField(hint,57);fields.SizeChanged+=(_,_)=>FitFields();FitFields();}
 /// <summary>
 /// Wide fields have no caption. They map to themselves in `rows`, so RefreshFields hides the
 /// control directly.
 /// </summary>
 void AddWideField(Control control,int height){control.Margin=Padding.Empty;control.Size=new Size(224,height);fields.Controls.Add(control);rows.Add(control,control);}
 Control BuildFormatPicker(){var panel=Grid(3,3);panel.Dock=DockStyle.None;for(int i=0;i<3;i++){panel.RowStyles.Add(new RowStyle(SizeType.Percent,100f/3));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3));}
     // Button i goes to column i%3 and row i/3, and the last column gets no right margin. For
     // example, index 5 lands in column 2 of row 1. The button matching the current
     // conversionFormat starts highlighted.
     for(int i=0;i<FormatNames.Length;i++){var target=FormatTargets[i];var button=Theme.Button(FormatNames[i],target==conversionFormat,0,true);button.Dock=DockStyle.Fill;button.Margin=new Padding(0,0,i%3==2?0:7,7);button.AccessibleName="目标图片格式 "+FormatNames[i];button.Click+=(_,_)=>{ApplyConversionFormat(target);settings.Set("images.conversion_format",target);};formatButtons[i]=button;panel.Controls.Add(button,i%3,i/3);}return panel;}
 /// <summary>
 /// Only the buttons whose target equals the new format are highlighted; all others are reset.
 /// </summary>
 void ApplyConversionFormat(ImageOutput target){conversionFormat=target;for(int i=0;i<formatButtons.Length;i++)Theme.SetPrimary(formatButtons[i],FormatTargets[i]==target);}
 /// <summary>
 /// Recorded in `rows` under the text box, so hiding "targetSize" hides the whole row with its
 /// caption and unit.
 /// </summary>
 void AddTargetSizeField(){targetSize.AccessibleName="目标文件大小（MB）";var row=NumericFieldRow("目标文件大小",targetSize,LabelFor("MB",9,Theme.Role.Note));row.Size=new Size(224,38);rows.Add(targetSize,row);fields.Controls.Add(row);}
 /// <summary>
 /// Columns are a 99 px caption, a fill column for the input and a 31 px unit label.
 /// </summary>
 static TableLayoutPanel NumericFieldRow(string title,NumericTextBox input,Label unit){var row=Grid(3,1);row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,99));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,31));row.RowStyles.Add(new RowStyle(SizeType.Percent,100));input.BorderStyle=BorderStyle.Fixed3D;input.TextAlign=HorizontalAlignment.Center;input.Margin=Padding.Empty;input.Anchor=AnchorStyles.Left|AnchorStyles.Right;unit.TextAlign=ContentAlignment.MiddleRight;row.Controls.Add(LabelFor(title,10,Theme.Role.Surface),0,0);row.Controls.Add(input,1,0);row.Controls.Add(unit,2,0);return row;}
 /// <summary>
 /// Every row is set to the panel's client width minus its horizontal padding minus 10 scaled
 /// pixels, but never below 130. For example, a 286 px client width at 96 DPI gives 286 − 32 − 10 =
 /// 244.
 /// </summary>
 void FitFields(){int width=Math.Max(130,fields.ClientSize.Width-fields.Padding.Horizontal-ScaleX(10));foreach(Control row in fields.Controls)if(row.Width!=width)row.Width=width;}
 Control BuildFileToolbar(bool images){var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty,Tag=images?Theme.Role.Canvas:Theme.Role.Surface,Padding=new Padding(16,images?2:3,0,0)};addFolder.Margin=new Padding(0,3,14,3);panel.Controls.AddRange(new Control[]{add,addFolder,remove,up,down});return panel;}
 Control BuildFileArea(bool images){var panel=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Tag=images?Theme.Role.Canvas:Theme.Role.Surface};fileListArea=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(12,0,12,0)};
     // The name column takes two fifths of the width (at least 135), and the folder column takes
     // the rest minus 23 (at least 80). For example, 600 px gives 240 and 337.
     files.Margin=Padding.Empty;files.Columns.Add("文件名称",235);files.Columns.Add("来源文件夹",300);files.Resize+=(_,_)=>{files.Columns[0].Width=Math.Max(135,files.ClientSize.Width*2/5);files.Columns[1].Width=Math.Max(80,files.ClientSize.Width-files.Columns[0].Width-23);};
     fileListArea.Controls.Add(files);panel.Controls.Add(fileListArea);ConnectDrop(files);
     // The drop zone sits on top of the list area. UpdateImageLayout hides it once the list has
     // items.
     dropZone=new ImageDropZone(PickFiles,PickFolder,pdf);panel.Controls.Add(dropZone);dropZone.BringToFront();
     ConnectDrop(dropZone);ConnectDrop(dropZone.FileButton);ConnectDrop(dropZone.FolderButton);return panel;}
 /// <summary>
 /// File drops are accepted only while not running or scanning. If the dropped data is not a string
 /// array, `as` gives null and ImportPaths returns without doing anything.
 /// </summary>
 void ConnectDrop(Control target){target.AllowDrop=true;target.DragEnter+=(_,e)=>{if(!running&&!loadingInputs&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};target.DragDrop+=(_,e)=>{if(!running&&!loadingInputs)ImportPaths(e.Data.GetData(DataFormats.FileDrop) as string[]);};}
 /// <summary>
 /// The footer has the output-folder picker with its path on the left, and an auto-sized group of
 /// open, cancel and start buttons on the right.
 /// </summary>
 Control BuildFooter(bool images){var footer=Grid(2,1);footer.Margin=images?Padding.Empty:new Padding(0,8,0,0);footer.Padding=new Padding(16,0,16,0);footer.Tag=Theme.Role.Surface;footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));var pathRow=Grid(2,1);pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));pathRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));chooseOutput.Anchor=AnchorStyles.Left;execute.Width=123;outputPath.Dock=DockStyle.None;outputPath.Anchor=AnchorStyles.Left|AnchorStyles.Right;outputPath.Height=23;pathRow.Controls.Add(chooseOutput,0,0);pathRow.Controls.Add(outputPath,1,0);footer.Controls.Add(pathRow,0,0);var actions=new FlowLayoutPanel{AutoSize=true,Anchor=AnchorStyles.Right,WrapContents=false,Margin=Padding.Empty};execute.Margin=new Padding(0,3,0,3);actions.Controls.AddRange(new Control[]{openOutput,cancel,execute});footer.Controls.Add(actions,1,0);return footer;}
 Control BuildStatus(){var status=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Tag=Theme.Role.Surface};info.Padding=new Padding(16,0,0,0);status.Controls.Add(info);return status;}
 /// <summary>
 /// Writing a result message also opens the status row by setting resultOpened.
 /// </summary>
 void ShowResult(string message){resultOpened=true;info.Text=message;UpdateImageLayout();}
 /// <summary>
 /// Does nothing until BuildBatchLayout has created the workspace. The toolbar row is 46 scaled
 /// pixels only when the list has items, and the status row is StatusHeight only after a result has
 /// been shown.
 /// </summary>
 void UpdateImageLayout(){if(imageWorkspace==null)return;bool items=files.Items.Count>0;dropZone.Visible=!items;fileCount.Text=files.Items.Count+" 个文件";imageWorkspace.RowStyles[1].Height=ScaleX(items?46:0);imageWorkspace.RowStyles[5].Height=ScaleX(resultOpened?StatusHeight:0);}
 /// <summary>
 /// Scales a 96-DPI pixel value to the control's DPI. For example, 30 at 144 DPI gives 45.
 /// </summary>
 int ScaleX(int value)=>(int)Math.Round(value*DisplayDpi.Of(this)/96.0);
 static TableLayoutPanel Grid(int columns,int rows)=>new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=columns,RowCount=rows};
 /// <summary>
 /// The rows are added in the order the ModeRow, NoticeRow and PresetsRow constants assume.
 /// </summary>
 void BuildResizeFields(){resizeFields.Dock=DockStyle.None;resizeFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));AddDimensionField("宽度",resizeWidth);AddDimensionField("高度",resizeHeight);AddTitledResizeChoice("缩放方式",resizeMode);var notice=Grid(1,1);notice.Tag=Theme.Role.Canvas;resizeNotice.Padding=new Padding(10,0,8,0);notice.Controls.Add(resizeNotice,0,0);AddResizeRow(notice,36);
     // The preset list row starts at height 0, and the block is added with height 1.
     // RefreshResizeFields sets the real heights.
     var saveRow=new Panel{Padding=new Padding(0,14,0,6)};saveResizePreset.Dock=DockStyle.Fill;saveRow.Controls.Add(saveResizePreset);AddResizeRow(saveRow,34+saveRow.Padding.Vertical);resizePresetList.Tag=Theme.Role.Surface;resizePresetList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));AddResizeRow(resizePresetList,0);AddWideField(resizeFields,1);}
 void AddResizeRow(Control control,int height){int row=resizeFields.RowStyles.Count;control.Dock=DockStyle.Fill;control.Margin=Padding.Empty;resizeFields.RowStyles.Add(new RowStyle(SizeType.Absolute,height));resizeFields.Controls.Add(control,0,row);}
 void AddDimensionField(string title,NumericTextBox input){var group=Grid(1,3);group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
     // Each dimension group has rows of 38, 20 and 8 px (66 in all). The unit label shows "px"
     // unless the text ends with "%".
     int[] heights={38,20,8};foreach(int height in heights)group.RowStyles.Add(new RowStyle(SizeType.Absolute,height));input.AccessibleName=title+"（像素或百分比）";var unit=LabelFor("px",9,Theme.Role.Note);input.TextChanged+=(_,_)=>unit.Text=input.Text.EndsWith("%",StringComparison.Ordinal)?"":"px";group.Controls.Add(NumericFieldRow(title,input,unit),0,0);group.Controls.Add(LabelFor("以百分号(%)结尾表示百分比",8.5f,Theme.Role.Note),0,1);AddResizeRow(group,66);}
 void AddTitledResizeChoice(string title,Button choice){var group=Grid(1,2);group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));group.RowStyles.Add(new RowStyle(SizeType.Absolute,22));group.RowStyles.Add(new RowStyle(SizeType.Absolute,34));group.Controls.Add(LabelFor(title,10,Theme.Role.Surface),0,0);choice.Dock=DockStyle.Fill;choice.Margin=Padding.Empty;choice.AccessibleName=title;group.Controls.Add(choice,0,1);AddResizeRow(group,22+34);}
 /// <summary>
 /// If any of the width, height or keep_aspect keys is stored, the default mode is Fit or Stretch
 /// depending on keep_aspect; otherwise it is Crop. The *_value keys take priority, with those
 /// width and height keys as fallbacks.
 /// </summary>
 void ConfigureResizePersistence(){settings.RestoreWith(()=>{string width=settings.Read("images.resize_width",null),height=settings.Read("images.resize_height",null);bool existing=width!=null||height!=null||settings.Read("images.keep_aspect",null)!=null;ResizeMode mode=ResizeMode.Crop;if(existing)mode=settings.ReadBool("images.keep_aspect",true)?ResizeMode.Fit:ResizeMode.Stretch;resizeWidth.Text=settings.Read("images.resize_width_value",width??"").Trim();resizeHeight.Text=settings.Read("images.resize_height_value",height??"").Trim();resizeWidth.Commit();resizeHeight.Commit();resizeMode.SelectedMode=settings.ReadEnum("images.resize_mode",mode);
         // Presets are stored as one semicolon-joined string. Entries that ImageResize.ReadPreset
         // returns null for are dropped.
         resizePresets.Clear();foreach(string value in settings.Read("images.resize_presets","").Split(';')){var preset=ImageResize.ReadPreset(value);if(preset!=null)resizePresets.Add(preset);}RebuildResizePresets();RefreshResizeFields(selectedOperation==ImageOperation.Resize);});
     resizeWidth.TextChanged+=(_,_)=>ResizeValueChanged("images.resize_width_value",resizeWidth.ValueText);resizeHeight.TextChanged+=(_,_)=>ResizeValueChanged("images.resize_height_value",resizeHeight.ValueText);
     resizeMode.SelectionChanged+=(_,_)=>ResizeValueChanged("images.resize_mode",resizeMode.SelectedMode);saveResizePreset.Click+=(_,_)=>SaveResizePreset();}
 /// <summary>
 /// Each edit is saved and then the resize panel is recomputed, which also updates whether a preset
 /// can be saved.
 /// </summary>
 void ResizeValueChanged(string key,object value){settings.Set(key,value);RefreshResizeFields(selectedOperation==ImageOperation.Resize);}
 /// <summary>
 /// Requires no more than ImageResize.TryCreate accepts; Start shows the input hint when this
 /// returns false.
 /// </summary>
 bool TryGetResize(out ImageResize resize)=>ImageResize.TryCreate(resizeWidth.ValueText,resizeHeight.ValueText,resizeMode.SelectedMode,out resize);
 /// <summary>
 /// With both sides filled the mode row is shown. With exactly one side filled a notice says the
 /// other side scales to match. The presets row is 28+1+52 per preset, scaled; two presets at 96
 /// DPI give 133. The panel height is the sum of all row heights.
 /// </summary>
 void RefreshResizeFields(bool visible){resizeFields.Visible=visible;if(!visible)return;bool width=resizeWidth.ValueText.Length>0,height=resizeHeight.ValueText.Length>0;bool both=width&&height,partial=width!=height;resizeFields.SuspendLayout();resizeMode.Parent.Visible=both;resizeNotice.Parent.Visible=partial;resizeNotice.Text=partial?(width?"自动等比缩放高度":"自动等比缩放宽度"):"";resizePresetList.Visible=resizePresets.Count>0;resizeFields.RowStyles[ModeRow].Height=ScaleX(both?22+34:0);resizeFields.RowStyles[NoticeRow].Height=ScaleX(partial?36:0);resizeFields.RowStyles[PresetsRow].Height=resizePresets.Count==0?0:ScaleX(28)+ScaleX(1)+ScaleX(52)*resizePresets.Count;resizeFields.Height=(int)resizeFields.RowStyles.Cast<RowStyle>().Sum(style=>style.Height);saveResizePreset.Enabled=both&&TryGetResize(out _);resizeFields.ResumeLayout(true);}
 /// <summary>
 /// A preset with the same PresetValue is removed before the new one is inserted at the front, so
 /// the list has no duplicates and is newest first.
 /// </summary>
 void SaveResizePreset(){if(!TryGetResize(out var resize)||!resize.HasBothDimensions)return;resizePresets.RemoveAll(item=>item.PresetValue==resize.PresetValue);resizePresets.Insert(0,resize);SaveResizePresets();}
 void SaveResizePresets(){settings.Set("images.resize_presets",string.Join(";",resizePresets.Select(item=>item.PresetValue)));RebuildResizePresets();RefreshResizeFields(true);}
 /// <summary>
 /// Disposing a child removes it from Controls, so the loop runs until the collection is empty. The
 /// rows are a 28 px header, a 1 px divider and then 52 px per preset.
 /// </summary>
 void RebuildResizePresets(){resizePresetList.SuspendLayout();while(resizePresetList.Controls.Count>0)resizePresetList.Controls[0].Dispose();resizePresetList.RowStyles.Clear();resizePresetList.RowCount=2+resizePresets.Count;resizePresetList.RowStyles.Add(new RowStyle(SizeType.Absolute,ScaleX(28)));resizePresetList.RowStyles.Add(new RowStyle(SizeType.Absolute,ScaleX(1)));resizePresetList.Controls.Add(LabelFor("选择常用尺寸",9.5f,Theme.Role.Note),0,0);resizePresetList.Controls.Add(new WorkspaceDivider(false),0,1);
     for(int i=0;i<resizePresets.Count;i++){var preset=resizePresets[i];var row=Grid(2,1);row.Tag=Theme.Role.Surface;row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,ScaleX(36)));var button=new ResizePresetButton(preset);
         // Choosing a preset fills both boxes and the mode. Their change handlers then save the
         // values and refresh the panel.
         button.Click+=(_,_)=>{resizeWidth.Text=preset.Width;resizeHeight.Text=preset.Height;resizeWidth.Commit();resizeHeight.Commit();resizeMode.SelectedMode=preset.Mode;};
         // Removing a preset saves the shortened list, which rebuilds the rows.
         var remove=Theme.Button("−",false,29);remove.Margin=Padding.Empty;remove.Anchor=AnchorStyles.None;remove.AccessibleName="移除常用尺寸 "+preset;remove.Click+=(_,_)=>{resizePresets.Remove(preset);SaveResizePresets();};
         row.Controls.Add(button,0,0);row.Controls.Add(remove,1,0);resizePresetList.RowStyles.Add(new RowStyle(SizeType.Absolute,ScaleX(52)));resizePresetList.Controls.Add(row,0,i+2);}Theme.Apply(resizePresetList);resizePresetList.ResumeLayout(true);}
 /// <summary>
 /// Keeps watermark settings for PDF and image modes under separate keys.
 /// </summary>
 string WatermarkSettingPrefix=>pdf?"pdf.":"images.";
 /// <summary>
 /// Rows are added in this order: 0 type, 1 text, 2 image picker, 3 font and color, 4 margin, 5
 /// angle, 6 opacity, 7 tile, 8 position, 9 save, 10 presets. SetMarkRowVisible uses these indices.
 /// </summary>
 void BuildWatermarkFields(){markFields.Dock=DockStyle.None;markFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
     var typeGroup=Grid(2,1);typeGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));typeGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
     for(int i=0;i<markTypes.Length;i++){markTypes[i].AutoSize=false;markTypes[i].Dock=DockStyle.Fill;markTypes[i].Margin=new Padding(i==0?0:4,1,i==0?4:0,5);typeGroup.Controls.Add(markTypes[i],i,0);}MarkRow(typeGroup,42);
     markText.AccessibleName="水印文本";markText.Dock=DockStyle.Fill;markText.Margin=Padding.Empty;MarkRow(MarkSection("水印文本",markText),47);
     var imageGroup=new Panel{Padding=new Padding(0,3,0,5)};chooseMark.Dock=DockStyle.Fill;imageGroup.Controls.Add(chooseMark);MarkRow(imageGroup,42);
     var colorRow=Grid(2,1);colorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));colorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));colorRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));
     // The font size and the color picker share one row, split 52/48.
     var fontGroup=MarkSection("字体大小（px）",markFont);fontGroup.Margin=new Padding(0,0,8,0);colorRow.Controls.Add(fontGroup,0,0);CenterMarkNumber(markFont,"字体大小（px）");
     var swatchGroup=Grid(2,1);swatchGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,32));swatchGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));swatchGroup.RowStyles.Add(new RowStyle(SizeType.Percent,100));
     markSwatch.Dock=sampleMarkColor.Dock=DockStyle.Fill;markSwatch.Margin=new Padding(0,3,0,3);sampleMarkColor.Margin=new Padding(6,3,0,3);sampleMarkColor.AccessibleName="从导入的图片取色";swatchGroup.Controls.Add(markSwatch,0,0);swatchGroup.Controls.Add(sampleMarkColor,1,0);colorRow.Controls.Add(MarkSection("字体颜色",swatchGroup),1,0);MarkRow(colorRow,52);
     var marginRow=Grid(2,1);marginRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));marginRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));marginRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));marginRow.Controls.Add(LabelFor("文本四周边距（px）",9.5f,Theme.Role.Surface),0,0);CenterMarkNumber(markMargin,"文本四周边距（px）");marginRow.Controls.Add(markMargin,1,0);MarkRow(marginRow,36);
     var angleRow=Grid(2,1);angleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));angleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));angleRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));angleDial.Size=new Size(46,46);angleDial.Anchor=AnchorStyles.Left;angleDial.Margin=new Padding(4,0,0,0);angleRow.Controls.Add(angleDial,0,0);CenterMarkNumber(markAngle,"水印旋转角度（°）");angleRow.Controls.Add(markAngle,1,0);MarkRow(MarkSection("水印旋转角度（°）",angleRow),68);
     var opacityRow=Grid(2,1);opacityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));opacityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));opacityRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));opacitySlider.AccessibleName="水印透明度滑块";opacitySlider.Anchor=AnchorStyles.Left|AnchorStyles.Right;opacitySlider.Height=26;opacitySlider.Margin=new Padding(0,0,8,0);opacityRow.Controls.Add(opacitySlider,0,0);CenterMarkNumber(markOpacity,"水印透明度（%）");opacityRow.Controls.Add(markOpacity,1,0);MarkRow(MarkSection("水印透明度（%）",opacityRow),49);
     var tileGroup=new Panel{Padding=new Padding(0,3,0,2)};tileMark.Dock=DockStyle.Fill;tileGroup.Controls.Add(tileMark);MarkRow(tileGroup,32);
     // The labels are listed in the same order as MarkPositions, reading row by row from top-left.
     var grid=Grid(3,3);string[] labels={"左上","上","右上","左","中","右","左下","下","右下"};for(int i=0;i<3;i++){grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/3));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100f/3));}
     // Button i goes to column i%3 and row i/3, and the one matching markPosition starts
     // highlighted.
     for(int i=0;i<labels.Length;i++){var anchor=MarkPositions[i];var button=Theme.Button(labels[i],anchor==markPosition,0,true);button.AccessibleName="水印位置 "+labels[i];button.Margin=new Padding(0,0,i%3==2?0:5,5);button.Dock=DockStyle.Fill;button.Click+=(_,_)=>SelectMarkPosition(anchor);markPositions[i]=button;grid.Controls.Add(button,i%3,i/3);}
     // The presets row starts at height 0, and RefreshWatermarkFields sizes it from the number of
     // saved watermarks.
     MarkRow(MarkSection("水印位置",grid),118);var saveRow=new Panel{Padding=new Padding(0,6,0,4)};saveMarkPreset.Dock=DockStyle.Fill;saveRow.Controls.Add(saveMarkPreset);MarkRow(saveRow,44);markPresets.Tag=Theme.Role.Surface;markPresets.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));MarkRow(markPresets,0);AddWideField(markFields,1);}
 static TableLayoutPanel MarkSection(string title,Control input){var group=Grid(1,2);group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));group.RowStyles.Add(new RowStyle(SizeType.Absolute,22));group.RowStyles.Add(new RowStyle(SizeType.Percent,100));group.Controls.Add(LabelFor(title,9.5f,Theme.Role.Surface),0,0);group.Controls.Add(input,0,1);return group;}
 static void CenterMarkNumber(NumericUpDown number,string label){number.AccessibleName=label;number.TextAlign=HorizontalAlignment.Center;number.Anchor=AnchorStyles.Left|AnchorStyles.Right;number.Margin=Padding.Empty;}
 /// <summary>
 /// Appends a row with the given fixed height, so each call's position equals the count of earlier
 /// calls.
 /// </summary>
 void MarkRow(Control row,int height){row.Dock=DockStyle.Fill;row.Margin=Padding.Empty;int index=markFields.RowStyles.Count;markFields.RowStyles.Add(new RowStyle(SizeType.Absolute,height));markFields.Controls.Add(row,0,index);}
 void ConfigureWatermarkPersistence(){var p=WatermarkSettingPrefix;settings.Bind(p+"watermark_text",markText);settings.Bind(p+"watermark_font",markFont);settings.Bind(p+"watermark_margin",markMargin);settings.Bind(p+"watermark_angle",markAngle);settings.Bind(p+"watermark_opacity",markOpacity);
     // The type index is clamped to 0 or 1. The color is stored as an ARGB int, with a default of
     // black for PDF and white for images.
     settings.RestoreWith(()=>{imageMark=settings.ReadInt(p+"watermark_type",0,0,1)==1;SetWatermarkImage(settings.Read(p+"watermark_file",""));int defaultColor=(pdf?Color.Black:Color.White).ToArgb();SetWatermarkColor(Color.FromArgb(settings.ReadInt(p+"watermark_color",defaultColor,int.MinValue,int.MaxValue)));
         // Presets are parsed from a semicolon-joined string, and entries that
         // WatermarkOptions.ReadPreset returns null for are skipped.
         markPosition=settings.ReadEnum(p+"watermark_position",WatermarkPosition.Center);tileMark.Checked=settings.ReadBool(p+"watermark_tile");savedMarks.Clear();
         foreach(string value in settings.Read(p+"watermark_presets","").Split(';')){var mark=WatermarkOptions.ReadPreset(value);if(mark!=null)savedMarks.Add(mark);}
         RebuildMarkPresets();RefreshWatermarkFields(pdf?pdfWatermark:selectedOperation==ImageOperation.Watermark);});
     markTypes[0].Click+=(_,_)=>SelectMarkType(false);markTypes[1].Click+=(_,_)=>SelectMarkType(true);markText.TextChanged+=(_,_)=>RefreshMarkActions();chooseMark.Click+=(_,_)=>PickWatermark();
     markSwatch.Click+=(_,_)=>{using var dialog=new ColorDialog{Color=markColor,FullOpen=true};if(dialog.ShowDialog(this)==DialogResult.OK)SetWatermarkColor(dialog.Color);};sampleMarkColor.Click+=async(_,_)=>await SampleWatermarkColor();
     // The dial and opacity slider are set once from the bound values before the two-way handlers
     // are attached.
     angleDial.Value=(int)markAngle.Value;opacitySlider.Value=(int)markOpacity.Value;
     markAngle.ValueChanged+=(_,_)=>angleDial.Value=(int)markAngle.Value;angleDial.ValueChanged+=(_,_)=>markAngle.Value=angleDial.Value;
     markOpacity.ValueChanged+=(_,_)=>opacitySlider.Value=(int)markOpacity.Value;opacitySlider.ValueChanged+=(_,_)=>markOpacity.Value=opacitySlider.Value;
     tileMark.CheckedChanged+=(_,_)=>settings.Set(p+"watermark_tile",tileMark.Checked);
     // ValidateChildren commits typed numbers first. A watermark with no source is not saved, and
     // a preset with the same PresetValue is replaced and moved to the front.
     saveMarkPreset.Click+=(_,_)=>{ValidateChildren();var mark=CurrentWatermark();if(!mark.HasSource)return;string value=mark.PresetValue();savedMarks.RemoveAll(item=>item.PresetValue()==value);savedMarks.Insert(0,mark);SaveWatermarkPresets();};}
 /// <summary>
 /// Saves the kind and re-lays out the watermark rows, because text and image use different rows.
 /// </summary>
 void SelectMarkType(bool image){imageMark=image;settings.Set(WatermarkSettingPrefix+"watermark_type",image?1:0);RefreshWatermarkFields(true);}
 /// <summary>
 /// Saves the position and highlights only the matching grid button.
 /// </summary>
 void SelectMarkPosition(WatermarkPosition position){markPosition=position;settings.Set(WatermarkSettingPrefix+"watermark_position",position);for(int i=0;i<markPositions.Length;i++)Theme.SetPrimary(markPositions[i],MarkPositions[i]==position);}
 static readonly WatermarkPosition[] MarkPositions={WatermarkPosition.TopLeft,WatermarkPosition.TopCenter,WatermarkPosition.TopRight,WatermarkPosition.MiddleLeft,WatermarkPosition.Center,WatermarkPosition.MiddleRight,WatermarkPosition.BottomLeft,WatermarkPosition.BottomCenter,WatermarkPosition.BottomRight};
 /// <summary>
 /// Also runs on restore, so the stored path is written back. An empty path returns the button to
 /// its default label.
 /// </summary>
 void SetWatermarkImage(string path){watermark=path;chooseMark.Text=path.Length==0?"选择水印图片":WatermarkOptions.ImageName(path);chooseMark.AccessibleDescription=path;settings.Set(WatermarkSettingPrefix+"watermark_file",path);RefreshMarkActions();}
 /// <summary>
 /// The swatch button is updated along with the stored ARGB value.
 /// </summary>
 void SetWatermarkColor(Color color){markColor=color;markSwatch.Swatch=color;settings.Set(WatermarkSettingPrefix+"watermark_color",color.ToArgb());}
 void PickWatermark(){using var dialog=new OpenFileDialog{Title="选择水印图片",Filter="图片 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"};if(dialog.ShowDialog(this)==DialogResult.OK)SetWatermarkImage(dialog.FileName);}
 /// <summary>
 /// Samples from the selected file, or from the first file when none is selected. pickingColor
 /// disables the sample button until the finally block.
 /// </summary>
 async Task SampleWatermarkColor(){if(files.Items.Count==0||pickingColor)return;var item=files.SelectedItems.Count==0?files.Items[0]:files.SelectedItems[0];string path=(string)item.Tag;pickingColor=true;RefreshMarkActions();
     // The image loads on a worker thread. The picker is skipped if, meanwhile, the page closed,
     // the operation changed, image watermark was chosen or a run started.
     try{using var source=await Task.Run(()=>ImageTools.Load(path));if(IsDisposed||selectedOperation!=ImageOperation.Watermark||imageMark||running)return;
         using var dialog=new Form{Text="点击图片取色",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(640,480),MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,KeyPreview=true};
         dialog.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Escape)dialog.Close();};
         using var picture=new PictureBox{Dock=DockStyle.Fill,Image=source,SizeMode=PictureBoxSizeMode.Zoom,Cursor=Cursors.Cross};
         // Zoom mode letterboxes the image, so the shown area is the image scaled by the smaller
         // ratio and centred. Clicks outside it are ignored.
         picture.MouseClick+=(_,e)=>{if(e.Button!=MouseButtons.Left)return;double scale=Math.Min((double)picture.Width/source.Width,(double)picture.Height/source.Height);int width=(int)(source.Width*scale),height=(int)(source.Height*scale);
             // The click is mapped back to source pixels; the long cast keeps the products from
             // overflowing int. For example, a 1280×720 image in a 640×480 box has scale 0.5, is
             // shown at 640×360 from y=60, and a click at (320,240) gives pixel (640,360). Alpha
             // is dropped from the sampled color.
             var area=new Rectangle((picture.Width-width)/2,(picture.Height-height)/2,width,height);if(!area.Contains(e.Location))return;int x=(int)((long)(e.X-area.X)*source.Width/area.Width),y=(int)((long)(e.Y-area.Y)*source.Height/area.Height);var color=source.GetPixel(x,y);SetWatermarkColor(Color.FromArgb(color.R,color.G,color.B));dialog.DialogResult=DialogResult.OK;};
         dialog.Controls.Add(picture);dialog.ShowDialog(this);}
     catch(Exception ex){if(!IsDisposed)ShowResult("无法从图片取色："+ex.Message);}finally{pickingColor=false;if(!IsDisposed)RefreshMarkActions();}}
 /// <summary>
 /// Only one source is filled: Text for a text watermark, ImagePath for an image watermark.
 /// </summary>
 WatermarkOptions CurrentWatermark()=>new WatermarkOptions{Text=imageMark?null:markText.Text.Trim(),ImagePath=imageMark?watermark:null,FontSize=(int)markFont.Value,Margin=(int)markMargin.Value,TextColor=markColor,Angle=(int)markAngle.Value,Opacity=(int)markOpacity.Value,Tile=tileMark.Checked,Position=markPosition};
 void RefreshWatermarkFields(bool visible){markFields.Visible=visible;if(!visible)return;markFields.SuspendLayout();Theme.SetPrimary(markTypes[0],!imageMark);Theme.SetPrimary(markTypes[1],imageMark);for(int i=0;i<markPositions.Length;i++)Theme.SetPrimary(markPositions[i],MarkPositions[i]==markPosition);
     // Rows 1, 3 and 4 are text-only and row 2 is image-only. The presets row is 23 plus 39 per
     // preset, so two presets give 101 before scaling. The block height is the sum of the rows.
     SetMarkRowVisible(1,47,!imageMark);SetMarkRowVisible(2,42,imageMark);SetMarkRowVisible(3,52,!imageMark);SetMarkRowVisible(4,36,!imageMark);SetMarkRowVisible(10,23+savedMarks.Count*39,savedMarks.Count>0);markFields.Height=(int)markFields.RowStyles.Cast<RowStyle>().Sum(style=>style.Height);markFields.ResumeLayout(true);
     // The watermark block is moved to the top of the parameter panel, ahead of the rows added
     // before it.
     if(fields.Controls.GetChildIndex(markFields)!=0)fields.Controls.SetChildIndex(markFields,0);RefreshMarkActions();}
 /// <summary>
 /// A hidden row gets height 0 so it takes no space; a shown row gets its height scaled for DPI.
 /// </summary>
 void SetMarkRowVisible(int index,int height,bool visible){markFields.GetControlFromPosition(0,index).Visible=visible;markFields.RowStyles[index].Height=ScaleX(visible?height:0);}
 /// <summary>
 /// Saving needs non-blank text or an image path for the current kind. Sampling needs at least one
 /// file and no open sampler.
 /// </summary>
 void RefreshMarkActions(){saveMarkPreset.Enabled=!string.IsNullOrWhiteSpace(imageMark?watermark:markText.Text);sampleMarkColor.Enabled=files.Items.Count>0&&!pickingColor;}
 /// <summary>
 /// The values are copied into the controls and SelectMarkType runs last, which saves the type and
 /// refreshes the rows for that kind.
 /// </summary>
 void ApplyMarkPreset(WatermarkOptions preset){if(preset.IsImage)SetWatermarkImage(preset.ImagePath);else markText.Text=preset.Text;markFont.Value=preset.FontSize;markMargin.Value=preset.Margin;markAngle.Value=preset.Angle;markOpacity.Value=preset.Opacity;SetWatermarkColor(preset.TextColor);SelectMarkPosition(preset.Position);tileMark.Checked=preset.Tile;SelectMarkType(preset.IsImage);}
 /// <summary>
 /// Saves the presets as one semicolon-joined string, then rebuilds the list and its row height.
 /// </summary>
 void SaveWatermarkPresets(){settings.Set(WatermarkSettingPrefix+"watermark_presets",string.Join(";",savedMarks.Select(mark=>mark.PresetValue())));RebuildMarkPresets();RefreshWatermarkFields(true);}
 /// <summary>
 /// Children are disposed until none remain. The rows are a 23 px header plus one 39 px row per
 /// saved watermark.
 /// </summary>
 void RebuildMarkPresets(){markPresets.SuspendLayout();while(markPresets.Controls.Count>0)markPresets.Controls[0].Dispose();markPresets.RowStyles.Clear();markPresets.RowCount=1+savedMarks.Count;markPresets.RowStyles.Add(new RowStyle(SizeType.Absolute,ScaleX(23)));markPresets.Controls.Add(LabelFor("常用水印",9.5f,Theme.Role.Note),0,0);
     // An image preset is labelled with WatermarkOptions.ImageName of its path, and a text preset
     // with its text.
     for(int i=0;i<savedMarks.Count;i++){var preset=savedMarks[i];string label=preset.IsImage?WatermarkOptions.ImageName(preset.ImagePath):preset.Text;var row=Grid(2,1);row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,ScaleX(36)));var use=Theme.Button(label,false);use.Dock=DockStyle.Fill;use.Margin=new Padding(0,2,5,3);use.AccessibleName=(preset.IsImage?"使用图片水印 ":"使用文本水印 ")+label;use.Click+=(_,_)=>ApplyMarkPreset(preset);var remove=Theme.Button("−",false,29);remove.Anchor=AnchorStyles.Right;remove.Margin=Padding.Empty;remove.AccessibleName="移除常用水印 "+label;remove.Click+=(_,_)=>{savedMarks.Remove(preset);SaveWatermarkPresets();};row.Controls.Add(use,0,0);row.Controls.Add(remove,1,0);markPresets.RowStyles.Add(new RowStyle(SizeType.Absolute,ScaleX(39)));markPresets.Controls.Add(row,0,i+1);}Theme.Apply(markPresets);markPresets.ResumeLayout(true);}

 /// <summary>
 /// A preset button that shows the size on one line and the mode name on a second, muted line.
 /// </summary>
 sealed class ResizePresetButton:WorkspaceActionButton{
     readonly string mode;
     public ResizePresetButton(ImageResize preset){
         // The mode name is read once here, so it shows the mode the preset had when the button
         // was built.
         Text=preset.Width+" × "+preset.Height;mode=ImageResize.ModeName(preset.Mode);
         AccessibleName="使用常用尺寸 "+preset;FlatStyle=FlatStyle.Flat;Dock=DockStyle.Fill;Margin=new Padding(0,2,4,2);
     }
     protected override void OnPaint(PaintEventArgs e){
         // Skips painting when the button is too small to draw anything.
         if(Width<2||Height<2)return;
         var background=Parent==null?Theme.Surface:Parent.BackColor;
         // The button face is drawn only while it is hovered and enabled; otherwise the background
         // is just cleared to the parent's color.
         if(Hovered&&Enabled)DrawFace(e.Graphics,background,false);
         else e.Graphics.Clear(background);
         // Both lines start 8 DPI-scaled pixels from the left. The first is 20 high from y 4 and
         // the second is 20 high from y 24, each cut with an ellipsis.
         int left=Dpi(8);
         TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(left,Dpi(4),Width-left,Dpi(20)),Theme.Text,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
         TextRenderer.DrawText(e.Graphics,mode,Font,new Rectangle(left,Dpi(24),Width-left,Dpi(20)),Theme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
         PaintFocus(e.Graphics);
     }
 }

 /// <summary>
 /// A color button that draws the current watermark color as a small outlined square in its centre.
 /// </summary>
 sealed class MarkColorButton:WorkspaceActionButton{
     Color swatch=Color.White;
     /// <summary>
     /// AccessibleDescription holds the RGB part as hex: ToArgb formatted as X8 gives AARRGGBB and
     /// Substring(2) drops the alpha. For example, white gives "#FFFFFF".
     /// </summary>
     public Color Swatch{set{swatch=value;AccessibleDescription="#"+value.ToArgb().ToString("X8").Substring(2);Invalidate();}}
     public MarkColorButton(){
         FlatStyle=FlatStyle.Flat;AccessibleName="选择字体颜色";Theme.SetPrimary(this,false);
     }
     protected override void OnPaint(PaintEventArgs e){
         if(Width<4||Height<4)return;
         DrawFace(e.Graphics,Parent==null?Theme.Surface:Parent.BackColor,true);
         // The square is 15 DPI-scaled pixels, but never larger than the button minus 4 in either
         // direction. It is centred in the button.
         int size=Math.Min(Dpi(15),Math.Min(Width-4,Height-4));
         var swatchArea=new Rectangle((Width-size)/2,(Height-size)/2,size,size);
         using(var fill=new SolidBrush(swatch))e.Graphics.FillRectangle(fill,swatchArea);
         using(var pen=new Pen(Theme.Border))e.Graphics.DrawRectangle(pen,swatchArea);
         PaintFocus(e.Graphics);
     }
 }
}
