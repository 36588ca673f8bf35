/*
 * Builds the timber terrace for a room as a lazy sequence of steps. It adds a sloped top for each
 * timber floor tile, plus side faces and stacked wall courses on every edge that has no timber
 * neighbour. Every step writes into one shared TerraceMesh, whose Build step comes last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene
{
    private IEnumerable<Action> TerraceBackingSteps(Room room)
    {
        TerraceMesh terrace = new TerraceMesh();
        terrace.scene = this;
        terrace.room = room;
        // Tiles are keyed by grid position; two timber tiles at the same X and Z would make
        // ToDictionary throw. With no timber tiles, the sequence ends without yielding a step.
        Dictionary<(int, int), RiftFloorTile> tiles = terrace.room.Blueprint.Floor.Where((RiftFloorTile t) => t.Timber).ToDictionary((RiftFloorTile t) => (t.X, t.Z));
        if (tiles.Count == 0)
        {
            yield break;
        }
        terrace.vertices = new List<Vector3>();
        terrace.triangles = new List<int>();

        foreach (KeyValuePair<(int, int), RiftFloorTile> entry in tiles)
        {
            TerraceTile tile = new TerraceTile();
            tile.mesh = terrace;
            tile.tile = entry.Value;
            // The top spans Height minus Slope to Height plus Slope, dropped 0.02. For example,
            // Height 3 and Slope 0.5 give 2.48 to 3.48.
            tile.low = tile.tile.Height - tile.tile.Slope - 0.02f;
            tile.high = tile.tile.Height + tile.tile.Slope - 0.02f;
            yield return tile.AddTop;

            (int, int)[] sides = new (int, int)[] { (-2, 0), (2, 0), (0, -2), (0, 2) };
            // Neighbours are 2 units apart, so a side is built only where the tile 2 units away
            // along that axis is not timber.
            foreach ((int dx, int dz) in sides)
            {
                TerraceEdge side = new TerraceEdge();
                side.tileStep = tile;
                side.dx = dx;
                side.dz = dz;
                if (tiles.ContainsKey((side.tileStep.tile.X + side.dx, side.tileStep.tile.Z + side.dz)))
                {
                    continue;
                }
                // The side sits on the tile's edge, halfway to the missing neighbour, which is 1
                // unit from the tile centre.
                side.x = side.tileStep.tile.X + side.dx * 0.5f;
                side.z = side.tileStep.tile.Z + side.dz * 0.5f;
                yield return side.AddSide;

                // Along Z, the edge height follows the slope: Height 3, Slope 0.5 and dz = 2 give
                // 3.46, and dz = -2 gives 2.46. Along X, dz is 0, which gives 2.96.
                float top = side.tileStep.tile.Height + side.dz * 0.5f * side.tileStep.tile.Slope - 0.04f;
                // X-facing sides are turned 90 degrees and tilted by the slope angle, converted
                // from radians to degrees. Z-facing sides keep the identity rotation.
                side.rotation = side.dx != 0
                    ? Quaternion.Euler(-Mathf.Atan(side.tileStep.tile.Slope) * 57.29578f, 0f, 0f) * Quaternion.Euler(0f, 90f, 0f)
                    : Quaternion.identity;
                foreach (float course in RiftTerraceBacking.CourseTops(top, side.dx != 0 ? side.tileStep.tile.Slope : 0f))
                {
                    TerraceWall layer = new TerraceWall();
                    layer.edge = side;
                    layer.yy = course;
                    yield return layer.PlaceWall;
                }
            }
        }

        yield return terrace.Build;
        // The mesh is built in every mode, but the visual backing is built only when rendering.
        if (!ServerPresentation.Headless)
        {
            yield return terrace.BuildBacking;
        }
    }
}
