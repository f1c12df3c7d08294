/*
 * Checks the launcher's input rules by giving each one an accepted value and then near misses that
 * must throw InvalidDataException, fall back to a default, or miss in a cache. File-backed rules
 * run against their real files. The shared settings file is saved and restored around its test,
 * the zoom file is deleted afterwards, and each cache test uses a fresh temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PritaTia;
using Xunit;

namespace GalnoTec.Tests {
    /// <summary>The launcher's rules, each where it can fail.</summary>
    public sealed class RuleTests {
        private const string Token = "0123456789abcdef0123";

        [Fact]
        public void LaunchIdentityRefusesForeignAddressesAndShortTickets() {
            // Port 13001, a three-letter username and no characterId parse. The character id comes
            // back as "0", and with no assetToken the asset token equals the launch token.
            LaunchIdentity identity = LaunchIdentity.FromUrl("http://127.0.0.1:13001/?username=abc&launchToken=" + Token);
            Assert.Equal(Token, identity.AssetToken);
            Assert.Equal("0", identity.CharacterId);
            foreach (string url in new[] {
                "http://127.0.0.1:13002/?username=abc&launchToken=" + Token,
                "ftp://127.0.0.1:13001/?username=abc&launchToken=" + Token,
                "http://localhost:13001/?username=abc&launchToken=" + Token,
                "http://127.0.0.1:13001/?username=ab&launchToken=" + Token,
                "http://127.0.0.1:13001/?username=abc&launchToken=short",
                "http://127.0.0.1:13001/?username=abc&launchToken=" + Token + "&assetToken=short" })
                Assert.Throws<InvalidDataException>(() => LaunchIdentity.FromUrl(url));
        }

        private static Dictionary<string, object> Runtime(string movie = "http://127.0.0.1:13001/game/Main.swf", string host = "127.0.0.1", int port = 13003) {
            return new Dictionary<string, object> { { "nativeMovieUrl", movie }, { "nativeAssetBaseUrl", "http://127.0.0.1:13001/game/" }, { "advertiseHost", host }, { "nativeGamePort", port } };
        }

        [Fact]
        public void LaunchDescriptorPointsAtTheProxyAndRefusesForeignSources() {
            // The username is percent-encoded UTF-8 with %20 for the space, and the title
            // assertion shows it decoded.
            LaunchIdentity identity = LaunchIdentity.FromUrl("http://127.0.0.1:13001/?username=%E9%B8%A3%E4%BA%BA%20x&characterId=7&launchToken=" + Token);
            // The last argument is a proxy base: the movie and baseUrl keep their game/ path but
            // move from port 13001 to the proxy's 50000. Without it, as in the call below, the
            // movie stays on 13001.
            LaunchDescriptor launch = LaunchDescriptor.Build(new LauncherConfig(), Runtime(), identity, "High", "http://127.0.0.1:50000/");
            Assert.Equal("http://127.0.0.1:50000/game/Main.swf", launch.Movie);
            // FlashVars values are form-encoded with lowercase hex escapes, so ":" and "/" become
            // %3a and %2f and the space in the username becomes +.
            Assert.Contains("baseUrl=http%3a%2f%2f127.0.0.1%3a50000%2fgame%2f", launch.FlashVars);
            Assert.Contains("password=launch%3a" + Token, launch.FlashVars);
            Assert.Contains("userName=%e9%b8%a3%e4%ba%ba+x", launch.FlashVars);
            Assert.Equal("GalnoTec - 鸣人 x", launch.Title);
            Assert.Equal("http://127.0.0.1:13001/game/Main.swf", LaunchDescriptor.Build(new LauncherConfig(), Runtime(), identity, "High").Movie);
            // Refused: a movie on another port, another swf name, an unparsable URL, a host given
            // as a name or in IPv4-mapped IPv6 form, and a game port equal to the site's 13001.
            foreach (Dictionary<string, object> runtime in new[] {
                Runtime("http://127.0.0.1:13002/game/Main.swf"), Runtime("http://127.0.0.1:13001/game/Other.swf"),
                Runtime("not a url"), Runtime(host: "localhost"), Runtime(host: "::ffff:127.0.0.1"), Runtime(port: 13001) })
                Assert.Throws<InvalidDataException>(() => LaunchDescriptor.Build(new LauncherConfig(), runtime, identity, "Best", null));
        }

        [Fact]
        public void LauncherConfigTakesOnlyAValidServerName() {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Assert.Equal("本地服 · 木叶村", LauncherConfig.Load(folder).ServerName);
            // The name is trimmed, while SiteBaseUrl from the file is ignored and stays on
            // loopback port 13005.
            File.WriteAllText(Path.Combine(folder, "launcher.json"), "{\"ServerName\":\"  二区 · 砂隐村 \",\"SiteBaseUrl\":\"http://localhost:1/\"}");
            LauncherConfig config = LauncherConfig.Load(folder);
            Assert.Equal("二区 · 砂隐村", config.ServerName);
            Assert.Equal("http://127.0.0.1:13005/", config.SiteBaseUrl);
            // 41 characters is too long, so the default name is used; malformed JSON below also
            // falls back instead of throwing.
            File.WriteAllText(Path.Combine(folder, "launcher.json"), "{\"ServerName\":\"" + new string('x', 41) + "\"}");
            Assert.Equal("本地服 · 木叶村", LauncherConfig.Load(folder).ServerName);
            File.WriteAllText(Path.Combine(folder, "launcher.json"), "{not json");
            Assert.Equal("本地服 · 木叶村", LauncherConfig.Load(folder).ServerName);
        }

        [Fact]
        public void ReferenceSettingsClampOutOfRangeValuesAndTheRecentList() {
            // The settings file is shared, so its contents are kept and put back, or the file
            // deleted, in the finally.
            string path = Path.Combine(ReferenceSettings.RootDirectory, "reference-settings.json");
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try {
                // Ultra quality becomes Best, scale 175 becomes 100, width 500 becomes 0 and DPI
                // 1000 becomes 96, while GPU and height 700 are kept.
                File.WriteAllText(path, "{\"Quality\":\"Ultra\",\"RenderMode\":\"GPU\",\"ScalePercent\":175,\"GameWindowWidth\":500,\"GameWindowHeight\":700,\"GameWindowDpi\":1000," +
                    "\"RecentAccounts\":[\" abc \",\"abc\",\"ab\",\"a1a\",\"a2a\",\"a3a\",\"a4a\",\"a5a\",\"a6a\",\"a7a\",\"a8a\"]}");
                ReferenceSettings settings = ReferenceSettings.Load();
                Assert.Equal("Best", settings.Quality);
                Assert.Equal("GPU", settings.RenderMode);
                Assert.Equal(100, settings.ScalePercent);
                Assert.Equal(0, settings.GameWindowWidth);
                Assert.Equal(700, settings.GameWindowHeight);
                Assert.Equal(96, settings.GameWindowDpi);
                // Entries are trimmed, the duplicate abc and the too-short ab are dropped, and the
                // rest are cut to eight, so a8a is lost.
                Assert.Equal(new[] { "abc", "a1a", "a2a", "a3a", "a4a", "a5a", "a6a", "a7a" }, settings.RecentAccounts);
                // A name already listed moves to the front instead of being added again, so the
                // count stays 8.
                settings.AddAccount("a5a");
                Assert.Equal("a5a", settings.RecentAccounts[0]);
                Assert.Equal(8, settings.RecentAccounts.Count);
                File.WriteAllText(path, "{broken");
                Assert.Equal("Best", ReferenceSettings.Load().Quality);
            } finally { if (saved != null) File.WriteAllText(path, saved); else File.Delete(path); }
        }

        [Fact]
        public void SceneZoomKeepsOnlyItsStepsAndSavesAtomically() {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-zoom.txt");
            try {
                File.WriteAllText(path, "130");
                // 130 is not a zoom step, so the file is ignored and the fallback 150 is returned.
                // A fallback of 130 is no step either, so that call gives 100.
                Assert.Equal(150, SceneZoom.Load(150));
                Assert.Equal(100, SceneZoom.Load(130));
                // Save returns true, Load then reads 175 over its fallback, and no
                // game-zoom.txt.*.tmp file may remain.
                Assert.True(SceneZoom.Save(175));
                Assert.Equal(175, SceneZoom.Load(100));
                Assert.Empty(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "game-zoom.txt.*.tmp"));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void CredentialVaultStoresReadsAndRemovesByTrimmedAccount() {
            string account = Ui.NewAccount();
            // Store trims the account, so the padded name and the bare one reach the same entry.
            CredentialVault.Store(" " + account + " ", "p@ss");
            Assert.Equal("p@ss", CredentialVault.Read(account));
            // An empty password leaves the stored one in place; after Remove, Read gives an empty
            // string rather than null.
            CredentialVault.Store(account, "");
            Assert.Equal("p@ss", CredentialVault.Read(account));
            CredentialVault.Remove(account);
            Assert.Equal("", CredentialVault.Read(account));
        }

        private static ProtectedAssetCache.Record Record(string text) {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            return new ProtectedAssetCache.Record { ContentType = "text/plain", Payload = payload, ETag = ProtectedAssetCache.ContentETag(payload, "text/plain") };
        }

        [Fact]
        public void ProtectedAssetCacheMissesOnTamperForeignKeysAndWrongETags() {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            ProtectedAssetCache cache = new ProtectedAssetCache(new Uri("http://127.0.0.1:13001/"), root);
            cache.Write("a.txt", Record("alpha"));
            cache.Write("b.txt", Record("beta"));
            // gamma's payload under other's ETag: Write does not throw, but Read misses, and only
            // two files exist below, so this entry was never stored.
            ProtectedAssetCache.Record wrong = Record("gamma"); wrong.ETag = Record("other").ETag;
            cache.Write("c.txt", wrong);
            Assert.Null(cache.Read("c.txt"));
            Assert.Equal("alpha", Encoding.UTF8.GetString(cache.Read("a.txt").Payload));
            // Another origin never sees these entries.
            Assert.Null(new ProtectedAssetCache(new Uri("http://127.0.0.1:13002/"), root).Read("a.txt"));
            // Whichever file belongs to a.txt, after this swap one file holds the other key's
            // entry and the other holds a flipped bit, so both reads miss.
            string[] files = Directory.GetFiles(root, "*.cache").OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            byte[] first = File.ReadAllBytes(files[0]), second = File.ReadAllBytes(files[1]);
            // An entry copied under another key misses, and so does a changed byte.
            File.WriteAllBytes(files[0], second);
            second[second.Length - 5] ^= 1;
            File.WriteAllBytes(files[1], second);
            Assert.Null(cache.Read("a.txt"));
            Assert.Null(cache.Read("b.txt"));
            File.WriteAllBytes(files[0], first);
        }

        [Fact]
        public void ProtectedAssetCacheKeepsToItsLimitAndClears() {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A 100-byte limit is below the size of one stored entry, so the write is dropped.
            ProtectedAssetCache small = new ProtectedAssetCache(new Uri("http://127.0.0.1:13001/"), root, 100);
            small.Write("a.txt", Record("alpha"));
            Assert.Null(small.Read("a.txt"));
            ProtectedAssetCache cache = new ProtectedAssetCache(new Uri("http://127.0.0.1:13001/"), root, 5000);
            long one = 0;
            for (int index = 0; index < 3; index++) {
                cache.Write(index + ".txt", Record(new string('x', 1000)));
                if (one == 0) one = new FileInfo(Directory.GetFiles(root, "*.cache")[0]).Length;
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(Directory.GetFiles(root, "*.cache").Sum(f => new FileInfo(f).Length) <= 5000);
            Assert.NotNull(cache.Read("2.txt"));
            // The first entry must be gone only when three overflow: if each file were 1,800
            // bytes, 5,400 exceeds 5000 and 0.txt is evicted while the newest, 2.txt, stays.
            if (3 * one > 5000) Assert.Null(cache.Read("0.txt"));
            int failed;
            Assert.Equal(Directory.GetFiles(root, "*.cache").Length, cache.Clear(out failed));
            Assert.Equal(0, failed);
            Assert.Null(cache.Read("2.txt"));
        }

        private static Exception RuntimeRefusal(string gameBaseUrl) {
            // The address is checked before any task starts, so the call itself throws.
            try { new ApiClient(new LauncherConfig { GameBaseUrl = gameBaseUrl }).RuntimeAsync(); return null; }
            catch (Exception error) { return error; }
        }

        [Fact]
        public void ApiClientRefusesAnythingButTheLocalServers() {
            foreach (string url in new[] { "http://localhost:13001/", "http://127.0.0.1:13009/", "https://127.0.0.1:13001/" }) {
                Exception error = RuntimeRefusal(url);
                Assert.IsType<InvalidDataException>(error);
                Assert.Equal("本地版只允许连接本机官网和游戏服务。", error.Message);
            }
        }

        [Fact]
        public void SecurityScanNormalizesNamesAndReportsRunningTools() {
            // Normalizing lowercases the name and drops spaces and the dot, so "7.5" becomes "75";
            // blank input gives an empty string.
            Assert.Equal("cheatengine75", SecurityGuard.NormalizeIdentity("Cheat Engine 7.5"));
            Assert.Equal("", SecurityGuard.NormalizeIdentity("  "));
            string tool = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Cheat-Engine");
            Directory.CreateDirectory(Path.GetDirectoryName(tool));
            // A copy of sleep under a listed tool's name gives a running process that the scan
            // matches by file name.
            File.Copy("/bin/sleep", tool);
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            using (Process running = Process.Start(tool, "30")) {
                try {
                    System.Threading.Thread.Sleep(200);
                    SecurityScanResult result = SecurityGuard.Scan(true);
                    Assert.False(result.Passed);
                    // The finding keeps the process name exactly as written, hyphen and capitals,
                    // and adds its PID.
                    Assert.Contains("检测到受限工具进程：Cheat-Engine (PID " + running.Id + ")", result.Findings);
                } finally { running.Kill(); }
            }
        }
    }
}
