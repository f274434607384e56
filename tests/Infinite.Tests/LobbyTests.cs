using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Infinite;
using Xunit;

public class LobbyTests {
    static IEnumerable<Control> All(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }

    [Fact]
    public void DemoModeReachesTheLobbyAndSavesItsScreenshot() {
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        string status = null;
        var thread = new Thread(() => {
            var form = new LobbyForm(null, png);
            // Runs after the form's own Shown handler, which builds the demo lobby and saves the
            // screenshot before the close it queues.
            form.Shown += delegate {
                status = All(form).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Connected"));
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(60000));
        try {
            Assert.Equal("Connected · 12 online · 3 looking to play", status);
            Assert.True(new FileInfo(png).Length > 0);
        } finally { File.Delete(png); }
    }
}
