using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        // Saved online replays live in the profile, beside the recording cache.
        string ReplayDirectory { get { return Path.Combine(profileDirectory, "replays"); } }

        /// <summary>
        /// Capture stems start with the UTC start time (yyyyMMdd-HHmmss), so the file name orders
        /// replays by when they began.
        /// </summary>
        static object ReplaySortKey(string path) { return Path.GetFileName(path); }

        /// <summary>
        /// Runs on every timer tick while a game is open. An online game with a capture is
        /// published to spectators once the recorder has written its first frames.
        /// </summary>
        void CaptureTick()
        {
            if (publishing != null || recording == null || !recording.Initialized || api == null || offlineGame || startedRoom == "") return;
            if (!Flag(room, "watch_allowed") && sublobby == null) return;
            publishing = new SpectatorTransfer(api, startedRoom, recording);
            Log("publish", D("room", startedRoom));
        }

        /// <summary>
        /// The first desync or rollback failure of a capture is logged once; FinishRecording
        /// clears desyncNoted for the next game.
        /// </summary>
        void NoteDesync(ReplayCapture capture, bool final)
        {
            if (capture == null || desyncNoted || !capture.KeepsEvidence) return;
            desyncNoted = true;
            Log("desync", D("frame", capture.DesyncFrame, "exact", capture.DesyncExact, "state_failures", capture.StateFailures,
                "first_state_failure", capture.FirstStateFailure, "first_state_failure_kind", capture.FirstStateFailureKind ?? "",
                "peer_without_check", capture.PeerWithoutCheck, "final", final, "bridge_log", desyncLog ?? ""));
            replayNotice = capture.DesyncFrame >= 0 ? "The game went out of sync at frame " + capture.DesyncFrame + "." : "The game reported rollback state failures.";
            if (!final) status.Text = replayNotice + " The replay keeps the evidence.";
        }

        /// <summary>
        /// An empty bridge log is deleted after the game; one with content stays in logs/desync
        /// and is noted in the lobby log.
        /// </summary>
        void NoteDesyncLog()
        {
            string path = desyncLog; desyncLog = "";
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (!File.Exists(path)) return;
                long length = new FileInfo(path).Length;
                if (length == 0) { File.Delete(path); return; }
                Log("desync_log", D("path", path, "bytes", length));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Recordings name their game as the shared-games table does, so a room's game id is
        /// mapped the same way before the two are compared.
        /// </summary>
        static string CaptureGame(string game)
        {
            return Wire.SharedGames.ContainsKey(game) ? Wire.SharedGames[game] : game;
        }

        /// <summary>
        /// A room match runs the native crew runtime, so controllers can be handed over; any other
        /// game runs without it. Every per-handover value starts fresh.
        /// </summary>
        void StartCrewRuntime(ProcessStartInfo info)
        {
            nativeCrew = null; crewFeed = null; crewGeneration = crewBase = 0;
            crewProposal = null; crewNativeBoundary = null; crewCheckpoint = null;
            crewSubmitted = crewAgreement = crewPrefix = crewConnection = crewCommitted = crewOffer = "";
            crewRecoveryStarted = crewRecoveryNative = crewRecoverySubmitted = crewRecoveryVerified = "";
            crewReadyRequested = crewPrepared = crewLoaded = false;
            if (sublobby == null) return;
            nativeCrew = new NativeCrewRuntime(Path.Combine(profileDirectory, "cache", "crew", Guid.NewGuid().ToString("N")));
            // Only a player's emulator proposes boundaries; a viewer follows the stream.
            nativeCrew.Configure(info, viewing == null);
        }

        // The room HUD is a file in the crew control folder that the emulator draws over the game.
        void StartRoomHud(ProcessStartInfo info)
        {
            roomHudWriter = nativeCrew == null ? null : new RoomHudWriter(Path.Combine(nativeCrew.DirectoryPath, "hud.bin"));
            roomHudID = roomHudEvent = roomHudNotice = ""; roomHudNames.Clear();
            roomHudNext = roomHudEventUntil = DateTime.MinValue;
            if (roomHudWriter != null) roomHudWriter.Write("");
        }

        /// <summary>
        /// At most once a second: phase, match and the two controllers, plus a new room notice
        /// for five seconds.
        /// </summary>
        void UpdateRoomHud()
        {
            if (roomHudWriter == null || sublobby == null || DateTime.UtcNow < roomHudNext) return;
            roomHudNext = DateTime.UtcNow.AddSeconds(1);
            string id = Wire.S(sublobby, "id") + ":" + Number(sublobby, "match");
            if (id != roomHudID) { roomHudID = id; roomHudNames.Clear(); }
            foreach (var place in Objects(sublobby.ContainsKey("places") ? sublobby["places"] : null))
                if (Wire.S(place, "name") != "") roomHudNames[Wire.S(place, "player")] = RoomHudWriter.Name(Wire.S(place, "name"));
            string notice = Wire.S(sublobby, "notice");
            if (notice != roomHudNotice) { roomHudNotice = notice; if (notice != "") { roomHudEvent = notice; roomHudEventUntil = DateTime.UtcNow.AddSeconds(5); } }
            string[] controllers = Strings(sublobby.ContainsKey("controllers") ? sublobby["controllers"] : null)
                .Select(c => roomHudNames.ContainsKey(c) ? roomHudNames[c] : RoomHudWriter.Name(c)).ToArray();
            roomHudWriter.Write(RoomPhase(Wire.S(sublobby, "phase")) + " · match " + Number(sublobby, "match") +
                (controllers.Length == 2 ? " · " + controllers[0] + " vs " + controllers[1] : "") +
                (DateTime.UtcNow < roomHudEventUntil ? " · " + roomHudEvent : ""));
        }

        /// <summary>
        /// True once a finished broadcast has been played to its end. The player writes the frame
        /// it has shown into the status file beside the cache.
        /// </summary>
        bool SpectatorEndingConsumed()
        {
            if (viewing == null || !viewing.Completed || spectatorCache == "") return false;
            try
            {
                int total;
                using (var read = new BinaryReader(new FileStream(spectatorCache, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    if (read.BaseStream.Length < 20) return false;
                    read.BaseStream.Position = 16; total = read.ReadInt32();
                }
                byte[] shown = File.ReadAllBytes(spectatorCache + ".status");
                return shown.Length >= 4 && BitConverter.ToInt32(shown, 0) >= total;
            }
            catch (IOException) { return false; }
        }

        // The open game belongs to the room's native match, as a player or as a viewer.
        bool CrewRoom()
        {
            string native = Wire.S(sublobby, "native_room");
            return native != "" && (startedRoom == native || watchingRoom == native);
        }

        string CrewAgreementKey(Dictionary<string, object> agreement)
        {
            var boundary = Map(agreement, "boundary");
            return Number(agreement, "match") + ":" + Number(agreement, "epoch") + ":" + Number(boundary, "frame") + ":" +
                Wire.S(boundary, "state") + ":" + Wire.S(boundary, "inputs");
        }

        // The current agreement and its attempt; "" while there is none.
        string CrewCommitStamp()
        {
            var agreement = Map(Map(sublobby, "handover"), "agreement");
            return agreement == null ? "" : CrewAgreementKey(agreement) + ":" + Number(agreement, "attempt");
        }

        // A new offer or attempt needs its own ready.
        void BindCrewOffer(Dictionary<string, object> offer)
        {
            string key = CrewAgreementKey(offer) + ":" + Number(offer, "attempt");
            if (crewOffer == key) return;
            crewOffer = key; crewReadyRequested = false;
            RenderRoomDetails();
        }

        static Dictionary<string, object> CrewBoundaryWire(CrewReplayBoundary proposal, int[] nativeBoundary)
        {
            return D("frame", proposal.Frame, "state", proposal.State, "inputs", proposal.Inputs,
                "native", nativeBoundary == null ? new int[0] : nativeBoundary.Skip(1).ToArray());
        }

        static Dictionary<string, object> RecoveryBoundary(byte[] boundary, int frame, string inputs)
        {
            return D("frame", frame, "state", ReplayCapture.ArcadeStateHash(boundary), "inputs", inputs);
        }

        /// <summary>
        /// Copies the replay header, starting state and the first frame inputs of source into
        /// target, with the frame count set to frame. Returns null while source is still short of
        /// that frame, and throws when the copied inputs do not hash to the agreed digest.
        /// </summary>
        static string CopyCrewPrefix(string source, string target, int frame, string inputs)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var read = new BinaryReader(input))
            {
                if (input.Length < 20 || Encoding.ASCII.GetString(read.ReadBytes(8)) != "INFRPL1\0") throw new IOException("Invalid replay prefix.");
                int stateSize = read.ReadInt32(), inputSize = read.ReadInt32(); read.ReadInt32();
                if (stateSize < 24 || stateSize > 16777216 || inputSize < 1 || inputSize > 128 || frame < 1 || frame > 10000000)
                    throw new IOException("Invalid replay prefix.");
                if (input.Length < 20L + stateSize + (long)frame * inputSize) return null;
                byte[] state = read.ReadBytes(stateSize);
                bool same;
                using (var hash = SHA256.Create())
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var write = new BinaryWriter(output))
                {
                    write.Write(Encoding.ASCII.GetBytes("INFRPL1\0")); write.Write(stateSize); write.Write(inputSize); write.Write(frame); write.Write(state);
                    long remaining = (long)frame * inputSize; byte[] block = new byte[65536];
                    while (remaining > 0)
                    {
                        int count = read.Read(block, 0, (int)Math.Min(remaining, block.Length));
                        if (count == 0) throw new IOException("Incomplete replay prefix.");
                        hash.TransformBlock(block, 0, count, null, 0); write.Write(block, 0, count); remaining -= count;
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    same = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() == inputs;
                }
                if (!same) { File.Delete(target); throw new IOException("The replay prefix differs from the agreed inputs."); }
            }
            return target;
        }

        /// <summary>
        /// The same guard the menu handlers write out: prepared, and no game, room or starting
        /// watch. A refusal is shown.
        /// </summary>
        Task<bool> PlayPermit()
        {
            string why = !prepared ? "Finish setup first." : game != null ? "Your game is already running." :
                room != null || watchStarting ? "Finish your current session first." : "";
            if (why != "") Failure(why);
            return Task.FromResult(why == "");
        }

        /// <summary>
        /// Shows next as a card over the lobby. With an after step, the card stays up while it
        /// runs and then closes.
        /// </summary>
        async Task FadeInto(Control next, Func<Task> after = null)
        {
            ShowModal(next, next.Width, next.Height, 0.6, true);
            if (after == null) return;
            try { await after(); }
            finally { if (openModal != null && openModal.Card.Controls.Count > 0 && ReferenceEquals(openModal.Card.Controls[0], next)) CloseModal(); }
        }

        Control TrialsStatusPanel()
        {
            return Card("Trials", "Opening the trials in the game window. The lobby stays connected while you practise.");
        }

        Control PairingPanel()
        {
            return Card("Pair again", "Your input bindings changed. Both players pair again from the game window so the match uses them.");
        }

        Panel Card(string heading, string text)
        {
            var card = new Panel { BackColor = Theme.Card, Size = new Size(400, 190) };
            var title = new Label { Text = heading, Font = Theme.UI(18F, FontStyle.Bold), ForeColor = Theme.Ink, BackColor = Theme.Card, Bounds = new Rectangle(24, 20, 352, 30), UseMnemonic = false };
            var body = new Label { Text = text, Font = Theme.UI(13F), ForeColor = Theme.Ink2, BackColor = Theme.Card, Bounds = new Rectangle(24, 58, 352, 66), UseMnemonic = false };
            var close = new FlatButton("OK", ButtonKind.Accent) { Bounds = new Rectangle(276, 136, 100, 34), Surface = Theme.Card };
            close.Click += delegate { CloseModal(); };
            card.Controls.AddRange(new Control[] { title, body, close });
            return card;
        }

        // Training from the game menu: the chosen game becomes the last one played, as a Play offline row makes it.
        async void StartTraining(string id)
        {
            try { await SwitchGame(id); await StartTraining(); }
            catch (Exception e) { Failure(e.Message); }
        }

        // The take list, its detail line and buttons that PickTrial, ShowTrialDetail,
        // QueueSelectedTrial and RefreshTrialStatuses work on.
        ListBox TrialView; Label Detail; Button SubmitTrial, RefreshTrials;

        /// <summary>
        /// The room setup dialog's controls. The team settings apply to 3v3 rooms (kind 1) and the
        /// challenger settings to winner-stays rooms (kind 0); sync enables only the ones that
        /// apply to the chosen kind.
        /// </summary>
        sealed class RoomSetupControls
        {
            public ComboBox kind, teams, order, challengers;
            public CheckBox autoTeams, autoOrder, autoQueue;
            public Action sync;
            public void EnableForKind()
            {
                bool team = kind.SelectedIndex == 1;
                teams.Enabled = order.Enabled = autoTeams.Enabled = autoOrder.Enabled = team;
                challengers.Enabled = autoQueue.Enabled = !team;
            }
            public void KindChanged(object sender, EventArgs e) { sync(); }
        }
    }
}
