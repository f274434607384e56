/*
 * Shows a borderless progress window while an update delegate runs. When the window is shown, Work
 * runs on a pool thread with Report and Announce as its callbacks. Those callbacks post to the UI
 * thread with BeginInvoke, set the heading, line, eta, notes and fraction fields, and request a
 * repaint that OnPaint draws from them. The window cannot be closed until Work ends, and then it
 * closes itself. Smoke fills the same fields with sample values and saves a rendering to an image
 * file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite {
      internal sealed class UpdateWindow : Form {
            [DllImport("user32.dll")] static extern bool ReleaseCapture();
            [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);

            /// <summary>
            /// Receives Report(text, done, total) and Announce(version, notes); it is called off
            /// the UI thread.
            /// </summary>
            public Action<Action<string, long, long>, Action<string, string>> Work;

            string heading = "Checking for updates…", line = "", eta = "", notes = "";
            /// <summary>
            /// A negative value means progress is unknown, so OnPaint draws a moving segment.
            /// </summary>
            double fraction = -1.0;
            /// <summary>
            /// Set by the worker before Close is posted, so FormClosing lets that close through.
            /// </summary>
            bool finished;
            readonly Timer marquee = new Timer { Interval = 40 };
            readonly Stopwatch reportClock = Stopwatch.StartNew();
            /// <summary>
            /// Starting at −80 means the first report is never throttled, even one with empty text,
            /// because its phase would match the empty lastPhase.
            /// </summary>
            long lastTick = -80;
            string lastPhase = "";

            public UpdateWindow() {
                  Text = "Infinite";
                  ClientSize = new Size(520, 200);
                  StartPosition = FormStartPosition.CenterScreen;
                  FormBorderStyle = FormBorderStyle.None;
                  ShowInTaskbar = true;
                  BackColor = Theme.Main; ForeColor = Theme.Ink;
                  Font = Theme.UI(13f);
                  DoubleBuffered = true;
                  try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                  // Repaints only while progress is unknown, to animate the moving segment.
                  marquee.Tick += delegate { if (fraction < 0) Invalidate(); };
                  marquee.Start();
                  Shown += delegate {
                        if (Work == null) return;
                        Task.Run(delegate {
                              // Exceptions from Work are swallowed; the finally block ensures the
                              // window closes however Work ends.
                              try { Work(Report, Announce); } catch { } finally {
                                    finished = true;
                                    // BeginInvoke throws if the window handle is already gone;
                                    // that case is ignored.
                                    try { BeginInvoke((Action)Close); } catch { }
                              }
                        });
                  };
                  // Any close attempt is cancelled while Work runs; a window without Work closes
                  // normally.
                  FormClosing += delegate(object s, FormClosingEventArgs e) { if (!finished && Work != null) e.Cancel = true; };
                  FormClosed += delegate { marquee.Dispose(); };
                  MouseDown += delegate(object s, MouseEventArgs e) {
                        if (e.Button != MouseButtons.Left) return;
                        ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
                  };
            }

            void Announce(string version, string text) {
                  try {
                        BeginInvoke((Action)delegate {
                              // "Infinite_1.05b" becomes "Infinite 1.05b", then "1.05b", so the
                              // heading reads "Updating to 1.05b".
                              heading = "Updating to " + version.Replace('_', ' ').Replace("Infinite ", "");
                              notes = text ?? "";
                              Grow(); Invalidate();
                        });
                  } catch { }
            }

            // Fit the window to the notes, keeping it centred where it was.
            void Grow() {
                  // Allows one more line than the notes have, up to 6. Two-line notes give 3 lines
                  // and a height of 200 + 30 + 54 = 284; eight lines cap at 6, giving 338.
                  var lines = notes == "" ? 0 : Math.Min(6, notes.Split('\n').Length + 1);
                  var height = 200 + (notes == "" ? 0 : 30 + lines * 18);
                  if (ClientSize.Height != height) {
                        // The centre is taken from the outer bounds before resizing, so the window
                        // grows equally up and down.
                        var center = new Point(Left + Width / 2, Top + Height / 2);
                        ClientSize = new Size(520, height);
                        Location = new Point(center.X - Width / 2, center.Y - Height / 2);
                  }
            }

            void Report(string text, long done, long total) {
                  // Every "Downloading" and "Retrying" text shares one phase key, so their reports
                  // are throttled together; any other text is its own phase.
                  var phase = text.StartsWith("Downloading") ? "download" : text.StartsWith("Retrying") ? "retry" : text;
                  var now = reportClock.ElapsedMilliseconds;
                  // A report is dropped only if it has the same phase, is not final (done <
                  // total), and comes within 80 ms of the last one passed. Reports at 0, 50 and 90
                  // ms keep 0 and 90. Phase changes and completion always get through.
                  if (phase == lastPhase && done < total && now - lastTick < 80) return;
                  lastTick = now; lastPhase = phase;
                  try {
                        BeginInvoke((Action)delegate {
                              var byteReport = text.StartsWith("Downloading") || text.StartsWith("Retrying");
                              // The first non-byte report replaces the "Checking" heading;
                              // Announce may overwrite it later.
                              if (!byteReport && heading.StartsWith("Checking")) heading = text.TrimEnd('.') + "…";
                              // Clamped to [0, 1]; a total of zero or less switches to
                              // indeterminate.
                              fraction = total > 0 ? Math.Max(0, Math.Min(1, (double)done / total)) : -1.0;
                              // For example "Verifying." with done 3 and total 10 becomes
                              // "Verifying 3 of 10".
                              line = byteReport ? text : text.TrimEnd('.') + (total > 0 ? " " + done + " of " + total : "");
                              // Bytes are shown in units of 1048576: done 5242880 and total
                              // 10485760 give "5.0 / 10.0 MB".
                              eta = byteReport ? (done / 1048576.0).ToString("0.0") + " / " + (total / 1048576.0).ToString("0.0") + " MB" : "";
                              Invalidate();
                        });
                  } catch { }
            }

            protected override void OnPaint(PaintEventArgs e) {
                  var g = e.Graphics;
                  var single = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                  g.Clear(Theme.Main);
                  using (var pen = new Pen(Theme.White(Theme.Main, 0.10))) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                  Theme.Text(g, "∞", Theme.UI(18f), new Rectangle(24, 18, 20, 24), Theme.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                  Theme.Text(g, "Infinite", Theme.UI(13f), new Rectangle(46, 18, 200, 24), Theme.Title, single);
                  Theme.Text(g, heading, Theme.UI(20f, FontStyle.Bold), new Rectangle(24, 52, Width - 48, 30), Theme.Ink, single);
                  var bar = new RectangleF(24, 96, Width - 48, 6);
                  Theme.Fill(g, bar, 3, Theme.White(Theme.Main, 0.08));
                  if (fraction >= 0)
                        Theme.Fill(g, new RectangleF(bar.X, bar.Y, Math.Max(6, (float)(bar.Width * fraction)), 6), 3, Theme.Accent);
                  else {
                        // Cycles from 0 to 1 every 1400 ms; masking with int.MaxValue keeps the
                        // tick count non-negative after it wraps.
                        var position = (float)(((Environment.TickCount & int.MaxValue) % 1400) / 1400.0);
                        var segment = bar.Width * 0.28f;
                        // x runs from bar.X − segment to the bar's right end, so the segment
                        // slides in from the left and out on the right. With a width of 472,
                        // position 0 gives −108.16 and position 1 gives 496. The clip hides the
                        // overhang.
                        var x = bar.X + (bar.Width + segment) * position - segment;
                        var region = g.Clip;
                        g.SetClip(bar);
                        Theme.Fill(g, new RectangleF(x, bar.Y, segment, 6), 3, Theme.Accent);
                        // Restores the previous clip so later text is not clipped to the bar.
                        g.Clip = region;
                  }
                  Theme.Text(g, line, Theme.UI(12f), new Rectangle(24, 108, 300, 20), Theme.Ink2, single);
                  Theme.Text(g, eta, Theme.UI(12f), new Rectangle(296, 108, Width - 320, 20), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                  var y = 140;
                  if (notes != "") {
                        Theme.Spaced(g, "IN THIS UPDATE", Theme.UI(11f, FontStyle.Bold), 24, y, 16, Theme.Faint, 0.08f);
                        y += 20;
                        // Measures the wrapped notes up to 200 px; they are drawn no taller than
                        // 110 px.
                        var height = TextRenderer.MeasureText(notes, Theme.UI(13f), new Size(Width - 48, 200),
                              TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
                        Theme.Text(g, notes, Theme.UI(13f), new Rectangle(24, y, Width - 48, Math.Min(110, height + 2)),
                              Theme.Ink2, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                        // y moves by the capped height so the footer sits just below the visible
                        // notes.
                        y += Math.Min(110, height) + 12;
                  }
                  Theme.Text(g, "The lobby opens when this finishes. Your profile, settings and replays stay as they are.",
                        Theme.UI(12f), new Rectangle(24, y, Width - 48, 36), Theme.Faint,
                        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }

            // Headless render to an image file; never shown to the player.
            public static void Smoke(string path) {
                  using (var window = new UpdateWindow()) {
                        window.heading = "Updating to 1.05b";
                        window.notes = "Faster automatic updates\nClear progress while downloading small files";
                        window.fraction = 0.62; window.line = "Downloading 3215 of 5769 files"; window.eta = "354.9 / 572.9 MB";
                        // Grow sizes the window for the sample notes; CreateControl creates the
                        // handle so DrawToBitmap can render without the window being shown. Work
                        // stays null, so nothing runs.
                        window.Grow(); window.CreateControl();
                        using (var bitmap = new Bitmap(window.Width, window.Height)) {
                              window.DrawToBitmap(bitmap, new Rectangle(0, 0, window.Width, window.Height));
                              bitmap.Save(path);
                        }
                  }
            }
      }
}
