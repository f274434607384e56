/*
 * Runs setup for a package folder in one of three modes: Discover lists emulator configuration
 * sources found on the machine, Prepare builds and verifies the roms folder of each game variant
 * in app-manifest.json, and Import merges an existing installation's settings into each variant's
 * config. Run wraps Reply and turns any exception into an error reply. Reply first checks every
 * manifest file against its SHA-256, and for Prepare and Import it then registers compatibility
 * flags and runs a one-time defaults migration before the mode's own work. Folder swaps and config
 * writes keep a backup and restore it when a step fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Infinite {
public static class SetupNative {
    /// <summary>
    /// Per-user registry key whose values, one per emulator executable path,
    /// RegisterEmulatorCompatibility extends with the compatibility tokens.
    /// </summary>
    const string CompatibilityKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";
    /// <summary>
    /// Token appended to each emulator's compatibility value unless it is already present, compared
    /// ignoring case.
    /// </summary>
    const string FullscreenFlag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";
    /// <summary>
    /// Fixed prompt sent with every needs_source reply; the specific reason travels separately in
    /// the reply's problem field.
    /// </summary>
    const string SourceMessage = "Choose your Fightcade folder or the folder containing sfiii3.zip, sfiii3nr1.zip and sfiii2.zip.";
    /// <summary>
    /// Folder under the package where Keep2I saves the copy of sfiii2.zip; Reply also lists it as
    /// the second ROM search root, after any folder in RomPreparation.Picked2IFolder.
    /// </summary>
    const string Kept2IFolder = "roms-2i";
    /// <summary>
    /// MergeGame appends this line, and the one below, whenever the game config has no matching
    /// line.
    /// </summary>
    const string RegionLine = "input \"Region\"           constant 0x01";
    const string FakeDipLine = "input \"Fake Dip\"         constant 0x00";
    /// <summary>
    /// Raised limits so that large manifests and marker files parse; this one instance is shared by
    /// all parsing and serialising in the class.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer{MaxJsonLength = int.MaxValue, RecursionLimit = 128};
    /// <summary>
    /// Called with the target path just before WriteImportFile writes. An exception thrown here
    /// aborts the import, and Preferences then restores its backups.
    /// </summary>
    public static Action<string> BeforeImportWrite;
    /// <summary>
    /// Called with the target path before each migration write. AtomicMigrationRestore clears it
    /// while restoring, so a throwing hook cannot block a rollback.
    /// </summary>
    public static Action<string> BeforeMigrationWrite;
    /// <summary>
    /// When set, replaces RomPreparation.Prepare in PrepareRoms. It must leave the marker and both
    /// archives in the staged roms folder, because PrepareRoms checks them right after it returns.
    /// </summary>
    public static Action<string, Dictionary<string, object>, string, string> PrepareRomFixture;
    /// <summary>
    /// Constant true, so every check of it below takes the enabled branch.
    /// </summary>
    public static bool Migrate105DefaultsEnabled => true;
    /// <summary>
    /// Never throws: any exception, including a failed manifest check, comes back as a dictionary
    /// with status "error" and the exception message. A null source is treated as an empty string.
    /// </summary>
    public static Dictionary<string, object> Run(string packageRoot, string mode, string source, bool refresh) {
        try { return Reply(Path.GetFullPath(packageRoot), mode, source ?? "", refresh); }
        catch(Exception ex) { return D("status", "error", "message", ex.Message); }
    }
    static Dictionary<string, object> Reply(string package, string mode, string sourcePath, bool refresh) {
        // Maps the mode to its canonical spelling ignoring case, so "import" becomes "Import" and
        // the exact == comparisons below match.
        mode = new[]{"Discover","Prepare","Import"}.FirstOrDefault(m => m.Equals(mode, StringComparison.OrdinalIgnoreCase));
        if(mode == null) throw new Exception("Unsupported setup mode");
        // Each key in the manifest's files object is a package-relative path, and its value is the
        // expected SHA-256 of that file.
        var manifest = ParseJson(ReadText(Join(package,"app-manifest.json"),Encoding.UTF8));
        foreach(var f in Obj(Prop(manifest,"files"))) {
            // Child throws when a manifest path resolves outside the package, for example "../x",
            // so such a manifest stops the run.
            var p = Child(package, Join(package,f.Key));
            if(!File.Exists(p) || !ShaFile(p).Equals(Convert.ToString(f.Value),StringComparison.OrdinalIgnoreCase))
                throw new Exception("Missing or changed application file: " + f.Key);
        }
        // Sources are found for every mode, because Discover returns them and Prepare uses their
        // ROM folders as fallbacks.
        var sources = FindSources(package);
        if(mode == "Discover") return D("status","ok","sources",sources.Cast<object>().ToArray());
        var variants = Items(Prop(manifest,"variants")).Select(x => Obj(x)).ToArray();
        if(variants.Length == 0) throw new Exception("Missing game variants");
        // Only Prepare and Import reach this point, so Discover never writes to the registry or to
        // config files.
        RegisterEmulatorCompatibility(package, manifest);
        if(Migrate105DefaultsEnabled) Migrate105Defaults(package, variants);
        if(mode == "Import") {
            var reports = new List<Dictionary<string,object>>();
            foreach(var variant in variants) {
            // An empty or null path selects the package root. A variant without a path key makes
            // Prop throw and fails the whole run.
            var root = Truthy(Prop(variant,"path")) ? Child(package, Join(package,Str(Prop(variant,"path")))) : package;
            // In Import, an optional variant takes part only once its marker exists, meaning a
            // Prepare run has already built it.
            if(Optional(variant) && !PathExists(Join(root,"roms/"+Str(Prop(variant,"marker"))))) continue;
            var driver = Truthy(Prop(variant,"driver")) ? Str(Prop(variant,"driver")) : "sfiii3nr1";
            var report = Preferences(root, sourcePath, driver, refresh);
            reports.Add(report);
            // Only a successful import is shared; report["source"] holds the config path that
            // Preferences picked.
            if(Str(report["status"])=="success") SharedImport(package,Str(report["source"]),driver);
            }
            // The reply joins every variant's message with " / ", in manifest order.
            return D("status","ok","message",string.Join(" / ", reports.Select(r => Str(r["message"])).ToArray()));
        }
        // Search order for RomPreparation: a folder picked earlier, then the kept roms-2i copy,
        // then the ROM folder of each discovered source.
        var roots = new List<string>();
        if(RomPreparation.Picked2IFolder != null) roots.Add(RomPreparation.Picked2IFolder);
        roots.Add(Join(package, Kept2IFolder));
        foreach(var s in sources) { var r = FindRoms(Str(s["fbneo"])); if(r != null) roots.Add(r); }
        RomPreparation.OtherRomFolders = roots.ToArray();
        var prefs = new List<object>();
        var built = new List<object>();
        var skipped = new List<object>();
        foreach(var variant in variants) {
            var root = Truthy(Prop(variant,"path")) ? Child(package, Join(package,Str(Prop(variant,"path")))) : package;
            // An optional variant is either built, counted as skipped when it throws, or silently
            // left out when OptionalGame returns false.
            if(Optional(variant)) {
                try {
                    if(OptionalGame(package,variant,root,sourcePath,sources)) built.Add(Prop(variant,"id"));
                } catch {
                    // an optional game that fails must not take
                    // down the mandatory games; skip it quietly
                    skipped.Add(Prop(variant,"id"));
                }
                continue;
            }
            // A marker that parses, reports passed, matches the variant's rom_sha256 and lists
            // hashes that match both archives on disk lets the variant skip rebuilding.
            var roms = Join(root, "roms");
            var marker = Join(roms, Str(Prop(variant,"marker")));
            var ok = false;
            if(PathExists(marker)) {
                try {
                    var m = ParseJson(ReadText(marker,Encoding.UTF8));
                    // Eq compares as strings ignoring case, so a hash written in upper case still
                    // matches.
                    ok = Truthy(Prop(m,"passed")) && Eq(Prop(m,"patched_program_sha256"), Prop(variant,"rom_sha256"));
                    foreach(var archive in new[]{"sfiii3.zip","sfiii3nr1.zip"}) {
                        var p = Join(roms, archive);
                        // Once ok is false the && short-circuits, so the remaining archives are
                        // not hashed.
                        ok = ok && PathExists(p) && ShaFile(p).Equals(Str(Prop(Obj(Prop(m,"archives")),archive)),StringComparison.OrdinalIgnoreCase);
                    }
                } catch { ok = false; }
            }
            // The source reported to Preferences: the explicit path, or the root of whichever
            // candidate PrepareFromFirst used.
            var romSource = sourcePath;
            if(!ok) {
                // An explicit folder is the only candidate. When it lacks both archive names, or
                // its contents are refused, the user is asked again for a folder instead of
                // discovery being tried.
                if(romSource != "") {
                    var chosenRoms = FindRoms(romSource);
                    if(chosenRoms == null)
                        return NeedsSource(romSource,"sfiii3.zip and sfiii3nr1.zip were not found. Both files must be in the folder, under exactly those names.");
                    // Only RomSourceException becomes a needs_source reply; any other exception
                    // reaches Run and ends as status "error".
                    try { PrepareRoms(package,variant,roms,chosenRoms); }
                    catch(RomSourceException ex) { return NeedsSource(chosenRoms, ex.Message); }
                } else {
                    var candidates = new List<string[]>();
                    var own = OwnOriginals(package, variants);
                    // The package's own prepared originals come first with an empty root, so a
                    // failure there is never the problem shown to the user.
                    if(own != null) candidates.Add(new[]{own, ""});
                    foreach(var source in sources) {
                        var r = FindRoms(Str(source["fbneo"]));
                        if(r != null) candidates.Add(new[]{r, Str(source["root"])});
                    }
                    // Returns null on success and sets romSource to the root of the candidate
                    // used; that is "" for the package's own originals.
                    var got = PrepareFromFirst(package,variant,roms,candidates,ref romSource);
                    if(got != null) return got;
                }
            }
            // Mandatory variants always import with the sfiii3nr1 driver and without refresh, so
            // an existing import.json is reused.
            var item = Preferences(root, romSource, "sfiii3nr1", false);
            prefs.Add(D("name", Prop(variant,"name"), "preferences", item, "rom_sha256", Prop(variant,"rom_sha256")));
        }
        // Returns ready with one preferences entry per mandatory variant, plus the ids of optional
        // games that were built or skipped.
        return D("status","ready","preferences",prefs.ToArray(),"build", Prop(manifest,"build"),"optional_games", built.ToArray(),"optional_skipped",skipped.ToArray());
    }

    static void RegisterEmulatorCompatibility(string package, Dictionary<string,object> manifest) {
        // Executables are recognised by file name alone, ignoring case, wherever they sit in the
        // manifest.
        var names = new HashSet<string>(new[]{"fcadefbneo.exe","fcadefbneo64.exe","fbneox.exe","fbneo64.exe"},StringComparer.OrdinalIgnoreCase);
        // Manifest keys use '/' separators; each match is resolved to a full path under the
        // package, deduplicated and sorted, so the registry is written in a fixed order.
        var exePaths = Obj(Prop(manifest,"files")).Keys
            .Where(p => names.Contains(Path.GetFileName(p.Replace('/', Path.DirectorySeparatorChar))))
            .Select(p => Child(package, Join(package,p))).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        if(exePaths.Length == 0) return;
        var changes = new List<object>();
        // Picks the native registry view, so a 32-bit process on a 64-bit system still writes the
        // 64-bit view.
        var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        using(var all = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
        using(var key = all.CreateSubKey(CompatibilityKey)) {
            foreach(var exe in exePaths) {
                // DoNotExpandEnvironmentNames returns an expandable string value raw, so the token
                // comparison and the write-back keep its % references.
                var before = key.GetValue(exe, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A value of any type other than string stops setup instead of being overwritten.
                if(before != null && !(before is string)) throw new IOException("Invalid emulator compatibility value: "+exe);
                var old = before as string ?? "";
                var updated = old;
                // Splitting an empty value gives one empty token, so an absent value behaves like
                // a value with no tokens.
                var tokens = new HashSet<string>(Regex.Split(old.Trim(), @"\s+"), StringComparer.OrdinalIgnoreCase);
                // "~" goes first. Worked example: a value of "HIGHDPIAWARE" becomes "~
                // HIGHDPIAWARE", then the next line makes it "~ HIGHDPIAWARE
                // DISABLEDXMAXIMIZEDWINDOWEDMODE"; an absent value ends up as "~
                // DISABLEDXMAXIMIZEDWINDOWEDMODE".
                if(!tokens.Contains("~")) updated = "~" + (updated.Length == 0 ? "" : " " + updated);
                // updated is never empty here, because it either began with "~" or already held
                // the "~" token, so reading its last character cannot fail.
                if(!tokens.Contains(FullscreenFlag)) updated = updated + (char.IsWhiteSpace(updated[updated.Length-1]) ? "" : " ") + FullscreenFlag;
                if(updated == old) continue;
                // A new value is written as a plain string; an existing value keeps its registry
                // type.
                var kind = before == null ? RegistryValueKind.String : key.GetValueKind(exe);
                key.SetValue(exe, updated, kind);
                // Reads the value back and throws if it differs, so a change is recorded only
                // after it has been confirmed.
                if(!string.Equals(key.GetValue(exe, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string, updated, StringComparison.Ordinal)) throw new IOException("Emulator compatibility registration failed: "+exe);
                changes.Add(D("exe", exe, "previous", before, "value", updated));
            }
        }
        if(changes.Count == 0) return;
        // One JSON line is appended per run that changed something, holding each executable's
        // previous and new value.
        var record = Child(package, Join(package,"config/setup-compatibility.jsonl"));
        Directory.CreateDirectory(Path.GetDirectoryName(record));
        File.AppendAllText(record, json.Serialize(D("schema","infinite_fullscreen_compatibility_v1","time",DateTime.UtcNow.ToString("o"),"registry",@"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers","changes",changes.ToArray()))+Environment.NewLine, new UTF8Encoding(false));
    }
    /// <summary>
    /// A null folder or problem becomes "", so the reply always carries both fields.
    /// </summary>
    static Dictionary<string, object> NeedsSource(string folder, string problem) =>
        D("status","needs_source","message",SourceMessage,"folder",folder ?? "","problem",problem ?? "");
    // Build from the first source folder that checks out, in the given
    // order. Only a candidate with a root reports its problem.
    public static Dictionary<string, object> PrepareFromFirst(string package, Dictionary<string, object> v, string roms, IEnumerable<string[]> candidates, ref string chosen) {
        // Keeps only the first refusal from a candidate that has a root. If every candidate fails
        // and none has a root, the reply carries an empty folder and problem.
        string refusedRoot = null, refusedProblem = null;
        foreach(var candidate in candidates)
            try {
                // Any exception other than RomSourceException leaves this loop and the method at
                // once, without trying later candidates.
                PrepareRoms(package, v, roms, candidate[0]);
                chosen = candidate[1];
                return null;
            } catch(RomSourceException ex) {
                if(candidate[1] != "" && refusedProblem == null) { refusedRoot = candidate[0]; refusedProblem = ex.Message; }
            }
        // no checkout anywhere: ask for a source folder
        return NeedsSource(refusedRoot, refusedProblem);
    }
    // The roms folder of a mandatory game built from the packaged
    // originals (rom-preparation/original.json), if its files are there.
    static string OwnOriginals(string package, Dictionary<string,object>[] variants) {
        // Any error while checking, such as a bad variant shape, makes this return null, so the
        // caller simply falls back to discovered sources.
        try {
            foreach(var v in variants) {
                // Only mandatory variants whose rom_patch names exactly this file count; the
                // marker and both archives must already be in its roms folder.
                if(Optional(v) || !v.ContainsKey("rom_patch") || !Str(v["rom_patch"]).Equals("rom-preparation/original.json", StringComparison.OrdinalIgnoreCase)) continue;
                var root = Truthy(Prop(v,"path")) ? Child(package, Join(package,Str(Prop(v,"path")))) : package;
                var roms = Join(root,"roms");
                if(File.Exists(Join(roms,Str(Prop(v,"marker")))) && File.Exists(Join(roms,"sfiii3.zip")) && File.Exists(Join(roms,"sfiii3nr1.zip")))
                    return Path.GetFullPath(roms);
            }
        } catch {}
        return null;
    }
    static void PrepareRoms(string package, Dictionary<string,object> v, string roms, string romSource) {
        // A fresh folder named with a GUID, checked to lie under the package, so parallel or
        // leftover attempts never collide.
        var staging = Child(package, Join(package,"setup-"+Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(staging);
        var stagedRoms = Child(package, Join(staging,"roms"));
        if(PrepareRomFixture != null) PrepareRomFixture(package, v, romSource, stagedRoms);
        else {
            try { RomPreparation.Prepare(package, v, romSource, stagedRoms); }
            catch(RomSourceException) { Directory.Delete(staging); throw; }
        }
        // Whatever built the staged folder, fixture or real, the marker must say passed and name
        // the variant's rom_sha256 before anything replaces the live roms.
        var marker = ParseJson(ReadText(Join(stagedRoms,Str(Prop(v,"marker"))),Encoding.UTF8));
        if(!Truthy(Prop(marker,"passed")) || !Eq(Prop(marker,"patched_program_sha256"),Prop(v,"rom_sha256"))) throw new Exception("Patched ROM verification failed");
        // Each staged archive must hash to the value the marker records for it.
        foreach(var a in new[]{"sfiii3.zip","sfiii3nr1.zip"})
            if(!ShaFile(Join(stagedRoms,a)).Equals(Str(Prop(Obj(Prop(marker,"archives")),a)),StringComparison.OrdinalIgnoreCase)) throw new Exception("Patched archive verification failed");
        string backup = null;
        // The current roms folder is moved aside first; if moving the staged folder in fails, the
        // backup is moved back and the error is rethrown.
        if(PathExists(roms)) { backup = Child(package,Join(package,"roms-backup-"+Guid.NewGuid().ToString("N"))); Directory.Move(Child(package,roms), backup); }
        try { Directory.Move(stagedRoms, Child(package,roms)); }
        catch { if(backup != null) Directory.Move(backup, Child(package,roms)); throw; }
        // The staged roms folder has been moved out, so this non-recursive delete removes the
        // now-empty staging folder.
        Directory.Delete(staging);
        // Runs after a successful swap only, so a sfiii2.zip is kept only from a preparation that
        // succeeded.
        Keep2I(package);
    }
    // Keeps a copy of the sfiii2.zip used for preparation in the
    // package's roms-2i folder.
    static void Keep2I(string package) {
        // The outer catch means this method never fails a preparation.
        try {
        // SsfpRecipe.Used2I is read once and cleared, so a later preparation does not save the
        // same folder again.
        var found = SsfpRecipe.Used2I;
        SsfpRecipe.Used2I = null;
        if(found == null) return;
        var folder = Child(package, Join(package, Kept2IFolder));
        var sourceFile = Join(found, "sfiii2.zip");
        var savedFile = Join(folder, "sfiii2.zip");
        // found inside the kept copy itself: nothing to add, nothing
        // to copy
        var foundFullPath = Path.GetFullPath(found).TrimEnd('\\');
        // Both paths lose a trailing backslash before comparing, so "X\\roms-2i\\" and
        // "X\\roms-2i" count as the same folder.
        if(string.Equals(foundFullPath, Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || !File.Exists(sourceFile)) return;
        // an identical copy is already kept: nothing to write. Anything
        // that cannot be copied is ignored
        try {
        // Comparing hashes avoids rewriting an identical file on every preparation.
        if(File.Exists(savedFile) && ShaFile(savedFile).Equals(ShaFile(sourceFile),StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(folder);
        // Copies into a uniquely named .partial file first, so the kept sfiii2.zip is replaced
        // only by a copy that was fully written and hashed.
        var stage = savedFile+"."+Guid.NewGuid().ToString("N")+".partial";
        File.Copy(sourceFile, stage);
        // a copy that does not check out is not kept
        if(!ShaFile(stage).Equals(ShaFile(sourceFile),StringComparison.OrdinalIgnoreCase)) { File.Delete(stage); return; }
        // File.Move does not overwrite, so any older kept copy is deleted first.
        if(File.Exists(savedFile)) File.Delete(savedFile);
        File.Move(stage, savedFile);
        } catch {}
        } catch {}
    }
    /// <summary>
    /// A variant without an optional key, or with a falsy value such as false, 0 or "", is
    /// mandatory.
    /// </summary>
    static bool Optional(Dictionary<string,object> v) => v.ContainsKey("optional") && Truthy(v["optional"]);
    // A zip checks out only if every named entry is there once, at exactly
    // the length the manifest promises and with the SHA-256 it promises.
    // Names with anything but one match are refused outright, so ambiguous
    // archives never check out (length and hash are streamed below).
    const int ArchiveLimitBytes = 200 * 1024 * 1024;
    /// <summary>
    /// Together with the size check below, this bounds the work of opening an archive: 200 * 1024 *
    /// 1024 is 209,715,200 bytes.
    /// </summary>
    const int ArchiveMaximumEntries = 128;
    /// <summary>
    /// members maps each entry name to an object with size and sha256. An empty map passes any
    /// readable archive within the limits, and any read or parse error returns false.
    /// </summary>
    static bool TestArchive(string path, object members) {
        if(!File.Exists(path)) return false;
        // a ROM archive is megabytes, never hundreds: refuse a stupidly large
        // archive without trying to stream it
        if(new FileInfo(path).Length > ArchiveLimitBytes) return false;
        try {
            using(var zip = ZipFile.OpenRead(path)) {
                if(zip.Entries.Count > ArchiveMaximumEntries) return false;
                // names are compared ordinally and exactly: no culture, no
                // case folding, no normalisation.
                foreach(var member in Obj(members)) {
                    // Each archive entry is scanned again for every member, which the entry limit
                    // keeps small.
                    var named = zip.Entries.Where(e => string.Equals(e.FullName, member.Key, StringComparison.Ordinal)).ToArray();
                    var promise = Obj(member.Value);
                    // Size is checked before hashing, so a wrong-sized entry is refused without
                    // reading its data.
                    if(named.Length != 1 || named[0].Length != Convert.ToInt64(Prop(promise,"size"))) return false;
                    string sha;
                    using(var stream = named[0].Open())
                    using(var sha256 = SHA256.Create()) sha = Hex(sha256.ComputeHash(stream));
                    // Hex yields lowercase and this comparison is ordinal, so a promised hash must
                    // be written in lowercase to match.
                    if(!string.Equals(sha, Str(Prop(promise,"sha256")), StringComparison.Ordinal)) return false;
                }
                return true;
            }
        } catch { return false; }
    }
    // The optional 4rd game is imported as found: an sfiii4n.zip and its
    // sfiii3.zip parent, both checked against the manifest. A failure here
    // never touches the mandatory games.
    static bool OptionalGame(string package, Dictionary<string,object> v, string gameRoot, string sourcePath, List<Dictionary<string,object>> sources) {
        // Only the variant with id 4rd, driver sfiii4n and parent_members is handled; for any
        // other, false means neither built nor skipped.
        if(!Eq(Prop(v,"id"),"4rd") || !Eq(Prop(v,"driver"),"sfiii4n") || !v.ContainsKey("parent_members")) return false;
        var roms = Child(package,Join(gameRoot,"roms"));
        var rom = Join(roms,"sfiii4n.zip");
        var parent = Join(roms,"sfiii3.zip");
        var marker = Join(roms,Str(Prop(v,"marker")));
        // A previous import is reused only if the marker matches, the parent still hashes as
        // recorded and sfiii4n.zip still meets the manifest; any failure falls through to a fresh
        // import.
        if(PathExists(marker) && PathExists(parent)) {
            try {
                var saved = ParseJson(ReadText(marker, Encoding.UTF8));
                if(Truthy(Prop(saved,"passed")) && Eq(Prop(saved,"patched_program_sha256"),Prop(v,"rom_sha256")) && Truthy(Prop(saved,"parent_verified")) &&
                   ShaFile(parent).Equals(Str(Prop(Obj(Prop(saved,"archives")),"sfiii3.zip")),StringComparison.OrdinalIgnoreCase) && TestArchive(rom,Prop(v,"rom_members"))) {
                    // The import report is discarded; only the fact that the game is present is
                    // returned.
                    Preferences(gameRoot, sourcePath, "sfiii4n", false); return true;
                }
            } catch { }
        }
        var candidates = new List<string>();
        // An explicit source is the only candidate; otherwise every discovered source's emulator
        // folder is searched.
        if(sourcePath != "") candidates.Add(sourcePath); else candidates.AddRange(sources.Select(s => Str(s["fbneo"])));
        string fromRom = null, fromParent = null;
        foreach(var candidate in candidates) {
            // Four relative spots are tried in order; the first sfiii4n.zip that passes and has a
            // passing sfiii3.zip beside it wins.
            foreach(var place in new[]{"sfiii4n.zip","ROMs/sfiii4n.zip","emulator/fbneo/ROMs/sfiii4n.zip","fbneo/ROMs/sfiii4n.zip"}) {
                var p = Join(candidate,place);
                if(!TestArchive(p,Prop(v,"rom_members"))) continue;
                // The parent must sit in the same folder as the chosen sfiii4n.zip; a parent
                // elsewhere is not used.
                var sibling = Join(Path.GetDirectoryName(Path.GetFullPath(p)),"sfiii3.zip");
                if(TestArchive(sibling,Prop(v,"parent_members"))) { fromRom = p; fromParent = sibling; break; }
            }
            if(fromRom != null) break;
        }
        if(fromRom == null) return false;
        // The import is staged next to the roms folder and swapped in whole, as in PrepareRoms.
        var stage = Child(package,Join(gameRoot,"optional-"+Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(stage);
        File.Copy(fromRom, Join(stage,"sfiii4n.zip"));
        File.Copy(fromParent, Join(stage,"sfiii3.zip"));
        // The copies are tested again, so a file that changed between the test and the copy is not
        // installed.
        if(!TestArchive(Join(stage,"sfiii4n.zip"),Prop(v,"rom_members"))) throw new Exception("Optional import changed during copying");
        if(!TestArchive(Join(stage,"sfiii3.zip"),Prop(v,"parent_members"))) throw new Exception("Optional parent import changed during copying");
        // The hashes recorded are those of the staged copies, which are what the reuse check above
        // compares later.
        var expectedHashes = D("sfiii3.zip",ShaFile(Join(stage,"sfiii3.zip")),"sfiii4n.zip",ShaFile(Join(stage,"sfiii4n.zip")));
        // Written as UTF-8 with a byte order mark and a CRLF ending; import_only and
        // parent_verified mark it as a copied import.
        File.WriteAllText(Join(stage,Str(Prop(v,"marker"))), PsJson(D("passed",true,"import_only",true,"parent_verified",true,"patched_program_sha256",Prop(v,"rom_sha256"),"archives",expectedHashes))+"\r\n", new UTF8Encoding(true));
        string old = null;
        if(PathExists(roms)) { old = Child(package,Join(gameRoot,"roms-backup-"+Guid.NewGuid().ToString("N"))); Directory.Move(roms, old); }
        try { Directory.Move(stage, roms); }
        catch { if(old != null) Directory.Move(old, roms); throw; }
        Preferences(gameRoot, sourcePath, "sfiii4n", false);
        return true;
    }
    /// <summary>
    /// Shape shared by every Preferences result; a null source becomes "" and key counts default to
    /// 0.
    /// </summary>
    static Dictionary<string,object> ImportResult(string status, string source, string message, int imported = 0, int overridden = 0) => D("status",status,"source",source ?? "","message",message,"imported_keys",imported,"overridden_keys",overridden);
    static bool UnderPath(string path, string parent) {
        var child = FullPath(path); var up = FullPath(parent);
        // The separator added to the parent stops a sibling with a longer name from matching:
        // "C:\\pkg2\\a" is not under "C:\\pkg", and neither is "C:\\pkg" itself.
        return !string.IsNullOrEmpty(child) && !string.IsNullOrEmpty(up) && child.StartsWith(up.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A file path counts only when the file is named fcadefbneo.ini; a folder is searched in three
    /// fixed spots. An unresolvable path returns an empty list.
    /// </summary>
    static List<string> ResolveConfig(string path) {
        var r = new List<string>();
        var full = FullPath(path);
        if(string.IsNullOrEmpty(full)) return r;
        if(File.Exists(full)) { if(Path.GetFileName(full).Equals("fcadefbneo.ini",StringComparison.OrdinalIgnoreCase)) r.Add(full); return r; }
        if(!Directory.Exists(full)) return r;
        // Each hit is added once, in this order, so a folder containing several configs yields
        // several sources, and Preferences then reports them as ambiguous.
        string[] candidates = { Join(full, "emulator/fbneo/config/fcadefbneo.ini"), Join(full, "config/fcadefbneo.ini"), Join(full, "fcadefbneo.ini") };
        foreach(var item in candidates) if(File.Exists(item)) { var p = FullPath(item); if(p != null && !r.Contains(p)) r.Add(p); }
        return r;
    }
    static Dictionary<string,object> SourceInfo(string configPath, string kind) {
        var config = FullPath(configPath);
        // The emulator folder is two levels above the config file. Example:
        // X\\emulator\\fbneo\\config\\fcadefbneo.ini gives fbneo X\\emulator\\fbneo and, by the
        // rule below, root X.
        var fbneo = Directory.GetParent(Directory.GetParent(config).FullName).FullName;
        var root = fbneo;
        if(Regex.IsMatch(fbneo, @"[\\/]emulator[\\/]fbneo$", RegexOptions.IgnoreCase))
            root = Directory.GetParent(Directory.GetParent(fbneo).FullName).FullName;
        return D("config",config,"fbneo",fbneo,"root",root,"kind",kind);
    }
    /// <summary>
    /// Keeps discovery away from this package, from anything under an ancestor folder named
    /// agent_folder, and from paths with any of the matched folder names as a segment.
    /// </summary>
    static bool Excluded(string path, string package) {
        if(UnderPath(path,package)) return true;
        string agentParent = null;
        for(var parent = new DirectoryInfo(FullPath(package)); parent != null; parent = parent.Parent)
            if(parent.Name.Equals("agent_folder",StringComparison.OrdinalIgnoreCase)) { agentParent = parent.FullName; break; }
        if(agentParent != null && UnderPath(path, agentParent)) return true;
        return Regex.IsMatch(path, @"[\\/](?:Infinite_B1(?:_1)?|B1_1)(?:[\\/]|$)", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Candidates are gathered from ancestors of the package, running emulator processes and two
    /// common folder names in the user's Desktop, Documents and Downloads. seen drops repeats of a
    /// config path, so the first kind found is the one reported.
    /// </summary>
    static List<Dictionary<string,object>> FindSources(string package) {
        var found = new List<Dictionary<string,object>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Action<string,string> add = delegate(string path, string kind) {
            foreach(var config in ResolveConfig(path)) {
                if(!Excluded(config,package) && seen.Add(config)) found.Add(SourceInfo(config,kind));
            }
        };
        for(var parent = new DirectoryInfo(FullPath(package)); parent != null; parent = parent.Parent)
            add(Join(parent.FullName,"emulator/fbneo"),"ancestor");
        foreach(var proc in Process.GetProcessesByName("fcadefbneo")) {
            using(proc) {
                // Reading another process's main module can throw, for example when access is
                // denied; such a process is skipped.
                try { var p = proc.MainModule.FileName; if(!string.IsNullOrEmpty(p)) add(Path.GetDirectoryName(p),"running-process"); } catch { }
            }
        }
        foreach(var userFolder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Desktop),Environment.GetFolderPath(Environment.SpecialFolder.Personal),Join(Environment.GetEnvironmentVariable("USERPROFILE")??"","Downloads")}.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct().ToArray())
            foreach(var child in new[]{"Fightcade","Fightcade2"}) add(Join(userFolder,child),"common-folder");
        return found;
    }
    /// <summary>
    /// A key is global when GlobalPrefix matches and it does not start with bVidSave. With
    /// protectDefaults, migrated keys and nAudSegCount[n] are also excluded: nAudVolume is then
    /// skipped, while a key such as nVidDepth still passes.
    /// </summary>
    static bool GlobalKey(string key, bool protectDefaults) => (!protectDefaults || !Default105Values.ContainsKey(key) && !Regex.IsMatch(key, @"^nAudSegCount\[[0-9]+\]$", RegexOptions.IgnoreCase)) && !Regex.IsMatch(key,"(?i)^bVidSave",RegexOptions.IgnoreCase) && GlobalPrefix.IsMatch(key);
    /// <summary>
    /// Each pair is {old default, new default}; migration rewrites a value only when it equals the
    /// first number.
    /// </summary>
    static readonly Dictionary<string,int[]> Default105Values = new Dictionary<string,int[]>(StringComparer.OrdinalIgnoreCase) {
        {"nInfiniteCps3ZeroFrame",new[]{0,2}}, {"nVidDX9HardFX",new[]{0,12}}, {"nAudSelect",new[]{0,1}}, {"nAudSegCount[0]",new[]{6,4}}, {"nAudSegCount[1]",new[]{6,4}}, {"bAutoPause",new[]{1,0}}, {"nAudVolume",new[]{10000,5000}}
    };
    // Only beta-shipped defaults may move. Every other number is the
    // customer's FBNeo setting. Leading and trailing separators are restored.
    static readonly Regex MigrationLine = new Regex(@"^(?<head>[ \t]*(?<key>[A-Za-z][A-Za-z0-9_.\[\]]*)[ \t]+)(?<value>[+-]?[0-9]+)(?<tail>[ \t]*)(?=\r?$)", RegexOptions.Multiline);
    /// <summary>
    /// A leading byte order mark selects UTF-8, UTF-16 LE or UTF-16 BE and is skipped; otherwise
    /// the system ANSI code page is used. The strict UTF-8 decoder throws on invalid bytes instead
    /// of replacing them.
    /// </summary>
    static byte[] MigratedConfig(byte[] bytes, List<object> changes) {
        var encoding = Encoding.Default; int offset = 0;
        if(bytes.Length >= 3 && bytes[0]==239 && bytes[1]==187 && bytes[2]==191) { encoding = new UTF8Encoding(false,true); offset = 3; }
        else if(bytes.Length >= 2 && bytes[0]==255 && bytes[1]==254) { encoding = Encoding.Unicode; offset = 2; }
        else if(bytes.Length >= 2 && bytes[0]==254 && bytes[1]==255) { encoding = Encoding.BigEndianUnicode; offset = 2; }
        var text = encoding.GetString(bytes, offset, bytes.Length - offset);
        var next = MigrationLine.Replace(text, delegate(Match m) {
            int[] pair; int old;
            var key = m.Groups["key"].Value;
            // Example: "nAudVolume 10000" becomes "nAudVolume 5000" and is recorded; "nAudVolume
            // 8000" and keys missing from the table are returned as they were.
            if(!Default105Values.TryGetValue(key,out pair) || !int.TryParse(m.Groups["value"].Value,out old) || old != pair[0]) return m.Value;
            changes.Add(D("key",key,"from",old,"to",pair[1]));
            return m.Groups["head"].Value + pair[1].ToString(CultureInfo.InvariantCulture) + m.Groups["tail"].Value;
        });
        // With no change, the original array comes back untouched, so an unchanged file keeps its
        // exact bytes.
        if(changes.Count == 0) return bytes;
        // The original byte order mark bytes are kept and only the text after them is re-encoded.
        return bytes.Take(offset).Concat(encoding.GetBytes(next)).ToArray();
    }
    /// <summary>
    /// Writes a uniquely named temp file, then replaces or moves it into place; the finally removes
    /// the temp file if any step failed before it moved.
    /// </summary>
    static void AtomicMigrationWrite(string path, byte[] bytes) {
        var temp = path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { if(BeforeMigrationWrite!=null) BeforeMigrationWrite(path); File.WriteAllBytes(temp, bytes); if(File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    class MigrationFile { public string Path; public byte[] Before; public byte[] After; public List<object> Changes; public DateTime Time; }
    /// <summary>
    /// Runs once per package: the ledger's existence stops later runs. Config files of variants
    /// with no driver or the sfiii3nr1 driver are read and migrated in memory before any of them is
    /// written.
    /// </summary>
    static void Migrate105Defaults(string package, Dictionary<string,object>[] variants) {
        var ledger = Child(package,Join(package,"config/migrations/1.05-defaults.json"));
        if(File.Exists(ledger)) return;
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A variant without a path key makes Prop throw, while a falsy path targets the package
        // root; the set removes duplicate roots.
        foreach(var v in variants) if(!v.ContainsKey("driver") || Eq(v["driver"],"sfiii3nr1")) targets.Add(Truthy(Prop(v,"path")) ? Child(package,Join(package,Str(Prop(v,"path")))) : package);
        var planned = new List<MigrationFile>();
        foreach(var root in targets.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)) {
            var file = Child(package,Join(root,"config/fcadefbneo.ini")); if(!File.Exists(file)) continue;
            var before = File.ReadAllBytes(file); var changes = new List<object>(); var after = MigratedConfig(before,changes);
            planned.Add(new MigrationFile{Path=file,Before=before,After=after,Changes=changes,Time=File.GetLastWriteTimeUtc(file)});
        }
        var written = new List<MigrationFile>();
        try {
            // Each changed file keeps its previous modification time after the write.
            foreach(var f in planned.Where(f=>f.Changes.Count>0)) { written.Add(f); AtomicMigrationWrite(f.Path,f.After); File.SetLastWriteTimeUtc(f.Path,f.Time); }
            Directory.CreateDirectory(Path.GetDirectoryName(ledger));
            // Ledger paths are package-relative with '/' separators and list every planned file,
            // changed or not, with before and after hashes.
            var ledgerBytes = Encoding.UTF8.GetBytes(json.Serialize(D("schema","infinite_defaults_105_v1","time",DateTime.UtcNow.ToString("o"),"files",planned.Select(f=>D("path",f.Path.Substring(package.TrimEnd('\\').Length+1).Replace('\\','/'),"before_sha256",ShaBytes(f.Before),"after_sha256",ShaBytes(f.After),"changes",f.Changes.ToArray())).ToArray()))+"\n");
            AtomicMigrationWrite(ledger,ledgerBytes);
        } catch {
            // On any failure, files already written are restored in reverse order and no ledger is
            // written, so the next run tries the whole migration again.
            foreach(var f in written.AsEnumerable().Reverse()) { AtomicMigrationRestore(f.Path,f.Before); File.SetLastWriteTimeUtc(f.Path,f.Time); }
            throw;
        }
    }
    static void AtomicMigrationRestore(string path, byte[] bytes) {
        // The hook is cleared only for the restore and put back in the finally, even when the
        // restore throws.
        var hook = BeforeMigrationWrite; try { BeforeMigrationWrite=null; AtomicMigrationWrite(path,bytes); } finally { BeforeMigrationWrite=hook; }
    }
    static string ShaBytes(byte[] bytes) { using(var h = SHA256.Create()) return Hex(h.ComputeHash(bytes)); }
    /// <summary>
    /// The value runs from the first non-space after the key to the end of the line, with trailing
    /// space trimmed.
    /// </summary>
    static readonly Regex IniEntry = new Regex(@"^\s*(?<key>[A-Za-z][A-Za-z0-9_.\[\]]*)(?:\s+)(?<value>.*?)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Indent and separator are captured so a rewritten line keeps its original spacing.
    /// </summary>
    static readonly Regex IniLine = new Regex(@"^(?<indent>\s*)(?<key>[A-Za-z][A-Za-z0-9_.\[\]]*)(?<sep>\s+)(?<old>.*?)\s*$", RegexOptions.IgnoreCase);
    static readonly Regex GlobalPrefix = new Regex(@"(?i)^(?:nVid|bVid|Vid|nAud|bAud|nDSound|nInput|bInput|bAlwaysProcessKeyboardInput|bSaveInputs|nScreen|nWindow|bFullScreen|bShowFPS|bDoGamma|bHardwareGammaOnly|nGamma|HorScreen|VerScreen|bMonitorAutoCheck|bAlwaysDrawFrames|fVid|dVid|bFixDiagonals|nEnableSOCD|nInterpolation|nFMInterpolation|bKeypadVolume|bEnableHighResTimer|bNoChangeNumLock)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Changed counts lines rewritten in the target; Imported counts values that came from the
    /// source.
    /// </summary>
    class Merge { public List<string> Lines; public int Changed; public int Imported; }
    /// <summary>
    /// Only keys already in the target are updated; keys found only in the source are not added.
    /// When a key repeats in the source, its last value wins.
    /// </summary>
    static Merge MergeGlobal(string targetPath, string sourcePath, bool protectDefaults) {
        var target = ReadLines(targetPath);
        var source = ReadLines(sourcePath);
        var incoming = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var line in source) {
            var parsed = IniEntry.Match(line);
            if(parsed.Success && GlobalKey(parsed.Groups["key"].Value, protectDefaults)) incoming[parsed.Groups["key"].Value] = parsed.Groups["value"].Value;
        }
        int changed = 0, imported = 0;
        var output = new List<string>();
        foreach(var line in target) {
            var parsed = IniLine.Match(line);
            if(!parsed.Success || !incoming.ContainsKey(parsed.Groups["key"].Value) || !GlobalKey(parsed.Groups["key"].Value, protectDefaults)) { output.Add(line); continue; }
            var key = parsed.Groups["key"].Value; var value = incoming[key];
            // bAutoPause is always written as 0, whatever the source holds.
            if(key.Equals("bAutoPause",StringComparison.OrdinalIgnoreCase)) value = "0";
            if(!string.Equals(parsed.Groups["old"].Value,value,StringComparison.Ordinal)) { changed++; imported++; }
            output.Add(parsed.Groups["indent"].Value+key+parsed.Groups["sep"].Value+value);
        }
        // Forces any remaining bAutoPause line to 0. Example: with protectDefaults true,
        // bAutoPause is not global, so a target "bAutoPause 1" passes the loop unchanged and is
        // rewritten here, adding to Changed but not to Imported.
        for(int i=0;i<output.Count;i++) if(Regex.IsMatch(output[i],@"^\s*bAutoPause\s+\S+",RegexOptions.IgnoreCase) && !Regex.IsMatch(output[i],@"^\s*bAutoPause\s+0\s*$",RegexOptions.IgnoreCase)) { output[i]="bAutoPause 0"; changed++; }
        return new Merge{Lines=output,Changed=changed,Imported=imported};
    }
    class GameLines { public string Analog; public List<string> Inputs=new List<string>(); public List<string> Macros=new List<string>(); }
    static readonly Regex NamedLine = new Regex(@"^\s*(?:input|macro)\s+""(?<name>[^""]+)""",RegexOptions.IgnoreCase);
    static readonly Regex AnalogLine = new Regex(@"^\s*analog\s+(?<value>\S+)\s*$",RegexOptions.IgnoreCase);
    /// <summary>
    /// Keeps the last analog value, switch inputs only, and macros whose names start with System,
    /// P1 or P2, leaving out auto-fire and Lua Hotkey names.
    /// </summary>
    static GameLines ReadGameLines(string path) {
        var r=new GameLines();
        foreach(var line in ReadLines(path)) {
            var a=AnalogLine.Match(line); if(a.Success){r.Analog=a.Groups["value"].Value;continue;}
            var input=Regex.Match(line,@"^\s*input\s+""(?<name>[^""]+)""\s+(?<kind>\S+)\s+(?<value>.+?)\s*$",RegexOptions.IgnoreCase);
            // Non-switch inputs end the line's processing here, so they are never tested as
            // macros.
            if(input.Success) { if(input.Groups["kind"].Value.Equals("switch",StringComparison.OrdinalIgnoreCase)) r.Inputs.Add(line.Trim()); continue; }
            var macro=Regex.Match(line,@"^\s*macro\s+""(?<name>[^""]+)""\s+(?<rest>.+?)\s*$",RegexOptions.IgnoreCase); if(!macro.Success) continue;
            var name=macro.Groups["name"].Value;
            // Example: "P1 Auto-Fire" and "P3 Jab" are skipped, while "System Pause" is kept.
            if(Regex.IsMatch(name,"(?i)auto[- ]?fire") || Regex.IsMatch(name,"(?i)^Lua Hotkey") || !Regex.IsMatch(name,"(?i)^(?:System|P[12]\\b)")) continue;
            r.Macros.Add(line.Trim());
        }
        return r;
    }
    /// <summary>
    /// True when any line maps a named input to a switch.
    /// </summary>
    static bool HasInputMappings(string path) => ReadLines(path).Any(l=>Regex.IsMatch(l,@"^\s*input\s+""[^""]+""\s+switch\s+\S+",RegexOptions.IgnoreCase));
    /// <summary>
    /// Returns the first file that exists, preferring the driver's template, then its defaults,
    /// then the sfiii3 files; null when none exist.
    /// </summary>
    static string GameTemplate(string package, string driver) { foreach(var p in new[]{Join(package,"config/games/"+driver+".template.ini"),Join(package,"config/games/"+driver+".default.ini"),Join(package,"config/games/sfiii3.template.ini"),Join(package,"config/games/sfiii3.ini")}) if(File.Exists(p)) return p; return null; }
    /// <summary>
    /// Matches source lines to target lines by quoted name and replaces or appends them. A game
    /// config that did not exist is rebuilt from scratch at the end, and only its change count
    /// survives from the merge.
    /// </summary>
    static Merge MergeGame(string targetPath, string templatePath, string sourceGamePath, bool targetExists) {
        var source=sourceGamePath!=null ? ReadGameLines(sourceGamePath) : new GameLines();
        bool fresh=!targetExists;
        // Without a target file or template, a minimal config is used for the merge pass.
        var target=targetExists?ReadLines(targetPath) : templatePath!=null?ReadLines(templatePath):new List<string>{"// Fightcade FBNeo game configuration","","version 0x029744","analog  0x0100","cpu     0x0100","","// --- Inputs ---",""};
        var seen=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        // When a name appears twice, the later index is kept and only that line is replaced.
        for(int i=0;i<target.Count;i++){var n=NamedLine.Match(target[i]);if(n.Success)seen[n.Groups["name"].Value]=i;}
        int changed=0;
        foreach(var mapping in source.Inputs.Concat(source.Macros).ToList()) {
            var parsed=NamedLine.Match(mapping);if(!parsed.Success)continue;var name=parsed.Groups["name"].Value;
            // Identical lines are not counted, so rerunning the same import adds no changes.
            if(seen.ContainsKey(name)){int i=seen[name];if(!string.Equals(target[i],mapping,StringComparison.Ordinal)){target[i]=mapping;changed++;}}
            else{target.Add(mapping);seen[name]=target.Count-1;changed++;}
        }
        if(fresh) {
            var analog=string.IsNullOrEmpty(source.Analog)?"0x0100":source.Analog;
            // A new file gets only the header, the source's mappings and the two fixed lines, with
            // analog defaulting to 0x0100.
            target=new List<string>{"version 0x029744","analog  "+analog,"cpu     0x0100",""};
            target.AddRange(source.Inputs.Concat(source.Macros));
            target.Add(RegionLine);
            target.Add(FakeDipLine);
        } else {
            if(!target.Any(l=>Regex.IsMatch(l,@"^\s*input\s+""Region""\s+constant\s+0x01\s*$",RegexOptions.IgnoreCase))){target.Add(RegionLine);changed++;}
            if(!fresh && !target.Any(l=>Regex.IsMatch(l,@"^\s*input\s+""Fake Dip""\s+constant\s+0x00\s*$",RegexOptions.IgnoreCase))){target.Add(FakeDipLine);changed++;}
        }
        // For an existing file, every analog line is set to the source value, or one is appended
        // when none exists.
        if(!fresh && !string.IsNullOrEmpty(source.Analog)) {
            bool existingAnalog=false;
            for(int i=0;i<target.Count;i++){var a=Regex.Match(target[i],@"^\s*analog\s+(\S+)\s*$",RegexOptions.IgnoreCase);if(a.Success){existingAnalog=true;if(!string.Equals(a.Groups[1].Value,source.Analog,StringComparison.Ordinal)){target[i]="analog  "+source.Analog;changed++;}}}
            if(!existingAnalog){target.Add("analog  "+source.Analog);changed++;}
        }
        // Imported counts every mapping read from the source, changed or not.
        return new Merge{Lines=target,Changed=changed,Imported=source.Inputs.Count+source.Macros.Count};
    }
    /// <summary>
    /// Each line ends in CRLF and the text uses the system ANSI code page, matching how ReadLines
    /// reads it back.
    /// </summary>
    static void WriteImportFile(string path, List<string> lines) { if(BeforeImportWrite!=null) BeforeImportWrite(path); File.WriteAllText(path,string.Concat(lines.Select(l=>l+"\r\n")), Encoding.Default); }
    static void WriteMarker(string path, Dictionary<string,object> marker) { File.WriteAllText(path, PsJson(marker)+"\r\n", Encoding.Default); }
    /// <summary>
    /// Accepts only the two drivers, ignoring case, but returns the argument as passed: "SFIII4N"
    /// comes back as "SFIII4N".
    /// </summary>
    static string ValidDriver(string driver) { foreach(var x in new[]{"sfiii3nr1","sfiii4n"}) if(x.Equals(driver,StringComparison.OrdinalIgnoreCase)) return driver; throw new Exception("Cannot validate argument on parameter 'Driver'. The argument \"" + driver + "\" does not belong to the set \"sfiii3nr1,sfiii4n\" specified by the ValidateSet attribute. Supply an argument that is in the set and then try the command again."); }
    static void SharedImport(string package, string sourceConfig, string driver) {
        // Keeps global lines with migrated defaults protected, and also drops a bare nAudSegCount
        // key, since GlobalKey alone only drops its indexed forms.
        string[] globals = ReadLines(sourceConfig).Where(line => { var m=IniEntry.Match(line); var k=m.Groups["key"].Value; return m.Success && GlobalKey(k, Migrate105DefaultsEnabled) && (!Migrate105DefaultsEnabled || !k.Equals("nAudSegCount",StringComparison.OrdinalIgnoreCase)); }).ToArray();
        // The emulator folder is two levels above the config file, as in SourceInfo.
        var root=Directory.GetParent(Directory.GetParent(sourceConfig).FullName).FullName;
        string selected=null; foreach(var name in new[]{driver+".ini","sfiii3nr1.ini","sfiii3.ini"}){var p=Join(root,"config/games/"+name);if(File.Exists(p)){selected=p;break;}}
        // The analog value joins the mappings as an "analog" line, after the inputs and macros.
        var game=selected==null?new GameLines():ReadGameLines(selected); var mappings=game.Inputs.Concat(game.Macros).ToList(); if(game.Analog!=null)mappings.Add("analog "+game.Analog);
        EmulatorSettings.ImportChoices(package,globals,mappings);
    }
    /// <summary>
    /// Imports one package folder's settings. The result comes from a saved import.json, a
    /// preserved configuration, a discovery failure, or a merge whose changed files are backed up
    /// and rolled back on error.
    /// </summary>
    static Dictionary<string,object> Preferences(string packageRoot, string sourcePath, string driver, bool refresh) {
        // An unsupported driver throws here, before any file is touched.
        driver = ValidDriver(driver);
        var package = FullPath(packageRoot); if(string.IsNullOrEmpty(package) || !Directory.Exists(package)) return ImportResult("notfound",null,"Package root does not exist.");
        var configDir=Join(package,"config"); var importPath=Join(configDir,"import.json"); var previous=File.Exists(importPath)?File.ReadAllBytes(importPath):null;
        // Without refresh, an existing marker is reported again; an unreadable marker still stops
        // the import and leaves the marker in place.
        if(!refresh && File.Exists(importPath)) { try { var saved=ParseJson(ReadText(importPath,Encoding.Default)); return ImportResult(PsString(Prop(saved,"status")),PsString(Prop(saved,"source")),"Using your saved beta settings.",PsInt(Prop(saved,"imported_keys")),PsInt(Prop(saved,"overridden_keys"))); } catch { return ImportResult("existing",null,"Preferences were already handled for this package; the import marker was preserved."); } }
        var packageConfig=Join(configDir,"fcadefbneo.ini"); var packageGame=Join(configDir,"games/"+driver+".ini"); var packageGameExists=File.Exists(packageGame);
        var packageGameHasMappings=packageGameExists&&HasInputMappings(packageGame);
        // A package game config that already maps inputs is kept as it is, and an existing marker
        // is written so the next run takes the early return above.
        if(packageGameHasMappings && !refresh) { Directory.CreateDirectory(configDir); WriteMarker(importPath, D("schema","fightcade_preferences_import_v1","status","existing","source",null,"imported_keys",0,"overridden_keys",0,"time",DateTime.Now.ToString("o"),"reason","package game configuration already contains input mappings")); return ImportResult("existing",null,"Package game configuration already contains input mappings; it was preserved."); }
        List<Dictionary<string,object>> sources;
        // An explicit path uses only its first config found; without one, discovery runs, and any
        // count other than one stops the import.
        if(!string.IsNullOrWhiteSpace(sourcePath)) { sources = ResolveConfig(sourcePath).Select(c=>SourceInfo(c,"explicit")).Take(1).ToList(); }
        else sources = FindSources(package);
        if(sources.Count==0) return ImportResult("notfound",null,"Fightcade settings not found. Choose Find Fightcade settings, or use defaults.");
        if(sources.Count>1) return ImportResult("ambiguous",null,"Found more than one Fightcade preferences source (" + sources.Count + "). Choose one explicitly.");
        var source=sources[0]; var sourceConfig=Str(source["config"]); var sourceFbneo=Str(source["fbneo"]);
        // Refuses a source that is this package's own config or anything under the package.
        if(sourceConfig.Equals(FullPath(packageConfig),StringComparison.OrdinalIgnoreCase) || UnderPath(sourceConfig,package)) return ImportResult("notfound",null,"The selected source is inside this package; choose an existing Fightcade installation.");
        string packageGameSource=null; foreach(var name in new[]{driver+".ini","sfiii3nr1.ini","sfiii3.ini"}){var p=Join(sourceFbneo,"config/games/"+name);if(File.Exists(p)){packageGameSource=p;break;}}
        var packageGameTarget=GameTemplate(package,driver);
        Merge globalMerge=null, gameMerge=null;
        // Migrated defaults are protected only for the sfiii3nr1 driver; the global config is
        // merged only when the package already has one.
        if(File.Exists(packageConfig)) globalMerge=MergeGlobal(packageConfig,sourceConfig,Migrate105DefaultsEnabled && driver.Equals("sfiii3nr1",StringComparison.OrdinalIgnoreCase));
        // With no source game file, no existing file and no template, no game file is written.
        if(packageGameSource!=null || packageGameExists || packageGameTarget!=null) gameMerge=MergeGame(packageGame,packageGameTarget,packageGameSource,packageGameExists);
        var backup=Join(configDir,"pre-import"); var backups=new List<KeyValuePair<string,string>>(); var createdTargets=new List<string>();
        var stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        // On failure, backups are copied back, newly created files are deleted and import.json is
        // restored to its previous bytes or removed, and the result reports error instead of
        // throwing.
        try {
            // Each target is backed up with a millisecond timestamp before it is overwritten, so
            // repeated imports keep separate backups.
            if(globalMerge!=null && globalMerge.Changed>0) { Directory.CreateDirectory(backup); var b=Join(backup,"fcadefbneo.ini."+stamp+".bak"); File.Copy(packageConfig,b,true); backups.Add(new KeyValuePair<string,string>(packageConfig,b)); WriteImportFile(packageConfig,globalMerge.Lines); }
            // A new game file is written even with zero changes; it is then listed so a later
            // failure deletes it.
            if(gameMerge!=null && (gameMerge.Changed>0||!packageGameExists)) { Directory.CreateDirectory(Path.GetDirectoryName(packageGame)); if(packageGameExists) { Directory.CreateDirectory(backup); var b=Join(backup,driver+".ini."+stamp+".bak"); File.Copy(packageGame,b,true); backups.Add(new KeyValuePair<string,string>(packageGame,b)); } WriteImportFile(packageGame,gameMerge.Lines); if(!packageGameExists) createdTargets.Add(packageGame); }
            int imported=(globalMerge==null?0:globalMerge.Imported)+(gameMerge==null?0:gameMerge.Imported); int overridden=(globalMerge==null?0:globalMerge.Changed)+(gameMerge==null?0:gameMerge.Changed);
            Directory.CreateDirectory(configDir); WriteMarker(importPath,D("schema","fightcade_preferences_import_v1","status","success","source",sourceConfig,"imported_keys",imported,"overridden_keys",overridden,"time",DateTime.Now.ToString("o")));
            return ImportResult("success",sourceConfig,"Imported Fightcade graphics, audio and available controller mappings.",imported,overridden);
        } catch(Exception ex) { foreach(var b in backups.OrderByDescending(x=>x.Key.Length)) { try { File.Copy(b.Value,b.Key,true); } catch {} } foreach(var path in createdTargets) if(File.Exists(path)) { try { File.Delete(path); } catch {} } if(previous!=null) File.WriteAllBytes(importPath,previous); else if(File.Exists(importPath)) { try{File.Delete(importPath);}catch{} } return ImportResult("error",sourceConfig,"Preferences import failed and previous files were restored: " + ex.Message);}    }
    /// <summary>
    /// Takes alternating keys and values; a repeated key keeps its last value, and an odd count
    /// throws IndexOutOfRangeException.
    /// </summary>
    static Dictionary<string,object> D(params object[] pairs) { var r = new Dictionary<string,object>(); for(int i=0;i<pairs.Length;i+=2) r[(string)pairs[i]] = pairs[i+1]; return r; }
    static Dictionary<string,object> Obj(object x) { var o=x as Dictionary<string,object>; if(o==null) throw new Exception("Setup data has the wrong shape"); return o; }
    /// <summary>
    /// null gives an empty array, a string or object gives one item, and a parsed JSON array gives
    /// its elements.
    /// </summary>
    static object[] Items(object x) { if(x==null)return new object[0]; if(x is string || x is Dictionary<string,object>) return new object[]{x}; var y=x as IEnumerable; return y==null?new object[]{x}:y.Cast<object>().ToArray(); }
    /// <summary>
    /// A missing key throws instead of returning null, so every key read through Prop must be
    /// present in the manifest and marker files.
    /// </summary>
    static object Prop(Dictionary<string,object> d, string key) { object v; if(d.TryGetValue(key,out v)) return v; throw new Exception("The property '" + key + "' cannot be found on this object. Verify that the property exists."); }
    static string Str(object x) { return Convert.ToString(x, CultureInfo.InvariantCulture) ?? ""; }
    /// <summary>
    /// Booleans come out as "True" and "False", and null as "".
    /// </summary>
    static string PsString(object x) { return x==null ? "" : x is bool ? ((bool)x ? "True" : "False") : Str(x); }
    /// <summary>
    /// null and "" read as 0; anything else must convert to an int or Convert throws.
    /// </summary>
    static int PsInt(object x) { return x==null||(x is string&&(string)x=="") ? 0 : Convert.ToInt32(x, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Any non-empty string is true, even "0" or "false"; numbers are true when non-zero,
    /// collections when non-empty, and any other object is true.
    /// </summary>
    static bool Truthy(object x) { if(x==null) return false; if(x is bool) return (bool)x; var s=x as string; if(s!=null) return s.Length>0; if(x is int) return (int)x!=0; if(x is long) return (long)x!=0L; if(x is decimal) return (decimal)x!=0m; if(x is double) return (double)x!=0; var c=x as ICollection; return c==null || c.Count>0; }
    /// <summary>
    /// Two nulls are equal and one null is not; otherwise the invariant string forms are compared
    /// ignoring case, so 1 and "1" are equal.
    /// </summary>
    static bool Eq(object a, object b) { return a==null || b==null ? a==null && b==null : string.Equals(Str(a),Str(b),StringComparison.OrdinalIgnoreCase); }
    static string FullPath(string p) { try { return Path.GetFullPath(p); } catch { return null; } }
    /// <summary>
    /// Always joins with one backslash: Join("C:\\a\\", "/b/c") gives "C:\\a\\b/c", and the '/'
    /// inside b stays as written.
    /// </summary>
    static string Join(string a, string b) { return a.TrimEnd('\\','/') + "\\" + b.TrimStart('\\','/'); }
    static bool PathExists(string p) { return File.Exists(p) || Directory.Exists(p); }
    /// <summary>
    /// The path must lie strictly under package; the package folder itself and any path that
    /// resolves outside it throw.
    /// </summary>
    static string Child(string package, string p) { var full = Path.GetFullPath(p); if(!full.StartsWith(package.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe setup path"); return full; }
    static string FindRoms(string p) {
        // Either archive name is enough to accept a folder; the folder itself is checked first,
        // then the three subfolders in order.
        foreach(var rel in new[]{"","ROMs","emulator/fbneo/ROMs","fbneo/ROMs"}) { var cand=rel!=""?Join(p,rel):p; if(File.Exists(Join(cand,"sfiii3.zip"))||File.Exists(Join(cand,"sfiii3nr1.zip"))) return Path.GetFullPath(cand); }
        return null;
    }
    /// <summary>
    /// Lowercase hexadecimal without separators, two characters per byte.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
    static string ShaFile(string p) { using(var h=SHA256.Create()) using(var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read,65536)) return Hex(h.ComputeHash(s)); }
    /// <summary>
    /// A byte order mark in the file overrides the given encoding.
    /// </summary>
    static string ReadText(string p, Encoding encoding) { using(var r=new StreamReader(p,encoding,true)) return r.ReadToEnd(); }
    static List<string> ReadLines(string p) { var r=new List<string>(); using(var reader=new StreamReader(p,Encoding.Default,true)){string line;while((line=reader.ReadLine())!=null)r.Add(line);} return r; }
    /// <summary>
    /// Text that parses to null, such as the literal null, throws instead of returning null.
    /// </summary>
    static Dictionary<string,object> ParseJson(string text) { var r=json.Deserialize<Dictionary<string,object>>(text); if(r==null) throw new Exception("Empty setup document"); return r; }
    // writes objects in the indented layout of PowerShell's JSON writer
    static string PsJson(object value, int indent = 0) {
        // Non-dictionary values, arrays included, are serialised compactly; a nested dictionary is
        // indented to the column where its value starts.
        var d = value as Dictionary<string,object>;
        if(d == null) return json.Serialize(value);
        // An empty object is written as braces with a blank line between them.
        if(d.Count == 0) return "{\r\n\r\n}";
        var pad = new string(' ', indent);
        var sb = new StringBuilder("{\r\n");
        int n = 0;
        foreach(var p in d) {
            // Each key line indents four spaces past the current level and puts two spaces after
            // the colon.
            var prefix = pad + "    " + json.Serialize(p.Key) + ":  ";
            sb.Append(prefix).Append(PsJson(p.Value, prefix.Length));
            if(++n < d.Count) sb.Append(",");
            sb.Append("\r\n");
        }
        return sb.Append(pad).Append("}").ToString();
    }
}
} // namespace Infinite
