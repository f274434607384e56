using System;
using System.Collections.Generic;
using System.Linq;

namespace Infinite {
  /// <summary>
  /// Input delay in 60 Hz frames: the 0-8 range the settings allow, and the automatic choice from
  /// a measured round trip.
  /// </summary>
  public static class FrameDelayPolicy {
    public const int Minimum = 0, Maximum = 8;
    const double FrameMs = 1000d / 60;

    public static int Clamp(int frames) { return Math.Max(Minimum, Math.Min(Maximum, frames)); }

    /// <summary>
    /// One-way latency (half the median round trip) plus jitter, rounded up to whole frames.
    /// </summary>
    public static int Automatic(double medianRtt, double jitter) {
      return Clamp((int)Math.Ceiling((Math.Max(0, medianRtt) / 2 + Math.Max(0, jitter)) / FrameMs));
    }

    /// <summary>
    /// The delay a match with this ping would use, e.g. "delay 2 auto" or "delay 3 manual";
    /// automatic without a ping gives "delay auto".
    /// </summary>
    public static string Preview(double ping, bool automatic, int manual) {
      if (!automatic) return "delay " + Clamp(manual) + " manual";
      return ping < 0 ? "delay auto" : "delay " + Automatic(ping, 0) + " auto";
    }
  }

  /// <summary>
  /// Picks the player to ping next: the selected player while its ping is older than 5 seconds,
  /// otherwise the available player with no ping or the oldest one past 30 seconds. A player
  /// asked for is not asked again within that same interval, so an unreachable one does not
  /// hold the queue.
  /// </summary>
  public class LobbyProbeSchedule {
    const double SelectedSeconds = 5, RosterSeconds = 30;
    readonly Dictionary<string, DateTime> asked = new Dictionary<string, DateTime>();

    public string Next(IEnumerable<string> ids, string selected, DateTime now, Func<string, double> age) {
      var list = ids.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
      foreach (string gone in asked.Keys.Where(id => !list.Contains(id)).ToArray()) asked.Remove(gone);
      Func<string, double, bool> due = (id, seconds) => {
        double a = age(id);
        DateTime last;
        return (a < 0 || a >= seconds) && (!asked.TryGetValue(id, out last) || (now - last).TotalSeconds >= seconds);
      };
      string pick = list.Contains(selected) && due(selected, SelectedSeconds) ? selected
        : list.Where(id => due(id, RosterSeconds)).OrderByDescending(id => age(id) < 0 ? double.MaxValue : age(id)).FirstOrDefault();
      if (pick != null) asked[pick] = now;
      return pick;
    }
  }
}
