/*
 * Starts the launcher. When the updater's apply mode handles the arguments, it exits at once.
 * Otherwise it deletes stale files and sets DPI, TLS 1.2 and visual styles. It then passes a chain
 * of gates (one running instance, a process scan, an integrity check, runtime setup), and any gate
 * that fails shows a message and ends startup. Only after all pass does it install a UI exception
 * handler and run the main form alongside a runtime monitor.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net;

namespace PritaTia {
internal static class Program {
  private static Mutex singleInstanceMutex;

  /// <summary>
  /// Deletes a fixed list of leftover files. Each path is resolved and removed only if it stays
  /// under the base-directory prefix. A failure is logged by exception type name, and the loop
  /// moves on to the next file.
  /// </summary>
  private static void CleanupObsoletePayloadArtifacts() {
    string root=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
    // Trimming and then re-appending the separator yields exactly one trailing separator, so the
    // prefix cannot match a sibling folder whose name starts the same.
    string root2=root.TrimEnd(Path.DirectorySeparatorChar);
    string prefix=root2+Path.DirectorySeparatorChar;
    string[] obsolete=new string[]{
      Path.Combine(root,"Assets","game.before-4399-20260901-143810.ico"),
      Path.Combine(root,"update-delete.txt")};
    foreach (string candidate in obsolete) {
      try {
        string full=Path.GetFullPath(candidate);
        if (full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) && File.Exists(full)) {
          File.Delete(full);
          LauncherLog.Write("Removed obsolete launcher payload: "+Path.GetFileName(full));
        }
      } catch (Exception ex) { LauncherLog.Write("Unable to remove obsolete launcher payload: "+ex.GetType().Name); }
    }
  }

  private static bool AcquireSingleInstance() {
    bool owner;
    // The Global name spans all sessions. If creating it is denied, the Local fallback limits
    // instances only within the current session.
    try { singleInstanceMutex=new Mutex(true,@"Global\4399NarutoPlayerLauncher.SingleInstance.Go13003",out owner); }
    catch (UnauthorizedAccessException) { singleInstanceMutex=new Mutex(true,@"Local\4399NarutoPlayerLauncher.SingleInstance.Go13003",out owner); }
    if (owner) return true;
    // A non-owner releases its handle and returns false; the owner keeps the mutex in the static
    // field until the process ends.
    singleInstanceMutex.Dispose(); singleInstanceMutex=null;
    MessageBox.Show("GalnoTec 已经在运行。\r\n同一台电脑只允许打开一个登录器。","GalnoTec",MessageBoxButtons.OK,MessageBoxIcon.Information);
    return false;
  }

  [STAThread]
  static void Main(string[] args) {
    if (LauncherUpdater.TryRunApplyMode(args)) return;
    CleanupObsoletePayloadArtifacts();
    DpiSupport.Enable();
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    if (!AcquireSingleInstance()) return;
    SecurityScanResult preStart=SecurityGuard.Scan(true);
    if (!preStart.Passed) {
      MessageBox.Show("检测到受限工具正在运行。请完全退出这些工具后再启动游戏。\r\n\r\n"+String.Join("\r\n",preStart.Findings.ToArray()),"GalnoTec 安全拦截",MessageBoxButtons.OK,MessageBoxIcon.Warning);
      return;
    }
    string integrityError=null;
    if (!IntegrityVerifier.Verify(out integrityError)) {
      MessageBox.Show("登录器完整性检查未通过，程序将停止启动。\r\n\r\n"+integrityError+"\r\n请重新解压完整的官方压缩包。","GalnoTec",MessageBoxButtons.OK,MessageBoxIcon.Error);
      return;
    }
    string runtimeError = null;
    if (!FlashRuntimeBootstrap.EnsureRuntimeReady(out runtimeError)) {
      MessageBox.Show("内置 Flash 初始化失败，程序将停止启动。\r\n\r\n"+runtimeError,"GalnoTec",MessageBoxButtons.OK,MessageBoxIcon.Error);
      return;
    }
    // CatchException sends UI-thread exceptions to the handler below instead of ending the
    // process, so the form keeps running after the message.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException += delegate(object sender,System.Threading.ThreadExceptionEventArgs e) { MessageBox.Show("登录器遇到异常：" + MainForm.VisibleError(e.Exception),"GalnoTec",MessageBoxButtons.OK,MessageBoxIcon.Error); };
    // The nested usings dispose the monitor before the form once Run returns.
    using (ReferenceMainForm form=new ReferenceMainForm())
    using (SecurityGuard.StartRuntimeMonitor(form))
      Application.Run(form);
  }
}
}
