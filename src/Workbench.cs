/*
 * Builds the whole main window and connects its controls to stored preferences and to the tracing,
 * preview, export and account logic elsewhere in the partial class. The constructor loads settings
 * and selects the theme before any control is built, because the builders and the final
 * Theme.Apply read those colours and values. Layout nests tables: a header above the tool
 * navigation, and for the cutting tool a file bar, a view bar, side-by-side previews with a hidden
 * finish preview, a fixed inspector column and a status line. ConfigureLorvofenPreferences pairs each
 * LORVOFEN control with a settings key. Each settings change marks preferences dirty and restarts a
 * save timer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BriveNix
{
    internal sealed partial class Workbench : Form
    {
        /// <summary>
        /// A null preferenceFile, startup or access falls back to a default instance, so callers
        /// can pass only the initial image path. A non-empty initialPath opens the cutting tool
        /// directly.
        /// </summary>
        internal Workbench(string initialPath, string preferenceFile = null, StartupRegistration startup = null, AccountAccess access = null, bool launchHidden = false)
        {
            this.launchHidden = launchHidden;
            // The LORVOFEN page's own controls, timers and helpers; the builders below lay them out.
            original = new Preview(false); paths = new Preview(true);
            sourceName = new Label(); fileInfo = new Label(); sourceInfo = new Label(); pathInfo = new Label(); status = new Label();
            enhanceDetails = new ThemeCheckBox("增强细节"); locked = new ThemeCheckBox("锁定比例");
            overlay = new ThemeCheckBox("叠加原图"); showEnhanced = new ThemeCheckBox("显示增强图");
            tracePreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            width = Theme.Number(1, 1000, 100, 2); height = Theme.Number(1, 1000, 100, 2);
            open = Theme.Button("导入图片", true, 104); savePng = Theme.Button("保存增强图", false, 112);
            export = Theme.Button("导出 LORVOFEN", false, 136); copyPrompt = Theme.Button("复制 AI 提示词", false, 128);
            compare = Theme.Button("图像对照", true, 100); finish = Theme.Button("成品预览", false, 100);
            fit = Theme.Button("适应窗口", false, 100);
            delete = Theme.Button("删除轮廓", false, 96); undo = Theme.Button("撤销删除", false, 96);
            debounce = new System.Windows.Forms.Timer { Interval = 250 };
            preferencesTimer = new System.Windows.Forms.Timer { Interval = 800 };
            activationTimer = new System.Windows.Forms.Timer { Interval = 250 };
            updateTimer = new System.Windows.Forms.Timer();
            windowHotkey = new WindowHotkey(); batchJob = new BatchJob(); device = DeviceProfile.Load();
            // Without an explicit file, preferences live in an ini file beside the executable, in
            // AppDomain.BaseDirectory.
            settingsPath = preferenceFile
                           ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                           "workbench-test.ini");
            accountAccess = access ?? new AccountAccess();
            // Account credentials are kept apart from the preferences file, in a folder under the
            // user's local application data.
            accountCredentials = new AccountCredentials(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBROVIA", "Workbench"));
            startupRegistration = startup
                                  ?? new StartupRegistration(Application.ExecutablePath);
            // Settings must be loaded before Theme.Use because the appearance choice decides the
            // palette, and Theme.Text and every later builder read the palette.
            settings = WorkbenchSettings.Load(settingsPath);
            Theme.Use(WorkbenchSettings.IsDark(settings.Appearance));
            Theme.UseUiScale(settings.ReadInt("ui_scale", 1, 0, 2));
            Text = WorkbenchName;
            Font = new Font("Microsoft YaHei UI", 10f);
            ForeColor = Theme.Text;
            BackColor = Color.Black;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(800, 600);
            ClientSize = new Size(1260, 754);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The embedded logo is optional; when the resource stream is missing, the window
            // icon's bitmap is used as the brand mark instead.
            using (Stream image = typeof(Workbench).Assembly
                                  .GetManifestResourceStream("ObroviaLogo.png"))
            {
                if (image == null)
                {
                    brandMark = Icon.ToBitmap();
                }
                else
                {
                    // The bitmap is copied because a GDI+ Bitmap built from a stream needs that
                    // stream for its whole life. The copy stays valid after the using block
                    // disposes the resource stream.
                    using (Bitmap source = new Bitmap(image))
                    {
                        brandMark = new Bitmap(source);
                    }
                }
            }
            // The shell has three rows: a 100-pixel file bar, the stage that takes the remaining
            // height, and a 31-pixel status line.
            shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Tag = Theme.Role.WorkArea
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            Padding = Padding.Empty;
            shell.Controls.Add(BuildFileBar(), 0, 0);
            workspace = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            workspace.Controls.Add(
                BuildPreview("原图", original, sourceInfo, showEnhanced), 0, 0);
            workspace.Controls.Add(BuildPreview("输出路径", paths, pathInfo, overlay), 1, 0);
            // The stage holds both the two-preview workspace and the finished-product view.
            // finishView starts hidden, and the compare and finish buttons switch between them.
            Panel stage = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            finishView = new FinishPreview { Visible = false };
            // When the finished-product view completes a save, CompleteSave gets control back.
            finishView.SaveCompleted += CompleteSave;
            stage.Controls.Add(workspace);
            stage.Controls.Add(finishView);
            inspector = BuildInspector();
            // The previews take all the width left after the inspector's fixed 267-pixel column.
            stageContent = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            stageContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stageContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SidebarWidth));
            stageContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stageContent.Controls.Add(stage, 0, 0);
            stageContent.Controls.Add(inspector, 1, 0);
            TableLayoutPanel stageFrame = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 9, 0, 8),
                ColumnCount = 1,
                RowCount = 2
            };
            stageFrame.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            stageFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stageFrame.Controls.Add(BuildViewBar(), 0, 0);
            stageFrame.Controls.Add(stageContent, 0, 1);
            shell.Controls.Add(stageFrame, 0, 1);
            StyleLabel(status, "就绪", Theme.Role.Note);
            status.Margin = new Padding(2, 1, 0, 0);
            Panel statusBar = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(17, 0, 17, 0),
                Margin = Padding.Empty,
                Tag = Theme.Role.Surface
            };
            statusBar.Controls.Add(status);
            shell.Controls.Add(statusBar, 0, 2);
            settingsPage = new SettingsPage();
            settingsPage.ShowSelected(settings.Appearance);
            settingsPage.AppearanceSelected += SaveAppearance;
            settingsPage.RestoreRequested += RestoreDefaults;
            ConfigureWindowBehavior();
            imagesPage = new BatchToolPage(false, batchJob, settings);
            pdfPage = new BatchToolPage(true, batchJob, settings);
            // The starting page follows these rules. A path on the command line wins. Otherwise
            // the last saved tool is used, with Images as the default, and a saved Settings page
            // is replaced by Images. For example, a saved Settings with no path opens Images.
            ToolPage saved = settings.ReadEnum("last_tool", ToolPage.Images);
            ToolPage initial = !string.IsNullOrEmpty(initialPath) ? ToolPage.Lorvofen
                               : (saved == ToolPage.Settings ? ToolPage.Images : saved);
            // Unless LocalTest is set or the account is allowed, navigation opens on the Account
            // page whatever the initial choice was.
            navigation = new ToolNavigation(imagesPage, pdfPage, shell,
                settingsPage, LocalTest || accountAccess.Allowed
                    ? initial
                    : ToolPage.Settings);
            // Every page but Settings is remembered as last_tool, matching the start-up rule that
            // never reopens Settings.
            navigation.PageChanged += delegate(ToolPage page)
            {
                if (page != ToolPage.Settings)
                {
                    settings.Set("last_tool", page);
                }
            };
            frame = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            frame.Controls.Add(BuildHeader(), 0, 0);
            frame.Controls.Add(navigation, 0, 1);
            Controls.Add(frame);

            // Items must exist before ConfigureLorvofenPreferences runs, because its restore delegate
            // sets SelectedIndex, and an index beyond an empty list would throw.
            tracePreset.Items.AddRange(new object[] { "保留细节", "标准", "轮廓简化" });
            ConfigureLorvofenPreferences();
            RefreshDimensions();
            RefreshImageLayer();
            UpdateToolVisibility();
            RefreshActions();
            Theme.Apply(frame);

            // Changing detail enhancement or the trace preset queues a new trace, which the
            // debounce timer below releases.
            enhanceDetails.CheckedChanged += delegate { QueueTrace(); };
            tracePreset.SelectedIndexChanged += delegate { QueueTrace(); };
            width.ValueChanged += delegate { RefreshDimensions(); };
            height.ValueChanged += delegate { RefreshDimensions(); };
            // While the aspect ratio is locked, Bind does not write the height. Unlocking stores
            // the current derived height so it becomes the saved manual value.
            locked.CheckedChanged += delegate
            {
                if (!locked.Checked)
                {
                    settings.Set("lorvofen.height_mm", height.Value);
                }
                RefreshDimensions();
            };
            overlay.CheckedChanged += delegate
            {
                paths.Overlay = overlay.Checked;
                paths.Fit(false);
            };
            showEnhanced.CheckedChanged += delegate { RefreshImageLayer(); };
            paths.SelectionChanged += SetSelection;
            open.Click += delegate { SelectFile(); };
            compare.Click += delegate
            {
                if (showingFinish)
                {
                    ReturnToPaths();
                }
            };
            finish.Click += delegate { ToggleFinishedProduct(); };
            fit.Click += delegate
            {
                original.Fit(true);
                paths.Fit(true);
            };
            export.Click += delegate { SaveOutput(); };
            savePng.Click += delegate { SaveEnhancedImage(); };
            copyPrompt.Click += delegate { CopyPreprocessPrompt(); };
            delete.Click += delegate { DeleteSelection(); };
            undo.Click += delegate { UndoDeletion(); };
            // Stopping the timer inside its own tick makes it fire once per burst of changes.
            // traceReady is then set and the queued trace starts.
            debounce.Tick += delegate
            {
                debounce.Stop();
                traceReady = true;
                StartQueuedTrace();
            };
            EnableDrop(this);
            EnableDrop(original);
            EnableDrop(paths);
            // Each activation rereads the system light or dark setting. It also retries the global
            // shortcut if window behaviour is configured but the hotkey is not currently
            // registered.
            Activated += delegate
            {
                RefreshSystemAppearance();
                if (windowBehaviorReady && !windowHotkey.Registered)
                {
                    RegisterPreferredShortcut();
                }
            };
            // SystemEvents is static, so this handler stays attached until it is removed
            // explicitly.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged +=
                SystemPreferenceChanged;
            // Stop followed by Start restarts the timer interval. A burst of changes is therefore
            // written by SavePreferences once, after the last change, and each change also
            // schedules an account sync.
            settings.Changed += delegate
            {
                preferencesDirty = true;
                preferencesTimer.Stop();
                preferencesTimer.Start();
                ScheduleAccountSync();
            };
            preferencesTimer.Tick += delegate { SavePreferences(); };
            // Account setup runs last, with the resolved initial page and path, after all pages
            // and handlers exist.
            ConfigureUpdates();
            ConfigureAccount(initial, initialPath);
        }

        /// <summary>
        /// Each LORVOFEN preference follows one pattern: RestoreWith registers a delegate that copies
        /// the stored value into the control, and a change handler writes the control's value back
        /// with Set. Width and height use Bind, with a guard delegate deciding when writes are
        /// allowed.
        /// </summary>
        private void ConfigureLorvofenPreferences()
        {
            settings.RestoreWith(delegate
            {
                enhanceDetails.Checked = settings.ReadBool(
                    "lorvofen.enhance_details", true);
            });
            enhanceDetails.CheckedChanged += delegate
            {
                settings.Set("lorvofen.enhance_details", enhanceDetails.Checked);
            };
            // The guards skip writes while adjustingSize is set. Height is also skipped while
            // locked, because a locked height is derived from the width.
            settings.Bind("width_mm", width, delegate { return !adjustingSize; });
            settings.Bind("lorvofen.height_mm", height,
                          delegate { return !adjustingSize && !locked.Checked; });
            // presetOrder converts between stored preset numbers and list positions, and it swaps
            // 0 and 1. For example, stored 0 selects presetOrder[0] = 1, the middle item, and
            // choosing item 0 stores presetOrder[0] = 1. Because the array is its own inverse, one
            // table serves both directions.
            int[] presetOrder = { 1, 0, 2 };
            settings.RestoreWith(delegate
            {
                // The value read must stay within 0..2, since presetOrder has exactly three
                // entries.
                tracePreset.SelectedIndex = presetOrder[settings.ReadInt(
                    "lorvofen.trace_preset", 0, 0, 2)];
            });
            tracePreset.SelectedIndexChanged += delegate
            {
                // SelectedIndex is -1 when nothing is selected. The guard keeps that value from
                // indexing presetOrder.
                if (tracePreset.SelectedIndex >= 0)
                {
                    settings.Set("lorvofen.trace_preset",
                                 presetOrder[tracePreset.SelectedIndex]);
                }
            };
            settings.RestoreWith(delegate
            {
                locked.Checked = settings.ReadBool("lorvofen.lock_aspect", true);
            });
            locked.CheckedChanged += delegate
            {
                settings.Set("lorvofen.lock_aspect", locked.Checked);
            };
            settings.RestoreWith(delegate
            {
                overlay.Checked = settings.ReadBool("lorvofen.overlay", false);
            });
            overlay.CheckedChanged += delegate
            {
                settings.Set("lorvofen.overlay", overlay.Checked);
            };
            settings.RestoreWith(delegate
            {
                showEnhanced.Checked = settings.ReadBool("lorvofen.show_enhanced", true);
            });
            showEnhanced.CheckedChanged += delegate
            {
                settings.Set("lorvofen.show_enhanced", showEnhanced.Checked);
            };
            // The overlay handler that updates paths is attached only later in the constructor, so
            // the restored checkbox state is copied here directly.
            paths.Overlay = overlay.Checked;
        }

        /// <summary>
        /// Puts a fixed multi-line instruction text on the clipboard for use in an external AI
        /// tool, and reports the result in the status line.
        /// </summary>
        private void CopyPreprocessPrompt()
        {
            try
            {
                Clipboard.SetText(
                    "你是图像预处理专家，目标是把这张图片处理成适合矢量化、导出PLT切割文件的黑白二值图。"
                    + "\n"
                    + "规则：" + "\n"
                    + "1. 自动识别原图主体图案，所有彩色内容全部转为纯黑/纯白二值图，禁止保留灰度、渐变、半透明、阴影。" + "\n"
                    + "2. 去除背景杂色、噪点、水印、污渍、毛边、细碎孤立小点；断开的主体线条优先闭合，断线尽量补顺。" + "\n"
                    + "3. 保持原有图案外形比例、结构不变，不篡改造型；细小但属于图案本身的关键轮廓保留，无关细碎毛刺清除。" + "\n"
                    + "4. 线条尽量平滑，拐角干净锐利；不要模糊、羽化边缘。" + "\n"
                    + "5. 输出要求：白底+纯黑色图案，二值黑白，无抗锯齿，分辨率固定500DPI，按图案实际物理尺寸输出，保证固定DPI，不要拉伸变形，方便后续轮廓追踪生成PLT切割路径。" + "\n"
                    + "6. 如果原图文字是主体，保证文字笔画连续、无断点。");
                status.Text = "提示词已复制。请在 AI 工具中预处理图片，再导入处理结果。";
            }
            catch (Exception exception)
            {
                // Clipboard.SetText throws when the clipboard cannot be opened, for example when
                // another process holds it. The error message is shown instead of crashing.
                status.Text = "复制失败：" + exception.Message;
            }
        }

        /// <summary>
        /// The header has two columns: a 44-pixel logo sized to its content, and a bold title
        /// filling the rest with an ellipsis when space is short. It reads brandMark, so it must
        /// run after the logo is loaded.
        /// </summary>
        private Control BuildHeader()
        {
            TableLayoutPanel bar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(17, 0, 17, 0),
                Margin = Padding.Empty,
                Tag = Theme.Role.Chrome
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            BrandBadge logo = new BrandBadge(brandMark)
            {
                Size = new Size(44, 44),
                Margin = new Padding(0, 0, 13, 0),
                Anchor = AnchorStyles.Left
            };
            Label title = new Label
            {
                Text = WorkbenchName,
                Font = new Font(Font.FontFamily, 16f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Tag = Theme.Role.Heading
            };
            bar.Controls.Add(logo, 0, 0);
            bar.Controls.Add(title, 1, 0);
            return bar;
        }

        /// <summary>
        /// The file bar has two rows. A 40-pixel top line carries the usage hint and the prompt
        /// button. The second row shows the file name and details on the left and the open, save
        /// and export buttons on the right.
        /// </summary>
        private Control BuildFileBar()
        {
            TableLayoutPanel bar = new TableLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.ColumnCount = 2;
            bar.RowCount = 2;
            bar.Tag = Theme.Role.Surface;
            bar.Margin = Padding.Empty;
            bar.Padding = new Padding(18, 3, 17, 3);
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            TableLayoutPanel topLine = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            topLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label usage = new Label
            {
                Text = "使用方法：原图  →  AI预处理  →  导入图片  →  导出PLT",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Tag = Theme.Role.Note
            };
            topLine.Controls.Add(usage, 0, 0);
            copyPrompt.Margin = new Padding(4, 1, 0, 1);
            topLine.Controls.Add(copyPrompt, 1, 0);
            bar.Controls.Add(topLine, 0, 0);
            // The top line spans both columns, so the hint gets the full width above the file
            // details and buttons.
            bar.SetColumnSpan(topLine, 2);

            Panel fileText = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            StyleLabel(sourceName, "尚未打开图片");
            sourceName.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
            sourceName.Dock = DockStyle.Top;
            sourceName.Height = 24;
            StyleLabel(fileInfo, "PNG / JPG", Theme.Role.Note);
            fileInfo.Dock = DockStyle.Top;
            fileInfo.Height = 21;
            // With top docking, the control added last is docked first. sourceName therefore
            // appears above fileInfo even though it is added second.
            fileText.Controls.Add(fileInfo);
            fileText.Controls.Add(sourceName);
            bar.Controls.Add(fileText, 0, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AutoSize = true;
            actions.WrapContents = false;
            actions.Anchor = AnchorStyles.Right;
            actions.Margin = Padding.Empty;
            export.Margin = new Padding(0, 3, 0, 3);
            actions.Controls.AddRange(new Control[] { open, savePng, export });
            bar.Controls.Add(actions, 1, 1);
            // This later assignment replaces the Right-only anchor set above, so the button row
            // stays at the top right of its cell.
            actions.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            return bar;
        }
    }
}
