using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Infinite {
  /// <summary>
  /// Reads a trial recording (.ggpr): the recorder journal, tag "INFJRN1\0" then records of int32
  /// type, int32 frame, int32 payload length and the payload. The recorder notes what it recorded
  /// (game, build, room, ...) as UTF-8 JSON in an advisory record of type 3.
  /// </summary>
  public static class ReplayFormat {
    public static Dictionary<string, object> ReadMeta(byte[] data) {
      if (data == null || data.Length < 8 || Encoding.ASCII.GetString(data, 0, 8) != "INFJRN1\0")
        throw new InvalidDataException("Not a trial recording.");
      for (int at = 8; at < data.Length; ) {
        if (data.Length - at < 12) throw new InvalidDataException("The recording is truncated.");
        int type = BitConverter.ToInt32(data, at), payload = BitConverter.ToInt32(data, at + 8);
        at += 12;
        if (payload < 0 || payload > data.Length - at) throw new InvalidDataException("The recording is truncated.");
        if (type == 3) return Wire.Parse(Encoding.UTF8.GetString(data, at, payload));
        at += payload;
      }
      throw new InvalidDataException("The recording has no description.");
    }
  }
}
