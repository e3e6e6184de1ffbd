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
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BriveNix
{
    internal sealed partial class Workbench : Form
    {
        // ----- export ----------------------------------------------------

        private async void SaveAsync()
        {
            // This check sits outside the try, so returning here skips the finally and leaves the
            // busy flags and actions untouched.
            if (!export.Enabled) return;
            try
            {
                ValidateChildren();
                // Export is checked again after ValidateChildren, so any state change made while
                // committing pending edits is honored; from here on, returns do run the finally.
                if (!export.Enabled) return;
                Outline[] result = active;
                // The excluded set is copied into a new HashSet, so later edits to removed do not
                // reach the running export.
                var excluded = new HashSet<Outline>(removed);
                double w = (double)width.Value, h = (double)height.Value;
                PlotterProfile profile = device;
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "导出 LORVOFEN";
                    dialog.Filter = "HP-GL 图形 (*.lorvofen)|*.lorvofen";
                    dialog.DefaultExt = "lorvofen";
                    dialog.AddExtension = true;
                    dialog.FileName = suggestedName + ".lorvofen";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    string destination = dialog.FileName;
                    // The flag is set only after a destination is accepted, but the finally clears
                    // it and calls CompleteSave on a cancelled dialog too.
                    exporting = true;
                    RefreshActions();
                    status.Text = "正在导出 LORVOFEN…";
                    await Task.Run(() => {
                        // Snapshot flattens the outlines into three parallel integer arrays that
                        // the nesting and ordering steps index into.
                        Algo.Snapshot(result, w, h, out int[] starts, out int[] contours,
                            out int[] coordinates);
                        var nested = excluded.Count == 0
                            ? Algo.Nesting(result, starts, contours, coordinates)
                            : Algo.Nesting(result, starts, contours, coordinates, excluded);
                        // With nothing excluded, the nesting result supplies its own order;
                        // otherwise CostPlan recomputes it over the assigned outlines.
                        int order = excluded.Count == 0 ? nested.Order
                            : Algo.CostPlan(result, w, h, starts, coordinates,
                                nested.Assigned, nested.Count);
                        string array = ProcessController.Capture(customArray);
                        // A set widthAxis value gives a single scale; without it, two candidate
                        // scales, 0.975 and 0.985, are passed on.
                        var scales = widthAxis.Value.HasValue ? new[] { widthAxis.Value.Value }
                            : new[] { 0.975, 0.985 };
                        // The translations are {override, 0} only when paired-first is checked and
                        // a paper X override exists; otherwise they are {0, 2}.
                        var translations = pairedFirst.Checked && paperXOverride.Value.HasValue
                            ? new[] { paperXOverride.Value.Value, 0 } : new[] { 0.0, 2.0 };
                        WriteOutput(destination, temporary => {
                            Algo.WriteLorvofen(temporary, w, h, profile, result, fill.Checked,
                                fillLines.Value, angle.Value, order, 0,
                                pairedFirst.Checked, paperXOverride.Value,
                                lina.Value, array,
                                nested.Assigned, clipMargin.Value, excluded,
                                widthAxis.Value, colorGroups.Checked, scales,
                                affineCorrection.Checked,
                                reverseGroups.Checked ? Algo.ReversePairOrder : (int[])null,
                                orderRefinement.Checked, translations, pertSearch.Checked);
                        });
                    });
                    // This line is reached only when the worker task finished without throwing.
                    status.Text = "已导出 " + destination;
                }
            }
            catch (Exception ex)
            {
                // The form can be closed during the await, so no message box is shown over a
                // disposed form.
                if (!IsDisposed)
                    MessageBox.Show(this, ex.Message, "无法保存 LORVOFEN",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                exporting = false;
                CompleteSave();
            }
        }

        private async void SaveSnapshotAsync()
        {
            // The enhancement is captured before the modal dialog so it can be compared by
            // reference afterwards.
            Raster image = CurrentEnhancement;
            if (!savePng.Enabled || image == null) return;
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "保存增强图";
                    dialog.Filter = "PNG 图片 (*.png)|*.png";
                    dialog.DefaultExt = "png";
                    dialog.AddExtension = true;
                    dialog.FileName = suggestedName + "_增强.png";
                    // If the enhancement was replaced while the dialog was open, the save is
                    // abandoned rather than writing an image the user did not see.
                    if (dialog.ShowDialog(this) != DialogResult.OK || CurrentEnhancement != image) return;
                    string destination = dialog.FileName;
                    savingEnhanced = true;
                    RefreshActions();
                    status.Text = "正在保存增强图…";
                    // The worker thread saves its own clone while the UI keeps the original; the
                    // using keeps the clone alive until the awaited save completes.
                    using (Bitmap snapshot = (Bitmap)image.Image.Clone())
                    {
                        await Task.Run(() => WriteOutput(destination,
                            temporary => snapshot.Save(temporary, ImageFormat.Png)));
                    }
                    status.Text = "已保存增强图 " + destination;
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    MessageBox.Show(this, ex.Message, "无法保存增强图",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                savingEnhanced = false;
                CompleteSave();
            }
        }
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
