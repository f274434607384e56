/*
 * Rebuilds and checks a pair of ROM zip archives against a JSON recipe whose own SHA-256 is fixed
 * by the variant. A recipe whose schema matches SsfpRecipe is checked and then handed to
 * SsfpRecipe.Prepare. Otherwise LoadSource gathers each expected member from the source folder,
 * and ProgramHash must equal Original. Apply then writes the byte edits, and ProgramHash must
 * equal the recipe's program hash. Each archive is then packed or copied into a new directory,
 * re-read with Load, and a JSON report is written under the marker name. Every stage compares
 * lowercase hex SHA-256 digests and throws on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Infinite {
	public static class RomPreparation {
		/// <summary>
		/// Hex SHA-256 that ProgramHash must yield for the unedited sources; "copy" mode also
		/// requires the recipe's program hash to equal it.
		/// </summary>
		const string Original = "35ac2d569893926599b0f68d772e98f412573fb76b305ba3ed910f6136dd2de0";
		static readonly string[] ArchiveNames = new string[] { "sfiii3.zip", "sfiii3nr1.zip" };
		/// <summary>
		/// Caps recipe and report JSON at 16 MiB of text and nesting depth 32; deserialized objects
		/// arrive as Dictionary&lt;string, object&gt;, which Obj and Str unwrap.
		/// </summary>
		static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
		public static string Picked2IFolder;
		/// <summary>
		/// Passed on only to SsfpRecipe.Prepare, with null replaced by an empty array there.
		/// </summary>
		public static string[] OtherRomFolders = new string[0];
		/// <summary>
		/// A JSON value that is not an object fails this cast; Str throws on a missing key.
		/// </summary>
		static Dictionary<string, object> Obj(object value) { return (Dictionary<string, object>)value; }
		static string Str(Dictionary<string, object> value, string key) { return Convert.ToString(value[key]); }
		static string Hash(byte[] bytes) {
			using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
		}
		/// <summary>
		/// Lowercase with no separators, e.g. {0xAB, 0x01} gives "ab01", so digests compare with
		/// plain == against recipe strings.
		/// </summary>
		static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
		static string FileHash(string path) {
			using (FileStream file = File.OpenRead(path))
			using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(file));
		}
		static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
		/// <summary>
		/// Resolves a recipe path inside root. It rejects rooted paths, colons and empty, "." or
		/// ".." segments, so "a//b" fails. After resolving, the full path must still start with
		/// root plus a separator, compared case-insensitively; "patches/x.json" under C:\pkg gives
		/// C:\pkg\patches\x.json.
		/// </summary>
		static string Child(string root, string relative) {
			Require(!string.IsNullOrEmpty(relative) && !Path.IsPathRooted(relative) && !relative.Contains(':') && relative.Split('/', '\\').All(p => p != "" && p != "." && p != ".."), "Invalid ROM preparation path.");
			string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
			Require(full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Invalid ROM preparation path.");
			return full;
		}
		/// <summary>
		/// Accepts only a single flat file name, used for archive members and for the marker file
		/// written into the target.
		/// </summary>
		static void MemberName(string name) { Require(!string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0 && name != "." && name != "..", "Invalid ROM member name."); }
		/// <summary>
		/// Accepts members of 1 byte to 8 MiB. The loop is needed because Stream.Read may return
		/// fewer bytes than asked. The final ReadByte check makes the stream deliver exactly the
		/// declared length, no fewer and no more.
		/// </summary>
		static byte[] Read(ZipArchiveEntry entry) {
			Require(entry.Length > 0 && entry.Length <= 8 * 1024 * 1024, "Invalid ROM member size.");
			byte[] data = new byte[(int)entry.Length];
			using (Stream stream = entry.Open()) {
				int read = 0;
				int count;
				while (read < data.Length && (count = stream.Read(data, read, data.Length - read)) > 0) read += count;
				Require(read == data.Length && stream.ReadByte() == -1, "Invalid ROM member length.");
			}
			return data;
		}
		/// <summary>
		/// Re-reads an archive and requires it to hold exactly the expected members, each with the
		/// recorded size and the digest stored under hashKey. The 200 MiB cap applies both to the
		/// file and to the running sum of declared entry lengths.
		/// </summary>
		static Dictionary<string, byte[]> Load(string path, Dictionary<string, object> expected, string hashKey) {
			Require(new FileInfo(path).Length <= 200L * 1024 * 1024, "ROM archive is too large.");
			Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
			using (ZipArchive archive = ZipFile.OpenRead(path)) {
				// Equal counts plus the per-entry "expected and not yet seen" check below make the
				// entry set identical to the expected set.
				Require(expected.Count > 0 && expected.Count <= 128 && archive.Entries.Count == expected.Count, "Unsupported original ROM archive: " + Path.GetFileName(path));
				long extracted = 0;
				foreach (ZipArchiveEntry entry in archive.Entries) {
					MemberName(entry.FullName);
					Require(expected.ContainsKey(entry.FullName) && !contents.ContainsKey(entry.FullName), "Unexpected or duplicate ROM member: " + entry.FullName);
					extracted += entry.Length;
					Require(extracted <= 200L * 1024 * 1024, "ROM archive is too large.");
					Dictionary<string, object> meta = Obj(expected[entry.FullName]);
					Require(entry.Length == Convert.ToInt64(meta["size"]), "Invalid ROM member size: " + entry.FullName);
					byte[] data = Read(entry);
					Require(Hash(data) == Str(meta, hashKey), "ROM member verification failed: " + entry.FullName);
					contents.Add(entry.FullName, data);
				}
			}
			return contents;
		}

		// Last part of an ROM path, '/' or '\\' both count as a separator.
		static string BaseName(string name) {
			// For example, "a/b\\c.bin" gives "c.bin", and a name with no separator is returned
			// unchanged.
			int index = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
			return index >= 0 ? name.Substring(index + 1) : name;
		}

		// File names for a message, to keep it short.
		static string Names(List<string> names) {
			// Five names give "a, b, c and 2 more".
			return string.Join(", ", names.Take(3)) + (names.Count > 3 ? " and " + (names.Count - 3) + " more" : "");
		}

		/// <summary>
		/// One file entry from either source archive. Digest is computed on first use and cached,
		/// so an entry matching members of both archives is hashed once.
		/// </summary>
		sealed class Candidate {
			public string Archive;
			public string Digest;
			public ZipArchiveEntry Entry;
		}

		/// <summary>
		/// Looks up each expected member of both archives among every file entry in whichever
		/// source archives exist. It fills hashes with each source file's digest and sets
		/// plain[archive] true only when that archive supplied every member from its own exact
		/// entry name. All problems are gathered first and thrown as one RomSourceException.
		/// </summary>
		static Dictionary<string, Dictionary<string, byte[]>> LoadSource(string source, Dictionary<string, object> archives, Dictionary<string, string> hashes, Dictionary<string, bool> plain) {
			// Streams and archives stay open until the finally block, which disposes them in
			// reverse order; each FileStream is held with FileShare.Read, so other writers are
			// refused meanwhile.
			List<IDisposable> open = new List<IDisposable>();
			try {
				Dictionary<string, ZipArchive> files = new Dictionary<string, ZipArchive>();
				List<Candidate> candidates = new List<Candidate>();
				foreach (string name in ArchiveNames) {
					string path = Path.Combine(source, name);
					if (!File.Exists(path)) continue;
					if (new FileInfo(path).Length > 512L * 1024 * 1024) throw new RomSourceException(name + " is far larger than a 3rd Strike ROM archive.");
					FileStream stream;
					try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
					catch (IOException) { throw new RomSourceException(name + " is in use by another program. Close the emulator or the archive tool that has it open, then try again."); }
					catch (UnauthorizedAccessException) { throw new RomSourceException(name + " cannot be read. Check that you have permission to open it."); }
					open.Add(stream);
					// This whole-file digest is later compared with a copied archive in "copy"
					// mode.
					using (SHA256 sha = SHA256.Create()) hashes[name] = Hex(sha.ComputeHash(stream));
					ZipArchive zip;
					try {
						zip = ZipFile.OpenRead(path);
						open.Add(zip);
						// Over 4096 entries is rethrown below as the damaged-archive message.
						if (zip.Entries.Count > 4096) throw new InvalidDataException();
					}
					catch (InvalidDataException) { throw new RomSourceException(name + " is damaged or is not a ZIP archive. Download or copy it again."); }
					files[name] = zip;
					// Entries with an empty Name are directory entries and are never candidates.
					foreach (ZipArchiveEntry entry in zip.Entries) if (entry.Name != "") candidates.Add(new Candidate { Archive = name, Entry = entry });
				}
				// Thrown only when neither archive exists; one absent archive is handled per
				// member below.
				if (files.Count == 0) throw new RomSourceException(string.Join(" and ", ArchiveNames) + " were not found.");
				Dictionary<string, Dictionary<string, byte[]>> found = new Dictionary<string, Dictionary<string, byte[]>>();
				List<string> problems = new List<string>();
				foreach (string archive in ArchiveNames) {
					Dictionary<string, object> expected = Obj(archives[archive]);
					Require(expected.Count > 0 && expected.Count <= 128, "Unknown ROM preparation archives.");
					Dictionary<string, byte[]> copied = new Dictionary<string, byte[]>(StringComparer.Ordinal);
					List<string> wrong = new List<string>(), missing = new List<string>();
					// Starts true only when the entry count matches; any member sourced elsewhere
					// clears it.
					bool whole = files.ContainsKey(archive) && files[archive].Entries.Count == expected.Count;
					string folder = Path.GetFileNameWithoutExtension(archive) + "/";
					foreach (KeyValuePair<string, object> member in expected) {
						MemberName(member.Key);
						Dictionary<string, object> meta = Obj(member.Value);
						long size = Convert.ToInt64(meta["size"]);
						string want = Str(meta, "source");
						Require(size > 0 && size <= 8 * 1024 * 1024, "Invalid ROM member size.");
						// Matches by base name only, case-insensitively, so "x.bin" can be found
						// as "SFIII3/X.BIN" inside the other archive.
						List<Candidate> alternates = candidates.Where(c => string.Equals(BaseName(c.Entry.FullName), member.Key, StringComparison.OrdinalIgnoreCase)).ToList();
						byte[] use = null;
						// This archive first, then another archive's folder named after this archive, then the rest.
						IEnumerable<Candidate> ranked = alternates.Where(c => c.Entry.Length == size).OrderBy(c =>
							c.Archive == archive ? (c.Entry.FullName == member.Key ? 0 : 1) : (c.Entry.FullName.Replace('\\', '/').StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? 2 : 3));
						foreach (Candidate candidate in ranked) {
							byte[] bytes = null;
							// A candidate that fails Read's length checks is skipped rather than
							// ending the search.
							try { bytes = Read(candidate.Entry); } catch (InvalidDataException) { }
							if (bytes == null) continue;
							if (candidate.Digest == null) candidate.Digest = Hash(bytes);
							if (candidate.Digest != want) continue;
							use = bytes;
							if (candidate.Archive != archive || candidate.Entry.FullName != member.Key) whole = false;
							break;
						}
						// Unfound members count as "wrong" if this archive has a same-named entry,
						// or if the archive is absent and another archive has one. Otherwise they
						// count as missing.
						if (use != null) copied.Add(member.Key, use); else if (alternates.Any(c => c.Archive == archive) || (!files.ContainsKey(archive) && alternates.Count > 0)) wrong.Add(member.Key); else missing.Add(member.Key);
					}
					// An absent archive whose members were all found elsewhere raises no problem.
					if (!files.ContainsKey(archive) && missing.Count + wrong.Count > 0) problems.Add(archive + " was not found. It is needed together with " + ArchiveNames.First(a => a != archive) + ".");
					else {
						if (wrong.Count > 0) problems.Add(archive + " is not the original game: " + (wrong.Count == 1 ? "1 file differs" : wrong.Count + " files differ") + " (" + Names(wrong) + "). ROMs with custom colours, translations or other patches cannot be used, and neither can another version of the game.");
						if (missing.Count > 0) problems.Add(archive + " is incomplete: " + Names(missing) + (missing.Count == 1 ? " is" : " are") + " missing.");
					}
					found[archive] = copied;
					plain[archive] = whole;
				}
				// Problems for both archives are reported together, one per line.
				if (problems.Count > 0) throw new RomSourceException(string.Join("\n", problems));
				return found;
			}
			catch (InvalidDataException e) { throw new RomSourceException("These ROM archives could not be read (" + e.Message + ")."); }
			finally { for (int i = open.Count - 1; i >= 0; i--) open[i].Dispose(); }
		}
		/// <summary>
		/// CreateNew fails if the file already exists. Ordinal member order and a fixed timestamp
		/// keep those inputs out of the archive bytes, whose digest is checked against
		/// archive_sha256 in "patch" mode.
		/// </summary>
		static void Pack(string path, Dictionary<string, byte[]> members) {
			using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
				foreach (KeyValuePair<string, byte[]> member in members.OrderBy(m => m.Key, StringComparer.Ordinal)) {
					ZipArchiveEntry entry = zip.CreateEntry(member.Key, CompressionLevel.Optimal);
					entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
					using (Stream output = entry.Open()) output.Write(member.Value, 0, member.Value.Length);
				}
			}
		}
		/// <summary>
		/// 16-bit rotate left for n from 1 to 15; Rol(0x8001, 1) gives 0x0003.
		/// </summary>
		static int Rol(int v, int n) { return ((v << n) | (v >> (16 - n))) & 0xffff; }
		/// <summary>
		/// t is v plus Rol(v, 2) modulo 65536; the result is Rol(t, 4) XOR (t AND (v XOR key)),
		/// always within 16 bits.
		/// </summary>
		static int RotXor(int v, int key) { int t = (v + Rol(v, 2)) & 0xffff; return Rol(t, 4) ^ (t & (v ^ key)); }
		/// <summary>
		/// Derives a 16-bit mask from a 32-bit address by mixing its low and high halves through
		/// two RotXor rounds.
		/// </summary>
		static int Mask(uint a) {
			a ^= 0xA55432B4U; int m = RotXor((int)(a & 0xffff) ^ 0xffff, 0x9981); m ^= (int)(((a >> 16) ^ 0xffff) & 0xffff); m = RotXor(m, 0x0c12); return m ^ (int)(a & 0xffff) ^ 0x9981;
		}
		/// <summary>
		/// Builds a 16 MiB image from eight 2 MiB lanes: byte i of lane L goes to 4*i+L inside the
		/// module's 8 MiB half. For example, module 2, lane 2, byte 5 lands at 8 MiB + 22. Each
		/// 4-byte word is then XORed with Mask of 0x06000000 plus its offset, high byte into bytes
		/// 0 and 2, low byte into 1 and 3, and the whole image is hashed.
		/// </summary>
		internal static string ProgramHash(Dictionary<string, Dictionary<string, byte[]>> archives) {
			byte[] expanded = new byte[16 * 1024 * 1024];
			for (int module = 1; module <= 2; module++)
				for (int lane = 0; lane < 4; lane++) {
					byte[] part;
					string archive = module == 1 ? "sfiii3nr1.zip" : "sfiii3.zip";
					Require(archives[archive].TryGetValue("sfiii3-simm" + module + "." + lane, out part) && part.Length == 2097152, "Invalid program ROM lane.");
					for (int i = 0; i < part.Length; i++) expanded[(module - 1) * 8 * 1024 * 1024 + 4 * i + lane] = part[i];
				}
			for (int i = 0; i < expanded.Length; i += 4) { int m = Mask(0x06000000U + (uint)i); expanded[i] ^= (byte)(m >> 8); expanded[i + 1] ^= (byte)m; expanded[i + 2] ^= (byte)(m >> 8); expanded[i + 3] ^= (byte)m; }
			return Hash(expanded);
		}
		/// <summary>
		/// Edits the member arrays from LoadSource in place, so the later ProgramHash sees the
		/// patched data. Each edit is an [offset, base64] pair, and every member must then match
		/// its "target" digest. Returns the total edit count, which "copy" mode requires to be
		/// zero.
		/// </summary>
		static int Apply(Dictionary<string, Dictionary<string, byte[]>> contents, Dictionary<string, object> archives) {
			int edits = 0;
			foreach (string archive in ArchiveNames)
				foreach (KeyValuePair<string, object> member in Obj(archives[archive])) {
					Dictionary<string, object> recipe = Obj(member.Value);
					byte[] data = contents[archive][member.Key];
					foreach (object item in (System.Collections.IEnumerable)recipe["edits"]) {
						object[] edit = ((System.Collections.IEnumerable)item).Cast<object>().ToArray();
						Require(edit.Length == 2 && edit[0] is int, "Invalid ROM patch offset.");
						int offset = (int)edit[0];
						byte[] replacement = Convert.FromBase64String(Convert.ToString(edit[1]));
						// The long cast keeps offset plus length from wrapping negative near
						// int.MaxValue.
						Require(offset >= 0 && replacement.Length > 0 && (long)offset + replacement.Length <= data.Length, "Invalid ROM patch range.");
						Buffer.BlockCopy(replacement, 0, data, offset, replacement.Length); edits++;
					}
					Require(Hash(data) == Str(recipe, "target"), "Patched member verification failed: " + member.Key);
				}
			return edits;
		}
		public static void Prepare(string package, Dictionary<string, object> variant, string source, string target) {
			string recipePath = Child(package, Str(variant, "rom_patch"));
			Require(FileHash(recipePath) == Str(variant, "rom_patch_sha256"), "ROM patch specification verification failed.");
			Dictionary<string, object> r = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(recipePath, Encoding.UTF8));
			// SsfpRecipe recipes get only the program-hash and marker checks here; the rest is
			// delegated.
			if (r.ContainsKey("schema") && Str(r, "schema") == SsfpRecipe.Schema) {
				Require(Str(r, "program_sha256") == Str(variant, "rom_sha256"), "Patched ROM verification failed");
				string markerName = Str(variant, "marker"); MemberName(markerName); Require(markerName == Str(r, "marker"), "ROM marker specification mismatch.");
				SsfpRecipe.Prepare(package, r, source, OtherRomFolders ?? new string[0], target);
				return;
			}
			Require(Str(r, "schema") == "infinite_rom_preparation_v1", "Unknown ROM preparation specification.");
			string mode = Str(r, "mode"), program = Str(r, "program_sha256");
			Require((mode == "patch" || mode == "copy"), "Unknown ROM preparation mode.");
			Require(program == Str(variant, "rom_sha256") && Str(r, "original_program_sha256") == Original, "Patched ROM verification failed");
			string marker = Str(variant, "marker"); MemberName(marker); Require(marker == Str(r, "marker"), "ROM marker specification mismatch.");
			Dictionary<string, object> specs = Obj(r["archives"]); Require(specs.Count == 2 && ArchiveNames.All(specs.ContainsKey), "Unknown ROM preparation archives.");
			// The target is created only after every source and patch check has passed, so a
			// failure before then leaves nothing behind.
			Require(!Directory.Exists(target) && !File.Exists(target), "Output must be a new directory.");
			Dictionary<string, string> sourceHashes = new Dictionary<string, string>(); Dictionary<string, bool> plainSource = new Dictionary<string, bool>();
			Dictionary<string, Dictionary<string, byte[]>> contents = LoadSource(source, specs, sourceHashes, plainSource);
			Require(ProgramHash(contents) == Original, "Original program verification failed.");
			int edits = Apply(contents, specs);
			string patchedHash = ProgramHash(contents);
			Require(patchedHash == program, "Patched ROM verification failed");
			if (mode == "copy") Require(edits == 0 && program == Original, "Original ROM preparation cannot contain edits.");
			Dictionary<string, object> archiveHashes = mode == "patch" ? Obj(r["archive_sha256"]) : null;
			if (archiveHashes != null) Require(archiveHashes.Count == 2 && ArchiveNames.All(archiveHashes.ContainsKey), "Missing expected ROM archive hashes.");
			Directory.CreateDirectory(target);
			Dictionary<string, string> hashes = new Dictionary<string, string>();
			foreach (string archive in ArchiveNames) {
				string path = Path.Combine(target, archive);
				// A source archive is copied byte for byte only if it was plain; otherwise it is
				// repacked from verified members, e.g. when a member came from the other archive.
				bool copySource = mode == "copy" && plainSource[archive];
				if (copySource) File.Copy(Path.Combine(source, archive), path, false); else Pack(path, contents[archive]);
				// Re-reading the written archive checks each member against its "target" digest.
				Load(path, Obj(specs[archive]), "target");
				hashes[archive] = FileHash(path);
				// "patch" mode compares with archive_sha256, and a copied archive with its source
				// digest; a repacked "copy" archive has no whole-file check.
				if (mode != "copy" || copySource) Require(hashes[archive] == (copySource ? sourceHashes[archive] : Str(archiveHashes, archive)), "Patched archive verification failed");
			}
			Dictionary<string, object> report = new Dictionary<string, object> { { "passed", true }, { "patched_program_sha256", patchedHash }, { "archives", hashes } };
			if (mode == "copy") { report["original_program_sha256"] = Original; report["rom_edits"] = 0; }
			// The report is written last, so the marker file exists only after every check has
			// passed.
			File.WriteAllText(Path.Combine(target, marker), Json.Serialize(report), new UTF8Encoding(false));
		}
	}
}
