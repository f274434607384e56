/*
 * Two overlay controls drawn with the shared Theme helpers. MenuPanel lays out its rows once in
 * Finish, then paints them and hit-tests against those boxes, tracking a mouse row and a keyboard
 * row that meet in Activate. ModalLayer snapshots its owner form, paints that picture dimmed
 * behind a centred card of ordinary controls, and on Close detaches itself, fires Dismissed and
 * disposes. Items must all be added before Finish, and Owner set before the mouse moves, since the
 * mouse handlers reach through Owner without checking it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Infinite {

// a menu of painted rows, shown in a Popup for the avatar, player, filter and other menus: it is keyboard-navigable and esc closes it.
public sealed class MenuPanel : Control {
    public Popup Owner;
    public readonly List<MenuItem> Items = new List<MenuItem>();
    /// <summary>
    /// One box per item, in the same order as Items; only Finish fills it, and OnPaint reads
    /// boxes[i] for every item.
    /// </summary>
    readonly List<Rectangle> boxes = new List<Rectangle>();
    /// <summary>
    /// hover follows the mouse and focus follows the arrow keys; -1 means no row.
    /// </summary>
    int hover = -1, focus = -1;
    readonly ToolTip tip = new ToolTip();

    public MenuPanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        BackColor = Theme.Panel;
        AccessibleRole = AccessibleRole.MenuPopup;
    }

    /// <summary>
    /// Read only by Finish, so set it before Finish is called.
    /// </summary>
    public int MenuWidth = 236;

    protected override void Dispose(bool disposing) {
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }

    public MenuItem Add(string text, Action run, bool enabled = true) {
        var it = new MenuItem { Text = text, Run = run, Enabled = enabled };
        Items.Add(it);
        return it;
    }

    public void AddSeparator() {
        Items.Add(new MenuItem { Separator = true, Enabled = false });
    }

    /// <summary>
    /// Rows stack from y = 10 in steps of 30, 24 for a heading, 11 for a separator and 46 for a big
    /// row, whose box is only 40 tall and leaves a 6 px gap. For a normal, separator and big row, y
    /// runs 10, 40, 51, 97, giving a height of 105. Focus starts on the first enabled item, or -1
    /// if there is none.
    /// </summary>
    public void Finish() {
        boxes.Clear();
        int y = 10, h = 0;
        foreach (var it in Items) {
            h = it.Big ? 46 : it.Separator ? 11 : it.Heading ? 24 : 30;
            boxes.Add(new Rectangle(10, y, MenuWidth - 20, it.Big ? 40 : (it.Separator ? 11 : h)));
            y += h;
        }
        Size = new Size(MenuWidth, y + 8);
        focus = Items.FindIndex(m => m.Enabled);
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(Theme.Panel);
        for (int i = 0; i < Items.Count; i++) {
            var it = Items[i];
            var r = boxes[i];
            // A hovered row always lights, a focused one only while the control has focus, and a
            // disabled one never does.
            bool lit = (i == hover || (i == focus && Focused)) && it.Enabled;
            if (it.Separator) {
                using (Pen p = new Pen(Theme.White(Theme.Panel, 0.08))) g.DrawLine(p, r.X, r.Y + 4, r.Right, r.Y + 4);
                continue;
            }
            if (it.Big) {
                if (it.Enabled) {
                    Theme.Fill(g, new RectangleF(r.X, r.Y + 2, r.Width, r.Height), 4, Color.FromArgb(40, 0, 0, 0));
                    Theme.Fill(g, r, 4, lit ? Color.White : Theme.MenuButton);
                } else Theme.Fill(g, r, 4, Theme.White(Theme.Panel, 0.05));
                Color tone = it.Enabled ? Theme.MenuButtonInk : Theme.Dim;
                DrawHand(g, r.X + 12, r.Y + 10, tone);
                Theme.Spaced(g, it.Text, Theme.UI(12, FontStyle.Bold), r.X + 42, r.Y + 5, 16, tone, 0.06f);
                Theme.Spaced(g, it.Detail, Theme.UI(10, FontStyle.Bold), r.X + 42, r.Y + 20, 14,
                    it.Enabled ? Theme.Mix(Theme.MenuButton, tone, 0.7) : Theme.Dim, 0.06f);
                continue;
            }
            if (lit) Theme.Fill(g, r, 3, Theme.White(Theme.Panel, 0.06));
            // Disabled wins over live, and live wins over heading.
            Color ink = !it.Enabled ? Theme.Dim : it.Live ? Theme.LiveInk : it.Heading ? Theme.Faint : Theme.Muted;
            int x = r.X + 4;
            if (it.Dot != null) { Theme.Dot(g, x, r.Y + r.Height / 2f - 4, 8, it.Dot.Value); x += 16; }
            Theme.Spaced(g, it.Text, Theme.UI(11, FontStyle.Bold), x, r.Y, r.Height, ink, 0.08f);
            if (it.Check) {
                var box = new RectangleF(r.Right - 18, r.Y + (r.Height - 14) / 2f, 14, 14);
                if (it.Checked) Theme.Fill(g, box, 3, Theme.Accent);
                else Theme.Stroke(g, box, 3, Theme.White(Theme.Panel, 0.25), 1, DashStyle.Solid);
            } else if (it.Detail != "")
                Theme.Text(g, it.Detail, Theme.UI(11, FontStyle.Regular), new Rectangle(r.X, r.Y, r.Width - 4, r.Height), Theme.Faint,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // a hand: four fingers of uneven height over a palm, with the thumb at the side
    static void DrawHand(Graphics g, int x, int y, Color c) {
        // This smoothing mode stays set on the Graphics for the rows painted after it.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = new Pen(c, 1.5f) { LineJoin = LineJoin.Round }) {
            // Each finger is 13 - raise tall and starts raise below y, so every finger ends at y +
            // 13 and overlaps the palm, which starts at y + 11.
            float[] raise = { 6, 3.5f, 4.5f, 7 };
            for (int i = 0; i < 4; i++)
                using (var f = Theme.Round(new RectangleF(x + 2.5f + i * 3.6f, y + raise[i], 3.2f, 10 - raise[i] + 3), 1.6f))
                    g.DrawPath(p, f);
            using (var palm = Theme.Round(new RectangleF(x + 2, y + 11, 15.5f, 8.5f), 4)) g.DrawPath(p, palm);
            using (var thumb = Theme.Round(new RectangleF(x - 1.5f, y + 9.5f, 4.5f, 7), 2.2f)) g.DrawPath(p, thumb);
        }
    }

    /// <summary>
    /// Returns the first box containing the point, or -1 in the margins and in the gap under a big
    /// row.
    /// </summary>
    int At(Point p) { return boxes.FindIndex(b => b.Contains(p)); }

    protected override void OnMouseMove(MouseEventArgs e) {
        int h = At(e.Location);
        // The tooltip and cursor change only when the row under the mouse changes, not on every
        // move. The tip is placed 12, 18 px from the pointer, converted to the owner form's
        // coordinates, and shown for 2500 ms.
        if (h != hover) {
            hover = h;
            Invalidate();
            string t = h >= 0 ? Items[h].Tip : "";
            if (t != "") tip.Show(t, Owner.OwnerForm, Owner.OwnerForm.PointToClient(PointToScreen(new Point(e.X + 12, e.Y + 18))), 2500); else tip.Hide(Owner.OwnerForm);
            Cursor = h >= 0 && Items[h].Enabled ? Cursors.Hand : Cursors.Default;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        hover = -1;
        tip.Hide(Owner.OwnerForm);
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        int h = At(e.Location);
        if (h >= 0) Activate(h);
        base.OnMouseUp(e);
    }

    /// <summary>
    /// A check item toggles and keeps the menu open. Any other item closes the popup before its
    /// action runs. Separators, headings and disabled items do nothing.
    /// </summary>
    public void Activate(int index) {
        var it = Items[index];
        if (!it.Enabled || it.Separator || it.Heading) return;
        if (it.Check) { it.Checked = !it.Checked; Invalidate(); }
        else if (Owner != null) Owner.Close();
        if (it.Run != null) it.Run();
    }

    /// <summary>
    /// Finds the first item whose text matches and throws if there is none.
    /// </summary>
    public void Activate(string text) {
        int i = Items.FindIndex(m => m.Text == text);
        if (i < 0) throw new InvalidOperationException("No menu item " + text);
        Activate(i);
    }

    /// <summary>
    /// Without this, arrows, Return and Space would be taken for dialog navigation and never reach
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys key) {
        if (key == Keys.Up || key == Keys.Down || key == Keys.Return || key == Keys.Space) return true;
        return base.IsInputKey(key);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        int step = e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Up ? -1 : 0;
        if (step != 0) {
            for (int n = 1; n <= Items.Count; n++) {
                // Adding Items.Count * 4 keeps the sum non-negative before the modulo, so the
                // search wraps. With 5 items, focus 0 and Up, (0 - 1 + 20) % 5 = 4. With no focus,
                // Down starts at index 0 and Up at the last index. Count steps visit every row
                // once, and focus stays put if no row qualifies.
                int i = ((focus < 0 ? (step > 0 ? -1 : 0) : focus) + step * n + Items.Count * 4) % Items.Count;
                if (Items[i].Enabled && !Items[i].Separator && !Items[i].Heading) { focus = i; break; }
            }
            Invalidate();
            e.Handled = true;
        } else if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && focus >= 0) {
            Activate(focus);
            e.Handled = true;
        } else if (e.KeyCode == Keys.Escape && Owner != null) {
            Owner.Close();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The focus highlight depends on Focused, so the control repaints once it gains focus.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) {
        Invalidate();
        base.OnGotFocus(e);
    }
}

// a full-window layer that sits over one form, dims what is behind it, and holds a
// card in the middle. The card is ordinary controls - buttons, lists, text boxes - so it
// takes real focus and carries its own keys; this is a swap of Controls, not a second window.
public sealed class ModalLayer : Control {
    /// <summary>
    /// Taken once in the constructor, so later changes to the owner or its size are not reflected.
    /// </summary>
    Bitmap backdrop;
    public readonly Panel Card;
    double dim;
    public bool CloseOnEscape = true;
    public event Action Dismissed;

    public ModalLayer(Form owner, Control content, int width, int height, double dimming = 0.6) {
        dim = dimming;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill;
        // Without a client area to capture, the layer paints its plain dim instead.
        try { if (owner.ClientSize.Width > 0 && owner.ClientSize.Height > 0) {
            backdrop = new Bitmap(owner.ClientSize.Width, owner.ClientSize.Height);
            owner.DrawToBitmap(backdrop, new Rectangle(Point.Empty, owner.ClientSize));
        } } catch (Exception) { if (backdrop != null) backdrop.Dispose(); backdrop = null; }
        Card = new Panel { Size = new Size(width, height), BackColor = Theme.Card };
        Card.Paint += (s, e) => { using (Pen p = new Pen(Theme.White(Theme.Card, 0.1))) e.Graphics.DrawRectangle(p, 0, 0, Card.Width - 1, Card.Height - 1); };
        content.Dock = DockStyle.Fill;
        Card.Controls.Add(content);
        Controls.Add(Card);
        // Centres the card, clamped at 0 so its top-left corner stays visible when the layer is
        // smaller than the card.
        Resize += (_, __) => { Card.Location = new Point(Math.Max(0, (Width - Card.Width) / 2), Math.Max(0, (Height - Card.Height) / 2)); Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        if (backdrop != null) g.DrawImage(backdrop, 0, 0); else g.Clear(Theme.Main);
        // A dimming of 0.6 gives alpha (int)(0.6 * 255) = 153 over the backdrop.
        using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(dim * 255), 5, 6, 6)))
            g.FillRectangle(b, ClientRectangle);
    }

    /// <summary>
    /// Escape reaches this before the focused control in the card, so while CloseOnEscape is true
    /// no card control gets to handle it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData == Keys.Escape && CloseOnEscape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// The layer leaves its parent first, so Dismissed handlers run with it detached but not yet
    /// disposed. A later call returns early because of the IsDisposed check.
    /// </summary>
    public void Close() {
        if (IsDisposed) return;
        var p = Parent;
        if (p != null) p.Controls.Remove(this);
        var d = Dismissed;
        Dismissed = null;                 // never fires twice, whatever the caller does
        if (d != null) d();
        Dispose();
    }

    protected override void Dispose(bool disposing) {
        // Frees the snapshot along with the control.
        if (disposing && backdrop != null) { backdrop.Dispose(); backdrop = null; }
        base.Dispose(disposing);
    }
}
}
