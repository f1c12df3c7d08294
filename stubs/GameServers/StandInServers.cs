// STAND-IN: the game's servers are not part of this repository and are not rebuilt. This small
// program stands in for them on this machine: the site API (127.0.0.1:13005), the portal
// (127.0.0.1:13002, same state as the site) and the game server (127.0.0.1:13001). It keeps
// accounts, captchas, sessions and launch tickets in memory and answers what the launcher reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GameServers {
    public sealed class StandInServers : IDisposable {
        private sealed class Account { internal string Password, Email, CharacterId; }
        private sealed class Launch { internal string User, AssetToken, AssetKey; }

        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private readonly object sync = new object();
        /// <summary>Mono's System.Drawing (libgdiplus) cannot draw text on two threads at once.</summary>
        private static readonly object drawing = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> captchas = new Dictionary<string, string>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, Launch> launches = new Dictionary<string, Launch>();
        private readonly string root;
        private readonly HttpListener site = new HttpListener(), game = new HttpListener();

        private StandInServers(string wwwRoot) {
            root = Path.GetFullPath(wwwRoot) + Path.DirectorySeparatorChar;
        }

        public static StandInServers Start(string wwwRoot) {
            StandInServers servers = new StandInServers(wwwRoot);
            servers.site.Prefixes.Add("http://127.0.0.1:13005/");
            servers.site.Prefixes.Add("http://127.0.0.1:13002/");
            servers.game.Prefixes.Add("http://127.0.0.1:13001/");
            servers.Listen(servers.site, servers.HandleSite);
            servers.Listen(servers.game, servers.HandleGame);
            return servers;
        }

        public static void Main() {
            Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"));
            Console.WriteLine("Stand-in servers on 127.0.0.1: site 13005, portal 13002, game 13001.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The letters a person reads off a captcha image; null once it is used.</summary>
        public string CaptchaAnswer(string captchaId) {
            lock (sync) { string answer; return captchas.TryGetValue(captchaId, out answer) ? answer : null; }
        }

        /// <summary>Stops the game server (13001) alone; the site and portal keep running.</summary>
        public void StopGameServer() { game.Close(); }

        public void Dispose() { site.Close(); if (game.IsListening) game.Close(); }

        private void Listen(HttpListener listener, Action<HttpListenerContext> handler) {
            listener.Start();
            Thread thread = new Thread(delegate() {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    new Thread(delegate() {
                        try { handler(context); }
                        catch (Exception error) { Json(context, 500, Reply(500, error.Message)); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            thread.Start();
        }

        private static Dictionary<string, object> Reply(int code, string message) {
            return new Dictionary<string, object> { { "code", code }, { "message", message } };
        }

        private static Dictionary<string, object> Ok(object data) {
            return new Dictionary<string, object> { { "code", 0 }, { "data", data }, { "serverTime", UnixNow() } };
        }

        private static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        private static string Random(int bytes) {
            byte[] value = new byte[bytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }

        private static void Send(HttpListenerContext context, int status, string type, byte[] body) {
            try {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            } catch (Exception) { context.Response.Abort(); }
        }

        private static void Json(HttpListenerContext context, int status, Dictionary<string, object> value) {
            Send(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
        }

        private static Dictionary<string, object> Body(HttpListenerRequest request) {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
                string text = reader.ReadToEnd();
                if (text.Trim().Length == 0) return new Dictionary<string, object>();
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            }
        }

        private static string Text(Dictionary<string, object> body, string key) {
            object value; return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private void HandleSite(HttpListenerContext context) {
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            string method = context.Request.HttpMethod;
            if (method == "GET" && path == "user/health") {
                Json(context, 200, new Dictionary<string, object> { { "code", 0 }, { "gameOnline", game.IsListening }, { "serverTime", UnixNow() } });
            } else if (method == "GET" && path == "user/captcha") {
                Json(context, 200, Ok(NewCaptcha()));
            } else if (method == "POST" && path == "user/register") {
                Json(context, 200, Register(Body(context.Request)));
            } else if (method == "POST" && path == "user/login") {
                Json(context, 200, Login(Body(context.Request)));
            } else if (method == "POST" && path == "game/server_list") {
                Json(context, 200, Ok(new object[] { new Dictionary<string, object> { { "id", 1 }, { "name", "一区 · 木叶村" }, { "host", "127.0.0.1" }, { "port", 13003 } } }));
            } else if (method == "POST" && path == "game/enter_game") {
                Json(context, 200, EnterGame(context.Request.Headers["token"]));
            } else if (method == "POST" && path == "user/change_password") {
                Json(context, 200, ChangePassword(context.Request.Headers["token"], Body(context.Request)));
            } else if (method == "POST" && path == "user/logout") {
                Json(context, 200, Logout(context.Request.Headers["token"]));
            } else if (method == "GET" && context.Request.Url.Port == 13002) {
                string page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GalnoTec</title></head><body><h1>本地官网（替身）</h1><p>" +
                    HttpUtility.HtmlEncode(path.Length == 0 ? "index" : path) + "：这是本机替身官网页面。</p></body></html>";
                Send(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
            } else {
                Json(context, 404, Reply(404, "接口不存在。"));
            }
        }

        private Dictionary<string, object> NewCaptcha() {
            StringBuilder answer = new StringBuilder();
            string id = Random(16);
            byte[] picks = new byte[4];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(picks);
            foreach (byte pick in picks) answer.Append(Letters[pick % Letters.Length]);
            string image;
            lock (drawing)
            using (Bitmap bitmap = new Bitmap(120, 42))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold))
            using (MemoryStream png = new MemoryStream()) {
                graphics.Clear(Color.FromArgb(248, 230, 181));
                using (Pen noise = new Pen(Color.FromArgb(168, 130, 77)))
                    for (int line = 0; line < 4; line++) graphics.DrawLine(noise, 0, 8 + picks[line] % 30, 120, 40 - picks[3 - line] % 30);
                for (int index = 0; index < 4; index++)
                    using (SolidBrush ink = new SolidBrush(Color.FromArgb(73, 48, 36)))
                        graphics.DrawString(answer[index].ToString(), font, ink, 6 + index * 28, 4 + picks[index] % 6);
                bitmap.Save(png, ImageFormat.Png);
                image = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
            lock (sync) captchas[id] = answer.ToString();
            return new Dictionary<string, object> { { "captchaId", id }, { "image", image } };
        }

        /// <summary>An answer is single-use: any attempt removes it. Letters are compared case-insensitively.</summary>
        private bool CaptchaPasses(Dictionary<string, object> body) {
            string id = Text(body, "captchaId"), answer;
            lock (sync) {
                if (!captchas.TryGetValue(id, out answer)) return false;
                captchas.Remove(id);
            }
            return string.Equals(answer, Text(body, "captchaAnswer").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool LengthOk(string value) { return value.Length >= 3 && value.Length <= 32; }

        private Dictionary<string, object> Register(Dictionary<string, object> body) {
            if (!CaptchaPasses(body)) return Reply(1001, "验证码错误或已过期，请刷新后重试。");
            string account = Text(body, "account").Trim(), password = Text(body, "password");
            if (!LengthOk(account) || !LengthOk(password)) return Reply(1002, "账号和密码均需为 3-32 位。");
            lock (sync) {
                if (accounts.ContainsKey(account)) return Reply(1003, "该账号已被注册。");
                accounts[account] = new Account { Password = password, Email = Text(body, "email"), CharacterId = (accounts.Count + 1).ToString() };
            }
            return Ok(new Dictionary<string, object> { { "account", account } });
        }

        private Dictionary<string, object> Login(Dictionary<string, object> body) {
            if (!CaptchaPasses(body)) return Reply(1001, "验证码错误或已过期，请刷新后重试。");
            string account = Text(body, "account").Trim();
            lock (sync) {
                Account row;
                if (!accounts.TryGetValue(account, out row) || row.Password != Text(body, "password")) return Reply(1004, "账号或密码错误。");
                string token = Random(24);
                sessions[token] = account;
                return Ok(new Dictionary<string, object> { { "token", token } });
            }
        }

        private string SessionAccount(string token) {
            string account; return token != null && sessions.TryGetValue(token, out account) ? account : null;
        }

        private Dictionary<string, object> EnterGame(string token) {
            lock (sync) {
                string account = SessionAccount(token);
                if (account == null) return Reply(1005, "登录已失效，请重新登录。");
                string launchToken = Random(24), assetToken = Random(24);
                launches[launchToken] = new Launch { User = account, AssetToken = assetToken };
                return Ok("http://127.0.0.1:13001/?username=" + HttpUtility.UrlEncode(account) + "&characterId=" + accounts[account].CharacterId +
                    "&launchToken=" + launchToken + "&assetToken=" + assetToken);
            }
        }

        private Dictionary<string, object> ChangePassword(string token, Dictionary<string, object> body) {
            lock (sync) if (SessionAccount(token) == null) return Reply(1005, "登录已失效，请重新登录。");
            if (!CaptchaPasses(body)) return Reply(1001, "验证码错误或已过期，请刷新后重试。");
            string newPassword = Text(body, "newPassword");
            if (!LengthOk(newPassword)) return Reply(1002, "新密码需为 3-32 位。");
            if (newPassword != Text(body, "confirmPassword")) return Reply(1006, "两次输入的新密码不一致。");
            lock (sync) {
                string account = SessionAccount(token);
                if (account == null) return Reply(1005, "登录已失效，请重新登录。");
                if (accounts[account].Password != Text(body, "currentPassword")) return Reply(1007, "当前密码错误。");
                accounts[account].Password = newPassword;
            }
            return Ok(null);
        }

        private Dictionary<string, object> Logout(string token) {
            lock (sync) {
                if (token == null || !sessions.Remove(token)) return Reply(1005, "登录已失效，请重新登录。");
            }
            return Ok(null);
        }

        /// <summary>The launch ticket named by the three launch headers, or null.</summary>
        private Launch LaunchOf(HttpListenerRequest request) {
            string token = request.Headers["X-Naruto-Launch-Token"] ?? "";
            lock (sync) {
                Launch launch;
                if (!launches.TryGetValue(token, out launch) || launch.User != request.Headers["X-Naruto-Launch-User"] ||
                    launch.AssetToken != request.Headers["X-Naruto-Asset-Token"]) return null;
                return launch;
            }
        }

        private void HandleGame(HttpListenerContext context) {
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            if (context.Request.HttpMethod != "GET") { Json(context, 405, Reply(405, "只支持 GET。")); return; }
            Launch launch = LaunchOf(context.Request);
            if (path == "api/runtime/config") {
                Dictionary<string, object> config = new Dictionary<string, object> { { "ok", true }, { "advertiseHost", "127.0.0.1" }, { "nativeGamePort", 13003 } };
                if (launch != null) {
                    lock (sync) if (launch.AssetKey == null) launch.AssetKey = Random(24);
                    config["assetAccessGranted"] = true;
                    config["assetKey"] = launch.AssetKey;
                    config["nativeMovieUrl"] = "http://127.0.0.1:13001/game/Main.swf";
                    config["nativeAssetBaseUrl"] = "http://127.0.0.1:13001/game/";
                }
                Json(context, 200, config);
                return;
            }
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path)));
            if (!file.StartsWith(root + "game" + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) { Json(context, 404, Reply(404, "资源不存在。")); return; }
            if (launch == null || launch.AssetKey == null || launch.AssetKey != context.Request.Headers["X-Naruto-Asset-Key"]) { Json(context, 403, Reply(403, "资源授权无效。")); return; }
            byte[] payload = File.ReadAllBytes(file);
            string type = file.EndsWith(".swf", StringComparison.OrdinalIgnoreCase) ? "application/x-shockwave-flash" : "application/octet-stream";
            string etag = ContentETag(payload, type);
            context.Response.Headers["ETag"] = etag;
            if (context.Request.Headers["If-None-Match"] == etag) { Send(context, 304, type, new byte[0]); return; }
            Send(context, 200, type, payload);
        }

        /// <summary>The content ETag the launcher's protected cache checks: SHA-256 over a label, the type and the bytes.</summary>
        private static string ContentETag(byte[] payload, string contentType) {
            byte[] prefix = Encoding.UTF8.GetBytes("naruto-asset-content-v1\0" + contentType + "\0");
            byte[] all = new byte[prefix.Length + payload.Length];
            Buffer.BlockCopy(prefix, 0, all, 0, prefix.Length);
            Buffer.BlockCopy(payload, 0, all, prefix.Length, payload.Length);
            using (SHA256 sha = SHA256.Create()) return "\"" + BitConverter.ToString(sha.ComputeHash(all)).Replace("-", "").ToLowerInvariant() + "\"";
        }
    }
}
