using System;

namespace Infinite {
  /// <summary>
  /// A native checkpoint as the emulator writes it (journal event 1, epoch*.checkpoint): a 12-byte
  /// identity of tag "INFS", int32 layout and int32 RAM length, then the body. Two checkpoints of
  /// one game session share those 12 bytes.
  /// Layout 1 describes itself: int32 RAM offset at 12 and int32 frame at 16, the RAM anywhere
  /// from byte 24 on. Layout 0 is the fixed layout of the earlier core: a host latch byte at 12,
  /// CPU registers at 13 to 535, a 512-byte sound buffer at 536 to 1047 and the RAM from 1048.
  /// The latch and the sound buffer follow host timing, so hashes leave them out; that layout is
  /// reported as unknown.
  /// </summary>
  public static class NativeState {
    const int Tag = 0x53464E49; // "INFS"
    const int Undescribed = 1048;

    /// <summary>
    /// The RAM's position in state, for the checkpoint that fills length bytes from offset, or -1
    /// when the bytes are not a complete checkpoint.
    /// </summary>
    public static int RamOffset(byte[] state, int offset, int length, out bool unknown) {
      unknown = false;
      if (state == null || offset < 0 || length < 24 || length > 16777216 || (long)offset + length > state.Length ||
        BitConverter.ToInt32(state, offset) != Tag) return -1;
      int layout = BitConverter.ToInt32(state, offset + 4), ram = BitConverter.ToInt32(state, offset + 8);
      if (ram < 1) return -1;
      if (layout == 0) {
        unknown = true;
        return length >= Undescribed && (long)Undescribed + ram <= length ? offset + Undescribed : -1;
      }
      if (layout != 1) return -1;
      int at = BitConverter.ToInt32(state, offset + 12);
      return at >= 24 && (long)at + ram <= length ? offset + at : -1;
    }

    public static bool Valid(byte[] data) {
      bool unknown;
      return data != null && RamOffset(data, 0, data.Length, out unknown) >= 0;
    }
  }
}
