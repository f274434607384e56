using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace InfiniteNet {
  /// <summary>A router that answered a NAT-PMP external-address request.</summary>
  public sealed class Router {
    public readonly IPEndPoint Endpoint;
    public readonly IPAddress ExternalAddress;
    public Router(IPEndPoint endpoint, IPAddress external) { Endpoint = endpoint; ExternalAddress = external; }
  }

  /// <summary>A UDP port mapping on the router: external address and port to the local port.</summary>
  public sealed class Mapping {
    public readonly IPEndPoint External, Local;
    internal IPEndPoint Router;
    public Mapping(IPEndPoint external, IPEndPoint local) { External = external; Local = local; }
    public int Port { get { return External.Port; } }
    public string ExternalAddress { get { return External.Address.ToString(); } }
  }

  /// <summary>
  /// Port mapping through NAT-PMP (RFC 6886). The router is the default gateway on port 5351, or
  /// the IP address[:port] in the INFINITE_ROUTER environment variable.
  /// </summary>
  public static class RouterSetup {
    const int NatPmpPort = 5351, LeaseSeconds = 7200;

    public static Router Discover() {
      IPEndPoint at = RouterAddress();
      byte[] reply = Exchange(at, new byte[] { 0, 0 }, 128, 12);
      return new Router(at, new IPAddress(new[] { reply[8], reply[9], reply[10], reply[11] }));
    }

    /// <summary>
    /// Maps the router's UDP port (the same number when free) to this machine's port. NAT-PMP
    /// carries no description, so the caller's is not sent.
    /// </summary>
    public static Mapping Prepare(Router router, int port, string description) {
      if (router == null) throw new InvalidOperationException("No router found.");
      byte[] reply = Exchange(router.Endpoint, Request(port, port, LeaseSeconds), 129, 16);
      int external = reply[10] << 8 | reply[11];
      var local = new IPEndPoint(IPAddress.Any, port);
      return new Mapping(new IPEndPoint(router.ExternalAddress, external), local) { Router = router.Endpoint };
    }

    /// <summary>A lifetime of 0 deletes the mapping. A mapping made without a router has nothing to remove.</summary>
    public static void Remove(Mapping m) {
      if (m == null || m.Router == null) return;
      Exchange(m.Router, Request(m.Local.Port, 0, 0), 129, 16);
    }

    static IPEndPoint RouterAddress() {
      string setting = Environment.GetEnvironmentVariable("INFINITE_ROUTER");
      if (!string.IsNullOrEmpty(setting)) {
        int colon = setting.LastIndexOf(':');
        return colon > 0 ? new IPEndPoint(IPAddress.Parse(setting.Substring(0, colon)), int.Parse(setting.Substring(colon + 1)))
          : new IPEndPoint(IPAddress.Parse(setting), NatPmpPort);
      }
      var gateway = NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
      if (gateway == null) throw new InvalidOperationException("No router found.");
      return new IPEndPoint(gateway, NatPmpPort);
    }

    static byte[] Request(int local, int external, int lifetime) {
      return new byte[] { 0, 1, 0, 0, (byte)(local >> 8), (byte)local, (byte)(external >> 8), (byte)external,
        (byte)(lifetime >> 24), (byte)(lifetime >> 16), (byte)(lifetime >> 8), (byte)lifetime };
    }

    /// <summary>
    /// Sends the request, retrying with the RFC's doubling wait from 250 ms (four tries), and
    /// returns the first reply of the expected opcode from the router.
    /// </summary>
    static byte[] Exchange(IPEndPoint router, byte[] request, int opcode, int length) {
      using (var udp = new UdpClient(router.AddressFamily)) {
        for (int wait = 250; wait <= 2000; wait *= 2) {
          udp.Send(request, request.Length, router);
          var deadline = DateTime.UtcNow.AddMilliseconds(wait);
          while (DateTime.UtcNow < deadline) {
            udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            IPEndPoint from = null; byte[] reply;
            try { reply = udp.Receive(ref from); } catch (SocketException) { break; }
            if (!from.Address.Equals(router.Address) || reply.Length < length || reply[0] != 0 || reply[1] != opcode) continue;
            int result = reply[2] << 8 | reply[3];
            if (result != 0) throw new InvalidOperationException("The router refused the port mapping (NAT-PMP result " + result + ").");
            return reply;
          }
        }
      }
      throw new TimeoutException("No router answered.");
    }
  }
}
