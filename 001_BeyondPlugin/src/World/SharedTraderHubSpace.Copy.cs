/*
 * Fixes the refuge hub at one world position and derives every named point from fixed offsets to
 * that center. Contains converts a point into hub-local coordinates for ShopFootprint. Outdoor
 * accepts only anchorable points outside the hub, the shared realm and any Beyond position.
 * ValidRun accepts only a non-empty GUID in 32-digit form.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>One small preloaded hub deliberately distinct from stale old shop ZDOs.</summary>
    internal static class SharedTraderHubSpace
    {
        /// <summary>
        /// Every position and the Contains test are relative to this point, so moving it moves the
        /// whole hub.
        /// </summary>
        internal static readonly Vector3 Center = new Vector3(2048f, 900f, -2048f);
        internal static Vector3 Trader { get { return Center + new Vector3(0f, 0f, 6.5f); } }
        internal static Vector3 Seer { get { return Center + new Vector3(-6.6f, 0f, 1.3f); } }
        internal static Vector3 Arrival { get { return Center + new Vector3(0f, 2f, -4f); } }
        internal static Vector3 Exit
        {
            get { return Center + new Vector3(-1.4f, RefugeReturnPortalPlan.BaseHeight, -16.6f); }
        }
        /// <summary>
        /// Valid indices are 0 to 5, and any other index throws. Index 4 gives (2051.1, 900,
        /// -2045.3).
        /// </summary>
        internal static Vector3 Service(int index)
        {
            switch (index)
            {
                case 0: return Center + new Vector3(9f, 0f, -6.5f);
                case 1: return Center + new Vector3(3f, 0f, -8f);
                case 2: return Center + new Vector3(-4f, 0f, -9f);
                case 3: return Center + new Vector3(10f, 0f, -8f);
                case 4: return Center + new Vector3(3.1f, 0f, 2.7f);
                case 5: return Center + new Vector3(4.6f, 0f, 2.7f);
            }
            throw new ArgumentOutOfRangeException("index");
        }
        internal static bool Contains(Vector3 p)
        {
            // Subtracting Center makes the test hub-local, so Center itself is tested as (0, 0,
            // 0).
            return ShopFootprint.Contains(p.x - Center.x, p.y - Center.y,
                p.z - Center.z);
        }
        internal static bool Outdoor(Vector3 position)
        {
            return PortalPlacement.Anchor(position, 0f).Valid &&
                !Contains(position) && !SharedRealmWorld.Contains(position) &&
                !(BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(position) == true);
        }
        internal static bool ValidRun(string run)
        {
            Guid id;
            // The "N" format requires 32 hex digits without hyphens, so a hyphenated GUID, null or
            // Guid.Empty is rejected.
            return Guid.TryParseExact(run, "N", out id) && id != Guid.Empty;
        }
    }
}
