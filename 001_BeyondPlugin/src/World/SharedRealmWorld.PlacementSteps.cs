/*
 * These nested classes hold the arguments of one deferred placement job as fields, so a Place,
 * Plan or Step method can run later without building a closure of its own. Scope objects carry the
 * values that a group of steps shares: the world, a center offset, a rotation, and height
 * delegates that are cached on first use. Most steps call world._scenery with world._root as the
 * parent and bump a counter such as _basinObjects or a _preview* total. BasinPlaceStep and
 * ShowcaseCourt get a work queue from _scenery.Plan through a cached describe callback. Showcase
 * candidates run each stage through Guard, which turns an InvalidOperationException into a
 * rejection message that Reject logs before it disposes the location.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Beyond.Core;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Places one wood_pole2 through the basin pole socket. FromToRotation turns the piece's up
        /// axis onto axis, and scope.turn then carries that into world space, so axis is given in
        /// the building's own frame. For example, axis = Vector3.right lays the pole horizontally
        /// along the building's local x.
        /// </summary>
        private sealed class BuildingPoleStep
        {
            public float x;
            public float y;
            public float z;
            public UnityEngine.Vector3 axis;
            public BuildingScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceSocketPiece(scope.world._root.transform, "wood_pole2", scope.At(x, y, z),
                    scope.world._basinPoleSocket, scope.turn * UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, axis),
                    false);
            }
        }

        /// <summary>
        /// Lays one stone floor surface one unit beyond the building's -z face at local x = s. For
        /// example, Depth 8 gives z = -8/2 - 1 = -5. Its yaw comes from b.Yaw directly rather than
        /// from scope.turn.
        /// </summary>
        private sealed class BuildingApronStep
        {
            public int s;
            public BuildingScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceNativeSurface(scope.world._root.transform, "stone_floor_2x2",
                    scope.At(s, 0f, -scope.b.Depth / 2f - 1f), scope.b.Yaw);
            }
        }

        /// <summary>
        /// p is passed to Place as a world position with no At call. The light point sits 1.5 units
        /// above the torch base and takes an explicit warm color.
        /// </summary>
        private sealed class BuildingTorchStep
        {
            public UnityEngine.Vector3 p;
            public BuildingScope scope;

            public void Place()
            {
                scope.world._scenery.Place(scope.world._root.transform, "piece_groundtorch", p,
                    new UnityEngine.Vector3(1f, 1.7f, 1f), 0f, true, false, false, false, true);
                scope.world._plantLights.Add(p + UnityEngine.Vector3.up * 1.5f,
                    new UnityEngine.Color(1f, 0.72f, 0.42f));
            }
        }

        /// <summary>
        /// c is the cave center as an offset from PreviewOrigin. floorHeight and ledgeHeight start
        /// null. The first boulder or stone step fills them through ??=, and every later step of
        /// the same scope reuses that delegate. The delegate reads scope.c.y each time it is
        /// called.
        /// </summary>
        private sealed class CaveScope
        {
            public SharedRealmWorld world;
            public UnityEngine.Vector3 c;
            public Func<float, float, float> floorHeight;
            public Func<float, float, float> ledgeHeight;
        }

        /// <summary>
        /// Stacks three Rock_4 pieces at one spot. For each row the yaw grows by another 31
        /// degrees, and the flat height delegate returns PreviewOrigin.y + c.y + row * height *
        /// 0.7, which lifts each row by 70% of the rock's scaled height.
        /// </summary>
        private sealed class CaveStackStep
        {
            public float length;
            public UnityEngine.Vector3 p;
            public float yaw;
            public CaveScope scope;

            public void Place()
            {
                // Only the vertical size of the Rock_4 bounds at this length is used, so the
                // stacking step tracks the scale passed to PlaceLandscape.
                float height = scope.world._scenery.LandscapeBounds("Rock_4", length).size.y;
                for (int row = 0; row < 3; row++)
                    scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_4",
                        PreviewOrigin + p, length, yaw + row * 31, UnityEngine.Vector3.up, false, 0.85f,
                        (_, _) => PreviewOrigin.y + scope.c.y + row * height * 0.7f);
                // Counts all three stacked pieces at once, after the loop.
                scope.world._basinObjects += 3;
            }
        }

        /// <summary>
        /// Only defers a PlaceCaveSlab call with the captured source, position, length and yaw. It
        /// changes no counter here.
        /// </summary>
        private sealed class CaveSlabStep
        {
            public string source;
            public UnityEngine.Vector3 p;
            public float length;
            public float yaw;
            public CaveScope scope;

            public void Place()
            {
                scope.world.PlaceCaveSlab(source, p, length, yaw);
            }
        }

        /// <summary>
        /// Builds a boulder pair. A Rock_3 of length 8 sits on the flat cave floor. A Rock_4 of
        /// length 6.4, nudged by (0.6, 0, -0.4), rests at the Rock_3 height minus 1, so it sinks
        /// one unit into the lower rock. The yaws p.x * 29 and p.z * 39 vary with position; p.x = 2
        /// gives 58 degrees.
        /// </summary>
        private sealed class CaveBoulderStep
        {
            public UnityEngine.Vector3 p;
            public CaveScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_3", PreviewOrigin + p, 8f,
                    p.x * 29f, UnityEngine.Vector3.up, false, 0.7f,
                    scope.floorHeight ??= (_, _) => PreviewOrigin.y + scope.c.y);
                // The height is read from the same length (8) that was used to place the lower
                // rock, so the upper rock matches it.
                float height = scope.world._scenery.LandscapeBounds("Rock_3", 8f).size.y;
                scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_4",
                    PreviewOrigin + p + new UnityEngine.Vector3(0.6f, 0f, -0.4f), 6.4f, p.z * 39f,
                    UnityEngine.Vector3.up, false, 0.6f, (_, _) => PreviewOrigin.y + scope.c.y + height - 1f);
                // Two pieces were placed, so the counter grows by two.
                scope.world._basinObjects += 2;
            }
        }

        /// <summary>
        /// Places a single wall piece aligned by its lower sockets at PreviewOrigin + p. It counts
        /// as one basin object.
        /// </summary>
        private sealed class CaveWallStep
        {
            public UnityEngine.Vector3 p;
            public float yaw;
            public CaveScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceAtLowerSockets(scope.world._root.transform, "stone_wall_2x1",
                    PreviewOrigin + p, yaw, false);
                scope.world._basinObjects += 1;
            }
        }

        /// <summary>
        /// A smaller Rock_3 (length 3.4, yaw p.x * 11) on its own cached ledgeHeight delegate. That
        /// delegate also returns the flat c.y level.
        /// </summary>
        private sealed class CaveStoneStep
        {
            public UnityEngine.Vector3 p;
            public CaveScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_3", PreviewOrigin + p, 3.4f,
                    p.x * 11f, UnityEngine.Vector3.up, false, 0.5f,
                    scope.ledgeHeight ??= (_, _) => PreviewOrigin.y + scope.c.y);
                scope.world._basinObjects += 1;
            }
        }

        /// <summary>
        /// mouthHeight is filled lazily by the first MouthRockStep and shared by later rock steps
        /// of this scope.
        /// </summary>
        private sealed class MouthScope
        {
            public SharedRealmWorld world;
            public UnityEngine.Vector3 mouth;
            public Func<float, float, float> mouthHeight;
        }

        /// <summary>
        /// Sets a Rock_4 of the given size on a flat base 0.5 below the mouth level. It does not
        /// touch _basinObjects.
        /// </summary>
        private sealed class MouthRockStep
        {
            public UnityEngine.Vector3 p;
            public float size;
            public float yaw;
            public MouthScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_4",
                    PreviewOrigin + p, size, yaw, UnityEngine.Vector3.up, false, 1.3f,
                    scope.mouthHeight ??= (_, _) => PreviewOrigin.y + scope.mouth.y - 0.5f);
            }
        }

        /// <summary>
        /// Places a Rock_4 of length 9.5 whose ground follows the cave floor rather than a flat
        /// level. This delegate is built again on each call and is not cached.
        /// </summary>
        private sealed class MouthCapStep
        {
            public UnityEngine.Vector3 p;
            public float yaw;
            public MouthScope scope;

            public void Place()
            {
                scope.world._scenery.PlaceLandscape(scope.world._root.transform, "Rock_4",
                    PreviewOrigin + p, 9.5f, yaw, UnityEngine.Vector3.up, false, 1f,
                    (x, z) =>
                    {
                        // The query point is moved back into layout coordinates by subtracting
                        // PreviewOrigin. The distance that CaveDistance returns is discarded; only
                        // the out floor height is used.
                        FracturedBasinLayout.CaveDistance(x - PreviewOrigin.x, z - PreviewOrigin.z, out float floor);
                        // Example: a floor of 2 gives PreviewOrigin.y + 11.6, so the cap sits 9.6
                        // above the local cave floor.
                        return PreviewOrigin.y + floor + 9.6f;
                    });
            }
        }

        /// <summary>
        /// Plan and then Report one authored basin place. Plan fills work and records evidence.
        /// Report only counts and logs the place.
        /// </summary>
        private sealed class BasinPlaceStep
        {
            public BasinPlace place;
            public Queue<Action> work;
            public SharedRealmWorld world;
            public Action describe;

            public void Plan()
            {
                world._basinStage = "Building " + place.Name + "…";
                // describe is created on the first call and reused, so a repeated Plan passes the
                // same delegate to _scenery.Plan.
                work = world._scenery.Plan(describe ??=
                    () => world.DescribeBasinPlace(place));
                // A place that yields no work items stops the build, and the exception message
                // carries the place's name.
                if (work.Count == 0)
                {
                    throw new InvalidOperationException("Authored place has no content: " + place.Name);
                }

                // Coordinates use round-trip "R" formatting in the invariant culture, so the
                // evidence string does not depend on locale. Example: a place "Well" at (1.5, 0,
                // -2), kind value 3, with 12 items appends "place:Well:1.5:0:-2:3:12|".
                world._basinEvidence.Append("place:").Append(place.Name).Append(':').Append(place.Floor.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(place.Floor.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(place.Floor.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append((int)place.Kind).Append(':').Append(work.Count).Append('|');
            }

            public void Report()
            {
                // Nothing here checks that the queued work has run; the count grows whenever
                // Report is called.
                world._basinPlacesBuilt++;
                BeyondPlugin.Instance?.LoggerForWorld("Basin place prepared: " + place.Name + " (" + place.Kind +
                    ") at " + place.Floor.X + "," + place.Floor.Y + "," + place.Floor.Z);
            }
        }

        /// <summary>
        /// Shared helpers for one basin place. c is the place center, turn is its rotation, and
        /// groundHeight caches the GroundAt delegate after the first Rock call.
        /// </summary>
        private sealed class BasinPlaceScope
        {
            public UnityEngine.Vector3 c;
            public UnityEngine.Quaternion turn;
            public SharedRealmWorld world;
            public BasinPlace p;
            public Func<float, float, float> groundHeight;

            /// <summary>
            /// Maps a place-local offset to world space: the offset is rotated by turn, then added
            /// to c and PreviewOrigin.
            /// </summary>
            public UnityEngine.Vector3 At(float x, float y, float z) => PreviewOrigin + c + turn * new UnityEngine.Vector3(x, y, z);

            public void Piece(string id, float x, float y, float z, float yaw = 0f) =>
                world._scenery.PlaceAtLowerSockets(world._root.transform, id, At(x, y, z), p.Yaw + yaw, false);

            /// <summary>
            /// Builds count wall segments spaced 2 units apart along the direction yaw, each
            /// courses high at heights j - 0.36. Courses above the first are skipped wherever (i +
            /// p.Id) % 3 == 0. For example, with p.Id = 1 and count 4, only i = 2 leaves a gap, so
            /// segment 2 keeps just its bottom course.
            /// </summary>
            public void Wall(float x, float z, int count, int courses, float yaw)
            {
                // The offset (2i, 0, 0) is rotated by yaw about y. With yaw 90, Unity maps it to
                // (0, 0, -2i), so the segments run toward local -z.
                for (int i = 0; i < count; i++)
                    for (int j = 0; j < courses; j++)
                        if (j > 0 && (i + p.Id) % 3 == 0) continue;
                        else Piece("stone_wall_2x1",
                        x + (UnityEngine.Quaternion.Euler(0f, yaw, 0f) * new UnityEngine.Vector3(i * 2f, 0f, 0f)).x,
                        j - .36f,
                        z + (UnityEngine.Quaternion.Euler(0f, yaw, 0f) * new UnityEngine.Vector3(i * 2f, 0f, 0f)).z, yaw);
            }

            /// <summary>
            /// The point and the source prefab are resolved when Rock is called. Only the
            /// PlaceLandscape call and the object count go through _scenery.Run.
            /// </summary>
            public void Rock(float x, float z, float length, float yaw, bool column = false)
            {
                var point = At(x, 0f, z);
                // Uses blackmarble_column_2 when Jotunn's PrefabManager can find it, and otherwise
                // falls back to blackmarble_column_3.
                string source = column
                    ? Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_column_2") != null
                        ? "blackmarble_column_2" : "blackmarble_column_3"
                    : "Rock_3";
                world._scenery.Run(() =>
                {
                    // The final argument is true only when FracturedBasinLayout.Family at the
                    // place center equals 4.
                    world._scenery.PlaceLandscape(world._root.transform, source, point, length,
                        p.Yaw + yaw, UnityEngine.Vector3.up, false, column ? .22f : .3f,
                        groundHeight ??= GroundAt,
                        false, FracturedBasinLayout.Family(c.x, c.z) == 4);
                    world._basinObjects++;
                });
            }

            /// <summary>
            /// Converts a world point to basin-local coordinates, samples BasinHeight, and adds
            /// PreviewOrigin.y back. Example: with PreviewOrigin (100, 20, 100), the point (103,
            /// 97) samples BasinHeight(3, -3) and adds 20.
            /// </summary>
            public float GroundAt(float xx, float zz) => PreviewOrigin.y + world.BasinHeight(xx - PreviewOrigin.x, zz - PreviewOrigin.z);

            /// <summary>
            /// Only the floor surface goes through _scenery.Run. The wall piece is placed by Piece
            /// directly, 1.15 below the tile level.
            /// </summary>
            public void Tile(float x, float z, float y = 0f)
            {
                world._scenery.Run(() => world._scenery.PlaceNativeSurface(world._root.transform, "stone_floor_2x2",
                    At(x, y, z), p.Yaw));
                Piece("stone_wall_2x1", x, y - 1.15f, z);
            }

            /// <summary>
            /// CrossPole and CenterPole differ only in local x (-2 versus 0). Both lie horizontally
            /// along local x at height 2.64 and z = 5.
            /// </summary>
            public void CrossPole()
            {
                world._scenery.PlaceSocketPiece(world._root.transform, "wood_pole2", At(-2f, 2.64f, 5f), world._basinPoleSocket,
                    turn * UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, UnityEngine.Vector3.right), false);
            }

            public void CenterPole()
            {
                world._scenery.PlaceSocketPiece(world._root.transform, "wood_pole2", At(0f, 2.64f, 5f), world._basinPoleSocket,
                    turn * UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, UnityEngine.Vector3.right), false);
            }

            /// <summary>
            /// A horizontal pole along local x at the rear (z = -2). It sits at 2.65, slightly
            /// higher than the front poles.
            /// </summary>
            public void RearPole()
            {
                world._scenery.PlaceSocketPiece(world._root.transform, "wood_pole2", At(-1f, 2.65f, -2f), world._basinPoleSocket,
                    turn * UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, UnityEngine.Vector3.right), false);
            }

            /// <summary>
            /// Unlike the other poles, this one lies along local z (Vector3.forward) and sits
            /// lower, at 1.64.
            /// </summary>
            public void SidePole()
            {
                world._scenery.PlaceSocketPiece(world._root.transform, "wood_pole2", At(3f, 1.64f, 0f), world._basinPoleSocket,
                    turn * UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, UnityEngine.Vector3.forward), false);
            }
        }

        /// <summary>
        /// glow is the prefab name that every PreviewGlowStep of this scope places.
        /// </summary>
        private sealed class PreviewScope
        {
            public SharedRealmWorld world;
            public string glow;
        }

        /// <summary>
        /// The vertical scale is height while x and z stay at 1. Each call adds one to the tree
        /// count.
        /// </summary>
        private sealed class PreviewTreeStep
        {
            public string prefab;
            public float xx;
            public float zz;
            public float height;
            public float yaw;
            public PreviewScope scope;

            public void Place()
            {
                scope.world.PreviewPlace(prefab, xx, zz, new UnityEngine.Vector3(1f, height, 1f), yaw, true, 0.35f);
                scope.world._previewTrees++;
            }
        }

        /// <summary>
        /// Same as the tree step but passes 0.12 instead of 0.35 and counts shrubs.
        /// </summary>
        private sealed class PreviewShrubStep
        {
            public string prefab;
            public float xx;
            public float zz;
            public float h;
            public float yaw;
            public PreviewScope scope;

            public void Place()
            {
                scope.world.PreviewPlace(prefab, xx, zz, new UnityEngine.Vector3(1f, h, 1f), yaw, true, 0.12f);
                scope.world._previewShrubs++;
            }
        }

        /// <summary>
        /// The last argument scales with length: 0.32 of it for large rocks and 0.48 otherwise. A
        /// length of 5 gives 1.6 and 2.4.
        /// </summary>
        private sealed class PreviewRockStep
        {
            public string rock;
            public float x;
            public float z;
            public float length;
            public float yaw;
            public bool large;
            public PreviewScope scope;

            public void Place()
            {
                scope.world.PreviewNatural(rock, x, z, length, yaw, false, length * (large ? 0.32f : 0.48f));
                scope.world._previewRocks = scope.world._previewRocks + 1;
            }
        }

        /// <summary>
        /// fallen is passed through and also picks the final factor: 0.24 when fallen, 0.3 when
        /// standing.
        /// </summary>
        private sealed class PreviewDeadwoodStep
        {
            public string prefab;
            public float x;
            public float z;
            public float length;
            public float yaw;
            public bool fallen;
            public PreviewScope scope;

            public void Place()
            {
                scope.world.PreviewNatural(prefab, x, z, length, yaw, fallen, fallen ? 0.24f : 0.3f);
                scope.world._previewDeadwood = scope.world._previewDeadwood + 1;
            }
        }

        /// <summary>
        /// Place and Light are separate calls, so a glow plant can be placed without a light, or
        /// the other way round.
        /// </summary>
        private sealed class PreviewGlowStep
        {
            public float x;
            public float z;
            public float length;
            public float yaw;
            public PreviewScope scope;

            public void Place()
            {
                scope.world.PreviewNatural(scope.glow, x, z, length, yaw, false, 0.08f, true);
                scope.world._previewPlants = scope.world._previewPlants + 1;
            }

            public void Light()
            {
                // The light is set from LegacyPreviewOrigin and the preview collision height plus
                // 1.1, not from the plant's placed position. No color is passed, unlike the torch
                // light.
                scope.world._plantLights.Add(LegacyPreviewOrigin + new UnityEngine.Vector3(x,
                    scope.world.PreviewCollisionHeight(x, z) + 1.1f, z));
            }
        }

        /// <summary>
        /// Chapel helpers. Native adds Origin to the given point. Block and the deferred Roof and
        /// RampTread calls pass points without adding Origin.
        /// </summary>
        private sealed class ChapelScope
        {
            public SharedRealmWorld world;
            public UnityEngine.Transform parent;
            public int id;
            public UnityEngine.Vector3 c;

            public void Native(string prefab, UnityEngine.Vector3 p, float yaw = 0f)
            {
                world._scenery.PlaceNative(parent, prefab, Origin + p, yaw);
            }

            public void Block(string name, UnityEngine.Vector3 p, UnityEngine.Vector3 size)
            {
                world._scenery.Run(() => world.Block(name, p, size, world._stone, parent));
            }

            /// <summary>
            /// The yaw is the heading of from to to in degrees, plus 90. The segment count is
            /// length / 2 rounded, with at least 1, and courses stack one unit apart. Example:
            /// (0,0,0) to (10,0,0) gives length 10, 5 segments centered at x = 1, 3, 5, 7, 9, and a
            /// yaw of 90 + 90 = 180.
            /// </summary>
            public void Wall(UnityEngine.Vector3 from, UnityEngine.Vector3 to, int courses = 4)
            {
                var delta = to - from;
                float length = delta.magnitude;
                float yaw = UnityEngine.Mathf.Atan2(delta.x, delta.z) * 57.29578f + 90f;
                int segments = Math.Max(1, (int)UnityEngine.Mathf.RoundToInt(length / 2f));
                for (int course = 0; course < courses; course++)
                    for (int i = 0; i < segments; i++)
                    {
                        float t = (i + .5f) / segments;
                        Native("stone_wall_2x1", UnityEngine.Vector3.Lerp(from, to, t) +
                            UnityEngine.Vector3.up * course, yaw);
                    }
            }

            /// <summary>
            /// The footing's bottom is the lower collision height at two opposite corners minus
            /// 0.6. Its top is 0.4 below the floor level. floor = Math.Min(sink, top - 1) keeps the
            /// block at least one unit tall. Example: center.y 10 and a corner minimum of 12 give
            /// sink 11.4 and top 9.6, so floor = 8.6 and the block is 1 tall.
            /// </summary>
            public void Floor(UnityEngine.Vector3 center, int width, int depth, float height = 0f)
            {
                float sink = Math.Min(SharedRealmLayout.CollisionHeight(center.x - width / 2, center.z - depth / 2),
                    SharedRealmLayout.CollisionHeight(center.x + width / 2, center.z + depth / 2)) - .6f;
                if (id == 5)
                {
                    // The basin churchyard is one settled floor. Keep only a thin tie-down, not a podium.
                    sink = center.y - 2f;
                }

                float top = center.y + height - .4f;
                float floor = Math.Min(sink, top - 1f);
                Block("stepped structural footing", new UnityEngine.Vector3(center.x, (top + floor) / 2f, center.z),
                    new UnityEngine.Vector3(width + 1, top - floor, depth + 1));
                // Tiles step 2 units from -width/2 + 1. A width of 6 puts tile centers at -2, 0
                // and 2, and each sits 0.5 below the floor height.
                for (int x = 0; x < width; x += 2)
                    for (int z = 0; z < depth; z += 2)
                        Native("stone_floor_2x2", center + new UnityEngine.Vector3(x - width / 2f + 1f, height - .5f, z - depth / 2f + 1f));
            }

            /// <summary>
            /// Each long side gets two walls that leave a gap from x = -3 to 3, on both the -z and
            /// the +z face. The two end walls run the full depth, each with 4 courses by default.
            /// </summary>
            public void Hall(UnityEngine.Vector3 center, int width, int depth, bool roof)
            {
                Floor(center, width, depth);
                float hx = width / 2f, hz = depth / 2f;
                Wall(center + new UnityEngine.Vector3(-hx, 0, -hz), center + new UnityEngine.Vector3(-3, 0, -hz));
                Wall(center + new UnityEngine.Vector3(3, 0, -hz), center + new UnityEngine.Vector3(hx, 0, -hz));
                Wall(center + new UnityEngine.Vector3(-hx, 0, hz), center + new UnityEngine.Vector3(-3, 0, hz));
                Wall(center + new UnityEngine.Vector3(3, 0, hz), center + new UnityEngine.Vector3(hx, 0, hz));
                Wall(center + new UnityEngine.Vector3(-hx, 0, -hz), center + new UnityEngine.Vector3(-hx, 0, hz));
                Wall(center + new UnityEngine.Vector3(hx, 0, -hz), center + new UnityEngine.Vector3(hx, 0, hz));
                if (roof)
                    for (int z = -depth / 2; z < depth / 2; z += 4)
                    {
                        // The loop variable z is a single variable shared by every iteration.
                        // Copying it into zz gives each deferred roof slice its own value. Depth
                        // 12 yields slices at z = -6, -2 and 2.
                        int zz = z;
                        world._scenery.Run(() => world.Roof(parent,
                            center + new UnityEngine.Vector3(0, 5, zz), width, 4));
                    }
            }

            public void Stairs(UnityEngine.Vector3 from, UnityEngine.Vector3 to, float width)
            {
                // Rises are capped near 0.35 per step, with at least 2 steps. A rise of 1.5 gives
                // ceil(4.29) = 5 treads.
                int steps = Math.Max(2, (int)UnityEngine.Mathf.CeilToInt(Math.Abs(to.y - from.y) / .35f));
                var delta = (to - from) / steps;
                float yaw = UnityEngine.Mathf.Atan2(delta.x, delta.z) * 57.29578f;
                for (int i = 0; i < steps; i++)
                {
                    var p = UnityEngine.Vector3.Lerp(from, to, (i + .5f) / steps);
                    // j is copied so that each deferred tread keeps its own index. The tread
                    // length is the horizontal step plus 0.2, so treads overlap.
                    int j = i;
                    world._scenery.Run(() => world.RampTread(parent, p, width,
                        new UnityEngine.Vector2(delta.x, delta.z).magnitude + .2f, yaw, j));
                }
            }

            /// <summary>
            /// The exit portal sits 18 units along +z from the chapel center, offset by Origin.
            /// </summary>
            public void ExitPortal() => world._travel.BuildRealmPortal(parent, Origin + c + new UnityEngine.Vector3(0f, 0f, 18f),
                InteractionKind.RealmExit);
        }

        /// <summary>
        /// Each increment of j moves the 10-by-9 arch 14 units along x, starting at x = -14, at z =
        /// 26.
        /// </summary>
        private sealed class ChapelGateStep
        {
            public int j;
            public ChapelScope scope;

            public void Place() => scope.world.Arch(scope.parent,
                scope.c + new UnityEngine.Vector3(-14f + j * 14f, 1f, 26f), 10f, 9f, false);
        }

        /// <summary>
        /// A lantern at x = s * 7, 4 units up, at z = 15.
        /// </summary>
        private sealed class ChapelLanternStep
        {
            public int s;
            public ChapelScope scope;

            public void Place() => scope.world.Lantern(scope.parent, scope.c + new UnityEngine.Vector3(s * 7f, 4f, 15f));
        }

        /// <summary>
        /// Side arches at x = s * 15, spaced 7 units along z starting from -6.5.
        /// </summary>
        private sealed class ChapelArchStep
        {
            public int s;
            public int b;
            public ChapelScope scope;

            public void Place() => scope.world.Arch(scope.parent,
                scope.c + new UnityEngine.Vector3(s * 15f, 4f, -6.5f + b * 7f), 7f, 1.3f, true);
        }

        /// <summary>
        /// Roof sections at x = -15 and height 9, spaced 7 along z from -7.
        /// </summary>
        private sealed class ChapelRoofStep
        {
            public int b;
            public ChapelScope scope;

            public void Place() => scope.world.Roof(scope.parent, scope.c + new UnityEngine.Vector3(-15, 9, -7f + b * 7f), 8f, 7);
        }

        /// <summary>
        /// Porch roof pieces step 4 units along x from -18, at height 5 and z = 15.
        /// </summary>
        private sealed class ChapelPorchStep
        {
            public int j;
            public ChapelScope scope;

            public void Place() => scope.world.Roof(scope.parent, scope.c + new UnityEngine.Vector3(-18f + j * 4f, 5f, 15f), 4f, 6);
        }

        /// <summary>
        /// Logging and evidence for a section that uses the native-stone court. The evidence entry
        /// is "section:native-court-v1|".
        /// </summary>
        private sealed class ShowcaseSection
        {
            public int section;
            public SharedRealmWorld world;

            public void ReportFallback()
            {
                BeyondPlugin.Instance?.LoggerForWorld("Showcase section " + section + " uses its supported native-stone court fallback; no usable source ruin.");
            }

            public void RecordFallback()
            {
                world._showcaseEvidence.Append(section).Append(":native-court-v1|");
            }
        }

        /// <summary>
        /// accepted is set only by a successful ShowcaseCandidate.Finish. Plan caches describe the
        /// same way BasinPlaceStep does.
        /// </summary>
        private sealed class ShowcaseCourt
        {
            public UnityEngine.Vector3 position;
            public bool accepted;
            public Queue<Action> work;
            public ShowcaseSection owner;
            public Action describe;

            public void Plan()
            {
                work = owner.world._scenery.Plan(describe ??= () => owner.world.DescribeShowcaseCourt(position, owner.section));
            }
        }

        /// <summary>
        /// One source location tried for a showcase court. Load, Begin and Finish each cache their
        /// delegate, and they run through Guard.
        /// </summary>
        private sealed class ShowcaseCandidate
        {
            public string candidate;
            public string rejection;
            public NativeLocationAssembly location;
            public bool loaded;
            public ShowcaseCourt court;
            public Action load;
            public Action begin;
            public Action finish;

            /// <summary>
            /// Only InvalidOperationException is caught; other exceptions propagate. Each caught
            /// failure overwrites rejection, so the last message wins.
            /// </summary>
            public void Guard(Action action)
            {
                try { action(); }
                catch (InvalidOperationException ex) { rejection = ex.Message; }
            }

            public void Load()
            {
                // The location is registered before the guarded load, so Reject can still remove
                // it when the load throws.
                court.owner.world._showcaseLocations.Add(location);
                Guard(load ??= () => location.Load(court.owner.world._root.transform, new[] { candidate }));
            }

            public void Begin()
            {
                Guard(begin ??= () => loaded = location.BeginWhenLoaded());
            }

            /// <summary>
            /// For section 0 the location also becomes the preview location. Its half extents are
            /// half the bounds plus 0.4, with a minimum of 3. A bounds x of 10 gives 5.4; a bounds
            /// x of 4 gives 2.4, which rises to 3.
            /// </summary>
            public void Finish()
            {
                Guard(finish ??= () =>
                {
                    location.Finish(court.position);
                    court.accepted = true;
                    if (court.owner.section == 0)
                    {
                        court.owner.world._previewLocation = location;
                        court.owner.world._previewHalfX = Math.Max(3f, location.Bounds.size.x * .5f + .4f);
                        court.owner.world._previewHalfZ = Math.Max(3f, location.Bounds.size.z * .5f + .4f);
                    }
                    court.owner.world._showcaseEvidence.Append(court.owner.section).Append(':').Append(location.Signature).Append('|');
                });
            }

            /// <summary>
            /// Disposes the location and then unregisters it, logging the stored rejection message.
            /// </summary>
            public void Reject()
            {
                BeyondPlugin.Instance?.LoggerForWorld("Showcase location " + candidate + " rejected: " +
                    rejection + " Trying the next bounded source.");
                location.Dispose();
                court.owner.world._showcaseLocations.Remove(location);
            }
        }

        /// <summary>
        /// more holds the last value that location.Step returned. If Step throws, more keeps its
        /// previous value and rejection records the message.
        /// </summary>
        private sealed class ShowcaseStepper
        {
            public bool more;
            public ShowcaseCandidate candidate;
            public Action step;

            public void Step()
            {
                candidate.Guard(step ??= () => more = candidate.location.Step());
            }
        }

        private sealed partial class Revision2Scope
        {
            /// <summary>
            /// Mirrors BasinPlaceScope, but At starts from Revision2BasinOrigin, and Piece takes
            /// its base yaw from b.Yaw.
            /// </summary>
            public UnityEngine.Vector3 c;
            public UnityEngine.Quaternion turn;
            public SharedRealmWorld world;
            public BasinRevision2Building b;

            public UnityEngine.Vector3 At(float x, float y, float z) =>
                Revision2BasinOrigin + c + turn * new UnityEngine.Vector3(x, y, z);

            public void Piece(string id, float x, float y, float z, float yaw = 0f) =>
                world._scenery.PlaceAtLowerSockets(world._root.transform, id, At(x, y, z), b.Yaw + yaw, false);
        }
    }
}
