/*
 * Handles the profile avatar change, the recorded-trial capture launch, the list of saved takes
 * and the upload of queued takes for review, all on the form's UI thread, with the slow work moved
 * to Task.Run. Avatar changes and ranked results go through Request and ApplyState, and replace
 * the form's state with the lobby's answer. Trial takes share the TrialRecordings folder: a
 * take_*.request file marks a queued take, and the .status, .receipt.json and .error.txt files
 * beside it hold what the list screen shows. PumpTrialSubmissions uploads one queued take per
 * call, and trialUploading keeps a second upload from starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Infinite {
public sealed partial class LobbyForm : ChromeForm {
    /// <summary>
    /// Returns at once when the chosen avatar is the current one and no new image is waiting. In
    /// demo mode the change is only local. The api is captured before any await, so a reconnect
    /// during the upload can be detected afterwards.
    /// </summary>
    async Task AvatarChanged(SettingsCard card) {
        if (card.Avatar.Avatar == avatarID && card.AvatarUpload == null) return;
        if (demo) { avatarID = card.Avatar.Avatar; SyncAvatar(); return; }
        Api current_api = api;
        if (current_api == null) throw new InvalidOperationException("Connect to the lobby before changing your avatar.");
        if (card.AvatarUpload != null) {
            Dictionary<string, object> response = await Task.Run(() => AvatarClient.Upload(current_api, card.AvatarUpload));
            // This is a reference check. If the form reconnected while the upload ran, the new
            // avatar id belongs to the old lobby session, so it is not applied.
            if (current_api != api)
                throw new InvalidOperationException("The lobby changed; reconnect and check your avatar.");
            avatarID = Wire.S(response, "avatar");
            // The upload answers only with the avatar id, so a poll fetches the full state that
            // ApplyState needs.
            state = await Request("poll"); ApplyState(state);
        } else { state = await Request("avatar_select", D("avatar", card.Avatar.Avatar)); ApplyState(state); }
    }
    void ResetAvatarUpload(SettingsCard current) {
        current.AvatarUpload = null;
    }
    /// <summary>
    /// This is an async void handler, so its exceptions are caught here and shown on the card
    /// rather than rethrown.
    /// </summary>
    async void ChooseAvatar(SettingsCard current) {
        using (OpenFileDialog pick = new OpenFileDialog()) {
            pick.Title = "Choose avatar";
            pick.Filter = "PNG or JPEG image|*.png;*.jpg;*.jpeg";
            pick.CheckFileExists = true; pick.Multiselect = false;
            if (pick.ShowDialog(this) != DialogResult.OK) return;
            // The three controls stay disabled while the image is prepared, so Save cannot upload
            // a half-ready image. The finally block turns them back on.
            current.UploadAvatar.Enabled = current.Save.Enabled = current.Avatar.Enabled = false;
            try {
                byte[] image = await Task.Run(() => AvatarArt.Prepare(pick.FileName));
                // The settings card may have closed during the background step. In that case
                // nothing on it is touched.
                if (current.IsDisposed) return;
                // The hash of the prepared bytes is the avatar id. The same picture always gets
                // the same id, and the card previews it before Save sends the bytes.
                string id = AvatarArt.Hash(image); AvatarArt.Accept(id, image);
                current.AvatarUpload = image;
                current.Avatar.Avatar = id;
                current.Avatar.Invalidate();
                current.Error.Text = "Image ready. Save to upload your avatar.";
            } catch (Exception e) { if (!current.IsDisposed) current.Error.Text = e.Message; } finally { if (!current.IsDisposed) current.UploadAvatar.Enabled = current.Save.Enabled = current.Avatar.Enabled = true; }
        }
    }
    /// <summary>
    /// Each result is only peeked, and it is dequeued after the lobby has answered. If Request
    /// throws, that result stays at the head of the queue and is sent first on the next call.
    /// </summary>
    async Task GameEnded(ReplayCapture capture = null) {
        ReplayCapture current = capture ?? recording;
        if (current == null || room == null || rankedSet == null) return;
        while (current.RankedResults.TryPeek(out RankedGameResult result)) {
            state = await Request("rank_result", D("room", Wire.S(room, "id"), "game_number", result.Number, "frame", result.Frame,
                "winner", result.Winner, "digest", result.Digest));
            current.RankedResults.TryDequeue(out _);
            ApplyState(state);
        }
    }
    async Task LaunchRecordingAsync() {
        if (!prepared || !Free() || !TrialRecorderSupported()) return;
        // The recording context below is written as a Lua table. Each key and value is
        // JSON-encoded, so the key game with the value x becomes ["game"]="x", because a JSON
        // string is also a valid Lua string literal here.
        variantID = Wire.S(manifest, "trials_game");
        // No network, profile, or server work on the capture path: the mounted
        // release identifies both the game data and the emulator executable.
        Directory.CreateDirectory(TrialRecordings());
        Dictionary<string, object> context = D(
            "game", variantID,
            "build", ActiveBuild(),
            "rom_sha256", Wire.S(ActiveVariant(), "rom_sha256"),
            "core_sha256", AvatarArt.Hash(File.ReadAllBytes(Path.Combine(GameFolder(), "fcadefbneo.exe"))),
            "timing", "cps3-board");
        var context_fields = context.Select(p => "[" + Wire.Json(p.Key) + "]=" + Wire.Json(p.Value));
        // UTF8Encoding(false) writes the file with no byte-order mark before "return".
        File.WriteAllText(SafeChild("config/trials/record_context.lua"), "return {" + string.Join(",", context_fields) + "}\n", new UTF8Encoding(false));
        try {
            // The flag is set only while StartGame runs. The finally block clears it even if the
            // launch throws.
            recordingTrialLaunch = true;
            StartGame(true, false, true);
        } finally { recordingTrialLaunch = false; }
        timer.Start();
        await Task.FromResult(0);
    }
    void PickTrial(object sender, EventArgs e) {
        // The selection is remembered by its take name, so it survives rebuilding the list when
        // that take still exists.
        string selected = TrialView.SelectedItem as string;
        TrialView.Items.Clear();
        // The same takes as the screen's own fill lists: every recording.
        foreach (string file in Directory.GetFiles(TrialRecordings(), "*.ggpr")) TrialView.Items.Add(Path.GetFileNameWithoutExtension(file));
        if (selected != null && TrialView.Items.Contains(selected)) TrialView.SelectedItem = selected;
        else if (TrialView.Items.Count > 0) TrialView.SelectedIndex = 0;
        else Detail.Text = "No takes yet. Choose Training > Record trial to create one.";
    }
    void ShowTrialDetail(object sender, EventArgs e) {
        string take = TrialView.SelectedItem as string;
        // Submitting is blocked while an upload runs, because the pump sends only one take at a
        // time.
        SubmitTrial.Enabled = take != null && !trialUploading;
        string status = take == null ? "" : Path.Combine(TrialRecordings(), take + ".status");
        Detail.Text = File.Exists(status) ? File.ReadAllText(status) : "Saved locally. Submit to share it privately with the review team.";
    }
    void QueueSelectedTrial(object sender, EventArgs e) {
        try {
            string name = TrialView.SelectedItem as string; if (name == null) return;
            // The take is only queued here. The immediate pump sends it at once when the form is
            // connected and idle; otherwise the request file waits for a later pump.
            TrialSubmissionClient.Queue(TrialRecordings(), name);
            Detail.Text = "Queued. It will submit when you are connected."; PumpTrialSubmissions();
        } catch (Exception ex) { Failure(ex.Message); }
    }
    async void RefreshTrialStatuses(object sender, EventArgs e) {
        RefreshTrials.Enabled = false;
        try {
            if (api != null) {
                Api report_api = api;
                // A null bundle asks for the list of existing submissions instead of sending a new
                // one.
                Dictionary<string, object> response = await Task.Run(() => TrialSubmissionClient.Request(report_api, null));
                foreach (Dictionary<string, object> review in Objects(response["submissions"])) {
                    Dictionary<string, object> manifest = review["manifest"] as Dictionary<string, object>;
                    string take = Wire.S(manifest, "take");
                    // Reviews are written only for takes with a valid name that were submitted
                    // from this folder. Entries for any other take are ignored.
                    if (TrialSubmissionClient.ValidTake(take) && File.Exists(Path.Combine(TrialRecordings(), take + "_submission.json"))) {
                        File.WriteAllText(Path.Combine(TrialRecordings(), take + ".status"), "Review: " + Wire.S(review, "status")
                            + (Wire.S(review, "reason") == "" ? "" : " — " + Wire.S(review, "reason")));
                        // The review is the take's receipt now, which the take list reads.
                        File.WriteAllText(Path.Combine(TrialRecordings(), take + ".receipt.json"), Wire.Json(D("id", Wire.S(review, "id"), "status", Wire.S(review, "status"))), new UTF8Encoding(false));
                    }
                }
            }
            // The list is rebuilt even when there is no connection, so locally changed status
            // files still appear.
            PickTrial(null, null);
        } catch (Exception ex) { Failure(ex.Message); } finally { RefreshTrials.Enabled = true; }
    }
    async void PumpTrialSubmissions() {
        if (trialUploading || closing || api == null || !prepared) return;
        string recordings = TrialRecordings();
        if (!Directory.Exists(recordings)) return;
        // The sort makes the first request file by name the one that is sent. Only that one
        // request is handled per call.
        string name = Directory.EnumerateFiles(recordings, "take_*.request").OrderBy(p => p).FirstOrDefault();
        if (name == null) return;
        string take = Path.GetFileNameWithoutExtension(name);
        if (!TrialSubmissionClient.ValidTake(take)) return;
        trialUploading = true;
        Api current = api;
        // The generation is saved so that messages from this upload are not shown after the
        // session has changed.
        int current_generation = generation;
        string stem = Path.Combine(recordings, take);
        try {
            // A request file must be small and contain exactly its own take name. Anything else
            // fails before any upload.
            if (new FileInfo(name).Length > 80 || File.ReadAllText(name).Trim() != take) throw new InvalidDataException("Invalid submission request.");
            File.WriteAllText(stem + ".status", "Uploading. Your local take is saved.");
            Dictionary<string, object> receipt = await Task.Run(() =>
                TrialSubmissionClient.Request(current, TrialSubmissionClient.Bundle(recordings, take)));
            // The receipt is stored only when it has an id and one of the three known review
            // states.
            if (Wire.S(receipt, "id") == "" || !new[] { "pending", "accepted", "rejected" }.Contains(Wire.S(receipt, "status"))) throw new InvalidDataException("Invalid submission receipt; retry safely.");
            File.WriteAllText(stem + ".receipt.json", Wire.Json(receipt), new UTF8Encoding(false));
            File.WriteAllText(stem + ".status", "Submitted: " + Wire.S(receipt, "status") + " review.");
            // The request file is removed only after the receipt and status have been saved.
            File.Delete(name);
            if (!closing && current_generation == generation) status.Text = "Trial submitted for review. Thank you!";
        }
        catch (Exception ex) {
            try {
                File.WriteAllText(stem + ".status", "Not submitted. Saved locally; retry from Recorded trials.");
                // The request file is also deleted on failure, so the take is not sent again
                // automatically. It has to be queued again from the list. IOExceptions here are
                // swallowed so the original error can still be reported.
                File.WriteAllText(stem + ".error.txt", ex.Message); File.Delete(name);
            } catch (IOException) {}
            if (!closing && current_generation == generation) Failure(ex.Message);
        }
        // An open Recorded trials screen shows the upload's outcome.
        finally { trialUploading = false; if (TrialView != null && !TrialView.IsDisposed) PickTrial(null, null); }
    }
}
}
