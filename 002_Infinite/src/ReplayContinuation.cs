namespace Infinite {
  /// <summary>
  /// Where a recording resumes after a crew handover: the agreed replay prefix file (header,
  /// starting state and Frame inputs), the checkpoint the new native session starts from, and
  /// the agreed digest of the prefix inputs. ReplayCapture checks all three before it records on.
  /// </summary>
  public sealed class ReplayContinuation {
    public readonly string Prefix, Inputs;
    public readonly int Frame;
    public readonly byte[] Checkpoint;
    public ReplayContinuation(string prefix, int frame, byte[] checkpoint, string inputs) {
      Prefix = prefix; Frame = frame; Checkpoint = checkpoint; Inputs = inputs;
    }
  }
}
