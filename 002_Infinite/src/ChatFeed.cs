/*
 * An owner-drawn, scrollable Windows Forms control. It lays out three kinds of feed item: chat
 * messages with an avatar, name and time; one-line system lines with an optional Watch link; and
 * patch-note cards. It turns clicks on these items into events. SetItems replaces the list.
 * Measure gives each item its Y and H once per width, and Sync passes the total height to the
 * SlimScrollBar, whose value becomes the shared scroll offset. OnPaint draws only the visible
 * items and stores their Link and Who hit rectangles in content coordinates, so the mouse handlers
 * add the offset to the pointer before hit-testing against the last paint.
 */
using System;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace Infinite
{
    // One feed of chat: people's messages, short lines with a Watch link for a
    // live match, and patch notes. This just measures, wraps and styles.
    public sealed class ChatFeed : Control
    {
        /// <summary>
        /// Items returns this live list. Changes made through it do not reset laidWidth, so
        /// positions stay as last measured until SetItems or a resize.
        /// </summary>
        private readonly List<FeedItem> items = new List<FeedItem>();
        public IList<FeedItem> Items { get { return items; } }
        /// <summary>
        /// laidWidth is the width the layout was last measured at, and -1 forces a new measure.
        /// height is the total content height, offset is the scroll position in pixels, and
        /// selected is the clicked item index, or -1 for none.
        /// </summary>
        private int laidWidth = -1, height, offset, selected = -1;
        /// <summary>
        /// True while the view is at the bottom. It starts true so the first items arrive scrolled
        /// to the latest.
        /// </summary>
        private bool stick = true;
        public readonly SlimScrollBar Bar = new SlimScrollBar { AccessibleName = "Scroll chat" };
        public event Action<string> WatchRequested;
        public event Action LinkRequested;
        public event Action<string, Point> NameClicked;

        public override string Text
        {
            // Only messages are joined, one per line as "name   text". The setter ignores its
            // value, so this text always reflects the feed. The context menu copies it.
            get { return string.Join(Environment.NewLine, items.Where(i => i.Kind == FeedItem.Message).Select(Plain)); }
            set { }
        }

        private static void Copy(string text)
        {
            // Setting the clipboard throws ExternalException when it cannot be opened, for example
            // while another process holds it. The copy then just beeps.
            try { Clipboard.SetText(text); } catch (ExternalException) { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        /// Messages get their author name and three spaces in front. System lines and patch notes
        /// use their text alone.
        /// </summary>
        private static string Plain(FeedItem i) { return i.Kind == FeedItem.Message ? i.Name + "   " + i.Text : i.Text; }

        public ChatFeed()
        {
            // Selectable lets the control take focus for key handling, and double buffering avoids
            // flicker while scrolling.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Theme.Main;
            AccessibleName = "Lobby chat";
            AccessibleRole = AccessibleRole.List;
            Bar.BackColor = Theme.Main;
            Controls.Add(Bar);
            // Four pixels of slack still count as the bottom. With Maximum 500, a value of 497
            // keeps stick true, but 495 clears it.
            Bar.ValueChanged += delegate { offset = Bar.Value; stick = offset >= Bar.Maximum - 4; Invalidate(); };
            var menu = new ContextMenuStrip();
            // The bounds check matters because selected is -1 after a click between items or after
            // SetItems.
            menu.Items.Add("Copy message", null, delegate { if (selected >= 0 && selected < items.Count) Copy(Plain(items[selected])); });
            menu.Items.Add("Copy recent chat", null, delegate { if (Text != "") Copy(Text); });
            ContextMenuStrip = menu;
        }

        // Replaces the feed with the given items; the view only follows to the
        // end if it was already there.
        public void SetItems(IEnumerable<FeedItem> next)
        {
            // stick is captured first because Measure calls Sync, which may move the bar and fire
            // ValueChanged, and that recomputes stick before the pin could be applied.
            bool pin = stick;
            items.Clear();
            items.AddRange(next);
            // This forces Measure past its same-width early return, since the new items have no
            // positions yet.
            laidWidth = -1;
            // Old indexes point into the replaced list, so the selection is dropped.
            selected = -1;
            Measure();
            if (pin) Bar.Value = Bar.Maximum;
            Invalidate();
        }

        /// <summary>
        /// The usable width is Width minus 20 px on the left, 20 px on the right and the 10 px bar,
        /// never below 80. Width 400 gives 350.
        /// </summary>
        private int Inner { get { return Math.Max(80, Width - 40 - 10); } }

        private void Measure()
        {
            // Layout is redone only when the width changed or laidWidth was reset to -1, so
            // calling this from OnPaint costs nothing otherwise.
            if (laidWidth == Width) return;
            laidWidth = Width;
            // 18 px of top padding above the first item.
            int y = 18;
            int inner = Inner;
            foreach (var i in items)
            {
                if (i.Kind == FeedItem.Welcome)
                {
                    // Patch notes: the update title on top, the notes
                    // themselves wrapping beneath.
                    i.TextHeight = TextRenderer.MeasureText(i.Text, Theme.UI(13), new Size(inner - 28, 4000), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
                    // The card is 30 px of title row above the wrapped notes plus 10 px below. The
                    // notes wrap at inner - 28, leaving 14 px of padding on each side as painted.
                    i.H = 30 + i.TextHeight + 10;
                }
                else if (i.Kind == FeedItem.System) i.H = 20;
                else
                {
                    // Message text wraps at inner - 48, the same width OnPaint uses from x 68.
                    i.TextHeight = TextRenderer.MeasureText(i.Text, Theme.UI(14), new Size(inner - 48, 4000), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
                    // The 20 px name line sits above the text, and the height is at least 36 so
                    // the avatar fits. TextHeight 10 gives 36, and TextHeight 40 gives 60.
                    i.H = Math.Max(36, 20 + i.TextHeight);
                }
                i.Y = y;
                // A 14 px gap separates items, and At splits it evenly between neighbours.
                y += i.H + 14;
            }
            height = y;
            Sync();
        }

        private void Sync()
        {
            // The scroll range is the overflow, or 0 when everything fits. A content height of 900
            // in a 300 px view gives 600.
            int max = Math.Max(0, height - Height);
            // The page size is the view height, and the old offset is clamped into the new range.
            Bar.SetRange(max, Math.Max(1, Height), Math.Min(offset, max));
            // The offset is read back from the bar after SetRange, so both agree.
            offset = Bar.Value;
        }

        protected override void OnResize(EventArgs e)
        {
            // The scrollbar occupies the rightmost 10 px at full height.
            Bar.SetBounds(Width - 10, 0, 10, Height);
            laidWidth = -1;
            bool pin = stick;
            Measure(); Sync();
            // A resize rewraps the text and keeps the view on the newest item if it was already at
            // the bottom.
            if (pin) Bar.Value = Bar.Maximum;
            base.OnResize(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // This re-measures when the width changed without a fresh layout. It is a no-op
            // otherwise.
            Measure();
            var g = e.Graphics;
            g.Clear(Theme.Main);
            var f = Theme.UI(14);
            int inner = Inner;
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                // The item's content position is converted to view coordinates.
                int y = it.Y - offset;
                // Items fully above or below the view are skipped.
                if (y + it.H < 0 || y > Height) continue;
                // The selection highlight extends 4 px around the item. Patch-note cards are never
                // highlighted.
                if (k == selected && it.Kind != FeedItem.Welcome) Theme.Fill(g, new Rectangle(14, y - 4, inner + 12, it.H + 8), 6, Theme.White(Theme.Main, 0.035));
                if (it.Kind == FeedItem.Welcome)
                {
                    var r = new Rectangle(20, y, inner, it.H);
                    var wash = Theme.Mix(Theme.Main, Theme.Accent, 0.06);
                    Theme.Fill(g, r, 8, wash);
                    using (var bar = new SolidBrush(Theme.Accent)) g.FillRectangle(bar, r.X, r.Y + 1, 3, r.Height - 2);
                    var semi = Theme.Semibold(13);
                    Theme.Text(g, it.Title, semi, new Rectangle(r.X + 14, r.Y + 12, inner - 28, 20), Theme.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    Theme.Text(g, it.Text, Theme.UI(13), new Rectangle(r.X + 14, r.Y + 30, inner - 28, it.TextHeight + 4), Theme.Ink2, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    // A non-empty Room on a patch-note item is what turns on its "Patch notes"
                    // link.
                    string label = it.Room == "" ? "" : "Patch notes";
                    if (label != "")
                    {
                        int w = Theme.Width(label, semi) + 4;
                        // The link is right-aligned on the card's title row.
                        it.Link = new Rectangle(r.Right - w - 14, r.Y + 11, w, 20);
                        Theme.Text(g, label, semi, it.Link, Theme.Accent, TextFormatFlags.NoPadding);
                        // The offset is added back so Link stays in content coordinates and still
                        // matches after scrolling.
                        it.Link.Offset(0, offset);
                    }
                    continue;
                }
                if (it.Kind == FeedItem.System)
                {
                    Theme.Dot(g, 48, y + 7, 6, Theme.Live);
                    // The text is capped at inner - 100 so the Watch link after it stays inside
                    // the row.
                    int tw = Math.Min(Theme.Width(it.Text, Theme.UI(13)) + 4, inner - 100);
                    Theme.Text(g, it.Text, Theme.UI(13), new Rectangle(60, y, tw, 20), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    if (it.Room != "")
                    {
                        int w = Theme.Width("Watch", Theme.Semibold(13)) + 4;
                        // Watch is placed 6 px after the measured text.
                        it.Link = new Rectangle(60 + tw + 6, y, w, 20);
                        Theme.Text(g, "Watch", Theme.Semibold(13), it.Link, Theme.LiveInk, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        it.Link.Offset(0, offset);
                    }
                    else it.Link = Rectangle.Empty;
                    continue;
                }
                // Own messages get the Self colour on their avatar.
                Theme.Avatar(g, new Rectangle(20, y, 36, 36), it.Name, 10, Theme.UI(14, FontStyle.Bold), it.Me ? Theme.Self : (Color?)null, 1, it.Avatar);
                var nf = Theme.Semibold(14);
                // The name is capped at inner - 120 so the 60 px time slot still fits after it.
                int nw = Math.Min(Theme.Width(it.Name, nf) + 4, inner - 120);
                var nameRect = new Rectangle(68, y, nw, 20);
                Theme.Text(g, it.Name, nf, nameRect, it.Me ? Theme.Accent : Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Who is built from it.Y, already in content coordinates. It covers the avatar's
                // top and the name across the 20 px name row.
                it.Who = new Rectangle(20, it.Y, 48 + nw, 20);
                // DateTime.MinValue means no time is shown. Other times are shown in local HH:mm.
                Theme.Text(g, it.Time == DateTime.MinValue ? "" : it.Time.ToLocalTime().ToString("HH:mm"), Theme.UI(11), new Rectangle(68 + nw + 4, y + 2, 60, 18), Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Theme.Text(g, it.Text, f, new Rectangle(68, y + 20, inner - 48, it.TextHeight + 2), Theme.Chat, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }
            // A placeholder is shown only when the feed is empty.
            if (items.Count == 0) Theme.Text(g, "Say hello to the lobby.", Theme.UI(13), new Rectangle(20, 18, inner, 20), Theme.Faint, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// The view point is mapped to an item index, or -1. Each item's band reaches 7 px above
        /// and below, so the 14 px gaps split between neighbours. An item at Y 18 with H 36 covers
        /// 11 to 61, and the next item at 68 starts at 61.
        /// </summary>
        private int At(Point p)
        {
            int y = p.Y + offset;
            return items.FindIndex(i => y >= i.Y - 7 && y < i.Y + i.H + 7);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = At(e.Location);
            var page = new Point(e.X, e.Y + offset);
            // The hand cursor shows over any link, or over another person's name or avatar. Your
            // own name is not clickable.
            bool over = h >= 0 && (items[h].Link.Contains(page) || (items[h].Kind == FeedItem.Message && !items[h].Me && items[h].Who.Contains(page)));
            Cursor = over ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken so Ctrl+C and the scroll keys reach this control after a click.
            Focus();
            int h = At(e.Location);
            // Any button selects the item, including right, so the context menu's "Copy message"
            // acts on the row under the pointer.
            selected = h;
            Invalidate();
            var page = new Point(e.X, e.Y + offset);
            if (h >= 0 && e.Button == MouseButtons.Left)
            {
                var it = items[h];
                if (it.Link.Contains(page))
                {
                    // A system line's link asks to watch its room. A patch-note link raises
                    // LinkRequested with no argument.
                    if (it.Kind == FeedItem.System) { if (WatchRequested != null) WatchRequested(it.Room); }
                    else if (LinkRequested != null) LinkRequested();
                }
                else if (it.Kind == FeedItem.Message && !it.Me && it.Who.Contains(page) && NameClicked != null) NameClicked(it.Name, e.Location);
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// One 120-unit wheel notch scrolls 60 px.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { Bar.Value -= e.Delta * 60 / 120; base.OnMouseWheel(e); }

        /// <summary>
        /// These keys are claimed so they scroll the feed instead of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys key) { return key == Keys.Prior || key == Keys.Next || key == Keys.Home || key == Keys.End || key == Keys.Up || key == Keys.Down || base.IsInputKey(key); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C && selected >= 0 && selected < items.Count) { Copy(Plain(items[selected])); e.Handled = true; }
            if (e.KeyCode == Keys.End) Bar.Value = Bar.Maximum;
            if (e.KeyCode == Keys.Home) Bar.Value = 0;
            // Page Up and Page Down move by one view height.
            if (e.KeyCode == Keys.Prior) Bar.Value -= Height;
            if (e.KeyCode == Keys.Next) Bar.Value += Height;
            if (e.KeyCode == Keys.Up) Bar.Value -= 40;
            if (e.KeyCode == Keys.Down) Bar.Value += 40;
            base.OnKeyDown(e);
        }
    }
}
