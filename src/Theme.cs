/*
 * Supplies the shared palette and scale setting that the custom controls read, plus the left tool
 * menu, a watermark angle dial, a one-pixel divider, icon-bearing menu buttons and a vector icon
 * painter. Theme keeps dark mode and UI scale as static state. Use and UseUiScale only change that
 * state, so existing controls take the new colors only when Apply or RefreshButton runs or when
 * they repaint. ToolNavigation builds a rail of WorkspaceMenuButton links beside a stage that
 * holds every page, shows one page at a time and raises PageChanged when the page changes.
 * WorkspaceMenuButton draws its icon through WorkspaceGlyph, which scales a 16-unit drawing to the
 * requested size.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BriveNix
{
    /// <summary>
    /// Process-wide styling state. Role values stored in Control.Tag tell Apply and PaintButton
    /// which colors each control gets.
    /// </summary>
    static class Theme
    {
        /// <summary>
        /// Every color property below reads this flag on each access, so its values change as soon
        /// as Use runs, but BackColor and ForeColor already assigned to controls stay until they
        /// are themed again.
        /// </summary>
        static bool dark;
        internal static bool Dark { get { return dark; } }
        /// <summary>
        /// Read when a WorkspaceMenuButton is constructed, for its font size, and in every
        /// WorkspaceGlyph.Draw call, for the icon size.
        /// </summary>
        static float uiScaleFactor = 1f;
        internal static float UiScaleFactor { get { return uiScaleFactor; } }
        internal enum Role { WorkArea, Surface, Canvas, Chrome, Heading, ChromeNote, Note, Primary, Secondary }
        /// <summary>
        /// Chrome and PaperInk do not depend on the theme. PaperInk is the text color on the white
        /// input fields and white buttons, which stay white in both modes.
        /// </summary>
        internal static readonly Color Chrome = Color.FromArgb(10, 10, 10);
        internal static readonly Color PaperInk = Color.FromArgb(24, 24, 24);
        internal static Color Page { get { return dark ? Color.FromArgb(18, 19, 21) : Color.FromArgb(241, 242, 244); } }
        internal static Color Surface { get { return dark ? Color.FromArgb(25, 26, 29) : Color.White; } }
        internal static Color Canvas { get { return dark ? Color.FromArgb(21, 22, 25) : Color.FromArgb(246, 247, 248); } }
        internal static Color Text { get { return dark ? Gray(242) : Color.FromArgb(26, 29, 33); } }
        internal static Color Muted { get { return dark ? Color.FromArgb(177, 181, 187) : Color.FromArgb(94, 100, 108); } }
        internal static Color Border { get { return dark ? Color.FromArgb(54, 57, 62) : Color.FromArgb(220, 223, 227); } }
        /// <summary>
        /// Accent is deep red in dark mode and near-black in light mode. It fills solid primary
        /// buttons and colors the dial's indicator.
        /// </summary>
        internal static Color Accent { get { return dark ? Color.FromArgb(149, 0, 0) : Color.FromArgb(25, 28, 32); } }
        internal static Color MenuHover { get { return dark ? Color.FromArgb(40, 42, 47) : Color.FromArgb(235, 238, 241); } }
        /// <summary>
        /// In light mode the selected menu item takes the near-black Accent fill, which is why
        /// ApplyPalette switches that item's text to white only in light mode.
        /// </summary>
        internal static Color MenuSelected { get { return dark ? Color.FromArgb(49, 51, 56) : Accent; } }
        internal static Color DisabledButtonFill { get { return dark ? Color.FromArgb(42, 44, 49) : Color.FromArgb(236, 238, 241); } }
        internal static Color DisabledButtonText { get { return dark ? Color.FromArgb(150, 154, 160) : Color.FromArgb(109, 116, 125); } }
        internal static Color Outline { get { return dark ? Accent : Gray(23); } } internal static Color Selected { get { return Gray(dark ? 24 : 118); } }
        /// <summary>
        /// Builds an opaque color with equal channels. For example, Gray(242) is (242, 242, 242).
        /// </summary>
        static Color Gray(int value) { return Color.FromArgb(value, value, value); }

        /// <summary>
        /// Only stores the flag and repaints nothing.
        /// </summary>
        internal static void Use(bool dark)
        {
            Theme.dark = dark;
        }

        /// <summary>
        /// Clamps the preset index to the table. Preset 5 becomes index 2 (1.2), preset -1 becomes
        /// index 0 (0.8). Existing menu buttons keep the font size they were built with.
        /// </summary>
        internal static void UseUiScale(int preset)
        {
            float[] factors = new float[] { 0.8f, 1f, 1.2f };
            uiScaleFactor = factors[Math.Max(0, Math.Min(factors.Length - 1, preset))];
        }

        /// <summary>
        /// Records the role in Tag so that RefreshButton and Apply can later recover whether the
        /// button is primary, then paints it once with the current theme.
        /// </summary>
        internal static Button Button(string label, bool primary = false, int width = 0, bool marksSelection = false)
        {
            Button button = new WorkspaceActionButton
            {
                Text = label,
                MarksSelection = marksSelection,
                Width = width,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0, 3, 8, 3),
                Tag = primary ? Role.Primary : Role.Secondary
            };
            // Without a width the button sizes itself to its text.
            if (width == 0) button.AutoSize = true;
            PaintButton(button, primary);
            return button;
        }

        /// <summary>
        /// Updates Tag before painting, so a later Apply or RefreshButton keeps the same role.
        /// </summary>
        internal static void SetPrimary(Button button, bool primary)
        {
            button.Tag = primary ? Role.Primary : Role.Secondary;
            PaintButton(button, primary);
        }

        /// <summary>
        /// PaintButton reads Enabled and hover state only when it runs, so the button must be
        /// repainted through here after either changes.
        /// </summary>
        internal static void RefreshButton(Button button)
        {
            PaintButton(button, Equals(button.Tag, Role.Primary));
        }

        /// <summary>
        /// Chooses fill, text and border colors for one of three cases: disabled, solid primary, or
        /// the white paper style used for everything else.
        /// </summary>
        static void PaintButton(Button button, bool primary)
        {
            bool enabled = button.Enabled;
            button.Cursor = enabled ? Cursors.Hand : Cursors.Default;
            // WorkspaceMenuButton derives from WorkspaceActionButton, so this test has to come
            // first. Otherwise menu items would get ordinary button colors.
            WorkspaceMenuButton menu = button as WorkspaceMenuButton;
            if (menu != null) { menu.ApplyPalette(primary); return; }
            WorkspaceActionButton workspaceButton = button as WorkspaceActionButton;
            // Hovered and pressed are both false for plain Buttons and for disabled ones. Pressed
            // also requires hover, so dragging off a held button shows the resting color.
            bool hovered = enabled && workspaceButton != null && workspaceButton.Hovered;
            bool pressed = hovered && workspaceButton.IsPressed;
            Color fill;
            Color ink;
            Color border;
            if (!enabled)
            {
                fill = DisabledButtonFill;
                ink = DisabledButtonText;
                border = Border;
            }
            else if (primary && (dark || (workspaceButton != null && (workspaceButton.MarksSelection || workspaceButton.SolidPrimary))))
            {
                // Pressed is darker and hovered is lighter than Accent. The border equals the
                // fill, so no outline shows.
                fill = pressed ? (dark ? Color.FromArgb(119, 0, 0) : Color.FromArgb(16, 18, 21))
                    : hovered ? (dark ? Color.FromArgb(164, 19, 20) : Color.FromArgb(52, 57, 63)) : Accent;
                ink = Color.White;
                border = fill;
            }
            else
            {
                // Uses fixed light colors in both themes, with PaperInk text.
                fill = pressed ? Color.FromArgb(227, 230, 234) : hovered ? Color.FromArgb(241, 243, 245) : Color.White;
                ink = PaperInk;
                border = hovered ? Color.FromArgb(174, 180, 188) : Color.FromArgb(205, 209, 215);
            }
            button.BackColor = fill;
            button.ForeColor = ink;
            button.FlatAppearance.BorderColor = border;
            button.Invalidate();
        }

        /// <summary>
        /// Walks the control tree recursively and tests the control's type before its Role tag. A
        /// Label or Button with a Role tag therefore gets its type-specific colors, not the
        /// container colors of that role.
        /// </summary>
        internal static void Apply(Control control)
        {
            // Only a Tag equal to Role.Primary makes a button primary. Untagged buttons paint as
            // secondary. Their children are still visited below.
            if (control is Button) PaintButton((Button)control, Equals(control.Tag, Role.Primary));
            else if (control is NumericUpDown || control is ComboBox)
            {
                // Number fields and combo boxes stay white in both themes. Their inner text boxes
                // are recolored too. The early return skips both the recursion and Invalidate.
                control.BackColor = Color.White;
                control.ForeColor = PaperInk;
                foreach (Control child in control.Controls)
                {
                    if (child is TextBoxBase) { child.BackColor = Color.White; child.ForeColor = PaperInk; }
                }
                return;
            }
            else if (control is Label)
                control.ForeColor = Equals(control.Tag, Role.Heading) ? Color.White
                    : Equals(control.Tag, Role.ChromeNote) ? Gray(189) : Equals(control.Tag, Role.Note) ? Muted : Text;
            else if (control is CheckBox || control is ThemeCheckBox)
                control.ForeColor = Text;
            else if (control is TrackBar)
                control.BackColor = Surface;
            else if (control.Tag is Role)
            {
                Role role = (Role)control.Tag;
                // Chrome, Canvas and Surface map directly. Any other role, including WorkArea,
                // gets Page. Controls without a Role tag keep their colors, but their children are
                // still visited.
                control.BackColor = role == Role.Chrome ? Chrome : role == Role.Canvas ? Canvas : role == Role.Surface ? Surface : Page;
                control.ForeColor = role == Role.Chrome ? Color.White : Text;
            }
            foreach (Control child in control.Controls) Apply(child);
            control.Invalidate();
        }

        internal static NumericUpDown Number(decimal min, decimal max, decimal value, int precision)
        {
            // Value is assigned after Minimum and Maximum, so it must lie within [min, max] or
            // NumericUpDown throws ArgumentOutOfRangeException. Any nonzero precision steps by
            // 0.1, even with two decimal places.
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                DecimalPlaces = precision,
                Increment = precision == 0 ? 1 : .1M,
                TextAlign = HorizontalAlignment.Right,
                Width = 83
            };
        }
    }

    /// <summary>Persistent left-aligned tool destinations with their existing work areas.</summary>
    internal sealed class ToolNavigation : TableLayoutPanel
    {
        /// <summary>
        /// The titles, compact labels, links and pages arrays are all indexed by casting ToolPage
        /// to int. Index 3 is placed in the bottom row and left enabled by SetToolsEnabled.
        /// </summary>
        readonly string[] titles = { "图片批量处理", "PDF 处理", "图片转 LORVOFEN", "设置" };
        readonly string[] compact = { "图片", "PDF", "LORVOFEN", "设置" };
        readonly Button[] links = new Button[4];
        readonly Control[] pages;
        readonly Label pageTitle;
        readonly ToolTip tooltips = new ToolTip();
        /// <summary>
        /// Nullable so the first UpdateRail call always applies a width, since null never equals a
        /// bool.
        /// </summary>
        bool? collapsed;
        bool toolsEnabled = true;
        internal ToolPage Current { get; private set; }
        internal event Action<ToolPage> PageChanged;
        /// <summary>
        /// Lays out a fixed-width rail column beside a workspace that holds the title bar and a
        /// stage with every page.
        /// </summary>
        internal ToolNavigation(Control images, Control pdf, Control lorvofen, Control settings, ToolPage initial)
        {
            pages = new[] { images, pdf, lorvofen, settings };
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            RowCount = 1;
            ColumnCount = 2;
            Tag = Theme.Role.WorkArea;
            // This unscaled 153 is replaced at once by the DPI-scaled width that UpdateRail sets.
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 153));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            TableLayoutPanel rail = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(10, 12, 10, 12),
                Margin = new Padding(0, 0, 1, 0),
                Tag = Theme.Role.WorkArea
            };
            rail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 to 2 hold the first three links at 44 px each. Row 3 stretches to push the
            // last link to the bottom. Row 4 holds the 15 px divider and row 5 holds the last link
            // at 41 px.
            for (int index = 0; index < 3; index++) rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            rail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 15));
            rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 41));
            rail.Controls.Add(new WorkspaceDivider(), 0, 4);

            TableLayoutPanel workspace = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = new Padding(12, 12, 14, 12),
                Tag = Theme.Role.WorkArea
            };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The Heading role makes Apply color the text white. The Chrome background is set
            // directly because Apply never sets Label backgrounds.
            pageTitle = BatchToolPage.LabelFor(titles[(int)initial], 15f, Theme.Role.Heading);
            pageTitle.BackColor = Theme.Chrome;
            pageTitle.Padding = new Padding(16, 0, 0, 0);
            workspace.Controls.Add(pageTitle, 0, 0);

            // Hide inactive work areas without detaching them.
            Panel stage = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), Tag = Theme.Role.WorkArea };
            workspace.Controls.Add(stage, 0, 1);
            for (int i = 0; i < pages.Length; i++)
            {
                // A for-loop variable is shared across iterations, so without this copy every
                // Click handler would see the final value 4 and index past the arrays.
                int index = i;
                // The icon comes from casting the same index to WorkspaceIcon, so that enum's
                // first four values must line up with the titles.
                Button link = new WorkspaceMenuButton(titles[i], (WorkspaceIcon)i, false);
                Theme.SetPrimary(link, i == (int)initial);
                // Adds a 6 px gap below each of the first three links. The last link sits alone in
                // its own row and needs none.
                link.Margin = new Padding(0, 0, 0, i == 3 ? 0 : 6);
                link.Dock = DockStyle.Fill;
                link.AccessibleName = titles[i];
                link.Click += delegate { Navigate((ToolPage)index); };
                links[i] = link;
                tooltips.SetToolTip(link, titles[i]);
                rail.Controls.Add(link, 0, i == 3 ? 5 : i);

                pages[i].Dock = DockStyle.Fill;
                // Hidden pages stay in the stage, so their controls and state survive page
                // switches.
                pages[i].Visible = i == (int)initial;
                stage.Controls.Add(pages[i]);
            }
            Current = initial;
            Controls.Add(rail, 0, 0);
            Controls.Add(workspace, 1, 0);
            // Runs on every resize, but UpdateRail returns early unless the width threshold is
            // crossed.
            Resize += delegate { UpdateRail(); };
            UpdateRail();
        }
        void UpdateRail()
        {
            // The threshold is 1120 logical pixels, scaled with integer division. At 144 DPI it is
            // 1120*144/96 = 1680 px. The rail then becomes 77 or 153 logical pixels, scaled with
            // float division: expanded at 144 DPI it is 229.5.
            bool shouldCollapse = ClientSize.Width < 1120 * DisplayDpi.Of(this) / 96;
            if (collapsed == shouldCollapse) return;
            collapsed = shouldCollapse;
            SuspendLayout();
            ColumnStyles[0].Width = (shouldCollapse ? 77 : 153) * DisplayDpi.Of(this) / 96f;
            // Tooltips and AccessibleName keep the full titles whichever label is shown.
            for (int index = 0; index < links.Length; index++) links[index].Text = shouldCollapse ? compact[index] : titles[index];
            ResumeLayout(true);
        }
        /// <summary>
        /// While tools are disabled, only ToolPage.Settings is reachable. Asking for the current
        /// page does nothing, so PageChanged fires only on a real change.
        /// </summary>
        internal void Navigate(ToolPage page)
        {
            if (!toolsEnabled && page != ToolPage.Settings) return;
            if (Current == page) return;
            ToolPage previous = Current; Current = page;
            SuspendLayout();
            pages[(int)previous].Hide();
            // SetPrimary updates both the link's Tag and its palette. The Tag is what makes
            // WorkspaceMenuButton.OnPaint draw the selection mark.
            Theme.SetPrimary(links[(int)previous], false);
            pageTitle.Text = titles[(int)page];
            pages[(int)page].Show();
            // Every page is docked to fill the stage, so the shown page is also brought to the top
            // of the z-order.
            pages[(int)page].BringToFront();
            Theme.SetPrimary(links[(int)page], true);
            ResumeLayout(true);
            // Raised after layout resumes, so handlers see the new page already visible.
            if (PageChanged != null) PageChanged(page);
        }
        internal void SetToolsEnabled(bool enabled)
        {
            toolsEnabled = enabled;
            // Only the first three links and pages are toggled. Re-enabling does not navigate
            // back.
            for (int index = 0; index < 3; index++) { links[index].Enabled = enabled; pages[index].Enabled = enabled; }
            // Moves off a page that has just been disabled. toolsEnabled is already false here,
            // and Navigate still allows ToolPage.Settings.
            if (!enabled) Navigate(ToolPage.Settings);
        }
        /// <summary>
        /// The ToolTip is a component, not a child control, so it is not disposed with Controls and
        /// is disposed here.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tooltips.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Editable watermark direction backed by an accessible integer control.</summary>
    internal sealed class WatermarkAngleDial : Control
    {
        /// <summary>
        /// Degrees in [-180, 180]. Zero points right, and positive values turn clockwise because
        /// screen y grows downward.
        /// </summary>
        int angle;
        internal event EventHandler ValueChanged;

        internal WatermarkAngleDial()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleName = "水印旋转角度转盘";
        }
        internal int Value
        {
            get { return angle; }
            // Clamps, then ignores a value equal to the current one. For example, setting 200
            // stores 180, and setting 180 again raises no ValueChanged.
            set
            {
                int clean = Math.Max(-180, Math.Min(180, value));
                if (angle == clean) return;
                angle = clean; Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Half of the smaller side minus a 6 px margin, never below 2. A 60x60 dial gets
            // radius 24.
            float radius = Math.Max(2, Math.Min(Width, Height) / 2f - 6);
            PointF center = new PointF(Width / 2f, Height / 2f);
            double radians = Value * Math.PI / 180;
            // For Value 90, cos is 0 and sin is 1, so the handle sits directly below the center.
            PointF point = new PointF(center.X + radius * (float)Math.Cos(radians), center.Y + radius * (float)Math.Sin(radians));
            using (Pen ring = new Pen(Theme.Border))
            using (Pen indicator = new Pen(Enabled ? Theme.Accent : Theme.Muted, 2))
            using (SolidBrush fill = new SolidBrush(Enabled ? Theme.Accent : Theme.Muted))
            {
                graphics.DrawEllipse(ring, center.X - radius, center.Y - radius, radius * 2, radius * 2);
                graphics.DrawLine(indicator, center, point);
                graphics.FillEllipse(fill, point.X - 3, point.Y - 3, 6, 6);
                graphics.FillEllipse(fill, center.X - 2, center.Y - 2, 4, 4);
            }
            // Draws the focus rectangle only while focused and while Windows shows keyboard cues.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Focus lets the arrow keys work after a click. Capture keeps the drag tracking
            // outside the control's bounds until the button is released.
            Focus(); Capture = true; Track(e.Location);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Capture) Track(e.Location);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && Capture) { Track(e.Location); Capture = false; }
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Claims Left, Right and Home so they reach OnKeyDown instead of moving focus.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Home: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Wraps past the ends and skips the matching endpoint. Right from 179 gives 180, and
            // pressing again gives -179. Left from -180 gives 179.
            if (e.KeyCode == Keys.Left) Value = Value <= -180 ? 179 : Value - 1;
            else if (e.KeyCode == Keys.Right) Value = Value >= 180 ? -179 : Value + 1;
            else if (e.KeyCode == Keys.Home) Value = 0;
            else return;
            // Marked handled only for the three keys acted on.
            e.Handled = true;
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        void Track(Point point)
        {
            // Measures from the center and converts with Atan2, whose range of -180 to 180 degrees
            // matches the setter's clamp. A point 10 px right of and 10 px below the center gives
            // 45.
            double x = point.X - Width / 2d, y = point.Y - Height / 2d;
            // Nine is 3 squared, so clicks within 3 px of the center keep the current angle.
            if (x * x + y * y < 9) return; // Preserve the previous angle at the exact dead center.
            Value = (int)Math.Round(Math.Atan2(y, x) * 180 / Math.PI);
        }
    }

    /// <summary>Owner-drawn one-pixel divider.</summary>
    internal sealed class WorkspaceDivider : Control
    {
        /// <summary>
        /// Chooses whether the line runs vertically or horizontally through the middle.
        /// Theme.Border is read at paint time, so theme changes show on the next repaint.
        /// </summary>
        readonly bool vertical;
        internal WorkspaceDivider(bool vertical = false)
        {
            this.vertical = vertical;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (Pen line = new Pen(Theme.Border))
            {
                if (vertical) e.Graphics.DrawLine(line, Width / 2, 0, Width / 2, Height);
                else e.Graphics.DrawLine(line, 0, Height / 2, Width, Height / 2);
            }
        }
    }

    /// <summary>
    /// ApplyPalette sets the colors. OnPaint draws the face, a selection mark for a button tagged
    /// Primary, the icon, and the label unless the button is compact.
    /// </summary>
    internal sealed class WorkspaceMenuButton : WorkspaceActionButton
    {
        /// <summary>
        /// A null icon gives a text-only item. The text then starts Dpi(3) after the usual Dpi(12)
        /// indent.
        /// </summary>
        readonly WorkspaceIcon? icon;
        readonly bool subMenu;
        internal WorkspaceMenuButton(string label, WorkspaceIcon? icon, bool subMenu)
        {
            this.icon = icon; this.subMenu = subMenu;
            Text = AccessibleName = label;
            FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand;
            // The scale is applied only here. At factor 1.2 the font is 11.4 pt.
            Font = new Font("Microsoft YaHei UI", 9.5f * Theme.UiScaleFactor);
        }
        /// <summary>
        /// Selected and enabled gives MenuSelected. Hovered and enabled gives MenuHover. Otherwise
        /// it uses the rail color, which is white in light mode.
        /// </summary>
        internal void ApplyPalette(bool selected)
        {
            Color rail = Theme.Dark ? (subMenu ? Theme.Surface : Theme.Page) : Color.White;
            BackColor = selected && Enabled ? Theme.MenuSelected : (Hovered && Enabled ? Theme.MenuHover : rail);
            ForeColor = Enabled ? (selected && !Theme.Dark ? Color.White : Theme.Text) : Theme.DisabledButtonText;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 2 || Height < 2) return;
            Graphics graphics = e.Graphics;
            DrawFace(graphics, subMenu ? Theme.Surface : Theme.Page, false);
            if (Enabled && Equals(Tag, Theme.Role.Primary))
                PaintSelection(graphics, Theme.Dark ? Color.FromArgb(237, 85, 89) : Color.White);
            // Compact means an icon is present and the button is narrower than 78 logical pixels.
            // The icon is centered and no text is drawn. If Dpi(16) is 16, a 57 px button puts the
            // icon at x = 20.
            bool compact = icon != null && Width < Dpi(78);
            int iconX = compact ? (Width - Dpi(16)) / 2 : Dpi(12);
            if (icon != null)
                WorkspaceGlyph.Draw(graphics, icon.Value, iconX, (Height - Dpi(16)) / 2, Dpi(16), ForeColor);
            if (!compact)
            {
                // The text starts 25 past the icon's left edge and ends 4 before the right edge.
                // The width never drops below 1, so very narrow buttons get no negative rectangle.
                int textX = iconX + (icon == null ? Dpi(3) : Dpi(25));
                TextRenderer.DrawText(graphics, Text, Font, new Rectangle(textX, 0, Math.Max(1, Width - textX - Dpi(4)), Height), ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            PaintFocus(graphics);
        }
    }

    internal static class WorkspaceGlyph
    {
        internal static void Draw(Graphics g, WorkspaceIcon icon, int x, int y, int size, Color color)
        {
            // Applies the UI scale again on top of the caller's size, rounded and never below 1.
            // Size 16 at 1.2 becomes 19. The icon grows right and down from the same corner.
            size = Math.Max(1, (int)Math.Round(size * Theme.UiScaleFactor));
            // Restoring in the finally block leaves the caller's Graphics untranslated and
            // unscaled even if drawing throws.
            GraphicsState state = g.Save();
            g.TranslateTransform(x, y);
            // Maps the 0 to 16 drawing grid onto size pixels. The 1.2 pen width scales too, to
            // about 1.43 px at size 19.
            g.ScaleTransform(size / 16f, size / 16f);
            try
            {
                using (Pen pen = new Pen(color, 1.2f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // Any value without its own case, including values outside the named ones,
                    // falls to the default page-with-lines glyph.
                    switch (icon)
                    {
                        case WorkspaceIcon.Images:
                            using (var path = RoundedShape.Create(new Rectangle(1, 1, 14, 14), 2)) g.DrawPath(pen, path);
                            g.DrawEllipse(pen, 4, 4, 2, 2);
                            g.DrawLines(pen, new[] { new Point(2, 12), new Point(6, 8), new Point(9, 11), new Point(12, 7), new Point(15, 10) });
                            break;
                        case WorkspaceIcon.Settings:
                            g.DrawEllipse(pen, 3, 3, 10, 10); g.DrawEllipse(pen, 6, 6, 4, 4);
                            g.DrawLine(pen, 8, 0, 8, 3); g.DrawLine(pen, 8, 13, 8, 16);
                            g.DrawLine(pen, 0, 8, 3, 8); g.DrawLine(pen, 13, 8, 16, 8);
                            break;
                        case WorkspaceIcon.Compress:
                            g.DrawLines(pen, new[] { new Point(5, 4), new Point(8, 7), new Point(11, 4) });
                            g.DrawLine(pen, 8, 1, 8, 7); g.DrawLine(pen, 2, 9, 14, 9); g.DrawLine(pen, 8, 12, 8, 15);
                            break;
                        case WorkspaceIcon.Convert:
                            g.DrawLines(pen, new[] { new Point(2, 5), new Point(14, 5), new Point(11, 2) });
                            g.DrawLines(pen, new[] { new Point(14, 11), new Point(2, 11), new Point(5, 8) });
                            break;
                        case WorkspaceIcon.Resize:
                            g.DrawRectangle(pen, 2, 2, 12, 12); g.DrawLines(pen, new[] { new Point(5, 11), new Point(11, 5), new Point(8, 5) });
                            g.DrawLine(pen, 11, 5, 11, 8);
                            break;
                        case WorkspaceIcon.Watermark:
                            g.DrawRectangle(pen, 1, 2, 14, 12); g.DrawLine(pen, 7, 9, 12, 9);
                            g.DrawLine(pen, 9.5f, 6.5f, 9.5f, 11.5f);
                            break;
                        case WorkspaceIcon.Stack:
                            g.DrawRectangle(pen, 5, 1, 10, 10); g.DrawLines(pen, new[] { new Point(1, 5), new Point(1, 15), new Point(11, 15) });
                            break;
                        default:
                            using (var path = RoundedShape.Create(new Rectangle(3, 1, 10, 14), 2)) g.DrawPath(pen, path);
                            g.DrawLine(pen, 6, 6, 10, 6); g.DrawLine(pen, 6, 10, 10, 10);
                            break;
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }
    }
}
