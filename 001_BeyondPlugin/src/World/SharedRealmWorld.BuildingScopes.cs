/*
 * Lays out building pieces and rocks for the shared world by turning coordinates local to a
 * building or cave mouth into world positions and handing them to the world's scenery placer, with
 * every piece parented under the world root. The nested alx class and Revision3BuildingScope
 * repeat the same floor, roof and torch steps, but read the revision 2 and revision 3 roof
 * measurements respectively. MouthRockScope and Revision3BuildingScope keep no state beyond public
 * fields, so those fields must be set before any placement call.
 */
using System;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
    private sealed partial class alx
    {
        internal void PlaceFloors(int width, int depth, bool timber)
        {
            // Tiles are 2x2, so centres step by 2 from one in from the edge; integer division
            // truncates toward zero, so width 6 gives x = -2, 0, 2 and width 5 gives x = -1, 1.
            for (int x = -width / 2 + 1; x < width / 2; x += 2)
            {
                for (int z = -depth / 2 + 1; z < depth / 2; z += 2)
                {
                    // Round buildings drop tiles outside a circle just inside the half width: for
                    // width 6 the limit is 2.6² = 6.76, so the corner tile (2, 2) with 8 is
                    // skipped.
                    if (b.Kind == BasinBuildingKind.Round && x * x + z * z > (width * 0.5f - 0.4f) * (width * 0.5f - 0.4f))
                        continue;
                    if (b.Kind == BasinBuildingKind.Hearth && x == 1 && z == 1)
                        continue;
                    // Each lambda captures its own copy, because a for-loop variable is a single
                    // variable shared by every closure, which matters if Run invokes the lambda
                    // later.
                    int xx = x;
                    int zz = z;
                    string id = timber ? "wood_floor" : "stone_floor_2x2";
                    ial._scenery.Run(() => ial._scenery.PlaceNativeSurface(ial._root.transform, id, iam(xx, 0f, zz), b.Yaw));
                    ian("stone_wall_2x1", x, -1.15f, z, 0f);
                }
            }
        }

        internal void PlaceRoof(int width, int depth, float height, bool collapsed)
        {
            // One roof course per 4 units of width, so width 6 gives one course and width 8 gives
            // two; each course steps inward by Run and up by Rise.
            int courses = width / 4;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int course = 0; course < courses; course++)
                {
                    for (int row = 0; row < depth / 2; row++)
                    {
                        // A collapsed roof keeps only the first quarter of rows on the positive
                        // side: depth 6 gives three rows, and only row 0 remains there.
                        if (collapsed && side > 0 && row >= depth / 4)
                            continue;
                        Vector3 outward = turn * new Vector3(-side, 0f, 0f);
                        // Subtracting the roof piece's own direction angle from the outward angle
                        // yields the yaw that turns the piece to face away from the ridge.
                        float yaw = (Mathf.Atan2(outward.x, outward.z) - Mathf.Atan2(ial._revision2BasinRoof.Direction.x, ial._revision2BasinRoof.Direction.z)) * Mathf.Rad2Deg;
                        Vector3 point = iam(
                            side * (width / 2f - course * ial._revision2BasinRoof.Run),
                            height + course * ial._revision2BasinRoof.Rise,
                            -depth / 2f + ial._revision2BasinRoof.Width * 0.5f + row * ial._revision2BasinRoof.Width);
                        ial._scenery.PlaceSocketPiece(ial._root.transform, "wood_roof_45", point, ial._revision2BasinRoof.Eave, Quaternion.Euler(0f, yaw, 0f), false);
                    }
                }
            }
        }

        internal void PlaceUpperFloor()
        {
            ial._scenery.PlaceNativeSurface(ial._root.transform, "wood_floor", iam(0f, 2.05f, 1.5f), 0f);
        }

        internal void PlaceTorch(Vector3 p)
        {
            ial._scenery.Place(ial._root.transform, "piece_groundtorch", p, new Vector3(1f, 1.7f, 1f), 0f, true, false, false, false, true);
            ial._plantLights.Add(p + Vector3.up * 1.5f, new Color(1f, 0.72f, 0.42f));
        }
    }

    /// <summary>
    /// Places rocks whose height comes from the cave mouth rather than from terrain sampling.
    /// </summary>
    private sealed class MouthRockScope
    {
        public SharedRealmWorld world;
        public Vector3 mouth;

        internal void PlaceLowRock(Vector3 p, float size, float yaw)
        {
            world._scenery.PlaceLandscape(
                world._root.transform,
                "Rock_4",
                Revision2BasinOrigin + p,
                size,
                yaw,
                Vector3.up,
                false,
                1.3f,
                (float _, float _) => Revision2BasinOrigin.y + mouth.y - 0.5f);
        }

        internal void PlaceHighRock(Vector3 p, float yaw)
        {
            world._scenery.PlaceLandscape(
                world._root.transform,
                "Rock_4",
                Revision2BasinOrigin + p,
                9.5f,
                yaw,
                Vector3.up,
                false,
                1f,
                (float _, float _) => Revision2BasinOrigin.y + mouth.y + 9.6f);
        }
    }

    private sealed class Revision3BuildingScope
    {
        public Vector3 center;
        public Quaternion turn;
        public SharedRealmWorld world;
        public BasinRevision3Building building;

        /// <summary>
        /// Rotates the local offset by turn before adding the centre, so with a 90-degree turn
        /// about Y, local (1, 0, 0) lands at centre plus (0, 0, -1).
        /// </summary>
        internal Vector3 At(float x, float y, float z)
        {
            return Revision3BasinOrigin + center + turn * new Vector3(x, y, z);
        }

        internal void PlaceAtLowerSockets(string id, float x, float y, float z, float yaw = 0f)
        {
            world._scenery.PlaceAtLowerSockets(world._root.transform, id, At(x, y, z), building.Yaw + yaw, false);
        }

        internal void PlaceFloors(int width, int depth, bool timber)
        {
            for (int x = -width / 2 + 1; x < width / 2; x += 2)
            {
                for (int z = -depth / 2 + 1; z < depth / 2; z += 2)
                {
                    if (building.Kind == BasinBuildingKind.Round && x * x + z * z > (width * 0.5f - 0.4f) * (width * 0.5f - 0.4f))
                        continue;
                    if (building.Kind == BasinBuildingKind.Hearth && x == 1 && z == 1)
                        continue;
                    int xx = x;
                    int zz = z;
                    string id = timber ? "wood_floor" : "stone_floor_2x2";
                    world._scenery.Run(() => world._scenery.PlaceNativeSurface(world._root.transform, id, At(xx, 0f, zz), building.Yaw));
                    // A wall piece is set 1.15 below each floor tile, at the same tile centre.
                    PlaceAtLowerSockets("stone_wall_2x1", x, -1.15f, z, 0f);
                }
            }
        }

        internal void PlaceRoof(int width, int depth, float height, bool collapsed)
        {
            int courses = width / 4;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int course = 0; course < courses; course++)
                {
                    for (int row = 0; row < depth / 2; row++)
                    {
                        if (collapsed && side > 0 && row >= depth / 4)
                            continue;
                        Vector3 outward = turn * new Vector3(-side, 0f, 0f);
                        // Same facing rule as the revision 2 roof, using the revision 3 roof
                        // direction.
                        float yaw = (Mathf.Atan2(outward.x, outward.z) - Mathf.Atan2(world._revision3BasinRoof.Direction.x, world._revision3BasinRoof.Direction.z)) * Mathf.Rad2Deg;
                        Vector3 point = At(
                            side * (width / 2f - course * world._revision3BasinRoof.Run),
                            height + course * world._revision3BasinRoof.Rise,
                            -depth / 2f + world._revision3BasinRoof.Width * 0.5f + row * world._revision3BasinRoof.Width);
                        world._scenery.PlaceSocketPiece(world._root.transform, "wood_roof_45", point, world._revision3BasinRoof.Eave, Quaternion.Euler(0f, yaw, 0f), false);
                    }
                }
            }
        }

        internal void PlaceUpperFloor()
        {
            world._scenery.PlaceNativeSurface(world._root.transform, "wood_floor", At(0f, 2.05f, 1.5f), 0f);
        }

        internal void PlacePole(float x, float y, float z, Vector3 axis)
        {
            world._scenery.Run(() => world._scenery.PlaceSocketPiece(
                world._root.transform,
                "wood_pole2",
                At(x, y, z),
                world._revision3BasinPoleSocket,
                turn * Quaternion.FromToRotation(Vector3.up, axis),
                false));
        }

        internal void PlaceEntryFloor(int s)
        {
            // The tile centre is one unit past the front edge at -Depth/2, so a 2x2 tile starts
            // right at that edge; s shifts it sideways.
            world._scenery.PlaceNativeSurface(world._root.transform, "stone_floor_2x2", At(s, 0f, -building.Depth / 2f - 1f), building.Yaw);
        }

        internal void PlaceTorch(Vector3 p)
        {
            world._scenery.Place(world._root.transform, "piece_groundtorch", p, new Vector3(1f, 1.7f, 1f), 0f, true, false, false, false, true);
            // The light sits 1.5 above the torch base with a warm colour.
            world._plantLights.Add(p + Vector3.up * 1.5f, new Color(1f, 0.72f, 0.42f));
        }
    }
}
