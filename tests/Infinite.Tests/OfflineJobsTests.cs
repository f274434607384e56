using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Infinite;
using Xunit;

// Issue 8, the offline jobs: the packaged client (a copy of <bin>/Infinite with the emulator stand-in and
// portable/SetupCompat.exe) in an AppDomain of its own, driven through its own handlers on its UI thread.
public class OfflineJobsTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    // OFFLINE_KEEP=<folder> keeps each test's package there (Infinite/, home/ with the ROM zips, profile/), to run the client on it by hand.
    static readonly string keep = Environment.GetEnvironmentVariable("OFFLINE_KEEP");
    readonly string dir = Path.Combine(keep ?? Path.GetTempPath(), "offline " + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(dir, "Infinite");
    string Game => Path.Combine(Root, "games", "thirdstrike");
    AppDomain domain; OfflineClient client; Process lobby;

    public OfflineJobsTests() {
        foreach (var f in Directory.GetFiles(Path.Combine(Bin, "Infinite"), "*", SearchOption.AllDirectories)) Copy(f, Root + f.Substring(Path.Combine(Bin, "Infinite").Length));
        Copy(Path.Combine(Bin, "fcadefbneo.exe"), Path.Combine(Game, "fcadefbneo.exe"));
        // The client build copies SetupCompat.exe into its own Infinite/portable; the tests find it there.
        Copy(new[] { "../../Infinite/debug", "../../../../../002_Infinite/bin/Debug/net48" }.Select(p => Path.GetFullPath(Path.Combine(Bin, p, "Infinite/portable/SetupCompat.exe"))).First(File.Exists), Path.Combine(Root, "portable", "SetupCompat.exe"));
        File.WriteAllText(Path.Combine(Root, "server.json"), Wire.Json(Wire.D("url", "http://127.0.0.1:" + ConnectionPorts.Tcp() + "/", "allow_loopback_http", true)));
        File.WriteAllText(Path.Combine(Root, "config", "lobby.json"), "{\"name\":\"Alice\",\"region\":\"Europe\"}");
        Directory.CreateDirectory(Path.Combine(dir, "home"));
    }
    public void Dispose() {
        Environment.SetEnvironmentVariable("INFINITE_PAYLOAD", null); Environment.SetEnvironmentVariable("INFINITE_HOST_HOME", null);
        if (client != null) { client.Close(); AppDomain.Unload(domain); }
        if (lobby != null) try { lobby.Kill(); lobby.WaitForExit(); } catch (InvalidOperationException) { }
        if (keep == null) try { Directory.Delete(dir, true); } catch (IOException) { }
    }
    static void Copy(string from, string to) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true); }
    void Until(Func<bool> done, int ms = 20000) { var w = Stopwatch.StartNew(); while (!done()) { Assert.True(w.ElapsedMilliseconds < ms, "timed out; status: " + client.Text("status")); Thread.Sleep(100); } }

    // Synthetic ROM zips in a Fightcade-like folder under home, and the package's patches.json and rom_sha256 computed from them
    // (no edits: the prepared set is the given one).
    string Roms() {
        string roms = Path.Combine(dir, "home", "Fightcade", "emulator", "fbneo", "ROMs"); Directory.CreateDirectory(roms);
        var img = new byte[0x1000000]; var patches = new Dictionary<string, object>();
        foreach (var a in new[] { "sfiii3nr1.zip", "sfiii3.zip" }) {
            var members = new Dictionary<string, object>(); patches[a] = members;
            using (var z = ZipFile.Open(Path.Combine(roms, a), ZipArchiveMode.Create))
                for (int half = 0, part = a == "sfiii3.zip" ? 2 : 1; half < 4; half++) {
                    var b = new byte[0x200000]; for (int i = 0; i < b.Length; i++) img[(part - 1) * 0x800000 + i * 4 + half] = b[i] = (byte)(i % 251 ^ (part * 16 + half));
                    using (var e = z.CreateEntry("sfiii3-simm" + part + "." + half).Open()) e.Write(b, 0, b.Length);
                    members["sfiii3-simm" + part + "." + half] = Wire.D("original", Sha(b), "patched", Sha(b), "edits", new object[0]);
                }
        }
        for (int i = 0; i < img.Length; i += 4) { uint k = Mask((uint)(0x06000000 + i)); for (int j = 0; j < 4; j++) img[i + j] ^= (byte)(k >> (24 - 8 * j)); }
        File.WriteAllText(Path.Combine(Root, "portable", "patches.json"), Wire.Json(Wire.D("thirdstrike", Wire.D("archives", patches))));
        var manifest = Wire.Parse(File.ReadAllText(Path.Combine(Root, "app-manifest.json")));
        ((Dictionary<string, object>)manifest["files"])["portable/patches.json"] = Sha(File.ReadAllBytes(Path.Combine(Root, "portable", "patches.json")));
        ((Dictionary<string, object>)((System.Collections.IList)manifest["variants"])[0])["rom_sha256"] = Sha(img);
        File.WriteAllText(Path.Combine(Root, "app-manifest.json"), Wire.Json(manifest));
        return roms;
    }
    static string Sha(byte[] b) { using (var s = System.Security.Cryptography.SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }
    static uint Rol(uint v, int n) => ((v << n) | (v >> (16 - n))) & 0xffff;
    static uint RotXor(uint v, uint key) { uint x = (v + Rol(v, 2)) & 0xffff; return Rol(x, 4) ^ (x & (v ^ key)); }
    static uint Mask(uint a) {
        uint x = a ^ 0xa55432b4, d = RotXor((x & 0xffff) ^ 0xffff, 0x9981);
        d ^= ((x >> 16) ^ 0xffff) & 0xffff; d = RotXor(d, 0xc12); d ^= (x & 0xffff) ^ 0x9981; return d | (d << 16);
    }

    [Fact]
    public void FirstRunAsksForTheRomsThenNotNowOffersRetryWhichSetsUpFromTheFolder() {
        Portable(); var c = Open(hook: false);
        Until(() => c.Windows().Contains("Infinite setup"));
        Assert.Contains("Find your 3rd Strike and 2nd Impact ROMs", c.Texts());
        Assert.Empty(c.Cut("Infinite setup"));
        c.Click("Not now");
        Until(() => !c.Windows().Contains("Infinite setup"));
        Until(() => c.Text("status") == "Choose your 3rd Strike ROMs to finish setup. Press Retry setup.");
        string roms = Roms();
        c.Click("Retry setup");
        // Setup reaches ready; the lobby then asks for the account.
        Until(() => c.Windows().Contains("Infinite account"));
        Assert.True((bool)c.Get("prepared"));
        Assert.True(File.Exists(Path.Combine(Game, "roms", "infinite.json")));
        using (var z = ZipFile.OpenRead(Path.Combine(Game, "roms", "sfiii3.zip"))) Assert.Equal(4, z.Entries.Count);
    }

    [Fact]
    public void ShippedPatchesRefuseRomsThatAreNotTheOriginalsAndTheDialogSaysWhy() {
        string roms = Roms();
        foreach (var f in new[] { "portable/patches.json", "app-manifest.json" }) Copy(Path.Combine(Bin, "Infinite", f), Path.Combine(Root, f));
        Portable(); var c = Open(hook: false);
        Until(() => c.Windows().Contains("Infinite setup"));
        c.Click("Not now"); Until(() => !c.Windows().Contains("Infinite setup"));
        // The first setup run has ended once it asks for Retry setup; a Prepare before that is refused as a second run.
        Until(() => c.Text("status") == "Choose your 3rd Strike ROMs to finish setup. Press Retry setup.");
        c.Post("Prepare", roms);
        Until(() => c.Windows().Contains("Infinite setup"));
        var texts = c.Texts();
        Assert.Contains("These ROMs can’t be used", texts); Assert.Contains(roms, texts);
        Assert.Contains(texts, t => t.StartsWith("Wrong original ROM member: sfiii3"));
        c.Click("Not now");
        Assert.False(Directory.Exists(Path.Combine(Game, "roms")));
    }

    [Fact]
    public void PlayOfflineStartsTheEmulatorAndItsExitFreesTheLobby() {
        var c = Open(live: true);
        c.Pick("BuildGameMenu", "3RD STRIKE", false);
        Until(() => c.Playing());
        Assert.Equal(new[] { "sfiii3nr1 savestates/entry.fs" }, c.Launched());
        Assert.Contains("3RD STRIKE (off)", c.Rows("BuildGameMenu", false));
        c.EndGame();
        Until(() => !c.Playing() && c.Rows("BuildGameMenu", false).Contains("3RD STRIKE"));
        Assert.False(((Control)c.Get("launchBar")).Visible);
    }

    [Fact]
    public void TrainingStartsTheEmulatorWithTheTrainingScript() {
        var c = Open(live: true);
        c.Pick("BuildGameMenu", "3RD STRIKE", true);
        Until(() => c.Playing());
        Assert.Equal(new[] { "sfiii3nr1 savestates/entry.fs ../../training/3rd_training.lua" }, c.Launched());
        Thread.Sleep(1000); Assert.True(c.Playing());
        Assert.True(Directory.Exists(Path.Combine(Root, "training", "saved", "recordings")));
        // Once its window closes, nothing of the game stays on the lobby.
        c.EndGame();
        Until(() => !c.Playing());
        Assert.False(((Control)c.Get("launchBar")).Visible);
    }

    [Fact]
    public void TrialsPlayAndRecordThenTheTakeIsListedAndKeptWhenTheLobbyIsDown() {
        var c = Open(live: true);
        c.Post("ShowTrialsMenuAsync");
        Until(() => c.Playing());
        Assert.Equal("sfiii3nr1 \"" + Path.Combine(Root, "trials", "data", "basics.fs") + "\" \"" + Path.Combine(Root, "trials", "entry.lua") + "\"", c.Launched().Single());
        c.EndGame(); Until(() => !c.Playing());
        c.Pick("BuildGameMenu", "Record trial", true);
        Until(() => c.Playing());
        Assert.EndsWith("trials/record_entry.lua\"", c.Launched()[1]);
        Assert.Contains("INFINITE_TRIAL_RECORDER=1", c.Environment());
        Assert.Contains("[\"game\"]=\"thirdstrike\"", File.ReadAllText(Path.Combine(Root, "config", "trials", "record_context.lua")));
        Assert.Equal(0, c.EndGame()); Until(() => !c.Playing());
        c.Pick("BuildGameMenu", "Recorded trials", true);
        Until(() => c.Texts().Contains("Your recorded trials"));
        Assert.Contains(c.Texts(), t => t.EndsWith("·   thirdstrike   ·   room 0"));
        c.Select(0);
        // The lobby named in server.json does not answer: the client is offline and the take stays until it connects.
        Assert.Contains("Offline. Connect to the lobby to submit it for review.", c.Texts());
        Assert.Single(Directory.GetFiles(Path.Combine(Root, "config", "trials", "recordings"), "*.ggpr"));
    }

    [Fact]
    public void RecordedTakesAreSubmittedAndRefreshShowsTheReviewTeamsVerdicts() {
        string url = Wire.S(Wire.Parse(File.ReadAllText(Path.Combine(Root, "server.json"))), "url"), reviews = Path.Combine(dir, "reviews.txt");
        string recordings = Path.Combine(Root, "config", "trials", "recordings");
        lobby = UpdateTests.StandIn(new Uri(url).Port + " --udp " + ConnectionPorts.Udp() + " --reviews \"" + reviews + "\"", "LobbyServer.exe");
        lobby.BeginOutputReadLine(); for (var w = Stopwatch.StartNew(); !Api.LocalHostAvailable(url) && w.ElapsedMilliseconds < 15000;) Thread.Sleep(100);
        var c = Open(live: true);
        Until(() => c.Text("status").StartsWith("Connected · "));
        for (int i = 0; i < 2; i++) { c.Pick("BuildGameMenu", "Record trial", true); Until(() => c.Playing()); c.EndGame(); Until(() => !c.Playing()); }
        // A take the recorder did not finish is listed too, and stays listed after a Refresh.
        File.WriteAllText(Path.Combine(recordings, "take_unfinished.ggpr"), "");
        var takes = Directory.GetFiles(recordings, "*.ggpr").Select(Path.GetFileNameWithoutExtension).ToList();
        c.Pick("BuildGameMenu", "Recorded trials", true);
        Until(() => c.Texts().Contains("Your recorded trials"));
        // Each submitted row follows its upload to the lobby's receipt.
        foreach (var take in takes.Where(t => t != "take_unfinished")) {
            c.Select(takes.IndexOf(take)); c.Click("Submit for review");
            Until(() => c.Texts().Contains("Submitted. It is waiting for review."));
        }
        string accepted = takes.First(t => t != "take_unfinished"), rejected = takes.Last(t => t != "take_unfinished");
        File.WriteAllLines(reviews, new[] { accepted + " | accepted", rejected + " | rejected | The take ends before the trial does." });
        c.Click("Refresh status");
        Until(() => File.ReadAllText(Path.Combine(recordings, rejected + ".status")).StartsWith("Review: rejected"));
        Until(() => c.Texts().Any(t => t.Split('|').Length == 3));
        c.Select(takes.IndexOf(accepted));
        Assert.Contains("Accepted by the review team. Thank you!", c.Texts());
        // The rejected take says why, and can be sent again.
        c.Select(takes.IndexOf(rejected));
        Assert.Contains("Review: rejected — The take ends before the trial does.", c.Texts());
        c.Click("Submit for review");
        Until(() => c.Texts().Contains("Submitted. It is waiting for review."));
    }

    [Fact]
    public void EmulatorSettingsAreSavedAndHandedToTheNextLaunch() {
        var c = Open(live: true);
        c.Post("Settings");
        Until(() => c.Windows().Contains("Emulator settings"));
        c.Type("Emulator settings", 0, "\r\nnAudVolume 3333");
        c.Click("Save");
        Until(() => c.Windows().Contains("Settings saved"));
        c.Click("OK");
        string shared = Path.Combine(Root, "config", "universal", "fcadefbneo.ini");
        Assert.Contains("nAudVolume 3333", File.ReadAllLines(shared));
        c.Pick("BuildGameMenu", "3RD STRIKE", false);
        Until(() => c.Playing());
        // The game's environment reads empty while its exec is still under way.
        Until(() => c.GameEnv().Contains("INFINITE_SETTINGS_GLOBAL=" + shared + "\0"));
    }

    [Fact]
    public void AFailureInTheGearsSettingsShowsItsMessage() {
        // The shared store's folder without its marker, as an interrupted migration leaves it.
        Directory.CreateDirectory(Path.Combine(Root, "config", "universal"));
        var c = Open();
        // Nothing answers at the package's lobby: its connection error comes first.
        Until(() => c.Bar("errorBar") != " · ");
        c.Click("Settings");
        Until(() => c.Text("status") == "Unfinished shared settings migration; preserve config/universal before retrying.");
    }

    [Fact]
    public void ExportRomsIsRefusedWithoutTheApprovedProgram() {
        Roms(); var c = Open();
        Until(() => (bool)c.Get("prepared"));
        c.Pick("BuildHardwareMenu", "RAW SIMMS", "card");
        Until(() => c.Windows().Contains("ROM export failed"));
        Assert.Contains("This client's ROM catalogue does not match its approved hardware exporter. Extract the complete matching client build, then try again.", c.Texts());
    }

    [Fact]
    public void PatchNotesAndTheShippedManualAreOfferedAndAMissingManualIsReported() {
        File.Delete(Path.Combine(Root, "docs", "manual.pdf"));
        var c = Open();
        Until(() => (bool)c.Get("prepared"));
        var rows = c.Rows("BuildAvatarMenu");
        Assert.Contains("MANUAL", rows); Assert.Contains("PATCH NOTES", rows);
        c.Pick("BuildAvatarMenu", "MANUAL");
        Until(() => c.Text("status") == "The bundled manual is missing. Extract the full client ZIP again.");
    }

    // hook: the constructor's testLaunch (setup skipped); live: the launch hook is dropped after setup, so games start for real.
    OfflineClient Open(bool hook = true, bool live = false) {
        domain = AppDomain.CreateDomain("offline", null, AppDomain.CurrentDomain.SetupInformation);
        client = (OfflineClient)domain.CreateInstanceAndUnwrap(typeof(OfflineClient).Assembly.FullName, typeof(OfflineClient).FullName);
        client.Start(Root, Path.Combine(dir, "profile"), hook, live); return client;
    }
    void Portable() { Environment.SetEnvironmentVariable("INFINITE_PAYLOAD", Root); Environment.SetEnvironmentVariable("INFINITE_HOST_HOME", Path.Combine(dir, "home")); }
}

public sealed class OfflineClient : MarshalByRefObject {
    LobbyForm form; Thread ui; public readonly List<string> Launches = new List<string>();
    public readonly List<string> Env = new List<string>();
    public string[] Environment() { lock (Launches) return Env.ToArray(); }
    public void Start(string package, string profile, bool hook, bool live) {
        var shown = new ManualResetEvent(false);
        ui = new Thread(() => {
            form = new LobbyForm(package, null, hook ? a => { lock (Launches) Launches.Add(a); } : (Action<string>)null, profile,
                i => { lock (Launches) { Launches.Add(i.Arguments); Env.AddRange(i.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("INFINITE_")).Select(k => k + "=" + i.EnvironmentVariables[k])); } });
            form.Shown += delegate { shown.Set(); }; Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        if (!shown.WaitOne(30000)) throw new TimeoutException("The client window did not open.");
        if (live) { Wait(() => (bool)Get("prepared") && !(bool)Get("preparing")); On(() => Field("launchOverride").SetValue(form, null)); }
    }
    static FieldInfo Field(string name) { return typeof(LobbyForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
    T On<T>(Func<T> f) { return (T)form.Invoke(f); }
    void On(Action f) { form.Invoke(f); }
    public object Get(string name) { return On(() => Field(name).GetValue(form)); }
    public string Text(string name) { return On(() => ((Control)Field(name).GetValue(form)).Text); }
    // An InfoBar's title and detail, as it paints them.
    public string Bar(string name) { return On(() => { var b = Field(name).GetValue(form); Func<string, object> f = n => typeof(InfoBar).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b); return f("title") + " · " + f("detail"); }); }
    // Runs a handler on the UI thread and does not wait for it (it may open a dialog).
    public void Post(string method, params object[] args) {
        form.BeginInvoke(new Action(() => {
            var m = typeof(LobbyForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            m.Invoke(form, args.Select(Arg).ToArray());
        }));
    }
    // Builds one of the form's menus (MenuPanel) and runs the row with this text as a click on it does.
    public void Pick(string menu, string row, params object[] args) {
        form.BeginInvoke(new Action(() => {
            var m = typeof(LobbyForm).GetMethod(menu, BindingFlags.NonPublic | BindingFlags.Instance);
            var item = ((MenuPanel)m.Invoke(form, args.Select(Arg).ToArray())).Items.First(i => i.Text == row);
            if (!item.Enabled) throw new InvalidOperationException(row + " is disabled"); item.Run();
        }));
    }
    public string[] Rows(string menu, params object[] args) {
        return On(() => ((MenuPanel)typeof(LobbyForm).GetMethod(menu, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args)).Items.Select(i => i.Text + (i.Enabled ? "" : " (off)")).ToArray());
    }
    public string[] Launched() { lock (Launches) return Launches.ToArray(); }
    public bool Playing() { return On(() => { var g = (Process)Field("game").GetValue(form); return g != null; }); }
    // Closes the game window as its close box does, once it is open; the client's poll then frees the lobby. The exit code
    // is read on the UI thread, before the poll there disposes of the process.
    public int EndGame() { var g = On(() => (Process)Field("game").GetValue(form)); Thread.Sleep(2000); return On(() => { g.CloseMainWindow(); if (!g.WaitForExit(10000)) throw new TimeoutException(); return g.ExitCode; }); }
    // The environment the running game was started with (Linux).
    public string GameEnv() { return File.ReadAllText("/proc/" + On(() => ((Process)Field("game").GetValue(form)).Id) + "/environ"); }
    // "card" stands for the settings card the Export ROMs menu belongs to.
    object Arg(object a) { return a as string == "card" ? Activator.CreateInstance(typeof(LobbyForm).Assembly.GetType("Infinite.SettingsCard"), form) : a; }
    public void Wait(Func<bool> done) { var w = Stopwatch.StartNew(); while (!done()) { if (w.ElapsedMilliseconds > 30000) throw new TimeoutException(); Thread.Sleep(100); } }
    // The texts of every control in the open windows: the lobby, its cards and any dialog on top.
    public string[] Texts() { return On(() => Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).Select(c => c is ListBox l ? string.Join("|", l.Items.Cast<object>().Select(l.GetItemText)) : c.Text).ToArray()); }
    public string[] Windows() { return On(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToArray()); }
    // The texts in this window's labels that need more lines than their label holds.
    public string[] Cut(string window) { return On(() => All(Application.OpenForms.Cast<Form>().First(f => f.Text == window)).OfType<Label>()
        .Where(l => TextRenderer.MeasureText(l.Text, l.Font, new System.Drawing.Size(l.Width, 0), TextFormatFlags.WordBreak).Height > l.Height).Select(l => l.Text).ToArray()); }
    // Clicks the first visible button with this text (or, for an icon, name) in the topmost window that has one.
    public void Click(string text) {
        On(() => Application.OpenForms.Cast<Form>().Reverse().SelectMany(f => All(f)).OfType<Button>().First(b => (b.Text == text || b.AccessibleName == text) && b.Visible).PerformClick());
    }
    public void Type(string window, int box, string text) { On(() => All(Application.OpenForms.Cast<Form>().First(f => f.Text == window)).OfType<TextBox>().ElementAt(box).AppendText(text)); }
    public void Select(int row) { On(() => All(form).OfType<ListBox>().First().SelectedIndex = row); }
    static IEnumerable<Control> All(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }
    public void Close() {
        try { var game = Get("game") as Process; if (game != null && !game.HasExited) { game.CloseMainWindow(); game.WaitForExit(10000); } } catch (Exception) { }
        // Dialogs first (their ShowDialog returns), then the lobby.
        for (int i = 0; i < 100 && ui.IsAlive; i++) {
            try { form.BeginInvoke(new Action(() => { var open = Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray(); foreach (var f in open) f.Close(); if (open.Length == 0) form.Close(); })); } catch (Exception) { }
            ui.Join(200);
        }
        if (ui.IsAlive) throw new TimeoutException("The client did not close: " + string.Join(", ", Windows()));
    }
}
