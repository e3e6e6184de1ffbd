/*
 * Drives the image batch tools end to end on real files inside a temporary folder, which Dispose
 * deletes with everything in it. Inputs draws the source images, and Run hands a file list to
 * ImageTools.Run with an output folder of its own. The tests cover conversion to each output
 * format, resizing, compression and watermarking, combining inputs into one image or a PDF and
 * turning that PDF back into pages, replacing the originals, and the resize page. The resize page
 * test is driven through its private members while MessageLoop pumps its asynchronous work.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BriveNix.Tests
{
    public class BatchTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brivenix-batch-" + Guid.NewGuid().ToString("N"))).FullName;
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Input 0 is a red circle on a 40×30 image and input 1 a blue circle on 50×30, and later
        /// size checks rely on this. With withBad, index 2 is a text file with a .png name, so
        /// exactly one input fails.
        /// </summary>
        string[] Inputs(bool withBad)
        {
            var files = new[] { Color.Red, Color.Blue }.Select((color, i) =>
            {
                string path = Path.Combine(folder, "in" + i + ".png");
                using (var bitmap = new Bitmap(40 + i * 10, 30))
                {
                    using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.FillEllipse(new SolidBrush(color), 5, 5, 20, 20); }
                    bitmap.Save(path);
                }
                return path;
            }).ToList();
            // files[2] is the bad path that was just added.
            if (withBad) { files.Add(Path.Combine(folder, "bad.png")); File.WriteAllText(files[2], "not an image"); }
            return files.ToArray();
        }

        BatchReport Run(string[] files, ImageOptions options)
        {
            // A fresh GUID folder on each call keeps successive runs in one test from overwriting
            // each other's outputs.
            string output = Directory.CreateDirectory(Path.Combine(folder, "out-" + Guid.NewGuid().ToString("N"))).FullName;
            // The progress callback is ignored and the run cannot be cancelled.
            return ImageTools.Run(files, output, options, _ => { }, CancellationToken.None);
        }

        [Fact]
        public void ConvertWritesEveryFormatAndReportsTheBadInput()
        {
            string[] files = Inputs(true);
            // Every output format runs on the same three inputs, two good and one bad.
            foreach (ImageOutput format in new[] { ImageOutput.Png, ImageOutput.Jpeg, ImageOutput.WebP, ImageOutput.Tiff, ImageOutput.Avif, ImageOutput.Bmp, ImageOutput.Gif, ImageOutput.Ico })
            {
                var report = Run(files, new ImageOptions { Operation = ImageOperation.Convert, Format = format });
                // Two files are written from three inputs, and only the third item fails, with a
                // single error.
                Assert.Equal(2, report.Files);
                Assert.Equal(BatchPlace.Failed, report.Items[2].Place);
                Assert.Single(report.Errors);
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(ImageTools.Extension(format), Path.GetExtension(report.Items[i].Destination));
                    // Outputs are opened with MagickImage rather than ImageTools.Load. ICO does
                    // not keep the source width: the 40-wide input comes out 32 wide and the
                    // 50-wide input 48 wide, while every other format keeps 40 and 50.
                    using (var written = new ImageMagick.MagickImage(report.Items[i].Destination)) Assert.Equal(format == ImageOutput.Ico ? (i == 0 ? 32 : 48) : 40 + i * 10, (int)written.Width);
                }
            }
        }

        [Fact]
        public void ResizeCompressAndWatermarkWriteImagesThatOpen()
        {
            string[] files = Inputs(false);
            ImageResize resize;
            // Stretch ignores the aspect ratio, so both inputs must come out exactly 20×20.
            Assert.True(ImageResize.TryCreate("20", "20", ResizeMode.Stretch, out resize));
            var resized = Run(files, new ImageOptions { Operation = ImageOperation.Resize, Resize = resize });
            Assert.All(resized.Items, item => { using (var image = ImageTools.Load(item.Destination)) Assert.Equal(new Size(20, 20), image.Size); });
            var compressed = Run(files, new ImageOptions { Operation = ImageOperation.Compress, Quality = 60 });
            // Compressing at quality 60 still writes PNG, which the check shows by comparing the
            // first four bytes with the PNG signature.
            Assert.All(compressed.Items, item => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(item.Destination).Take(4)));
            // The blue input serves as the watermark image at full opacity.
            var marked = Run(files, new ImageOptions { Operation = ImageOperation.Watermark, Watermark = new WatermarkOptions { ImagePath = files[1], Opacity = 100 } });
            // The joined errors become the failure message, so a failing run shows why.
            Assert.True(2 == marked.Files, string.Join("; ", marked.Errors));
            // At least one pixel of the red input must change. Both images are indexed by the
            // output's size, so the watermarked image is expected to keep the source size.
            using (var before = ImageTools.Load(files[0]))
            using (var after = ImageTools.Load(marked.Items[0].Destination))
                Assert.Contains(Enumerable.Range(0, after.Width * after.Height), p => after.GetPixel(p % after.Width, p / after.Width) != before.GetPixel(p % after.Width, p / after.Width));
        }

        [Fact]
        public void CombinedImageAndPdfHoldEveryInput()
        {
            string[] files = Inputs(false);
            // Placed side by side with a gap of 4, the canvas is 40 + 4 + 50 = 94 wide and as tall
            // as the taller input, 30.
            var image = Run(files, new ImageOptions { Operation = ImageOperation.CombineImage, Format = ImageOutput.Png, Horizontal = true, Gap = 4 });
            Assert.Equal(new Size(40 + 50 + 4, 30), image.Items[0].OutputSize);
            // A format that ImageTools.Load cannot read still combines cleanly and reports the canvas size.
            var tiff = Run(files, new ImageOptions { Operation = ImageOperation.CombineImage, Format = ImageOutput.Tiff });
            Assert.Empty(tiff.Errors);
            // Without Horizontal or Gap the inputs stack vertically with no gap: width max(40, 50)
            // = 50, height 30 + 30 = 60.
            Assert.Equal(new Size(50, 60), tiff.Items[0].OutputSize);
            var pdf = Run(files, new ImageOptions { Operation = ImageOperation.CombinePdf });
            string output = Directory.CreateDirectory(Path.Combine(folder, "pages")).FullName;
            File.WriteAllText(Path.Combine(folder, "fake.pdf"), "not a pdf");
            // The combined PDF is rendered at 72 dpi together with a text file named fake.pdf,
            // which must fail on its own without stopping the real one.
            var pages = PdfImages.Run(new[] { pdf.Items[0].Destination, Path.Combine(folder, "fake.pdf") }, output, ImageOutput.Png, 72, _ => { }, CancellationToken.None);
            // One page per combined input gives two pages.
            Assert.Equal(2, pages.Items[0].Pages);
            // The pages land in a single subfolder of the output folder.
            string[] written = Directory.GetFiles(Directory.GetDirectories(output).Single());
            Assert.Equal(2, written.Length);
            // Opening each page with Load shows that every page is a readable image.
            foreach (string page in written) using (ImageTools.Load(page)) { }
            Assert.Equal(BatchPlace.Failed, pages.Items[1].Place);
            Assert.Single(pages.Errors);
        }
    
        [Fact]
        public void ReplaceSwapsUnchangedOriginalsAndKeepsTheCopyOfAChangedOne()
        {
            string[] files = Inputs(false);
            ImageResize resize;
            Assert.True(ImageResize.TryCreate("20", "20", ResizeMode.Stretch, out resize));
            // As the images page runs a batch: a run folder of its own beside the sources.
            var report = ImageTools.Run(files, BatchFiles.CreateImageFolder(folder), new ImageOptions { Operation = ImageOperation.Resize, Resize = resize }, _ => { }, CancellationToken.None);
            report.OwnsOutputFolder = true;
            // Changing the second source after the run means Replace must leave that original
            // alone.
            File.AppendAllText(files[1], "changed");
            // Replace returns how many originals it swapped, here only the first.
            Assert.Equal(1, BatchFiles.Replace(report, CancellationToken.None));
            Assert.Equal(BatchPlace.Replaced, report.Items[0].Place);
            using (var replaced = ImageTools.Load(files[0])) Assert.Equal(new Size(20, 20), replaced.Size);
            // The resized copy is moved over the original, so it is gone from the run folder.
            Assert.False(File.Exists(report.Items[0].Destination));
            Assert.Equal(BatchPlace.Written, report.Items[1].Place);
            // The copy of the changed source stays where it was written.
            Assert.True(File.Exists(report.Items[1].Destination));
        }

        [Fact]
        public void ResizePageRunsAtATypedPercentage()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Installing the loop on this thread brings the page's awaited work back here, where
            // RunUntil runs it.
            var loop = MessageLoop.Install();
            var settings = WorkbenchSettings.Load(Path.Combine(folder, "settings.ini"));
            using (var page = new BatchToolPage(false, new BatchJob(), settings))
            {
                Func<string, NumericTextBox> field = name => (NumericTextBox)typeof(BatchToolPage).GetField(name, flags).GetValue(page);
                foreach (var typed in new[] { Tuple.Create("resizeHeight", "0%"), Tuple.Create("resizeWidth", "50%") })
                {
                    // Each character goes through the box's own OnKeyPress. If the handler does
                    // not mark it handled, it is appended the way ordinary typing would add it.
                    foreach (char key in typed.Item2)
                    {
                        var press = new KeyPressEventArgs(key);
                        typeof(NumericTextBox).GetMethod("OnKeyPress", flags).Invoke(field(typed.Item1), new object[] { press });
                        if (!press.Handled) field(typed.Item1).AppendText(key.ToString());
                    }
                    // Commit applies what was typed, as leaving the box would.
                    field(typed.Item1).Commit();
                }
                // A height of "0%" is not kept: the box ends up empty, so height follows the
                // width.
                Assert.Equal("", field("resizeHeight").Text);
                // The committed width is written to the settings under its key.
                Assert.Equal("50%", settings.Read("images.resize_width_value", null));
                page.AddFiles(Inputs(false));
                typeof(BatchToolPage).GetMethod("SetOutputFolder", flags).Invoke(page, new object[] { folder });
                typeof(BatchToolPage).GetMethod("SelectOperation", flags).Invoke(page, new object[] { ImageOperation.Resize });
                typeof(BatchToolPage).GetMethod("Start", flags).Invoke(page, null);
                // RunUntil polls for at most about ten seconds until the page has stored its
                // report.
                loop.RunUntil(() => typeof(BatchToolPage).GetField("currentReport", flags).GetValue(page) != null);
                var report = (BatchReport)typeof(BatchToolPage).GetField("currentReport", flags).GetValue(page);
                // 50% of the width with an empty height keeps the aspect ratio: 40×30 becomes
                // 20×15 and 50×30 becomes 25×15.
                Assert.Equal(new[] { new Size(20, 15), new Size(25, 15) }, report.Items.Select(item => item.OutputSize));
            }
        }
    }
}
