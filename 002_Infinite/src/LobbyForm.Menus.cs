using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using System.Configuration.Assemblies;

namespace Infinite {
	public sealed partial class LobbyForm : ChromeForm {
		// The single room the server tells you about, in each of its phases,
		// including a set that has finished.
		void RenderRoomBar(Dictionary<string, object> next)
		{
			if (room == null)
			{
				roomBar.Visible = false;
				CloseIncoming();
				return;
			}
			string phase = Wire.S(room, "phase");
			string peer = Wire.S(room, "peer_name");
			string roomId = Wire.S(room, "id");
			string gameName = GameName(Wire.S(room, "game"));
			if (room.ContainsKey("ranked"))
			{
				Dictionary<string, object> ranked = (Dictionary<string, object>)room["ranked"];
				gameName = gameName + " · Ranked FT" + Wire.S(ranked, "first_to");
			}
			// Every control is reset here before the phase switch, because the same buttons
			// persist across phases. Without this, a "Rematch" or "Decline" label would linger.
			roomBar.Kind = BarKind.Sent;
			accept.Visible = false;
			leave.Visible = true;
			leave.Enabled = true;
			accept.Text = "Accept";
			leave.Text = "Cancel";

			status.ForeColor = Theme.Accent;
			switch (phase)
			{
				case "pending":
				{
					// Incoming means this client is side "b" of the pending room.
					bool incoming = Wire.S(room, "b") == Wire.S(next, "me");
					if (incoming)
					{
						accept.Visible = true;
						accept.Enabled = true;
						leave.Text = "Decline";
						roomBar.Show(peer + " wants to play", gameName);
						status.Text = peer + " wants to play " + gameName;
						// Alert once per room id. Later polls of the same pending room do not
						// replay the sound or flash.
						if (lastAlertRoom != roomId)
						{
							lastAlertRoom = roomId;
							PlayChallengeSound(false);
							if (launchOverride == null) FlashWindow(Handle, true);
						}
						ShowIncoming(roomId);
					}
					else if (Wire.S(room, "b") == "")
					{
						// An empty "b" means an invite code nobody has joined yet.
						roomBar.Show("Invite code " + Wire.S(room, "code"), gameName + " · copied to your clipboard · waiting for someone to join");
						leave.Text = "Cancel invite";
						status.Text = "Invite code: " + Wire.S(room, "code");
					}
					else
					{
						roomBar.Show("Challenge sent to " + peer, gameName + " · waiting for them to accept");
						status.Text = "Waiting for " + peer;
					}
					break;
				}
				case "finished":
					// A ranked set ends for good; any other finished set offers a rematch.
					if (rankedSet != null)
					{
						CloseIncoming();
						accept.Visible = false;
						leave.Text = "Back to lobby";
						roomBar.Show("Ranked set ended", Wire.S(rankedSet, "notice"));
						status.Text = "Ranked set ended. Return to the lobby to queue again.";
					}
					else
					{
						CloseIncoming();
						accept.Visible = true;
						accept.Text = "Rematch";
						// Rematch stays disabled while a game process is still open.
						accept.Enabled = game == null;
						leave.Text = "Back to lobby";
						roomBar.Show("Good games with " + peer, "Rematch, or head back to the lobby");
						status.Text = "Good games. Rematch or find another set.";
					}
					break;
				default:
					CloseIncoming();
					leave.Text = "Leave";
					if (phase == "playing")
					{
						// A negative Ping means no measurement, and the ping suffix is then left
						// out.
						string ping = transport != null && transport.Ping >= 0 ? " · " + Math.Round(transport.Ping) + " ms" : "";
						// TrimStart removes any leading spaces and dots from the delay summary so
						// the detail does not start with a separator.
						roomBar.Show("Playing", OnlineDelaySummary().TrimStart(' ', '·') + " · " + peer + " · " + gameName + " · direct connection" + ping);
						status.Text = "Playing · Direct connection" + ping + OnlineDelaySummary();
					}
					else
					{
						roomBar.Show("Connecting to " + peer + "…", gameName);
						status.Text = "Connecting to " + peer + "…";
					}
					break;
			}
			roomBar.Invalidate();
		}

		// Watching: which match the open window shows, and how to leave.
		void RenderWatchBar()
		{
			if (demo && demoWatching)
			{
				Dictionary<string,object> d = live.FirstOrDefault(m => Wire.S(m, "room") == watchingRoom);
				watchBar.Show("Watching " + (d == null ? "" : Wire.S(d, "a_name") + " vs " + Wire.S(d, "b_name")), "the game window is open · about 3 s behind live");
				return;
			}
			if (viewing == null && !watchStarting) { watchBar.Visible = false; return; }
			Dictionary<string,object> watched = live.FirstOrDefault(row => Wire.S(row, "room") == watchingRoom);
			string who = watched == null ? "the match" : Wire.S(watched, "a_name") + " vs " + Wire.S(watched, "b_name");
			string detail;
			// Completed outranks Ended, which outranks Reconnecting.
			if (viewing != null && viewing.Ready)
				detail = viewing.Completed ? "the match has ended; the replay finishes in the game window"
					: viewing.Ended ? (viewing.Error ?? "viewing ended")
					: viewing.Reconnecting ? "stream interrupted, reconnecting…"
					: "the game window is open · about 3 s behind live";
			else
				detail = "loading the match…";
			watchBar.Show("Watching " + who, detail);
			stopWatching.Text = viewing != null && (viewing.Completed || viewing.Ended) ? "Close" : "Stop watching";
		}

		// Closing the window is the same as leaving. CloseMainWindow is the same
		// close the title bar sends, so the Watch window's own handler does the work.
		void StopWatching()
		{
			if (demo) { demoWatching = false; watchingRoom = ""; RenderWatchBar(); RenderRoster(); RenderLive(); return; }
			// While a watch is still starting this only sets the cancel flag. Nothing is closed
			// here.
			if (watchStarting) { watchCancelled = true; return; }
			if (game != null && viewing != null && !game.HasExited)
				try { game.CloseMainWindow(); } catch (InvalidOperationException) { }
		}

		// The live matches behind the LIVE tab, with their count on the tab.
		void RenderLive()
		{
			LiveList.Match[] view = live.Select(m => new LiveList.Match
			{
				Room = Wire.S(m, "room"),
				A = Wire.S(m, "a_name"), B = Wire.S(m, "b_name"),
				Game = GameName(Wire.S(m, "game")), Kind = Wire.S(m, "kind"),
				Started = LiveTime(m), Viewers = m.ContainsKey("viewers") ? Convert.ToInt32(m["viewers"]) : 0,
				Ready = Flag(m, "ready"),
				CanWatch = Variants().Any(v => Wire.S(v, "id") == Wire.S(m, "game") && Wire.S(v, "build") == Wire.S(m, "build") && Flag(v, "replays")),
				Mine = Flag(m, "playing"),
			}).ToArray();
			// Keep the page you are reading and the match you are watching.
			liveList.WatchingRoom = watchingRoom;
			liveList.Busy = game != null || room != null || watchStarting;
			liveList.Now = LobbyNow;
			liveList.SetMatches(view);

			int count = view.Length;
			tabs.SetBadge("live", count > 0 ? "● " + count : "");
			// A match that is live now and was not on the last poll gets one line
			// in the feed.
			HashSet<string> seen = new HashSet<string>(view.Select(r => r.Room));
			// On the first poll knownLive is null, so matches already running at startup are never
			// announced. Your own match never is.
			if (knownLive != null)
				foreach (LiveList.Match started in view.Where(r => !knownLive.Contains(r.Room) && !r.Mine))
					systemLines.Add(new FeedItem { Kind = FeedItem.System, Time = LobbyNow, Text = started.A + " vs " + started.B + " started.",
						Room = started.Room, Id = -systemLines.Count - 1 });
			knownLive = seen;
			while (systemLines.Count > 30) systemLines.RemoveAt(0);
			// Runs after the 30-line cap, and also drops any line older than two hours.
			systemLines.RemoveAll(s => (LobbyNow - s.Time).TotalHours > 2);
		}

		DateTime LiveTime(Dictionary<string, object> m)
		{
			DateTime t;
			// Times without an offset are taken as UTC and returned as UTC. An unparseable time
			// falls back to LobbyNow.
			if (DateTime.TryParse(Wire.S(m, "started"), System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t))
				return t;
			return LobbyNow;
		}

		void RenderChat(Dictionary<string, object> next)
		{
			long revision = next.ContainsKey("chat_revision") ? Convert.ToInt64(next["chat_revision"]) : 0;
			// A new revision drops every cached chat line, its expiry and its feed item together,
			// so nothing from the old revision survives. A missing revision counts as 0.
			if (revision != chatRevision) { chatLines.Clear(); chatExpiry.Clear(); chatItems.Clear(); chatRevision = revision; }
			foreach (var message in Objects(next.ContainsKey("chat") ? next["chat"] : null))
			{
				// Convert.ToInt64 throws if a message has no id.
				long id = Convert.ToInt64(message["id"]);
				DateTime posted;
				if (!DateTime.TryParse(Wire.S(message, "time"),
					System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
					out posted))
				{
					// In the storefront demo a message whose time does not parse
					// counts as just posted. A live server message
					// with a garbled timestamp is just skipped.
					if (!demo) continue;
					posted = DateTime.UtcNow;
				}
				// A message lives 24 hours from its posted time. One already past that is skipped,
				// not added.
				DateTime expires = posted.AddHours(24);
				if (expires <= LobbyNow) continue;
				// Keyed by id, so a message sent again replaces its row instead of doubling it.
				chatLines[id] = Wire.S(message, "name") + "   " + Wire.S(message, "text");
				chatExpiry[id] = expires;
				chatItems[id] = new FeedItem
				{
					Kind = FeedItem.Message, Id = id, Time = posted,
					Name = Wire.S(message, "name"), Text = Wire.S(message, "text"),
					Avatar = Wire.S(message, "avatar"),
					// A server that predates the profile_id column simply omits it.
					Profile = Wire.S(message, "profile_id"),
					Me = Wire.S(message, "name") == username,
				};
			}
			// Keeps at most 200 lines. Each removal takes the first key in chatLines' order out of
			// all three maps at once, so they stay in step.
			while (chatLines.Count > 200) { long first = chatLines.Keys.First(); chatLines.Remove(first); chatExpiry.Remove(first); chatItems.Remove(first); }
			// The cursor moves only when the server sends one.
			if (next.ContainsKey("chat_cursor")) chatCursor = Convert.ToInt64(next["chat_cursor"]);
			ExpireChat();
			RefreshFeed();
			sendChat.Enabled = prepared && !chatSending;
		}

		// One feed, oldest first, with the system lines mixed in by time.
		// The signature is what decides whether SetItems runs, and SetItems is what
		// resets the reading position, so it must move only when a row moves.
		string feedSignature = "";
		void RefreshFeed()
		{
			var items = chatItems.Where(p => chatLines.ContainsKey(p.Key)).Select(p => p.Value)
				.Concat(systemLines).OrderBy(i => i.Time).ThenBy(i => i.Id).ToList();
			// One token per row, e.g. "0:17:" for chat message 17 and "1:-1:r5" for a started
			// line. Name or text edits do not change it.
			string signature = string.Join(",", items.Select(i => i.Kind + ":" + i.Id + ":" + i.Room));
			if (signature == feedSignature) return;
			feedSignature = signature;
			chatText.SetItems(items);
		}

		// The released runner drops PATCH-NOTES.md next to Infinite.exe.
		string PatchNotesPath()
		{
			// The demo returns a non-empty marker. OpenPatchNotes and the menu both still refuse
			// in the demo.
			if (demo) return "preview";
			try
			{
				string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PATCH-NOTES.md");
				// "" means no notes file, which disables the menu row.
				return File.Exists(beside) ? beside : "";
			}
			catch (Exception) { return ""; }
		}

		void OpenPatchNotes()
		{
			string path = PatchNotesPath();
			if (path == "" || demo) return;
			// Shell execute opens the file in whatever program Windows has registered for it.
			try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
			catch (Exception e) { Failure(e.Message); }
		}

		void ExpireChat()
		{
			bool changed = false;
			// Ids are copied with ToArray first because the maps are edited inside the loop.
			foreach (long id in chatExpiry.Where(p => p.Value <= LobbyNow).Select(p => p.Key).ToArray())
			{ chatExpiry.Remove(id); chatLines.Remove(id); chatItems.Remove(id); changed = true; }
			// The feed is rebuilt only if something actually expired.
			if (changed) RefreshFeed();
		}

		Task Social(string action) { return Social(SelectedPlayer(), action); }

		// One popup at a time. A card opening beside another leaves the first one
		// behind it to eat clicks, which reads as the window closing.
		void ClosePopup()
		{
			// The field is cleared before Close, so this popup's Closed handler finds it no longer
			// current.
			Popup open = openPopup; openPopup = null;
			if (open != null && !open.IsDisposed) { open.Close(); open.Dispose(); }
		}

		Popup ShowPopup(Control content, Control owner, Point at)
		{
			ClosePopup();
			Popup popup = new Popup(content);
			MenuPanel panel = content as MenuPanel;
			if (panel != null) panel.Owner = popup;
			openPopup = popup;
			popup.Closed += delegate
			{
				// Clear the field only if this popup is still the open one. Otherwise a replaced
				// popup closing late would wipe its successor.
				if (ReferenceEquals(openPopup, popup)) openPopup = null;
				if (roster != null && !(content is ProfileCard)) roster.Invalidate();
			};
			popup.ShowAt(owner, at);
			return popup;
		}

		// Why this person cannot be challenged, or "" when they can, shown before the click.
		string ChallengeBlocker(Dictionary<string,object> p, string id)
		{
			if (!Free()) return "Finish your current match first";
			if (Flag(p, "blocked")) return "You have ignored this player";
			string status = Wire.S(p, "status");
			if (status == "Away") return "They are away";
			// Any status other than Available, Looking or Away blocks the challenge. Only "In
			// room" has its own wording.
			if (status != "Available" && status != "Looking") return status == "In room" ? "They are in a room" : "They are in a match";
			// Say which side is missing the game rather than hiding the row.
			if (!SharedGames(p).Contains(id)) return wantedGames.Contains(id) ? "Not in their games" : "Not in your games (Settings)";
			return "";
		}

		// Row menus open beside the row they belong to.
		// `fromChat` puts the menu where the pointer was instead, for a name in the
		// feed that is not a roster row at all.
		void ShowPlayerMenu(Dictionary<string,object> p, Point at, bool fromChat = false)
		{
			MenuPanel menu = BuildPlayerMenu(p);
			Rectangle row = roster.RowBounds(p);
			// A player not in the roster has an empty row, so the menu falls back to the pointer
			// height.
			int top = fromChat || row == Rectangle.Empty ? at.Y - 20 : row.Y - 8;
			ShowPopup(menu, roster, new Point(-menu.Width - 14, top));
		}

		MenuPanel BuildPlayerMenu(Dictionary<string,object> p)
		{
			MenuPanel menu = new MenuPanel();
			string watch = Wire.S(p, "watch_room");
			foreach (Dictionary<string,object> v in Variants())
			{
				string id = Wire.S(v, "id");
				string why = ChallengeBlocker(p, id);
				MenuItem row = menu.Add("CHALLENGE", async delegate { await SafeAsync(delegate { return Challenge(p, id); }); }, why == "");
				row.Big = true;
				row.Detail = Wire.S(v, "name").ToUpperInvariant();
				row.Tip = why;
			}
			menu.AddSeparator();
			// Ranked sets, only with an account player who shares Third Strike,
			// while signed in with an account of your own.
			if (Flag(p, "account") && HasAccountCredential() && SharedGames(p).Contains("thirdstrike_original"))
				foreach (int ft in new[] { 2, 3, 5 })
				{
					menu.Add("RANKED FT" + ft, async delegate { await SafeAsync(delegate { return Rank(p, ft); }); }, Free());
				}
			menu.Add("PROFILE", delegate { ShowProfile(p); });
			Dictionary<string, object> live = this.live.FirstOrDefault(r => Wire.S(r, "a") == Wire.S(p, "id") || Wire.S(r, "b") == Wire.S(p, "id"));
			string opponent = live == null ? "" : Wire.S(live, "a") == Wire.S(p, "id") ? Wire.S(live, "b_name") : Wire.S(live, "a_name");
			// A missing watch_ready counts as ready. Only an explicit false holds the row back.
			bool ready = watch != "" && (!p.ContainsKey("watch_ready") || Flag(p, "watch_ready"));
			// Spectate is offered only when you are idle, no watch is starting, and it is not the
			// match you already watch.
			MenuItem spectate = menu.Add(watch == "" ? "SPECTATE" : "● SPECTATE" + (opponent == "" ? "" : " · VS " + opponent.ToUpperInvariant()),
				delegate { Watch(watch); }, watch != "" && ready && game == null && room == null && !watchStarting && watch != watchingRoom);
			spectate.Live = watch != "";
			spectate.Tip = watch == "" ? "Not in a match" : ready ? "" : "The match is starting";
			MenuItem ignore = menu.Add("IGNORE", null, true);
			ignore.Check = true; ignore.Checked = Flag(p, "blocked"); ignore.Run = delegate { SocialAction(p, "ignore"); };
			menu.Finish();
			return menu;
		}

		void ShowProfile(Dictionary<string,object> p)
		{
			ProfileCard card = new ProfileCard(this);
			card.Bind(p);
			Rectangle row = roster.RowBounds(p);
			// Clamped at 0, so a player with no roster row gets a card at the top.
			ShowPopup(card, roster, new Point(-card.Width - 16, Math.Max(0, row.Y - 20)));
		}

		// The game menu, for training or for choosing the game to boot.
		void ShowGameMenu(Control owner, bool training)
		{
			MenuPanel menu = BuildGameMenu(training);
			ShowPopup(menu, owner, new Point(owner.Width - menu.Width, owner.Height + 6));
		}

		MenuPanel BuildGameMenu(bool training)
		{
			MenuPanel menu = new MenuPanel();
			menu.MenuWidth = 232;
			foreach (Dictionary<string,object> v in Variants())
			{
				string id = Wire.S(v, "id");
				bool ok = prepared && Free() && (!training || VariantTrainingSupported(v));
				MenuItem row = menu.Add(Wire.S(v, "name").ToUpperInvariant(), async delegate
				{
					if (training) { StartTraining(id); return; }
					try { await SwitchGame(id); await StartLocalStrikesAsync(); }
					catch (Exception e) { Failure(e.Message); }
				}, ok);
				if (!ok) row.Tip = training && !VariantTrainingSupported(v) ? "No training for this game" : "Finish your current session first";
				if (id == localVariantID) row.Detail = "last played";
			}
			if (training)
			{
				menu.AddSeparator();
				MenuItem record = menu.Add("Record trial", async delegate
				{
					await LaunchRecordingAsync();
				}, prepared && Free() && TrialRecorderSupported());
				record.Detail = "Super SF3";
				menu.Add("Recorded trials", delegate
				{
					try { ShowRecordedTrials(); }
					catch (Exception e) { Failure(e.Message); }
				}, prepared);
			}
			menu.Finish();
			return menu;
		}

		// One row per roster filter, marked on the one in use, and the
		// compatible-only toggle.
		void ShowFilterMenu()
		{
			MenuPanel menu = new MenuPanel();
			menu.MenuWidth = 220;
			foreach (string[] row in new[] { new[] { "all", "ALL PLAYERS" }, new[] { "favourites", "FAVOURITES" }, new[] { "recent", "RECENT OPPONENTS" } })
			{
				string key = row[0];
				MenuItem item = menu.Add(row[1], delegate { rosterFilter = key; RenderRoster(); }, true);
				if (rosterFilter == key) item.Dot = Theme.Accent;
			}
			menu.AddSeparator();
			MenuItem compatible = menu.Add("COMPATIBLE ONLY", null, true);
			compatible.Check = true; compatible.Checked = compatibleOnly;
			compatible.Run = delegate { compatibleOnly = !compatibleOnly; RenderRoster(); };
			menu.Finish();
			ShowPopup(menu, filterButton, new Point(filterButton.Width - menu.Width, filterButton.Height + 6));
		}

		void ShowAvatarMenu()
		{
			MenuPanel menu = BuildAvatarMenu();
			ShowPopup(menu, avatarButton, new Point(avatarButton.Width + 10, avatarButton.Height - menu.Height));
		}

		MenuPanel BuildAvatarMenu()
		{
			MenuPanel menu = new MenuPanel();
			menu.MenuWidth = 240;
			bool accountReady = prepared && Free() && (api != null || demo);
			MenuItem who = menu.Add((username == "" ? "You" : username).ToUpperInvariant(), null, false);
			who.Heading = true;
			who.Detail = region;
			foreach (string[] status in new[] { new[] { "Looking", "LOOKING TO PLAY" }, new[] { "Available", "AVAILABLE" }, new[] { "Away", "AWAY" } })
			{
				string value = status[0];
				MenuItem row = menu.Add(status[1], delegate { RunSetAvailability(value); }, accountReady);
				row.Dot = value == "Looking" ? Theme.Accent : value == "Away" ? Theme.Faint : Theme.Good;
				if (availability == value) row.Detail = "✓";
			}
			menu.AddSeparator();
			menu.Add("CREATE INVITE CODE", delegate { ShowInviteMenu(); }, accountReady);
			menu.Add("JOIN WITH A CODE", delegate { RunJoinCode(); }, accountReady);
			menu.AddSeparator();
			// A game's own documentation. Only offered when a published build of the
			// game actually carries one, so a row that cannot do anything never appears.
			bool hasManual = manifest != null && Variants().Any(v => Wire.S(v, "manual") != "");
			if (hasManual) menu.Add("MANUAL", delegate { try { OpenManual(); } catch (Exception e) { Failure(e.Message); } });
			// The special builds, playable when prepared and idle, and not in the
			// storefront demo.
			foreach (var special in SpecialVariants()) { menu.Add(Wire.S(special, "name").ToUpperInvariant(), delegate { try { StartSpecial(special); } catch (Exception e) { Failure(e.Message); } }, prepared && Free() && !demo); }
			// Enabled only where there is a file to open, and not in the storefront demo.
			menu.Add("PATCH NOTES", delegate { OpenPatchNotes(); }, PatchNotesPath() != "" && !demo);
			menu.Add("SETTINGS", async delegate { await OpenSettings(); });
			if (!demo && prepared) menu.Add("SWITCH ACCOUNT", delegate { RunSwitchAccount(); }, Free());
			menu.Finish();
			return menu;
		}

		// An invite code for one of the games you chose: with exactly one it is
		// created straight away, otherwise a short menu picks the game.
		void ShowInviteMenu()
		{
			Dictionary<string,object>[] games = Variants().Where(v => wantedGames.Contains(Wire.S(v, "id"))).ToArray();
			// With exactly one game the code is created at once, also after the running menu click
			// has returned.
			if (games.Length == 1) { BeginInvoke(new Action(delegate { RunFirstInvite(games); })); return; }
			MenuPanel menu = new MenuPanel(); menu.MenuWidth = 250;
			MenuItem head = menu.Add("INVITE CODE FOR", null, false);
			head.Heading = true;
			foreach (Dictionary<string,object> v in games)
			{
				string id = Wire.S(v, "id");
				menu.Add(Wire.S(v, "name").ToUpperInvariant(), delegate { BeginInvoke(new Action(delegate { RunCreateInvite(id); })); }, true);
			}
			if (games.Length == 0)
			{
				MenuItem none = menu.Add("CHOOSE YOUR GAMES IN SETTINGS", null, false);
				none.Tip = "Settings › Games I play online";
			}
			menu.Finish();
			// Deferred with BeginInvoke. ShowPopup closes and disposes the open popup, and that is
			// the avatar menu whose item is still running this code.
			BeginInvoke(new Action(delegate { ShowPopup(menu, null, new Point(Math.Max(0, avatarButton.Left + avatarButton.Width / 2 - menu.Width / 2), avatarButton.Bottom - menu.Height)); }));
		}

		internal void CloseProfile() { ClosePopup(); }
		internal void ShowFailure(string message) { Failure(message); }
		internal void ResizePopup(Control content)
		{
			Popup popup = openPopup;
			// Only the popup currently showing this content is resized, and only when its height
			// differs. Its items take the same size.
			if (popup != null && ReferenceEquals(popup.Content, content) && popup.Height != content.Height)
			{
				popup.Size = content.Size;
				foreach (ToolStripItem item in popup.Items) item.Size = content.Size;
			}
		}
		internal void CopyProfileID(Dictionary<string, object> p)
		{
			// Clipboard.SetText throws on an empty profile id or a busy clipboard. Either way the
			// error goes to Failure.
			try { Clipboard.SetText(Wire.S(p, "profile_id")); status.Text = "Profile ID copied"; }
			catch (Exception e) { Failure(e.Message); }
		}
	}

}
