/*
 * Builds and runs a modal dialog that creates a room or edits the current room's setup, then sends
 * the chosen settings to the server. It also walks control trees and drives a periodic update
 * check. When editing, the dialog pre-fills each field from the sublobby's "options" map, and a
 * RoomSetupControls instance adjusts the dependent fields as the room type changes. On OK, every
 * field is packed into one settings dictionary. The timer handler either counts down the update
 * bar once an update has been announced, or starts a background check guarded by shared flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite {
    public sealed partial class LobbyForm : ChromeForm {
        private async Task ShowRoomSetup(bool edit) {
            // When creating, options is null; the minimum field checks for that explicitly, while
            // the other lookups receive the null as is.
            Dictionary<string, object> options = edit ? LobbyForm.Map(sublobby, "options") : null;

            using (Form dialog = Dialog(edit ? "Room setup" : "Create room", 610, 570)) {
                RoomSetupControls room = new RoomSetupControls();
                TableLayoutPanel grid = new TableLayoutPanel();
                grid.Dock = DockStyle.Fill;
                grid.ColumnCount = 2;
                grid.RowCount = 10;
                grid.Padding = new Padding(20);
                grid.AutoScroll = true;
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240.0f));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
                dialog.Controls.Add(grid);

                // Index 0 means winner-stays and index 1 means 3v3, so any stored kind other than
                // "winner_stays" preselects 3v3.
                room.kind = RoomChoice(
                    new string[2] { "Winner-stays-on (3+ players)", "3v3 (3-6 players)" },
                    Wire.S(options, "kind") == "winner_stays" ? 0 : 1
                );
                // The room type is fixed once the room exists, so it is locked when editing.
                room.kind.Enabled = !edit;

                DarkCombo game = new DarkCombo();
                game.DropDownStyle = ComboBoxStyle.DropDownList;
                game.Width = 260;
                game.BackColor = panel;
                game.ForeColor = ink;

                // Only variants flagged "rooms" are offered.
                foreach (Dictionary<string, object> variant in Variants().Where(v => LobbyForm.Flag(v, "rooms"))) {
                    game.Items.Add(new GameChoice(Wire.S(variant, "id"), Wire.S(variant, "name")));
                }

                // With no such variant the method throws before any dialog is shown, so the caller
                // gets an exception rather than an empty list.
                if (game.Items.Count == 0) {
                    throw new Exception("Install a team game before creating a room.");
                }

                // The first game is the default; the loop then selects the item whose ID equals
                // the stored game. If several match, the last one wins, and if none match, index 0
                // stays.
                game.SelectedIndex = 0;

                for (int i = 0; i < game.Items.Count; i++) {
                    if (((GameChoice)game.Items[i]).ID == Wire.S(options, "game")) {
                        game.SelectedIndex = i;
                    }
                }

                ComboBox access = RoomChoice(new string[2] { "Public", "Invite-only" }, LobbyForm.Flag(options, "private") ? 1 : 0);

                NumericUpDown minimum = new NumericUpDown();
                minimum.Minimum = 3;
                minimum.Maximum = 6;
                // The range is 3–6, and a stored value outside it makes the Value setter throw
                // ArgumentOutOfRangeException.
                minimum.Value = options == null ? 3 : LobbyForm.Number(options, "minimum");
                minimum.Width = 260;

                room.teams = RoomChoice(
                    new string[2] { "Fixed / chosen teams", "Shuffled team membership" },
                    Wire.S(options, "teams") == "shuffled" ? 1 : 0
                );
                room.order = RoomChoice(
                    new string[2] { "Fixed team order", "Shuffled team order" },
                    Wire.S(options, "order") == "shuffled" ? 1 : 0
                );
                room.challengers = RoomChoice(
                    new string[2] { "Join order", "Shuffled challengers" },
                    Wire.S(options, "challengers") == "shuffled" ? 1 : 0
                );

                FlowLayoutPanel shuffling = new FlowLayoutPanel();
                shuffling.AutoSize = true;
                shuffling.FlowDirection = FlowDirection.TopDown;
                shuffling.WrapContents = false;

                CheckBox autoTeams = new CheckBox();
                autoTeams.Text = "Shuffle teams between matches";
                autoTeams.Checked = LobbyForm.Flag(options, "auto_teams");
                autoTeams.AutoSize = true;
                room.autoTeams = autoTeams;

                CheckBox autoOrder = new CheckBox();
                autoOrder.Text = "Shuffle team order between matches";
                autoOrder.Checked = LobbyForm.Flag(options, "auto_order");
                autoOrder.AutoSize = true;
                room.autoOrder = autoOrder;

                CheckBox autoQueue = new CheckBox();
                autoQueue.Text = "Shuffle waiting challengers";
                autoQueue.Checked = LobbyForm.Flag(options, "auto_challengers");
                autoQueue.AutoSize = true;
                room.autoQueue = autoQueue;

                shuffling.Controls.AddRange(new Control[3] { room.autoTeams, room.autoOrder, room.autoQueue });

                // labels and fields are parallel arrays paired by row index, so reordering one
                // requires the same change in the other.
                string[] labels = new string[8] {
                    "Room type",
                    "Game",
                    "Access",
                    "Minimum starting players",
                    "Team membership",
                    "Order within each team",
                    "Challenger order",
                    "Automatic shuffling"
                };
                Control[] fields = new Control[8] {
                    room.kind,
                    game,
                    access,
                    minimum,
                    room.teams,
                    room.order,
                    room.challengers,
                    shuffling
                };

                for (int row = 0; row < fields.Length; row++) {
                    // Row 7 holds the three stacked checkboxes, so it gets 90 pixels while every
                    // other row gets 42.
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, row == 7 ? 90 : 42));
                    grid.Controls.Add(TextLabel(labels[row], 10, muted), 0, row);
                    grid.Controls.Add(fields[row], 1, row);
                }

                // room.sync is called once here, after every control is assigned to room, so it
                // sees the preselected kind; KindChanged handles later changes.
                room.sync = room.EnableForKind;
                room.kind.SelectedIndexChanged += room.KindChanged;
                room.sync();

                // The button's action is a completed no-op task; the dialog closes because
                // DialogResult.OK makes ShowDialog return OK.
                Button save = ActionButton(edit ? "Save setup" : "Create room", () => Task.FromResult(0), true);
                save.DialogResult = DialogResult.OK;
                grid.Controls.Add(save, 1, 8);
                dialog.AcceptButton = save;

                // Cancelling or closing the window sends nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }

                // Indices map back to wire strings. For example, kind index 1 with teams index 0
                // gives kind "3v3" and teams "fixed", and challengers index 0 gives "join". The
                // minimum is converted from decimal to int.
                Dictionary<string, object> settings = LobbyForm.D(
                    "kind", room.kind.SelectedIndex == 1 ? "3v3" : "winner_stays",
                    "game", ((GameChoice)game.SelectedItem).ID,
                    "private", access.SelectedIndex == 1,
                    "minimum", (int)minimum.Value,
                    "teams", room.teams.SelectedIndex == 1 ? "shuffled" : "fixed",
                    "order", room.order.SelectedIndex == 1 ? "shuffled" : "fixed",
                    "challengers", room.challengers.SelectedIndex == 1 ? "shuffled" : "join",
                    "auto_teams", room.autoTeams.Checked,
                    "auto_order", room.autoOrder.Checked,
                    "auto_challengers", room.autoQueue.Checked
                );

                // Edits go through RoomAction, while creation applies the state returned by the
                // request directly.
                if (edit) {
                    await RoomAction("sublobby_configure", LobbyForm.D("options", settings));
                } else {
                    ApplyState(await Request("sublobby_create", LobbyForm.D("options", settings)));
                }

                SelectLobbySection("rooms");
            }
        }

        /// <summary>
        /// Yields descendants depth-first, each child before its own children. For example, a panel
        /// holding a button yields the panel, then the button.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control c) {
            foreach (Control child in c.Controls) {
                yield return child;

                foreach (Control nested in LobbyForm.Descendants(child)) {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Once an update has been prompted, each tick only advances the update bar and no further
        /// checks start.
        /// </summary>
        private async void UpdateTimerTick(object sender, EventArgs e) {
            if (updatePrompted) {
                TickUpdateBar();
                return;
            }

            await UpdateWatch();
        }

        private async Task UpdateWatch() {
            // updateChecking stops ticks that arrive during an awaited check from starting a
            // second, overlapping one.
            if (updateChecking || updatePrompted || closing || preparing) {
                return;
            }

            updateChecking = true;

            try {
                try {
                    // The check runs on the thread pool. closing is tested again because the form
                    // may begin closing while the check is awaited.
                    UpdateResult result = await Task.Run(LobbyForm.CheckForUpdate);

                    if (result.Status != "available" || closing) {
                        return;
                    }

                    updatePrompted = true;
                    // Underscores become spaces only in the displayed version; the log keeps the
                    // raw string.
                    updateVersion = result.Version.Replace('_', ' ');
                    Log(
                        "update",
                        LobbyForm.D("version", result.Version)
                    );

                    // The restart button is created on the first prompt and reused afterwards.
                    if (updateNow == null) {
                        updateNow = updateBar.AddAction("Restart now", ButtonKind.Accent);
                        updateNow.Click += UpdateClicked;
                    }

                    // Sets the restart deadline 30 seconds ahead. The one-second interval makes
                    // each later tick take the TickUpdateBar path once per second.
                    updateRestartAt = DateTime.UtcNow.AddSeconds(30.0);
                    updateTimer.Interval = 1000;
                    TickUpdateBar();
                } catch (Exception error) {
                    Log("update", LobbyForm.D("message", error.Message));
                }
            } finally {
                // Clears the guard on every exit, including the early return when no update is
                // available.
                updateChecking = false;
            }
        }
    }
}
