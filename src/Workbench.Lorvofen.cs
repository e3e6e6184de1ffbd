/*
 * Builds the LORVOFEN tool's layout and runs its image-to-outline workflow, along with the settings,
 * startup, shortcut and close handling of the workbench window. LoadImage resets all per-image
 * state, decodes on a worker thread and calls QueueTrace, which restarts the debounce timer;
 * StartQueuedTrace then runs Rebuild, which traces in the background into traced. RefreshActive
 * filters traced by the removed set into active, and RefreshDimensions and RefreshActions derive
 * sizes and button states from it. Shared flags (loading, tracePending, exporting, savingEnhanced,
 * showingFinish) and the loadGeneration and enhancementGeneration counters let async continuations
 * detect that newer work has replaced them. LORVOFEN and PNG saves write through WriteOutput's staging
 * file, and a close that arrives mid-save is deferred to CompleteSave.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BriveNix
{
    // The single-window child workbench provides stable workflow panes without nested windows.
    // 中文：单一子工作台保持稳定流程面板，
    // 避免出现嵌套窗口。
    sealed partial class Workbench : Form
    {
        // Shared controls have one middle-column home across the LORVOFEN and Images tools.
        // 中文：LORVOFEN 和图片转换共用的控件只保留
        // 中间一处位置。
        Control BuildViewBar()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0, 0, 0, 5);
            bar.Tag = Theme.Role.Surface;
            // AutoSize with WrapContents off keeps compare and finish on one line at their natural
            // width, docked to the left edge, while fit is docked to the right edge.
            Control left = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(12, 1, 0, 0), Margin = Padding.Empty };
            left.Controls.AddRange(new Control[] { compare, finish });
            Control right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 1, 6, 0), Margin = Padding.Empty };
            right.Controls.Add(fit);
            bar.Controls.Add(left);
            bar.Controls.Add(right);
            return bar;
        }

        // Preview controls share one toolbar and append LORVOFEN-only actions on the right.
        // 中文：原图和路径预览共用一个顶栏；
        // LORVOFEN 专用操作只加在右侧。
        Control BuildPreview(string title, Preview canvas, Label footer, ThemeCheckBox option)
        {
            // Column 0 takes all remaining width for the heading and column 1 auto-sizes to the
            // optional checkbox; the four rows are title, canvas, footer and actions.
            TableLayoutPanel pane = new TableLayoutPanel { Dock = DockStyle.Fill, Tag = Theme.Role.Surface, ColumnCount = 2, RowCount = 4, Padding = new Padding(12, 4, 12, 4), Margin = new Padding(0, 0, 10, 0) };
            pane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pane.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // A fixed title-row height keeps both columns on the same horizontal line.
            // 中文：标题行使用固定高度，使两列在同一水平线上。
            pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            // Only the canvas row is percent-sized, so resizing the pane changes just the canvas
            // height while the 40, 30 and 39 pixel rows stay fixed.
            pane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
            Label heading = new Label { Font = new Font(Font.FontFamily, 11, FontStyle.Bold) };
            StyleLabel(heading, title);
            pane.Controls.Add(heading, 0, 0);
            // With no option, the title row holds only the heading; the rows below span both
            // columns either way.
            if (option != null)
            {
                option.Anchor = AnchorStyles.Right;
                pane.Controls.Add(option, 1, 0);
            }
            canvas.Margin = Padding.Empty;
            pane.Controls.Add(canvas, 0, 1);
            pane.SetColumnSpan(canvas, 2);
            StyleLabel(footer, "", Theme.Role.Note);
            pane.Controls.Add(footer, 0, 2);
            pane.SetColumnSpan(footer, 2);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false };
            // A reference comparison with the paths field tells the traced-path pane from the
            // original-image pane, so only the path pane gets the delete and undo buttons.
            if (canvas == paths)
            {
                actions.Controls.AddRange(new Control[] { delete, undo });
            }
            else
            {
                // The original-image pane gets a static hint label in place of edit actions.
                Label gesture = new Label { Text = "滚轮缩放，拖动平移", AutoSize = true, Tag = Theme.Role.Note, Margin = new Padding(2, 8, 0, 0) };
                actions.Controls.Add(gesture);
            }
            pane.Controls.Add(actions, 0, 3);
            pane.SetColumnSpan(actions, 2);
            return pane;
        }

        // Transformation choices remain visible without competing with the previews.
        // 中文：转换选项保持可见，同时不抢占预览。
        Control BuildInspector()
        {
            // Three rows: a 44 px header, a 1 px divider and a scrolling body that takes the rest
            // of the height.
            TableLayoutPanel side = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty, Tag = Theme.Role.Surface };
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label header = new Label { Font = new Font(Font.FontFamily, 11, FontStyle.Bold), Margin = Padding.Empty, Padding = new Padding(15, 0, 0, 0) };
            StyleLabel(header, "转换参数", Theme.Role.Surface);
            side.Controls.Add(header, 0, 0);
            side.Controls.Add(new WorkspaceDivider(false) { Margin = new Padding(15, 0, 15, 0) }, 0, 1);
            // The inner panel is docked to the top and auto-sized, so it grows one row per AddRow
            // call and this panel scrolls once the rows are taller than the space left.
            Panel scroller = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
            side.Controls.Add(scroller, 0, 2);
            TableLayoutPanel panel = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(13, 6, 13, 6),
                Margin = Padding.Empty
            };
            // Labels get 42% and inputs 58% of the inspector width; wide rows span both columns.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            scroller.Controls.Add(panel);
            // AddRow appends rows, so the order of these calls is the top-to-bottom order of the
            // inspector.
            AddSection(panel, "图案设置");
            enhanceDetails.Anchor = AnchorStyles.Left;
            AddWide(panel, enhanceDetails, 29);
            AddField(panel, "轮廓效果", tracePreset, 29);
            AddSection(panel, "输出尺寸");
            AddField(panel, "宽度（mm）", width, 29);
            AddField(panel, "高度（mm）", height, 29);
            locked.Anchor = AnchorStyles.Left;
            AddWide(panel, locked, 29);
            return side;
        }

        // Section labels provide lightweight hierarchy in compact rows.
        // 中文：区块标签以轻量方式保持紧凑行距下的层级。
        static void StyleLabel(Label label, string text, Theme.Role? role = null)
        {
            // The role, null when omitted, is stored in Tag, the same slot other controls here use
            // for Theme.Role values.
            label.Text = text;
            label.Tag = role;
            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        }

        // Section labels provide lightweight hierarchy in compact rows.
        // 中文：区块标签以轻量方式保持紧凑行距下的层级。
        void AddSection(TableLayoutPanel panel, string text)
        {
            // Section headings use a 27 px row, two pixels shorter than the 29 px field rows below
            // them.
            Label label = new Label { Font = new Font(Font.FontFamily, 11, FontStyle.Bold) };
            StyleLabel(label, text);
            AddWide(panel, label, 27);
        }

        // Panels compute their actual row count so headings do not create blank rows.
        // 中文：面板按实际行数计算高度，避免标题底下留白。
        static int AddRow(TableLayoutPanel panel, int rowHeight)
        {
            // The post-increment returns the old RowCount as the new row index; a panel at
            // RowCount 0 gets row 0 and moves to 1. The RowStyle is appended in the same call, so
            // style index and row index stay paired.
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            return row;
        }

        // Wide rows hold full-width controls at the same compact rhythm.
        // 中文：全宽行使用同一节奏放置全宽控件。
        static void AddWide(TableLayoutPanel panel, Control control, int rowHeight)
        {
            // The control goes in column 0 and spans both columns, so section headings and
            // checkboxes use the full inspector width.
            panel.Controls.Add(control, 0, AddRow(panel, rowHeight));
            panel.SetColumnSpan(control, 2);
        }

        // Each label and control uses one measured row.
        // 中文：每组标签和控件只使用一行。
        static void AddField(TableLayoutPanel panel, string name, Control input, int rowHeight)
        {
            // The row comes from AddRow, so the label and its input share the same absolute-height
            // row.
            int row = AddRow(panel, rowHeight);
            Label label = new Label();
            StyleLabel(label, name);
            // The label text also becomes the input's accessible name, so the input is identified
            // without relying on the neighbouring label.
            input.AccessibleName = name;
            input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            input.Margin = new Padding(3, 1, 3, 1);
            panel.Controls.Add(label, 0, row);
            panel.Controls.Add(input, 1, row);
        }

        // File commands are hidden while the finished product is shown.
        // 中文：显示成品时隐藏文件命令。
        void UpdateToolVisibility()
        {
            // Reads showingFinish, so it has to run after that flag changes, as
            // ToggleFinishedProduct and ReturnToPaths do.
            open.Visible = !showingFinish;
            fit.Visible = !showingFinish;
            savePng.Visible = !showingFinish;
        }

        // The inspector column scales with the display DPI and collapses while the finished product is shown.
        // 中文：控制台列宽随显示 DPI 缩放，
        // 显示成品时折叠。
        void UpdateSidebar()
        {
            // Hide the inspector before its column collapses.
            // 中文：先隐藏控制台，再让列宽折叠。
            stageContent.SuspendLayout();
            inspector.Visible = !showingFinish;
            // The stored width is scaled from 96 DPI; for example, a SidebarWidth of 300 at 144
            // DPI gives 450 px. Setting 0 while the finish view is shown gives the previews the
            // full width, and suspending layout makes both changes land in one pass.
            stageContent.ColumnStyles[1].Width = showingFinish ? 0 : (float)Math.Round(SidebarWidth * DisplayDpi.Of(this) / 96.0);
            stageContent.ResumeLayout(true);
        }

        // Appearance changes are local, saved for later launches, and applied immediately.
        // 中文：外观变更仅保存在本地，在下次启动时生效，并立即应用。
        void SaveAppearance(Appearance appearance)
        {
            // The theme is applied before the save, so a failed save still leaves the new look on
            // screen and only reports the failure.
            settings.Appearance = appearance;
            ApplyAppearance(appearance);
            SavePreferences();
        }

        // A disk failure is shown without interrupting the editing session.
        // 中文：磁盘写入失败仅作提示，不中断当前编辑会话。
        bool SavePreferences()
        {
            // Stopping the timer first keeps a pending delayed save from running again after this
            // explicit one.
            preferencesTimer.Stop();
            try
            {
                settings.Save(settingsPath);
                // The dirty flag is cleared only on success, so a failed save stays pending for
                // the close-time save in OnFormClosing.
                preferencesDirty = false;
                return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Only IO and permission errors reach this message; any other exception from Save
            // propagates to the caller.
            settingsPage.ShowResult("设置未能保存到程序文件夹。");
            return false;
        }

        // Resetting preferences waits until no task is busy.
        // 中文：恢复默认设置需等待所有任务结束。
        void RestoreDefaults()
        {
            // Reset waits on every background operation the workbench tracks: update checks, the
            // Images and PDF pages, image loading, LORVOFEN export, PNG save and the finish view's
            // save.
            if (updateBusy || imagesPage.IsBusy || pdfPage.IsBusy || loading || exporting || savingEnhanced || finishView.IsSaving)
            {
                settingsPage.ShowResult("请等待当前任务结束后恢复默认设置。");
                return;
            }
            // If the reset cannot be written, the method returns before any of the refresh steps
            // below run.
            try { settings.Reset(settingsPath); ApplyProfileWindowSize(); }
            catch (IOException)
            {
                settingsPage.ShowResult("未能保存默认设置，请检查程序文件夹是否可写。");
                return;
            }
            catch (UnauthorizedAccessException)
            {
                settingsPage.ShowResult("未能保存默认设置，请检查程序文件夹是否可写。");
                return;
            }
            // The reset has just been written to disk, so any delayed save and the dirty flag are
            // dropped.
            preferencesTimer.Stop();
            preferencesDirty = false;
            settingsPage.ShowSelected(settings.Appearance);
            ApplyAppearance(settings.Appearance);
            RegisterPreferredShortcut();
            LoadUpdatePreferences(); ScheduleUpdateCheck();
            // Leaving the finish view first means the dimension, image and trace refreshes below
            // act on the visible workspace.
            if (showingFinish)
            {
                ReturnToPaths();
            }
            RefreshDimensions();
            RefreshImageLayer();
            // QueueTrace runs the trace again with whatever control values the reset leaves.
            QueueTrace(); ScheduleAccountSync();
            // Autostart is switched on as part of the defaults; only a failure is reported.
            if (!SetStartup(true)) settingsPage.ShowResult("已恢复默认设置，但开机自启动未能开启。");
        }

        void ApplyAppearance(Appearance appearance)
        {
            // The theme is re-applied only when the dark flag actually changes, so picking a mode
            // that matches the current one does nothing.
            bool dark = WorkbenchSettings.IsDark(appearance);
            if (Theme.Dark != dark) { Theme.Use(dark); Theme.Apply(frame); }
        }

        void RefreshSystemAppearance()
        {
            Appearance appearance = settings.Appearance;
            // Operating-system theme changes are followed only when the saved appearance is
            // System.
            if (appearance == Appearance.System && Theme.Dark != WorkbenchSettings.IsDark(appearance)) ApplyAppearance(appearance);
        }

        void SystemPreferenceChanged(object sender, UserPreferenceChangedEventArgs args)
        {
            // BeginInvoke moves the refresh onto the window's UI thread; the guard and the caught
            // InvalidOperationException cover a window handle that does not exist or is destroyed
            // between the check and the call.
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            try { BeginInvoke(new Action(RefreshSystemAppearance)); }
            catch (InvalidOperationException) { }
        }

        // Dropping a file opens it directly instead of requiring a second file-dialog step.
        // 中文：拖放文件后直接打开，无需再经过二级文件对话框。
        void EnableDrop(Control control)
        {
            control.AllowDrop = true;
            // The Copy effect is set only on the LORVOFEN page with no finish view and no load running;
            // otherwise the effect stays None and the drop is refused.
            control.DragEnter += (sender, args) => { if (navigation.Current == ToolPage.Lorvofen && !showingFinish && !loading && args.Data.GetDataPresent(DataFormats.FileDrop)) args.Effect = DragDropEffects.Copy; };
            control.DragDrop += async (sender, args) =>
            {
                // The same conditions are checked again at drop time, because state can change
                // between DragEnter and DragDrop.
                if (navigation.Current != ToolPage.Lorvofen || showingFinish || loading) return;
                // Validation commits any half-typed field value before the load resets the
                // controls. When several files are dropped, only the first is opened.
                this.ValidateChildren();
                if (args.Data.GetData(DataFormats.FileDrop) is string[] dropped && dropped.Length > 0)
                    await LoadImage(dropped[0]);
            };
        }

        // A file replacement invalidates the previous model, traced shapes, undo history, and dimensions.
        // 中文：替换文件会使之前的模型、描摹形状、撤销历史和尺寸
        // 全部失效。
        // The generation guards prevent a slower background trace from restoring an old state.
        // 中文：生成代际保护防止较慢的后台描摹恢复旧状态。
        async void SelectFile()
        {
            // The loading flag keeps a second dialog from opening while a decode is still running.
            if (loading) return;
            this.ValidateChildren();
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "图片输入|*.png;*.jpg;*.jpeg;*.webp" })
            {
                // Cancelling the dialog leaves the current image and trace as they are.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await LoadImage(dialog.FileName);
            }
        }


        // The enhanced image replaces only the preview input; file dimensions and LORVOFEN scale are unchanged.
        // 中文：增强图像仅替换预览输入；文件尺寸和 LORVOFEN 缩放
        // 比例不变。
        void RefreshImageLayer()
        {
            // The original pane shows the enhancement only when showEnhanced is checked and one
            // exists; the path pane uses the enhancement whenever it exists, because that is what
            // Rebuild traces.
            Raster displayed = CurrentEnhancement, model = showEnhanced.Checked && displayed != null ? displayed : raster;
            // Comparing references skips the repaint when the pane already holds the same raster.
            if (!ReferenceEquals(original.Raster, model)) { original.Raster = model; original.Invalidate(); }
            Raster trace = displayed ?? raster;
            if (!ReferenceEquals(paths.Raster, trace)) { paths.Raster = trace; paths.Invalidate(); }
            showEnhanced.Enabled = displayed != null;
            // The overlay checkbox text names whichever image the path pane is drawn over.
            overlay.Text = displayed == null ? "叠加原图" : "叠加增强图";
            // Keep decoded and enhanced resolutions distinct for large images and deliberate upscaling.
            // 中文：对于大图像和有意的放大操作，应严格区分解码分辨
            // 率和增强后分辨率。
            if (raster != null)
            {
                Size originalSize = raster.OriginalSize;
                // With no enhancement, the text shows the decoded size and adds the trace size
                // only when they differ, for example 4000 × 3000 with a trace size of 2000 × 1500;
                // with an enhancement it shows the original size followed by the enhanced
                // processing size.
                sourceInfo.Text = string.Format("原图 {0} × {1} px", originalSize.Width, originalSize.Height);
                if (displayed != null)
                {
                    sourceInfo.Text = string.Format("{0} × {1} → {2} × {3} px", originalSize.Width, originalSize.Height, displayed.ProcessingSize.Width, displayed.ProcessingSize.Height);
                }
                else if (raster.ProcessingSize != originalSize)
                {
                    sourceInfo.Text += string.Format(" · 描摹 {0} × {1}", raster.ProcessingSize.Width, raster.ProcessingSize.Height);
                }
            }
            RefreshActions();
        }

        // Debounce collapses slider movement into one background calculation.
        // 中文：防抖机制将滑块移动合并为一次后台计算。
        void QueueTrace()
        {
            // Nothing is queued while tools are unusable, no image is loaded, or settings are
            // being restored.
            if (CanUseTools && raster != null && !settings.Restoring)
            {
                // Cancelling here stops an older trace from finishing into state that this request
                // is about to replace.
                if (tracing != null) tracing.Cancel();
                tracePending = true;
                traceReady = false;
                Raster enhancement = CurrentEnhancement;
                // With enhancement enabled but not yet available, the trace has to wait for it,
                // and the status message says so.
                bool waitForEnhancement = enhanceDetails.Checked && enhancement == null;
                // If the source the path pane shows is no longer the one to be traced, the old
                // outlines are cleared so they are never drawn over a different image.
                if (waitForEnhancement || !ReferenceEquals(paths.Raster, enhancement ?? raster))
                {
                    ClearTrace();
                    RefreshImageLayer();
                }
                paths.Message = status.Text = waitForEnhancement ? "正在增强图案…" : "正在更新轮廓…";
                // An explicit repaint is needed only when there is no active result, so that the
                // new message is drawn.
                if (active == null) paths.Invalidate();
                RefreshActions();
                // Stopping and restarting the timer pushes the run back by a full interval on each
                // call, so a burst of slider changes produces one trace.
                debounce.Stop();
                debounce.Start();
            }
        }

        // Removing a stale trace prevents an old shape set from being exported.
        // 中文：清除过期的差异轨迹，防止旧形状集被导出。
        void ClearTrace()
        {
            // The chained assignment clears the raw result, the filtered result and the preview's
            // copy together, so none of them can be exported afterwards.
            traced = active = paths.Result = null;
            removed.Clear();
            deletionOrder.Clear();
            paths.Selection = null;
            pathInfo.Text = "";
            paths.Invalidate();
        }

        /// <summary>
        /// Resets deletions and selection but keeps the trace; active keeps any removed outlines
        /// filtered out until RefreshActive rebuilds it.
        /// </summary>
        void ClearPathEdits()
        {
            removed.Clear();
            deletionOrder.Clear();
            paths.Selection = null;
        }

        // The timer may fire after a version has gone stale; that case starts nothing.
        // 中文：计时器可能在某个版本已过期后触发；此时不执行任何操作。
        async void StartQueuedTrace()
        {
            // Queue the next request after the current cancellation has fully stopped.
            // 中文：等当前取消完全结束后再重排后续请求。
            if (settings.Restoring || !tracePending || loading || tracing != null) return;
            // A request that arrives during a run finds tracing set and returns early; the finally
            // here picks it up by queueing again once this run is over.
            try { await Rebuild(); }
            catch (Exception ex) { ShowStatus(MessageText(ex)); }
            finally { if (tracePending) QueueTrace(); RefreshActions(); }
        }


        void RefreshActive()
        {
            // With no deletions the traced result is reused; otherwise a new result holds the
            // remaining outlines, for example 10 traced outlines with 2 removed give 8.
            active = paths.Result = removed.Count == 0 ? traced : new TraceResult(traced.Outlines.Where(path => !removed.Contains(path)).ToList());
            // This message is used once a result exists, for the case where it holds no outlines.
            paths.Message = "没有可显示的轮廓";
            RefreshDimensions();
            RefreshActions();
        }

        void RefreshDimensions()
        {
            // adjustingSize guards against re-entry while this method writes the width and height
            // values below.
            if (adjustingSize || settings.Restoring)
            {
                return;
            }
            height.Enabled = !locked.Checked;
            // Empty geometry has no valid 1:1 source aspect ratio and must not divide by zero.
            // 中文：空几何没有有效的 1:1 源图像宽高比，不得除以零。
            if (active == null || active.Outlines.Count == 0)
            {
                pathInfo.Text = active == null ? "" : "0 条轮廓";
                paths.Invalidate();
                return;
            }
            // The aspect ratio is height over width of the outline bounds; bounds of 200 × 100
            // give 0.5.
            decimal sourceAspect = (decimal)active.Bounds.Height / active.Bounds.Width;
            if (locked.Checked)
            {
                adjustingSize = true;
                // Width is clamped so that the derived height stays within height's range. With an
                // aspect of 0.5 and a height maximum of 1000, width is capped at 2000; a width of
                // 150 then gives a height of 75.
                decimal adjustedWidth = Math.Min(height.Maximum / sourceAspect, Math.Max(height.Minimum / sourceAspect, width.Value));
                width.Value = Math.Min(width.Maximum, Math.Max(width.Minimum, decimal.Round(adjustedWidth, 2)));
                height.Value = Math.Max(height.Minimum, Math.Min(height.Maximum, decimal.Round(width.Value * sourceAspect, 2)));
                adjustingSize = false;
            }
            // ScaleY is the chosen aspect divided by the source aspect. When locked it is about 1;
            // unlocked at 100 × 100 mm with a source aspect of 0.5 it is 2, stretching the preview
            // vertically.
            paths.ScaleY = (float)(height.Value / width.Value / sourceAspect);
            pathInfo.Text = string.Format("{0} 条轮廓 · {1:0.##} × {2:0.##} mm", active.Outlines.Count, width.Value, height.Value);
            paths.Invalidate();
        }

        void SetSelection(Outline outline)
        {
            // Selection changes are ignored while a retrace is pending, because those outlines are
            // about to be replaced.
            if (!tracePending)
            {
                paths.Selection = outline;
                paths.Invalidate();
                RefreshActions();
            }
        }

        void RefreshActions()
        {
            // Export, delete and undo need a finished, non-empty trace with no load and no retrace
            // pending.
            bool ready = !loading && !tracePending && active != null && active.Outlines.Count > 0;
            export.Enabled = ready && !exporting;
            // The import command stays prominent until an image is loaded.
            // 中文：未加载图片时导入命令保持突出。
            Theme.SetPrimary(open, raster == null);
            // While the finish view is shown, the finish button stays enabled whether or not a
            // trace is ready.
            finish.Enabled = showingFinish || ready;
            // Saving the PNG depends only on an enhancement existing, not on the trace state.
            savePng.Enabled = !loading && !savingEnhanced && CurrentEnhancement != null;
            delete.Enabled = ready && paths.Selection != null;
            undo.Enabled = ready && deletionOrder.Count > 0;
            // The preview mirrors follow the device settings on every refresh, so it matches what
            // the export writes.
            paths.MirrorX = device.MirrorX;
            paths.MirrorY = device.MirrorY;
        }

        void DeleteSelection()
        {
            if (delete.Enabled)
            {
                // Deletions go onto a stack so that undo restores them in reverse order;
                // delete.Enabled has already confirmed a ready trace and a non-null selection.
                deletionOrder.Push(paths.Selection);
                removed.Add(paths.Selection); SetSelection(null); RefreshActive();
                status.Text = "已删除选中的轮廓。";
            }
        }

        void UndoDeletion()
        {
            if (undo.Enabled)
            {
                // Pop returns the most recent deletion; after deleting A and then B, the first
                // undo restores B.
                removed.Remove(deletionOrder.Pop()); RefreshActive();
                status.Text = "已恢复轮廓。";
            }
        }

        async void SaveOutput()
        {
            // Validation commits typed width and height values before they are read for the file.
            if (loading || exporting) return;
            this.ValidateChildren();
            string output;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "LORVOFEN 文件|*.lorvofen", AddExtension = true, DefaultExt = "lorvofen" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                output = dialog.FileName;
            }
            // Setting exporting before the await makes RefreshActions disable export and blocks a
            // second save from starting.
            exporting = true; RefreshActions();
            try
            {
                // The result and sizes are captured on the UI thread, so edits made during the
                // save do not change the file being written.
                TraceResult artwork = active;
                double plotWidth = (double)width.Value, plotHeight = (double)height.Value;
                await Task.Run(() => PlotWriter.Save(artwork, plotWidth, plotHeight, device.MirrorX, device.MirrorY, output));
            }
            catch (Exception ex)
            {
                // Failures go to the status line; the finally always runs CompleteSave, which may
                // carry out a close deferred during the save.
                ShowStatus("保存失败：" + ex.Message);
            }
            finally
            {
                exporting = false;
                CompleteSave();
            }
        }

        void ToggleFinishedProduct()
        {
            // This only opens the finish view; going back is handled by ReturnToPaths.
            if (!showingFinish)
            {
                this.ValidateChildren();
                // finish.Enabled is checked after validation, so the view opens only with a ready,
                // non-empty trace.
                if (!finish.Enabled) return;
                showingFinish = true;
                compare.Text = "返回";
                Theme.SetPrimary(compare, false); Theme.SetPrimary(finish, true);
                shell.SuspendLayout();
                // The workspace stays alive while the finished product is shown.
                // 中文：显示成品时，工作区保持活动状态。
                workspace.Hide();
                // The tool bar and sidebar both read showingFinish, so the flag is set before
                // these updates run.
                UpdateToolVisibility();
                UpdateSidebar();
                finishView.Show(); finishView.BringToFront();
                shell.ResumeLayout(true);
                // The artwork is passed after layout resumes, with the current filtered result,
                // millimetre size and device settings.
                finishView.SetArtwork(active, (double)width.Value, (double)height.Value, device, suggestedName);
            }
        }

        // 中文：返回差异轨迹视图；释放成品快照并恢复差异轨迹。
        void ReturnToPaths()
        {
            // Reverses ToggleFinishedProduct; the snapshot is cleared before the view is hidden,
            // and RefreshActions restores button states at the end.
            showingFinish = false;
            compare.Text = "图像对照";
            Theme.SetPrimary(compare, true); Theme.SetPrimary(finish, false);
            finishView.ClearArtwork();
            shell.SuspendLayout();
            finishView.Hide();
            workspace.Show();
            UpdateToolVisibility();
            UpdateSidebar();
            shell.ResumeLayout(true);
            RefreshActions();
        }

        async void SaveEnhancedImage()
        {
            Raster enhancement = CurrentEnhancement;
            if (loading || savingEnhanced || enhancement == null) return;
            // The generations are captured before the modal dialog, because a load or a new
            // enhancement can complete while the dialog is open.
            int source = loadGeneration, enhancementSource = enhancementGeneration;
            // The busy flag and disabled button keep a second save dialog from opening.
            savingEnhanced = true; savePng.Enabled = false;
            DialogResult result;
            string output;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG 图片|*.png", AddExtension = true, DefaultExt = "png" })
            {
                result = dialog.ShowDialog(this);
                output = dialog.FileName;
            }
            // If the image or enhancement changed during the dialog, nothing is written and the
            // busy state is released.
            if (source != loadGeneration || enhancementSource != enhancementGeneration || !ReferenceEquals(enhancement, enhanced))
            {
                savingEnhanced = false;
                RefreshActions();
                CompleteSave();
                return;
            }
            if (result != DialogResult.OK)
            {
                savingEnhanced = false;
                RefreshActions();
                CompleteSave();
                return;
            }
            // The PNG is written on a worker thread; the finally releases the busy flag and lets a
            // deferred close run.
            try { await Task.Run(() => enhancement.SavePng(output)); }
            catch (Exception ex) { ShowStatus("图片输入保存失败：" + ex.Message); }
            finally { savingEnhanced = false; RefreshActions(); CompleteSave(); }
        }
        void CompleteSave()
        {
            // Async save continuations can finish after the form is gone, so they stop here.
            if (IsDisposed)
            {
                return;
            }
            RefreshActions();
            // A deferred close runs only once every tracked save has ended; BeginInvoke runs Close
            // after the current call returns.
            if (closeWhenSaved && !exporting && !savingEnhanced && !finishView.IsSaving)
            {
                BeginInvoke(new Action(Close));
            }
        }

        // LORVOFEN and PNG export follow the same staging rule: never reach the destination until generation has succeeded.
        // 中文：LORVOFEN 和 PNG 导出遵循相同的暂存规则：生成成功之前绝不写入目标。
        internal static void WriteOutput(string destination, Action<string> write)
        {
            // The staging file sits in the destination's directory, so the move or replace stays
            // on the same volume; the 32-character GUID name keeps concurrent saves apart.
            string staging = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // If writing throws, the destination is untouched and the finally deletes any
                // partial staging file.
                write(staging);
                // An existing destination is swapped with File.Replace, a new one is created with
                // File.Move; no backup file is kept.
                if (File.Exists(destination)) File.Replace(staging, destination, null);
                else File.Move(staging, destination);
            }
            finally { if (File.Exists(staging)) File.Delete(staging); }
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            // These shortcuts apply only on the LORVOFEN page; navigation is null before the pages are
            // built.
            if (navigation == null || navigation.Current != ToolPage.Lorvofen) return base.ProcessCmdKey(ref message, keys);
            // Key values are compared exactly, so Ctrl+Shift+O does not match Ctrl+O.
            if (keys == (Keys.O | Keys.Control) && open.Visible && open.Enabled)
            {
                SelectFile();
                return true;
            }
            if (keys == (Keys.S | Keys.Control) && export.Enabled)
            {
                SaveOutput();
                return true;
            }
            if (keys == Keys.Escape && showingFinish)
            {
                ReturnToPaths();
                return true;
            }
            // Delete and Ctrl+Z are taken only while the path preview has focus, so they still
            // work normally in text and number fields.
            if (paths.Focused && keys == Keys.Delete && delete.Enabled)
            {
                DeleteSelection();
                return true;
            }
            if (paths.Focused && keys == (Keys.Z | Keys.Control) && undo.Enabled)
            {
                UndoDeletion();
                return true;
            }
            return base.ProcessCmdKey(ref message, keys);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cleanup runs after the close has gone through; the running trace is cancelled and
            // both image buffers are released.
            debounce.Dispose();
            if (tracing != null) tracing.Cancel();
            if (enhanced != null) enhanced.Dispose();
            if (raster != null) raster.Dispose();
            base.OnFormClosed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs Closing handlers first, and a cancel from them is respected.
            base.OnFormClosing(e);
            if (e.Cancel) return;
            // When HandleUserClose returns true, the user close is cancelled and the window stays
            // open.
            if (e.CloseReason == CloseReason.UserClosing && windowBehaviorReady && HandleUserClose())
            {
                e.Cancel = true;
                return;
            }
            // A running batch job blocks a user close; a hidden window is brought back first so
            // the message box can be seen.
            if (e.CloseReason == CloseReason.UserClosing && batchJob.Busy)
            {
                e.Cancel = true;
                if (!Visible) WakeWindow();
                MessageBox.Show(this, "批量任务正在运行。请完成任务，或在工具页取消后再关闭。",
                    WorkbenchName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (e.CloseReason == CloseReason.UserClosing)
            {
                // The close is cancelled and closeWhenSaved is set, so CompleteSave closes the
                // window once the last save finishes.
                if (exporting || savingEnhanced || finishView.IsSaving)
                {
                    closeWhenSaved = true;
                    e.Cancel = true;
                    status.Text = "正在保存文件，完成后关闭工作台。";
                }
            }
            if (!e.Cancel)
            {
                // Validating the enabled, visible fields commits pending edits, so the
                // dirty-preference save below includes them.
                ValidateChildren(ValidationConstraints.Enabled | ValidationConstraints.Visible);
                if (preferencesDirty) SavePreferences();
                // When DelayExitForCloudSettings returns true this close is cancelled; update
                // planning runs only for a close that goes ahead.
                if (e.CloseReason == CloseReason.UserClosing && DelayExitForCloudSettings())
                {
                    e.Cancel = true;
                    return;
                }
                PlanUpdateOnExit(e.CloseReason);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check keeps the cleanup from running twice; unsubscribing from the
            // static SystemEvents event keeps it from calling into a disposed form.
            if (disposing && !IsDisposed)
            {
                DisposeWindowBehavior();
                DisposeUpdates();
                DisposeAccount();
                preferencesTimer.Dispose();
                SystemEvents.UserPreferenceChanged -= SystemPreferenceChanged;
                if (brandMark != null) brandMark.Dispose();
            }
            base.Dispose(disposing);
        }

        void ConfigureWindowBehavior()
        {
            // These event hookups connect the settings page's window options to the handlers
            // below.
            settingsPage.EditShortcutRequested += EditWindowShortcut;
            settingsPage.CloseActionSelected += SaveCloseAction;
            settingsPage.StartupChanged += enabled =>
            {
                if (!SetStartup(enabled)) settingsPage.ShowResult("无法修改开机自启动，请检查程序路径或 Windows 启动设置。");
            };
            settingsPage.StartupVisibilityChanged += showMain =>
            {
                // In local test mode the startup preference is neither saved nor registered.
                if (LocalTest) return;
                settings.StartupShowMain = showMain;
                SavePreferences();
                // The startup entry is rewritten only when autostart is on, so that the show-main
                // choice takes effect.
                if (settings.AutoStart && !startupRegistration.TrySetEnabled(true, showMain)) settingsPage.ShowResult("无法修改开机启动方式，请检查 Windows 启动设置。");
            };
            activationTimer.Tick += (sender, args) =>
            {
                // WaitOne(0) only checks the signal without blocking, so each tick polls for an
                // activation request and wakes the window when one is set.
                EventWaitHandle signal = Program.ActivationSignal;
                if (signal != null && (signal.WaitOne(0) || SessionHandles.Take())) WakeWindow();
            };
            activationTimer.Start();
            Shown += VerifyAccess;
            RefreshStartup();
            // windowBehaviorReady is set before the shortcut is registered; it also gates the
            // close handling and window-size saving.
            windowBehaviorReady = true;
            RegisterPreferredShortcut();
        }

        // A profile's last normal size is restored without changing what another profile shows.
        // 中文：个人资料上次的常规大小会被恢复，
        // 而不会改变另一个资料显示的内容。
        void ApplyProfileWindowSize()
        {
            // ClientSize and CenterToScreen need a live handle, so nothing happens before the
            // handle exists or after disposal.
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            // The flag keeps SaveProfileWindowSize from recording the intermediate sizes these
            // changes produce.
            applyingProfileWindowSize = true;
            try
            {
                // Returning to Normal first makes ClientSize set the restored size, and only then
                // is the window maximised again if needed.
                WindowState = FormWindowState.Normal;
                ClientSize = new Size(settings.WindowWidth, settings.WindowHeight);
                if (settings.WindowMaximized) WindowState = FormWindowState.Maximized;
                else CenterToScreen();
            }
            finally { applyingProfileWindowSize = false; }
        }

        void SaveProfileWindowSize()
        {
            // Minimised states are ignored, and nothing is recorded before setup or while a
            // profile size is being applied.
            if (!windowBehaviorReady || applyingProfileWindowSize || !CanUseTools || WindowState == FormWindowState.Minimized) return;
            if (WindowState == FormWindowState.Maximized)
            {
                // While maximised only the flag is stored, so the last normal width and height
                // survive for the next restore.
                settings.WindowMaximized = true;
                return;
            }
            settings.WindowMaximized = false;
            settings.WindowWidth = ClientSize.Width;
            settings.WindowHeight = ClientSize.Height;
        }

        void RefreshStartup()
        {
            if (LocalTest)
            {
                settingsPage.ShowStartup(false, false, true);
                return;
            }
            bool enabled;
            // If settings say autostart but the registration is missing, it is registered again
            // and re-read, so the page shows the real state.
            bool available = startupRegistration.TryRead(out enabled);
            if (available && settings.AutoStart && !enabled)
            {
                if (!startupRegistration.TrySetEnabled(true, settings.StartupShowMain)) settingsPage.ShowResult("无法开启开机自启动，请检查 Windows 启动设置。");
                available = startupRegistration.TryRead(out enabled);
            }
            settingsPage.ShowStartup(enabled, available, settings.StartupShowMain);
        }

        // The startup registration is the authority for the current Windows profile.
        // 中文：启动注册项是当前 Windows 个人资料的依据。
        bool SetStartup(bool enabled)
        {
            if (LocalTest) return true;
            // The registration is changed first; settings are updated only when it succeeds, and
            // success turns false if the save then fails.
            bool success = startupRegistration.TrySetEnabled(enabled, settings.StartupShowMain);
            if (success)
            {
                settings.AutoStart = enabled;
                success = SavePreferences();
            }
            // RefreshStartup re-reads the registration, so the page shows the actual state whether
            // the change worked or not.
            RefreshStartup();
            return success;
        }

        void SaveCloseAction(WindowCloseAction choice)
        {
            // The choice is shown on the page before it is saved; a failed save is reported by
            // SavePreferences.
            settings.WindowClose = choice;
            UpdateWindowSettings();
            SavePreferences();
        }

        void RegisterPreferredShortcut()
        {
            // When registration fails, the hotkey is disposed so no earlier registration stays
            // active; UpdateWindowSettings then shows it as inactive.
            if (!LocalTest && IsHandleCreated && !windowHotkey.TrySet(Handle, settings.WindowShortcut)) windowHotkey.Dispose();
            UpdateWindowSettings();
        }

        void UpdateWindowSettings()
        {
            // The shortcut counts as active only when it is registered and matches the saved
            // shortcut.
            settingsPage.ShowWindowSettings(
                settings.WindowShortcut,
                windowHotkey.Registered && windowHotkey.ActiveShortcut == settings.WindowShortcut,
                settings.WindowClose);
        }
    }
}
