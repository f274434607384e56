using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Infinite {
  public sealed partial class LobbyForm : ChromeForm {
    private async Task SwitchGame(string id) {
      if (game != null || room != null) throw new Exception("Finish the current session first.");
      if (!Variants().Any(v=>Wire.S(v, "id").Equals(id, StringComparison.OrdinalIgnoreCase))) throw new Exception("Unknown game");
      localVariantID=id; Save();
      await Task.FromResult(0);
    }
    private async Task RecoverIdentity() {
      if (closing) return;
      if (game == null) { await Connect(); return; }
      // Captured before any await so later checks can detect a reconnect.
      int recoveryGeneration = generation;
      var replacement=new Api(url,localHTTP);
      await netGate.WaitAsync();
      try {
      var watcher=viewing;
      var response=await Task.Run(()=>replacement.Call("hello",HelloData(watcher==null)));
      // If the form closed or a reconnect began meanwhile, this session is stale; log it out
      // and keep the current api.
      if (closing || recoveryGeneration != generation) {
        await Task.Run(()=>replacement.Call("logout",null));
        return;
      }
      api=replacement;
      refreshAfterGame=true;
      if (watcher != null && !watcher.Ended) {
        response = await watcher.ReauthorizeAsync(replacement);
      }
      // By here api is already replaced; only stale state is dropped.
      if (closing || recoveryGeneration != generation) return;
      state = response;
      ApplyState(state);
      Log("lobby_recovered", D("during_game",true));
      } finally { netGate.Release(); }
    }
  }
}
