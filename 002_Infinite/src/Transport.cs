using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Infinite {
  /// <summary>
  /// The direct UDP link of a match. One socket (ExternalPort) registers with the lobby's UDP port,
  /// reaches the peer and answers the lobby's ping probes; a second, loopback-only socket
  /// (LocalPort) is where the emulator sends its netplay packets, which are relayed to the peer
  /// and back. Control packets are JSON objects; relayed emulator packets start with byte 1.
  /// </summary>
  public sealed class Transport : IDisposable {
    const byte Relay = 1;
    const int Window = 20, AutoSamples = 8;
    readonly object gate = new object();
    readonly UdpClient socket, emulator;
    readonly IPEndPoint lobby;
    readonly string id, token;
    readonly bool loopback;
    readonly long reachMs;
    readonly Stopwatch clock = Stopwatch.StartNew();
    volatile bool disposed;

    long nextRegister, lobbyHeard;
    string roomId, roomKey;
    int side;
    bool delayRequired, delayAcked;
    long roomSince, lastHeard, lastHello, lastPing, lastDelay;
    int pingSeq;
    readonly List<IPEndPoint> candidates = new List<IPEndPoint>();
    readonly Dictionary<int, long> pings = new Dictionary<int, long>();
    readonly List<double> rtts = new List<double>();
    IPEndPoint peer, emulatorAt;
    readonly Dictionary<string, Probe> probes = new Dictionary<string, Probe>();
    readonly Dictionary<string, KeyValuePair<double, long>> roster = new Dictionary<string, KeyValuePair<double, long>>();
    Dictionary<string, object> closing;
    long lastClose;
    TaskCompletionSource<bool> closed;

    sealed class Probe {
      public string Id, Peer, Key;
      public List<IPEndPoint> Candidates;
      public DateTime Expires = DateTime.MaxValue;
      public long Sent;
      public int Seq;
      public double Rtt = -1;
      public readonly Dictionary<int, long> Out = new Dictionary<int, long>();
    }

    public int LocalPort { get; private set; }
    public int ExternalPort { get; private set; }
    public bool Registered { get; private set; }
    public bool Ready { get; private set; }
    public string Error { get; private set; }
    public string Peer { get; private set; }
    public double Ping { get; private set; }
    public double DelayMedianRtt { get; private set; }
    public double DelayJitter { get; private set; }
    public int LocalFrameDelay { get; private set; }
    public int PeerFrameDelay { get; private set; }
    public bool LocalFrameDelayAutomatic { get; private set; }
    public bool PeerFrameDelayAutomatic { get; private set; }
    /// <summary>Ready, and, once a delay is required, both delays known and the local one acknowledged.</summary>
    public bool FrameDelayReady { get { lock (gate) return Ready && (!delayRequired || LocalFrameDelay >= 0 && PeerFrameDelay >= 0 && delayAcked); } }
    public bool AutomaticDelayReady { get { lock (gate) return rtts.Count >= AutoSamples; } }
    public int MeasuredAutomaticDelay { get { lock (gate) return FrameDelayPolicy.Automatic(DelayMedianRtt, DelayJitter); } }
    /// <summary>The lobby's last answer to the UDP registration.</summary>
    public Dictionary<string, object> Hello { get; private set; }

    /// <summary>
    /// lobby is the lobby's UDP port; id and token are the session from hello. With loopback set
    /// (tests, two clients on one machine) the sockets bind to 127.0.0.1 and only loopback
    /// candidates are tried. reachSeconds is how long the peer may take to answer before Error.
    /// </summary>
    public Transport(IPEndPoint lobby, string id, string token, bool loopback, int reachSeconds) {
      this.lobby = lobby; this.id = id; this.token = token; this.loopback = loopback; reachMs = reachSeconds * 1000L;
      Hello = new Dictionary<string, object>(); Error = Peer = ""; Ping = DelayMedianRtt = DelayJitter = -1; LocalFrameDelay = PeerFrameDelay = -1;
      socket = new UdpClient(new IPEndPoint(loopback ? IPAddress.Loopback : IPAddress.Any, 0));
      emulator = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      ExternalPort = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
      LocalPort = ((IPEndPoint)emulator.Client.LocalEndPoint).Port;
      Start(() => Receive(socket, FromNetwork));
      Start(() => Receive(emulator, FromEmulator));
      Start(Tick);
    }

    static void Start(ThreadStart body) { new Thread(body) { IsBackground = true }.Start(); }

    public void SetRoom(string id, string key, int side) {
      lock (gate) {
        if (id == roomId && key == roomKey && side == this.side) return;
        ClearRoomLocked();
        roomId = id; roomKey = key; this.side = side; roomSince = clock.ElapsedMilliseconds;
      }
    }

    /// <summary>A crew handover is a fresh connection under the handover's id and key.</summary>
    public void SetHandover(string id, string key, int side) { SetRoom(id, key, side); }

    public void RequireFrameDelay() { lock (gate) delayRequired = true; }

    public void SetCandidates(IEnumerable<string> list) {
      lock (gate) { candidates.Clear(); candidates.AddRange(Endpoints(list)); }
    }

    /// <summary>Sets the local delay (clamped to 0-8) and sends it to the peer until acknowledged.</summary>
    public void SetFrameDelay(int frames, bool automatic) {
      lock (gate) { LocalFrameDelay = FrameDelayPolicy.Clamp(frames); LocalFrameDelayAutomatic = automatic; delayAcked = false; lastDelay = 0; }
    }

    public void ClearRoom() { lock (gate) ClearRoomLocked(); }

    /// <summary>Forgets the room, the lobby probes and their pings.</summary>
    public void Reset() { lock (gate) { ClearRoomLocked(); probes.Clear(); roster.Clear(); } }

    /// <summary>
    /// Sends the message to the peer; one with expects_response is repeated until the peer
    /// answers, which FinishClose waits for.
    /// </summary>
    public Task CloseAsync(Dictionary<string, object> message) {
      lock (gate) {
        if (peer == null) return Task.FromResult(0);
        Send(Wire.D("t", "close", "message", message), peer); lastClose = clock.ElapsedMilliseconds;
        if (Wire.S(message, "expects_response") == "True") { closing = message; closed = new TaskCompletionSource<bool>(); }
      }
      return Task.FromResult(0);
    }

    /// <summary>Null when no answer is awaited; otherwise ends at the peer's answer or after seconds.</summary>
    public Task FinishClose(int seconds) {
      TaskCompletionSource<bool> wait;
      lock (gate) { if (closing == null) return null; wait = closed; }
      return Task.WhenAny(wait.Task, Task.Delay(seconds * 1000)).ContinueWith(t => { lock (gate) closing = null; });
    }

    void ClearRoomLocked() {
      roomId = roomKey = null; side = 0; candidates.Clear(); peer = emulatorAt = null; closing = null;
      Ready = false; Error = Peer = ""; delayRequired = delayAcked = false;
      LocalFrameDelay = PeerFrameDelay = -1; LocalFrameDelayAutomatic = PeerFrameDelayAutomatic = false;
      pings.Clear(); rtts.Clear(); Ping = DelayMedianRtt = DelayJitter = -1;
    }

    /// <summary>The emulator's own port on 127.0.0.1; packets from the peer are passed to it.</summary>
    public void AttachEmulator(int port) { lock (gate) emulatorAt = new IPEndPoint(IPAddress.Loopback, port); }

    /// <summary>
    /// Replaces the lobby's ping probes. A probe still listed keeps its measurement; each one is
    /// {id, peer, candidates, key, expires}.
    /// </summary>
    public void SetLobbyProbes(Dictionary<string, object>[] list) {
      lock (gate) {
        var keep = new HashSet<string>();
        foreach (var p in list ?? new Dictionary<string, object>[0]) {
          string pid = Wire.S(p, "id");
          if (pid == "" || Wire.S(p, "peer") == "") continue;
          keep.Add(pid);
          Probe probe;
          if (!probes.TryGetValue(pid, out probe)) probes[pid] = probe = new Probe { Id = pid };
          probe.Peer = Wire.S(p, "peer"); probe.Key = Wire.S(p, "key");
          probe.Candidates = Endpoints(p.ContainsKey("candidates") && p["candidates"] is System.Collections.IEnumerable && !(p["candidates"] is string)
            ? ((System.Collections.IEnumerable)p["candidates"]).Cast<object>().Select(Convert.ToString) : new string[0]);
          DateTime expires;
          if (DateTime.TryParse(Wire.S(p, "expires"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expires)) probe.Expires = expires;
        }
        foreach (string gone in probes.Keys.Where(k => !keep.Contains(k)).ToArray()) probes.Remove(gone);
      }
    }

    /// <summary>The last probe round trip to a player in ms, or -1.</summary>
    public double LobbyRosterPing(string player) {
      lock (gate) { KeyValuePair<double, long> r; return roster.TryGetValue(player ?? "", out r) ? r.Key : -1; }
    }

    /// <summary>Seconds since that round trip was measured, or -1.</summary>
    public double LobbyRosterPingAge(string player) {
      lock (gate) { KeyValuePair<double, long> r; return roster.TryGetValue(player ?? "", out r) ? (clock.ElapsedMilliseconds - r.Value) / 1000d : -1; }
    }

    /// <summary>The round trip measured by one probe to that peer, or -1.</summary>
    public double LobbyRankedPing(string player, string probeId) {
      lock (gate) { Probe p; return probes.TryGetValue(probeId ?? "", out p) && p.Peer == player ? p.Rtt : -1; }
    }

    public void Dispose() {
      disposed = true;
      socket.Close(); emulator.Close();
    }

    List<IPEndPoint> Endpoints(IEnumerable<string> list) {
      var result = new List<IPEndPoint>();
      foreach (string text in list ?? new string[0]) {
        int colon = (text ?? "").LastIndexOf(':'); IPAddress address; int port;
        if (colon <= 0 || !IPAddress.TryParse(text.Substring(0, colon), out address) || address.AddressFamily != AddressFamily.InterNetwork
          || !int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) continue;
        // A loopback transport never sends off this machine.
        if (loopback && !IPAddress.IsLoopback(address)) continue;
        var at = new IPEndPoint(address, port);
        if (!result.Contains(at)) result.Add(at);
      }
      return result;
    }

    void Receive(UdpClient from, Action<byte[], IPEndPoint> handle) {
      while (!disposed) {
        IPEndPoint source = null; byte[] data;
        try { data = from.Receive(ref source); }
        catch (SocketException) { continue; } catch (ObjectDisposedException) { return; }
        try { lock (gate) handle(data, source); }
        catch (ArgumentException) { } catch (InvalidOperationException) { } catch (FormatException) { } catch (OverflowException) { } catch (InvalidCastException) { }
      }
    }

    void Send(Dictionary<string, object> message, IPEndPoint to) {
      byte[] data = Encoding.UTF8.GetBytes(Wire.Json(message));
      try { socket.Send(data, data.Length, to); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    Dictionary<string, object> Signed(string type) {
      var nonce = new byte[8];
      using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
      string n = Wire.Hex(nonce);
      return Wire.D("t", type, "room", roomId, "side", side, "n", n, "m", Wire.Mac(roomKey, type + ":" + roomId + ":" + side + ":" + n));
    }

    void FromEmulator(byte[] data, IPEndPoint source) {
      if (emulatorAt == null || !IPAddress.IsLoopback(source.Address) || source.Port != emulatorAt.Port || peer == null) return;
      var packet = new byte[data.Length + 1];
      packet[0] = Relay; Buffer.BlockCopy(data, 0, packet, 1, data.Length);
      try { socket.Send(packet, packet.Length, peer); } catch (SocketException) { }
    }

    void FromNetwork(byte[] data, IPEndPoint source) {
      if (data.Length == 0) return;
      long now = clock.ElapsedMilliseconds;
      bool fromPeer = peer != null && source.Equals(peer);
      if (fromPeer) lastHeard = now;
      if (data[0] == Relay) {
        if (fromPeer && emulatorAt != null) try { emulator.Client.SendTo(data, 1, data.Length - 1, SocketFlags.None, emulatorAt); } catch (SocketException) { }
        return;
      }
      var m = Wire.Parse(Encoding.UTF8.GetString(data));
      if (m == null) return;
      if (source.Equals(lobby)) {
        // Any reply from the lobby's UDP port that is not an error acknowledges the registration.
        if (Wire.S(m, "error") == "") { Registered = true; lobbyHeard = now; Hello = m; }
        return;
      }
      string t = Wire.S(m, "t"), n = Wire.S(m, "n");
      switch (t) {
        case "hello": case "welcome":
          // The peer proves the room key; a packet with this side's own number is not from the peer.
          if (roomId == null || Wire.S(m, "room") != roomId || Wire.S(m, "side") == side.ToString(CultureInfo.InvariantCulture)
            || Wire.S(m, "m") != Wire.Mac(roomKey, t + ":" + roomId + ":" + Wire.S(m, "side") + ":" + n)) return;
          if (t == "hello") Send(Signed("welcome"), source);
          else if (!Ready) { peer = source; Peer = source.ToString(); Ready = true; Error = ""; lastHeard = now; }
          break;
        case "close":
          // The peer closed the room; it is answered when it waits for that.
          if (!fromPeer) return;
          if (Wire.S(m.ContainsKey("message") ? m["message"] as Dictionary<string, object> : null, "expects_response") == "True") Send(Wire.D("t", "closed"), source);
          if (Error == "") Error = "The other player closed the room.";
          break;
        case "closed":
          if (fromPeer && closed != null) { closing = null; closed.TrySetResult(true); }
          break;
        case "ping":
          if (fromPeer) Send(Wire.D("t", "pong", "n", Wire.I(m, "n")), source);
          break;
        case "pong":
          long sent;
          if (fromPeer && pings.TryGetValue(Wire.I(m, "n"), out sent)) { pings.Remove(Wire.I(m, "n")); Sample(now - sent); }
          break;
        case "delay":
          if (!fromPeer) return;
          PeerFrameDelay = FrameDelayPolicy.Clamp(Wire.I(m, "frames")); PeerFrameDelayAutomatic = Wire.S(m, "auto") == "True";
          Send(Wire.D("t", "delay_ack", "frames", PeerFrameDelay), source);
          break;
        case "delay_ack":
          if (fromPeer && LocalFrameDelay >= 0 && Wire.I(m, "frames") == LocalFrameDelay) delayAcked = true;
          break;
        case "probe": case "probe_ack":
          Probe probe;
          if (!probes.TryGetValue(Wire.S(m, "probe"), out probe) || Wire.S(m, "m") != Wire.Mac(probe.Key, t + ":" + probe.Id + ":" + n)) return;
          if (t == "probe") Send(Wire.D("t", "probe_ack", "probe", probe.Id, "n", n, "m", Wire.Mac(probe.Key, "probe_ack:" + probe.Id + ":" + n)), source);
          else {
            int seq; long at;
            if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out seq) || !probe.Out.TryGetValue(seq, out at)) return;
            probe.Out.Remove(seq); probe.Rtt = now - at;
            roster[probe.Peer] = new KeyValuePair<double, long>(probe.Rtt, now);
          }
          break;
      }
    }

    /// <summary>Ping is the last round trip; the delay uses the median and mean deviation of the last 20.</summary>
    void Sample(double rtt) {
      Ping = rtt;
      rtts.Add(rtt); if (rtts.Count > Window) rtts.RemoveAt(0);
      var sorted = rtts.OrderBy(x => x).ToArray();
      double median = sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
      DelayMedianRtt = median;
      DelayJitter = rtts.Average(x => Math.Abs(x - median));
    }

    void Tick() {
      while (!disposed) {
        lock (gate) {
          long now = clock.ElapsedMilliseconds;
          // Registration repeats every second until the lobby answers, then every 15 seconds to
          // keep the lobby's view of this endpoint; 45 seconds of silence count as unregistered.
          if (Registered && now - lobbyHeard > 45000) Registered = false;
          if (now >= nextRegister) { Send(Wire.D("type", "register", "id", id, "token", token), lobby); nextRegister = now + (Registered ? 15000 : 1000); }
          if (roomId != null && !Ready) {
            if (now - lastHello >= 250) { lastHello = now; var hello = Signed("hello"); foreach (var c in candidates) Send(hello, c); }
            if (Error == "" && now - roomSince > reachMs)
              Error = candidates.Count == 0 ? "The lobby gave no address for the other player." : "Could not reach the other player directly.";
          } else if (roomId != null) {
            if (now - lastPing >= 250) {
              lastPing = now; pings[++pingSeq] = now; Send(Wire.D("t", "ping", "n", pingSeq), peer);
              foreach (int old in pings.Where(p => now - p.Value > 5000).Select(p => p.Key).ToArray()) pings.Remove(old);
            }
            if (LocalFrameDelay >= 0 && !delayAcked && now - lastDelay >= 250) { lastDelay = now; Send(Wire.D("t", "delay", "frames", LocalFrameDelay, "auto", LocalFrameDelayAutomatic), peer); }
            if (closing != null && now - lastClose >= 250) { lastClose = now; Send(Wire.D("t", "close", "message", closing), peer); }
            if (Error == "" && now - lastHeard > 10000) Error = "Lost the direct connection to the other player.";
          }
          foreach (var probe in probes.Values) {
            if (DateTime.UtcNow > probe.Expires || now - probe.Sent < 500) continue;
            probe.Sent = now; int seq = ++probe.Seq; probe.Out[seq] = now;
            foreach (int old in probe.Out.Where(p => now - p.Value > 5000).Select(p => p.Key).ToArray()) probe.Out.Remove(old);
            string n = seq.ToString(CultureInfo.InvariantCulture);
            var ping = Wire.D("t", "probe", "probe", probe.Id, "n", n, "m", Wire.Mac(probe.Key, "probe:" + probe.Id + ":" + n));
            foreach (var c in probe.Candidates) Send(ping, c);
          }
        }
        Thread.Sleep(50);
      }
    }
  }
}
