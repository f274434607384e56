/*
 * Rebuilds a new pair of sfiii3.zip and sfiii3nr1.zip from the user's own archives and sfiii2.zip,
 * following a spec dictionary and a binary recipe file. Prepare checks the recipe's hash and uses
 * Gather to pick every listed ROM member by name, size and SHA-256. Program and Graphics join
 * those members into whole images, which are checked against the spec. Apply then edits copies of
 * the images with the recipe's fill, literal and copy ops, and the results are checked again. The
 * images are split back into members, packed with Pack and hashed, and a JSON marker records the
 * hashes and which folder supplied sfiii2.zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Infinite {
  public static class SsfpRecipe {
    /// <summary>
    /// Prepare refuses any spec whose "schema" value differs from this string.
    /// </summary>
    public const string Schema = "infinite_rom_preparation_ssfp_v1";
    /// <summary>
    /// Only used to write the marker; limits are 64 MiB of JSON text and nesting depth 32.
    /// </summary>
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
      new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 32 };
    /// <summary>
    /// Prepare gathers, rebuilds and packs the archives in this order.
    /// </summary>
    static readonly string[] Archives3 = new[] { "sfiii3.zip", "sfiii3nr1.zip" };
    // Both the original 3rd Strike and the 2nd Impact it is rebuilt from are needed.
    public static string Used2I;
    static Dictionary<string, object> Obj(object v) { return (Dictionary<string, object>)v; }
    static string Str(Dictionary<string, object> v, string k) { return Convert.ToString(v[k]); }
    /// <summary>
    /// Lowercase hex with no separators; hashes are compared with ==, so the spec's hash strings
    /// must be lowercase too.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    static string Hash(byte[] b) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b)); }
    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole.
    /// </summary>
    static string FileHash(string path) { using (var f = File.OpenRead(path)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(f)); }
    /// <summary>
    /// Every validation failure becomes an InvalidDataException, which Gather turns into a
    /// RomSourceException.
    /// </summary>
    static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    const string Need2I = "Infinite 1.1 also needs your own original 2nd Impact set, sfiii2.zip (Street Fighter III: 2nd Impact). In Fightcade, open the 2nd Impact channel and download its ROM, or put an original sfiii2.zip in the same folder as sfiii3.zip and sfiii3nr1.zip, then try again.";
    /// <summary>
    /// Drops any folder path inside the ZIP, with either separator, so "roms/sfiii3-simm1.0"
    /// matches "sfiii3-simm1.0".
    /// </summary>
    static string BaseName(string n) { int i = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\')); return i < 0 ? n : n.Substring(i + 1); }
    /// <summary>
    /// Lists at most three names: five names give "a, b, c and 2 more".
    /// </summary>
    static string Names(List<string> names) { return string.Join(", ", names.Take(3)) + (names.Count > 3 ? " and " + (names.Count - 3) + " more" : ""); }
    /// <summary>
    /// Accepts 1 byte to 8 MiB. The loop is needed because Stream.Read may return fewer bytes than
    /// asked. The final check rejects an entry whose data is shorter or longer than its recorded
    /// length.
    /// </summary>
    static byte[] Read(ZipArchiveEntry e) {
      Require(e.Length > 0 && e.Length <= 8 * 1024 * 1024, "Invalid ROM member size.");
      var data = new byte[(int)e.Length];
      using (var stream = e.Open()) {
        int at = 0, n;
        while (at < data.Length && (n = stream.Read(data, at, data.Length - at)) > 0) at += n;
        Require(at == data.Length && stream.ReadByte() == -1, "Invalid ROM member length.");
      }
      return data;
    }

    /// <summary>
    /// Returns null when none of the archives exists, so the caller can try another folder.
    /// Otherwise it returns each wanted member's bytes, or throws one message listing both the
    /// differing and the missing members. Every opened archive is searched, and the first entry
    /// matching by base name, size and hash wins.
    /// </summary>
    static Dictionary<string, byte[]> Gather(string folder, string[] archives,
        Dictionary<string, object> wanted, string what) {
      // Kept in a list so the finally block disposes every archive opened, even when a later one
      // fails.
      var open = new List<ZipArchive>();
      var found = new Dictionary<string, byte[]>(StringComparer.Ordinal);
      try {
        foreach (string name in archives) {
          string path = Path.Combine(folder, name);
          if (!File.Exists(path)) continue;
          // Anything over 512 MiB is refused before it is opened.
          if (new FileInfo(path).Length > 512L * 1024 * 1024)
            throw new RomSourceException(name + " is far larger than a ROM archive.");
          try {
            open.Add(ZipFile.OpenRead(path));
          } catch (InvalidDataException) {
            throw new RomSourceException(name + " is damaged or is not a ZIP archive. Download or copy it again.");
          } catch (IOException) {
            throw new RomSourceException(name + " is in use by another program. Close the emulator or the archive tool that has it open, then try again.");
          } catch (UnauthorizedAccessException) {
            throw new RomSourceException(name + " cannot be read. Check that you have permission to open it.");
          }
        }
        if (open.Count == 0) return null;
        var missing = new List<string>();
        var different = new List<string>();
        foreach (var item in wanted) {
          var want = Obj(item.Value);
          long size = Convert.ToInt64(want["size"]);
          string target = Str(want, "source");
          byte[] chosen = null;
          bool present = false;
          foreach (var archive in open) {
            foreach (var entry in archive.Entries) {
              // A name match alone sets present, so a member with the wrong size or hash is
              // reported as different rather than missing.
              if (!string.Equals(BaseName(entry.FullName), item.Key, StringComparison.OrdinalIgnoreCase)) continue;
              present = true;
              if (entry.Length != size) continue;
              byte[] data;
              // An unreadable copy is skipped. If no other copy matches, the member is counted as
              // different.
              try { data = Read(entry); } catch (InvalidDataException) { continue; }
              if (Hash(data) == target) { chosen = data; break; }
            }
            if (chosen != null) break;
          }
          if (chosen != null) found[item.Key] = chosen;
          else if (present) different.Add(item.Key);
          else missing.Add(item.Key);
        }
        var problems = new List<string>();
        if (different.Count > 0)
          problems.Add(what + " is not the original game: "
            + (different.Count == 1 ? "1 file differs" : different.Count + " files differ")
            + " (" + Names(different) + "). Patched, translated or other versions of the game cannot be used.");
        if (missing.Count > 0)
          problems.Add(what + " is incomplete: " + Names(missing)
            + (missing.Count == 1 ? " is" : " are") + " missing.");
        if (problems.Count > 0) throw new RomSourceException(string.Join("\n", problems));
        return found;
      } catch (InvalidDataException e) {
        throw new RomSourceException(what + " could not be read (" + e.Message + ").");
      } finally { foreach (var archive in open) archive.Dispose(); }
    }
    /// <summary>
    /// Rotates a 16-bit value left by n bits; for example, Rol(0x8001, 1) = 0x0003.
    /// </summary>
    static int Rol(int v, int n) { return ((v << n) | (v >> (16 - n))) & 0xFFFF; }
    static int RotXor(int v, int key) { int a = (v + Rol(v, 2)) & 0xFFFF; return Rol(a, 4) ^ (a & (v ^ key)); }
    static int Mask(uint a) { a ^= 0xA55432B4; int b = RotXor(((int)a & 0xFFFF) ^ 0xFFFF, 0x9981); b ^= (((int)a >> 16) ^ 0xFFFF) & 0xFFFF; b = RotXor(b, 0xC12); return b ^ ((int)a & 0xFFFF) ^ 0x9981; }
    /// <summary>
    /// XORs each 4-byte word with the 16-bit Mask of its offset: the high byte goes into bytes 0
    /// and 2, the low byte into bytes 1 and 3. XOR with the same mask twice restores the input, so
    /// one routine both decodes and encodes. Every image passed here is a multiple of 4 bytes long.
    /// </summary>
    static void Crypt(byte[] p) { for (int a = 0; a < p.Length; a += 4) { int b = Mask((uint)(0x6000000 + a)); p[a] ^= (byte)(b >> 8); p[a + 1] ^= (byte)b; p[a + 2] ^= (byte)(b >> 8); p[a + 3] ^= (byte)b; } }
    /// <summary>
    /// Each bank is 8 MiB, built from four 2 MiB lanes. Byte i of lane k lands at offset 4*i+k, so
    /// the lanes interleave byte by byte; for example, bank 2, k 3, i 1 lands at 0x800007. When
    /// encrypted is true, the joined image goes through Crypt.
    /// </summary>
    static byte[] Program(Func<int, int, byte[]> lane, int banks, bool encrypted) {
      var image = new byte[banks * 0x800000];
      for (int bank = 1; bank <= banks; bank++) for (int k = 0; k < 4; k++) {
        var part = lane(bank, k); Require(part != null && part.Length == 0x200000, "Invalid program ROM lane.");
        for (int i = 0; i < part.Length; i++) image[(bank - 1) * 0x800000 + 4 * i + k] = part[i];
      }
      if (encrypted) Crypt(image);
      return image;
    }
    /// <summary>
    /// Slot s takes members numbered 3+s. Members 2k and 2k+1 interleave even and odd bytes into a
    /// 4 MiB block at s*16 MiB + k*4 MiB; for example, s 0, k 1 fills 0x400000 to 0x7FFFFF. If the
    /// even member is absent, that block stays zero.
    /// </summary>
    static byte[] Graphics(Func<int, int, byte[]> member, int simms) {
      var image = new byte[simms * 0x1000000];
      for (int s = 0; s < simms; s++) for (int k = 0; k < 4; k++) {
        var c0 = member(3 + s, 2 * k); var c1 = member(3 + s, 2 * k + 1);
        if (c0 == null) continue;
        Require(c1 != null && c0.Length == 0x200000 && c1.Length == 0x200000, "Invalid graphics ROM member.");
        int at = s * 0x1000000 + k * 0x400000;
        for (int i = 0; i < 0x200000; i++) { image[at + 2 * i] = c0[i]; image[at + 2 * i + 1] = c1[i]; }
      }
      return image;
    }
    /// <summary>
    /// Reads a big-endian 32-bit value and advances the cursor past it.
    /// </summary>
    static uint U32(byte[] b, ref int at) { Require(at + 4 <= b.Length, "Recipe range."); var v = ((uint)b[at] << 24) | ((uint)b[at+1] << 16) | ((uint)b[at+2] << 8) | b[at+3]; at += 4; return v; }
    /// <summary>
    /// The format is the "SSFPRCP1" magic, then records. Each record holds a name length byte, a
    /// 4-byte op count, the image name and the ops. 'F' fills len bytes with one value and 'L'
    /// copies len literal bytes from the recipe. 'C' copies len bytes from sources[src] at srcoff,
    /// then overlays patch chunks, each given as an offset relative to off, a length and bytes from
    /// the recipe.
    /// </summary>
    static void Apply(byte[] recipe, Dictionary<string, byte[]> images, byte[][] sources) {
      Require(recipe.Length > 8 && Encoding.ASCII.GetString(recipe, 0, 8) == "SSFPRCP1", "Unknown recipe.");
      int at = 8;
      while (at < recipe.Length) {
        int nameLength = recipe[at]; at++;
        uint ops = U32(recipe, ref at);
        Require(at + nameLength <= recipe.Length, "Recipe range."); string name = Encoding.ASCII.GetString(recipe, at, nameLength); at += nameLength;
        Require(images.ContainsKey(name), "Unknown recipe image."); var img = images[name];
        for (uint o = 0; o < ops; o++) {
          Require(at < recipe.Length, "Recipe range."); char code = (char)recipe[at]; at++;
          uint off = U32(recipe, ref at), len = U32(recipe, ref at);
          // Sums are taken as ulong, so an offset near the uint limit cannot wrap past the check.
          Require((ulong)off + len <= (ulong)img.Length, "Recipe range.");
          if (code == 'F') { Require(at < recipe.Length, "Recipe range."); byte v = recipe[at]; at++; for (uint i = 0; i < len; i++) img[off + i] = v; }
          else if (code == 'L') { Require(at + len <= recipe.Length, "Recipe range."); System.Buffer.BlockCopy(recipe, at, img, (int)off, (int)len); at += (int)len; }
          else if (code == 'C') {
            Require(at < recipe.Length, "Recipe range."); int src = recipe[at]; at++; uint srcoff = U32(recipe, ref at), patch = U32(recipe, ref at);
            Require(src < sources.Length && (ulong)srcoff + len <= (ulong)sources[src].Length, "Recipe source range."); System.Buffer.BlockCopy(sources[src], (int)srcoff, img, (int)off, (int)len);
            // Each patch must fit inside the len bytes just copied and inside the recipe.
            for (uint p = 0; p < patch; p++) { uint poff = U32(recipe, ref at), pl = U32(recipe, ref at); Require((ulong)poff + pl <= len && at + pl <= recipe.Length, "Recipe patch range."); System.Buffer.BlockCopy(recipe, at, img, (int)(off + poff), (int)pl); at += (int)pl; }
          } else throw new InvalidDataException("Unknown recipe op.");
        }
      }
    }
    /// <summary>
    /// CreateNew fails if the file already exists. Entries are written in ordinal name order with a
    /// fixed timestamp, so the archive bytes depend only on the members and the compressor; the
    /// optional archive_sha256 check relies on that.
    /// </summary>
    static void Pack(string path, Dictionary<string, byte[]> members) {
      using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (var zip = new ZipArchive(file, ZipArchiveMode.Create)) {
        foreach (var item in members.OrderBy(x => x.Key, StringComparer.Ordinal)) {
          var entry = zip.CreateEntry(item.Key, CompressionLevel.Optimal);
          entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
          using (var stream = entry.Open()) stream.Write(item.Value, 0, item.Value.Length);
        }
      }
    }
    /// <summary>
    /// The package folder holds the recipe, source holds the sfiii3 archives, others are extra
    /// folders searched for sfiii2.zip, and target must not exist yet.
    /// </summary>
    public static void Prepare(string package, Dictionary<string, object> spec, string source, IEnumerable<string> others, string target) {
      Require(Str(spec, "schema") == Schema, "Unknown ROM preparation specification.");
      Require(!Directory.Exists(target) && !File.Exists(target), "Output must be a new directory.");
      string recipePath = Path.GetFullPath(Path.Combine(package, Str(spec, "recipe")));
      // The trailing backslash in the prefix rejects both "..\" escapes and sibling folders: with
      // package C:\pkg, a resolved path of C:\pkg2\r fails.
      Require(recipePath.StartsWith(Path.GetFullPath(package).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase), "Unsafe recipe path.");
      var recipe = File.ReadAllBytes(recipePath); Require(Hash(recipe) == Str(spec, "recipe_sha256"), "Recipe verification failed.");
      // The spec must list exactly these two archives.
      var archives = Obj(spec["archives"]); Require(archives.Count == 2 && Archives3.All(archives.ContainsKey), "Unknown ROM preparation archives.");
      var got3 = new Dictionary<string, byte[]>(StringComparer.Ordinal);
      // A single copied file must not fall through (and silently lose) the rest of
      // the original 3rd Strike set. Gather the two archives as one set.
      if (!Archives3.Any(a => File.Exists(Path.Combine(source, a))))
        throw new RomSourceException("sfiii3.zip and sfiii3nr1.zip were not found.");
      // Each pass gathers the members listed under one archive but searches both ZIPs. Keys get a
      // "|archiveName" suffix, so a member name listed under both archives is kept separately.
      foreach (string archiveName in Archives3) {
        var member = new Dictionary<string, object>();
        foreach (var item in Obj(archives[archiveName])) member[item.Key] = item.Value;
        Dictionary<string, byte[]> part;
        try {
          // If this archive is absent, the error names it and its partner; otherwise the original
          // error is passed on.
          part = Gather(source, Archives3, member, "The 3rd Strike set (" + archiveName + ")");
        } catch (RomSourceException e) {
          if (!File.Exists(Path.Combine(source, archiveName)))
            throw new RomSourceException(archiveName + " was not found. It is needed together with "
              + Archives3.First(x => x != archiveName) + ".");
          throw e;
        }
        foreach (var item in part) got3[item.Key + "|" + archiveName] = item.Value;
      }
      Dictionary<string, byte[]> got2 = null;
      RomSourceException firstProblem = null;
      Used2I = null;
      // Look first in the chosen folder itself, then in every other folder given.
      var candidates = new List<string> { source };
      if (others != null) foreach (var other in others) {
        if (string.IsNullOrEmpty(other)) continue;
        if (!candidates.Any(f => string.Equals(
            Path.GetFullPath(f).TrimEnd('\\'),
            Path.GetFullPath(other).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))) candidates.Add(other);
      }
      // The first folder whose sfiii2.zip fully matches wins. Folders without the file are
      // skipped, and the first error is kept to show with Need2I if no folder succeeds.
      foreach (string candidate in candidates) {
        try {
          if (!Directory.Exists(candidate)) continue;
          var part2 = Gather(candidate, new[] { "sfiii2.zip" }, Obj(spec["sfiii2"]),
            "The 2nd Impact set (sfiii2.zip)");
          if (part2 == null) continue;
          got2 = part2; Used2I = Path.GetFullPath(candidate); break;
        } catch (RomSourceException e) {
          if (firstProblem == null) firstProblem = e;
        }
      }
      if (got2 == null) throw firstProblem != null
          ? new RomSourceException(firstProblem.Message + "\n" + Need2I)
          : new RomSourceException(Need2I);
      // Both sets must be the exact known ROM files before anything else happens, so
      // a patched, translated, region-modified or bit-rotted file is never rebuilt
      // into something whose hashes only look right near the end.
      var sourcePrg = Program(
        (bank, k) => got3["sfiii3-simm" + bank + "." + k + "|" + (bank == 1 ? "sfiii3nr1.zip" : "sfiii3.zip")], 2, true);
      Require(Hash(sourcePrg) == Str(spec, "original_program_sha256"), "Original 3rd Strike program verification failed.");
      // The graphics come from members numbered 3 to 6 in sfiii3.zip.
      var sourceGfx = Graphics(
        (s, k) => { byte[] v; return got3.TryGetValue("sfiii3-simm" + s + "." + k + "|sfiii3.zip", out v) ? v : null; }, 4);
      Require(Hash(sourceGfx) == Str(spec, "original_graphics_sha256"), "Original 3rd Strike graphics verification failed.");
      var prg2 = Program((bank, k) => got2["sfiii2-simm" + bank + "." + k], 2, false);
      Require(Hash(prg2) == Str(spec, "sfiii2_program_sha256"), "2nd Impact program verification failed.");
      var gfx2 = Graphics(
        (s, k) => { byte[] v; return got2.TryGetValue("sfiii2-simm" + s + "." + k, out v) ? v : null; }, 3);
      Require(Hash(gfx2) == Str(spec, "sfiii2_graphics_sha256"), "2nd Impact graphics verification failed.");
      got2 = null; // only needed to prove identity above
      // The recipe edits clones, while sources keep the originals, so 'C' ops reading source 2 or
      // 3 see unedited data even after earlier ops change the image.
      var images = new Dictionary<string, byte[]> { { "program", (byte[])sourcePrg.Clone() }, { "graphics", (byte[])sourceGfx.Clone() } };
      // Source indexes used by 'C' ops: 0 and 1 are the sfiii2 program and graphics; 2 and 3 are
      // the original sfiii3 program and graphics.
      Apply(recipe, images, new[] { prg2, gfx2, sourcePrg, sourceGfx });
      prg2 = null; gfx2 = null; // released before the per-member rebuild below
      Require(Hash(images["program"]) == Str(spec, "program_sha256"), "Prepared program verification failed.");
      Require(Hash(images["graphics"]) == Str(spec, "graphics_sha256"), "Prepared graphics verification failed.");
      // A clone of the program is encoded again with Crypt; the graphics image is used as it is.
      byte[] program = (byte[])images["program"].Clone(); Crypt(program); byte[] graphics = images["graphics"];
      var out3 = new Dictionary<string, Dictionary<string, byte[]>> { { "sfiii3.zip", new Dictionary<string,byte[]>(StringComparer.Ordinal) }, { "sfiii3nr1.zip", new Dictionary<string,byte[]>(StringComparer.Ordinal) } };
      foreach (string archiveName in Archives3) {
        var want = Obj(archives[archiveName]);
        foreach (var it in want) {
          string member = it.Key; byte[] data;
          // Members named sfiii3-simmN.K are cut back out of the images; any other member is
          // copied from the input unchanged.
          var gfx = Regex.Match(member, @"^sfiii3-simm(\d)\.(\d)$");
          if (gfx.Success) {
            int simm = int.Parse(gfx.Groups[1].Value), k = int.Parse(gfx.Groups[2].Value);
            if (simm <= 2) {
              // For slot 1 or 2, lane k of that bank is taken; for example, simm 2, k 1 starts at
              // program[0x800001]. The slot 1 members of sfiii3.zip are reused from the input
              // instead.
              data = new byte[0x200000]; int at = (simm - 1) * 0x800000 + k;
              if (archiveName == "sfiii3.zip" && simm == 1) data = got3[member + "|" + archiveName];
              else for (int i = 0; i < data.Length; i++) data[i] = program[at + 4 * i];
            } else {
              // For slot 3 or higher, the block is (simm-3)*4 + k/2 and odd k takes the odd bytes;
              // for example, simm 4, k 5 reads block 6 from 0x1800001 in steps of 2.
              data = new byte[0x200000]; int bank = (simm - 3) * 4 + (k / 2), low = (k & 1);
              for (int i = 0; i < data.Length; i++) data[i] = graphics[bank * 0x400000 + low + 2 * i];
            }
          } else data = got3[member + "|" + archiveName];
          // Each output member must match the spec's size and "target" hash.
          Require(data.Length == Convert.ToInt64(Obj(it.Value)["size"]) && Hash(data) == Str(Obj(it.Value), "target"), "Prepared member verification failed: " + member);
          out3[archiveName][member] = data;
        }
      }
      // Whole-archive hashes are checked only when the spec lists them.
      var expectedArchives = spec.ContainsKey("archive_sha256") ? Obj(spec["archive_sha256"]) : null;
      // The output folder is created only after every member check has passed.
      Directory.CreateDirectory(target); var archiveHashes = new Dictionary<string,string>();
      foreach (string archiveName in Archives3) {
        string path = Path.Combine(target, archiveName); Pack(path, out3[archiveName]); archiveHashes[archiveName] = FileHash(path);
        if (expectedArchives != null) Require(archiveHashes[archiveName] == Str(expectedArchives, archiveName), "Prepared archive verification failed: " + archiveName);
      }
      var marker = new Dictionary<string, object> { { "passed", true }, { "patched_program_sha256", Str(spec, "program_sha256") }, { "graphics_sha256", Str(spec, "graphics_sha256") }, { "archives", archiveHashes }, { "sfiii2_folder_used", Used2I == Path.GetFullPath(source) ? "beside 3rd Strike" : "another folder" } };
      // The file name comes from the spec's "marker", written as UTF-8 without a byte order mark.
      File.WriteAllText(Path.Combine(target, Str(spec, "marker")), Json.Serialize(marker), new UTF8Encoding(false));
    }
  }
}
