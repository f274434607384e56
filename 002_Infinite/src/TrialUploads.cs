using System.IO;

namespace Infinite {
  /// <summary>
  /// Where a recorded take stands in its upload, read from the files beside it: the request that
  /// claims it, the server's receipt and the last upload error.
  /// </summary>
  public static class TrialUploads {
    /// <summary>
    /// Why the take cannot be submitted, or null when it can.
    /// </summary>
    public static string SubmissionBlocker(string directory, string name) {
      string take = Path.GetFileNameWithoutExtension(name);
      if (!TrialSubmissionClient.ValidTake(take) || !string.Equals(Path.GetFullPath(Path.GetDirectoryName(name)),
        Path.GetFullPath(directory).TrimEnd('\\', '/'), System.StringComparison.OrdinalIgnoreCase))
        return "This file is not a recorded take.";
      if (!File.Exists(Path.Combine(directory, take + "_submission.json")))
        return "The recorder did not finish this take. Record it again.";
      if (!File.Exists(Path.Combine(directory, Trials.StateFileName(name))))
        return "The take's starting state is missing. Record it again.";
      string status = Receipt(directory, take);
      if (status == "pending") return "Submitted. It is waiting for review.";
      if (status == "accepted") return "Accepted by the review team. Thank you!";
      return null;
    }

    /// <summary>
    /// "incomplete" without its starting state, "submitting" while claimed, else the receipt's
    /// review status, "failed" after a failed upload, or "saved".
    /// </summary>
    public static string State(string directory, string name, string stateFile, System.Func<bool> claimed) {
      if (!File.Exists(Path.Combine(directory, stateFile))) return "incomplete";
      if (claimed()) return "submitting";
      string take = Path.GetFileNameWithoutExtension(name), status = Receipt(directory, take);
      if (status != "") return status;
      return File.Exists(Path.Combine(directory, take + ".error.txt")) ? "failed" : "saved";
    }

    static string Receipt(string directory, string take) {
      string path = Path.Combine(directory, take + ".receipt.json");
      try { return File.Exists(path) && new FileInfo(path).Length <= 16384 ? Wire.S(Wire.Parse(File.ReadAllText(path)), "status") : ""; }
      catch (System.Exception) { return ""; }
    }
  }
}
