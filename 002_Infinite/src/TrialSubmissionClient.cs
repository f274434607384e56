using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Infinite {
  /// <summary>
  /// Sends recorded takes for review. A take is take_&lt;id&gt;: its manifest
  /// take_&lt;id&gt;_submission.json, the recording take_&lt;id&gt;.ggpr and its starting state. Queue
  /// writes the take_&lt;id&gt;.request that the lobby form's pump uploads one at a time.
  /// </summary>
  public static class TrialSubmissionClient {
    static readonly Regex Take = new Regex(@"^take_[A-Za-z0-9-]{1,40}$");

    /// <summary>A take name is also a file name stem, so only a plain, short name passes.</summary>
    public static bool ValidTake(string take) { return take != null && Take.IsMatch(take); }

    public static void Queue(string recordings, string name) {
      string take = Path.GetFileNameWithoutExtension(name);
      if (!ValidTake(take)) throw new InvalidDataException("This is not a recorded take.");
      string stem = Path.Combine(recordings, take);
      if (!File.Exists(stem + "_submission.json")) throw new FileNotFoundException("The take's submission file is missing. Record it again.");
      // A take sent again drops what its last upload left: the error and the receipt.
      File.Delete(stem + ".error.txt"); File.Delete(stem + ".receipt.json");
      File.WriteAllText(stem + ".request", take, new UTF8Encoding(false));
      File.WriteAllText(stem + ".status", "Queued. It will submit when you are connected.");
    }

    /// <summary>
    /// The manifest must name this take. The recording and its starting state travel as base64
    /// with their SHA-256, so the server can check what it stores.
    /// </summary>
    public static Dictionary<string, object> Bundle(string recordings, string take) {
      if (!ValidTake(take)) throw new InvalidDataException("Invalid submission request.");
      string stem = Path.Combine(recordings, take), manifestPath = stem + "_submission.json";
      if (new FileInfo(manifestPath).Length > 65536) throw new InvalidDataException("The take's submission file is too large.");
      Dictionary<string, object> manifest = Wire.Parse(File.ReadAllText(manifestPath));
      if (Wire.S(manifest, "take") != take) throw new InvalidDataException("The submission file belongs to another take.");
      var files = new Dictionary<string, object>();
      foreach (string file in new[] { take + ".ggpr", Trials.StateFileName(take) }) {
        string path = Path.Combine(recordings, file);
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("The take is too large to submit.");
        byte[] bytes = File.ReadAllBytes(path);
        using (SHA256 hash = SHA256.Create())
          files[file] = Wire.D("sha256", BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(),
            "data", Convert.ToBase64String(bytes));
      }
      return Wire.D("manifest", manifest, "files", files);
    }

    /// <summary>
    /// With a bundle, submits it and returns the receipt {id, status}. Without one, returns the
    /// player's submissions {submissions: [{manifest, status, reason}]}.
    /// </summary>
    public static Dictionary<string, object> Request(Api api, Dictionary<string, object> bundle) {
      if (api == null) throw new InvalidOperationException("Connect to the lobby to submit trials.");
      return bundle == null ? api.Call("trial_submissions", new Dictionary<string, object>()) : api.Call("trial_submit", bundle);
    }
  }
}
