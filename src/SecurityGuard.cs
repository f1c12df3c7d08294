/*
 * Checks the launcher's own process, and other processes in its session, for debuggers, profilers,
 * injected modules and running tools named in the block lists, collecting one message per hit.
 * Scan runs these checks under a lock and removes duplicate messages; Passed is true only when
 * none remain. StartRuntimeMonitor repeats the scan every 12 seconds on a timer thread. On the
 * first failing scan it posts a warning box and Application.Exit to the owner form's UI thread.
 * Names are compared after NormalizeIdentity reduces them to lowercase letters and digits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed class SecurityScanResult {
        internal readonly List<string> Findings = new List<string>();
        internal bool Passed { get { return Findings.Count == 0; } }
    }

    internal static class SecurityGuard {
        /// <summary>
        /// Ensures a timer tick and a direct call never run a scan at the same time.
        /// </summary>
        private static readonly object ScanLock = new object();
        /// <summary>
        /// Compared whole against normalized process names, so entries are written without
        /// punctuation. For example, "cheatengine-x86_64" normalizes to "cheatenginex8664".
        /// </summary>
        internal static readonly HashSet<string> ExactBlockedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cheatengine", "cheatenginex8664", "cheatenginei386", "cheatengineportable", "ceserver", "speedhack",
            "x64dbg", "x32dbg", "ollydbg", "windbg", "dnspy", "dnspyex", "ida", "ida64", "idag", "idag64", "ghidra",
            "processhacker", "systeminformer", "extremeinjector", "artmoney", "squalr", "scanmem", "gameconqueror", "reclass", "reclassnet",
            "frida", "fridaserver", "httpdebugger", "fiddler", "wireshark", "charles", "mitmproxy", "wemod", "cosmos",
            "megadumper", "scylla", "scyllahide", "lordpe", "procexp", "procmon", "tcpview", "wpe", "wpe13", "wpepro", "wpelite", "wpecn", "wpaspy", "ffdec", "jpexs", "ilspy", "de4dot", "burp", "burpsuite", "apimonitor", "httpanalyzer", "hxd"
        };
        /// <summary>
        /// Searched as substrings of normalized main-window titles.
        /// </summary>
        internal static readonly string[] StrongIdentityMarkers = new string[] {
            "cheatengine","memoryscanner","memoryeditor","speedhack","artmoney","gameconqueror","extremeinjector","processhacker","systeminformer","reclassnet","fridaserver","x64dbg","x32dbg","ollydbg","dnspy","httpdebugger","wireshark","charlesproxy","mitmproxy","scyllahide","megadumper","scanmem","squalr","wemod","winsockpacketeditor","wpepro","wpaspy","jpexs","burpsuite","apimonitor","httpanalyzer"
        };
        /// <summary>
        /// Processes whose titles show arbitrary page or document text are skipped by the title
        /// check, so a browser tab mentioning a tool name is not reported. The exact-name check
        /// still runs on them first.
        /// </summary>
        private static readonly HashSet<string> WindowTitleContentHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore", "explorer", "applicationframehost",
            "code", "devenv", "notepad", "notepadplusplus", "wordpad", "winword", "excel", "powerpnt", "acrord32", "sumatrapdf",
            "qq", "wechat", "steam", "discord", "telegram"
        };
        /// <summary>
        /// Matched as prefixes of normalized loaded-module file names; for example,
        /// "EasyHook64.dll" becomes "easyhook64".
        /// </summary>
        internal static readonly string[] SuspiciousModuleMarkers = new string[] {
            "speedhack", "vehdebug", "frida", "easyhook32", "easyhook64", "easyload32", "easyload64", "wpaspy", "wpelibrary", "cheatengine", "dbk64", "dbk32"
        };

        internal static SecurityScanResult Scan(bool forceDeepScan) {
            lock (ScanLock) {
                SecurityScanResult result = new SecurityScanResult();
                if (Debugger.IsAttached) { result.Findings.Add("检测到调试器附加到登录器。请关闭后重试。"); }
                if (string.Equals(Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING"), "1", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING"), "1", StringComparison.OrdinalIgnoreCase)) { result.Findings.Add("检测到 CLR Profiler 注入环境。请关闭后重试。"); }
                ScanCurrentModuleNames(result);
                ScanRunningToolNamesAndWindows(result);
                // Distinct keeps the first occurrence of each message, compared
                // case-insensitively, in the original order.
                List<string> distinct = result.Findings.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                result.Findings.Clear();
                result.Findings.AddRange(distinct);
                return result;
            }
        }

        internal static IDisposable StartRuntimeMonitor(Form owner) {
            return new RuntimeSecurityMonitor(owner);
        }

        /// <summary>
        /// scanning and stopped are int flags changed with Interlocked, because Tick runs on
        /// thread-pool threads.
        /// </summary>
        private sealed class RuntimeSecurityMonitor : IDisposable {
            private readonly Form owner; private readonly System.Threading.Timer timer; private int scanning; private int stopped;
            internal RuntimeSecurityMonitor(Form ownerValue) {
                owner = ownerValue;
                // The first tick fires 12 seconds after creation, then every 12 seconds.
                timer = new System.Threading.Timer(Tick, null, TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(12));
            }
            private void Tick(object state) {
                // Skips a tick when the previous one is still scanning or the monitor has stopped.
                if (Interlocked.CompareExchange(ref scanning, 1, 0) != 0 || Volatile.Read(ref stopped) != 0) { return; }
                try {
                    SecurityScanResult result = SecurityGuard.Scan(false);
                    // The Exchange lets only the first failing tick go on to warn; later ticks, or
                    // a prior Dispose, find stopped already 1 and return.
                    if (result.Passed || Interlocked.Exchange(ref stopped, 1) != 0) { return; }
                    try {
                        // MessageBox and Application.Exit are posted to the form's UI thread. If
                        // posting throws, the process exits immediately with code 10.
                        owner.BeginInvoke((MethodInvoker)delegate {
                            MessageBox.Show("检测到受限工具正在运行。请完全退出这些工具后再启动游戏。\r\n\r\n" + string.Join("\r\n", result.Findings.ToArray()), "GalnoTec 安全拦截", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            Application.Exit();
                        });
                    } catch { Environment.Exit(10); }
                } finally { Interlocked.Exchange(ref scanning, 0); }
            }
            /// <summary>
            /// Setting stopped before disposing the timer stops a tick already in progress from
            /// posting its warning.
            /// </summary>
            public void Dispose() { Interlocked.Exchange(ref stopped, 1); timer.Dispose(); }
        }

        private static void ScanRunningToolNamesAndWindows(SecurityScanResult result) {
            int selfPid = Process.GetCurrentProcess().Id;
            // If the session id cannot be read, it stays at -1 and the session filter is disabled.
            int selfSession = -1;
            try { selfSession = Process.GetCurrentProcess().SessionId; } catch { }
            foreach (Process process in Process.GetProcesses()) {
                try {
                    if (process.Id == selfPid || (selfSession >= 0 && process.SessionId != selfSession)) { continue; }
                    string name = process.ProcessName ?? "";
                    string identity = NormalizeIdentity(Path.GetFileNameWithoutExtension(name));
                    // continue ensures each process adds at most one finding.
                    if (ExactBlockedNames.Contains(identity)) { result.Findings.Add(string.Format("检测到受限工具进程：{0} (PID {1})", name, process.Id)); continue; }
                    if (WindowTitleContentHosts.Contains(identity)) { continue; }
                    // A process without a window has an empty title, which matches no marker.
                    string window = NormalizeIdentity(process.MainWindowTitle ?? "");
                    string marker;
                    if (ContainsMarker(window, StrongIdentityMarkers, out marker)) { result.Findings.Add(string.Format("检测到受限工具窗口：{0} (特征 {1}, PID {2})", name, marker, process.Id)); }
                } catch { }
                finally { process.Dispose(); }
            }
        }

        private static void ScanCurrentModuleNames(SecurityScanResult result) {
            try {
                using (Process current = Process.GetCurrentProcess()) {
                    foreach (ProcessModule module in current.Modules) {
                        string fileName = module.ModuleName ?? "";
                        string marker;
                        // An exception from the module list ends this scan but keeps the findings
                        // added so far.
                        if (ContainsPrefixMarker(NormalizeIdentity(Path.GetFileNameWithoutExtension(fileName)), SuspiciousModuleMarkers, out marker)) { result.Findings.Add("检测到可疑注入模块：" + fileName); }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Returns the first candidate, in array order, that occurs anywhere in value, ignoring
        /// case.
        /// </summary>
        private static bool ContainsMarker(string value, IEnumerable<string> candidates, out string marker) {
            foreach (string candidate in candidates) {
                if (value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0) { marker = candidate; return true; }
            }
            marker = ""; return false;
        }

        private static bool ContainsPrefixMarker(string value, IEnumerable<string> candidates, out string marker) {
            foreach (string candidate in candidates) {
                if (value.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)) { marker = candidate; return true; }
            }
            marker = ""; return false;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased. For example, "x64_dbg" becomes "x64dbg", and
        /// null or whitespace becomes "". char.IsLetterOrDigit also keeps non-ASCII letters.
        /// </summary>
        internal static string NormalizeIdentity(string value) {
            if (string.IsNullOrWhiteSpace(value)) { return ""; }
            StringBuilder normalized = new StringBuilder(value.Length);
            foreach (char character in value) { if (char.IsLetterOrDigit(character)) { normalized.Append(char.ToLowerInvariant(character)); } }
            return normalized.ToString();
        }
    }
}
