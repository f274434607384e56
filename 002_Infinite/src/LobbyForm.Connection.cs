/*
 * Connects the lobby form to the lobby server and keeps stale connections from acting on the
 * current one. Connect clears the previous session, may switch to a local host, signs in and runs
 * the hello handshake. It then opens a UDP transport to the lobby's IPv4 address and reports the
 * machine's LAN endpoints. Each server call goes through Request, which waits on netGate and
 * rejects calls whose captured generation or Api no longer match. StartMapping runs in the
 * background after the transport exists and keeps a router mapping only if that same connection is
 * still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// Demo mode answers locally. Otherwise the call runs on the thread pool so the UI thread
        /// stays free, and at most one rejection reason applies: no session at all, or a session
        /// replaced while this call waited.
        /// </summary>
        private async Task<Dictionary<string, object>> Request(string action, Dictionary<string, object> extra = null)
        {
            if (this.demo)
            {
                return this.DemoRequest(action, extra);
            }
            // Captured before waiting, so a Connect that starts during the wait is detected
            // afterwards.
            Api current = this.api;
            int epoch = this.generation;
            await this.netGate.WaitAsync();
            try
            {
                if (current == null)
                {
                    throw new Exception("Reconnect to the lobby first.");
                }
                // For example, a request queued with epoch 4 fails here if Connect raised
                // generation to 5 meanwhile, instead of going out on the old session.
                if (epoch != this.generation || current != this.api)
                {
                    throw new OperationCanceledException("Previous connection ended.");
                }
                return await Task.Run(() => current.Call(action, extra));
            }
            finally
            {
                // Released in finally so a failing call never leaves the gate held for later
                // requests.
                this.netGate.Release();
            }
        }

        private async Task ResolveLobbyRoute()
        {
            // Only a public-lobby URL is probed; after a successful switch hostMode is set, so the
            // second call from Connect returns here at once.
            if (this.hostMode || this.testMode || !new Uri(this.url).Host.Equals("lobby.match-server.example", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            bool available = await Task.Run(() => Api.LocalHostAvailable("http://127.0.0.1:8790/"));
            if (available)
            {
                this.url = "http://127.0.0.1:8790/";
                this.localHTTP = true;
                this.hostMode = true;
                this.Log("lobby_route", LobbyForm.D("mode", "local host detected"));
            }
        }

        /// <summary>
        /// Tears down the current session and builds a new one. Every await is followed by a check
        /// of closing and the captured epoch, because a close or newer Connect may have run in
        /// between.
        /// </summary>
        private async Task Connect()
        {
            if (this.demo)
            {
                this.ApplyState(this.state);
                return;
            }
            // Prevents re-entry and reconnecting while a game or watch session is active.
            if (this.closing || this.connecting || this.game != null || this.watchStarting)
            {
                return;
            }
            if (!this.prepared)
            {
                // An unprepared form hands off to Prepare and this call does nothing else.
                await this.Prepare("");
                return;
            }
            await this.ResolveLobbyRoute();
            if (!this.testMode && !this.HasAccountCredential())
            {
                bool signedIn = await this.SignInAccount();
                if (!signedIn)
                {
                    return;
                }
            }
            this.UseAccountCredential();
            if (this.username == "" && !this.NameDialog())
            {
                return;
            }
            this.Save();
            this.connecting = true;
            this.reconnect.Enabled = false;
            this.timer.Stop();
            // Raising generation makes pending Requests and StartMapping results from the old
            // connection stale.
            this.generation++;
            int epoch = this.generation;
            this.DropTransport();
            this.roster.SetPlayers(new Dictionary<string, object>[0]);
            this.room = null;
            this.startedRoom = "";
            this.readyRoom = "";
            this.pendingFinish = "";
            this.refreshAfterGame = false;
            this.failureUntil = DateTime.MinValue;
            try
            {
                try
                {
                    this.status.Text = "Connecting to lobby…";
                    this.status.ForeColor = Theme.Title;
                    // The old session is logged out through Request; failures are only logged so
                    // they cannot block the new connection.
                    if (this.api != null)
                    {
                        try
                        {
                            await this.Request("logout", null);
                        }
                        catch (Exception logoutError)
                        {
                            this.Log("logout", LobbyForm.D("message", logoutError.Message));
                        }
                        this.api = null;
                    }
                    if (this.closing || epoch != this.generation)
                    {
                        return;
                    }
                    await this.ResolveLobbyRoute();
                    if (this.closing || epoch != this.generation)
                    {
                        return;
                    }
                    this.api = new Api(this.url, this.localHTTP);
                    this.state = await this.Request("hello", this.HelloData(false));
                    if (this.closing || epoch != this.generation)
                    {
                        return;
                    }
                    IPAddress[] addresses = await Task.Run(this.HostAddresses);
                    // The UDP transport needs an IPv4 address; the first one the host resolves to
                    // is used.
                    IPAddress lobby = addresses.FirstOrDefault(LobbyForm.Ipv4);
                    if (lobby == null)
                    {
                        throw new Exception("Lobby has no IPv4 address.");
                    }
                    if (this.closing || epoch != this.generation)
                    {
                        return;
                    }
                    // The UDP port comes from the hello reply, and the session ID and token from
                    // the new Api.
                    this.transport = new Transport(new IPEndPoint(lobby, Convert.ToInt32(this.state["udp_port"])), this.api.ID, this.api.Token, this.testMode || this.LoopbackTest(), 35);
                    Transport current = this.transport;
                    this.StartMapping(current, epoch);
                    // Pairs each unicast address of every up interface with the transport's
                    // external port, capped at eight entries.
                    string[] endpoints = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(LobbyForm.NetworkUp)
                        .SelectMany<NetworkInterface, UnicastIPAddressInformation>(LobbyForm.Addresses)
                        .Where(LobbyForm.Unicast)
                        .Select(x => x.Address + ":" + current.ExternalPort)
                        .Take(8)
                        .ToArray();
                    await this.Request("lan", LobbyForm.D("endpoints", endpoints));
                    this.reconnect.Text = "Reconnect";
                    this.identityText = this.username + "  ·  " + this.region;
                    this.SyncAvatar();
                    this.errorBar.Visible = false;
                    this.ApplyState(this.state);
                    this.timer.Start();
                }
                catch (Exception exception)
                {
                    ApiException apiError = exception as ApiException;
                    // A 401 while a stored account token exists drops that token and saves, so it
                    // is not reused on the next attempt.
                    if (apiError != null && apiError.StatusCode == 401 && this.HasAccountCredential())
                    {
                        this.AccountTokens().Remove(this.AccountScope);
                        this.Save();
                    }
                    // Discards the half-built session and transport, so no UDP endpoint survives a
                    // failed handshake and the error bar offers Retry connection.
                    this.api = null;
                    this.DropTransport();
                    this.Failure(exception.Message);
                    this.reconnect.Text = "Retry connection";
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so connecting is always
                // cleared; reconnect stays disabled while a game runs.
                this.connecting = false;
                if (!this.closing)
                {
                    this.reconnect.Enabled = (this.game == null);
                }
                this.SyncVariantPicker();
            }
        }

        /// <summary>
        /// Async void, so every exception is caught inside and only logged; router setup is treated
        /// as optional and skipped for test and loopback transports.
        /// </summary>
        private async void StartMapping(Transport current, int epoch)
        {
            if (this.testMode || this.LoopbackTest())
            {
                return;
            }
            InfiniteNet.Mapping found = null;
            try
            {
                // Read before Task.Run so the background work uses the port of the transport it
                // was started for.
                int port = current.ExternalPort;
                found = await Task.Run(() => InfiniteNet.RouterSetup.Prepare(InfiniteNet.RouterSetup.Discover(), port, Guid.NewGuid().ToString("N")));
                if (!this.closing && epoch == this.generation && current == this.transport)
                {
                    this.mapping = found;
                    this.Log("router", LobbyForm.D("status", "mapped", "port", found.Port, "address", found.ExternalAddress));
                    await this.Request("mapped", LobbyForm.D("port", found.Port));
                }
                else
                {
                    // A mapping that finished after its connection was replaced or closed is
                    // removed from the router instead of kept.
                    await Task.Run(() => InfiniteNet.RouterSetup.Remove(found));
                }
            }
            catch (Exception exception)
            {
                this.Log("router", LobbyForm.D("status", "optional setup unavailable", "message", exception.Message));
            }
        }
    }
}
