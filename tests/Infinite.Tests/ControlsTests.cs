using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Infinite;
using Xunit;

public class ControlsTests {
    sealed class Strip : TabStrip {
        public void Key(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
        public void Press(int x) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0)); }
    }
    sealed class Switch : Toggle {
        public Switch() : base("Auto input delay (ping + jitter)", true) { }
        public void Press() { OnClick(EventArgs.Empty); }
    }

    [Fact]
    public void PingLevelDropsAsTheRoundTripGrowsAndIsZeroWhenUnmeasured() {
        Assert.Equal(new[] { 0, 4, 3, 2, 1 }, new[] { -1.0, 30, 60, 150, 400 }.Select(Theme.PingLevel));
    }

    [Fact]
    public void TabStripSwitchesButNeverToADisabledTab() {
        var tabs = new Strip();
        tabs.Add("chat", "Chat"); tabs.Add("live", "Live"); tabs.Add("rooms", "Rooms · soon"); tabs.Disabled.Add("rooms");
        tabs.Add("replays", "Replays"); tabs.Selected = "chat";
        var seen = new List<string>();
        tabs.Changed += seen.Add;
        tabs.Key(Keys.Right); tabs.Key(Keys.Right); tabs.Key(Keys.Right);
        Assert.Equal(new[] { "live", "replays" }, seen);
        for (int x = 0; x < tabs.Width; x++) { tabs.Press(x); Assert.NotEqual("rooms", tabs.Selected); }
        tabs.Press(1);
        int count = seen.Count;
        tabs.Selected = "chat";
        Assert.Equal("chat", seen.Last());
        Assert.Equal(count, seen.Count);
    }

    [Fact]
    public void ToggleFlipsOnClickAndReportsOnlyRealChanges() {
        var toggle = new Switch();
        int changes = 0;
        toggle.CheckedChanged += delegate { changes++; };
        toggle.Press();
        toggle.Checked = false;
        Assert.False(toggle.Checked);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ScrollBarKeepsItsValueInsideTheRange() {
        var bar = new SlimScrollBar();
        int moves = 0;
        bar.ValueChanged += delegate { moves++; };
        bar.SetRange(100, 20, 80);
        bar.SetRange(30, 20, bar.Value);
        Assert.Equal(30, bar.Value);
        bar.Value -= 50;
        Assert.Equal(0, bar.Value);
        Assert.Equal(3, moves);
    }

    // A touchpad's wheel steps are smaller than a notch (120): each scrolls its share, in the chat and on the bar itself.
    [Fact]
    public void ASmallWheelStepScrollsItsShareOfANotch() {
        var feed = new ChatFeed();
        feed.Bar.SetRange(1000, 160, 500);
        Action<Control> wheel = c => c.GetType().GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, -40) });
        wheel(feed);
        Assert.Equal(520, feed.Bar.Value);
        wheel(feed.Bar);
        Assert.Equal(526, feed.Bar.Value);
    }
}
