/*
 * Replaces the launcher's installed files in two stages. The running launcher first calls
 * CreateStagingDirectory, which prunes old folders and makes a unique one. ExtractAndValidate then
 * unpacks the archive into a "payload" subfolder under path, count, size and duplicate limits, and
 * checks the launcher's SHA-256. StartApply copies the running executable into the staging folder
 * and starts that copy with the apply switch, elevating when the install folder is not writable.
 * In that copy, TryRunApplyMode waits for the old process to exit. It backs up and overwrites
 * install files, applies the deletion manifest, rechecks the hash and restarts the launcher. On
 * any failure it restores the backups in reverse order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PritaTia {
    internal static class LauncherUpdater {
        /// <summary>
        /// This first argument marks helper mode; TryRunApplyMode compares it exactly and
        /// case-sensitively.
        /// </summary>
        private const string ApplySwitch = "--apply-update";
        /// <summary>
        /// This manifest sits at the payload root and lists relative paths to remove. It is itself
        /// never copied into the install folder.
        /// </summary>
        private const string DeleteManifestName = "update-delete.txt";
        /// <summary>
        /// This is a cap on the summed uncompressed sizes of file entries: 512 MiB, or 536,870,912
        /// bytes.
        /// </summary>
        private const long MaximumArchiveBytes = 512L * 1024 * 1024;

        internal static string CreateStagingDirectory() {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "4399NarutoLauncherGo", "updates");
            Directory.CreateDirectory(root);
            // Folders older than three days are pruned before the new one is made, so the new
            // folder is never a candidate.
            CleanupOldDirectories(root);
            // A UTC timestamp plus a GUID keeps names unique even for two calls within the same
            // second.
            string directory = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Returns the full payload path. A malformed hash throws before anything is written.
        /// </summary>
        internal static string ExtractAndValidate(string archivePath, string stagingDirectory, string expectedLauncherSha256) {
            ValidateSha256(expectedLauncherSha256);
            string payload = Path.GetFullPath(Path.Combine(stagingDirectory, "payload"));
            Directory.CreateDirectory(payload);
            // The trailing separator stops a sibling such as "payload2" from passing the
            // StartsWith check.
            string payloadPrefix = payload.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            long extracted = 0;
            int count = 0;
            var outputs = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (FileStream stream = File.OpenRead(archivePath))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // More than 4096 entries throws. Counting happens before empty names are
                    // skipped, so directory entries count too.
                    if (++count > 4096) throw new InvalidDataException("更新包文件数量异常。");
                    string relative = (entry.FullName ?? "").Replace('/', Path.DirectorySeparatorChar);
                    if (relative.Length == 0) continue;
                    // GetFullPath resolves "..", so an entry such as "../x.dll" lands outside the
                    // prefix and throws.
                    string destination = Path.GetFullPath(Path.Combine(payload, relative));
                    if (!destination.StartsWith(payloadPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包包含非法路径。");
                    // The comparison ignores case, so "A.dll" and "a.dll" count as the same
                    // output.
                    if (!outputs.Add(destination)) throw new InvalidDataException("更新包包含重复文件。");
                    // A name ending in a separator is a directory entry: it is created and adds
                    // nothing to the size total.
                    if (relative.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    // The entry's declared uncompressed length is added and checked before any
                    // bytes are written.
                    extracted += entry.Length;
                    if (extracted > MaximumArchiveBytes) throw new InvalidDataException("更新包解压后大小异常。");
                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
            }
            // The new launcher must sit at the payload root under the same file name as the
            // running assembly.
            string launcherName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            string staged = Path.Combine(payload, launcherName);
            if (!File.Exists(staged)) throw new InvalidDataException("更新包缺少登录器主程序。");
            if (!string.Equals(ComputeSha256(staged), expectedLauncherSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包内登录器校验失败。");
            return payload;
        }

        internal static void StartApply(string payloadDirectory, string expectedLauncherSha256) {
            ValidateSha256(expectedLauncherSha256);
            string currentExe = Assembly.GetExecutingAssembly().Location;
            string installDirectory = Path.GetDirectoryName(currentExe);
            // The staging folder is the parent of "payload", matching the layout
            // ExtractAndValidate creates.
            string stagingDirectory = Directory.GetParent(payloadDirectory).FullName;
            string updaterExe = Path.Combine(stagingDirectory, "4399LauncherUpdater.exe");
            // The helper runs from this copy, leaving every install file, including the launcher
            // itself, free to be overwritten.
            CopyWithRetry(currentExe, updaterExe, true);
            // The order must match TryRunApplyMode's args[1] to args[5]: process id, payload,
            // install folder, hash and launcher name. The hash has already been validated as hex,
            // so it goes unquoted.
            string arguments = string.Join(" ", new string[] {
                ApplySwitch,
                Process.GetCurrentProcess().Id.ToString(),
                Quote(payloadDirectory),
                Quote(installDirectory),
                expectedLauncherSha256,
                Quote(Path.GetFileName(currentExe))
            });
            ProcessStartInfo start = new ProcessStartInfo(updaterExe, arguments) { UseShellExecute = true, WorkingDirectory = stagingDirectory };
            // The "runas" verb asks for elevation and needs UseShellExecute set to true.
            if (!CanWriteTo(installDirectory)) start.Verb = "runas";
            if (Process.Start(start) == null) throw new InvalidOperationException("无法启动自动更新程序。");
        }

        /// <summary>
        /// Returns false for a normal start. Once the first argument is the switch it returns true
        /// even after a failure, so the caller can tell that helper mode ran.
        /// </summary>
        internal static bool TryRunApplyMode(string[] args) {
            if (args == null || args.Length == 0 || !string.Equals(args[0], ApplySwitch, StringComparison.Ordinal)) return false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Six arguments are required: the switch plus five values.
                if (args.Length != 6) throw new InvalidDataException("自动更新参数无效。");
                int parentId;
                if (!int.TryParse(args[1], out parentId) || parentId <= 0) throw new InvalidDataException("自动更新进程参数无效。");
                ApplyUpdate(parentId, args[2], args[3], args[4], args[5]);
            } catch (Exception error) {
                // Errors are only reported here; the restore has already been attempted inside
                // ApplyUpdate.
                MessageBox.Show("登录器自动更新失败，原文件已尽力恢复。\r\n\r\n" + SafeMessage(error), "GalnoTec 自动更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }

        private static void ApplyUpdate(int parentId, string payloadDirectory, string installDirectory, string expectedSha256, string launcherName) {
            ValidateSha256(expectedSha256);
            payloadDirectory = Path.GetFullPath(payloadDirectory);
            installDirectory = Path.GetFullPath(installDirectory);
            if (!Directory.Exists(payloadDirectory) || !Directory.Exists(installDirectory)) throw new DirectoryNotFoundException("更新目录不存在。");
            // A drive root is refused. For example, "C:\" trimmed to "C:" equals its own trimmed
            // root.
            if (string.Equals(installDirectory.TrimEnd(Path.DirectorySeparatorChar), Path.GetPathRoot(installDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("禁止更新磁盘根目录。");
            // Only the file-name part is kept, so directory parts in the argument are ignored.
            launcherName = Path.GetFileName(launcherName);
            if (string.IsNullOrEmpty(launcherName)) throw new InvalidDataException("登录器文件名无效。");
            try {
                // GetProcessById throws ArgumentException when the process is already gone, which
                // counts as exited. A live process gets 60,000 ms to exit.
                Process parent = Process.GetProcessById(parentId);
                if (!parent.WaitForExit(60000)) throw new TimeoutException("等待旧登录器退出超时。");
            } catch (ArgumentException) {
            }

            string stagingDirectory = Directory.GetParent(payloadDirectory).FullName;
            string rollback = Path.Combine(stagingDirectory, "rollback");
            Directory.CreateDirectory(rollback);
            // The manifest is read and validated before any install file changes, so a bad
            // manifest aborts with nothing touched.
            var deleteTargets = ReadDeletionTargets(payloadDirectory, installDirectory, launcherName);
            var files = new System.Collections.Generic.List<string>();
            foreach (string file in Directory.GetFiles(payloadDirectory, "*", SearchOption.AllDirectories)) {
                string relative = GetRelativePath(payloadDirectory, file);
                if (!string.Equals(relative, DeleteManifestName, StringComparison.OrdinalIgnoreCase)) files.Add(relative);
            }
            // The launcher sorts last and the rest sort case-insensitively; for example "b.dll",
            // "Launcher.exe", "a.dll" becomes a, b, Launcher. The launcher is therefore
            // overwritten only after every other copy has succeeded.
            files.Sort(delegate(string left, string right) {
                bool leftLauncher = string.Equals(left, launcherName, StringComparison.OrdinalIgnoreCase);
                bool rightLauncher = string.Equals(right, launcherName, StringComparison.OrdinalIgnoreCase);
                if (leftLauncher != rightLauncher) return leftLauncher ? 1 : -1;
                return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            });
            // replaced and backedUp record completed copies and deletions for the rollback.
            // hadOriginal tells the rollback whether to restore a file or remove it.
            var backedUp = new System.Collections.Generic.List<string>();
            var replaced = new System.Collections.Generic.List<string>();
            var hadOriginal = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (string relative in files) {
                    string source = SafeCombine(payloadDirectory, relative);
                    string destination = SafeCombine(installDirectory, relative);
                    string destinationDirectory = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);
                    // An existing file is copied into the rollback folder before it is
                    // overwritten.
                    if (File.Exists(destination)) {
                        hadOriginal.Add(relative);
                        string backup = SafeCombine(rollback, relative);
                        string backupDirectory = Path.GetDirectoryName(backup);
                        if (!string.IsNullOrEmpty(backupDirectory)) Directory.CreateDirectory(backupDirectory);
                        CopyWithRetry(destination, backup, true);
                    }
                    CopyWithRetry(source, destination, true);
                    // A path is recorded only after its copy returns.
                    replaced.Add(relative);
                }
                foreach (string relative in deleteTargets) {
                    string destination = SafeCombine(installDirectory, relative);
                    // Manifest entries that are not installed are skipped and not recorded.
                    if (!File.Exists(destination)) continue;
                    string backup = SafeCombine(rollback, relative);
                    string backupDirectory = Path.GetDirectoryName(backup);
                    if (!string.IsNullOrEmpty(backupDirectory)) Directory.CreateDirectory(backupDirectory);
                    CopyWithRetry(destination, backup, true);
                    File.Delete(destination);
                    backedUp.Add(relative);
                }
                // The installed launcher's hash is checked again, because the copy step could have
                // written something else.
                string updatedLauncher = SafeCombine(installDirectory, launcherName);
                if (!string.Equals(ComputeSha256(updatedLauncher), expectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新后的登录器校验失败。");
                Process restarted = Process.Start(new ProcessStartInfo(updatedLauncher) { UseShellExecute = true, WorkingDirectory = installDirectory });
                if (restarted == null) throw new InvalidOperationException("更新完成，但无法重新启动登录器。");
            } catch {
                for (int index = backedUp.Count - 1; index >= 0; index--) {
                    string relative = backedUp[index];
                    try { CopyWithRetry(SafeCombine(rollback, relative), SafeCombine(installDirectory, relative), true); } catch {}
                }
                for (int index = replaced.Count - 1; index >= 0; index--) {
                    string relative = replaced[index];
                    string destination = SafeCombine(installDirectory, relative);
                    try {
                        if (hadOriginal.Contains(relative)) CopyWithRetry(SafeCombine(rollback, relative), destination, true);
                        else if (File.Exists(destination)) File.Delete(destination);
                    } catch {}
                }
                throw;
            }
        }

        /// <summary>
        /// With no manifest the list is empty. A file over 128 lines throws, counting blank and "#"
        /// comment lines, which are otherwise skipped.
        /// </summary>
        private static System.Collections.Generic.List<string> ReadDeletionTargets(string payloadDirectory, string installDirectory, string launcherName) {
            var targets = new System.Collections.Generic.List<string>();
            string manifest = Path.Combine(payloadDirectory, DeleteManifestName);
            if (!File.Exists(manifest)) return targets;
            string[] lines = File.ReadAllLines(manifest);
            if (lines.Length > 128) throw new InvalidDataException("更新删除清单数量异常。");
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines) {
                string relative = (raw ?? "").Trim().Replace('/', Path.DirectorySeparatorChar);
                if (relative.Length == 0 || relative.StartsWith("#", StringComparison.Ordinal)) continue;
                if (relative.Length > 240 || Path.IsPathRooted(relative)) throw new InvalidDataException("更新删除清单包含非法路径。");
                // The result is discarded; the call only throws when the path would leave the
                // install folder.
                SafeCombine(installDirectory, relative);
                // Only an exact, case-insensitive match with the launcher's name is refused.
                if (string.Equals(relative, launcherName, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新删除清单不能删除登录器主程序。");
                // Repeated entries are dropped without error.
                if (!seen.Add(relative)) continue;
                // A path both shipped in the payload and listed for deletion throws.
                if (File.Exists(SafeCombine(payloadDirectory, relative))) throw new InvalidDataException("更新包不能同时覆盖和删除同一文件。");
                targets.Add(relative);
            }
            return targets;
        }

        /// <summary>
        /// The result must lie strictly below the root. An empty relative path resolves to the root
        /// itself, lacks the separator prefix and throws.
        /// </summary>
        private static string SafeCombine(string root, string relative) {
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string rootPrefix = rootFull + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(root, relative));
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件路径越界。");
            return fullPath;
        }

        /// <summary>
        /// For example, root "C:\s\payload" and path "C:\s\payload\data\a.dll" give "data\a.dll".
        /// </summary>
        private static string GetRelativePath(string root, string path) {
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string rootPrefix = rootFull + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件路径越界。");
            return fullPath.Substring(rootPrefix.Length);
        }

        /// <summary>
        /// Up to 30 attempts with a 250 ms pause after each failure, about 7.5 seconds in all. Only
        /// I/O and access errors are retried, and the last one becomes the inner exception.
        /// </summary>
        private static void CopyWithRetry(string source, string target, bool overwrite) {
            Exception last = null;
            for (int attempt = 0; attempt < 30; attempt++) {
                try { File.Copy(source, target, overwrite); return; }
                catch (IOException error) { last = error; }
                catch (UnauthorizedAccessException error) { last = error; }
                Thread.Sleep(250);
            }
            throw new IOException("更新文件被占用或无法写入。", last);
        }

        /// <summary>
        /// Writes and deletes a one-byte probe file with a random name. Any failure means not
        /// writable, and a leftover probe is removed when possible.
        /// </summary>
        private static bool CanWriteTo(string directory) {
            string probe = Path.Combine(directory, ".4399-update-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllBytes(probe, new byte[] { 1 }); File.Delete(probe); return true; }
            catch { try { if (File.Exists(probe)) File.Delete(probe); } catch {} return false; }
        }

        /// <summary>
        /// Produces uppercase hex without dashes; callers compare it ignoring case.
        /// </summary>
        private static string ComputeSha256(string path) {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Requires exactly 64 hex digits, either case; null throws too.
        /// </summary>
        private static void ValidateSha256(string value) {
            if (value == null || value.Length != 64) throw new InvalidDataException("更新校验值无效。");
            foreach (char c in value) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("更新校验值无效。");
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes inner quotes; null becomes "".
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// A null exception or a blank message falls back to a fixed text.
        /// </summary>
        private static string SafeMessage(Exception error) {
            string message = error == null ? "未知错误" : error.Message;
            return string.IsNullOrWhiteSpace(message) ? "未知错误" : message;
        }

        /// <summary>
        /// Deletes subfolders whose UTC creation time is more than three days old. Failures are
        /// ignored, both for each folder and for listing.
        /// </summary>
        private static void CleanupOldDirectories(string root) {
            try {
                foreach (string directory in Directory.GetDirectories(root)) {
                    try { if (Directory.GetCreationTimeUtc(directory) < DateTime.UtcNow.AddDays(-3)) Directory.Delete(directory, true); }
                    catch {}
                }
            } catch {}
        }
    }
}
