/*
 * Installs a staged update package over the running executable. UpdateRelease turns a signed
 * envelope, a base64 payload plus an RSA SHA-256 signature, into either a release description or a
 * sorted version list. UpdateInstaller finds such a manifest in a staging folder next to the
 * executable. Launch copies the executable there as a runner and starts it with "--apply-update".
 * The runner waits for the old process to exit, takes the folder's exclusive lock, verifies the
 * package, swaps it in with a backup, probes and optionally restarts the new program, and restores
 * the backup on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace BriveNix {
  internal static class UpdateInstaller {
    /// <summary>
    /// Folder name created beside the executable; Apply also insists that its own folder carries
    /// this name.
    /// </summary>
    private const string StageName = ".obrovia-test-update";
    /// <summary>
    /// Apply returns 1 at once unless the running file has this name, so the copy made by Launch is
    /// the only path that installs.
    /// </summary>
    private const string RunnerName = "OBROVIA-Test-UpdateRunner.exe";
    private const string ResultName = "result.txt";
    /// <summary>
    /// Holds text that ReadStaged compares exactly when a source is passed; Apply deletes it after
    /// a successful install.
    /// </summary>
    public const string SourceName = "source.txt";

    public static string DirectoryFor(string executable) {
      return Path.Combine(Path.GetDirectoryName(executable), StageName);
    }

    /// <summary>
    /// Rejects a staging folder that is a reparse point and opens install.lock with FileShare.None,
    /// so a second Acquire on the same folder throws IOException while the returned stream is open;
    /// the caller owns the stream and must dispose it.
    /// </summary>
    public static FileStream Acquire(string directory) {
      if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) {
        throw new IOException("更新暂存目录必须是本地普通文件夹。");
      }
      return new FileStream(Path.Combine(directory, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Returns null when there is no manifest, when a requested source marker is missing, over 4096
    /// bytes or different, when the package file is absent, or when the version is not allowed; an
    /// oversized or badly signed manifest throws instead.
    /// </summary>
    public static UpdateRelease ReadStaged(string directory, string publicKey, string source = null, bool allowDowngrade = false) {
      string manifest = Path.Combine(directory, UpdateRelease.ManifestName);
      if (!File.Exists(manifest)) return null;
      if (source != null) {
        var marker = new FileInfo(Path.Combine(directory, SourceName));
        if (!marker.Exists || marker.Length > 4096 || File.ReadAllText(marker.FullName) != source) return null;
      }
      byte[] data;
      using (var stream = File.OpenRead(manifest)) {
        if (stream.Length > UpdateRelease.MaxManifestBytes) throw new InvalidDataException("暂存版本清单过大。");
        using (var memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
      }
      var release = UpdateRelease.Read(data, publicKey);
      bool allowed = release.Version != UpdateRelease.CurrentVersion &&
        (allowDowngrade || release.Version > UpdateRelease.CurrentVersion);
      return allowed && File.Exists(Path.Combine(directory, release.FileName)) ? release : null;
    }

    /// <summary>
    /// Returns "" when the result file is missing, 4096 bytes or larger, or unreadable; otherwise
    /// returns the stored text, rewriting an unprefixed version to its short label.
    /// </summary>
    public static string ReadResult(string directory) {
      var path = Path.Combine(directory, ResultName);
      try {
        if (File.Exists(path) && new FileInfo(path).Length < 4096) {
          var text = File.ReadAllText(path);
          if (text.StartsWith("已更新到 ", StringComparison.Ordinal) && text.EndsWith("。", StringComparison.Ordinal)) {
            var raw = text.Substring(5, text.Length - 6);
            if (raw.StartsWith("v", StringComparison.Ordinal)) return text;
            Version version;
            if (Version.TryParse(raw, out version)) return "已更新到 " + UpdateRelease.FormatVersionLabel(version) + "。";
          }
          return text;
        }
      } catch (IOException) {} catch (System.UnauthorizedAccessException) {}
      return "";
    }

    /// <summary>
    /// Holds the lock only while copying the runner and starting it, so the runner can take the
    /// lock after this process has exited.
    /// </summary>
    public static void Launch(string executable, UpdatePlan plan) {
      var directory = DirectoryFor(executable);
      using (Acquire(directory))
      using (var process = Process.GetCurrentProcess()) {
        var runner = Path.Combine(directory, RunnerName);
        Workbench.WriteOutput(runner, delegate(string path) { File.Copy(executable, path, true); });
        // Builds args[1] to args[5] for Apply: file name, process id, UTC start ticks, target
        // version and mode. The start time lets the runner tell this process from a later one that
        // reuses the same id.
        var arguments = "--apply-update \"" + Path.GetFileName(executable) + "\" " +
          process.Id.ToString(CultureInfo.InvariantCulture) + " " +
          process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + " " +
          plan.Version + " " + (plan.Restart ? "restart" : "exit");
        using (Process.Start(new ProcessStartInfo(runner, arguments) { UseShellExecute = false, CreateNoWindow = true })) {}
      }
    }

    /// <summary>
    /// Every malformed argument returns 1 before any file is touched. Because the runner is a copy
    /// of the old executable, CurrentVersion here is the installed version, and an expected version
    /// equal to it is refused.
    /// </summary>
    public static int Apply(string[] args) {
      var runnerPath = Application.ExecutablePath;
      var directory = Path.GetDirectoryName(runnerPath);
      var file = args[1];
      int pid;
      long startTicks;
      Version expected;
      if (!string.Equals(Path.GetFileName(runnerPath), RunnerName, StringComparison.OrdinalIgnoreCase) ||
          !string.Equals(Path.GetFileName(directory), StageName, StringComparison.OrdinalIgnoreCase) ||
          file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(file) != file ||
          !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
          !int.TryParse(args[2], out pid) || pid <= 0 || !long.TryParse(args[3], out startTicks) ||
          !Version.TryParse(args[4], out expected) || expected == UpdateRelease.CurrentVersion ||
          (args[5] != "exit" && args[5] != "restart")) return 1;

      // The target sits in the parent of the staging folder, which is where Launch took the
      // executable from.
      var target = Path.Combine(Path.GetDirectoryName(directory), file);
      var backup = Path.Combine(directory, "previous.exe");
      bool restart = args[5] == "restart";
      // moved is true only between the swap and a successful restart, so the catch knows to put
      // previous.exe back.
      bool moved = false;
      // Set only once the target is confirmed as the program that launched this runner; it gates
      // restarting after a failure.
      bool parentMatched = false;
      FileStream installLock = null;
      try {
        // Waiting comes before taking the lock, so the parent has exited and released the target
        // file before it is checked and replaced.
        WaitForParent(pid, startTicks, target);
        installLock = Acquire(directory);
        // The runner is a byte copy of the old executable, so a different hash means the target
        // changed after Launch.
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || !SameFile(runnerPath, target)) {
          throw new IOException("程序文件已发生变化，请重新检查更新。");
        }
        parentMatched = true;
        // Passes no source check and allows downgrade; the manifest version must still equal the
        // one named on the command line.
        var release = ReadStaged(directory, UpdateRelease.ReadPublicKey(), null, true);
        if (release == null || release.Version != expected) throw new InvalidDataException("暂存版本与待安装版本不一致。");
        var package = Path.Combine(directory, release.FileName);
        if ((File.GetAttributes(package) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新包必须是本地普通文件。");
        release.VerifyPackage(package);
        // Moves the verified package over the target and keeps the old program as previous.exe;
        // the package no longer exists in staging afterwards.
        File.Replace(package, target, backup);
        moved = true;
        // A failed or timed-out probe throws while moved is true, so the catch restores the old
        // program.
        Probe(target, expected);
        if (restart) StartMain(target);
        // If StartMain throws, moved is still true and the old version is restored and restarted;
        // once cleared, the new version stays.
        moved = false;
        Record(directory, "已更新到 v" + release.PublicVersion + "。");
        try { File.Delete(Path.Combine(directory, UpdateRelease.ManifestName)); File.Delete(Path.Combine(directory, SourceName)); }
        catch (IOException) {} catch (System.UnauthorizedAccessException) {}
        return 0;
      } catch (Exception error) {
        // mainRunning means the target holds a usable program: either it was never replaced or the
        // backup went back successfully.
        var message = "更新未完成：" + error.Message;
        bool mainRunning = !moved;
        if (moved) {
          try { File.Replace(backup, target, null); mainRunning = true; } catch (Exception restore) { message += " 还原失败：" + restore.Message; }
        }
        if (restart && parentMatched && mainRunning && File.Exists(target)) {
          try { StartMain(target); } catch (Exception) {}
        }
        // The result is written only while the lock is held, so a runner that never got the lock
        // leaves another run's result intact; clearing the field stops the finally block from
        // disposing twice.
        if (installLock != null) { Record(directory, message); installLock.Dispose(); installLock = null; }
        if (restart) MessageBox.Show(message, "工作台更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
      } finally { if (installLock != null) installLock.Dispose(); }
    }

    /// <summary>
    /// Exit code for the "--update-probe" run: 0 only when the argument matches this build's
    /// four-part version and the embedded public key is readable and non-empty.
    /// </summary>
    public static int ProbeVersion(string value) {
      try { return value == UpdateRelease.CurrentVersion.ToString(4) && UpdateRelease.ReadPublicKey().Length > 0 ? 0 : 1; }
      catch (InvalidDataException) { return 1; }
    }

    /// <summary>
    /// Returns without waiting when the id no longer exists or belongs to a process with another
    /// start time. For the matching process it requires the image path to equal the target and
    /// waits up to 45 seconds. An InvalidOperationException is ignored only if the process has
    /// exited.
    /// </summary>
    private static void WaitForParent(int pid, long expectedStart, string target) {
      Process parent;
      try { parent = Process.GetProcessById(pid); } catch (ArgumentException) { return; }
      using (parent) {
        try {
          if (parent.StartTime.ToUniversalTime().Ticks != expectedStart) return;
          if (!string.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("运行中的进程与待更新程序不匹配。");
          }
          if (!parent.WaitForExit(45000)) throw new IOException("工作台尚未退出。");
        } catch (InvalidOperationException) {
          if (!parent.HasExited) throw;
        }
      }
    }

    /// <summary>
    /// Compares the SHA-256 of both files' contents, using one hash object in turn for each file.
    /// </summary>
    private static bool SameFile(string first, string second) {
      using (var sha = SHA256.Create()) using (var left = File.OpenRead(first)) using (var right = File.OpenRead(second)) {
        return Convert.ToBase64String(sha.ComputeHash(left)) == Convert.ToBase64String(sha.ComputeHash(right));
      }
    }

    /// <summary>
    /// Allows 12 seconds, then kills the probe and waits up to 5 seconds more before throwing.
    /// </summary>
    private static void Probe(string executable, Version expected) {
      using (var probe = Process.Start(new ProcessStartInfo(executable, "--update-probe " + expected) { UseShellExecute = false, CreateNoWindow = true })) {
        if (!probe.WaitForExit(12000)) { probe.Kill(); probe.WaitForExit(5000); throw new IOException("新版本启动验证超时。"); }
        if (probe.ExitCode != 0) throw new IOException("新版本启动验证未通过。");
      }
    }

    /// <summary>
    /// Uses the executable's folder as the working directory, so relative paths resolve there as
    /// they would for a normal start.
    /// </summary>
    private static void StartMain(string executable) {
      var info = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) };
      using (Process.Start(info)) {}
    }

    /// <summary>
    /// IO and access errors are swallowed, so recording never changes Apply's outcome.
    /// </summary>
    private static void Record(string directory, string message) {
      try { Workbench.WriteOutput(Path.Combine(directory, ResultName), delegate(string path) { File.WriteAllText(path, message); }); }
      catch (IOException) {} catch (System.UnauthorizedAccessException) {}
    }
  }

  internal sealed class UpdateRelease {
    public const string Identifier = "com.obrovia.workbench.windows.test";
    public const string PackagePrefix = "OBROVIA-Workbench-Windows-v";
    public const string TestPackagePrefix = "OBROVIA-Workbench-Test-Windows-v";
    public const string ManifestName = "latest.json";
    public const string VersionsName = "versions.json";
    /// <summary>
    /// Also serves as the serializer's MaxJsonLength for both manifests and version lists.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxPackageBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Property names are lowercase to match the JSON keys that JavaScriptSerializer binds to.
    /// </summary>
    public sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    public sealed class Package {
      public string app { get; set; } public string version { get; set; } public string displayVersion { get; set; } public string channel { get; set; }
      public long bytes { get; set; } public string sha256 { get; set; } public string notes { get; set; }
    }
    public sealed class VersionCatalog {
      public string app { get; set; } public string channel { get; set; } public string[] versions { get; set; }
    }

    public static string FormatVersion(Version version) { return version.ToString(version.Revision == 0 ? 3 : 4); }
    public static string FormatPublicVersion(Version version) { return version.Major + "." + version.Minor; }
    public static string FormatVersionLabel(Version version) { return "v" + FormatPublicVersion(version); }
    /// <summary>
    /// Throws on invalid bytes; DecoderFallbackException derives from ArgumentException, so the
    /// readers report it as InvalidDataException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
    public static readonly string DisplayVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
    public static string DefaultSite {
      get {
        // Reads the embedded resource on every access and trims surrounding whitespace.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdateSite.txt"))
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
      }
    }
    public Version Version { get; private set; }
    public string PublicVersion { get; private set; }
    public string Channel { get; private set; }
    public string FileName { get; private set; }
    public long Bytes { get; private set; }
    public string Digest { get; private set; }
    public string Notes { get; private set; }
    /// <summary>
    /// Keeps the original signed envelope bytes as they were read.
    /// </summary>
    public byte[] Manifest { get; private set; }

    /// <summary>
    /// Applies the same size, envelope and signature checks as Read. The catalog must name this
    /// app, equal the expected channel, which must be stable or test, and list at most 512 entries.
    /// Entries come back distinct and sorted newest first.
    /// </summary>
    public static Version[] ReadVersions(byte[] data, string publicKey, string expectedChannel) {
      if (data.Length == 0 || data.Length > MaxManifestBytes) throw new InvalidDataException("版本列表大小无效。");
      try {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer {
          MaxJsonLength = MaxManifestBytes, RecursionLimit = 8
        };
        var envelope = serializer.Deserialize<Envelope>(Utf8.GetString(data));
        if (envelope == null || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature)) {
          throw new InvalidDataException("缺少版本列表签名。");
        }
        var payload = Convert.FromBase64String(envelope.payload);
        var signature = Convert.FromBase64String(envelope.signature);
        // Provider type 24 is PROV_RSA_AES, which supports SHA-256 signatures; the key is
        // ephemeral, so no key container is kept.
        var policy = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
        using (var verifier = new RSACryptoServiceProvider(policy)) {
          verifier.FromXmlString(publicKey);
          if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
            throw new InvalidDataException("版本列表签名不匹配。");
          }
        }
        var catalog = serializer.Deserialize<VersionCatalog>(Utf8.GetString(payload));
        if (catalog == null || catalog.app != Identifier || catalog.channel != expectedChannel || (expectedChannel != "stable" && expectedChannel != "test") || catalog.versions == null || catalog.versions.Length > 512) {
          throw new InvalidDataException("版本列表内容无效。");
        }
        var versions = new List<Version>();
        foreach (var raw in catalog.versions) {
          var text = raw ?? ""; Version version;
          // The form "vM.m" maps to M.m.0.0. Rebuilding the text rejects variants such as "v01.2"
          // or "v+1.2".
          if (text.StartsWith("v", StringComparison.Ordinal) && text.Split('.').Length == 2) {
            var parts = text.Substring(1).Split('.'); int major, minor;
            if (!int.TryParse(parts[0], out major) || !int.TryParse(parts[1], out minor) || major < 0 || minor < 0 || text != "v" + major + "." + minor)
            throw new InvalidDataException("版本列表包含无效版本号。");
            version = new Version(major, minor, 0, 0);
          }
          else if (!Version.TryParse(text, out version) || version.Build < 0 || version.Revision < 0 || text != version.ToString(4)) {
            throw new InvalidDataException("版本列表包含无效版本号。");
          }
          if (!versions.Contains(version)) versions.Add(version);
        }
        if (versions.Count != catalog.versions.Length) throw new InvalidDataException("版本列表包含重复版本号。");
        return versions.OrderByDescending(delegate(Version version) { return version; }).ToArray();
      } catch (ArgumentException error) {
        throw new InvalidDataException("无法读取版本列表。", error);
      } catch (FormatException error) {
        throw new InvalidDataException("版本列表格式无效。", error);
      } catch (InvalidOperationException error) {
        throw new InvalidDataException("版本列表结构无效。", error);
      } catch (CryptographicException error) {
        throw new InvalidDataException("无法验证版本列表签名。", error);
      }
    }

    /// <summary>
    /// A missing resource raises InvalidDataException, which ProbeVersion turns into exit code 1.
    /// </summary>
    public static string ReadPublicKey() {
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey.xml")) {
        if (stream == null) throw new InvalidDataException("程序缺少更新验签公钥。");
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
      }
    }

    /// <summary>
    /// Verifies the signature over the decoded payload bytes and only then trusts the fields. A
    /// missing channel defaults to expectedChannel, or "stable" if none is given. The result must
    /// be stable or test and match any expected channel. The version must be canonical four-part,
    /// bytes must be between 1 and 256 MiB, and sha256 must be 64 hex characters.
    /// </summary>
    public static UpdateRelease Read(byte[] data, string publicKey, string expectedChannel = null) {
      if (data.Length == 0 || data.Length > MaxManifestBytes) throw new InvalidDataException("版本清单大小无效。");
      try {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer {
          MaxJsonLength = MaxManifestBytes,
          RecursionLimit = 8
        };
        var envelope = serializer.Deserialize<Envelope>(Utf8.GetString(data));
        if (envelope == null || string.IsNullOrEmpty(envelope.payload) || string.IsNullOrEmpty(envelope.signature)) {
          throw new InvalidDataException("缺少版本清单或签名。");
        }
        var payload = Convert.FromBase64String(envelope.payload);
        var signature = Convert.FromBase64String(envelope.signature);
        var policy = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
        using (var verifier = new RSACryptoServiceProvider(policy)) {
          verifier.FromXmlString(publicKey);
          if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
            throw new InvalidDataException("版本清单签名不匹配。");
          }
        }
        var package = serializer.Deserialize<Package>(Utf8.GetString(payload));
        Version version;
        var channel = package == null ? null : package.channel;
        if (String.IsNullOrEmpty(channel)) channel = expectedChannel ?? "stable";
        if (package == null || package.app != Identifier || !Version.TryParse(package.version, out version) ||
            version.Build < 0 || version.Revision < 0 || package.version != version.ToString(4) ||
            package.bytes < 1 || package.bytes > MaxPackageBytes || !IsDigest(package.sha256) ||
            (channel != "stable" && channel != "test") ||
            (expectedChannel != null && channel != expectedChannel)) {
          throw new InvalidDataException("版本清单内容无效。");
        }
        var displayVersion = package.displayVersion;
        Version displayParsed;
        // displayVersion must be exactly two parts: "2.5" is checked as "2.5.0". With channel test
        // it yields FileName "OBROVIA-Workbench-Test-Windows-v2.5.exe".
        if (String.IsNullOrEmpty(displayVersion) || displayVersion.Split('.').Length != 2 ||
            !Version.TryParse(displayVersion + ".0", out displayParsed) ||
            displayParsed.Major < 0 || displayParsed.Minor < 0) {
          throw new InvalidDataException("发布版本号格式无效。");
        }
        return new UpdateRelease {
          Version = version,
          PublicVersion = displayVersion,
          Channel = channel,
          Bytes = package.bytes,
          Digest = package.sha256,
          FileName = (channel == "test" ? TestPackagePrefix : PackagePrefix) + displayVersion + ".exe",
          Notes = package.notes ?? "",
          Manifest = data
        };
      } catch (ArgumentException error) {
        throw new InvalidDataException("无法读取版本清单。", error);
      } catch (FormatException error) {
        throw new InvalidDataException("版本清单格式无效。", error);
      } catch (InvalidOperationException error) {
        throw new InvalidDataException("版本清单结构无效。", error);
      } catch (CryptographicException error) {
        throw new InvalidDataException("无法验证版本清单签名。", error);
      }
    }

    /// <summary>
    /// Checks the length first, so a wrong-sized file is never hashed. The hex digest is compared
    /// case-insensitively, and the file's version resource must then equal Version exactly.
    /// </summary>
    public void VerifyPackage(string path) {
      using (var output = File.OpenRead(path)) {
        if (output.Length != Bytes) throw new InvalidDataException("更新包大小不匹配。");
        using (var sha = SHA256.Create()) {
          var hash = BitConverter.ToString(sha.ComputeHash(output)).Replace("-", "");
          if (!string.Equals(hash, Digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包校验失败。");
        }
      }
      if (ReadFileVersion(path) != Version) throw new InvalidDataException("更新包版本与清单不一致。");
    }

    public static Version ReadFileVersion(string path) {
      var info = FileVersionInfo.GetVersionInfo(path);
      // Built from the Win32 file version resource, not from the assembly version.
      return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    private static bool IsDigest(string digest) {
      // Accepts exactly 64 hex digits in either case; null or any other length fails.
      if (digest == null || digest.Length != 64) return false;
      foreach (var value in digest) if (!Uri.IsHexDigit(value)) return false;
      return true;
    }
  }
}
