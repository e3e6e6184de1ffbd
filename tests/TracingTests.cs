using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Xunit;

namespace BriveNix.Tests
{
    public class TracingTests
    {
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
                Assert.Equal(new[] { 200L, 600L }, result.Outlines.Select(o => o.Area2).OrderBy(a => a));
                Assert.Equal(Rectangle.FromLTRB(5, 5, 50, 25), result.Bounds);
            }
        }
    }
}
