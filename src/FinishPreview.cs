/*
 * Shows the solid-filled preview and saves it as a watermarked PNG. Artwork changes and canvas
 * resizes are debounced through a one-shot timer. Each render runs on a worker with its own
 * cancellation source, and its bitmap is kept only if that source is still current. Saving
 * snapshots the canvas on the UI thread and writes on a worker, with IsSaving and renderReady
 * gating the download button.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriveNix {
    internal sealed class FinishPreview : UserControl {
        private readonly FinishCanvas canvas = new FinishCanvas();
        private readonly Button download = Theme.Button("下载图片", true, 120, false);
        private readonly Label status = new Label { AutoEllipsis = true };
        /// <summary>
        /// One render starts 95 ms after the last request.
        /// </summary>
        private readonly System.Windows.Forms.Timer renderDelay = new System.Windows.Forms.Timer { Interval = 95 };
        private TraceResult result;
        private DeviceProfile device;
        private double widthMm, heightMm;
        private string sourceName;
        /// <summary>
        /// Holds the in-flight render's source; a job whose source is no longer stored here has
        /// been superseded.
        /// </summary>
        private CancellationTokenSource rendering;
        /// <summary>
        /// True only while the canvas holds a finished render of the current artwork; saving
        /// requires it.
        /// </summary>
        private bool renderReady;
        public bool IsSaving { get; private set; }
        public event Action SaveCompleted;

        public FinishPreview() {
        Dock = DockStyle.Fill; Margin = Padding.Empty;
        Font = new Font("Microsoft YaHei UI", 10F);
        ForeColor = Theme.Text;
        Tag = Theme.Role.WorkArea;
        BackColor = Theme.Page;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle());
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        Controls.Add(layout);
        canvas.Margin = Padding.Empty; layout.Controls.Add(canvas, 0, 0);
        layout.SetColumnSpan(canvas, 2);
        status.Tag = Theme.Role.Note; status.ForeColor = Theme.Muted;
        status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(status, 0, 1);
        download.Enabled = false;
        download.Anchor = AnchorStyles.Right;
        download.Margin = Padding.Empty;
        layout.Controls.Add(download, 1, 1);
        download.Click += delegate { DownloadImage(); };
        // Stopping first makes each tick start exactly one render.
        renderDelay.Tick += async delegate {
            renderDelay.Stop();
            await RenderScene();
        };
        canvas.Resize += delegate { QueueRender(); };
        }
        public void SetArtwork(TraceResult artwork, double outputWidth, double outputHeight, DeviceProfile profile, string fileBaseName) {
        result = artwork; device = profile; widthMm = outputWidth; heightMm = outputHeight; sourceName = fileBaseName;
        QueueRender();
        }
        public void ClearArtwork() {
        renderDelay.Stop();
        if (rendering != null) rendering.Cancel();
        result = null; device = null; renderReady = false; download.Enabled = false;
        canvas.Replace(null);
        }
        private void QueueRender() {
        // Each request cancels the running render and restarts the delay, so only the last request
        // of a burst renders.
        if (result == null || !Visible) return;
        if (rendering != null) rendering.Cancel();
        renderReady = false; download.Enabled = false;
        status.Text = string.Format("实色填充 · {0:0.##} × {1:0.##} mm", widthMm, heightMm);
        renderDelay.Stop(); renderDelay.Start();
        }
        private async Task RenderScene() {
        if (result == null || !Visible) return;
        var visible = canvas.Viewport;
        // Tiny viewports are skipped; a later resize queues another attempt.
        if (visible.Width < 32 || visible.Height < 32) return;
        int inset = Math.Min(visible.Width, visible.Height) / 12;
        // Example: a 1600×1000 viewport for 200×100 mm has inset 83 and scale min(1434/200,
        // 834/100) ≈ 7.17, giving a 1600×883 drawing. The 1300×950 cap then scales it by 0.8125 to
        // 1300×717.
        double scale = Math.Min((visible.Width - inset * 2) / widthMm, (visible.Height - inset * 2) / heightMm);
        double drawingWidth = Math.Min(visible.Width, Math.Max(330, widthMm * scale + inset * 2));
        double drawingHeight = Math.Min(visible.Height, Math.Max(85, heightMm * scale + inset * 2));
        double preview = Math.Min(1, Math.Min(1300 / drawingWidth, 950 / drawingHeight));
        Size size = new Size((int)(drawingWidth * preview), (int)(drawingHeight * preview));
        var job = new CancellationTokenSource();
        rendering = job;
        // Fields are copied so a later SetArtwork cannot change this job's inputs.
        var artwork = result;
        var profile = device;
        double w = widthMm, h = heightMm;
        try {
            var replacement = await Task.Run(() => FinishRenderer.Create(artwork, w, h, profile, size, job.Token), job.Token);
            // A superseded or cancelled job, or a disposed control, discards its bitmap here.
            if (IsDisposed || job.IsCancellationRequested || rendering != job) {
                replacement.Dispose();
                return;
            }
            canvas.Replace(replacement);
            renderReady = true;
            download.Enabled = !IsSaving;
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            if (!IsDisposed && !job.IsCancellationRequested && rendering == job) {
                canvas.Replace(null); status.Text = "无法生成效果预览。";
                // The label shows a fixed message while the exception text goes to the accessible
                // description.
                status.AccessibleDescription = error.Message;
            }
        } finally {
            // A newer job may already own the field, so it is cleared only if it still holds this
            // one.
            if (rendering == job) rendering = null;
            job.Dispose();
        }
        }
        private async void DownloadImage() {
        if (!download.Enabled) return;
        try {
            // renderReady is checked again after the dialog closes, because a new render may have
            // been queued while it was open.
            using (var save = new SaveFileDialog {
                Title = "下载效果预览", Filter = "PNG 图片 (*.png)|*.png", DefaultExt = "png",
                AddExtension = true, FileName = sourceName + "_效果预览.png"
            }) if (save.ShowDialog(this) == DialogResult.OK && renderReady) {
                string destination = save.FileName;
                IsSaving = true; download.Enabled = false;
                status.Text = "正在保存效果预览…";
                // The snapshot is taken on the UI thread. Only encoding and writing move to the
                // worker, through a callback that saves PNG to the path WriteOutput provides.
                using (var snapshot = canvas.CreateWatermarkedImage())
                    await Task.Run(() => Workbench.WriteOutput(destination, temporary => snapshot.Save(temporary, ImageFormat.Png)));
                status.Text = "已保存预览图 " + destination;
            }
        } catch (Exception error) {
            if (!IsDisposed)
                MessageBox.Show(this, error.Message, "无法保存效果预览", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        } finally {
            // This runs on success, failure or a dismissed dialog alike, so SaveCompleted fires in
            // each case.
            IsSaving = false;
            if (!IsDisposed) {
                download.Enabled = renderReady && Visible;
                if (SaveCompleted != null) SaveCompleted();
            }
        }
        }
        protected override void Dispose(bool disposing) {
        if (disposing && !IsDisposed) {
            renderDelay.Dispose();
            // Cancelling lets a pending render find the control disposed and free its bitmap.
            if (rendering != null) rendering.Cancel();
        }
        base.Dispose(disposing);
        }
    }
}
