/*
 * Paints one bitmap as a sheet of paper, scaled to fit an inset viewport and centred with a shadow
 * and border, then adds a watermark badge in its bottom-right corner. The control owns each bitmap
 * handed to Replace. CreateWatermarkedImage uses the same DrawWatermark to burn the badge into a
 * full-size copy, so an image must be set first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriveNix {
    internal sealed class FinishCanvas : Control {
        internal const string Watermark = "仅供预览，效果以实际打样为准。";

        private Bitmap image;

        /// <summary>
        /// Space left for the paper after 38 horizontal and 34 vertical pixels of margin, never
        /// below 1x1; a 400x300 control gives 362x266.
        /// </summary>
        public Size Viewport {
            get { return new Size(Math.Max(1, Width - 38), Math.Max(1, Height - 34)); }
        }

        public FinishCanvas() {
            Dock = DockStyle.Fill;
            Tag = Theme.Role.Canvas;
            BackColor = Theme.Canvas;
            AccessibleName = "实色填充效果图";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Takes ownership of next and disposes the bitmap it replaces, so callers must not keep
        /// using the old one; null clears the view.
        /// </summary>
        public void Replace(Bitmap next) {
            if (image != null) image.Dispose();
            image = next;
            Invalidate();
        }

        /// <summary>
        /// The clone leaves the on-screen image untouched; on failure it is disposed before
        /// rethrowing, otherwise the caller owns it.
        /// </summary>
        public Bitmap CreateWatermarkedImage() {
            var copy = (Bitmap)image.Clone();
            try {
                using (var g = Graphics.FromImage(copy)) DrawWatermark(g, new Rectangle(Point.Empty, copy.Size));
                return copy;
            }
            catch { copy.Dispose(); throw; }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (image == null) return;
            Size area = Viewport;
            // Uniform fit: a 1000x500 image in 362x266 scales by min(0.362, 0.532) = 0.362 to
            // 362x181, placed at (19, 59) in a 400x300 control.
            double scale = Math.Min(area.Width / (double)image.Width, area.Height / (double)image.Height);
            int width = Math.Max(1, (int)(image.Width * scale));
            int height = Math.Max(1, (int)(image.Height * scale));
            Rectangle paper = new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
            Graphics graphics = e.Graphics;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            using (var shadow = new SolidBrush(Color.FromArgb(31, 17, 39, 44))) graphics.FillRectangle(shadow, paper.X + 3, paper.Y + 5, paper.Width, paper.Height);
            graphics.DrawImage(image, paper);
            using (var border = new Pen(Color.FromArgb(65, 24, 49, 55))) graphics.DrawRectangle(border, paper.X, paper.Y, paper.Width, paper.Height);
            DrawWatermark(graphics, paper);
        }

        private void DrawWatermark(Graphics graphics, Rectangle paper) {
            // Text height is 2.7% of the shorter paper side, clamped to 10–19 pixels: a side of
            // 362 gives 10, and a side of 1000 gives 19.
            float pixels = Math.Max(10, Math.Min(19, Math.Min(paper.Width, paper.Height) * 0.027f));
            using (var font = new Font(Font.FontFamily, pixels, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var bubble = new SolidBrush(Color.FromArgb(189, 24, 24, 24)))
            using (var format = new StringFormat(StringFormat.GenericTypographic)) {
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Measuring and drawing against the paper width lets long text wrap; the badge grows
                // left and up from the inset corner by the text size plus padding.
                SizeF size = graphics.MeasureString(Watermark, font, paper.Width, format);
                float inset = pixels * 0.48f;
                float right = paper.Right - inset, bottom = paper.Bottom - inset;
                RectangleF badge = RectangleF.FromLTRB(right - size.Width - 2 * inset, bottom - size.Height - inset, right, bottom);
                graphics.FillRectangle(bubble, badge);
                graphics.DrawString(Watermark, font, Brushes.White, new RectangleF(badge.X + inset, badge.Y + inset / 2, paper.Width, badge.Height), format);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && image != null) { image.Dispose(); image = null; }
            base.Dispose(disposing);
        }
    }
}
