/*
 * Runs the lobby's centre pages: it switches between the chat, live, rooms and replays pages and
 * builds the replays and rooms pages. It also starts a verified replay in the emulator, renders
 * the public room list, labels room kinds and phases, shows the Ready prompt during a controller
 * handover, follows watched matches, completes typed names in chat and rotates the announcement
 * strip. These methods share the form's session fields (game, room, watchStarting, sublobby,
 * publicRooms, watchingRoom), which decide which actions are allowed. Several read-only helpers
 * tolerate null or missing JSON values, so incomplete server state renders instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// A missing key, a null map or a value that is not a JSON object all read as null.
        /// </summary>
        static Dictionary<string, object> Map(Dictionary<string, object> d, string key)
        {
            // The "as" cast turns a value of any other type, such as a list or string, into null.
            return d != null && d.ContainsKey(key) ? d[key] as Dictionary<string, object> : null;
        }

        /// <summary>
        /// A missing key, a null map or a null value read as 0.
        /// </summary>
        static int Number(Dictionary<string, object> d, string key)
        {
            // Convert.ToInt32 rounds a fractional value to the nearest integer and throws on a
            // string that is not a number.
            return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToInt32(d[key]) : 0;
        }

        /// <summary>
        /// As an async void handler it cannot pass errors to its caller, so failures from
        /// OpenSettings are shown with Failure. Every key except "settings" switches pages
        /// synchronously.
        /// </summary>
        async void SelectSection(string key)
        {
            if (key != "settings") { SelectLobbySection(key); return; }
            try { await OpenSettings(); } catch (Exception e) { Failure(e.Message); }
        }

        /// <summary>
        /// Shows one page of the lobby centre and marks its tab. selectingTab stops the tab strip's
        /// Changed event from coming back in here.
        /// </summary>
        void SelectLobbySection(string key)
        {
            // While selectingTab is set, a Changed event raised by setting tabs.Selected below
            // returns here at once instead of recursing.
            if (selectingTab || pages == null) return;
            // Any key other than live, rooms or replays falls through to the chat page.
            Panel page = key == "live" ? livePage : key == "rooms" ? roomsPage : key == "replays" ? replaysPage : chatPage;
            selectingTab = true;
            try
            {
                // An unrecognised key is stored as "chat", so selectedTab always names a real tab.
                selectedTab = page == chatPage ? "chat" : key;
                if (tabs.Selected != selectedTab) tabs.Selected = selectedTab;
                // Exactly one of the four pages stays visible.
                foreach (Panel other in new[] { chatPage, livePage, roomsPage, replaysPage }) other.Visible = other == page;
                lobbyCentre = page;
                page.BringToFront();
            }
            finally { selectingTab = false; }
            // The per-page refresh runs after the guard is cleared, so any tab changes it causes
            // are handled normally.
            if (page == livePage) { liveList.Now = LobbyNow; liveList.Invalidate(); }
            else if (page == replaysPage) RefreshReplays();
            else if (page == roomsPage) RenderRooms();
            else chatInput.Focus();
        }

        /// <summary>
        /// The Tag of each row holds the replay's metadata path. The button enables only for a
        /// single selected row with a non-empty path while nothing else is running.
        /// </summary>
        void BuildReplaysPage(Panel page)
        {
            replaysList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                BorderStyle = BorderStyle.None, BackColor = Theme.Main, ForeColor = Theme.Ink, Font = Theme.UI(12F), HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Each pair is a column heading and its width in pixels.
            foreach (var column in new[] { new object[] { "Started", 150 }, new object[] { "Game", 220 }, new object[] { "Players", 240 }, new object[] { "Status", 120 } })
                replaysList.Columns.Add((string)column[0], (int)column[1]);
            var foot = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.Main, Padding = new Padding(20, 12, 20, 12) };
            replaysInfo = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.UI(12F), TextAlign = ContentAlignment.MiddleLeft, BackColor = Theme.Main, AutoEllipsis = true, UseMnemonic = false };
            replayPlay = new FlatButton("Watch replay", ButtonKind.Accent) { Dock = DockStyle.Right, Width = 130, Enabled = false };
            // The preview rows carry an empty path, so only a saved replay can be played.
            replaysList.SelectedIndexChanged += delegate
            {
                // Enablement is re-evaluated only on selection changes, so PlayReplay checks the
                // session state again itself.
                replayPlay.Enabled = !demo && replaysList.SelectedItems.Count == 1 && (string)replaysList.SelectedItems[0].Tag != "" && game == null && room == null && !watchStarting;
            };
            // Bind runs the task and sends any exception to Failure, which shows its message.
            Bind(replayPlay, delegate { return PlayReplay((string)replaysList.SelectedItems[0].Tag); }, delegate(Exception e) { Failure(e.Message); });
            // A double-click acts only when the button would, so it obeys the same conditions.
            replaysList.DoubleClick += delegate { if (replayPlay.Enabled) replayPlay.PerformClick(); };
            foot.Controls.Add(replaysInfo); foot.Controls.Add(replayPlay);
            page.Controls.Add(replaysList); page.Controls.Add(foot);
        }

        /// <summary>
        /// A replay plays only after its file and starting state verify against its metadata, in
        /// the game build it was recorded with.
        /// </summary>
        async Task PlayReplay(string metadataPath)
        {
            // Repeats the button's guard, because a game, room or watch may have started since the
            // selection was made.
            if (game != null || room != null || watchStarting) throw new InvalidOperationException("Finish your current session first.");
            var variants = ReplayVault.Variants(manifest);
            // Validation reads and checks the replay file off the UI thread. Its result carries
            // the game, build and full_path used below.
            var meta = await Task.Run(() => ReplayCapture.Validate(metadataPath, variants));
            // First throws when no manifest variant has both the recorded game id and the recorded
            // build.
            var variant = variants.First(v => Wire.S(v, "id") == Wire.S(meta, "game") && Wire.S(v, "build") == Wire.S(meta, "build"));
            // Prepare sets up the emulator runtime for that variant in the background and returns
            // its folder.
            string runtime = await Task.Run(() => ReplayVault.Prepare(folder, variant));
            // A variant with no driver uses sfiii3nr1.
            string driver = Wire.S(variant, "driver") == "" ? "sfiii3nr1" : Wire.S(variant, "driver");
            // The emulator runs from the prepared runtime folder, which is also its working
            // directory. In test mode its window is hidden.
            var info = new ProcessStartInfo(Path.Combine(runtime, "fcadefbneo.exe"), "quark:direct," + driver + ",0,127.0.0.1,0,0,0,0")
            { WorkingDirectory = runtime, UseShellExecute = false, WindowStyle = testMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal };
            // The replay to play back is passed to the emulator through this environment variable.
            info.EnvironmentVariables["INFINITE_PLAYBACK_PATH"] = Wire.S(meta, "full_path");
            // In test mode the probe sees the fully built start info just before launch.
            if (testMode && nativeLaunchProbe != null) nativeLaunchProbe(info);
            game = EmulatorSettings.Start(info, folder, manifest, driver, false, testMode);
            // offlineGame is set so CaptureTick never publishes this playback as a live match.
            offlineGame = true; SyncVariantPicker(); timer.Start();
            launchBar.Show("Replay · " + GameName(Wire.S(meta, "game")), "opening the game window");
        }

        /// <summary>
        /// Builds the left column (summary, room list, create and join buttons) and the right
        /// details panel with its labels and action buttons.
        /// </summary>
        void BuildRoomsUI(Panel page)
        {
            var left = new Panel { Dock = DockStyle.Left, Width = 340, BackColor = Theme.Main, Padding = new Padding(20, 12, 10, 12) };
            roomsSummary = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = Theme.Muted, Font = Theme.UI(12F), BackColor = Theme.Main, UseMnemonic = false };
            roomsList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                BorderStyle = BorderStyle.None, BackColor = Theme.Main, ForeColor = Theme.Ink, Font = Theme.UI(12F), HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            roomsList.Columns.Add("Room", 150); roomsList.Columns.Add("Game", 100); roomsList.Columns.Add("Players", 60);
            // Changing the selected room re-renders its details.
            roomsList.SelectedIndexChanged += delegate { RenderRoomDetails(); };
            var roomsFoot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = Theme.Main, Padding = new Padding(0, 8, 0, 0) };
            createRoomButton = new FlatButton("Create room", ButtonKind.Accent) { Width = 130 };
            var byCode = new FlatButton("Join with a code", ButtonKind.Outline) { Width = 150 };
            Bind(createRoomButton, delegate { return ShowRoomSetup(false); }, delegate(Exception e) { Failure(e.Message); });
            Bind(byCode, JoinByCodeAsync, delegate(Exception e) { Failure(e.Message); });
            roomsFoot.Controls.AddRange(new Control[] { createRoomButton, byCode });
            left.Controls.Add(roomsList); left.Controls.Add(roomsSummary); left.Controls.Add(roomsFoot);

            roomsDetails = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Main, Padding = new Padding(20, 16, 20, 16) };
            roomTitle = new Label { AutoSize = true, Font = Theme.UI(18F, FontStyle.Bold), ForeColor = Theme.Ink, BackColor = Theme.Main, UseMnemonic = false, Margin = new Padding(0, 0, 0, 8) };
            roomDescription = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Font = Theme.UI(13F), ForeColor = Theme.Ink2, BackColor = Theme.Main, UseMnemonic = false, Margin = new Padding(0, 0, 0, 10) };
            roomAssignments = new Label { AutoSize = true, MaximumSize = new Size(520, 0), Font = Theme.UI(13F), ForeColor = Theme.Ink, BackColor = Theme.Main, UseMnemonic = false, Margin = new Padding(0, 0, 0, 10) };
            roomCountdown = new Label { AutoSize = true, Font = Theme.UI(13F, FontStyle.Bold), ForeColor = Theme.Accent, BackColor = Theme.Main, UseMnemonic = false, Margin = new Padding(0, 0, 0, 10) };
            // Every action button starts hidden and reports errors through Failure.
            Func<string, Func<Task>, Button> action = delegate(string text, Func<Task> run)
            {
                var b = new FlatButton(text, ButtonKind.Outline) { Width = 220, Height = 34, Margin = new Padding(0, 0, 0, 8), Visible = false };
                Bind(b, run, delegate(Exception e) { Failure(e.Message); });
                return b;
            };
            joinRoomButton = action("Join room", delegate { return JoinRoomAsync(false); });
            spectateRoomButton = action("Spectate", delegate { return JoinRoomAsync(true); });
            // Asks the server for a player place rather than a spectator one.
            reserveRoomButton = action("Take a player place", delegate { return RoomAction("sublobby_join", D("spectator", false)); });
            leaveSublobbyButton = action("Leave room", LeaveSublobby);
            setupRoomButton = action("Room setup", delegate { return ShowRoomSetup(true); });
            startRoomButton = action("Start match", delegate { return RoomAction("sublobby_start", null); });
            // Ready runs SafeCrewHandoverAsync, and RenderCrewPrompt decides when it is shown and
            // enabled.
            roomReadyButton = action("Ready", SafeCrewHandoverAsync);
            // Copying the code completes synchronously, so it returns a finished task.
            copyRoomCodeButton = action("Copy invite code", delegate { Clipboard.SetText(Wire.S(sublobby, "code")); status.Text = "Room code copied"; return Task.FromResult(0); });
            chooseTeamButton = action("Choose team", SubmitRoomChoiceAsync);
            shuffleTeamsButton = action("Shuffle teams", delegate { return RoomAction("sublobby_shuffle", D("what", "teams")); });
            shuffleOrderButton = action("Shuffle team order", delegate { return RoomAction("sublobby_shuffle", D("what", "order")); });
            shuffleChallengersButton = action("Shuffle challengers", delegate { return RoomAction("sublobby_shuffle", D("what", "challengers")); });
            // Controls are listed in the top-to-bottom order the details panel shows them.
            roomsDetails.Controls.AddRange(new Control[] { roomTitle, roomDescription, roomAssignments, roomCountdown, roomReadyButton, joinRoomButton, spectateRoomButton,
                reserveRoomButton, chooseTeamButton, setupRoomButton, startRoomButton, shuffleTeamsButton, shuffleOrderButton, shuffleChallengersButton, copyRoomCodeButton, leaveSublobbyButton });
            page.Controls.Add(roomsDetails); page.Controls.Add(left);
            RenderRooms();
        }

        /// <summary>
        /// Does nothing when this client is not in a room.
        /// </summary>
        async Task LeaveSublobby()
        {
            if (sublobby == null) return;
            // The reply carries "sublobby": null once this client has left.
            await RoomAction("sublobby_leave", null);
        }

        /// <summary>
        /// Keys missing from next keep their previous values, as in ApplyLobbyState.
        /// </summary>
        void ApplyRoomsState(Dictionary<string, object> next)
        {
            // A present key with a null value clears sublobby, which is how leaving a room is
            // applied.
            if (next.ContainsKey("sublobby")) sublobby = next["sublobby"] as Dictionary<string, object>;
            // The public list is replaced wholesale whenever it is sent.
            if (next.ContainsKey("sublobbies")) publicRooms = Objects(next["sublobbies"]);
            RenderRooms();
        }

        void RenderRooms()
        {
            if (roomsList == null) return;
            // The selection is remembered by room id before the items are cleared, then restored
            // on the row with the same id.
            string selected = Wire.S(SelectedSublobby(), "id");
            // BeginUpdate and EndUpdate keep the list from redrawing for each row. The finally
            // block ends the update even if a row throws.
            roomsList.BeginUpdate();
            try
            {
                roomsList.Items.Clear();
                foreach (var r in publicRooms)
                {
                    var options = Map(r, "options");
                    // The room id in Tag is what SelectedSublobby matches against publicRooms.
                    var item = new ListViewItem(new[] { RoomKind(Wire.S(options, "kind")), GameName(Wire.S(options, "game")), Number(r, "players").ToString() }) { Tag = Wire.S(r, "id") };
                    roomsList.Items.Add(item);
                    if (Wire.S(r, "id") == selected) item.Selected = true;
                }
            }
            finally { roomsList.EndUpdate(); }
            // For example, no rooms reads "No open rooms yet.", one reads "1 open room" and three
            // read "3 open rooms".
            roomsSummary.Text = publicRooms.Length == 0 ? "No open rooms yet." : publicRooms.Length + (publicRooms.Length == 1 ? " open room" : " open rooms");
            // A room can be created only after setup and while no room, game or match room is
            // active.
            createRoomButton.Enabled = prepared && sublobby == null && game == null && room == null;
            // The details are re-rendered after every list rebuild, even when the selection did
            // not change.
            RenderRoomDetails();
        }

        Dictionary<string, object> SelectedSublobby()
        {
            // Returns null when nothing is selected or when the selected id is no longer in
            // publicRooms.
            if (roomsList == null || roomsList.SelectedItems.Count == 0) return null;
            string id = roomsList.SelectedItems[0].Tag as string;
            return publicRooms.FirstOrDefault(r => Wire.S(r, "id") == id);
        }

        static string RoomKind(string kind)
        {
            // Unknown kinds are shown as sent, and an empty kind shows as "Room".
            return kind == "winner_stays" ? "Winner stays on" : kind == "3v3" ? "3v3 teams" : kind == "" ? "Room" : kind;
        }

        static string RoomPhase(string phase)
        {
            // Unknown phases are shown as sent.
            switch (phase)
            {
                case "waiting": return "Waiting for players";
                case "ready": return "Get ready";
                case "prepared": case "connecting": return "Connecting the players";
                case "playing": return "Match in progress";
                case "handover": return "Changing controllers";
                case "recovering": return "Recovering a lost connection";
                case "finished": return "Finished";
                default: return phase;
            }
        }

        /// <summary>
        /// A room member's name, from the room's own places first, then the roster, and their
        /// lobby ping to this client when one is known. "You" stands for this client.
        /// </summary>
        string RoomPerson(Dictionary<string, object> room, string id)
        {
            // Checks this client first, so its own entry never shows a ping.
            if (id == Wire.S(state, "me")) return "You";
            // Looks in the room's places first, since they carry the name given there.
            var place = Objects(room != null && room.ContainsKey("places") ? room["places"] : null).FirstOrDefault(p => Wire.S(p, "player") == id);
            string name = Wire.S(place, "name");
            // Falls back to the lobby roster when the room has no name for this id.
            if (name == "") name = Wire.S(players.FirstOrDefault(p => Wire.S(p, "id") == id), "name");
            // Without any name, it shows the first six characters of the id, or the whole id when
            // it is shorter.
            if (name == "") name = "Player " + (id.Length > 6 ? id.Substring(0, 6) : id);
            // A negative ping means none is known, and then only the name is shown.
            double ping = transport == null ? -1 : transport.LobbyRosterPing(id);
            return ping < 0 ? name : name + " · " + Math.Round(ping) + " ms";
        }

        /// <summary>
        /// During a controller handover the Ready button offers the controls to the players the
        /// agreement targets, until their ready has gone out.
        /// </summary>
        void RenderCrewPrompt()
        {
            // Outside a handover, or when this client is not targeted, the button and countdown
            // are left as they are.
            if (sublobby == null || Wire.S(sublobby, "phase") != "handover") return;
            var agreement = Map(Map(sublobby, "handover"), "agreement");
            string me = Wire.S(state, "me");
            // Only the "ready" stage of the agreement offers the controls, and only to ids listed
            // in its targets.
            bool targeted = agreement != null && Wire.S(agreement, "stage") == "ready" &&
                Strings(agreement.ContainsKey("targets") ? agreement["targets"] : null).Contains(me);
            if (!targeted) return;
            roomReadyButton.Visible = true;
            // The button disables once this client has sent its ready, which BindCrewOffer resets
            // for each new offer, or once the agreement's ready map already marks it.
            roomReadyButton.Enabled = !crewReadyRequested && !Flag(Map(agreement, "ready"), me);
            roomCountdown.Text = roomReadyButton.Enabled ? "Take over the controls from the next boundary." : "Waiting for the handover…";
        }

        /// <summary>
        /// The preview watch ends when its match leaves the live list, as a real viewer's stream
        /// would.
        /// </summary>
        void UpdateSpectating()
        {
            // The preview has no stream, so its watch stops when the watched room is missing from
            // the live list.
            if (demo)
            {
                if (demoWatching && !live.Any(m => Wire.S(m, "room") == watchingRoom)) { demoWatching = false; watchingRoom = ""; }
                return;
            }
            // In a real session this only tells the live list which room to mark as watched.
            if (liveList != null) liveList.WatchingRoom = watchingRoom;
        }

        /// <summary>
        /// Tab completes the word before the caret to the one online name that starts with it. An
        /// empty word, no match, or more than one match throws.
        /// </summary>
        Task CompleteTypedNick()
        {
            // The word runs back from the caret to the nearest whitespace.
            string text = chatInput.Text;
            int caret = chatInput.SelectionStart, start = caret;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
            // For example, "hi al" with the caret at the end gives start 3 and word "al".
            string word = text.Substring(start, caret - start);
            // Matching ignores case, and identical names count once, so two players with the same
            // name still complete.
            string[] names = players.Select(p => Wire.S(p, "name")).Where(n => word != "" && n.StartsWith(word, StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();
            // The exception is shown to the user by the handler's error callback.
            if (names.Length != 1) throw new InvalidOperationException(word == "" ? "Type the start of a name first." : "No single player matches that name.");
            // A name at the start of the message is addressed with a colon.
            string completed = names[0] + (start == 0 ? ": " : " ");
            // Text after the caret is kept unchanged after the completed name.
            chatInput.Text = text.Substring(0, start) + completed + text.Substring(caret);
            // The caret moves to just after the inserted name and its separator.
            chatInput.SelectionStart = start + completed.Length;
            return Task.FromResult(0);
        }

        /// <summary>
        /// The preview only marks the match as watched; otherwise the spectator stream starts.
        /// </summary>
        async Task WatchLive(string room)
        {
            // An empty room means the player is not in a watchable match.
            if (room == "") throw new InvalidOperationException("Not in a match.");
            if (demo)
            {
                // The preview only records the watched room and redraws the roster, live list and
                // watch bar.
                watchingRoom = room; demoWatching = true;
                RenderRoster(); RenderLive(); RenderWatchBar();
                return;
            }
            // Otherwise WatchRoom starts the real spectator stream.
            await WatchRoom(room);
        }

        /// <summary>
        /// Watches the match named in the player's watch_room, which fails when it is empty.
        /// </summary>
        Task WatchPlayer(Dictionary<string, object> p) { return WatchLive(Wire.S(p, "watch_room")); }

        // A match line in the chat does not replace a match you already watch.
        Task WatchFromChat(string room, bool replace)
        {
            // Without replace, a link to a different match is refused while another is watched. A
            // link to the same match, or with no current watch, goes ahead.
            if (!replace && watchingRoom != "" && watchingRoom != room) throw new InvalidOperationException("Stop watching first.");
            return WatchLive(room);
        }

        /// <summary>
        /// An async void entry point, so failures are shown here rather than thrown.
        /// </summary>
        async void Watch(string room)
        {
            try { await WatchLive(room); } catch (Exception e) { Failure(e.Message); }
        }

        void RefreshAnnouncementStrip()
        {
            // Does nothing before the strip exists.
            if (noticeStrip == null) return;
            // A notice is active from its start, and until its end when it has one. An end of
            // DateTime.MinValue counts as open-ended.
            Dictionary<string, object>[] active = notices.Where(n => NoticeDate(n, "starts") <= LobbyNow &&
                (NoticeDate(n, "ends") == DateTime.MinValue || NoticeDate(n, "ends") > LobbyNow)).ToArray();
            // With nothing active, the strip hides and its cached line resets, so the next active
            // notice redraws it.
            if (active.Length == 0) { noticeStrip.Visible = false; noticeLine = ""; noticeMultiple = false; return; }
            // The index is -1 when the selected notice has expired or none was selected yet. Then
            // the first active notice is shown and the 12 s timer restarts.
            int current = Array.FindIndex(active, n => Wire.S(n, "id") == selectedNotice);
            // Rotation moves on every 12 s unless the pointer rests on the strip.
            if (current < 0) { current = 0; nextNotice = DateTime.UtcNow.AddSeconds(12); }
            else if (!pauseNotices && active.Length > 1 && DateTime.UtcNow >= nextNotice) { current = (current + 1) % active.Length; nextNotice = DateTime.UtcNow.AddSeconds(12); }
            // The notice is tracked by id, so rotation survives notices being added or removed.
            selectedNotice = Wire.S(active[current], "id");
            // Shows the title plus the first line of the text. For example, title "Update" with
            // text "New build\nDetails" gives "Update · New build".
            string line = Wire.S(active[current], "title") + (Wire.S(active[current], "text") == "" ? "" : " · " + Wire.S(active[current], "text").Split('\n')[0]);
            bool multiple = active.Length > 1;
            // The strip is repainted only when its line, its multiple-notice marker or its
            // visibility changes.
            if (line != noticeLine || multiple != noticeMultiple || !noticeStrip.Visible)
            {
                noticeLine = line; noticeMultiple = multiple; noticeStrip.Visible = true; noticeStrip.Invalidate();
            }
        }

        void ShowAnnouncement()
        {
            Dictionary<string, object> notice = notices.FirstOrDefault(n => Wire.S(n, "id") == selectedNotice);
            // The selected notice may have left the list since the strip last drew it.
            if (notice == null) return;
            var card = new Panel { BackColor = Theme.Card, Size = new Size(460, 300) };
            var title = new Label { Text = Wire.S(notice, "title"), Font = Theme.UI(18F, FontStyle.Bold), ForeColor = Theme.Ink, BackColor = Theme.Card, Bounds = new Rectangle(24, 20, 412, 30), AutoEllipsis = true, UseMnemonic = false };
            DateTime when = NoticeDate(notice, "starts");
            // The start date is shown in local time, or left blank when the notice has none.
            var date = new Label { Text = when == DateTime.MinValue ? "" : when.ToLocalTime().ToString("d MMMM yyyy"), Font = Theme.UI(12F), ForeColor = Theme.Muted, BackColor = Theme.Card, Bounds = new Rectangle(24, 52, 412, 22), UseMnemonic = false };
            // "\r\n" is normalised first so existing Windows line breaks are not doubled when
            // every "\n" becomes Environment.NewLine.
            var text = new TextBox { Text = Wire.S(notice, "text").Replace("\r\n", "\n").Replace("\n", Environment.NewLine), ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Ink2, Font = Theme.UI(13F), Bounds = new Rectangle(24, 82, 412, 150) };
            var close = new FlatButton("Close", ButtonKind.Accent) { Bounds = new Rectangle(326, 246, 110, 34), Surface = Theme.Card };
            close.Click += delegate { CloseModal(); };
            card.Controls.AddRange(new Control[] { title, date, text, close });
            // Shown as a modal card over the lobby, with the same dimming as the other cards.
            ShowModal(card, 460, 300, 0.6, true);
        }
    }
}
