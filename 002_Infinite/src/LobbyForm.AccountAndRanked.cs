/*
 * Handles account sign-in and the ranked queue for the lobby window. SignInAccount shows a modal
 * dialog that sends register or login requests through Api off the UI thread; a successful login
 * stores the returned credential under AccountScope. SwitchAccount logs out, clears the connection
 * and cached player lists, then reuses SignInAccount and reconnects. ToggleRankedQueue and Rank
 * send ranked requests and pass each returned state to ApplyState. RankedPing reports measured
 * peer pings for the probes listed in that state, throttled through rankPingSent.
 */
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// Returns true only when a login succeeded before the dialog closed; registering alone,
        /// pressing Offline or closing the window all give false.
        /// </summary>
        async Task<bool> SignInAccount()
        {
            bool loggedIn = false;
            using (var f = Dialog("Infinite account", 440, 338))
            {
                var title = new Label { Text = "Your Infinite account", Font = Theme.UI(18, FontStyle.Bold), ForeColor = Theme.Ink, BackColor = Theme.Card, Bounds = new Rectangle(24, 18, 392, 28) };
                var name = new TextField("Username", 24) { Bounds = new Rectangle(24, 62, 392, 38), BackColor = Theme.Card };
                name.Box.Text = Wire.S(config, "account_username");
                var email = new TextField("Email (for account creation)", 254) { Bounds = new Rectangle(24, 108, 392, 38), BackColor = Theme.Card };
                var password = new TextField("Password", 128) { Bounds = new Rectangle(24, 154, 392, 38), BackColor = Theme.Card };
                password.Box.UseSystemPasswordChar = true;
                var message = new Label { Text = "Create an account, then log in. No verification email.", Font = Theme.UI(12), ForeColor = Theme.Muted, BackColor = Theme.Card, Bounds = new Rectangle(24, 202, 392, 52) };
                var create = new FlatButton("Create account", ButtonKind.Outline) { Bounds = new Rectangle(24, 276, 156, 36), Surface = Theme.Card };
                var login = new FlatButton("Log in", ButtonKind.Accent) { Bounds = new Rectangle(192, 276, 108, 36), Surface = Theme.Card };
                var cancel = new FlatButton("Offline", ButtonKind.Ghost) { Bounds = new Rectangle(312, 276, 104, 36), Surface = Theme.Card };
                cancel.Click += delegate { f.Close(); };
                // Shared by both buttons. Disabling all three during the request blocks a second
                // submit or closing mid-request, and finally re-enables them after success or
                // failure.
                Func<bool, Task> submit = async delegate (bool registration)
                {
                    create.Enabled = login.Enabled = cancel.Enabled = false;
                    message.ForeColor = Theme.Muted;
                    message.Text = registration ? "Creating account…" : "Logging in…";
                    try
                    {
                        string username = name.Box.Text.Trim(), secret = password.Box.Text;
                        var service = new Api(this.url, this.localHTTP);
                        var data = D("username", username, "password", secret);
                        // Only registration sends the email, the device address and the existing
                        // profile credential for identityScope.
                        if (registration)
                        {
                            data["email"] = email.Box.Text.Trim();
                            data["device"] = DeviceAddress();
                            data["legacy_credential"] = profile.Credential(identityScope);
                        }
                        // The blocking request runs on a thread pool thread so the dialog stays
                        // responsive; a thrown error, such as a rejected login, reaches the catch
                        // and its message is shown in the error colour.
                        var response = await Task.Run(() => service.Request(registration ? "register" : "login", data, null));
                        // The username is saved after either successful request, so the Username
                        // field is prefilled next time.
                        config["account_username"] = username;
                        profile.Save();
                        if (registration)
                        {
                            message.Text = "Account created. OK — log in.";
                            message.ForeColor = Theme.Good;
                            login.Focus();
                        }
                        else
                        {
                            // The credential is stored under AccountScope before
                            // UseAccountCredential and Save run.
                            AccountTokens()[AccountScope] = Wire.S(response, "credential");
                            this.username = Wire.S(response, "name");
                            UseAccountCredential();
                            Save();
                            loggedIn = true;
                            f.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        message.Text = e.Message;
                        message.ForeColor = Theme.Error;
                    }
                    finally
                    {
                        create.Enabled = login.Enabled = cancel.Enabled = true;
                    }
                };
                create.Click += async delegate { await submit(true); };
                login.Click += async delegate { await submit(false); };
                f.AcceptButton = login;
                f.Controls.AddRange(new Control[] { title, name, email, password, message, create, login, cancel });
                f.ShowDialog(this);
            }
            // The click handler sets loggedIn inside the modal loop of ShowDialog, so the value is
            // final once the dialog closes; Task.FromResult only wraps it.
            return await Task.FromResult(loggedIn);
        }

        async Task SwitchAccount()
        {
            // Switching is refused while Free() is false, so an active session or queue is never
            // cut off.
            if (!Free()) throw new InvalidOperationException("Finish your session or leave the queue before switching accounts.");
            ClosePopup();
            if (api != null)
            {
                // A failed logout is only logged, so switching still goes ahead when the server
                // can't be reached.
                try { await Request("logout", null); }
                catch (Exception e) { Log("logout", D("message", e.Message)); }
            }
            generation++;
            timer.Stop();
            api = null;
            DropTransport();
            // Dropping the account token and saving the profile makes clientKey fall back to the
            // profile credential for identityScope.
            AccountTokens().Remove(AccountScope);
            profile.Save();
            clientKey = profile.Credential(identityScope);
            // All three lists share one empty array, and the roster is redrawn empty.
            players = recent = live = new Dictionary<string, object>[0];
            rankedBar.Visible = false;
            roster.SetPlayers(players);
            status.Text = "Offline. Log in to enter the lobby.";
            // Connect runs only after a successful login; otherwise the form stays offline.
            if (await SignInAccount()) await Connect();
        }

        async Task ToggleRankedQueue()
        {
            // When already queued, the call acts as a cancel and skips the Free check.
            if (rankQueued) { state = await Request("rank_cancel", null); ApplyState(state); return; }
            if (!Free()) throw new InvalidOperationException("Finish your current session first.");
            // Add reports whether the game was newly added, so a later failure can remove only
            // what this call added.
            bool enrolled = wantedGames.Add("thirdstrike_original");
            string previous = availability;
            if (availability == "Away") availability = "Looking";
            try
            {
                // A presence update is sent only if the wanted games or the availability actually
                // changed.
                if (enrolled || availability != previous)
                {
                    state = await Request("presence", HelloData(false));
                    ApplyState(state);
                    Save();
                    SyncAvatar();
                }
            }
            catch
            {
                // Rolls back the enrolment and the availability, then rethrows so the caller sees
                // the error.
                if (enrolled) wantedGames.Remove("thirdstrike_original");
                availability = previous;
                SyncAvatar();
                throw;
            }
            // Formats are sent sorted ascending, so a set holding 5 and 3 is sent as [3, 5].
            state = await Request("rank_queue", D("formats", rankedFormats.OrderBy(x => x).ToArray()));
            ApplyState(state);
        }

        async Task Rank(Dictionary<string, object> p, int firstTo)
        {
            // A direct challenge offers exactly one format, the requested first-to count.
            state = await Request("rank_challenge", D("target", Wire.S(p, "id"), "formats", new int[] { firstTo }));
            ApplyState(state);
        }

        async Task RankedPing()
        {
            // Because && binds tighter than ||, this returns when there is no transport or state,
            // or when in a room that is not a ranked set in the pending, connecting or launching
            // phase.
            if (transport == null || state == null || room != null && (rankedSet == null ||
                !new[] { "pending", "connecting", "launching" }.Contains(Wire.S(room, "phase")))) return;
            foreach (var probe in Objects(state.ContainsKey("probes") ? state["probes"] : null))
            {
                var id = Wire.S(probe, "id");
                var peer = Wire.S(probe, "peer");
                double ms = transport.LobbyRankedPing(peer, id);
                // A negative value means no measurement is available; a roster ping age above 5
                // also skips the probe.
                if (ms < 0 || transport.LobbyRosterPingAge(peer) > 5) continue;
                // Each probe id is reported at most once every 4 seconds.
                if (rankPingSent.ContainsKey(id) && DateTime.UtcNow - rankPingSent[id] < TimeSpan.FromSeconds(4))
                    continue;
                await Request("rank_ping", D("probe", id, "target", peer, "ms", ms));
                // The time is recorded only after the request completes; if it throws, the
                // remaining probes and the pruning are skipped.
                rankPingSent[id] = DateTime.UtcNow;
            }
            // Entries older than 30 seconds are pruned; ToArray copies the keys so removing them
            // doesn't change the collection being enumerated.
            foreach (string key in rankPingSent.Keys.Where(k => DateTime.UtcNow - rankPingSent[k] > TimeSpan.FromSeconds(30)).ToArray())
                rankPingSent.Remove(key);
        }
    }
}
