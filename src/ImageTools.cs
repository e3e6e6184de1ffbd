/*
 * Runs batch image jobs. ImageTools.Run walks the chosen files and decodes each one through Load.
 * It then watermarks, resizes or re-encodes the picture, or hands it to ImageCompression, and
 * writes the result through BatchOutput under a unique name while filling one BatchItem per file
 * in a BatchReport. The two combine operations instead measure every input first, size one canvas
 * or PDF, and write a single output. ImageResize turns width and height text into a target size
 * plus source and destination rectangles. One ImageOptions and one cancellation token travel
 * through the carrier classes to every step.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BriveNix
{
    /// <summary>
    /// Holds a parsed resize request. Each side is pixels, a percentage of the input side, or
    /// unspecified. At least one side is specified, because the private constructor is reached only
    /// through TryCreate.
    /// </summary>
    internal sealed class ImageResize
    {
        /// <summary>
        /// Upper bound for any pixel width or height typed in and for any side Resolve produces;
        /// ToSide throws past it.
        /// </summary>
        public const int MaxSide = 16000;
        private readonly Dimension width;
        private readonly Dimension height;
        public ResizeMode Mode { get; private set; }
        public string Width => width.ToString();
        public string Height => height.ToString();
        /// <summary>
        /// The mode matters only when both sides are given; with one side, Resolve keeps the aspect
        /// ratio instead.
        /// </summary>
        public bool HasBothDimensions => width.Specified && height.Specified;
        private ImageResize(Dimension width, Dimension height, ResizeMode mode)
        {
            this.width = width;
            this.height = height;
            Mode = mode;
        }
        /// <summary>
        /// Returns false, leaving resize null, when either text fails to parse or both are blank. A
        /// blank side parses as unspecified, so "800" with "" gives a width-only request.
        /// </summary>
        public static bool TryCreate(string width, string height, ResizeMode mode, out ImageResize resize)
        {
            resize = null;
            Dimension reviewedWidth;
            Dimension reviewedHeight;
            if (!Dimension.TryParse(width, out reviewedWidth) || !Dimension.TryParse(height, out reviewedHeight)
                || !reviewedWidth.Specified && !reviewedHeight.Specified)
                return false;
            resize = new ImageResize(reviewedWidth, reviewedHeight, mode);
            return true;
        }

        /// <summary>
        /// Serialises as width|height|mode, for example "800|600|Crop"; ReadPreset reverses it.
        /// </summary>
        public string PresetValue => Width + "|" + Height + "|" + Mode;
        /// <summary>
        /// Returns null rather than throwing for a malformed preset. The IsDefined check is needed
        /// because Enum.TryParse also accepts numeric text such as "7". Presets with only one side
        /// are refused as well.
        /// </summary>
        public static ImageResize ReadPreset(string value)
        {
            var parts = value.Split('|');
            ResizeMode mode;
            ImageResize resize;
            return parts.Length == 3
                && Enum.TryParse(parts[2], out mode) && Enum.IsDefined(typeof(ResizeMode), mode)
                && TryCreate(parts[0], parts[1], mode, out resize)
                && resize.HasBothDimensions ? resize : null;
        }

        public override string ToString()
        {
            return Width + " × " + Height + " · " + ModeName(Mode);
        }

        public static readonly ResizeMode[] ModeOrder =
        {
            ResizeMode.Crop, ResizeMode.Pad, ResizeMode.Stretch, ResizeMode.Fit, ResizeMode.Cover
        };
        /// <summary>
        /// Looked up by each mode's numeric value in ModeName, independent of the order in
        /// ModeOrder.
        /// </summary>
        private static readonly string[] ModeNames =
        {
            "填满画面（裁边）", "保留完整（可能小）", "拉伸填满（变形）", "完整显示（留空白）", "至少覆盖（可能超出）"
        };

        /// <summary>
        /// Indexes by the enum's integer value, so a value outside 0..4 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string ModeName(ResizeMode mode) { return ModeNames[(int)mode]; }

        /// <summary>
        /// Computes the canvas size and, through the out parameters, which part of the input to
        /// read and where on the canvas to draw it. With one side given, the other follows the
        /// aspect ratio: a 4000×3000 input with width 800 gives 800×600. Fit and Cover scale both
        /// sides by the smaller or the larger of the two side ratios, so an 800×800 request gives
        /// 800×600 for Fit and 1067×800 for Cover. Stretch uses the request as it is.
        /// </summary>
        public Size Resolve(Size input, out RectangleF source, out Rectangle destination)
        {
            // Defaults are to read the whole input and fill the whole canvas; only Crop and Pad
            // change these.
            source = new RectangleF(0, 0, input.Width, input.Height);
            // An unspecified dimension yields 0 here and is replaced just below from the other
            // side.
            double targetWidth = width.InPixels(input.Width);
            double targetHeight = height.InPixels(input.Height);
            if (!width.Specified)
                targetWidth = targetHeight * input.Width / input.Height;
            else if (!height.Specified)
                targetHeight = targetWidth * input.Height / input.Width;
            else if (Mode == ResizeMode.Fit || Mode == ResizeMode.Cover)
            {
                double ratio = Mode == ResizeMode.Fit
                    ? Math.Min(targetWidth / input.Width, targetHeight / input.Height)
                    : Math.Max(targetWidth / input.Width, targetHeight / input.Height);
                targetWidth = input.Width * ratio;
                targetHeight = input.Height * ratio;
            }
            // ToSide can throw here when Cover or a percentage pushes a side past MaxSide.
            var size = new Size(ToSide(targetWidth), ToSide(targetHeight));
            destination = new Rectangle(Point.Empty, size);
            // Crop keeps the requested canvas and reads a centred window with the canvas's aspect
            // ratio. For 4000×3000 into 800×800 the ratio is max(0.2, 0.2667) = 0.2667, so the
            // window is 3000×3000 starting at (500, 0).
            if (HasBothDimensions && Mode == ResizeMode.Crop)
            {
                var ratio = Math.Max((double)size.Width / input.Width, (double)size.Height / input.Height);
                // Math.Min stops rounding in size from pushing the window past the input edges.
                float sourceWidth = (float)Math.Min(input.Width, size.Width / ratio);
                float sourceHeight = (float)Math.Min(input.Height, size.Height / ratio);
                source = new RectangleF((input.Width - sourceWidth) / 2, (input.Height - sourceHeight) / 2,
                    sourceWidth, sourceHeight);
            }
            else if (HasBothDimensions && Mode == ResizeMode.Pad)
            {
                double ratio = Math.Min((double)size.Width / input.Width, (double)size.Height / input.Height);
                var contentSize = new Size(ToSide(input.Width * ratio), ToSide(input.Height * ratio));
                destination = new Rectangle((size.Width - contentSize.Width) / 2,
                    (size.Height - contentSize.Height) / 2, contentSize.Width, contentSize.Height);
            }
            return size;
        }

        /// <summary>
        /// Rounds half away from zero and throws InvalidDataException for sides over MaxSide.
        /// Anything below 1 is lifted to 1, so a 10000×10 image scaled to width 100 gets height 1
        /// instead of 0.
        /// </summary>
        private static int ToSide(double value)
        {
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded > MaxSide)
                throw new InvalidDataException("缩放后的单边尺寸超过 " + MaxSide + " 像素。");
            return Math.Max(1, (int)rounded);
        }

        /// <summary>
        /// A zero value means unspecified; TryParse stores only positive numbers.
        /// </summary>
        private struct Dimension
        {
            private decimal value;
            private bool percent;
            public bool Specified { get { return value > 0; } }
            /// <summary>
            /// Blank text succeeds with an unspecified dimension. A trailing ASCII or full-width
            /// percent sign marks a percentage, which may have a decimal point. Pixel values must
            /// be plain digits, because NumberStyles.None allows no sign, separator or decimal
            /// point, and must not exceed MaxSide. Invariant culture is tried first, then the
            /// current culture. Percentages have no upper bound here; the resulting side is checked
            /// in ToSide.
            /// </summary>
            public static bool TryParse(string text, out Dimension dimension)
            {
                dimension = new Dimension();
                text = text.Trim();
                if (text.Length == 0) return true;
                bool isPercent = text.EndsWith("%", StringComparison.Ordinal)
                    || text.EndsWith("％", StringComparison.Ordinal);
                if (isPercent) text = text.Substring(0, text.Length - 1).TrimEnd();
                decimal number;
                var styles = isPercent ? NumberStyles.AllowDecimalPoint : NumberStyles.None;
                if (!decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out number)
                    && !decimal.TryParse(text, styles, CultureInfo.CurrentCulture, out number)
                    || number <= 0 || !isPercent && number > MaxSide) return false;
                dimension = new Dimension { value = number, percent = isPercent };
                return true;
            }
            /// <summary>
            /// Percentages are rounded half away from zero with a floor of 1, so 50% of 4001 gives
            /// 2001 and 0.01% of 50 gives 1. Pixel values come back unchanged.
            /// </summary>
            public double InPixels(int original)
            {
                return percent ? Math.Max(1, Math.Round((double)value * original / 100,
                    MidpointRounding.AwayFromZero)) : (double)value;
            }
            /// <summary>
            /// Trailing zeros are dropped and the invariant culture is used. So 50.0% prints as
            /// "50%", which parses back to the same dimension, and an unspecified side prints as
            /// empty.
            /// </summary>
            public override string ToString()
            {
                return Specified
                    ? value.ToString("0.############################", CultureInfo.InvariantCulture)
                        + (percent ? "%" : "") : "";
            }
        }
    }

    /// <summary>
    /// Settings for one batch run, passed to ImageTools and ImageCompression. Quality defaults to
    /// 85 and is handed to the JPEG and extended encoders; Horizontal and Gap are used by Combine.
    /// </summary>
    internal sealed class ImageOptions
    {
        public ImageOperation Operation;
        public ImageOutput Format;
        public int Quality = 85;
        public long? TargetBytes;
        public ImageResize Resize;
        public bool AllowDownscale { get; set; }
        public WatermarkOptions Watermark;
        public bool Horizontal;
        public int Gap;
    }

    internal static class ImageTools
    {
        // Bound every untrusted image before System.Drawing allocates its first
        // scanline; a small file may otherwise declare a huge canvas.
        private const long PixelLimit = 32000000;
        /// <summary>
        /// Same value as ImageResize.MaxSide, so any side Resolve accepts also passes
        /// CheckDimensions.
        /// </summary>
        private const int SideLimit = ImageResize.MaxSide;
        private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>
        /// Bundles the arguments of one Run call, so the carriers' Run methods can be passed to
        /// BatchOutput.Write as stream-writing delegates.
        /// </summary>
        sealed class TaskCarrier
        {
            public string[] files;
            public ImageOptions options;
            public Action<string> progress;
            public CancellationToken token;
        }

        sealed class CombineCarrier
        {
            public TaskCarrier task;
            public bool pdf;
            public Size size;
            /// <summary>
            /// Chooses between the PDF writer and Combine; both receive the full file list and the
            /// shared cancellation token. Combine hands back the size of the joined picture.
            /// </summary>
            public void Run(Stream stream)
            {
                if (pdf) ImagePdfWriter.Write(task.files, stream, task.progress, task.token);
                else size = ImageTools.Combine(task.files, stream, task.options, task.progress, task.token);
            }
        }

        /// <summary>
        /// Holds the decoded bitmap, so the finally block in Run can dispose whatever Load
        /// returned.
        /// </summary>
        sealed class ImageCarrier
        {
            public Bitmap bitmap;
        }

        /// <summary>
        /// Carries what Resolve computed for one file; Run writes either the bitmap itself or a
        /// scaled copy.
        /// </summary>
        sealed class ResizeCarrier
        {
            public ImageCarrier image;
            public TaskCarrier task;
            public ImageOutput outputFormat;
            public Rectangle original;
            public RectangleF source;
            public Rectangle destination;
            public Size size;
            public void Run(Stream stream)
            {
                // When nothing was changed, as for every operation other than Resize, the bitmap
                // is encoded directly and no second full-size bitmap is allocated.
                if (size == image.bitmap.Size && source == original && destination == original)
                    ImageTools.Save(image.bitmap, stream, outputFormat, task.options.Quality, task.token);
                else using (var scaled = ImageTools.Scale(image.bitmap, size, source, destination))
                    ImageTools.Save(scaled, stream, outputFormat, task.options.Quality, task.token);
            }
        }

        /// <summary>
        /// Processes the batch and collects failures into the report instead of throwing. Each
        /// failed file becomes a Failed item plus an entry in Errors, and cancellation sets
        /// Cancelled and stops. The combine operations produce one item for all files; the others
        /// produce one item per file visited.
        /// </summary>
        public static BatchReport Run(string[] files, string directory, ImageOptions options,
            Action<string> progress, CancellationToken token)
        {
            var task = new TaskCarrier { files = files, options = options, progress = progress, token = token };
            var report = new BatchReport { Directory = directory };
            if (task.options.Operation == ImageOperation.CombineImage
                || task.options.Operation == ImageOperation.CombinePdf)
            {
                // The item starts as Failed, so any exception below leaves it marked failed
                // without extra work.
                var item = new BatchItem { Source = task.files.Length + " 张图片", Place = BatchPlace.Failed };
                report.Items.Add(item);
                try
                {
                    var combine = new CombineCarrier { task = task, pdf = task.options.Operation == ImageOperation.CombinePdf };
                    string output = BatchOutput.UniquePath(directory, "图片合并",
                        combine.pdf ? ".pdf" : Extension(task.options.Format));
                    BatchOutput.Write(output, combine.Run, task.token);
                    report.Files = 1;
                    item.Place = BatchPlace.Written; item.Destination = output;
                    item.After = FileStamp.Read(output);
                    item.Message = combine.pdf ? "合并为 PDF" : "合并为图片";
                    // The PDF has no pixel size to report, so only a combined image gives the size of
                    // the canvas it was drawn on.
                    if (!combine.pdf) item.OutputSize = combine.size;
                }
                catch (OperationCanceledException)
                {
                    report.Cancelled = true; item.Place = BatchPlace.Unchanged; item.Message = "已取消";
                }
                catch (Exception exception)
                {
                    item.Message = exception.Message; report.Errors.Add(exception.Message);
                }
                return report;
            }
            // Loaded once before the loop and shared by every file; the finally block disposes it.
            Bitmap watermark = null;
            try
            {
                if (task.options.Operation == ImageOperation.Watermark && task.options.Watermark.IsImage)
                    watermark = Load(task.options.Watermark.ImagePath);
                for (int pass = 0; pass < task.files.Length; pass++)
                {
                    // Cancellation is checked before each file starts; work already begun on a
                    // file stops only through its own token checks.
                    if (task.token.IsCancellationRequested) { report.Cancelled = true; break; }
                    string file = task.files[pass];
                    var item = new BatchItem { Source = file, Place = BatchPlace.Failed };
                    report.Items.Add(item);
                    task.progress(pass + 1 + " / " + task.files.Length + "  " + Path.GetFileName(file));
                    try
                    {
                        item.Before = FileStamp.Read(file);
                        var image = new ImageCarrier();
                        ImageOutput format;
                        image.bitmap = Load(file, out format);
                        try
                        {
                            item.InputSize = image.bitmap.Size;
                            if (task.options.Operation == ImageOperation.Compress)
                            {
                                // Compression picks its own output and fills the item itself. The
                                // continue still runs the finally below, so the bitmap is
                                // disposed.
                                ImageCompression.Run(image.bitmap, format, task.options, directory,
                                    item, task.token);
                                if (item.Place == BatchPlace.Written) report.Files++;
                                if (item.Place == BatchPlace.Failed)
                                    report.Errors.Add(Path.GetFileName(file) + "  " + item.Message);
                                continue;
                            }
                            // Resize and Watermark keep the decoded format; other operations
                            // convert to options.Format.
                            bool resize = task.options.Operation == ImageOperation.Resize;
                            bool replaceExtension = resize || task.options.Operation == ImageOperation.Watermark;
                            var resizeCarrier = new ResizeCarrier { image = image, task = task };
                            resizeCarrier.outputFormat = replaceExtension ? format : task.options.Format;
                            string currentExtension = Path.GetExtension(file);
                            // When ImageCompression.NameMatches accepts the current extension for
                            // the decoded format, a kept format reuses the source's own extension
                            // instead of the canonical one from Extension.
                            bool inPlace = ImageCompression.NameMatches(format, currentExtension);
                            string targetExtension = replaceExtension && inPlace ? currentExtension
                                : Extension(resizeCarrier.outputFormat);
                            string output = BatchOutput.UniquePath(directory, Path.GetFileNameWithoutExtension(file),
                                targetExtension);
                            // The watermark is drawn into the decoded bitmap before resizing, so
                            // it is scaled along with the picture.
                            if (task.options.Operation == ImageOperation.Watermark)
                                ImageWatermark.Apply(image.bitmap, watermark, task.options.Watermark, task.token);
                            // These defaults describe an unchanged copy; Resolve overwrites source
                            // and destination only for Resize.
                            resizeCarrier.original = new Rectangle(Point.Empty, image.bitmap.Size);
                            resizeCarrier.source = resizeCarrier.original;
                            resizeCarrier.destination = resizeCarrier.original;
                            resizeCarrier.size = resize
                                ? task.options.Resize.Resolve(image.bitmap.Size, out resizeCarrier.source, out resizeCarrier.destination)
                                : image.bitmap.Size;
                            BatchOutput.Write(output, resizeCarrier.Run, task.token);
                            item.Destination = output; item.After = FileStamp.Read(output);
                            item.OutputSize = resizeCarrier.size;
                            item.Place = BatchPlace.Written; item.Message = "处理成功";
                            // InPlace is false when the format changed, except that a switch
                            // between the two JPEG variants still counts as the same format.
                            // Otherwise it follows whether the extension matched.
                            item.InPlace = format != resizeCarrier.outputFormat
                                && (!IsJpeg(format) || !IsJpeg(resizeCarrier.outputFormat))
                                ? false : inPlace;
                            report.Files++;
                        }
                        finally { if (image.bitmap != null) image.bitmap.Dispose(); }
                    }
                    catch (OperationCanceledException)
                    {
                        report.Cancelled = true; item.Place = BatchPlace.Unchanged; item.Message = "已取消"; break;
                    }
                    catch (Exception exception)
                    {
                        item.Place = BatchPlace.Failed;
                        // Image.FromStream reports undecodable data as ArgumentException, which is
                        // shown as a damaged-image message instead of the raw exception text.
                        item.Message = exception is ArgumentException ? "图片损坏或无法解码" : exception.Message;
                        report.Errors.Add(Path.GetFileName(file) + "  " + item.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                // Reached when the watermark picture cannot be loaded, or when something outside
                // the per-file try fails. The batch stops and the failure is recorded as one extra
                // item.
                report.Errors.Add("水印文件  " + exception.Message);
                report.Items.Add(new BatchItem { Source = "水印文件", Place = BatchPlace.Failed,
                    Message = exception.Message });
            }
            finally
            {
                if (watermark != null) watermark.Dispose();
            }
            return report;
        }

        /// <summary>
        /// Overload for callers that need only the pixels, such as the watermark picture and
        /// Combine.
        /// </summary>
        internal static Bitmap Load(string path) { return Load(path, out _); }

        /// <summary>
        /// Checks the decoded format and dimensions before any pixel work, then reports the source
        /// format. Every accepted format other than PNG or BMP is JPEG. It applies the stored
        /// orientation and returns a new 32-bit ARGB bitmap.
        /// </summary>
        private static Bitmap Load(string path, out ImageOutput format)
        {
            using (var stream = File.OpenRead(path))
            using (var source = Image.FromStream(stream, true, true))
            {
                ValidateImage(source);
                format = source.RawFormat.Guid == ImageFormat.Png.Guid ? ImageOutput.Png
                    : source.RawFormat.Guid == ImageFormat.Bmp.Guid ? ImageOutput.Bmp : ImageOutput.Jpeg;
                // Indexed by the orientation value; only slots 2 to 8 are reached because of the
                // check below.
                var actions = new[] {
                    RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone,
                    RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone,
                    RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
                    RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX,
                    RotateFlipType.Rotate270FlipNone
                };
                int orientation = Orientation(source);
                if (orientation > 1) source.RotateFlip(actions[orientation]);
                // Either branch yields a 32-bit ARGB result: a bitmap already in that format is
                // cloned, and anything else is redrawn at the same size by Scale.
                var indexed = source as Bitmap;
                return indexed != null && indexed.PixelFormat == PixelFormat.Format32bppArgb
                    ? indexed.Clone(new Rectangle(Point.Empty, indexed.Size), PixelFormat.Format32bppArgb)
                    : Scale(source, source.Size);
            }
        }

        /// <summary>
        /// Opens without image-data validation to get the size Load would return. Orientations 5 to
        /// 8 rotate by 90 or 270 degrees, so width and height swap, matching Load and keeping
        /// Combine's size check consistent.
        /// </summary>
        private static Size InspectSize(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var source = Image.FromStream(stream, false, false))
            {
                ValidateImage(source);
                return Orientation(source) >= 5 ? new Size(source.Height, source.Width) : source.Size;
            }
        }

        /// <summary>
        /// Accepts JPEG, PNG and BMP by their decoded format, not by file extension, then applies
        /// the size limits.
        /// </summary>
        private static void ValidateImage(Image image)
        {
            if (image.RawFormat.Guid != ImageFormat.Jpeg.Guid
                && image.RawFormat.Guid != ImageFormat.Png.Guid
                && image.RawFormat.Guid != ImageFormat.Bmp.Guid)
                throw new InvalidDataException("请选择 JPG、PNG 或 BMP 图片。");
            CheckDimensions(image.Width, image.Height);
        }

        /// <summary>
        /// Returns 1 when the property is absent, empty or outside 1..8, so unknown values mean no
        /// rotation. Only the first byte of the value is read.
        /// </summary>
        private static int Orientation(Image image)
        {
            const int Id = 0x0112;
            if (!image.PropertyIdList.Contains(Id)) return 1;
            byte[] value = image.GetPropertyItem(Id).Value;
            return value.Length > 0 && value[0] >= 1 && value[0] <= 8 ? value[0] : 1;
        }

        /// <summary>
        /// Draws the source, or its crop rectangle, onto a new 32-bit ARGB bitmap of the given
        /// size, inside the destination rectangle when one is given. The bitmap is disposed if
        /// drawing fails, so only a finished bitmap leaves the method.
        /// </summary>
        internal static Bitmap Scale(Image source, Size size, RectangleF? crop = null, Rectangle? destination = null)
        {
            CheckDimensions(size.Width, size.Height);
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var attributes = new ImageAttributes())
                {
                    // SourceCopy writes source pixels, alpha included, instead of blending them
                    // onto the empty canvas.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // Mirroring at the edges lets bicubic sampling read real pixels beyond the
                    // border instead of transparent ones, which would leave a faint fringe.
                    attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    var region = crop ?? new RectangleF(0, 0, source.Width, source.Height);
                    graphics.DrawImage(source, destination ?? new Rectangle(Point.Empty, size),
                        region.X, region.Y, region.Width, region.Height,
                        GraphicsUnit.Pixel, attributes);
                }
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }

        /// <summary>
        /// Works in two passes, so the canvas is sized and checked before any picture is decoded.
        /// The first pass reads sizes; the second loads and draws each picture in order. Along the
        /// main axis the sides plus gaps add up, and across it the largest side wins. Three
        /// pictures of 100×50, 200×80 and 150×60 joined horizontally with a gap of 10 give 470×80,
        /// with the 50-high picture drawn at y = 15.
        /// </summary>
        private static Size Combine(string[] inputs, Stream stream, ImageOptions options,
            Action<string> progress, CancellationToken token)
        {
            var sizes = new Size[inputs.Length];
            // Kept as long, so a large gap times many files cannot overflow before
            // CheckDimensions.
            long length = (long)options.Gap * (inputs.Length - 1);
            int extent = 0;
            for (int pass = 0; pass < inputs.Length; pass++)
            {
                token.ThrowIfCancellationRequested();
                progress("检查尺寸 " + (pass + 1) + " / " + inputs.Length);
                // The file name is added so the report shows which input failed.
                try { sizes[pass] = InspectSize(inputs[pass]); }
                catch (Exception exception)
                { throw new InvalidDataException(Path.GetFileName(inputs[pass]) + "  " + exception.Message, exception); }
                length += options.Horizontal ? sizes[pass].Width : sizes[pass].Height;
                extent = Math.Max(extent, options.Horizontal ? sizes[pass].Height : sizes[pass].Width);
            }
            long width = options.Horizontal ? length : extent;
            long height = options.Horizontal ? extent : length;
            // Checked while still long, so the int casts below cannot overflow.
            CheckDimensions(width, height);
            using (var canvas = new Bitmap((int)width, (int)height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(canvas))
                {
                    int offset = 0;
                    for (int pass = 0; pass < inputs.Length; pass++)
                    {
                        token.ThrowIfCancellationRequested();
                        progress("拼接 " + (pass + 1) + " / " + inputs.Length);
                        using (var image = Load(inputs[pass]))
                        {
                            // A file replaced between the two passes would no longer fit the
                            // precomputed layout, so the join stops.
                            if (image.Size != sizes[pass]) throw new IOException("图片尺寸在处理期间发生变化：" + Path.GetFileName(inputs[pass]));
                            graphics.DrawImageUnscaled(image, options.Horizontal ? offset
                                : (extent - image.Width) / 2, options.Horizontal ? (extent - image.Height) / 2 : offset);
                            offset += options.Gap + (options.Horizontal ? image.Width : image.Height);
                        }
                    }
                }
                // Save gets no token here; cancellation is honoured at the per-picture checks
                // above.
                Save(canvas, stream, options.Format, options.Quality);
                return canvas.Size;
            }
        }

        /// <summary>
        /// Draws the image on a white 24-bit canvas, so transparent pixels become white in formats
        /// without alpha.
        /// </summary>
        internal static Bitmap Flatten(Image image)
        {
            var flat = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            try { using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImageUnscaled(image, 0, 0); } return flat; }
            catch { flat.Dispose(); throw; }
        }

        /// <summary>
        /// PNG, TIFF and GIF are saved from the bitmap as it is, and ICO, WebP and AVIF go to their
        /// own writers. Every other format, including BMP and both JPEG variants, is flattened onto
        /// white first. The token reaches only the ICO and extended writers.
        /// </summary>
        internal static void Save(Bitmap bitmap, Stream stream, ImageOutput format, int quality,
            CancellationToken token = default(CancellationToken))
        {
            // Preserve transparency for PNG; flatten only formats without alpha.
            switch (format)
            {
                case ImageOutput.Png: bitmap.Save(stream, ImageFormat.Png); return;
                case ImageOutput.Tiff: bitmap.Save(stream, ImageFormat.Tiff); return;
                case ImageOutput.Gif: bitmap.Save(stream, ImageFormat.Gif); return;
                case ImageOutput.Ico: IconOutput.Write(bitmap, stream, token); return;
                case ImageOutput.WebP:
                case ImageOutput.Avif:
                    ExtendedImageCodecs.Write(bitmap, stream, format, quality, token);
                    return;
            }
            using (var flat = Flatten(bitmap))
            {
                if (format == ImageOutput.Bmp) flat.Save(stream, ImageFormat.Bmp);
                else SaveJpeg(flat, stream, quality);
            }
        }

        /// <summary>
        /// Quality is cast to long because the JPEG encoder's quality parameter must be an
        /// EncoderParameter of type Long.
        /// </summary>
        internal static void SaveJpeg(Bitmap flat, Stream stream, int quality)
        {
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                flat.Save(stream, JpegCodec, parameters);
            }
        }

        /// <summary>
        /// Jpeg and any value not listed fall back to ".jpg"; JpegLong is the variant written as
        /// ".jpeg".
        /// </summary>
        internal static string Extension(ImageOutput format)
        {
            switch (format)
            {
                case ImageOutput.Png: return ".png";
                case ImageOutput.Bmp: return ".bmp";
                case ImageOutput.JpegLong: return ".jpeg";
                case ImageOutput.WebP: return ".webp";
                case ImageOutput.Tiff: return ".tiff";
                case ImageOutput.Avif: return ".avif";
                case ImageOutput.Gif: return ".gif";
                case ImageOutput.Ico: return ".ico";
                default: return ".jpg";
            }
        }

        internal static bool IsJpeg(ImageOutput format) { return format == ImageOutput.Jpeg || format == ImageOutput.JpegLong; }

        /// <summary>
        /// Takes longs so width times height cannot overflow. 16000 × 2000 is exactly 32,000,000
        /// and passes, while 16000 × 2001 is rejected.
        /// </summary>
        internal static void CheckDimensions(long width, long height)
        {
            if (width < 1 || height < 1 || width > SideLimit || height > SideLimit || width * height > PixelLimit)
                throw new InvalidDataException("图片超出单边 16000 像素或总计 3200 万像素的处理范围。");
        }
    }

    /// <summary>
    /// Holds either a text or a picture watermark; a non-null ImagePath makes it a picture
    /// watermark for IsImage, HasSource and PresetValue.
    /// </summary>
    internal sealed class WatermarkOptions
    {
        public const int DefaultFontSize = 24;
        /// <summary>
        /// MaxFontSize and MaxMargin are the upper bounds ReadPreset enforces.
        /// </summary>
        public const int MaxFontSize = 1000;
        public const int DefaultMargin = 10;
        public const int MaxMargin = 5000;
        public const int DefaultOpacity = 50;
        public string Text;
        public string ImagePath;
        public int FontSize = DefaultFontSize;
        public int Margin = DefaultMargin;
        public Color TextColor = Color.White;
        public int Angle;
        public int Opacity = DefaultOpacity;
        public bool Tile;
        public WatermarkPosition Position;
        public bool IsImage { get { return ImagePath != null; } }
        /// <summary>
        /// Checks only the field the watermark kind uses, so a blank Text passes as long as a
        /// picture path is set.
        /// </summary>
        public bool HasSource { get { return !string.IsNullOrWhiteSpace(IsImage ? ImagePath : Text); } }
        /// <summary>
        /// Writes nine comma-separated fields. The text or path is Base64-encoded UTF-8, and Base64
        /// has no commas, so any text survives the Split in ReadPreset. Colour is stored as a
        /// signed ARGB integer and the position by its enum name.
        /// </summary>
        public string PresetValue()
        {
            return string.Join(",", new[] {
                IsImage ? "1" : "0",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(IsImage ? ImagePath : Text)),
                FontSize.ToString(CultureInfo.InvariantCulture),
                Margin.ToString(CultureInfo.InvariantCulture),
                TextColor.ToArgb().ToString(CultureInfo.InvariantCulture),
                Angle.ToString(CultureInfo.InvariantCulture),
                Opacity.ToString(CultureInfo.InvariantCulture),
                Tile ? "1" : "0", Position.ToString()
            });
        }
        /// <summary>
        /// Returns null when the field count is not nine, the kind flag is not 0 or 1, or font size
        /// is outside 1..MaxFontSize. It also returns null for margin outside 0..MaxMargin, angle
        /// outside -180..180, opacity outside 0..100, a bad tile flag or position, invalid Base64,
        /// or blank decoded text.
        /// </summary>
        public static WatermarkOptions ReadPreset(string text)
        {
            var parts = text.Split(',');
            int fontSize, margin, argb, angle, opacity;
            WatermarkPosition position;
            if (parts.Length != 9 || parts[0] != "0" && parts[0] != "1"
                || !int.TryParse(parts[2], out fontSize) || fontSize < 1 || fontSize > MaxFontSize
                || !int.TryParse(parts[3], out margin) || margin < 0 || margin > MaxMargin
                || !int.TryParse(parts[4], out argb) || !int.TryParse(parts[5], out angle)
                || angle < -180 || angle > 180 || !int.TryParse(parts[6], out opacity)
                || opacity < 0 || opacity > 100 || parts[7] != "0" && parts[7] != "1"
                || !Enum.TryParse(parts[8], out position) || !Enum.IsDefined(typeof(WatermarkPosition), position))
                return null;
            string decoded;
            try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); }
            catch (FormatException) { return null; }
            // A blank source would give a watermark with nothing to draw, the same case HasSource
            // treats as false.
            if (string.IsNullOrWhiteSpace(decoded)) return null;
            return new WatermarkOptions {
                Text = parts[0] == "0" ? decoded : null,
                ImagePath = parts[0] == "1" ? decoded : null, FontSize = fontSize,
                Margin = margin, TextColor = Color.FromArgb(argb), Angle = angle,
                Opacity = opacity, Tile = parts[7] == "1", Position = position
            };
        }
        /// <summary>
        /// Keeps the part after the last backslash or slash. With no separator the index is -1 and
        /// the whole string is returned, so "C:\pics\logo.png" gives "logo.png" and "logo.png"
        /// stays as it is.
        /// </summary>
        public static string ImageName(string path)
        {
            int separator = path.LastIndexOfAny(new[] { '\\', '/' });
            return path.Substring(separator + 1);
        }
    }
}
