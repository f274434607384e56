using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Infinite;
using Xunit;

public class ConnectionTests {
  static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
  static void Until(Func<bool> done, int ms = 8000) { var w = Stopwatch.StartNew(); while (!done()) { Assert.True(w.ElapsedMilliseconds < ms, "timed out"); Thread.Sleep(20); } }

  [Fact]
  public void WireParsesReadsAndSigns() {
    var d = Wire.Parse("{\"a\":\"x\",\"n\":\"7\",\"f\":true,\"z\":null}");
    Assert.Equal("x", Wire.S(d, "a")); Assert.Equal("", Wire.S(d, "missing")); Assert.Equal("", Wire.S(d, "z"));
    Assert.Equal("True", Wire.S(d, "f")); Assert.Equal(7, Wire.I(d, "n")); Assert.Equal(0, Wire.I(d, "missing"));
    Assert.Equal("{\"k\":[1,2]}", Wire.Json(Wire.D("k", new[] { 1, 2 })));
    // RFC 4231 test case 2; the ranked result digest is this MAC.
    Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", Wire.Mac("Jefe", "what do ya want for nothing?"));
    Assert.Equal(Wire.Mac("ranked-stock-result-v1", "1:900:0:2:1"), new RankedGameResult(1, 900, 0, 2, 1).Digest);
  }

  [Fact]
  public void ApiCarriesTheSessionAndMapsHttpErrors() {
    string url = "http://127.0.0.1:" + FreePort() + "/";
    var listener = new HttpListener(); listener.Prefixes.Add(url); listener.Start();
    Task.Run(() => {
      while (listener.IsListening) {
        HttpListenerContext c; try { c = listener.GetContext(); } catch { return; }
        string path = c.Request.Url.AbsolutePath, body = "", auth = c.Request.Headers["X-Infinite-Id"] + " " + c.Request.Headers["Authorization"];
        int code = 200;
        if (path == "/") body = "{\"service\":\"infinite-lobby\"}";
        else if (path == "/api/hello") body = "{\"session\":{\"id\":\"s1\",\"token\":\"t1\"},\"udp_port\":9}";
        else if (path == "/api/poll") { code = auth == "s1 Bearer t1" ? 200 : 401; body = code == 200 ? "{\"me\":\"s1\"}" : "{\"error\":\"Unknown session\"}"; }
        else if (path == "/api/probe") { code = 429; body = "{\"error\":\"Slow down\",\"retry\":30}"; }
        else { code = 500; body = "boom"; }
        c.Response.StatusCode = code; var b = Encoding.UTF8.GetBytes(body); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
      }
    });
    try {
      Assert.True(Api.LocalHostAvailable(url));
      Assert.False(Api.LocalHostAvailable("http://127.0.0.1:" + FreePort() + "/"));
      Assert.Throws<InvalidOperationException>(() => new Api(url, false));
      var api = new Api(url, true);
      Assert.Equal(401, Assert.Throws<ApiException>(() => api.Call("poll", null)).StatusCode);
      Assert.Equal(9, Convert.ToInt32(api.Call("hello", Wire.D("protocol", 4))["udp_port"]));
      Assert.Equal("s1", Wire.S(api.Call("poll", null), "me"));
      var slow = Assert.Throws<ApiException>(() => api.Call("probe", Wire.D("target", "x")));
      Assert.Equal(429, slow.StatusCode); Assert.Equal("Slow down", slow.Message); Assert.Equal(30, Convert.ToInt32(slow.Data["retry"]));
      var broken = Assert.Throws<ApiException>(() => api.Request("other", null, null));
      Assert.Equal(500, broken.StatusCode); Assert.Contains("500", broken.Message);
    } finally { listener.Stop(); }
  }

  [Fact]
  public void TwoTransportsReachEachOtherAgreeDelayAndRelay() {
    // The lobby's UDP registrar: acknowledges a registration that carries the session token.
    var registrar = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    Task.Run(() => {
      try { while (true) { IPEndPoint from = null; var m = Wire.Parse(Encoding.UTF8.GetString(registrar.Receive(ref from)));
        var ack = Encoding.UTF8.GetBytes(Wire.S(m, "token") == "t-" + Wire.S(m, "id") ? "{\"type\":\"registered\"}" : "{\"error\":\"unknown session\"}");
        registrar.Send(ack, ack.Length, from); } } catch { }
    });
    var lobby = (IPEndPoint)registrar.Client.LocalEndPoint;
    using (var a = new Transport(lobby, "A", "t-A", true, 35))
    using (var b = new Transport(lobby, "B", "t-B", true, 35))
    using (var stranger = new Transport(lobby, "C", "wrong", true, 1))
    using (var emuA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
    using (var emuB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
      Until(() => a.Registered && b.Registered);
      Assert.False(stranger.Registered);
      a.SetRoom("r1", "key", 0); b.SetRoom("r1", "key", 1); a.RequireFrameDelay(); b.RequireFrameDelay();
      a.SetCandidates(new[] { "127.0.0.1:" + b.ExternalPort }); b.SetCandidates(new[] { "127.0.0.1:" + a.ExternalPort });
      // A peer with the wrong room key is never reached.
      stranger.SetRoom("r1", "other", 1); stranger.SetCandidates(new[] { "127.0.0.1:" + a.ExternalPort });
      Until(() => a.Ready && b.Ready && a.AutomaticDelayReady);
      Assert.Equal("127.0.0.1:" + b.ExternalPort, a.Peer);
      Assert.False(a.FrameDelayReady);
      a.SetFrameDelay(a.MeasuredAutomaticDelay, true); b.SetFrameDelay(12, false);
      Until(() => a.FrameDelayReady && b.FrameDelayReady);
      Assert.Equal(8, a.PeerFrameDelay); Assert.False(a.PeerFrameDelayAutomatic);
      Assert.Equal(a.LocalFrameDelay, b.PeerFrameDelay); Assert.True(b.PeerFrameDelayAutomatic);
      Assert.True(a.Ping >= 0 && a.DelayMedianRtt >= 0);
      Until(() => stranger.Error != "", 3000); Assert.False(stranger.Ready);
      // Emulator packets go to the local transport and come out at the peer's emulator.
      a.AttachEmulator(((IPEndPoint)emuA.Client.LocalEndPoint).Port); b.AttachEmulator(((IPEndPoint)emuB.Client.LocalEndPoint).Port);
      emuA.Client.ReceiveTimeout = emuB.Client.ReceiveTimeout = 3000;
      emuA.Send(new byte[] { 7, 8 }, 2, new IPEndPoint(IPAddress.Loopback, a.LocalPort));
      IPEndPoint from = null;
      Assert.Equal(new byte[] { 7, 8 }, emuB.Receive(ref from));
      emuB.Send(new byte[] { 9 }, 1, new IPEndPoint(IPAddress.Loopback, b.LocalPort));
      Assert.Equal(new byte[] { 9 }, emuA.Receive(ref from));
      // Lobby probes measure a roster and ranked ping to the other player.
      Assert.Equal(-1, a.LobbyRosterPing("B"));
      a.SetLobbyProbes(new[] { Wire.D("id", "p1", "peer", "B", "key", "pk", "candidates", new[] { "127.0.0.1:" + b.ExternalPort }) });
      b.SetLobbyProbes(new[] { Wire.D("id", "p1", "peer", "A", "key", "pk", "candidates", new[] { "127.0.0.1:" + a.ExternalPort }) });
      Until(() => a.LobbyRosterPing("B") >= 0 && b.LobbyRankedPing("A", "p1") >= 0);
      Assert.InRange(a.LobbyRosterPingAge("B"), 0, 5);
      a.ClearRoom();
      Assert.False(a.Ready); Assert.Equal(-1, a.LocalFrameDelay);
    }
    registrar.Close();
  }

  [Fact]
  public void FrameDelayPolicyClampsAndPreviews() {
    Assert.Equal(0, FrameDelayPolicy.Clamp(-3)); Assert.Equal(5, FrameDelayPolicy.Clamp(5)); Assert.Equal(8, FrameDelayPolicy.Clamp(12));
    Assert.Equal("delay 8 manual", FrameDelayPolicy.Preview(20, false, 12));
    Assert.Equal("delay auto", FrameDelayPolicy.Preview(-1, true, 0));
    Assert.Equal("delay 3 auto", FrameDelayPolicy.Preview(100, true, 0));
    Assert.Equal("delay 8 auto", FrameDelayPolicy.Preview(900, true, 0));
  }

  [Fact]
  public void ProbeScheduleKeepsTheSelectedPlayerFresh() {
    var s = new LobbyProbeSchedule(); var now = DateTime.UtcNow;
    var age = new Dictionary<string, double> { { "a", 40 }, { "b", -1 }, { "c", 3 } };
    Func<string, double> of = id => age[id];
    Assert.Equal("c", s.Next(new[] { "a", "b", "c" }, "c", now, id => id == "c" ? 6 : of(id)));
    Assert.Equal("b", s.Next(new[] { "a", "b", "c" }, "c", now, of));
    Assert.Equal("a", s.Next(new[] { "a", "b", "c" }, "", now, of));
    Assert.Null(s.Next(new[] { "a", "b", "c" }, "", now.AddSeconds(10), of));
    Assert.Equal("b", s.Next(new[] { "a", "b", "c" }, "", now.AddSeconds(31), of));
  }

  [Fact]
  public void ProfileStoreKeepsSettingsAndProtectedCredentials() {
    string dir = Path.Combine(Path.GetTempPath(), "infinite-profile-" + Guid.NewGuid().ToString("N"));
    try {
      var seed = Wire.D("name", "Seed", "delay", 2);
      var first = new ProfileStore(dir, seed);
      first.Data["name"] = "Ken"; first.Save();
      string key = first.Credential("http://Lobby/");
      Assert.Matches("^[0-9a-f]{64}$", key);
      var second = new ProfileStore(dir, seed);
      Assert.Equal("Ken", Wire.S(second.Data, "name")); Assert.Equal(2, Wire.I(second.Data, "delay"));
      Assert.Equal(key, second.Credential("http://lobby/"));
      Assert.NotEqual(key, second.Credential("other"));
      Assert.DoesNotContain(Directory.GetFiles(dir, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(key));
    } finally { Directory.Delete(dir, true); }
  }
}
