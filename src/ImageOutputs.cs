/*
 * The batch image writers the tools page hands its work to. ImageCompression re-encodes one image
 * in its own format, searching the JPEG quality that meets a target size. IconOutput writes an ICO
 * file whose entries are PNG images of the standard icon sizes. ImagePdfWriter puts pictures into
 * one PDF, a page per picture, each page sized to its picture and holding it as a JPEG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace BriveNix
{
    internal static class ImageCompression
    {
        /// <summary>
        /// Writes the compressed copy beside the others in directory and fills item. JPEG is
        /// written at the chosen quality, or at the highest quality whose file fits TargetBytes; PNG
        /// and BMP are stored losslessly in the smallest form the encoders give.
        /// </summary>
        public static void Run(Bitmap bitmap, ImageOutput format, ImageOptions options, string directory, BatchItem item, CancellationToken token)
        {
            byte[] data = Encode(bitmap, format, options, token);
            if (options.TargetBytes.HasValue && data.Length > options.TargetBytes.Value)
            {
                item.Place = BatchPlace.Failed;
                item.Message = "无法压缩到目标大小";
                return;
            }
            string output = BatchOutput.UniquePath(directory, Path.GetFileNameWithoutExtension(item.Source), Path.GetExtension(item.Source));
            BatchOutput.Write(output, stream => stream.Write(data, 0, data.Length), token);
            item.Destination = output; item.After = FileStamp.Read(output);
            item.OutputSize = bitmap.Size;
            item.InPlace = NameMatches(format, Path.GetExtension(item.Source));
            item.Place = BatchPlace.Written;
            item.Message = item.Before != null && data.Length < item.Before.Length
                ? "已压缩 " + (100 - data.Length * 100 / Math.Max(1, item.Before.Length)) + "%" : "处理成功";
        }

        private static byte[] Encode(Bitmap bitmap, ImageOutput format, ImageOptions options, CancellationToken token)
        {
            if (!ImageTools.IsJpeg(format))
            {
                using (var memory = new MemoryStream())
                {
                    // A PNG stays a PNG, in the palette form whenever it has few enough colours.
                    if (format == ImageOutput.Png) LosslessPng.Write(bitmap, memory, token);
                    // A BMP stays a BMP: 8-bit when it has few enough opaque colours, else flattened onto white.
                    else if (!IndexedBitmap.TryWrite(bitmap, memory, token)) ImageTools.Save(bitmap, memory, ImageOutput.Bmp, options.Quality, token);
                    return memory.ToArray();
                }
            }
            using (var flat = ImageTools.Flatten(bitmap))
            {
                if (!options.TargetBytes.HasValue) return Jpeg(flat, options.Quality);
                // Binary search over qualities 10..100 for the best that fits.
                int low = 10, high = 100; byte[] best = null;
                while (low <= high)
                {
                    token.ThrowIfCancellationRequested();
                    int middle = (low + high) / 2;
                    byte[] attempt = Jpeg(flat, middle);
                    if (attempt.Length <= options.TargetBytes.Value) { best = attempt; low = middle + 1; }
                    else high = middle - 1;
                }
                return best ?? Jpeg(flat, 10);
            }
        }

        private static byte[] Jpeg(Bitmap flat, int quality)
        {
            using (var memory = new MemoryStream()) { ImageTools.SaveJpeg(flat, memory, quality); return memory.ToArray(); }
        }

        /// <summary>Whether the file extension is one the format is stored under.</summary>
        public static bool NameMatches(ImageOutput format, string extension)
        {
            string name = (extension ?? "").ToLowerInvariant();
            if (ImageTools.IsJpeg(format)) return name == ".jpg" || name == ".jpeg" || name == ".jpe" || name == ".jfif";
            if (format == ImageOutput.Tiff) return name == ".tif" || name == ".tiff";
            return name == ImageTools.Extension(format);
        }
    }

    internal static class IconOutput
    {
        private static readonly int[] Sizes = { 256, 128, 64, 48, 32, 16 };

        /// <summary>
        /// One entry per standard size not larger than the picture (at least the 16-pixel one),
        /// each the picture scaled into a transparent square and stored as PNG.
        /// </summary>
        public static void Write(Bitmap bitmap, Stream stream, CancellationToken token)
        {
            var images = new List<KeyValuePair<int, byte[]>>();
            int largest = Math.Max(bitmap.Width, bitmap.Height);
            foreach (int size in Sizes)
            {
                if (size > largest && size != 16) continue;
                token.ThrowIfCancellationRequested();
                using (var square = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                using (var memory = new MemoryStream())
                {
                    float scale = Math.Min((float)size / bitmap.Width, (float)size / bitmap.Height);
                    float w = bitmap.Width * scale, h = bitmap.Height * scale;
                    using (var g = Graphics.FromImage(square))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(bitmap, (size - w) / 2, (size - h) / 2, w, h);
                    }
                    LosslessPng.Write(square, memory, token);
                    images.Add(new KeyValuePair<int, byte[]>(size, memory.ToArray()));
                }
            }
            var writer = new BinaryWriter(stream);
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)images.Count);
            int offset = 6 + 16 * images.Count;
            foreach (var image in images)
            {
                // A size of 256 is written as 0 in the one-byte fields.
                writer.Write((byte)(image.Key & 0xFF)); writer.Write((byte)(image.Key & 0xFF));
                writer.Write((byte)0); writer.Write((byte)0);
                writer.Write((short)1); writer.Write((short)32);
                writer.Write(image.Value.Length); writer.Write(offset);
                offset += image.Value.Length;
            }
            foreach (var image in images) writer.Write(image.Value);
            writer.Flush();
        }
    }

    internal static class ImagePdfWriter
    {
        /// <summary>One page per image file, in the given order.</summary>
        public static void Write(string[] files, Stream stream, Action<string> progress, CancellationToken token)
        {
            Write(files.Length, stream, index =>
            {
                Bitmap image = ImageTools.Load(files[index]);
                return Tuple.Create(image, new SizeF(image.Width * .75f, image.Height * .75f));
            }, progress, token);
        }

        /// <summary>
        /// Asks render for each page's picture and its size in points; the pictures are disposed
        /// here once written.
        /// </summary>
        public static void Write(int pages, Stream stream, Func<int, Tuple<Bitmap, SizeF>> render, Action<string> progress, CancellationToken token)
        {
            // Objects: 1 catalog, 2 page tree, then per page: page, content, image.
            var offsets = new List<long>();
            var output = new CountingWriter(stream);
            output.Text("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            var kids = new StringBuilder();
            for (int i = 0; i < pages; i++) kids.Append(3 + 3 * i).Append(" 0 R ");
            offsets.Add(output.Position); output.Text("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            offsets.Add(output.Position); output.Text("2 0 obj\n<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>\nendobj\n");
            for (int i = 0; i < pages; i++)
            {
                token.ThrowIfCancellationRequested();
                if (progress != null) progress((i + 1) + " / " + pages + " 页");
                var page = render(i);
                byte[] jpeg; int width, height;
                using (Bitmap picture = page.Item1)
                using (Bitmap flat = ImageTools.Flatten(picture))
                using (var memory = new MemoryStream())
                {
                    ImageTools.SaveJpeg(flat, memory, 90);
                    jpeg = memory.ToArray(); width = flat.Width; height = flat.Height;
                }
                string w = Number(page.Item2.Width), h = Number(page.Item2.Height);
                int id = 3 + 3 * i;
                string content = "q " + w + " 0 0 " + h + " 0 0 cm /Im0 Do Q\n";
                offsets.Add(output.Position);
                output.Text(id + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Resources << /XObject << /Im0 " + (id + 2) + " 0 R >> >> /Contents " + (id + 1) + " 0 R >>\nendobj\n");
                offsets.Add(output.Position);
                output.Text((id + 1) + " 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
                offsets.Add(output.Position);
                output.Text((id + 2) + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + width + " /Height " + height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                output.Bytes(jpeg);
                output.Text("\nendstream\nendobj\n");
            }
            long xref = output.Position;
            var table = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            table.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            output.Text(table.ToString());
        }

        private static string Number(float value) { return Math.Round(value, 2).ToString(CultureInfo.InvariantCulture); }

        /// <summary>Writes Latin-1 text and raw bytes while counting the offset the xref table needs.</summary>
        private sealed class CountingWriter
        {
            private readonly Stream stream;
            public long Position { get; private set; }
            public CountingWriter(Stream stream) { this.stream = stream; }
            public void Text(string text) { Bytes(Encoding.GetEncoding(28591).GetBytes(text)); }
            public void Bytes(byte[] data) { stream.Write(data, 0, data.Length); Position += data.Length; }
        }
    }
}
