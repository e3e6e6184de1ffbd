/*
 * Two modal dialogs collect an account name and passwords and close with OK only after their
 * checks pass, so callers read Username and Secret afterwards. A round button paints either a user
 * picture clipped to a circle or a drawn placeholder figure, and it owns the bitmap it is given.
 * Credentials are serialized to JSON, encrypted with DPAPI for the current Windows user, and
 * written through a temporary file. Reading returns null for a missing, oversized, undecryptable
 * or incomplete store.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BriveNix {
    /// <summary>
    /// Activate has no preset DialogResult, so a failed check leaves the dialog open and the status
    /// label shows the first failing rule.
    /// </summary>
    internal sealed class AccountActivationDialog : WindowBehaviorDialog {
        private readonly TextBox username = NewInput("姓名");
        private readonly TextBox password = NewInput("初始密码");
        private readonly TextBox repeat = NewInput("确认初始密码");
        private readonly Label status = BatchToolPage.LabelFor("", 9.5f, Theme.Role.Note);

        /// <summary>
        /// Trimmed, so surrounding spaces don't count toward the 1–32 limit: "  ab " becomes "ab",
        /// length 2.
        /// </summary>
        public string Username { get { return username.Text.Trim(); } }
        /// <summary>
        /// Not trimmed, so spaces are part of the password and its length.
        /// </summary>
        public string Secret { get { return password.Text; } }

        public AccountActivationDialog() : base("账号激活", 280) {
            AddRow(BatchToolPage.LabelFor("姓名", 10f, Theme.Role.Surface), 24);
            AddRow(username, 32);
            AddRow(BatchToolPage.LabelFor("初始密码（至少 8 个字符）", 10f, Theme.Role.Surface), 24);
            AddRow(password, 32);
            AddRow(BatchToolPage.LabelFor("确认初始密码", 10f, Theme.Role.Surface), 24);
            AddRow(repeat, 32);
            AddRow(status, 30);
            var activate = Theme.Button("激活", true, 104, false);
            var cancel = Theme.Button("取消", false, 104, false);
            // Only a WorkspaceActionButton gets the solid primary look, and the refresh afterwards
            // makes the change visible.
            var primaryActivate = activate as WorkspaceActionButton;
            if (primaryActivate != null) primaryActivate.SolidPrimary = true;
            Theme.RefreshButton(activate);
            cancel.DialogResult = DialogResult.Cancel;
            activate.Click += delegate {
                if (Username.Length < 1 || Username.Length > 32) { status.Text = "请输入有效的姓名。"; return; }
                // Length counts UTF-16 units, while the cap counts UTF-8 bytes. Eight Chinese
                // characters are 24 bytes and pass, but 100 of them are 300 bytes and fail, even
                // though the box allows 128 characters.
                if (Secret.Length < 8 || System.Text.Encoding.UTF8.GetByteCount(Secret) > 256) { status.Text = "密码须至少 8 个字符，UTF-8 最多 256 字节。"; return; }
                if (Secret != repeat.Text) { status.Text = "两次输入的密码不一致。"; return; }
                DialogResult = DialogResult.OK;
            };
            // Enter runs the same click validation, and Escape cancels.
            AcceptButton = activate;
            CancelButton = cancel;
            AddRow(ActivationActions(activate, cancel), 40);
            ActiveControl = username;
            Theme.Apply(this);
        }

        /// <summary>
        /// The kind of box comes from the accessible name: exactly "姓名" gives a plain 32-character
        /// box, and any other name gives a masked 128-character box.
        /// </summary>
        private static TextBox NewInput(string accessibleName) {
            return new TextBox { MaxLength = accessibleName == "姓名" ? 32 : 128, UseSystemPasswordChar = accessibleName != "姓名", BorderStyle = BorderStyle.Fixed3D, TextAlign = HorizontalAlignment.Left, Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = accessibleName };
        }

        /// <summary>
        /// Centres two 104-pixel buttons with an 8-pixel gap (104+8+104 = 216). On a row 400 wide,
        /// activate sits at x 92 and cancel at 204. Only the top is clamped at 0, so a row narrower
        /// than 216 gives a negative left.
        /// </summary>
        private static Panel ActivationActions(Button activate, Button cancel) {
            var row = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            foreach (var button in new[] { activate, cancel }) {
                // Docking is cleared so the manual Location values take effect.
                button.Dock = DockStyle.None;
                button.Size = new Size(104, 34);
                row.Controls.Add(button);
            }
            Action position = delegate {
                var top = Math.Max(0, (row.ClientSize.Height - 34) / 2);
                var left = (row.ClientSize.Width - 216) / 2;
                activate.Location = new Point(left, top);
                cancel.Location = new Point(left + 112, top);
            };
            // Re-centres on every resize, and the direct call covers the size the row has now.
            row.SizeChanged += delegate { position(); };
            position();
            return row;
        }
    }

    internal sealed class AccountAvatar : Button {
        /// <summary>
        /// Owned by this button: it is disposed when replaced or when the button is disposed.
        /// </summary>
        private Bitmap avatar;
        public AccountAvatar() {
            Size = new Size(40, 40);
            Anchor = AnchorStyles.Right;
            Margin = new Padding(11, 0, 0, 0);
            Cursor = Cursors.Hand;
            AccessibleName = "用户登录";
            FlatStyle = FlatStyle.Flat;
            // UserPaint makes OnPaint draw the whole face, and double buffering avoids flicker on
            // repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Takes ownership of picture, so callers must not dispose it. A null picture shows the
        /// placeholder, and a null account restores the sign-in accessible name.
        /// </summary>
        public void SetAvatar(Bitmap picture, string account) {
            if (avatar != null) avatar.Dispose();
            avatar = picture;
            AccessibleName = account == null ? "用户登录" : "用户 " + account;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics graph = e.Graphics;
            graph.Clear(Theme.Chrome);
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            // A 3-pixel inset turns a 40×40 button into a 34×34 circle. Below 7 pixels the inset
            // is empty and only the background is painted.
            Rectangle inner = Rectangle.Inflate(ClientRectangle, -3, -3);
            if (inner.Width <= 0 || inner.Height <= 0) return;
            using (var clip = new GraphicsPath())
            using (var fallbackBack = new SolidBrush(Color.FromArgb(44, 44, 44)))
            using (var fallbackFore = new SolidBrush(Color.FromArgb(227, 227, 227))) {
                clip.AddEllipse(inner);
                // The clip is restored before the outline is drawn, so the pen is not cut to the
                // inside of the ellipse.
                GraphicsState state = graph.Save();
                graph.SetClip(clip);
                if (avatar != null) graph.DrawImage(avatar, inner);
                else {
                    graph.FillPath(fallbackBack, clip);
                    // Both placeholder shapes are horizontally centred (0.37+0.26/2 = 0.5). The
                    // body reaches 0.98 of the height and is trimmed by the circular clip.
                    graph.FillEllipse(fallbackFore, inner.X + inner.Width * 0.37f, inner.Y + inner.Height * 0.21f, inner.Width * 0.26f, inner.Height * 0.26f);
                    graph.FillEllipse(fallbackFore, inner.X + inner.Width * 0.23f, inner.Y + inner.Height * 0.54f, inner.Width * 0.54f, inner.Height * 0.44f);
                }
                graph.Restore(state);
                // A white edge marks keyboard focus.
                using (var edge = new Pen(Focused ? Color.White : Color.FromArgb(123, 123, 123)))
                    graph.DrawPath(edge, clip);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && avatar != null) { avatar.Dispose(); avatar = null; }
            base.Dispose(disposing);
        }
    }

    // Current Windows user protection with entropy bound to the public
    // installer program origin. This preserves one sign-in per Windows user
    // without storing the password in HKCU or any plain-text file.
    internal sealed class AccountCredentials {
        private readonly string path;
        /// <summary>
        /// The same entropy must be used in Save and Read. Changing it makes existing files fail to
        /// decrypt, so Read returns null.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(
            "OBROVIA-Workbench-Credentials-v1:" + new Uri(new Uri(UpdateRelease.DefaultSite), "/test/").AbsoluteUri);
        /// <summary>
        /// The JSON shape that is encrypted into the file.
        /// </summary>
        internal sealed class Saved { public string Username { get; set; } public string Password { get; set; } }

        public AccountCredentials(string directory) { path = Path.Combine(directory, "account-credentials.bin"); }

        /// <summary>
        /// The listed exception types all mean "no usable sign-in" and yield null; any other
        /// exception propagates.
        /// </summary>
        public Saved Read() {
            try {
                // Files over 16 KiB are rejected before any decryption.
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(path), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                try {
                    Saved saved = new JavaScriptSerializer().Deserialize<Saved>(System.Text.Encoding.UTF8.GetString(plain));
                    // A record missing either field counts as absent.
                    return saved != null && !string.IsNullOrEmpty(saved.Username) && !string.IsNullOrEmpty(saved.Password) ? saved : null;
                } finally { Array.Clear(plain, 0, plain.Length); }
            } catch (System.Security.Cryptography.CryptographicException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Any existing file is overwritten; the password is stored as given, with no validation
        /// here.
        /// </summary>
        public void Save(string username, string password) {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Saved { Username = username, Password = password }));
            byte[] protectedBytes;
            // The plaintext buffer is cleared whether Protect succeeds or throws.
            try { protectedBytes = System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name in the same directory lets the final step be a replace or
            // rename within one folder.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temporary, protectedBytes);
                // The target file is only ever swapped in from a fully written temporary file. No
                // backup is kept.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                // Removes the temporary file left by a failed write or swap; after success it no
                // longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Does nothing when no file exists.
        /// </summary>
        public void Clear() { if (File.Exists(path)) File.Delete(path); }
    }

    internal sealed class AccountPasswordDialog : WindowBehaviorDialog {
        private readonly TextBox first = new TextBox { MaxLength = 128, UseSystemPasswordChar = true, Dock = DockStyle.Fill, AccessibleName = "新密码" };
        private readonly TextBox repeat = new TextBox { MaxLength = 128, UseSystemPasswordChar = true, Dock = DockStyle.Fill, AccessibleName = "确认新密码" };
        public string Secret { get { return first.Text; } }

        /// <summary>
        /// initialPassword is used only to reject reusing it as the new password.
        /// </summary>
        public AccountPasswordDialog(string username, string initialPassword) : base("设置密码", 250) {
            AddRow(BatchToolPage.LabelFor("用户  " + username, 10f, Theme.Role.Surface), 28);
            AddRow(BatchToolPage.LabelFor("新密码（至少 8 个字符）", 10f, Theme.Role.Surface), 22);
            AddRow(first, 30);
            AddRow(BatchToolPage.LabelFor("确认新密码", 10f, Theme.Role.Surface), 22);
            AddRow(repeat, 30);
            var status = BatchToolPage.LabelFor("", 9.5f, Theme.Role.Note);
            AddRow(status, 27);
            var cancel = Theme.Button("取消", false, 0, false);
            var ok = Theme.Button("设置密码并登录", true, 0, false);
            cancel.DialogResult = DialogResult.Cancel;
            ok.Click += delegate {
                if (Secret.Length < 8 || System.Text.Encoding.UTF8.GetByteCount(Secret) > 256) { status.Text = "密码须为至少 8 个字符，UTF-8 最多 256 字节。"; return; }
                // Exact, case-sensitive comparison: "Abcdefgh" differs from "abcdefgh" and is
                // accepted.
                if (Secret == initialPassword) { status.Text = "请输入一个新的密码。"; return; }
                if (Secret != repeat.Text) { status.Text = "两次输入的密码不一致。"; return; }
                DialogResult = DialogResult.OK;
            };
            AcceptButton = ok; CancelButton = cancel;
            // Cancel is passed before OK, setting their order.
            AddRow(Actions(new[] { cancel, ok }), 36);
            ActiveControl = first;
            Theme.Apply(this);
        }
    }
}
