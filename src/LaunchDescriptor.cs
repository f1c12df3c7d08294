/*
 * Turns the server's runtime dictionary and a launch identity into the movie URL and URL-encoded
 * FlashVars. The movie and asset URLs must be on GameHost port 13001 with the movie path ending in
 * /Main.swf, and the advertised host must be that IP with port 13003; otherwise
 * InvalidDataException is thrown. An optional proxy base rewrites both URLs onto the proxy. Build
 * sets only Movie, FlashVars, Title and Quality, so the other fields keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
namespace PritaTia {
internal sealed class LaunchDescriptor {
    internal string Movie;
    internal string FlashVars;
    internal string Title;
    internal string Quality;
    internal string RenderMode = "Direct";
    internal int ScalePercent = 100;
    internal bool BackgroundEnergySaving = true;
    internal static LaunchDescriptor Build(LauncherConfig config, Dictionary<string, object> runtime,
        LaunchIdentity identity, string quality) {
        // Passing null for the proxy keeps the direct server URLs.
        return Build(config, runtime, identity, quality, null);
    }
    internal static LaunchDescriptor Build(LauncherConfig config, Dictionary<string, object> runtime,
        LaunchIdentity identity, string quality, string proxyBaseUrl) {
        string movie = MainForm.StringValue(runtime, "nativeMovieUrl", "");
        string assets = MainForm.StringValue(runtime, "nativeAssetBaseUrl", "");
        string host = MainForm.StringValue(runtime, "advertiseHost", "");
        // A missing port reads as 0 and fails the 13003 check below.
        int port = MainForm.IntValue(runtime, "nativeGamePort", 0);
        Uri movieUri, assetUri;
        if (!Uri.TryCreate(movie, UriKind.Absolute, out movieUri) || !Uri.TryCreate(assets, UriKind.Absolute, out assetUri))
            throw new InvalidDataException("游戏资源地址无效。");
        // Uri.Port supplies the scheme default when none is written, so an http URL without a port
        // reads as 80 and is rejected.
        if (movieUri.Host != LauncherConfig.GameHost || movieUri.Port != 13001 ||
            assetUri.Host != LauncherConfig.GameHost || assetUri.Port != 13001 ||
            !movieUri.AbsolutePath.EndsWith("/Main.swf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("游戏资源来源校验失败。");
        IPAddress address;
        // The host must parse as an IP, and its normalized text must equal GameHost; a hostname
        // fails TryParse.
        if (!IPAddress.TryParse(host, out address) || !string.Equals(address.ToString(), LauncherConfig.GameHost, StringComparison.Ordinal) || port != 13003)
            throw new InvalidDataException("游戏线路配置无效。");
        Dictionary<string, string> values = new Dictionary<string, string>();
        values["ip"] = host; values["server"] = host; values["port"] = port.ToString();
        string loaderBase = assets; string swfBase = movie;
        if (!string.IsNullOrWhiteSpace(proxyBaseUrl)) {
            // The asset path loses its leading slash and is appended directly, so the proxy base
            // is joined exactly as given; a path "/res" becomes proxy + "res/".
            loaderBase = proxyBaseUrl + assetUri.AbsolutePath.TrimStart('/');
            // Only the asset base gets a trailing slash; the movie stays a file path.
            if (!loaderBase.EndsWith("/", StringComparison.Ordinal)) loaderBase += "/";
            swfBase = proxyBaseUrl + movieUri.AbsolutePath.TrimStart('/');
        }
        values["baseUrl"] = loaderBase; values["language"] = "zh-Hans"; values["simplifiedChinese"] = "1";
        values["userName"] = identity.Username; values["username"] = identity.Username;
        // The launch token, with a fixed prefix, is sent in place of a password.
        values["password"] = "launch:" + identity.LaunchToken;
        values["userId"] = identity.CharacterId; values["characterId"] = identity.CharacterId;
        values["serverId"] = "1"; values["line"] = "1"; values["partner"] = "gongyi";
        values["local"] = "1"; values["enableDownload"] = "1"; values["forbidXiaoFei"] = "0";
        values["fightNotice"] = "0"; values["hideXianFa"] = "0"; values["hideFavMenu"] = "0";
        values["kuafucharge"] = "1"; values["huigui"] = "1"; values["shituSwitch"] = "1";
        values["gameSwitch"] = "lunhuiyan:0_kunchong:0_jieyin:0_zhongrenkaoshi:0_huoyuedu:0_chongwuroughun:0_famillyshop:0_mysteryshop:0_juedou:0";
        StringBuilder builder = new StringBuilder();
        foreach (KeyValuePair<string, string> item in values) {
            if (builder.Length > 0) builder.Append('&');
            // Keys and values are encoded separately, so an '&' or '=' inside a value such as the
            // token cannot split a pair.
            builder.Append(HttpUtility.UrlEncode(item.Key)).Append('=').Append(HttpUtility.UrlEncode(item.Value));
        }
        return new LaunchDescriptor {
            Movie = swfBase, FlashVars = builder.ToString(),
            Title = "GalnoTec - " + identity.Username, Quality = quality
        };
    }
}
}
