/*
 * Runs the launcher's asset path end to end against the servers fixture. Each test builds a
 * Launch, fetches through its local AssetProxy, and then checks what reaches the caller and what
 * lands in the on-disk cache. Launch owns the per-launch cache folder and the proxy. Its Get and
 * Body helpers turn error statuses into readable responses, so tests can assert codes and bodies.
 * OfflineGameTests sits in its own test class, so the game server it stops belongs to a separate
 * fixture instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using PritaTia;
using Xunit;

namespace GalnoTec.Tests {
    /// <summary>A launch as StartGameAsync makes it: login, game ticket, runtime config, asset proxy.</summary>
    internal sealed class Launch : IDisposable {
        internal readonly LauncherConfig Config = new LauncherConfig();
        internal LaunchIdentity Identity;
        internal Dictionary<string, object> Runtime;
        internal AssetProxy Proxy;
        internal LaunchDescriptor Descriptor;
        /// <summary>
        /// A fresh folder per launch, so assets cached by one test never answer for another.
        /// </summary>
        internal readonly string CacheRoot = Path.Combine(Path.GetTempPath(), "assets-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Registers a new account and logs in with the answer read straight from the server's
        /// captcha table. It then turns the enter-game URL into the identity that the runtime call
        /// and the proxy need. Each .Result blocks in order, and a faulted task throws
        /// AggregateException out of the constructor. A non-null assetKey replaces the key the
        /// server granted, so a test can make the proxy ask with a wrong one.
        /// </summary>
        internal Launch(Servers servers, string assetKey = null) {
            string account = Ui.NewAccount();
            Ui.Register(servers, account, "secret1");
            ApiClient api = new ApiClient(Config);
            string id = Ui.NewCaptcha(api);
            // The token is taken from data.token, or "" when the reply has none.
            string token = MainForm.StringValue(MainForm.DictValue(api.LoginAsync(account, "secret1", id, servers.Running.CaptchaAnswer(id), false).Result, "data"), "token", "");
            Identity = LaunchIdentity.FromUrl(Convert.ToString(api.EnterGameAsync(token).Result["data"]));
            Runtime = api.RuntimeAsync(Identity.Username, Identity.LaunchToken, Identity.AssetToken).Result;
            Uri gameBase = new Uri(Config.GameBaseUrl);
            // The game base is given both as the first and as the seventh argument, and the last
            // argument is null. The fallback test varies exactly these three.
            Proxy = AssetProxy.Start(gameBase, Identity.Username, Identity.LaunchToken, Identity.AssetToken,
                assetKey ?? MainForm.StringValue(Runtime, "assetKey", ""), CacheRoot, gameBase, null);
            Descriptor = LaunchDescriptor.Build(Config, Runtime, Identity, "Best", Proxy.LocalBaseUrl);
        }

        /// <summary>
        /// A new instance on each read, over the same root and origin, so it sees only what has
        /// been stored under CacheRoot.
        /// </summary>
        internal ProtectedAssetCache Cache { get { return new ProtectedAssetCache(new Uri(Config.GameBaseUrl), CacheRoot); } }

        internal static HttpWebResponse Get(string url, string etag = null) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A null proxy keeps any system proxy out of the way, so the request goes straight to
            // the local port.
            request.Proxy = null;
            if (etag != null) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) { if (error.Response == null) throw; return (HttpWebResponse)error.Response; }
        }

        internal static byte[] Body(HttpWebResponse response) {
            // Disposes the response after copying its whole body.
            using (response) using (MemoryStream buffer = new MemoryStream()) { response.GetResponseStream().CopyTo(buffer); return buffer.ToArray(); }
        }

        public void Dispose() { Proxy.Dispose(); }
    }

    public sealed class GameTests : IClassFixture<Servers> {
        private readonly Servers servers;
        public GameTests(Servers value) { servers = value; }
        /// <summary>
        /// The bytes the game server serves from disk; proxied bodies and cached payloads are
        /// compared against them.
        /// </summary>
        private static readonly byte[] Movie = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "game", "Main.swf"));

        [Fact]
        public void MovieIsServedThroughTheProxyAndRevalidatedFromTheCache() {
            using (Launch launch = new Launch(servers)) {
                Assert.StartsWith(launch.Proxy.LocalBaseUrl, launch.Descriptor.Movie);
                // The movie URL points at the proxy, as checked above, so this fetch and the later
                // ones all pass through it.
                HttpWebResponse first = Launch.Get(launch.Descriptor.Movie);
                string etag = first.Headers[HttpResponseHeader.ETag];
                Assert.Equal(HttpStatusCode.OK, first.StatusCode);
                Assert.Equal("application/x-shockwave-flash", first.ContentType);
                Assert.Equal(Movie, Launch.Body(first));
                // The cache record is keyed by the path relative to the game base, and it keeps
                // the upstream ETag next to the payload.
                ProtectedAssetCache.Record cached = launch.Cache.Read("game/Main.swf");
                Assert.Equal(etag, cached.ETag);
                Assert.Equal(Movie, cached.Payload);
                // A repeat fetch must give the same ETag and identical bytes.
                HttpWebResponse again = Launch.Get(launch.Descriptor.Movie);
                Assert.Equal(etag, again.Headers[HttpResponseHeader.ETag]);
                Assert.Equal(Movie, Launch.Body(again));
                // Flash's own copy is still current: no body.
                HttpWebResponse current = Launch.Get(launch.Descriptor.Movie, etag);
                Assert.Equal(HttpStatusCode.NotModified, current.StatusCode);
                Assert.Empty(Launch.Body(current));
            }
        }

        [Fact]
        public void ProxyPassesOnTheServersRefusalOfAWrongAssetKeyAndCachesNothing() {
            // With the wrong key, the server refuses the asset. The proxy must forward that 403
            // with the server's own JSON message and store nothing.
            using (Launch launch = new Launch(servers, "wrong-key")) {
                HttpWebResponse refused = Launch.Get(launch.Descriptor.Movie);
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                Assert.Contains("资源授权无效", System.Text.Encoding.UTF8.GetString(Launch.Body(refused)));
                Assert.Null(launch.Cache.Read("game/Main.swf"));
            }
        }

        [Fact]
        public void ProxyRefusesOtherMethodsAndAbsoluteTargets() {
            using (Launch launch = new Launch(servers)) {
                HttpWebRequest post = (HttpWebRequest)WebRequest.Create(launch.Descriptor.Movie);
                post.Method = "POST"; post.Proxy = null; post.ContentLength = 0;
                HttpWebResponse response;
                // The proxy serves only GET; a POST to the movie URL must get 405.
                try { response = (HttpWebResponse)post.GetResponse(); } catch (WebException error) { response = (HttpWebResponse)error.Response; }
                Assert.Equal(405, (int)response.StatusCode);
                // A raw socket lets the request line carry an absolute URL, which the proxy must
                // refuse with 400. The whole status line is compared, reason phrase included.
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", new Uri(launch.Proxy.LocalBaseUrl).Port))
                using (StreamWriter writer = new StreamWriter(client.GetStream()))
                using (StreamReader reader = new StreamReader(client.GetStream())) {
                    writer.Write("GET http://127.0.0.1:13001/game/Main.swf HTTP/1.1\r\nHost: x\r\n\r\n");
                    writer.Flush();
                    Assert.Equal("HTTP/1.1 400 Error", reader.ReadLine());
                }
            }
        }

        [Fact]
        public void ProxyFallsBackToTheFallbackUpstreamAndOtherwiseAnswers502() {
            using (Launch launch = new Launch(servers)) {
                // Nothing is taken to listen on port 19380, so every upstream request to it fails.
                // The address serves as both the primary upstream and the origin.
                Uri closed = new Uri("http://127.0.0.1:19380/");
                string key = MainForm.StringValue(launch.Runtime, "assetKey", "");
                // The primary upstream is unreachable here, so the movie can only come from the
                // real game base passed as the fallback.
                using (AssetProxy fallback = AssetProxy.Start(closed, launch.Identity.Username, launch.Identity.LaunchToken, launch.Identity.AssetToken, key, launch.CacheRoot, closed, new Uri(launch.Config.GameBaseUrl)))
                    Assert.Equal(Movie, Launch.Body(Launch.Get(fallback.LocalBaseUrl + "game/Main.swf")));
                // The fallback's answer was cached for this origin; a fresh cache has nothing.
                using (AssetProxy none = AssetProxy.Start(closed, launch.Identity.Username, launch.Identity.LaunchToken, launch.Identity.AssetToken, key, launch.CacheRoot + "-empty", closed, null))
                    Assert.Equal(502, (int)Launch.Get(none.LocalBaseUrl + "game/Main.swf").StatusCode);
            }
        }

        [Fact]
        public void GameWindowIsBuiltFromTheLaunchAndStopsWhereMonoCannotHostFlash() {
            using (Launch launch = new Launch(servers)) {
                // Set before the window is built; the toolbar's zoom item has to show 125%.
                launch.Descriptor.ScalePercent = 125;
                Ui.Run(async delegate {
                    // The window's title is built from the username, and the given size of 900 by
                    // 700 must be kept as it is.
                    GameForm window = new GameForm(launch.Descriptor, LauncherConfig.PortalBaseUrl, new Size(900, 700), null, launch.Proxy);
                    Assert.Equal("GalnoTec - " + launch.Identity.Username, window.Text);
                    Assert.Equal(new Size(900, 700), window.Size);
                    GameToolbar toolbar = Ui.Find<GameToolbar>(window, t => true);
                    Assert.Equal("缩放 · 125%", toolbar.Items.Cast<ToolStripItem>().First(i => i.AccessibleName == "场景缩放").Text);
                    Assert.NotNull(Ui.Find<GameCaptionBar>(window, c => c.AccessibleName == window.Text));
                    // Every check above runs on a window that was built but never shown; under
                    // Mono, Show is where it stops, with NotSupportedException.
                    Assert.Throws<NotSupportedException>(() => window.Show());
                    await Task.Delay(10);
                });
            }
        }
    }

    /// <summary>
    /// A test class of its own, so xUnit gives it a separate Servers fixture. Stopping that
    /// fixture's game server cannot affect GameTests.
    /// </summary>
    public sealed class OfflineGameTests : IClassFixture<Servers> {
        private readonly Servers servers;
        public OfflineGameTests(Servers value) { servers = value; }

        [Fact]
        public void CachedMovieIsStillServedWithTheGameServerStopped() {
            using (Launch launch = new Launch(servers)) {
                // Fetched once while the server is up, so the proxy caches the movie; that copy is
                // the only thing that can answer after the stop.
                byte[] online = Launch.Body(Launch.Get(launch.Descriptor.Movie));
                servers.Running.StopGameServer();
                HttpWebResponse offline = Launch.Get(launch.Descriptor.Movie);
                Assert.Equal(HttpStatusCode.OK, offline.StatusCode);
                Assert.Equal(online, Launch.Body(offline));
                // A file never fetched has no cached copy, so with the upstream down the proxy
                // answers 502.
                Assert.Equal(502, (int)Launch.Get(launch.Proxy.LocalBaseUrl + "game/other.swf").StatusCode);
            }
        }
    }
}
