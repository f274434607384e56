/*
 * Drives the WinForms lobby client against a lobby server process on free loopback ports, each
 * client in its own AppDomain on its own STA thread. LobbyServerTests starts the server per test,
 * registers and logs in extra players through Api, and copies the packaged client into a temporary
 * folder whose server.json points at that server. ClientDomain runs LobbyForm on its UI thread and
 * lets a test execute lambdas there, reaching private fields and methods by reflection. Assertions
 * poll with Until, because server and client both change state asynchronously. LobbyTests covers
 * demo mode in-process and real mouse and keyboard input through xdotool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Infinite;
using Xunit;

public class LobbyTests {
    /// <summary>
    /// Yields every descendant control depth first, each child before its own children, so tests
    /// can find labels, buttons and boxes without knowing the layout.
    /// </summary>
    internal static IEnumerable<Control> All(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }

    [Fact]
    public void DemoModeReachesTheLobbyAndSavesItsScreenshot() {
        // A unique screenshot path, deleted in finally whether or not the run succeeds.
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // Its own domain, as the other client tests: Mono sends WinForms continuations to the first UI thread of a domain.
        var domain = AppDomain.CreateDomain("demo", null, AppDomain.CurrentDomain.SetupInformation);
        try {
            // DemoRun is a MarshalByRefObject, so this returns a proxy and Run executes inside the
            // new domain; only its string crosses back.
            var demo = (DemoRun)domain.CreateInstanceAndUnwrap(typeof(DemoRun).Assembly.FullName, typeof(DemoRun).FullName);
            // The text is the first label starting with Connected, read once the demo lobby has
            // been built.
            Assert.Equal("Connected · 12 online · 3 looking to play", demo.Run(png));
            Assert.True(new FileInfo(png).Length > 0);
        } finally { AppDomain.Unload(domain); File.Delete(png); }
    }

    // Issue 13: a menu row picked with the real mouse, then the next click and key press, as a user gives them (xdotool on
    // the test's display) to the demo client in its own process: under Mono the closed popup kept the keyboard and the click killed it.
    [Fact]
    public void DemoFilterMenuTakesAPickByMouseAndTheClientSurvivesTheNextClickAndKey() {
        var errors = new System.Text.StringBuilder();
        // Returns the ids of visible top-level windows titled exactly Infinite Client, one per
        // line.
        Func<string[]> clients = () => X("search --maxdepth 1 --onlyvisible --name \"^Infinite Client$\"").Split('\n');
        // Windows already open are remembered, so the new client's window is the one missing from
        // this list.
        var others = clients();
        // Stderr is collected so that, if the client dies, its error output becomes the failure
        // message.
        var client = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite.exe") + "\" --demo") { UseShellExecute = false, RedirectStandardError = true });
        client.ErrorDataReceived += (s, e) => errors.AppendLine(e.Data); client.BeginErrorReadLine();
        try {
            string window = null;
            // Waits up to 30 s for a matching window that was not there before and keeps its id.
            LobbyServerTests.Until(() => (window = clients().Except(others).FirstOrDefault()) != null, 30000);
            // The --shell output is KEY=value lines; they become a map whose WIDTH and HEIGHT
            // place the later clicks relative to the right and bottom edges.
            var size = X("getwindowgeometry --shell " + window).Split('\n').Select(l => l.Split('=')).ToDictionary(l => l[0], l => int.Parse(l[1]));
            // The filter menu's own window, 220 px wide.
            Func<bool> menu = () => X("search --maxdepth 1 --onlyvisible --name \"\"").Split('\n').Any(w => X("getwindowgeometry --shell " + w).Contains("WIDTH=220\n"));
            // The filter button, then its FAVOURITES row (the second, 30 px rows from y 10 of a menu 6 px below the button).
            LobbyServerTests.Until(() => { X("mousemove --window " + window + " " + (size["WIDTH"] - 30) + " 66 click 1"); Thread.Sleep(500); return menu(); }, 30000);
            // A click 120 px in from the right edge on the menu's second row; the pick should
            // close the menu, which the next wait checks.
            X("mousemove --window " + window + " " + (size["WIDTH"] - 120) + " 146 click 1");
            // The menu window disappearing shows the pick was taken.
            LobbyServerTests.Until(() => !menu());
            // A user's pause, in which the closed popup is disposed, then a click in the chat box and a key press.
            Thread.Sleep(1000);
            // A click 300 px from the left and 40 px above the bottom edge, which lands in the
            // chat box.
            X("mousemove --window " + window + " 300 " + (size["HEIGHT"] - 40) + " click 1");
            X("key x");
            // The client must still be running three seconds later; if it has exited, its stderr
            // is the failure message.
            Assert.False(client.WaitForExit(3000), errors.ToString());
        } finally { if (!client.HasExited) client.Kill(); client.Dispose(); }
    }
    /// <summary>
    /// Runs xdotool with the given arguments and reads all of its stdout before waiting, so a full
    /// pipe cannot hold up the exit; returns the trimmed text.
    /// </summary>
    static string X(string args) {
        using (var x = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = x.StandardOutput.ReadToEnd().Trim(); x.WaitForExit(); return output;
        }
    }
}

/// <summary>
/// Created in a separate domain and called through a proxy. Run owns the whole form lifetime on an
/// STA thread, so the form's continuations stay in that domain.
/// </summary>
public sealed class DemoRun : MarshalByRefObject {
    public string Run(string png) {
        string status = null;
        var thread = new Thread(() => {
            // A null package and the screenshot path. Run only returns once Application.Run ends,
            // which relies on the close the form queues.
            var form = new LobbyForm(null, png);
            // Runs after the form's own Shown handler, which builds the demo lobby and saves the
            // screenshot before the close it queues.
            form.Shown += delegate {
                // status is written on the UI thread and read after Join, which orders the write
                // before the read.
                status = LobbyTests.All(form).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Connected"));
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits at most 60 s for the form to close; on timeout the sentinel text makes the
        // caller's equality check fail.
        return thread.Join(60000) ? status : "timed out";
    }
}

// The lobby jobs: the packaged client against the lobby stand-in (stubs/LobbyServer, copied beside the tests), started
// fresh on free loopback ports for each test, with other players joining through the client's own Api.
public class LobbyServerTests : IDisposable {
    const string Game = "thirdstrike_original", Build = "ts-build-0001";
    /// <summary>
    /// Found free by binding to port 0 and releasing; both go to the server on its command line.
    /// </summary>
    readonly int port = ConnectionPorts.Tcp(), udp = ConnectionPorts.Udp();
    /// <summary>
    /// notices and accounts are temporary files passed to the server. Each Start passes the same
    /// paths, so a restarted server gets the same files; Dispose deletes both.
    /// </summary>
    System.Diagnostics.Process server; readonly string url, notices = Path.GetTempFileName(), accounts = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
    /// <summary>
    /// One extra lobby participant: its own Api session, the credential from register and login,
    /// the hello reply as State, and its id from the reply's me field.
    /// </summary>
    sealed class Player { public Api Api; public string Id, Credential; public Dictionary<string, object> State; }

    /// <summary>
    /// Each test instance gets its own server, started before the test body and killed in Dispose.
    /// </summary>
    public LobbyServerTests() { url = "http://127.0.0.1:" + port + "/"; Start(); }
    void Start() {
        server = UpdateTests.StandIn(port + " --udp " + udp + " --notices \"" + notices + "\" --accounts \"" + accounts + "\"", "LobbyServer.exe");
        // Output is read asynchronously so the server is never stuck on a full stdout pipe; Until
        // then waits up to 15 s for the URL to answer.
        server.BeginOutputReadLine(); Until(() => Api.LocalHostAvailable(url), 15000);
    }
    /// <summary>
    /// An InvalidOperationException from Kill or WaitForExit is ignored, so the process is still
    /// disposed and Dispose goes on to delete the files.
    /// </summary>
    void Stop() { try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { } server.Dispose(); }
    public void Dispose() { Stop(); File.Delete(notices); File.Delete(accounts); }

    /// <summary>
    /// Polls every 50 ms until done returns true, failing with "timed out" once ms milliseconds
    /// (default 10 s) have passed.
    /// </summary>
    internal static void Until(Func<bool> done, int ms = 10000) { var w = System.Diagnostics.Stopwatch.StartNew(); while (!done()) { Assert.True(w.ElapsedMilliseconds < ms, "timed out"); Thread.Sleep(50); } }
    /// <summary>
    /// Reads the array under key as dictionaries; a missing or null key gives an empty array, so a
    /// reply without that list counts as no entries.
    /// </summary>
    static Dictionary<string, object>[] List(Dictionary<string, object> d, string key) { return d.ContainsKey(key) && d[key] != null ? ((System.Collections.IEnumerable)d[key]).Cast<Dictionary<string, object>>().ToArray() : new Dictionary<string, object>[0]; }
    /// <summary>
    /// Null when the reply has no room; the decline round of the incoming-card test expects the
    /// phase read through this to be empty.
    /// </summary>
    static Dictionary<string, object> Room(Dictionary<string, object> state) { return state.ContainsKey("room") ? state["room"] as Dictionary<string, object> : null; }
    // The body LobbyForm.HelloData sends with hello and presence.
    static Dictionary<string, object> Hello(string name, string key, string availability = "Available", string region = "Europe", string build = Build) {
        // Every joined player claims only Game at Build, which the package does not share, so the
        // compatible-only filter hides them until a test sends presence with other games.
        return Wire.D("protocol", 4, "name", name, "region", region, "build", build, "client_key", key, "playing", false, "games", Wire.D(Game, build),
            "wants", new[] { Game }, "preferences", new[] { "Casual" }, "availability", availability, "account", true);
    }
    /// <summary>
    /// Registers the user with a password derived from the name, logs in with the same pair and
    /// returns the credential from the login reply.
    /// </summary>
    string Credential(string user) {
        var service = new Api(url, true);
        service.Request("register", Wire.D("username", user, "password", "secret-" + user, "email", user + "@example.org", "device", "0a:1b:2c:3d:4e:5f", "legacy_credential", ""), null);
        return Wire.S(service.Request("login", Wire.D("username", user, "password", "secret-" + user), null), "credential");
    }
    Player Join(string name) {
        // The username is the lowercased name, so Join("Bob") logs in as bob.
        var p = new Player { Api = new Api(url, true), Credential = Credential(name.ToLowerInvariant()) };
        // The hello reply becomes the player's state; its me field is the id other players and
        // polls refer to.
        p.State = p.Api.Call("hello", Hello(name, p.Credential)); p.Id = Wire.S(p.State, "me"); return p;
    }

    // A copy of the package whose server.json points at the stand-in; the launch hook puts the form in test mode.
    void WithClient(Dictionary<string, object> lobby, Action<ClientDomain> run) {
        // A random package folder and a profile folder beside it, both deleted after run.
        string package = Path.Combine(Path.GetTempPath(), "infinite-" + Guid.NewGuid().ToString("N")), profile = package + "-profile";
        // Copies the built package tree file by file, keeping relative paths, so each test writes
        // its own server.json and lobby.json.
        foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite"), "*", SearchOption.AllDirectories)) {
            string to = package + file.Substring(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(file, to);
        }
        // Points the copied package at this test's server URL.
        File.WriteAllText(Path.Combine(package, "server.json"), Wire.Json(Wire.D("url", url, "allow_loopback_http", true)));
        // The lobby settings the test chooses: Alice's name and region, or only a region so the
        // name dialog opens.
        File.WriteAllText(Path.Combine(package, "config", "lobby.json"), Wire.Json(lobby));
        var domain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation); var client = ClientDomain.In(domain);
        // run executes on the test thread and reaches the form only through the ClientDomain
        // proxy. finally closes the form, unloads the domain and deletes both folders even after a
        // failed assertion.
        try { client.Start(package, profile); run(client); } finally {
            client.Close(); AppDomain.Unload(domain);
            foreach (var dir in new[] { package, profile }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AvatarUploadedByOneClientLoadsOnTheOther() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); string alice = AliceId(bob);
            string picture = Path.GetTempFileName(), cache = Path.Combine(Path.GetTempPath(), "avatars-" + Guid.NewGuid().ToString("N"));
            try {
                // A 200 by 150 PNG whose blue channel comes from the tick count, so the pixels
                // vary between runs.
                using (var image = new System.Drawing.Bitmap(200, 150)) { using (var g = System.Drawing.Graphics.FromImage(image)) g.Clear(System.Drawing.Color.FromArgb(200, 40, Environment.TickCount & 255)); image.Save(picture, System.Drawing.Imaging.ImageFormat.Png); }
                // The settings card from the avatar menu: an empty name is refused with the card's text, then an image is picked and saved.
                client.On(f => { using (var menu = (MenuPanel)ClientDomain.Call(f, "BuildAvatarMenu")) menu.Activate("SETTINGS"); ((TextBox)ClientDomain.Get(ClientDomain.Card(f), "NameBox")).Text = ""; return ClientDomain.Press(f, "Save"); });
                Assert.Equal("Choose a display name of 1 to 24 characters.", client.On(f => ((Label)ClientDomain.Get(ClientDomain.Card(f), "Error")).Text));
                client.On(f => { ((TextBox)ClientDomain.Get(ClientDomain.Card(f), "NameBox")).Text = "Alice"; return ""; });
                // Fills the file dialog that Upload… opens; the card then reports on its Error
                // label, which the next wait polls.
                client.Choose(picture);
                Until(() => client.On(f => ((Label)ClientDomain.Get(ClientDomain.Card(f), "Error")).Text) == "Image ready. Save to upload your avatar.");
                // Presses Save and reads the hash from the picker's Avatar field within the same
                // call on the UI thread.
                string hash = client.On(f => { var picker = ClientDomain.Get(ClientDomain.Card(f), "Avatar"); ClientDomain.Press(f, "Save"); return (string)ClientDomain.Get(picker, "Avatar"); });
                // Bob's poll must eventually list Alice with that same avatar hash.
                Until(() => Wire.S(List(bob.Api.Call("poll", null), "players").Single(p => Wire.S(p, "id") == alice), "avatar") == hash);
                // A second, fresh domain fetches the avatar by hash into an empty cache folder;
                // its statics start empty, so success cannot come from the first client's memory.
                var domain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
                try { Assert.True(ClientDomain.In(domain).LoadAvatar(url, hash, cache)); } finally { AppDomain.Unload(domain); }
            } finally { File.Delete(picture); if (Directory.Exists(cache)) Directory.Delete(cache, true); }
        });
    }

    // The UI side of the jobs: the packaged client (as Alice) driven through its own handlers.
    static readonly Dictionary<string, object> Alice = Wire.D("name", "Alice", "region", "Europe");
    /// <summary>
    /// Polls as viewer for up to 20 s until a player named Alice appears and returns her id; the
    /// client's hello has then reached the server.
    /// </summary>
    string AliceId(Player viewer) { string id = null; Until(() => (id = List(viewer.Api.Call("poll", null), "players").Select(p => Wire.S(p, "name") == "Alice" ? Wire.S(p, "id") : null).FirstOrDefault(x => x != null)) != null, 20000); return id; }

    [Fact]
    public void ClientChatSendsTheMessageButNothingForAnEmptyOne() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); AliceId(bob);
            // Typed in the composer and sent with its Send button, once the lobby has enabled it.
            Until(() => client.On(f => ((Button)ClientDomain.Get(f, "sendChat")).Enabled.ToString()) == "True", 20000);
            // A whitespace-only message first; the later check that Bob's chat holds exactly one
            // line shows it sent nothing.
            client.On(f => { ((TextBox)ClientDomain.Get(f, "chatInput")).Text = "   "; ((Button)ClientDomain.Get(f, "sendChat")).PerformClick(); return ""; });
            client.On(f => { ((TextBox)ClientDomain.Get(f, "chatInput")).Text = "good games"; ((Button)ClientDomain.Get(f, "sendChat")).PerformClick(); return ""; });
            Until(() => List(bob.Api.Call("poll", null), "chat").Any());
            Assert.Equal("Alice: good games", string.Join("|", List(bob.Api.Call("poll", null), "chat").Select(l => Wire.S(l, "name") + ": " + Wire.S(l, "text"))));
            // The composer must be cleared after a successful send.
            Until(() => client.On(f => ((TextBox)ClientDomain.Get(f, "chatInput")).Text) == "");
        });
    }

    [Fact]
    public void ClientAvailabilityFromTheAvatarMenuReachesTheOtherClient() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); string alice = AliceId(bob);
            // Activates AWAY from the avatar menu; Bob's poll must then report Alice's status as
            // Away.
            client.On(f => { using (var menu = (MenuPanel)ClientDomain.Call(f, "BuildAvatarMenu")) menu.Activate("AWAY"); return ""; });
            Until(() => Wire.S(List(bob.Api.Call("poll", null), "players").Single(p => Wire.S(p, "id") == alice), "status") == "Away");
        });
    }

    [Fact]
    public void ClientRosterSearchesFiltersAndOpensTheProfileCardWithCopyableId() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); var carl = Join("Carl"); AliceId(carl);
            // The roster's names, sorted and joined with commas, so comparisons ignore list order.
            Func<string> roster = () => client.On(f => string.Join(",", ((PlayerList)ClientDomain.Get(f, "roster")).Players.Select(p => Wire.S(p, "name")).OrderBy(n => n)));
            // Bob and Carl share no game with the package: "compatible only" (on by default) hides them.
            Until(() => client.On(f => ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).Length.ToString()) == "2"); Assert.Equal("", roster());
            // Activating COMPATIBLE ONLY turns the filter off, since it starts on.
            client.On(f => { ClientDomain.Call(f, "ShowFilterMenu"); ((MenuPanel)((Popup)ClientDomain.Get(f, "openPopup")).Content).Activate("COMPATIBLE ONLY"); return ""; });
            Assert.Equal("Bob,Carl", roster());
            // The mixed-case query cAR still matches Carl, so the search ignores case.
            client.On(f => { ((TextField)ClientDomain.Get(f, "search")).Box.Text = "cAR"; return ""; });
            Assert.Equal("Carl", roster());
            // Clearing the search and turning on FAVOURITES leaves the roster empty with its "No
            // favourites" message, because nobody is marked yet.
            client.On(f => { ((TextField)ClientDomain.Get(f, "search")).Box.Text = ""; ClientDomain.Call(f, "ShowFilterMenu"); ((MenuPanel)((Popup)ClientDomain.Get(f, "openPopup")).Content).Activate("FAVOURITES"); return ""; });
            Assert.Equal("", roster()); Assert.StartsWith("No favourites", client.On(f => ((PlayerList)ClientDomain.Get(f, "roster")).Empty));
            // Carl's profile card: Favourite marks him (he now passes the filter), the ID line copies his profile id.
            client.On(f => { ClientDomain.Call(f, "ShowProfile", ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).Single(p => Wire.S(p, "name") == "Carl")); return ""; });
            // Favourite on Carl's card; with the favourites filter still on, the roster then shows
            // Carl alone.
            client.On(f => { LobbyTests.All((Control)((Popup)ClientDomain.Get(f, "openPopup")).Content).OfType<Button>().Single(b => b.Text == "Favourite").PerformClick(); return ""; });
            Until(() => roster() == "Carl");
            // The marked button's text gains a star; matching with EndsWith finds it in either
            // state.
            Assert.Equal("★ Favourite", client.On(f => LobbyTests.All((Control)((Popup)ClientDomain.Get(f, "openPopup")).Content).OfType<Button>().First(b => b.Text.EndsWith("Favourite")).Text));
            // CopyProfileID takes the card's Player field. The clipboard is read on the STA UI
            // thread and must equal the profile_id from Carl's hello reply; the popup is closed in
            // the same call.
            Assert.Equal(Wire.S(carl.State["profile"] as Dictionary<string, object>, "profile_id"), client.On(f => { ClientDomain.Call(f, "CopyProfileID", ClientDomain.Get(((Popup)ClientDomain.Get(f, "openPopup")).Content, "Player")); var id = Clipboard.GetText(); ClientDomain.Call(f, "ClosePopup"); return id; }));
        });
    }
    [Fact]
    public void ClientNameDialogStaysOpenForAnEmptyNameThenSendsTheNameAndRegion() {
        WithClient(Wire.D("region", "Europe"), client => {
            Until(() => client.Dialog() == "Welcome to Infinite", 20000);
            // Only spaces as the name: the dialog must stay open with its title.
            client.On(f => { var d = Application.OpenForms.Cast<Form>().Single(x => x != f); LobbyTests.All(d).OfType<TextBox>().Single().Text = "  "; LobbyTests.All(d).OfType<Button>().Single().PerformClick(); return ""; });
            Assert.Equal("Welcome to Infinite", client.Dialog());
            // Choosing Asia in the combo box overrides the Europe from lobby.json, as Bob's poll
            // then shows.
            client.On(f => { var d = Application.OpenForms.Cast<Form>().Single(x => x != f); LobbyTests.All(d).OfType<TextBox>().Single().Text = "Alice"; LobbyTests.All(d).OfType<ComboBox>().Single().SelectedItem = "Asia"; LobbyTests.All(d).OfType<Button>().Single().PerformClick(); return ""; });
            var bob = Join("Bob"); string alice = AliceId(bob);
            Assert.Equal("Asia", Wire.S(List(bob.Api.Call("poll", null), "players").Single(p => Wire.S(p, "id") == alice), "region"));
        });
    }
    [Fact]
    public void ClientShowsTheIncomingCardWithItsCountdownThenDeclinesOrAccepts() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); var hello = Hello("Bob", bob.Credential); string alice = AliceId(bob);
            // Bob's presence now claims thirdstrike at another build, which gives him a game in
            // common with the package.
            hello["games"] = Wire.D("thirdstrike", "thirdstrike-1.04"); hello["wants"] = new[] { "thirdstrike" }; bob.Api.Call("presence", hello);
            // Reads the open modal's first control: an IncomingCard yields who and total, e.g.
            // "Bob 60"; anything else gives an empty string.
            Func<string> card = () => client.On(f => { var m = (ModalLayer)ClientDomain.Get(f, "openModal"); var c = m == null ? null : m.Card.Controls[0]; return c != null && c.GetType().Name == "IncomingCard" ? ClientDomain.Get(c, "who") + " " + ClientDomain.Get(c, "total") : ""; });
            // Decline runs first and must leave Bob's poll without a room phase before the accept
            // round starts.
            foreach (var accept in new[] { false, true }) {
                bob.Api.Call("challenge", Wire.D("target", alice, "game", "thirdstrike"));
                // The countdown total must be between 50 and 60.
                Until(() => card() != ""); Assert.Matches("^Bob (5[0-9]|60)$", card());
                client.On(accept ? (Func<LobbyForm, string>)(f => ClientDomain.Press(f, "Accept")) : f => ClientDomain.Press(f, "Decline"));
                // Accepting moves Bob's room to connecting; declining leaves the phase empty.
                Until(() => Wire.S(Room(bob.Api.Call("poll", null)), "phase") == (accept ? "connecting" : ""));
            }
        });
    }
    [Fact]
    public void ClientChallengeThatTheLobbyRefusesShowsWhy() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); var hello = Hello("Bob", bob.Credential); AliceId(bob);
            hello["games"] = Wire.D("thirdstrike", "thirdstrike-1.04"); hello["wants"] = new[] { "thirdstrike" }; bob.Api.Call("presence", hello);
            // Bob ignores Alice's profile, so the lobby refuses her challenge to him.
            bob.Api.Call("ignore", Wire.D("profile", Wire.S(List(bob.Api.Call("poll", null), "players").Single(p => Wire.S(p, "name") == "Alice"), "profile_id")));
            // Waits until Bob, the client's only player, lists thirdstrike as shared, so the
            // CHALLENGE entry acts on a compatible player.
            Until(() => client.On(f => string.Join(",", ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).SelectMany(p => ((System.Collections.IEnumerable)p["shared_games"]).Cast<object>()))) == "thirdstrike", 20000);
            // Single() relies on Bob being the only entry in the players array.
            client.On(f => { using (var menu = (MenuPanel)ClientDomain.Call(f, "BuildPlayerMenu", ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).Single())) menu.Activate("CHALLENGE"); return ""; });
            Until(() => client.On(f => ((Label)ClientDomain.Get(f, "status")).Text) == "Bob is not taking challenges from you.");
        });
    }
    [Fact]
    public void ClientShowsTheServersNoticeInTheStrip() {
        WithClient(Alice, client => {
            // Writes a notice as "title | text"; the client must show it with a middle dot between
            // the parts and make the strip visible.
            AliceId(Join("Bob")); File.WriteAllText(notices, "Maintenance | The lobby restarts at 23:00 UTC.\n");
            Until(() => client.On(f => ClientDomain.Get(f, "noticeLine") + " " + ((Control)ClientDomain.Get(f, "noticeStrip")).Visible) == "Maintenance · The lobby restarts at 23:00 UTC. True", 20000);
        });
    }
    // Router setup, which a plain-http loopback lobby skips, taken as for an https lobby against the router stand-in.
    [Fact]
    public void ClientMapsItsPortOnTheRouterAndLogsTheMapping() {
        // A free UDP port for the router process, passed to it and to the client.
        int at = ConnectionPorts.Udp();
        using (var router = UpdateTests.StandIn("127.0.0.1:" + at, "Router.exe")) {
            // The router's first output line is awaited as its ready signal before INFINITE_ROUTER
            // points the client at it.
            router.StandardOutput.ReadLine(); Environment.SetEnvironmentVariable("INFINITE_ROUTER", "127.0.0.1:" + at);
            try {
                WithClient(Alice, client => {
                    // The client must be connected before the mapping is started by hand.
                    Until(() => client.Status().StartsWith("Connected · "), 20000);
                    string log = client.On(f => {
                        // Both flags are read before the mapping's first await, and put back after it starts.
                        Action<bool> flags = on => { foreach (var flag in new[] { "testMode", "localHTTP" }) typeof(LobbyForm).GetField(flag, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, on); };
                        // Clears testMode and localHTTP so StartMapping takes its path for an
                        // https lobby, then restores them at once; this works because they are
                        // read before its first await.
                        flags(false); ClientDomain.Call(f, "StartMapping", ClientDomain.Get(f, "transport"), ClientDomain.Get(f, "generation")); flags(true);
                        return Path.Combine((string)ClientDomain.Get(f, "profileDirectory"), "logs", "lobby.jsonl");
                    });
                    // The log is JSON lines; a router entry with status mapped must appear, and
                    // its address is checked next.
                    Until(() => File.Exists(log) && File.ReadAllText(log).Contains("\"kind\":\"router\",\"data\":{\"status\":\"mapped\""));
                    Assert.Contains("\"address\":\"127.0.0.1\"", File.ReadAllText(log));
                });
            } finally { Environment.SetEnvironmentVariable("INFINITE_ROUTER", null); router.Kill(); }
        }
    }
    [Fact]
    public void ClientCreatesAnAccountLogsInAgainWithItsNameAndStaysSignedInAcrossALobbyRestart() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); AliceId(bob);
            // True when p's poll lists Alice as an account holder; the account flag compares as
            // the string "True".
            Func<Player, bool> seesAccount = p => List(p.Api.Call("poll", null), "players").Any(x => Wire.S(x, "name") == "Alice" && Wire.S(x, "account") == "True");
            // Post instead of On, because SwitchAccount opens a modal dialog and a blocking On
            // would not return until it closed.
            client.Post("SwitchAccount"); Until(() => client.Dialog() == "Infinite account", 30000);
            Assert.Equal("Account created. OK — log in.", client.Press("Create account", "alice", "alice@example.org", "secret-alice"));
            // The empty string leaves the email box blank; the wrong password must be refused.
            Assert.Equal("Wrong username or password.", client.Press("Log in", "alice", "", "not-the-password"));
            client.Press("Log in", "alice", "", "secret-alice");
            // A new account has no name yet: the name dialog asks once.
            Until(() => client.Dialog() == "Welcome to Infinite", 30000); client.Press("Enter lobby", "Alice");
            Until(() => seesAccount(bob), 30000);
            // Logging in again takes the name from the lobby: straight back in, no name dialog.
            client.Post("SwitchAccount"); Until(() => client.Dialog() == "Infinite account", 30000);
            client.Press("Log in", "alice", "", "secret-alice");
            // The handshake has ended (a lobby that goes away during it leaves the client at Retry connection).
            Until(() => seesAccount(bob) && client.Dialog() == "" && client.Status().StartsWith("Connected · "), 30000);
            // After a restart the lobby still knows the account: the client's next poll gets 401 and it connects again with the credential it keeps.
            Stop(); Start();
            // Carl, joining after the restart, sees Alice as an account holder, and no dialog has
            // opened on the client.
            var carl = Join("Carl"); Until(() => seesAccount(carl), 30000); Assert.Equal("", client.Dialog());
        });
    }
    [Fact]
    public void ClientThatCannotReachTheLobbyOffersRetryConnectionWhichConnects() {
        // The server is stopped before the client starts, so the client's first connection fails.
        Stop();
        WithClient(Alice, client => {
            Until(() => client.On(f => { var b = (Button)ClientDomain.Get(f, "reconnect"); return b.Visible + " " + b.Text; }) == "True Retry connection", 20000);
            // Starts the server again and presses Retry connection; Bob then seeing Alice shows
            // the client connected.
            Start(); client.On(f => { ((Button)ClientDomain.Get(f, "reconnect")).PerformClick(); return ""; });
            AliceId(Join("Bob"));
        });
    }
    [Fact]
    public void ClientLikesAndIgnoresFromTheProfileCardAndTheIgnoredPlayersChatLeaves() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); AliceId(bob); bob.Api.Call("chat", Wire.D("text", "hi"));
            // The client's chat lines ordered by their long keys and joined with "|".
            Func<string> chat = () => client.On(f => string.Join("|", ((SortedDictionary<long, string>)ClientDomain.Get(f, "chatLines")).Values));
            // Bob's line as the client formats it.
            Until(() => chat() == "Bob   hi");
            client.On(f => { ClientDomain.Call(f, "ShowProfile", ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).Single(p => Wire.S(p, "name") == "Bob")); return ""; });
            client.On(f => { LobbyTests.All((Control)((Popup)ClientDomain.Get(f, "openPopup")).Content).OfType<Button>().Single(b => b.Text == "Like").PerformClick(); return ""; });
            client.On(f => { LobbyTests.All((Control)((Popup)ClientDomain.Get(f, "openPopup")).Content).OfType<Button>().Single(b => b.Text == "Ignore").PerformClick(); return ""; });
            // Likes 1 and blocked True, concatenated; Single() relies on Bob being the only
            // player.
            Until(() => client.On(f => { var p = ((Dictionary<string, object>[])ClientDomain.Get(f, "players")).Single(); return Wire.S(p, "likes") + Wire.S(p, "blocked"); }) == "1True");
            // The ignored player's chat line must be removed from the client.
            Until(() => chat() == "");
        });
    }
    [Fact]
    public void ClientCreatesAnInviteCodeThatAnotherPlayerJoins() {
        WithClient(Alice, client => {
            var bob = Join("Bob"); var hello = Hello("Bob", bob.Credential); AliceId(bob);
            hello["games"] = Wire.D("thirdstrike", "thirdstrike-1.04"); hello["wants"] = new[] { "thirdstrike" }; bob.Api.Call("presence", hello);
            client.On(f => { using (var menu = (MenuPanel)ClientDomain.Call(f, "BuildAvatarMenu")) menu.Activate("CREATE INVITE CODE"); return ""; });
            Func<string> status = () => client.On(f => ((Label)ClientDomain.Get(f, "status")).Text);
            Until(() => status().StartsWith("Invite code: "));
            // Substring(13) drops the 13 characters of "Invite code: "; Bob joining with that code
            // puts the room in connecting.
            Assert.Equal("connecting", Wire.S(Room(bob.Api.Call("join", Wire.D("code", status().Substring(13)))), "phase"));
            // The inviting client then reports it is connecting to Bob.
            Until(() => status() == "Connecting to Bob…");
        });
    }
}

// Client windows run in an AppDomain of their own: Mono sends every WinForms continuation to the first thread that
// used WinForms in a domain, and a test thread that does not pump would stall every window after it.
public sealed class ClientDomain : MarshalByRefObject {
    /// <summary>
    /// Both live in the client domain and are set by Start.
    /// </summary>
    LobbyForm form; Thread ui;
    /// <summary>
    /// Returns a proxy to a new ClientDomain created in domain; every instance call on it runs
    /// there.
    /// </summary>
    public static ClientDomain In(AppDomain domain) { return (ClientDomain)domain.CreateInstanceAndUnwrap(typeof(ClientDomain).Assembly.FullName, typeof(ClientDomain).FullName); }
    public void Start(string package, string profile) {
        var shown = new ManualResetEvent(false);
        // The form is built on its own thread with a no-op callback and the per-test profile;
        // Shown signals the event.
        ui = new Thread(() => { form = new LobbyForm(package, null, _ => { }, profile); form.Shown += delegate { shown.Set(); }; Application.Run(form); });
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        // A dialog the form opens from its own Shown handler (the name dialog) also counts as open.
        if (!SpinWait.SpinUntil(() => shown.WaitOne(50) || Application.OpenForms.Count > 1, 30000)) throw new TimeoutException("The client window did not open.");
    }
    // Runs a static (serializable) lambda on the client's UI thread.
    public string On(Func<LobbyForm, string> f) { return (string)form.Invoke(new Func<string>(() => f(form))); }
    /// <summary>
    /// Instance members, public or not, looked up on the runtime type, so Get and Call reach
    /// private fields and methods of the form and its controls; a name that does not exist ends in
    /// a NullReferenceException.
    /// </summary>
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
    public static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
    public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, Any).Invoke(o, args); }
    // Posts a form method to the UI thread without waiting for it (one that opens a modal dialog).
    public void Post(string method) { form.BeginInvoke(new Action(() => Call(form, method))); }
    // The open dialog's title ("" when none). Press fills the dialog's text boxes in order (null skips one), presses the
    // button and answers the dialog's message once that has settled ("" when the dialog has closed).
    public string Dialog() { return On(f => string.Join(",", Application.OpenForms.Cast<Form>().Where(x => x != f).Select(x => x.Text))); }
    public string Press(string button, params string[] texts) {
        // The last label of the first form other than the main one, or "" once no dialog is left.
        Func<string> message = () => On(f => { var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f); return d == null ? "" : LobbyTests.All(d).OfType<Label>().Last().Text; });
        // Sampled before the click, so a changed message can be told apart from the old one.
        string before = message(), now = before;
        On(f => {
            var d = Application.OpenForms.Cast<Form>().First(x => x != f); var boxes = LobbyTests.All(d).OfType<TextBox>().ToArray();
            // Texts fill the dialog's text boxes by position; a null leaves that box unchanged.
            for (int i = 0; i < texts.Length; i++) if (texts[i] != null) boxes[i].Text = texts[i];
            LobbyTests.All(d).OfType<Button>().Single(b => b.Text == button).PerformClick(); return "";
        });
        // Waits up to 30 s until the message differs and does not end with an ellipsis; after a
        // timeout the last message read is returned.
        SpinWait.SpinUntil(() => (now = message()) != before && !now.EndsWith("…"), 30000);
        return now;
    }
    /// <summary>
    /// Presses the button with exactly this text inside the open modal card; callers run it on the
    /// UI thread through On.
    /// </summary>
    public static string Press(LobbyForm f, string text) { LobbyTests.All(((ModalLayer)Get(f, "openModal")).Card).OfType<Button>().Single(b => b.Text == text).PerformClick(); return ""; }
    /// <summary>
    /// The modal card's first control, whose fields include NameBox, Error and Avatar.
    /// </summary>
    public static Control Card(LobbyForm f) { return ((ModalLayer)Get(f, "openModal")).Card.Controls[0]; }
    // Presses the open card's Upload… and picks this file in the dialog it opens.
    public void Choose(string file) {
        // BeginInvoke, because Upload… opens a modal file dialog and a blocking Invoke would not
        // return until it closed.
        form.BeginInvoke(new Action(() => Press(form, "Upload…")));
        Form dialog = null;
        // Polls on the UI thread for up to 10 s for a form titled "Choose avatar".
        if (!SpinWait.SpinUntil(() => (dialog = (Form)form.Invoke(new Func<Form>(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Choose avatar")))) != null, 10000)) throw new TimeoutException("No file dialog.");
        // Sets the path in the dialog's plain ComboBox that has empty text, excluding derived
        // combo types, then presses Open.
        form.Invoke(new Action(() => { LobbyTests.All(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = file; LobbyTests.All(dialog).OfType<Button>().Single(b => b.Text == "Open").PerformClick(); }));
    }
    /// <summary>
    /// Every label starting with Connected, joined with " / ".
    /// </summary>
    public string Status() { return (string)form.Invoke(new Func<string>(() => string.Join(" / ", LobbyTests.All(form).OfType<Label>().Select(l => l.Text).Where(t => t.StartsWith("Connected"))))); }
    /// <summary>
    /// Queues Close without waiting, then gives the UI thread 15 s to leave Application.Run.
    /// </summary>
    public void Close() { if (form != null) form.BeginInvoke(new Action(form.Close)); ui.Join(15000); }
    /// <summary>
    /// Fetches the avatar with a fresh AvatarClient, pumping messages with DoEvents for up to 10 s
    /// until AvatarArt holds the hash.
    /// </summary>
    public bool LoadAvatar(string url, string hash, string cache) {
        using (var owner = new Control()) using (var client = new AvatarClient(owner)) {
            client.Configure(new Api(url, true), cache); client.Queue(new[] { hash });
            for (var w = System.Diagnostics.Stopwatch.StartNew(); w.ElapsedMilliseconds < 10000; Thread.Sleep(50)) { Application.DoEvents(); if (AvatarArt.Get(hash) != null) return true; }
            return false;
        }
    }
}

static class ConnectionPorts {
    /// <summary>
    /// Binds a TCP listener to port 0 to learn a free port, then stops it so the server can bind
    /// that port.
    /// </summary>
    public static int Tcp() { var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    public static int Udp() { using (var u = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)u.Client.LocalEndPoint).Port; }
}
