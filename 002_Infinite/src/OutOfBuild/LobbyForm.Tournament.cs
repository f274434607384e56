// Out of the build (Infinite.csproj excludes src/OutOfBuild): tournament/HELLO-protocol, variant-switch and availability and api.Social card members of another client version, moved unchanged; nothing in the build calls them.
using System;
using System.Collections.Generic;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Infinite {
public sealed partial class LobbyForm {
    internal async Task SocialFromCard(Dictionary<String,Object> p,String action){
        String user=Wire.S(p,"id");
        if(action=="watch"){await WatchRoom(Wire.S(p,"watch_room"));return;}
        // Only reports carry a reason and comment. Other actions send empty strings.
        await api.Social(action,new Dictionary<String,Object>{{"user",user},{"reason",action=="report"?"Reported by player":""},{"comment",action=="report"?"Sent from Infinite's player list":""}});
        await Refresh();
    }
    // From LobbyForm.Variants.cs.
        async System.Threading.Tasks.Task SwitchVariant(string id)
        {
            var changing = variantID != id; variantID = id;
            if (_ApplyHandle(IntPtr.Zero)) return;
            if (changing) { _ApplyHandle(await _LatestHandle()); return; }
            identityText = username + "  ·  " + region;
            if (variantID != localVariantID)
            {
                status.Text = localVariantID == "" ? "Finishing setup…" : "Only the current version can launch."; status.ForeColor = Theme.Muted;
            }
        }
        async System.Threading.Tasks.Task RecoverSession()
        {
            var data = await Request("HELLO", HelloData(false));
            hostMode = !data.ContainsKey("protocol") || ((int)data["protocol"]) < 4;
            // A new transport and mapping are set up only while no game is running, so a live
            // match keeps its connection.
            if (!hostMode && game == null) { DropTransport(); transport = new Transport(Wire.wsurl(url)); mapping = InfiniteNet.RouterSetup.Ensure((System.Collections.Generic.Dictionary<string, object>)data["signed"], new Uri(url).Host); }
            else if (LoopbackTest()) mapping = new InfiniteNet.Mapping(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), new Uri(url).Port), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, new Uri(url).Port), "loopback test", 0);
            ApplyState(data); localPlay.Enabled = Variants().Length > 0 && game == null && launchOverride == null;
        }
        async System.Threading.Tasks.Task CreateInvite(string gameID)
        {
            if (gameID != localVariantID) { Status("You must set up that game before you invite.", true); return; }
            if (TrainingChecked())
            {
                var expectedTraining = TrainingMode();
                if (!await LocalLaunch(expectedTraining, "invite_host", delegate { return CreateInvite(gameID); })) return;
                var existing = Tourney();
                if (existing.ContainsKey("id"))
                {
                    // An existing tournament is kept only when the driver's .cfg file exists.
                    // Otherwise it is cancelled and re-read before starting a new one.
                    if (System.IO.File.Exists(System.IO.Path.Combine(GameFolder(), "config", "games", GameDriver() + ".cfg")))
                        Log("copy_link", D("tournament", existing));
                    else
                    {
                        try { await Request("CANCEL_TOURNAMENT", D("id", Wire.S(existing, "id"))); }
                        catch (ApiException error) { Apply(error.Data, ""); Status("Your training settings have become busy. Wait for the other match to end before trying again.", true); return; }
                        Save(); existing = Tourney();
                    }
                }
            }
            else if (!await LocalLaunch(null, "invite_host", delegate { return CreateInvite(gameID); }))
                return;
            System.Collections.Generic.Dictionary<string, object> data;
            var existingTournament = Tourney();
            // An existing tournament id is started. Otherwise a new tournament is created for the
            // active build.
            try { data = await Request(existingTournament.ContainsKey("id") ? "START_TOURNAMENT" : "CREATE_TOURNAMENT", existingTournament.ContainsKey("id") ? D("id", Wire.S(existingTournament, "id")) : D("build", ActiveBuild())); }
            catch (ApiException error)
            {
                Apply(error.Data);
                Failure(error.Message, error.Message.Contains("offline") || error.Message.Contains("newer release"));
                if (viewing != null && !System.Linq.Enumerable.Any((System.Collections.Generic.Dictionary<string,object>[])error.Data["matches"], m => Wire.S(m, "id") == viewing.ID)) viewing.EndMatch();
                return;
            }
            Apply(data);
            timer.Start();
        }
        async System.Threading.Tasks.Task JoinCode()
        {
            string code;
            if (!ShowProtocolInput("Join a lobby tournament", "Enter the 6-letter code from the host.", "Join code", "CODE", Wire.S(config, "last_join_code"), out code)) return;
            // The code must be six characters from A–Z and 2–9. It is checked before any game is
            // launched.
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z2-9]{6}$")) { Status("Enter the host's 6-letter tournament code.", true); return; }
            if (!await LocalLaunch(null, "invite_join", delegate { return JoinCode(); })) return;
            System.Collections.Generic.Dictionary<string, object> data;
            try { data = await Request("CREATE_TOURNAMENT", D("build", ActiveBuild(), "code", code)); } catch (ApiException error) { Failure(error.Message); return; }
            Apply(data); timer.Start();
        }
    // From LobbyForm.Actions.cs.
        async Task PlayedGame(string id, bool training) {
            await SwitchVariant(id); if (training) await TrainingPlay(); else await LocalPlay(); if (game != null || demo) launchBar.Show((training ? "Training" : "Playing offline") + " · " + GameName(id), "opening the game window");
        }
    // From LobbyForm.Menus.cs.
		async Task SetAvailability(string value)
		{
			// Nothing happens without a snapshot, with a local snapshot, or with no api outside
			// the demo.
			if (next == null || next.ContainsKey("local") || api == null && !demo) return;
			try
			{
				// The demo snapshot is cloned before its status is edited.
				if (demo) { next = CloneDemo(next); ((Dictionary<string, object>)next["me"])["status"] = value; }
				else next = await api.Availability(value);
				LayoutAll();
				RenderAll();
			}
			catch (Exception e) { Failure(e.Message); }
		}
}
}
