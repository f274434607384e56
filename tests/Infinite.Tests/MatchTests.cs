using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Infinite;
using Xunit;

// Issue 9: online matches between packaged clients (OfflineClient, each in its own AppDomain with the emulator stand-in
// live) through the lobby stand-in, driven through the clients' own menus, bars and poll.
public class MatchTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string dir = Path.Combine(Path.GetTempPath(), "match-" + Guid.NewGuid().ToString("N")), url = "http://127.0.0.1:" + ConnectionPorts.Tcp() + "/";
    readonly Process server;
    readonly List<Tuple<AppDomain, OfflineClient>> clients = new List<Tuple<AppDomain, OfflineClient>>();

    public MatchTests() {
        server = UpdateTests.StandIn(new Uri(url).Port + " --udp " + ConnectionPorts.Udp(), "LobbyServer.exe");
        server.BeginOutputReadLine(); Until(() => Api.LocalHostAvailable(url));
    }
    public void Dispose() {
        foreach (var c in clients) { try { c.Item2.Close(); } catch (Exception) { } AppDomain.Unload(c.Item1); }
        try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
        if (Environment.GetEnvironmentVariable("MATCH_KEEP") == null) try { Directory.Delete(dir, true); } catch (IOException) { }
    }
    void Until(Func<bool> done, int ms = 30000) { var w = Stopwatch.StartNew(); while (!done()) { Assert.True(w.ElapsedMilliseconds < ms, "timed out; " + string.Join(" | ", clients.Select(c => c.Item2.Text("status") + " / " + Phase(c.Item2)))); Thread.Sleep(100); } }
    static void Copy(string from, string to) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true); }

    // A copy of the package with the emulator stand-in, pointed at the lobby stand-in; setup is skipped, games start for real.
    // ranked: the package also holds the ranked game; ranked or signedIn: the profile holds a signed-in account.
    OfflineClient Client(string name, bool ranked = false, bool signedIn = false) {
        string root = Path.Combine(dir, name, "Infinite"), from = Path.Combine(Bin, "Infinite"), user = name.ToLowerInvariant();
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) Copy(f, root + f.Substring(from.Length));
        Copy(Path.Combine(Bin, "fcadefbneo.exe"), Path.Combine(root, "games", "thirdstrike", "fcadefbneo.exe"));
        File.WriteAllText(Path.Combine(root, "server.json"), Wire.Json(Wire.D("url", url, "allow_loopback_http", true)));
        var config = Wire.D("name", name, "region", "Europe");
        if (ranked) {
            var manifest = Wire.Parse(File.ReadAllText(Path.Combine(root, "app-manifest.json")));
            ((System.Collections.IList)manifest["variants"]).Add(Wire.D("id", "thirdstrike_original", "name", "3rd Strike Original", "build", "ts-original-0001", "path", "games/thirdstrike", "replays", true));
            File.WriteAllText(Path.Combine(root, "app-manifest.json"), Wire.Json(manifest));
        }
        if (ranked || signedIn) {
            var service = new Api(url, true);
            service.Request("register", Wire.D("username", user, "password", "secret-" + user, "email", "", "device", "0a:1b:2c:3d:4e:5f", "legacy_credential", ""), null);
            config["account_tokens"] = Wire.D(Wire.Mac("Infinite account scope", url), Wire.S(service.Request("login", Wire.D("username", user, "password", "secret-" + user), null), "credential"));
        }
        File.WriteAllText(Path.Combine(root, "config", "lobby.json"), Wire.Json(config));
        var domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
        var c = (OfflineClient)domain.CreateInstanceAndUnwrap(typeof(OfflineClient).Assembly.FullName, typeof(OfflineClient).FullName);
        clients.Add(Tuple.Create(domain, c)); c.Start(root, Path.Combine(dir, name, "profile"), true, true);
        return c;
    }
    MatchProbe Probe(OfflineClient c) { var d = clients.First(x => x.Item2 == c).Item1; return (MatchProbe)d.CreateInstanceAndUnwrap(typeof(MatchProbe).Assembly.FullName, typeof(MatchProbe).FullName); }
    static Dictionary<string, object> Seen(OfflineClient c, string name) { return ((Dictionary<string, object>[])c.Get("players")).FirstOrDefault(p => Wire.S(p, "name") == name); }
    static Dictionary<string, object> Room(OfflineClient c) { return c.Get("room") as Dictionary<string, object>; }
    static string Phase(OfflineClient c) { return Wire.S(Room(c), "phase"); }

    // Alice challenges Bob from his row's menu, Bob accepts on his bar; both play once their transports agree a delay.
    void Play(OfflineClient a, OfflineClient b, string row = "CHALLENGE") {
        Until(() => Seen(a, "Bob") != null);
        a.Pick("BuildPlayerMenu", row, Seen(a, "Bob"));
        Until(() => Phase(b) == "pending");
        b.Click("Accept");
        Until(() => a.Playing() && b.Playing() && Phase(a) == "playing");
    }

    [Fact]
    public void ChallengeAcceptPlayAndCloseBringsBothBackWithARematch() {
        OfflineClient a = Client("Alice"), b = Client("Bob");
        Play(a, b);
        var args = a.Launched().Single().Split(',');
        Assert.Equal(new[] { "quark:direct", "sfiii3nr1", "127.0.0.1", "0" }, new[] { args[0], args[1], args[3], args[5] });
        // Alice closes her game window; Bob's game ends with hers.
        a.EndGame();
        // Lockstep moves on only with the peer's inputs, relayed by the two transports.
        Assert.Matches("stop frame [1-9][0-9]+ packets [1-9]", Read(Directory.GetFiles(Path.Combine(dir, "Alice", "profile", "logs", "desync")).Single()));
        Until(() => !a.Playing() && !b.Playing() && Phase(a) == "finished" && Phase(b) == "finished");
        Until(() => a.Bar("roomBar") == "Good games with Bob · Rematch, or head back to the lobby" && Probe(a).Enabled("accept"));
        // The rematch is a new match: Bob accepts and both game windows open again.
        a.Click("Rematch");
        Until(() => Phase(b) == "pending");
        b.Click("Accept");
        Until(() => a.Playing() && b.Playing() && Phase(a) == "playing");
    }

    [Fact]
    public void TheRecordedMatchIsListedInReplaysAndPlays() {
        OfflineClient a = Client("Alice"), b = Client("Bob");
        Play(a, b); a.EndGame();
        Until(() => Phase(a) == "finished" && !a.Playing());
        var probe = Probe(a); probe.Tab("replays");
        Until(() => probe.Replays().Length == 1);
        Assert.Matches("^.* \\| 3rd Strike \\| Alice / Bob \\| Saved$", probe.Replays()[0]);
        a.Click("Back to lobby"); Until(() => Room(a) == null);
        // The stand-in writes how many frames of the stream it has shown to the status file it is given.
        string status = Path.Combine(dir, "replay.status");
        Environment.SetEnvironmentVariable("INFINITE_PLAYBACK_STATUS_PATH", status);
        try { probe.PlayReplay(0); Until(() => a.Playing()); } finally { Environment.SetEnvironmentVariable("INFINITE_PLAYBACK_STATUS_PATH", null); }
        Assert.Equal("quark:direct,sfiii3nr1,0,127.0.0.1,0,0,0,0", a.Launched().Last());
        Assert.Contains(a.Environment(), e => e.StartsWith("INFINITE_PLAYBACK_PATH=") && e.EndsWith(".infr"));
        int frames = Wire.I(Wire.Parse(Read(Directory.GetFiles(Path.Combine(dir, "Alice", "profile", "replays"), "*.json").Single())), "frames");
        Until(() => File.Exists(status) && BitConverter.ToInt32(File.ReadAllBytes(status), 0) == frames);
        Assert.Equal(0, a.EndGame());
    }

    [Fact]
    public void AThirdClientWatchesTheLiveMatchAndStops() {
        OfflineClient a = Client("Alice"), b = Client("Bob"), c = Client("Carl");
        Play(a, b);
        Until(() => Seen(c, "Alice") != null && Wire.S(Seen(c, "Alice"), "watch_ready") == "True");
        c.Pick("BuildPlayerMenu", "● SPECTATE · VS BOB", Seen(c, "Alice"));
        Until(() => c.Playing(), 45000);
        Assert.Equal("quark:direct,sfiii3nr1,0,127.0.0.1,0,0,0,0", c.Launched().Last());
        Assert.Contains("INFINITE_SPECTATE=1", c.Environment());
        Until(() => c.Bar("watchBar") == "Watching Alice vs Bob · the game window is open · about 3 s behind live");
        c.Click("Stop watching");
        Until(() => !c.Playing() && (string)c.Get("watchingRoom") == "");
    }

    [Fact]
    public void ATransportThatCannotReachThePeerShowsItsErrorAndLeavesTheRoom() {
        var a = Client("Alice"); var bob = new Api(url, true);
        bob.Call("hello", Wire.D("protocol", 4, "name", "Bob", "region", "Europe", "build", "x", "client_key", "bob", "playing", false, "games", Wire.D("thirdstrike", "thirdstrike-1.04"),
            "wants", new[] { "thirdstrike" }, "preferences", new string[0], "availability", "Available", "account", false));
        Until(() => Seen(a, "Bob") != null);
        a.Pick("BuildPlayerMenu", "CHALLENGE", Seen(a, "Bob"));
        Until(() => Room(a) != null);
        // Bob accepts without a transport: the lobby has no address to give for him.
        bob.Call("accept", Wire.D("room", Wire.S(Room(a), "id")));
        Until(() => { bob.Call("poll", null); return Room(a) == null; }, 60000);
        Assert.Equal("The lobby gave no address for the other player.", a.Text("status"));
    }

    [Fact]
    public void EmulatorsThatDisagreeLeaveTheDesyncInTheLog() {
        OfflineClient a = Client("Alice"), b = Client("Bob");
        // Bob's emulator starts from another ROM set, so the first state check differs.
        string roms = Path.Combine(dir, "Bob", "Infinite", "games", "thirdstrike", "roms"), profile = Path.Combine(dir, "Alice", "profile");
        Directory.CreateDirectory(roms); File.WriteAllText(Path.Combine(roms, "sfiii3nr1.zip"), "another ROM set");
        Play(a, b);
        Until(() => Read(Path.Combine(profile, "logs", "lobby.jsonl")).Contains("\"kind\":\"desync\",\"data\":{\"frame\":60,\"exact\":true,"));
        a.EndGame();
        Until(() => !a.Playing() && Read(Path.Combine(profile, "logs", "lobby.jsonl")).Contains("\"kind\":\"desync_log\""));
        Assert.Contains("desync frame 60 ", Read(Directory.GetFiles(Path.Combine(profile, "logs", "desync")).Single()));
        Until(() => Wire.I(Wire.Parse(Read(Directory.GetFiles(Path.Combine(profile, "replays"), "*.json").Single())), "desync_frame") == 60);
    }
    [Fact]
    public void ARankedSetReportsEachGameWithBothDigestsAndShowsTheResult() {
        OfflineClient a = Client("Alice", true), b = Client("Bob", true);
        Until(() => Seen(a, "Bob") != null && a.Rows("BuildPlayerMenu", Seen(a, "Bob")).Contains("RANKED FT2"));
        Play(a, b, "RANKED FT2");
        Assert.Contains("INFINITE_RANKED_SIGNALS=1", a.Environment());
        // Two games of two rounds each; both clients report them, then the set is complete and the game window closes itself.
        Until(() => !a.Playing() && !b.Playing() && Phase(a) == "finished", 60000);
        var ranked = (Dictionary<string, object>)Room(a)["ranked"];
        Assert.Equal("2 0", string.Join(" ", ((System.Collections.IEnumerable)ranked["scores"]).Cast<object>())); Assert.True((bool)ranked["complete"]);
        Assert.Equal("Ranked set ended · " + Wire.S(ranked, "notice"), a.Bar("roomBar"));
    }
    [Fact]
    public void TheShippedPackageHasNoRankedGameSoASignedInPlayerSeesNoRankedBar() {
        var a = Client("Alice", signedIn: true);
        Until(() => ((Dictionary<string, object>)a.Get("state"))?.ContainsKey("account") == true);
        Assert.False(Probe(a).Visible("rankedBar"));
    }
    [Fact]
    public void BothQueueRankedFromTheBarAndTheLobbyPairsThemForASet() {
        OfflineClient a = Client("Alice", true), b = Client("Bob", true);
        Until(() => Seen(a, "Bob") != null && Seen(b, "Alice") != null);
        a.Click("Queue ranked"); b.Click("Queue ranked");
        // The lobby has both clients ping each other before it offers the set to one of them.
        Until(() => new[] { a, b }.Any(c => Phase(c) == "pending" && Room(c).ContainsKey("ranked")));
    }
    static string Read(string path) { using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) return r.ReadToEnd(); }
}

// Reaches into the client's own domain for what OfflineClient does not show: the Replays tab and the bar buttons.
public sealed class MatchProbe : MarshalByRefObject {
    static LobbyForm Form => System.Windows.Forms.Application.OpenForms.OfType<LobbyForm>().First();
    static T On<T>(Func<LobbyForm, T> f) { var form = Form; return (T)form.Invoke(new Func<T>(() => f(form))); }
    static object Field(LobbyForm f, string name) { return typeof(LobbyForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f); }
    public bool Enabled(string button) { return On(f => ((System.Windows.Forms.Control)Field(f, button)).Enabled); }
    public bool Visible(string control) { return On(f => ((System.Windows.Forms.Control)Field(f, control)).Visible); }
    public void Tab(string key) { On(f => { ((TabStrip)Field(f, "tabs")).Selected = key; return 0; }); }
    public string[] Replays() { return On(f => ((System.Windows.Forms.ListView)Field(f, "replaysList")).Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>().Select(x => x.Text))).ToArray()); }
    public void PlayReplay(int row) { On(f => { var list = (System.Windows.Forms.ListView)Field(f, "replaysList"); list.Items[row].Selected = true; ((System.Windows.Forms.Button)Field(f, "replayPlay")).PerformClick(); return 0; }); }
}
