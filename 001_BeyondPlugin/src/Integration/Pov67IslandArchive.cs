/*
 * Copies every file and subdirectory under a source folder into an "originals" folder beside a
 * manifest, handling one filesystem entry per call to Step, and never deletes the source. Step
 * moves through phases: prepare the archive root, check for conflicts and load any committed
 * manifest, walk the source copying or re-verifying each entry, walk the copy to prove it holds
 * exactly the recorded entries, then publish or compare the manifest. Both walks share a stack of
 * directory cursors and the _directories and _files collections, keyed by '/'-separated relative
 * paths. Any exception latches _failed, so later calls throw instead of resuming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Copies island files into an archive and verifies every copy against a manifest.
    /// The original files are never removed.
    /// </summary>
    internal sealed class Pov67IslandArchive
    {
        /// <summary>
        /// Caps on entry counts, nesting depth and byte sizes; the size constants work out to 16
        /// MiB per file, 512 MiB in total and 8 MiB for the manifest.
        /// </summary>
        private const int MaximumFiles = 4096;
        private const int MaximumDirectories = 256;
        private const int MaximumDepth = 16;
        private const long MaximumFileBytes = 16L * 1024 * 1024;
        private const long MaximumTotalBytes = 512L * 1024 * 1024;
        private const int MaximumManifestBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Path comparisons ignore case only where the directory separator is a backslash, so
        /// relative keys match the way that platform treats names.
        /// </summary>
        private static readonly StringComparison PathComparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        private static readonly StringComparer PathComparer =
            Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>
        /// One open directory listing in the depth-first walk, read lazily one entry per step;
        /// Relative is the directory's key and Depth is 0 for a walk root.
        /// </summary>
        private sealed class Cursor : IDisposable
        {
            internal readonly string Relative;
            internal readonly int Depth;
            internal readonly IEnumerator<string> Entries;
            internal Cursor(string path, string relative, int depth)
            {
                Relative = relative;
                Depth = depth;
                Entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            }
            public void Dispose() { Entries.Dispose(); }
        }

        private readonly string _source;
        private readonly string _archive;
        private readonly string _originals;
        private readonly long _world;
        /// <summary>
        /// The manifest found on disk in phase 1, or null; when set, the source must reproduce it
        /// exactly instead of a new one being written.
        /// </summary>
        private JObject _committed;
        /// <summary>
        /// Running total of copied file bytes, checked against MaximumTotalBytes.
        /// </summary>
        private long _bytes;
        /// <summary>
        /// Step's current stage, 0 through 4, advanced only after a stage succeeds.
        /// </summary>
        private int _phase;
        /// <summary>
        /// Entries counted while walking the copy in phase 3; they must end equal to the sizes of
        /// _files and _directories.
        /// </summary>
        private int _seenFiles;
        private int _seenDirectories;
        private bool _done;
        private bool _failed;
        /// <summary>
        /// Depth-first stack of cursors; the top cursor supplies the next entry.
        /// </summary>
        private readonly Stack<Cursor> _walk = new Stack<Cursor>();
        /// <summary>
        /// Relative paths recorded during the source walk; the manifest is built from this set and
        /// _files.
        /// </summary>
        private readonly HashSet<string> _directories = new HashSet<string>(PathComparer);
        private readonly Dictionary<string, JObject> _files = new Dictionary<string, JObject>(PathComparer);
        internal string ManifestPath { get; }

        internal Pov67IslandArchive(string sourceRoot, string archiveRoot, long world)
        {
            // World 0 is refused because the manifest records this value and ReadManifest requires
            // it to match.
            if (world == 0) throw new ArgumentOutOfRangeException(nameof(world));
            _source = Normalize(sourceRoot);
            _archive = Normalize(archiveRoot);
            _world = world;
            var data = Normalize(BeyondDataPaths.Root);
            // Source and archive must both lie strictly below the data root, share the same parent
            // and differ, for example <root>/islands beside <root>/islands-archive.
            if (!Inside(_source, data) || !Inside(_archive, data) ||
                !string.Equals(Path.GetDirectoryName(_source), Path.GetDirectoryName(_archive),
                    PathComparison) || string.Equals(_source, _archive, PathComparison))
                throw new InvalidDataException("Island reset originals must use separate sibling folders in Beyond's external local store.");
            _originals = Path.Combine(_archive, "originals");
            ManifestPath = Path.Combine(_archive, "manifest.json");
        }

        /// <summary>
        /// Performs one unit of work and returns false while more remains; it returns true once the
        /// manifest is published or matched, and on every later call. Callers loop until true, and
        /// any exception leaves this instance unable to finish.
        /// </summary>
        internal bool Step()
        {
            if (_done) return true;
            if (_failed) throw new InvalidDataException(
                "Island reset archival failed; all original evidence was retained.");
            try {
                if (_phase == 0) {
                    // Phase 0 refuses reparse points anywhere on either root's ancestor chain,
                    // then creates the archive folder and checks its chain again now that it
                    // exists.
                    SafeAncestors(_source); SafeAncestors(_archive);
                    if (File.Exists(_source) || File.Exists(_archive))
                        throw new InvalidDataException("Island archive root is a file.");
                    Directory.CreateDirectory(_archive); SafeAncestors(_archive); _phase = 1;
                    return false;
                }
                if (_phase == 1) {
                    SafeAncestors(_originals);
                    // A leftover .tmp or .bak manifest, or a file where the originals folder
                    // belongs, stops the run rather than guessing how an earlier attempt ended.
                    if (File.Exists(_originals) || File.Exists(ManifestPath + ".tmp") ||
                        File.Exists(ManifestPath + ".bak"))
                        throw new InvalidDataException("Island archive has conflicting or interrupted originals; evidence retained.");
                    // With an existing manifest the run becomes a verification: later steps check
                    // entries against it instead of accepting new ones.
                    if (File.Exists(ManifestPath)) _committed = ReadManifest();
                    Directory.CreateDirectory(_originals); SafeAncestors(_originals);
                    // A missing source folder leaves the walk empty, so the result is a manifest
                    // with no directories and no files.
                    if (Directory.Exists(_source)) _walk.Push(new Cursor(_source, "", 0));
                    _phase = 2;
                    return false;
                }
                if (_phase == 2) {
                    if (_walk.Count != 0) { WalkSource(); return false; }
                    // Phase 3 walks the copy just built, starting from its root at depth 0.
                    _walk.Push(new Cursor(_originals, "", 0)); _phase = 3;
                    return false;
                }
                if (_phase == 3) {
                    if (_walk.Count != 0) { WalkOriginals(); return false; }
                    // Every entry found in the copy was matched to a recorded one, so equal counts
                    // mean nothing recorded is missing.
                    if (_seenFiles != _files.Count || _seenDirectories != _directories.Count)
                        throw new InvalidDataException("Island archive originals are incomplete; source records retained.");
                    _phase = 4;
                    return false;
                }
                // Both arrays are sorted ordinally, so the same tree always yields the same JSON
                // and a committed manifest can be compared whole with DeepEquals.
                var manifest = new JObject {
                    ["schema"] = 1, ["world"] = _world, ["epoch"] = 67,
                    ["directories"] = new JArray(_directories.OrderBy(value => value, StringComparer.Ordinal)),
                    ["files"] = new JArray(_files.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value))
                };
                if (_committed != null) {
                    if (!JToken.DeepEquals(_committed, manifest))
                        throw new InvalidDataException("Island archive manifest differs from its exact originals.");
                } else PublishManifest(manifest);
                _done = true; return true;
            } catch {
                // Disposing the remaining cursors releases their enumerators; the rethrow keeps
                // the original exception, and _failed blocks any retry on this instance.
                _failed = true;
                while (_walk.Count != 0) _walk.Pop().Dispose();
                throw;
            }
        }

        /// <summary>
        /// Handles one source entry: a finished listing is popped, a directory is recorded,
        /// mirrored and pushed, and a file is copied or re-checked, then recorded with its length
        /// and SHA-256.
        /// </summary>
        private void WalkSource()
        {
            var cursor = _walk.Peek(); if (!cursor.Entries.MoveNext()) { _walk.Pop().Dispose(); return; }
            var source = Normalize(cursor.Entries.Current);
            var relative = Relative(source, _source);
            var attributes = File.GetAttributes(source); RejectLink(attributes);
            if ((attributes & FileAttributes.Directory) != 0) {
                // A top-level directory named epochs is skipped entirely, neither recorded nor
                // copied.
                if (cursor.Depth == 0 && string.Equals(relative, "epochs", PathComparison)) return;
                // Depth grows by one per nested level, so with MaximumDepth 16 a directory 17
                // levels down fails; a failed Add also rejects a name seen twice.
                if (cursor.Depth + 1 > MaximumDepth || _directories.Count >= MaximumDirectories ||
                    !_directories.Add(relative))
                    throw new InvalidDataException("Island archive directory count/depth exceeds its bound.");
                var copy = Child(_originals, relative); SafeAncestors(copy);
                // Against a committed manifest, a new directory means the source changed, and a
                // missing copy means the archive lost data.
                if (_committed != null && !ManifestDirectory(relative))
                    throw new InvalidDataException("Island source changed after its archive committed.");
                if (_committed != null && !Directory.Exists(copy))
                    throw new InvalidDataException("Committed island archive directory is missing; source retained.");
                Directory.CreateDirectory(copy); SafeAncestors(copy);
                _walk.Push(new Cursor(source, relative, cursor.Depth + 1)); return;
            }
            if (_files.Count >= MaximumFiles || _files.ContainsKey(relative))
                throw new InvalidDataException("Island archive file count exceeds its bound.");
            var destination = Child(_originals, relative); SafeAncestors(destination);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan)) {
                // The total check subtracts instead of adding, which avoids overflow: with 510 MiB
                // already counted, a 3 MiB file fails because 510 > 512 - 3.
                var length = input.Length; if (length > MaximumFileBytes || length < 0 || _bytes > MaximumTotalBytes - length)
                    throw new InvalidDataException("Island archive file/total size exceeds its bound.");
                if (_committed != null && !File.Exists(destination))
                    throw new InvalidDataException("Committed island archive copy is missing; source retained.");
                string digest;
                // An existing copy, from a committed or interrupted run, is never overwritten;
                // only the source is hashed, and the copy is compared below.
                if (File.Exists(destination)) digest = Digest(input, length);
                else {
                    // CreateNew fails if the file appeared in the meantime; the flush forces the
                    // bytes to disk before the source is rewound and hashed.
                    using (var output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 65536)) {
                        CopyBounded(input, output, length); output.Flush(true);
                    }
                    input.Position = 0; digest = Digest(input, length);
                }
                SafeAncestors(destination);
                // The copy is reopened and hashed independently, so both its length and its
                // content must equal the source's.
                using (var copiedStream = new FileStream(destination, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65536, FileOptions.SequentialScan)) {
                    if (copiedStream.Length != length || Digest(copiedStream, length) != digest)
                        throw new InvalidDataException("Island archive copy differs; both files retained.");
                }
                var entry = new JObject { ["path"] = relative, ["length"] = length, ["sha256"] = digest };
                // A committed manifest must contain this exact path, length and digest.
                if (_committed != null && !((JArray)_committed["files"]).Any(row => JToken.DeepEquals(row, entry)))
                    throw new InvalidDataException("Island source changed after its archive committed; evidence retained.");
                _bytes += length; _files.Add(relative, entry);
            }
        }

        /// <summary>
        /// Phase 3 counterpart to WalkSource: every entry under originals must be a directory or
        /// file recorded in phase 2, and each file must still have its recorded length and hash.
        /// Incrementing the counters here lets Step confirm that nothing recorded was absent.
        /// </summary>
        private void WalkOriginals()
        {
            var cursor = _walk.Peek(); if (!cursor.Entries.MoveNext()) { _walk.Pop().Dispose(); return; }
            var path = Normalize(cursor.Entries.Current);
            var relative = Relative(path, _originals);
            var attributes = File.GetAttributes(path); RejectLink(attributes);
            if ((attributes & FileAttributes.Directory) != 0) {
                if (cursor.Depth + 1 > MaximumDepth || !_directories.Contains(relative) ||
                    ++_seenDirectories > MaximumDirectories)
                    throw new InvalidDataException("Island archive has an unexpected directory; all evidence retained.");
                _walk.Push(new Cursor(path, relative, cursor.Depth + 1)); return;
            }
            if (!_files.TryGetValue(relative, out var expected) || ++_seenFiles > MaximumFiles)
                throw new InvalidDataException("Island archive has an unexpected file; all evidence retained.");
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan)) {
                if (input.Length != (long)expected["length"] || Digest(input, (long)expected["length"]) != (string)expected["sha256"])
                    throw new InvalidDataException("Island archive changed before its manifest committed; source retained.");
            }
        }

        /// <summary>
        /// Reads the manifest strictly, rejecting an oversize file, invalid UTF-8, nesting beyond
        /// 24, content after the object, a mismatched schema, world or epoch, and arrays that are
        /// missing or over their bounds.
        /// </summary>
        private JObject ReadManifest()
        {
            SafeAncestors(ManifestPath);
            using (var input = new FileStream(ManifestPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length > MaximumManifestBytes) throw new InvalidDataException("Island archive manifest exceeds its bound.");
                // Invalid UTF-8 throws during reading, and leaving date-like strings unparsed
                // keeps them equal to the strings in a freshly built manifest.
                using (var reader = new StreamReader(input, new UTF8Encoding(false, true)))
                using (var json = new JsonTextReader(reader) { MaxDepth = 24, DateParseHandling = DateParseHandling.None }) {
                    var value = JObject.Load(json);
                    // Read returning true means more tokens follow the object.
                    if (json.Read() || (int?)value["schema"] != 1 || (long?)value["world"] != _world ||
                        (int?)value["epoch"] != 67 || !(value["directories"] is JArray directories) ||
                        directories.Count > MaximumDirectories || !(value["files"] is JArray files) || files.Count > MaximumFiles)
                        throw new InvalidDataException("Island archive manifest is unsupported; originals retained.");
                    return value;
                }
            }
        }

        /// <summary>
        /// True when the committed directories array holds this exact relative path as a string;
        /// the match is ordinal even where paths otherwise ignore case.
        /// </summary>
        private bool ManifestDirectory(string relative) =>
            ((JArray)_committed["directories"]).Any(value => value.Type == JTokenType.String &&
                (string)value == relative);

        /// <summary>
        /// Writes the manifest to a .tmp file with CreateNew, flushes it to disk, moves it into
        /// place, then reads it back to confirm that it parses and equals what was built.
        /// </summary>
        private void PublishManifest(JObject manifest)
        {
            var json = new UTF8Encoding(false, true).GetBytes(manifest.ToString(Formatting.None));
            if (json.Length > MaximumManifestBytes) throw new InvalidDataException("Island archive manifest exceeds its bound.");
            var temporary = ManifestPath + ".tmp"; SafeAncestors(temporary);
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(json, 0, json.Length); output.Flush(true);
            }
            File.Move(temporary, ManifestPath);
            if (!JToken.DeepEquals(ReadManifest(), manifest))
                throw new InvalidDataException("Published island archive manifest did not verify.");
        }

        /// <summary>
        /// Hashes exactly length bytes from the current position; a stream that ends early, or
        /// still has bytes afterwards, means the file changed while open. BitConverter yields
        /// hyphen-separated uppercase pairs, so the result is 64 uppercase hex characters.
        /// </summary>
        private static string Digest(Stream input, long length)
        {
            using (var hash = SHA256.Create()) {
                var buffer = new byte[65536]; long remaining = length;
                while (remaining > 0) {
                    var count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (count == 0) throw new InvalidDataException("Island evidence shortened during archival; originals retained.");
                    hash.TransformBlock(buffer, 0, count, buffer, 0); remaining -= count;
                }
                if (input.ReadByte() != -1) throw new InvalidDataException("Island evidence grew during archival; originals retained.");
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BitConverter.ToString(hash.Hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Copies exactly length bytes, with the same short-stream and long-stream checks as
        /// Digest.
        /// </summary>
        private static void CopyBounded(Stream input, Stream output, long length)
        {
            var buffer = new byte[65536]; long remaining = length;
            while (remaining > 0) {
                var count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (count == 0) throw new InvalidDataException("Island evidence shortened during archival; originals retained.");
                output.Write(buffer, 0, count); remaining -= count;
            }
            if (input.ReadByte() != -1) throw new InvalidDataException("Island evidence grew during archival; originals retained.");
        }

        /// <summary>
        /// Full path without trailing separators, so Inside and Relative can join a root and a
        /// separator without doubling it.
        /// </summary>
        private static string Normalize(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        /// <summary>
        /// Strict containment: the separator stops /data/islands2 counting as inside /data/islands,
        /// and a root is never inside itself.
        /// </summary>
        private static bool Inside(string path, string root) =>
            path.StartsWith(root + Path.DirectorySeparatorChar, PathComparison);
        /// <summary>
        /// Converts a contained path to a '/'-separated key; for example /data/islands/a/b.bin
        /// under /data/islands gives a/b.bin. Empty or overlong keys and empty, "." or ".."
        /// segments are rejected.
        /// </summary>
        private static string Relative(string path, string root)
        {
            if (!Inside(path, root)) throw new InvalidDataException("Island archive path escaped its owned root.");
            var relative = path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            if (relative.Length == 0 || relative.Length > 1024 || relative.Split('/').Any(part =>
                part.Length == 0 || part == "." || part == ".."))
                throw new InvalidDataException("Island archive relative path is unsupported.");
            return relative;
        }
        /// <summary>
        /// Maps a relative key back under a root and rechecks containment after normalization.
        /// </summary>
        private static string Child(string root, string relative)
        {
            var path = Normalize(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!Inside(path, root)) throw new InvalidDataException("Island archive destination escaped its owned root.");
            return path;
        }
        private static void RejectLink(FileAttributes attributes)
        {
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked island evidence is not archived automatically.");
        }
        /// <summary>
        /// Checks the path and each ancestor up to the filesystem root, rejecting any that exists
        /// and is a reparse point; parts that do not exist yet are skipped.
        /// </summary>
        private static void SafeAncestors(string path)
        {
            for (var item = path; item != null; item = Path.GetDirectoryName(item)) {
                try { RejectLink(File.GetAttributes(item)); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }
    }
}
