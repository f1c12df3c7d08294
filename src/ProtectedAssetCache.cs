/*
 * Caches downloaded assets on disk, one file per origin and path. Each file holds a record
 * (marker, key, ETag, content type, payload) inside an encrypted, MAC-checked envelope whose keys
 * are wrapped with per-user DPAPI. Read unwraps the file, checks the record's key and its
 * content-hash ETag, and rewrites entries stored in the older format. Write encrypts outside the
 * lock, then under a static lock replaces the file, tracks a per-root byte budget and prunes the
 * oldest-written files. Clear advances a generation counter so that writes begun earlier are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PritaTia {
/// <summary>
/// Protected launcher asset cache.  Entries are keyed by the SHA-256 of the
/// upstream origin and the relative asset path, and each read validates the
/// stored key and content ETag before returning bytes.  Per-user DPAPI uses
/// namespace-specific entropy; corrupt, foreign, oversized or reparse-point
/// cache objects miss.
/// </summary>
internal sealed class ProtectedAssetCache {
  /// <summary>
  /// 48 MiB payload cap; the blob cap adds 16 KiB for the marker, wrapped keys, IV, MAC, lengths
  /// and padding.
  /// </summary>
  private const int MaxPayloadBytes = 48 * 1024 * 1024;
  private const int MaxBlobBytes = MaxPayloadBytes + 16 * 1024;
  /// <summary>
  /// 1 GiB total per root by default; a single entry larger than the limit is never stored.
  /// </summary>
  internal const long DefaultLimit = 1024L * 1024L * 1024L;
  private static readonly object FileLock = new object();
  private static long ClearGeneration = 0; // Incremented only while holding FileLock.
  /// <summary>
  /// Byte budgets are keyed by root path case-insensitively and shared by every instance on that
  /// root; they are only touched under FileLock.
  /// </summary>
  private static readonly Dictionary<string,Budget> Budgets=new Dictionary<string,Budget>(StringComparer.OrdinalIgnoreCase);
  private static readonly byte[] EnvelopePrefix=Encoding.ASCII.GetBytes("4399ENC2");
  internal static string DefaultRoot {
    get {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"4399NarutoLauncherGo","ProtectedAssets-v1");
    }
  }
  internal sealed class Record {
    internal string ETag;
    internal string ContentType;
    internal byte[] Payload;
  }
  private readonly string root, origin;
  private readonly long limit;
  internal ProtectedAssetCache(Uri upstream,string testRoot=null,long byteLimit=DefaultLimit) {
    root=Path.GetFullPath(testRoot ?? DefaultRoot);
    origin=upstream.GetComponents(UriComponents.Scheme|UriComponents.Host|UriComponents.Port|UriComponents.Path,UriFormat.UriEscaped).TrimEnd(new char[]{'/'})+"/";
    // The limit is clamped to at least one byte.
    limit=Math.Max(1L,byteLimit);
  }
  /// <summary>
  /// The file name is the 64-character lowercase hex SHA-256 of origin plus relative path, so
  /// relative paths never reach the file system.
  /// </summary>
  private string Key(string relative) {
    using (SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(origin+relative)));
  }
  private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-","").ToLowerInvariant(); }
  private static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("4399-protected-cache-v1\0"+key); }
  private static byte[] EnvelopeEntropy(string key) { return Encoding.UTF8.GetBytes("4399-protected-cache-v2\0"+key); }
  /// <summary>
  /// Equal lengths are required; every byte difference is ORed together with no early exit.
  /// </summary>
  private static bool Equal(byte[] a,byte[] b) {
    if (a.Length!=b.Length) return false;
    int d=0; for (int n=0;n<a.Length;n++) d|=a[n]^b[n]; return d==0;
  }
  /// <summary>
  /// The MAC covers a label binding the cache key, then the wrapped keys, IV and ciphertext.
  /// Changing any part, or moving a blob to another key, fails the check.
  /// </summary>
  private static byte[] Authentication(byte[] secret,string key,byte[] wrapped,byte[] iv,byte[] cipher) {
    using (HMACSHA256 auth=new HMACSHA256(secret)) {
      byte[] label=Encoding.UTF8.GetBytes("4399-cache-envelope-v2\0"+key+"\0");
      auth.TransformBlock(label,0,label.Length,label,0);
      auth.TransformBlock(wrapped,0,wrapped.Length,wrapped,0);
      auth.TransformBlock(iv,0,iv.Length,iv,0);
      auth.TransformFinalBlock(cipher,0,cipher.Length);
      return auth.Hash;
    }
  }
  /// <summary>
  /// 64 random bytes are split into an AES-256 key and an HMAC key, and all 64 are wrapped with
  /// DPAPI. The output layout is: prefix, int32 wrapped length, wrapped keys, 16-byte IV, 32-byte
  /// MAC, int32 cipher length, cipher. Both keys and the material are cleared in the finally
  /// blocks.
  /// </summary>
  private static byte[] Protect(byte[] plain,string key) {
    byte[] material=new byte[64];
    try {
      using (RandomNumberGenerator random=RandomNumberGenerator.Create()) random.GetBytes(material);
      byte[] aesKey=new byte[32],hmacKey=new byte[32];
      Buffer.BlockCopy(material,0,aesKey,0,32); Buffer.BlockCopy(material,32,hmacKey,0,32);
      try {
        byte[] wrappedMaterial=ProtectedData.Protect(material,EnvelopeEntropy(key),DataProtectionScope.CurrentUser);
        using (Aes aes=Aes.Create()) {
          aes.Key=aesKey; aes.Mode=CipherMode.CBC; aes.Padding=PaddingMode.PKCS7; aes.GenerateIV();
          byte[] cipher;
          using (ICryptoTransform e=aes.CreateEncryptor()) cipher=e.TransformFinalBlock(plain,0,plain.Length);
          byte[] mac=Authentication(hmacKey,key,wrappedMaterial,aes.IV,cipher);
          using (MemoryStream output=new MemoryStream())
          using (BinaryWriter writer=new BinaryWriter(output,Encoding.UTF8)) {
            writer.Write(EnvelopePrefix);
            writer.Write(wrappedMaterial.Length);
            writer.Write(wrappedMaterial);
            writer.Write(aes.IV);
            writer.Write(mac);
            writer.Write(cipher.Length);
            writer.Write(cipher);
            return output.ToArray();
          }
        }
      } finally {
        Array.Clear(aesKey,0,aesKey.Length); Array.Clear(hmacKey,0,hmacKey.Length);
      }
    } finally { Array.Clear(material,0,material.Length); }
  }
  private static byte[] Unprotect(byte[] blob,string key,out bool legacy) {
    // A blob shorter than the prefix, or not starting with it, is an older entry. It is plain
    // DPAPI with the v1 entropy, and Read re-wraps it.
    legacy=blob.Length<EnvelopePrefix.Length;
    if (!legacy) for (int i=0;i<EnvelopePrefix.Length;i++) if (blob[i]!=EnvelopePrefix[i]) { legacy=true; break; }
    if (legacy) return ProtectedData.Unprotect(blob,Entropy(key),DataProtectionScope.CurrentUser);
    using (MemoryStream input=new MemoryStream(blob,false)) using (BinaryReader reader=new BinaryReader(input,Encoding.UTF8)) {
      reader.ReadBytes(EnvelopePrefix.Length);
      int wrappedLength=reader.ReadInt32();
      // After the wrapped keys, at least 52 bytes must remain: 16 for the IV, 32 for the MAC and 4
      // for the cipher length.
      if (wrappedLength<=0 || wrappedLength>16*1024 || input.Length-input.Position<wrappedLength+52) throw new CryptographicException("Invalid cache envelope");
      byte[] wrappedMaterial=reader.ReadBytes(wrappedLength);
      byte[] iv=reader.ReadBytes(16);
      byte[] storedMac=reader.ReadBytes(32);
      int cipherLength=reader.ReadInt32();
      // The cipher must be a non-empty multiple of the 16-byte AES block and must fill the rest of
      // the blob exactly.
      if (cipherLength<=0 || cipherLength>MaxBlobBytes || cipherLength%16!=0 || input.Length-input.Position!=cipherLength)
        throw new CryptographicException("Invalid cache envelope");
      byte[] cipher=reader.ReadBytes(cipherLength);
      byte[] material=ProtectedData.Unprotect(wrappedMaterial,EnvelopeEntropy(key),DataProtectionScope.CurrentUser);
      byte[] aesKey=new byte[32],hmacKey=new byte[32];
      try {
        if (material.Length!=64) throw new CryptographicException("Invalid cache key");
        Buffer.BlockCopy(material,0,aesKey,0,32); Buffer.BlockCopy(material,32,hmacKey,0,32);
        // The MAC is checked before decrypting, so altered ciphertext never reaches padding
        // removal.
        if (!Equal(storedMac,Authentication(hmacKey,key,wrappedMaterial,iv,cipher))) throw new CryptographicException("Invalid cache authentication");
        using (Aes aes=Aes.Create()) {
          aes.Key=aesKey; aes.IV=iv; aes.Mode=CipherMode.CBC; aes.Padding=PaddingMode.PKCS7;
          using (ICryptoTransform d=aes.CreateDecryptor()) return d.TransformFinalBlock(cipher,0,cipher.Length);
        }
      } finally { Array.Clear(material,0,material.Length); Array.Clear(aesKey,0,aesKey.Length); Array.Clear(hmacKey,0,hmacKey.Length); }
    }
  }
  private static bool Regular(string path) { return (File.GetAttributes(path)&FileAttributes.ReparsePoint)==0; }
  /// <summary>
  /// Walks from root up to the drive root; any existing ancestor that is a reparse point disables
  /// reads and writes. Parts that do not exist yet are skipped.
  /// </summary>
  private bool SafeRoot() {
    DirectoryInfo d=new DirectoryInfo(root);
    while (d!=null) { if (d.Exists && (d.Attributes&FileAttributes.ReparsePoint)!=0) return false; d=d.Parent; }
    return true;
  }
  /// <summary>
  /// The ETag is a quoted lowercase hex SHA-256 over a label, the content type, a NUL and the
  /// payload: 64 hex characters plus 2 quotes gives 66, which Read checks.
  /// </summary>
  internal static string ContentETag(byte[] payload,string contentType) {
    using (SHA256 sha=SHA256.Create()) {
      byte[] prefix=Encoding.UTF8.GetBytes("naruto-asset-content-v1\0"+contentType+"\0");
      sha.TransformBlock(prefix,0,prefix.Length,prefix,0);
      sha.TransformBlock(payload,0,payload.Length,payload,0);
      sha.TransformFinalBlock(new byte[0],0,0);
      return "\""+Hex(sha.Hash)+"\"";
    }
  }
  internal Record Read(string relative) {
    string key=Key(relative), path=Path.Combine(root,key+".cache");
    // The generation is taken before reading, so an older-format rewrite is dropped if Clear runs
    // in between.
    long generation=Interlocked.Read(ref ClearGeneration);
    try {
      if (!SafeRoot() || !File.Exists(path) || !Regular(path)) return null;
      byte[] blob;
      using (FileStream fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
      using (BinaryReader br=new BinaryReader(fs)) {
        // The whole file is read once; empty, oversized or short reads are misses.
        long n=fs.Length; if (n<=0 || n>MaxBlobBytes) return null; blob=br.ReadBytes((int)n); if (blob.Length!=n) return null;
      }
      bool legacy;
      using (MemoryStream ms=new MemoryStream(Unprotect(blob,key,out legacy),false))
      using (BinaryReader br=new BinaryReader(ms,Encoding.UTF8)) {
        // The embedded key must match, so a file copied into another key's name misses.
        if (br.ReadString()!="4399CACHE1" || br.ReadString()!=key) return null;
        string etag=br.ReadString(), ct=br.ReadString(); int len=br.ReadInt32();
        // The payload length must exactly fill the rest of the record.
        if (etag.Length!=66 || ct.Length>1024 || len<0 || len>MaxPayloadBytes || ms.Length-ms.Position!=len) return null;
        byte[] payload=br.ReadBytes(len);
        if (!string.Equals(etag,ContentETag(payload,ct),StringComparison.Ordinal)) return null;
        // Refreshing the write time makes Prune's oldest-first order behave as
        // least-recently-used.
        try { File.SetLastWriteTimeUtc(path,DateTime.UtcNow); } catch (IOException) { }
        Record result=new Record { ETag=etag, ContentType=ct, Payload=payload };
        // Passing the original blob means the rewrite replaces the file only if it is unchanged
        // since it was read.
        if (legacy) Write(relative,result,blob,generation);
        return result;
      }
    } catch (Exception) { return null; }
  }
  /// <summary>
  /// Public writes use the generation current at the call.
  /// </summary>
  internal void Write(string relative,Record record) { Write(relative,record,null,Interlocked.Read(ref ClearGeneration)); }
  private void Write(string relative,Record record,byte[] expectedBlob,long generation) {
    // A record whose ETag does not match its content is dropped silently, so nothing is stored
    // that Read would reject.
    if (record==null || record.Payload==null || record.Payload.Length>MaxPayloadBytes || record.ContentType==null || record.ContentType.Length>1024 || !string.Equals(record.ETag,ContentETag(record.Payload,record.ContentType),StringComparison.Ordinal)) return;
    string key=Key(relative);
    byte[] data;
    try {
      using (MemoryStream ms=new MemoryStream())
      using (BinaryWriter bw=new BinaryWriter(ms,Encoding.UTF8,true)) {
        bw.Write("4399CACHE1"); bw.Write(key); bw.Write(record.ETag); bw.Write(record.ContentType); bw.Write(record.Payload.Length); bw.Write(record.Payload);
        data=Protect(ms.ToArray(),key);
      }
      if (data.Length>MaxBlobBytes || data.Length>limit) return; // Keep cache bounded; never truncate an authenticated artifact
    } catch (Exception) { return; }
    string path=Path.Combine(root,key+".cache"), temp=path+".tmp-"+Guid.NewGuid().ToString("N");
    lock (FileLock) try {
      // A changed generation means Clear ran after this write began, so the write is dropped.
      if (Interlocked.Read(ref ClearGeneration)!=generation) return;
      if (!SafeRoot()) return;
      // For an older-format rewrite, any change to the file since it was read aborts the write.
      if (expectedBlob!=null && (!File.Exists(path) || !Regular(path) || new FileInfo(path).Length!=expectedBlob.Length || !Equal(File.ReadAllBytes(path),expectedBlob))) return;
      Directory.CreateDirectory(root);
      if (File.Exists(path) && !Regular(path)) return;
      Budget budget; long oldLength;
      // The budget is seeded once per root by summing existing non-link .cache files.
      if (!Budgets.TryGetValue(root,out budget)) {
        budget=new Budget();
        foreach (FileInfo file in new DirectoryInfo(root).GetFiles("*.cache",SearchOption.TopDirectoryOnly))
          if ((file.Attributes&FileAttributes.ReparsePoint)==0) budget.Bytes+=file.Length;
        Budgets[root]=budget;
      }
      oldLength=File.Exists(path)?new FileInfo(path).Length:0;
      File.WriteAllBytes(temp,data);
      // The temp file sits in the same directory. File.Replace swaps out an existing entry and
      // Move places a new one; the finally block removes any temp file left behind.
      if (File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
      budget.Bytes += data.Length-oldLength;
      // Prunes when over the limit or on every 128th write, which also resyncs the budget to disk.
      if (budget.Bytes>limit || ++budget.Writes>=128) Prune(budget);
    } catch (Exception) { /* write-through cache is best-effort. */ }
      finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
  }
  /// <summary>
  /// Deletes files from the oldest write time onward until the total is within the limit. A failed
  /// delete is not subtracted, and the budget is reset to the measured total.
  /// </summary>
  private void Prune(Budget budget) {
    List<FileInfo> files=new List<FileInfo>(); long total=0;
    foreach (FileInfo f in new DirectoryInfo(root).GetFiles("*.cache",SearchOption.TopDirectoryOnly))
      if ((f.Attributes & FileAttributes.ReparsePoint)==0) { files.Add(f); total+=f.Length; }
    files.Sort(delegate(FileInfo a,FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
    foreach (FileInfo f in files) {
      if (total<=limit) break;
      long length=f.Length;
      try { f.Delete(); total-=length; } catch { }
    }
    budget.Bytes=total; budget.Writes=0;
  }
  /// <summary>
  /// Returns the number of files removed; failed counts an unsafe root, each file that could not be
  /// deleted, or a listing error.
  /// </summary>
  internal int Clear(out int failed) {
    int removed=0; failed=0;
    lock (FileLock) try {
      if (!SafeRoot()) { failed++; return 0; }
      // A cancelled write can finish its protected replacement after this method
      // has deleted the old generation.  Bump the barrier under FileLock; stale
      // writers then observe the new generation and neither create nor prune.
      Interlocked.Increment(ref ClearGeneration);
      if (!Directory.Exists(root)) return 0;
      foreach (FileInfo file in new DirectoryInfo(root).GetFiles("*.cache",SearchOption.TopDirectoryOnly)) {
        if ((file.Attributes&FileAttributes.ReparsePoint)!=0) continue;
        try { file.Delete(); removed++; } catch { failed++; }
      }
      // Dropping the budget forces a rescan on the next write.
      Budgets.Remove(root);
    } catch { failed++; }
    return removed;
  }
  private sealed class Budget { internal long Bytes; internal int Writes; }
}
}
