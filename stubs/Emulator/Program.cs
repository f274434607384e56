// Stand-in for the emulator host program (fcadefbneo.exe): a tiny two-player game run the way the client launches the emulator.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EmulatorStandIn {
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      Game game;
      try { game = new Game(args); }
      catch (Exception e) { Console.Error.WriteLine("fcadefbneo: " + e.Message); return 1; }
      using (var form = new GameForm(game)) { CloseOnTerm(form); Application.Run(form); }
      return game.Stop();
    }

    // Under Mono, Process.CloseMainWindow arrives as SIGTERM; it closes the window as its close box does.
    static void CloseOnTerm(Form form) {
      Type signal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756"),
        signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
      if (signal == null || signum == null) return;
      var term = (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(signum, "SIGTERM"));
      form.HandleCreated += delegate {
        // A window already closing (its peer left) has nothing more to close.
        new Thread(() => { term.WaitOne(); try { form.BeginInvoke((Action)form.Close); } catch (InvalidOperationException) { } }) { IsBackground = true }.Start();
      };
    }
  }

  // One session: arguments, settings, the game state, the peer link, the journal and the spectator stream.
  sealed partial class Game {
    const int FrameTicks = 16667, StatsEvery = 30, Streaming = 10000000;
    public readonly string Driver, Savestate = "", Script = "";
    public readonly bool Windowed, Network, Spectate, AutoPause, Fullscreen;
    public readonly int Side, Delay, Volume;
    public readonly Dictionary<string, string> Global, Input;
    public int Frame, X0 = 80, X1 = 240, Y0 = 160, Y1 = 160;
    public string Notice = "";
    public ushort Keys;
    public bool Ended, PeerLeft;
    readonly UdpClient link;
    readonly IPEndPoint remote;
    readonly Dictionary<int, ushort> local = new Dictionary<int, ushort>(), peer = new Dictionary<int, ushort>();
    int localNext, packets, checkFrame = -1, checkSum, desyncAt = -1;
    readonly Dictionary<int, int> sums = new Dictionary<int, int>();
    readonly bool desyncEvents = Environment.GetEnvironmentVariable("INFINITE_DESYNC_EVENTS") == "1",
      rankedSignals = Environment.GetEnvironmentVariable("INFINITE_RANKED_SIGNALS") == "1";
    readonly int[] rounds = new int[2];
    bool armed;
    readonly FileStream journal;
    readonly string statusPath = Environment.GetEnvironmentVariable("INFINITE_PLAYBACK_STATUS_PATH") ?? "",
      desyncLog = Environment.GetEnvironmentVariable("INFINITE_DESYNC_LOG") ?? "";
    FileStream playback;
    int playbackState, playbackInput;
    readonly byte[] initial;
    readonly Stopwatch clock = Stopwatch.StartNew();
    long ticks;

    public Game(string[] args) {
      var rest = args.Where(a => a != "-w").ToList();
      Windowed = rest.Count != args.Length;
      if (rest.Count == 0) throw new ArgumentException("no game given");
      if (rest[0].StartsWith("quark:direct,")) {
        // quark:direct,<driver>,<local port>,<host>,<remote port>,<side>,<delay>,<ranked>
        var q = rest[0].Substring(13).Split(',');
        if (q.Length != 7) throw new ArgumentException("bad quark:direct arguments");
        Driver = q[0];
        int port = int.Parse(q[1]), remotePort = int.Parse(q[3]);
        Side = int.Parse(q[4]); Delay = int.Parse(q[5]);
        // A stream to play back (a spectated match or a saved replay) takes the place of the peer.
        Spectate = (Environment.GetEnvironmentVariable("INFINITE_PLAYBACK_PATH") ?? "") != "";
        Network = port != 0 && !Spectate;
        if (Network) {
          link = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
          remote = new IPEndPoint(IPAddress.Parse(q[2]), remotePort);
        }
      } else Driver = rest[0];
      foreach (string a in rest.Skip(1)) {
        string path = Uri.UnescapeDataString(a);
        if (path.EndsWith(".fs", StringComparison.OrdinalIgnoreCase)) Savestate = path;
        else if (path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)) Script = path;
        else throw new ArgumentException("unknown argument " + a);
      }
      // Scripts run from the working folder, as the client passes them; a missing script stops the launch.
      if (Script != "" && !File.Exists(Script)) throw new FileNotFoundException("script not found: " + Script);
      if (Script != "") Say("script " + Path.GetFileName(Script) + " (" + File.ReadAllLines(Script).Length + " lines)");
      Global = Settings("INFINITE_SETTINGS_GLOBAL", "INFINITE_SETTINGS_SESSION_GLOBAL");
      Input = Settings("INFINITE_SETTINGS_INPUT", "INFINITE_SETTINGS_SESSION_INPUT");
      AutoPause = Number(Global, "bAutoPause", 0) == 1;
      Fullscreen = Number(Global, "nVidFullscreen", 0) == 1 && !Windowed;
      Volume = Number(Global, "nAudVolume", 10000);
      if (Savestate != "" && !File.Exists(Savestate)) { Say("savestate missing: " + Savestate); Savestate = ""; }
      initial = InitialState();
      if (Spectate) OpenPlayback();
      string record = Environment.GetEnvironmentVariable("INFINITE_RECORD_PATH") ?? "";
      if (record != "" && !Spectate) {
        journal = new FileStream(record, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete);
        journal.Write(Encoding.ASCII.GetBytes("INFJRN1\0"), 0, 8);
        Record(1, 0, initial);
      }
      for (; localNext < Delay; localNext++) local[localNext] = 0;
      Log("start " + string.Join(" ", args));
    }

    void Say(string text) { Notice = Notice == "" ? text : Notice + "; " + text; }

    // The shared file first, then the session overlay; later lines win per key.
    static Dictionary<string, string> Settings(string shared, string session) {
      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string name in new[] { shared, session }) {
        string path = Environment.GetEnvironmentVariable(name) ?? "";
        if (path == "") continue;
        foreach (string raw in File.ReadAllLines(path)) {
          string line = raw.Trim();
          if (line == "" || line.StartsWith("//") || line.StartsWith(";")) continue;
          int quote = line.StartsWith("input ") || line.StartsWith("macro ") ? line.IndexOf('"', line.IndexOf('"') + 1) + 1 : 0;
          int space = line.IndexOfAny(new[] { ' ', '\t' }, quote);
          values[space < 0 ? line : line.Substring(0, space)] = space < 0 ? "" : line.Substring(space).Trim();
        }
      }
      return values;
    }

    static int Number(Dictionary<string, string> values, string key, int fallback) {
      string text; int n;
      if (!values.TryGetValue(key, out text)) return fallback;
      if (text.StartsWith("0x")) return int.TryParse(text.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out n) ? n : fallback;
      return int.TryParse(text, out n) ? n : fallback;
    }

    // 64 bytes: tag, the two positions, then the SHA-256 of the ROM set and savestate the session started from.
    byte[] InitialState() {
      var state = new byte[64];
      Encoding.ASCII.GetBytes("SISTATE1").CopyTo(state, 0);
      BitConverter.GetBytes(X0).CopyTo(state, 8); BitConverter.GetBytes(X1).CopyTo(state, 12);
      using (var sha = SHA256.Create()) {
        string rom = Path.Combine("roms", Driver + ".zip");
        var seed = new List<byte>(Encoding.ASCII.GetBytes(Driver));
        if (File.Exists(rom)) seed.AddRange(File.ReadAllBytes(rom)); else Say("ROM set missing: " + rom);
        if (Savestate != "") seed.AddRange(File.ReadAllBytes(Savestate));
        sha.ComputeHash(seed.ToArray()).CopyTo(state, 32);
      }
      return state;
    }

    void OpenPlayback() {
      string path = Environment.GetEnvironmentVariable("INFINITE_PLAYBACK_PATH") ?? "";
      playback = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      var head = new byte[20];
      if (playback.Read(head, 0, 20) != 20 || Encoding.ASCII.GetString(head, 0, 8) != "INFRPL1\0") throw new IOException("not a replay stream: " + path);
      playbackState = BitConverter.ToInt32(head, 8); playbackInput = BitConverter.ToInt32(head, 12);
      if (playbackState < 24 || playbackInput < 1 || playbackInput > 128) throw new IOException("bad replay header");
      var state = new byte[playbackState];
      playback.Read(state, 0, state.Length);
      if (Encoding.ASCII.GetString(state, 0, 8) == "SISTATE1") { X0 = BitConverter.ToInt32(state, 8); X1 = BitConverter.ToInt32(state, 12); }
    }

    void Record(int type, int frame, byte[] payload) {
      var head = new byte[12];
      BitConverter.GetBytes(type).CopyTo(head, 0); BitConverter.GetBytes(frame).CopyTo(head, 4); BitConverter.GetBytes(payload.Length).CopyTo(head, 8);
      // One write per record, so the reader never sees a header without its payload for long.
      journal.Write(head.Concat(payload).ToArray(), 0, 12 + payload.Length);
      journal.Flush();
    }

    void Log(string line) {
      if (desyncLog != "") try { File.AppendAllText(desyncLog, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine); } catch (IOException) { }
    }

    // Runs the frames due since the last call at 60 per second.
    public void Tick(bool active) {
      long due = clock.Elapsed.Ticks / (FrameTicks * 10L) - ticks;
      for (int i = 0; i < Math.Min(due, 4); i++) if (!(AutoPause && !active && !Network && !Spectate)) Step();
      ticks += due;
    }

    void Step() {
      if (Spectate) { Play(); return; }
      if (!Network) { Advance(Side == 0 ? Keys : (ushort)0, Side == 1 ? Keys : (ushort)0); return; }
      // Lockstep: the local input for a frame is taken Delay frames early and sent with the last 16 until both sides hold it.
      if (localNext <= Frame + Delay) local[localNext++] = Keys;
      int first = Math.Max(0, localNext - 16);
      var packet = new List<byte>(Encoding.ASCII.GetBytes("QKF1"));
      packet.AddRange(BitConverter.GetBytes(first)); packet.Add((byte)(localNext - first));
      for (int f = first; f < localNext; f++) packet.AddRange(BitConverter.GetBytes(local[f]));
      link.Send(packet.ToArray(), packet.Count, remote);
      // The last state check goes beside the inputs: "QKS1", frame, checksum.
      if (checkFrame >= 0) link.Send(Encoding.ASCII.GetBytes("QKS1").Concat(BitConverter.GetBytes(checkFrame)).Concat(BitConverter.GetBytes(checkSum)).ToArray(), 12, remote);
      while (link.Available > 0) {
        IPEndPoint from = null; byte[] data;
        try { data = link.Receive(ref from); } catch (SocketException) { continue; }
        if (data.Length == 12 && Encoding.ASCII.GetString(data, 0, 4) == "QKS1") { Check(BitConverter.ToInt32(data, 4), BitConverter.ToInt32(data, 8)); continue; }
        if (data.Length == 4 && Encoding.ASCII.GetString(data) == "QKB1") { PeerLeft = true; continue; }
        if (data.Length < 9 || Encoding.ASCII.GetString(data, 0, 4) != "QKF1" || data.Length != 9 + data[8] * 2) continue;
        packets++;
        int start = BitConverter.ToInt32(data, 4);
        for (int j = 0; j < data[8]; j++) if (!peer.ContainsKey(start + j)) peer[start + j] = BitConverter.ToUInt16(data, 9 + j * 2);
      }
      ushort mine, theirs;
      if (!local.TryGetValue(Frame, out mine) || !peer.TryGetValue(Frame, out theirs)) { Notice = "waiting for the other player"; return; }
      Notice = "";
      local.Remove(Frame - 16); peer.Remove(Frame);
      if (Side == 0) Advance(mine, theirs); else Advance(theirs, mine);
    }

    void Advance(ushort p0, ushort p1) {
      Move(p0, ref X0, ref Y0); Move(p1, ref X1, ref Y1);
      if (journal != null) {
        Record(2, Frame, BitConverter.GetBytes(p0).Concat(BitConverter.GetBytes(p1)).ToArray());
        // Lockstep never predicts, so the window is 0 and everything up to two frames back is final.
        if (Frame % StatsEvery == 0) Record(7, Frame, new[] { 0, Delay, peer.Count, local.Count, packets, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
      }
      Frame++;
      if (Network && journal != null && rankedSignals && Frame % 90 == 0) RankedSignal();
      // Every second the state (positions and the session's starting hash) is checked against the peer's.
      if (Network && Frame % 60 == 0) { checkFrame = Frame; checkSum = BitConverter.ToInt32(SHA256.Create().ComputeHash(initial.Concat(new[] { X0, Y0, X1, Y1 }.SelectMany(BitConverter.GetBytes)).ToArray()), 0); sums[Frame] = checkSum; }
    }

    // Ranked observations (type 11, eight int32): a game is two won rounds of 90 frames, each round going to the player
    // nearer the middle; the first record arms a game, the last gives the winner and both round counts.
    void RankedSignal() {
      if (!armed) { armed = true; Record(11, Frame, new[] { 2, 2, 1, 1, 0, 0, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray()); return; }
      int w = Math.Abs(X0 - 160) <= Math.Abs(X1 - 160) ? 0 : 1;
      if (++rounds[w] < 2) return;
      Record(11, Frame, new[] { 2, 6, 1, 0, rounds[0], rounds[1], w, 1 - w }.SelectMany(BitConverter.GetBytes).ToArray());
      rounds[0] = rounds[1] = 0; armed = false;
    }

    // The first frame whose checks differ is the desync: a type 13 report (frame, ..., exact flag at 24) when asked for, and a line in the bridge log.
    void Check(int frame, int sum) {
      int mine;
      if (desyncAt >= 0 || !sums.TryGetValue(frame, out mine) || mine == sum) return;
      desyncAt = frame; Log("desync frame " + frame + " local " + mine.ToString("x8") + " peer " + sum.ToString("x8"));
      if (journal != null && desyncEvents) Record(13, frame, new[] { frame, 0, 0, 0, 0, 0, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
    }

    static void Move(ushort input, ref int x, ref int y) {
      if ((input & 1) != 0) y -= 2; if ((input & 2) != 0) y += 2;
      if ((input & 4) != 0) x -= 2; if ((input & 8) != 0) x += 2;
      x = Math.Max(10, Math.Min(310, x)); y = Math.Max(40, Math.Min(230, y));
    }

    // Plays the growing stream; the frame count at offset 16 stays at 10000000 until the stream is complete.
    void Play() {
      if (Ended) return;
      var count = new byte[4];
      playback.Position = 16; playback.Read(count, 0, 4);
      int total = BitConverter.ToInt32(count, 0);
      long available = (playback.Length - 20 - playbackState) / playbackInput;
      if (Frame < available) {
        var input = new byte[playbackInput];
        playback.Position = 20L + playbackState + (long)Frame * playbackInput;
        playback.Read(input, 0, input.Length);
        Advance(playbackInput >= 2 ? BitConverter.ToUInt16(input, 0) : input[0], playbackInput >= 4 ? BitConverter.ToUInt16(input, 2) : (ushort)0);
        Notice = "watching, " + (available - Frame) + " frames buffered";
        if (Frame % StatsEvery == 0) Status();
      }
      if (total != Streaming && Frame >= total) { Ended = true; Notice = "stream ended"; Status(); }
    }

    // The status file holds the number of frames shown, as a little-endian int32.
    void Status() {
      if (statusPath == "") return;
      string temp = statusPath + ".tmp";
      File.WriteAllBytes(temp, BitConverter.GetBytes(Frame));
      if (File.Exists(statusPath)) File.Replace(temp, statusPath, null); else File.Move(temp, statusPath);
    }

    public int Stop() {
      Log("stop frame " + Frame + " packets " + packets);
      if (Path.GetFileName(Script) == "record_entry.lua") SaveTake();
      if (journal != null) journal.Dispose();
      if (playback != null) playback.Dispose();
      // "QKB1" tells the peer this side has left, so its game ends too.
      if (link != null) { link.Send(Encoding.ASCII.GetBytes("QKB1"), 4, remote); link.Close(); }
      return 0;
    }
  }

  // What the trial recorder script leaves when its session ends, in <package>/config/trials/recordings: the take
  // (a journal whose type 3 record describes it, from config/trials/record_context.lua), its starting state and its manifest.
  partial class Game {
    void SaveTake() {
      string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(Script))), dir = Path.Combine(root, "config", "trials", "recordings");
      string take = "take_" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff"), context = Path.Combine(root, "config", "trials", "record_context.lua");
      var fields = System.Text.RegularExpressions.Regex.Matches(File.Exists(context) ? File.ReadAllText(context) : "", "\\[(\"[a-z0-9_]+\")\\]=(\"[^\"]*\")")
        .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value);
      string manifest = "{\"take\":\"" + take + "\",\"room\":0,\"frames\":" + Frame + string.Concat(fields.Select(f => "," + f)) + "}";
      var data = new MemoryStream();
      foreach (var part in new[] { Encoding.ASCII.GetBytes("INFJRN1\0"), Head(1, initial.Length), initial, Head(3, Encoding.UTF8.GetByteCount(manifest)), Encoding.UTF8.GetBytes(manifest) }) data.Write(part, 0, part.Length);
      Directory.CreateDirectory(dir);
      File.WriteAllBytes(Path.Combine(dir, take + ".fs"), Savestate != "" ? File.ReadAllBytes(Savestate) : initial);
      File.WriteAllBytes(Path.Combine(dir, take + ".ggpr"), data.ToArray());
      File.WriteAllText(Path.Combine(dir, take + "_submission.json"), manifest);
    }
    static byte[] Head(int type, int length) { return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(length)).ToArray(); }
  }

  sealed class GameForm : Form {
    readonly Game game;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 8 };

    public GameForm(Game game) {
      this.game = game;
      Text = game.Driver + (game.Spectate ? Environment.GetEnvironmentVariable("INFINITE_SPECTATE") == "1" ? " - spectating" : " - replay" : game.Network ? " - netplay" : "");
      ClientSize = new Size(320, 240);
      DoubleBuffered = true; KeyPreview = true;
      if (game.Fullscreen) WindowState = FormWindowState.Maximized;
      KeyDown += (s, e) => game.Keys |= Bit(e.KeyCode);
      KeyUp += (s, e) => game.Keys &= (ushort)~Bit(e.KeyCode);
      timer.Tick += (s, e) => { game.Tick(ActiveForm == this); Invalidate(); if (game.PeerLeft) Close(); };
      timer.Start();
    }

    // Arrows move; Z X C A S D are the six buttons.
    static ushort Bit(Keys key) {
      int i = Array.IndexOf(new[] { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Z, Keys.X, Keys.C, Keys.A, Keys.S, Keys.D }, key);
      return i < 0 ? (ushort)0 : (ushort)(1 << i);
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.Clear(Color.FromArgb(24, 28, 40));
      g.FillRectangle(Brushes.OrangeRed, game.X0 - 8, game.Y0 - 8, 16, 16);
      g.FillRectangle(Brushes.DeepSkyBlue, game.X1 - 8, game.Y1 - 8, 16, 16);
      g.DrawString("frame " + game.Frame + "  settings " + game.Global.Count + "/" + game.Input.Count + "  volume " + game.Volume,
        Font, Brushes.White, 4, 4);
      g.DrawString(game.Notice, Font, Brushes.Gold, 4, 20);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); base.OnFormClosed(e); }
  }
}
