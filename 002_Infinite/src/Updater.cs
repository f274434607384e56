/*
 * Checks for and installs client updates: a signed announcement fetched over HTTPS names a
 * manifest by SHA-256 and size, and the manifest gives each file's hash and size. Run compares
 * local files with the manifest, downloads differing content by hash into a work folder on up to
 * four threads, stages copies, writes a journal, then moves originals aside and new files in.
 * Recover uses that journal to undo an install that stopped part way, and Run calls it before
 * starting. A state file records the installed serial, manifest hash and file list, and is written
 * only after an install completes. Check performs just the announcement step to report whether an
 * update is available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Infinite {
  public static class Updater {
    public const string ProductionBase = "https://updates.infinite-game.example/updates/";
    /// <summary>
    /// Prefix of BlockedText; Run compares messages against it so a path-specific antivirus message
    /// is not replaced by the generic one.
    /// </summary>
    const string BlockedHead = "Your antivirus blocked a file of this update";
    /// <summary>
    /// Forward-slash paths relative to the install root; Local refuses manifest entries that name
    /// them, so update data can never overwrite the state or the work folder.
    /// </summary>
    const string StateName = "Infinite/update-state.json";
    const string WorkName = "Infinite/.update";
    /// <summary>
    /// Serves both as the size cap for the announcement download and as the read buffer size for
    /// downloads and hashing.
    /// </summary>
    const int MaxHead = 65536;
    /// <summary>
    /// Upper bound for the manifest_size an announcement may declare; FetchHead refuses anything
    /// larger.
    /// </summary>
    const int MaxManifest = 33554432;

    // Antivirus refusals arrive as native codes, either inside an HResult
    // or as a Win32Exception somewhere in the chain of inner exceptions.
    static bool AntivirusBlocked(Exception x) {
      for (Exception e = x; e != null; e = e.InnerException) {
        int h = e.HResult;
        // HRESULTs of the form 0x8007xxxx carry a Win32 error code in their low 16 bits, so
        // 0x800700E1 yields code 225.
        if ((h & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)) {
          int code = h & 0xFFFF;
          if (code == NativeVirus || code == NativeVirusDeleted) return true;
        }
        var w = e as Win32Exception;
        if (w != null && (w.NativeErrorCode == NativeVirus ||
                          w.NativeErrorCode == NativeVirusDeleted)) return true;
      }
      return false;
    }

    static string BlockedText(string path) {
      return BlockedHead + (string.IsNullOrEmpty(path) ? "" : " (" + path + ")") +
        ". The file came from Infinite's signed update list and matched its SHA-256 check; " +
        "antivirus programs flag it because Infinite's programs are not code-signed.\n\n" +
        "Windows Security: open Virus & threat protection > Protection history, " +
        "choose the item for Infinite, then Actions > Allow on device (or Restore). " +
        "Another antivirus: restore the file from its quarantine and add " +
        "the Infinite folder to its exclusions.\n\n" +
        "Then choose Retry.";
    }

    // ntdll exports a version banner exactly when it is operating on top of
    // Wine; under real Windows the symbol does not exist.
    [DllImport("kernel32.dll")]
    static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll")]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Evaluated once, when the class is first used, and reused for every later platform and
    /// verifier choice.
    /// </summary>
    public static readonly bool UnderWine = DetectWine();
    /// <summary>
    /// Stay empty unless TestOverrides read them for a loopback update address.
    /// </summary>
    static string forcedPlatform = "", forcedVerifier = "";

    static bool DetectWine() {
      try {
        // Any failure of the native lookup counts as plain Windows.
        IntPtr module = GetModuleHandle("ntdll.dll");
        return module != IntPtr.Zero &&
               GetProcAddress(module, "wine_get_version") != IntPtr.Zero;
      } catch (Exception) { return false; }
    }

    // Test hooks are only honoured for a loopback address, never against
    // the production host.
    public static void TestOverrides(string url) {
      if (!Loopback(url)) return;
      forcedPlatform = Environment.GetEnvironmentVariable("INFINITE_UPDATE_PLATFORM") ?? "";
      forcedVerifier = Environment.GetEnvironmentVariable("INFINITE_UPDATE_VERIFIER") ?? "";
    }

    public static string Platform {
      get {
        // Only these two values override detection; anything else falls through to the Wine check.
        if (forcedPlatform == "linux" || forcedPlatform == "windows")
          return forcedPlatform;
        // A client running under Wine asks for the "linux" build.
        return UnderWine ? "linux" : "windows";
      }
    }
    /// <summary>
    /// Appends the platform segment, for example "windows/", to the fixed base.
    /// </summary>
    public static string ProductionUrl { get { return ProductionBase + Platform + "/"; } }

    /// <summary>
    /// Marks rejected update data or addresses; Check and Run report it as "refused" instead of
    /// "offline" or "failed".
    /// </summary>
    class Refused : Exception { public Refused(string m) : base(m) {} }

    /// <summary>
    /// One manifest file: forward-slash path relative to the root, lowercase hex SHA-256 and byte
    /// size.
    /// </summary>
    class Entry { public string Path; public string Sha; public long Size; }

    class Head {
      public string Version;
      public string ManifestSha;
      public string Notes;
      public long Serial;
      public long ManifestSize;
    }

    /// <summary>
    /// Defaults stand when the state file is missing or unreadable: serial 0 and an empty manifest
    /// hash, so any valid announcement differs from it.
    /// </summary>
    class State {
      public long Serial;
      public string Version = "";
      public string ManifestSha = "";
      public List<string> Files = new List<string>();
    }

    static JavaScriptSerializer Serializer() {
      // The serializer's own length limit is lifted; document size is bounded by the download
      // limits instead.
      return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    }

    static Dictionary<string, object> Parse(byte[] data) {
      // The strict UTF-8 decoder throws on invalid bytes, and JSON "null" deserializes to null,
      // which is refused.
      var d = Serializer().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(data));
      if (d == null) throw new Refused("Empty update document");
      return d;
    }

    static string S(Dictionary<string, object> d, string k) {
      object v;
      // Missing keys and null values both give "", so later checks see an empty string rather than
      // an exception.
      return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
    }

    static string Hex(byte[] b) {
      var s = new StringBuilder(b.Length * 2);
      // Lowercase two-digit pairs, the only form IsSha accepts, so computed and listed hashes
      // compare as strings.
      foreach (byte x in b) s.Append(x.ToString("x2"));
      return s.ToString();
    }

    static byte[] Unhex(string s) {
      // Reads two hex digits per byte; non-hex characters make Convert.ToByte throw.
      var r = new byte[s.Length / 2];
      for (int i = 0; i < r.Length; i++)
        r[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
      return r;
    }

    static string Sha(byte[] data) {
      using (var h = SHA256.Create()) return Hex(h.ComputeHash(data));
    }

    static string ShaFile(string path) {
      // FileShare.Delete lets other code rename or delete the file while it is being hashed.
      using (var h = SHA256.Create())
      using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, MaxHead))
        return Hex(h.ComputeHash(s));
    }

    static bool IsSha(string s) {
      // Exactly 64 characters from 0-9 and lowercase a-f; uppercase hex is rejected.
      return s.Length == 64 && s.All(c => (c >= 48 && c <= 57) || (c >= 97 && c <= 102));
    }

    // Downloads are plain HTTPS: the announcement is signed, the manifest
    // it names is checked by SHA-256, and every file is verified against
    // that listing before it is installed.
    public static bool Loopback(string url) {
      Uri u;
      return Uri.TryCreate(url, UriKind.Absolute, out u) && u.IsLoopback;
    }

    static Uri Base(string url) {
      Uri u;
      // A trailing slash is added so relative names resolve beneath the path: without it,
      // ".../windows" plus "current.json" would replace "windows" instead of going inside it.
      if (!Uri.TryCreate(url.EndsWith("/") ? url : url + "/", UriKind.Absolute, out u))
        throw new Refused("Bad update address");
      // Plain HTTP is allowed only for loopback addresses.
      if (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))
        throw new Refused("Updates require HTTPS");
      // Sets the process-wide protocol list to TLS 1.2 only, affecting every later request in the
      // process.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      return u;
    }

    static HttpWebRequest Open(Uri u, int timeout) {
      var r = (HttpWebRequest)WebRequest.Create(u);
      r.Timeout = timeout;
      r.ReadWriteTimeout = 30000;
      // Redirects are not followed, proxies are not used, and caching is disabled so every check
      // reaches the configured host fresh.
      r.AllowAutoRedirect = false;
      r.Proxy = null;
      r.UserAgent = "Infinite-Updater";
      r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
      return r;
    }

    static byte[] Get(Uri u, int limit, int timeout) {
      using (var resp = Open(u, timeout).GetResponse())
      using (var s = resp.GetResponseStream())
      using (var ms = new MemoryStream()) {
        byte[] buf = new byte[MaxHead];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
          // Checked before writing each chunk: with a 65536 limit, the chunk that would bring the
          // total to 65537 is refused.
          if (ms.Length + n > limit) throw new Refused("Update document is too large");
          ms.Write(buf, 0, n);
        }
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Checks a raw 64-byte signature (r then s) against a public key whose X and Y coordinates are
    /// embedded here.
    /// </summary>
    static bool Verify(byte[] data, byte[] signature) {
      byte[] px = Unhex("323baafdd7669304672a5c083956e4586a1e49c4d6b6c10a8948122530c5175c"),
             py = Unhex("df82d03e2a88afbbaef32d4d1d85a24348f565eba2913fa56d4131dd9e626569");
      if (px.Length != 32 || py.Length != 32 || signature.Length != 64) return false;

      // The native CNG path is skipped under Wine or when the loopback test override asks for the
      // managed verifier.
      if (UnderWine || forcedVerifier == "managed")
        return EcdsaP256.Verify(px, py, data, signature);

      // Failures that mean the native CNG API is missing fall back to the
      // managed verifier; anything else propagates.
      try { return VerifyCng(px, py, data, signature); }
      catch (Exception e) {
        if (e is PlatformNotSupportedException || e is NotImplementedException ||
            e is EntryPointNotFoundException || e is DllNotFoundException ||
            e is TypeLoadException)
          return EcdsaP256.Verify(px, py, data, signature);
        throw;
      }
    }

    /// <summary>
    /// Builds a CNG public key blob: bytes 0-3 hold the magic, bytes 4-7 the little-endian key
    /// length 32, X at offset 8 and Y at offset 40, giving 8 + 32 + 32 = 72 bytes; VerifyData
    /// hashes the data with SHA-256 before checking.
    /// </summary>
    public static bool VerifyCng(byte[] x, byte[] y, byte[] data, byte[] signature) {
      // BCRYPT_ECCPUBLIC_BLOB: magic, key length in bytes, then X and Y
      // padded to that length.
      byte[] blob = new byte[72];
      blob[0] = (byte)'E'; blob[1] = (byte)'C'; blob[2] = (byte)'S'; blob[3] = (byte)'1';
      blob[4] = 32;
      Buffer.BlockCopy(x, 0, blob, 8, 32);
      Buffer.BlockCopy(y, 0, blob, 40, 32);
      using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob)) {
        using (var ec = new ECDsaCng(key)) {
          ec.HashAlgorithm = CngAlgorithm.Sha256;
          return ec.VerifyData(data, signature);
        }
      }
    }

    /// <summary>
    /// The announcement holds base64 "signed" and "signature" fields; the signature covers the raw
    /// bytes of the signed document, which is parsed only after it verifies. A missing field
    /// decodes to an empty array, fails the 64-byte length check and is refused as unsigned.
    /// </summary>
    static Head FetchHead(Uri baseUri, int timeout) {
      Uri u = new Uri(baseUri, "current.json");
      Dictionary<string, object> a = Parse(Get(u, MaxHead, timeout));
      byte[] ann; byte[] sig;
      try { ann = Convert.FromBase64String(S(a, "signed")); sig = Convert.FromBase64String(S(a, "signature")); }
      catch (FormatException) { throw new Refused("Update announcement is malformed"); }
      if (!Verify(ann, sig)) throw new Refused("Update announcement is not signed by Infinite");
      Dictionary<string, object> d = Parse(ann);
      // A numeric format of 1 also converts to "1"; any other value asks the user for a full
      // client.
      if (S(d, "format") != "1") throw new Refused("This update needs a newer Infinite. Download the latest full client.");
      if (S(d, "platform") != Platform) throw new Refused("Update announcement is for another platform");
      Head h = new Head {
        Version = S(d, "version"),
        ManifestSha = S(d, "manifest_sha256"),
        Notes = S(d, "notes"),
        Serial = Convert.ToInt64(d["serial"]),
        ManifestSize = Convert.ToInt64(d["manifest_size"])
      };
      if (!IsSha(h.ManifestSha) || h.Serial <= 0 || h.ManifestSize <= 0 || h.ManifestSize > MaxManifest || h.Version == "")
        throw new Refused("Update announcement is malformed");
      return h;
    }

    /// <summary>
    /// Maps a forward-slash manifest path under the root after rejecting backslashes, drive or
    /// stream colons, wildcards, control characters, empty, "." or ".." segments and segments with
    /// leading spaces or trailing dots or spaces. For example "a/../b" and "a//b" are refused.
    /// </summary>
    static string Local(string root, string rel) {
      if (rel.Length == 0 || rel.Length > 200 ||
          rel.IndexOfAny(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0 ||
          rel.Any(c => c < 32))
        throw new Refused("Unsafe update path");
      foreach (string seg in rel.Split('/'))
        if (seg == "" || seg == "." || seg == ".." || seg.EndsWith(".") || seg.EndsWith(" ") || seg.StartsWith(" "))
          throw new Refused("Unsafe update path");
      string l = rel.ToLowerInvariant();
      // Comparison is case-insensitive: the state file, the work folder and anything inside it,
      // and any path with a segment named "roms" are refused.
      if (l == StateName.ToLowerInvariant() || l.StartsWith(WorkName.ToLowerInvariant() + "/") ||
          l == WorkName.ToLowerInvariant() || ("/" + l + "/").Contains("/roms/"))
        throw new Refused("Unsafe update path");
      return Path.Combine(root, rel.Replace('/', '\\'));
    }

    /// <summary>
    /// Reads an object mapping each path to a two-element array of hash and size.
    /// </summary>
    static List<Entry> Entries(Dictionary<string, object> manifest, string key, bool required) {
      var result = new List<Entry>();
      object v;
      // A missing optional list yields no entries; a missing required one is refused.
      if (!manifest.TryGetValue(key, out v) || v == null) {
        if (required) throw new Refused("Update file list is malformed");
        return result;
      }
      var dict = v as Dictionary<string, object>;
      if (dict == null) throw new Refused("Update file list is malformed");
      foreach (var kv in dict) {
        var pair = kv.Value as System.Collections.IList;
        if (pair == null || pair.Count != 2) throw new Refused("Update file list is malformed");
        var e = new Entry {
          Path = kv.Key,
          Sha = Convert.ToString(pair[0]),
          Size = Convert.ToInt64(pair[1])
        };
        if (!IsSha(e.Sha) || e.Size < 0) throw new Refused("Update file list is malformed");
        result.Add(e);
      }
      return result;
    }

    /// <summary>
    /// Keeps each path under the classic Windows limits: 260 characters in all and a directory part
    /// ending before index 248.
    /// </summary>
    static void LegacyPath(string path) {
      int sep = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
      if (path.Length >= 260 || sep >= 248)
        throw new Refused("This installation path is too long for automatic updates. Close Infinite, move the complete Infinite folder to a shorter location (for example C:\\Games\\Infinite), then launch Infinite.exe there. No update files were installed.");
    }

    /// <summary>
    /// Runs before anything is written, checking the state temp file, the journal temp file, a blob
    /// download name (64 hex characters plus ".part") and a trash name (32 characters from Guid
    /// format "N").
    /// </summary>
    static void FixedPaths(string root) {
      string work = Path.Combine(root, WorkName.Replace('/', '\\'));
      LegacyPath(Path.Combine(root, StateName.Replace('/', '\\')) + ".new");
      LegacyPath(Path.Combine(work, "journal.json.new"));
      LegacyPath(Path.Combine(work, "blobs", new string('0', 64) + ".part"));
      LegacyPath(Path.Combine(work, "trash", new string('0', 32)));
    }

    /// <summary>
    /// Each transaction file exists at its target and may also exist staged under "new" and saved
    /// under "old", so all three locations must fit the limits.
    /// </summary>
    static void TransactionPath(string root, string relative) {
      string local = Local(root, relative);
      string work = Path.Combine(root, WorkName.Replace('/', '\\'));
      LegacyPath(local);
      LegacyPath(Path.Combine(work, "new", relative.Replace('/', '\\')));
      LegacyPath(Path.Combine(work, "old", relative.Replace('/', '\\')));
    }

    /// <summary>
    /// Any read or parse error, including a missing key, gives a fresh State, so Run then treats
    /// every file as unknown and has no previous files to remove.
    /// </summary>
    static State ReadState(string root) {
      var s = new State();
      string p = Path.Combine(root, StateName.Replace('/', '\\'));
      try {
        if (File.Exists(p)) {
          var d = Parse(File.ReadAllBytes(p));
          s.Version = S(d, "version");
          s.ManifestSha = S(d, "manifest_sha256");
          s.Serial = Convert.ToInt64(d["serial"]);
          foreach (object f in (System.Collections.IEnumerable)d["files"]) s.Files.Add(Convert.ToString(f));
        }
      } catch { s = new State(); }
      return s;
    }

    static void WriteAtomic(string path, byte[] data) {
      // Same directory on the same disk: the write becomes visible whole or
      // not at all.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      string tmp = path + ".new";
      // FileMode.Create truncates a leftover ".new" from an earlier run; Flush(true) forces the
      // data to disk before the rename makes it visible.
      using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
        f.Write(data, 0, data.Length);
        f.Flush(true);
      }
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    static void WriteState(string root, Head head, IEnumerable<string> files) {
      // Files are sorted ordinally so identical sets produce identical documents.
      var doc = new Dictionary<string, object> {
        { "version", head.Version },
        { "serial", head.Serial },
        { "manifest_sha256", head.ManifestSha },
        { "files", files.OrderBy(x => x, StringComparer.Ordinal).ToArray() }
      };
      WriteAtomic(Path.Combine(root, StateName.Replace('/', '\\')), Encoding.UTF8.GetBytes(Serializer().Serialize(doc)));
    }

    /// <summary>
    /// The file is renamed into the trash folder under a unique name first, so the original path is
    /// free even if the final delete fails and is ignored.
    /// </summary>
    static void Trash(string work, string path) {
      if (!File.Exists(path)) return;
      string dir = Path.Combine(work, "trash");
      Directory.CreateDirectory(dir);
      string t = Path.Combine(dir, Guid.NewGuid().ToString("N"));
      // Clears read-only and other attributes so the move and delete are not refused.
      File.SetAttributes(path, FileAttributes.Normal);
      File.Move(path, t);
      try { File.Delete(t); } catch { }
    }

    /// <summary>
    /// Best effort: every failure is ignored, and directories are removed longest path first so
    /// children go before their parents.
    /// </summary>
    static void Clean(string work) {
      if (!Directory.Exists(work)) return;
      foreach (string f in Directory.GetFiles(work, "*", SearchOption.AllDirectories)) {
        try {
          File.SetAttributes(f, FileAttributes.Normal);
          File.Delete(f);
        } catch { }
      }
      foreach (string d in Directory.GetDirectories(work, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) {
        try { Directory.Delete(d); } catch { }
      }
      try { Directory.Delete(work); } catch { }
    }

    static string[] Strings(Dictionary<string, object> d, string key) {
      // A missing key throws rather than yielding an empty list.
      return ((System.Collections.IEnumerable)d[key]).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
    }

    // Rolls back an install that was interrupted: saved originals return,
    // files that were added are removed.
    public static bool Recover(string root) {
      // For replaced and deleted paths, an original still saved under "old" means it was moved
      // aside, so whatever now sits at the target is trashed and the original is moved back; paths
      // without a saved copy were never touched. Added paths are trashed, which does nothing if
      // they were never placed.
      string work = Path.Combine(root, WorkName.Replace('/', '\\'));
      string journal = Path.Combine(work, "journal.json");
      if (!File.Exists(journal)) return false;
      var d = Parse(File.ReadAllBytes(journal));
      string old = Path.Combine(work, "old");
      foreach (string rel in Strings(d, "replace").Concat(Strings(d, "delete"))) {
        string target = Local(root, rel);
        string saved = Path.Combine(old, rel.Replace('/', '\\'));
        if (File.Exists(saved)) {
          Trash(work, target);
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          File.Move(saved, target);
        }
      }
      foreach (string rel in Strings(d, "add")) Trash(work, Local(root, rel));
      // Deleted last, so a stop during recovery repeats it on the next run.
      File.Delete(journal);
      return true;
    }

    public static UpdateResult Check(string root, string url) {
      TestOverrides(url);
      var result = new UpdateResult();
      try {
        Head head = FetchHead(Base(url), 8000);
        State state = ReadState(root);
        result.Version = head.Version;
        result.Message = head.Notes;
        // Installed serial 7 against published serial 5 reports "current", as does an unchanged
        // manifest hash; otherwise "available".
        result.Status = head.Serial < state.Serial || head.ManifestSha == state.ManifestSha ? "current" : "available";
      } catch (Refused x) {
        result.Status = "refused";
        result.Message = x.Message;
      } catch (Exception x) {
        result.Status = "offline";
        result.Message = x.Message;
      }
      return result;
    }

    /// <summary>
    /// Workers claim the next index under a shared lock, fetch each blob to a ".part" file, check
    /// its size and hash, then rename it into place. The first failure is recorded, in-flight
    /// requests are aborted and the other workers stop at their next check; after all threads are
    /// joined the failure is rethrown.
    /// </summary>
    static void DownloadBlobs(Uri baseUri, string blobs, List<Entry> unique, UpdateResult result, Action<string, long, long> say) {
      long total = unique.Sum(e => e.Size);
      long received = 0;
      int next = 0, complete = 0;
      // The highest byte count reported so far for each file.
      long[] highWater = new long[unique.Count];
      object gate = new object();
      var active = new HashSet<HttpWebRequest>();
      Exception failure = null;

      Func<bool> stopped = () => { lock (gate) return failure != null; };

      // Progress counts each file only up to its highest byte so far, so a
      // retried download is not counted twice.
      Action<int, long, bool, string> report = (index, bytes, finished, message) => {
        lock (gate) {
          if (failure != null) return;
          // A retry reporting 0 bytes adds nothing, and only bytes past the previous high mark are
          // counted.
          received += Math.Max(0, bytes - highWater[index]);
          highWater[index] = Math.Max(bytes, highWater[index]);
          if (finished) complete++;
          // The shown value stays below the total until every file finishes: with total 1000 and
          // all bytes received but 3 of 4 files complete, 999 is shown.
          long shown = complete == unique.Count ? total : Math.Min(received, Math.Max(0, total - 1));
          // The callback runs on worker threads, but under the lock, so calls never overlap.
          say(message ?? "Downloading " + complete + " of " + unique.Count + " files", shown, total);
        }
      };

      ThreadStart worker = () => {
        try {
          while (true) {
            int index;
            lock (gate) {
              if (failure != null || next == unique.Count) return;
              index = next++;
            }
            Entry entry = unique[index];
            string blob = Path.Combine(blobs, entry.Sha);
            string part = blob + ".part";
            // A blob from an earlier run with the right size and hash is reused without
            // downloading.
            if (File.Exists(blob) && new FileInfo(blob).Length == entry.Size && ShaFile(blob) == entry.Sha) {
              report(index, entry.Size, true, null);
              continue;
            }
            Exception last = null;
            bool done = false;
            for (int attempt = 0; attempt < 3 && !done; attempt++) {
              if (stopped()) return;
              if (attempt > 0)
                report(index, 0, false, "Retrying a download (attempt " + (attempt + 1) + " of 3)");
              HttpWebRequest request = null;
              try {
                try {
                  // Resolves against the platform folder, so ".../updates/windows/" gives
                  // ".../updates/blobs/<hash>", shared by all platforms.
                  request = Open(new Uri(baseUri, "../blobs/" + entry.Sha), 20000);
                  // Raises the per-host connection limit so four workers can download at once.
                  request.ServicePoint.ConnectionLimit = Math.Max(4, request.ServicePoint.ConnectionLimit);
                  // Registering under the lock after checking for failure means an aborting thread
                  // either sees this request or this worker sees the failure and returns.
                  lock (gate) {
                    if (failure != null) return;
                    active.Add(request);
                  }
                  using (var response = request.GetResponse())
                  using (var stream = response.GetResponseStream())
                  using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] buf = new byte[MaxHead];
                    int n;
                    long got = 0;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
                      if (stopped()) return;
                      // Refuses before writing: with a size of 100, 90 bytes already written and a
                      // 20-byte chunk, the file is refused.
                      if (n > entry.Size - got) throw new Refused("Update file is larger than announced");
                      got += n;
                      file.Write(buf, 0, n);
                      report(index, got, false, null);
                    }
                  }
                  if (stopped()) return;
                  // A short body is an IOException and is retried; a hash mismatch below is
                  // Refused and ends the whole update.
                  if (new FileInfo(part).Length != entry.Size)
                    throw new IOException("Download ended before the announced file size: " + entry.Path);
                  if (ShaFile(part) != entry.Sha)
                    throw new Refused("Update file failed verification: " + entry.Path);
                  if (File.Exists(blob)) File.Delete(blob);
                  File.Move(part, blob);
                  done = true;
                } catch (Refused) {
                  // Refused escapes the retry loop immediately.
                  throw;
                } catch (Exception x) {
                  // Once another worker has failed, errors caused by its abort are not counted as
                  // retries.
                  if (stopped()) return;
                  // An antivirus refusal is not retried and carries instructions naming the file.
                  if (AntivirusBlocked(x)) throw new IOException(BlockedText(entry.Path), x);
                  last = x;
                  if (attempt < 2) Thread.Sleep(800);
                }
              } finally {
                if (request != null) {
                  lock (gate) active.Remove(request);
                }
              }
            }
            if (!done) throw new IOException("Download failed: " + (last == null ? "" : last.Message));
            lock (gate) {
              // Counts only downloaded blobs, not reused ones.
              result.Files++;
              result.Bytes += entry.Size;
            }
            report(index, entry.Size, true, null);
          }
        } catch (Exception x) {
          HttpWebRequest[] pending;
          lock (gate) {
            // Only the first failure is kept; later ones are results of the abort.
            if (failure == null) failure = x;
            pending = active.ToArray();
          }
          foreach (HttpWebRequest r in pending) {
            try { r.Abort(); } catch { }
          }
        }
      };

      var threads = new List<Thread>();
      // At most four workers; with no blobs no thread runs and the method returns at once.
      for (int i = 0; i < Math.Min(4, unique.Count); i++)
        threads.Add(new Thread(worker) { IsBackground = true, Name = "Infinite update download" });
      say("Downloading 0 of " + unique.Count + " files", 0, total);
      var started = new List<Thread>();
      try {
        foreach (Thread t in threads) {
          t.Start();
          started.Add(t);
        }
      } catch (Exception x) {
        HttpWebRequest[] pending;
        lock (gate) {
          if (failure == null) failure = x;
          pending = active.ToArray();
        }
        foreach (HttpWebRequest r in pending) {
          try { r.Abort(); } catch { }
        }
      }
      foreach (Thread t in started) t.Join();
      if (failure != null) throw failure;
    }

    /// <summary>
    /// Runs recovery, the announcement, state comparison, manifest download and verification, the
    /// file check, downloads, staging, the journaled swap, and finally the state write. The
    /// progress callback gets a message, a done count and a total.
    /// </summary>
    public static UpdateResult Run(string root, string url, bool repair, Action<string, long, long> progress, Action<string, string> announced = null) {
      TestOverrides(url);
      var result = new UpdateResult();
      string work = Path.Combine(root, WorkName.Replace('/', '\\'));
      Action<string, long, long> say = (text, done, all) => {
        if (progress != null) progress(text, done, all);
      };
      try {
        // Path limits are checked before Recover or any other write.
        FixedPaths(root);
        Recover(root);
        Uri baseUri = Base(url);
        say("Checking for updates...", 0, 0);
        Head head;
        // Connection errors here report "offline"; Refused goes to the outer handler and reports
        // "refused".
        try {
          head = FetchHead(baseUri, 8000);
        } catch (Refused) {
          throw;
        } catch (Exception x) {
          result.Status = "offline";
          result.Message = x.Message;
          return result;
        }
        result.Version = head.Version;
        result.Message = head.Notes;
        State state = ReadState(root);
        if (head.Serial < state.Serial) {
          result.Status = "current";
          result.Message = "Installed version is newer than the published one.";
          return result;
        }
        // Repair rechecks every file even when the manifest is unchanged.
        if (head.ManifestSha == state.ManifestSha && !repair) {
          result.Status = "current";
          Clean(work);
          return result;
        }

        // The cast is bounded because FetchHead caps ManifestSize at MaxManifest.
        byte[] raw = Get(new Uri(baseUri, "manifests/" + head.ManifestSha + ".json"), (int)head.ManifestSize, 30000);
        if (raw.Length != head.ManifestSize || Sha(raw) != head.ManifestSha)
          throw new Refused("Update file list does not match its signature");
        var manifest = Parse(raw);
        List<Entry> files = Entries(manifest, "files", true);
        List<Entry> keep = Entries(manifest, "keep", false);
        // Case-insensitive, matching Windows file names, so two entries differing only in case are
        // refused as a repeat.
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry entry in files.Concat(keep)) {
          TransactionPath(root, entry.Path);
          if (!owned.Add(entry.Path)) throw new Refused("Update file list repeats a path");
        }
        // Old paths that Local rejects are skipped here and never deleted; the rest must fit the
        // limits because they may be moved into "old".
        foreach (string installed in state.Files) {
          try { Local(root, installed); } catch (Refused) { continue; }
          TransactionPath(root, installed);
        }

        say("Checking your files...", 0, files.Count);
        var changed = new List<Entry>();
        int checkedCount = 0;
        foreach (Entry entry in files) {
          string local = Local(root, entry.Path);
          // The size is compared first so only files of the right size are hashed.
          if (!File.Exists(local) || new FileInfo(local).Length != entry.Size || ShaFile(local) != entry.Sha)
            changed.Add(entry);
          // Reports progress after every 64 files.
          if ((++checkedCount & 63) == 0) say("Checking your files...", checkedCount, files.Count);
        }
        // Keep files only need to exist; their contents are not compared, so local changes
        // survive.
        foreach (Entry entry in keep)
          if (!File.Exists(Local(root, entry.Path))) changed.Add(entry);
        // Files from the previous state that the new manifest no longer owns and that still exist
        // are removed, except under runtime-vault.
        List<string> obsolete = state.Files
          .Where(f => !owned.Contains(f) && !f.StartsWith("Infinite/runtime-vault/", StringComparison.OrdinalIgnoreCase))
          .Where(f => {
            try { return File.Exists(Local(root, f)); } catch (Refused) { return false; }
          })
          .ToList();
        // Even with nothing to change, the state is rewritten so the new manifest hash is
        // recorded.
        if (changed.Count == 0 && obsolete.Count == 0) {
          WriteState(root, head, files.Select(e => e.Path));
          Clean(work);
          result.Status = "current";
          return result;
        }
        if (announced != null) announced(head.Version, head.Notes);

        string blobs = Path.Combine(work, "blobs");
        Directory.CreateDirectory(blobs);
        // Paths with identical content share one download: two entries with the same hash produce
        // one blob and two staged copies.
        var groups = changed.GroupBy(e => e.Sha).ToList();
        if (groups.Any(g => g.Any(e => e.Size != g.First().Size)))
          throw new Refused("Update file list gives conflicting sizes for one hash");
        List<Entry> unique = groups.Select(g => g.First()).ToList();
        DownloadBlobs(baseUri, blobs, unique, result, say);

        say("Installing...", 0, changed.Count);
        string fresh = Path.Combine(work, "new");
        string old = Path.Combine(work, "old");
        int prepared = 0;
        foreach (Entry entry in changed) {
          string staged = Path.Combine(fresh, entry.Path.Replace('/', '\\'));
          Directory.CreateDirectory(Path.GetDirectoryName(staged));
          // Copied rather than moved, because several entries may share one blob.
          File.Copy(Path.Combine(blobs, entry.Sha), staged, true);
          say("Preparing files...", ++prepared, changed.Count);
        }
        // Split into replacements and additions before any file moves, so the journal matches the
        // disk.
        string[] replace = changed.Where(e => File.Exists(Local(root, e.Path))).Select(e => e.Path).ToArray();
        string[] add = changed.Where(e => !File.Exists(Local(root, e.Path))).Select(e => e.Path).ToArray();
        // Written atomically before the first move; from here on Recover can undo the swap.
        WriteAtomic(Path.Combine(work, "journal.json"), Encoding.UTF8.GetBytes(Serializer().Serialize(new Dictionary<string, object> {
          { "replace", replace },
          { "add", add },
          { "delete", obsolete.ToArray() }
        })));

        // Loopback test runs may stop the process after a given step to
        // exercise recovery.
        int fault = -1, step = 0;
        // A missing or unparsable value leaves fault at 0, and steps start at 1, so no stop
        // happens.
        if (baseUri.IsLoopback)
          int.TryParse(Environment.GetEnvironmentVariable("INFINITE_UPDATE_FAULT") ?? "", out fault);
        try {
          // Originals of replaced and obsolete files all move into "old" first, giving Recover
          // everything it restores.
          foreach (string rel in replace.Concat(obsolete)) {
            string local = Local(root, rel);
            string saved = Path.Combine(old, rel.Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.SetAttributes(local, FileAttributes.Normal);
            File.Move(local, saved);
            if (++step == fault) Process.GetCurrentProcess().Kill();
          }
          foreach (Entry entry in changed) {
            string local = Local(root, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.Move(Path.Combine(fresh, entry.Path.Replace('/', '\\')), local);
            if (++step == fault) Process.GetCurrentProcess().Kill();
          }
          // The journal is removed once every file is in place, and only then is the new state
          // saved: a stop between the two leaves the new files with the old state, which the next
          // run checks against the manifest again.
          File.Delete(Path.Combine(work, "journal.json"));
        } catch {
          // Any failure during the swap restores originals from the journal before reporting the
          // error.
          Recover(root);
          throw;
        }
        WriteState(root, head, files.Select(e => e.Path));
        // Removes the work folder, including downloaded blobs.
        Clean(work);
        result.Status = "updated";
        return result;
      } catch (Refused x) {
        result.Status = "refused";
        result.Message = x.Message;
        return result;
      } catch (Exception x) {
        result.Status = "failed";
        // A detected antivirus block gets the generic instructions unless the message already
        // carries the path-specific text.
        result.Message = AntivirusBlocked(x) && !x.Message.StartsWith(BlockedHead, StringComparison.Ordinal) ? BlockedText(null) : x.Message;
        return result;
      }
    }

    const int NativeVirus = 225;         // ERROR_VIRUS_INFECTED
    const int NativeVirusDeleted = 226;  // ERROR_VIRUS_DELETED
  }
}
