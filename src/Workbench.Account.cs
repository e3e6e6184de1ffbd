/*
 * Gates the workbench's tools behind an account session held by AccountAccess and keeps account
 * preferences in step with a central profile. ConfigureAccount wires the settings-page events and
 * three timers: a one-shot reconnect that refreshes the session, a heartbeat that locks the
 * account only when the service rejects it, and a debounced sync that uploads preference changes.
 * Sign-in and activation both finish in CompleteAccountSignIn, which merges the cloud profile with
 * local and pending changes before it unlocks tools. Uploads that fail are written to a
 * per-account pending file and merged back at the next sign-in. The accountBusy flag keeps these
 * operations from overlapping, and closing the window can wait for a last upload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BriveNix {
    internal sealed partial class Workbench : Form {
        internal const string WorkbenchName = "PRITERIA";
        internal const string LocalTestAccountName = "测试"; internal const string LocalTestSuffix = "";
        private readonly AccountAccess accountAccess = new AccountAccess();
        private readonly AccountCredentials accountCredentials;
        private readonly System.Windows.Forms.Timer accountReconnect = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer accountHeartbeat = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer accountSync = new System.Windows.Forms.Timer();
        private readonly CancellationTokenSource accountLifetime = new CancellationTokenSource();
        /// <summary>
        /// The last settings known to match the server; PendingChanges diffs the current local
        /// settings against it to build each upload.
        /// </summary>
        private Dictionary<string,string> cloudBaseline = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts completed so the first sync tick and the exit check see no upload in flight.
        /// </summary>
        private Task profileSave = Task.CompletedTask;
        private bool accountBusy, checkingSession;
        /// <summary>
        /// exitSyncPending holds the form open while a final upload runs; exitingAfterSync lets the
        /// Close that follows it through.
        /// </summary>
        private bool exitSyncPending;
        private bool exitingAfterSync;
        private bool onlineConfirmed;
        /// <summary>
        /// Incremented on every queued network change.
        /// </summary>
        private int connectionGeneration;
        private string imageOnLaunch;
        private string pendingAvatar;
        /// <summary>
        /// Page to return to once tools unlock; SuspendAccountTools records the page that was open
        /// when tools locked.
        /// </summary>
        private ToolPage accountLanding = ToolPage.Images;
        private bool legacyPendingLoaded;
        /// <summary>
        /// When true, every account check is bypassed: CanUseTools is always true and
        /// ConfigureAccount skips all service wiring.
        /// </summary>
        internal static readonly bool LocalTest = false;
        internal const int DefaultThreshold = 180; private const int SidebarWidth = 267;
        private const int CheckInterval = 6 * 60 * 60 * 1000; private const string CurrentUpdateChannel = "stable";
        /// <summary>
        /// Null when no profile is loaded; PendingProfilePath hashes this name, so it needs a
        /// signed-in or local-test account.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window); private string AccountName { get { return LocalTest ? LocalTestAccountName : accountAccess.Profile == null ? null : accountAccess.Profile.username; } }
        /// <summary>
        /// Needs both permission from the stored session and onlineConfirmed, which any network
        /// change clears, so a signed-in account still has locked tools until the session is
        /// confirmed again.
        /// </summary>
        private bool CanUseTools { get { return LocalTest || (accountAccess.Allowed && onlineConfirmed); } }
        private void ConfigureAccount(ToolPage landing, string launchImage) {
            accountLanding = landing;
            imageOnLaunch = launchImage;
            if (LocalTest) {
                SetAccountTools(true);
                UpdateAccountView("本地测试，可直接使用工作台。");
                // The short delay after Shown lets the window finish appearing before it opens the
                // launch image or navigates.
                Shown += async delegate { await Task.Delay(320); if (imageOnLaunch!=null) await OpenAuthenticatedImage(); else navigation.Navigate(accountLanding); };
                return;
            }
            // A session that is already allowed from an earlier run unlocks tools at startup
            // without waiting for the service.
            onlineConfirmed = accountAccess.Allowed;
            SetAccountTools(CanUseTools);
            if (!accountAccess.Allowed) settingsPage.SelectCategory(SettingsCategory.AccountInfo);
            // Seeding the baseline with the current local settings means PendingChanges reports
            // nothing until the user edits something.
            if (accountAccess.Allowed) cloudBaseline = settings.CloudSettings();
            UpdateAccountView(accountAccess.Allowed ? "用户已登录。" : "请用管理员分配的用户登录。");
            settingsPage.LoginRequested += async (name, secret) => await SignIn(name, secret);
            var savedLogin = accountCredentials.Read();
            settingsPage.SetAutoLoginPreference(settings.AutoLogin);
            if (savedLogin!=null) settingsPage.ShowSavedCredentials(savedLogin.Username, savedLogin.Password, settings.AutoLogin);
            // Automatic sign-in goes through the same SignIn once the window (or the tray) is shown.
            if (savedLogin!=null && settings.AutoLogin) Shown += async (s, args) => await SignIn(savedLogin.Username, savedLogin.Password);
            settingsPage.AutoLoginChanged += enabled => { settings.AutoLogin = enabled; SavePreferences(); };
            settingsPage.ActivationRequested += async () => await ActivateAccount();
            settingsPage.ForgetCredentialsRequested += () => { try { accountCredentials.Clear(); } catch (Exception) { UpdateAccountView("本机登录信息清除失败，请检查本地文件权限。"); } };
            settingsPage.RememberCredentialsChanged += remember => { try { if (!remember) accountCredentials.Clear(); } catch (Exception) { UpdateAccountView("本机登录信息保存失败，请检查本地文件权限。"); } };
            settingsPage.AdministrationRequested += OpenAccountManagement;
            settingsPage.LogoutRequested += async () => await SignOutAccount();
            // One-shot: a tick is skipped, not queued, while an upload is still running or another
            // account operation holds accountBusy.
            accountSync.Tick += (s, args) => { accountSync.Stop(); if (profileSave.IsCompleted && !accountBusy) profileSave = SaveCloudProfile(); };
            // Stops itself and checks the session again. A rejected session locks the account. Any
            // other failure keeps the stored session, leaves tools suspended and retries after
            // 21000 ms.
            accountReconnect.Tick += async (s, args) => {
                accountReconnect.Stop(); if (!accountAccess.Allowed || accountBusy) return;
                UpdateAccountView("已重新接入，正在刷新用户信息…"); await CheckAccountSession();
                if (!CanUseTools && accountAccess.Allowed && !IsDisposed) { accountReconnect.Interval=21000; accountReconnect.Start(); }
                UpdateAccountView(CanUseTools? "已登录，工具按本机权限开放。" : "工具暂时锁定；用户状态核实后会自动开放。");
            };
            // A network change suspends the tools and queues the reconnect check; DisposeAccount
            // removes both handlers.
            NetworkChange.NetworkAvailabilityChanged += AccountNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += AccountNetworkAddressChanged;
            accountHeartbeat.Interval = CheckInterval;
            accountHeartbeat.Tick += async (s, args) => {
                // checkingSession is shared with VerifyReconnectedSession, so a heartbeat never
                // overlaps a reconnect check.
                if (accountBusy || checkingSession) return;
                checkingSession=true;
                try { await accountAccess.CheckSession(accountLifetime.Token); }
                catch (AccountRequestError error) when (error.Status == System.Net.HttpStatusCode.Unauthorized) { LockAccount("用户已停用或登录过期，请重新登录。"); }
                catch (Exception) { /* A service or network interruption must not remove the local account or tools. */ }
                finally { checkingSession=false; }
            };
            // Opens a launch image after the window appears; OpenAuthenticatedImage returns at
            // once when there is none.
            Shown += async (s, args) => await OpenAuthenticatedImage();
        }
        private void OpenSettingsSection(SettingsCategory section) {
            settingsPage.SelectCategory(section); navigation.Navigate(ToolPage.Settings);
        }
        private void UpdateAccountView(string message) {
            // Called from timer ticks and async continuations that can finish after the form
            // closes, hence the disposal guard.
            if (IsDisposed || Disposing) return; settingsPage.ShowAccount(AccountName, message, accountBusy, CanUseTools, !LocalTest && accountAccess.IsAdministrator);
            settingsPage.SetSelectedUpdateChannel(CurrentUpdateChannel);
        }
        /// <summary>
        /// A relative path with a leading slash replaces any path in the site address and keeps
        /// only its scheme and host.
        /// </summary>
        internal static Uri AccountManagementAddress { get { return new Uri(new Uri(UpdateRelease.DefaultSite), "/admin"); } }
        private void OpenAccountManagement() {
            // Only an administrator with unlocked tools and no account operation running can open
            // the page.
            if (LocalTest || !CanUseTools || !accountAccess.IsAdministrator || accountBusy) return;
            try { Process.Start(new ProcessStartInfo { FileName = AccountManagementAddress.AbsoluteUri, UseShellExecute=true }); }
            catch (Win32Exception) { UpdateAccountView("无法打开浏览器。管理地址：" + AccountManagementAddress); }
        }
        /// <summary>
        /// Cloud values win, local values fill only keys the cloud lacks and only for the same
        /// owner (case-insensitive), then the pending file removes and overrides. Example: cloud
        /// {a=1}, local {a=2,b=3}, pending {c=4, remove b} gives {a=1,c=4}.
        /// </summary>
        private void LoadCloudProfile() {
            var profile=accountAccess.Profile; cloudBaseline = profile.settings;
            bool samePrincipal = string.Equals(settings.Read(WorkbenchSettings.OwnerKey, null), profile.username, StringComparison.OrdinalIgnoreCase);
            var effective=new Dictionary<string,string>(cloudBaseline, System.StringComparer.OrdinalIgnoreCase);
            if (samePrincipal) foreach (var stored in settings.CloudSettings()) { if (!effective.ContainsKey(stored.Key)) effective.Add(stored.Key, stored.Value); }
            // When the stored owner is a different account, its device paths are dropped so the
            // new user does not inherit them.
            if (!samePrincipal) settings.ClearDevicePaths();
            var pending=LoadPendingProfile();
            if (pending!=null) { foreach (var removal in pending.remove) effective.Remove(removal); foreach (var entry in pending.settings) effective[entry.Key]=entry.Value; }
            pendingAvatar = pending==null?null:pending.avatar; settings.ApplyCloudSettings(effective); settings.ClearLegacyOwner();
        }
        /// <summary>
        /// Restarting the timer debounces: each change pushes the upload back by a full interval.
        /// </summary>
        private void ScheduleAccountSync() { if (LocalTest || !accountAccess.Allowed || accountBusy || IsDisposed || Disposing) return; accountSync.Stop(); accountSync.Start(); }
        /// <summary>
        /// The snapshot is taken before the await and becomes the baseline on success, so edits
        /// made during the upload stay in the next delta. On any failure the whole snapshot and
        /// avatar go to the pending file.
        /// </summary>
        private async Task SaveCloudProfile() {
            var current=settings.CloudSettings(); var delta=PendingChanges(current);
            try { await accountAccess.Patch(new Dictionary<string, object> { { "settings", delta.settings }, { "remove", delta.remove }, { "avatar", delta.avatar } }, accountLifetime.Token);
                cloudBaseline = current; settings.ClearDevicePaths(); settings.Rebind(accountAccess.Profile.username);
                // An avatar that was sent is no longer pending; one picked during the upload stays.
                if (pendingAvatar==delta.avatar) pendingAvatar = null;
                RemoveLegacyPending();
            }
            catch (AccountRequestError) { UpdateAccountView("本机偏好已保存；云端将在恢复连接后自动补同步。" + (delta.avatar==null ? "" : "不含新头像。")); SavePendingProfile(current, delta.avatar); legacyPendingLoaded=false; }
            catch (Exception) { SavePendingProfile(current, delta.avatar); legacyPendingLoaded=false; }
        }
        /// <summary>
        /// Example: baseline {a=1,b=2} and current {a=1,b=5,c=7} give settings {b=5,c=7} and no
        /// removals; current {a=1} gives removal [b].
        /// </summary>
        private CloudDelta PendingChanges(Dictionary<string,string> current) {
            return new CloudDelta {
                settings=current.Where(entry=>!cloudBaseline.ContainsKey(entry.Key) || cloudBaseline[entry.Key]!=entry.Value).ToDictionary(entry=>entry.Key, entry=>entry.Value, StringComparer.OrdinalIgnoreCase),
                remove=cloudBaseline.Keys.Where(key=>!current.ContainsKey(key)).ToArray(), avatar=pendingAvatar
            };
        }
        /// <summary>
        /// The file name uses the first 24 hex characters (12 bytes) of the SHA-256 of the UTF-8
        /// account name, so each account gets its own pending file beside the settings file without
        /// its raw name.
        /// </summary>
        private string PendingProfilePath() { using (SHA256 hash=SHA256.Create()) { string id=BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(AccountName))).Replace("-","").Substring(0,24); return Path.Combine(Path.GetDirectoryName(settingsPath), "profile-"+id+".pending.json"); } }
        /// <summary>
        /// Missing files, files over 180000 bytes, unreadable JSON or a delta without both lists
        /// are treated as no pending changes; legacyPendingLoaded records whether a usable file was
        /// read.
        /// </summary>
        private CloudDelta LoadPendingProfile() { legacyPendingLoaded=false; try { string path=PendingProfilePath(); if (!File.Exists(path) || new FileInfo(path).Length>180000) return null; var value=new JavaScriptSerializer().Deserialize<CloudDelta>(File.ReadAllText(path)); legacyPendingLoaded=value!=null && value.settings!=null && value.remove!=null; return legacyPendingLoaded ? value : null; } catch (Exception) { return null; } }
        /// <summary>
        /// Delete failures are ignored; the file stays and is merged again at the next sign-in.
        /// </summary>
        private void SavePendingProfile(Dictionary<string,string> current, string avatar) { try { var delta=PendingChanges(current); delta.settings=current; delta.avatar=avatar; File.WriteAllText(PendingProfilePath(), new JavaScriptSerializer().Serialize(delta)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        private void RemoveLegacyPending() { try { File.Delete(PendingProfilePath()); legacyPendingLoaded=false; } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        private void AccountNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args) { QueueReconnect(args.IsAvailable); }
        private void AccountNetworkAddressChanged(object sender, EventArgs args) { QueueReconnect(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()); }
        /// <summary>
        /// NetworkChange raises its events off the UI thread, so the work is marshalled with
        /// BeginInvoke; if the handle is already gone, the InvalidOperationException is ignored.
        /// </summary>
        private void QueueReconnect(bool available) {
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            try { BeginInvoke((Action)(() => {
                if (!accountAccess.Allowed) return;
                connectionGeneration++;
                SuspendAccountTools(available ? "网络已变化，正在重新校验用户…" : "网络已断开，工作台工具已锁定。");
                // The reconnect restarts only when the network is reported available; after a
                // disconnect, tools stay locked until a later change event.
                accountReconnect.Stop(); if (available) accountReconnect.Start();
            })); } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Only an AccountAccessException locks the account; other errors leave the stored session
        /// in place.
        /// </summary>
        private async Task VerifyReconnectedSession() { if (!accountAccess.Allowed) return; checkingSession=true; try { await accountAccess.CheckSession(accountLifetime.Token); } catch (AccountRequestError error) when (error.Status == System.Net.HttpStatusCode.Unauthorized) { LockAccount("用户已停用或登录过期，请重新登录。"); } catch (Exception) { /* The stored session remains authoritative until the service is reachable. */ } finally { checkingSession=false; } }
        private void LockAccount(string message) {
            // The session is dropped before the disposal check, so it is cleared even while the
            // form is closing.
            accountAccess.Lock();
            if (IsDisposed || Disposing) return;
            // Clearing the baseline and pending state keeps the next account from uploading this
            // account's settings as its own changes.
            accountHeartbeat.Stop(); accountReconnect.Stop(); accountSync.Stop(); pendingAvatar = null; legacyPendingLoaded = false; cloudBaseline.Clear(); if (!LocalTest) settings.ClearAccountSettings();
            ApplyProfileWindowSize(); SuspendAccountTools(message); UpdateAccountView(message);
        }
        private void SuspendAccountTools(string message) {
            if (IsDisposed || Disposing) return; onlineConfirmed=false;
            // Settings is not recorded as the landing page, so unlocking returns to the tool that
            // was open.
            if (navigation.Current!=ToolPage.Settings) accountLanding=navigation.Current;
            // Cancels any batch job and tracing, and drops queued trace work, so nothing keeps
            // running after tools lock.
            SetAccountTools(false); batchJob.Cancel(); debounce.Stop(); tracePending=traceReady=false; if (tracing!=null) tracing.Cancel(); UpdateAccountView(message);
        }
        private void SetAccountTools(bool allowed) {
            navigation.SetToolsEnabled(allowed); settingsPage.SetAccountTools(allowed);
        }
        /// <summary>
        /// Returns true to keep the form open. It returns false when signed out, already exiting,
        /// or when no sync is queued and no upload is running, or when a new upload finishes at
        /// once. Otherwise it waits for the upload, sends any changes still left, then calls Close
        /// again, which exitingAfterSync lets through.
        /// </summary>
        private bool DelayExitForCloudSettings() {
            if (exitingAfterSync || !accountAccess.Allowed) return false;
            if (exitSyncPending) return true;
            if (!accountSync.Enabled && profileSave.IsCompleted) return false;
            accountSync.Stop(); if (profileSave.IsCompleted) { profileSave=SaveCloudProfile(); if (profileSave.IsCompleted) return false; }
            exitSyncPending=true; BeginInvoke((Action)(async () => {
                try { try { await profileSave; } catch (Exception) { } var remaining=PendingChanges(settings.CloudSettings()); if (remaining.settings.Count!=0 || remaining.remove.Length!=0 || remaining.avatar!=null) await SaveCloudProfile(); }
                finally { exitSyncPending=false; exitingAfterSync=true; Close(); }
            }));
            return true;
        }
        private void DisposeAccount() {
            // NetworkChange events are static, so the handlers must be removed or they would keep
            // the disposed form reachable.
            NetworkChange.NetworkAvailabilityChanged -= AccountNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= AccountNetworkAddressChanged;
            accountReconnect.Dispose(); accountHeartbeat.Dispose(); accountSync.Dispose();
            // Cancelling before AccountAccess is disposed lets an activation in flight end through
            // the token.
            accountLifetime.Cancel();
            accountAccess.Dispose(); accountLifetime.Dispose();
        }
        private readonly Preview original, paths;
        private readonly Label sourceName, fileInfo, sourceInfo, pathInfo, status;
        private readonly ThemeCheckBox enhanceDetails;
        private readonly ComboBox tracePreset;
        private readonly NumericUpDown width, height;
        private readonly ThemeCheckBox locked, overlay, showEnhanced;
        private readonly Button open, fit, compare, finish, export, savePng, copyPrompt, delete, undo;
        private readonly System.Windows.Forms.Timer debounce;
        private readonly HashSet<Outline> removed = new HashSet<Outline>();
        private readonly Stack<Outline> deletionOrder = new Stack<Outline>();
        private readonly TableLayoutPanel shell, stageContent, workspace;
        private readonly Control inspector;
        private readonly FinishPreview finishView;
        private readonly TableLayoutPanel frame;
        private readonly ToolNavigation navigation;
        private readonly SettingsPage settingsPage;
        private readonly bool launchHidden; private readonly BatchJob batchJob;
        private readonly BatchToolPage imagesPage, pdfPage;
        private readonly string settingsPath; private readonly System.Windows.Forms.Timer preferencesTimer;
        private bool preferencesDirty;
        private readonly Bitmap brandMark; private readonly WorkbenchSettings settings;
        private readonly DeviceProfile device;
        private Raster raster, enhanced;
        private TraceResult traced, active;
        private CancellationTokenSource tracing;
        /// <summary>
        /// Shared flags for image loading, tracing and export; SuspendAccountTools clears
        /// tracePending and traceReady when tools lock.
        /// </summary>
        private bool loading, tracePending, traceReady, exporting,
            savingEnhanced, closeWhenSaved, adjustingSize;
        private bool showingFinish;
        private string suggestedName;

        private readonly WindowHotkey windowHotkey; private readonly StartupRegistration startupRegistration;
        private readonly System.Windows.Forms.Timer activationTimer;
        private NotifyIcon trayIcon; private ContextMenuStrip trayMenu; private ShortcutDialog shortcutDialog;
        private FormWindowState restoreState = FormWindowState.Normal;
        private bool windowBehaviorReady, exitRequested, handlingUserClose, applyingProfileWindowSize;
        private readonly System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// Separate from accountLifetime, so update work is cancelled independently of account
        /// operations.
        /// </summary>
        private readonly CancellationTokenSource updateLifetime = new CancellationTokenSource();
        private UpdateRelease availableUpdate, stagedUpdate;
        private bool updateBusy, restartForUpdate;
        private Version approvedUpdateVersion;
        private string updatePublicKey, lastUpdateStatus;
        /// <summary>
        /// Returns null while details enhancement is unchecked, even when an enhanced raster
        /// exists.
        /// </summary>
        private Raster CurrentEnhancement {
            get { return enhanceDetails.Checked ? enhanced : null; }
        }
    }
}
