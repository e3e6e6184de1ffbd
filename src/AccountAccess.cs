/*
 * Provides the account client and a shared dialog base for the workbench. AccountAccess finds the
 * service base address, either a supplied test endpoint, an address derived from the default site,
 * or one discovered from a JSON file, and sends every call through one Request helper that
 * serializes JSON and deserializes an AccountProfile. Sign-in, first-password and activate calls
 * share Authenticate, which validates the reply and only then stores the endpoint, the in-memory
 * session token and the profile. Session, profile and sign-out calls reuse that stored endpoint
 * and token. WindowBehaviorDialog lays out fixed-size dialogs as stacked rows in one column.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BriveNix
{
    /// <summary>
    /// Every response body is deserialized into this shape. After sign-in its token is moved out,
    /// so a stored Profile never holds the session token.
    /// </summary>
    sealed class AccountProfile
    {
        public string username { get; set; }
        public string token { get; set; }
        public string role { get; set; }
        public System.Collections.Generic.Dictionary<string, string> settings { get; set; }
        public string avatar { get; set; }
    }

    /// <summary>
    /// Carries the HTTP status of a failed account call. It is also raised with Unauthorized,
    /// without any network call, when an authenticated request has no session.
    /// </summary>
    sealed class AccountRequestError : IOException
    {
        public HttpStatusCode Status { get; private set; }

        public AccountRequestError(HttpStatusCode status)
        {
            Status = status;
        }
    }

    sealed class AccountAccess : IDisposable
    {
        /// <summary>
        /// Caps both the HttpClient response buffer and the serializer's JSON length.
        /// </summary>
        private const int MaxResponseBytes = 180000;
        private readonly HttpClient client;
        /// <summary>
        /// When set, discovery is skipped and every flow uses this address.
        /// </summary>
        private readonly Uri fixture;
        /// <summary>
        /// Filled in the constructor when the default site is HTTPS, otherwise after the first
        /// successful account call.
        /// </summary>
        private Uri api;
        /// <summary>
        /// Held only in memory. Null means signed out, which Allowed reports.
        /// </summary>
        private string session;

        public AccountProfile Profile { get; private set; }
        public bool Allowed { get { return session != null; } }
        public bool IsAdministrator { get { return Profile != null && Profile.role == "admin"; } }

        /// <summary>
        /// Redirects are not followed, so a 3xx reply is a non-success status and surfaces as
        /// AccountRequestError. Cookies and Windows credentials are never sent.
        /// </summary>
        public AccountAccess(Uri testEndpoint = null)
            : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false }, testEndpoint) { }

        /// <summary>
        /// Accepts any handler. Calls time out after 15 seconds.
        /// </summary>
        internal AccountAccess(HttpMessageHandler handler, Uri testEndpoint)
        {
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = MaxResponseBytes };
            fixture = testEndpoint;
            Uri site;
            if (fixture == null && UpdateDownload.TrySite(UpdateRelease.DefaultSite, out site) && site.Scheme == Uri.UriSchemeHttps)
                api = new Uri(site, "../api/");
        }

        public Task SignIn(string username, string password, CancellationToken token)
        {
            return Authenticate("v1/login", new { username = username, password = password }, token);
        }

        public Task SetInitialPassword(string username, string password, string newPassword, CancellationToken token)
        {
            return Authenticate("v1/password", new { username = username, password = password, newPassword = newPassword }, token);
        }

        public async Task CheckActivation(string username, CancellationToken token)
        {
            // Prefers the test endpoint, then the known address, then discovery. The address is
            // kept only if the request succeeds.
            var endpoint = fixture ?? api ?? await Discover(token).ConfigureAwait(false);
            await Request(endpoint, "POST", "v1/activation", new { username = username }, false, token).ConfigureAwait(false);
            api = endpoint;
        }

        public Task Activate(string username, string password, CancellationToken token)
        {
            return Authenticate("v1/activate", new { username = username, password = password }, token);
        }

        /// <summary>
        /// Accepts a reply only with a 64-character hex token, a non-empty username and non-null
        /// settings, otherwise it throws InvalidDataException. Cancellation is checked again before
        /// any state changes, so a cancelled or rejected call leaves the previous session
        /// untouched.
        /// </summary>
        private async Task Authenticate(string route, object input, CancellationToken token)
        {
            var endpoint = fixture ?? api ?? await Discover(token).ConfigureAwait(false);
            AccountProfile next = await Request(endpoint, "POST", route, input, false, token).ConfigureAwait(false);
            if (!IsToken(next.token) || string.IsNullOrEmpty(next.username) || next.settings == null)
                throw new InvalidDataException();
            token.ThrowIfCancellationRequested();
            // Promote the endpoint only after a successful account request
            // and then keep every later request on its host.
            api = endpoint;
            session = next.token;
            next.token = null;
            Profile = next;
        }

        public Task CheckSession(CancellationToken token)
        {
            // Needs a held session for the bearer header. A succeeding call returns nothing to the
            // caller.
            return Request(api, "POST", "v1/session", null, true, token);
        }

        /// <summary>
        /// Returns the server's updated profile but does not replace Profile.
        /// </summary>
        public Task<AccountProfile> Patch(object change, CancellationToken token)
        {
            return Request(api, "PATCH", "v1/profile", change, true, token);
        }

        /// <summary>
        /// The server call runs only when signed in. Lock in finally clears local state even when
        /// that call fails or is cancelled.
        /// </summary>
        public async Task SignOut(CancellationToken token)
        {
            try
            {
                if (Allowed) await Request(api, "POST", "v1/logout", null, true, token).ConfigureAwait(false);
            }
            finally
            {
                Lock();
            }
        }

        public void Lock()
        {
            session = null;
            Profile = null;
        }

        /// <summary>
        /// Accepts hex digits in either case. A 63-character or non-hex value fails.
        /// </summary>
        private static bool IsToken(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Fetches account-service.json relative to the default site and requires an HTTPS
        /// apiBaseUrl entry. A missing map, missing key or non-HTTPS value throws
        /// InvalidDataException. The result is not stored here, since callers keep it only after
        /// success.
        /// </summary>
        private async Task<Uri> Discover(CancellationToken token)
        {
            Uri site;
            if (!UpdateDownload.TrySite(UpdateRelease.DefaultSite, out site) || site.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException();
            using (var response = new MemoryStream())
            {
                await UpdateDownload.CopyFrom(client, new Uri(site, "account-service.json"), response, 4096, TimeSpan.FromSeconds(10), null, token).ConfigureAwait(false);
                var serializer = new JavaScriptSerializer();
                var map = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                    Encoding.UTF8.GetString(response.ToArray()).TrimStart('\uFEFF'));
                string value;
                Uri endpoint;
                if (map == null || !map.TryGetValue("apiBaseUrl", out value) ||
                    !UpdateDownload.TrySite(value, out endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidDataException();
                return endpoint;
            }
        }

        private async Task<AccountProfile> Request(Uri endpoint, string method, string route, object data, bool authenticated, CancellationToken token)
        {
            // Nesting is limited to 10 levels.
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes, RecursionLimit = 10 };
            string bearer = session;
            // Fails before the request is built, so no request goes out without a token, even
            // while no endpoint is known yet.
            if (authenticated && bearer == null) throw new AccountRequestError(HttpStatusCode.Unauthorized);
            using (var request = new HttpRequestMessage(new HttpMethod(method), new Uri(endpoint, route)))
            {
                // Asks caches not to store or reuse account replies.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
                if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                // Session and logout calls pass null data and send no body.
                if (data != null) request.Content = new StringContent(serializer.Serialize(data), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false))
                {
                    // Read the body only after a successful status.
                    if (!response.IsSuccessStatusCode) throw new AccountRequestError(response.StatusCode);
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AccountProfile profile = serializer.Deserialize<AccountProfile>(text);
                    // A body that deserializes to null is treated as malformed.
                    if (profile == null) throw new InvalidDataException();
                    return profile;
                }
            }
        }

        public void Dispose() { client.Dispose(); }
    }

    /// <summary>
    /// Fixed 500-pixel-wide dialog with a single full-width column. Subclasses fill it top to
    /// bottom through AddRow.
    /// </summary>
    abstract class WindowBehaviorDialog : Form
    {
        protected readonly TableLayoutPanel LayoutPanel;

        protected WindowBehaviorDialog(string title, int height)
        {
            Text = title;
            ClientSize = new Size(500, height);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Font size follows the theme scale, for example 10 points at a factor of 1.5 becomes
            // 15.
            Font = new Font("Microsoft YaHei UI", 10f * Theme.UiScaleFactor);
            Tag = Theme.Role.Surface;
            LayoutPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 12, 18, 12), Margin = Padding.Empty };
            LayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(LayoutPanel);
        }

        /// <summary>
        /// Appends below the existing rows at a fixed pixel height, so the call order sets the
        /// vertical order.
        /// </summary>
        protected void AddRow(Control control, int height)
        {
            int row = LayoutPanel.RowCount;
            LayoutPanel.RowCount++;
            LayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            LayoutPanel.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Splits the width equally, for example three buttons get 33.3% each. Every button except
        /// the last has an 8-pixel gap on its right.
        /// </summary>
        protected static TableLayoutPanel Actions(params Button[] buttons)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = buttons.Length, RowCount = 1 };
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 0; i < buttons.Length; i++)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / buttons.Length));
                buttons[i].Dock = DockStyle.Fill;
                buttons[i].Margin = new Padding(0, 3, i == buttons.Length - 1 ? 0 : 8, 3);
                panel.Controls.Add(buttons[i], i, 0);
            }
            return panel;
        }
    }
}
