/*
 * Draws, caches and validates 96-pixel square avatars, fetches uploaded avatars in the background,
 * and provides a control for choosing one. AvatarArt keeps one shared bitmap cache keyed by id. It
 * draws built-in choices the first time they are requested, and it admits downloaded PNG bytes
 * only after Accept has checked their SHA-256 hash and header. AvatarClient collects ids through
 * Queue, and Pump takes them one at a time and awaits Load on a worker thread. Load tries the disk
 * cache before an HTTP fetch, and the bytes then go to Accept before the owner control is
 * repainted. Prepare turns a local image into the PNG bytes that Upload sends, and AvatarPicker
 * paints every choice through Theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Infinite {
  public static class AvatarArt {
    /// <summary>
    /// Width and height of every avatar bitmap; Accept also requires the PNG header fields to state
    /// exactly this size.
    /// </summary>
    public const int Size = 96;
    /// <summary>
    /// 40960 bytes, the limit for accepted, downloaded and disk-cached avatar files.
    /// </summary>
    public const int MaxBytes = 40 * 1024;

    /// <summary>
    /// Entries line up by index with Names, and the picker relies on these seven positions; the
    /// empty entry means initials, for which Get returns null.
    /// </summary>
    public static readonly string[] Choices =
      new string[] { "", "builtin:star", "builtin:bolt", "builtin:wave", "builtin:orbit", "builtin:pixel", "builtin:comet" };

    public static readonly string[] Names =
      new string[] { "Initials", "Star", "Bolt", "Wave", "Orbit", "Pixel", "Comet" };

    /// <summary>
    /// images and order must stay in step: order lists every cached id, least recently used first.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> images = new Dictionary<string, Bitmap>();
    private static readonly LinkedList<string> order = new LinkedList<string>();

    /// <summary>
    /// A cache hit moves the id to the end of order. Only built-in ids are created on demand, so a
    /// hash that Accept has not yet stored returns null, which Queue uses to tell what still needs
    /// fetching.
    /// </summary>
    public static Bitmap Get(string id) {
      if (string.IsNullOrEmpty(id)) return null;
      Bitmap image;
      if (images.TryGetValue(id, out image)) {
        order.Remove(id);
        order.AddLast(id);
        return image;
      }
      if (!Choices.Contains(id)) return null;
      image = Builtin(id);
      Add(id, image);
      return image;
    }

    /// <summary>
    /// Replacing an id disposes its old bitmap. Past 512 entries, ids are taken from the front of
    /// order and their bitmaps disposed, so the cache holds at most 512 images.
    /// </summary>
    private static void Add(string id, Bitmap image) {
      Bitmap old;
      if (images.TryGetValue(id, out old)) {
        old.Dispose();
        order.Remove(id);
      }
      images[id] = image;
      order.AddLast(id);
      while (images.Count > 512) {
        string expired = order.First.Value;
        order.RemoveFirst();
        images[expired].Dispose();
        images.Remove(expired);
      }
    }

    /// <summary>
    /// The hash of the bytes must equal the id. The first eight bytes and bytes 12 to 15 must match
    /// fixed values, and the four-byte big-endian fields at offsets 16 and 20 must each read
    /// 0,0,0,96.
    /// </summary>
    public static void Accept(string id, byte[] data) {
      if (!IsHash(id) || data.Length > MaxBytes || Hash(data) != id ||
          data.Length < 24 || !data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
          data[12] != 73 || data[13] != 72 || data[14] != 68 || data[15] != 82 ||
          data[16] != 0 || data[17] != 0 || data[18] != 0 || data[19] != Size ||
          data[20] != 0 || data[21] != 0 || data[22] != 0 || data[23] != Size) {
        throw new InvalidDataException("Invalid avatar response");
      }
      // The decoder runs with validation on and must agree on size and format. Copying into a new
      // Bitmap lets the cached image outlive the stream.
      using (var stream = new MemoryStream(data))
      using (var image = Image.FromStream(stream, true, true)) {
        if (image.Width != Size || image.Height != Size || image.RawFormat.Guid != ImageFormat.Png.Guid)
          throw new InvalidDataException("Invalid avatar dimensions");
        Add(id, new Bitmap(image));
      }
    }

    /// <summary>
    /// Shapes are laid out around the centre (48,48) on a background from Theme.AvatarColor; Get
    /// only calls this for non-empty entries of Choices.
    /// </summary>
    private static Bitmap Builtin(string id) {
      var bitmap = new Bitmap(Size, Size);
      using (var graphics = Graphics.FromImage(bitmap))
      using (var pen = new Pen(Theme.Ink, 6) { StartCap = LineCap.Round, EndCap = LineCap.Round })
      using (var ink = new SolidBrush(Theme.Ink)) {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Theme.AvatarColor(id));
        switch (id) {
          case "builtin:star":
            var points = new PointF[10];
            // Ten vertices 36 degrees apart, alternating radius 30 and 13; i=0 gives angle -π/2
            // and the top tip at (48,18).
            for (int i = 0; i < 10; i++) {
              double angle = -Math.PI / 2 + i * Math.PI / 5.0;
              float radius = i % 2 == 0 ? 30 : 13;
              points[i] = new PointF(48 + (float)(Math.Cos(angle) * radius), 48 + (float)(Math.Sin(angle) * radius));
            }
            graphics.FillPolygon(ink, points);
            break;
          case "builtin:bolt":
            graphics.FillPolygon(ink, new[] { new Point(51, 15), new Point(25, 53), new Point(45, 53), new Point(39, 81), new Point(71, 40), new Point(52, 40) });
            break;
          case "builtin:wave":
            // i takes 30, 48 and 66, giving three stacked curves.
            for (int i = 30; i <= 66; i += 18)
              graphics.DrawCurve(pen, new[] { new Point(17, i), new Point(34, i - 8), new Point(62, i + 8), new Point(79, i) });
            break;
          case "builtin:orbit":
            graphics.DrawEllipse(pen, 18, 30, 60, 36);
            graphics.FillEllipse(ink, 38, 38, 20, 20);
            graphics.FillEllipse(ink, 66, 24, 12, 12);
            break;
          case "builtin:pixel":
            // A 5-by-5 grid with an 11-pixel pitch and 8-pixel squares starting at 22, filled
            // where x+y is even or in the middle column.
            for (int y = 0; y < 5; y++)
              for (int x = 0; x < 5; x++)
                if ((x + y) % 2 == 0 || x == 2) graphics.FillRectangle(ink, 22 + x * 11, 22 + y * 11, 8, 8);
            break;
          case "builtin:comet":
            graphics.FillEllipse(ink, 40, 39, 32, 32);
            graphics.DrawLine(pen, 26, 23, 44, 41);
            graphics.DrawLine(pen, 19, 41, 34, 56);
            graphics.DrawLine(pen, 43, 17, 58, 32);
            break;
        }
      }
      return bitmap;
    }

    public static bool IsHash(string id) {
      // \A and \z reject any extra character, including a trailing newline, so only exactly 64
      // lowercase hex digits pass.
      return id != null && Regex.IsMatch(id, "\\A[0-9a-f]{64}\\z");
    }
    public static bool Valid(string id) {
      // True for every built-in choice, including the empty initials entry, and for any
      // well-formed hash.
      return Choices.Contains(id) || IsHash(id);
    }
    public static string Hash(byte[] data) {
      // Produces 64 lowercase hex digits, the same form IsHash accepts, so uploaded avatar ids are
      // hashes of their bytes.
      using (var hasher = SHA256.Create()) {
        return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
      }
    }
    public static byte[] Prepare(string path) {
      // The file-size check comes before any decoding. After it, 4096 by 2048 (exactly 8388608
      // pixels) passes, while 4096 by 4096 fails.
      if (new FileInfo(path).Length > 2L * 1024 * 1024) throw new InvalidDataException("Choose a PNG or JPEG image up to 2 MiB.");
      using (var stream = File.OpenRead(path))
      using (var source = Image.FromStream(stream, true, true)) {
        if ((source.RawFormat.Guid != ImageFormat.Png.Guid && source.RawFormat.Guid != ImageFormat.Jpeg.Guid) ||
            source.Width > 4096 || source.Height > 4096 || (long)source.Width * source.Height > 8L * 1024 * 1024)
          throw new InvalidDataException("Choose a PNG or JPEG up to 4096 pixels per side and 8 megapixels.");
        // The first byte of property 0x112 indexes the table; entry 0 only pads it so values 1 to
        // 8 map directly. Rotation happens before the crop, so the width and height below are
        // post-rotation.
        if (source.PropertyIdList.Contains(0x112)) {
          int orientation = source.GetPropertyItem(0x112).Value[0];
          var rotations = new RotateFlipType[] {
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone,
            RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone,
            RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone
          };
          if (orientation >= 1 && orientation <= 8) source.RotateFlip(rotations[orientation]);
        }
        using (var canvas = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          using (var graphics = Graphics.FromImage(canvas)) {
            // SourceCopy writes source pixels, alpha included, without blending them over the
            // canvas.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Takes a centred square of side min(width, height): a 300 by 200 image gives side 200
            // starting at x=50, scaled to 96 by 96.
            int side = Math.Min(source.Width, source.Height);
            graphics.DrawImage(source, new Rectangle(0, 0, Size, Size), (source.Width - side) / 2, (source.Height - side) / 2, side, side, GraphicsUnit.Pixel);
          }
          using (var output = new MemoryStream()) {
            // Output is always a Size-by-Size PNG, the form Accept checks for.
            canvas.Save(output, ImageFormat.Png);
            return output.ToArray();
          }
        }
      }
    }
  }

  public sealed class AvatarClient : IDisposable {
    private readonly Control owner;
    private Api server;
    private string directory = "";
    private readonly Queue<string> queue = new Queue<string>();
    /// <summary>
    /// Holds ids that are queued or being loaded, so each id is fetched at most once at a time.
    /// </summary>
    private readonly HashSet<string> pending = new HashSet<string>();
    /// <summary>
    /// Earliest UTC time at which a failed id may be queued again.
    /// </summary>
    private readonly Dictionary<string, DateTime> retry = new Dictionary<string, DateTime>();
    private bool running;
    private bool disposed;

    public AvatarClient(Control owner) { this.owner = owner; }
    public void Configure(Api api, string cache) {
      // Switching to a different Api object drops queued work and back-offs. Pump copies server
      // and directory for each id, so a load already under way keeps its old values.
      if (!object.ReferenceEquals(server, api)) { queue.Clear(); pending.Clear(); retry.Clear(); }
      server = api;
      directory = cache;
    }
    public void Queue(IEnumerable<string> ids) {
      if (disposed || server == null) return;
      // At most 512 distinct ids are considered per call. An id is skipped if it is not a hash, is
      // already cached, is pending, is still backing off, or if pending has reached 512.
      foreach (var id in ids.Distinct().Take(512)) {
        DateTime next;
        if (AvatarArt.IsHash(id) && AvatarArt.Get(id) == null && !pending.Contains(id) &&
            (!retry.TryGetValue(id, out next) || next <= DateTime.UtcNow) && pending.Count < 512) {
          pending.Add(id); queue.Enqueue(id);
        }
      }
      // A running Pump sees new entries because its loop re-checks queue on every pass.
      if (!running) Pump();
    }
    /// <summary>
    /// Loads one id at a time. After each await, the loop resumes on the synchronization context
    /// captured when Pump started, which is where Accept and the shared collections are used.
    /// </summary>
    private async void Pump() {
      running = true;
      try {
        while (queue.Count > 0 && !disposed) {
          string id = queue.Dequeue();
          var api = server; string cache = directory;
          try {
            byte[] data = await Task.Run(() => Load(api, cache, id));
            if (disposed || owner.IsDisposed) break;
            AvatarArt.Accept(id, data); owner.Invalidate(true);
          } catch { retry[id] = DateTime.UtcNow.AddSeconds(30); } finally { pending.Remove(id); }
          // Once more than 1024 back-offs exist they are all cleared at once.
          if (retry.Count > 1024) retry.Clear();
        }
      } finally { running = false; }
    }
    /// <summary>
    /// An empty cache path skips the disk. A cached file is used only if it is at most MaxBytes and
    /// hashes to the id; otherwise the loop falls through to the network.
    /// </summary>
    private static byte[] Load(Api api, string cache, string id) {
      string file = cache == "" ? "" : Path.Combine(cache, id + ".png");
      if (file != "") try {
        if (File.Exists(file) && new FileInfo(file).Length <= AvatarArt.MaxBytes) {
          byte[] data = File.ReadAllBytes(file);
          if (AvatarArt.Hash(data) == id) return data;
        }
      } catch (IOException) { }
      var request = (HttpWebRequest)WebRequest.Create(new Uri(api.Base, "avatars/" + id + ".png"));
      // No proxy, 4-second timeouts and no redirects. A non-200 status, any other media type, or a
      // declared length over MaxBytes is rejected.
      request.Proxy = null; request.Timeout = 4000; request.ReadWriteTimeout = 4000; request.AllowAutoRedirect = false;
      byte[] bytes;
      using (var response = (HttpWebResponse)request.GetResponse()) {
        if (response.StatusCode != HttpStatusCode.OK || response.ContentType.Split(';')[0] != "image/png" ||
            response.ContentLength > AvatarArt.MaxBytes) throw new InvalidDataException("Invalid avatar response");
        using (var source = response.GetResponseStream())
        using (var output = new MemoryStream()) {
          var chunk = new byte[4096]; int got;
          // Counting the bytes actually read enforces MaxBytes even when Content-Length is absent
          // or wrong.
          while ((got = source.Read(chunk, 0, chunk.Length)) > 0) {
            if (output.Length + got > AvatarArt.MaxBytes) throw new InvalidDataException("Avatar is too large");
            output.Write(chunk, 0, got);
          }
          bytes = output.ToArray();
        }
      }
      // Checked before writing, so cached files always match their hash names.
      if (AvatarArt.Hash(bytes) != id) throw new InvalidDataException("Avatar hash mismatch");
      if (file != "") try {
        Directory.CreateDirectory(cache);
        // A unique temporary file is moved into place only if no file exists yet, and is deleted
        // either way. Two writers of one id write identical bytes because the name is their hash.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); if (!File.Exists(file)) File.Move(temporary, file); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Keeps the 512 most recently written hash-named PNGs. Disk errors are ignored because the
        // bytes are already in hand.
        foreach (var expired in new DirectoryInfo(cache).GetFiles("*.png")
            .Where(f => AvatarArt.IsHash(Path.GetFileNameWithoutExtension(f.Name))).OrderByDescending(f => f.LastWriteTimeUtc).Skip(512)) expired.Delete();
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
      return bytes;
    }
    /// <summary>
    /// A synchronous PUT with the id and bearer headers. A reply longer than 4096 characters is
    /// rejected, and success needs a hash in its avatar field.
    /// </summary>
    public static Dictionary<string, object> Upload(Api api, byte[] data) {
      if (data.Length > 2 * 1024 * 1024) throw new InvalidDataException("Avatar is too large");
      var request = (HttpWebRequest)WebRequest.Create(new Uri(api.Base, "avatar"));
      request.Method = "PUT"; request.Proxy = null; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false;
      request.ContentType = "image/png"; request.ContentLength = data.Length;
      request.Headers["X-Infinite-Id"] = api.ID; request.Headers["Authorization"] = "Bearer " + api.Token;
      try {
        using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream())) {
          var text = new char[4097]; int count = reader.ReadBlock(text, 0, text.Length);
          if (count > 4096) throw new InvalidDataException("Invalid avatar response");
          var result = Wire.Parse(new string(text, 0, count));
          if (!AvatarArt.IsHash(Wire.S(result, "avatar"))) throw new InvalidDataException("Invalid avatar response");
          return result;
        }
      } catch (WebException error) {
        // For an HTTP error whose body is at most 4096 characters, the server's error text becomes
        // the exception message. If parsing throws ArgumentException, the generic message below is
        // used.
        if (error.Response != null) using (var response = error.Response)
        using (var reader = new StreamReader(response.GetResponseStream())) {
          var text = new char[4097]; int count = reader.ReadBlock(text, 0, text.Length);
          if (count <= 4096) try { throw new InvalidOperationException(Wire.S(Wire.Parse(new string(text, 0, count)), "error")); } catch (ArgumentException) { }
        }
        throw new InvalidOperationException("Avatar upload failed. Check your connection and retry.", error);
      }
    }
    /// <summary>
    /// A running Pump stops at its next check of disposed, and Queue ignores later calls.
    /// </summary>
    public void Dispose() { disposed = true; queue.Clear(); pending.Clear(); }
  }

  /// <summary>
  /// Seven 42-pixel tiles on a 51-pixel pitch, tile i starting at x = i*51+2; an uploaded hash is
  /// shown separately at x=365.
  /// </summary>
  public sealed class AvatarPicker : Control {
    /// <summary>
    /// Either a Choices entry or a hash. Assigning it directly does not raise Changed.
    /// </summary>
    public string Avatar = "";
    public string Person = "";
    public event Action Changed;
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// Last tile index under the mouse; the tooltip is only reset when this changes.
    /// </summary>
    private int hovered = -1;
    public AvatarPicker() {
      Size = new Size(512, 56); TabStop = true; AccessibleName = "Choose avatar: initials, star, bolt, wave, orbit, pixel or comet";
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Disposed += delegate { tips.Dispose(); };
    }
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(Theme.Card);
      for (int i = 0; i < AvatarArt.Choices.Length; i++) {
        var rect = new Rectangle(i * 51 + 2, 4, 42, 42);
        Theme.Avatar(e.Graphics, rect, Person, 10, Theme.UI(15, FontStyle.Bold), null, 1, AvatarArt.Choices[i]);
        if (Avatar == AvatarArt.Choices[i]) Theme.Stroke(e.Graphics, Rectangle.Inflate(rect, 2, 2), 11, Theme.Accent, 2, DashStyle.Solid);
      }
      if (AvatarArt.IsHash(Avatar)) {
        var rect = new Rectangle(365, 4, 42, 42);
        Theme.Avatar(e.Graphics, rect, Person, 10, Theme.UI(15, FontStyle.Regular), null, 1, Avatar);
        Theme.Stroke(e.Graphics, Rectangle.Inflate(rect, 2, 2), 11, Theme.Accent, 2, DashStyle.Solid);
      }
    }
    private void SelectAt(int at) {
      // Clicks past the seventh tile, such as on the uploaded image, give 7 or more and are
      // ignored.
      if (at < 0 || at >= AvatarArt.Choices.Length) return;
      Avatar = AvatarArt.Choices[at]; AccessibleDescription = AvatarArt.Names[at]; Invalidate();
      if (Changed != null) Changed();
    }
    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      // Only the band y=4 to 47 selects. X/51 maps X=120 to tile 2, and the gap at X=47 still
      // picks tile 0.
      if (e.Button == MouseButtons.Left && e.Y >= 4 && e.Y < 48) SelectAt(e.X / 51);
      base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      int at = e.X / 51;
      if (at != hovered) { hovered = at; tips.SetToolTip(this, at >= 0 && at < 7 ? AvatarArt.Names[at] : "Uploaded image"); }
      base.OnMouseMove(e);
    }
    protected override bool IsInputKey(Keys key) {
      // Claiming the arrow keys keeps them from moving focus, so OnKeyDown receives them.
      return key == Keys.Left || key == Keys.Right || base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      // at is -1 when Avatar is a hash. Clamping to 0 to 6 means Right then selects tile 0, Left
      // stays at 0, and the arrows stop at either end.
      int at = Array.IndexOf(AvatarArt.Choices, Avatar);
      if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left) {
        SelectAt(Math.Max(0, Math.Min(6, at + (e.KeyCode == Keys.Right ? 1 : -1)))); e.Handled = true;
      }
      base.OnKeyDown(e);
    }
  }
}
