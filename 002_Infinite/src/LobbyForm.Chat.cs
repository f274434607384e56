/*
 * Sends chat text and profile actions as requests and applies each returned state to the form,
 * with a flag allowing only one chat send at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Infinite {
  public sealed partial class LobbyForm : ChromeForm {
    async Task SendChat() {
      if (chatSending || chatInput.Text.Trim() == "") { return; }
      chatSending = true; sendChat.Enabled = false;
      var text = chatInput.Text;
      try {
        // The input is cleared only if unchanged since sending, so text typed meanwhile survives.
        try { var s = await Request("chat", D("text", text)); if (chatInput.Text == text) { chatInput.Clear(); } ApplyState(s); } catch (Exception e) { Failure(e.Message); }
      } finally { chatSending = false; sendChat.Enabled = prepared; }
    }
    async Task Social(Dictionary<string,object> p, string action) {
      if (p == null) { return; }
      // Any action other than favourite or like reads the blocked flag.
      var key = action == "favourite" ? "favourite" : action == "like" ? "liked" : "blocked";
      // Like sends only the profile; others send the flag inverted, e.g. blocked true sends
      // enabled false.
      ApplyState(await Request(action, action == "like" ? D("profile", Wire.S(p, "profile_id")) : D("profile", Wire.S(p, "profile_id"), "enabled", !Flag(p, key))));
    }
  }
}
