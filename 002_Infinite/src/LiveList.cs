/*
 * An owner-drawn, scrollable list of live matches. Each match is a 64 px card on a 76 px pitch
 * below a 50 px header line. Callers replace the rows with SetMatches and set the public Busy,
 * WatchingRoom and Now fields, which the next paint reads. OnPaint picks a status text or a Watch
 * button for each row and stores that button's rectangle in the match, in content coordinates. The
 * mouse handlers add the scroll offset to the pointer and hit-test against those rectangles, and
 * they raise WatchRequested with the room only when the match is Ready and Busy is false.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;

namespace Infinite
{
    public sealed class LiveList : Control
    {
        /// <summary>
        /// Row data supplied by the caller. Button is filled in by OnPaint.
        /// </summary>
        public sealed class Match
        {
            public string Room = "";
            public string A = "";
            public string B = "";
            public string Game = ""; public string Kind = "";
            public DateTime Started;
            public int Viewers;
            /// <summary>
            /// These flags, together with WatchingRoom, choose what the right side of the row
            /// shows.
            /// </summary>
            public bool Ready, CanWatch, Mine;
            /// <summary>
            /// The Watch button in content coordinates, or empty when the row shows a status text
            /// instead.
            /// </summary>
            internal Rectangle Button;
        }

        private readonly List<Match> matches = new List<Match>();
        public IList<Match> Matches { get { return matches; } }
        /// <summary>
        /// While true, every Watch button is drawn dimmed and ignores clicks.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// The row whose Room equals this shows "Watching". An empty value marks no row.
        /// </summary>
        public string WatchingRoom = "";
        /// <summary>
        /// Every row's elapsed time is Now minus Started, so all rows share one instant.
        /// </summary>
        public DateTime Now = DateTime.UtcNow;
        private int offset;
        private int hover = -1;
        public event Action<string> WatchRequested;

        public readonly SlimScrollBar Bar = new SlimScrollBar { AccessibleName = "Scroll live matches" };

        public LiveList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Theme.Main;
            AccessibleName = "Live matches";
            Controls.Add(Bar); Bar.BackColor = Theme.Main;
            Bar.ValueChanged += delegate { offset = Bar.Value; Invalidate(); };
            Pulse.Watch(this);
        }

        public void SetMatches(IEnumerable<Match> next)
        {
            matches.Clear(); matches.AddRange(next);
            Sync(); Invalidate();
        }

        /// <summary>
        /// 50 px of header, then 76 px per row (a 64 px card plus a 12 px gap). Row 2 starts at
        /// 202.
        /// </summary>
        private int RowTop(int i) { return 50 + i * 76; }

        private void Sync()
        {
            // The content ends 10 px below the last row. Three matches give 50 + 228 + 10 = 288.
            int content = RowTop(matches.Count) + 10;
            // The current value is kept and clamped by the new range. Unlike the chat feed,
            // nothing pins to the end.
            Bar.SetRange(Math.Max(0, content - Height), Math.Max(1, Height), Bar.Value);
            offset = Bar.Value;
        }

        protected override void OnResize(EventArgs e)
        {
            Bar.SetBounds(Width - 10, 0, 10, Height);
            Sync(); base.OnResize(e);
        }

        private static string Clock(TimeSpan t)
        {
            // A start time after Now is shown as 0:00 rather than negative.
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            // Hours appear only from one hour up. 3725 s reads "1:02:05", and 125 s reads "2:05".
            return t.TotalHours >= 1 ? (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00") : (int)t.TotalMinutes + ":" + t.Seconds.ToString("00");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Main);
            int inner = Math.Max(100, Width - 40 - 10);
            // The header line scrolls with the rows.
            Theme.Text(g, "Every match is open to watch, a few seconds behind the players.", Theme.UI(13), new Rectangle(20, 18 - offset, inner, 20), Theme.Muted);

            if (matches.Count == 0)
            {
                // The empty message is centred in the whole control and ignores the scroll.
                Theme.Text(g, "No matches right now. Challenge someone from the player list, or check back soon.",
                    Theme.UI(13), new Rectangle(20, 0, inner, Height), Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                return;
            }

            for (int i = 0; i < matches.Count; i++)
            {
                var m = matches[i];
                var row = new Rectangle(20, RowTop(i) - offset, inner, 64);
                // Rows outside the view are skipped.
                if (row.Bottom < 0 || row.Y > Height) continue;
                Theme.Fill(g, row, 8, i == hover ? Theme.White(Theme.Row, 0.03) : Theme.Row);
                // Live dot
                Theme.Dot(g, row.X + 14, row.Y + 28, 8, Theme.Mix(Theme.Row, Theme.Live, Pulse.Alpha));
                // Names
                var name = Theme.Semibold(14);
                int x = row.X + 36;
                int aw = Theme.Width(m.A, name);
                Theme.Text(g, m.A, name, new Rectangle(x, row.Y + 12, aw + 4, 20), Theme.Ink);
                int vs = Theme.Width(" vs ", Theme.UI(14));
                // "vs" is centred in the width of " vs ", which gives it a space on each side.
                Theme.Text(g, "vs", Theme.UI(14), new Rectangle(x + aw + 4, row.Y + 12, vs, 20), Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                Theme.Text(g, m.B, name, new Rectangle(x + aw + 4 + vs, row.Y + 12, inner / 2, 20), Theme.Ink);
                string kind = m.Kind == "room" ? " · Room" : m.Kind == "invite" ? " · Invite match" : "";
                Theme.Text(g, m.Game + kind + " · " + Clock(Now - m.Started) + " · " + m.Viewers + " watching",
                    Theme.UI(12), new Rectangle(x, row.Y + 34, inner - 200, 18), Theme.Muted);

                // The button is cleared on each draw so a row that switched to a status text loses
                // its clickable area.
                m.Button = Rectangle.Empty;
                // Precedence runs from "Watching", to your own match, to a different game build,
                // and only then to a button.
                if (m.Room == WatchingRoom && WatchingRoom != "")
                    Theme.Text(g, "Watching", Theme.Semibold(13), new Rectangle(row.Right - 120, row.Y, 106, row.Height), Theme.LiveInk, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                else if (m.Mine)
                    Theme.Text(g, "Your match", Theme.UI(13), new Rectangle(row.Right - 140, row.Y, 126, row.Height), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                else if (!m.CanWatch)
                    Theme.Text(g, "Different game build", Theme.UI(13), new Rectangle(row.Right - 200, row.Y, 186, row.Height), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                else
                {
                    // A row that is not yet Ready shows "Starting…" on a dimmed, unclickable
                    // button.
                    string label = m.Ready ? "Watch" : "Starting…";
                    // The button is the label width plus 34 px of padding, placed 14 px from the
                    // row's right edge.
                    int bw = Theme.Width(label, Theme.Semibold(13)) + 34;
                    var button = new Rectangle(row.Right - bw - 14, row.Y + 16, bw, 32);
                    bool enabled = m.Ready && !Busy;
                    Theme.Fill(g, button, 6, Theme.Mix(Theme.Row, Theme.Live, i == hover && enabled ? 0.24 : 0.14));
                    Theme.Stroke(g, button, 6, Theme.Mix(Theme.Row, Theme.Live, enabled ? 0.45 : 0.2));
                    Theme.Text(g, label, Theme.Semibold(13), button, enabled ? Theme.LiveSoft : Theme.Mix(Theme.Row, Theme.LiveSoft, 0.5), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    // The button is shifted into content coordinates so it still matches after
                    // scrolling.
                    button.Offset(0, offset);
                    m.Button = button;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The row rectangle is rebuilt in view coordinates for each match, and IndexOf
            // supplies its position. The hover area spans the full control width.
            int h = matches.FindIndex(m => new Rectangle(20, RowTop(matches.IndexOf(m)) - offset, Width, 64).Contains(e.Location));
            if (h != hover) { hover = h; Invalidate(); }
            var p = new Point(e.X, e.Y + offset);
            // The hand cursor appears only over a button that would accept a click.
            Cursor = matches.Any(m => m.Button.Contains(p) && m.Ready && !Busy) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Hover is cleared when the pointer leaves, so no row stays highlighted.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            var p = new Point(e.X, e.Y + offset);
            // The first stored button under the pointer is found. The same Ready and Busy tests as
            // the cursor decide whether it fires.
            var hit = matches.FirstOrDefault(x => x.Button.Contains(p));
            if (hit != null && hit.Ready && !Busy && WatchRequested != null) WatchRequested(hit.Room);
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch of 120 scrolls exactly one row of 76 px; a smaller delta scrolls its
            // share.
            Bar.Value -= e.Delta * 76 / 120;
            base.OnMouseWheel(e);
        }
    }
}
