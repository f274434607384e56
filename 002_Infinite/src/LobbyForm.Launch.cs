/*
 * Starts the emulator process for local, network, training and trials play, and holds the lobby's
 * preference loading, catalogue validation, trials menus, closing prompts and small UI and JSON
 * helpers. StartGame takes its arguments from the active variant's local_args; the network and
 * trials branches replace that list, and training adds a script path to it. Options for the
 * emulator reach it through environment variables on the start info. LocalPlay, TrainingPlay and
 * TrialsPlay await PlayPermit before calling StartGame, and TrainingPlay sets variantID first
 * because StartGame reads it. Bundled paths go through SafeChild, which keeps them inside the
 * build folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Infinite {
public sealed partial class LobbyForm : ChromeForm {
  /// <summary>
  /// Mode rules are enforced by throwing: training and trials need offline, and trials cannot be
  /// combined with training. In demo mode it only sets the status text and returns, so none of the
  /// checks below run.
  /// </summary>
  void StartGame(bool offline, bool trainingMode = false, bool trialsMode = false) {
    if (demo) { status.Text = "Preview only — no game will launch."; return; }
    if (game != null && !game.HasExited) throw new Exception("Your game is already running.");
    string dir = GameFolder(), emulator = Path.Combine(dir, "fcadefbneo.exe");
    // The scan is skipped when launchOverride is set. Reading MainModule can raise Win32Exception
    // for processes this one cannot inspect, and those are skipped. The InvalidOperationException
    // thrown on a path match is not caught here, so it aborts the launch.
    foreach (Process p in launchOverride == null ? Process.GetProcessesByName("fcadefbneo") : new Process[0]) try { if (string.Equals(p.MainModule.FileName, emulator, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This copy of Infinite is already running."); } catch(System.ComponentModel.Win32Exception) {}
    string arguments = Wire.S(ActiveVariant(),"local_args");
    // Used when the variant has no local_args; the network and trials branches below discard this
    // value.
    if (arguments == "") arguments = "sfiii3nr1 savestates/entry.fs";
    if (!offline) {
      if (!transport.FrameDelayReady) throw new InvalidOperationException("Both players must confirm input delay before starting.");
      int d = transport.LocalFrameDelay, emuPort;
      // Binding to port 0 on loopback makes the OS choose a free port. The socket is disposed as
      // soon as the number is read, which leaves the port free for the emulator to bind.
      using (UdpClient claim = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) emuPort = ((IPEndPoint)claim.Client.LocalEndPoint).Port;
      transport.AttachEmulator(emuPort);
      arguments = "quark:direct," + GameDriver() + "," + emuPort + ",127.0.0.1," + transport.LocalPort + "," + Convert.ToInt32(room["side"]) + "," + d + ",0";
    }
    if (trainingMode) {
      if (!offline) throw new InvalidOperationException("Training is local only.");
      if (!VariantTrainingSupported(ActiveVariant())) throw new InvalidOperationException("Training is unavailable for this game. Repair this installation if its script is missing.");
      string trainingFolder = TrainingFolder(ActiveVariant());
      string lua = SafeChild(trainingFolder+"/3rd_training.lua");
      Directory.CreateDirectory(SafeChild(trainingFolder+"/saved/recordings"));
      // The trailing separator makes the Uri treat dir as a folder. The script path then comes out
      // relative to it with forward slashes, e.g. dir C:\G and script C:\G\t\3rd_training.lua give
      // "t/3rd_training.lua".
      string relative = new Uri(dir.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar).MakeRelativeUri(new Uri(lua)).ToString();
      arguments = arguments + " " + relative;
    }
    if (trialsMode) {
      if (!offline || trainingMode) throw new InvalidOperationException("Trials are local only.");
      bool originalSet=variantID=="thirdstrike_original";
      // recordingTrialLaunch is set by the trials menu from the saved trials record, and it
      // switches to the recorder entry script.
      string script=SafeChild(recordingTrialLaunch ? "trials/record_entry.lua"
        : originalSet ? "trials_original/entry.lua" : "trials/entry.lua");
      string seed=SafeChild(originalSet ? "config/trials_original/bundled/9999999.fs"
        : "trials/data/basics.fs");
      if (!File.Exists(script) || !File.Exists(seed)) throw new FileNotFoundException("The bundled trials are missing. Repair this installation.");
      Directory.CreateDirectory(SafeChild(originalSet ? "config/trials_original/states" : "config/trials/recordings"));
      // Trials replace the whole argument list with the driver, then the quoted absolute state
      // file and script from SafeChild.
      arguments = GameDriver() + " " + Quote(seed) + " " + Quote(script);
    }
    // With an override, only the argument string is handed over. Game mode setup, logging,
    // environment variables and process start are all skipped.
    if (launchOverride != null) { launchOverride(arguments); return; }
    EnsureLaunchGameMode(dir, offline, trainingMode, trialsMode);
    Log("launch", D("mode", trialsMode ? "trials" : trainingMode ? "training" : offline ? "local" : "network",
      "arguments", arguments, "build", ActiveBuild()));
    // UseShellExecute must be false for the EnvironmentVariables set below to reach the emulator.
    ProcessStartInfo info = new ProcessStartInfo(emulator, arguments) {
      WorkingDirectory = dir, UseShellExecute = false, WindowStyle=testMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal };
    if (recordingTrialLaunch) info.EnvironmentVariables["INFINITE_TRIAL_RECORDER"]="1";
    if (!offline) StartCrewRuntime(info);
    if (!offline) StartRoomHud(info);
    // Capture needs network play, the variant's replays flag, and either the user's saveReplays or
    // the room's watch_allowed. When the room allows watching but saveReplays is off, the capture
    // goes to the profile cache instead of ReplayDirectory.
    if (!offline && (saveReplays || Flag(room,"watch_allowed")) && Flag(ActiveVariant(),"replays")) {
      try {
        temporaryCapture=!saveReplays;
        recording=new ReplayCapture(temporaryCapture ? Path.Combine(profileDirectory,"cache","recording") : ReplayDirectory,
          D("game", variantID, "build", ActiveBuild(), "players", username+" / "+Wire.S(room,"peer_name"), "side", Convert.ToInt32(room["side"])),
          null, nativeCrew==null ? null : nativeCrew.EpochPath(0,"journal"));
        info.EnvironmentVariables["INFINITE_RECORD_PATH"]=recording.Journal;
      } catch(Exception recordFailure) { recording=null; Failure("Replay recording unavailable: "+recordFailure.Message); }
    }
    if (!offline && sublobby != null && recording != null) info.EnvironmentVariables["INFINITE_MATCH_SIGNALS"] = "1";
    if (!offline && recording != null) info.EnvironmentVariables["INFINITE_DESYNC_EVENTS"] = "1";
    if (!offline) try {
      string logs = Path.Combine(profileDirectory, "logs", "desync");
      Directory.CreateDirectory(logs);
      // The log is named by UTC time to the second. If the folder cannot be created, desyncLog is
      // left null and the launch goes on without it.
      desyncLog = Path.Combine(logs, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-bridge.log");
      info.EnvironmentVariables["INFINITE_DESYNC_LOG"] = desyncLog;
    } catch { desyncLog = null; }
    if (!offline && rankedSet != null) {
      if (recording == null) throw new InvalidOperationException("Ranked requires the native recorder.");
      info.EnvironmentVariables["INFINITE_MATCH_SIGNALS"]="1";
      info.EnvironmentVariables["INFINITE_RANKED_SIGNALS"]="1";
    }
    if (testMode && nativeLaunchProbe != null) nativeLaunchProbe(info);
    // If the start throws, the recording is detached and finished with false before rethrowing, so
    // a failed launch leaves no live capture. FinishAsync is not awaited.
    try { game = EmulatorSettings.Start(info, folder, manifest, GameDriver(), !offline, testMode); }
    catch { var r=recording; recording=null; if (r != null) r.FinishAsync(false); throw; }
    // Only reached after a successful start, so local play stays enabled after any exception
    // above.
    offlineGame = offline; localPlay.Enabled = false; SyncVariantPicker();
  }
  /// <summary>
  /// Shows a modal picker with one card per variant that is not local_only and has a training
  /// folder, then starts offline training for the chosen id.
  /// </summary>
  async Task TrainingPlay() {
    if (!await PlayPermit()) return;
    string chosen="";
    using (Form form=new Form(){Text="TRAINING MODE", BackColor=Color.FromArgb(206,213,214),
      ForeColor=ink, Font=new Font("Segoe UI",10), FormBorderStyle=FormBorderStyle.FixedDialog,
      StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,ShowIcon=false,
      ShowInTaskbar=false,Padding=new Padding(14),ClientSize=new Size(360,0)}) {
      FlowLayoutPanel column=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,
        WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,BackColor=Color.Transparent,
        ForeColor=ink,Width=332};
      Label title=TextLabel("TRAINING MODE",17); title.Font=new Font("Segoe UI",17,FontStyle.Bold);
      column.Controls.Add(title); column.Controls.Add(TextLabel("Choose a game with training scripts.",9,Color.FromArgb(79,94,98)));
      Action<string,string,string> choose=(label,id,trainingFolder)=>{
        Panel card=new Panel{Width=320,Height=54,Margin=new Padding(0,10,0,0),BackColor=Color.FromArgb(225,230,231),
          Cursor=Cursors.Hand,Padding=new Padding(10)};
        // chosen is captured by the closure. Setting DialogResult on a modal form closes it and
        // makes ShowDialog return OK.
        Action open=()=>{ chosen=id; form.DialogResult=DialogResult.OK; };
        Label text=TextLabel(label,12,ink); card.Controls.Add(text); card.Click+=(_,__)=>open();
        card.MouseEnter+=(_,__)=>card.BackColor=Color.FromArgb(238,241,241);
        card.MouseLeave+=(_,__)=>card.BackColor=Color.FromArgb(225,230,231);
        // Clicks on the label also choose the card, because the label sits on top of the card.
        foreach (Control c in new Control[]{card,text}) c.Click+=(_,__)=>open();
        column.Controls.Add(card);
      };
      List<Dictionary<string,object>> trainingVariants=System.Linq.Enumerable.ToList(
        System.Linq.Enumerable.Where(Variants(), v=>Flag(v,"local_only")==false && TrainingFolder(v)!=""));
      foreach (Dictionary<string,object> v in trainingVariants) {
        string id=Wire.S(v,"id"), label=Wire.S(v,"name");
        choose(label,id,TrainingFolder(v));
      }
      Panel cancel=new Panel{Width=320,Height=54,Margin=new Padding(0,10,0,0),BackColor=Color.FromArgb(225,230,231),
        Cursor=Cursors.Hand,Padding=new Padding(10)};
      Label cancelText=TextLabel("CANCEL",12,Color.FromArgb(79,94,98)); cancel.Controls.Add(cancelText);
      cancel.Click+=(_,__)=>form.DialogResult=DialogResult.Cancel;
      cancelText.Click+=(_,__)=>form.DialogResult=DialogResult.Cancel;
      column.Controls.Add(cancel); form.Controls.Add(column);
      // Cancel, or closing the dialog, returns without changing variantID.
      if (form.ShowDialog(this)!=DialogResult.OK) return;
      variantID=chosen;
      StartGame(true,true);
    }
  }
  /// <summary>
  /// Needs a manifest "trials" entry, a variant whose id equals trials_game, and the bundled entry
  /// script. SafeChild can throw IOException instead of returning false.
  /// </summary>
  bool InfiniteTrialsSupported() {
    return manifest!=null && Wire.S(manifest,"trials")!="" && Variants().Any(v=>Wire.S(v,"id")==
      Wire.S(manifest,"trials_game")) && File.Exists(SafeChild("trials/entry.lua"));
  }
  /// <summary>
  /// Needs the exact manifest trials_original tag, a thirdstrike_original variant with this exact
  /// ROM hash, and all three bundled files.
  /// </summary>
  bool OriginalTrialsSupported() {
    return manifest!=null && Wire.S(manifest,"trials_original")=="sample_maker42_20220613" &&
      Variants().Any(v=>Wire.S(v,"id")=="thirdstrike_original" &&
        Wire.S(v,"rom_sha256")=="35ac2d569893926599b0f68d772e98f412573fb76b305ba3ed910f6136dd2de0") &&
      File.Exists(SafeChild("trials_original/entry.lua")) &&
      File.Exists(SafeChild("trials_original/states.zip")) &&
      File.Exists(SafeChild("trials_original/states.json"));
  }
  bool TrialsSupported() { return InfiniteTrialsSupported() || OriginalTrialsSupported(); }
  /// <summary>
  /// Adds each trials entry only when its support check passes, so the menu can end up empty.
  /// </summary>
  MenuPanel BuildTrialsMenu() {
    MenuPanel trialPanel=new MenuPanel{MenuWidth=360};
    if (InfiniteTrialsSupported()) trialPanel.Add("SUPER SF3 · INFINITE TRIALS",async delegate {
      if (!await PlayPermit()) return;
      // A non-null sublobby makes OnClosing show its leave prompt. StartGame's match-signal flag
      // is not set here, because trials run offline.
      sublobby=D("setup",D("source","basics"));
      variantID=Wire.S(manifest,"trials_game");
      string record=Path.Combine(profileDirectory,"records","trials.json");
      recordingTrialLaunch=false;
      try {
        // The record is read only when it is 256 KiB (262144 bytes) or less. If attempted is true,
        // the recorder script is used. A read failure is logged and the launch goes on in normal
        // mode.
        if (File.Exists(record) && new FileInfo(record).Length<=262144 &&
          Flag(ReadJson(record),"attempted")) recordingTrialLaunch=true;
      } catch(Exception recordFailure) { Log("trial.record.read",D("error",recordFailure.Message)); }
      // The suite is started without awaiting it, and an already completed task is returned, so
      // the fade does not wait for the suite.
      FadeInto(TrialsStatusPanel(),delegate{StartVanillaTrialSuiteAsync();return Task.FromResult(0);});
    },true);
    if (OriginalTrialsSupported()) trialPanel.Add("3RD STRIKE ORIGINAL · SAMPLE_MAKER42",
      delegate { StartOriginalTrialSuiteAsync(); },true);
    trialPanel.Finish(); return trialPanel;
  }
  async Task TrialsPlay() {
    if (!await PlayPermit()) return;
    StartGame(true, false, true);
  }
  async Task LocalPlay() {
    if (!await PlayPermit()) return;
    StartGame(true);
  }
  /// <summary>
  /// Saves the current emulator.ini text before editing. If the edit returns false and the crew
  /// profile is persistent, the file is restored, or deleted if it did not exist before. After a
  /// successful save during pairing, the user is sent back to the pairing panel.
  /// </summary>
  async Task Settings() {
    string settingsPath=Path.Combine(profileDirectory,"emulator.ini");
    string settingsBackup=File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;
    if (EmulatorSettings.Edit(folder, nativeCrew == null ? null : nativeCrew.Persistent)) {
      if (transport != null && Wire.S(transport.Hello, "status") == "pairing" &&
          MessageBox.Show(this, "Pair again so the game uses these input bindings.",
          "Emulator settings saved", MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK) {
        await FadeInto(PairingPanel());
      } else MessageBox.Show(this, "Emulator and game-control settings have been saved.",
        "Settings saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
    } else if (nativeCrew != null && nativeCrew.Persistent) {
      if (settingsBackup == null) File.Delete(settingsPath);
      else File.WriteAllText(settingsPath, settingsBackup);
    }
  }
  /// <summary>
  /// The handler is async void, so e.Cancel has to be set before the first await to keep the form
  /// open. It returns early without cancelling when there is no running game and no sub-lobby.
  /// </summary>
  async void OnClosing(object sender, FormClosingEventArgs e) {
    if (game != null && !game.HasExited) {
      e.Cancel = true; BringToFront();
      DialogResult decision = DialogResult.Cancel;
      try { decision = MessageBox.Show(this, "Close the fighting game and leave this room?", "Infinite",
        MessageBoxButtons.OKCancel, MessageBoxIcon.Question); } catch { return; }
      // The game may exit while the dialog is open, so its state is checked again. OK only asks
      // the game to close its window; the lobby itself stays open.
      if (game == null || game.HasExited) return;
      if (decision == DialogResult.OK) game.CloseMainWindow();
      return;
    }
    if (sublobby != null) {
      e.Cancel = true;
      DialogResult leave = DialogResult.Cancel;
      try {
        leave = MessageBox.Show(this, "Leave the current sub-lobby and return to the main lobby?",
          "Leave sub-lobby", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
      } catch { return; }
      if (leave == DialogResult.OK) {
        // Sends room_close, then waits for FinishClose for at most 3 seconds before resetting the
        // transport and exiting the process.
        await transport.CloseAsync(Wire.D("type", "room_close", "expects_response", true));
        var finish = transport.FinishClose(8);
        if (finish != null) await Task.WhenAny(finish, Task.Delay(3000));
        sublobby = null; rankedSet = null;
        Log("sublobby.cancel", D("phase","challenge"));
        transport.Reset(); Environment.Exit(0);
      }
    }
  }
  /// <summary>
  /// The file size is checked before reading, so an oversized file throws IOException without being
  /// loaded. The same limit is used as the serializer's maximum.
  /// </summary>
  static Dictionary<string,object> ReadJson(string path) {
    if (new FileInfo(path).Length > MaxLocalJson) throw new IOException("Configuration is too large.");
    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = (int)MaxLocalJson };
    return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
  }
  /// <summary>
  /// A string is itself an enumerable of chars, so it is rejected along with null and
  /// non-sequences. Example: ["a",1] becomes {"a","1"}.
  /// </summary>
  static string[] Strings(object value) {
    if (value == null) return new string[0];
    System.Collections.IEnumerable sequence = value as System.Collections.IEnumerable;
    if (sequence == null || value is string) return new string[0];
    return sequence.Cast<object>().Select<object,string>(Convert.ToString).ToArray();
  }
  /// <summary>
  /// Elements that are not dictionaries are dropped silently, so a mixed list keeps only its
  /// objects.
  /// </summary>
  static Dictionary<string,object>[] Objects(object value) {
    System.Collections.IEnumerable e = value as System.Collections.IEnumerable;
    return e == null ? new Dictionary<string,object>[0] : e.Cast<object>().OfType<Dictionary<string,object>>().ToArray();
  }
  /// <summary>
  /// A missing key gives false. A null value also converts to false, while text that is not a
  /// boolean makes Convert.ToBoolean throw FormatException.
  /// </summary>
  static bool Flag(Dictionary<string,object> v, string key) {
    return v != null && v.ContainsKey(key) && Convert.ToBoolean(v[key]);
  }
  string GameName(string id) {
    Dictionary<string,object> variant = Variants().FirstOrDefault(x => Wire.S(x,"id") == id);
    return variant == null ? id : Wire.S(variant,"name");
  }
  /// <summary>
  /// Returns the full path or throws IOException. The prefix check adds a trailing separator so
  /// that folder C:\G cannot match the sibling C:\G2, and "..\x" under C:\G resolves to C:\x and
  /// fails. The loop then walks parent folders up to the root and rejects any existing directory
  /// that is a reparse point.
  /// </summary>
  string SafeChild(string relative) {
    if (Path.IsPathRooted(relative)) throw new IOException("Game paths must be relative to the selected build folder.");
    string p = Path.GetFullPath(Path.Combine(folder, relative));
    string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    if (p != root.TrimEnd(Path.DirectorySeparatorChar) && !p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
      throw new IOException("Game path escapes the selected build folder.");
    for (string part=p; part.Length >= root.Length; part=Path.GetDirectoryName(part))
      if (Directory.Exists(part) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Game paths cannot contain directory links.");
    return p;
  }
  /// <summary>
  /// Each entry needs a unique lowercase id of at most 48 characters, a build tag of 8–128 allowed
  /// characters, and a name of at most 64 characters with no control characters. Its path must pass
  /// SafeChild. The driver is optional but must match its pattern when present.
  /// </summary>
  void ValidateManifest() {
    if (!manifest.ContainsKey("variants")) throw new IOException("This build has no game catalogue.");
    Dictionary<string,object>[] variants = AllVariants();
    if (variants.Length < 1 || variants.Length > 32) throw new IOException("Game catalogues must contain 1–32 entries.");
    HashSet<string> ids = new HashSet<string>();
    foreach (Dictionary<string,object> v in variants) {
      string id = Wire.S(v,"id"), name = Wire.S(v,"name");
      if (!Regex.IsMatch(id,"^[a-z0-9][a-z0-9_-]{0,47}$") || !ids.Add(id) ||
        !Regex.IsMatch(Wire.S(v,"build"),"^[A-Za-z0-9._+|-]{8,128}$") ||
        name.Length > 64 || name.Any(char.IsControl))
        throw new IOException("Invalid game catalogue entry.");
      SafeChild(Wire.S(v,"path"));
      string driver = Wire.S(v,"driver");
      if (driver != "" && !Regex.IsMatch(driver,"^[a-z0-9_]{1,32}$"))
        throw new IOException("Invalid game driver.");
    }
  }
  /// <summary>
  /// Returns the saved id if it still exists. Otherwise it returns the id of a variant whose
  /// "replaces" list contains it, or "" if none does. Example: saved "old" and a variant {id:"new",
  /// replaces:["old"]} give "new".
  /// </summary>
  string CurrentGameID(string saved) {
    Dictionary<string,object>[] games = Variants();
    if (games.Any(v=>Wire.S(v,"id")==saved)) return saved;
    Dictionary<string,object> current=games.FirstOrDefault(v=>Strings(v.ContainsKey("replaces")?v["replaces"]:null).Contains(saved));
    return current==null ? "" : Wire.S(current,"id");
  }
  void LoadPreferences() {
    LoadRankedPreferences();
    // A missing save_replays key means true.
    saveReplays=!config.ContainsKey("save_replays") || Flag(config,"save_replays");
    Dictionary<string,object>[] games=Variants(); localVariantID=CurrentGameID(Wire.S(config,"local_variant"));
    // An unknown saved local variant falls back to the first catalogue entry.
    if (localVariantID=="") localVariantID=Wire.S(games[0],"id"); variantID=localVariantID;
    wantedGames.Clear();
    config.Remove("allow_spectators");
    // A missing "wants" key means every game is wanted.
    string[] all=games.Select(v=>Wire.S(v,"id")).ToArray(); string[] saved=config.ContainsKey("wants")?Strings(config["wants"]):all;
    foreach (string id in saved) if (CurrentGameID(id)!="") wantedGames.Add(CurrentGameID(id));
    // If none of the saved ids map to a current game, the list falls back to every game. An
    // explicitly empty list stays empty.
    if (wantedGames.Count==0 && saved.Any(id=>CurrentGameID(id)=="")) foreach(string id in all) wantedGames.Add(id);
    matchPreferences.Clear();
    // Preferences outside the three allowed values are dropped; a missing key gives Casual.
    foreach (string preference in config.ContainsKey("preferences") ?
      Strings(config["preferences"]) : new string[] { "Casual" })
      if (new string[] { "Casual", "Learning", "Long sets" }.Contains(preference)) matchPreferences.Add(preference);
    string saved_availability = Wire.S(config, "availability");
    availability = new string[] { "Available", "Looking", "Away" }.Contains(saved_availability)
      ? saved_availability : "Available";
    challengeSound = !config.ContainsKey("challenge_sound") || Convert.ToBoolean(config["challenge_sound"]);
    // Volume is clamped to 0–100, so 150 becomes 100.
    if (config.ContainsKey("volume")) soundVolume = Math.Max(0, Math.Min(100, Convert.ToInt32(config["volume"])));
    SyncAvatar();
  }
  /// <summary>
  /// Both id and build must match one local variant. Otherwise it throws and leaves variantID
  /// unchanged.
  /// </summary>
  void SelectRoomGame() {
    string id = Wire.S(room,"game"), build=Wire.S(room,"build");
    if (!Variants().Any(v=>Wire.S(v,"id")==id && Wire.S(v,"build")==build))
      throw new InvalidOperationException("The match specifies an unavailable game build.");
    variantID = id;
  }
  /// <summary>
  /// UseMnemonic is false so an '&amp;' in the text is shown as is. MaximumSize wraps text at 260
  /// pixels.
  /// </summary>
  Label TextLabel(string text, int size = 10, Color? colour = null) {
    return new Label { Text = text, AutoSize = true, MaximumSize = new Size(260,0),
      Font = new Font("Segoe UI", size), ForeColor = colour ?? ink, BackColor = Color.Transparent,
      Margin = new Padding(0,0,0,10), UseMnemonic = false };
  }
  Button ActionButton(string text, Func<Task> action, bool primary=false) {
    FlatButton b = new FlatButton(text, primary ? ButtonKind.Primary : ButtonKind.Secondary) { Height = 34, Width = 252, Margin = new Padding(0,0,0,8) };
    // Unlike Bind, exceptions from action are not caught here.
    b.Click += async delegate { await action(); };
    return b;
  }
  FlowLayoutPanel Vertical() { return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true }; }
  static void Bind(Button b, Func<Task> action, Action<Exception> failed) {
    b.Click += async delegate { try { await action(); } catch (Exception ex) { failed(ex); } };
  }
}
}
