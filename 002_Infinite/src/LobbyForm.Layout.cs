/*
 * Builds the lobby window's control tree and redraws it from each lobby state message. BuildUI
 * runs once and creates the layout: a top chrome bar with the status label, a left icon rail, a
 * right roster panel, and a main area with a header, a stack of info bars and four switchable
 * pages, storing the controls in fields. ApplyLobbyState takes a state dictionary, updates the
 * shared fields (players, recent, live, room), enables or disables actions, then calls every
 * renderer in turn. VisiblePlayers and SharedGames filter the roster for RenderRoster. BuildUI
 * must run before any state is applied, since ApplyLobbyState uses status, localPlay, reconnect
 * and accept without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        /// <summary>
        /// All controls are built between SuspendLayout and ResumeLayout(true), so docking is
        /// worked out once at the end. Throughout, a Fill panel is added before its edge-docked
        /// siblings: WinForms docks in reverse z-order, so the edge panels claim their space first
        /// and the Fill panel takes what is left.
        /// </summary>
        private void BuildUI()
        {
        SuspendLayout();
        BackColor = Theme.Chrome;
        var app = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Main, Margin = Padding.Empty };
        Controls.Add(app);

        var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Theme.Chrome };
        var brand = new PictureBox {
            Name = "brand_icon", AccessibleName = "Infinite logo", Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(24, 24), Location = new Point(12, 5), BackColor = Theme.Chrome
        };
        // The bitmap from Icon.ToBitmap belongs to this picture box, so it is disposed together
        // with it.
        brand.Disposed += delegate { if (brand.Image != null) brand.Image.Dispose(); };
        var title = new Label
        {
            Text = "Infinite Client", Name = "brand_title", Font = Theme.UI(12F), ForeColor = Theme.Title, AutoSize = false, Size = new Size(130, 34),
            Location = new Point(42, 0), TextAlign = ContentAlignment.MiddleLeft, BackColor = Theme.Chrome
        };
        // status is a field that ApplyLobbyState and the click handler below rewrite. UseMnemonic
        // is off so an ampersand in a message shows as written, and AutoEllipsis trims long text
        // to the 520px width.
        status = new Label
        {
            Text = "Preparing your lobby…", Font = Theme.UI(12F), ForeColor = Theme.Title, AutoSize = false,
            Dock = DockStyle.Right, Width = 520, TextAlign = ContentAlignment.MiddleRight, BackColor = Theme.Chrome,
            Padding = new Padding(0, 0, 14, 0), AutoEllipsis = true, UseMnemonic = false
        };
        tips.SetToolTip(status, "Lobby connection. Click to reconnect when offline.");
        status.Click += async delegate
        {
            // Clicking reconnects only while the Reconnect button is enabled. ApplyLobbyState
            // enables it only when game is null, so a click during a match does nothing.
            if (reconnect != null && reconnect.Enabled)
            {
                if (!await SafeAsync(Connect)) status.Text = "Could not reconnect.";
            }
        };
        var controls = WindowControls();
        // controls is added after status, so it docks first and sits at the far right, with status
        // placed just to its left.
        controls.Dock = DockStyle.Right;
        controls.Width = 132;
        controls.Margin = Padding.Empty;
        foreach (Control c in controls.Controls) c.BackColor = Theme.Chrome;
        top.Controls.Add(title);
        top.Controls.Add(brand);
        top.Controls.Add(status);
        top.Controls.Add(controls);
        // Only the bar, the logo and the title start a window drag. The status label is left out
        // so that its click can reconnect.
        foreach (Control c in new Control[]{top,brand,title}) AttachWindowDrag(c);
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Main };
        app.Controls.Add(body); app.Controls.Add(top);

        var rail = new Panel { Dock = DockStyle.Left, Width = 76, BackColor = Theme.Rail };
        searchButton = new IconButton(IconKind.Search, "Find a player") { Location = new Point(16, 14) };
        // search is assigned further down in this method, before any click can arrive.
        searchButton.Click += delegate { search.Box.Focus(); };
        tips.SetToolTip(searchButton, "Find a player");
        settingsButton = new IconButton(IconKind.Settings, "Settings");
        settingsButton.Click += async delegate
        {
            if (!await SafeAsync(Settings)) return;
        };
        tips.SetToolTip(settingsButton, "Settings"); settings = settingsButton;
        avatarButton = new AvatarButton();
        avatarButton.Click += delegate { ShowAvatarMenu(); };
        rail.Controls.AddRange(new Control[] { searchButton, settingsButton, avatarButton });
        // Keeps settings and avatar pinned to the rail's bottom edge on every layout pass. For
        // example, at a rail height of 600 the avatar sits at y 542 and settings at y 490, while
        // search stays at y 14.
        rail.Layout += delegate { avatarButton.Location = new Point(16, rail.Height - 58); settingsButton.Location = new Point(16, rail.Height - 110); };

        var side = new Panel { Dock = DockStyle.Right, Width = 268, BackColor = Theme.Side, Padding = new Padding(12, 14, 8, 14) };
        var sideTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Side, Padding = new Padding(0, 0, 4, 10) };
        // Every keystroke in the search box re-runs RenderRoster, which filters the roster again
        // through VisiblePlayers.
        search = new TextField("Find a player", 64) { Dock = DockStyle.Fill, Height = 36, BackColor = Theme.Side }; search.Box.TextChanged += delegate { RenderRoster(); }; search.Box.AccessibleName = "Search players";
        filterButton = new IconButton(IconKind.Filter, "Filter players") { Dock = DockStyle.Right, Size = new Size(36, 36), Radius = 8 }; filterButton.Click += delegate { ShowFilterMenu(); }; tips.SetToolTip(filterButton, "Show: all, favourites, recent opponents");
        // A 6px spacer panel separates the search field from the filter button docked to its
        // right.
        sideTop.Controls.Add(search); sideTop.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6, BackColor = Theme.Side });
        sideTop.Controls.Add(filterButton);
        roster = new PlayerList { Dock = DockStyle.Fill };
        roster.MenuRequested += delegate(Dictionary<string, object> p, Point at) { ShowPlayerMenu(p, at, false); };
        roster.WatchRequested += async delegate(Dictionary<string, object> p) { if (!await SafeAsync(delegate { return WatchPlayer(p); })) Failure("Could not watch that player."); };
        // Both ping lookups return -1 when no transport exists.
        roster.Ping = delegate(string id) { return transport == null ? -1 : transport.LobbyRosterPing(id); };
        roster.PingAge = delegate(string id) { return transport == null ? -1 : transport.LobbyRosterPingAge(id); };
        side.Controls.Add(roster); side.Controls.Add(sideTop);

        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Main };
        var head = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Main };
        // Draws a one-pixel divider along the header's bottom edge, using a line colour derived
        // from Theme.Main.
        head.Paint += delegate(object s, PaintEventArgs e) { using (Pen pen=new Pen(Theme.Line(Theme.Main))) e.Graphics.DrawLine(pen,0,head.Height-1,head.Width,head.Height-1); };
        var channel = new Label { Text = "# Infinite lobby", Font = Theme.UI(15F, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true, Location = new Point(20, 15), BackColor = Theme.Main, UseMnemonic = false };
        tabs = new TabStrip { Location = new Point(170, 11) };
        // The Rooms tab is listed but disabled.
        tabs.Add("chat", "Chat"); tabs.Add("live", "Live"); tabs.Add("rooms", "Rooms · soon"); tabs.Disabled.Add("rooms");
        tabs.Add("replays", "Replays"); tabs.Selected = "chat";
        tabs.Changed += delegate(string key) { SelectLobbySection(key); };
        localPlay = new FlatButton("Play offline ▾", ButtonKind.Outline) { Width = 118 }; localPlay.Click += delegate { ShowGameMenu(localPlay, false); };
        trainingButton = new FlatButton("Training ▾", ButtonKind.Outline) { Width = 104 }; trainingButton.Click += delegate { ShowGameMenu(trainingButton, true); };
        trialsButton = new FlatButton("Trials", ButtonKind.Outline) { Width = 106, Enabled = false };
        tips.SetToolTip(trialsButton, "Practise combos or record your own");
        Bind(trialsButton, ShowTrialsMenuAsync, delegate(Exception e) { Failure(e.Message); });
        head.Controls.AddRange(new Control[] { channel, tabs, localPlay, trainingButton, trialsButton });
        // Hides parts of the header when space runs short. For example, with channel at 200 and
        // tabs at 300, fullWidth is 910 and compactWidth is 796. A 850px header hides Trials but
        // keeps the channel name, while a 700px header hides both and moves the tabs to x 20.
        head.Layout += delegate(object sender, LayoutEventArgs e)
        {
            int fullWidth=20+channel.Width+18+tabs.Width+12+localPlay.Width+8+trainingButton.Width+8+trialsButton.Width+16;
            int compactWidth=20+channel.Width+18+tabs.Width+12+localPlay.Width+8+trainingButton.Width+16;
            bool withTrials=fullWidth<=head.Width; bool withName=(withTrials ? fullWidth : compactWidth)<=head.Width;
            channel.Visible=withName; trialsButton.Visible=withTrials;
            int right=head.Width-16;
            // Places the visible buttons from right to left, starting 16px in from the right edge
            // with 8px gaps, so Trials sits rightmost when it is shown.
            foreach(Control item in new Control[]{trialsButton,trainingButton,localPlay}) if(item.Visible) { right-=item.Width; item.Location=new Point(right,10); right-=8; }
            tabs.Left=withName ? channel.Right+18 : 20;
        };
        // BuildRankedBar must assign rankedBar here, because it is added to main further down.
        BuildRankedBar();
        roomBar = new InfoBar(BarKind.Sent);
        accept = roomBar.AddAction("Accept", ButtonKind.Accent);
        leave = roomBar.AddAction("Cancel", ButtonKind.Outline);
        Bind(accept, delegate { return Respond(); }, delegate(Exception e) { Failure(e.Message); });
        Bind(leave, delegate { return RefreshPresence(); }, delegate(Exception e) { Failure(e.Message); });
        watchBar = new InfoBar(BarKind.Watch);
        stopWatching = watchBar.AddAction("Stop watching", ButtonKind.Outline);
        stopWatching.Click += delegate { StopWatching(); };
        launchBar = new InfoBar(BarKind.Sent);
        // The launch bar's OK button only hides the bar.
        FlatButton launchOK=launchBar.AddAction("OK", ButtonKind.Outline); launchOK.Click += delegate { launchBar.Visible=false; };
        errorBar = new InfoBar(BarKind.Error);
        reconnect = errorBar.AddAction("Reconnect", ButtonKind.Outline);
        Bind(reconnect, delegate { return Connect(); }, delegate(Exception e) { Failure(e.Message); });
        FlatButton dismiss = errorBar.AddAction("Dismiss", ButtonKind.Ghost);
        // Resetting failureUntil to MinValue lets the next ApplyLobbyState overwrite the status
        // text straight away instead of keeping the error.
        dismiss.Click += delegate { errorBar.Visible=false; failureUntil=DateTime.MinValue; };
        updateBar = new InfoBar(BarKind.Info);
        pages=new Panel { Dock=DockStyle.Fill, BackColor=Theme.Main }; chatPage=new Panel { Dock=DockStyle.Fill, BackColor=Theme.Main };
        // lobbyCentre starts out as the chat page.
        lobbyCentre=chatPage;
        chatText=new ChatFeed { Dock=DockStyle.Fill };
        chatText.WatchRequested += async delegate(string id)
        {
            if (!await SafeAsync(delegate { return WatchFromChat(id, false); })) Failure("Could not whisper that player.");
        };
        chatText.LinkRequested += delegate { OpenPatchNotes(); };
        chatText.NameClicked += delegate(string who, Point at)
        {
            // Matches by display name and takes the first hit; if nobody matches, no menu opens.
            // The click point is converted from chat coordinates to roster coordinates through
            // screen space.
            Dictionary<string, object> player = Array.Find(players, delegate(Dictionary<string, object> x) { return Wire.S(x, "name") == who; });
            if (player != null) ShowPlayerMenu(player, roster.PointToClient(chatText.PointToScreen(at)), true);
        };
        Panel composerRow=new Panel { Dock=DockStyle.Bottom, Height=70, BackColor=Theme.Main, Padding=new Padding(20,8,20,18) };
        composer=new TextField("Message #Infinite lobby",400) { Dock=DockStyle.Fill }; chatInput=composer.Box; chatInput.AccessibleName="Chat message";
        sendChat=new FlatButton("Send",ButtonKind.Accent) { Size=new Size(58,30), Surface=Theme.Input, Font=Theme.UI(13F,FontStyle.Bold) };
        composer.Controls.Add(sendChat); composer.Trailing=sendChat;
        Bind(sendChat, delegate { return SendChat(); }, delegate(Exception e) { Failure(e.Message); });
        chatInput.KeyDown += async delegate(object sender, KeyEventArgs e)
        {
            // Tab is taken over for nick completion. SuppressKeyPress stops the key from going on
            // as a keypress.
            if (e.KeyCode != Keys.Tab) return; e.SuppressKeyPress=true;
            if (!await SafeAsync(CompleteTypedNick)) Failure("Finish typing that name first.");
        };
        composerRow.Controls.Add(composer);
        // BuildAnnouncementStrip must create noticeStrip, because it is brought to the front just
        // below.
        BuildAnnouncementStrip(chatPage);
        chatPage.Controls.Add(chatText);
        chatPage.Controls.Add(composerRow);
        // Bringing chatText to the front makes it dock last, so it fills only the space the strip
        // and the composer row leave.
        noticeStrip.BringToFront(); chatText.BringToFront();
        livePage=new Panel { Dock=DockStyle.Fill, BackColor=Theme.Main, Visible=false };
        liveList=new LiveList { Dock=DockStyle.Fill };
        liveList.WatchRequested += async delegate(string id) { if (!await SafeAsync(delegate { return WatchLive(id); })) Failure("Could not watch that match."); };
        livePage.Controls.Add(liveList);
        replaysPage=new Panel { Dock=DockStyle.Fill, BackColor=Theme.Main, Visible=false };
        BuildReplaysPage(replaysPage);
        roomsPage=new Panel { Dock=DockStyle.Fill, BackColor=Theme.Main, Visible=false };
        BuildRoomsUI(roomsPage);
        // Only chatPage starts visible; the other pages are created hidden.
        pages.Controls.AddRange(new Control[]{chatPage,livePage,roomsPage,replaysPage});
        main.Controls.Add(pages);
        // The last control added docks first, so head sits at the top, followed downward by
        // updateBar, errorBar, watchBar, launchBar and rankedBar, with roomBar just above pages.
        foreach (Control c in new Control[]{roomBar,rankedBar,launchBar,watchBar,errorBar,updateBar,head}) main.Controls.Add(c);
        body.Controls.Add(main); body.Controls.Add(side); body.Controls.Add(rail);
        // These actions start disabled. ApplyLobbyState enables localPlay once prepared is set and
        // the player is free.
        localPlay.Enabled = trainingButton.Enabled = sendChat.Enabled = false;
        ResumeLayout(true);
        }

        private Dictionary<string,object>[] VisiblePlayers()
        {
        // The recent filter uses the recent list; every other filter starts from players. The
        // favourites filter then keeps players whose favourite flag is set.
        IEnumerable<Dictionary<string,object>> list = rosterFilter == "recent" ? recent : players;
        if (rosterFilter == "favourites") list = Array.FindAll(list.ToArray(), delegate(Dictionary<string,object> p){ return Flag(p,"favourite"); });
        // The compatibility filter does not apply to the recent list. A player passes if they
        // share a game or are in a watch room.
        if (compatibleOnly && rosterFilter != "recent") list = Array.FindAll(list.ToArray(), delegate(Dictionary<string,object> p){ return SharedGames(p).Length>0 || Wire.S(p,"watch_room")!=""; });
        // search is null before BuildUI has run; the query then counts as empty.
        string query=search==null ? "" : search.Box.Text.Trim();
        // Matches a case-insensitive substring of the name, so "ab" matches "Gabe".
        if (query!="") list=Array.FindAll(list.ToArray(), delegate(Dictionary<string,object> p){ return Wire.S(p,"name").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0; });
        return list.ToArray();
        }

        private string[] SharedGames(Dictionary<string, object> player)
        {
        // When the server sends shared_games, only ids that are wanted locally and also found
        // among Variants() are kept.
        if (player!=null && player.ContainsKey("shared_games")) return Array.FindAll(Strings(player["shared_games"]), delegate(string id){ return wantedGames.Contains(id) && Array.Exists(Variants(),delegate(Dictionary<string,object> v){ return Wire.S(v,"id")==id; }); });
        // Without shared_games, this path needs the player's games map and a loaded manifest, and
        // returns an empty array otherwise.
        if (player==null || !player.ContainsKey("games") || manifest==null) return new string[0];
        Dictionary<string, object> games = player["games"] as Dictionary<string, object>;
        if (games == null) return new string[0];
        string[] wants = Strings(player.ContainsKey("wants") ? player["wants"] : null);
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Variants(),
            delegate(Dictionary<string,object> v){
                // A variant counts only if it is wanted locally, appears in the player's wants,
                // and the player's build for that id equals the variant's build. For example, a
                // player with games {x:"7"} matches variant x only if its build is "7".
                return wantedGames.Contains(Wire.S(v,"id")) && Array.IndexOf(wants,Wire.S(v,"id")) >= 0 &&
                    Wire.S(games,Wire.S(v,"id")) == Wire.S(v,"build");
            }), delegate(Dictionary<string,object> v){ return Wire.S(v,"id"); }));
        }

        private Dictionary<string, object> SelectedPlayer()
        {
            return roster == null ? null : roster.Selected;
        }

        /// <summary>
        /// The player is free only when not queued for ranked, not in a room, sublobby or game, and
        /// not starting to watch.
        /// </summary>
        private bool Free() { return !rankQueued && room == null && sublobby == null && game == null && !watchStarting; }

        private void RenderRoster()
        {
            // Nothing renders until both the roster and the manifest exist.
            if (roster == null || manifest == null) return;
            roster.WatchingRoom = watchingRoom;
            roster.CanWatch = game == null && room == null && !watchStarting;
            // The empty-list message checks the search text first, then the favourites filter,
            // then the recent filter.
            roster.Empty = search.Box.Text.Trim()!="" ? "No one matches that name." :
                rosterFilter == "favourites" ? "No favourites online. Add one from a player's profile." :
                rosterFilter == "recent" ? "Players you have met recently appear here." : "No one else is online yet.";
            roster.SetPlayers(VisiblePlayers());
            RenderPlayer();
        }

        private void RenderPlayer()
        {
            // Refreshes an open profile card with the newest entry that has the same profile_id.
            // If that player is no longer listed, the card keeps its old data.
            if (openPopup!=null && openPopup.Content is ProfileCard card) {
                Dictionary<string,object> found=Array.Find(players,delegate(Dictionary<string,object> p){ return Wire.S(p,"profile_id")==Wire.S(card.Player,"profile_id"); });
                if (found!=null) card.Bind(found);
            }
        }

        private void SyncAvatar()
        {
            if (avatarButton == null) return;
            avatarButton.Person = username; avatarButton.Avatar = avatarID;
            // The status dot is Accent for Looking, Faint for Away and Good for anything else.
            avatarButton.Status = availability == "Looking" ? Theme.Accent : availability == "Away" ? Theme.Faint : Theme.Good;
            avatarButton.Invalidate();
            // The tooltip uses username when identityText is empty, and shows Looking as "Looking
            // to play".
            tips.SetToolTip(avatarButton, (identityText == "" ? username : identityText) + " · " +
                (availability == "Looking" ? "Looking to play" : availability));
        }

        private string PlayerStatusLine()
        {
            // Adds one to the players count. For example, three players with one Looking give
            // "Connected · 4 online · 1 looking to play".
            int total = players.Length + 1;
            int looking = Array.FindAll(players, delegate(Dictionary<string,object> p)
            { return Wire.S(p,"status") == "Looking"; }).Length;
            return "Connected · " + total + " online" + (looking > 0 ? " · " + looking + " looking to play" : "");
        }

        private void ApplyLobbyState(Dictionary<string, object> next)
        {
            // The clock is synced and rooms state applied before the fields below are read.
            SyncLobbyClock(next); state = next; ApplyRoomsState(next);
            // A missing key keeps the previous array, so a message may update only part of the
            // state.
            if (next.ContainsKey("players")) players = Objects(next["players"]);
            if (next.ContainsKey("recent")) recent = Objects(next["recent"]);
            if (next.ContainsKey("roster_cursor")) rosterCursor = Convert.ToInt64(next["roster_cursor"]);
            if (next.ContainsKey("live")) live = Objects(next["live"]);
            foreach (var entry in recent)
            {
                var player = Array.Find(players, delegate(Dictionary<string,object> p){ return Wire.S(p,"profile_id")==Wire.S(entry,"profile_id"); });
                // Copies the current player's fields over the matching recent entry by profile_id.
                // The pairs are snapshotted first, so the loop never enumerates a dictionary while
                // it is being written.
                if (player != null) foreach (var pair in new List<KeyValuePair<string,object>>(player)) entry[pair.Key] = pair.Value;
            }
            // Unlike the lists above, a missing room key clears room.
            room = next.ContainsKey("room") ? next["room"] as Dictionary<string,object> : null;
            ApplyRankedState(next);
            bool free = Free();
            // accept is reset to disabled on every state.
            localPlay.Enabled = prepared && free; reconnect.Enabled = game == null; accept.Enabled = false;
            if (transport!=null)
            {
                transport.SetLobbyProbes(Objects(next.ContainsKey("probes") ? next["probes"] : null));
                // The transport's room is cleared whenever the player is free.
                if (free) transport.ClearRoom();
            }
            RenderRoster(); RenderLive(); RenderChat(next); RefreshAvatars(next); RenderAnnouncements(next); UpdateSpectating(); SyncVariantPicker(); RenderRoomBar(next); RenderWatchBar();
            // With no room, the status text is left untouched while viewing a match or while a
            // watch is starting.
            if (room==null && (viewing!=null || watchStarting)) return;
            // failureUntil keeps an error message in the status label until that time has passed.
            if (room==null && DateTime.UtcNow >= failureUntil)
            {
                status.ForeColor=Theme.Title;
                status.Text=game==null ? PlayerStatusLine() : "Playing · your direct connection continues";
            }
        }
    }
}
