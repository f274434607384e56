/*
 * Builds the ROM-source and name dialogs, picks among the game variants listed in the manifest,
 * launches hidden "special" builds, and keeps the game's saved mode file in line with the active
 * variant. Variants are dictionaries from manifest["variants"]: Variants keeps the visible ones,
 * and ActiveVariant picks the one whose id equals variantID, which GameDriver, ActiveBuild,
 * GameFolder, the game-mode methods and HelloData all read. Before a launch, EnsureLaunchGameMode
 * and EnsureGameMode parse config/games/<driver>.fs with SavedGameMode and overwrite it from the
 * variant's bundled profile when the modes differ. LobbyFailure decides whether a lobby error ends
 * the session or only shows a reconnecting status while a game runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// Builds the setup dialog but does not show it; the caller's choose callback receives ""
        /// for "pick a file", "folder" for "pick a folder", or null for "Not now". Passing a
        /// non-empty problem switches the heading and adds the examined folder and the problem
        /// lines.
        /// </summary>
        public static Form BuildRomSourceDialog(Func<string, int, int, Form> dialog, string folder, string problem, Action<string> choose)
        {
            int y = 20;
            var failure = !String.IsNullOrEmpty(problem);
            var f = dialog("Infinite setup", 560, 100);
            var controls = new System.Collections.Generic.List<Control>();
            // Each label is placed at the running y, which then advances by 24 plus its spacing,
            // plus the height of the lines a longer text wraps onto. Later controls and the final
            // height depend on this order.
            Func<string, Font, Color, int, Label> text = delegate(string value, Font font, Color color, int spacing)
            {
                // Extra height from wrapping is the wrapped height at 512 px width minus the
                // single-line height; for example, a text that wraps to two 20 px lines gives 40 -
                // 20 = 20, which both enlarges the label and pushes y down.
                int wrapped = Math.Max(0, TextRenderer.MeasureText(value, font, new Size(512, 0), TextFormatFlags.WordBreak).Height - TextRenderer.MeasureText(value, font).Height);
                var label = new Label { Text = value, Font = font, ForeColor = color, Location = new Point(24, y), Size = new Size(512, 28 + wrapped), BackColor = Theme.Card, AutoEllipsis = true };
                controls.Add(label); y += 24 + spacing + wrapped; return label;
            };
            text(failure ? "These ROMs can’t be used" : "Find your 3rd Strike and 2nd Impact ROMs", Theme.UI(18f, System.Drawing.FontStyle.Bold), Theme.Ink, 10);
            if (failure)
            {
                if (!String.IsNullOrEmpty(folder)) text(folder, Theme.UI(12f), Theme.Muted, 8);
                // Each non-blank line of the problem text becomes its own red label, so a
                // multi-line problem stacks downward through the running y.
                foreach (var line in problem.Split('\n')) if (line.Trim() != "") text(line.Trim(), Theme.UI(13f), Theme.Error, 6);
                y += 6;
            }
            text(failure ? "Choose original, unmodified copies of sfiii3.zip and sfiii3nr1.zip (3rd Strike) and sfiii2.zip (2nd Impact), together in one folder. Your files are only read, never changed." : "Infinite 1.1 is made on your PC from your own original, unmodified sfiii3.zip and sfiii3nr1.zip (3rd Strike) and sfiii2.zip (2nd Impact), together in one folder. The ones in a Fightcade folder (emulator, fbneo, ROMs) work: download 2nd Impact in Fightcade first if you have not. Your files are only read, never changed.", Theme.UI(13f), Theme.Ink2, 18);
            var choose_file = new FlatButton("Choose ROM files…", ButtonKind.Accent) { Surface = Theme.Card }; choose_file.Size = new Size(FlatButton.Fit(choose_file.Text, choose_file.Font, 18), 36); choose_file.Location = new Point(24, y);
            var browse = new FlatButton("Choose a folder…", ButtonKind.Outline) { Surface = Theme.Card }; browse.Size = new Size(FlatButton.Fit(browse.Text, browse.Font, 18), 36); browse.Location = new Point(choose_file.Right + 10, y);
            // "Not now" is right-aligned: its x is 560 - 24 - width, matching the 24 px left
            // margin.
            var cancel = new FlatButton("Not now", ButtonKind.Ghost) { Surface = Theme.Card }; cancel.Size = new Size(FlatButton.Fit(cancel.Text, cancel.Font, 14), 36); cancel.Location = new Point(560 - 24 - cancel.Width, y);
            // Only the two choose buttons set DialogResult.OK; "Not now" reports null without it,
            // so RomSourceDialog treats that case as no choice.
            choose_file.Click += delegate { choose(""); f.DialogResult = DialogResult.OK; };
            browse.Click += delegate { choose("folder"); f.DialogResult = DialogResult.OK; };
            cancel.Click += delegate { choose(null); };
            controls.AddRange(new Control[] { choose_file, browse, cancel });
            // The final height is the running y plus the 36 px button row plus a 24 px bottom
            // margin.
            f.Controls.AddRange(controls.ToArray()); f.ClientSize = new Size(560, y + 36 + 24); f.AcceptButton = choose_file; f.CancelButton = cancel;
            return f;
        }

        /// <summary>
        /// Returns the folder holding the picked file, or the folder above it when the file sits in
        /// a folder named "ROMs" whose parent has config/fcadefbneo.ini. For example,
        /// C:\X\ROMs\sfiii3.zip gives C:\X when C:\X\config\fcadefbneo.ini exists, and C:\X\ROMs
        /// otherwise.
        /// </summary>
        static string RomFolder(string file)
        {
            var parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file));
            try
            {
                var above = System.IO.Directory.GetParent(parent);
                if (above != null && System.IO.Path.GetFileName(parent).Equals("ROMs", StringComparison.OrdinalIgnoreCase) &&
                    System.IO.File.Exists(System.IO.Path.Combine(above.FullName, "config", "fcadefbneo.ini"))) { return above.FullName; }
            }
            catch { }
            return parent;
        }

        private string RomSourceDialog(string examined, string problem)
        {
            // Set by the dialog's callback; it stays null if the dialog closes without a button
            // choice.
            string picked = null;
            if (!String.IsNullOrEmpty(problem)) Log("setup", D("status", "needs_source", "folder", examined, "problem", problem));
            using (var f = BuildRomSourceDialog(Dialog, examined, problem, delegate(string path) { picked = path; }))
                if (f.ShowDialog(this) != DialogResult.OK) return null;
            // "folder" picks the folder itself; "" picks one of the ROM files, whose folder (RomFolder) is the source.
            if (picked == "folder") using (var pick = new FolderBrowserDialog()) return pick.ShowDialog(this) == DialogResult.OK ? pick.SelectedPath : null;
            // The filter lists the ROM names, but any .zip is accepted; only its folder is
            // returned.
            using (var pick = new OpenFileDialog { Filter = "sfiii3.zip, sfiii3nr1.zip|*.zip" }) return pick.ShowDialog(this) == DialogResult.OK ? RomFolder(pick.FileName) : null;
        }

        private bool NameDialog()
        {
            using (var f = Dialog("Welcome to Infinite", 380, 232))
            {
                var t = new Label { Text = "Choose your name", Font = Theme.UI(18f, System.Drawing.FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 18), Size = new Size(330, 28), BackColor = Theme.Card };
                var sub = new Label { Text = "Shown to other players in the lobby.", Font = Theme.UI(13f), ForeColor = Theme.Muted, Location = new Point(24, 48), Size = new Size(330, 22), BackColor = Theme.Card };
                var field = new TextField("Display name", 24) { Location = new Point(24, 78), Size = new Size(332, 38), BackColor = Theme.Card }; field.Box.Text = username;
                var regions = new DarkCombo { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 128), Size = new Size(332, 30), BackColor = Theme.Input, ForeColor = Theme.Ink, Font = Theme.UI(13f) };
                regions.Items.AddRange(new object[] { "Unspecified", "Europe", "US West", "US East", "Canada", "Latin America", "Asia", "Oceania", "Other" }); regions.SelectedItem = region; if (regions.SelectedIndex < 0) regions.SelectedIndex = 0;
                var go = new FlatButton("Enter lobby", ButtonKind.Accent) { Location = new Point(226, 178), Size = new Size(130, 34), Surface = Theme.Card };
                // The dialog closes only when the trimmed name is not empty; otherwise pressing
                // the button does nothing and the dialog stays open.
                go.Click += delegate { if (field.Box.Text.Trim().Length > 0) { username = field.Box.Text.Trim(); region = Convert.ToString(regions.SelectedItem); identityText = username + "  ·  " + region; f.DialogResult = DialogResult.OK; } };
                f.Controls.AddRange(new Control[] { t, sub, field, regions, go }); f.AcceptButton = go;
                // SyncAvatar runs whether or not the user confirmed.
                var ok = f.ShowDialog(this) == DialogResult.OK; SyncAvatar(); return ok;
            }
        }
        /// <summary>
        /// True only for a local HTTP lobby, not in host mode, whose url points at a loopback
        /// address.
        /// </summary>
        bool LoopbackTest() { return localHTTP && !hostMode && new Uri(url).IsLoopback; }

        void DropTransport()
        {
            // The fields are cleared before the old objects are released, so nothing reads a
            // disposed transport or a mapping that is being removed.
            var old = transport; transport = null; if (old != null) old.Dispose();
            var remove_mapping = mapping; mapping = null;
            // Mapping removal runs on a background task with all errors swallowed, so the caller
            // neither waits for it nor sees it fail.
            if (remove_mapping != null) System.Threading.Tasks.Task.Run(delegate { try { InfiniteNet.RouterSetup.Remove(remove_mapping); } catch {} });
        }

        System.Collections.Generic.Dictionary<string, object>[] AllVariants()
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<System.Collections.Generic.Dictionary<string, object>>((System.Collections.IEnumerable)manifest["variants"]));
        }

        System.Collections.Generic.Dictionary<string, object>[] Variants()
        {
            // Hidden variants are always excluded; optional ones appear only when their id is in
            // optionalGames.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(AllVariants(), v => !Flag(v, "hidden") && (!Flag(v, "optional") || optionalGames.Contains(Wire.S(v, "id")))));
        }

        System.Collections.Generic.Dictionary<string, object>[] SpecialVariants()
        {
            // Returns only hidden variants, or an empty array when no manifest is loaded.
            if (manifest != null) return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(AllVariants(), v => Flag(v, "hidden")));
            return new System.Collections.Generic.Dictionary<string, object>[0];
        }

        void StartSpecial(System.Collections.Generic.Dictionary<string, object> special)
        {
            if (demo) { status.Text = "Preview only: no game will launch."; return; }
            // Requires a prepared client with no session in progress.
            if (!prepared || !Free()) throw new InvalidOperationException("Finish your current session first.");
            var folder = SafeChild(Wire.S(special, "path"));
            var target = System.IO.Path.Combine(folder, "fcadefbneo.exe");
            if (!System.IO.File.Exists(target)) throw new System.IO.FileNotFoundException(Wire.S(special, "name") + " is not installed. Extract the full client ZIP again.", target);
            // When launchOverride is set, the running-process check is skipped. MainModule can
            // throw Win32Exception for processes that cannot be inspected; those are ignored, so
            // only a readable path match blocks the launch.
            foreach (var running in launchOverride == null ? System.Diagnostics.Process.GetProcessesByName("fcadefbneo") : new System.Diagnostics.Process[0])
                try { if (String.Equals(running.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This copy of Infinite is already running."); }
                catch (System.ComponentModel.Win32Exception) {}
            var arguments = Wire.S(special, "local_args");
            // Arguments fall back from local_args to the variant's driver, then to "sfiii3nr1".
            if (arguments == "") arguments = Wire.S(special, "driver") == "" ? "sfiii3nr1" : Wire.S(special, "driver");
            // With an override, the arguments go to it and no process is started or tracked.
            if (launchOverride != null) { launchOverride(arguments); return; }
            Log("launch", D("mode", "special", "game", Wire.S(special, "id"), "arguments", arguments, "build", Wire.S(special, "build")));
            var start = new System.Diagnostics.ProcessStartInfo(target, arguments) { WorkingDirectory = folder, UseShellExecute = false, WindowStyle = testMode ? System.Diagnostics.ProcessWindowStyle.Hidden : System.Diagnostics.ProcessWindowStyle.Normal };
            if (testMode && nativeLaunchProbe != null) nativeLaunchProbe(start);
            game = System.Diagnostics.Process.Start(start);
            // The launched game is treated as offline play: local play is disabled and the timer
            // is started.
            offlineGame = true; localPlay.Enabled = false; SyncVariantPicker(); timer.Start(); launchBar.Show(Wire.S(special, "name"), "opening the game window");
        }

        string GameDriver()
        { var d = Wire.S(ActiveVariant(), "driver"); return d == "" ? "sfiii3nr1" : d; }
        /// <summary>
        /// Single throws unless exactly one visible variant has the id variantID, so a hidden or
        /// optional-but-unselected id fails here.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> ActiveVariant()
        { return System.Linq.Enumerable.Single(Variants(), v => Wire.S(v, "id") == variantID); }
        string ActiveBuild() { return Wire.S(ActiveVariant(), "build"); }
        string GameFolder() { var path = Wire.S(ActiveVariant(), "path"); return SafeChild(path); }
        string TrainingFolder(System.Collections.Generic.Dictionary<string, object> variant) { return Wire.S(variant, "id") == "thirdstrike_original" ? "training_original" : "training"; }
        /// <summary>
        /// Training needs the variant's "training" flag, and for thirdstrike_original also a
        /// matching rom_sha256. The training script must exist in that variant's training folder,
        /// which is skipped in demo mode.
        /// </summary>
        bool VariantTrainingSupported(System.Collections.Generic.Dictionary<string, object> variant)
        { return Flag(variant, "training") && (Wire.S(variant, "id") != "thirdstrike_original" || Wire.S(variant, "rom_sha256") == "35ac2d569893926599b0f68d772e98f412573fb76b305ba3ed910f6136dd2de0") && (demo || System.IO.File.Exists(SafeChild(TrainingFolder(variant) + "/3rd_training.lua"))); }
        bool TrainingSupported()
        { return manifest != null && System.Linq.Enumerable.Any(Variants(), v => Wire.S(v, "id") == localVariantID && VariantTrainingSupported(v)); }

        /// <summary>
        /// Returns the stored mode (0 to 3) from a saved .fs file, or -1 for anything that does not
        /// parse. The data must be 80 to 65536 bytes and start with the 8-byte ASCII tag "FB1 FS1
        /// ". Two layouts are accepted, chosen by the value at offset 76.
        /// </summary>
        static int SavedGameMode(byte[] nvram)
        {
            try
            {
                if (nvram == null || nvram.Length < 80 || nvram.Length > 65536 ||
                    System.Text.Encoding.ASCII.GetString(nvram, 0, 8) != "FB1 FS1 ") return -1;
                if (BitConverter.ToUInt32(nvram, 76) == 0xA55A0000U) {
                    if (nvram.Length < 96) return -1;
                    var raw = BitConverter.ToInt32(nvram, 24);
                    // In the first layout, the int at offset 24 must be 532, so the total length
                    // must be 76 + 532 = 608 to 611 bytes.
                    if (raw != 532 || nvram.Length < 76 + raw || nvram.Length > 76 + raw + 3) return -1;
                    var crc = 0xC0FFEEU;
                    // A checksum of the text "EEPROM RAM" is computed from a fixed seed and must
                    // equal the value stored at offset 92.
                    foreach (var c in "EEPROM RAM") crc = (uint)(crc ^ c) + ((crc << 26) + (crc >> 6));
                    if (BitConverter.ToUInt32(nvram, 84) != 0xA55A0001U || BitConverter.ToInt32(nvram, 88) != 512 ||
                        BitConverter.ToUInt32(nvram, 92) != crc) return -1;
                    // The mode byte is stored twice, at 133 and 181; both copies must agree and be
                    // at most 3.
                    return nvram[133] != nvram[181] || nvram[133] > 3 ? -1 : nvram[133];
                }
                if (nvram[76] != 120) return -1;
                // The second layout is a deflate stream starting at offset 78, used only when byte
                // 76 is 120.
                using (var compressed = new System.IO.MemoryStream(nvram, 78, nvram.Length - 78))
                using (var inflate = new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionMode.Decompress)) {
                // The buffer is one byte larger than expected, so a stream longer than 1024 bytes
                // fills 1025 bytes and is rejected below rather than silently truncated.
                var inflated = new byte[1025]; var read = 0; while (read < inflated.Length) { var n = inflate.Read(inflated, read, inflated.Length - read); if (n <= 0) break; read += n; }
                // As in the first layout, the mode byte appears twice, here at offsets 37 and 85
                // of the inflated data.
                return read != 1024 || inflated[37] != inflated[85] || inflated[37] > 3 ? -1 : inflated[37]; }
            }
            catch (System.IO.InvalidDataException) { return -1; }
            catch (System.IO.IOException) { return -1; }
        }

        void EnsureLaunchGameMode(string gameFolder, bool offline, bool trainingMode, bool trialsMode)
        {
            var variant = ActiveVariant();
            // For plain offline play, not training or trials, of a variant whose base mode is
            // SavageStrikeBaseMode, an existing file already holding SavageStrikeMode is kept
            // instead of being reset to the variant's mode.
            if (offline && !trainingMode && !trialsMode && Wire.S(variant, "nvram") != "" && Convert.ToInt32(variant["mode"]) == SavageStrikeBaseMode) {
                var path = System.IO.Path.Combine(gameFolder, "config", "games", GameDriver() + ".fs"); byte[] current = null;
                // A missing, oversized or unreadable file leaves current null, which SavedGameMode
                // turns into -1.
                try { if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length <= 65536L) current = System.IO.File.ReadAllBytes(path); }
                catch (System.IO.IOException) {}
                if (SavedGameMode(current) == SavageStrikeMode) { Log("game_mode", D("game", variantID, "mode", SavageStrikeMode, "kept", true)); return; }
            }
            EnsureGameMode(gameFolder);
        }

        void EnsureGameMode(string gameFolder)
        {
            var variant = ActiveVariant(); var nvram = Wire.S(variant, "nvram"); if (nvram == "") return;
            var expected = Convert.ToInt32(variant["mode"]); var profilePath = SafeChild(nvram);
            // A bundled profile over 64 KiB becomes null, so it fails the check below like a
            // corrupt one.
            var profile = new System.IO.FileInfo(profilePath).Length <= 65536L ? System.IO.File.ReadAllBytes(profilePath) : null;
            // The bundled profile must itself decode to the variant's expected mode before it is
            // allowed to overwrite anything.
            if (SavedGameMode(profile) != expected) throw new System.IO.IOException("This build's game mode profile is invalid. Extract the full client ZIP again.");
            var path = System.IO.Path.Combine(gameFolder, "config", "games", GameDriver() + ".fs");
            byte[] current = null;
            try { if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length <= 65536L) current = System.IO.File.ReadAllBytes(path); }
            catch (System.IO.IOException) {}
            // A file that already holds the expected mode is left untouched.
            if (SavedGameMode(current) == expected) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The validated bundled profile replaces the game's .fs file through
            // NativeCrewRuntime.Atomic.
            NativeCrewRuntime.Atomic(path, profile);
            Log("game_mode", D("game", variantID, "mode", expected, "restored", true));
        }

        private System.Collections.Generic.Dictionary<string, object> HelloData(bool playing)
        { return D("protocol", 4, "name", username, "region", region, "build", ActiveBuild(), "client_key", clientKey, "playing", playing,
            "games", System.Linq.Enumerable.ToDictionary(Variants(), v => Wire.S(v, "id"), v => Wire.S(v, "build")),
            "wants", System.Linq.Enumerable.ToArray(wantedGames), "preferences", System.Linq.Enumerable.ToArray(matchPreferences),
            "availability", availability, "account", HasAccountCredential()); }

        void LobbyFailure(Exception error)
        {
            // Errors arriving while the form is closing are ignored.
            if (closing) return;
            // A 403 or 426 status drops the API client and ends the session regardless of whether
            // a game is running.
            var api = error as ApiException; if (api != null && (api.StatusCode == 403 || api.StatusCode == 426))
            { this.api = null; Failure(error.Message); return; }
            // A message is logged only when it differs from the last one, so repeated identical
            // errors are not logged again.
            if (error.Message != lastLobbyError) { Log("lobby_connection", D("message", error.Message, "during_game", game != null)); lastLobbyError = error.Message; }
            // While a game runs, a lobby error only shows a reconnecting status and the session
            // continues.
            if (game != null) { status.Text = viewing != null ? "Lobby reconnecting; the spectator view may pause." : "Lobby reconnecting; your direct match continues."; status.ForeColor = Color.Salmon; return; }
            Failure(error.Message); return;
        }

        void ApplyState(System.Collections.Generic.Dictionary<string, object> next)
        {
            ApplyLobbyState(next);
        }

    }
}
