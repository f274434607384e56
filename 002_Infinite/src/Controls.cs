using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Infinite {

// a painted button. It stays a real Button, so it can be an AcceptButton or CancelButton and
// PerformClick works. Surface is the colour behind it; unset, the button's own BackColor is used.
public class FlatButton : Button {
    ButtonKind kind;
    Color surface = Color.Empty;
    bool hot, down;

    public FlatButton(string text, ButtonKind kind) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        this.kind = kind;
        FlatStyle = FlatStyle.Flat;
        UseMnemonic = false;
        Cursor = Cursors.Hand;
        Font = Theme.UI(13, kind == ButtonKind.Accent || kind == ButtonKind.Primary ? FontStyle.Bold : FontStyle.Regular);
        Text = text;
        Size = new Size(Fit(text, Font, 14), 32);
    }

    public Color Surface { get { return surface.IsEmpty ? BackColor : surface; } set { surface = value; Invalidate(); } }
    public ButtonKind Kind { get { return kind; } set { kind = value; Invalidate(); } }

    /// <summary>
    /// the width that shows the whole text with padding on each side.
    /// </summary>
    public static int Fit(string text, Font font, int padding) { return Theme.Width(text, font) + 2 * padding; }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { hot = down = false; Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        Color back = Surface, fill = back, edge = Color.Empty, ink = Theme.Ink;
        g.Clear(back);
        switch (kind) {
            case ButtonKind.Accent: case ButtonKind.Primary: fill = Theme.Accent; ink = Color.White; break;
            case ButtonKind.Live: fill = Theme.Mix(back, Theme.Live, 0.14); edge = Theme.Mix(back, Theme.Live, 0.4); ink = Theme.LiveSoft; break;
            case ButtonKind.Outline: edge = Theme.White(back, 0.16); break;
            case ButtonKind.Plain: case ButtonKind.Secondary: fill = Theme.White(back, 0.06); break;
            case ButtonKind.Soon: edge = Theme.White(back, 0.08); ink = Theme.Faint; break;
            default: ink = Theme.Muted; break;
        }
        if (!Enabled) { fill = Theme.Mix(back, fill, 0.5); if (!edge.IsEmpty) edge = Theme.Mix(back, edge, 0.5); ink = Theme.Dim; }
        else if (down) { fill = Theme.White(fill, 0.14); if (kind == ButtonKind.Ghost) ink = Theme.Ink; }
        else if (hot) { fill = Theme.White(fill, 0.08); if (kind == ButtonKind.Ghost) ink = Theme.Ink; }
        var box = new RectangleF(0, 0, Width, Height);
        if (fill != back) Theme.Fill(g, box, 6, fill);
        if (!edge.IsEmpty) Theme.Stroke(g, box, 6, edge);
        if (Focused && ShowFocusCues) Theme.Stroke(g, box, 6, kind == ButtonKind.Accent || kind == ButtonKind.Primary ? Color.White : Theme.Accent, 1.5f);
        Theme.Text(g, Text, Font, new Rectangle(4, 0, Width - 8, Height), ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

// a square button with a drawn icon, for the rail and the search row.
public class IconButton : Button {
    readonly IconKind icon;
    public int Radius = 10;
    bool hot;

    public IconButton(IconKind icon, string accessibleName) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        this.icon = icon;
        AccessibleName = accessibleName;
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Size = new Size(44, 44);
    }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (hot && Enabled) Theme.Fill(g, ClientRectangle, Radius, Theme.White(BackColor, 0.06));
        if (Focused && ShowFocusCues) Theme.Stroke(g, ClientRectangle, Radius, Theme.Accent, 1.5f);
        var mode = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        float x = Width / 2f, y = Height / 2f;
        using (var pen = new Pen(!Enabled ? Theme.Dim : hot ? Theme.Ink : Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            switch (icon) {
                case IconKind.Search:
                    g.DrawEllipse(pen, x - 8, y - 8, 12, 12);
                    g.DrawLine(pen, x + 2.5f, y + 2.5f, x + 7, y + 7);
                    break;
                case IconKind.Settings:
                    // a gear: hub and rim with eight teeth.
                    g.DrawEllipse(pen, x - 3, y - 3, 6, 6);
                    g.DrawEllipse(pen, x - 6.5f, y - 6.5f, 13, 13);
                    for (int i = 0; i < 8; i++) {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, x + (float)Math.Cos(a) * 6.5f, y + (float)Math.Sin(a) * 6.5f, x + (float)Math.Cos(a) * 9, y + (float)Math.Sin(a) * 9);
                    }
                    break;
                case IconKind.Filter:
                    g.DrawLine(pen, x - 7, y - 5, x + 7, y - 5);
                    g.DrawLine(pen, x - 4.5f, y, x + 4.5f, y);
                    g.DrawLine(pen, x - 2, y + 5, x + 2, y + 5);
                    break;
                case IconKind.Close:
                    g.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
                    g.DrawLine(pen, x + 5, y - 5, x - 5, y + 5);
                    break;
            }
        g.SmoothingMode = mode;
    }
}

// your own avatar on the rail, with a dot in your availability colour. Painted like AvatarPicker.
public class AvatarButton : Control {
    public string Person = "";
    public string Avatar = "";
    public Color Status = Theme.Good;

    public AvatarButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.Selectable, true);
        Size = new Size(44, 44);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleName = "Your profile";
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Avatar(g, new Rectangle(2, 2, 40, 40), Person, 12, Theme.UI(16, FontStyle.Bold), Focused && ShowFocusCues ? Theme.Accent : (Color?)null, 1, Avatar);
        // the status dot sits on the corner, cut out of the avatar by a ring of the rail colour.
        Theme.Dot(g, 29, 29, 15, BackColor);
        Theme.Dot(g, 31.5f, 31.5f, 10, Status);
    }

    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }
}

// a ComboBox whose list and box are drawn in the dark colours it is given.
public class DarkCombo : ComboBox {
    public DarkCombo() {
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        ItemHeight = 22;
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        bool lit = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var brush = new SolidBrush(lit ? Theme.Mix(BackColor, Theme.Accent, 0.35) : BackColor)) e.Graphics.FillRectangle(brush, e.Bounds);
        if (e.Index >= 0)
            Theme.Text(e.Graphics, GetItemText(Items[e.Index]), Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
                Enabled ? ForeColor : Theme.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

// an on/off switch with its label, used like a CheckBox.
public class Toggle : Control {
    bool on;
    public event EventHandler CheckedChanged;

    public Toggle(string text, bool on) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        this.on = on;
        Font = Theme.UI(13);
        Text = text;
        // the switch and its gap take 38 px before the label.
        Size = new Size(Theme.Width(text, Font) + 40, 26);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool Checked {
        get { return on; }
        set {
            if (on == value) return;
            on = value;
            Invalidate();
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e) { Focus(); Checked = !Checked; base.OnClick(e); }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        var track = new RectangleF(0, (Height - 16) / 2f, 30, 16);
        Color fill = on ? Theme.Accent : Theme.White(BackColor, 0.14), knob = Theme.Ink;
        if (!Enabled) { fill = Theme.Mix(BackColor, fill, 0.5); knob = Theme.Mix(BackColor, knob, 0.5); }
        Theme.Fill(g, track, 8, fill);
        Theme.Dot(g, on ? track.Right - 14 : track.X + 2, track.Y + 2, 12, knob);
        if (Focused && ShowFocusCues) Theme.Stroke(g, RectangleF.Inflate(track, 2, 2), 10, Theme.Accent, 1.2f);
        Theme.Text(g, Text, Font, new Rectangle(38, 0, Width - 38, Height), Enabled ? Theme.Ink2 : Theme.Dim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

// a 0..100 slider: click or drag on the track, or use the arrow keys.
public class Slider : Control {
    int value;

    public Slider() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Size = new Size(200, 24);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Slider;
    }

    public int Value {
        get { return value; }
        set { int v = Math.Max(0, Math.Min(100, value)); if (v == this.value) return; this.value = v; AccessibleDescription = v + "%"; Invalidate(); }
    }

    // the knob's centre runs from 8 px in from each end.
    void Seek(int x) { Value = (int)Math.Round((x - 8) * 100.0 / Math.Max(1, Width - 16)); }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); if (e.Button == MouseButtons.Left) Seek(e.X); base.OnMouseDown(e); }
    protected override void OnMouseMove(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Seek(e.X); base.OnMouseMove(e); }
    protected override bool IsInputKey(Keys key) {
        return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) { Value -= 5; e.Handled = true; }
        else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) { Value += 5; e.Handled = true; }
        else if (e.KeyCode == Keys.Home) Value = 0;
        else if (e.KeyCode == Keys.End) Value = 100;
        base.OnKeyDown(e);
    }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        float width = Width - 16, at = 8 + width * value / 100f, mid = Height / 2f;
        Theme.Fill(g, new RectangleF(8, mid - 2, width, 4), 2, Theme.White(BackColor, 0.14));
        Theme.Fill(g, new RectangleF(8, mid - 2, at - 8, 4), 2, Enabled ? Theme.Accent : Theme.Dim);
        if (Focused && ShowFocusCues) Theme.Dot(g, at - 10, mid - 10, 20, Theme.Mix(BackColor, Theme.Accent, 0.35));
        Theme.Dot(g, at - 7, mid - 7, 14, Enabled ? Theme.Ink : Theme.Dim);
    }
}

// a rounded text box with a placeholder (Hint) and room on the right for one more control.
public class TextField : Control {
    public readonly TextBox Box;
    public readonly Label Hint;
    Control trailing;

    public TextField(string placeholder, int maxLength) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Input, ForeColor = Theme.Ink, Font = Theme.UI(14), MaxLength = maxLength };
        Hint = new Label { Text = placeholder, ForeColor = Theme.Faint, BackColor = Theme.Input, Font = Box.Font, AutoSize = false,
            UseMnemonic = false, AutoEllipsis = true, Cursor = Cursors.IBeam };
        Box.AccessibleName = placeholder;
        // the hint shows only while the box is empty, and a click on it goes to the box.
        Box.TextChanged += delegate { Hint.Visible = Box.Text.Length == 0; };
        Hint.Click += delegate { Box.Focus(); };
        Click += delegate { Box.Focus(); };
        Box.GotFocus += delegate { Invalidate(); };
        Box.LostFocus += delegate { Invalidate(); };
        Controls.Add(Box); Controls.Add(Hint);
        Hint.BringToFront();
        Size = new Size(240, 38);
    }

    public Control Trailing { get { return trailing; } set { trailing = value; PerformLayout(); Invalidate(); } }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        int right = Width - 12;
        // Visible is false while the form is not yet shown, so it cannot tell a hidden trailing control.
        if (trailing != null) {
            trailing.Location = new Point(Width - 4 - trailing.Width, (Height - trailing.Height) / 2);
            right = trailing.Left - 8;
        }
        Box.SetBounds(12, (Height - Box.Height) / 2, Math.Max(10, right - 12), Box.Height);
        Hint.Bounds = Box.Bounds;
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        var box = new RectangleF(0, 0, Width, Height);
        Theme.Fill(g, box, 8, Theme.Input);
        Theme.Stroke(g, box, 8, Box.Focused ? Theme.Mix(Theme.Input, Theme.Accent, 0.7) : Theme.Line(Theme.Input));
    }
}

// a thin scroll bar: Value runs 0..Maximum, and page is how much of that one screen shows.
public class SlimScrollBar : Control {
    int value, page = 1, grab = -1;
    bool hot;
    public event EventHandler ValueChanged;

    public SlimScrollBar() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        Width = 10;
        AccessibleRole = AccessibleRole.ScrollBar;
    }

    public int Maximum { get; private set; }

    public int Value {
        get { return value; }
        set {
            int v = Math.Max(0, Math.Min(Maximum, value));
            if (v == this.value) return;
            this.value = v;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// a value past the new maximum is pulled back to it, and ValueChanged fires when that moves it.
    /// </summary>
    public void SetRange(int maximum, int page, int value) {
        Maximum = Math.Max(0, maximum);
        this.page = Math.Max(1, page);
        Value = value;
        Invalidate();
    }

    Rectangle Thumb() {
        if (Maximum == 0) return Rectangle.Empty;
        int length = Math.Min(Height, Math.Max(24, (int)((long)Height * page / (Maximum + page))));
        return new Rectangle(0, (int)((long)(Height - length) * value / Maximum), Width, length);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        var thumb = Thumb();
        if (e.Button == MouseButtons.Left && thumb != Rectangle.Empty) {
            // on the thumb it drags; above or below it pages.
            if (thumb.Contains(e.Location)) grab = e.Y - thumb.Y;
            else Value += e.Y < thumb.Y ? -page : page;
        }
        base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (grab >= 0) {
            int travel = Height - Thumb().Height;
            if (travel > 0) Value = (int)Math.Round((double)(e.Y - grab) * Maximum / travel);
        }
        base.OnMouseMove(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { grab = -1; Invalidate(); base.OnMouseUp(e); }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseWheel(MouseEventArgs e) { Value -= e.Delta * Math.Max(1, page / 8) / 120; base.OnMouseWheel(e); }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        var thumb = Thumb();
        if (thumb != Rectangle.Empty)
            Theme.Fill(e.Graphics, new RectangleF(2, thumb.Y + 2, 6, thumb.Height - 4), 3, Theme.White(BackColor, hot || grab >= 0 ? 0.24 : 0.12));
    }
}

// a strip across the top of the lobby: a coloured title, a detail line and action buttons at
// the right. It starts hidden; Show fills it in and shows it.
public class InfoBar : Control {
    BarKind kind;
    string title = "", detail = "";
    readonly List<FlatButton> actions = new List<FlatButton>();

    public InfoBar(BarKind kind) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = 52;
        Visible = false;
        AccessibleRole = AccessibleRole.Alert;
        Kind = kind;
    }

    public BarKind Kind {
        get { return kind; }
        set {
            kind = value;
            BackColor = Theme.Mix(Theme.Main, Tone, 0.10);
            foreach (var b in actions) b.Surface = BackColor;
            Invalidate(true);
        }
    }

    Color Tone {
        get { return kind == BarKind.Watch ? Theme.Live : kind == BarKind.Error ? Theme.Error : kind == BarKind.Info ? Theme.Good : Theme.Accent; }
    }

    /// <summary>
    /// buttons line up at the right edge in the order they are added.
    /// </summary>
    public FlatButton AddAction(string text, ButtonKind kind) {
        var b = new FlatButton(text, kind) { Surface = BackColor, Height = 32 };
        b.TextChanged += delegate { PerformLayout(); Invalidate(); };
        b.VisibleChanged += delegate { PerformLayout(); Invalidate(); };
        actions.Add(b);
        Controls.Add(b);
        PerformLayout();
        return b;
    }

    /// <summary>
    /// Set for a bar whose owner shows and hides it itself (the ranked bar): Show then only sets the text.
    /// </summary>
    public bool OwnerSetsVisible;

    public void Show(string title, string detail) {
        this.title = title ?? "";
        this.detail = detail ?? "";
        AccessibleName = this.title;
        AccessibleDescription = this.detail;
        if (!OwnerSetsVisible) Visible = true;
        Invalidate();
    }

    int ActionsLeft() {
        var shown = actions.Where(b => b.Visible).ToList();
        return shown.Count == 0 ? Width - 16 : shown.Min(b => b.Left) - 12;
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        int right = Width - 16;
        for (int i = actions.Count - 1; i >= 0; i--) {
            var b = actions[i];
            if (!b.Visible) continue;
            b.Width = FlatButton.Fit(b.Text, b.Font, 16);
            right -= b.Width;
            b.Location = new Point(right, (Height - b.Height) / 2);
            right -= 8;
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        using (var strip = new SolidBrush(Tone)) g.FillRectangle(strip, 0, 0, 3, Height);
        using (var line = new Pen(Theme.Line(BackColor))) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        var bold = Theme.Semibold(14);
        int limit = ActionsLeft(), tw = Math.Min(Theme.Width(title, bold) + 4, Math.Max(0, limit - 20));
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        Theme.Text(g, title, bold, new Rectangle(20, 0, tw, Height), Theme.Ink, flags);
        if (detail != "") Theme.Text(g, detail, Theme.UI(13), new Rectangle(20 + tw + 12, 0, Math.Max(0, limit - 32 - tw), Height), Theme.Muted, flags);
    }
}

// pill tabs in a row. Tabs in Disabled are drawn dimmed and cannot be clicked or stepped to;
// Changed fires whenever Selected moves.
public class TabStrip : Control {
    readonly List<string> keys = new List<string>(), texts = new List<string>();
    readonly Dictionary<string, string> badges = new Dictionary<string, string>();
    public readonly ICollection<string> Disabled = new HashSet<string>();
    string selected = "";
    int hover = -1;
    public event Action<string> Changed;

    public TabStrip() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Font = Theme.Semibold(13);
        Size = new Size(0, 30);
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
    }

    public void Add(string key, string text) { keys.Add(key); texts.Add(text); Fit(); }

    public void SetBadge(string key, string text) { badges[key] = text ?? ""; Fit(); }

    public string Selected {
        get { return selected; }
        set {
            if (selected == value) return;
            selected = value;
            Invalidate();
            if (Changed != null) Changed(value);
        }
    }

    string Badge(int i) { string b; return badges.TryGetValue(keys[i], out b) ? b : ""; }
    int TabWidth(int i) {
        string badge = Badge(i);
        return Theme.Width(texts[i], Font) + (badge == "" ? 0 : 6 + Theme.Width(badge, Font)) + 24;
    }
    Rectangle Tab(int i) {
        int x = 0;
        for (int k = 0; k < i; k++) x += TabWidth(k) + 4;
        return new Rectangle(x, 0, TabWidth(i), Height);
    }
    // the strip is as wide as its tabs, so the header can lay out around it.
    void Fit() { Width = keys.Count == 0 ? 0 : Tab(keys.Count - 1).Right; Invalidate(); }
    int At(Point p) { for (int i = 0; i < keys.Count; i++) if (Tab(i).Contains(p)) return i; return -1; }

    protected override void OnMouseDown(MouseEventArgs e) {
        int i = At(e.Location);
        if (e.Button == MouseButtons.Left && i >= 0 && !Disabled.Contains(keys[i])) { Focus(); Selected = keys[i]; }
        base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        int i = At(e.Location);
        if (i != hover) { hover = i; Invalidate(); Cursor = i >= 0 && !Disabled.Contains(keys[i]) ? Cursors.Hand : Cursors.Default; }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override bool IsInputKey(Keys key) { return key == Keys.Left || key == Keys.Right || base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) {
        int step = e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Left ? -1 : 0;
        if (step != 0) {
            // moves to the next tab that is not disabled, stopping at either end.
            for (int i = keys.IndexOf(selected) + step; i >= 0 && i < keys.Count; i += step)
                if (!Disabled.Contains(keys[i])) { Selected = keys[i]; break; }
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(BackColor);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        for (int i = 0; i < keys.Count; i++) {
            var r = Tab(i);
            bool off = Disabled.Contains(keys[i]), on = keys[i] == selected;
            if (on) Theme.Fill(g, r, 6, Theme.White(BackColor, 0.08));
            else if (i == hover && !off) Theme.Fill(g, r, 6, Theme.White(BackColor, 0.04));
            if (on && Focused && ShowFocusCues) Theme.Stroke(g, r, 6, Theme.Accent, 1.2f);
            int tw = Theme.Width(texts[i], Font);
            Theme.Text(g, texts[i], Font, new Rectangle(r.X + 12, 0, tw + 2, Height), off ? Theme.Dim : on ? Theme.Ink : i == hover ? Theme.Ink2 : Theme.Muted, flags);
            string badge = Badge(i);
            if (badge != "") Theme.Text(g, badge, Font, new Rectangle(r.X + 12 + tw + 6, 0, Theme.Width(badge, Font) + 2, Height), off ? Theme.Dim : Theme.LiveInk, flags);
        }
    }
}

// a drop-down that holds one control and opens beside the control it belongs to. It closes
// when the user clicks elsewhere or presses Escape, and Closed then fires.
public class Popup : ToolStripDropDown {
    public readonly Control Content;
    // the form the popup opens over. Mono shows a ToolTip only for a window on a form, and the
    // content's top level is this drop-down, so the content's tooltips are shown on this form.
    public Form OwnerForm;

    public Popup(Control content) {
        Content = content;
        AutoSize = false;
        Padding = Padding.Empty;
        Margin = Padding.Empty;
        DropShadowEnabled = false;
        BackColor = content.BackColor;
        Items.Add(new ToolStripControlHost(content) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, Size = content.Size });
        Size = content.Size;
    }

    /// <summary>
    /// at is in owner's coordinates; with no owner it is in the active form's client area.
    /// </summary>
    public void ShowAt(Control owner, Point at) {
        OwnerForm = owner != null ? owner.FindForm() : Form.ActiveForm ?? Application.OpenForms.Cast<Form>().FirstOrDefault();
        if (OwnerForm != null) OwnerForm.Disposed += DisposeWithForm;
        if (owner != null) { Show(owner, at); return; }
        Show(OwnerForm != null ? OwnerForm.PointToScreen(at) : at);
    }

    protected override void OnOpened(EventArgs e) {
        base.OnOpened(e);
        // the content takes the keyboard, so a menu's arrows and Escape work at once.
        Content.Focus();
    }

    protected override void OnClosed(ToolStripDropDownClosedEventArgs e) {
        base.OnClosed(e);
        // Mono's message loop keeps sending keys and clicks to a drop-down until it is dismissed
        // or one of its items is clicked; a Close from code (a picked row, ClosePopup) is neither,
        // so it counts as a click on the content, which lets go of the keyboard.
        if (e.CloseReason == ToolStripDropDownCloseReason.CloseCalled) OnItemClicked(new ToolStripItemClickedEventArgs(Items[0]));
        // a popup is never shown twice, so one dismissed by a click elsewhere is disposed too, once
        // the click that closed it has run; left to the finalizer, Mono fails on it at exit.
        EventHandler idle = null;
        idle = delegate { Application.Idle -= idle; if (!IsDisposed) Dispose(); };
        Application.Idle += idle;
    }

    // one still open when its form is disposed goes with the form, for the same reason.
    void DisposeWithForm(object sender, EventArgs e) { Dispose(); }

    protected override void Dispose(bool disposing) {
        if (disposing && OwnerForm != null) OwnerForm.Disposed -= DisposeWithForm;
        base.Dispose(disposing);
    }
}

// one row of a MenuPanel.
public class MenuItem {
    public string Text = "";
    public Action Run;
    public bool Enabled = true;
    public bool Separator, Big, Heading, Live, Check, Checked;
    public string Detail = "";
    public string Tip = "";
    public Color? Dot;
}

// a slow shared glow for live dots: Alpha swings between 0.35 and 1 every two seconds, and each
// watched control is repainted while it is visible.
public static class Pulse {
    static readonly List<Control> watched = new List<Control>();
    static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    static Timer timer;

    public static double Alpha { get { return 0.35 + 0.65 * (0.5 + 0.5 * Math.Cos(clock.Elapsed.TotalSeconds * Math.PI)); } }

    public static void Watch(Control c) {
        watched.Add(c);
        c.Disposed += delegate {
            watched.Remove(c);
            if (watched.Count == 0 && timer != null) { timer.Dispose(); timer = null; }
        };
        if (timer != null) return;
        timer = new Timer { Interval = 80 };
        timer.Tick += delegate { foreach (var w in watched.ToArray()) if (w.IsHandleCreated && w.Visible) w.Invalidate(); };
        timer.Start();
    }
}
}
