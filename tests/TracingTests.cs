/*
 * Builds small black-on-white bitmaps and runs them through the tracing pipeline. Tracer.Find
 * turns a Raster into outlines, which then feed PlotWriter for plotter output and FinishRenderer
 * with FinishCanvas for the watermarked preview, while Enhancer enlarges a snapshot that is saved
 * as PNG. Each test checks the output by numbers: areas, bounds, plot coordinates, image size and
 * pixel brightness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BriveNix.Tests
{
    public class TracingTests
    {
        /// <summary>
        /// Fills a white bitmap of the given size with each rectangle in solid black, so every
        /// shape is a plain dark region on the background.
        /// </summary>
        internal static Raster Drawing(int width, int height, params Rectangle[] shapes)
        {
            var image = new Bitmap(width, height);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                foreach (var shape in shapes) g.FillRectangle(Brushes.Black, shape);
            }
            return new Raster(image, image.Size);
        }

        [Fact]
        public void TracesEachDarkShapeAsOneOutline()
        {
            using (var raster = Drawing(60, 40, new Rectangle(5, 5, 10, 10), new Rectangle(30, 10, 20, 15)))
            {
                TraceResult result = Tracer.Find(raster, Workbench.DefaultThreshold, false, 2, 0.7, CancellationToken.None);
                Assert.Equal(2, result.Outlines.Count);
                // TwiceArea holds double the enclosed area: the 10 by 10 square gives 200 and the
                // 20 by 15 rectangle 600; the bounds join (5,5)-(15,15) with (30,10)-(50,25).
                Assert.Equal(new[] { 200L, 600L }, result.Outlines.Select(o => o.TwiceArea).OrderBy(a => a));
                Assert.Equal(Rectangle.FromLTRB(5, 5, 50, 25), result.Bounds);
            }
        }
    
        [Fact]
        public void PlotHoldsTheKeptShapesScaledByTheDeviceProfile()
        {
            string profile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-test.ini");
            string output = Path.GetTempFileName();
            // The profile is written to the base directory, where this test expects the plot
            // writer to find it; the finally removes it so no other test picks it up.
            File.WriteAllLines(profile, new[] { "units=10", "offset_x=5", "mirror_x=0" });
            try
            {
                using (var raster = Drawing(60, 40, new Rectangle(5, 5, 10, 10), new Rectangle(30, 10, 20, 15)))
                {
                    TraceResult traced = Tracer.Find(raster, Workbench.DefaultThreshold, false, 2, 0.7, CancellationToken.None);
                    // As the page does once the small square is removed in the preview.
                    var kept = new TraceResult(traced.Outlines.Where(o => o.TwiceArea == 600).ToList());
                    PlotWriter.Save(kept, 20, 15, false, false, output);
                }
                string[] commands = File.ReadAllText(output).Split(new[] { ";\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // The output is split into HP-GL commands; exactly one pen-up move with
                // coordinates means only the one kept outline was drawn.
                Assert.Equal(1, commands.Count(c => c.StartsWith("PU") && c.Length > 2));
                var points = commands.Where(c => c.StartsWith("PU") || c.StartsWith("PD")).SelectMany(c => c.Substring(2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse).ToList();
                // Coordinates come as x,y pairs, so even positions are x and odd ones y; the
                // expected x range 50 to 250 spans 200 and y 0 to 150 spans 150, the 20 by 15
                // shape times units=10, with x shifted by 50.
                var xs = points.Where((v, i) => i % 2 == 0).ToList(); var ys = points.Where((v, i) => i % 2 == 1).ToList();
                Assert.Equal(new[] { 50, 250, 0, 150 }, new[] { xs.Min(), xs.Max(), ys.Min(), ys.Max() });
            }
            finally { File.Delete(profile); File.Delete(output); }
        }
    
        [Fact]
        public void EnhancedImageIsEnlargedAndSavedAsPng()
        {
            string output = Path.GetTempFileName();
            try
            {
                using (var snapshot = new Bitmap(40, 30))
                {
                    using (var g = Graphics.FromImage(snapshot)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 10, 10, 20, 10); }
                    using (Raster enhanced = Enhancer.Prepare(snapshot, snapshot.Size, 3, 2, CancellationToken.None)) enhanced.SavePng(output);
                }
                using (var saved = new Bitmap(output))
                {
                    // The 40 by 30 snapshot comes back three times larger, 120 by 90; pixel
                    // (60,45) maps back to (20,15) inside the black block and (5,5) to the white
                    // margin.
                    Assert.Equal(new Size(120, 90), saved.Size);
                    Assert.True(saved.GetPixel(60, 45).GetBrightness() < 0.2f);
                    Assert.True(saved.GetPixel(5, 5).GetBrightness() > 0.8f);
                }
            }
            finally { File.Delete(output); }
        }
    
        [Fact]
        public void FinishPreviewRendersTheShapesAndBurnsInTheWatermark()
        {
            using (var raster = Drawing(60, 40, new Rectangle(30, 10, 20, 15)))
            using (var canvas = new FinishCanvas())
            {
                TraceResult result = Tracer.Find(raster, Workbench.DefaultThreshold, false, 2, 0.7, CancellationToken.None);
                Bitmap rendered = FinishRenderer.Create(result, 20, 15, new DeviceProfile(), new Size(400, 300));
                // The clone keeps an unmarked copy for comparison, since the canvas is given the
                // rendered bitmap itself.
                using (var plain = (Bitmap)rendered.Clone())
                {
                    canvas.Replace(rendered);
                    using (Bitmap marked = canvas.CreateWatermarkedImage())
                    {
                        // Every pixel position is listed once; the first check shows the render is
                        // not one flat colour, the second that the watermark changed at least one
                        // pixel.
                        var pixels = Enumerable.Range(0, plain.Width * plain.Height).Select(p => new Point(p % plain.Width, p / plain.Width)).ToList();
                        Assert.Contains(pixels, p => plain.GetPixel(p.X, p.Y) != plain.GetPixel(0, 0));
                        Assert.Contains(pixels, p => marked.GetPixel(p.X, p.Y) != plain.GetPixel(p.X, p.Y));
                    }
                }
            }
        }
    }
}
