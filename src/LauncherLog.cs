/*
 * Appends timestamped single-line messages to a log file under the local application data folder,
 * swallowing every error so logging never throws to a caller.
 */
using System;
using System.IO;
using System.Text;
namespace PritaTia {
internal static class LauncherLog {
    private static readonly object Sync = new object();
    internal static void Write(string message) {
        try {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "4399NarutoLauncherGo");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "launcher.log");
            lock (Sync) {
                // The lock covers the size check, delete and append; a file over 2 MB is deleted
                // and restarted, and line breaks become spaces.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" +
                    message.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, new UTF8Encoding(false));
            }
        } catch { }
    }
}
}
