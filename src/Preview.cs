/*
 * Preview control that draws either the source raster or the traced outlines over a dimmed copy of
 * it, with eased wheel zoom and drag panning. The scene is rendered into a cached bitmap keyed by
 * its inputs. While zoom or pan is changing, that bitmap is stretched and offset instead of being
 * redrawn, and once motion settles the scene is rendered exactly again. Outline geometry is built
 * once per TraceResult. A left click without dragging finds the nearest outline and raises
 * SelectionChanged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace BriveNix {
internal sealed class Preview : Control {
    /// <summary>
    /// When true, the control shows outlines and applies mirroring, ScaleY, overlay, selection and
    /// hit testing; when false it shows the plain raster.
    /// </summary>
    private readonly bool paths;
    public Raster Raster;
    public TraceResult Result;
    public Outline Selection;
    public event Action<Outline> SelectionChanged;
    public bool Overlay, MirrorX, MirrorY;
    public float ScaleY = 1f;
    public string Message = "";
    /// <summary>
    /// zoom and pan are what is drawn now; zoomTo and panTo are the targets an animation moves
    /// toward.
    /// </summary>
    private float zoom = 1f;
    private readonly Stopwatch zoomClock = new Stopwatch();
    private readonly System.Windows.Forms.Timer zoomTimer = new System.Windows.Forms.Timer { Interval = 15 };
    private float zoomTo = 1f;
    private PointF pan, startPan;
    /// <summary>
    /// Fires 80 ms after the last motion step to clear inMotion, which forces an exact re-render.
    /// </summary>
    private readonly System.Windows.Forms.Timer settle = new System.Windows.Forms.Timer { Interval = 80 };
    private Point startDrag;
    private bool dragging;
    /// <summary>
    /// While true, paint may reuse a layer rendered at a different zoom or pan.
    /// </summary>
    private bool inMotion;
    private float zoomFrom;
    private PointF panFrom, panTo;
    private Bitmap layer;
    /// <summary>
    /// layerKey, layerZoom and layerPan record the inputs the cached layer was rendered with.
    /// </summary>
    private LayerKey layerKey;
    private float layerZoom;
    private PointF layerPan;
    /// <summary>
    /// The cached path is tied to a TraceResult by reference.
    /// </summary>
    private TraceResult geometryOwner;
    private GraphicsPath geometry;

    public Preview(bool paths) {
        this.paths = paths; Dock = DockStyle.Fill;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Tag = Theme.Role.Canvas;
        BackColor = Theme.Canvas; TabStop = true;
        AccessibleName = paths ? "可选择的输出轮廓预览" : "原图预览";
        zoomTimer.Tick += delegate { AnimateZoom(); };
        settle.Tick += delegate { StopMotion(); }; }

    public void Fit(bool animate = false) {
        // Animation only happens when a raster exists; otherwise the view snaps to zoom 1 with no
        // pan.
        if (animate && Raster != null) { SetViewport(1, PointF.Empty); return; }
        zoomTimer.Stop(); zoom = zoomTo = 1; pan = panTo = PointF.Empty;
        StopMotion(); }
    private void SetViewport(float targetZoom, PointF targetPan) {
        zoomTo = targetZoom; panTo = targetPan;
        // With motion turned off, the view jumps to the target, but StartMotion still arms the
        // settle timer so an exact repaint follows.
        if (!UiMotion.Enabled) { zoomTimer.Stop(); zoom = targetZoom; pan = targetPan; StartMotion(); return; }
        zoomFrom = zoom; panFrom = pan; inMotion = true; settle.Stop(); zoomClock.Restart(); zoomTimer.Start(); }
    private void AnimateZoom() {
        // The animation lasts 125 ms; at 62.5 ms progress is 0.5, and it is capped at 1.
        float progress = (float)Math.Min(1, zoomClock.Elapsed.TotalMilliseconds / 125);
        float eased = UiMotion.EaseOut(progress);
        zoom = zoomFrom + (zoomTo - zoomFrom) * eased;
        pan = new PointF(panFrom.X + (panTo.X - panFrom.X) * eased, panFrom.Y + (panTo.Y - panFrom.Y) * eased);
        // The last step snaps to the exact targets so the eased values cannot leave the view
        // slightly off.
        if (progress >= 1) { zoomTimer.Stop(); zoom = zoomTo; pan = panTo; StopMotion(); } else Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // With no raster, or an outline view without outlines, both caches are freed and Message
        // is drawn centred instead.
        if (Raster == null || (paths && (Result == null || Result.Outlines.Count == 0))) {
            ClearLayer(); ClearGeometry();
            TextRenderer.DrawText(e.Graphics, Message, Font, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        Rectangle bounds = ViewBounds();
        ViewTransform transform = Transform(bounds);
        LayerKey key = new LayerKey {
            Raster = Raster, Result = Result, Size = ClientSize, Overlay = Overlay,
            MirrorX = MirrorX, MirrorY = MirrorY, ScaleY = ScaleY, Dark = Theme.Dark };
        bool exactLayer = layerZoom == zoom && layerPan == pan;
        // For example, with layerZoom 2 a layer rendered at another zoom or pan is reused during
        // motion only for zoom between 1.4 and 4.2 and a pan offset within 55% of the width and
        // height.
        bool reuse = layer != null && layerKey.Matches(key) &&
            (exactLayer || (inMotion && zoom >= layerZoom * 0.7f && zoom <= layerZoom * 2.1f &&
                Math.Abs(pan.X - layerPan.X) <= Width * 0.55f && Math.Abs(pan.Y - layerPan.Y) <= Height * 0.55f));
        // A fresh render has layerZoom equal to zoom and layerPan equal to pan, so it counts as
        // exact.
        if (!reuse) { RenderLayer(key, bounds, transform); exactLayer = true; }
        if (layer != null) {
            // The size check is needed because RenderLayer can make the bitmap smaller than the
            // client area.
            if (exactLayer && layer.Size == ClientSize) e.Graphics.DrawImageUnscaled(layer, 0, 0);
            else {
                // relative scales the layer around its old anchor: with width 800, no pan and zoom
                // doubled, relative is 2 and left is 400 - 400*2 = -400, so a 1600-wide image
                // stays centred.
                float relative = zoom / layerZoom;
                float left = Width / 2f + pan.X - (Width / 2f + layerPan.X) * relative;
                float top = Height / 2f + pan.Y - (Height / 2f + layerPan.Y) * relative;
                if (relative == 1 && layer.Size == ClientSize)
                    e.Graphics.DrawImageUnscaled(layer, (int)Math.Round(left), (int)Math.Round(top));
                else {
                    GraphicsState old = e.Graphics.Save();
                    e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Nearest-neighbour scaling with SourceCopy keeps the temporary stretched
                    // frame cheap; the exact frame replaces it after settling.
                    e.Graphics.CompositingMode = CompositingMode.SourceCopy;
                    Rectangle target = Rectangle.Round(new RectangleF(left, top, Width * relative, Height * relative));
                    e.Graphics.DrawImage(layer, target, 0, 0, layer.Width, layer.Height, GraphicsUnit.Pixel);
                    e.Graphics.Restore(old); } } }
        // The selection ring is drawn on top of the cached layer at every paint, so changing
        // Selection never needs a re-render.
        if (!paths || Selection == null) return;

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen ring = new Pen(Theme.Selected, 2.6f) { LineJoin = LineJoin.Round })
            DrawOutline(e.Graphics, ring, Selection, transform);
    }

    private void RenderLayer(LayerKey key, Rectangle view, ViewTransform transform) {
        if (Width < 1 || Height < 1) return;
        // Caps the rendered pixel count at about 2.6 million: a 2560x1440 control gives an effort
        // of about 0.84 and a bitmap of about 2149x1209.
        double effort = Math.Min(1, Math.Sqrt(2600000d / ((double)Width * Height)));
        Size size = new Size(Math.Max(1, (int)(Width * effort)), Math.Max(1, (int)(Height * effort)));
        // The bitmap is reallocated only when the needed size changes.
        if (layer != null && layer.Size != size) ClearLayer();
        if (layer == null) layer = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(layer)) {
            graphics.Clear(BackColor);
            // Drawing still uses client coordinates; this transform shrinks them into the smaller
            // bitmap.
            graphics.ScaleTransform(size.Width / (float)Width, size.Height / (float)Height);
            DrawScene(graphics, view, transform); }
        layerKey = key; layerZoom = zoom; layerPan = pan;
    }

    private void DrawScene(Graphics graphics, Rectangle view, ViewTransform transform) {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        PointF p1 = transform.Map(view.Left, view.Top), p2 = transform.Map(view.Right, view.Bottom);
        // Mirroring gives negative scales, so the corners are sorted to get a valid rectangle.
        RectangleF destination = RectangleF.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
        if (!paths || Overlay) {
            using (HatchBrush mark = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.FromArgb(234, 234, 234), Color.White))
                graphics.FillRectangle(mark, destination);
            // Above 3x zoom the pixels are shown as hard blocks instead of being blurred.
            graphics.InterpolationMode = zoom > 3 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
            Bitmap bitmap = Raster.Image;
            if (paths && (MirrorX || MirrorY)) {
                // The three-point DrawImage maps the upper-left, upper-right and lower-left
                // corners, so a negative scale flips the image; the normalised rectangle could not
                // flip it.
                PointF[] corners = { transform.Map(0,0), transform.Map(bitmap.Width,0), transform.Map(0,bitmap.Height) };
                graphics.DrawImage(bitmap, corners);
            } else graphics.DrawImage(bitmap, destination, new RectangleF(0,0,bitmap.Width,bitmap.Height), GraphicsUnit.Pixel);
            // White at alpha 173 out of 255 fades the raster so the outlines stand out.
            if (paths) using (SolidBrush dim = new SolidBrush(Color.FromArgb(173, Color.White))) graphics.FillRectangle(dim, destination);
        } else graphics.FillRectangle(Brushes.White, destination);
        using (Pen canvasBorder = new Pen(Theme.Border))
            graphics.DrawRectangle(canvasBorder, destination.X, destination.Y, destination.Width, destination.Height);
        if (!paths) return;
        // The path is rebuilt only when Result is a different object.
        if (!ReferenceEquals(geometryOwner, Result)) {
            ClearGeometry();
            geometry = OutlineDrawing.CreatePath(Result, CancellationToken.None);
            geometryOwner = Result;
        }
        PointF origin = transform.Map(0, 0);
        // The clone is transformed so the cached geometry stays in raster coordinates for later
        // paints.
        using (GraphicsPath path = (GraphicsPath)geometry.Clone())
        using (Matrix placement = new Matrix(transform.X, 0, 0, transform.Y, origin.X, origin.Y))
        using (Pen outline = new Pen(Theme.Outline, 1.45f){ LineJoin = LineJoin.Round }) {
            path.Transform(placement);
            graphics.DrawPath(outline, path);
        }
    }

    private static void DrawOutline(Graphics graphics, Pen pen, Outline outline, ViewTransform transform) {
        Point[] points = outline.Points;
        PointF[] mapped = new PointF[points.Length];
        for (int index = 0; index < points.Length; index++) mapped[index] = transform.Map(points[index].X, points[index].Y);
        graphics.DrawPolygon(pen, mapped); }

    private Rectangle ViewBounds() {
        if (!paths || Overlay || Result == null) return new Rectangle(Point.Empty, Raster.ProcessingSize);
        // With outlines shown alone, the view fits their bounds padded by an eighth on each side
        // (at least 1): 400x200 bounds become 500x250.
        Rectangle b = Result.Bounds; b.Inflate(Math.Max(1, b.Width / 8), Math.Max(1, b.Height / 8)); return b; }

    private ViewTransform Transform(Rectangle view) {
        float vertical = paths ? ScaleY : 1f;
        // Fits the tighter axis inside a 60-pixel margin, then multiplies by zoom: an 860x660
        // control showing an 800x300 view gives min(1, 2) = 1 at zoom 1.
        float scale = Math.Min(Math.Max(1, Width - 60f) / view.Width, Math.Max(1, Height - 60f) / (view.Height * vertical)) * zoom;
        return new ViewTransform {
            AnchorX = Width / 2f + pan.X, AnchorY = Height / 2f + pan.Y,
            CenterX = view.Left + view.Width / 2f, CenterY = view.Top + view.Height / 2f,
            X = scale * (paths && MirrorX ? -1 : 1), Y = scale * vertical * (paths && MirrorY ? -1 : 1) };
    }

    private struct ViewTransform {
        public float AnchorX, AnchorY, CenterX, CenterY, X, Y;
        public PointF Map(float x, float y) {
            // Maps the view centre to the control centre moved by pan; X and Y carry the scale and
            // the sign for mirroring.
            return new PointF(AnchorX + (x - CenterX) * X, AnchorY + (y - CenterY) * Y); }
    }
    private struct LayerKey {
        public Raster Raster; public TraceResult Result; public Size Size;
        public bool Overlay, MirrorX, MirrorY, Dark; public float ScaleY;
        public bool Matches(LayerKey other) {
            // Zoom and pan are left out because paint compares them separately; Dark is included
            // so a theme change forces a re-render.
            return ReferenceEquals(Raster, other.Raster) && ReferenceEquals(Result, other.Result) &&
                Size == other.Size && Overlay == other.Overlay && MirrorX == other.MirrorX &&
                MirrorY == other.MirrorY && Dark == other.Dark && ScaleY == other.ScaleY; }
    }

    private void ClearLayer() {
        if (layer != null) { layer.Dispose(); layer = null; }
        layerKey = new LayerKey(); }
    private void ClearGeometry() {
        if (geometry != null) { geometry.Dispose(); geometry = null; }
        geometryOwner = null; }
    /// <summary>
    /// Each call restarts the settle timer, so the exact render waits until 80 ms after the last
    /// movement.
    /// </summary>
    private void StartMotion() { inMotion = true; settle.Stop(); settle.Start(); Invalidate(); }
    private void StopMotion() {
        settle.Stop(); inMotion = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (Raster == null || (e.Button != MouseButtons.Left && e.Button != MouseButtons.Middle)) return;
        Focus(); dragging = false;
        // A press during an animation stops it where it is, so the drag starts from the visible
        // view.
        if (zoomTimer.Enabled) { zoomTimer.Stop(); StopMotion(); }
        // Capturing the mouse keeps move and up events coming when the pointer leaves the control.
        startDrag = e.Location; startPan = pan; Capture = true; }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!Capture || e.Button == MouseButtons.None) return;
        int dx = e.X - startDrag.X, dy = e.Y - startDrag.Y;
        // Movement of 5 pixels in dx plus dy turns a press into a drag; after that every move
        // pans.
        if (dragging || Math.Abs(dx) + Math.Abs(dy) >= 5) {
            dragging = true; pan = new PointF(startPan.X + dx, startPan.Y + dy); Cursor = Cursors.SizeAll; StartMotion(); }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (!Capture) return; Capture = false; Cursor = Cursors.Default;
        if (dragging) StopMotion();
        // Only a left click that did not drag selects; Hit can return null, and the handler
        // receives that too.
        if (e.Button == MouseButtons.Left && !dragging && paths && Result != null && Result.Outlines.Count > 0)
            { Action<Outline> changed = SelectionChanged; if (changed != null) changed(Hit(e.Location)); }
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (Raster == null) return;
        // During an animation, the wheel builds on the target values so fast scrolling adds up.
        float current = zoomTimer.Enabled ? zoomTo : zoom;
        PointF currentPan = zoomTimer.Enabled ? panTo : pan;
        // Each 120-unit notch multiplies by 1.22, within 0.5 to 16: two notches up from 1 give
        // 1.4884.
        float target = Math.Max(.5f, Math.Min(16, current * (float)Math.Pow(1.22, e.Delta / 120d)));
        if (target == current) return;
        float ratio = target / current;
        float x = e.X - Width / 2f, y = e.Y - Height / 2f;
        // Keeps the point under the cursor fixed: with the cursor 100 px right of centre, no pan
        // and ratio 2, the new pan is -100.
        SetViewport(target, new PointF(x + (currentPan.X - x) * ratio, y + (currentPan.Y - y) * ratio));
    }
    private Outline Hit(Point click) {
        // Only a segment whose DistanceSquared result is below 49 (7 squared) can win, and the
        // smallest such result across all outlines is chosen.
        Outline best = null; double bestDistance = 49;
        ViewTransform transform = Transform(ViewBounds());
        foreach (Outline outline in Result.Outlines) {
            Rectangle b = outline.Bounds;
            PointF first = transform.Map(b.Left, outline.Bounds.Top), second = transform.Map(b.Right, outline.Bounds.Bottom);
            // Outlines whose mapped bounds, padded by 7 px, do not contain the click are skipped
            // before any segment is tested.
            if (click.X < Math.Min(first.X, second.X) - 7 || click.X > Math.Max(first.X, second.X) + 7 ||
                click.Y < Math.Min(first.Y, second.Y) - 7 || click.Y > Math.Max(first.Y, second.Y) + 7) continue;
            // Starting from the last point includes the segment that closes the polygon.
            Point previous = outline.Points[outline.Points.Length - 1];
            PointF start = transform.Map(previous.X, previous.Y);
            foreach (Point current in outline.Points) {
                PointF end = transform.Map(current.X, current.Y);
                double distance = Tracer.DistanceSquared(click, start, end);
                if (distance < bestDistance) { bestDistance = distance; best = outline; }
                start = end; }
        }
        return best; }
    protected override void Dispose(bool disposing) {
        // Frees the timers and both caches only once, on explicit disposal.
        if (disposing && !IsDisposed) { zoomTimer.Dispose(); settle.Dispose(); ClearLayer(); ClearGeometry(); }
        base.Dispose(disposing); }
}
}
