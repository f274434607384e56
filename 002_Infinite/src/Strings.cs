/*
 * Holds shared constants and the enums naming icon, message bar and button styles; ProgramHash has
 * 64 hex digits, the length of a SHA-256 hex string.
 */
using System.Windows.Forms;

namespace Infinite {
  static class HardwareBuild {
    public const string ProgramHash =
      "8e83b8a737bfe56aa54c0e0571b188531e760062e3281b7a87f327095fdbcbe2";
  }

  static class UpdateKey {
    public const string X = "323baafdd7669304672a5c083956e4586a1e49c4d6b6c10a8948122530c5175c";
    public const string Y = "df82d03e2a88afbbaef32d4d1d85a24348f565eba2913fa56d4131dd9e626569";
  }

  public enum IconKind { Search, Settings, Lobby, Filter, Close, Copy }

  public enum BarKind { Watch, Sent, Error, Info }

  public enum ButtonKind { Outline, Accent, Live, Ghost, Soon, Plain, Primary, Secondary }
}
