/*
 * Draws the solid-filled preview. All outlines become one even-odd GraphicsPath, which is mapped
 * from the crop bounds onto a page rectangle centred in the bitmap with the output's aspect ratio.
 * Mirroring follows the device profile, matching the orientation Hpgl writes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;

namespace BriveNix {
    internal static class OutlineDrawing {
        /// <summary>
        /// Packs every outline into one point array. Each outline's first point starts a subpath
        /// and its last point closes it, and Alternate fill turns nested outlines into holes.
        /// </summary>
        public static GraphicsPath CreatePath(TraceResult result, CancellationToken token = default(CancellationToken)) {
            int count = 0;
            foreach (var path in result.Outlines) count += path.Points.Length;
            // When no points exist, an empty path is returned directly instead of being built from
            // empty arrays.
            if (count == 0) return new GraphicsPath(FillMode.Alternate);
            var values = new Point[count];
            var types = new byte[count];
            int offset = 0;
            foreach (var path in result.Outlines) {
                token.ThrowIfCancellationRequested();
                int n = path.Points.Length;
                Array.Copy(path.Points, 0, values, offset, n);
                int end = offset + n - 1;
                types[offset++] = (byte)PathPointType.Start;
                for (; offset < end; offset++) types[offset] = (byte)PathPointType.Line;
                types[offset++] = (byte)(PathPointType.Line | PathPointType.CloseSubpath);
            }
            return new GraphicsPath(values, types, FillMode.Alternate);
        }
    }

    internal static class FinishRenderer {
        public static Bitmap Create(TraceResult result, double widthMm, double heightMm, DeviceProfile device, Size size, CancellationToken token = default(CancellationToken)) {
        int smaller = Math.Min(size.Width, size.Height);
        // The margin is one twelfth of the shorter side, at least 24 pixels but never more than a
        // third; for 1200×900 it is 75.
        int inset = Math.Min(smaller / 3, Math.Max(24, smaller / 12));
        // Pixels per millimetre that fit the page inside the margins: 200×100 mm in 1200×900 gives
        // min(1050/200, 750/100) = 5.25, a 1050×525 page.
        float scale = (float)Math.Min((size.Width - inset * 2) / widthMm, (size.Height - inset * 2) / heightMm);
        float width = (float)widthMm * scale, height = (float)heightMm * scale;
        var page = new RectangleF((size.Width - width) / 2f, (size.Height - height) / 2f, width, height);
        var image = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
        try {
            using (var geometry = OutlineDrawing.CreatePath(result, token))
            using (var graphics = Graphics.FromImage(image))
            using (var brush = new SolidBrush(Theme.PaperInk)) {
                var crop = result.Bounds;
                float scaleX = page.Width / crop.Width, scaleY = page.Height / crop.Height;
                float left = page.Left + scaleX * (device.MirrorX ? crop.Right : -crop.Left);
                // When mirrored, the translation starts from the far crop edge and the scale is
                // negated, so crop.Right or crop.Bottom lands on the page's left or top. Y is left
                // unflipped by default because screen rows already grow downward, while Hpgl flips
                // Y to measure upward.
                float top = page.Top + scaleY * (device.MirrorY ? crop.Bottom : -crop.Top);
                using (var transform = new Matrix(device.MirrorX ? -scaleX : scaleX, 0, 0, device.MirrorY ? -scaleY : scaleY, left, top))
                    geometry.Transform(transform);
                graphics.Clear(Color.White);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.FillPath(brush, geometry);
            }
            token.ThrowIfCancellationRequested();
            return image;
        } catch {
            image.Dispose();
            throw;
        }
        }
    }
}
