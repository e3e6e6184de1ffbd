/*
 * Handles the update download button: it checks the chosen version and reuses an update already
 * staged for that version and channel. Otherwise it reads the release info from the update site
 * and downloads it through an UpdateDownload built with updatePublicKey, then stages it. The
 * install is requested only after EndUpdateOperation has run.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace BriveNix {
internal sealed partial class Workbench {
    private async Task downloadButton_Click(object sender, EventArgs e) {
        // The updateBusy guard ignores clicks while an operation is running; the early returns
        // below all happen before the flag is set.
        if (updateBusy) return;
        Version selected = settingsPage.SelectedUpdateVersion;
        if (selected == null) { ShowUpdate("请先选择要更新的完整版本号。"); return; }
        if (selected == UpdateRelease.CurrentVersion) { ShowUpdate("当前已是 " + UpdateRelease.FormatVersionLabel(selected) + "。"); return; }
        // A staged update for the same version and channel skips the download and goes straight to
        // the install request.
        if (stagedUpdate != null && stagedUpdate.Version == selected && stagedUpdate.Channel == CurrentUpdateChannel) { RequestAdministratorInstall(stagedUpdate); return; }
        // An unusable site address returns without touching updateBusy or the status text.
        Uri site; if (!UpdateDownload.TrySite(UpdateSite, out site)) return;
        bool triggerAfterBusy = false;
        updateBusy = true;
        ShowUpdate("正在读取 " + UpdateRelease.FormatVersionLabel(selected) + " 更新信息…");
        try {
            // The channel is read once so the mismatch check and the download use the same value
            // across the awaits.
            string channel = CurrentUpdateChannel;
            using (UpdateDownload download = new UpdateDownload(updatePublicKey)) {
                UpdateRelease selectedRelease = await download.ReadVersion(site, selected, channel, updateLifetime.Token).ConfigureAwait(true);
                // A reply for a different version or channel is rejected before anything is
                // downloaded.
                if (selectedRelease.Version != selected || selectedRelease.Channel != channel)
                    throw new InvalidDataException("服务器版本信息与所选版本不一致。");
                availableUpdate = selectedRelease;
                await DownloadUpdate(download, site, selectedRelease).ConfigureAwait(true);
                // This is true only when DownloadUpdate really staged the selected version;
                // DownloadUpdate returns without staging if the form is being disposed.
                triggerAfterBusy = stagedUpdate != null && stagedUpdate.Version == selected; }
        } catch (Exception error) { if (!IsDisposed && !Disposing) ShowUpdate("获取所选版本失败：" + UpdateError(error)); }
        finally { EndUpdateOperation(); }
        if (triggerAfterBusy && !IsDisposed && !Disposing) RequestAdministratorInstall(stagedUpdate); }

    private async Task DownloadUpdate(UpdateDownload download, Uri site, UpdateRelease release) {
        ShowUpdate("正在下载更新…");
        // A Progress created on the UI thread posts its reports back to that thread, so the status
        // can be shown from the callback.
        Progress<int> progress = new Progress<int>(percent => ShowUpdate("正在下载更新  " + percent + "%"));
        await download.Fetch(site, release, UpdateDirectory, progress, updateLifetime.Token).ConfigureAwait(true);
        if (IsDisposed || Disposing) return;
        stagedUpdate = release; approvedUpdateVersion = release.Version; ShowUpdate("v" + release.PublicVersion + " 已下载并验证，准备安装。"); updateTimer.Interval = 1000; updateTimer.Start(); }
}
}
