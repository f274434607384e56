/*
 * Runs two emulator processes against each other on loopback ports and checks that the host's
 * recorded journal becomes a saved replay. The constructor lays out a temporary package tree
 * holding the emulator executable and its ini. Launch starts each process through
 * EmulatorSettings.Start and remembers it, so Dispose can kill leftovers and delete the tree. The
 * test polls ReplayCapture.Frames until 60 frames arrive, closes the host window and waits for
 * both clean exits. It then finishes the capture and validates it against the same variant used at
 * launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Infinite;
using Xunit;

// Issue 8: the client's launch (EmulatorSettings.Start, as StartGame calls it) and recorder (ReplayCapture) with the
// emulator stand-in (stubs/Emulator, copied beside the tests as fcadefbneo.exe) in a package's variant folder.
public class EmulatorTests : IDisposable {
    /// <summary>
    /// A fresh directory per test instance, so repeated runs never share a game tree; Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(dir, "Infinite");
    string Game => Path.Combine(Root, "games", "thirdstrike");
    /// <summary>
    /// The one variant that both the launch and Validate see; its driver matches the launch
    /// arguments and its build matches the capture metadata.
    /// </summary>
    readonly Dictionary<string, object> variant = Wire.D("id", "thirdstrike", "name", "Third Strike", "build", "ts-build-0001",
        "path", "games/thirdstrike", "driver", "sfiii3nr1", "replays", true);
    readonly List<Process> started = new List<Process>();

    public EmulatorTests() {
        Directory.CreateDirectory(Path.Combine(Game, "config"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fcadefbneo.exe"), Path.Combine(Game, "fcadefbneo.exe"));
        File.WriteAllText(Path.Combine(Game, "config", "fcadefbneo.ini"), "bAutoPause 1\r\nnAudVolume 100\r\n");
    }
    public void Dispose() {
        foreach (var p in started) { try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { } p.Dispose(); }
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
    /// <summary>
    /// Binds a loopback UDP socket to port 0, takes the port the system assigned and releases it
    /// before returning.
    /// </summary>
    static int Port() { using (var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)c.Client.LocalEndPoint).Port; }

    // StartGame's network launch: quark:direct,<driver>,<emulator port>,127.0.0.1,<peer port>,<side>,<delay>,0.
    Process Launch(int port, int peer, int side, string journal) {
        var info = new ProcessStartInfo(Path.Combine(Game, "fcadefbneo.exe"), "quark:direct,sfiii3nr1," + port + ",127.0.0.1," + peer + "," + side + ",1,0") {
            WorkingDirectory = Game, UseShellExecute = false };
        // Only the host gets the journal path, so only one side writes the frames that
        // capture.Frames counts.
        if (journal != null) info.EnvironmentVariables["INFINITE_RECORD_PATH"] = journal;
        var p = EmulatorSettings.Start(info, Root, Wire.D("variants", new object[] { variant }), "sfiii3nr1", true, false);
        started.Add(p); return p;
    }

    [Fact]
    public void OnlineMatchIsRecordedFromTheEmulatorsJournalAndSavedOnACleanExit() {
        var capture = new ReplayCapture(Path.Combine(dir, "replays"), Wire.D("game", "thirdstrike", "build", "ts-build-0001", "players", "a / b", "side", 0));
        int a = Port(), b = Port();
        var host = Launch(a, b, 0, capture.Journal);
        var guest = Launch(b, a, 1, null);
        var wait = Stopwatch.StartNew();
        // Polls every 100 ms. Either emulator exiting fails the test, and so does passing 30
        // seconds, with the capture's error as the message when it has one.
        while (capture.Frames < 60) {
            Assert.False(host.HasExited || guest.HasExited, "the emulator stopped early");
            Assert.True(wait.Elapsed.TotalSeconds < 30, capture.Error ?? "no frames recorded"); Thread.Sleep(100);
        }
        // Closing the host's window ends the guest's game too.
        host.CloseMainWindow();
        foreach (var p in new[] { host, guest }) { Assert.True(p.WaitForExit(10000)); Assert.Equal(0, p.ExitCode); }
        // The host's exit code was asserted to be 0 just above, so FinishAsync is always told the
        // run ended cleanly here.
        capture.FinishAsync(host.ExitCode == 0).Wait();
        Assert.Null(capture.Error);
        var saved = ReplayCapture.Validate(capture.Metadata, new[] { variant });
        Assert.Equal("Saved", Wire.S(saved, "status"));
        Assert.True(Convert.ToInt32(saved["frames"]) >= 60);
        Assert.True(File.Exists(Path.Combine(Root, "config", "universal", "migration.json")));
    }
}
