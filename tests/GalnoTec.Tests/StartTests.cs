/*
 * Runs the built launcher and its updater as real processes against throwaway copies of the
 * launcher folder. Startup is checked through the log the child writes under a data folder passed
 * as XDG_DATA_HOME. Integrity is checked through a probe created in a separate AppDomain rooted at
 * the copy. Updating is checked by running apply mode on a folder that Stage fills and ApplyUpdate
 * then processes, with message boxes answered and collected by the Ui helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using PritaTia;
using Xunit;

namespace GalnoTec.Tests {
    /// <summary>Runs IntegrityVerifier inside a launcher folder, as the start does there.</summary>
    public sealed class IntegrityProbe : MarshalByRefObject {
        /// <summary>
        /// Called across the AppDomain boundary through a proxy, it joins the result and its detail
        /// into one string such as "False 未找到完整性清单".
        /// </summary>
        public string Verify() { string detail; return IntegrityVerifier.Verify(out detail) + " " + detail; }
    }

    public sealed class StartTests {
        /// <summary>
        /// Each test gets its own copy with relative paths kept, so changing files never touches
        /// the build output.
        /// </summary>
        private static string CopyLauncher() {
            string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Ui.LauncherFolder, "*", SearchOption.AllDirectories)) {
                string target = Path.Combine(folder, file.Substring(Ui.LauncherFolder.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        /// <summary>
        /// The new domain's base is the copied folder, so the verifier checks the copy rather than
        /// the test's own files.
        /// </summary>
        private static string VerifyIn(string folder) {
            // The probe is loaded from the launcher folder too, so GalnoTec.exe resolves there.
            string probeAssembly = Path.Combine(folder, Path.GetFileName(typeof(IntegrityProbe).Assembly.Location));
            if (!File.Exists(probeAssembly)) File.Copy(typeof(IntegrityProbe).Assembly.Location, probeAssembly);
            // With shadow copying off, assemblies load from their own paths in the folder.
            AppDomain domain = AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = folder, ShadowCopyFiles = "false" });
            try {
                IntegrityProbe probe = (IntegrityProbe)domain.CreateInstanceAndUnwrap(typeof(IntegrityProbe).Assembly.FullName, typeof(IntegrityProbe).FullName);
                return probe.Verify();
            } finally { AppDomain.Unload(domain); }
        }

        /// <summary>
        /// Uppercase hex with no separators, the form the update tests pass as the expected hash.
        /// </summary>
        private static string Sha256(string path) {
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        [Fact]
        public void StartRemovesObsoleteFilesPassesTheChecksAndStopsAtTheFlashRuntime() {
            // data becomes the child's XDG_DATA_HOME, so its log is written inside the copy.
            string folder = CopyLauncher(), data = Path.Combine(folder, "data");
            // A leftover update-delete.txt in the install folder is removed at startup and logged
            // by name.
            File.WriteAllText(Path.Combine(folder, "update-delete.txt"), "left over");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "GalnoTec.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            string log = Path.Combine(data, "4399NarutoLauncherGo", "launcher.log");
            using (Process launcher = Process.Start(start)) {
                try {
                    // Polls for up to 60 seconds until the log shows the Flash failure or the
                    // launcher exits. Flash cannot load here, so a launcher that is still running
                    // is killed.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    while (!(File.Exists(log) && File.ReadAllText(log).Contains("flash-regfree-failed")) && DateTime.UtcNow < deadline && !launcher.HasExited) System.Threading.Thread.Sleep(100);
                } finally { if (!launcher.HasExited) launcher.Kill(); }
            }
            string text = File.ReadAllText(log);
            Assert.Contains("Removed obsolete launcher payload: update-delete.txt", text);
            // The Flash check runs only after the restricted-tool scan and the integrity check pass.
            Assert.Contains("flash-regfree-failed", text);
            Assert.False(File.Exists(Path.Combine(folder, "update-delete.txt")));
        }

        [Fact]
        public void IntegrityCheckFailsOnAChangedLauncherOrFlashControl() {
            string folder = CopyLauncher();
            // An untouched copy passes. One byte appended to the Flash control, or to the exe
            // below, gives the same mismatch detail.
            Assert.StartsWith("True", VerifyIn(folder));
            File.AppendAllText(Path.Combine(folder, "Runtime", "Flash", "Flash.ocx"), "x");
            Assert.Equal("False 主程序或版本与清单不一致", VerifyIn(folder));
            folder = CopyLauncher();
            using (FileStream exe = new FileStream(Path.Combine(folder, "GalnoTec.exe"), FileMode.Append)) exe.WriteByte(0);
            Assert.Equal("False 主程序或版本与清单不一致", VerifyIn(folder));
            folder = CopyLauncher();
            // Without the manifest, the check fails with its own detail rather than the mismatch
            // one.
            File.Delete(Path.Combine(folder, "launcher.integrity.json"));
            Assert.Equal("False 未找到完整性清单", VerifyIn(folder));
        }

        /// <summary>
        /// Returns the PID of a process that has already exited, so apply mode does not wait on a
        /// live launcher.
        /// </summary>
        private static int ExitedProcessId() {
            using (Process done = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { done.WaitForExit(); return done.Id; }
        }

        /// <summary>An install folder and a staged update for it, as StartApply leaves them.</summary>
        private static void Stage(out string install, out string payload) {
            // Only old.txt is listed for deletion, since the # line is not a path. keep.txt is
            // neither replaced nor listed, so a correct apply leaves it and removes old.txt.
            string root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            install = Path.Combine(root, "install"); payload = Path.Combine(root, "staging", "payload");
            Directory.CreateDirectory(install); Directory.CreateDirectory(payload);
            File.WriteAllText(Path.Combine(install, "GalnoTec.exe"), "old launcher");
            File.WriteAllText(Path.Combine(install, "old.txt"), "old");
            File.WriteAllText(Path.Combine(install, "keep.txt"), "kept");
            // The payload launcher is the real built exe, so the restart after apply has something
            // to start.
            File.Copy(Path.Combine(Ui.LauncherFolder, "GalnoTec.exe"), Path.Combine(payload, "GalnoTec.exe"));
            File.WriteAllText(Path.Combine(payload, "new.txt"), "new");
            File.WriteAllText(Path.Combine(payload, "update-delete.txt"), "# removed files\nold.txt\n");
        }

        /// <summary>
        /// Apply mode takes, in order: the flag, a PID to wait for, the payload folder, the install
        /// folder, the expected SHA-256 and the launcher's file name. Every message box is answered
        /// OK and its text is collected.
        /// </summary>
        private static List<string> ApplyUpdate(string install, string payload, string sha256) {
            List<string> messages = new List<string>();
            Ui.Run(async delegate {
                Ui.AnswerMessage(DialogResult.OK, messages);
                Assert.True(LauncherUpdater.TryRunApplyMode(new[] { "--apply-update", ExitedProcessId().ToString(), payload, install, sha256, "GalnoTec.exe" }));
                await Task.Delay(100);
            });
            // The updated launcher was started from the install folder; it is not needed here.
            Process.Start("pkill", "-f \"" + install + "\"").WaitForExit();
            return messages;
        }

        [Fact]
        public void ApplyModeReplacesDeletesAndRestartsTheLauncher() {
            string install, payload;
            Stage(out install, out payload);
            // The expected hash is the payload exe's own, so the check after installing passes and
            // no message is shown.
            string sha256 = Sha256(Path.Combine(payload, "GalnoTec.exe"));
            Assert.Empty(ApplyUpdate(install, payload, sha256));
            Assert.Equal(sha256, Sha256(Path.Combine(install, "GalnoTec.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(install, "old.txt")));
            Assert.False(File.Exists(Path.Combine(install, "update-delete.txt")));
        }

        [Fact]
        public void ApplyModeRollsBackWhenTheInstalledLauncherFailsItsHash() {
            string install, payload;
            Stage(out install, out payload);
            // A 64-character hash that does not match the payload exe makes the installed launcher
            // fail its check. Every change is rolled back: the old exe and old.txt return and
            // new.txt is gone.
            List<string> messages = ApplyUpdate(install, payload, new string('A', 64));
            Assert.Contains("更新后的登录器校验失败", messages.Single());
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(install, "GalnoTec.exe")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "old.txt")));
            Assert.False(File.Exists(Path.Combine(install, "new.txt")));
        }

        [Fact]
        public void ApplyModeRefusesADeletionListThatReachesOutsideTheInstallFolder() {
            string install, payload;
            Stage(out install, out payload);
            // A deletion entry that climbs out of the install folder fails the whole update,
            // leaving the old launcher and no new files.
            File.WriteAllText(Path.Combine(payload, "update-delete.txt"), "../outside.txt\n");
            List<string> messages = ApplyUpdate(install, payload, Sha256(Path.Combine(payload, "GalnoTec.exe")));
            Assert.Contains("登录器自动更新失败", messages.Single());
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(install, "GalnoTec.exe")));
            Assert.False(File.Exists(Path.Combine(install, "new.txt")));
        }

        /// <summary>
        /// Each entry holds its own name as text, except GalnoTec.exe, which holds "new launcher"
        /// so that its hash is known in advance.
        /// </summary>
        private static string Archive(params string[] entries) {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry == "GalnoTec.exe" ? "new launcher" : entry);
            return path;
        }

        /// <summary>
        /// Returns the InvalidDataException message, or null when extraction succeeds; other
        /// exception types propagate.
        /// </summary>
        private static string ExtractError(string archive, string sha256) {
            try { LauncherUpdater.ExtractAndValidate(archive, LauncherUpdater.CreateStagingDirectory(), sha256); return null; }
            catch (InvalidDataException error) { return error.Message; }
        }

        [Fact]
        public void UpdateArchiveIsRefusedForEscapingPathsDuplicatesAndAWrongLauncher() {
            string launcherHash;
            // The hash is uppercase here and passed lowercased below, so extraction compares
            // hashes without regard to case.
            using (SHA256 sha = SHA256.Create()) launcherHash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("new launcher"))).Replace("-", "");
            string staging = LauncherUpdater.CreateStagingDirectory();
            string payload = LauncherUpdater.ExtractAndValidate(Archive("GalnoTec.exe", "data/a.txt"), staging, launcherHash.ToLowerInvariant());
            Assert.Equal("data/a.txt", File.ReadAllText(Path.Combine(payload, "data", "a.txt")));
            Assert.Equal("更新包包含非法路径。", ExtractError(Archive("GalnoTec.exe", "../evil.txt"), launcherHash));
            Assert.Equal("更新包包含重复文件。", ExtractError(Archive("GalnoTec.exe", "a.txt", "A.TXT"), launcherHash));
            Assert.Equal("更新包缺少登录器主程序。", ExtractError(Archive("other.exe"), launcherHash));
            // A hash that differs from the launcher entry's gives the launcher check failure.
            Assert.Equal("更新包内登录器校验失败。", ExtractError(Archive("GalnoTec.exe"), new string('0', 64)));
        }

        [Fact]
        public void RestrictedToolStartedLaterClosesTheLauncher() {
            string tool = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "wireshark");
            Directory.CreateDirectory(Path.GetDirectoryName(tool));
            File.Copy("/bin/sleep", tool);
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            List<string> messages = new List<string>();
            // This class has no shared fixture, so the servers are created for this test alone and
            // disposed after it.
            using (Servers servers = new Servers()) {
                Ui.Run(async delegate {
                    ReferenceMainForm form = await Ui.OpenLauncher();
                    // The scan passes before the tool starts, so the closing can only come from
                    // the runtime monitor.
                    Assert.True(SecurityGuard.Scan(true).Passed);
                    using (Process running = Process.Start(tool, "60"))
                    using (SecurityGuard.StartRuntimeMonitor(form)) {
                        Ui.AnswerMessage(DialogResult.OK, messages);
                        // The monitor must close the launcher within 30 seconds of the tool
                        // appearing; the monitor is disposed when the using block ends.
                        try { await Ui.Until(() => form.IsDisposed, "the monitor to close the launcher", 30); }
                        finally { running.Kill(); }
                    }
                }, 60);
            }
            Assert.Contains("wireshark", messages.Single());
        }
    }
}
