namespace Infinite {
  /// <summary>
  /// A handover point a controller proposes: the whole-match frame, the paused native checkpoint
  /// there, its state digest and the digest of every input before the frame. The two controllers
  /// must agree on State and Inputs before the recorder commits up to Frame.
  /// </summary>
  public sealed class CrewReplayBoundary {
    public readonly int Frame;
    public readonly byte[] Checkpoint;
    public readonly string State, Inputs;
    public CrewReplayBoundary(int frame, byte[] checkpoint, string inputsHash) {
      // Hashing first refuses a checkpoint that is not a complete native state.
      State = ReplayCapture.ArcadeStateHash(checkpoint);
      Frame = frame; Checkpoint = checkpoint; Inputs = inputsHash;
    }
  }
}
