/*
 * Captures an item's fields and string metadata into an immutable snapshot and reduces it to a
 * SHA-256 fingerprint. Capture checks size limits and copies the metadata into an ordinal
 * dictionary. Same compares two snapshots field by field. Compute serialises the fields in a fixed
 * order, with metadata sorted by key, and returns lowercase hex, or null when a limit check or the
 * strict UTF-8 encoding fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core;

public static class MarketplaceBackpackFingerprint
{
    public sealed class Snapshot
    {
        private readonly string _prefab;
        private readonly string _crafterName;
        private readonly int _stack;
        private readonly int _quality;
        private readonly int _variant;
        private readonly int _worldLevel;
        private readonly int _x;
        private readonly int _y;
        private readonly uint _durabilityBits;
        private readonly bool _pickedUp;
        private readonly bool _cheated;
        private readonly bool _equipped;
        private readonly long _crafterId;
        private readonly Dictionary<string, string> _metadata;

        /// <summary>
        /// Prefab and crafter name may still be null despite the null-forgiving operators; Same and
        /// Compute both handle null.
        /// </summary>
        internal Snapshot(string? prefab, int stack, int quality, int variant,
            int worldLevel, uint durabilityBits, bool pickedUp, bool cheated,
            bool equipped, long crafterId, string? crafterName, int x, int y,
            Dictionary<string, string?> metadata)
        {
            _prefab = prefab!;
            _stack = stack;
            _quality = quality;
            _variant = variant;
            _worldLevel = worldLevel;
            _durabilityBits = durabilityBits;
            _pickedUp = pickedUp;
            _cheated = cheated;
            _equipped = equipped;
            _crafterId = crafterId;
            _crafterName = crafterName!;
            _x = x;
            _y = y;
            _metadata = metadata!;
        }

        /// <summary>
        /// The count check plus a one-way lookup is enough: with equal counts and unique keys,
        /// finding every key means the key sets match. Values compare ordinally.
        /// </summary>
        public bool Same(Snapshot? other)
        {
            if (other is null || _prefab != other._prefab || _stack != other._stack ||
                _quality != other._quality || _variant != other._variant ||
                _worldLevel != other._worldLevel || _durabilityBits != other._durabilityBits ||
                _pickedUp != other._pickedUp || _cheated != other._cheated ||
                _equipped != other._equipped || _crafterId != other._crafterId ||
                _crafterName != other._crafterName || _x != other._x || _y != other._y ||
                _metadata.Count != other._metadata.Count)
                return false;
            foreach (var pair in _metadata)
                if (!other._metadata.TryGetValue(pair.Key, out var value) ||
                    !string.Equals(pair.Value, value, StringComparison.Ordinal))
                    return false;
            return true;
        }

        public string? Compute()
        {
            try
            {
                // Running UTF-8 byte total across all checked strings, capped at 65536; checked
                // turns an overflow into an exception that the catch below maps to null.
                int bytes = 0;
                bool Fits(string? value, int maximum)
                {
                    if (value is null)
                        return true;
                    if (value.Length > maximum)
                        return false;
                    bytes = checked(bytes + Utf8.GetByteCount(value));
                    return bytes <= 65536;
                }
                // Per-field limits are 128 characters for the prefab, 1024 for the crafter name,
                // 128 for keys and 32768 for values; a null value always fits and adds no bytes.
                if (!Fits(_prefab, 128) ||
                    !Fits(_crafterName, 1024))
                    return null;
                foreach (var pair in _metadata)
                    if (!Fits(pair.Key, 128) ||
                        !Fits(pair.Value, 32768))
                        return null;
                using var stream = new MemoryStream();
                using (var writer = new BinaryWriter(stream, Utf8, leaveOpen: true))
                {
                    // Writes a presence flag and then the length-prefixed string, so null and the
                    // empty string serialise differently.
                    void Text(string? value)
                    {
                        writer.Write(value is not null);
                        if (value is not null)
                            writer.Write(value);
                    }
                    Text(_prefab);
                    writer.Write(_stack);
                    writer.Write(_quality);
                    writer.Write(_variant);
                    writer.Write(_worldLevel);
                    writer.Write(_durabilityBits);
                    writer.Write(_pickedUp);
                    writer.Write(_cheated);
                    writer.Write(_equipped);
                    writer.Write(_crafterId);
                    Text(_crafterName);
                    writer.Write(_x);
                    writer.Write(_y);
                    writer.Write(_metadata.Count);
                    // Sorted ordinally so the hash does not depend on dictionary enumeration
                    // order.
                    var pairs = _metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal);
                    foreach (var pair in pairs)
                    {
                        Text(pair.Key);
                        Text(pair.Value);
                    }
                }
                // The writer was disposed above with leaveOpen, so the stream is still open and is
                // rewound before hashing.
                stream.Position = 0;
                using var sha = SHA256.Create();
                // The 32 hash bytes become 64 lowercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception error) when (error is ArgumentException or OverflowException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Writes no byte-order mark. Invalid text such as a lone surrogate throws, and Compute catches
    /// that as an ArgumentException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Returns null for null metadata, more than 128 entries, an oversized prefab, crafter name,
    /// key or value, a null key, or a key repeated under ordinal comparison.
    /// </summary>
    public static Snapshot? Capture(string? prefab, int stack, int quality, int variant,
        int worldLevel, uint durabilityBits, bool pickedUp, bool cheated, bool equipped,
        long crafterId, string? crafterName, int x, int y,
        IReadOnlyDictionary<string, string?> metadata)
    {
        if (metadata is null || metadata.Count > 128 ||
            prefab?.Length > 128 || crafterName?.Length > 1024)
            return null;
        var copy = new Dictionary<string, string?>(metadata.Count, StringComparer.Ordinal);
        foreach (var pair in metadata)
        {
            if (pair.Key is null || pair.Key.Length > 128 || pair.Value?.Length > 32768 ||
                !copy.TryAdd(pair.Key, pair.Value))
                return null;
        }
        // Rejects a source whose enumeration yields a different number of pairs than its Count
        // reports.
        if (copy.Count != metadata.Count)
            return null;
        return new Snapshot(prefab, stack, quality, variant, worldLevel, durabilityBits,
            pickedUp, cheated, equipped, crafterId, crafterName, x, y, copy);
    }
}
