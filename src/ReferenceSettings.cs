/*
 * Stores launcher preferences as JSON, and a separate zoom step as plain text.
 * ReferenceSettings.Load reads the JSON, resets any out-of-range field to its default and rebuilds
 * the recent-account list. It falls back to a fresh instance on any error. Save writes the whole
 * object back; RemoveAccount saves at once, while AddAccount only edits memory. SceneZoom keeps
 * one value from Steps in a file beside the executable, writing it to a temporary file first so
 * the target is only swapped in once the new text is fully written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PritaTia {
    internal sealed class ReferenceSettings {
        /// <summary>
        /// The fields are public because JavaScriptSerializer maps public members. Keys missing
        /// from the file keep these initializer defaults.
        /// </summary>
        public bool RememberAccount = true;
        public List<string> RecentAccounts = new List<string>();
        public string Quality = "Best";
        public string RenderMode = "Direct";
        public int ScalePercent = 100;
        public bool BackgroundEnergySaving = true;
        /// <summary>
        /// A width or height of 0 is what Load stores when the saved size is outside its allowed
        /// range.
        /// </summary>
        public int GameWindowWidth;
        public int GameWindowHeight;
        public int GameWindowDpi = 96;
        /// <summary>
        /// Creating the directory on every read lets callers write into the root without checking
        /// first. It does nothing if the directory already exists.
        /// </summary>
        internal static string RootDirectory {
            get {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoTec");
                Directory.CreateDirectory(root);
                return root;
            }
        }
        private static string FilePath { get { return Path.Combine(RootDirectory, "reference-settings.json"); } }
        internal static ReferenceSettings Load() {
            try {
                string path = FilePath;
                if (!File.Exists(path)) {
                    // The second folder is read only when the primary file is missing. Save always
                    // writes the primary path, so after one save the primary file wins.
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreTec", "reference-settings.json");
                }
                // Missing files and files over 32 KB give defaults instead of being parsed.
                if (!File.Exists(path) || new FileInfo(path).Length > 32 * 1024) { return new ReferenceSettings(); }
                ReferenceSettings value = new JavaScriptSerializer().Deserialize<ReferenceSettings>(File.ReadAllText(path, Encoding.UTF8));
                if (value == null) { return new ReferenceSettings(); }
                // Each setting is checked against its allowed set or range; for example
                // ScalePercent 110 becomes 100, width 500 becomes 0, and Dpi 1000 becomes 96.
                if (value.Quality != "Best" && value.Quality != "High" && value.Quality != "Low") { value.Quality = "Best"; }
                if (value.RenderMode != "Direct" && value.RenderMode != "GPU" && value.RenderMode != "Transparent") { value.RenderMode = "Direct"; }
                if (value.ScalePercent != 100 && value.ScalePercent != 125 && value.ScalePercent != 150) { value.ScalePercent = 100; }
                if (value.GameWindowWidth < 640 || value.GameWindowWidth > 8192) { value.GameWindowWidth = 0; }
                if (value.GameWindowHeight < 480 || value.GameWindowHeight > 8192) { value.GameWindowHeight = 0; }
                if (value.GameWindowDpi < 96 || value.GameWindowDpi > 768) { value.GameWindowDpi = 96; }
                List<string> accounts = new List<string>();
                // A null list is treated as empty. Entries are trimmed and kept only if 3 to 32
                // characters long and not already present (case-sensitive). At most the first 8
                // are kept, in file order.
                foreach (string item in value.RecentAccounts ?? new List<string>()) {
                    string account = (item ?? "").Trim();
                    if (account.Length >= 3 && account.Length <= 32 && !accounts.Contains(account) && accounts.Count < 8) { accounts.Add(account); }
                }
                value.RecentAccounts = accounts;
                return value;
            } catch { return new ReferenceSettings(); }
        }
        /// <summary>
        /// Moves the account to the front, or inserts it there, and trims the list to 8. For
        /// example, [a, b, c] plus " b " gives [b, a, c]. The length limits that Load applies are
        /// not checked here.
        /// </summary>
        internal void AddAccount(string account) {
            account = (account ?? "").Trim();
            RecentAccounts.Remove(account);
            RecentAccounts.Insert(0, account);
            while (RecentAccounts.Count > 8) { RecentAccounts.RemoveAt(RecentAccounts.Count - 1); }
        }
        internal void RemoveAccount(string account) {
            RecentAccounts.Remove((account ?? "").Trim());
            Save();
        }
        /// <summary>
        /// Writes UTF-8 without a BOM. Errors are swallowed, so a failed write leaves the previous
        /// file in place.
        /// </summary>
        internal void Save() {
            try {
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
            } catch { }
        }
    }

    internal static class SceneZoom {
        /// <summary>
        /// Only these percentages are accepted by Load, both from the file and for the previous
        /// value.
        /// </summary>
        internal static readonly int[] Steps = new int[] { 100, 125, 150, 175, 200 };
        private static string FilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-zoom.txt"); } }
        /// <summary>
        /// Returns the stored value if it parses and is in Steps. Otherwise it returns previous if
        /// that is in Steps, else 100. For example, a file holding 110 with previous 150 gives 150.
        /// </summary>
        internal static int Load(int previous) {
            try {
                int value;
                if (File.Exists(FilePath) && int.TryParse(File.ReadAllText(FilePath), out value) && Array.IndexOf(Steps, value) >= 0) { return value; }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return Array.IndexOf(Steps, previous) >= 0 ? previous : 100;
        }
        /// <summary>
        /// Returns false on I/O or permission errors; other exception types propagate. The finally
        /// block deletes the temporary file whenever Replace or Move did not consume it.
        /// </summary>
        internal static bool Save(int value) {
            string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (File.Exists(FilePath)) { File.Replace(temporary, FilePath, null); }
                else { File.Move(temporary, FilePath); }
                return true;
            } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally {
                try { if (File.Exists(temporary)) { File.Delete(temporary); } }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
