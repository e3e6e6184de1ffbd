/*
 * Checks signed update manifests. Payloads are signed here with the test private key into the form
 * UpdateRelease reads, a JSON object holding a base64 payload and a base64 RSA SHA-256 signature,
 * and are read back with the program's public key. Reads must refuse a changed payload, a channel
 * mismatch and a duplicated version. The last test runs UpdateDownload's check, list, read and
 * fetch steps in turn against the update site.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BriveNix.Tests
{
    public class UpdateReleaseTests
    {
        static readonly string PrivateKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/update-signing-key.xml"));

        static byte[] Envelope(string payload, bool tamper = false)
        {
            byte[] data = Encoding.UTF8.GetBytes(payload);
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PrivateKey); signature = rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256")); }
            // The signature covers the original bytes; with tamper the byte count is changed from
            // 10 to 11 afterwards, so the signature no longer matches what is sent.
            if (tamper) data = Encoding.UTF8.GetBytes(payload.Replace("\"bytes\":10", "\"bytes\":11"));
            return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(data) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        }

        const string Manifest = "{\"app\":\"com.obrovia.workbench.windows.test\",\"version\":\"1.1.0.0\",\"displayVersion\":\"1.1\",\"channel\":\"stable\",\"bytes\":10,\"sha256\":\"" + "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12" + "\"}";

        [Fact]
        public void SignedManifestIsReadAndTamperedOneRefused()
        {
            var release = UpdateRelease.Read(Envelope(Manifest), UpdateRelease.ReadPublicKey(), "stable");
            Assert.Equal(new Version(1, 1, 0, 0), release.Version);
            Assert.Equal("OBROVIA-Workbench-Windows-v1.1.exe", release.FileName);
            Assert.Throws<InvalidDataException>(() => UpdateRelease.Read(Envelope(Manifest, true), UpdateRelease.ReadPublicKey(), "stable"));
            // A valid manifest for the stable channel is refused when read for the test channel.
            Assert.Throws<InvalidDataException>(() => UpdateRelease.Read(Envelope(Manifest), UpdateRelease.ReadPublicKey(), "test"));
        }

        [Fact]
        public void VersionListIsSortedNewestFirstAndRejectsDuplicates()
        {
            string list = "{\"app\":\"com.obrovia.workbench.windows.test\",\"channel\":\"stable\",\"versions\":[\"1.0.0.0\",\"v1.2\",\"1.1.0.0\"]}";
            Assert.Equal(new[] { new Version(1, 2, 0, 0), new Version(1, 1, 0, 0), new Version(1, 0, 0, 0) },
                UpdateRelease.ReadVersions(Envelope(list), UpdateRelease.ReadPublicKey(), "stable"));
            Assert.Throws<InvalidDataException>(() => UpdateRelease.ReadVersions(Envelope(list.Replace("v1.2", "1.0.0.0")), UpdateRelease.ReadPublicKey(), "stable"));
        }
    
        // Against stubs/site.py, where .ci/run publishes a 1.1.0.0 build of the workbench.
        [Fact]
        public void NewerReleaseOnTheSiteIsFoundDownloadedAndVerified()
        {
            Uri site;
            Assert.True(UpdateDownload.TrySite(UpdateRelease.DefaultSite, out site));
            // A fresh GUID in the name keeps each run's download directory separate; the finally
            // deletes it with its contents.
            string directory = Path.Combine(Path.GetTempPath(), "brivenix-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var download = new UpdateDownload(UpdateRelease.ReadPublicKey()))
                {
                    // GetAwaiter().GetResult() blocks on each task and rethrows its exception
                    // directly rather than wrapped in an AggregateException.
                    UpdateRelease release = download.Check(site, "stable", System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    Assert.Equal(new Version(1, 1, 0, 0), release.Version);
                    // The administrator's version list, and the manifest of the version picked from it.
                    Assert.Contains(release.Version, download.ListVersions(site, "stable", System.Threading.CancellationToken.None).GetAwaiter().GetResult());
                    Assert.Equal(release.Bytes, download.ReadVersion(site, release.Version, "stable", System.Threading.CancellationToken.None).GetAwaiter().GetResult().Bytes);
                    download.Fetch(site, release, directory, null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    // The downloaded file, named by the release, must hold exactly the byte count
                    // the signed manifest states.
                    Assert.Equal(release.Bytes, new FileInfo(Path.Combine(directory, release.FileName)).Length);
                }
            }
            finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        }
    }
}
