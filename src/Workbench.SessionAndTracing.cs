/*
 * Runs the account session checks and the image tracing pipeline on the form's UI thread. Session
 * checks, sign-out and closing all wait for any profile save in progress before saving to the
 * cloud. Session results are dropped if the profile or connectionGeneration changed during the
 * await, so a late reply cannot act on a newer login. Images load through LoadImage, which reads
 * the file on a worker thread, swaps out the old raster and enhanced copy, and queues a trace.
 * RunTraceQueue runs one Rebuild at a time, and a rebuild may publish its result only while its
 * own CancellationTokenSource is still stored in tracing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net;

namespace BriveNix {
    sealed partial class Workbench : Form {
        async Task CheckAccountSession() {
            // checkingSession stops overlapping checks, and expected and generation record which
            // login this check belongs to.
            if (!accountAccess.Allowed || checkingSession) return;
            checkingSession = true;
            AccountProfile expected = accountAccess.Profile;
            int generation = connectionGeneration;
            try {
                await accountAccess.CheckSession(accountLifetime.Token);
                if (IsDisposed || Disposing || accountAccess.Profile != expected || generation != connectionGeneration) return;
                // Only the first successful check unlocks the tools, navigates and queues a trace;
                // later checks just reschedule the sync.
                if (!onlineConfirmed) {
                    onlineConfirmed = true;
                    SetAccountTools(true);
                    navigation.Navigate(accountLanding);
                    QueueTrace();
                    UpdateAccountView("用户已验证，可以使用工作台。");
                }
                ScheduleAccountSync();
            } catch (AccountRequestError problem) {
                if (accountAccess.Profile != expected || generation != connectionGeneration) return;
                // Unauthorized locks the account, while other request errors only suspend the
                // tools, so a passing server failure does not end the login.
                if (problem.Status == HttpStatusCode.Unauthorized) LockAccount("用户已停用或登录过期，请重新登录。");
                else SuspendAccountTools("暂时无法校验用户，工作台工具已锁定。");
            } catch (Exception) {
                if (accountAccess.Profile == expected && generation == connectionGeneration)
                    SuspendAccountTools("无法连接服务器，工作台工具已锁定。");
            } finally {
                // The flag is reset in finally so that a failed check does not block later checks.
                checkingSession = false;
            }
        }
        async Task SignOutAccount() {
            if (!accountAccess.Allowed || accountBusy) return;
            accountBusy = true;
            accountSync.Stop();
            try {
                // Any profile save in progress finishes before the cloud save and sign-out; errors
                // are swallowed, and the account is locked in finally whatever happens.
                await profileSave;
                await SaveCloudProfile();
                await accountAccess.SignOut(accountLifetime.Token);
            } catch (Exception) {
            } finally {
                accountBusy = false;
                LockAccount("已退出登录。");
            }
        }
        /// <summary>
        /// The handler is async void, so e can no longer cancel the close once the awaits have run.
        /// </summary>
        async void OnExit(object sender, FormClosingEventArgs e) {
            await profileSave;
            await SaveCloudProfile();
            // The form may have been disposed while the saves were awaited.
            if (IsDisposed || Disposing) return;
            exitingAfterSync = true;
            try {
                ExitWorkbench();
            } finally {
                // Both flags are cleared even if ExitWorkbench throws.
                exitingAfterSync = exitSyncPending = false;
            }
        }
        async void DropImage(object sender, DragEventArgs args) {
            // A drop is ignored unless the Lorvofen page is shown, the finish view is closed and no
            // load is running.
            if (navigation.Current != ToolPage.Lorvofen || showingFinish || loading) return;
            string[] files = args.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // Several files are rejected with a status message rather than loading only the first.
            if (files.Length > 1) {
                status.Text = "请每次拖入一张图片。";
                return;
            }
            await LoadImage(files[0]);
        }
        async void OpenImage(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog {
                Title = "打开图片",
                Filter = "PNG 和 JPG 图片|*.png;*.jpg;*.jpeg",
                CheckFileExists = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await LoadImage(dialog.FileName);
            }
        }
        async Task LoadImage(string path) {
            if (loading || !CanUseTools) return;
            loading = true;
            open.Enabled = export.Enabled = false;
            finish.Enabled = showingFinish;
            status.Text = "正在读取图片…";
            try {
                try {
                    // If the form was disposed while the file was being read, the new image is
                    // disposed instead of kept.
                    Raster image = await Task.Run(() => Raster.Open(path));
                    if (IsDisposed) {
                        image.Dispose();
                        return;
                    }
                    // The finish view is left, the running trace is cancelled and the trace is
                    // cleared before the old raster and its enhanced copy are disposed.
                    if (showingFinish) ReturnToPaths();
                    if (tracing != null) tracing.Cancel();
                    ClearTrace();
                    if (raster != null) raster.Dispose();
                    if (enhanced != null) enhanced.Dispose();
                    enhanced = null;
                    raster = image;
                    loadGeneration++;
                    suggestedName = Path.GetFileNameWithoutExtension(path);
                    sourceName.Text = Path.GetFileName(path);
                    fileInfo.Text = string.Format("{0} × {1} px", image.OriginalSize.Width, image.OriginalSize.Height);
                    original.Fit(false);
                    paths.Fit(false);
                    QueueTrace();
                } catch (Exception problem) {
                    if (!IsDisposed) {
                        status.Text = "打开图片失败。";
                        // ArgumentException and OutOfMemoryException get a general message, and
                        // any other error shows its own message.
                        string message = problem is ArgumentException || problem is OutOfMemoryException ? "文件可能损坏、格式不受支持或图片过大。" : problem.Message;
                        MessageBox.Show(this, message, "无法打开图片", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            } finally {
                loading = false;
                if (!IsDisposed) {
                    open.Enabled = true;
                    RefreshActions();
                }
            }
        }
        /// <summary>
        /// Counted up by each load and each new enhancement, so a save dialog can tell that the
        /// image it was opened for has been replaced.
        /// </summary>
        int loadGeneration, enhancementGeneration;
        void ShowStatus(string text) { status.Text = text; }
        static string MessageText(Exception problem) { return problem is ArgumentException || problem is OutOfMemoryException ? "文件可能损坏、格式不受支持或图片过大。" : problem.Message; }
        async void RunTraceQueue() {
            // Each pass clears traceReady, so the loop goes on only if traceReady is set again
            // during the rebuild.
            while (traceReady && tracing == null && tracePending && !IsDisposed) {
                traceReady = false;
                await Rebuild();
            }
        }
        async Task Rebuild() {
            CancellationTokenSource job = new CancellationTokenSource();
            tracing = job;
            Raster image = raster;
            // Preset index 0 gives area 2 and smoothing 0.3, and index 2 gives 20 and 1.5; any
            // other index, such as 1 or -1, keeps 6 and 0.7.
            int area = 6;
            double smoothing = 0.7;
            switch (tracePreset.SelectedIndex) {
                case 0:
                    area = 2;
                    smoothing = 0.3;
                    break;
                case 2:
                    area = 20;
                    smoothing = 1.5;
                    break;
            }
            try {
                try {
                    if (enhanceDetails.Checked) {
                        if (CurrentEnhancement == null) {
                            Raster prepared;
                            // The enhancer gets its own clone of the bitmap, which is disposed
                            // once Prepare returns.
                            using (Bitmap snapshot = (Bitmap)image.Image.Clone()) {
                                Size size = image.OriginalSize;
                                prepared = await Task.Run(() => Enhancer.Prepare(snapshot, size, 4, 28, job.Token), job.Token);
                            }
                            // The prepared image is discarded if the form closed, the job was
                            // cancelled, or a newer job took its place in tracing.
                            if (IsDisposed || job.IsCancellationRequested || tracing != job) {
                                prepared.Dispose();
                                return;
                            }
                            if (enhanced != null) enhanced.Dispose();
                            enhanced = prepared;
                            enhancementGeneration++;
                            RefreshImageLayer();
                        }
                        image = enhanced;
                    }
                    paths.Message = status.Text = "正在提取轮廓…";
                    if (active == null) paths.Invalidate();
                    TraceResult result = await Task.Run(() => Tracer.Find(image, DefaultThreshold, false, area, smoothing, job.Token), job.Token);
                    // tracePending is cleared only when this job publishes, so a cancelled job
                    // leaves the trace pending for the queue.
                    if (!IsDisposed && !job.IsCancellationRequested && tracing == job) {
                        tracePending = false;
                        ClearPathEdits();
                        traced = result;
                        RefreshActive();
                        status.Text = active.Outlines.Count == 0 ? "未找到轮廓。请导入白底深色图案，或试试「保留细节」。" : "轮廓已更新。可检查路径后导出 LORVOFEN。";
                    }
                } catch (OperationCanceledException) {
                } catch (Exception problem) {
                    // A failure clears the trace and shows the error only if this job is still the
                    // current one.
                    if (!IsDisposed && !job.IsCancellationRequested && tracing == job) {
                        tracePending = false;
                        ClearTrace();
                        paths.Message = "无法生成轮廓";
                        status.Text = problem.Message;
                        RefreshActions();
                    }
                }
            } finally {
                // tracing is cleared only if it still holds this job, so a newer job's token
                // source is kept; this job's source is disposed either way.
                if (tracing == job) tracing = null;
                job.Dispose();
            }
        }
    }
}
