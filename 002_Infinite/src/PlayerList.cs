/*
 * Draws player dictionaries as a scrolling list in fixed sections, each picked by GroupOf from the
 * player's status. SetPlayers rebuilds the layout into lines, with positions in unscrolled content
 * pixels. The paint, hit-test and key handlers all read that layout and subtract offset, which the
 * scroll bar keeps at Bar.Value times Unit. The hover and selected fields index lines, not
 * players, so each rebuild invalidates them. Clicks and keys raise MenuRequested for a row, and a
 * click on a live match's badge raises WatchRequested instead.
 */
namespace Infinite;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dict = System.Collections.Generic.Dictionary<string, object>;

/// <summary>
/// A scrollable player roster with section headers. It only knows how to show
/// rows and tell you which one was chosen.
/// </summary>
public sealed class PlayerList : Control
{
    /// <summary>
    /// Scroll step in pixels: Bar.Value counts these units, so offset is Bar.Value * 19, and a 38
    /// px row is exactly two steps.
    /// </summary>
    const int Unit = 19;
    const int RowHeight = 38;
    const int HeaderHeight = 31;

    /// <summary>Which section a player belongs to.</summary>
    public static string GroupOf(Dict p)
    {
        // Any status not listed, including an empty one, lands in "away", so every player gets a
        // section.
        switch (Wire.S(p, "status"))
        {
            case "Looking": return "looking";
            case "Playing": case "Connecting": return "playing";
            case "In room": return "rooms";
            case "Available": case "Spectating": return "online";
            default: return "away";
        }
    }
    /// <summary>
    /// Array order sets the order of sections on screen and in players; the first string is the key
    /// GroupOf returns, the second the heading text.
    /// </summary>
    public static readonly string[][] Groups =
    {
        new[] { "looking", "LOOKING TO PLAY" },
        new[] { "playing", "PLAYING" },
        new[] { "rooms",   "IN ROOMS" },
        new[] { "online",  "ONLINE" },
        new[] { "away",    "AWAY" },
    };

    static Color GroupColour(string g)
    {
        switch (g)
        {
            case "looking": return Theme.Accent;
            case "playing": return Theme.LiveInk;
            case "rooms":   return Theme.Ok;
            case "online":  return Theme.Title;
            default:        return Theme.Group;
        }
    }

    public event Action<Dict, Point> MenuRequested;
    public event Action<Dict> WatchRequested;

    /// <summary>
    /// Player rows in display order (section, then name) after SetPlayers, not the caller's order;
    /// SelectedIndex and Select use this order.
    /// </summary>
    Dict[] players = new Dict[0];
    readonly List<Line> lines = new List<Line>();
    public readonly SlimScrollBar Bar = new SlimScrollBar { AccessibleName = "Scroll players" };

    /// <summary>
    /// One laid-out entry, either a section heading or a player row; Y is measured from the top of
    /// the content before scrolling.
    /// </summary>
    sealed class Line
    {
        public Dict Player;            // null for a heading
        public string Group;
        public int Count;
        public int Y, H;
    }

    /// <summary>
    /// Both callbacks take a player's "id"; a negative ping reads as not yet measured, and the age
    /// is treated as seconds, since the tooltip divides it by 60 for minutes.
    /// </summary>
    public Func<string, double> Ping = _ => -1;
    public Func<string, double> PingAge = _ => -1;
    public string WatchingRoom = "";
    public bool CanWatch = true;
    public string Empty = "No one else is online yet.";
    /// <summary>
    /// hover and selected are indexes into lines, with -1 for none; offset is the scroll distance
    /// in pixels.
    /// </summary>
    int offset, hover = -1, selected = -1;
    bool hoverWatch;
    /// <summary>
    /// Leaves the 10 px strip on the right for the scroll bar, but never less than 40 px.
    /// </summary>
    int ContentWidth { get { return Math.Max(40, Width - 10); } }
    readonly ToolTip tip = new ToolTip();
    string tipText = "";

    public PlayerList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        BackColor = Theme.Side;
        AccessibleName = "Players";
        AccessibleRole = AccessibleRole.List;
        Bar.BackColor = Theme.Side;
        Controls.Add(Bar);
        // Keeps the pixel offset in step with the bar whenever it moves, however it was moved.
        Bar.ValueChanged += delegate { offset = Bar.Value * Unit; Invalidate(); };
    }

    public int Count { get { return players.Length; } }
    public Dict[] Players { get { return players; } }

    public Dict Selected
    {
        // Gives null when nothing is selected or the index is stale.
        get { return selected < 0 || selected >= lines.Count ? null : lines[selected].Player; }
    }
    public int SelectedIndex
    {
        // Maps the selected line back to its place in players, the section-sorted order.
        get { var p = Selected; return p == null ? -1 : Array.IndexOf(players, p); }
    }
    public string StatusAt(int index)
    {
        var p = players[index];
        // An empty status is shown as "Offline".
        return Wire.S(p, "status") == "" ? "Offline" : Wire.S(p, "status");
    }
    public void Select(int index)
    {
        // An out-of-range index clears the selection, and EnsureVisible then does nothing for -1.
        var p = index >= 0 && index < players.Length ? players[index] : null;
        selected = p == null ? -1 : lines.FindIndex(l => l.Player == p);
        EnsureVisible(selected);
        Invalidate();
    }
    public void ClearSelection() { selected = -1; Invalidate(); }
    public void SelectPlayer(string profile)
    {
        // Unlike Select, this does not scroll; an unknown profile clears the selection.
        selected = lines.FindIndex(l => l.Player != null && Wire.S(l.Player, "profile_id") == profile);
        Invalidate();
    }
    public Rectangle RowBounds(Dict p)
    {
        var line = lines.FirstOrDefault(x => x.Player == p);
        // Returns the row in control coordinates, or Rectangle.Empty when the player is not
        // listed.
        return line == null ? Rectangle.Empty : new Rectangle(0, line.Y - offset, ContentWidth, line.H);
    }

    public void SetPlayers(IEnumerable<Dict> rows)
    {
        // Remembers the selection by profile_id, because the old Line objects are thrown away and
        // rebuilt below.
        string keep = Selected == null ? "" : Wire.S(Selected, "profile_id");
        var rowsArr = rows.ToArray();
        lines.Clear();
        var ordered = new List<Dict>();
        // Layout starts 4 px down; each non-empty section adds a 31 px heading, 38 px per player
        // and a 4 px gap. With two "looking" and one "playing", the headings sit at 4 and 115, the
        // rows at 35, 73 and 146, and y ends at 188.
        int y = 4;
        foreach (var g in Groups)
        {
            // Sorts by name without regard to case; OrderBy is stable, so equal names keep their
            // input order.
            Dict[] inGroup = rowsArr.Where(p => GroupOf(p) == g[0])
                .OrderBy(p => Wire.S(p, "name"), StringComparer.OrdinalIgnoreCase).ToArray();
            if (inGroup.Length == 0) continue;
            lines.Add(new Line { Group = g[0], Count = inGroup.Length, Y = y, H = HeaderHeight });
            y += HeaderHeight;
            foreach (var p in inGroup)
            {
                lines.Add(new Line { Player = p, Group = g[0], Y = y, H = RowHeight });
                ordered.Add(p);
                y += RowHeight;
            }
            y += 4;
        }
        players = ordered.ToArray();
        // Restores the selection if the same profile is still present, otherwise clears it.
        selected = keep == "" ? -1 : lines.FindIndex(l => l.Player != null && Wire.S(l.Player, "profile_id") == keep);
        // Hover indexes the old lines, so it is dropped until the mouse moves again.
        hover = -1;
        Sync(y);
        Invalidate();
    }

    void Sync(int height)
    {
        // vis is the number of whole units that fit, at least one, and max is the content height
        // rounded up to units. For 188 px of content in a 100 px view, vis is 5, max is 10, and 5
        // is passed as the first argument.
        int vis = Math.Max(1, ClientSize.Height / Unit);
        int max = (height + Unit - 1) / Unit;
        Bar.SetRange(Math.Max(0, max - vis), vis, Bar.Value);
        offset = Bar.Value * Unit;
    }
    protected override void OnResize(EventArgs e)
    {
        Bar.SetBounds(Width - 10, 0, 10, Height);
        // Recomputes the content height as the last line's bottom plus the 4 px gap, the same
        // value SetPlayers passes to Sync.
        int total = lines.Count == 0 ? 0 : lines[lines.Count - 1].Y + lines[lines.Count - 1].H + 4;
        Sync(total);
        base.OnResize(e);
    }

    void EnsureVisible(int index)
    {
        if (index < 0) return;
        var l = lines[index];
        // A line cut off at the top scrolls to the unit at or above its top. One cut off at the
        // bottom rounds up so its bottom fits. With Y 146, H 38 and a Height of 100, the bar goes
        // to (84 + 18) / 19 = 5, so the offset is 95.
        if (l.Y - offset < 0) Bar.Value = l.Y / Unit;
        else if (l.Y + l.H - offset > Height) Bar.Value = (l.Y + l.H - Height + Unit - 1) / Unit;
    }

    Rectangle WatchBox(Line l)
    {
        // Sized to the "● Watch" label plus 18 px, right-aligned 4 px inside the content, and 24
        // px tall so it sits centred in a 38 px row.
        int w = Theme.Width("● Watch", Theme.UI(11, FontStyle.Bold)) + 18;
        return new Rectangle(ContentWidth - w - 4, l.Y - offset + 7, w, 24);
    }
    bool Playing(Dict p) { return Wire.S(p, "watch_room") != ""; }
    /// <summary>
    /// A player with a watch_room but no "watch_ready" key counts as ready.
    /// </summary>
    bool Ready(Dict p) { return Wire.S(p, "watch_room") != "" && (!p.ContainsKey("watch_ready") || Convert.ToBoolean(p["watch_ready"])); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Side);
        if (lines.Count == 0)
        {
            Theme.Text(g, Empty, Theme.UI(13), new Rectangle(8, 20, ContentWidth - 16, 40), Theme.Faint,
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            return;
        }
        foreach (var l in lines)
        {
            int yy = l.Y - offset;
            // Skips lines wholly above or below the visible area.
            if (yy + l.H < 0 || yy > Height) continue;
            if (l.Player == null)
            {
                // Heading: label, count.
                int x = Theme.Spaced(g, Groups.First(x2 => x2[0] == l.Group)[1], Theme.UI(11, FontStyle.Bold),
                    8, yy + 10, 15, GroupColour(l.Group), 0.08f);
                Theme.Text(g, l.Count.ToString(), Theme.UI(11, FontStyle.Bold),
                    new Rectangle(x + 2, yy + 10, 40, 15), Theme.Group,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                continue;
            }
            var p = l.Player;
            // Needs the line index because selected and hover are compared against indexes into
            // lines.
            int idx = lines.IndexOf(l);
            var row = new Rectangle(0, yy, ContentWidth, l.H);
            bool away = l.Group == "away";
            var fill = Theme.Side;
            // Selection colour wins over hover when both apply to the same row.
            if (idx == selected) fill = Theme.Mix(Theme.Side, Theme.Accent, 0.10);
            else if (idx == hover) fill = Theme.White(Theme.Side, 0.045);
            if (fill != Theme.Side) Theme.Fill(g, row, 6, fill);

            Theme.Avatar(g, new Rectangle(6, yy + 5, 28, 28), Wire.S(p, "name"), 8, Theme.UI(12, FontStyle.Bold),
                null, away ? 0.5 : 1, Wire.S(p, "avatar"));

            // Name
            bool canWatch = Playing(p);
            // The name stops before the watch badge, or otherwise leaves 36 px for the ping bars
            // drawn at ContentWidth - 28.
            int name_right = canWatch ? WatchBox(l).X - 6 : ContentWidth - 36;
            string region = Theme.RegionCode(Wire.S(p, "region"));
            int region_width = region == "" ? 0 : Theme.Width(region, Theme.UI(11)) + 8;
            // The name box gives up the region's width plus 4 px, but keeps at least 10 px.
            Theme.Text(g, Wire.S(p, "name"), Theme.UI(14), new Rectangle(44, yy, Math.Max(10, name_right - 44 - region_width - 4), l.H),
                away ? Theme.Faint : Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (region != "")
                Theme.Text(g, region, Theme.UI(11), new Rectangle(name_right - region_width, yy + 1, region_width, l.H), Theme.Faint,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            if (Flag(p, "favourite"))
                Theme.Text(g, "★", Theme.Symbol(10), new Rectangle(34, yy + 2, 10, 12), Theme.Ok, TextFormatFlags.NoPadding);

            if (canWatch)
            {
                Rectangle w = WatchBox(l);
                // The match already being watched shows a WATCHING label instead of a button; an
                // empty WatchingRoom never matches.
                if (Wire.S(p, "watch_room") == WatchingRoom && WatchingRoom != "")
                {
                    Theme.Spaced(g, "WATCHING", Theme.UI(11, FontStyle.Bold),
                        w.Right - Theme.SpacedWidth("WATCHING", Theme.UI(11, FontStyle.Bold), 0) - 4, yy, l.H, Theme.LiveInk, 0);
                }
                else
                {
                    // Brightness follows ready and CanWatch, but the label follows Ready alone, so
                    // "● Watch" can be drawn dimmed when watching is not allowed.
                    bool ready = Ready(p) && CanWatch;
                    Theme.Fill(g, w, 5, Theme.Mix(fill, Theme.Live, idx == hover && hoverWatch && ready ? 0.24 : 0.14));
                    Theme.Stroke(g, w, 5, Theme.Mix(fill, Theme.Live, ready ? 0.4 : 0.2), 1, System.Drawing.Drawing2D.DashStyle.Solid);
                    Theme.Text(g, Ready(p) ? "● Watch" : "Starting…", Theme.UI(11, FontStyle.Bold),
                        w,                         ready ? Theme.LiveSoft : Theme.Mix(fill, Theme.LiveSoft, 0.5), TextFormatFlags.EndEllipsis |
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
            else
            {
                // Connection quality, only worth showing when someone is worth inviting.
                double ms = Ping(Wire.S(p, "id"));
                double age = PingAge(Wire.S(p, "id"));
                // An age over 60 is passed as a flag so the bars can show a stale measurement.
                Theme.PingBars(g, ContentWidth - 28, yy + l.H / 2 + 6, Theme.PingLevel(ms), age > 60, fill);
            }
        }
        // The focus outline appears only when the control has focus and keyboard cues are on.
        if (Focused && ShowFocusCues && selected >= 0)
        {
            var l = lines[selected];
            Theme.Stroke(g, new RectangleF(0, l.Y - offset, ContentWidth, l.H), 6,
                Theme.Accent, 1.2f, System.Drawing.Drawing2D.DashStyle.Solid);
        }
    }

    static bool Flag(Dict p, string k) { return p != null && p.ContainsKey(k) && Convert.ToBoolean(p[k]); }

    /// <summary>
    /// Turns a control point into a player line index; points in the scroll-bar strip or on
    /// headings give -1.
    /// </summary>
    int At(Point pt)
    {
        if (pt.X >= ContentWidth) return -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.Player == null) continue;
            int yy = pt.Y + offset;
            if (yy >= l.Y && yy < l.Y + l.H) return i;
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int idx = At(e.Location);
        bool watch = idx >= 0 && Playing(lines[idx].Player) && WatchBox(lines[idx]).Contains(e.Location);
        // Repaints and changes the cursor only when the hovered row or badge state changes, not on
        // every move.
        if (idx != hover || watch != hoverWatch) { hover = idx; hoverWatch = watch; Invalidate(); Cursor = idx >= 0 ? Cursors.Hand : Cursors.Default; }
        string text = "";
        if (idx >= 0)
        {
            var p = lines[idx].Player;
            if (watch) text = Ready(p) ? "Watch this match" : "The match is starting; Watch opens in a few seconds";
            else if (!Playing(p))
            {
                double ms = Ping(Wire.S(p, "id"));
                double age = PingAge(Wire.S(p, "id"));
                // For example, ms 42.4 with an age of 150 gives "42 ms · measured 2 min ago".
                text = ms < 0 ? "Measuring ping" : Math.Round(ms) + " ms" + (age > 60 ? " · measured " + (int)(age / 60) + " min ago" : "");
            }
        }
        if (text != tipText)
        {
            tipText = text;
            // The tip is reshown only when its text changes, so it stays put while the mouse moves
            // within one state.
            if (text == "") tip.Hide(this); else tip.Show(text, this, e.X + 14, e.Y + 18, 4000);
        }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1;
        hoverWatch = false;
        tipText = "";
        tip.Hide(this);
        Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes focus first so arrow keys work after a click.
        Focus();
        int idx = At(e.Location);
        if (idx < 0) { base.OnMouseDown(e); return; }
        var l = lines[idx];
        if (e.Button == MouseButtons.Left && Playing(l.Player))
        {
            // A click on the badge watches the match instead of opening the menu.
            if (WatchBox(l).Contains(e.Location))
            {
                // A badge click on a match that is not ready, not allowed, or already being
                // watched does nothing, and it neither selects the row nor opens the menu.
                if (Ready(l.Player) && CanWatch && Wire.S(l.Player, "watch_room") != WatchingRoom)
                    if (WatchRequested != null) WatchRequested(l.Player);
                base.OnMouseDown(e);
                return;
            }
        }
        // A left or right click selects the row and opens the menu; any other button only selects
        // it.
        selected = idx; Invalidate();
        if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) Open(l, new Point(e.X, e.Y));
        base.OnMouseDown(e);
    }
    void Open(Line l, Point at) { if (MenuRequested != null) MenuRequested(l.Player, at); }

    public void OpenSelected()
    {
        if (selected < 0) return;
        var l = lines[selected];
        EnsureVisible(selected);
        // Anchors the keyboard-opened menu near the row's right edge, at its vertical centre.
        Open(l, new Point(ContentWidth - 20, l.Y - offset + l.H / 2));
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each 120-unit notch scrolls 3 units, 57 px; a smaller delta scrolls its share.
        Bar.Value -= e.Delta * 3 / 120;
        base.OnMouseWheel(e);
    }
    protected override bool IsInputKey(Keys key)
    {
        // Claims these keys so they reach OnKeyDown instead of moving focus to another control.
        return key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End
            || key == Keys.Apps ? true : base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Lists the line indexes of player rows only, so keys skip headings. With nothing
        // selected, at is -1, and both Down and Up go to the first row.
        var rows = lines.Select((l, i) => new { l, i }).Where(x => x.l.Player != null).Select(x => x.i).ToList();
        int at = rows.IndexOf(selected);
        if (e.KeyCode == Keys.Down && rows.Count > 0) { selected = rows[Math.Min(rows.Count - 1, at + 1)]; EnsureVisible(selected); Invalidate(); e.Handled = true; }
        if (e.KeyCode == Keys.Up && rows.Count > 0) { selected = rows[Math.Max(0, at < 0 ? 0 : at - 1)]; EnsureVisible(selected); Invalidate(); e.Handled = true; }
        if (e.KeyCode == Keys.Home && rows.Count > 0) { selected = rows[0]; EnsureVisible(selected); Invalidate(); }
        if (e.KeyCode == Keys.End && rows.Count > 0) { selected = rows[rows.Count - 1]; EnsureVisible(selected); Invalidate(); }
        // Return, the menu key and Shift+F10 open the menu for the selection; nothing happens when
        // no row is selected.
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift)) { OpenSelected(); e.Handled = true; }
        base.OnKeyDown(e);
    }
    /// <summary>
    /// Repaints so the focus outline appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}
