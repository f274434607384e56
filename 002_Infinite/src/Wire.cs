using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Infinite {
  /// <summary>
  /// Dictionary and JSON helpers shared by the lobby, the transport and the local files.
  /// </summary>
  public static class Wire {
    /// <summary>
    /// Game ids that name one shared game under another id (alias -> shared id). No variant of the
    /// catalogue is an alias of another, so each id stands for itself.
    /// </summary>
    public static readonly Dictionary<string, string> SharedGames = new Dictionary<string, string>();

    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }; }

    /// <summary>
    /// A missing key, a null value or a null dictionary give "". Other values are written
    /// invariantly, so a bool gives "True" or "False".
    /// </summary>
    public static string S(Dictionary<string, object> d, string key) {
      object v;
      return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// A missing key, a null value or "" give 0; a number in text form is converted.
    /// </summary>
    public static int I(Dictionary<string, object> d, string key) {
      string s = S(d, key);
      return s == "" ? 0 : Convert.ToInt32(d[key], CultureInfo.InvariantCulture);
    }

    public static Dictionary<string, object> Parse(string json) { return Serializer().Deserialize<Dictionary<string, object>>(json); }

    public static string Json(object value) { return Serializer().Serialize(value); }

    /// <summary>
    /// Arguments alternate key and value; a later duplicate key overwrites an earlier one.
    /// </summary>
    public static Dictionary<string, object> D(params object[] pairs) {
      var result = new Dictionary<string, object>();
      for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
      return result;
    }

    /// <summary>
    /// HMAC-SHA256 of the UTF-8 data under the UTF-8 key, as 64 lowercase hex digits.
    /// </summary>
    public static string Mac(string key, string data) {
      using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
        return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(data ?? "")));
    }

    internal static string Hex(byte[] b) {
      var s = new StringBuilder(b.Length * 2);
      foreach (byte x in b) s.Append(x.ToString("x2"));
      return s.ToString();
    }
  }
}
