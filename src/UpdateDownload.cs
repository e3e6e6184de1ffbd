/*
 * Downloads from an update site: the current manifest, the version list and any per-version
 * manifest are read into memory through CopyFrom with a 64 KB cap and a 20-second deadline, then
 * parsed and checked by UpdateRelease against the public key and channel. Fetch streams the
 * package into a randomly named temporary file while holding the object returned by
 * UpdateInstaller.Acquire for the directory. It verifies the package, puts it in place, and then
 * writes the raw manifest bytes and the site address beside it. UpdatePlan pairs a target version
 * with a restart flag.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BriveNix
{
    /// <summary>从更新站点读取清单、版本列表和安装包。</summary>
    internal sealed class UpdateDownload : IDisposable
    {
        readonly HttpClient client;
        readonly string publicKey;

        /// <summary>客户端本身不设超时，每次请求使用各自的显式期限。</summary>
        public UpdateDownload(string publicKey)
            : this(publicKey,
                new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false })
        {
        }

        /// <summary>主构造函数接收一个处理请求和回应的处理器。</summary>
        internal UpdateDownload(string publicKey, HttpMessageHandler handler)
        {
            this.publicKey = publicKey;
            // The default 100-second client timeout would cut off the five-minute package
            // download, so each request sets its own deadline inside CopyFrom instead.
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>更新地址必须是 HTTP 或 HTTPS，且不可携带用户信息、查询或片段。</summary>
        public static bool TrySite(string text, out Uri site)
        {
            // Null input becomes an empty string, which fails the absolute parse; when false is
            // returned, site may still hold a parsed URI, so callers must check the result.
            if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out site) ||
                (site.Scheme != Uri.UriSchemeHttp && site.Scheme != Uri.UriSchemeHttps) ||
                string.IsNullOrEmpty(site.Host) || site.UserInfo.Length != 0 ||
                site.Query.Length != 0 || site.Fragment.Length != 0)
            {
                return false;
            }
            if (!site.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
            {
                site = new Uri(site.AbsoluteUri + "/");
            }
            return true;
        }

        /// <summary>读取一个通道的当前清单；清单本身即是版本查询本身。</summary>
        public async Task<UpdateRelease> Check(Uri site, string channel, CancellationToken token)
        {
            using (var memory = new MemoryStream())
            {
                await CopyFrom(client, new Uri(site, "latest.json"), memory, 64 * 1024,
                    TimeSpan.FromSeconds(20), null, token).ConfigureAwait(false);
                return UpdateRelease.Read(memory.ToArray(), publicKey, channel);
            }
        }

        /// <summary>读取此通道发布过的完整版本清单。</summary>
        public async Task<Version[]> ListVersions(Uri site, string channel, CancellationToken token)
        {
            using (var memory = new MemoryStream())
            {
                await CopyFrom(client, new Uri(site, "versions.json"), memory, 64 * 1024,
                    TimeSpan.FromSeconds(20), null, token).ConfigureAwait(false);
                return UpdateRelease.ReadVersions(memory.ToArray(), publicKey, channel);
            }
        }

        /// <summary>按版本号读取任意历史清单。</summary>
        public async Task<UpdateRelease> ReadVersion(Uri site, Version version, string channel, CancellationToken token)
        {
            using (var memory = new MemoryStream())
            {
                await CopyFrom(client, new Uri(site, "versions/" + version.ToString(4) + ".json"),
                    memory, 64 * 1024, TimeSpan.FromSeconds(20), null, token).ConfigureAwait(false);
                return UpdateRelease.Read(memory.ToArray(), publicKey, channel);
            }
        }

        /// <summary>下载文件先进入更新器目录；只有包校验通过后才替换命名候选。</summary>
        public async Task Fetch(Uri site, UpdateRelease release, string directory,
            IProgress<int> progress, CancellationToken token)
        {
            Directory.CreateDirectory(directory);
            using (var guard = UpdateInstaller.Acquire(directory))
            {
                // CreateNew with a random name never overwrites an existing file, and keeping the
                // file in the same directory keeps the later Replace or Move on one volume.
                string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
                try
                {
                    using (var output = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 64 * 1024, true))
                    {
                        // The expected package size is the cap, so a longer body aborts and
                        // progress runs from 0 to 100 over the real package.
                        await CopyFrom(client, new Uri(site, "releases/" + release.FileName),
                            output, release.Bytes, TimeSpan.FromMinutes(5), progress, token).ConfigureAwait(false);
                    }
                    // A cancellation that arrives after the last read stops the work here, before
                    // verification and replacement.
                    token.ThrowIfCancellationRequested();
                    release.VerifyPackage(temporary);
                    string path = Path.Combine(directory, release.FileName);
                    string source = Path.Combine(directory, "source.txt");
                    // The old source address is removed before the swap, so a failure anywhere up
                    // to the last write leaves no source.txt beside a package it does not
                    // describe.
                    File.Delete(source);
                    // File.Replace needs an existing destination, so the first download moves the
                    // file instead.
                    if (File.Exists(path)) File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                    // 清单按原始字节写入，目录中保存的是逐字节副本而不是重新序列化的结果。
                    Workbench.WriteOutput(Path.Combine(directory, "latest.json"), p => File.WriteAllBytes(p, release.Manifest));
                    Workbench.WriteOutput(source, p => File.WriteAllText(p, site.AbsoluteUri));
                }
                finally
                {
                    // Any failure removes the temporary file; after a successful Replace or Move
                    // it no longer exists.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }

        /// <summary>响应头和正文共享一个截止时间。</summary>
        internal static async Task CopyFrom(HttpClient client, Uri uri, Stream destination,
            long maximum, TimeSpan deadline, IProgress<int> progress, CancellationToken token)
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // Because the linked token is passed to SendAsync and to every read and write, one
                // deadline bounds the whole transfer.
                cancel.CancelAfter(deadline);
                // 清单、包和版本索引都不能复用缓存中的旧回应。
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    { NoCache = true, NoStore = true };
                using (var response = await client.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                {
                    // Redirects are not followed, so a 3xx response throws here as well.
                    response.EnsureSuccessStatusCode();
                    long? length = response.Content.Headers.ContentLength;
                    // When Content-Length is absent the comparison is false, and only the running
                    // total in the loop enforces the cap.
                    if (length > maximum) throw new InvalidDataException("下载文件超过预期大小。");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (cancel.Token.Register(input.Dispose))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long total = 0;
                        int percent = -1;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) != 0)
                        {
                            total += read;
                            if (total > maximum) throw new InvalidDataException("下载文件超过预期大小。");
                            await destination.WriteAsync(buffer, 0, read, cancel.Token).ConfigureAwait(false);
                            // With a maximum of 200,000 and a total of 50,000 the value is 25; it
                            // is reported only when it changes and cannot exceed 100, since a
                            // larger total throws first.
                            int value = (int)(total * 100 / maximum);
                            if (progress != null && value != percent) progress.Report(value);
                            percent = value;
                        }
                        // A loop that ends after cancellation is raised as a cancellation rather
                        // than taken as a complete body.
                        cancel.Token.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        public void Dispose()
        {
            // HttpClient(handler) owns the handler, so the handler passed to the constructor is
            // disposed here too.
            client.Dispose();
        }
    }

    /// <summary>一次更新的目标版本以及是否需要重启。</summary>
    internal sealed class UpdatePlan
    {
        /// <summary>
        /// Set only through the constructor; the version is the target of the update.
        /// </summary>
        public Version Version { get; private set; }
        public bool Restart { get; private set; }

        public UpdatePlan(Version version, bool restart)
        {
            Version = version;
            Restart = restart;
        }
    }
}
