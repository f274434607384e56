/*
 * Fills the lobby's room panel from dictionary-shaped state, and builds an offline preview state
 * in that same shape. RenderRoomDetails takes the room the user is in, or otherwise the one
 * selected in the list. It hides every room button, then shows and enables only those the room's
 * phase, kind and the user's role allow. It writes the title, description, player or team lines
 * and any ready countdown. InitDemo fills the manifest, players, pings, live matches, chat and
 * feed lines with sample data and passes the result to ApplyState. RoomChoice builds the dark
 * dropdowns used for room options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Infinite
{
    public sealed partial class LobbyForm : ChromeForm
    {
        void RenderRoomDetails()
        {
            // When roomTitle is null the panel's controls are not available, so nothing is
            // rendered.
            if (roomTitle == null) return;
            var selected = SelectedSublobby();
            // A room the user has joined wins over whatever is selected in the list, and mine is
            // true only in that case, so owner can only be true for a room the user is in.
            var subject = sublobby ?? selected;
            var mine = sublobby != null;
            var owner = mine && Wire.S(sublobby, "owner") == Wire.S(state, "me");
            var phase = Wire.S(subject, "phase");
            // Every room button starts hidden and both text fields start empty, so each branch
            // below only has to turn on what it needs.
            foreach (var b in new[] { joinRoomButton, spectateRoomButton, reserveRoomButton, leaveSublobbyButton, setupRoomButton, startRoomButton, roomReadyButton, copyRoomCodeButton, chooseTeamButton, shuffleTeamsButton, shuffleOrderButton, shuffleChallengersButton }) b.Visible = false;
            roomAssignments.Text = roomCountdown.Text = "";
            if (subject == null)
            {
                roomTitle.Text = "Find a room";
                roomDescription.Text = "Select a room to join or spectate.";
                return;
            }
            var options = Map(subject, "options");
            roomTitle.Text = RoomKind(Wire.S(options, "kind"));
            roomDescription.Text = GameName(Wire.S(options, "game")) + "\n" + RoomPhase(phase)
                + "\n" + Number(subject, "players") + " players, " + Number(subject, "spectators") + " spectators";
            // Viewing a room the user is not in offers only join and spectate. Both need the user
            // to have no game and no room, and the room to be compatible; joining also needs a
            // free place. With open_places 0, join is disabled while spectate can still be
            // enabled.
            if (!mine)
            {
                joinRoomButton.Visible = spectateRoomButton.Visible = true;
                var free = game == null && room == null;
                joinRoomButton.Enabled = free && Flag(subject, "compatible")
                    && Number(subject, "open_places") > 0;
                spectateRoomButton.Enabled = free && Flag(subject, "compatible");
                return;
            }
            var me = Wire.S(state, "me");
            // The user's own row in places; null means the user is only spectating this room.
            var place = Objects(subject.ContainsKey("places") ? subject["places"] : null)
                .FirstOrDefault(row => Wire.S(row, "player") == me);
            var ready = Map(subject, "ready");
            var isMatchPlayer = Strings(subject.ContainsKey("match_players") ? subject["match_players"] : null).Contains(me);
            leaveSublobbyButton.Visible = true;
            // Leaving is blocked while a game is running.
            leaveSublobbyButton.Enabled = game == null;
            reserveRoomButton.Visible = place == null;
            reserveRoomButton.Enabled = Number(subject, "open_places") > 0;
            // A place whose eligible_match is above the room's current match counts as reserved.
            // For example, eligible_match 4 with match 3 during play shows the reserved line; in
            // the waiting phase it is not shown.
            if (place != null && Number(place, "eligible_match") > Number(subject, "match") && phase != "waiting")
                roomDescription.Text += "\nYour player place is reserved for the next match.";
            if (place == null) roomDescription.Text += "\nYou are spectating.";
            if (Wire.S(subject, "notice") != "") roomDescription.Text += "\n" + Wire.S(subject, "notice");
            var outcome = Map(subject, "outcome");
            if (outcome != null)
            {
                // winner is used as an index of 0 or 1 into names and scores, and 1 - winner picks
                // the other side. With winner 1 and scores ["2","3"], the line reads "… won 3–2."
                // In 3v3 rooms the label is "Team 2" instead of a name.
                var winner = Number(outcome, "winner");
                var scores = Strings(outcome["scores"]);
                var names = Strings(outcome["names"]);
                var team = Wire.S(options, "kind") == "3v3";
                var who = team ? "Team " + (winner + 1) : names[winner];
                roomDescription.Text += "\n" + who + " won " + scores[winner] + "–" + scores[1 - winner] + ".";
                // The personal win or loss line appears only when the user is listed among the
                // outcome's players.
                if (Strings(outcome["players"]).Contains(me))
                    roomDescription.Text += "\n" + (Strings(outcome["winners"]).Contains(me)
                        ? (team ? "Your team won." : "You won.") : (team ? "Your team lost." : "You lost."));
            }
            var assigned = new List<string>();
            var assignments = subject.ContainsKey("assignments")
                ? subject["assignments"] as System.Collections.IEnumerable : null;
            var covering = subject.ContainsKey("covering")
                ? subject["covering"] as System.Collections.IEnumerable : null;
            // In 3v3 rooms each assignments entry is one team's list of ids. A team with no
            // non-empty id gets no lines, but the team counter still advances, so the "Team N"
            // numbers and the covering lookup stay aligned with the list positions.
            if (assignments != null && Wire.S(options, "kind") == "3v3")
            {
                var covers = covering == null ? new string[0][]
                    : covering.Cast<object>().Select<object, string[]>(Strings).ToArray();
                var team = 0;
                foreach (var teamValue in assignments)
                {
                    var ids = Strings(teamValue);
                    if (!ids.Any(x => !string.IsNullOrEmpty(x))) { team++; continue; }
                    assigned.Add("Team " + (team + 1));
                    for (int slot = 0; slot < ids.Length; slot++)
                    {
                        var owner_id = ids[slot];
                        // covering is indexed [team][slot] like assignments. When it has no entry
                        // for a slot, the owner plays that slot themself and no "Covered by" line
                        // is added.
                        var player = covers.Length > team && covers[team].Length > slot
                            ? covers[team][slot] : owner_id;
                        assigned.Add("Character " + (slot + 1) + ": " + RoomPerson(subject, owner_id)
                            + (player != owner_id ? "\nCovered by " + RoomPerson(subject, player) : ""));
                    }
                    team++;
                }
            }
            else if (Wire.S(options, "kind") == "winner_stays")
            {
                // In winner-stays rooms, the waiting phase shows the incumbent. Otherwise the two
                // controllers are shown as the current pair, but only when there are exactly two
                // and both are non-empty.
                var controllers = Strings(subject.ContainsKey("controllers") ? subject["controllers"] : null);
                bool waitingRoom = phase == "waiting";
                string incumbent = Wire.S(subject, "incumbent");
                if (waitingRoom && incumbent != "")
                    assigned.Add("Winner stays: " + RoomPerson(subject, incumbent));
                else if (controllers.Length == 2
                    && controllers.All(x => x != ""))
                    assigned.Add("Playing: " + RoomPerson(subject, controllers[0])
                        + " / " + RoomPerson(subject, controllers[1]));
                // Challengers keep the order of places. While waiting, everyone except the
                // incumbent is listed; during play, everyone except the two controllers. They are
                // numbered from 1.
                var challengers = Objects(subject.ContainsKey("places") ? subject["places"] : null)
                    .Select(x => Wire.S(x, "player"))
                    .Where(x => waitingRoom
                        ? x != incumbent : !controllers.Contains(x)).ToArray();
                if (challengers.Length > 0)
                {
                    assigned.Add("Waiting challengers");
                    for (int i = 0; i < challengers.Length; i++)
                        assigned.Add((i + 1) + ". " + RoomPerson(subject, challengers[i]));
                }
            }
            // When no kind-specific lines were produced, the panel falls back to a plain list of
            // everyone holding a place.
            if (assigned.Count == 0)
            {
                assigned.Add("Players / ping to you");
                foreach (var p in Objects(subject.ContainsKey("places") ? subject["places"] : null))
                    assigned.Add(RoomPerson(subject, Wire.S(p, "player")));
            }
            else if (Wire.S(options, "kind") == "3v3")
            {
                // For 3v3 rooms, anyone holding a place who appears in no team list is shown as
                // joining the next match. If assignments is null, every place is listed this way.
                var assignedIds = assignments == null ? new string[0] : assignments.Cast<object>()
                    .SelectMany<object, string>(Strings).ToArray();
                foreach (var p in Objects(subject.ContainsKey("places") ? subject["places"] : null))
                {
                    var id = Wire.S(p, "player");
                    if (!assignedIds.Contains(id))
                        assigned.Add("Next match: " + RoomPerson(subject, id));
                }
            }
            roomAssignments.Text = string.Join("\n", assigned);
            // The ready button is shown only to match players during the ready phase. It is
            // enabled until the user is marked ready, and disabled while a ready send is pending
            // for this same room and match, keyed as "id:match".
            roomReadyButton.Visible = phase == "ready" && isMatchPlayer;
            roomReadyButton.Enabled = (ready == null || !Flag(ready, me))
                && pendingRoomReady != Wire.S(subject, "id") + ":" + Number(subject, "match");
            if (roomReadyButton.Visible)
            {
                DateTime deadline;
                // If the deadline fails to parse, deadline keeps its default value, so the
                // countdown below clamps to 0 seconds.
                DateTime.TryParse(Wire.S(subject, "deadline"), null, DateTimeStyles.AdjustToUniversal, out deadline);
                var prompt = Wire.S(subject, "id") + ":" + Number(subject, "match");
                // Being ready wins over a pending send for this match, which wins over the
                // countdown. Ceiling rounds 4.2 seconds left up to 5.
                roomCountdown.Text = ready != null && Flag(ready, me) ? "You are ready."
                    : pendingRoomReady == prompt ? "Sending Ready…"
                    : Math.Max(0, (int)Math.Ceiling((deadline.ToUniversalTime() - LobbyNow).TotalSeconds)) + " seconds to get ready";
                // shownRoomPrompt holds the id:match key that already played the challenge sound,
                // so repeated renders stay silent. A new match produces a new key, and the sound
                // plays once more.
                if (shownRoomPrompt != prompt)
                {
                    shownRoomPrompt = prompt;
                    PlayChallengeSound(false, -1);
                }
            }
            // Setup and start are shown only to the owner while the room is waiting. Start also
            // needs at least the options' minimum player count: with minimum 2 and 1 player, it
            // stays disabled.
            setupRoomButton.Visible = startRoomButton.Visible = owner && phase == "waiting";
            setupRoomButton.Enabled = game == null;
            startRoomButton.Enabled = game == null
                && !(Number(subject, "players") < Number(options, "minimum"));
            DateTime startAfter;
            // A start_after time still in the future disables start and replaces any countdown
            // text set above.
            if (DateTime.TryParse(Wire.S(subject, "start_after"), out startAfter)
                && startAfter.ToUniversalTime() > LobbyNow)
            {
                startRoomButton.Enabled = false;
                roomCountdown.Text = "Showing the match ending...";
            }
            // Copying the room code is offered only to the owner, and only when the room has a
            // non-empty code.
            copyRoomCodeButton.Visible = owner && Wire.S(subject, "code") != "";
            RenderCrewPrompt();
            var teamRoom = Wire.S(options, "kind") == "3v3";
            // Choosing a team needs a placed player in a waiting 3v3 room with fixed teams. The
            // shuffle buttons are owner-only while waiting: team and order shuffles for 3v3,
            // challenger shuffle for other kinds.
            chooseTeamButton.Visible = teamRoom && place != null && phase == "waiting" && Wire.S(options, "teams") == "fixed";
            shuffleTeamsButton.Visible = shuffleOrderButton.Visible = owner && teamRoom && phase == "waiting";
            shuffleChallengersButton.Visible = owner && !teamRoom && phase == "waiting";
        }

        /// <summary>
        /// Math.Max turns a selected index of -1 into the first item. choices must not be empty,
        /// because setting SelectedIndex to 0 on an empty ComboBox throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        ComboBox RoomChoice(string[] choices, int selected)
        {
            var item = new DarkCombo() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, BackColor = Theme.Input, ForeColor = ink };
            item.Items.AddRange(choices);
            item.SelectedIndex = Math.Max(0, selected);
            return item;
        }

        /// <summary>
        /// Builds a preview lobby with no server. It produces the same dictionary keys that
        /// ApplyState reads, so the normal rendering code draws it.
        /// </summary>
        void InitDemo()
        {
            username = "Player";
            region = "Europe";
            prepared = true;
            identityText = "Player · Europe";
            manifest = D("variants", new object[]
            {
                D("id", "super_sf3", "name", "Super Street Fighter 3", "build", "preview-ssf3", "path", "", "training", true, "rooms", true, "replays", true),
                D("id", "thirdstrike", "name", "3rd Strike", "build", "preview-3s", "path", "", "training", true, "replays", true),
                D("id", "3v3", "name", "3v3", "build", "preview-3v3", "path", "", "training", true, "rooms", true, "replays", true)
            });
            LoadPreferences();
            // wantedGames is cleared after LoadPreferences, so the three preview variants replace
            // any saved game choices.
            wantedGames.Clear();
            foreach (var id in new[] { "super_sf3", "thirdstrike", "3v3" }) wantedGames.Add(id);
            matchPreferences.Add("Long sets");
            availability = "Looking";
            SyncAvatar();
            // Each row holds name, status, region, ping, likes and the display names of the games
            // played, which DemoGameID maps to variant ids.
            var people = new[]
            {
                new object[] { "lowforward", "Looking", "Europe", 38, 28, new[] { "Super SF3", "3v3" } },
                new object[] { "mosspark", "Looking", "US East", 96, 16, new[] { "Super SF3" } },
                new object[] { "yuelan", "Looking", "Asia", 188, 42, new[] { "Super SF3", "3v3" } },
                new object[] { "indigo", "Playing", "Europe", 52, 54, new[] { "Super SF3" } },
                new object[] { "koma", "Playing", "Europe", 61, 9, new[] { "Super SF3" } },
                new object[] { "pallas", "Playing", "US West", 142, 67, new[] { "3rd Strike" } },
                new object[] { "hanzo_b", "Playing", "US East", 118, 20, new[] { "3rd Strike" } },
                new object[] { "tidepool", "Playing", "Oceania", -1, 12, new[] { "3v3" } },
                new object[] { "rekka", "Playing", "Europe", 70, 5, new[] { "3v3" } },
                new object[] { "northstar", "Available", "Europe", 44, 31, new[] { "Super SF3", "3rd Strike" } },
                new object[] { "dayafter", "Away", "US East", 104, 12, new[] { "Super SF3" } }
            };
            // Each row holds the first and second player names, variant id, kind, seconds since
            // the match started, and viewer count.
            var matches = new[]
            {
                new object[] { "indigo", "koma", "super_sf3", "challenge", 252, 6 },
                new object[] { "pallas", "hanzo_b", "thirdstrike", "challenge", 65, 2 },
                new object[] { "tidepool", "rekka", "3v3", "room", 760, 4 }
            };
            var demoPlayers = new List<Dictionary<string, object>>();
            var playerCount = 0;
            foreach (var row in people)
            {
                var name = (string)row[0];
                var games = ((string[])row[5]).Select(DemoGameID).ToArray();
                // Ids are the running count as 24 hex digits, so the first player gets
                // "000000000000000000000001". profile_id is the first 24 characters of Wire.Mac's
                // result.
                var id = (++playerCount).ToString("x24");
                demoPlayers.Add(D("id", id, "profile_id", Wire.Mac("preview", name).Substring(0, 24), "name", name,
                    "region", (string)row[2], "likes", (int)row[4], "status", (string)row[1],
                    "preferences", new[] { "Casual" }, "games", games.ToDictionary<string, string, object>(Itself, DemoBuild),
                    "wants", games, "shared_games", games, "liked", false, "can_like", true,
                    "favourite", name == "northstar", "blocked", false));
                // Pings are keyed by the generated id; the DemoPing delegate given to the roster
                // below reads them back.
                demoPings[id] = Convert.ToDouble(row[3]);
            }
            var rooms = new List<object>();
            var roomCount = 0;
            foreach (var match in matches)
            {
                // First throws if a name in matches has no row in people, so both tables must
                // agree.
                var first = demoPlayers.First(x => Wire.S(x, "name") == (string)match[0]);
                var second = demoPlayers.First(x => Wire.S(x, "name") == (string)match[1]);
                // Room ids are the room count as 32 hex digits. Both players get the id as
                // watch_room, which links them to the live room.
                var roomId = (++roomCount).ToString("x32");
                first["watch_room"] = second["watch_room"] = roomId;
                first["watch_ready"] = second["watch_ready"] = true;
                var gameId = (string)match[2];
                // The build string follows the manifest's builds: super_sf3 gives preview-ssf3,
                // thirdstrike gives preview-3s, and any other id gives preview-3v3. A started
                // offset of 252 seconds puts the start 4 minutes 12 seconds ago, in round-trip "o"
                // format.
                rooms.Add(D("room", roomId, "a", Wire.S(first, "id"), "b", Wire.S(second, "id"),
                    "a_name", Wire.S(first, "name"), "b_name", Wire.S(second, "name"), "game", gameId,
                    "build", "preview-" + (gameId == "super_sf3" ? "ssf3" : gameId == "thirdstrike" ? "3s" : "3v3"),
                    "started", DateTime.UtcNow.AddSeconds(-(int)match[4]).ToString("o"),
                    "viewers", (int)match[5], "ready", true, "can_watch", true,
                    "kind", (string)match[3], "playing", false));
            }
            roster.Ping = DemoPing;
            roster.PingAge = DemoPingAge;
            var now = DateTime.UtcNow;
            // Every chat time is computed from the same now, so the messages keep fixed gaps
            // between them.
            Func<int, string> minutesAgo = minutes => now.AddMinutes(-minutes).ToString("o");
            var chat = new object[]
            {
                D("id", 1, "name", "lowforward", "text", "Anyone up for a long set? EU preferred.", "time", minutesAgo(10)),
                D("id", 2, "name", "mosspark", "text", "Learning 3v3, all levels welcome", "time", minutesAgo(9)),
                D("id", 3, "name", "northstar", "text", "gg earlier everyone", "time", minutesAgo(6)),
                D("id", 4, "name", "koma", "text", "gl indigo, no turtling this time", "time", minutesAgo(3)),
                D("id", 5, "name", "indigo", "text", "no promises", "time", minutesAgo(2)),
                D("id", 6, "name", "yuelan", "text", "anyone in Asia around? happy to play EU with delay 3", "time", minutesAgo(1))
            };
            // Each system feed line points at a live room by its id. Negative Ids keep these lines
            // apart from the positive chat ids.
            systemLines.Add(new FeedItem() { Kind = FeedItem.System, Time = now.AddMinutes(-8), Text = "indigo vs koma started.", Room = ((Dictionary<string, object>)rooms[0])["room"].ToString(), Id = -1 });
            systemLines.Add(new FeedItem() { Kind = FeedItem.System, Time = now.AddMinutes(-1.5), Text = "pallas vs hanzo_b started.", Room = ((Dictionary<string, object>)rooms[1])["room"].ToString(), Id = -2 });
            // chat_cursor is 6, the id of the last chat message. Only the first three players are
            // included in recent.
            state = D("me", "preview-self",
                "profile", D("profile_id", "preview-profile", "name", username),
                "players", demoPlayers.ToArray(),
                "recent", demoPlayers.Take(3).ToArray(),
                "room", null,
                "probes", new object[0],
                "chat", chat,
                "chat_cursor", 6,
                "chat_revision", 0,
                "live", rooms.ToArray(),
                "server_time", DateTime.UtcNow.ToString("o"));
            ApplyState(state);
            // knownLive is built from live after ApplyState has processed the preview state, using
            // RoomOf for each entry.
            knownLive = new HashSet<string>(live.Select(RoomOf));
            status.Text = PlayerStatusLine();
        }
    }
}
