/*
 * Answers one setup request and prints a single JSON object to standard output. Run accepts a
 * narrow argument list, sets the shared root field, and checks every manifest file's SHA-256
 * before any mode runs. It then lists Fightcade installations, imports emulator preferences, or
 * prepares each game variant. Preparing reads the user's sfiii3.zip and sfiii3nr1.zip, patches
 * members that match known hashes, and verifies the rebuilt program image. It writes new archives
 * and a marker into a staging folder, which then replaces the variant's roms folder. Discover,
 * Import and OriginalParent read root, so Run must set it before they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal class SetupCompat {
    /// <summary>
    /// One serializer reads manifests and markers and writes all output, allowing JSON up to 32 MiB
    /// and nesting up to 128 levels.
    /// </summary>
    static JavaScriptSerializer json = new JavaScriptSerializer {
        MaxJsonLength = 33554432, RecursionLimit = 128
    };
    /// <summary>
    /// Full package root with no trailing separator. Checks compare against root plus a separator,
    /// so paths inside the package are rejected while a sibling folder whose name merely starts
    /// with root's name is not.
    /// </summary>
    static string root;
    /// <summary>
    /// Tried in this order under every candidate root. The empty entry comes first, so a root that
    /// itself holds both archives wins.
    /// </summary>
    static readonly string[] RomSuffixes = new[] {"", "roms", "ROMs", "emulator/fbneo/ROMs", "emulator/fbneo/roms", "fbneo/ROMs", "ROMs/fbneo", "roms/fbneo", "data/ROMs/fbneo"};
    /// <summary>
    /// Splits a "key value" line, for example "nVidDepth 32" into key nVidDepth and value 32. The
    /// key must start with a letter, and trailing blanks are trimmed from the value.
    /// </summary>
    static readonly Regex Ini = new Regex(@"^\s*([A-Za-z][A-Za-z0-9_.\[\]]*)\s+(.*?)\s*$");
    /// <summary>
    /// Matches controller binding lines of the form input "Name" switch ...; constant inputs do not
    /// match.
    /// </summary>
    static readonly Regex Input = new Regex("^\\s*input\\s+\"([^\"]+)\"\\s+switch\\s+.+$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches macro lines whose quoted name begins with System, or with P1 or P2 as a whole word.
    /// </summary>
    static readonly Regex Macro = new Regex("^\\s*macro\\s+\"((?:System|P[12]\\b)[^\"]*)\"\\s+.+$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the quoted name of any input or macro line, so an existing line with the same name
    /// can be found and replaced.
    /// </summary>
    static readonly Regex Named = new Regex("^\\s*(?:input|macro)\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// Takes alternating keys and values; a repeated key keeps its last value, and an odd argument
    /// count throws when the last key has no partner.
    /// </summary>
    static Dictionary<string, object> D(params object[] x) {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < x.Length; i += 2) d[(string)x[i]] = x[i + 1];
        return d;
    }
    static Dictionary<string, object> Obj(object x) { return (Dictionary<string, object>)x; }
    /// <summary>
    /// A missing key yields an empty string, which later hash comparisons treat as a mismatch.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }
    /// <summary>
    /// Copies any deserialized JSON array into an object array.
    /// </summary>
    static object[] A(object x) { return ((System.Collections.IEnumerable)x).Cast<object>().ToArray(); }

    static Dictionary<string, object> Read(string p) { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p)); }

    /// <summary>
    /// Returns 64 lowercase hex characters, the same form the manifest, patch and marker hashes are
    /// compared against.
    /// </summary>
    static string Hash(byte[] b) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Streams the file through the hash instead of loading it whole.
    /// </summary>
    static string FileHash(string p) {
        using (var sha = SHA256.Create()) using (var f = File.OpenRead(p)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Creates the parent folder first and writes UTF-8 without a byte order mark, with a trailing
    /// newline.
    /// </summary>
    static void Save(string p, object d) {
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, json.Serialize(d) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Resolves a relative path under parent, for example ("C:\pkg", "config/x.ini") to
    /// "C:\pkg\config\x.ini". Rooted paths and any ".." segment are refused, and the resolved path
    /// must start with parent plus a separator. Finally every existing component between the result
    /// and parent is checked for a reparse point such as a symbolic link or junction.
    /// </summary>
    static string Under(string parent, string relative) {
        if (Path.IsPathRooted(relative) || relative.Split(new[] { '/', '\\' }).Any(x => x == "..")) throw new Exception("Unsafe application path");
        var full = Path.GetFullPath(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(parent).TrimEnd(new[] {'\\', '/'}) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe application path");
        // Walks upward from the full path and stops once the string is no longer than parent, so
        // parent itself is not checked.
        for (var current = full; current != null && current.Length > parent.Length; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked application path: " + relative);
        return full;
    }

    static bool HasPair(string p) { return File.Exists(Path.Combine(p, "sfiii3.zip")) && File.Exists(Path.Combine(p, "sfiii3nr1.zip")); }

    /// <summary>
    /// Builds the folders to search for a user-chosen path: the path itself, two macOS bundle
    /// folders and a Fightcade subfolder. A path naming fcadefbneo.ini is first reduced to its
    /// folder. For a ROMs/fbneo or config/fcadefbneo folder, the folder two levels up is added; for
    /// example ".../emulator/fbneo/ROMs/fbneo" adds ".../emulator/fbneo".
    /// </summary>
    static string[] Roots(string p) {
        var roots = new List<string> { p, Path.Combine(p, "Contents/MacOS"), Path.Combine(p, "Fightcade"), Path.Combine(p, "FightCade2.app/Contents/MacOS") };
        var full = Path.GetFullPath(p).TrimEnd(new[] {'\\', '/'});
        if (Path.GetFileName(full).Equals("fcadefbneo.ini", StringComparison.OrdinalIgnoreCase)) full = Path.GetDirectoryName(full);
        var driver = Path.GetFileName(full) ?? "";
        var parent = Path.GetDirectoryName(full);
        if (parent != null && ((driver.Equals("fbneo", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(parent).Equals("ROMs", StringComparison.OrdinalIgnoreCase)) || (driver.Equals("fcadefbneo", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(parent).Equals("config", StringComparison.OrdinalIgnoreCase)))) {
            var platform = Path.GetDirectoryName(parent);
            if (platform != null) roots.Add(platform);
        }
        return roots.ToArray();
    }

    /// <summary>
    /// Roots are the outer loop, so the earliest root with both archives wins over later roots,
    /// whatever its suffix.
    /// </summary>
    static string FindRoms(string p) {
        if (string.IsNullOrEmpty(p)) return null;
        foreach (var r in Roots(p)) foreach (var s in RomSuffixes) { var d = Path.Combine(r, s); if (HasPair(d)) return Path.GetFullPath(d); }
        return null;
    }

    static string FindConfig(string p) {
        if (string.IsNullOrEmpty(p)) return null;
        // A direct path to the ini file is accepted as is; otherwise the listed relative locations
        // are tried under each root in order.
        if (File.Exists(p) && Path.GetFileName(p).Equals("fcadefbneo.ini", StringComparison.OrdinalIgnoreCase)) return Path.GetFullPath(p);
        foreach (var r in Roots(p)) foreach (var c in new[] { "config/fcadefbneo.ini", "emulator/fbneo/config/fcadefbneo.ini", "fcadefbneo.ini", "../config/fcadefbneo.ini", "config/fcadefbneo/fcadefbneo.ini", "data/config/fcadefbneo/fcadefbneo.ini" }) {
            var f = Path.Combine(r, c); if (File.Exists(f)) return Path.GetFullPath(f);
        }
        return null;
    }

    /// <summary>
    /// Collects candidate installations from the INFINITE_FIGHTCADE_ROOT and INFINITE_HOST_HOME
    /// environment variables plus common folder names. When home is empty, Path.Combine returns the
    /// second part alone, so those candidates become relative to the working directory.
    /// </summary>
    static List<Dictionary<string,object>> Discover() {
        var roots = new List<string>();
        var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var home = Environment.GetEnvironmentVariable("INFINITE_HOST_HOME") ?? "";
        var explicitRoot = Environment.GetEnvironmentVariable("INFINITE_FIGHTCADE_ROOT"); if (!string.IsNullOrEmpty(explicitRoot)) roots.Add(explicitRoot);
        if (!string.IsNullOrEmpty(home)) roots.Add(Path.Combine(home, ".var/app/com.fightcade.Fightcade/data"));
        foreach (var parent in new[] {home, Path.Combine(home, "Desktop"), Path.Combine(home, "Downloads"), Path.Combine(home, "Documents"), Path.Combine(home, "Applications"), @"Z:\Applications", Path.Combine(home, ".local/share"), Path.Combine(home, ".var/app/com.fightcade.Fightcade/data")})
            foreach (var suffix in new[] {"Fightcade", "Fightcade2", "FightCade2.app", "fightcade"}) roots.Add(Path.Combine(parent, suffix));
        var result = new List<Dictionary<string,object>>();
        foreach (var rt in roots) {
            var c = FindConfig(rt); var r = FindRoms(rt);
            // A root counts when it has either a config file or a ROM folder.
            if (c == null && r == null) continue;
            var origin = c ?? r;
            // The config path is preferred as the identity, so two roots reaching the same file
            // are reported once. Anything inside the package root is skipped.
            if (!accepted.Add(origin) || origin.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            // From ".../fbneo/config/fcadefbneo.ini" this takes two parents to get ".../fbneo".
            // Without a config, it uses the parent of the ROM folder.
            var sourceRoot = c != null ? Path.GetDirectoryName(Path.GetDirectoryName(c)) : Path.GetDirectoryName(r);
            result.Add(D("root", rt, "fbneo", sourceRoot, "config", c ?? "", "kind", "platform"));
        }
        return result;
    }

    /// <summary>
    /// Reads every file entry into memory under fixed limits: 256 MiB per archive, 256 entries, 32
    /// MiB per member and 256 MiB of declared member sizes in total. Duplicate names, oversize
    /// members and members whose decompressed length differs from the declared length all throw.
    /// Folder entries are skipped.
    /// </summary>
    static Dictionary<string, byte[]> ReadZip(string p) {
        if (new FileInfo(p).Length > 268435456L) throw new Exception("ROM archive too large");
        var members = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        using (var a = ZipFile.OpenRead(p)) {
            if (a.Entries.Count > 256) throw new Exception("Too many ROM members");
            foreach (var e in a.Entries) {
                if (e.FullName.EndsWith("/")) continue;
                total += e.Length;
                if (e.Length > 33554432L || total > 268435456L || members.ContainsKey(e.FullName)) throw new Exception("Invalid ROM archive members");
                using (var s = e.Open())
                using (var m = new MemoryStream()) { s.CopyTo(m); if (m.Length != e.Length) throw new Exception("Truncated ROM member"); members[e.FullName] = m.ToArray(); }
            }
        }
        return members;
    }

    /// <summary>
    /// Two hex digits per byte, for example "0aFF" gives 0x0A, 0xFF. Odd lengths throw here, and
    /// non-hex digits throw from Convert.ToByte.
    /// </summary>
    static byte[] Hex(string s) {
        if ((s.Length & 1) != 0) throw new Exception("Invalid patch bytes");
        var b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }
    /// <summary>
    /// Rotates a 16-bit value left by n, for n from 1 to 15; for example Rol(0x8001, 2) is 0x0006.
    /// </summary>
    static uint Rol(uint v, int n) { return ((v << n) | (v >> (16 - n))) & 0xffff; }
    static uint RotXor(uint v, uint key) { uint x = (v + Rol(v, 2)) & 0xffff; return Rol(x, 4) ^ (x & (v ^ key)); }
    /// <summary>
    /// Derives a 32-bit XOR mask from an address by mixing the 16-bit halves through RotXor. The
    /// final 16-bit value is repeated in both halves. In C#, &amp; binds tighter than ^, so x &amp;
    /// 0xffff ^ 0xffff is (x &amp; 0xffff) ^ 0xffff.
    /// </summary>
    static uint Mask(uint address) {
        uint x = address ^ 0xa55432b4, d = RotXor(x & 0xffff ^ 0xffff, 0x9981);
        d ^= ((x >> 16) ^ 0xffff) & 0xffff; d = RotXor(d, 0xc12); d ^= x & 0xffff ^ 0x9981;
        return d | (d << 16);
    }

    /// <summary>
    /// Byte i of lane "lane" lands at base + i*4 + lane, so four 0x200000-byte lanes fill one
    /// 0x800000 half. Part 1 (sfiii3nr1.zip) fills the low half and part 2 (sfiii3.zip) the high
    /// half. Example: part 2, lane 3, i = 1 lands at 0x800007.
    /// </summary>
    static byte[] Program(Dictionary<string, Dictionary<string, byte[]>> archives) {
        // 16 MiB image: two halves of four 2 MiB lanes each.
        var output = new byte[0x1000000];
        for (int part = 1; part <= 2; part++) {
            var a = archives[part == 1 ? "sfiii3nr1.zip" : "sfiii3.zip"];
            for (int lane = 0; lane < 4; lane++) {
                // Each part needs members sfiii3-simm1.0 to .3 or sfiii3-simm2.0 to .3, each
                // exactly 0x200000 bytes. Any that is missing or a different size aborts.
                byte[] m; if (!a.TryGetValue("sfiii3-simm" + part + "." + lane, out m) || m.Length != 0x200000) throw new Exception("Invalid program SIMM");
                for (int i = 0; i < m.Length; i++) output[(part - 1) * 0x800000 + i * 4 + lane] = m[i];
            }
        }
        // XORs each 4-byte word with the mask for address 0x06000000 plus its offset, most
        // significant byte first; for example offset 4 uses Mask(0x06000004).
        for (int i = 0; i < output.Length; i += 4) { uint m = Mask((uint)(0x06000000 + i)); output[i] ^= (byte)(m >> 24); output[i + 1] ^= (byte)(m >> 16); output[i + 2] ^= (byte)(m >> 8); output[i + 3] ^= (byte)m; }
        return output;
    }

    /// <summary>
    /// A roms folder is reusable when its marker says passed, records this variant's rom_sha256,
    /// and lists hashes matching both archives on disk. A missing file or key, or unreadable JSON,
    /// returns false through the catch.
    /// </summary>
    static bool Valid(string dir, Dictionary<string,object> v) {
        try {
            var marker = Read(Path.Combine(dir, S(v, "marker")));
            if (!Convert.ToBoolean(marker["passed"]) || S(marker, "patched_program_sha256") != S(v, "rom_sha256")) return false;
            var archives = Obj(marker["archives"]);
            foreach (var n in new[] {"sfiii3.zip", "sfiii3nr1.zip"}) if (!archives.ContainsKey(n) || FileHash(Path.Combine(dir, n)) != Convert.ToString(archives[n])) return false;
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Renames an existing destination to a unique backup name, then moves the stage into place. If
    /// that move fails, the backup is moved back and the error rethrown. After success the backup
    /// folder stays on disk.
    /// </summary>
    static void Publish(string stage, string dest) {
        string backup = null;
        if (Directory.Exists(dest)) { backup = dest + "-backup-" + Guid.NewGuid().ToString("N"); Directory.Move(dest, backup); }
        try { Directory.Move(stage, dest); }
        catch { if (backup != null) Directory.Move(backup, dest); throw; }
    }

    /// <summary>
    /// spec["archives"] maps each archive name to members, and each member to original and patched
    /// hashes plus a list of [offset, hex] edits. Every listed member must hash to its original
    /// value before editing and to its patched value after. Edits are applied in order directly
    /// into the array read from the archive.
    /// </summary>
    static void PrepareRom(string source, string game, Dictionary<string,object> v, Dictionary<string,object> spec) {
        var loaded = new Dictionary<string, Dictionary<string, byte[]>>();
        var archivesSpec = Obj(spec["archives"]);
        foreach (var fileName in new[] {"sfiii3.zip", "sfiii3nr1.zip"}) {
            var members = ReadZip(Path.Combine(source, fileName));
            var requested = Obj(archivesSpec[fileName]);
            foreach (var member in requested) {
                var patch = Obj(member.Value); byte[] data;
                if (!members.TryGetValue(member.Key, out data) || Hash(data) != S(patch, "original")) throw new Exception("Wrong original ROM member: " + fileName + "/" + member.Key);
                foreach (var edit in A(patch["edits"])) {
                    var e = A(edit); int offset = Convert.ToInt32(e[0]); var bytes = Hex(Convert.ToString(e[1]));
                    // Written as a subtraction to avoid overflow. For a 16-byte member and 4 patch
                    // bytes, offsets 0 to 12 are allowed.
                    if (offset < 0 || offset > data.Length - bytes.Length) throw new Exception("Patch range outside member");
                    Buffer.BlockCopy(bytes, 0, data, offset, bytes.Length);
                }
                if (Hash(data) != S(patch, "patched")) throw new Exception("Patched member verification failed: " + member.Key);
            }
            // Only members named in the spec are kept, so the spec must list the program members
            // Program needs, and the rebuilt archives contain nothing else.
            loaded[fileName] = requested.Keys.ToDictionary(k => k, k => members[k]);
        }
        // The rebuilt program image must match before anything touches disk.
        if (Hash(Program(loaded)) != S(v, "rom_sha256")) throw new Exception("Patched program verification failed");
        // The stage sits inside the game folder beside roms, so Publish moves folders within one
        // parent.
        var stage = Under(game, "setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var hashes = D();
        foreach (var archive in loaded) {
            var f = Path.Combine(stage, archive.Key);
            using (var output = File.Create(f)) using (var z = new ZipArchive(output, ZipArchiveMode.Create))
                foreach (var member in archive.Value.OrderBy(x => x.Key, StringComparer.Ordinal)) {
                    var e = z.CreateEntry(member.Key, CompressionLevel.Optimal);
                    e.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var s = e.Open()) s.Write(member.Value, 0, member.Value.Length);
                }
            // Hashed after the using block closes the archive, so the hash covers the finished
            // file.
            hashes[archive.Key] = FileHash(f);
        }
        // The marker records the archive hashes and program hash that Valid checks on later runs.
        Save(Path.Combine(stage, S(v, "marker")), D("passed", true, "patched_program_sha256", S(v, "rom_sha256"), "archives", hashes, "setup", "Infinite portable 1.04"));
        Publish(stage, Under(game, "roms"));
    }

    /// <summary>
    /// Selects the global video, audio and input keys copied from the source ini. bVidSave is
    /// excluded first because the later pattern would otherwise match it through bVid.
    /// </summary>
    static bool GlobalKey(string k) {
        if (Regex.IsMatch(k, "^bVidSave", RegexOptions.IgnoreCase)) return false;
        return Regex.IsMatch(k, "^(nVid|bVid|Vid|nAud|bAud|nDSound|nInput|bInput|bAlwaysProcessKeyboardInput|bSaveInputs|nScreen|nWindow|bFullScreen|bShowFPS|bDoGamma|bHardwareGammaOnly|nGamma|HorScreen|VerScreen|bMonitorAutoCheck|bAlwaysDrawFrames|fVid|dVid|bFixDiagonals|nEnableSOCD|nInterpolation|nFMInterpolation|bKeypadVolume|bEnableHighResTimer|bNoChangeNumLock)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Merges a Fightcade configuration into the game's config folder and records the result in
    /// config/import.json. Without refresh, an existing import.json is returned as is, or replaced
    /// by an "existing" status if it cannot be parsed. A game ini that already holds input bindings
    /// also stops the import. All files to write are built in memory first and then written
    /// together, with rollback on failure.
    /// </summary>
    static Dictionary<string,object> Import(string game, string source, bool refresh, string driver) {
        var path = Under(game, "config/fcadefbneo.ini"); var gamePath = Under(game, "config/games/" + driver + ".ini"); var marker = Under(game, "config/import.json");
        if (!refresh && File.Exists(marker)) { try { return Read(marker); } catch { return D("status", "existing", "source", "", "message", "Saved preferences preserved."); } }
        if (!refresh && File.Exists(gamePath) && File.ReadAllLines(gamePath).Any(l => Input.IsMatch(l))) return D("status", "existing", "source", "", "message", "Existing controls preserved.");
        var sourcePath = FindConfig(source);
        if (sourcePath == null) return D("status", "notfound", "source", "", "message", "Use defaults or choose Find Fightcade settings.");
        if (Path.GetFullPath(sourcePath).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return D("status", "notfound", "message", "Choose settings outside this Infinite installation.");
        var originals = new Dictionary<string, byte[]>(); int imported = 0;
        // The global ini is touched only when the package already has one. Its known keys take the
        // source values, bAutoPause is forced to 0, and source keys absent from the package file
        // are not added.
        if (File.Exists(path)) {
            var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in File.ReadAllLines(sourcePath)) { var m = Ini.Match(l); if (m.Success && GlobalKey(m.Groups[1].Value)) values[m.Groups[1].Value] = m.Groups[2].Value; }
            // ToArray runs the lazy Select immediately, so imported is counted before the result
            // is built.
            var output = File.ReadAllLines(path).Select(l => { var m = Ini.Match(l); if (!m.Success) return l; var k = m.Groups[1].Value; if (k.Equals("bAutoPause", StringComparison.OrdinalIgnoreCase)) return k + " 0"; if (values.ContainsKey(k)) { imported++; return k + " " + values[k]; } return l; }).ToArray();
            originals[path] = Encoding.UTF8.GetBytes(string.Join("\r\n", output) + "\r\n");
        }
        // Looks in the source's games folder for the driver's file first, then sfiii3nr1.ini, then
        // sfiii3.ini.
        var appGame = new[] {driver + ".ini", "sfiii3nr1.ini", "sfiii3.ini"}.Select(n => Path.Combine(Path.GetDirectoryName(sourcePath), "games", n)).FirstOrDefault(File.Exists);
        var mappings = new List<string>();
        // Kept at 0x0100 unless the source game file has an analog line; the last such line wins.
        var analog = "0x0100";
        if (appGame != null) foreach (var l in File.ReadAllLines(appGame)) {
            var a = Regex.Match(l, @"^\s*analog\s+(\S+)\s*$"); if (a.Success) analog = a.Groups[1].Value;
            // Keeps input bindings and System or player macros, except auto-fire macros.
            if (Input.IsMatch(l) || (Macro.IsMatch(l) && !Regex.IsMatch(l, "auto[- ]?fire", RegexOptions.IgnoreCase))) mappings.Add(l.Trim());
        }
        var appDriver = File.Exists(gamePath);
        // A new game file starts with a version, analog and cpu header and a blank line.
        var controls = appDriver ? File.ReadAllLines(gamePath).ToList() : new List<string> {"version 0x029744", "analog " + analog, "cpu 0x0100", ""};
        foreach (var l in mappings) {
            // A binding replaces the line with the same case-insensitive name or is appended. Each
            // one adds to imported.
            var name = Named.Match(l).Groups[1].Value; int i = controls.FindIndex(x => Named.IsMatch(x) && Named.Match(x).Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) controls.Add(l); else controls[i] = l; imported++;
        }
        // Rewrites analog only in an existing package file and only when a source game file was
        // found.
        if (appDriver && appGame != null) { int a = controls.FindIndex(l => Regex.IsMatch(l, @"^\s*analog\s+")); if (a >= 0) controls[a] = "analog " + analog; else controls.Add("analog " + analog); }
        // Removes any line with these names and appends the fixed value, so each appears once, at
        // the end.
        foreach (var l in new[] {"input \"Region\" constant 0x01", "input \"Fake Dip\" constant 0x00"}) { var name = Named.Match(l).Groups[1].Value; controls.RemoveAll(x => Named.IsMatch(x) && Named.Match(x).Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase)); controls.Add(l); }
        originals[gamePath] = Encoding.UTF8.GetBytes(string.Join("\r\n", controls) + "\r\n");
        var result = D("schema", "fightcade_preferences_import_v1", "status", "success", "source", sourcePath, "message", "Imported graphics, audio and controller mappings.", "imported_keys", imported, "overridden_keys", imported, "time", DateTime.UtcNow.ToString("o"));
        // The marker joins the same write batch, so it is rolled back with the other files if any
        // write fails.
        originals[marker] = Encoding.UTF8.GetBytes(json.Serialize(result));
        var written = new Dictionary<string, byte[]>();
        try {
            foreach (var item in originals) {
                written[item.Key] = File.Exists(item.Key) ? File.ReadAllBytes(item.Key) : null;
                // Each existing file is copied to config/pre-import under a unique name and also
                // kept in memory for rollback.
                if (written[item.Key] != null) { var backup = Under(game, "config/pre-import/" + Path.GetFileName(item.Key) + "." + Guid.NewGuid().ToString("N") + ".bak"); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.WriteAllBytes(backup, written[item.Key]); }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Key)); File.WriteAllBytes(item.Key, item.Value);
            }
        } catch {
            // Rollback covers only files reached before the failure. Their old bytes are restored,
            // and files that did not exist before are deleted.
            foreach (var item in written) { if (item.Value != null) File.WriteAllBytes(item.Key, item.Value); else if (File.Exists(item.Key)) File.Delete(item.Key); }
            throw;
        }
        return result;
    }

    /// <summary>
    /// Without parent_members, the package's own sfiii3.zip path is returned unchecked. Otherwise,
    /// source locations are searched for an sfiii3.zip containing every listed member with the
    /// listed size and hash; extra members are allowed, and unreadable archives are skipped.
    /// </summary>
    static string OriginalParent(Dictionary<string,object> v, string source) {
        if (!v.ContainsKey("parent_members")) return Under(root, "games/thirdstrike/roms/sfiii3.zip");
        var expected = Obj(v["parent_members"]);
        if (string.IsNullOrEmpty(source)) return null;
        foreach (var sourceRoot in Roots(source)) foreach (var suffix in RomSuffixes) {
            var p = Path.Combine(sourceRoot, suffix, "sfiii3.zip");
            if (!File.Exists(p)) continue;
            try {
                var m = ReadZip(p); bool exact = true;
                foreach (var e in expected) { var d = Obj(e.Value); byte[] b; if (!m.TryGetValue(e.Key, out b) || b.Length != Convert.ToInt32(d["size"]) || Hash(b) != S(d, "sha256")) { exact = false; break; } }
                if (exact) return p;
            } catch {}
        }
        return null;
    }

    /// <summary>
    /// Installs an optional variant by copying archives that already match, with no patching.
    /// Returns true when the variant is installed or already was, and false when matching archives
    /// cannot be found.
    /// </summary>
    static bool Optional(string game, Dictionary<string,object> v, string source) {
        if (!v.ContainsKey("rom_members")) return false;
        var driver = S(v, "driver"); var child = driver + ".zip"; var parentPath = OriginalParent(v, source);
        // Retries from the detected ROM folder, whose roots include the install folder two levels
        // up.
        if (parentPath == null && !string.IsNullOrEmpty(source)) { var sourceRoms = FindRoms(source); if (sourceRoms != null) parentPath = OriginalParent(v, sourceRoms); }
        try {
            var roms = Under(game, "roms");
            var marker = Read(Path.Combine(roms, S(v, "marker")));
            var archives = Obj(marker["archives"]);
            // An earlier install whose marker and archive hashes still match counts as done; any
            // read failure falls through to a fresh install.
            if (Convert.ToBoolean(marker["passed"]) && S(marker, "patched_program_sha256") == S(v, "rom_sha256") && FileHash(Path.Combine(roms, child)) == S(archives, child) && FileHash(Path.Combine(roms, "sfiii3.zip")) == S(archives, "sfiii3.zip")) return true;
        } catch {}
        if (parentPath == null || !File.Exists(parentPath)) return false;
        string childPath = null;
        // The game's own roms folder is tried before the source folders.
        var candidateRoots = new List<string> { Path.Combine(game, "roms") };
        if (!string.IsNullOrEmpty(source)) candidateRoots.AddRange(Roots(source));
        foreach (var candidateRoot in candidateRoots) foreach (var suffix in RomSuffixes) {
            var candidate = Path.Combine(candidateRoot, suffix, child);
            if (!File.Exists(candidate)) continue;
            try {
                var members = ReadZip(candidate); bool exact = true;
                foreach (var entry in Obj(v["rom_members"])) { var d = Obj(entry.Value); byte[] b; if (!members.TryGetValue(entry.Key, out b) || b.Length != Convert.ToInt32(d["size"]) || Hash(b) != S(d, "sha256")) { exact = false; break; } }
                if (exact) { childPath = candidate; break; }
            } catch {}
            // Leaves the outer loop too once a child archive matches.
            if (childPath != null) break;
        }
        if (childPath == null) return false;
        var stage = Under(game, "optional-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage); File.Copy(childPath, Path.Combine(stage, child)); File.Copy(parentPath, Path.Combine(stage, "sfiii3.zip"));
        // The marker mirrors PrepareRom's, with import_only set and hashes of the copied files.
        Save(Path.Combine(stage, S(v, "marker")), D("passed", true, "import_only", true, "patched_program_sha256", S(v, "rom_sha256"), "archives", D(child, FileHash(childPath), "sfiii3.zip", FileHash(parentPath))));
        Publish(stage, Under(game, "roms"));
        // Preferences are imported without refresh, so earlier imports are kept.
        Import(game, source, false, driver);
        return true;
    }

    static object Run(string[] args) {
        // Checks that the runtime can encrypt and decrypt per user, create a window handle and
        // build a zip archive. Any failure throws and is reported as an error.
        if (args.Length == 1 && args[0] == "--runtime-check") {
            var p = Encoding.UTF8.GetBytes("Infinite runtime test");
            var q = ProtectedData.Protect(p, null, DataProtectionScope.CurrentUser);
            if (!ProtectedData.Unprotect(q, null, DataProtectionScope.CurrentUser).SequenceEqual(p)) throw new Exception("Profile encryption unavailable");
            using (var form = new System.Windows.Forms.Form()) { var h = form.Handle; }
            using (var ms = new MemoryStream()) using (var z = new ZipArchive(ms, ZipArchiveMode.Create)) { z.CreateEntry("probe"); }
            return D("status", "ok", "runtime", Environment.Version.ToString());
        }
        var c = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Accepts only these PowerShell-style switches; each valued switch consumes the next
        // argument, and anything else aborts.
        for (int i = 0; i < args.Length; i++) { var a = args[i]; if (a == "-NoProfile" || a == "-Refresh") c[a] = "true"; else if (new[] {"-ExecutionPolicy", "-File", "-PackageRoot", "-Mode", "-SourcePath"}.Contains(a) && i + 1 < args.Length) c[a] = args[++i]; else throw new Exception("This helper only supports Infinite setup requests."); }
        if (!c.ContainsKey("-PackageRoot") || !c.ContainsKey("-File")) throw new Exception("Missing Infinite setup request");
        root = Path.GetFullPath(c["-PackageRoot"]).TrimEnd(new[] {'\\', '/'});
        var payload = Environment.GetEnvironmentVariable("INFINITE_PAYLOAD");
        // When INFINITE_PAYLOAD is set, it must name the same folder as -PackageRoot.
        if (!string.IsNullOrEmpty(payload) && !root.Equals(Path.GetFullPath(payload).TrimEnd(new[] {'\\', '/'}), StringComparison.OrdinalIgnoreCase)) throw new Exception("Setup payload mismatch");
        // The script argument must resolve to network/Setup.ps1 inside the package.
        if (!Path.GetFullPath(c["-File"]).Equals(Under(root, "network/Setup.ps1"), StringComparison.OrdinalIgnoreCase)) throw new Exception("Arbitrary scripts are not supported");
        var mode = c.ContainsKey("-Mode") ? c["-Mode"] : "Prepare"; var source = c.ContainsKey("-SourcePath") ? c["-SourcePath"] : ""; var refresh = c.ContainsKey("-Refresh");
        if (!new[] {"Discover", "Prepare", "Import"}.Contains(mode)) throw new Exception("Unsupported setup mode");
        var app = Read(Under(root, "app-manifest.json"));
        // Every manifest file must exist and match its hash before any mode does work.
        foreach (var entry in Obj(app["files"])) { var f = Under(root, entry.Key); if (!File.Exists(f) || FileHash(f) != Convert.ToString(entry.Value)) throw new Exception("Missing or changed application file: " + entry.Key); }
        // Discovery also runs for Prepare, which may pick a source from its results.
        var found = Discover(); if (mode == "Discover") return D("status", "ok", "sources", found);
        var variants = A(app["variants"]).Select(x => Obj(x)).ToArray();
        if (mode == "Import") {
            var preferences = new List<object>();
            // An empty path means the package root, and an empty driver defaults to sfiii3nr1.
            // Optional variants are skipped until their roms marker exists.
            foreach (var v in variants) { var d = S(v, "path") == "" ? root : Under(root, S(v, "path")); if (v.ContainsKey("optional") && !File.Exists(Path.Combine(d, "roms", S(v, "marker")))) continue; preferences.Add(Import(d, source, refresh, S(v, "driver") == "" ? "sfiii3nr1" : S(v, "driver"))); }
            return D("status", "ok", "message", "Preferences import completed.", "preferences", preferences);
        }
        var patches = Read(Under(root, "portable/patches.json")); var runtime = new List<object>(); var optional = new List<string>(); var declined = new List<string>();
        foreach (var v in variants.Where(x => !x.ContainsKey("optional"))) {
            var d = S(v, "path") == "" ? root : Under(root, S(v, "path")); Directory.CreateDirectory(d); var roms = Under(d, "roms");
            if (!Valid(roms, v)) {
                // With no source given, a source is picked automatically only when exactly one
                // discovered root has both archives. source is reassigned so later imports read
                // from it too.
                var romFolder = FindRoms(source); if (romFolder == null && source == "") { var ready = found.Select(x => S(x, "root")).Where(x => FindRoms(x) != null).ToArray(); if (ready.Length == 1) { source = ready[0]; romFolder = FindRoms(source); } }
                // Returns early; variants handled before this point stay prepared.
                if (romFolder == null) return D("status", "needs_source", "message", "Choose your Fightcade folder or the folder containing original sfiii3.zip and sfiii3nr1.zip. On Mac, you can choose FightCade2.app.", "folder", source, "problem", source == "" ? "" : "sfiii3.zip and sfiii3nr1.zip were not found. Both files must be in the folder, under exactly those names.");
                PrepareRom(romFolder, d, v, Obj(patches[S(v, "id")]));
            }
            runtime.Add(D("name", S(v, "name"), "preferences", Import(d, source, false, S(v, "driver") == "" ? "sfiii3nr1" : S(v, "driver")), "rom_sha256", S(v, "rom_sha256")));
        }
        foreach (var v in variants.Where(x => x.ContainsKey("optional"))) {
            // Any failure in an optional variant only moves its id to the skipped list.
            try { if (Optional(Under(root, S(v, "path")), v, source)) optional.Add(S(v, "id")); else declined.Add(S(v, "id")); }
            catch { declined.Add(S(v, "id")); }
        }
        return D("status", "ready", "preferences", runtime, "build", S(app, "build"), "optional_games", optional, "optional_skipped", declined);
    }

    /// <summary>
    /// STAThread is set for the window created by the runtime check. Output is one JSON line in
    /// UTF-8 without a byte order mark; the exit code is 0 on success and 1 with an error status
    /// otherwise.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        try { Console.WriteLine(json.Serialize(Run(args))); return 0; }
        catch (Exception x) { Console.WriteLine(json.Serialize(D("status", "error", "message", x.Message))); return 1; }
    }
}
