/*
 * Prepares a replay runtime directory from one manifest variant, and may rebuild its ROM archives
 * from a JSON patch. Prepare resolves every relative path under the payload root through Child. It
 * returns at once when the variant names no replay_patch. Otherwise it checks the runtime files
 * and the patch against their recorded hashes, then rebuilds each listed archive into a temporary
 * zip: members already at their target hash are copied, members at their source hash get base64
 * byte edits, and the result is re-verified with Matches before it replaces the destination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Infinite {
    public static class ReplayVault {
        /// <summary>
        /// Returns the "variants" entries followed by any "replay_variants" entries, and throws if
        /// "variants" is absent.
        /// </summary>
        public static Dictionary<string, object>[] Variants(Dictionary<string, object> manifest) {
            IEnumerable<Dictionary<string, object>> variants = ((IEnumerable)manifest["variants"]).Cast<Dictionary<string, object>>();
            Object replayVariants;
            if (manifest.TryGetValue("replay_variants", out replayVariants))
                variants = variants.Concat(((IEnumerable)replayVariants).Cast<Dictionary<string, object>>());
            return variants.ToArray();
        }

        static string Child(string root, string relative) {
            // Rejects empty, rooted, "." and ".." segments and empty segments such as "a//b"
            // before combining, and the prefix check below catches anything that still resolves
            // outside root.
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Split(new[] { '/', '\\' }).Any(p => p == ".." || p == "." || p == ""))
                throw new IOException("Invalid replay runtime path.");
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The prefix ends in a separator, so a sibling folder such as "root2" is not taken as
            // inside "root". The comparison ignores case.
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid replay runtime path.");
            return full;
        }

        /// <summary>
        /// Lowercase hex with no dashes, the form compared against the manifest "target" and
        /// "source" strings.
        /// </summary>
        static string Hash(byte[] data) {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Bytes(ZipArchiveEntry entry) {
            // Missing members and members over 16 MiB (16777216 bytes) are refused before anything
            // is read into memory.
            if (entry == null || entry.Length > 16777216) throw new IOException("Invalid replay ROM member.");
            using (Stream input = entry.Open())
            using (MemoryStream output = new MemoryStream()) {
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        static bool Matches(string path, Dictionary<string, object> entries) {
            if (!File.Exists(path)) return false;
            try {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                    return zip.Entries.Count == entries.Count && entries.All(kv => {
                        ZipArchiveEntry entry = zip.GetEntry(kv.Key);
                        return entry != null && Hash(Bytes(entry)) == Wire.S((Dictionary<string, object>)kv.Value, "target");
                    });
            } catch (InvalidDataException) {
                // A corrupt or unreadable zip counts as not matching, which forces a rebuild
                // instead of an exception.
                return false;
            }
        }

        public static string Prepare(string payload, Dictionary<string, object> variant) {
            string relative = Wire.S(variant, "path");
            // An empty path means the payload root itself.
            string runtime = relative == "" ? Path.GetFullPath(payload) : Child(payload, relative);
            if (Wire.S(variant, "replay_patch") == "")
                return runtime;
            // A patched runtime must sit under runtime-vault/, because its roms folder gets
            // rewritten.
            if (!relative.StartsWith("runtime-vault/", StringComparison.Ordinal))
                throw new IOException("Invalid replay vault location.");
            Dictionary<string, object> runtimeFiles = (Dictionary<string, object>)variant["runtime_files"];
            foreach (KeyValuePair<string, object> file in runtimeFiles)
                if (ReplayCapture.FileHash(Child(runtime, file.Key)) != Convert.ToString(file.Value))
                    throw new IOException("Replay runtime verification failed. Repair or reinstall Infinite.");
            string patch = Child(payload, Wire.S(variant, "replay_patch"));
            if (ReplayCapture.FileHash(patch) != Wire.S(variant, "replay_patch_sha256"))
                throw new IOException("Replay ROM patch verification failed.");
            if (new FileInfo(patch).Length > 16777216) throw new IOException("Replay ROM patch exceeds the supported size.");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 };
            // The serializer's length limit matches the 16 MiB file cap checked above.
            Dictionary<string, object> manifest = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(patch));
            Dictionary<string, object> archives = (Dictionary<string, object>)manifest["archives"];
            string sourceRelative = Wire.S(variant, "replay_source");
            string source = sourceRelative == "" ? Path.GetFullPath(payload) : Child(payload, sourceRelative);
            Directory.CreateDirectory(Path.Combine(runtime, "roms"));
            foreach (KeyValuePair<string, object> archive in archives) {
                // Only these two archive names are accepted. Another key aborts preparation, and
                // archives already processed earlier in the loop stay as written.
                if (archive.Key != "sfiii3.zip" && archive.Key != "sfiii3nr1.zip")
                    throw new IOException("Unknown replay ROM archive.");
                Dictionary<string, object> entries = (Dictionary<string, object>)archive.Value;
                string destination = Path.Combine(runtime, "roms", archive.Key);
                // An archive that already matches every target hash is skipped, so repeated calls
                // do no extra work.
                if (Matches(destination, entries)) continue;
                // The unique temporary name sits beside the destination, so Replace or Move stays
                // within one folder.
                string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    using (ZipArchive input = ZipFile.OpenRead(Path.Combine(source, "roms", archive.Key)))
                    using (ZipArchive output = ZipFile.Open(temporary, ZipArchiveMode.Create)) {
                        foreach (KeyValuePair<string, object> member in entries) {
                            Dictionary<string, object> edit = (Dictionary<string, object>)member.Value;
                            byte[] data = Bytes(input.GetEntry(member.Key));
                            string actual = Hash(data);
                            // A member already at its target is copied unchanged. A member at its
                            // source is patched. Any other hash aborts.
                            if (actual != Wire.S(edit, "target")) {
                                if (actual != Wire.S(edit, "source"))
                                    throw new IOException("The installed ROM does not match this replay conversion. Run Setup first.");
                                foreach (Object operation in (IEnumerable)edit["edits"]) {
                                    object[] parts = ((IEnumerable)operation).Cast<object>().ToArray();
                                    int offset = Convert.ToInt32(parts[0]);
                                    byte[] replacement = Convert.FromBase64String(Convert.ToString(parts[1]));
                                    // The sum is computed as a long so it cannot overflow. For
                                    // example, offset 10 with 4 replacement bytes needs
                                    // data.Length of at least 14.
                                    if (offset < 0 || offset + (long)replacement.Length > data.Length)
                                        throw new IOException("Invalid replay ROM patch range.");
                                    Buffer.BlockCopy(replacement, 0, data, offset, replacement.Length);
                                }
                                // The hash of the whole member after all edits must equal its
                                // target.
                                if (Hash(data) != Wire.S(edit, "target"))
                                    throw new IOException("Replay ROM conversion failed verification.");
                            }
                            using (Stream stream = output.CreateEntry(member.Key, CompressionLevel.Optimal).Open())
                                stream.Write(data, 0, data.Length);
                        }
                    }
                    // The finished temporary archive is reopened and checked before it is swapped
                    // in.
                    if (!Matches(temporary, entries)) throw new IOException("Replay ROM archive failed verification.");
                    if (File.Exists(destination)) File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination);
                } finally {
                    // Removes the temporary file after a failure; after a successful Replace or
                    // Move it no longer exists.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            return runtime;
        }
    }
}
