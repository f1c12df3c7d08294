/*
 * Sends the launcher's JSON API calls to the website and game services and returns each reply as a
 * dictionary. Website calls first pass through a route-health check, which caches a successful
 * probe of "user/health" for 30 seconds and shares one in-flight probe between concurrent callers.
 * Every request is signed with an HMAC whose timestamp is corrected by the server clock offset
 * seen in earlier replies. Captcha fetches race a portal route against the site route. Update
 * downloads are checked against a SHA-256 value before they are accepted. The route name, captcha
 * map, validity time, pending probe and clock offset are shared state, guarded by routeSync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PritaTia
{
    /// <summary>
    /// Holds the per-launcher route and clock state, so one instance should serve all calls that
    /// are meant to share the health cache, the learned clock offset and the captcha-to-route map.
    /// </summary>
    internal sealed class ApiClient
    {
        /// <summary>
        /// Describes one way to reach the website: the full target URI, whether the system proxy is
        /// used, and a name used for logging and for matching against the preferred route.
        /// </summary>
        private sealed class WebsiteRoute
        {
            internal readonly Uri Uri;
            internal readonly bool UseSystemProxy;
            internal readonly string Name;

            internal WebsiteRoute(Uri uri, bool useSystemProxy, string name)
            {
                Uri = uri;
                UseSystemProxy = useSystemProxy;
                Name = name;
            }
        }

        /// <summary>
        /// Marks a failure where no HTTP response arrived at all, keeping the WebException status
        /// so WebsiteRetryAllowed can decide whether another route may be tried.
        /// </summary>
        private sealed class LauncherTransportException : InvalidOperationException
        {
            internal readonly WebExceptionStatus Status;

            internal LauncherTransportException(WebException error)
                : base("无法连接登录服务器，请检查网络后重试。", error)
            {
                // A null inner error is recorded as UnknownError, and WebsiteRetryAllowed does not
                // accept that status for retry.
                Status = error == null ? WebExceptionStatus.UnknownError : error.Status;
            }
        }

        /// <summary>
        /// Raised by ReadJson when a body that is not JSON looks like a server or edge failure;
        /// SafeToRetry is read first by WebsiteRetryAllowed and decides retry on its own.
        /// </summary>
        private sealed class LauncherEdgeResponseException : InvalidOperationException
        {
            internal readonly bool SafeToRetry;

            internal LauncherEdgeResponseException(string message, bool safeToRetry, Exception inner)
                : base(message, inner)
            {
                SafeToRetry = safeToRetry;
            }
        }

        private readonly LauncherConfig config;
        // Positive when the game server clock is ahead of the user's clock.
        private long serverTimeOffsetSeconds;
        /// <summary>
        /// Builds a new Uri from the configured string on every access, so a malformed SiteBaseUrl
        /// throws here rather than at construction.
        /// </summary>
        internal Uri SiteBaseUri { get { return new Uri(config.SiteBaseUrl); } }
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Guards preferredWebsiteRouteName, captchaWebsiteRouteName, captchaRoutes,
        /// captchaRouteOrder, websiteRouteValidUntil, websiteSelection and serverTimeOffsetSeconds;
        /// every read and write of these fields takes this lock.
        /// </summary>
        private readonly object routeSync = new object();
        private string preferredWebsiteRouteName = "";
        private string captchaWebsiteRouteName = "";
        /// <summary>
        /// Maps a captchaId to the name of the route that served it, so a later submit can be
        /// matched to the same route through RouteForCaptcha.
        /// </summary>
        private readonly Dictionary<string, string> captchaRoutes =
            new Dictionary<string, string>();
        /// <summary>
        /// Records captcha ids in insertion order so the oldest entries can be dropped once more
        /// than 64 are held.
        /// </summary>
        private readonly Queue<string> captchaRouteOrder =
            new Queue<string>();
        /// <summary>
        /// Until this UTC time the preferred route is taken as healthy and no probe is sent;
        /// DateTime.MinValue forces a probe on the next request.
        /// </summary>
        private DateTime websiteRouteValidUntil;
        /// <summary>
        /// The probe currently running or last finished, shared so concurrent callers await one
        /// probe instead of starting several.
        /// </summary>
        private Task<Dictionary<string, object>> websiteSelection;
        private const string LauncherRequestKey =
            "REPLACE_WITH_LAUNCHER_REQUEST_KEY";
        /// <summary>
        /// 512 KiB (524288 bytes) is the cap on any JSON reply, checked against both the declared
        /// length and the bytes actually read.
        /// </summary>
        private const int MaxResponseBytes = 512 * 1024;
        private static readonly int[] AllowedLocalPorts =
            new[] { 13001, 13002, 13005, 8899, 19380 };

        internal ApiClient(LauncherConfig configValue)
        {
            config = configValue;
        }

        internal Task<Dictionary<string, object>> GetCaptchaAsync()
        {
            return GetCaptchaWithCancellationAsync(CancellationToken.None);
        }

        /// <summary>
        /// A captcha reply is valid only when code is 0 (a missing code defaults to 1 and fails),
        /// captchaId is non-blank, and either image starts with a PNG base64 data URI or a
        /// non-blank question text is present.
        /// </summary>
        private static bool CaptchaResponseValid(Dictionary<string, object> response)
        {
            if (MainForm.IntValue(response, "code", 1) != 0) return false;
            var data = MainForm.DictValue(response, "data");
            return !string.IsNullOrWhiteSpace(MainForm.StringValue(data, "captchaId", "")) &&
                (MainForm.StringValue(data, "image", "").StartsWith(
                    "data:image/png;base64,", StringComparison.Ordinal) ||
                    !string.IsNullOrWhiteSpace(MainForm.StringValue(data, "question", "")));
        }

        internal Task<Dictionary<string, object>> GetHealthAsync()
        {
            // Runs the route probe directly, so it also refreshes the preferred route and the
            // 30-second validity window.
            return ReadWebsiteFastAsync("user/health");
        }

        internal Task<Dictionary<string, object>> LoginAsync(
            string account,
            string password,
            string captchaId,
            string captchaAnswer,
            bool remember)
        {
            // Login is sent with allowAmbiguousRetry false, so a timeout or a dropped connection
            // after sending is not retried on another route and cannot submit the credentials
            // twice.
            var body = new Dictionary<string, object>();
            body["account"] = account;
            body["password"] = password;
            body["captchaId"] = captchaId;
            body["captchaAnswer"] = captchaAnswer;
            body["rememberMe"] = remember;
            return WebsiteRequestAsync(
                "POST",
                "user/login",
                body,
                null,
                null,
                false,
                true);
        }

        internal Task<Dictionary<string, object>> RegisterAsync(
            string account,
            string password,
            string email,
            string captchaId,
            string captchaAnswer)
        {
            var body = new Dictionary<string, object>();
            body["account"] = account;
            body["password"] = password;
            // A null email is sent as an empty string so the JSON body always carries the key.
            body["email"] = email ?? "";
            body["captchaId"] = captchaId;
            body["captchaAnswer"] = captchaAnswer;
            body["rememberMe"] = false;
            return WebsiteRequestAsync("POST", "user/register", body, null, null, false);
        }

        internal Task<Dictionary<string, object>> EnterGameAsync(string token)
        {
            // Entering the game allows ambiguous retries, so receive, send, closed-connection and
            // timeout failures may move on to the next route.
            return WebsiteRequestAsync(
                "POST",
                "game/enter_game",
                new Dictionary<string, object>(),
                token,
                null,
                true);
        }

        private string PreferredWebsiteRouteName()
        {
            lock (routeSync)
            {
                return preferredWebsiteRouteName;
            }
        }

        private string CaptchaWebsiteRouteName()
        {
            lock (routeSync)
            {
                return captchaWebsiteRouteName;
            }
        }

        /// <summary>
        /// A blank name never clears the preferred route. When captchaRoute is true, the captcha
        /// route name is set even to an empty value, with null stored as "".
        /// </summary>
        private void RememberWebsiteRoute(string routeName, bool captchaRoute)
        {
            lock (routeSync)
            {
                if (!string.IsNullOrWhiteSpace(routeName))
                {
                    preferredWebsiteRouteName = routeName;
                }
                if (captchaRoute)
                {
                    captchaWebsiteRouteName = routeName ?? "";
                }
            }
        }

        private WebsiteRoute[] WebsiteRoutes(string relativePath)
        {
            return WebsiteRoutes(relativePath, PreferredWebsiteRouteName());
        }

        /// <summary>
        /// Every call yields exactly one route, named "local-direct": the relative path resolved
        /// against SiteBaseUrl, without the system proxy. With a SiteBaseUrl ending in "/",
        /// "user/login" is appended to it.
        /// </summary>
        private WebsiteRoute[] WebsiteRoutes(
            string relativePath,
            string preferredRouteName)
        {
            var siteRoute = new WebsiteRoute(
                new Uri(new Uri(config.SiteBaseUrl), relativePath),
                false,
                "local-direct");
            return new[] { siteRoute };
        }

        private async Task<Dictionary<string, object>> WebsiteRequestAsync(
            string method,
            string relativePath,
            Dictionary<string, object> body,
            string token,
            Dictionary<string, string> headers,
            bool allowAmbiguousRetry)
        {
            return await WebsiteRequestAsync(method, relativePath, body, token,
                headers, allowAmbiguousRetry, false);
        }

        /// <summary>
        /// Waits for a healthy route, then tries each route in order. A reply is returned whenever
        /// JSON could be read, whatever its HTTP status, so callers must check the "code" field
        /// themselves. Failures invalidate the route and are rethrown unless WebsiteRetryAllowed
        /// permits moving on.
        /// </summary>
        private async Task<Dictionary<string, object>> WebsiteRequestAsync(
            string method,
            string relativePath,
            Dictionary<string, object> body,
            string token,
            Dictionary<string, string> headers,
            bool allowAmbiguousRetry,
            bool preferCaptchaRoute)
        {
            await EnsureHealthyWebsiteRouteAsync();
            var preferred = PreferredWebsiteRouteName();
            var routes = WebsiteRoutes(relativePath, preferred);
            Exception lastError = null;
            bool clockRetryUsed = false;
            for (var index = 0; index < routes.Length; index++)
            {
                var route = routes[index];
                try
                {
                    var response = await RequestAsync(
                        method,
                        route.Uri,
                        body,
                        token,
                        headers,
                        route.UseSystemProxy);
                    // Every reply with a valid serverTime updates the signing offset before its
                    // code is inspected, so the retry below is signed with the corrected clock.
                    var serverClockObserved = ObserveServerTime(response);
                    // A configured server that advanced by a little while the
                    // launcher waited after an idle UI is not application data
                    // corruption.  Resynchronize once rather than making the
                    // player start over.
                    if (MainForm.IntValue(response, "code", 0) ==
                            10025 &&
                        serverClockObserved &&
                        !clockRetryUsed)
                    {
                        // Setting the flag before the resend limits each call to one
                        // resynchronizing resend, even if the second reply carries code 10025 as
                        // well.
                        clockRetryUsed = true;
                        LauncherLog.Write(
                            "launcher-clock-resync retry path=" +
                            route.Uri.AbsolutePath);
                        response = await RequestAsync(
                            method,
                            route.Uri,
                            body,
                            token,
                            headers,
                            route.UseSystemProxy);
                        ObserveServerTime(response);
                    }
                    // Passing false leaves the captcha route name untouched; only the general
                    // preferred route is updated.
                    RememberWebsiteRoute(route.Name, false);
                    if (index > 0)
                    {
                        LauncherLog.Write(
                            "website-route-recovered route=" +
                            route.Name + " path=" + route.Uri.AbsolutePath);
                    }
                    return response;
                }
                catch (Exception error)
                {
                    lastError = error;
                    // Clearing the validity window makes the next request probe again, but only
                    // when the failing route is the preferred one.
                    InvalidateWebsiteRoute(route.Name);
                    LauncherLog.Write(
                        "website-route-failed route=" + route.Name +
                        " path=" + route.Uri.AbsolutePath +
                        " error=" + SafeError(error));
                    if (index + 1 >= routes.Length ||
                        !WebsiteRetryAllowed(error, allowAmbiguousRetry))
                    {
                        // A bare throw keeps the original exception and its stack, so callers see
                        // the transport or edge error rather than the generic message below.
                        throw;
                    }
                }
            }
            throw new InvalidOperationException(
                "无法连接登录服务器，已尝试主线路、备用域名和系统代理。",
                lastError);
        }

        /// <summary>
        /// Walks the exception chain from the outside in. The first edge-response exception decides
        /// on its own. Otherwise the first transport exception, or WebException without a response,
        /// supplies a status. A chain with neither never allows retry.
        /// </summary>
        private static bool WebsiteRetryAllowed(
            Exception error,
            bool allowAmbiguousRetry)
        {
            WebExceptionStatus? status = null;
            for (Exception current = error; current != null;
                    current = current.InnerException)
            {
                var edge = current as LauncherEdgeResponseException;
                if (edge != null)
                {
                    return edge.SafeToRetry;
                }
                var transport = current as LauncherTransportException;
                if (transport != null)
                {
                    status = transport.Status;
                    break;
                }
                var web = current as WebException;
                // A WebException that carries a response means the server answered, so it gives no
                // status and the walk continues inward.
                if (web != null && web.Response == null)
                {
                    status = web.Status;
                    break;
                }
            }
            if (!status.HasValue)
            {
                return false;
            }
            switch (status)
            {
                // These statuses mean the connection or handshake failed before any request data
                // could be processed, so trying another route cannot repeat an action.
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return true;
                // Here the request may already have reached the server, so a retry could run it
                // twice; it is allowed only when the caller opts in.
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.Timeout:
                    return allowAmbiguousRetry;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a one-line log text from the innermost exception: its type name, the WebException
        /// status when there is one, and its message. For example, a timeout gives
        /// "WebException:Timeout" followed by the message.
        /// </summary>
        private static string SafeError(Exception error)
        {
            var baseError = error == null ? null : error.GetBaseException();
            if (baseError == null)
            {
                return "unknown";
            }
            var web = baseError as WebException;
            return baseError.GetType().Name +
                (web == null ? "" : ":" + web.Status.ToString()) + " " +
                baseError.Message;
        }

        /// <summary>
        /// Reads the runtime config from GameBaseUrl without signing in and without the route
        /// health check; the loopback checks in RequestCoreAsync still apply.
        /// </summary>
        internal Task<Dictionary<string, object>> RuntimeAsync()
        {
            return RequestAsync(
                "GET",
                new Uri(
                    new Uri(config.GameBaseUrl),
                    "api/runtime/config?nativeFlash=1"),
                null,
                null);
        }

        internal Task<Dictionary<string, object>> RuntimeAsync(
            string username,
            string launchToken,
            string assetToken)
        {
            // Never place the credential/token in the URL. List query strings
            // are commonly logged by local proxies and web servers.
            var headers = new Dictionary<string, string>();
            // Null values become empty strings, so the three header names are always sent.
            headers["X-Naruto-Launch-User"] = username ?? "";
            headers["X-Naruto-Launch-Token"] = launchToken ?? "";
            headers["X-Naruto-Asset-Token"] = assetToken ?? "";
            return RequestAsync(
                "GET",
                new Uri(
                    new Uri(config.GameBaseUrl),
                    "api/runtime/config?nativeFlash=1"),
                null,
                null,
                headers);
        }

        /// <summary>
        /// The overload chain fills in the defaults: no extra headers, no system proxy and no
        /// cancellation.
        /// </summary>
        private Task<Dictionary<string, object>> RequestAsync(
            string method,
            Uri uri,
            Dictionary<string, object> body,
            string token)
        {
            return RequestAsync(method, uri, body, token, null);
        }

        private Task<Dictionary<string, object>> RequestAsync(
            string method,
            Uri uri,
            Dictionary<string, object> body,
            string token,
            Dictionary<string, string> headers)
        {
            return RequestAsync(method, uri, body, token, headers, false);
        }

        private Task<Dictionary<string, object>> RequestAsync(
            string method,
            Uri uri,
            Dictionary<string, object> body,
            string token,
            Dictionary<string, string> headers,
            bool useSystemProxy)
        {
            return RequestCoreAsync(
                method,
                uri,
                body,
                token,
                headers,
                useSystemProxy,
                CancellationToken.None);
        }

        /// <summary>
        /// Checks the endpoint synchronously, then runs the blocking HttpWebRequest on a
        /// thread-pool task. A failed endpoint check therefore throws to the caller directly
        /// instead of faulting the returned task.
        /// </summary>
        private Task<Dictionary<string, object>> RequestCoreAsync(
            string method,
            Uri uri,
            Dictionary<string, object> body,
            string token,
            Dictionary<string, string> headers,
            bool useSystemProxy,
            CancellationToken cancellation)
        {
            // Every supported endpoint is loopback-only.
            if (uri.Scheme != Uri.UriSchemeHttp ||
                uri.Host != "127.0.0.1" ||
                Array.IndexOf(AllowedLocalPorts, uri.Port) < 0 ||
                uri.UserInfo.Length != 0)
            {
                throw new InvalidDataException("本地版只允许连接本机官网和游戏服务。");
            }

            return Task.Factory.StartNew(delegate
            {
                cancellation.ThrowIfCancellationRequested();
                // A null body sends no content, but the empty array is still hashed into the
                // signature, so GET requests are signed over an empty payload.
                var payload = body == null ? new byte[0] :
                    Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                // The serialized body is limited to 65536 bytes before any connection is opened.
                if (payload.Length > 65536)
                {
                    throw new InvalidDataException("请求内容过大。");
                }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                ConfigureIndependentHttps(request);
                request.Method = method;
                // Without the system proxy the connection goes direct; with it, the default
                // credentials are given to whatever proxy the platform returns.
                if (!useSystemProxy)
                {
                    request.Proxy = null;
                }
                else if (request.Proxy != null)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                request.KeepAlive = false;
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.AutomaticDecompression =
                    DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.ServicePoint.Expect100Continue = false;
                request.UserAgent = "4399NarutoPlayerLauncher/1.0";
                request.Accept = "application/json";
                // Redirects are not followed, so a 3xx reply comes back to this code instead of
                // being fetched from another location.
                request.AllowAutoRedirect = false;
                // Raises the per-endpoint connection limit to at least 8 without ever lowering a
                // higher value.
                request.ServicePoint.ConnectionLimit = Math.Max(
                    8,
                    request.ServicePoint.ConnectionLimit);

                // Cancellation aborts the in-flight request, and the registration is removed when
                // this block exits.
                using (cancellation.Register(request.Abort))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Signing comes before the token and extra headers are added, so none of those
                    // headers are part of the signature.
                    SignLauncherRequest(request, method, uri, payload);
                    if (!String.IsNullOrWhiteSpace(token))
                    {
                        request.Headers["token"] = token;
                    }
                    if (headers != null)
                    {
                        foreach (var pair in headers)
                        {
                            request.Headers[pair.Key] = pair.Value ?? "";
                        }
                    }
                    if (body != null)
                    {
                        request.ContentType = "application/json; charset=utf-8";
                        request.ContentLength = payload.Length;
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(payload, 0, payload.Length);
                        }
                    }
                    try
                    {
                        using (var response =
                               (HttpWebResponse)request.GetResponse())
                        {
                            return ReadJson(response);
                        }
                    }
                    catch (WebException error)
                    {
                        // An HTTP error status still has a body, which is parsed like a success;
                        // only failures with no response become LauncherTransportException.
                        var response = error.Response as HttpWebResponse;
                        if (response == null)
                        {
                            throw new LauncherTransportException(error);
                        }
                        using (response)
                        {
                            return ReadJson(response);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The cast drops fractional seconds, so 1.9 seconds past a whole second counts as that
        /// whole second.
        /// </summary>
        private static long LocalUnixSeconds()
        {
            return (long)(DateTime.UtcNow -
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                .TotalSeconds;
        }

        /// <summary>
        /// Reads "serverTime" as whole Unix seconds, ignoring missing, null, unparsable or
        /// out-of-range values, and stores serverTime minus local time. For example, a server 12
        /// seconds ahead stores 12 and logs it, since its size exceeds 5. Returns whether an offset
        /// was stored.
        /// </summary>
        private bool ObserveServerTime(Dictionary<string, object> response)
        {
            if (response == null)
            {
                return false;
            }
            object value;
            long serverTime;
            if (!response.TryGetValue("serverTime", out value) || value == null ||
                    !long.TryParse(Convert.ToString(value), out serverTime) ||
                    serverTime < 1500000000L ||
                    serverTime > 4102444800L)
            {
                return false;
            }
            var offset = serverTime - LocalUnixSeconds();
            lock (routeSync)
            {
                serverTimeOffsetSeconds = offset;
            }
            if (Math.Abs(offset) > 5)
            {
                LauncherLog.Write(
                    "launcher-clock-adjusted offsetSeconds=" +
                    offset.ToString());
            }
            return true;
        }

        /// <summary>
        /// Applies the last observed offset to the local clock; with an offset of 12, a local time
        /// of T is signed as T+12.
        /// </summary>
        private long SigningUnixSeconds()
        {
            long offset;
            lock (routeSync)
            {
                offset = serverTimeOffsetSeconds;
            }
            return LocalUnixSeconds() + offset;
        }

        /// <summary>
        /// Signs the request with HMAC-SHA256 over five lines joined by "\n": timestamp, a fresh
        /// 32-hex-digit nonce, the upper-cased method, the URI path without its query, and the
        /// lowercase hex SHA-256 of the payload. Query strings are therefore not covered by the
        /// signature.
        /// </summary>
        private void SignLauncherRequest(
            HttpWebRequest request,
            string method,
            Uri uri,
            byte[] payload)
        {
            var timestamp = SigningUnixSeconds();
            var nonce = Guid.NewGuid().ToString("N");
            string bodyHash;
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                bodyHash = ToLowerHex(sha256.ComputeHash(payload ?? new byte[0]));
            }
            var canonical = String.Join("\n", new[]
            {
                timestamp.ToString(),
                nonce,
                method.ToUpperInvariant(),
                uri.AbsolutePath,
                bodyHash
            });
            byte[] signature;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(
                       Encoding.UTF8.GetBytes(LauncherRequestKey)))
            {
                signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            }
            // The four headers set here are the values a receiver needs to rebuild the canonical
            // text and check the signature.
            request.Headers["X-Naruto-Launcher-Version"] = "1.0.29.0";
            request.Headers["X-Naruto-Launcher-Time"] =
                timestamp.ToString();
            request.Headers["X-Naruto-Launcher-Nonce"] = nonce;
            request.Headers["X-Naruto-Launcher-Signature"] =
                ToLowerHex(signature);
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits, so a 32-byte hash becomes 64 characters.
        /// </summary>
        private static string ToLowerHex(byte[] value)
        {
            var builder = new StringBuilder(value.Length * 2);
            foreach (var item in value)
            {
                builder.Append(item.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the whole body up to MaxResponseBytes and parses it as a JSON object. When parsing
        /// fails, a 5xx status, or an HTML-looking body from a Cloudflare-marked response, becomes
        /// a retryable edge exception; any other parse failure is rethrown unchanged.
        /// </summary>
        private Dictionary<string, object> ReadJson(HttpWebResponse response)
        {
            // Login/reconnect responses are small, structured API payloads.
            // A malfunctioning proxy must not be able to make the launcher
            // allocate unbounded memory.
            if (response.ContentLength > MaxResponseBytes)
            {
                throw new InvalidDataException("服务器响应过大。");
            }
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[4096];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // After 128 full 4096-byte chunks the buffer holds exactly 524288 bytes; any
                    // further byte fails this check.
                    if (buffer.Length + read > MaxResponseBytes)
                    {
                        throw new InvalidDataException("服务器响应过大。");
                    }
                    buffer.Write(chunk, 0, read);
                }
                var text = Encoding.UTF8.GetString(buffer.ToArray());
                try
                {
                    var value = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(text);
                    // A body such as "null" deserializes to null; the exception thrown here is
                    // caught below and classified like any other parse failure.
                    if (value == null)
                    {
                        throw new InvalidDataException("服务器响应格式错误。");
                    }
                    return value;
                }
                catch (Exception error)
                {
                    var contentType = response.ContentType ?? "";
                    var server = response.Server ?? "";
                    // The body counts as HTML-like when the content type mentions text/html or the
                    // text starts with "<" after leading whitespace.
                    var looksLikeEdgeBody =
                        contentType.IndexOf(
                            "text/html",
                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.TrimStart().StartsWith(
                            "<",
                            StringComparison.Ordinal);
                    var looksLikeCloudflare =
                        server.IndexOf(
                            "cloudflare",
                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                        !String.IsNullOrWhiteSpace(response.Headers["CF-Ray"]);
                    // A status of 500 or more is treated as retryable whatever the body, while an
                    // HTML body counts only when the Cloudflare server name or a CF-Ray header is
                    // also present.
                    if ((int)response.StatusCode >= 500 ||
                        (looksLikeEdgeBody && looksLikeCloudflare))
                    {
                        throw new LauncherEdgeResponseException(
                            "Unexpected edge response status=" +
                            ((int)response.StatusCode).ToString() +
                            " contentType=" + contentType,
                            true,
                            error);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up the route recorded for the body's captchaId and falls back to the preferred
        /// route for an unknown id or a null body.
        /// </summary>
        private string RouteForCaptcha(Dictionary<string, object> body)
        {
            var captchaId = body == null ? "" :
                MainForm.StringValue(body, "captchaId", "");
            lock (routeSync)
            {
                string route;
                if (captchaRoutes.TryGetValue(captchaId, out route))
                {
                    return route;
                }
                return preferredWebsiteRouteName;
            }
        }

        /// <summary>
        /// Races the portal route, started after 350 ms, against each site route, where the first
        /// route without a proxy starts at once. The first reply that passes CaptchaResponseValid
        /// wins, and its id is recorded against its route. An 8-second timeout makes pending
        /// fetches return null and ends in the generic error, while cancellation by the caller
        /// surfaces as OperationCanceledException.
        /// </summary>
        internal async Task<Dictionary<string, object>> GetCaptchaWithCancellationAsync(CancellationToken token)
        {
            using (var race = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                race.CancelAfter(8000);
                // A new GUID per call makes every captcha URL different, so no cached image can be
                // reused.
                var query = "?format=letters&cb=" + Guid.NewGuid().ToString("N");
                var routes = WebsiteRoutes("user/captcha" + query, PreferredWebsiteRouteName());
                var pending = new List<Task<CaptchaResult>>();
                pending.Add(FetchCaptchaAsync(new WebsiteRoute(
                    new Uri(new Uri(LauncherConfig.PortalBaseUrl), "user/captcha" + query), false, "portal"), 350, race.Token));
                for (var index = 0; index < routes.Length; index++)
                {
                    pending.Add(FetchCaptchaAsync(routes[index],
                        routes[index].UseSystemProxy ? 700 : (index == 0 ? 0 : 350), race.Token));
                }
                try
                {
                    while (pending.Count > 0)
                    {
                        var finished = await Task.WhenAny(pending).ConfigureAwait(false);
                        pending.Remove(finished);
                        // FetchCaptchaAsync catches its own errors and returns null, so this await
                        // does not throw and a failed route is simply skipped.
                        var result = await finished.ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        if (result != null)
                        {
                            var data = MainForm.DictValue(result.Response, "data");
                            var id = MainForm.StringValue(data, "captchaId", "");
                            lock (routeSync)
                            {
                                // An id already present is updated in place without being queued
                                // again, so the queue never holds duplicates and its size matches
                                // the map's.
                                if (!captchaRoutes.ContainsKey(id))
                                {
                                    captchaRouteOrder.Enqueue(id);
                                }
                                captchaRoutes[id] = result.Route.Name;
                                // The oldest ids are removed first, keeping at most 64
                                // captcha-to-route entries.
                                while (captchaRouteOrder.Count > 64)
                                {
                                    captchaRoutes.Remove(captchaRouteOrder.Dequeue());
                                }
                            }
                            ObserveServerTime(result.Response);
                            RememberWebsiteRoute(result.Route.Name, false);
                            LauncherLog.Write(
                                "captcha-source=" +
                                (result.Route.Name.Length == 0 ? "game-fallback" : result.Route.Name));
                            return result.Response;
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    throw new InvalidOperationException("验证码暂时无法取得，请稍后刷新或检查网络。");
                }
                finally
                {
                    // Cancels the fetches still running, in both the success and failure paths, so
                    // losing requests are aborted rather than left open.
                    race.Cancel();
                }
            }
        }

        private sealed class CaptchaResult
        {
            internal WebsiteRoute Route;
            internal Dictionary<string, object> Response;
        }

        /// <summary>
        /// Fetches and validates one captcha from one route after an optional delay. The request is
        /// built and signed here directly, so it does not pass the loopback check of
        /// RequestCoreAsync. Any failure, cancellation included, yields null, and failures are
        /// logged only when not caused by cancellation.
        /// </summary>
        private async Task<CaptchaResult> FetchCaptchaAsync(WebsiteRoute route, int delay, CancellationToken token)
        {
            try
            {
                if (delay > 0) await Task.Delay(delay, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                var request = (HttpWebRequest)WebRequest.Create(route.Uri);
                ConfigureIndependentHttps(request);
                request.AllowAutoRedirect = false;
                request.Method = "GET";
                if (!route.UseSystemProxy) request.Proxy = null;
                else if (request.Proxy != null) request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                request.KeepAlive = false;
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                // A separate connection group keeps captcha requests from sharing connections with
                // the other requests to the same endpoint.
                request.ConnectionGroupName = "launcher-captcha";
                request.ServicePoint.ConnectionLimit = Math.Max(
                    8,
                    request.ServicePoint.ConnectionLimit);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.UserAgent = "4399NarutoPlayerLauncher/1.0";
                request.Accept = "application/json";
                SignLauncherRequest(request, "GET", route.Uri, new byte[0]);
                // The abort registration wraps the awaited response, so cancelling during the wait
                // aborts the request and ends GetResponseAsync with an error.
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    var responseValue = ReadJson(response);
                    token.ThrowIfCancellationRequested();
                    if (!CaptchaResponseValid(responseValue))
                    {
                        throw new InvalidDataException("验证码响应无效。");
                    }
                    return new CaptchaResult { Route = route, Response = responseValue };
                }
            }
            catch (Exception error)
            {
                if (!token.IsCancellationRequested)
                {
                    LauncherLog.Write(
                        "captcha-route-failed route=" + route.Name +
                        " error=" + SafeError(error));
                }
                return null;
            }
        }

        /// <summary>
        /// Applies only when the request targets the host and port of DirectSiteBaseUrl. It then
        /// requires https, sends the SiteBaseUrl host name in the Host header and bypasses any
        /// proxy, so the direct address is reached under the site's name.
        /// </summary>
        private void ConfigureIndependentHttps(HttpWebRequest request)
        {
            if (String.IsNullOrWhiteSpace(config.DirectSiteBaseUrl))
            {
                return;
            }
            var direct = new Uri(config.DirectSiteBaseUrl);
            if (request.RequestUri.Host != direct.Host ||
                request.RequestUri.Port != direct.Port)
            {
                return;
            }
            if (direct.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("备用线路必须使用 HTTPS。");
            }
            request.Host = new Uri(config.SiteBaseUrl).Host;
            request.Proxy = null;
        }

        private void InvalidateWebsiteRoute(string name)
        {
            lock (routeSync)
            {
                // Do not forget a successful alternate route. A sustained
                // failing primary must remain able to reconnect through a
                // status endpoint without losing the user's login state.
                if (preferredWebsiteRouteName == name)
                {
                    websiteRouteValidUntil = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Returns at once while the validity window is open and a preferred route is known.
        /// Otherwise it starts a probe, or joins one still running, and awaits it; a failed probe
        /// throws here and stops the request that called it.
        /// </summary>
        private async Task EnsureHealthyWebsiteRouteAsync()
        {
            Task<Dictionary<string, object>> attempt;
            lock (routeSync)
            {
                if (websiteRouteValidUntil > DateTime.UtcNow &&
                    !String.IsNullOrEmpty(preferredWebsiteRouteName))
                {
                    return;
                }
                // A finished probe, whether it succeeded or failed, is replaced, so a failure is
                // not cached and the next caller probes again.
                if (websiteSelection == null || websiteSelection.IsCompleted)
                {
                    websiteSelection = ReadWebsiteFastAsync("user/health");
                }
                attempt = websiteSelection;
            }
            await attempt;
        }

        private sealed class WebsiteResult
        {
            internal WebsiteRoute Route;
            internal Dictionary<string, object> Response;
        }

        /// <summary>
        /// Probes one route through RequestCoreAsync after an optional delay. Paths ending in
        /// update-manifest.json must return a parsable "version"; any other path must return code
        /// 0. A missing code defaults to 1 and fails. Every failure returns null.
        /// </summary>
        private async Task<WebsiteResult> ProbeWebsiteAsync(WebsiteRoute route, int delay, CancellationToken token)
        {
            try
            {
                if (delay > 0) await Task.Delay(delay, token).ConfigureAwait(false);
                var response = await RequestCoreAsync("GET", route.Uri, null, null, null, route.UseSystemProxy, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                var updating = route.Uri.AbsolutePath.EndsWith(
                    "update-manifest.json",
                    StringComparison.Ordinal);
                Version manifestVersion;
                if (updating
                        ? !Version.TryParse(MainForm.StringValue(response, "version", ""),
                            out manifestVersion)
                        : MainForm.IntValue(response, "code", 1) != 0)
                    throw new InvalidDataException("线路探测未返回有效数据。");
                return new WebsiteResult { Route = route, Response = response };
            }
            catch (Exception error)
            {
                if (!token.IsCancellationRequested)
                {
                    LauncherLog.Write(
                        "website-probe-failed route=" + route.Name +
                        " path=" + route.Uri.AbsolutePath +
                        " error=" + SafeError(error));
                }
                return null;
            }
        }

        /// <summary>
        /// Probes every route at once, with proxied routes held back 500 ms, under a shared
        /// 8-second limit. The first valid reply sets the preferred route, opens a 30-second
        /// validity window and is returned, and the other probes are cancelled in the finally
        /// block.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadWebsiteFastAsync(string path)
        {
            using (var stop = new CancellationTokenSource(8000))
            {
                var pending = new List<Task<WebsiteResult>>();
                foreach (var route in WebsiteRoutes(path))
                    pending.Add(ProbeWebsiteAsync(route, route.UseSystemProxy ? 500 : 0, stop.Token));
                try
                {
                    while (pending.Count > 0)
                    {
                        var finished = await Task.WhenAny(pending).ConfigureAwait(false);
                        pending.Remove(finished);
                        var result = await finished.ConfigureAwait(false);
                        if (result != null)
                        {
                            ObserveServerTime(result.Response);
                            lock (routeSync)
                            {
                                preferredWebsiteRouteName = result.Route.Name;
                                websiteRouteValidUntil = DateTime.UtcNow.AddSeconds(30);
                            }
                            LauncherLog.Write("website-route-selected route=" + result.Route.Name +
                                " path=" + result.Route.Uri.AbsolutePath);
                            return result.Response;
                        }
                    }
                    throw new InvalidOperationException("官网及独立 HTTPS 线路均连接失败，请稍后重试。");
                }
                finally { stop.Cancel(); }
            }
        }

        internal Task<Dictionary<string, object>> GetUpdateManifestAsync()
        {
            // Makes no network request: it reports the running assembly's own version together
            // with a flag for manual updates.
            var local = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return Task.FromResult(new Dictionary<string, object>{
                {"version", local},
                {"localManualUpdate", true}});
        }

        // Dedicated long-lived transfer connection. Bytes are authenticated before the
        // caller is allowed to replace any part of the installed launcher.
        internal async Task DownloadUpdateFileAsync(Uri original, string destination, string expectedSha256)
        {
            // The download URL must use https on exactly the configured site's host and port; any
            // other source is rejected before a connection is made.
            var configuredSite = new Uri(config.SiteBaseUrl);
            if (original.Scheme != Uri.UriSchemeHttps ||
                original.Host != configuredSite.Host ||
                original.Port != configuredSite.Port)
            {
                throw new InvalidDataException("更新下载地址未通过 HTTPS 安全检查。");
            }
            // The expected hash must be exactly 64 hex digits in either case, matching the
            // comparison below, which ignores case.
            if (String.IsNullOrEmpty(expectedSha256) || expectedSha256.Length != 64 || !Regex.IsMatch(expectedSha256, "\\A[0-9a-fA-F]{64}\\z"))
            {
                throw new InvalidDataException("更新包校验值无效。");
            }
            await EnsureHealthyWebsiteRouteAsync();
            // The URL's path and query are resolved again against SiteBaseUrl through
            // WebsiteRoutes, so the request goes to each configured route rather than to the given
            // URL object.
            foreach (var route in WebsiteRoutes(
                         original.PathAndQuery.TrimStart('/')))
            {
                try
                {
                    await Task.Run(delegate
                    {
                        var request = (HttpWebRequest)WebRequest.Create(route.Uri);
                        ConfigureIndependentHttps(request);
                        if (!route.UseSystemProxy)
                        {
                            request.Proxy = null;
                        }
                        else if (request.Proxy != null)
                        {
                            request.Proxy.Credentials =
                                CredentialCache.DefaultCredentials;
                        }
                        request.AllowAutoRedirect = false;
                        request.Timeout = 8000;
                        // Single calls time out after 8 seconds and each read or write after 15,
                        // while the source below aborts the whole transfer after 180 seconds.
                        request.ReadWriteTimeout = 15000;
                        request.KeepAlive = false;
                        request.UserAgent = "4399NarutoPlayerLauncher/1.0";
                        using (var limit = new CancellationTokenSource(180000))
                        using (limit.Token.Register(request.Abort))
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            // Any status other than 200, including redirects, which are not
                            // followed, is rejected, as is a declared length above 512 MiB.
                            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 512L * 1024 * 1024)
                            {
                                throw new InvalidDataException("更新下载响应无效。");
                            }
                            using (var input = response.GetResponseStream())
                            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                var chunk = new byte[64 * 1024];
                                long total = 0;
                                int read;
                                while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                                {
                                    total += read;
                                    // The running total is checked on every chunk, so an
                                    // undeclared or understated length still cannot push the file
                                    // past 512 MiB.
                                    if (total > 512L * 1024 * 1024)
                                    {
                                        throw new InvalidDataException("更新包过大。");
                                    }
                                    output.Write(chunk, 0, read);
                                }
                                // When a length was declared, the bytes received must match it
                                // exactly; an unknown length of -1 skips this check.
                                if (response.ContentLength >= 0 && total != response.ContentLength)
                                {
                                    throw new InvalidDataException("更新包传输不完整。");
                                }
                            }
                            using (var input = File.OpenRead(destination))
                            using (var digest = System.Security.Cryptography.SHA256.Create())
                            {
                                // The hash is read back from disk after the writer is closed, so
                                // what is checked is exactly what was stored. BitConverter gives
                                // upper-case hex, which the comparison below accepts.
                                var actual = BitConverter.ToString(digest.ComputeHash(input)).Replace("-", "");
                                if (!String.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidDataException("更新包 SHA-256 校验失败。");
                                }
                            }
                        }
                    });
                    LauncherLog.Write(
                        "update-download-route=" + route.Name);
                    return;
                }
                catch (Exception error)
                {
                    // A failed route only shortens the health window and is logged; the loop goes
                    // on to the next route, and the error below is thrown once all routes have
                    // failed.
                    InvalidateWebsiteRoute(route.Name);
                    LauncherLog.Write(
                        "update-download-failed route=" + route.Name +
                        " error=" + SafeError(error));
                }
            }
            throw new InvalidOperationException(
                "官网及备用线路均无法下载更新包，请稍后重试。");
        }

        internal Task<Dictionary<string, object>> GetServerListAsync()
        {
            // Fetching the server list allows ambiguous retries, like the other calls that pass
            // true here.
            return WebsiteRequestAsync(
                "POST",
                "game/server_list",
                new Dictionary<string, object>(),
                null,
                null,
                true);
        }

        internal Task<Dictionary<string, object>> ChangePasswordAsync(
            string token,
            string currentPassword,
            string newPassword,
            string confirmPassword,
            string captchaId,
            string captchaAnswer)
        {
            var body = new Dictionary<string, object>();
            body["currentPassword"] = currentPassword;
            body["newPassword"] = newPassword;
            body["confirmPassword"] = confirmPassword;
            body["captchaId"] = captchaId;
            body["captchaAnswer"] = captchaAnswer;
            // Password changes send the session token in the "token" header and do not allow
            // ambiguous retries.
            return WebsiteRequestAsync("POST", "user/change_password", body, token, null, false);
        }

        internal Task<Dictionary<string, object>> LogoutAsync(string token)
        {
            return WebsiteRequestAsync("POST", "user/logout", new Dictionary<string, object>(), token, null, false);
        }

        internal Task<Dictionary<string, object>> LotteryAsync(string token, Dictionary<string, object> body)
        {
            return WebsiteRequestAsync("POST", "api/launcher/lottery", body, token, null, false);
        }

        internal Task<Dictionary<string, object>> CreateLotteryWebSessionAsync(string token)
        {
            // Opening a lottery web session allows ambiguous retries, unlike LotteryAsync, which
            // sends its caller-built body without them.
            return WebsiteRequestAsync("POST", "api/launcher/lottery-web-session",
                new Dictionary<string, object>(), token, null, true);
        }
    }
}
