/*
 * Keeps the lobby's saved-replay list current and moves the native crew from one epoch to the
 * next, either as a viewer or as a replacement player. RefreshReplays reads small JSON metadata
 * files from ReplayDirectory into the list view. The three Prepare/Release methods first tear down
 * whatever transfers, capture and feed are running, then build the next epoch's objects.
 * crewGeneration moves forward only after the new epoch is set up, so a throw partway through
 * leaves the current generation in place. BeginNativeHandoverAsync and
 * AcknowledgeNativeHandoverAsync exchange the handover agreement held under sublobby with the
 * room.
 */
using System;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Infinite {
    public sealed partial class LobbyForm : ChromeForm {
        async void RefreshReplays()
        {
            // Each call takes a new generation number. After the await, an older refresh sees the
            // mismatch and stops, so it cannot overwrite a newer result.
            int generation = ++replayRefreshGeneration;
            if (replaysList == null) return;
            replaysList.BeginUpdate();
            try { replaysList.Items.Clear(); }
            finally { replaysList.EndUpdate(); }
            replayPlay.Enabled = false;
            // Demo rows carry an empty Tag instead of a file path, and the method returns before
            // touching the disk.
            if (demo) {
                string[][] rows = new string[][] {
                    new string[] { "2026-10-05 20:12", "Super Street Fighter 3", "Player / lowforward", "Complete" },
                    new string[] { "2026-10-05 19:40", "3v3", "Player / mosspark", "Complete" },
                    new string[] { "2026-10-04 22:03", "3rd Strike", "Player / northstar", "Complete" } };
                foreach (string[] row in rows)
                    replaysList.Items.Add(new ListViewItem(row) { Tag = "" });
                replaysInfo.Text = "Preview data.";
                return;
            }
            try {
                Directory.CreateDirectory(ReplayDirectory);
                // Recovery runs on the thread pool. A failure here or in CreateDirectory is shown
                // only if this refresh is still the current one.
                await Task.Run(RecoverInterruptedCaptures);
            } catch (Exception error) {
                if (!IsDisposed && generation == replayRefreshGeneration)
                    replaysInfo.Text = error.Message;
                return;
            }
            // The form may have closed or a newer refresh may have started during the await;
            // either case abandons this pass.
            if (IsDisposed || closing || generation != replayRefreshGeneration) return;
            var items = new List<ListViewItem>();
            string[] files = Directory.GetFiles(ReplayDirectory, "*.json");
            foreach (string path in files.OrderByDescending(ReplaySortKey)) {
                try {
                    // Files over 16384 bytes are skipped. The empty catch drops any unreadable or
                    // malformed file without stopping the rest of the list.
                    if (new FileInfo(path).Length > 16384) continue;
                    Dictionary<string, object> meta = Wire.Parse(File.ReadAllText(path));
                    DateTime started;
                    // A failed parse leaves started at its default value, and the row is still
                    // added.
                    DateTime.TryParse(Wire.S(meta, "started"), out started);
                    // Tag keeps the metadata path so a selected row can be traced back to its
                    // file.
                    items.Add(new ListViewItem(new string[] {
                        started.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        GameName(Wire.S(meta, "game")), Wire.S(meta, "players"),
                        Wire.S(meta, "status") }) { Tag = path });
                } catch { }
            }
            replaysList.BeginUpdate();
            try { replaysList.Items.AddRange(items.ToArray()); }
            finally { replaysList.EndUpdate(); }
            replaysInfo.Text = items.Count == 0 ?
                "No saved replays yet. Online matches are saved here when Settings › Save my online replays is on." :
                items.Count + " saved on this PC.";
        }

        /// <summary>
        /// Stops the feed before dropping it and writes an empty string through the HUD writer. It
        /// also clears the checkpoint and proposal so a later handover cannot reuse them.
        /// </summary>
        async Task ReleaseNativeCrewAsync()
        {
            if (crewFeed != null) {
                await crewFeed.StopAsync();
                crewFeed = null;
            }
            if (nativeCrew != null) {
                nativeCrew.CancelReady();
                nativeCrew = null;
            }
            if (roomHudWriter != null) {
                roomHudWriter.Write("");
                roomHudWriter = null;
            }
            crewCheckpoint = null;
            crewProposal = null;
        }

        async Task PrepareNativeViewerTransitionAsync(int frame)
        {
            // Each field is set to null before its stop is awaited, so nothing sees a half-stopped
            // object. A recording error throws before any crew state changes.
            if (publishing != null) {
                SpectatorTransfer finishing = publishing;
                publishing = null;
                await finishing.StopAsync();
            }
            if (recording != null) {
                ReplayCapture finishing = recording;
                recording = null;
                await finishing.FinishAsync(true);
                if (finishing.Error != null) throw new IOException(finishing.Error);
            }
            if (crewFeed != null) {
                await crewFeed.StopAsync();
                crewFeed = null;
            }
            // The existing viewing transfer is reused unless there is none or it has ended.
            // Otherwise crewPrefix is copied into a history file named for the next generation,
            // for example crewGeneration 2 gives history-3.infr.
            if (viewing == null || viewing.Ended) {
                if (viewing != null) await viewing.StopAsync();
                spectatorCache = Path.Combine(nativeCrew.DirectoryPath,
                    "history-" + (crewGeneration + 1) + ".infr");
                File.Copy(crewPrefix, spectatorCache);
                watchingRoom = Wire.S(sublobby, "native_room");
                viewing = new SpectatorTransfer(api, watchingRoom,
                    spectatorCache, true);
            }
            // The feed is built for the next generation, but crewGeneration itself is updated only
            // after the feed initializes.
            int generation = crewGeneration + 1;
            crewFeed = new CrewEpochReplay(spectatorCache,
                nativeCrew.EpochPath(generation, "replay"),
                frame, crewCheckpoint);
            // Polls every 25 ms for up to 3 seconds. A feed error or timeout throws IOException,
            // leaving the generation and crewBase unchanged.
            var start = Stopwatch.StartNew();
            while (!crewFeed.Initialized && crewFeed.Error == null &&
                   start.Elapsed.TotalSeconds < 3)
                await Task.Delay(25);
            if (!crewFeed.Initialized) throw new IOException(crewFeed.Error ??
                "The next spectator epoch did not initialize.");
            nativeCrew.PrepareViewer(generation);
            crewGeneration = generation;
            crewBase = frame;
            // After a successful switch the client counts as offline and drops its room on the
            // transport.
            offlineGame = true;
            transport.ClearRoom();
        }

        /// <summary>
        /// Echoes the agreement's match, epoch and attempt together with the boundary frame, state
        /// and inputs, adding whether this client has loaded and caught up.
        /// </summary>
        async Task AcknowledgeNativeHandoverAsync(Dictionary<string, object> agreement,
            bool loaded, bool caughtUp)
        {
            Dictionary<string, object> boundary = Map(agreement, "boundary");
            await RoomAction("sublobby_handover_ack", D(
                "match", Number(agreement, "match"),
                "epoch", Number(agreement, "epoch"),
                "attempt", Number(agreement, "attempt"),
                "frame", Number(boundary, "frame"),
                "state", Wire.S(boundary, "state"),
                "inputs", Wire.S(boundary, "inputs"),
                "loaded", loaded, "caught_up", caughtUp));
        }

        async Task BeginNativeHandoverAsync()
        {
            Dictionary<string, object> offer = Map(Map(sublobby, "handover"), "agreement");
            // Returns silently unless a native crew exists, the agreement's stage is "ready", and
            // this client's "me" id is among its targets.
            if (nativeCrew == null || offer == null || Wire.S(offer, "stage") != "ready" ||
                !Strings(offer.ContainsKey("targets") ? offer["targets"] : null).Contains(Wire.S(state, "me")))
                return;
            BindCrewOffer(offer);
            crewReadyRequested = true;
            // The ready button stays disabled while the crew progress step runs.
            roomReadyButton.Enabled = false;
            await CrewProgressAsync();
        }

        async Task PrepareNativeReplacementAsync(Dictionary<string, object> connection,
            Dictionary<string, object> boundary)
        {
            // Same teardown as the viewer path, but the viewing transfer is stopped as well, since
            // this client now plays.
            if (publishing != null) {
                SpectatorTransfer retired = publishing;
                publishing = null;
                await retired.StopAsync();
            }
            if (viewing != null) {
                SpectatorTransfer retired = viewing;
                viewing = null;
                await retired.StopAsync();
            }
            if (crewFeed != null) {
                await crewFeed.StopAsync();
                crewFeed = null;
            }
            if (recording != null) {
                ReplayCapture finishing = recording;
                recording = null;
                await finishing.FinishAsync(true);
                if (finishing.Error != null) throw new IOException(finishing.Error);
            }
            // Binding to loopback port 0 lets the OS pick a free UDP port. The socket is closed at
            // once and only the port number is passed on to the emulator.
            UdpClient probe = new UdpClient(
                new IPEndPoint(IPAddress.Loopback, 0));
            int emulatorPort;
            try {
                emulatorPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port; }
            finally { probe.Close(); }
            int generation = crewGeneration + 1;
            // Playback resumes from crewPrefix at the boundary frame, using the saved checkpoint
            // and the boundary's inputs.
            ReplayContinuation continuation = new ReplayContinuation(
                crewPrefix, Number(boundary, "frame"), crewCheckpoint,
                Wire.S(boundary, "inputs"));
            // With replay saving off, the capture goes to the profile's cache/recording folder and
            // is marked temporary.
            temporaryCapture = !saveReplays;
            recording = new ReplayCapture(temporaryCapture ?
                Path.Combine(profileDirectory, "cache", "recording") :
                ReplayDirectory, D(
                    "game", variantID, "build", ActiveBuild(),
                    "players", username, "side", Number(connection, "side")),
                continuation, nativeCrew.EpochPath(generation, "journal"));
            transport.AttachEmulator(emulatorPort);
            nativeCrew.PreparePlayer(generation, emulatorPort,
                transport.LocalPort, Number(connection, "side"), crewCheckpoint);
            // Committed only after the capture and player setup succeed. crewBase takes the
            // continuation's frame rather than rereading the boundary.
            crewGeneration = generation;
            crewBase = continuation.Frame;
            crewPrepared = true;
        }
    }
}
