/*
 * Builds and checks origin strings of the form "1|kind|id|prefab", where kind is shop, bank or
 * loot and id is a hyphenless GUID. Create validates its own output, so a bad kind, a bad identity
 * or an over-long result throws. StackBookkeeping accepts two items of the same prefab when at
 * least one carries an origin and every origin present is valid.
 */
namespace Beyond.Core;

using System;

/// <summary>A compact durable marker attached to Beyond's namespaced Unity prefabs.</summary>
public static class ItemOrigin
{
    public const string Key = "mellarel.beyond.origin.v1";

    public static string Create(string kind, string identity, string prefab)
    {
        var value = "1|" + kind + "|" + identity + "|" + prefab;
        if (!Valid(value, prefab)) throw new ArgumentException("Invalid Beyond item origin.");
        return value;
    }

    public static bool Valid(string value, string actualPrefab)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 200 ||
            string.IsNullOrEmpty(actualPrefab) || actualPrefab.Length > 128) return false;
        var parts = value.Split('|');
        // A "|" inside the prefab adds parts and fails the count check, and the last part must
        // equal the actual prefab exactly.
        return parts.Length == 4 && parts[0] == "1" &&
               parts[1] is "shop" or "bank" or "loot" &&
               Guid.TryParseExact(parts[2], "N", out _) && parts[3] == actualPrefab;
    }

    public static bool StackBookkeeping(string prefabA, string originA, string prefabB, string originB)
    {
        if (string.IsNullOrEmpty(prefabA) || !string.Equals(prefabA, prefabB, StringComparison.Ordinal)) return false;
        // Two items with no origin return false. A single missing origin is allowed as long as the
        // other one is valid.
        if (originA == null && originB == null) return false;
        return (originA == null || Valid(originA, prefabA)) && (originB == null || Valid(originB, prefabB));
    }
}
