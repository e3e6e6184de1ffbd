/*
 * Collects accepted image or PDF files from picked paths, runs one cancellable batch at a time on
 * a worker thread, and writes outputs through temporary files. Scan expands folders into a sorted,
 * de-duplicated list, skipping links and earlier run folders. Each BatchItem keeps FileStamps of
 * its source and output. Replace copies an output over its source only while both stamps still
 * match, then deletes the output and, if it is empty, the run folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BriveNix {
    internal sealed class BatchItem {
        public string Source, Destination, Message;
        public FileStamp Before, After;
        public Size InputSize, OutputSize;
        public BatchPlace Place;
        public bool InPlace; public int Pages;
        /// <summary>
        /// Only items written in place into a local run folder with a recorded output stamp
        /// qualify; Replace clears InPlace on failure, which drops the row from later passes.
        /// </summary>
        public bool CanReplace { get { return InPlace && Place == BatchPlace.Written && After != null; } }
    }
    internal sealed class FileStamp {
        public readonly long Length; private readonly DateTime written;
        /// <summary>
        /// A file counts as unchanged only while its length and its UTC last-write time both equal
        /// the values captured here.
        /// </summary>
        private FileStamp(FileInfo info) { Length = info.Length; written = info.LastWriteTimeUtc; }
        public static FileStamp Read(string path) { return new FileStamp(new FileInfo(path)); }
        public bool Matches(string path) { var info = new FileInfo(path); return info.Exists && info.Length == Length && info.LastWriteTimeUtc == written; }
    }
    internal sealed class ImportList {
        public readonly List<string> Paths = new List<string>();
        public int Skipped;
    }
    internal static class BatchFiles {
        private static readonly Guid DownloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr accessToken, out IntPtr path);

        public static string Downloads() {
            IntPtr pointer = IntPtr.Zero;
            try {
                // If the call fails or returns an empty string, the user-profile Downloads folder
                // is used; the string the shell allocated is freed in finally either way.
                if (SHGetKnownFolderPath(DownloadsId, 0x00004000, IntPtr.Zero, out pointer) == 0) {
                    string value = Marshal.PtrToStringUni(pointer);
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            finally { if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer); }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        public static bool Accepts(string path, bool pdf) {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return pdf ? extension == ".pdf" : (extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp");
        }

        public static ImportList Scan(string[] inputs, bool pdf) {
            var result = new ImportList();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string input in inputs) {
                // Anything that is not a folder is treated as a picked file, so a missing or
                // unsupported one counts as skipped.
                if (!Directory.Exists(input)) { TryAdd(input, pdf, true, found, result); continue; }
                var stack = new Stack<string>();
                stack.Push(input);
                int first = result.Paths.Count;
                while (stack.Count > 0) {
                    string directory = stack.Pop();
                    try {
                        string full = Path.GetFullPath(directory);
                        // Comparing full paths stops a folder from being walked twice, and reparse
                        // points are not followed.
                        if (!visited.Add(full)) continue;
                        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
                        foreach (string path in Directory.GetFiles(full).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) TryAdd(path, pdf, false, found, result);
                        // Pushing in descending order makes the stack pop in ascending name order;
                        // earlier run folders are left out so their outputs are not imported
                        // again.
                        foreach (string child in Directory.GetDirectories(full).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)) {
                            if (!IsRunFolder(Path.GetFileName(child))) stack.Push(child);
                        }
                    }
                    catch (IOException) { result.Skipped++; }
                    catch (UnauthorizedAccessException) { result.Skipped++; }
                }
                // A picked folder that added no new file also counts as one skip.
                if (result.Paths.Count == first) result.Skipped++;
            }
            return result;
        }

        private static bool IsRunFolder(string name) {
            if (!name.StartsWith("图片处理-", StringComparison.Ordinal)) return false;
            string value = name.Substring("图片处理-".Length);
            // Strips the " (n)" that UniquePath appends on a name clash, so numbered run folders
            // are recognised too.
            int suffix = value.IndexOf(" (", StringComparison.Ordinal);
            if (suffix >= 0) value = value.Substring(0, suffix);
            return DateTime.TryParseExact(value, "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        private static void TryAdd(string path, bool pdf, bool explicitPath, HashSet<string> found, ImportList result) {
            if (Accepts(path, pdf) && File.Exists(path)) {
                string full = Path.GetFullPath(path);
                if (found.Add(full)) result.Paths.Add(full);
            }
            else if (explicitPath) result.Skipped++;
        }

        public static string CreateImageFolder(string root) {
            string name = "图片处理-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            return Directory.CreateDirectory(BatchOutput.UniquePath(root, name, "")).FullName;
        }

        public static void DeleteEmptyRunFolder(BatchReport report) {
            if (!report.OwnsOutputFolder || !Directory.Exists(report.Directory)) return;
            try {
                // A non-recursive delete throws on a folder that still holds files, so only an
                // empty run folder is removed; those errors are swallowed.
                if ((File.GetAttributes(report.Directory) & FileAttributes.ReparsePoint) == 0) Directory.Delete(report.Directory, false);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static int Replace(BatchReport report, CancellationToken token) {
            if (!report.OwnsOutputFolder) throw new InvalidOperationException("请从本次图片任务的结果页替换原图。");
            int count = 0;
            foreach (var item in report.Items.Where(row => row.CanReplace).ToArray()) {
                if (token.IsCancellationRequested) break;
                try { ReplaceOne(report.Directory, item); count++; }
                catch (Exception error) { item.InPlace = false; item.Message = (item.Place == BatchPlace.Replaced ? "原图已替换，输出副本未清理：" : "替换未完成，保留输出副本：") + error.Message; if (item.Place == BatchPlace.Replaced) count++; }
            }
            DeleteEmptyRunFolder(report);
            return count;
        }

        private static void ReplaceOne(string directory, BatchItem item) {
            // Refuses outputs outside the run folder, and any source or output whose stamp has
            // changed or that is a link.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(item.Destination)), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase)) throw new IOException("输出副本不在本次任务目录中。");
            if (!item.Before.Matches(item.Source) || (File.GetAttributes(item.Source) & FileAttributes.ReparsePoint) != 0) throw new IOException("原文件已变化或是链接。");
            if (!item.After.Matches(item.Destination) || (File.GetAttributes(item.Destination) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("输出副本已变化或是链接。");
            // The copy is placed beside the source so File.Replace swaps files on one volume, and
            // the output stays intact until the swap succeeds.
            string temp = Path.Combine(Path.GetDirectoryName(item.Source), ".obrovia-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.Copy(item.Destination, temp, false);
                if (!item.Before.Matches(item.Source) || !item.After.Matches(item.Destination)) throw new IOException("原文件或输出副本已变化。");
                File.Replace(temp, item.Source, null);
                // Place is set before the output is deleted, so a later failure is reported as a
                // replaced original with a leftover copy.
                item.Place = BatchPlace.Replaced;
                item.Message = "已替换原图";
                if (!item.After.Matches(item.Destination)) throw new IOException("输出副本已变化。");
                File.Delete(item.Destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal sealed class BatchJob {
        private CancellationTokenSource active;

        public bool Busy { get { return active != null; } }

        public async Task<BatchReport> Run(Func<CancellationToken, BatchReport> work) {
            // Allows only one batch at a time; the token source is published before the worker
            // starts so Cancel can reach it.
            if (active != null) throw new InvalidOperationException("已有批量任务正在运行。");
            using (var source = new CancellationTokenSource()) {
                active = source;
                // Any exception or report from the work comes back through the await, and active
                // is cleared before the source is disposed.
                try { return await Task.Run(() => work(source.Token)); }
                finally { active = null; }
            }
        }

        public void Cancel() { if (active != null) active.Cancel(); }
    }
    internal sealed class BatchReport {
        public int Files;
        public bool Cancelled;
        public string Directory;
        public bool OwnsOutputFolder;
        public readonly List<string> Errors = new List<string>();
        public readonly List<BatchItem> Items = new List<BatchItem>();
    }
    internal static class BatchOutput {
        public static string UniquePath(string directory, string name, string extension) {
            int number = 1;
            while (true) {
                // Tries name, then "name (2)", "name (3)" and so on until no file or folder has
                // that path, so a clash with a.png gives a (2).png.
                string suffix = number == 1 ? name : name + " (" + number + ")";
                string path = Path.Combine(directory, suffix + extension);
                if (!File.Exists(path) && !Directory.Exists(path)) return path;
                number++;
            }
        }

        public static void Write(string path, Action<Stream> writer, CancellationToken token) {
            // A unique temp name beside the target keeps a partial write away from the final name,
            // and CreateNew never overwrites.
            string temp = Path.Combine(Path.GetDirectoryName(path), ".obrovia-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) writer(stream);
                // A cancelled write is never moved into place, and the finally deletes the temp
                // file; File.Move fails if path already exists.
                token.ThrowIfCancellationRequested();
                File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
