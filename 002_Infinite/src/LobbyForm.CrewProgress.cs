/*
 * Advances a crew handover and native disconnect recovery one step at a time from the room state
 * held in sublobby and state. CrewProgressAsync reads the current phase and the handover
 * agreement. It then proposes a boundary, verifies the agreed checkpoint, signals readiness,
 * prepares a replacement connection or commits control. PollCrewRecovery runs first on each call
 * and can stop it. Stamp fields such as crewSubmitted, crewAgreement, crewConnection,
 * crewCommitted and the crewRecovery* ids record which steps are done, so a repeated call skips
 * work it already finished. Many steps return early when data is not yet available and carry on
 * when the method runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite {
public sealed partial class LobbyForm : ChromeForm {
    /// <summary>
    /// Does nothing without a native crew, a running game and a crew room, or while a room window
    /// is pending. When PollCrewRecovery returns true, no handover step runs.
    /// </summary>
    async Task CrewProgressAsync() {
        if (nativeCrew == null || game == null || game.HasExited || !CrewRoom() || roomWindowWaiting) return;
        // While playing with a recording, asks the room to recover the connection once nativeCrew
        // reports the peer lost for the current generation.
        if (Flag(ActiveVariant(), "crew_recovery") && !offlineGame && recording != null && Wire.S(sublobby, "phase") == "playing" && nativeCrew.PeerLost(crewGeneration)) {
            await RoomAction("sublobby_recover_connection", D(
                "match", Number(sublobby, "match"), "epoch", Number(Map(sublobby, "handover"), "epoch")));
        }
        if (await PollCrewRecovery()) return;
        if (crewFeed != null && crewFeed.Error != null) throw new IOException(crewFeed.Error);
        string phase = Wire.S(sublobby, "phase"), me = Wire.S(state, "me");
        Dictionary<string, object> handover = Map(sublobby, "handover"),
            agreement = Map(handover, "agreement");
        // The recording side proposes a boundary while playing, as long as there is no agreement
        // or the last commit already matches this agreement's stamp.
        if (phase == "playing" && recording != null && (agreement == null || crewCommitted == CrewCommitStamp())) {
            if (crewProposal == null) {
                // boundary[1] is the frame used both for the paused checkpoint and for the
                // recording's prepared boundary; the whole array is kept to build the wire form.
                int[] boundary = nativeCrew.Boundary(crewGeneration);
                if (boundary != null) {
                    byte[] state = nativeCrew.PausedCheckpoint(crewGeneration, boundary[1]);
                    crewProposal = await recording.PrepareBoundaryAsync(boundary[1], state);
                    crewNativeBoundary = boundary;
                }
            }
            if (crewProposal != null) {
                // The key joins match, epoch and frame, so match 3, epoch 2 and frame 1200 give
                // "3:2:1200"; a proposal is sent once per key.
                string submitted = Number(sublobby, "match") + ":" + Number(handover, "epoch")
                    + ":" + crewProposal.Frame;
                if (crewSubmitted != submitted) {
                    await RoomAction("sublobby_boundary", D(
                        "match", Number(sublobby, "match"), "epoch", Number(handover, "epoch"),
                        "boundary", CrewBoundaryWire(crewProposal, crewNativeBoundary)));
                    crewSubmitted = submitted;
                }
            }
            return;
        }
        if (agreement == null) { nativeCrew.CancelReady(); return; }
        Dictionary<string, object> boundaryWire = Map(agreement, "boundary");
        string stage = Wire.S(agreement, "stage"), commitStamp = CrewCommitStamp();
        int frame = Number(boundaryWire, "frame");
        // After this stamp is committed, a viewer whose transfer has completed seals the feed with
        // the frame count stored at byte offset 16 of the spectator cache.
        if (stage == "committed" && crewCommitted == commitStamp) {
            nativeCrew.CancelReady();
            if (crewFeed != null && viewing != null && viewing.Completed && !crewFeed.Sealed) {
                using (BinaryReader completed = new BinaryReader(File.OpenRead(spectatorCache))) {
                    completed.BaseStream.Position = 16;
                    crewFeed.Seal(completed.ReadInt32());
                }
            }
            return;
        }
        // Any other stage cancels a pending ready and stops here.
        if (stage != "agreed" && stage != "catching_up" && stage != "ready"
                && stage != "connecting" && stage != "committed") {
            nativeCrew.CancelReady();
            return;
        }
        // The recording side confirms its own proposal only for the agreed frame and before
        // recording has passed it; a different state hash or input string aborts the handover.
        if (crewProposal != null && crewProposal.Frame == frame && recording != null && recording.Frames < frame) {
            if (crewProposal.State != Wire.S(boundaryWire, "state")
                    || crewProposal.Inputs != Wire.S(boundaryWire, "inputs"))
                throw new IOException("The two controllers disagreed on the native boundary.");
            await recording.ConfirmBoundaryAsync(crewProposal);
        }
        string key = CrewAgreementKey(agreement);
        bool targeted = Strings(agreement.ContainsKey("targets") ? agreement["targets"] : null).Contains(me);
        DateTime deadline; DateTime.TryParse(Wire.S(agreement, "deadline"), out deadline);
        // The time left to the deadline is clamped to 0..10000 ms, so a deadline 25 s away gives
        // 10000 and one already passed gives 0.
        int remainingMs = (int)Math.Max(0, Math.Min(10000, (deadline.ToUniversalTime() - LobbyNow).TotalMilliseconds));
        if (stage == "ready") {
            BindCrewOffer(agreement);
            bool readied = Flag(Map(agreement, "ready"), me);
            // Ready is armed only for a targeted client that has not readied yet; a true result
            // sets crewReadyRequested, which the acknowledgement below requires.
            if (nativeCrew.Ready(crewGeneration, Number(agreement, "attempt"), targeted && !readied, remainingMs)) crewReadyRequested = true;
        } else nativeCrew.CancelReady();
        // For each new agreement key, copies the replay prefix up to the agreed frame and checks
        // the checkpoint against the agreed hash. Missing source, a failed copy or a missing
        // checkpoint return, and the step is retried on a later call.
        if (crewAgreement != key) {
            string source = recording != null ? recording.Partial : spectatorCache;
            if (string.IsNullOrEmpty(source) || !File.Exists(source)) return;
            string prefix = CopyCrewPrefix(source, Path.Combine(nativeCrew.DirectoryPath,
                "agreed-" + frame + ".infr"), frame, Wire.S(boundaryWire, "inputs"));
            if (prefix == null) return;
            if (recording == null) {
                // Without a recording this client only views, so its data is capped at the agreed
                // frame, either through the feed or by writing the frame as four bytes at offset
                // 16 of the cache.
                if (crewFeed != null) crewFeed.Seal(frame);
                else using (FileStream cache = new FileStream(
                        spectatorCache, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) {
                    cache.Position = 16; byte[] length = BitConverter.GetBytes(frame);
                    cache.Write(length, 0, 4); cache.Flush();
                }
            }
            // The frame is made relative to crewBase: frame 1500 with crewBase 1000 asks for
            // checkpoint 500.
            byte[] checkpoint = nativeCrew.PausedCheckpoint(crewGeneration, frame - crewBase);
            if (checkpoint == null) return;
            if (ReplayCapture.ArcadeStateHash(checkpoint) != Wire.S(boundaryWire, "state"))
                throw new IOException("The spectator has not reproduced the agreed native checkpoint.");
            // Clearing the connection and prepare flags makes the connecting stage redo its setup
            // for this agreement.
            crewAgreement = key; crewPrefix = prefix; crewCheckpoint = checkpoint;
            crewConnection = ""; crewPrepared = crewLoaded = false;
        }
        if (stage == "catching_up") {
            if (targeted && !Flag(Map(agreement, "caught_up"), me))
                await AcknowledgeNativeHandoverAsync(agreement, false, true);
        } else if (stage == "ready") {
            bool readied = Flag(Map(agreement, "ready"), me);
            // Acknowledges readiness only after Ready was requested and while time remains before
            // the deadline.
            if (targeted && !readied && crewReadyRequested && remainingMs > 0) await AcknowledgeNativeHandoverAsync(agreement, false, false);
        } else {
            nativeCrew.CancelReady();
            if (stage == "connecting" && targeted) {
                Dictionary<string, object> connection = Map(handover, "connection");
                if (connection == null) return;
                // The session ties the connection to agreement, attempt and connection key; a new
                // attempt or key resets the transport handover, candidates and prepare/load flags.
                string session = key + ":" + Number(agreement, "attempt") + ":"
                    + Wire.S(connection, "key");
                if (crewConnection != session) {
                    transport.SetHandover(Wire.S(connection, "id"), Wire.S(connection, "key"),
                        Number(connection, "side"));
                    transport.SetCandidates(Strings(connection["candidates"]));
                    crewConnection = session; crewPrepared = crewLoaded = false;
                }
                // Once the transport is ready, prepares the replacement once, rechecks checkpoint
                // 0 against the agreed hash, then acknowledges the load once.
                if (transport.Ready) {
                    if (!crewPrepared) await PrepareNativeReplacementAsync(connection, boundaryWire);
                    byte[] state = nativeCrew.PausedCheckpoint(crewGeneration, 0);
                    if (state == null) return;
                    if (ReplayCapture.ArcadeStateHash(state) != Wire.S(boundaryWire, "state"))
                        throw new IOException("The replacement connection changed its native checkpoint.");
                    if (!crewLoaded) { await AcknowledgeNativeHandoverAsync(agreement, true, false); crewLoaded = true; }
                }
            } else if (stage == "committed" && crewCommitted != commitStamp) {
                if (targeted) {
                    if (!crewPrepared) throw new IOException("Control committed before this emulator prepared.");
                    nativeCrew.Resume(crewGeneration); offlineGame = false;
                    startedRoom = Wire.S(sublobby, "native_room");
                } else await PrepareNativeViewerTransitionAsync(frame);
                crewCommitted = commitStamp; crewProposal = null; crewNativeBoundary = null;
                crewSubmitted = crewAgreement = crewConnection = "";
                crewPrepared = crewLoaded = crewReadyRequested = false;
            }
        }
    }
    /// <summary>
    /// False means no active recovery, or this one is verified and the phase is no longer
    /// recovering. True tells CrewProgressAsync to stop this call.
    /// </summary>
    async Task<bool> PollCrewRecovery() {
        Dictionary<string, object> recovery = Map(sublobby, "recovery");
        string id = Wire.S(recovery, "id");
        if (id == "" || (crewRecoveryVerified == id && Wire.S(sublobby, "phase") != "recovering")) return false;
        if (!Flag(ActiveVariant(), "crew_recovery"))
            throw new IOException("This game build does not support native disconnect recovery.");
        // Recovery data in any other phase blocks the handover steps without acting.
        if (Wire.S(sublobby, "phase") != "recovering" && Wire.S(sublobby, "phase") != "handover"
                && Wire.S(sublobby, "phase") != "playing") return true;
        int frame = Number(recovery, "frame"); string inputs = Wire.S(recovery, "inputs");
        // On the first sight of a recovery id, the client stops publishing, viewing and the feed
        // and finishes the recording. It then goes offline and starts a fresh transfer from
        // native_room into a recovery-specific cache. All crew handover state is reset.
        if (crewRecoveryStarted != id) {
            nativeCrew.CancelReady(); transport.ClearRoom(); offlineGame = true;
            if (publishing != null) {
                SpectatorTransfer sharing = publishing; publishing = null; await sharing.StopAsync();
            }
            if (viewing != null) {
                SpectatorTransfer watching = viewing; viewing = null; await watching.StopAsync();
            }
            if (crewFeed != null) { await crewFeed.StopAsync(); crewFeed = null; }
            if (recording != null) {
                ReplayCapture finishing = recording; recording = null; await finishing.FinishAsync(false);
            }
            spectatorCache = Path.Combine(nativeCrew.DirectoryPath, "recovery-" + id + ".infr");
            watchingRoom = Wire.S(sublobby, "native_room");
            viewing = new SpectatorTransfer(api, watchingRoom, spectatorCache, false);
            crewRecoveryStarted = id; crewRecoveryNative = crewRecoverySubmitted = crewRecoveryVerified = "";
            crewProposal = null; crewNativeBoundary = null;
            crewSubmitted = crewAgreement = crewConnection = "";
            crewPrepared = crewLoaded = crewReadyRequested = false;
        }
        if (viewing.Error != null && viewing.Ended) throw new IOException(viewing.Error);
        // Once the transfer is ready, the prefix is copied into the next generation's replay path
        // and the viewer is recovered there; crewBase 0 makes later checkpoint frames absolute.
        if (crewRecoveryNative != id) {
            int generation = crewGeneration + 1;
            if (!viewing.Ready) return true;
            string prefix = CopyCrewPrefix(spectatorCache,
                nativeCrew.EpochPath(generation, "replay"), frame, inputs);
            if (prefix == null) return true;
            nativeCrew.RecoverViewer(generation); crewGeneration = generation; crewBase = 0;
            crewRecoveryNative = id;
        }
        // A null checkpoint means the recovery frame is not reached yet, so the next call tries
        // again.
        byte[] boundary = nativeCrew.PausedCheckpoint(crewGeneration, frame);
        if (boundary == null) return true;
        crewRecoveryVerified = id;
        // Only listed witnesses submit the recovered boundary, once per recovery id and only while
        // recovering.
        if (Wire.S(sublobby, "phase") == "recovering" && crewRecoverySubmitted != id
                && Strings(recovery.ContainsKey("witnesses") ? recovery["witnesses"] : null)
                    .Contains(Wire.S(state, "me"))) {
            await RoomAction("sublobby_recovery", D(
                "recovery", id, "match", Number(recovery, "match"),
                "epoch", Number(recovery, "epoch"), "boundary", RecoveryBoundary(boundary, frame, inputs)));
            crewRecoverySubmitted = id;
        }
        // When play resumed with an agreed boundary past the recovery frame, the recovery replay
        // becomes the prefix and the viewer moves to the recovery frame.
        if (Wire.S(sublobby, "phase") == "playing" && Number(Map(Map(Map(sublobby, "handover"),
                "agreement"), "boundary"), "frame") > frame) {
            crewPrefix = nativeCrew.EpochPath(crewGeneration, "replay");
            crewCheckpoint = boundary; await PrepareNativeViewerTransitionAsync(frame);
        }
        return Wire.S(sublobby, "phase") == "recovering";
    }
}
}
