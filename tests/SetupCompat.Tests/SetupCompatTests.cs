using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Runs SetupCompat.exe as a process, with LobbyForm.Setup's command line and the portable environment
// (INFINITE_PAYLOAD, INFINITE_HOST_HOME), on a package and synthetic ROM zips built here.
public class SetupCompatTests : IDisposable {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    // SETUPCOMPAT_KEEP=<folder> keeps each test's package there, to run SetupCompat on it by hand.
    static readonly string keep = Environment.GetEnvironmentVariable("SETUPCOMPAT_KEEP");
    readonly string dir = Path.Combine(keep ?? Path.GetTempPath(), "setup compat " + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(dir, "Infinite");
    string Home => Path.Combine(dir, "home");
    string Fightcade => Path.Combine(Home, "Fightcade");
    string Roms => Path.Combine(Fightcade, "emulator", "fbneo", "ROMs");
    string Game => Path.Combine(Root, "games", "thirdstrike");
    readonly Dictionary<string, byte[]> lanes = new Dictionary<string, byte[]>();
    string rom;

    public SetupCompatTests() {
        // Program lanes sfiii3-simm1.0-3 (sfiii3nr1.zip) and sfiii3-simm2.0-3 (sfiii3.zip), 2 MiB each.
        for (int part = 1; part <= 2; part++) for (int lane = 0; lane < 4; lane++) {
            var b = new byte[0x200000]; for (int i = 0; i < b.Length; i++) b[i] = (byte)(i % 251 ^ (part * 16 + lane));
            lanes["sfiii3-simm" + part + "." + lane] = b;
        }
        WriteRoms(lanes);
        var patched = lanes.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
        patched["sfiii3-simm2.0"][16] = 0xCA; patched["sfiii3-simm2.0"][17] = 0xFE;
        rom = ProgramHash(patched);
        var archives = new[] { "sfiii3.zip", "sfiii3nr1.zip" }.ToDictionary(a => a, a => (object)lanes.Keys.Where(k => k.StartsWith(a == "sfiii3.zip" ? "sfiii3-simm2" : "sfiii3-simm1")).ToDictionary(k => k, k => (object)new Dictionary<string, object> {
            { "original", Sha(lanes[k]) }, { "patched", Sha(patched[k]) }, { "edits", k == "sfiii3-simm2.0" ? new object[] { new object[] { 16, "CAFE" } } : new object[0] } }));
        Write(Path.Combine(Root, "portable", "patches.json"), Json.Serialize(new Dictionary<string, object> { { "thirdstrike", new Dictionary<string, object> { { "archives", archives } } } }));
        Write(Path.Combine(Root, "network", "Setup.ps1"), "# Path handed to SetupCompat; never run.\n");
        Write(Path.Combine(Game, "config", "fcadefbneo.ini"), "nVidSelect 0\r\nbAutoPause 1\r\nnAudVolume 100\r\n");
        Write(Path.Combine(Root, "app-manifest.json"), Json.Serialize(new Dictionary<string, object> {
            { "files", new[] { "network/Setup.ps1", "portable/patches.json" }.ToDictionary(f => f, f => (object)Sha(File.ReadAllBytes(Path.Combine(Root, f)))) },
            { "build", "test-build-1" },
            { "variants", new object[] { new Dictionary<string, object> { { "id", "thirdstrike" }, { "name", "Third Strike" }, { "build", "test-build-1" }, { "path", "games/thirdstrike" }, { "driver", "sfiii3nr1" }, { "marker", "infinite.json" }, { "rom_sha256", rom } } } } }));
        Write(Path.Combine(Fightcade, "emulator", "fbneo", "config", "fcadefbneo.ini"), "nVidSelect 3\r\nbAutoPause 1\r\nnAudVolume 7\r\nbVidSaveSize 1\r\n");
        Write(Path.Combine(Fightcade, "emulator", "fbneo", "config", "games", "sfiii3nr1.ini"), "input \"P1 Up\" switch 0x4001\r\ninput \"Region\" constant 0x03\r\n");
    }

    public void Dispose() { if (keep == null) try { Directory.Delete(dir, true); } catch { } }

    // Creates a form handle, so it needs an X display (run the tests under xvfb-run).
    [Fact] public void RuntimeCheck() {
        var r = Run("--runtime-check");
        Assert.True(r.Item1 == 0 && (string)r.Item2["status"] == "ok", Json.Serialize(r.Item2));
    }

    [Fact] public void DiscoverFindsTheInstallUnderHostHome() {
        var r = Run(Request("Discover"));
        Assert.Equal(0, r.Item1); Assert.Equal("ok", r.Item2["status"]);
        var s = (Dictionary<string, object>)Assert.Single((object[])r.Item2["sources"]);
        Assert.Equal(Fightcade, s["root"]);
        Assert.Equal(Path.Combine(Fightcade, "emulator", "fbneo"), s["fbneo"]);
        Assert.Equal(Path.Combine(Fightcade, "emulator", "fbneo", "config", "fcadefbneo.ini"), s["config"]);
    }

    [Fact] public void PrepareBuildsPatchedRomsFromTheDiscoveredInstallThenReusesThem() {
        var r = Run(Request("Prepare"));
        Assert.Equal(0, r.Item1); Assert.Equal("ready", r.Item2["status"]); Assert.Equal("test-build-1", r.Item2["build"]);
        var p = (Dictionary<string, object>)Assert.Single((object[])r.Item2["preferences"]);
        Assert.Equal(rom, p["rom_sha256"]); Assert.Equal("success", ((Dictionary<string, object>)p["preferences"])["status"]);
        var marker = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Game, "roms", "infinite.json")));
        Assert.Equal(rom, marker["patched_program_sha256"]);
        using (var z = ZipFile.OpenRead(Path.Combine(Game, "roms", "sfiii3.zip"))) {
            Assert.Equal(new[] { "sfiii3-simm2.0", "sfiii3-simm2.1", "sfiii3-simm2.2", "sfiii3-simm2.3" }, z.Entries.Select(e => e.FullName));
            var m = new MemoryStream(); using (var s = z.GetEntry("sfiii3-simm2.0").Open()) s.CopyTo(m);
            Assert.Equal(new byte[] { 0xCA, 0xFE }, m.ToArray().Skip(16).Take(2));
        }
        foreach (var a in new[] { "sfiii3.zip", "sfiii3nr1.zip" }) Assert.Equal(Sha(File.ReadAllBytes(Path.Combine(Game, "roms", a))), ((Dictionary<string, object>)marker["archives"])[a]);
        var ini = File.ReadAllLines(Path.Combine(Game, "config", "fcadefbneo.ini"));
        Assert.Equal(new[] { "nVidSelect 3", "bAutoPause 0", "nAudVolume 7" }, ini);
        // With the source gone, a second run keeps the published roms/ instead of asking for a folder.
        Directory.Delete(Roms, true);
        r = Run(Request("Prepare"));
        Assert.Equal("ready", r.Item2["status"]);
    }

    [Fact] public void ImportWithRefreshReplacesSavedPreferences() {
        Write(Path.Combine(Game, "config", "import.json"), "{\"status\":\"success\",\"source\":\"old\"}");
        var r = Run(Request("Import", Fightcade, true));
        Assert.Equal(0, r.Item1); Assert.Equal("ok", r.Item2["status"]);
        var p = (Dictionary<string, object>)Assert.Single((object[])r.Item2["preferences"]);
        Assert.Equal(Path.Combine(Fightcade, "emulator", "fbneo", "config", "fcadefbneo.ini"), p["source"]);
        Assert.Equal(new[] { "nVidSelect 3", "bAutoPause 0", "nAudVolume 7" }, File.ReadAllLines(Path.Combine(Game, "config", "fcadefbneo.ini")));
        Assert.Equal(new[] { "version 0x029744", "analog 0x0100", "cpu 0x0100", "", "input \"P1 Up\" switch 0x4001", "input \"Region\" constant 0x01", "input \"Fake Dip\" constant 0x00" },
            File.ReadAllLines(Path.Combine(Game, "config", "games", "sfiii3nr1.ini")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Game, "config", "pre-import")));
    }

    [Fact] public void RefusesRequestsOutsideThePackagesOwnSetup() {
        Assert.Equal(Error("Unsupported setup mode"), Run(Request("prepare")));
        Assert.Equal(Error("Arbitrary scripts are not supported"), Run(Request("Prepare", script: Path.Combine(Root, "Setup.ps1"))));
        Assert.Equal(Error("Setup payload mismatch"), Run(Request("Prepare"), payload: Path.Combine(dir, "other")));
        File.AppendAllText(Path.Combine(Root, "portable", "patches.json"), " ");
        Assert.Equal(Error("Missing or changed application file: portable/patches.json"), Run(Request("Discover")));
    }

    [Fact] public void RefusesWrongOrMissingOriginalRoms() {
        var empty = Path.Combine(dir, "empty"); Directory.CreateDirectory(empty);
        File.Copy(Path.Combine(Roms, "sfiii3.zip"), Path.Combine(empty, "sfiii3.zip"));
        var r = Run(Request("Prepare", empty));
        Assert.Equal(0, r.Item1); Assert.Equal("needs_source", r.Item2["status"]); Assert.Equal(empty, r.Item2["folder"]);
        Assert.Equal("sfiii3.zip and sfiii3nr1.zip were not found. Both files must be in the folder, under exactly those names.", r.Item2["problem"]);
        var tampered = lanes.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone()); tampered["sfiii3-simm2.3"][5] ^= 1;
        WriteRoms(tampered);
        Assert.Equal(Error("Wrong original ROM member: sfiii3.zip/sfiii3-simm2.3"), Run(Request("Prepare", Fightcade)));
        Assert.False(Directory.Exists(Path.Combine(Game, "roms")));
    }

    static Tuple<int, Dictionary<string, object>> Error(string message) => Tuple.Create(1, new Dictionary<string, object> { { "status", "error" }, { "message", message } });

    // LobbyForm.Setup's argument string and its Quote().
    string Request(string mode, string source = "", bool refresh = false, string script = null) =>
        "-File " + Q(script ?? Path.Combine(Root, "network", "Setup.ps1")) + " -PackageRoot " + Q(Root) + " -Mode " + mode + (source != "" ? " -SourcePath " + Q(source) : "") + (refresh ? " -Refresh" : "");
    static string Q(string x) => "\"" + x.Replace("\"", "").TrimEnd('\\') + "\"";

    Tuple<int, Dictionary<string, object>> Run(string args, string payload = null) {
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupCompat.exe"), args) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.EnvironmentVariables["INFINITE_PAYLOAD"] = payload ?? Root;
        psi.EnvironmentVariables["INFINITE_HOST_HOME"] = Home;
        psi.EnvironmentVariables.Remove("INFINITE_FIGHTCADE_ROOT");
        using (var p = Process.Start(psi)) {
            var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(120000), "SetupCompat timed out");
            var lines = output.Result.Trim().Split('\n');
            Assert.True(lines.Length == 1 && lines[0] != "", "Expected one JSON line: " + output.Result + error.Result);
            return Tuple.Create(p.ExitCode, (Dictionary<string, object>)Json.DeserializeObject(lines[0]));
        }
    }

    void WriteRoms(Dictionary<string, byte[]> members) {
        Directory.CreateDirectory(Roms);
        foreach (var a in new[] { "sfiii3.zip", "sfiii3nr1.zip" }) {
            var f = Path.Combine(Roms, a); File.Delete(f);
            using (var z = ZipFile.Open(f, ZipArchiveMode.Create))
                foreach (var m in members.Where(x => x.Key.StartsWith(a == "sfiii3.zip" ? "sfiii3-simm2" : "sfiii3-simm1")))
                    using (var s = z.CreateEntry(m.Key, CompressionLevel.Fastest).Open()) s.Write(m.Value, 0, m.Value.Length);
        }
    }

    static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }

    // rom_sha256: the lanes interleaved byte by byte (sfiii3nr1 low 8 MiB, sfiii3 high), each word XORed with
    // the CPS3 address mask for 0x06000000 + offset, then hashed.
    static string ProgramHash(Dictionary<string, byte[]> l) {
        var img = new byte[0x1000000];
        for (int part = 1; part <= 2; part++) for (int lane = 0; lane < 4; lane++) {
            var m = l["sfiii3-simm" + part + "." + lane]; for (int i = 0; i < m.Length; i++) img[(part - 1) * 0x800000 + i * 4 + lane] = m[i];
        }
        for (int i = 0; i < img.Length; i += 4) { uint k = Mask((uint)(0x06000000 + i)); img[i] ^= (byte)(k >> 24); img[i + 1] ^= (byte)(k >> 16); img[i + 2] ^= (byte)(k >> 8); img[i + 3] ^= (byte)k; }
        return Sha(img);
    }
    static uint Rol(uint v, int n) => ((v << n) | (v >> (16 - n))) & 0xffff;
    static uint RotXor(uint v, uint key) { uint x = (v + Rol(v, 2)) & 0xffff; return Rol(x, 4) ^ (x & (v ^ key)); }
    static uint Mask(uint a) {
        uint x = a ^ 0xa55432b4, d = RotXor((x & 0xffff) ^ 0xffff, 0x9981);
        d ^= ((x >> 16) ^ 0xffff) & 0xffff; d = RotXor(d, 0xc12); d ^= (x & 0xffff) ^ 0x9981;
        return d | (d << 16);
    }
}
