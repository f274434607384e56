/*
 * Copies the pinned savestates from the bundled zip into the config folder and checks each one
 * against its SHA-256 hash from a JSON index. Ensure reads the index's "files" map of entry names
 * to hex hashes and resolves each name under the target folder. It skips a file whose bytes on
 * disk already match, and otherwise reads the zip entry, checks its hash and writes it through
 * NativeCrewRuntime.Atomic. The first bad entry throws, so the files handled before it stay
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Infinite {
  /// <summary>
  /// The original trials play from savestates shipped in trials_original/states.zip.
  /// trials_original/states.json pins each one, {"files": {"bundled/9999999.fs": sha256, ...}}, and
  /// Ensure puts every pinned file under config/trials_original, leaving files that already match.
  /// </summary>
  public static class OriginalTrialsStates {
    public static void Ensure(string folder) {
      string root = Path.GetFullPath(folder), zip = Path.Combine(root, "trials_original", "states.zip"),
        index = Path.Combine(root, "trials_original", "states.json"), target = Path.Combine(root, "config", "trials_original");
      if (!File.Exists(zip) || !File.Exists(index)) throw new FileNotFoundException("The bundled trials are missing. Repair this installation.");
      // A "files" value that is not an object becomes null through the as-cast and is rejected on
      // the next line, like an empty map.
      object listed; var files = Wire.Parse(File.ReadAllText(index)).TryGetValue("files", out listed) ? listed as Dictionary<string, object> : null;
      if (files == null || files.Count == 0) throw new InvalidDataException("The bundled trials index is damaged. Repair this installation.");
      using (ZipArchive archive = ZipFile.OpenRead(zip)) {
        foreach (KeyValuePair<string, object> file in files) {
          // The separator swap and GetFullPath resolve any ".." in the name before the containment
          // check. The hash is compared as a plain string, so the index must hold lowercase hex
          // without dashes to match Hash.
          string want = Convert.ToString(file.Value), path = Path.GetFullPath(Path.Combine(target, file.Key.Replace('/', Path.DirectorySeparatorChar)));
          // Names come from the index, so each must stay inside the target folder.
          if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The bundled trials index names an unsafe path.");
          if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == want) continue;
          // The entry is looked up by the index key as written, with '/' separators, not by the
          // converted disk path.
          ZipArchiveEntry entry = archive.GetEntry(file.Key);
          // The 16 MiB cap also limits the buffer allocated on the next line.
          if (entry == null || entry.Length > 16 * 1024 * 1024) throw new InvalidDataException("The bundled trials are incomplete. Repair this installation.");
          byte[] bytes = new byte[entry.Length];
          // Read may return fewer bytes than asked for, so it loops until the buffer is full or
          // the stream ends. A stream shorter than the entry's declared length is treated as
          // damage.
          using (Stream input = entry.Open()) { int at = 0, read; while (at < bytes.Length && (read = input.Read(bytes, at, bytes.Length - at)) > 0) at += read; if (at != bytes.Length) throw new InvalidDataException("The bundled trials are damaged. Repair this installation."); }
          if (Hash(bytes) != want) throw new InvalidDataException("The bundled trials are damaged. Repair this installation.");
          Directory.CreateDirectory(Path.GetDirectoryName(path));
          NativeCrewRuntime.Atomic(path, bytes);
        }
      }
    }

    static string Hash(byte[] bytes) {
      // A 32-byte digest becomes 64 lowercase hex characters once the dashes are removed.
      using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
  }
}
