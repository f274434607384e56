using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Infinite {
  /// <summary>
  /// The profile folder: its settings file (profile.json) and the per-scope credentials, which are
  /// kept encrypted for the current user.
  /// </summary>
  public class ProfileStore {
    public readonly string DirectoryPath;
    public readonly Dictionary<string, object> Data;
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Infinite profile credential");

    string SettingsPath { get { return Path.Combine(DirectoryPath, "profile.json"); } }

    /// <summary>
    /// The seed gives the starting values; whatever the saved settings file holds wins over it.
    /// </summary>
    public ProfileStore(string directory, Dictionary<string, object> seed) {
      DirectoryPath = directory;
      Directory.CreateDirectory(directory);
      Data = seed == null ? new Dictionary<string, object>() : new Dictionary<string, object>(seed);
      if (File.Exists(SettingsPath)) {
        var saved = Wire.Parse(File.ReadAllText(SettingsPath, Encoding.UTF8));
        if (saved != null) foreach (var pair in saved) Data[pair.Key] = pair.Value;
      }
    }

    /// <summary>
    /// Written to a temporary file first, so a failed write leaves the previous settings intact.
    /// </summary>
    public void Save() {
      string temporary = SettingsPath + ".tmp";
      File.WriteAllText(temporary, Wire.Json(Data), new UTF8Encoding(false));
      if (File.Exists(SettingsPath)) File.Replace(temporary, SettingsPath, null);
      else File.Move(temporary, SettingsPath);
    }

    /// <summary>
    /// The profile's own secret for a scope (64 lowercase hex), made on first use and kept
    /// protected for the current Windows user, so a copied profile folder does not carry it.
    /// </summary>
    public string Credential(string scope) {
      string folder = Path.Combine(DirectoryPath, "credentials");
      string path = Path.Combine(folder, Wire.Mac("Infinite credential scope", (scope ?? "").ToLowerInvariant()) + ".bin");
      if (File.Exists(path))
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
      var secret = new byte[32];
      using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
      string value = Wire.Hex(secret);
      Directory.CreateDirectory(folder);
      File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
      return value;
    }
  }
}
