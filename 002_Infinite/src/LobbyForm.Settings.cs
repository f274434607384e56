/*
 * Handles the lobby's settings dialog, the hardware ROM export, background probing of lobby
 * players and the end of a replay recording. OpenSettings fills a SettingsCard from the lobby's
 * fields and waits on a TaskCompletionSource that the card's buttons or a dismissal complete. It
 * then writes the values back and either reconnects or refreshes presence. ExportHardware is
 * guarded by the shared hardwareExporting flag, which also gates the card's Export button.
 * ProbePlayers is rate-limited through nextProbe. FinishRecording detaches the active capture,
 * then keeps, deletes or reports its files.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace Infinite {
 /// <summary>The lobby panel with live presence and matchmaking.</summary>
 public sealed partial class LobbyForm : ChromeForm {
  async Task OpenSettings() {
   SettingsCard form = new SettingsCard(this);
   ConfigureAvatarSettings(form);
   form.NameBox.Text = username;
   // A saved region missing from the list leaves SelectedIndex at -1, so the first entry is chosen
   // instead.
   form.RegionBox.SelectedItem = region; if(form.RegionBox.SelectedIndex < 0) form.RegionBox.SelectedIndex = 0;
   foreach(var p in form.Here) p.Checked = matchPreferences.Contains(p.Text);
   foreach(var v in Variants()) form.AddGame(Wire.S(v, "id"), Wire.S(v, "name"), wantedGames.Contains(Wire.S(v, "id")));
   form.Sound.Checked = challengeSound; form.Volume.Value = soundVolume; form.Delay.Value = delay; form.AutoDelay.Checked = autoDelay; form.Replays.Checked = saveReplays;
   form.TestSound.Click += (s, e) => PreviewChallengeSound(form);
   form.Export.Enabled = prepared && !demo && !hardwareExporting;
   form.Export.Click += (s, e) => ShowHardwareMenu(form);
   // While a game or room exists, identity, delay and game choices are locked. This same snapshot
   // later decides whether wantedGames is replaced.
   bool busy = game != null || room != null;
   form.AutoDelay.Enabled = !busy; form.Delay.Enabled = !busy && !autoDelay;
   form.AutoDelay.CheckedChanged += (s, e) => SyncDelay(form, busy);
   form.NameBox.Enabled = form.RegionBox.Enabled = !busy; foreach(var g in form.Games.Values) g.Enabled = !busy;
   TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
   form.Cancel.Click += (s, e) => CancelSettings(done);
   form.Save.Click += (s, e) => SaveSettings(form, done);
   ShowModal(form, 560, 624, 0.6, true);
   // Subscribed after ShowModal so openModal is this card's modal. TrySetResult makes the first
   // completion win, so a dismissal after Save has no effect.
   openModal.Dismissed += delegate { done.TrySetResult(false); };
   // A false result leaves every setting untouched.
   if(!await done.Task) { CloseModal(); return; }
   string nextName = form.NameBox.Text.Trim(), nextRegion = Convert.ToString(form.RegionBox.SelectedItem);
   string[] games=form.Games.Where(g=>g.Value.Checked).Select(g=>g.Key).ToArray();
   CloseModal(); bool changedIdentity = nextName != username || nextRegion != region;
   // Snapshots for the rollback in the catch below.
   string[] oldPreferences = matchPreferences.ToArray(), oldGames = wantedGames.ToArray();
   matchPreferences.Clear(); foreach(var profile in form.Here) if(profile.Checked) matchPreferences.Add(profile.Text);
   if(!busy) { wantedGames.Clear(); foreach(var g in games) wantedGames.Add(g); }
   challengeSound = form.Sound.Checked; soundVolume = form.Volume.Value; delay = (int)form.Delay.Value; autoDelay = form.AutoDelay.Checked; saveReplays = form.Replays.Checked;
   // On any failure, only preferences and wanted games are restored before rethrowing. Sound,
   // delay, replay and identity values keep their new values.
   try {
    // A changed identity saves and reconnects (skipped in demo), then returns early, so the
    // presence request and RenderRoster below do not run.
    if(changedIdentity && !busy) { username = nextName; region = nextRegion; identityText = username + " · " + region; SyncAvatar(); Save();
     if(!demo) await Connect(); return; }
    else if(!busy && (api != null || demo)) { state = await Request("presence", HelloData(false)); ApplyState(state); }
    Save(); RenderRoster();
   } catch { matchPreferences.Clear(); foreach(var p in oldPreferences) matchPreferences.Add(p); wantedGames.Clear(); foreach(var g in oldGames) wantedGames.Add(g); throw; }
  }
  async Task ExportHardware(SettingsCard form, string selected) {
   // Re-entrancy guard; the finally clears it even on early returns.
   if(hardwareExporting) return; hardwareExporting = true;
   try {
    // Only a catalogue entry whose rom_sha256 equals this fixed digest is accepted. The same
    // digest is logged as program_sha256.
    var manifest = this.manifest == null ? null : Variants().FirstOrDefault(x => Wire.S(x,"rom_sha256")=="8e83b8a737bfe56aa54c0e0571b188531e760062e3281b7a87f327095fdbcbe2");
    if(manifest == null) throw new InvalidDataException("This client's ROM catalogue does not match its approved hardware exporter. Extract the complete matching client build, then try again.");
    string source = SafeChild(Wire.S(manifest,"path")), assets = SafeChild("hardware");
    if(!File.Exists(Path.Combine(assets, "export.json"))) throw new FileNotFoundException("Hardware export files are missing. Extract the complete client ZIP, then try again.");
    // A null answer means the user backed out; the finally still re-enables the buttons.
    bool? debugScreen = AskDebugScreen(); if(!debugScreen.HasValue) return;
    using(SaveFileDialog dialog = new SaveFileDialog()) {
     dialog.Title="Export ROMs"; dialog.Filter="ZIP archive (*.zip)|*.zip"; dialog.DefaultExt="zip"; dialog.AddExtension=true;
     // For example, "darksoft-split" gives "Infinite_Darksoft_Split.zip". Any unlisted format
     // falls back to "Raw_SIMMs".
     dialog.FileName = "Infinite_" + (selected=="darksoft"?"Darksoft_Merged_SIMMs":selected=="darksoft-split"?"Darksoft_Split":selected=="darksoft-custom"?"Darksoft_Custom_SH2":selected=="darksoft-custom-split"?"Darksoft_Custom_SH2_Split":selected=="mister"?"FPGA":"Raw_SIMMs") + ".zip";
     dialog.OverwritePrompt = false; dialog.RestoreDirectory = true;
     if(dialog.ShowDialog(this) != DialogResult.OK) return;
     // With OverwritePrompt off, an existing file or folder is rejected here rather than
     // overwritten.
     if(File.Exists(dialog.FileName) || Directory.Exists(dialog.FileName)) throw new IOException("That file already exists and has been kept. Choose a new ZIP filename and try again.");
     string target=Path.GetFullPath(dialog.FileName);
     // The buttons stay disabled while the export runs on a worker thread.
     form.Export.Enabled=form.Save.Enabled=form.Cancel.Enabled=false; form.Error.Text="Exporting…"; await Task.Run(()=>HardwareExport.Export(source,assets,target,selected,debugScreen.Value));
     // The card may have been closed during the await, so it is checked before being touched.
     if(!form.IsDisposed) form.Error.Text="Hardware ZIP saved."; Log("hardware_export", D("format", selected, "path", target, "program_sha256", "8e83b8a737bfe56aa54c0e0571b188531e760062e3281b7a87f327095fdbcbe2", "debug_screen", debugScreen.Value ? "on" : "off")); ShowHardwareResult(target, null);
    }
   } catch(Exception ex) {
    if(!form.IsDisposed) form.Error.Text="ROM export failed. See the message.";
    Log("hardware_export_error", D("format", selected, "message", ex.Message)); ShowHardwareResult(null, ex.Message);
   } finally { hardwareExporting = false; if(!form.IsDisposed) form.Export.Enabled = form.Save.Enabled=form.Cancel.Enabled=true; }
  }

  async Task ProbePlayers() {
   // Probing happens only while registered, idle in the lobby, and past the throttle time.
   if(demo || transport == null || !transport.Registered || room != null || game != null || DateTime.UtcNow < nextProbe) return;
   var selectedPlayer = SelectedPlayer();
   // probeSchedule chooses among available player ids, given the selected player and the roster
   // ping age. A null result means nobody to probe now.
   string target = probeSchedule.Next(players.Where(p => Wire.S(p,"state") == "available").Select(p => Wire.S(p,"id")), selectedPlayer == null ? "" : Wire.S(selectedPlayer,"id"), DateTime.UtcNow, transport.LobbyRosterPingAge);
   // Set before the request, so even a failed probe waits 1.5 seconds.
   nextProbe = DateTime.UtcNow.AddSeconds(1.5);
   if(target == null) return;
   // A 429 pushes the next probe 30 seconds out, a 409 is ignored, and any other status is
   // rethrown.
   try { var result = await Request("probe", D("target", target)); transport.SetLobbyProbes(Objects(result["probes"])); }
   catch(ApiException ex) { if(ex.StatusCode == 429) nextProbe = DateTime.UtcNow.AddSeconds(30); else if(ex.StatusCode != 409) throw; }
  }
  async Task FinishRecording(bool clean) {
   // The field is cleared first so a second call finds no capture.
   ReplayCapture capture = recording; recording = null; NoteDesyncLog();
   if(capture == null) { desyncNoted = false; return; }
   await capture.FinishAsync(clean); NoteDesync(capture, true); desyncNoted = false; await GameEnded(capture);
   if(temporaryCapture && capture.KeepsEvidence) {
    temporaryCapture = false;
    try { string saved=Path.Combine(profileDirectory,"logs","desync"); Directory.CreateDirectory(saved);
     // Moves the evidence into logs/desync. The last path is Partial with its final eight
     // characters removed.
     foreach(string source in new[]{capture.Metadata,capture.Journal,capture.Partial.Substring(0,capture.Partial.Length-8)}) if(File.Exists(source)) File.Move(source, Path.Combine(saved, Path.GetFileName(source))); }
    catch(Exception cleanupError) { Log("desync_keep_failed", D("error", cleanupError.Message)); }
   }
   else if(temporaryCapture) {
    temporaryCapture = false;
    // Each delete has its own try, so one locked file does not stop the rest.
    foreach(string leftover in new[]{capture.Metadata,capture.Journal,capture.Partial,capture.Partial.Substring(0,capture.Partial.Length-8)})
     try { if(File.Exists(leftover)) File.Delete(leftover); } catch {}
   }
   else { replayNotice = capture.Error ?? (capture.Frames > 0 ? "Replay saved locally." : "No replay frames were recorded."); if(capture.Error != null) Failure("Replay: " + capture.Error); }
  }
 }
}
