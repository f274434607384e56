/*
 * Tests drive the client's Updater and, through reflection, its UpdateFlow against
 * UpdateServer.exe and the client executable, both started as child processes from the test output
 * folder. Serve publishes a one-file 2.0 site, starts the server and keeps its process in a field
 * so Dispose can kill it. Each test gets a fresh temp folder, and Dispose deletes it and clears
 * INFINITE_UPDATE_URL, because that variable is process-wide. The running-client tests load the
 * client into a separate AppDomain and edit LobbyForm's private fields before calling its
 * handlers. A second class checks the managed P-256 verifier against a published vector and one
 * altered key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Infinite;
using Xunit;

// Issue 10: the client's own Updater and UpdateFlow against the update stand-in (stubs/UpdateServer, copied beside
// the tests). The signing key is fixed in the client, so whatever the stand-in publishes is refused.
public class UpdateTests : IDisposable {
    /// <summary>
    /// UpdateFlow is looked up by name. If it is missing, Flow is null and every Call fails with a
    /// NullReferenceException.
    /// </summary>
    static readonly Type Flow = typeof(Updater).Assembly.GetType("Infinite.UpdateFlow");
    /// <summary>
    /// Only public static methods are found. An exception thrown inside the method comes back
    /// wrapped in TargetInvocationException.
    /// </summary>
    static object Call(string name, params object[] args) { return Flow.GetMethod(name, BindingFlags.Public | BindingFlags.Static).Invoke(null, args); }
    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which is read back and released so a server
    /// can bind it or so nothing answers on it.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Process server;

    // A stand-in (or the client) beside the tests, under mono when the tests run under it.
    internal static Process StandIn(string args, string name = "UpdateServer.exe") {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        bool mono = Type.GetType("Mono.Runtime") != null;
        // UseShellExecute must be false for standard output to be redirected. Under mono the
        // executable path is quoted and passed as mono's first argument.
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    // The client started as `Infinite.exe --headless`; its exit code, or -1 when it has not exited within a minute.
    static int Headless() {
        using (var client = StandIn("--headless", "Infinite.exe")) {
            // WaitForExit returns false when the 60000 ms run out, and the client is then killed
            // so it does not outlive the test.
            if (client.WaitForExit(60000)) return client.ExitCode;
            client.Kill(); return -1;
        }
    }

    // Publishes one file as version 2.0 and serves it; returns the platform's update address.
    string Serve() {
        Directory.CreateDirectory(Path.Combine(temp, "source", "Infinite"));
        File.WriteAllText(Path.Combine(temp, "source", "Infinite", "PATCH-NOTES.md"), "2.0");
        // The publish run must finish before the server starts, or the site folder may not exist
        // yet.
        using (var publish = StandIn("--publish \"" + temp + "/source\" \"" + temp + "/site\" --version 2.0 --serial 7")) publish.WaitForExit();
        int port = FreePort();
        server = StandIn("\"" + temp + "/site\" " + port);
        // The first output line is awaited as a readiness signal. Later lines are request logs,
        // which the watch test reads.
        server.StandardOutput.ReadLine();
        return "http://127.0.0.1:" + port + "/windows/";
    }

    public void Dispose() {
        // Kill throws InvalidOperationException if the server has already exited, so that case is
        // ignored and the process is still disposed.
        if (server != null) { try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { } server.Dispose(); }
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", null);
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    [Fact]
    public void AnnouncementFromTheStandInIsRefusedAtStartupHeadlessAndInTheRunningClient() {
        // The client root starts empty, so the entry check afterwards shows that a refused update
        // writes nothing.
        string url = Serve(), root = Path.Combine(temp, "client");
        Directory.CreateDirectory(root);
        var run = Updater.Run(root, url, false, null);
        Assert.Equal("refused", run.Status);
        Assert.Equal("Update announcement is not signed by Infinite", run.Message);
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.Equal("refused", Updater.Check(root, url).Status);
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", url);
        // A loopback URL in the variable is taken as the update source unchanged.
        Assert.Equal(url, Call("Source"));
        // The test expects exit code 30 when the headless client's update is refused.
        Assert.Equal(30, Headless());
    }

    [Fact]
    public void NothingAnsweringIsOfflineAndTheClientStartsAsInstalled() {
        // The port was just released, so the request meets no listener and both calls report
        // offline. The headless exit code is then 20.
        string url = "http://127.0.0.1:" + FreePort() + "/windows/";
        Assert.Equal("offline", Updater.Run(temp, url, false, null).Status);
        Assert.Equal("offline", Updater.Check(temp, url).Status);
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", url);
        Assert.Equal(20, Headless());
    }

    [Fact]
    public void OffDisablesUpdatesAndOnlyALoopbackAddressReplacesTheProductionOne() {
        // OFF makes Source empty, and Applies with no arguments then returns false.
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", "OFF");
        Assert.Equal("", Call("Source"));
        Assert.False((bool)Call("Applies", new object[] { new string[0] }));
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", "http://updates.example.org/");
        // A non-loopback override is ignored and the production address is used instead.
        Assert.Equal(Updater.ProductionUrl, Call("Source"));
        Assert.False(Updater.Loopback("http://updates.example.org/"));
    }

    [Fact]
    public void AfterUpdateWaitsForThePreviousProcess() {
        // The previous client is not this process's child: a shell's child that the shell reaps.
        using (var shell = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 1 & echo $!; wait'") { UseShellExecute = false, RedirectStandardOutput = true })) {
            int previous = int.Parse(shell.StandardOutput.ReadLine());
            Call("WaitForPrevious", new object[] { new[] { "--after-update", previous.ToString() } });
            // GetProcessById throws ArgumentException for a pid with no running process, which
            // shows WaitForPrevious returned only after the sleep ended.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(previous));
        }
    }

    // The running client (ClientDomain; its launch hook keeps the watch off until it is cleared).
    static void Set(LobbyForm f, string name, object value) { typeof(LobbyForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, value); }
    static System.Windows.Forms.Timer Watch(LobbyForm f) { return (System.Windows.Forms.Timer)ClientDomain.Get(f, "updateTimer"); }
    // The update bar's title and detail, and whether Restart now is enabled ("-" when there is none).
    static string Bar(LobbyForm f) {
        var bar = ClientDomain.Get(f, "updateBar"); var now = (System.Windows.Forms.Control)ClientDomain.Get(f, "updateNow");
        // The result is title, detail and the Restart-now state joined by " · ". A null updateNow
        // gives "-".
        return ClientDomain.Get(bar, "title") + " · " + ClientDomain.Get(bar, "detail") + " · " + (now == null ? "-" : now.Enabled.ToString());
    }
    void WithClient(Action<ClientDomain> run) {
        // The new domain reuses this domain's setup so it resolves the same assemblies.
        var domain = AppDomain.CreateDomain("update", null, AppDomain.CurrentDomain.SetupInformation); var client = ClientDomain.In(domain);
        // A named profile, so no name dialog holds the start.
        Directory.CreateDirectory(Path.Combine(temp, "profile")); File.WriteAllText(Path.Combine(temp, "profile", "profile.json"), Wire.Json(Wire.D("name", "Alice", "region", "Europe")));
        // The finally block closes the client and unloads the domain even when an assertion inside
        // run fails.
        try { client.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite"), Path.Combine(temp, "profile")); run(client); }
        finally { client.Close(); AppDomain.Unload(domain); }
    }

    [Fact]
    public void TheRunningClientWatchesOnlyFromItsInstalledFolderAndPromptsNothingOnARefusal() {
        Environment.SetEnvironmentVariable("INFINITE_UPDATE_URL", Serve());
        WithClient(client => {
            // Expected result: the watch stays off for a folder elsewhere, is on for the installed
            // folder, and its interval is 300000 ms, which is five minutes.
            Assert.Equal("False True 300000", client.On(f => {
                // The launch hook is cleared first, because while it is set the watch stays off.
                Set(f, "launchOverride", null); var installed = ClientDomain.Get(f, "folder");
                Set(f, "folder", Path.GetTempPath()); ClientDomain.Call(f, "StartUpdateWatch"); var elsewhere = Watch(f).Enabled;
                Set(f, "folder", installed); ClientDomain.Call(f, "StartUpdateWatch");
                // Five minutes are shortened so the watch's own tick comes now.
                var interval = Watch(f).Interval; Watch(f).Interval = 200; return elsewhere + " " + Watch(f).Enabled + " " + interval;
            }));
            var hit = server.StandardOutput.ReadLineAsync();
            // The server logs the status and path of the announcement request, which shows the
            // shortened tick reached the network.
            Assert.True(hit.Wait(30000)); Assert.Equal("200 GET /windows/current.json", hit.Result);
            client.On(f => { Watch(f).Stop(); return ""; });
            // The loop polls updateChecking every 50 ms for up to 10 s so the refusal has finished
            // before the bar is read.
            for (var w = Stopwatch.StartNew(); client.On(f => ClientDomain.Get(f, "updateChecking").ToString()) == "True" && w.ElapsedMilliseconds < 10000;) System.Threading.Thread.Sleep(50);
            Assert.Equal("False ·  · -", client.On(f => ClientDomain.Get(f, "updatePrompted") + Bar(f)));
        });
    }

    [Fact]
    public void TheUpdateBarCountsDownAndWaitsWhileThePlayerIsBusy() {
        WithClient(client => {
            // The "Update ready" scenario puts the bar in its countdown state without a server.
            client.On(f => { ClientDomain.Call(f, "ApplyScenario", "Update ready"); return ""; });
            Assert.Equal("Infinite 1.04.1 is out · Restarting in 30 s to update · True", client.On(Bar));
            // Ten seconds left, but a room starting holds the restart and pushes the deadline back to 30 s.
            client.On(f => { Set(f, "watchStarting", true); Set(f, "updateRestartAt", DateTime.UtcNow.AddSeconds(10)); ClientDomain.Call(f, "UpdateTimerTick", null, EventArgs.Empty); return ""; });
            Assert.Equal("Infinite 1.04.1 is out · Infinite restarts to install it when you are back in the lobby · False", client.On(Bar));
            // Once the room is no longer starting, the next tick restores the 30 s countdown and
            // re-enables Restart now.
            client.On(f => { Set(f, "watchStarting", false); ClientDomain.Call(f, "UpdateTimerTick", null, EventArgs.Empty); return ""; });
            Assert.Equal("Infinite 1.04.1 is out · Restarting in 30 s to update · True", client.On(Bar));
        });
    }
}

// The managed verifier the updater falls back to, on RFC 6979 A.2.5 (P-256, SHA-256, message "sample").
public class EcdsaP256Tests {
    static readonly byte[] X = Hex("60fed4ba255a9d31c961eb74c6356d68c049b8923b61fa6ce669622e60f29fb6"),
        Y = Hex("7903fe1008b8bc99a41ae9e95628bc64f2f1b20c2d7e9f5177a3c294d4462299"),
        Signature = Hex("efd48b2aacb6a8fd1140dd9cd45e81d69d2c877b56aaf991c34d0ea84eaf3716" +
            "f7cb1c942d657c41d436c7a1b6e29f65f3e900dbb9aff4064dc4ab2f843acda8"),
        Message = Encoding.ASCII.GetBytes("sample");
    /// <summary>
    /// Each pair of characters becomes one byte in base 16. An odd trailing character is dropped.
    /// </summary>
    static byte[] Hex(string s) { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray(); }
    /// <summary>
    /// The array is cloned so the shared vectors stay intact, and only the lowest bit of byte i is
    /// flipped.
    /// </summary>
    static byte[] Flip(byte[] b, int i) { var c = (byte[])b.Clone(); c[i] ^= 1; return c; }

    [Fact]
    public void PublishedVectorVerifies() { Assert.True(EcdsaP256.Verify(X, Y, Message, Signature)); }

    /// <summary>
    /// The last byte of Y loses its low bit, and the test expects Verify to reject the changed key.
    /// </summary>
    [Fact]
    public void AKeyOffTheCurveFails() { Assert.False(EcdsaP256.Verify(X, Flip(Y, 31), Message, Signature)); }
}
