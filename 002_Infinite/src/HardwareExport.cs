/*
 * Reads the export layout from export.json in the assets folder, loads both prepared ROM archives
 * into memory and refuses them unless their program hash equals HardwareBuild.ProgramHash. When
 * debugScreen is set, it patches copies of the named members. Each output file of the chosen
 * format is then built from ROM members and asset files, either joined end to end or
 * byte-interleaved. The files are written into a ZIP under a temporary name, which is then moved
 * onto the target. Export drives Load, Member, Asset and Interleave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Infinite {
  /// <summary>
  /// Packs the prepared ROMs (roms/sfiii3.zip and roms/sfiii3nr1.zip of a game folder) into a
  /// ZIP for a hardware loader. hardware/export.json lays out each format:
  /// {"formats": {"mister": {"files": [{"name": ..., "parts": [{"archive": ..., "member": ...} or
  /// {"asset": "deadcart.tab"}], "interleave": true}]}}, "debug_screen": [{"archive", "member",
  /// "offset", "bytes" (base64)}]}. Only ROMs whose program is the approved hardware build
  /// (HardwareBuild.ProgramHash) are exported.
  /// </summary>
  public static class HardwareExport {
    /// <summary>
    /// Throws InvalidDataException for an unknown format, ROMs that are not the approved build, bad
    /// patches, names or part sizes, and FileNotFoundException for missing ROMs or assets.
    /// </summary>
    public static void Export(string source, string assets, string target, string format, bool debugScreen) {
      Dictionary<string, object> spec = Wire.Parse(File.ReadAllText(Path.Combine(assets, "export.json")));
      Dictionary<string, object> formats = spec.ContainsKey("formats") ? spec["formats"] as Dictionary<string, object> : null;
      // A null format is looked up as "", so it fails here unless the layout has a format with an
      // empty key.
      if (formats == null || !formats.ContainsKey(format ?? "")) throw new InvalidDataException("Unknown hardware format: " + format);
      var roms = new Dictionary<string, Dictionary<string, byte[]>>();
      foreach (string name in new[] { "sfiii3.zip", "sfiii3nr1.zip" }) roms[name] = Load(Path.Combine(source, "roms", name));
      // The hash is checked before any debug patch is applied, so it is always taken over the ROMs
      // exactly as loaded.
      if (RomPreparation.ProgramHash(roms) != HardwareBuild.ProgramHash)
        throw new InvalidDataException("These ROMs are not the approved hardware build. Run setup again, then export.");
      // Patches are applied only when the caller asks for them and the layout defines them.
      if (debugScreen && spec.ContainsKey("debug_screen"))
        foreach (Dictionary<string, object> edit in (IEnumerable)spec["debug_screen"]) {
          byte[] data = Member(roms, edit), bytes = Convert.FromBase64String(Wire.S(edit, "bytes"));
          int offset = Wire.I(edit, "offset");
          // The long cast keeps offset plus length from overflowing. For example, a 4-byte patch
          // at offset 16 into an 18-byte member needs 20 bytes and is rejected.
          if (offset < 0 || bytes.Length == 0 || (long)offset + bytes.Length > data.Length) throw new InvalidDataException("Invalid debug screen patch.");
          // Members are copied before the edit, so the loaded ROMs stay as verified.
          data = (byte[])data.Clone(); Buffer.BlockCopy(bytes, 0, data, offset, bytes.Length);
          // Member has already confirmed that archive and member exist. The patched copy replaces
          // the member, so any part below that names it gets the patched bytes.
          roms[Wire.S(edit, "archive")][Wire.S(edit, "member")] = data;
        }
      var entries = new List<KeyValuePair<string, byte[]>>();
      foreach (Dictionary<string, object> file in (IEnumerable)((Dictionary<string, object>)formats[format])["files"]) {
        string name = Wire.S(file, "name");
        // Entry names must be relative paths: no empty, "." or ".." segment, no backslash and no
        // colon. For example, "a//b", "../x" and "C:x" are all rejected.
        if (name == "" || name.Split('/').Any(p => p == "" || p == "." || p == "..") || name.IndexOfAny(new[] { '\\', ':' }) >= 0)
          throw new InvalidDataException("Invalid hardware file name.");
        // Parts keep their listed order. An "asset" part reads a file from the assets folder, and
        // any other part names a ROM archive member.
        byte[][] parts = ((IEnumerable)file["parts"]).Cast<Dictionary<string, object>>()
          .Select(p => p.ContainsKey("asset") ? Asset(assets, Wire.S(p, "asset")) : Member(roms, p)).ToArray();
        // Interleave is optional and defaults to false.
        bool interleave = file.ContainsKey("interleave") && Convert.ToBoolean(file["interleave"]);
        // Without interleave, the parts are concatenated in listed order.
        entries.Add(new KeyValuePair<string, byte[]>(name, interleave ? Interleave(parts) : parts.SelectMany(p => p).ToArray()));
      }
      // Written beside the target and moved into place, so a failed export leaves no partial ZIP.
      string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
      // After a successful move the temporary file no longer exists. After any failure, the
      // finally block removes whatever was written.
      try {
        // CreateNew fails rather than reuse an existing file of the same name.
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
          foreach (KeyValuePair<string, byte[]> entry in entries)
            using (Stream output = zip.CreateEntry(entry.Key, CompressionLevel.Optimal).Open()) output.Write(entry.Value, 0, entry.Value.Length);
        // File.Move does not overwrite, so an existing target makes the export throw and leaves
        // that target untouched.
        File.Move(temporary, target);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Reads every entry of the archive fully into memory, keyed by its full name with ordinal
    /// comparison. A later entry with the same name replaces an earlier one.
    /// </summary>
    static Dictionary<string, byte[]> Load(string path) {
      if (!File.Exists(path)) throw new FileNotFoundException("The prepared ROMs are missing. Run setup again, then export.");
      var members = new Dictionary<string, byte[]>(StringComparer.Ordinal);
      using (ZipArchive archive = ZipFile.OpenRead(path))
        foreach (ZipArchiveEntry entry in archive.Entries) {
          // Each member is capped at 8 MiB before its buffer is allocated.
          if (entry.Length > 8 * 1024 * 1024) throw new InvalidDataException("Invalid ROM member size.");
          byte[] data = new byte[entry.Length];
          // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
          // the stream ends. A short member is an error.
          using (Stream input = entry.Open()) { int at = 0, read; while (at < data.Length && (read = input.Read(data, at, data.Length - at)) > 0) at += read; if (at != data.Length) throw new InvalidDataException("Invalid ROM member length."); }
          members[entry.FullName] = data;
        }
      return members;
    }

    /// <summary>
    /// Returns the stored array itself, not a copy, which is why the debug patch clones before
    /// writing.
    /// </summary>
    static byte[] Member(Dictionary<string, Dictionary<string, byte[]>> roms, Dictionary<string, object> part) {
      Dictionary<string, byte[]> archive; byte[] data;
      if (!roms.TryGetValue(Wire.S(part, "archive"), out archive) || !archive.TryGetValue(Wire.S(part, "member"), out data))
        throw new InvalidDataException("The prepared ROMs lack " + Wire.S(part, "member") + ".");
      return data;
    }

    static byte[] Asset(string assets, string name) {
      // Only a bare file name is accepted. "sub/x" or "../x" differs from its GetFileName result,
      // so it is rejected.
      if (name == "" || name != Path.GetFileName(name)) throw new InvalidDataException("Invalid hardware asset name.");
      string path = Path.Combine(assets, name);
      // A missing asset is reported as an incomplete client extraction.
      if (!File.Exists(path)) throw new FileNotFoundException("Hardware export files are missing. Extract the complete client ZIP, then try again.");
      return File.ReadAllBytes(path);
    }

    /// <summary>Byte k of every group comes from part k, so four 2 MiB lanes give one 8 MiB SIMM.</summary>
    static byte[] Interleave(byte[][] parts) {
      // All parts must have the same length, and there must be at least one.
      if (parts.Length == 0 || parts.Any(p => p.Length != parts[0].Length)) throw new InvalidDataException("Interleaved parts differ in size.");
      byte[] result = new byte[parts.Length * parts[0].Length];
      // With four parts, part 0 byte 0 lands at index 0, part 1 byte 0 at index 1, and part 0 byte
      // 1 at index 4.
      for (int k = 0; k < parts.Length; k++) for (int i = 0; i < parts[k].Length; i++) result[i * parts.Length + k] = parts[k][i];
      return result;
    }
  }
}
