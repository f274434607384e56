/*
 * Lobby actions that run from buttons and menus. The async void handlers await an operation and
 * pass any exception message to Failure, so no error escapes an event handler. Presence changes
 * availability locally first and undoes the change if the request or save fails. The settings card
 * handlers check the input, then finish a TaskCompletionSource that tells the waiting caller
 * whether the settings were saved or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Infinite {
    public sealed partial class LobbyForm : ChromeForm {
        async void RunSwitchAccount() {
            try { await SwitchAccount(); } catch (Exception e) { Failure(e.Message); }
        }

        /// <summary>
        /// games[0] is read inside the try, so a null or empty array also ends in Failure rather
        /// than escaping.
        /// </summary>
        async void RunFirstInvite(Dictionary<string, object>[] games) {
            try { await Invite(Wire.S(games[0], "id")); } catch (Exception e) { Failure(e.Message); }
        }

        async void RunCreateInvite(string id) {
            try { await Invite(id); } catch (Exception e) { Failure(e.Message); }
        }

        void ShowAvatarMenu(MenuPanel menu) {
            // Puts the menu 10 pixels right of the avatar button, with its bottom level with the
            // button's bottom: a 40-high button and a 120-high menu give y = -80, so the menu
            // grows upward.
            ShowPopup(menu, avatarButton, new Point(avatarButton.Width + 10, avatarButton.Height - menu.Height));
        }

        async void RunJoinCode() {
            try { await JoinByCode(); } catch (Exception e) { Failure(e.Message); }
        }

        async void RunSetAvailability(string key) {
            try { await Presence(key); } catch (Exception e) { Failure(e.Message); }
        }

        async void RunSettings() {
            try { await Settings(); } catch (Exception e) { Failure(e.Message); }
        }

        /// <summary>
        /// Runs an action for an async void handler: an error goes to Failure, as in RunSettings,
        /// and the handler gets false.
        /// </summary>
        async Task<bool> SafeAsync(Func<Task> action) {
            try { await action(); return true; } catch (Exception e) { Failure(e.Message); return false; }
        }

        async Task Presence(string value) {
            if (availability == value) return;
            // The new value is shown at once; the catch restores the old value, refreshes the
            // avatar and rethrows so the caller still sees the error.
            string old = availability; availability = value; SyncAvatar();
            try {
                // The server is asked only once the form is prepared and has an api or is in demo
                // mode; otherwise the change is just saved.
                if (prepared && (api != null || demo)) {
                    state = await Request("presence", HelloData(game != null));
                    ApplyState(state);
                }
                Save();
            } catch { availability = old; SyncAvatar(); throw; }
        }

        // Runs a social action, then rebinds an open profile card to the player's refreshed entry.
        public async Task SocialAction(Dictionary<string, object> p, string action) {
            try {
                await Social(p, action);
                Dictionary<string, object> fresh = players.FirstOrDefault(x => Wire.S(x, "profile_id") == Wire.S(p, "profile_id"));
                ProfileCard open = openPopup == null ? null : openPopup.Content as ProfileCard;
                if (open != null && fresh != null) open.Bind(fresh);
            } catch (Exception e) { Failure(e.Message); }
        }

        public async Task Challenge(Dictionary<string, object> p, string gameID) {
            if (p == null) throw new Exception("Select an available player first.");
            // ChallengeBlocker returns an empty string when the challenge is allowed, and
            // otherwise a reason that becomes the thrown message with a period added.
            string why = ChallengeBlocker(p, gameID);
            if (why != "") throw new Exception(why + ".");
            state = await Request("challenge", D("target", Wire.S(p, "id"), "game", gameID)); ApplyState(state);
        }

        void PreviewChallengeSound(SettingsCard v) {
            PlayChallengeSound(true, v.Volume.Value);
        }

        void ShowHardwareMenu(SettingsCard v) {
            var m = BuildHardwareMenu(v);
            ShowPopup(m, v.Export, new Point(0, v.Export.Height));
        }

        static void SyncDelay(SettingsCard v, bool busy) {
            // The delay stays editable only while nothing is busy and automatic delay is off.
            v.Delay.Enabled = !busy && !v.AutoDelay.Checked;
        }

        static void CancelSettings(TaskCompletionSource<bool> done) {
            // TrySetResult does not throw when the task is already finished, such as after a save
            // or a second cancel.
            done.TrySetResult(false);
        }

        async void SaveSettings(SettingsCard v, TaskCompletionSource<bool> done) {
            string name = v.NameBox.Text.Trim();
            // The name is checked after trimming, so "  Ann " counts as 3 characters.
            if (name.Length < 1 || name.Length > 24) { v.Error.Text = "Choose a display name of 1 to 24 characters."; return; }
            if (!v.Games.Values.Any(g => g.Checked)) { v.Error.Text = "Pick at least one game to play online."; return; }
            // Both buttons are disabled until AvatarChanged finishes; the finally turns them back
            // on unless the card has been disposed.
            v.Save.Enabled = v.Cancel.Enabled = false;
            // done is set only on success; on failure the card shows the message and done stays
            // unset.
            try { await AvatarChanged(v); done.TrySetResult(true); }
            catch (Exception ex) { v.Error.Text = ex.Message; }
            finally { if (!v.IsDisposed) { v.Save.Enabled = v.Cancel.Enabled = true; } }
        }
    }
}
