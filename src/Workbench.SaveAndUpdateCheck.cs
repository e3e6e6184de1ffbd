/*
 * Handles the workbench's two save actions and its update checks. Export copies the outline list,
 * excluded set, sheet size and plotter profile on the UI thread. After a destination is chosen, it
 * flattens, nests, orders and writes the outlines to LORVOFEN on a worker thread through WriteOutput.
 * PNG saving clones the current enhanced raster and writes the clone the same way. The exporting,
 * savingEnhanced and updateBusy flags mark work in progress, and each is cleared in a finally
 * block that then calls CompleteSave or EndUpdateOperation. The update flow compares the server
 * release with the running version, then either installs an already staged download or downloads
 * it, while a timer retries an approved install every second.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace BriveNix
{
    internal sealed partial class Workbench : Form
    {
        // ----- export ----------------------------------------------------


        // ----- updates ---------------------------------------------------

        private async void CheckForUpdateNow()
        {
            // These async void wrappers serve as event entry points; the awaited Task methods
            // catch their own exceptions.
            await CheckForUpdate(false);
        }

        private async void RunUpdateTimer()
        {
            await ChooseUpdateAction();
        }

        private async void RefreshAdministratorVersions()
        {
            await LoadAdministratorVersions();
        }

        private async Task ChooseUpdateAction()
        {
            // A pending approved version takes priority over checking. If the install attempt
            // leaves it pending and the form is still alive, the timer is rearmed to retry after
            // 1000 ms.
            if (approvedUpdateVersion != null)
            {
                TryInstallApprovedUpdate();
                if (!IsDisposed && !Disposing && approvedUpdateVersion != null)
                {
                    updateTimer.Interval = 1000;
                    updateTimer.Start();
                }
                return;
            }
            // The timer is stopped before an automatic check so that ticks do not queue further
            // checks while this one runs.
            updateTimer.Stop();
            await CheckForUpdate(true);
        }

        private async Task CheckForUpdate(bool automatic)
        {
            if (IsDisposed || updateBusy || !accountAccess.Allowed) return;
            Uri site;
            if (!UpdateDownload.TrySite(UpdateSite, out site))
            {
                ShowUpdate("更新服务配置无效。");
                return;
            }
            // updateBusy keeps a check, download and version listing from running at once;
            // EndUpdateOperation in the finally releases it on every path past this point.
            updateBusy = true;
            ShowUpdate("正在检查新版本…");
            try
            {
                using (var client = new UpdateDownload(updatePublicKey))
                {
                    string channel = CurrentUpdateChannel;
                    UpdateRelease release = await client.Check(
                        site, channel, updateLifetime.Token);
                    // The form may have closed during the network request, so the result is
                    // dropped.
                    if (IsDisposed || Disposing) return;
                    // A release that is not newer clears both the offered and the staged update,
                    // so a stale download is not installed later.
                    if (release.Version <= UpdateRelease.CurrentVersion)
                    {
                        availableUpdate = null;
                        stagedUpdate = null;
                        ShowUpdate("当前已是最新版本。");
                        return;
                    }
                    availableUpdate = release;
                    // A staged download counts only when both its version and its channel match
                    // the release; then the user is asked to install rather than download.
                    bool stagedSame = stagedUpdate != null &&
                        stagedUpdate.Version == release.Version &&
                        stagedUpdate.Channel == release.Channel;
                    string question = stagedSame
                        ? "发现新版本 v" + release.PublicVersion + "，已下载。现在安装并重启工作台吗？"
                        : "发现新版本 v" + release.PublicVersion + "。现在下载并升级吗？";
                    if (MessageBox.Show(this, question, "工作台版本更新",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                    {
                        ShowUpdate("发现新版本 v" + release.PublicVersion + "，已保留当前版本。");
                        return;
                    }
                    if (stagedSame)
                    {
                        approvedUpdateVersion = release.Version;
                        TryInstallApprovedUpdate();
                    }
                    else await DownloadUpdate(client, site, release);
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing)
                    ShowUpdate("检查更新失败：" + UpdateError(exception));
            }
            finally { EndUpdateOperation(); }
        }

        private async Task InstallUpdate()
        {
            if (updateBusy || availableUpdate == null) return;
            // An already downloaded release needs only a restart confirmation, and the approved
            // version is recorded before the install attempt.
            if (stagedUpdate != null && stagedUpdate.Version == availableUpdate.Version)
            {
                if (MessageBox.Show(this, "安装需要重启工作台。当前文件列表和预览只保存在本次会话。现在安装吗？",
                    "安装工作台更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                approvedUpdateVersion = availableUpdate.Version;
                TryInstallApprovedUpdate();
                return;
            }
            Uri site;
            // An invalid site returns silently here, unlike CheckForUpdate, which reports it.
            if (!UpdateDownload.TrySite(UpdateSite, out site)) return;
            updateBusy = true;
            ShowUpdate("正在下载更新…");
            try
            {
                // The offered release is copied to a local so the download keeps its target even
                // if availableUpdate changes during the await.
                UpdateRelease release = availableUpdate;
                using (var client = new UpdateDownload(updatePublicKey)) await DownloadUpdate(client, site, release);
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing)
                    ShowUpdate("下载更新失败：" + UpdateError(exception));
            }
            finally { EndUpdateOperation(); }
        }

        private async Task LoadAdministratorVersions()
        {
            Uri site;
            if (!accountAccess.IsAdministrator || updateBusy || IsDisposed || Disposing ||
                !UpdateDownload.TrySite(UpdateSite, out site)) return;
            // The channel is captured before the request so that a list fetched for a channel that
            // changed meanwhile can be recognized and discarded.
            string channel = CurrentUpdateChannel;
            updateBusy = true;
            ShowUpdate("正在读取服务器版本列表…");
            try
            {
                using (var client = new UpdateDownload(updatePublicKey))
                {
                    Version[] versions = await client.ListVersions(
                        site, channel, updateLifetime.Token);
                    // Results are dropped if the form closed, administrator access was lost or the
                    // channel changed while the request was in flight.
                    if (IsDisposed || Disposing || !accountAccess.IsAdministrator ||
                        channel != CurrentUpdateChannel) return;
                    // The staged version, or null when nothing is staged, is passed along with the
                    // server list.
                    settingsPage.SetAvailableVersions(
                        versions, stagedUpdate == null ? null : stagedUpdate.Version);
                    // An empty list is reported; otherwise the status text is cleared.
                    ShowUpdate(versions.Length == 0 ? "服务器没有可用版本。" : "");
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing)
                    ShowUpdate("读取版本列表失败：" + UpdateError(exception));
            }
            finally { EndUpdateOperation(); }
        }
    }
}
