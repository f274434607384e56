using System.IO;

namespace Infinite {
  /// <summary>
  /// Names of the files that go with a recorded take (take_&lt;id&gt;.ggpr) in the recordings folder.
  /// </summary>
  public static class Trials {
    /// <summary>The savestate the take starts from, take_&lt;id&gt;.fs.</summary>
    public static string StateFileName(string name) { return Path.GetFileNameWithoutExtension(name) + ".fs"; }
    /// <summary>The upload request that claims the take for submission, take_&lt;id&gt;.request.</summary>
    public static string UploadClaim(string name) { return Path.GetFileNameWithoutExtension(name) + ".request"; }
  }
}
