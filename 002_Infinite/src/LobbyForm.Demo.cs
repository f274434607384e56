/*
 * Serves the lobby's preview and maintenance paths. DemoRequest answers lobby actions by editing
 * the shared state dictionary and returning it, and ApplyScenario stages named preview screens on
 * that same state. SaveSmoke composites a screenshot from the form, text hints, popup and modal.
 * An update timer feeds a restart countdown bar. The ranked bar is refreshed from each state
 * snapshot, while the remaining helpers handle account tokens, the device address, avatars and
 * trial recorder paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Infinite {
    public sealed partial class LobbyForm : ChromeForm {
        Dictionary<string, object> DemoRequest(string action, Dictionary<string, object> extra) {
            // A null extra becomes an empty dictionary, so the Wire.S lookups below can read it.
            // The acting player is matched by comparing each player's profile_id with extra's
            // "profile".
            extra = extra ?? D();
            var players = Objects(state["players"]);
            var user = players.FirstOrDefault(p => Wire.S(p, "profile_id") == Wire.S(extra, "profile"));
            if (action == "chat") {
                var chat = Objects(state["chat"]).ToList();
                // Chat ids follow chat_cursor: a cursor of 4 gives the new message id 5, which
                // also becomes the new cursor. The whole chat array is then replaced.
                long id = Convert.ToInt64(state["chat_cursor"]) + 1;
                chat.Add(D("id", id, "name", username, "text", Wire.S(extra, "text"), "time", DateTime.UtcNow.ToString("o")));
                state["chat"] = chat.ToArray(); state["chat_cursor"] = id;
            }
            if (user != null) {
                // The liked flag lets a player be liked only once: likes 3 becomes 4, and can_like
                // turns false so the button can be switched off.
                if (action == "like" && !Flag(user, "liked")) { user["likes"] = Convert.ToInt32(user["likes"]) + 1; user["liked"] = true; user["can_like"] = false; }
                if (action == "favourite") user["favourite"] = extra["enabled"];
                if (action == "block") user["blocked"] = extra["enabled"];
            }
            if (action == "challenge" || action == "invite") {
                var target = players.FirstOrDefault(p => Wire.S(p, "id") == Wire.S(extra, "target"));
                // When no player matches the target, side b is left empty and the peer name falls
                // back to a waiting label. The room id and code are always the same fixed preview
                // values.
                state["room"] = D("id", "preview-room", "code", "FERN28", "a", "preview-self", "b", target == null ? "" : Wire.S(target, "id"), "peer_name", target == null ? "Waiting for opponent" : Wire.S(target, "name"), "game", Wire.S(extra, "game"), "phase", "pending", "expires_in", 60);
            }
            if (action == "leave") state["room"] = null;
            // Accepting or asking for a rematch only clears the room and sets a status note;
            // nothing is launched.
            if (action == "accept" || action == "rematch") { state["room"] = null; status.Text = "Preview only — no game will launch."; }
            // Watching only records the room id; no stream is started here.
            if (action == "watch") watchingRoom = Wire.S(extra, "room");
            return state;
        }
        void ApplyScenario(string scenario) {
            // Most scenarios use this player, and FirstOrDefault yields null if no player has that
            // name. "Incoming challenge" uses First instead, so it throws when yuelan is missing.
            var player = players.FirstOrDefault(p => Wire.S(p, "name") == "lowforward");
            switch (scenario) {
                case "Right-click menu": roster.SelectPlayer(Wire.S(player, "profile_id")); ShowPlayerMenu(player, Point.Empty, false); break;
                case "Player card": roster.SelectPlayer(Wire.S(player, "profile_id")); ShowProfile(player); break;
                // Puts the other player in side a and preview-self in b, the reverse of the
                // "Challenge sent" setup.
                case "Incoming challenge": var other = players.First(p => Wire.S(p, "name") == "yuelan"); state["room"] = D("id", "preview-incoming", "a", Wire.S(other, "id"), "b", "preview-self", "peer_name", "yuelan", "game", "super_sf3", "phase", "pending", "expires_in", 36, "code", ""); ApplyState(state); break;
                // Needs at least one live entry, because live[0] is read directly.
                case "Watching": watchingRoom = Wire.S(live[0], "room"); demoWatching = true; RenderRoster(); RenderLive(); RenderWatchBar(); break;
                case "Live": SelectLobbySection("live"); break; case "Rooms": SelectLobbySection("rooms"); break; case "Replays": SelectLobbySection("replays"); break;
                // Settings selection is queued with BeginInvoke, and DoEvents then pumps the
                // message queue so the selection runs before the method returns.
                case "Settings": BeginInvoke(new Action(() => SelectSection("settings"))); Application.DoEvents(); break; case "Avatar menu": ShowAvatarMenu(); break;
                case "Filter menu": ShowFilterMenu(); break;
                case "Play offline menu": ShowGameMenu(localPlay, false); break;
                case "Error": Failure("Lobby busy; retry shortly"); break;
                // Fills in the update prompt fields directly with a 30-second deadline, then draws
                // the bar once with TickUpdateBar.
                case "Update ready": updatePrompted = true; updateVersion = "Infinite 1.04.1"; updateNow = updateBar.AddAction("Restart now", ButtonKind.Accent); updateRestartAt = DateTime.UtcNow.AddSeconds(30); TickUpdateBar(); break;
                case "Challenge sent": state["room"] = D("id", "preview-room", "a", "preview-self", "b", Wire.S(player, "id"), "peer_name", "lowforward", "game", "super_sf3", "phase", "pending", "code", "", "expires_in", 50); ApplyState(state); break;
                case "Playing": state["room"] = D("id", "preview-room", "a", "preview-self", "b", Wire.S(player, "id"), "peer_name", "lowforward", "game", "3v3", "phase", "playing", "code", "", "side", 0); ApplyState(state); break;
                case "Finished":
                    state["room"] = D("id", "preview-room", "a", "preview-self", "b", Wire.S(player, "id"), "peer_name", "lowforward", "game", "3v3", "phase", "finished", "code", "", "side", 0);
                    ApplyState(state);
                    break;
            }
            // Processes pending window messages so the staged screen is laid out and painted
            // before the caller continues.
            Application.DoEvents();
        }
        void SaveSmoke(string path) {
            // Layers are drawn in order onto the form capture: text hints first, then the popup,
            // then the modal, so the modal ends up on top.
            using (var bitmap = new Bitmap(Width, Height)) {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                // Each visible hint on this form is drawn separately and placed at its client
                // position. Hints inside the open modal are skipped because the modal is drawn
                // over them later. Math.Max(1, …) keeps a zero-sized hint from creating an invalid
                // 0×0 bitmap.
                foreach (var field in Descendants(this).OfType<TextField>().Where(f => f.Hint.Visible && f.Visible && f.FindForm() == this && (openModal == null || !openModal.Contains(f)))) using (var g = Graphics.FromImage(bitmap)) using (var hint = new Bitmap(Math.Max(1, field.Hint.Width), Math.Max(1, field.Hint.Height))) { field.Hint.DrawToBitmap(hint, new Rectangle(0, 0, hint.Width, hint.Height)); var location = PointToClient(field.Hint.PointToScreen(Point.Empty)); g.DrawImage(hint, location.X, location.Y); }
                var popup = openPopup;
                // The popup location is converted from screen to client coordinates. Its 1-pixel
                // border uses Width-1 and Height-1 so the right and bottom edges land inside the
                // copied image.
                if (popup != null && popup.Visible) using (var g = Graphics.FromImage(bitmap)) using (var content = new Bitmap(popup.Width, popup.Height)) { DrawWhole(popup.Content, content); var location = PointToClient(popup.Bounds.Location); g.DrawImage(content, location.X, location.Y); using (var border = new Pen(Theme.White(Theme.Panel, 0.08))) g.DrawRectangle(border, location.X, location.Y, popup.Width - 1, popup.Height - 1); }
                var modal = openModal;
                if (modal != null && modal.Visible) using (var g = Graphics.FromImage(bitmap)) using (var content = new Bitmap(modal.Width, modal.Height)) { DrawWhole(modal, content); var location = PointToClient(modal.PointToScreen(Point.Empty)); g.DrawImage(content, location.X, location.Y); }
                bitmap.Save(path);
            }
        }
        void StartUpdateWatch() {
            // No update checks run in demo, smoke, launch-override or native-probe modes, or when
            // UpdateFlow.Source() returns an empty string.
            if (demo || smoke != null || launchOverride != null || nativeLaunchProbe != null || UpdateFlow.Source() == "") return;
            var current = Path.GetFullPath(folder).TrimEnd('\\');
            var installed = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Infinite")).TrimEnd('\\');
            // Watches only when folder resolves to BaseDirectory\Infinite. Trailing backslashes
            // are trimmed and case is ignored, so "C:\a\Infinite\" matches "c:\a\infinite".
            if (!string.Equals(current, installed, StringComparison.OrdinalIgnoreCase)) return;
            // 300000 ms sets the interval to five minutes.
            updateTimer.Interval = 300000;
            // Once the prompt is up the same ticks drive the restart countdown.
            updateTimer.Tick += UpdateTimerTick;
            updateTimer.Start();
        }
        void TickUpdateBar() {
            if (!updatePrompted || closing) return;
            bool busy = game != null || room != null || sublobby != null || watchStarting;
            // While a game, room, sublobby or watch is active, each tick pushes the deadline back
            // to 30 s from now and disables "Restart now". As a result, the full countdown starts
            // again after the player returns to the lobby.
            if (busy) { updateRestartAt = DateTime.UtcNow.AddSeconds(30); updateBar.Show(updateVersion + " is out", "Infinite restarts to install it when you are back in the lobby"); updateNow.Enabled = false; return; }
            // Rounding up shows 29.2 s left as 30 and 0.4 s as 1. The value only reaches 0 once
            // the deadline has passed.
            int seconds = (int)Math.Ceiling((updateRestartAt - DateTime.UtcNow).TotalSeconds); updateNow.Enabled = true;
            if (seconds <= 0) { RestartForUpdate(); return; }
            updateBar.Show(updateVersion + " is out", "Restarting in " + seconds + " s to update");
        }
        /// <summary>
        /// Refuses while closing or while a game is running. The timer is stopped before the
        /// restart so no further tick fires.
        /// </summary>
        void RestartForUpdate() { if (closing || game != null) return; updateTimer.Stop(); UpdateFlow.Restart(); Close(); }
        void LoadRankedPreferences() {
            if (!config.ContainsKey("ranked_formats")) return;
            // Values that fail to parse become 0 and are dropped with anything outside 2, 3 and 5.
            // For example, ["3","x","3","7"] gives [3].
            var parsed = Strings(config["ranked_formats"]).Select(x => { int n; return int.TryParse(x, out n) ? n : 0; }).Where(n => n == 2 || n == 3 || n == 5).Distinct().ToArray();
            // The current formats are replaced only when at least one valid value was found;
            // otherwise they stay as they are.
            if (parsed.Length > 0) { rankedFormats.Clear(); rankedFormats.UnionWith(parsed); }
        }
        /// <summary>
        /// Lowercasing makes identity scopes that differ only in case map to the same token key.
        /// </summary>
        string AccountScope { get { return Wire.Mac("Infinite account scope", identityScope.ToLowerInvariant()); } }
        /// <summary>
        /// If the entry is missing or is not a dictionary, an empty one is created and stored in
        /// config, so callers always receive a live map.
        /// </summary>
        Dictionary<string, object> AccountTokens() { var tokens = config.ContainsKey("account_tokens") ? config["account_tokens"] as Dictionary<string, object> : null; if (tokens == null) { tokens = D(); config["account_tokens"] = tokens; } return tokens; }
        /// <summary>
        /// Counts as a credential only when a profile is loaded and the stored value is exactly 64
        /// lowercase hex characters.
        /// </summary>
        bool HasAccountCredential() { return profile != null && Regex.IsMatch(Wire.S(AccountTokens(), AccountScope), "^[0-9a-f]{64}$"); }
        void UseAccountCredential() { if (HasAccountCredential()) clientKey = Wire.S(AccountTokens(), AccountScope); }
        static string DeviceAddress() {
            // Keeps Ethernet and Wi-Fi adapters that have a 6-byte address. Adapters that are up
            // come first, then ordinal order by Id breaks ties so the same adapter is chosen each
            // run.
            var network = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).Where(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6).OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up).ThenBy(n => n.Id, StringComparer.Ordinal).ToArray();
            if (network.Length == 0) throw new InvalidOperationException("No usable network adapter was found.");
            // Formats the bytes as lowercase hex pairs joined by colons, such as
            // "0a:1b:2c:3d:4e:5f".
            return string.Join(":", network[0].GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
        void BuildRankedBar() {
            // The bar starts hidden and ApplyRankedState decides when it is shown.
            rankedBar = new InfoBar(BarKind.Info) { OwnerSetsVisible = true };
            rankedQueueButton = rankedBar.AddAction("Queue ranked", ButtonKind.Accent);
            rankedFormatButton = rankedBar.AddAction("FT2 / FT3 / FT5", ButtonKind.Outline);
            Bind(rankedQueueButton, () => ToggleRankedQueue(), e => Failure(e.Message));
            rankedFormatButton.Click += (sender, args) => ShowRankedFormats();
            rankedBar.Visible = false;
        }
        void ShowRankedFormats() {
            var menu = new MenuPanel();
            foreach (int n in new[] { 2, 3, 5 }) menu.Add((rankedFormats.Contains(n) ? "✓ " : "") + "FT" + n, () => {
                // The last remaining format cannot be removed, so at least one set length always
                // stays selected.
                if (rankedFormats.Contains(n)) { if (rankedFormats.Count > 1) rankedFormats.Remove(n); } else rankedFormats.Add(n);
                // The label lists formats in ascending order: a set holding {5, 2} shows "FT2 /
                // FT5".
                rankedFormatButton.Text = string.Join(" / ", rankedFormats.OrderBy(x => x).Select(x => "FT" + x));
                Save();
            }, !rankQueued).Tip = "You can queue for more than one set length";
            menu.Finish();
            ShowPopup(menu, rankedFormatButton, new Point(0, rankedFormatButton.Height + 6));
        }
        void ApplyRankedState(Dictionary<string, object> next) {
            // Counts as queued only when rank_queue is a dictionary; a null or any other value
            // means not queued.
            rankQueued = next.ContainsKey("rank_queue") && next["rank_queue"] is Dictionary<string, object>;
            rankedSet = room != null && room.ContainsKey("ranked") ? room["ranked"] as Dictionary<string, object> : null;
            var account = next.ContainsKey("account") ? next["account"] as Dictionary<string, object> : null;
            var catalogue = next.ContainsKey("ranked_builds") ? next["ranked_builds"] as Dictionary<string, object> : null;
            // Ranked is offered only when the catalogue's build for thirdstrike_original matches
            // the local variant's build.
            bool ready = catalogue != null && manifest != null && Variants().Any(v => Wire.S(v, "id") == "thirdstrike_original" && Wire.S(v, "build") == Wire.S(catalogue, "thirdstrike_original"));
            rankedBar.Visible = account != null && ready;
            if (account == null) return;
            string elo = Wire.S(account, "elo"); string warning = Wire.S(account, "warning");
            // Each distinct warning text is reported once, not on every snapshot.
            if (warning != "" && warning != lastRankWarning) { lastRankWarning = warning; Failure(warning); }
            rankedQueueButton.Text = rankQueued ? "Leave queue" : "Queue ranked";
            // While queued the button stays enabled so the player can leave; otherwise Free() must
            // allow it.
            rankedQueueButton.Enabled = rankQueued || Free();
            rankedFormatButton.Enabled = !rankQueued && room == null;
            // With formats [2, 3] and limit_ms 120, the detail line reads "FT2 / FT3 · up to 120
            // ms".
            if (rankQueued) { var queue = (Dictionary<string, object>)next["rank_queue"]; rankedBar.Show("Ranked · Elo " + elo + " · finding an opponent", string.Join(" / ", Strings(queue["formats"]).Select(x => "FT" + x)) + " · up to " + Wire.S(queue, "limit_ms") + " ms"); }
            else if (rankedSet != null) {
                rankedBar.Show("Ranked FT" + Wire.S(rankedSet, "first_to") + " · " + string.Join("–", Strings(rankedSet["scores"])), Wire.S(rankedSet, "notice") == "" ? "Elo " + elo : Wire.S(rankedSet, "notice"));
                // rankClosing makes sure a completed set asks the game window to close only once.
                // The idle branch below clears the flag again.
                if (Flag(rankedSet, "complete") && !rankClosing && game != null && !game.HasExited) { rankClosing = true; game.CloseMainWindow(); }
            } else { rankClosing = false; rankedBar.Show("Ranked · 3rd Strike · Elo " + elo, "Original ROM · choose one or more set lengths"); }
        }
        void RefreshAvatars(Dictionary<string, object> next) {
            var mine = next.ContainsKey("profile") ? next["profile"] as Dictionary<string, object> : null;
            // An avatar id that AvatarArt.Valid rejects is stored as an empty string.
            if (mine != null) { string a = Wire.S(mine, "avatar"); avatarID = AvatarArt.Valid(a) ? a : ""; SyncAvatar(); }
            // For a profile found several times among players and recent entries, the first one's
            // avatar wins. The player's own profile is then overridden with avatarID.
            var byProfile = players.Concat(recent).Where(p => Wire.S(p, "profile_id") != "").GroupBy(p => Wire.S(p, "profile_id")).ToDictionary(g => g.Key, g => Wire.S(g.First(), "avatar"));
            if (mine != null && Wire.S(mine, "profile_id") != "") byProfile[Wire.S(mine, "profile_id")] = avatarID;
            bool changed = false;
            foreach (var item in chatItems.Values) { string avatar; if (byProfile.TryGetValue(item.Profile, out avatar) && avatar != item.Avatar) { item.Avatar = avatar; changed = true; } }
            // Repaints chat once, and only if at least one chat item's avatar actually changed.
            if (changed) chatText.Invalidate();
            // Created on first use, and disposed together with the form.
            if (avatarClient == null) { avatarClient = new AvatarClient(this); this.Disposed += (sender, args) => avatarClient.Dispose(); }
            // Without a profile an empty cache path is passed.
            avatarClient.Configure(api, profile == null ? "" : Path.Combine(profile.DirectoryPath, "avatar-cache"));
            var visible = new List<string> { avatarID };
            visible.AddRange(players.Concat(recent).Select(p => Wire.S(p, "avatar"))); visible.AddRange(chatItems.Values.Select(i => i.Avatar));
            avatarClient.Queue(visible);
        }
        void ConfigureAvatarSettings(SettingsCard card) {
            // Avatar editing is enabled in demo mode or when an api is set.
            card.Avatar.Avatar = avatarID; card.Avatar.Person = username; card.Avatar.Enabled = card.UploadAvatar.Enabled = demo || api != null;
            // A built-in pick drops a staged image; Save sends the one chosen (AvatarChanged).
            card.Avatar.Changed += () => ResetAvatarUpload(card);
            card.UploadAvatar.Click += (a, b) => ChooseAvatar(card);
        }
        bool TrialRecorderSupported() {
            // Needs trials support and the recorder script inside the SafeChild path.
            return InfiniteTrialsSupported() && File.Exists(SafeChild("trials/record_entry.lua"));
        }
        string TrialRecordings() {
            return SafeChild("config/trials/recordings");
        }
    }
}
