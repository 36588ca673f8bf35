/*
 * Builds a terraced floor from 2 by 2 tiles: tile tops and edge side faces go into a shared vertex
 * and triangle list, which the scene turns into the timber terrace mesh for one room. Each edge
 * object reaches its tile, the tile its mesh, and the mesh its scene and room, so every piece
 * lands in the same room. Walls are native stone pieces scaled to the edge, and a masonry backing
 * from the room's blueprint floor is added as a natural surface.
 */
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

// The steps of TerraceBackingSteps (RiftNativeScene.Terrain.cs): the timber terrace mesh, its side
// faces and walls, and its masonry backing. Written as in RiftNativeScene.SceneBuildCopy.cs (the other copy
// of this class, left out of the build), on this copy's Parts, Piece and NaturalSurface.
internal sealed partial class RiftNativeScene
{
    sealed class TerraceMesh
    {
        public List<Vector3> vertices;

        public List<int> triangles;

        public RiftNativeScene scene;

        public Room room;

        /// <summary>
        /// Each quad takes four new vertices and two triangles, (0,1,2) and (0,2,3), counted from
        /// the current vertex count; on empty lists the first quad uses indices 0 to 3 and the next
        /// starts at 4.
        /// </summary>
        internal void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int count = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            triangles.Add(count);
            triangles.Add(count + 1);
            triangles.Add(count + 2);
            triangles.Add(count);
            triangles.Add(count + 2);
            triangles.Add(count + 3);
        }

        internal void Build()
        {
            // The collected lists go to the scene's Terrace together with this room.
            scene.Terrace(room, vertices, triangles);
        }

        internal void BuildBacking()
        {
            RiftTerraceBacking backing = RiftTerraceBacking.Build(room.Blueprint.Floor);
            // A floor that yields no backing vertices adds no backing surface.
            if (backing.Vertices.Count != 0)
            {
                scene.NaturalSurface(room, NaturalDescription("recessed terrace masonry backing",
                    backing.Vertices, backing.Triangles, backing.UV, backing.Normals, true, false, 1f), false);
            }
        }
    }

    sealed class TerraceTile
    {
        public RiftFloorTile tile;

        public float low;

        public float high;

        public TerraceMesh mesh;

        internal void AddTop()
        {
            // The top covers the 2 by 2 square around the tile centre, at height low along its -z
            // edge and high along its +z edge, so it slopes along z.
            mesh.AddQuad(new Vector3(tile.X - 1, low, tile.Z - 1), new Vector3(tile.X - 1, high, tile.Z + 1), new Vector3(tile.X + 1, high, tile.Z + 1), new Vector3(tile.X + 1, low, tile.Z - 1));
        }
    }

    sealed class TerraceEdge
    {
        public int dx;

        public int dz;

        public float x;

        public float z;

        public Quaternion rotation;

        public TerraceTile tileStep;

        internal void AddSide()
        {
            // Each side drops to -0.25. The x-facing sides follow the slope from low at z-1 to
            // high at z+1. The -z side stays at low and the +z side at high, matching the top's
            // edges.
            if (dx < 0)
            {
                tileStep.mesh.AddQuad(new Vector3(x, -0.25f, z - 1f), new Vector3(x, -0.25f, z + 1f), new Vector3(x, tileStep.high, z + 1f), new Vector3(x, tileStep.low, z - 1f));
            }
            else if (dx > 0)
            {
                tileStep.mesh.AddQuad(new Vector3(x, -0.25f, z - 1f), new Vector3(x, tileStep.low, z - 1f), new Vector3(x, tileStep.high, z + 1f), new Vector3(x, -0.25f, z + 1f));
            }
            else if (dz < 0)
            {
                tileStep.mesh.AddQuad(new Vector3(x - 1f, -0.25f, z), new Vector3(x - 1f, tileStep.low, z), new Vector3(x + 1f, tileStep.low, z), new Vector3(x + 1f, -0.25f, z));
            }
            else
            {
                tileStep.mesh.AddQuad(new Vector3(x - 1f, -0.25f, z), new Vector3(x + 1f, -0.25f, z), new Vector3(x + 1f, tileStep.high, z), new Vector3(x - 1f, tileStep.high, z));
            }
        }
    }

    sealed class TerraceWall
    {
        public float yy;

        public TerraceEdge edge;

        internal void PlaceWall()
        {
            // Parts reports the native piece's size alongside its parts.
            Vector3 size = edge.tileStep.mesh.scene.Parts("stone_wall_2x1").LocalOrigin;
            Vector3 at = new Vector3(edge.tileStep.tile.X + edge.dx * 0.4f, yy, edge.tileStep.tile.Z + edge.dz * 0.4f);
            // Walls on x-facing edges run along the sloped z direction, so they are lengthened;
            // with a slope of 0.5 the length is 2 * sqrt(1.25), about 2.24.
            float length = edge.dx == 0 ? 2f : 2f * Mathf.Sqrt(1f + edge.tileStep.tile.Slope * edge.tileStep.tile.Slope);
            // Scale is divided by the part's native size so the placed wall ends up length x 1 x
            // 0.5 world units whatever the prefab's mesh measures.
            edge.tileStep.mesh.scene.Piece(edge.tileStep.mesh.room, "stone_wall_2x1", at, edge.rotation,
                new Vector3(length / size.x, 1f / size.y, 0.5f / size.z));
        }
    }
}
