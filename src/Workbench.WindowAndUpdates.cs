/*
 * Runs the main form's window behavior, update flow and account actions. A global hotkey either
 * wakes the window or, while the shortcut dialog is open, is handed to that dialog. Minimizing or
 * a user close can hide the form behind a lazily built tray icon. Update checks, signed downloads
 * into a staging directory and user approval share the flags updateBusy, stagedUpdate,
 * availableUpdate and approvedUpdateVersion, and most update steps end by calling
 * TryInstallApprovedUpdate. That call exits the form once nothing is busy, and PlanUpdateOnExit
 * records an UpdatePlan for code that runs after exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace BriveNix
{
    internal sealed partial class Workbench : Form
    {
        /// <summary>
        /// Holds setting values, keys to remove and an avatar value. Empty reads settings.Count and
        /// remove.Length directly, so both must be assigned before Empty is used; a null avatar
        /// counts as no avatar change.
        /// </summary>
        private sealed class CloudDelta
        {
            public Dictionary<string, string> settings { get; set; }
            public string[] remove { get; set; }
            public string avatar { get; set; }

            public bool Empty
            {
                get
                {
                    return settings.Count == 0 && remove.Length == 0 && avatar == null;
                }
            }
        }

        /// <summary>
        /// While the modal dialog is open it is kept in shortcutDialog, so WndProc sends hotkey
        /// presses to it instead of waking the window. The finally block clears the field even if
        /// ShowDialog throws. ApplyWindowShortcut is passed in as the dialog's apply callback.
        /// </summary>
        private void EditWindowShortcut()
        {
            using (ShortcutDialog dialog = new ShortcutDialog(
                settings.WindowShortcut, ApplyWindowShortcut))
            {
                shortcutDialog = dialog;
                try
                {
                    dialog.ShowDialog(this);
                }
                finally
                {
                    shortcutDialog = null;
                }
            }
        }

        /// <summary>
        /// Returns false and leaves settings unchanged when the key is unsupported or the system
        /// registration fails. The shortcut is stored only after registration succeeds, and the
        /// result then reflects whether the preferences file was saved.
        /// </summary>
        private bool ApplyWindowShortcut(Keys shortcut)
        {
            if (!WakeShortcut.IsSupported(shortcut) ||
                !windowHotkey.TrySet(Handle, shortcut))
                return false;
            settings.WindowShortcut = shortcut;
            UpdateWindowSettings(); return SavePreferences();
        }

        /// <summary>
        /// A hotkey registration belongs to one window handle, so it is registered again whenever
        /// the handle is recreated. windowBehaviorReady keeps this from running before setup is
        /// finished.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (windowBehaviorReady) RegisterPreferredShortcut();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The hotkey is released here, before the base call destroys the handle it was
            // registered on.
            if (windowHotkey != null) windowHotkey.Dispose();
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // A matching hotkey message is consumed: the return skips base.WndProc, so the message
            // never reaches default handling.
            if (windowBehaviorReady && windowHotkey.Matches(m))
            {
                if (shortcutDialog != null) shortcutDialog.CaptureShortcut(
                    windowHotkey.ActiveShortcut);
                else WakeWindow();
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The profile window size is saved on every resize, including minimize.
            SaveProfileWindowSize();
            // Only non-minimized states are remembered, so WakeWindow can bring back a maximized
            // window as maximized.
            if (WindowState != FormWindowState.Minimized)
            {
                restoreState = WindowState; return;
            }
            // The move to the tray is posted with BeginInvoke so it runs after the resize handling
            // finishes. The lambda checks the state again because the window may have been
            // restored or disposed before it runs.
            if (windowBehaviorReady && IsHandleCreated && Visible)
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && Visible && WindowState ==
                        FormWindowState.Minimized) MinimizeToTray();
                }));
        }

        /// <summary>
        /// Returns true when the close should be cancelled. ExitWorkbench sets exitRequested and
        /// lets the close through. A close that arrives while the dialog is showing is cancelled.
        /// Minimize hides to the tray and cancels. Exit returns false and lets the close proceed.
        /// Ask, left over from a dismissed dialog, cancels.
        /// </summary>
        private bool HandleUserClose()
        {
            if (exitRequested || closeWhenSaved) return false;
            if (handlingUserClose) return true;
            WindowCloseAction action = settings.WindowClose;
            if (action == WindowCloseAction.Ask)
            {
                // The flag stops a second close request from opening another dialog while this one
                // is modal.
                handlingUserClose = true;
                try
                {
                    using (CloseWindowDialog dialog = new CloseWindowDialog())
                    {
                        action = dialog.Choose(this);
                        // Asking for settings cancels the close and opens the General category
                        // instead. Any close choice is not saved in this case.
                        if (dialog.OpenSettingsRequested)
                        {
                            settingsPage.SelectCategory(SettingsCategory.General);
                            navigation.Navigate(ToolPage.Settings);
                            return true;
                        }
                        // A choice is saved only when it is concrete and the user ticked the
                        // remember option.
                        if (action != WindowCloseAction.Ask &&
                            dialog.RememberChoice)
                            SaveCloseAction(action);
                    }
                }
                finally { handlingUserClose = false; }
            }
            if (action == WindowCloseAction.Minimize)
            {
                MinimizeToTray(); return true;
            }
            return action != WindowCloseAction.Exit;
        }

        private void MinimizeToTray()
        {
            if (!Visible) return;
            // Validation commits pending edits in enabled, visible controls before the form is
            // hidden, and dirty preferences are then saved right away instead of waiting for the
            // timer.
            ValidateChildren(ValidationConstraints.Enabled |
                ValidationConstraints.Visible);
            if (preferencesDirty) SavePreferences();
            // The tray icon and its menu are built once and reused on later minimizes.
            // DisposeWindowBehavior releases them.
            if (trayIcon == null)
            {
                trayMenu = new ContextMenuStrip();
                trayMenu.Items.Add("打开工作台", null, delegate
                {
                    WakeWindow();
                });
                trayMenu.Items.Add("退出工作台", null, delegate
                {
                    ExitWorkbench();
                });
                trayIcon = new NotifyIcon
                {
                    Text = WorkbenchName,
                    Icon = Icon,
                    ContextMenuStrip = trayMenu
                };
                trayIcon.MouseClick += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left) WakeWindow();
                };
            }
            trayIcon.Visible = true;
            // Hide keeps the form and its state alive. WakeWindow shows it again.
            Hide();
        }

        private void WakeWindow()
        {
            if (IsDisposed || Disposing) return;
            // restoreState is copied before Show, so resize events raised while showing cannot
            // change the state that gets restored.
            FormWindowState restore = restoreState;
            bool wasMinimized = WindowState == FormWindowState.Minimized;
            if (!Visible) Show();
            // The state is restored if the window was minimized before Show or became minimized
            // after it.
            if (wasMinimized || WindowState == FormWindowState.Minimized)
                WindowState = restore;
            if (trayIcon != null) trayIcon.Visible = false;
            Form active = Form.ActiveForm;
            // When an owned form such as a modal dialog is active, that form gets focus. Focusing
            // the owner instead would leave the dialog hidden behind it.
            if (active != null && active.Owner == this)
            {
                active.Activate();
                SetForegroundWindow(active.Handle);
                return;
            }
            Activate();
            SetForegroundWindow(Handle);
        }

        internal void ExitWorkbench()
        {
            // The flag lets HandleUserClose pass the close straight through. It is reset in
            // finally, so a close that another handler cancels does not make later user closes
            // skip the close choice.
            exitRequested = true;
            try { Close(); }
            finally { exitRequested = false; }
        }

        private void DisposeWindowBehavior()
        {
            // Clearing the flag first stops WndProc, OnResize and SystemAppearanceChanged from
            // using the hotkey or the tray while they are being disposed.
            windowBehaviorReady = false;
            activationTimer.Stop();
            activationTimer.Dispose();
            windowHotkey.Dispose();
            if (trayIcon != null)
            {
                trayIcon.Visible = false; trayIcon.Dispose();
            }
            if (trayMenu != null) trayMenu.Dispose();
        }

        /// <summary>
        /// Set by PlanUpdateOnExit while the form is closing, and read by the caller after the form
        /// has gone.
        /// </summary>
        internal UpdatePlan UpdateAfterExit { get; private set; }
        private string UpdateDirectory =>
            UpdateInstaller.DirectoryFor(Application.ExecutablePath);
        private string UpdateSite => UpdateRelease.DefaultSite;

        private void ConfigureUpdates()
        {
            // In LocalTest mode no update handlers, timer or staged state are set up.
            if (LocalTest) return;
            updatePublicKey = UpdateRelease.ReadPublicKey();
            settingsPage.UpdateCheckRequested += async delegate
            {
                await CheckForUpdate(false);
            };
            settingsPage.UpdateActionRequested += async delegate
            {
                await InstallUpdate();
            };
            settingsPage.AutoUpdateChanged += delegate(bool on)
            {
                settings.AutoUpdate = on;
                bool saved = SavePreferences();
                ScheduleUpdateCheck();
                ShowUpdate(saved ? (on ? "已开启自动更新。" : "已关闭自动更新。") :
                    "更新偏好未能保存。");
            };
            Shown += delegate { ScheduleUpdateCheck(); };
            // The tick stops the timer first, so each start gives one check. The same tick serves
            // the scheduled check and the one-second retries that TryInstallApprovedUpdate starts.
            updateTimer.Tick += async delegate
            {
                updateTimer.Stop();
                await ChooseUpdateAction();
            };
            LoadUpdatePreferences();
        }

        private void LoadUpdatePreferences()
        {
            if (LocalTest) return;
            settingsPage.ShowAutoUpdate(settings.AutoUpdate);
            // Both fields are cleared first, so a failed read below leaves no stale release
            // offered.
            stagedUpdate = availableUpdate = null;
            try
            {
                // A staged update is read back with the public key and site, and one from another
                // channel is dropped. When it is kept, availableUpdate points to it, so ShowUpdate
                // offers install rather than download. Without one, the stored result text is
                // shown. Only the three caught exception types are turned into messages; any other
                // exception propagates.
                stagedUpdate = UpdateInstaller.ReadStaged(UpdateDirectory,
                    updatePublicKey, UpdateSite, accountAccess.IsAdministrator);
                if (stagedUpdate != null && stagedUpdate.Channel != CurrentUpdateChannel)
                    stagedUpdate = null;
                availableUpdate = stagedUpdate;
                string result = UpdateInstaller.ReadResult(UpdateDirectory);
                ShowUpdate(stagedUpdate != null ? ReadyMessage(stagedUpdate) : result);
            }
            catch (InvalidDataException) { ShowUpdate("暂存更新验证失败，可重新检查。"); }
            catch (IOException) { ShowUpdate("无法读取暂存更新，可重新检查。"); }
            catch (UnauthorizedAccessException)
            { ShowUpdate("无法访问更新暂存目录。"); }
        }

        private void ScheduleUpdateCheck()
        {
            // Stopping first makes repeated calls restart the 3.5-second countdown instead of
            // stacking checks. No check is scheduled when the account is not allowed.
            updateTimer.Stop();
            if (LocalTest || !accountAccess.Allowed) return;
            updateTimer.Interval = 3500;
            updateTimer.Start();
        }






        private void RequestAdministratorInstall(UpdateRelease release)
        {
            // A missing release, or work still in progress, gives a wait message instead of the
            // confirmation box.
            if (release == null || UpdateMustWait())
            { ShowUpdate("请等批量处理或保存任务完成后再更新。"); return; }
            string message = "将工作台更新到 " +
                UpdateRelease.FormatVersionLabel(release.Version) +
                "。需要关闭并重启工作台，是否继续？";
            if (MessageBox.Show(this, message, "更新工作台版本",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) !=
                DialogResult.Yes) return;
            // Approval is stored by version, so TryInstallApprovedUpdate acts only when the staged
            // copy has this exact version.
            approvedUpdateVersion = release.Version;
            TryInstallApprovedUpdate();
        }


        private string ReadyMessage(UpdateRelease release)
        {
            return "v" + release.PublicVersion + " 已下载并验证，可选择安装。";
        }

        private void TryInstallApprovedUpdate()
        {
            // Proceeds only for an approved version that matches the staged copy on the current
            // channel, while the form is alive.
            if (approvedUpdateVersion == null || stagedUpdate == null ||
                stagedUpdate.Version != approvedUpdateVersion ||
                stagedUpdate.Channel != CurrentUpdateChannel || IsDisposed || Disposing) return;
            if (updateBusy)
            {
                // While something is busy, the update timer retries after one second.
                updateTimer.Interval = 1000; updateTimer.Start(); return;
            }
            if (UpdateMustWait())
            {
                ShowUpdate("更新已准备好，当前任务完成后可安装。");
                updateTimer.Interval = 1000; updateTimer.Start();
                return;
            }
            // restartForUpdate is read during closing. If the form is still alive after
            // ExitWorkbench, the close was cancelled, so the flag is cleared.
            restartForUpdate = true; ExitWorkbench();
            if (!IsDisposed) restartForUpdate = false;
        }

        private bool UpdateMustWait()
        {
            // True while any batch job, image or PDF page, load, export or save is running.
            return batchJob.Busy || imagesPage.IsBusy || pdfPage.IsBusy || loading ||
                exporting || savingEnhanced || finishView.IsSaving;
        }

        private void PlanUpdateOnExit(CloseReason reason)
        {
            // A plan is made only for a user close with no work running, an approved staged update
            // on the current channel, and no downgrade below the running version unless the
            // account is an administrator.
            if (reason != CloseReason.UserClosing || updateBusy || UpdateMustWait() ||
                stagedUpdate == null || stagedUpdate.Channel != CurrentUpdateChannel ||
                ((stagedUpdate.Version < UpdateRelease.CurrentVersion) &&
                    !accountAccess.IsAdministrator) ||
                approvedUpdateVersion != stagedUpdate.Version) return;
            UpdateAfterExit = new UpdatePlan(stagedUpdate.Version, restartForUpdate);
        }

        private void EndUpdateOperation()
        {
            updateBusy = false;
            if (!IsDisposed && !Disposing) ShowUpdate(lastUpdateStatus);
        }

        private void ShowUpdate(string status)
        {
            // The status is kept so that EndUpdateOperation can show it again after busy clears.
            lastUpdateStatus = status;
            // No button is shown when nothing is available. The install label appears when the
            // staged version equals the available one; otherwise the download label appears.
            string action = availableUpdate == null ? null :
                (stagedUpdate != null && stagedUpdate.Version == availableUpdate.Version ?
                    "安装并重启" : "下载更新");
            settingsPage.ShowUpdateState(status, availableUpdate == null ? "" :
                availableUpdate.Notes, action, updateBusy);
        }

        private static string UpdateError(Exception error)
        {
            // Verification failures carry their own message, which is shown as it is. Cancellation
            // and disposal are both reported as a timeout or cancel.
            if (error is InvalidDataException) return error.Message;
            if (error is OperationCanceledException ||
                error is ObjectDisposedException) return "连接超时或操作已取消。";
            if (error is UnauthorizedAccessException)
                return "无法写入更新文件，请检查工作台目录的权限。";
            return "无法完成更新，请稍后重试。";
        }

        private void DisposeUpdates()
        {
            // Cancelling the token stops any check or download that is still pending.
            updateTimer.Dispose(); updateLifetime.Cancel(); updateLifetime.Dispose();
        }

        private async void VerifyAccess(object sender, EventArgs e)
        {
            // A hidden launch goes to the tray before the window size is applied and the image
            // opens.
            if (launchHidden) MinimizeToTray();
            ApplyProfileWindowSize();
            await OpenAuthenticatedImage();
        }



        private void SetAutoLogin(bool enabled)
        {
            settings.AutoLogin = enabled;
            SavePreferences();
        }


        private void ClearAccountCredentials()
        {
            // A failure to clear is reported in the account view instead of being thrown.
            try { accountCredentials.Clear(); }
            catch (Exception)
            {
                UpdateAccountView("本机登录信息清除失败，请检查本地文件权限。");
            }
        }

        private void ApplyAccountCredentialChoice(bool remember)
        {
            try
            {
                // With remember set to true nothing changes here.
                if (!remember) accountCredentials.Clear();
            }
            catch (Exception)
            {
                UpdateAccountView("本机登录信息保存失败，请检查本地文件权限。");
            }
        }

        private void SyncAccount(object sender, EventArgs e)
        {
            accountSync.Stop();
            // Starts a cloud save only when the previous save task has finished and no sign-in is
            // in progress; otherwise this tick is dropped. profileSave must already hold a task.
            if (profileSave.IsCompleted && !accountBusy) profileSave = SaveCloudProfile();
        }

        private void RecordPage(ToolPage page)
        {
            // The settings page is never recorded as the last tool.
            if (page != ToolPage.Settings)
                settings.Set("last_tool", page);
        }

        private void ScheduleTrace(object sender, EventArgs e) => QueueTrace();
        private void ScheduleRender(object sender, EventArgs e) => QueueTrace();
        private void DimensionChanged(object sender, EventArgs e) => RefreshDimensions();
        private void RatioChanged(object sender, EventArgs e) => RefreshDimensions();

        private void HeightChanged(object sender, EventArgs e)
        {
            // The height is stored only while the lock is off; the dimensions are refreshed either
            // way.
            if (!locked.Checked) settings.Set("lorvofen.height_mm", height.Value);
            RefreshDimensions();
        }

        private void OverlayChanged(object sender, EventArgs e)
        { paths.Overlay = overlay.Checked; paths.Fit(false); }
        private void ProcessingChanged(object sender, EventArgs e) => RefreshImageLayer();
        private void ChooseProductImage(object sender, EventArgs e) => SelectFile();

        private void BackToPaths(object sender, EventArgs e)
        { if (showingFinish) ReturnToPaths(); }
        private void ShowPaths(object sender, EventArgs e) => ToggleFinishedProduct();
        private void FitViews(object sender, EventArgs e)
        { original.Fit(true); paths.Fit(true); }
        private void SaveDocument(object sender, EventArgs e) => SaveOutput();
        private void SaveProductImage(object sender, EventArgs e) => SaveEnhancedImage();
        private void CopyPrompt(object sender, EventArgs e) => CopyPreprocessPrompt();
        private void DeleteSelectedShape(object sender, EventArgs e) => DeleteSelection();
        private void UndoEditing(object sender, EventArgs e) => UndoDeletion();

        private void TickPreferences(object sender, EventArgs e)
        {
            // The debounce timer is one-shot: it stops, marks the trace ready and starts any
            // queued trace.
            debounce.Stop(); traceReady = true; StartQueuedTrace();
        }

        private void SystemAppearanceChanged(object sender, EventArgs e)
        {
            RefreshSystemAppearance();
            // When the hotkey is not registered, it is registered again.
            if (windowBehaviorReady && !windowHotkey.Registered)
                RegisterPreferredShortcut();
        }

        private void PreferencesChanged()
        {
            // Restarting the timer delays the save until changes stop for one interval. The dirty
            // flag lets MinimizeToTray save sooner.
            preferencesDirty = true; preferencesTimer.Stop(); preferencesTimer.Start(); ScheduleAccountSync();
        }

        private void PreferencesStop(object sender, EventArgs e)
        { SavePreferences(); }
    }
}
