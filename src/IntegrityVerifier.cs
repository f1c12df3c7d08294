/*
 * Checks the running launcher against a JSON manifest in its own directory: the SHA-256 of the
 * executing assembly and of the bundled Flash.ocx, plus the assembly version, must all equal the
 * manifest entries. Any missing or oversized manifest, mismatch or exception returns false, with
 * detail holding a message for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace PritaTia {
internal static class IntegrityVerifier {
    internal static bool Verify(out string detail) {
        detail = "未找到完整性清单";
        try {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(directory, "launcher.integrity.json");
            // A missing manifest or one over 32 KB returns false with the initial message.
            if (!File.Exists(path) || new FileInfo(path).Length > 32 * 1024) return false;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> row = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            string expectedMain = MainForm.StringValue(row, "launcherSha256", "").Trim().ToUpperInvariant();
            string expectedFlash = MainForm.StringValue(row, "flashSha256", "").Trim().ToUpperInvariant();
            string expectedVersion = MainForm.StringValue(row, "version", "").Trim();
            string actualVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string actualMain = "";
            using (FileStream stream = File.OpenRead(Assembly.GetExecutingAssembly().Location)) using (SHA256 sha = SHA256.Create())
                actualMain = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            string flashPath = Path.Combine(directory, "Runtime", "Flash", "Flash.ocx");
            string actualFlash = "";
            // Without Flash.ocx the hash stays empty and cannot equal a 64-character expected
            // value.
            if (File.Exists(flashPath)) using (FileStream stream = File.OpenRead(flashPath)) using (SHA256 sha = SHA256.Create())
                actualFlash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            // Both manifest hashes must be full 64-character hex strings before any comparison
            // counts.
            bool ok = expectedMain.Length == 64 && expectedFlash.Length == 64 &&
                string.Equals(expectedMain, actualMain, StringComparison.Ordinal) &&
                string.Equals(expectedFlash, actualFlash, StringComparison.Ordinal) &&
                string.Equals(expectedVersion, actualVersion, StringComparison.Ordinal);
            detail = ok ? "主程序哈希与版本一致" : "主程序或版本与清单不一致";
            return ok;
        } catch (Exception exception) { detail = "检查失败：" + MainForm.VisibleError(exception); return false; }
    }
}
}
