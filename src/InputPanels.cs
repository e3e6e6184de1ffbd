/*
 * Two Windows Forms panels: a slider with a number box that rides above the slider's thumb, and a
 * drop area that paints a dashed card holding two buttons. In the editor, slider changes rewrite
 * the box through SyncNumber, while Enter or leaving the box pushes parsed text back to the
 * slider, whose change event then resyncs the box. Both panels scale their 96-DPI pixel sizes by
 * the control's DeviceDpi, and painting reuses the positions set in OnLayout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BriveNix {
    internal sealed class SliderValueEditor : Panel {
        private readonly ThemeSlider slider;
        private readonly TextBox number = new TextBox {
            TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "输入压缩质量（10–100）", Tag = Theme.Role.Surface, MaxLength = 3
        };

        public SliderValueEditor(ThemeSlider slider) {
            this.slider = slider;
            Tag = Theme.Role.Surface;
            slider.Dock = DockStyle.None;
            Controls.Add(slider);
            Controls.Add(number);
            slider.TabIndex = 0;
            number.TabIndex = 1;
            slider.ValueChanged += (s, e) => SyncNumber();
            number.Validating += (s, e) => CommitNumber();
            // Enter commits the typed value and Escape discards the edit by rewriting the slider's
            // current value; suppressing the key keeps it from reaching the box as input.
            number.KeyDown += (sender, e) => {
                if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Escape) return;
                if (e.KeyCode == Keys.Return) CommitNumber(); else SyncNumber();
                number.SelectAll();
                e.SuppressKeyPress = true;
            };
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            // Fills the box once so it shows the slider's starting value before any change event
            // fires.
            SyncNumber();
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign or spaces. Unparsable text such as
        /// "7a" leaves the slider as it was, and the following SyncNumber puts the slider's value
        /// back into the box.
        /// </summary>
        private void CommitNumber() {
            if (int.TryParse(number.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.CurrentCulture, out int value)) slider.Value = value;
            SyncNumber();
        }

        private void SyncNumber() {
            string text = slider.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Writing only on a difference avoids reassigning identical text while the user is
            // editing.
            if (number.Text != text) number.Text = text;
            PositionNumber();
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // OnLayout can run before the constructor body has assigned the slider, so layout is
            // skipped until it exists.
            if (slider == null) return;
            slider.TrackInset = Dpi(23);
            // The number box sits at y 3 and the slider at y 35 below it. At 144 DPI the slider's
            // top is Dpi(35) = 53.
            slider.SetBounds(0, Dpi(35), ClientSize.Width, Dpi(28));
            number.Width = Dpi(46);
            PositionNumber();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (slider == null) return;
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, slider.ThumbCenterX, number.Bottom, slider.ThumbCenterX, slider.Top - 1);
        }

        private void PositionNumber() {
            // Centres the box on the thumb and clamps it inside the panel. For width 300 and box
            // width 46, thumb x 10 gives -13 and clamps to 0, and thumb x 295 gives 272 and clamps
            // to 254.
            number.Location = new Point(Math.Max(0, Math.Min(ClientSize.Width - number.Width, slider.ThumbCenterX - number.Width / 2)), Dpi(3));
            // Repaints so the connector line follows the box's new position.
            Invalidate();
        }

        /// <summary>
        /// Scales a 96-DPI size to the current DPI and rounds it, so at 120 DPI 23 becomes 29.
        /// </summary>
        private int Dpi(int value) { return (int)Math.Round(value * DisplayDpi.Of(this) / 96d); }
    }

    internal sealed class ImageDropZone : Panel {
        private readonly Button pick;
        private readonly Button pickFolder;
        private readonly bool pdf;
        public Control FileButton { get { return pick; } }
        public Control FolderButton { get { return pickFolder; } }
        /// <summary>
        /// The choose and chooseFolder callbacks run on the two buttons' clicks, and pdf switches
        /// every visible string between PDF and image wording.
        /// </summary>
        public ImageDropZone(Action choose, Action chooseFolder, bool pdf) {
            this.pdf = pdf;
            Dock = DockStyle.Fill; Margin = Padding.Empty;
            AccessibleName = pdf ? "拖放 PDF 区域" : "拖放图片区域";
            Tag = Theme.Role.Surface;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            pick = Theme.Button(pdf ? "添加 PDF" : "添加图片", false, 114, false);
            pick.Margin = Padding.Empty;
            pick.Click += (s, e) => choose();
            Controls.Add(pick);
            pickFolder = Theme.Button("添加文件夹", false, 114, false);
            pickFolder.Margin = Padding.Empty;
            pickFolder.Click += (s, e) => chooseFolder();
            Controls.Add(pickFolder);
        }

        private int Dpi(int value) { return (int)Math.Round(value * DisplayDpi.Of(this) / 96d); }
        private Rectangle CardBounds() {
            // The card is at most 332 wide and 15 narrower per side than the panel, with at least
            // 1 pixel. It is centred, raised 18 above centre, and kept at least 8 from the top.
            int w = Math.Max(1, Math.Min(Width - Dpi(30), Dpi(332)));
            int h = Dpi(192);
            return new Rectangle((Width - w) / 2, Math.Max(Dpi(8), (Height - h) / 2 - Dpi(18)), w, h);
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            if (pick == null || pickFolder == null) return;
            var card = CardBounds();
            // Two 114-wide buttons with a 12 gap span 240, so the pair is centred and the second
            // starts 126 along.
            int x = card.X + (card.Width - Dpi(240)) / 2;
            pick.SetBounds(x, card.Y + Dpi(133), Dpi(114), Dpi(35));
            pickFolder.SetBounds(x + Dpi(126), card.Y + Dpi(133), Dpi(114), Dpi(35));
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // OnPaint does not call the base, so the whole background is cleared here before the
            // card is drawn.
            g.Clear(Theme.Canvas);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var card = CardBounds();
            using (var path = RoundedShape.Create(card, Dpi(9)))
            using (var fill = new SolidBrush(Theme.Surface))
            using (var pen = new Pen(Theme.Dark ? Theme.Muted : Color.FromArgb(183, 183, 186))
                { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) {
                g.FillPath(fill, path); g.DrawPath(pen, path);
            }
            int icon = Dpi(34);
            WorkspaceGlyph.Draw(g, WorkspaceIcon.Images, card.X + (card.Width - icon) / 2, card.Y + Dpi(23), icon, Theme.Muted);
            using (var title = new Font(Font.FontFamily, 11.5f, FontStyle.Bold)) {
                TextRenderer.DrawText(g, pdf ? "将 PDF 或文件夹拖到这里" : "将图片或文件夹拖到这里", title, new Rectangle(card.X, card.Y + Dpi(65), card.Width, Dpi(27)),
                    Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            TextRenderer.DrawText(g, pdf ? "支持 PDF 文件" : "支持 JPG、PNG、BMP", Font, new Rectangle(card.X, card.Y + Dpi(95), card.Width, Dpi(25)),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
