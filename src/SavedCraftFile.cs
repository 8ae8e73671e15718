/*
 * Works out which saved .craft file on disk corresponds to a ship that is currently loaded, and
 * detects when a given save path has been written. Read parses a craft file into its persistent
 * id, part count, per-part ids, a content fingerprint and a key derived from its path. Matches
 * compares those with a live ship, and FindMatch falls back to comparing the fingerprints of the
 * saved and loaded configurations. CraftSaveWatch records a path's write-time and length revision
 * when armed. Confirm then returns the parsed file once that revision has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Stencil
{
    /// <summary>Resolves a loaded ship to the .craft file it can replace.</summary>
    public sealed class SavedCraftFile
    {
        public string Path { get; private set; }
        public string ShipName { get; private set; }
        public string Fingerprint { get; private set; }
        public string ConfigKey { get; private set; }
        public uint PersistentId { get; private set; }
        public int PartCount { get; private set; }
        /// <summary>
        /// One id per PART node in file order, 0 where no number could be parsed.
        /// </summary>
        private uint[] _partIds;

        /// <summary>
        /// A zero persistent id or a zero part count never matches.
        /// </summary>
        public bool Matches(uint persistentId, int partCount)
        {
            return partCount > 0 && PartCount == partCount && PersistentId != 0 && PersistentId == persistentId;
        }

        public bool Matches(ShipConstruct ship)
        {
            if (ship == null || ship.parts.Count == 0 || ship.parts.Count != PartCount) return false;
            // When the file has a persistent id, that alone decides once the part counts agree.
            if (PersistentId != 0) return PersistentId == ship.persistentId;
            // The set drops duplicates, so the count check requires distinct, nonzero ids. Each
            // live craftID must then remove one entry, so the ship's ids must match the saved ones
            // exactly.
            var expected = new HashSet<uint>(_partIds);
            if (expected.Count != PartCount || expected.Contains(0)) return false;
            for (int i = 0; i < ship.parts.Count; i++)
                if (!expected.Remove(ship.parts[i].craftID)) return false;
            return expected.Count == 0;
        }

        public static SavedCraftFile Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) ||
                !string.Equals(System.IO.Path.GetExtension(path), ".craft", StringComparison.OrdinalIgnoreCase))
                return null;
            string name = System.IO.Path.GetFileName(path);
            // Files whose names begin with two underscores are ignored.
            if (name.StartsWith("__", StringComparison.Ordinal)) return null;
            ConfigNode node = ConfigNode.Load(path);
            if (node == null || node.GetNodes("PART").Length == 0) return null;
            string full = System.IO.Path.GetFullPath(path);
            var parts = node.GetNodes("PART");
            var ids = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string id = parts[i].GetValue("part") ?? string.Empty;
                // Takes the text after the last underscore, so a value ending in "_57" gives 57.
                // Without an underscore the whole value is parsed, and a failed parse leaves 0.
                uint.TryParse(id.Substring(id.LastIndexOf('_') + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ids[i]);
            }
            uint persistent;
            // A missing or unparsable value leaves 0, which makes Matches fall back to comparing
            // part ids.
            uint.TryParse(node.GetValue("persistentId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out persistent);
            return new SavedCraftFile
            {
                Path = full,
                ShipName = node.GetValue("ship"),
                Fingerprint = GetFingerprint(node),
                ConfigKey = "craft-" + Hash(full.ToUpperInvariant()),
                PersistentId = persistent,
                PartCount = parts.Length,
                _partIds = ids
            };
        }

        /// <summary>
        /// Write time in ticks and file length joined by a colon; null when the file does not
        /// exist.
        /// </summary>
        public static string Revision(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + info.Length.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Returns the first path that matches, so the order of paths matters. The loaded
        /// configuration is fetched at most once, and only when some file has the same part count
        /// as the ship.
        /// </summary>
        internal static SavedCraftFile FindMatch(ShipConstruct ship, IEnumerable<string> paths, Func<ConfigNode> loadedConfig)
        {
            if (ship == null || ship.parts.Count == 0) return null;
            bool hasLoadedFingerprint = false;
            string loadedFingerprint = null;
            foreach (var path in paths)
            {
                var saved = Read(path);
                if (saved == null) continue;
                if (saved.Matches(ship)) return saved;
                if (saved.PartCount != ship.parts.Count) continue;
                if (!hasLoadedFingerprint)
                {
                    loadedFingerprint = GetFingerprint(loadedConfig());
                    hasLoadedFingerprint = true;
                }
                // Equal fingerprints mean equal content apart from the ship name.
                if (string.Equals(saved.Fingerprint, loadedFingerprint, StringComparison.Ordinal)) return saved;
            }
            return null;
        }

        public static string GetFingerprint(ConfigNode node)
        {
            if (node == null || node.GetNodes("PART").Length == 0) return null;
            // Works on a copy so the caller's node keeps its ship value; dropping the name means a
            // rename alone does not change the fingerprint.
            var copy = node.CreateCopy();
            copy.RemoveValues("ship");
            var text = new StringBuilder();
            AppendFingerprint(copy, text, 0);
            return Hash(text.ToString());
        }

        /// <summary>
        /// Serialises names, ids, values and comments in their stored order, so reordering entries
        /// changes the fingerprint.
        /// </summary>
        private static void AppendFingerprint(ConfigNode node, StringBuilder text, int depth)
        {
            text.Append('\t', depth).Append(node.name);
            if (node.id != string.Empty) text.Append(" (").Append(node.id).Append(')');
            if (!string.IsNullOrEmpty(node.comment)) text.Append(" // ").Append(node.comment);
            text.Append('\n').Append('\t', depth).Append("{\n");
            var values = node.values;
            for (int i = 0; i < values.Count; i++)
            {
                var value = values[i];
                text.Append('\t', depth + 1).Append(value.name).Append(" = ").Append(value.value);
                if (!string.IsNullOrEmpty(value.comment)) text.Append(" // ").Append(value.comment);
                text.Append('\n');
            }
            var children = node.nodes;
            for (int i = 0; i < children.Count; i++) AppendFingerprint(children[i], text, depth + 1);
            text.Append('\t', depth).Append("}\n");
        }

        /// <summary>
        /// Lowercase hexadecimal SHA-256 of the UTF-8 bytes, 64 characters long.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    /// <summary>Watches an exact save target, including an overwrite of the same path.</summary>
    public sealed class CraftSaveWatch
    {
        /// <summary>
        /// _revision is null when the file did not exist at arming time, so creating the file also
        /// counts as a change.
        /// </summary>
        private string _path, _revision;

        /// <summary>
        /// Re-arming the same path returns false and keeps the original baseline, so repeated
        /// arming cannot hide an overwrite.
        /// </summary>
        public bool Arm(string path)
        {
            path = System.IO.Path.GetFullPath(path);
            if (string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)) return false;
            _path = path; _revision = SavedCraftFile.Revision(path);
            return true;
        }

        public SavedCraftFile Confirm()
        {
            // Returns null while nothing is armed or the revision is unchanged.
            if (_path == null || string.Equals(_revision, SavedCraftFile.Revision(_path), StringComparison.Ordinal)) return null;
            var saved = SavedCraftFile.Read(_path);
            // The watch stays armed when the changed file cannot be parsed, so a later Confirm
            // tries again.
            if (saved != null) Clear();
            return saved;
        }

        public void Clear() { _path = null; _revision = null; }
    }
}
