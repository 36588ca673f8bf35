using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

// The one persistent native trader square.
internal static class SharedTraderHubSpace
{
    /// <summary>
    /// Fixed world location; every other position here is an offset from it.
    /// </summary>
    internal static readonly Vector3 Center = new(2048f, 900f, -2048f);
    internal static Vector3 Trader => Center + new Vector3(0f, 0f, 6.5f);
    internal static Vector3 Seer => Center + new Vector3(-6.6f, 0f, 1.3f);
    internal static Vector3 Arrival => Center + new Vector3(0f, 2f, -4f);
    internal static Vector3 Exit => Center + new Vector3(-1.4f, RefugeReturnPortalPlan.BaseHeight, -16.6f);
    // Surface walking services sit in the native floor's conservative 5.95 m opening.
    // Their 13 m interaction spheres reach the detached catalogue. Face-to-face
    // catalogue patrons start 8 m apart, both facing their native shopkeeper.
    internal static Vector3 Service(int index) => Center + (index switch
    {
        0 => new Vector3(9f, 0f, -6.5f),
        1 => new Vector3(3f, 0f, -8f),
        2 => new Vector3(-4f, 0f, -9f),
        3 => new Vector3(10f, 0f, -8f),
        4 => new Vector3(3.1f, 0f, 2.7f),
        5 => new Vector3(4.6f, 0f, 2.7f),
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    });
    /// <summary>
    /// The test uses coordinates relative to the center.
    /// </summary>
    internal static bool Contains(Vector3 p)
        => ShopFootprint.Contains(p.x - Center.x, p.y - Center.y, p.z - Center.z);
    // Cleanup exclusion outside the 13 m patron interactions. Player-ground is the
    // native-zone admission fact; an opening-level player must not relax it.
    internal static bool Outdoor(Vector3 p)
        => PortalPlacement.Anchor(p, 0f).Valid && !Contains(p) && !SharedRealmWorld.Contains(p) &&
            BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(p) != true;
    /// <summary>
    /// Run ids must be 32 hex digits with no dashes, and never all zeros.
    /// </summary>
    internal static bool ValidRun(string run)
        => Guid.TryParseExact(run, "N", out var guid) && guid != Guid.Empty;
}
