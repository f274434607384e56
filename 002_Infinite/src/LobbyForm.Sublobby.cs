/*
 * Drives this client's part in a room from the server's room record. Each sync reads the room's
 * id, phase, native room and controller list, then connects, submits a result, starts watching,
 * finishes the crew or closes the game window as the phase requires. Every room request goes
 * through RoomAction, which adds the room id and applies the returned state. Fields such as
 * submittedRoomResult, closingRoomGame and pendingRoomReady record work already done, so repeated
 * syncs and clicks don't repeat it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Infinite {
public sealed partial class LobbyForm : ChromeForm {
    async Task SyncSublobbyAsync() {
        UpdateRoomHud();
        // With no room, or in demo mode, the only remaining task is closing a game window that is
        // waiting for a room.
        if (sublobby == null || demo) {
            if (roomWindowWaiting && game != null && !game.HasExited) {
                game.CloseMainWindow();
            }
            return;
        }
        await CrewProgressAsync();
        await ReadyMatchCrew();
        var id = Wire.S(sublobby, "id");
        var phase = Wire.S(sublobby, "phase");
        var nativeRoom = Wire.S(sublobby, "native_room");
        var me = Wire.S(state, "me");
        var match = Number(sublobby, "match");
        var controllers = sublobby.ContainsKey("controllers") ? sublobby["controllers"] : null;
        bool mePlaying = Strings(controllers).Contains(me);
        // A controller in the prepared phase with nothing running or watching asks to connect,
        // then returns so that nothing else acts on this stale state.
        if (phase == "prepared" && mePlaying && game == null && !watchStarting && viewing == null) {
            await RoomAction("sublobby_connect", null);
            return;
        }
        if (phase == "playing" && mePlaying && recording != null && recording.Error == null && startedRoom == nativeRoom) {
            var result = recording.NativeResult;
            // For room "r1", match 3 and native room "n7" the key is "r1:3:n7", so each result is
            // submitted once per match and room.
            string resultKey = id + ":" + match + ":" + nativeRoom;
            if (result != null && submittedRoomResult != resultKey) {
                await RoomAction("sublobby_result", D("match", match, "winner", result.Winner,
                    "score0", result.Score0, "score1", result.Score1, "digest", result.Digest));
                submittedRoomResult = resultKey;
            }
        }
        // Non-controllers watch while the room is playing, and everyone watches while it is
        // recovering, but only once the server sets watch_ready and no earlier watch task is still
        // running.
        if ((phase == "playing" || phase == "recovering") && (!mePlaying || phase == "recovering") &&
            Flag(sublobby, "watch_ready") && game == null && room == null && !watchStarting && viewing == null &&
            (roomWatchTask == null || roomWatchTask.IsCompleted)) {
            roomWatchTask = TryWatchRoom(nativeRoom);
        }
        if (game != null && !game.HasExited && closingRoomGame != game.Id) {
            // The match counts as complete once this player's recorded result exists and the room
            // is back to waiting past its start_after time in lobby time.
            bool complete = mePlaying && recording != null && recording.NativeResult != null &&
                startedRoom == nativeRoom && phase == "waiting" &&
                DateTime.TryParse(Wire.S(sublobby, "start_after"), out var closeAfter) &&
                closeAfter.ToUniversalTime() <= LobbyNow;
            // An online game that started in a different native room than the current one is due
            // to be handed over.
            bool handoverNext = !offlineGame && startedRoom != "" && startedRoom != nativeRoom &&
                room == null;
            if (!roomWindowWaiting && nativeCrew != null && (complete || SpectatorEndingConsumed())) {
                await FinishMatchCrew();
            }
            else if ((roomWindowWaiting && (phase == "prepared" || phase == "connecting" ||
                    phase == "playing")) || (!roomWindowWaiting &&
                    (complete || handoverNext || SpectatorEndingConsumed()))) {
                // The process id is stored only when the close request is sent, so later syncs
                // don't send it again to the same process.
                if (game.CloseMainWindow()) {
                    closingRoomGame = game.Id;
                }
            }
        }
    }
    async Task SubmitRoomChoiceAsync() {
        using (var dialog = Dialog("Choose your team", 400, 180)) {
            var teams = RoomChoice(new[] { "Team 1", "Team 2" }, 0);
            teams.Location = new Point(24, 24);
            // The button's action does nothing: its OK result closes the dialog, and the team is
            // sent afterwards.
            var join = ActionButton("Choose team", () => Task.FromResult(0), true);
            join.Location = new Point(24, 88);
            join.DialogResult = DialogResult.OK;
            dialog.Controls.AddRange(new Control[] { teams, join });
            dialog.AcceptButton = join;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await RoomAction("sublobby_team", D("team", teams.SelectedIndex));
        }
    }
    async Task RoomAction(string action, Dictionary<string, object> extra) {
        if (sublobby == null) return;
        // A dictionary passed in by the caller is changed in place to carry the room id.
        var body = extra ?? D();
        body["sublobby"] = Wire.S(sublobby, "id");
        ApplyState(await Request(action, body));
    }
    async Task SafeCrewHandoverAsync() {
        if (sublobby != null && Wire.S(sublobby, "phase") == "handover" && nativeCrew != null)
            await BeginNativeHandoverAsync();
        else if (sublobby != null && pendingRoomReady == "") {
            int match = Number(sublobby, "match");
            pendingRoomReady = Wire.S(sublobby, "id") + ":" + match;
            roomReadyButton.Enabled = false;
            try { await RoomAction("sublobby_ready", D("match", match)); }
            finally { pendingRoomReady = ""; RenderRoomDetails(); }
        }
    }
    async Task JoinRoomAsync(bool spectator) {
        var selected = SelectedSublobby();
        if (selected == null) return;        ApplyState(await Request("sublobby_join", D("sublobby", Wire.S(selected, "id"), "spectator", spectator)));
    }
    async Task JoinByCodeAsync() {
        string code = await AskText("Join a room", "The room's invite code", "");
        // A blank or whitespace code cancels; any other code is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(code)) return;
        ApplyState(await Request("sublobby_join", D("code", code.Trim())));
        SelectLobbySection("rooms");
    }
}
}
