using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Infinite {
  /// <summary>
  /// This PC's client key: 64 lowercase hex digits, made once from random bytes and kept in
  /// %LOCALAPPDATA%\Infinite\client.key, then served from memory.
  /// </summary>
  public static class IdentityCache {
    static readonly object gate = new object();
    static string current;
    public static string Current() {
      lock (gate) {
        if (current != null) return current;
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Infinite"),
          path = Path.Combine(directory, "client.key");
        string stored = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (!Regex.IsMatch(stored, "^[0-9a-f]{64}$")) {
          byte[] key = new byte[32];
          using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(key);
          stored = BitConverter.ToString(key).Replace("-", "").ToLowerInvariant();
          Directory.CreateDirectory(directory);
          NativeCrewRuntime.Atomic(path, System.Text.Encoding.ASCII.GetBytes(stored));
        }
        return current = stored;
      }
    }
  }
}
