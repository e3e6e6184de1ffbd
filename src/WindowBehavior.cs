/*
 * Keeps the user's start-up shortcut, the wake-up key chord and the close-window choice for a
 * Windows Forms workbench. StartupRegistration treats a shortcut file in the Startup folder as the
 * enabled state and writes it through the WScript.Shell COM object. ShortcutDialog captures a
 * chord, checks it with WakeShortcut.IsSupported and hands it to a caller-supplied apply callback;
 * WindowHotkey registers chords with user32 using WakeShortcut.Modifiers. CloseWindowDialog turns
 * its button results into a WindowCloseAction.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BriveNix
{
    internal sealed class StartupRegistration
    {
        /// <summary>
        /// TryRead checks for this exact file name, and TrySetEnabled writes and deletes only this
        /// name.
        /// </summary>
        internal const string ShortcutName = "PRITERIA.lnk";
        private readonly string executable;
        private readonly string shortcutPath;

        /// <summary>
        /// A null startupDirectory falls back to the current user's Startup folder. If that
        /// resolves to null or empty, shortcutPath stays null and both TryRead and TrySetEnabled
        /// report failure.
        /// </summary>
        public StartupRegistration(string executable, string startupDirectory = null)
        {
            this.executable = executable;
            var startup = startupDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (!string.IsNullOrEmpty(startup))
                shortcutPath = Path.Combine(startup, ShortcutName);
        }

        /// <summary>
        /// The return value says whether the state could be determined at all. Callers should read
        /// enabled only when it is true.
        /// </summary>
        public bool TryRead(out bool enabled)
        {
            // A missing start-up folder cannot be an acceptable enabled state.
            enabled = shortcutPath != null && File.Exists(shortcutPath);
            return shortcutPath != null;
        }

        /// <summary>
        /// Returns true when the requested state was reached. When the folder is missing, a disable
        /// counts as success because there is nothing to remove, while an enable fails. With
        /// showMain false, the shortcut starts the program with "--hidden".
        /// </summary>
        public bool TrySetEnabled(bool enabled, bool showMain = true)
        {
            try
            {
                if (shortcutPath == null) return false;
                if (enabled)
                {
                    // Disabling startup must not recreate the very folder whose
                    // absence is expected for this account.
                    Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
                    // Arguments are set explicitly on every enable, so re-enabling with a
                    // different showMain changes how the program is launched.
                    CreateShortcut(showMain);
                }
                else File.Delete(shortcutPath);
                return true;
            }
            catch (DirectoryNotFoundException) { return !enabled; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (IOException) { return false; }
            catch (System.Runtime.InteropServices.COMException) { return false; }
        }

        /// <summary>
        /// Uses late-bound dynamic calls, so misspelled members only fail at run time.
        /// </summary>
        private void CreateShortcut(bool showMain)
        {
            // Use the Shell API rather than adding another managed dependency; the
            // generated LNK points directly at the current executable path.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            // Declared outside the try so the finally block can release the shortcut even when
            // setting a property or Save throws after it was created.
            dynamic shortcut = null;
            try
            {
                shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = executable;
                shortcut.WorkingDirectory = Path.GetDirectoryName(executable);
                shortcut.Arguments = showMain ? "" : "--hidden";
                shortcut.Save();
            }
            finally
            {
                // Both COM objects are released here, even if the shortcut was never created.
                if (shortcut != null) Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shell);
            }
        }
    }

    /// <summary>修改浮层快捷键；用户按下完整组合即捕获，不需要另外点击录制按钮。</summary>
    internal sealed class ShortcutDialog : WindowBehaviorDialog
    {
        /// <summary>
        /// Holds the last captured chord. It is only tested against the system when the user
        /// presses the apply button.
        /// </summary>
        private Keys proposed;
        private readonly Label preview = BatchToolPage.LabelFor("", 13, Theme.Role.Surface);
        private readonly Label status = BatchToolPage.LabelFor("", 9, Theme.Role.Note);

        /// <summary>
        /// When apply returns false, the dialog stays open, keeps the proposed chord and shows the
        /// failure in the status row.
        /// </summary>
        public ShortcutDialog(Keys initial, Func<Keys, bool> apply) : base("修改唤醒快捷键", 188)
        {
            AddRow(BatchToolPage.LabelFor("按下 Ctrl、Alt 或 Shift 与另一个键组成快捷键。", 10, Theme.Role.Surface), 28);
            AddRow(preview, 48);
            AddRow(status, 32);

            var reset = Theme.Button("使用 " + WakeShortcut.Display(WakeShortcut.Default), false);
            var cancel = Theme.Button("取消", false);
            var ok = Theme.Button("应用快捷键", true);
            // Reset only captures the default; the user still has to apply it.
            reset.Click += delegate { CaptureShortcut(WakeShortcut.Default); };
            cancel.DialogResult = DialogResult.Cancel;
            ok.Click += delegate
            {
                if (apply(proposed)) DialogResult = DialogResult.OK;
                else status.Text = "无法注册 " + WakeShortcut.Display(proposed) + "，可能已被系统或其他应用占用。";
            };
            CancelButton = cancel;
            AcceptButton = ok;
            AddRow(Actions(reset, cancel, ok), 40);
            // Captures the initial chord so the preview shows the current shortcut and applying at
            // once re-submits it rather than Keys.None.
            CaptureShortcut(initial);
            Theme.Apply(this);
        }

        /// <summary>
        /// Clears the status so an earlier registration failure does not stay on screen next to a
        /// new chord.
        /// </summary>
        public void CaptureShortcut(Keys shortcut)
        {
            proposed = shortcut;
            preview.Text = WakeShortcut.Display(shortcut);
            status.Text = "";
        }

        /// <summary>
        /// ProcessCmdKey runs before the focused control, so a chord such as Alt+Space or
        /// Ctrl+Enter is captured instead of opening the system menu or pressing a button. Plain
        /// Enter and Esc carry no modifier, fail IsSupported and still reach AcceptButton and
        /// CancelButton. Shift+Tab is left alone so backward focus movement keeps working.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (WakeShortcut.IsSupported(keyData) && keyData != (Keys.Tab | Keys.Shift))
            {
                CaptureShortcut(keyData);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>确认关闭意图并提供长期设置。</summary>
    internal sealed class CloseWindowDialog : WindowBehaviorDialog
    {
        /// <summary>
        /// Starts checked, so the choice is remembered unless the user unchecks it.
        /// </summary>
        private readonly CheckBox rememberChoice = new CheckBox
        {
            Text = "记住此选择",
            Checked = true,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
            Cursor = Cursors.Hand
        };
        public bool RememberChoice { get { return rememberChoice.Checked; } }
        /// <summary>用户从确认界面选择打开设置时返回 true。</summary>
        public bool OpenSettingsRequested { get { return DialogResult == DialogResult.OK; } }

        public CloseWindowDialog() : base("关闭窗口", 148)
        {
            ClientSize = new Size(480, ClientSize.Height);
            LayoutPanel.Padding = new Padding(20, 14, 20, 13);
            AddRow(BatchToolPage.LabelFor("最小化后，工作台会继续在后台运行。", 11, Theme.Role.Surface), 34);
            var settingsLink = new LinkLabel
            {
                Text = "快捷键和关闭窗口行为可在工作台的「设置」中修改。",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Font = new Font(Font.FontFamily, 9.5f),
                Tag = Theme.Role.Note,
                LinkColor = Theme.Text,
                ActiveLinkColor = Theme.Muted,
                LinkBehavior = LinkBehavior.AlwaysUnderline
            };
            // Makes only the bracketed settings word clickable, starting where IndexOf finds it.
            settingsLink.LinkArea = new LinkArea(settingsLink.Text.IndexOf("「设置」", StringComparison.Ordinal), "「设置」".Length);
            // Closes the modal with OK. Choose then returns Ask, and the caller can check
            // OpenSettingsRequested.
            settingsLink.LinkClicked += delegate { DialogResult = DialogResult.OK; };
            AddRow(settingsLink, 25);
            AddRow(new WorkspaceDivider(false) { Margin = new Padding(0, 11, 0, 0) }, 12);

            var minimize = Theme.Button("最小化到后台", false);
            var exit = Theme.Button("退出工作台", false);
            minimize.DialogResult = DialogResult.Yes;
            exit.DialogResult = DialogResult.No;
            // “取消”放在窗口关闭的对话框里有双重语义；Esc 仍然可以取消。
            AcceptButton = minimize;

            // 使用独立两列操作区，保证“记住此选择”有足够宽的点击空间。
            var actionsRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 0),
                ColumnCount = 2,
                RowCount = 1
            };
            // The checkbox column takes all remaining width, and the two buttons share a fixed
            // 256-pixel column.
            actionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 256));
            actionsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            actionsRow.Controls.Add(rememberChoice, 0, 0);
            var actions = Actions(minimize, exit);
            minimize.Margin = new Padding(0, 3, 4, 3);
            exit.Margin = new Padding(4, 3, 0, 3);
            actionsRow.Controls.Add(actions, 1, 0);
            AddRow(actionsRow, 48);

            // Focus starts on the checkbox rather than on either button.
            ActiveControl = rememberChoice;
            Theme.Apply(this);
        }

        /// <summary>
        /// No CancelButton is set, so Esc is handled here. It closes the dialog with Cancel, which
        /// Choose turns into Ask.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData != Keys.Escape) return base.ProcessDialogKey(keyData);
            DialogResult = DialogResult.Cancel;
            return true;
        }

        /// <summary>
        /// Yes maps to Minimize and No maps to Exit. Any other result, such as Esc, the title-bar
        /// close or the settings link, gives Ask. RememberChoice and OpenSettingsRequested are
        /// meant to be read after this returns.
        /// </summary>
        public WindowCloseAction Choose(IWin32Window owner)
        {
            var result = ShowDialog(owner);
            if (result == DialogResult.Yes) return WindowCloseAction.Minimize;
            if (result == DialogResult.No) return WindowCloseAction.Exit;
            return WindowCloseAction.Ask;
        }
    }

    internal static class WakeShortcut
    {
        public const Keys Default = Keys.Alt | Keys.Space;
        private const Keys ModifierMask = Keys.Control | Keys.Alt | Keys.Shift;

        /// <summary>
        /// Accepts a chord only if it holds at least one of Ctrl, Alt or Shift, plus one named key,
        /// and no other flag bits. For example, Alt+Space passes, while F5 alone fails for lack of
        /// a modifier.
        /// </summary>
        public static bool IsSupported(Keys shortcut)
        {
            var key = shortcut & Keys.KeyCode;
            if ((shortcut & ~(ModifierMask | Keys.KeyCode)) != Keys.None ||
                (shortcut & ModifierMask) == Keys.None ||
                key == Keys.None ||
                !Enum.IsDefined(typeof(Keys), key)) return false;
            // Rejects modifier keys and mouse buttons as the main key. Pressing Shift alone
            // arrives as Shift|ShiftKey, so half-typed chords are never captured.
            return key != Keys.ShiftKey && key != Keys.ControlKey && key != Keys.Menu &&
                key != Keys.LShiftKey && key != Keys.RShiftKey && key != Keys.LControlKey && key != Keys.RControlKey &&
                key != Keys.LMenu && key != Keys.RMenu && key != Keys.LWin && key != Keys.RWin &&
                key != Keys.LButton && key != Keys.RButton && key != Keys.MButton && key != Keys.XButton1 && key != Keys.XButton2;
        }

        /// <summary>
        /// Modifiers are always listed as Ctrl, Alt, Shift, whatever order they were pressed in.
        /// Space gets its own label, and other keys use KeysConverter's invariant name. For
        /// example, Control|Shift|K gives "Ctrl + Shift + K".
        /// </summary>
        public static string Display(Keys shortcut)
        {
            var parts = new System.Collections.Generic.List<string>();
            if ((shortcut & Keys.Control) != 0) parts.Add("Ctrl");
            if ((shortcut & Keys.Alt) != 0) parts.Add("Alt");
            if ((shortcut & Keys.Shift) != 0) parts.Add("Shift");
            var key = shortcut & Keys.KeyCode;
            parts.Add(key == Keys.Space ? "空格" : new KeysConverter().ConvertToInvariantString(key));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Converts to RegisterHotKey modifier flags, where Alt is 0x1, Ctrl is 0x2 and Shift is
        /// 0x4. NoRepeat is always set so holding the chord does not fire repeatedly. For example,
        /// Alt+Space gives 0x4001.
        /// </summary>
        public static uint Modifiers(Keys shortcut)
        {
            const uint NoRepeat = 0x4000;
            uint modifiers = NoRepeat;
            if ((shortcut & Keys.Alt) != 0) modifiers |= 0x1;
            if ((shortcut & Keys.Control) != 0) modifiers |= 0x2;
            if ((shortcut & Keys.Shift) != 0) modifiers |= 0x4;
            return modifiers;
        }
    }

    /// <summary>登记唤醒快捷键，退出或更换后即释放系统热键。</summary>
    internal sealed class WindowHotkey : IDisposable
    {
        /// <summary>
        /// The WM_HOTKEY message number. It is public so the owning window procedure can filter on
        /// it.
        /// </summary>
        public const int MessageId = 0x0312;
        private IntPtr window;
        /// <summary>
        /// Zero means nothing is registered; registrations alternate between ids 1 and 2.
        /// </summary>
        private int id;
        private Keys shortcut;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
        public bool Registered { get { return id != 0; } }
        public Keys ActiveShortcut { get { return shortcut; } }

        /// <summary>
        /// The new chord is registered before the old one is released, so a failure leaves the old
        /// one active. For example, with Alt+Space held as id 1, setting Ctrl+K registers id 2
        /// first; only on success is id 1 unregistered and id 2 recorded. The low 16 bits of Keys
        /// are the virtual-key code.
        /// </summary>
        public bool TrySet(IntPtr owner, Keys next)
        {
            if (Registered && window == owner && shortcut == next) return true;
            // Use a distinct pending id so an unsupported or already-owned chord
            // cannot remove the user's existing shortcut.
            int nextId = id == 1 ? 2 : 1;
            if (!RegisterHotKey(owner, nextId, WakeShortcut.Modifiers(next), (uint)next & 0xffff)) return false;
            Dispose();
            window = owner; id = nextId; shortcut = next;
            return true;
        }

        public bool Matches(Message message)
        {
            // For WM_HOTKEY, WParam carries the id used at registration, so messages for a
            // replaced id are ignored.
            return Registered && message.Msg == MessageId && message.WParam.ToInt64() == id;
        }

        /// <summary>
        /// Safe to call repeatedly. It resets every field, and TrySet also calls it, so the
        /// instance can be used again after disposal.
        /// </summary>
        public void Dispose()
        {
            if (Registered) UnregisterHotKey(window, id);
            window = IntPtr.Zero; id = 0; shortcut = Keys.None;
        }
    }
}
