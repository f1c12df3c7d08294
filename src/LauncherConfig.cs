/*
 * Holds the fixed hosts and portal URLs plus instance defaults for the site and game bases. Load
 * reads launcher.json from the given directory and can only override ServerName; a missing,
 * oversized or unreadable file leaves every default. ReadProductionUrl accepts a URL only if it is
 * http or https on SiteHost, with an optional required port, and normalizes the trailing slash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
namespace PritaTia {
internal sealed class LauncherConfig {
    internal const string DisplayName = "GalnoTec";
    internal static readonly string SiteHost = "127.0.0.1";
    internal static readonly string SiteFallbackHost = "127.0.0.1";
    internal static readonly string GameHost = "127.0.0.1";
    internal const string PortalBaseUrl = "http://127.0.0.1:13002/";
    internal const string PortalLotteryUrl = "http://127.0.0.1:13002/lottery.html";
    internal const string PortalSponsorUrl = "http://127.0.0.1:13002/recharge.html#deposit";
    public string SiteBaseUrl = "http://127.0.0.1:13005/";
    public string SiteFallbackBaseUrl = "http://127.0.0.1:13005/";
    public string DirectSiteBaseUrl = "";
    public string GameBaseUrl = "http://" + GameHost + ":13001/";
    public string ServerName = "本地服 · 木叶村";
    internal static LauncherConfig Load(string directory) {
        LauncherConfig config = new LauncherConfig();
        string path = Path.Combine(directory, "launcher.json");
        if (!File.Exists(path)) return config;
        try {
            // Files over 32 KB are ignored and defaults returned.
            if (new FileInfo(path).Length > 32 * 1024) return config;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> row =
                serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            // A JSON document of just null deserializes to null.
            if (row == null) return config;
            object serverName;
            if (row.TryGetValue("ServerName", out serverName)) {
                string value = Convert.ToString(serverName).Trim();
                // After trimming, names must be 1 to 40 characters; blank or longer values keep
                // the default.
                if (value.Length >= 1 && value.Length <= 40) config.ServerName = value;
            }
        } catch { }
        return config;
    }
    private static string ReadProductionUrl(Dictionary<string, object> row, string key, string fallback, int? requiredPort) {
        object value;
        Uri uri;
        // A missing key or text that is not an absolute URL falls back.
        if (!row.TryGetValue(key, out value) || !Uri.TryCreate(Convert.ToString(value), UriKind.Absolute, out uri))
            return fallback;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return fallback;
        if (!string.Equals(uri.Host, SiteHost, StringComparison.OrdinalIgnoreCase)) return fallback;
        // Uri.Port reports 80 or 443 when no port is written, so a required port must match that
        // default.
        if (requiredPort.HasValue && uri.Port != requiredPort.Value) return fallback;
        // A path such as "/api" becomes "/api/".
        return uri.AbsoluteUri.EndsWith("/") ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
    }
}
}
