/*
 * Keeps emulator settings in one shared store under config/universal. The first run merges the
 * emulator and game-control ini files found in the client, variant, training and trials folders
 * into fcadefbneo.ini and controls.ini, and backs up the originals. Ensure, ImportChoices and the
 * Legacy exit handler each take the in-process LocalGate monitor and then the universal.lock file,
 * and they write through Atomic's temp-and-replace. Lines are keyed by Key, and Bytes writes them
 * back sorted, so unchanged content produces identical bytes. Start points the emulator at the
 * store through environment variables and session overlay files. For executables without that
 * protocol, the store is projected into their working-folder ini files and merged back when they
 * exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Infinite {
    public static class EmulatorSettings {
        /// <summary>
        /// Thrown by SharedPath, and also by Ensure when it wraps a PathTooLongException, so every
        /// path-length failure shows the same advice.
        /// </summary>
        const string SharedPathMessage = "This installation path is too long for shared settings. Close Infinite, move the complete Infinite folder to a shorter location (for example C:\\Games\\Infinite), then launch Infinite.exe there. Your existing settings have not been changed.";
        /// <summary>
        /// Matches a setting key that starts with a letter and is followed by spaces, tabs or the
        /// end of the line. Replacing the match with "" leaves only the value, so "nAudSegCount[1]
        /// 4" yields key "nAudSegCount[1]" and value "4".
        /// </summary>
        static readonly Regex Entry = new Regex(@"^\s*(?<key>[A-Za-z][A-Za-z0-9_.\[\]]*)(?:[ \t]+|$)");
        /// <summary>
        /// Named entries are keyed by type plus quoted name, so two input lines with different
        /// names stay separate instead of colliding on the word "input".
        /// </summary>
        static readonly Regex Named = new Regex(@"^\s*(?<type>input|macro|custom|afire)\s+""(?<name>[^""]+)""", RegexOptions.IgnoreCase);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Serializes threads in this process. The lock file from Lock serializes processes, and
        /// callers take this monitor first and the file second.
        /// </summary>
        static readonly object LocalGate = new object();
        /// <summary>
        /// Optional hook that Atomic calls with the target path before writing anything. If it
        /// throws, the write is cancelled before the temp file exists. ImportChoices clears it
        /// while rolling back.
        /// </summary>
        public static Action<string> BeforeWrite;
        /// <summary>
        /// One candidate ini file found during migration. Time is its last write time in UTC, Game
        /// marks a per-game controls file, and Template means its hash matches the manifest's
        /// pinned value.
        /// </summary>
        sealed class Source { public string Path; public DateTime Time; public bool Template; public bool Game; }
        /// <summary>
        /// Resolves a relative path under root and rejects any result outside it. An absolute
        /// relative argument replaces root in Path.Combine, but it still has to pass the prefix
        /// check. The loop then walks up from the result, stopping before the root folder itself,
        /// and rejects any existing component that is a reparse point.
        /// </summary>
        static string Child(string root, string relative) {
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))), parent = Path.GetFullPath(root).TrimEnd('\\','/') + Path.DirectorySeparatorChar;
            if (!path.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Settings path leaves the client folder.");
            for (string current = path; current != null && current.Length >= parent.Length; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Settings path is a link: " + current);
            return path;
        }
        static string Store(string root) { return Child(root, "config/universal"); }
        /// <summary>
        /// Opens config/universal.lock with no sharing, which acts as a cross-process mutex until
        /// the caller disposes the stream. A sharing failure is retried every 50 ms for 101
        /// attempts in total, about five seconds, before the IOException propagates.
        /// </summary>
        static FileStream Lock(string root) {
            Directory.CreateDirectory(Child(root, "config"));
            string path = Child(root, "config/universal.lock");
            for (int attempt = 0; ; attempt++) {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { if (attempt >= 100) throw; Thread.Sleep(50); }
            }
        }
        /// <summary>
        /// Returns a lower-case identity for a line, or null for blank, comment or otherwise
        /// unmatched lines, which callers then skip. For example, `Input "P1 Up" switch 0x4001`
        /// gives `input "p1 up"`, and `nVidFullscreen 1` gives `nvidfullscreen`.
        /// </summary>
        static string Key(string line) {
            Match named = Named.Match(line);
            if (named.Success) return (named.Groups["type"].Value + " \"" + named.Groups["name"].Value + "\"").ToLowerInvariant();
            Match match = Entry.Match(line);
            return match.Success ? match.Groups["key"].Value.ToLowerInvariant() : null;
        }
        /// <summary>
        /// Expects a lower-cased key as produced by Key. Keys that are equal to or start with these
        /// names are dropped from emulator-wide (non-game) reads and writes unless includeLocal is
        /// set, so they stay per-folder.
        /// </summary>
        static bool Local(string key) { return key == "niniversion" || key == "cdemuimage" || key.StartsWith("szapp") || key.StartsWith("szprevgames") || key.StartsWith("nburndrvselect") || key.StartsWith("szneocd"); }
        /// <summary>
        /// A missing file yields an empty dictionary. The default ANSI encoding is used unless a
        /// byte-order mark says otherwise.
        /// </summary>
        static Dictionary<string, string> Read(string path, bool game, bool includeLocal = false) {
            List<string> lines = new List<string>();
            if (File.Exists(path)) using (StreamReader reader = new StreamReader(path, Encoding.Default, true)) {
                string line; while ((line = reader.ReadLine()) != null) lines.Add(line);
            }
            return ParseChoices(lines, game, includeLocal);
        }
        /// <summary>
        /// Builds a case-insensitive map from key to trimmed line, where a later duplicate
        /// overwrites an earlier one. For emulator files, indexed nAudSegCount[n] lines are
        /// collapsed into one plain nAudSegCount entry, chosen by nAudSelect.
        /// </summary>
        static Dictionary<string, string> ParseChoices(IEnumerable<string> source, bool game, bool includeLocal = false) {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = source.ToArray();
            foreach (string line in lines) { string key = Key(line); if (key != null && (game || includeLocal || !Local(key))) values[key] = line.Trim(); }
            if (!game && values.Keys.Any(k => k.StartsWith("naudsegcount["))) {
                int selected = 1, parsed; string raw;
                // The selected index defaults to 1 when nAudSelect is absent or not a number.
                // Values below 2 are used as given, and larger ones become 0; for example,
                // nAudSelect 5 picks nAudSegCount[0].
                if (values.TryGetValue("naudselect", out raw) && int.TryParse(Entry.Replace(raw, ""), out parsed)) selected = parsed < 2 ? parsed : 0;
                // Scans the lines in file order, so the last plain nAudSegCount or selected
                // indexed line wins. For example, "nAudSelect 0", "nAudSegCount[0] 6" and
                // "nAudSegCount[1] 4" give "nAudSegCount 6".
                foreach (string line in lines) { string key = Key(line), aggregate = "naudsegcount[" + selected + "]"; if (key == "naudsegcount" || key == aggregate) values["naudsegcount"] = "nAudSegCount " + Entry.Replace(line, "").Trim(); }
                foreach (string stale in values.Keys.Where(k => k.StartsWith("naudsegcount[")).ToArray()) values.Remove(stale);
            }
            return values;
        }
        /// <summary>
        /// Serializes lines sorted by key, so the same map always gives the same bytes, which
        /// ImportChoices relies on when comparing. The version line leads a game file and the
        /// nAudSelect line leads an emulator file. Every line, including the last, ends with CRLF.
        /// </summary>
        static byte[] Bytes(Dictionary<string, string> values, bool game, bool includeLocal = false) {
            List<string> lines = values.Where(kv => game || includeLocal || !Local(kv.Key)).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Value).ToList();
            if (game && values.ContainsKey("version")) { lines.Remove(values["version"]); lines.Insert(0, values["version"]); }
            if (!game && values.ContainsKey("naudselect")) { lines.Remove(values["naudselect"]); lines.Insert(0, values["naudselect"]); }
            return Encoding.Default.GetBytes(string.Join("\r\n", lines) + "\r\n");
        }
        /// <summary>
        /// Writes to a uniquely named sibling temp file, then swaps it in with File.Replace or
        /// File.Move, so readers see either the old file or the new one. The finally block removes
        /// the temp file if the swap never happened.
        /// </summary>
        static void Atomic(string path, byte[] bytes) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { if (BeforeWrite != null) BeforeWrite(path); File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Lower-case hex SHA-256, the form compared against the manifest's files entries.
        /// </summary>
        static string Hash(byte[] bytes) { using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Yields the entries of both the variants and replay_variants lists. Each entry must be a
        /// JSON object, or the cast throws.
        /// </summary>
        static IEnumerable<Dictionary<string,object>> Variants(Dictionary<string,object> manifest) {
            foreach (string source in new[]{"variants","replay_variants"}) { object items; if (!manifest.TryGetValue(source, out items)) continue; foreach (Dictionary<string,object> item in (IEnumerable)items) yield return item; }
        }
        /// <summary>
        /// Enforces the classic Windows limits of 260 characters for a full path and 248 for its
        /// directory part, before anything is created.
        /// </summary>
        static void SharedPath(string path) {
            int separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            if (path.Length >= 260 || separator >= 248) throw new IOException(SharedPathMessage);
        }
        /// <summary>
        /// Checks the longest name Atomic will create: the path plus a dot, 32 hex digits from the
        /// "N" Guid format, and ".tmp".
        /// </summary>
        static void SharedAtomicPath(string path) { SharedPath(path + "." + new string('0', 32) + ".tmp"); }
        /// <summary>
        /// Collects candidate ini files from the root, each variant path and four fixed folders,
        /// with duplicates removed case-insensitively. The returned order is what migration merges
        /// in: pinned templates first, then player files from oldest to newest write time, with
        /// ties broken by path. A later file overwrites an earlier one per key, so the newest
        /// player choice wins.
        /// </summary>
        static List<Source> Sources(string root, Dictionary<string,object> manifest) {
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
            foreach (Dictionary<string,object> v in Variants(manifest)) { string p = Wire.S(v, "path"); if (p != "") dirs.Add(Child(root,p)); }
            foreach (string relative in new[]{"training","training_original","trials","trials_original"}) dirs.Add(Child(root, relative));
            List<Source> result = new List<Source>();
            foreach (string d in dirs) {
            foreach (string game in new[]{"fcadefbneo","fcadefbneo64","fbneox","fbneo64"}) { string file=Child(root,Path.Combine(d,"config",game+".ini")); if (File.Exists(file)) result.Add(new Source{Path=file,Game=false,Time=File.GetLastWriteTimeUtc(file)}); }
            string trialGames = Child(root,Path.Combine(d,"config/games"));
            if (Directory.Exists(trialGames)) foreach (string game in new[]{"sfiii3nr1","sfiii3","sfiii4n"}) { string file=Child(root,Path.Combine(trialGames,game+".ini")); if (File.Exists(file)) result.Add(new Source{Path=file,Game=true,Time=File.GetLastWriteTimeUtc(file)}); }
            }
            object filesValue; Dictionary<string,object> files = manifest.TryGetValue("files", out filesValue) ? filesValue as Dictionary<string,object> : null;
            // A file counts as a template only if its root-relative path, with forward slashes, is
            // listed in the manifest and its current hash equals that entry.
            if (files != null) foreach (Source s in result) { string rel = s.Path.Substring(root.TrimEnd('\\','/').Length+1).Replace('\\','/'); object expected; s.Template = files.TryGetValue(rel,out expected) && Hash(File.ReadAllBytes(s.Path)) == Convert.ToString(expected); }
            return result.OrderBy(s=>s.Template?0:1).ThenBy(s=>s.Time).ThenBy(s=>s.Path.Substring(root.Length),StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Normalizes root and rejects an over-long lock path before taking any lock. It then runs
        /// EnsureLocked under both the monitor and the file lock. A PathTooLongException raised
        /// inside is reported with the same folder-move message.
        /// </summary>
        public static void Ensure(string root, Dictionary<string,object> manifest) {
            try {
            root = Path.GetFullPath(root);
            SharedPath(Path.Combine(root, "config/universal.lock"));
            bool lockTaken = false; object localLock = LocalGate;
            try { Monitor.Enter(localLock, ref lockTaken); using (Lock(root)) EnsureLocked(root, manifest); }
            finally { if (lockTaken) Monitor.Exit(localLock); }
            } catch (PathTooLongException error) { throw new IOException(SharedPathMessage, error); }
        }
        /// <summary>
        /// Performs the one-time migration. An existing migration.json means the work is done, and
        /// only the presence of the two ini files is checked. A store folder without the marker is
        /// treated as an interrupted run and refused.
        /// </summary>
        static void EnsureLocked(string root, Dictionary<string,object> manifest) {
            string store = Store(root), marker = Path.Combine(store, "migration.json");
            if (File.Exists(marker)) { if (!File.Exists(Path.Combine(store, "fcadefbneo.ini")) || !File.Exists(Path.Combine(store, "controls.ini"))) throw new IOException("The shared settings store is incomplete. Restore its backup before continuing."); return; }
            if (Directory.Exists(store)) throw new IOException("Unfinished shared settings migration; preserve config/universal before retrying.");
            List<Source> sources = Sources(root, manifest);
            Dictionary<string, string> global = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string id, backup, temp;
            // Picks an 8-hex-digit id that is unused for both the backup and the staging folders.
            do { id = Guid.NewGuid().ToString("N").Substring(0,8); backup = Path.Combine(root, "config/us-bak/"+id); temp = Path.Combine(root, "config/us-new-"+id); } while (Directory.Exists(backup) || Directory.Exists(temp));
            // All length checks run before any folder is created, so a too-long install fails
            // without leaving partial output.
            foreach (string file in new[]{"fcadefbneo.ini","controls.ini","migration.json"}) { SharedAtomicPath(Path.Combine(temp, file)); SharedAtomicPath(Path.Combine(store, file)); }
            foreach (Source source in sources) { string relative = source.Path.Substring(root.TrimEnd('\\').Length + 1); SharedPath(Path.Combine(backup, relative)); }
            backup = Child(root, backup); temp = Child(root, temp);
            List<object> provenance = new List<object>();
            Directory.CreateDirectory(temp);
            try {
                foreach (Source source in sources) {
                    // Each source is copied byte for byte into the backup with its original write
                    // time. Its keys are then merged into the controls map or the emulator map,
                    // where Read drops local-only keys from emulator files.
                    byte[] bytes = File.ReadAllBytes(source.Path); string relative = source.Path.Substring(root.TrimEnd('\\').Length + 1), destination = Child(root,Path.Combine(backup,relative));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, bytes);
                    File.SetLastWriteTimeUtc(destination, source.Time);
                    foreach (KeyValuePair<string,string> kv in Read(source.Path, source.Game)) (source.Game ? local : global)[kv.Key] = kv.Value;
                    provenance.Add(new { path = relative.Replace('\\','/'), mtimeUtc = source.Time.ToString("o"), sha256 = Hash(bytes), template = source.Template });
                }
                List<object> migratedLayouts = new List<object>();
                string hardFxLine;
                // A stored nVidDX9HardFX of 12 is rewritten to 14, and the change is recorded in
                // migration.json.
                if (global.TryGetValue("nviddx9hardfx", out hardFxLine) && Number(hardFxLine, -1) == 12) { global["nviddx9hardfx"] = "nVidDX9HardFX 14"; migratedLayouts.Add(new { field = "nVidDX9HardFX", from = 12, to = 14, name = "1.05b CRT Lola - 1084S RGB default" }); }
                // When no game file supplied a version line, a fixed default is added so
                // controls.ini always has one.
                if (!local.ContainsKey("version")) local["version"] = "version 0x029744";
                Atomic(Path.Combine(temp,"fcadefbneo.ini"), Bytes(global,false,false));
                Atomic(Path.Combine(temp,"controls.ini"), Bytes(local,true,false));
                Atomic(Path.Combine(temp,"migration.json"), Encoding.UTF8.GetBytes(Json.Serialize(new{format="infinite_universal_settings_v1",order="unmodified manifest-pinned templates seed defaults first; player choices then merge per key by newest file mtime UTC; ties use case-insensitive ordinal relative path, last wins; missing keys retained",backup=backup.Substring(root.Length+1).Replace('\\','/'),files=provenance,layoutMigrations=migratedLayouts})));
                // The store appears only through this single folder move, after all three files
                // exist. If anything fails, the staging folder is deleted and the backup is kept.
                Directory.Move(temp, store);
            } catch { if (Directory.Exists(temp)) Directory.Delete(temp, true); throw; }
        }
        /// <summary>
        /// Merges caller-supplied lines into the store per key. Keys missing from the choices keep
        /// their stored lines, so removing a line does not delete the setting. Before migration has
        /// happened, it does nothing.
        /// </summary>
        public static void ImportChoices(string root, IEnumerable<string> globalChoices, IEnumerable<string> inputChoices) {
            if (!File.Exists(Path.Combine(Store(root), "migration.json"))) return;
            bool locked = false; object localLock = LocalGate;
            try {
            Monitor.Enter(localLock, ref locked);
            using (Lock(root)) {
            Dictionary<string,byte[]> before = new Dictionary<string,byte[]>(), after = new Dictionary<string,byte[]>(); Dictionary<string,DateTime> modified = new Dictionary<string,DateTime>();
            // For each store file, records its current bytes and write time, overlays the parsed
            // choices, and computes the new bytes.
            foreach (bool game in new[]{false,true}) { string path = Path.Combine(Store(root), game ? "controls.ini" : "fcadefbneo.ini"); Dictionary<string,string> values = Read(path,game); foreach (KeyValuePair<string,string> kv in ParseChoices(game ? inputChoices : globalChoices, game)) values[kv.Key] = kv.Value; before[path]=File.ReadAllBytes(path); after[path]=Bytes(values,game,false); modified[path]=File.GetLastWriteTimeUtc(path); }
            string[] changed = after.Keys.Where(p => !before[p].SequenceEqual(after[p])).ToArray();
            // When nothing changed, it returns without making a backup. Leaving the using and try
            // blocks still releases both locks.
            if (changed.Length == 0) return;
            // Import backups use an "i" prefix on the id, in the same us-bak folder as migration
            // backups.
            string backup; do backup = Path.Combine(root,"config/us-bak/i"+Guid.NewGuid().ToString("N").Substring(0,8)); while(Directory.Exists(backup));
            foreach (string path in before.Keys) { SharedPath(Path.Combine(backup, Path.GetFileName(path))); SharedAtomicPath(path); }
            backup=Child(root,backup);
            Directory.CreateDirectory(backup);
            foreach (string path in before.Keys) File.WriteAllBytes(Path.Combine(backup,Path.GetFileName(path)),before[path]);
            // If any write fails, the catch block restores every changed file from its earlier
            // bytes and write time with the BeforeWrite hook suspended, then rethrows.
            try { foreach (string path in changed) Atomic(path,after[path]); }
            catch { Action<string> beforeWrite = BeforeWrite; try { BeforeWrite = null; foreach (string path in changed) { Atomic(path, before[path]); File.SetLastWriteTimeUtc(path, modified[path]); } } finally { BeforeWrite = beforeWrite; } throw; }
            }
            } finally { if (locked) Monitor.Exit(localLock); }
        }
        /// <summary>
        /// Scans the executable for the environment variable name as ASCII or UTF-16 text. Finding
        /// it means the emulator reads the store through the INFINITE_SETTINGS_* variables itself.
        /// </summary>
        static bool NativeProtocol(string exe) { byte[]bytes=File.ReadAllBytes(exe);string ascii=Encoding.ASCII.GetString(bytes),wide=Encoding.Unicode.GetString(bytes);return ascii.Contains("INFINITE_SETTINGS_GLOBAL")||wide.Contains("INFINITE_SETTINGS_GLOBAL"); }
        /// <summary>
        /// Parses the value after the key as hex when it starts with 0x, or as decimal otherwise,
        /// returning fallback on null or failure. For example, "nVidDX9HardFX 12" gives 12 and
        /// "version 0x10" gives 16.
        /// </summary>
        static int Number(string line, int fallback) { string text=Entry.Replace(line??"","").Trim();int value;if(text.StartsWith("0x",StringComparison.OrdinalIgnoreCase))return int.TryParse(text.Substring(2),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out value)?value:fallback;return int.TryParse(text,out value)?value:fallback; }
        /// <summary>
        /// Writes a session overlay file into the store and returns its path for an environment
        /// variable.
        /// </summary>
        static string Overlay(string root,string name,string text){string path=Path.Combine(Store(root),name);Atomic(path,Encoding.Default.GetBytes(text));return path;}
        /// <summary>
        /// The emulator and game-control settings dialog. It shows the shared store's lines
        /// (fcadefbneo.ini and controls.ini), and Save merges the edited lines into the store per
        /// key, which every later launch reads. A persistent emulator keeps what it started with
        /// until it restarts. Returns whether anything was saved.
        /// </summary>
        public static bool Edit(string folder, bool? persistent) {
            // Migrates first when needed, using the manifest in app-manifest.json, so the dialog
            // always has store files to show.
            string root = Path.GetFullPath(folder), store = Store(root);
            if (!File.Exists(Path.Combine(store, "migration.json"))) Ensure(root, Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root, "app-manifest.json"))));
            using (Form form = new Form { Text = "Emulator settings", ClientSize = new System.Drawing.Size(560, 460), StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false }) {
                TabControl tabs = new TabControl { Bounds = new System.Drawing.Rectangle(12, 12, 536, 370) };
                TextBox[] boxes = new TextBox[2];
                foreach (bool game in new[]{false,true}) {
                    TabPage page = new TabPage(game ? "Game controls" : "Emulator");
                    boxes[game ? 1 : 0] = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsReturn = true, Dock = DockStyle.Fill, Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9f),
                        Text = string.Join("\r\n", Read(Path.Combine(store, game ? "controls.ini" : "fcadefbneo.ini"), game).Values) };
                    page.Controls.Add(boxes[game ? 1 : 0]); tabs.TabPages.Add(page);
                }
                // Only persistent == true shows the restart note; null and false both show the
                // next-launch text.
                Label note = new Label { Bounds = new System.Drawing.Rectangle(12, 388, 536, 20), Text = persistent == true ? "The open game keeps its current settings until it restarts." : "Changes apply the next time a game starts." };
                Button save = new Button { Text = "Save", Bounds = new System.Drawing.Rectangle(448, 416, 100, 32), DialogResult = DialogResult.OK }, cancel = new Button { Text = "Cancel", Bounds = new System.Drawing.Rectangle(340, 416, 100, 32), DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[]{tabs,note,save,cancel}); form.CancelButton = cancel;
                // Cancel or closing the window returns false without touching the store.
                if (form.ShowDialog() != DialogResult.OK) return false;
                ImportChoices(root, boxes[0].Lines, boxes[1].Lines);
                return true;
            }
        }
        /// <summary>
        /// Launches an emulator against the shared store. Hidden mode applies only when the caller
        /// also asked for a hidden window.
        /// </summary>
        public static Process Start(ProcessStartInfo start,string root,Dictionary<string,object> manifest,string driver,bool network,bool hidden) {
            hidden = hidden && start.WindowStyle == ProcessWindowStyle.Hidden;
            Ensure(root,manifest);
            string store=Store(root);
            bool nativeProtocol=NativeProtocol(start.FileName);
            string global=Path.Combine(store,"fcadefbneo.ini"),input=Path.Combine(store,"controls.ini");
            start.EnvironmentVariables["INFINITE_SETTINGS_GLOBAL"]=global;
            start.EnvironmentVariables["INFINITE_SETTINGS_INPUT"]=input;
            // Clears session variables inherited from the caller's start info so an earlier
            // session's overlay cannot leak into this one.
            start.EnvironmentVariables.Remove("INFINITE_SETTINGS_SESSION_GLOBAL"); start.EnvironmentVariables.Remove("INFINITE_SETTINGS_SESSION_INPUT");
            // Network and hidden runs turn off auto-pause, and hidden runs also mute audio and
            // stay windowed. The recorder flag is consumed here and is not passed to the child
            // process.
            string forcedGlobal=(network||hidden?"bAutoPause 0\r\n":"")+(hidden?"nAudVolume 0\r\nnVidFullscreen 0\r\n":"");bool recorderForce=start.EnvironmentVariables["INFINITE_TRIAL_RECORDER"]=="1";start.EnvironmentVariables.Remove("INFINITE_TRIAL_RECORDER");
            if(recorderForce)forcedGlobal+="nVidRunahead 0\r\nbRunAhead 0\r\n";
            // Network sessions pin these controls lines so that both sides match.
            string forcedInput=network?"version 0x029744\r\ncpu 0x0100\r\ninput \"Region\" constant 0x01\r\ninput \"Fake Dip\" constant 0x00\r\n":"";
            // When more than one mode applies, the overlay file is named for the recorder first,
            // then hidden, then network.
            if(forcedGlobal!="")start.EnvironmentVariables["INFINITE_SETTINGS_SESSION_GLOBAL"]=Overlay(root,recorderForce?"session-recorder-global.ini":hidden?"session-hidden-global.ini":"session-network-global.ini",forcedGlobal);
            if(forcedInput!="")start.EnvironmentVariables["INFINITE_SETTINGS_SESSION_INPUT"]=Overlay(root,"session-network-input.ini",forcedInput);
            // Adds "-w" unless it already appears as a separate argument.
            if(hidden){start.CreateNoWindow=true;start.WindowStyle=ProcessWindowStyle.Hidden;if(!Regex.IsMatch(start.Arguments,@"(?:^|\s)-w(?:\s|$)"))start.Arguments+=" -w";}
            if(nativeProtocol)return Process.Start(start);
            return Legacy(start,root,driver,global,input,forcedGlobal,forcedInput);
        }
        /// <summary>
        /// For emulators without the native protocol, projects the store into the working folder's
        /// config/&lt;exe name&gt;.ini and config/games/&lt;driver&gt;.ini, then starts the
        /// process. When it exits, changed player lines are copied back into the store and the
        /// local files are returned to their prior bytes.
        /// </summary>
        static Process Legacy(ProcessStartInfo start,string root,string driver,string global,string input,string forcedGlobal,string forcedInput) {
            string workingDirectory=Path.GetFullPath(start.WorkingDirectory),driverName=Path.GetFileNameWithoutExtension(start.FileName);string localGlobal=Child(root,Path.Combine(workingDirectory,"config",driverName+".ini")),localInput=Child(root,Path.Combine(workingDirectory,"config/games",driver+".ini"));
            Dictionary<string,byte[]> before=new Dictionary<string,byte[]>();
            Dictionary<string,Dictionary<string,string>> projections=new Dictionary<string,Dictionary<string,string>>();
            string version;
            foreach(bool game in new[]{false,true}){
                string localLegacy=game?localInput:localGlobal;
                // A null entry records that the file did not exist, so the restore step deletes it
                // instead of rewriting it.
                before[localLegacy]=File.Exists(localLegacy)?File.ReadAllBytes(localLegacy):null;
                Dictionary<string,string> lvalues=Read(localLegacy,game,true);
                // Local-only keys from the folder's own file are kept, and store values override
                // everything else except version.
                foreach(KeyValuePair<string,string> kv in Read(game?input:global,game))if(kv.Key!="version")lvalues[kv.Key]=kv.Value;
                if(game&&!lvalues.ContainsKey("version"))lvalues["version"]=Read(input,true).TryGetValue("version",out version)?version:"version 0x029744";
                // HardFX values 9 to 14 select layouts[value - 9], so 14 selects
                // crt_lola_1084s.fx. A value of 15 or more, a shader missing from the working
                // folder, or an executable that does not contain the shader path resets the value
                // to 0.
                if(!game){int hardFx=lvalues.TryGetValue("nviddx9hardfx",out version)?Number(version,0):0;string[] layouts={"crt_arcade_rgb.fx","crt_arcade_rgb_low.fx","crt_arcade_rgb_medium.fx","crt_lola_studio.fx","crt_lola_consumer.fx","crt_lola_1084s.fx"};if(hardFx>=9){string layout=hardFx<15?"support/shaders/"+layouts[hardFx-9]:null;if(layout==null||!File.Exists(Path.Combine(workingDirectory,layout))||!Encoding.ASCII.GetString(File.ReadAllBytes(start.FileName)).Contains(layout))lvalues["nviddx9hardfx"]="nVidDX9HardFX 0";}}
                foreach(string line in (game?forcedInput:forcedGlobal).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries)){string key=Key(line);if(key!=null)lvalues[key]=line;}
                // Keeps what was written, so the exit handler can tell which lines the player
                // changed during the session.
                projections[localLegacy]=new Dictionary<string,string>(lvalues);
                Atomic(localLegacy,Bytes(lvalues,game,true));
            }
            Action restore=delegate{foreach(KeyValuePair<string,byte[]> item in before)if(item.Value==null){if(File.Exists(item.Key))File.Delete(item.Key);}else Atomic(item.Key,item.Value);};
            // A failed launch puts the local files back before rethrowing.
            Process process;try{process=Process.Start(start);}catch{restore();throw;}
            process.EnableRaisingEvents=true;
            int finished=0;
            Action finish=delegate{
                // Exited and the HasExited check can both call this; the exchange lets only the
                // first call run.
                if(Interlocked.Exchange(ref finished,1)!=0)return;
                try{
                    bool lockTaken=false;object localLock=LocalGate;
                    try{
                    Monitor.Enter(localLock,ref lockTaken);
                    using(FileStream guard=Lock(root)){
                        foreach(bool game in new[]{false,true}){
                            string local=game?localInput:localGlobal,legacy=game?input:global;
                            Dictionary<string,string> after=Read(legacy,game),currentLocal=Read(local,game);
                            string[] forced=(game?forcedInput:forcedGlobal).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
                            // Forced session lines are never copied back into the store.
                            HashSet<string> owned=new HashSet<string>(forced.Select(Key));
                            if(game){
                                // Custom and afire entries that were projected but are gone from
                                // the local file are treated as deleted by the player and removed
                                // from the store.
                                Func<string,bool> retired=k=>(k.StartsWith("custom ")||k.StartsWith("afire "))&&!currentLocal.ContainsKey(k);
                                foreach(string key in projections[local].Keys.Where(retired).ToArray())after.Remove(key);
                            }
                            // Copies back only lines whose value differs from the projection, so
                            // store changes made by other sessions meanwhile are not overwritten
                            // with stale values.
                            foreach(KeyValuePair<string,string> kv in currentLocal){string previous;projections[local].TryGetValue(kv.Key,out previous);if(kv.Key!="version"&&!owned.Contains(kv.Key)&&kv.Value!=previous)after[kv.Key]=kv.Value;}
                            Atomic(legacy,Bytes(after,game));
                        }
                        restore();
                    }
                    }finally{if(lockTaken)Monitor.Exit(localLock);}
                }catch(Exception error){File.AppendAllText(Path.Combine(Store(root),"legacy-save-error.log"),error.ToString()+Environment.NewLine);}
            };
            // Subscribing before checking HasExited covers a process that exits before the handler
            // is attached.
            process.Exited+=delegate{finish();};if(process.HasExited)finish();return process;
        }
    }
}
