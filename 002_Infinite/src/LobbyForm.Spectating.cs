/*
 * Runs spectating and the match crew handover for the lobby. WatchRoom asks the server to watch a
 * room and checks that a local variant with replays matches the match's game and build. It then
 * streams the match into a new cache file through a SpectatorTransfer, waits for that stream to
 * become ready and launches the emulator to play the file back. StopTransfers is the shared
 * teardown: it stops any transfers, unwatches the room and deletes the cache files, and it runs
 * after failure, cancellation and match finish. ReadyMatchCrew and FinishMatchCrew signal
 * nativeCrew before and after a match, and TryWatchRoom reports watch failures to the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// Each transfer field is copied to a local and cleared before awaiting, so code running
        /// during the await sees no active transfer. completePublication picks CompleteAsync over
        /// StopAsync for publishing only, and viewing is always stopped.
        /// </summary>
        async Task StopTransfers(bool completePublication)
        {
            SpectatorTransfer p = publishing;
            publishing = null;
            if (p != null)
            {
                if (completePublication)
                    await p.CompleteAsync();
                else
                    await p.StopAsync();
            }

            SpectatorTransfer v = viewing;
            viewing = null;
            if (v != null)
                await v.StopAsync();

            // The unwatch request is sent only when a room was being watched, and its failure is
            // ignored so that the cache cleanup still runs.
            if (watchingRoom != "") {
                watchingRoom = "";
                try { await Request("unwatch"); } catch { }
            }

            if (spectatorCache != "")
            {
                // Removes the cache and its status and temporary status files, and ignores any
                // error from each delete.
                foreach (string f in new[] { spectatorCache,
                                             spectatorCache + ".status",
                                             spectatorCache + ".status.tmp" })
                    try { File.Delete(f); } catch { }
                spectatorCache = "";
            }
        }

        async Task WatchRoom(string id)
        {
            // Does nothing while another watch is starting, while a game or room is active, or
            // when id is empty. Watching the same room again while a transfer is live is also a
            // no-op.
            if (watchStarting || game != null || room != null || id == "")
                return;
            if (id == watchingRoom && viewing != null)
                return;

            watchStarting   = true;
            watchCancelled  = false;
            Exception start = null;

            // Set before the request so that the watch bar and roster show the pending watch right
            // away.
            watchingRoom = id;
            RenderWatchBar();
            RenderRoster();

            try
            {
                Dictionary<string, object> seed = await Request("watch", D("room", id));
                object matchValue = seed.ContainsKey("watching") ?
                                    seed["watching"] : null;
                Dictionary<string, object> match =
                    matchValue as Dictionary<string, object>;
                if (match == null)
                    throw new IOException("This match is no longer available to watch.");

                // A variant is accepted only if its id and build equal the match's game and build
                // and its replays flag is set.
                Dictionary<string, object> variant = Variants().FirstOrDefault(v =>
                    Wire.S(v, "id") == Wire.S(match, "game") &&
                    Wire.S(v, "build") == Wire.S(match, "build") &&
                    Flag(v, "replays"));
                if (variant == null)
                    throw new IOException("This match requires a different game build.");

                watchingRoom = id;
                ApplyState(seed);

                // Each watch gets a file with a unique GUID name under the profile's spectating
                // cache.
                spectatorCache = Path.Combine(profileDirectory, "cache",
                                              "spectating", Guid.NewGuid().ToString("N") +
                                              ".infr");

                viewing = new SpectatorTransfer(api, id, spectatorCache, false);

                status.Text = "Loading spectator stream...";

                // Polls every 100 ms for at most 45 s and stops early on ready, ended, closing or
                // cancellation.
                var loadTimer = Stopwatch.StartNew();
                while (!viewing.Ready && !viewing.Ended &&
                       !closing && !watchCancelled &&
                       loadTimer.Elapsed.TotalSeconds < 45.0)
                    await Task.Delay(100);

                // On cancellation the method cleans up and returns without throwing.
                if (watchCancelled)
                {
                    watchStarting = false;
                    await StopTransfers(false);
                    RenderWatchBar();
                    RenderRoster();
                    return;
                }

                // This covers a timeout or an ended stream, and the transfer's own error message
                // is used when it has one.
                if (closing || !viewing.Ready)
                    throw new IOException(viewing.Error ??
                        "The match stopped publishing its spectator stream.");
                // A game or room may have started during the awaits above.
                if (game != null || room != null)
                    throw new IOException("Another session started before the spectator was ready.");

                variantID = Wire.S(variant, "id");
                string folder = GameFolder();
                // Starts the emulator in direct mode on the loopback address, and the environment
                // variables below point it at the cache file for playback.
                ProcessStartInfo info = new ProcessStartInfo(
                    Path.Combine(folder, "fcadefbneo.exe"),
                    "quark:direct," + GameDriver() + ",0,127.0.0.1,0,0,0,0");
                info.WorkingDirectory = folder;
                info.UseShellExecute  = false;
                info.WindowStyle = testMode ?
                    ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
                info.EnvironmentVariables["INFINITE_PLAYBACK_PATH"] =
                    spectatorCache;
                info.EnvironmentVariables["INFINITE_SPECTATE"] = "1";
                // The status file path is passed only when a sublobby exists.
                if (sublobby != null)
                    info.EnvironmentVariables["INFINITE_PLAYBACK_STATUS_PATH"] =
                        spectatorCache + ".status";

                StartCrewRuntime(info);
                StartRoomHud(info);

                if (testMode && nativeLaunchProbe != null)
                    nativeLaunchProbe(info);

                game = EmulatorSettings.Start(info, this.folder, manifest,
                                              GameDriver(), true, testMode);
                offlineGame = true;
                timer.Start();
                status.Text = "Spectating · Catching up to the live match";
            }
            catch (Exception exception)
            {
                start = exception;
            }
            finally
            {
                if (watchStarting) // cancellation path clears it first
                    watchStarting = false;
            }

            // The exception is kept until cleanup has run outside the try, and is then rethrown to
            // the caller.
            if (start != null)
            {
                await StopTransfers(false);
                RenderWatchBar();
                RenderRoster();
                throw start;
            }

            RenderWatchBar();
            RenderRoster();
        }

        /// <summary>
        /// Acts only while waiting for a room window and only when a native crew exists.
        /// </summary>
        async Task ReadyMatchCrew()
        {
            if (!roomWindowWaiting || nativeCrew == null)
                return;

            string phase = Wire.S(sublobby, "phase");
            string me = Wire.S(state, "me");
            int matchID = Number(sublobby, "match");
            DateTime deadline;
            DateTime.TryParse(Wire.S(sublobby, "deadline"), null,
                              System.Globalization.DateTimeStyles
                                       .AdjustToUniversal, out deadline);
            // Milliseconds until the deadline, clamped to 0..10000. For example, a deadline 4.5 s
            // away gives 4500 and one 30 s away gives 10000. A past deadline or a failed parse
            // (MinValue) gives 0.
            int autostart = (int)Math.Max(0, Math.Min(10000,
                (deadline.ToUniversalTime() - LobbyNow).TotalMilliseconds));
            // True only in the "ready" phase, with this player listed in match_players and not yet
            // marked ready.
            bool ready = phase == "ready" && Strings(sublobby.ContainsKey(
                "match_players") ? sublobby["match_players"] : null)
                             .Contains(me) && !Flag(Map(sublobby, "ready"), me);
            // The match number is offset by 0x40000000, with unchecked wrapping. The handover runs
            // only if the crew accepts this generation.
            if (!nativeCrew.Ready(crewGeneration, unchecked(0x40000000 +
                matchID), ready, autostart))
                return;

            await SafeCrewHandoverAsync();
        }

        async Task FinishMatchCrew()
        {
            // Stops here unless the crew parks under the current generation.
            if (!nativeCrew.Park(crewGeneration))
                return;

            // The room id is captured before the fields are reset below, and offline games send no
            // finish request.
            string id = offlineGame ? "" : startedRoom;

            if (crewFeed != null)
            {
                await crewFeed.StopAsync();
                crewFeed = null;
            }

            ReplayCapture r = recording;
            if (r != null)
                await r.FinishAsync(true);

            // Passing true completes publication instead of stopping it.
            await StopTransfers(true);
            await FinishRecording(true);
            if (id != "")
                await Request("finish", D("room", id));
            transport.ClearRoom();
            offlineGame = true;
            startedRoom = "";
            // Returns to waiting for the next room window.
            roomWindowWaiting = true;
        }

        async Task TryWatchRoom(string id)
        {
            try
            {
                // Failures are reported unless the form is closing.
                await WatchRoom(id);
            }
            catch (Exception exception)
            {
                if (!closing)
                    LobbyFailure(exception);
            }
        }
    }
}
