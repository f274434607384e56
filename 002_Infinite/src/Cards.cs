/*
 * Builds the lobby's hand-painted WinForms panels: a player profile popup, an incoming-challenge
 * card with a shrinking countdown bar, and a scrolling settings form, plus a small id/name pair
 * for game lists. ProfileCard keeps the player dictionary given to Bind and passes it back to its
 * LobbyForm owner for every action, so Bind has to run before its buttons mean anything.
 * IncomingCard repaints on a 200 ms timer against a fixed deadline and exposes Accept and Decline
 * for the caller to wire up. SettingsCard only builds and exposes its controls; it reads and saves
 * no values itself.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Numerics;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;


namespace Infinite {
public sealed class GameChoice {
 public readonly string ID; public readonly string Name;
 /// <summary>
 /// An empty name falls back to the id, so `new GameChoice("x", "")` displays as "x" wherever
 /// ToString supplies the text.
 /// </summary>
 public GameChoice(string id, string name) { ID=id; Name=name==""?id:name; }
 public override string ToString() { return Name; }
}

/// <summary>
/// Player stays null until Bind is called, and OnPaint then draws only the background, leaving the
/// header band and avatar out.
/// </summary>
internal sealed class ProfileCard : Panel {
 LobbyForm owner; public Dictionary<string, object> Player;
 FlatButton favourite, like, block, watch, close; Label name, meta, plays, ping, id;

 public ProfileCard(LobbyForm form) {
  owner=form;
  Size=new Size(280, 300);
  BackColor=Theme.Card;
  SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
           ControlStyles.OptimizedDoubleBuffer, true);
  close=new FlatButton("✕", ButtonKind.Ghost) {
   Bounds=new Rectangle(240, 62, 28, 28),
   Surface=Theme.Card,
   Font=Theme.UI(13),
   AccessibleName="Close profile"
  };
  Controls.Add(close);
  close.Click += delegate {
   // BeginInvoke queues CloseProfile to run after this click handler has returned, rather than
   // inside it.
   owner.BeginInvoke(new Action(delegate { owner.CloseProfile(); }));
  };
  name=Caption("", 18, FontStyle.Bold, Theme.Ink, new Rectangle(16, 96, 248, 26));
  name.Cursor=Cursors.Hand;
  // Double-clicking the name or the id label hands the currently bound Player to the owner for
  // copying.
  name.DoubleClick += delegate { owner.CopyProfileID(Player); };
  meta=Caption("", 12, FontStyle.Regular, Theme.Muted, new Rectangle(16, 122, 248, 18));
  plays=Caption("", 13, FontStyle.Regular, Theme.Ink2, new Rectangle(16, 150, 248, 20));
  ping=Caption("", 13, FontStyle.Regular, Theme.Ink2, new Rectangle(16, 172, 248, 20));
  id=Caption("", 11, FontStyle.Regular, Theme.Faint, new Rectangle(16, 194, 248, 16));
  id.Cursor=Cursors.Hand;
  id.DoubleClick += delegate { owner.CopyProfileID(Player); };
  watch=new FlatButton("● Watch", ButtonKind.Live) {
   Bounds=new Rectangle(16, 216, 248, 32), Surface=Theme.Card
  };
  watch.Click += async delegate {
   // The profile closes before the watch starts. Any exception from WatchFromCard is caught here
   // and shown through ShowFailure, so it does not escape the async event handler.
   try { owner.CloseProfile(); await owner.WatchFromCard(Player); }
   catch (Exception error) { owner.ShowFailure(error.Message); }
  };
  favourite=Small("Favourite", 0);
  like=Small("Like", 1);
  block=Small("Ignore", 2);
  favourite.Click += async delegate {
   await owner.SocialAction(Player, "favourite");
  };
  like.Click += async delegate {
   await owner.SocialAction(Player, "like");
  };
  block.Click += async delegate {
   await owner.SocialAction(Player, "block");
  };
 }

 Label Caption(string text, int size, FontStyle style, Color colour, Rectangle bounds) {
  Label label=new Label { Text=text, Font=Theme.UI(size, style), ForeColor=colour,
   BackColor=Theme.Card, AutoSize=false, Bounds=bounds,
   AutoEllipsis=true, UseMnemonic=false };
  Controls.Add(label);
  return label;
 }
 FlatButton Small(string text, int index) {
  // Buttons sit side by side at x = 16, 100 and 184, each 80 wide with 4 px gaps; their Top is
  // left at 0 here and set by Bind.
  FlatButton button=new FlatButton(text, ButtonKind.Outline) {Font=Theme.UI(12), Bounds=new Rectangle(16+index*84, 0, 80, 30), Surface=Theme.Card, Kind=ButtonKind.Outline};
  Controls.Add(button); return button;
 }
 public void Bind(Dictionary<string, object> p) {
  // The Watch button is offered only when watch_room is a non-empty string.
  Player=p; string status=Wire.S(p,"status"); bool watchable=Wire.S(p,"watch_room")!="";
  name.Text=Wire.S(p,"name");
  // An empty status reads "Offline" and "Looking" reads "Looking to play"; any other status is
  // shown as is, e.g. "EU · Offline · 3 likes".
  meta.Text=Wire.S(p,"region")+" · "+(status=="Looking"?"Looking to play":(status==""?"Offline":status))+" · "+Wire.S(p,"likes")+" likes";
  string games=owner.PlayerGames(p);
  // The Elo part appears only for players with the account flag. With elo 1500 and no games the
  // line is "Elo 1500  ·  ".
  plays.Text=(Flag(p,"account")?"Elo "+Wire.S(p,"elo")+"  ·  ":"")+(games==""?"":"Plays  "+games);
  double latency=owner.RosterPing(p);
  // A negative latency from RosterPing means no measurement yet, so the text says "measuring"
  // instead of a number of milliseconds.
  ping.Text=(latency<0 ? "Ping  measuring" : "Ping  "+Math.Round(latency)+" ms")+" · "+owner.DelayPreview(latency);
  string pid=Wire.S(p,"profile_id");
  // Only the first six characters of profile_id are shown; an id shorter than six leaves the line
  // empty.
  id.Text=pid.Length>=6 ? "ID #"+pid.Substring(0,6)+" · double-click to copy" : "";
  watch.Visible=watchable;
  // A missing watch_ready key counts as ready; only an explicit false value disables an offered
  // Watch button.
  watch.Enabled=watchable && (!p.ContainsKey("watch_ready") || Convert.ToBoolean(p["watch_ready"]));
  watch.Text=watchable ? "● Watch"+owner.OpponentText(p) : "";
  // The row of social buttons drops below the Watch button when it is shown. The card is then 302
  // high, or 266 without it.
  int top=watchable ? 256 : 220;
  favourite.Top=like.Top=block.Top=top;
  Height=top+46;
  favourite.Text=Flag(p,"favourite") ? "★ Favourite" : "Favourite";
  like.Text=Flag(p,"liked") ? "Liked" : "Like"; like.Enabled=Flag(p,"can_like") && !Flag(p,"liked");
  block.Text=Flag(p,"blocked") ? "Ignored" : "Ignore";
  // The owner is told after Height changes so the popup can fit the new size.
  owner.ResizePopup(this);
  Invalidate();
 }
 /// <summary>
 /// A null dictionary or a missing key gives false; otherwise the stored value goes through
 /// Convert.ToBoolean.
 /// </summary>
 static bool Flag(Dictionary<string, object> p, string k) { return p!=null && p.ContainsKey(k) && Convert.ToBoolean(p[k]); }
 protected override void OnPaint(PaintEventArgs e) {
  Graphics g=e.Graphics; g.Clear(Theme.Card); if (Player==null) return;
  Color accent=Theme.AvatarColor(Wire.S(Player,"name"));
  // The top 56 px band is tinted with a colour derived from the player's name, mixed 55% into the
  // card colour.
  using (SolidBrush glow=new SolidBrush(Theme.Mix(Theme.Card, accent, .55))) g.FillRectangle(glow, 0, 0, Width, 56);
  Rectangle avatar=new Rectangle(16, 30, 64, 64);
  // A 64 px card-coloured rounded square behind the 56 px avatar leaves a 4 px rim where the
  // avatar overlaps the band edge.
  Theme.Fill(g, avatar, 16, Theme.Card);
  Theme.Avatar(g, new Rectangle(20, 34, 56, 56), Wire.S(Player,"name"), 14,
   Theme.UI(22, FontStyle.Bold), null, 1, Wire.S(Player,"avatar"));
  using (Pen line=new Pen(Theme.White(Theme.Card, .1))) g.DrawRectangle(line, 0, 0, Width-1, Height-1);
 }
}

internal sealed class IncomingCard : Panel {
 public readonly FlatButton AcceptButton, DeclineButton;
 readonly string who, detail, inputDelay; readonly DateTime until; readonly int total;
 readonly System.Windows.Forms.Timer tick=new System.Windows.Forms.Timer { Interval=200 };
 public IncomingCard(string name, string info, int seconds, string delayText="") {
  // total is clamped to at least 1 because OnPaint divides by it; until uses the unclamped
  // seconds.
  who=name; detail=info; inputDelay=delayText; total=Math.Max(1, seconds); until=DateTime.UtcNow.AddSeconds(seconds);
  BackColor=Theme.Card;
  SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  DeclineButton=new FlatButton("Decline", ButtonKind.Outline) { Surface=Theme.Card, Height=38 };
  AcceptButton=new FlatButton("Accept", ButtonKind.Accent) { Surface=Theme.Card, Height=38, Font=Theme.UI(14,FontStyle.Bold) };
  Controls.Add(DeclineButton); Controls.Add(AcceptButton);
  // Each tick forces a repaint so the countdown bar shrinks about five times a second.
  tick.Tick += delegate { Invalidate(); };
  tick.Start();
  // The timer is not a child control, so it is disposed together with the panel.
  Disposed += delegate { tick.Dispose(); };
 }
 protected override void OnLayout(LayoutEventArgs e) {
  base.OnLayout(e);
  // The two buttons share the width left after 24 px side margins and an 8 px gap. A width of 360
  // gives (360-56)/2 = 152 each.
  int width=(Width-48-8)/2;
  DeclineButton.SetBounds(24, Height-62, width, 38);
  AcceptButton.SetBounds(24+width+8, Height-62, width, 38);
 }
 protected override void OnPaint(PaintEventArgs e) {
  Graphics g=e.Graphics; g.Clear(Theme.Card);
  TextFormatFlags centre=TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
  Theme.Stroke(g, new RectangleF(0,0,Width,Height), 12, Theme.Mix(Theme.Card,Theme.Accent,.3), 1, DashStyle.Solid);
  Theme.Avatar(g, new Rectangle(Width/2-32, 24, 64, 64), who, 16, Theme.UI(26,FontStyle.Bold), null,1,"");
  Theme.Text(g, who+" wants to play", Theme.UI(18,FontStyle.Bold), new Rectangle(16, 100, Width-32, 26), Theme.Ink, centre);
  Theme.Text(g, detail, Theme.UI(13), new Rectangle(16, 126, Width-32, 20), Theme.Muted, centre);
  Theme.Text(g, inputDelay, Theme.UI(13), new Rectangle(16, 148, Width-32, 20), Theme.Ink, centre);
  // Remaining time is clamped at zero so the bar never goes negative. With 312 px usable and 15 of
  // 30 seconds left, the bar is 156 px.
  double left=Math.Max(0, (until-DateTime.UtcNow).TotalSeconds);
  float usable=Width-48;
  Theme.Fill(g, new RectangleF(24, 178, usable, 3), 1.5f, Theme.White(Theme.Card,.08));
  Theme.Fill(g, new RectangleF(24, 178, (float)(usable*left/total), 3), 1.5f, Theme.Accent);
 }
}

/// <summary>
/// Controls inside page use page-relative positions and scroll. Export, Error, Cancel and Save are
/// added to the card itself, so they stay fixed below the page, which ends at y = 492.
/// </summary>
internal sealed class SettingsCard : Panel {
 public readonly TextBox NameBox;
 public readonly DarkCombo RegionBox;
 public readonly Toggle Sound, Replays, AutoDelay;
 public readonly Slider Volume;
 public readonly NumericUpDown Delay;
 public readonly FlatButton Save, Cancel, TestSound, Export;
 public readonly Label Error;
 /// <summary>
 /// The three purpose toggles, in the order Casual, Learning, Long sets.
 /// </summary>
 public readonly List<Toggle> Here=new List<Toggle>();
 /// <summary>
 /// Keyed by game id and filled only through AddGame; the toggles wrap inside the games flow panel.
 /// </summary>
 public readonly Dictionary<string, Toggle> Games=new Dictionary<string, Toggle>();
 readonly FlowLayoutPanel games;
 public readonly AvatarPicker Avatar;
 public readonly FlatButton UploadAvatar;
 public byte[] AvatarUpload;
 public SettingsCard(LobbyForm owner) {
  BackColor=Theme.Card;
  Controls.Add(Label("Settings", 20, FontStyle.Bold, Theme.Ink, new Rectangle(24,18,300,30)));
  Panel page=new Panel { Bounds=new Rectangle(0,54,560,438), BackColor=Theme.Card, AutoScroll=true };
  // Mono sizes the scroll range only in a layout after the handle exists; a card opened on a
  // shown form gets none, so the page is laid out again then.
  page.HandleCreated += delegate { page.PerformLayout(); };
  Controls.Add(page);
  page.Controls.Add(Heading("AVATAR", 4));
  Avatar=new AvatarPicker { Bounds=new Rectangle(24,24,412,56), BackColor=Theme.Card };
  page.Controls.Add(Avatar);
  UploadAvatar=new FlatButton("Upload…", ButtonKind.Outline) { Bounds=new Rectangle(444,28,92,32), Surface=Theme.Card, Font=Theme.UI(12) };
  page.Controls.Add(UploadAvatar);
  page.Controls.Add(Label("PNG or JPEG, up to 2 MiB. Cropped to a square. Connect to change your avatar.", 11, FontStyle.Regular, Theme.Faint, new Rectangle(24,82,512,32)));
  page.Controls.Add(Heading("NAME AND REGION", 124));
  TextField field=new TextField("Display name", 24) { Bounds=new Rectangle(24,146,250,38), BackColor=Theme.Card };
  NameBox=field.Box; page.Controls.Add(field);
  RegionBox=new DarkCombo { Bounds=new Rectangle(286,150,250,30), DropDownStyle=ComboBoxStyle.DropDownList, BackColor=Theme.Input, ForeColor=Theme.Ink, Font=Theme.UI(13) };
  RegionBox.Items.AddRange(new object[] { "Unspecified", "Europe", "US West", "US East", "Canada", "Latin America", "Asia", "Oceania", "Other" });
  page.Controls.Add(RegionBox);
  page.Controls.Add(Heading("HERE FOR", 198));
  int x=24;
  // Toggles are placed 118 px apart, at x = 24, 142 and 260.
  foreach (string purpose in new[] { "Casual", "Learning", "Long sets" }) {
   Toggle toggle=new Toggle(purpose, false) { Bounds=new Rectangle(x,218,110,26), BackColor=Theme.Card };
   Here.Add(toggle); page.Controls.Add(toggle); x+=118;
  }
  page.Controls.Add(Heading("GAMES I PLAY ONLINE", 258));
  games=new FlowLayoutPanel { Bounds=new Rectangle(24,278,512,62), BackColor=Theme.Card, FlowDirection=FlowDirection.LeftToRight, WrapContents=true };
  page.Controls.Add(games);
  page.Controls.Add(Heading("SOUND", 350));
  Sound=new Toggle("Sound when a challenge arrives", true) { Bounds=new Rectangle(24,370,260,26), BackColor=Theme.Card };
  page.Controls.Add(Sound);
  Volume=new Slider { Bounds=new Rectangle(24,402,250,24), BackColor=Theme.Card };
  page.Controls.Add(Volume);
  TestSound=new FlatButton("Test sound", ButtonKind.Outline) {
   Bounds=new Rectangle(286,398,110,30), Surface=Theme.Card, Font=Theme.UI(12)
  };
  page.Controls.Add(TestSound);
  page.Controls.Add(Heading("ONLINE", 442));
  AutoDelay=new Toggle("Auto input delay (ping + jitter)", true) {
   Bounds=new Rectangle(24,462,330,26), BackColor=Theme.Card
  };
  page.Controls.Add(AutoDelay);
  page.Controls.Add(Label("Manual delay (frames)", 13, FontStyle.Regular, Theme.Ink2,
   new Rectangle(24,492,200,26)));
  // Manual input delay is limited to 0–8 frames.
  Delay=new NumericUpDown { Minimum=0, Maximum=8, Bounds=new Rectangle(226,493,60,24),
   BackColor=Theme.Input, ForeColor=Theme.Ink, BorderStyle=BorderStyle.FixedSingle,
   Font=Theme.UI(13) };
  page.Controls.Add(Delay);
  Replays=new Toggle("Save my online replays on this PC", true) { Bounds=new Rectangle(24,524,300,26), BackColor=Theme.Card };
  page.Controls.Add(Replays);
  page.Controls.Add(Label("Every match can be watched by other players. Ignore someone from their menu to stop them watching you.", 12, FontStyle.Regular, Theme.Faint, new Rectangle(24,554,512,38)));
  Export=new FlatButton("Export ROMs", ButtonKind.Accent) { Bounds=new Rectangle(24,502,512,44), Surface=Theme.Card, Font=Theme.UI(15,FontStyle.Bold) };
  Controls.Add(Export);
  Error=Label("", 12, FontStyle.Regular, Theme.Error, new Rectangle(24,554,280,58));
  Controls.Add(Error);
  Cancel=new FlatButton("Cancel", ButtonKind.Outline) { Bounds=new Rectangle(330,578,96,34), Surface=Theme.Card };
  Save=new FlatButton("Save", ButtonKind.Accent) { Bounds=new Rectangle(436,578,100,34), Surface=Theme.Card };
  Controls.Add(Cancel); Controls.Add(Save);
 }
 public void AddGame(string id, string name, bool on) {
  // Each toggle is as wide as its label plus 40 px, but at least 120. A repeated id overwrites the
  // dictionary entry with the newer toggle.
  Toggle toggle=new Toggle(name, on) { Width=Math.Max(120, Theme.Width(name, Theme.UI(13))+40), BackColor=Theme.Card,
   Margin=new Padding(0,0,12,4) };
  Games[id]=toggle; games.Controls.Add(toggle);
 }
 static Label Label(string text, int size, FontStyle style, Color colour, Rectangle bounds) {
  return new Label { Text=text, Font=Theme.UI(size, style), ForeColor=colour, BackColor=Theme.Card,
   AutoSize=false, Bounds=bounds, UseMnemonic=false };
 }
 static Control Heading(string text, int y) {
  // The heading is a blank panel that draws its text on paint with letter spacing of 0.08 in the
  // faint colour.
  Panel line=new Panel { Bounds=new Rectangle(24,y,400,18), BackColor=Theme.Card };
  line.Paint += delegate(object s, PaintEventArgs e) {
   Theme.Spaced(e.Graphics, text, Theme.UI(11,FontStyle.Bold), 0, 0, 18, Theme.Faint, .08f);
  };
  return line;
 }
 protected override void OnPaint(PaintEventArgs e) {
  e.Graphics.Clear(Theme.Card);
  // The one-pixel border is drawn at Width-1 and Height-1 so its right and bottom edges fall
  // inside the client area.
  using (Pen line=new Pen(Theme.White(Theme.Card,.1))) e.Graphics.DrawRectangle(line,0,0,Width-1,Height-1);
 }
}
}
