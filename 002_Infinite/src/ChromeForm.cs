using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Infinite {

// a borderless window that draws its own title bar: the form supplies the minimise, maximise
// and close buttons and lets any control of its bar drag the window, as UpdateWindow does.
public class ChromeForm : Form {
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);

    public ChromeForm() {
        FormBorderStyle = FormBorderStyle.None;
    }

    /// <summary>
    /// three equal buttons side by side; the caller docks the panel and sets its width.
    /// </summary>
    protected Control WindowControls() {
        var panel = new Panel { Size = new Size(132, 34), Margin = Padding.Empty };
        var minimise = new FlatButton("–", ButtonKind.Ghost) { AccessibleName = "Minimize" };
        var maximise = new FlatButton("□", ButtonKind.Ghost) { AccessibleName = "Maximize" };
        var close = new FlatButton("✕", ButtonKind.Ghost) { AccessibleName = "Close" };
        minimise.Click += delegate { WindowState = FormWindowState.Minimized; };
        maximise.Click += delegate {
            // without a border a maximised form would cover the taskbar, so it stops at the work area.
            if (WindowState != FormWindowState.Maximized) MaximizedBounds = Screen.FromControl(this).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        };
        close.Click += delegate { Close(); };
        FlatButton[] buttons = { minimise, maximise, close };
        foreach (var b in buttons) { b.TabStop = false; b.Font = Theme.UI(14); panel.Controls.Add(b); }
        panel.Layout += delegate {
            for (int i = 0; i < buttons.Length; i++) buttons[i].SetBounds(i * panel.Width / 3, 0, panel.Width / 3, panel.Height);
        };
        return panel;
    }

    protected void AttachWindowDrag(Control c) {
        c.MouseDown += delegate(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            // WM_NCLBUTTONDOWN on the caption (0xA1, HTCAPTION 2): the system moves the window.
            ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        };
    }

    /// <summary>
    /// Mono's DrawToBitmap paints a control without its children, so each visible child is painted
    /// over it at its place, bottom of the z-order first; where the children are already there this
    /// paints the same pixels again.
    /// </summary>
    public new void DrawToBitmap(Bitmap bitmap, Rectangle bounds) {
        base.DrawToBitmap(bitmap, bounds);
        using (var g = Graphics.FromImage(bitmap)) PaintChildren(this, g, bounds.Location);
    }

    // The same for a control outside the form's tree (an open popup's content or a modal).
    protected static void DrawWhole(Control c, Bitmap bitmap) {
        c.DrawToBitmap(bitmap, new Rectangle(Point.Empty, c.Size));
        using (var g = Graphics.FromImage(bitmap)) PaintChildren(c, g, Point.Empty);
    }

    static void PaintChildren(Control parent, Graphics g, Point at) {
        // Children are clipped to their parent, so what a scrolling panel hides stays hidden.
        var outer = g.Clip; g.IntersectClip(new Rectangle(at, parent.ClientSize));
        foreach (var c in parent.Controls.Cast<Control>().Reverse().Where(c => c.Visible && c.Width > 0 && c.Height > 0)) {
            var place = new Point(at.X + c.Left, at.Y + c.Top);
            using (var image = new Bitmap(c.Width, c.Height)) { c.DrawToBitmap(image, new Rectangle(Point.Empty, c.Size)); g.DrawImage(image, place); }
            PaintChildren(c, g, place);
        }
        g.Clip = outer;
    }
}
}
