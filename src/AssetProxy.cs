using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PritaTia {
/// <summary>
/// Loopback HTTP proxy between the Flash player and the game server. Each GET is fetched from
/// upstream with the launch headers and the asset key, kept in the protected asset cache and
/// revalidated by ETag. When upstream cannot be reached, the cached record is served, then the
/// fallback upstream is tried, and otherwise the answer is 502.
/// </summary>
internal sealed class AssetProxy : IDisposable {
  private const int MaxHeaderBytes = 16 * 1024;
  private const int MaxPayloadBytes = 48 * 1024 * 1024;
  private readonly TcpListener listener;
  private readonly Uri upstream, fallback;
  private readonly Dictionary<string,string> headers = new Dictionary<string,string>();
  private readonly ProtectedAssetCache cache;
  private readonly List<TcpClient> clients = new List<TcpClient>();
  private int disposed;
  internal string LocalBaseUrl { get; private set; }

  private sealed class Reply {
    internal int Status;
    internal ProtectedAssetCache.Record Record;
  }

  private AssetProxy(Uri upstream,string username,string launchToken,string assetToken,string assetKey,string cacheRoot,Uri cacheOrigin,Uri fallback) {
    this.upstream = upstream; this.fallback = fallback;
    // The same three launch headers ApiClient.RuntimeAsync sends, plus the asset key.
    headers["X-Naruto-Launch-User"] = username ?? "";
    headers["X-Naruto-Launch-Token"] = launchToken ?? "";
    headers["X-Naruto-Asset-Token"] = assetToken ?? "";
    headers["X-Naruto-Asset-Key"] = assetKey ?? "";
    cache = new ProtectedAssetCache(cacheOrigin ?? upstream, cacheRoot);
    // A plain socket: an ordinary Windows user may not register an HttpListener prefix.
    listener = new TcpListener(IPAddress.Loopback, 0);
  }

  internal static AssetProxy Start(Uri upstream,string username,string launchToken,string assetToken,string assetKey,string cacheRoot = null,Uri cacheOrigin = null,Uri fallback = null) {
    AssetProxy proxy = new AssetProxy(upstream, username, launchToken, assetToken, assetKey, cacheRoot, cacheOrigin, fallback);
    proxy.listener.Start();
    proxy.LocalBaseUrl = "http://127.0.0.1:" + ((IPEndPoint)proxy.listener.LocalEndpoint).Port + "/";
    proxy.listener.BeginAcceptTcpClient(proxy.Accepted, null);
    return proxy;
  }

  private void Accepted(IAsyncResult result) {
    TcpClient client;
    try { client = listener.EndAcceptTcpClient(result); } catch (Exception) { return; }
    try { listener.BeginAcceptTcpClient(Accepted, null); } catch (Exception) { }
    lock (clients) {
      if (Volatile.Read(ref disposed) != 0) { client.Close(); return; }
      clients.Add(client);
    }
    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
  }

  private void Serve(TcpClient client) {
    try {
      // Only this machine may use the proxy.
      if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)) return;
      client.ReceiveTimeout = 8000; client.SendTimeout = 8000;
      NetworkStream stream = client.GetStream();
      string[] lines = ReadHead(stream);
      if (lines == null) return;
      string[] request = lines[0].Split(' ');
      if (request.Length != 3) { Send(stream, 400, null, null); return; }
      if (request[0] != "GET") { Send(stream, 405, null, null); return; }
      // Only a path on this proxy is forwarded, never an absolute URL.
      if (!request[1].StartsWith("/", StringComparison.Ordinal) || request[1].StartsWith("//", StringComparison.Ordinal)) { Send(stream, 400, null, null); return; }
      string relative = request[1].Substring(1), match = null;
      foreach (string line in lines)
        if (line.StartsWith("If-None-Match:", StringComparison.OrdinalIgnoreCase)) match = line.Substring(14).Trim();
      Reply reply = Fetch(relative);
      if (reply.Status == 200 && match != null && match == reply.Record.ETag) { Send(stream, 304, reply.Record, null); return; }
      Send(stream, reply.Status, reply.Record, reply.Record == null ? null : reply.Record.Payload);
    } catch (Exception error) { LauncherLog.Write("asset-proxy-failed " + error.GetType().Name); }
    finally {
      lock (clients) clients.Remove(client);
      client.Close();
    }
  }

  /// <summary>
  /// Reads the request line and headers, at most 16 KiB, up to the blank line.
  /// </summary>
  private static string[] ReadHead(Stream stream) {
    MemoryStream head = new MemoryStream();
    int value, matched = 0;
    while (matched < 4 && (value = stream.ReadByte()) >= 0) {
      head.WriteByte((byte)value);
      if (head.Length > MaxHeaderBytes) return null;
      matched = value == (matched % 2 == 0 ? '\r' : '\n') ? matched + 1 : value == '\r' ? 1 : 0;
    }
    if (matched < 4) return null;
    return Encoding.ASCII.GetString(head.ToArray()).TrimEnd('\r', '\n').Split(new string[] { "\r\n" }, StringSplitOptions.None);
  }

  private Reply Fetch(string relative) {
    ProtectedAssetCache.Record cached = cache.Read(relative);
    try { return Download(upstream, relative, cached); }
    catch (WebException error) { LauncherLog.Write("asset-upstream-unreachable status=" + error.Status); }
    if (cached != null) return new Reply { Status = 200, Record = cached };
    if (fallback != null) {
      try { return Download(fallback, relative, null); }
      catch (WebException error) { LauncherLog.Write("asset-fallback-unreachable status=" + error.Status); }
    }
    return new Reply { Status = 502 };
  }

  /// <summary>
  /// A 304 serves the cached record and a 200 stores a new one. Any other status from upstream is
  /// passed on with its body and nothing is cached. Only a failure to reach upstream throws.
  /// </summary>
  private Reply Download(Uri origin,string relative,ProtectedAssetCache.Record cached) {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, relative));
    request.Proxy = null;
    request.AllowAutoRedirect = false;
    request.KeepAlive = false;
    request.Timeout = 8000;
    request.ReadWriteTimeout = 8000;
    request.UserAgent = "4399NarutoPlayerLauncher/1.0";
    foreach (KeyValuePair<string,string> pair in headers) request.Headers[pair.Key] = pair.Value;
    if (cached != null) request.Headers[HttpRequestHeader.IfNoneMatch] = cached.ETag;
    HttpWebResponse response;
    try { response = (HttpWebResponse)request.GetResponse(); }
    catch (WebException error) {
      response = error.Response as HttpWebResponse;
      if (response == null) throw;
    }
    using (response) {
      int status = (int)response.StatusCode;
      if (status == 304 && cached != null) return new Reply { Status = 200, Record = cached };
      string type = response.ContentType ?? "";
      if (type.Length == 0) type = "application/octet-stream";
      byte[] payload = ReadBody(response);
      ProtectedAssetCache.Record record = new ProtectedAssetCache.Record { ContentType = type, Payload = payload, ETag = ProtectedAssetCache.ContentETag(payload, type) };
      if (status == 200) cache.Write(relative, record);
      return new Reply { Status = status, Record = record };
    }
  }

  private static byte[] ReadBody(HttpWebResponse response) {
    if (response.ContentLength > MaxPayloadBytes) throw new InvalidDataException("资源文件过大。");
    using (Stream input = response.GetResponseStream())
    using (MemoryStream buffer = new MemoryStream()) {
      byte[] chunk = new byte[64 * 1024];
      int read;
      while ((read = input.Read(chunk, 0, chunk.Length)) > 0) {
        if (buffer.Length + read > MaxPayloadBytes) throw new InvalidDataException("资源文件过大。");
        buffer.Write(chunk, 0, read);
      }
      return buffer.ToArray();
    }
  }

  private static void Send(Stream stream,int status,ProtectedAssetCache.Record record,byte[] body) {
    StringBuilder head = new StringBuilder();
    head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(status == 200 ? "OK" : status == 304 ? "Not Modified" : "Error").Append("\r\n");
    if (record != null) head.Append("Content-Type: ").Append(record.ContentType).Append("\r\nETag: ").Append(record.ETag).Append("\r\n");
    head.Append("Content-Length: ").Append(body == null ? 0 : body.Length).Append("\r\nConnection: close\r\n\r\n");
    byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
    stream.Write(bytes, 0, bytes.Length);
    if (body != null) stream.Write(body, 0, body.Length);
  }

  /// <summary>
  /// Stops listening and ends every open connection. Later calls do nothing.
  /// </summary>
  public void Dispose() {
    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
    listener.Stop();
    lock (clients) { foreach (TcpClient client in clients) client.Close(); clients.Clear(); }
  }
}
}
