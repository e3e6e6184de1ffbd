/*
 * Handles account sign-in, first-time activation and settings sync for the workbench form. The
 * async void wrappers await the Task methods. SignIn and ActivateAccount both refuse to start
 * while accountBusy is set or access is already allowed, and on success both pass to
 * CompleteAccountSignIn. That method applies the cloud profile, unlocks the tools, starts the
 * heartbeat and opens any launch image. AccountSyncAsync sends the difference between the current
 * cloud settings and cloudBaseline as a patch. After network awaits, disposal checks stop work on
 * a closing form.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriveNix
{
    internal sealed partial class Workbench : Form
    {
        private async void AccountSignInAsync(string name, string secret)
        {
            await SignIn(name, secret);
        }

        private async void AccountActivationAsync()
        {
            await ActivateAccount();
        }

        private async void AccountSignOutAsync()
        {
            await SignOutAccount();
        }

        /// <summary>
        /// Stops accountReconnect first. If checkingSession is still set, it restarts the timer and
        /// returns, so a second verification never overlaps one that is still running.
        /// </summary>
        private async void AccountHeartbeatAsync()
        {
            accountReconnect.Stop();
            if (checkingSession) { accountReconnect.Start(); return; }
            await VerifyReconnectedSession();
        }

        private async void AccountReconnectAsync()
        {
            await VerifyReconnectedSession();
        }

        // Asks for a new password when the server requires one, then applies the
        // profile and appearance settings before entering the workbench.
        private async Task SignIn(string name, string secret)
        {
            // LocalTest skips accounts entirely. accountBusy blocks a second request while one is
            // pending, and Allowed means the user is already signed in.
            if (LocalTest || accountBusy || accountAccess.Allowed || IsDisposed || Disposing) return;
            name = name.Trim();
            if (name.Length < 1 || String.IsNullOrEmpty(secret))
            {
                UpdateAccountView("请输入用户和密码；新用户请点击账号激活。");
                return;
            }
            accountBusy = true;
            UpdateAccountView("正在验证用户…");
            try
            {
                bool activate = false;
                try { await accountAccess.SignIn(name, secret, accountLifetime.Token); }
                catch (AccountRequestError exception)
                {
                    // Only status 428 means the user must set a new password. Every other
                    // AccountRequestError goes on to the outer handler.
                    if (exception.Status != (HttpStatusCode)428) throw;
                    activate = true;
                }
                if (activate)
                {
                    // The dialog is shown after an await, so the form may have closed in the
                    // meantime.
                    if (IsDisposed || Disposing) return;
                    string replacement;
                    using (AccountPasswordDialog dialog = new AccountPasswordDialog(name, secret))
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            UpdateAccountView("请设置新密码后登录。");
                            return;
                        }
                        replacement = dialog.Secret;
                    }
                    await accountAccess.SetInitialPassword(name, secret, replacement, accountLifetime.Token);
                    // From here on the new password is the one used to finish sign-in and the one
                    // remembered.
                    secret = replacement;
                }
                if (IsDisposed || Disposing) return;
                await CompleteAccountSignIn(name, secret);
            }
            catch (AccountRequestError exception)
            {
                // A 400 can come from SetInitialPassword, so it is reported as a bad new password
                // format. Statuses not listed here fall through to the generic message.
                UpdateAccountView(exception.Status == HttpStatusCode.Unauthorized ? "用户或密码错误；新用户请先进行账号激活。"
                    : exception.Status == HttpStatusCode.BadRequest ? "新密码格式不符，请重新登录并设置。"
                    : (HttpStatusCode)429 == exception.Status ? "尝试次数过多，请稍后再登录。" : "用户服务暂不可用。");
            }
            catch (Exception)
            {
                // If the server had already granted access before a later step threw, the account
                // is locked instead of being left half signed in.
                if (accountAccess.Allowed && !IsDisposed && !Disposing) LockAccount("登录未完成，请重试。");
                else UpdateAccountView("无法连接账号服务，请核对服务地址。");
            }
            finally
            {
                accountBusy = false;
                // The finally block also runs on the early returns, so accountBusy is always
                // cleared and a sync is scheduled.
                if (!IsDisposed && !Disposing) { UpdateAccountView(settingsPage.AccountMessage); ScheduleAccountSync(); }
            }
        }

        // Activates an existing user that has not set a password yet, then signs in.
        private async Task ActivateAccount()
        {
            if (LocalTest || accountBusy || accountAccess.Allowed || IsDisposed || Disposing) return;
            string name; string secret;
            using (AccountActivationDialog dialog = new AccountActivationDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                name = dialog.Username; secret = dialog.Secret;
            }
            accountBusy = true;
            UpdateAccountView("正在检查用户是否可以激活…");
            try
            {
                // The activation check runs first, so a missing (404) or already active (409) user
                // is reported before any password is sent.
                await accountAccess.CheckActivation(name, accountLifetime.Token);
                if (IsDisposed || Disposing) return;
                UpdateAccountView("正在激活用户…");
                await accountAccess.Activate(name, secret, accountLifetime.Token);
                if (IsDisposed || Disposing) return;
                await CompleteAccountSignIn(name, secret);
            }
            catch (AccountRequestError exception)
            {
                UpdateAccountView(exception.Status == HttpStatusCode.NotFound ? "用户不存在或已停用，请联系管理员先创建或启用。"
                    : exception.Status == HttpStatusCode.Conflict ? "用户已激活，请用现有密码登录；忘记密码请联系管理员重置激活。"
                    : exception.Status == HttpStatusCode.BadRequest ? "姓名或新密码格式不符。"
                    : (HttpStatusCode)429 == exception.Status ? "尝试次数过多，请稍后重试。" : "激活服务暂不可用。");
            }
            catch (Exception)
            {
                // Access being allowed here means activation succeeded, so the message tells the
                // user to sign in with the new password.
                if (accountAccess.Allowed) LockAccount("激活已完成，登录未完成，请使用新密码重新登录。");
                else UpdateAccountView("无法连接账号服务，请稍后重试。");
            }
            finally
            {
                accountBusy = false;
                if (!IsDisposed && !Disposing) { UpdateAccountView(settingsPage.AccountMessage); ScheduleAccountSync(); }
            }
        }

        private async Task AccountSyncAsync()
        {
            if (LocalTest || !accountAccess.Allowed || IsDisposed || Disposing) return;
            // The submitted snapshot becomes the baseline on success, so edits made during the
            // request stay pending.
            Dictionary<string, string> submitted = settings.CloudSettings(); CloudDelta delta = PendingChanges(submitted);
            if (delta.Empty) { if (legacyPendingLoaded) RemoveLegacyPending(); return; }
            // While the tools are locked, changes are not sent and stay in the delta for a later
            // sync.
            if (!CanUseTools) return;
            AccountProfile owner = accountAccess.Profile;
            Dictionary<string, object> patch = new Dictionary<string, object> { { "settings", delta.settings }, { "remove", delta.remove } };
            if (delta.avatar != null) patch["avatar"] = delta.avatar;
            try
            {
                await accountAccess.Patch(patch, accountLifetime.Token);
                // If the user signed out or another profile signed in while the patch was in
                // flight, its result is not applied to the new session.
                if (IsDisposed || Disposing || !Object.ReferenceEquals(accountAccess.Profile, owner)) return;
                cloudBaseline = submitted;
                // pendingAvatar is cleared only if it is still the one that was sent. An avatar
                // picked during the request stays pending.
                if (pendingAvatar == delta.avatar) pendingAvatar = null;
                CloudDelta remaining = PendingChanges(settings.CloudSettings());
                if (legacyPendingLoaded) RemoveLegacyPending();
                UpdateAccountView("个性设置已同步到服务器。");
                // For example, a setting changed while the patch was pending differs from the new
                // baseline, so another sync is queued.
                if (!remaining.Empty) ScheduleAccountSync();
            }
            catch (AccountRequestError exception)
            {
                if (!Object.ReferenceEquals(accountAccess.Profile, owner)) return;
                // A 401 ends the session. Any other HTTP error restarts accountSync with an
                // interval of 10000 to retry later.
                if (exception.Status == HttpStatusCode.Unauthorized) LockAccount("登录已失效，请重新登录。");
                else { accountSync.Interval = 10000; accountSync.Stop(); accountSync.Start(); }
            }
            catch (Exception)
            {
                // cloudBaseline is left unchanged, so every unsent change is still in the delta
                // when a later sync runs.
                if (Object.ReferenceEquals(accountAccess.Profile, owner))
                    SuspendAccountTools("无法连接服务器。工具已锁定，待同步的改动暂存在本次运行中。");
            }
        }

        private async Task CompleteAccountSignIn(string name, string secret)
        {
            LoadCloudProfile();
            ApplyProfileWindowSize();
            settingsPage.ShowSelected(settings.Appearance);
            ApplyAppearance(settings.Appearance);
            RegisterPreferredShortcut();
            LoadUpdatePreferences(); ScheduleUpdateCheck();
            SavePreferences();
            onlineConfirmed = true;
            // A launch image forces the Images page. Otherwise the last tool is used, with
            // accountLanding as the default, and Settings is never used as the landing page.
            SetAccountTools(true); ToolPage target = imageOnLaunch == null ? settings.ReadEnum("last_tool", accountLanding) : ToolPage.Images;
            navigation.Navigate(target == ToolPage.Settings ? ToolPage.Images : target);
            accountHeartbeat.Start(); UpdateAccountView("已登录，个性设置会同步到服务器。");
            QueueTrace();
            // The launch image is opened only after the tools are enabled and navigation is done.
            await OpenAuthenticatedImage();
            try {
                // Credentials are saved or cleared only after sign-in has fully succeeded. A
                // failure here changes only the message and does not undo the sign-in.
                if (settingsPage.RememberCredentials) accountCredentials.Save(name, secret);
                else accountCredentials.Clear();
                settingsPage.RestoreLoginPassword(secret);
            } catch (Exception) { UpdateAccountView("已登录，但本机登录信息保存失败。"); }
        }

        private async Task OpenAuthenticatedImage()
        {
            // imageOnLaunch is cleared before loading, so the image opens at most once per launch.
            string path = imageOnLaunch; imageOnLaunch = null;
            if (!String.IsNullOrEmpty(path)) await LoadImage(path);
        }
    }
}
