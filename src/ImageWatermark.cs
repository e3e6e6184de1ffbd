/*
 * Stamps a text or logo watermark onto a bitmap in place. RenderStamp draws the mark once into a
 * transparent ARGB bitmap that is rotated, scaled and sized to fit inside the margins. Anchor
 * places that stamp on a three-by-three grid of positions. Apply then draws it once at the anchor,
 * or repeats it in a grid aligned to the anchor. The margin computed in Apply is passed to the
 * other two, so the stamp size, its position and the tile gap agree. A zero opacity, or text with
 * no outline, leaves the bitmap unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

namespace BriveNix
{
    internal static class ImageWatermark
    {
        public static void Apply(Bitmap bitmap, Bitmap logo, WatermarkOptions options, CancellationToken token)
        {
            if (options.Opacity == 0) return;

            var canvasMax = Math.Min(bitmap.Width, bitmap.Height);
            // The cap of (canvasMax - 1) / 2 leaves at least one pixel between opposite margins on
            // the shorter side. Logos ignore options.Margin and use a thirtieth of the shorter
            // side, at least 2, so an 800-pixel side gives 26.
            var margin = Math.Min((canvasMax - 1) / 2, logo == null ? options.Margin : Math.Max(2, canvasMax / 30));
            using (var stamp = RenderStamp(bitmap.Size, logo, options, margin))
            {
                // A null stamp means the text produced no outline, so there is nothing to draw.
                if (stamp == null) return;
                var anchor = Anchor(bitmap.Size, stamp.Size, margin, options.Position);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    if (!options.Tile)
                    {
                        graphics.DrawImageUnscaled(stamp, anchor);
                        return;
                    }
                    var gap = Math.Max(16, margin * 2);
                    var horizontalStep = stamp.Width + gap;
                    var verticalStep = stamp.Height + gap;
                    // Starting one step before the anchor's remainder keeps the grid passing
                    // through the anchor while partial stamps cover the top and left edges:
                    // anchor.Y 50 with step 120 starts at -70, then 50, 170 and so on.
                    for (var y = anchor.Y % verticalStep - verticalStep; y < bitmap.Height; y += verticalStep)
                    {
                        // Cancellation is checked once per tile row.
                        token.ThrowIfCancellationRequested();
                        for (var x = anchor.X % horizontalStep - horizontalStep; x < bitmap.Width; x += horizontalStep)
                            graphics.DrawImageUnscaled(stamp, x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller disposes, or null for text with empty bounds. The
        /// catch disposes a half-built stamp before rethrowing.
        /// </summary>
        private static Bitmap RenderStamp(Size canvas, Bitmap logo, WatermarkOptions options, int margin)
        {
            using (var textPath = new GraphicsPath())
            {
                float ink;
                RectangleF bounds;
                if (logo == null)
                {
                    using (var family = new FontFamily("Microsoft YaHei UI"))
                        textPath.AddString(options.Text, family, 1, options.FontSize, PointF.Empty, StringFormat.GenericTypographic);
                    bounds = textPath.GetBounds();
                    if (bounds.Width <= 0 || bounds.Height <= 0) return null;
                    ink = 1;
                }
                else
                {
                    bounds = new RectangleF(0, 0, logo.Width, logo.Height);
                    // Text starts at scale 1, while a logo starts at the scale that makes it 22%
                    // of the canvas width.
                    ink = canvas.Width * 0.22f / logo.Width;
                }
                var radians = options.Angle * Math.PI / 180;
                // Rounding to twelve places turns residues such as cos 90° ≈ 6e-17 into exact
                // zeros, so right angles give an exactly swapped box.
                var ax = Math.Round(Math.Abs(Math.Cos(radians)), 12);
                var ay = Math.Round(Math.Abs(Math.Sin(radians)), 12);
                // This is the box around the rotated content: at 90° a 200x100 logo needs 100x200.
                var boundsWidth = bounds.Width * ax + bounds.Height * ay;
                var boundsHeight = bounds.Width * ay + bounds.Height * ax;
                var maxWidth = canvas.Width - margin * 2;
                var maxHeight = canvas.Height - margin * 2;
                // The scale can only shrink here, to fit the rotated box inside the margins. A
                // 200x100 logo on a 1000x800 canvas with margin 26 starts at 1.1. The fit limits
                // are 948/200 = 4.74 and 748/100 = 7.48, so 1.1 stays and the stamp is 220x110.
                ink = Math.Min(ink, (float)Math.Min(maxWidth / boundsWidth, maxHeight / boundsHeight));
                // The ceiling could overshoot the margin box by a pixel, so the size is clamped to
                // it, and also to at least 1.
                var stampWidth = Math.Max(1, Math.Min(maxWidth, (int)Math.Ceiling(boundsWidth * ink)));
                var stampHeight = Math.Max(1, Math.Min(maxHeight, (int)Math.Ceiling(boundsHeight * ink)));
                var stamp = new Bitmap(stampWidth, stampHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    using (var graphics = Graphics.FromImage(stamp))
                    {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // GDI+ prepends each transform, so drawn points pass through them in
                        // reverse order: centred on the origin, scaled, rotated, then moved to the
                        // stamp centre.
                        graphics.TranslateTransform(stampWidth / 2f, stampHeight / 2f);
                        graphics.RotateTransform(options.Angle);
                        graphics.ScaleTransform(ink, ink);
                        graphics.TranslateTransform(-bounds.X - bounds.Width / 2, -bounds.Y - bounds.Height / 2);
                        if (logo == null)
                        {
                            // Opacity is a percentage applied to the colour's own alpha: 50 with
                            // alpha 255 gives 127.
                            using (var brush = new SolidBrush(Color.FromArgb(options.Opacity * options.TextColor.A / 100, options.TextColor)))
                                graphics.FillPath(brush, textPath);
                        }
                        else
                        {
                            using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                            {
                                // TileFlipXY stops high-quality interpolation from blending the
                                // logo's edge pixels with transparent black outside it.
                                attributes.SetWrapMode(WrapMode.TileFlipXY);
                                // Only the alpha channel is scaled, by opacity / 100; colour
                                // channels pass through unchanged.
                                attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = options.Opacity / 100f });
                                graphics.DrawImage(logo, Rectangle.Round(bounds), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
                            }
                        }
                    }
                    return stamp;
                }
                catch { stamp.Dispose(); throw; }
            }
        }

        /// <summary>
        /// The stamp starts centred. Left and right positions override the column, and top and
        /// bottom positions override the row, so centre positions keep the centred value on that
        /// axis. In the right column, a 220-pixel stamp on a 1000-pixel width with margin 26 sits
        /// at x 754.
        /// </summary>
        private static Point Anchor(Size canvas, Size stamp, int margin, WatermarkPosition position)
        {
            var x = (canvas.Width - stamp.Width) / 2;
            var y = (canvas.Height - stamp.Height) / 2;
            if (position == WatermarkPosition.TopLeft || position == WatermarkPosition.MiddleLeft || position == WatermarkPosition.BottomLeft) x = margin;
            if (position == WatermarkPosition.TopRight || position == WatermarkPosition.MiddleRight || position == WatermarkPosition.BottomRight) x = canvas.Width - stamp.Width - margin;
            if (position == WatermarkPosition.TopLeft || position == WatermarkPosition.TopCenter || position == WatermarkPosition.TopRight) y = margin;
            if (position == WatermarkPosition.BottomLeft || position == WatermarkPosition.BottomCenter || position == WatermarkPosition.BottomRight) y = canvas.Height - stamp.Height - margin;
            return new Point(x, y);
        }
    }
}
