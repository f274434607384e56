// Stands in for the user's home router: a NAT-PMP (RFC 6886) responder that keeps a real table of UDP port mappings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RouterStub {
  /// <summary>
  /// Answers NAT-PMP address and UDP mapping requests, keying mappings on client address and
  /// internal port and purging expired ones each request.
  /// </summary>
  static class Program {
    // Usage: Router.exe [listen host:port, default 127.0.0.1:5351] [external address, default the listen address]
    static int Main(string[] args) {
      string listen = args.Length > 0 ? args[0] : "127.0.0.1:5351";
      int colon = listen.LastIndexOf(':');
      var at = new IPEndPoint(IPAddress.Parse(listen.Substring(0, colon)), int.Parse(listen.Substring(colon + 1)));
      var external = args.Length > 1 ? IPAddress.Parse(args[1]) : at.Address;
      var clock = Stopwatch.StartNew();
      // (client address, internal port) -> (external port, expiry in clock seconds)
      var table = new Dictionary<Tuple<IPAddress, int>, Tuple<int, long>>();
      using (var udp = new UdpClient(at)) {
        Console.WriteLine("router stand-in: NAT-PMP on " + at + ", external address " + external);
        while (true) {
          IPEndPoint from = null; byte[] q;
          try { q = udp.Receive(ref from); } catch (SocketException) { continue; }
          long now = (long)clock.Elapsed.TotalSeconds;
          foreach (var old in table.Where(e => e.Value.Item2 <= now).Select(e => e.Key).ToArray()) table.Remove(old);
          if (q.Length < 2) continue;
          byte op = q[1];
          var reply = new List<byte> { 0, (byte)(128 + op) };
          if (q[0] != 0) { reply.AddRange(Be16(1)); reply.AddRange(Be32((uint)now)); Send(udp, reply, from); continue; }   // unsupported version
          if (op == 0 && q.Length == 2) {
            reply.AddRange(Be16(0)); reply.AddRange(Be32((uint)now)); reply.AddRange(external.GetAddressBytes());
            Send(udp, reply, from); Console.WriteLine(from + " asked for the external address"); continue;
          }
          // A TCP mapping request, opcode 2, gets result code 5, though RFC 6886 supports it.
          if (op != 1 || q.Length < 12) { reply.AddRange(Be16(5)); reply.AddRange(Be32((uint)now)); Send(udp, reply, from); continue; }   // unsupported opcode
          int inside = q[4] << 8 | q[5], wanted = q[6] << 8 | q[7];
          uint lifetime = (uint)(q[8] << 24 | q[9] << 16 | q[10] << 8 | q[11]);
          var key = Tuple.Create(from.Address, inside);
          int outside = 0;
          // Internal port 0 deletes only a port-0 entry, not every client mapping as RFC 6886
          // requires.
          if (lifetime == 0) {
            if (table.Remove(key)) Console.WriteLine("removed udp " + from.Address + ":" + inside);
          } else {
            Tuple<int, long> held;
            if (table.TryGetValue(key, out held)) outside = held.Item1;
            else {
              var taken = new HashSet<int>(table.Values.Select(v => v.Item1));
              outside = wanted != 0 && !taken.Contains(wanted) ? wanted : Enumerable.Range(1024, 64512).First(p => !taken.Contains(p));
            }
            table[key] = Tuple.Create(outside, now + lifetime);
            Console.WriteLine("mapped udp " + external + ":" + outside + " -> " + from.Address + ":" + inside + " for " + lifetime + " s");
          }
          reply.AddRange(Be16(0)); reply.AddRange(Be32((uint)now)); reply.AddRange(Be16(inside)); reply.AddRange(Be16(outside)); reply.AddRange(Be32(lifetime));
          Send(udp, reply, from);
        }
      }
    }
    static byte[] Be16(int v) { return new[] { (byte)(v >> 8), (byte)v }; }
    static byte[] Be32(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
    static void Send(UdpClient udp, List<byte> reply, IPEndPoint to) { var b = reply.ToArray(); udp.Send(b, b.Length, to); }
  }
}
