/*
 * Builds the scenery for one numbered floor from a precomputed plan: Build checks the render
 * material and hands off to a Builder, whose Describe submits a fixed sequence of actions through
 * _scenery.Run, each counted against a budget of 600. The first action picks floor-specific prefab
 * names, resolves and validates the roof socket profile and, when rendering, attaches a
 * PreviewClutter; the second loads the shrub's mesh parts into _foliage, and later actions read
 * these fields. Then come natural dressing, framing parts, each blueprint's parts and ramp, a grid
 * of foliage cells and a summary log line. Natural placements share _occupied so each one is
 * spaced against earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World
{
    internal static class NumberedLandscape
    {
        public static void Build(NativeScenery scenery, Transform parent, Vector3 origin, int floor,
            NumberedSceneryPlan plan, Material ground, IReadOnlyList<Mesh> ramps)
        {
            // A material is only required when presenting; a headless server builds colliders and
            // placements without it, so null is accepted there.
            if (!ServerPresentation.Headless && ground == null) throw new InvalidOperationException(
                "Numbered landscape render material is not prepared.");
            new Builder(scenery, parent, origin, floor, plan, ground, ramps).Describe();
        }

        private sealed class Builder
        {
            private readonly NativeScenery _scenery;
            private readonly Transform _parent;
            private readonly Vector3 _origin;
            private readonly int _floor;
            private readonly NumberedSceneryPlan _plan;
            private readonly FloorRoute _route;
            private readonly Material _ground;
            private readonly IReadOnlyList<Mesh> _ramps;
            /// <summary>
            /// Filled by the second queued action with the mesh, material, submesh and local
            /// transform of each part of the shrub prefab; Foliage iterates it for every cell.
            /// </summary>
            private List<NativeScenery.LandscapePart> _foliage;
            /// <summary>
            /// Only created when not headless, which is why Foliage returns early on a headless
            /// server before touching it.
            /// </summary>
            private PreviewClutter _clutter;
            private NativeScenery.RoofProfile _roof;
            /// <summary>
            /// Counters reported by the final log action: _queued counts every submitted action,
            /// _placed accepted natural dressing, _rejected dressing dropped for size or spacing.
            /// </summary>
            private int _queued, _placed, _rejected;
            /// <summary>
            /// Footprints of accepted natural dressing in floor-local x/z, checked by Clear so
            /// later dressing keeps its distance; crystal companions are not recorded here.
            /// </summary>
            private readonly List<(Vector2 Position, float Radius, bool Tree)> _occupied = new List<(Vector2, float, bool)>();
            /// <summary>
            /// Defaults used on floors that the first queued action does not override.
            /// </summary>
            private string _tree = "FirTree", _otherTree = "PineTree", _rock = "Rock_4";
            private string _log = "FirTree_oldLog", _tor = "highstone";
            private string _shrub = "Bush01";

            public Builder(NativeScenery scenery, Transform parent, Vector3 origin, int floor,
                NumberedSceneryPlan plan, Material ground, IReadOnlyList<Mesh> ramps)
            {
                _scenery = scenery; _parent = parent; _origin = origin; _floor = floor;
                _plan = plan; _route = FloorRoute.For(floor); _ground = ground; _ramps = ramps;
            }

            private void Queue(Action action)
            {
                // The counter is raised before the test, so the 601st submission throws instead of
                // running.
                if (++_queued > 600) throw new InvalidOperationException(
                    "Numbered scenery exceeded its finite construction budget.");
                _scenery.Run(action);
            }

            private float Height(float x, float z)
            {
                // Takes world coordinates, converts them to floor-local ones for the terrain
                // sample, and returns a world height.
                return _origin.y + (float)FloorTerrain.Height(_floor, x - _origin.x, z - _origin.z);
            }

            private Vector3 Ground(float x, float z)
            {
                // Unlike Height, takes floor-local x/z and returns a world position on the terrain
                // surface.
                return _origin + new Vector3(x, (float)FloorTerrain.Height(_floor, x, z), z);
            }

            private bool Snow { get { return NumberedGroundArt.Snow(_floor); } }

            /// <summary>
            /// Returns the first choice the ecology lookup resolves, otherwise the fallback; for
            /// example Pick("SwampTree2", "AshlandsTree1") gives "AshlandsTree1" when that asset
            /// exists and "SwampTree2" when not. The flag passed to the lookup is true only when
            /// the fallback is one of the three tree names.
            /// </summary>
            private string Pick(string fallback, params string[] choices)
            {
                foreach (string choice in choices)
                {
                    string prefab;
                    if (_scenery.TryEcologyAsset(choice,
                        fallback == "FirTree" || fallback == "SwampTree2" || fallback == "PineTree", out prefab)) return choice;
                }
                return fallback;
            }

            public void Describe()
            {
                // Prefab names, roof profile and clutter are set inside this first action, so
                // every later action that reads them must be submitted after it.
                Queue(() =>
                {
                    if (_floor == 3 || _floor == 4 || _floor == 17)
                    {
                        _tree = "SwampTree1";
                        _otherTree = "SwampTree2";
                        _log = "SwampTree2_log";
                    }
                    else if (_floor == 8 || _floor == 11 || _floor == 12
                          || _floor == 18 || _floor == 19)
                    {
                        _tree = Pick("SwampTree2", "AshlandsTree1");
                        _otherTree = Pick("FirTree", "AshlandsTree3");
                        _log = Pick("SwampTree2_log", "AshlandsTreeLog1");
                    }
                    else if (_floor == 7)
                    {
                        _tree = Pick("FirTree", "Birch1");
                        _otherTree = "PineTree";
                    }
                    if (_floor == 1 || _floor == 6 || _floor == 7 || _floor == 8
                        || _floor == 9 || _floor == 10 || _floor == 11 || _floor == 12
                        || _floor == 15 || _floor == 16 || _floor == 18 || _floor == 20)
                        _shrub = "Bush01_heath";
                    _rock = Snow ? Pick("Rock_7", "rock1_mountain")
                        : (_floor == 11 || _floor == 12 || _floor == 18) ? Pick("Rock_7", "rock4_ashlands_frac") : "Rock_4";
                    if (_floor == 1 || _floor == 7 || _floor == 9) _tor = Pick("highstone", "HeathRockPillar");
                    // Roof pieces are rotated and placed from this profile's eave and direction,
                    // so a missing profile aborts the whole floor rather than placing roofs
                    // wrongly.
                    if (!_scenery.TryRoof45Profile("wood_roof_45", out _roof))
                        throw new InvalidOperationException("Numbered landmark roof sockets could not be resolved.");
                    // Run, rise and width must each be 2 within 0.03, e.g. a run of 2.02 passes
                    // and 2.04 throws.
                    if (Mathf.Abs(_roof.Run - 2f) > 0.03f || Mathf.Abs(_roof.Rise - 2f) > 0.03f
                        || Mathf.Abs(_roof.Width - 2f) > 0.03f)
                        throw new InvalidOperationException(
                            "Numbered roof sockets differ from the supported two-metre blueprint.");
                    if (!ServerPresentation.Headless)
                    {
                        _clutter = _parent.gameObject.AddComponent<PreviewClutter>();
                        _clutter.MaxDistance = 54f;
                    }
                });
                Queue(() => { _scenery.LandscapeInstances(_shrub, 1f, out _foliage); });
                foreach (FloorDressing dressing in _plan.Dressing)
                {
                    FloorDressing captured = dressing;
                    Queue(() => Natural(captured));
                }
                foreach (SitePart part in _plan.Framing)
                {
                    SitePart captured = part;
                    Queue(() => _scenery.PlaceAtLowerSockets(_parent, captured.Prefab, Point(captured.Point), (float)captured.Yaw, Snow));
                }
                for (int index = 0; index < _plan.Blueprints.Count; index++)
                {
                    DescribeSite(_plan.Blueprints[index], index);
                }
                // z takes 12 values from -90 to 86 and x takes 6 from -40 to 40, giving 72 foliage
                // cells of 16 by 16 units each.
                for (int z = -90; z < 94; z += 16)
                {
                    for (int x = -40; x < 44; x += 16)
                    {
                        // Copies of the loop variables so each lambda captures its own cell rather
                        // than the shared counters.
                        int placementX = x;
                        int placementZ = z;
                        Queue(() => Foliage(placementX, placementZ));
                    }
                }
                // The null-conditional call means nothing is logged when no plugin instance
                // exists.
                Queue(() => BeyondPlugin.Instance?.LoggerForWorld(
                    "Floor " + _floor + " landscape: " + _route.Shape + ", sites=" + _plan.Sites.Count
                    + ", natural=" + _placed + ", omitted for native clearance=" + _rejected
                    + ", queued=" + _queued + ". Native appearance/AI acceptance pending."));
            }

            private void Natural(FloorDressing d)
            {
                float scale = (float)d.Size, x = (float)d.X, z = (float)d.Z, radius = (float)d.Radius;
                bool tree = d.Kind == FloorDressingKind.Tree;
                bool log = d.Kind == FloorDressingKind.Log;
                string prefab;
                switch (d.Kind)
                {
                    // Spreads the two tree prefabs by position: x=1, z=2 gives 9 % 3 == 0 and the
                    // other tree, x=1, z=0 gives 7 and the main tree. Negative sums keep their
                    // sign under %, so only exact multiples of 3 pick the other tree.
                    case FloorDressingKind.Tree: prefab = (int)(x * 7 + z) % 3 == 0 ? _otherTree : _tree; break;
                    case FloorDressingKind.Log: prefab = _log; break;
                    case FloorDressingKind.Crystal: prefab = "Pickable_MountainCaveCrystal"; break;
                    case FloorDressingKind.Tor: prefab = _tor; break;
                    default: prefab = (int)(x + z) % 3 == 0 ? "Rock_3" : _rock; break;
                }
                Bounds profile = _scenery.LandscapeBounds(prefab, scale);
                // A log whose bounds are more than 1.3 times taller than wide is treated as laid
                // flat, so its height stands in for its x extent in the footprint.
                bool lay = log && profile.size.y > Mathf.Max(profile.size.x, profile.size.z) * 1.3f;
                // Horizontal radius of the bounds; for trees the offset of the bounds centre is
                // added so a leaning crown still counts toward the footprint.
                float Envelope(Bounds b)
                {
                    return new Vector2(
                        (lay ? b.extents.y : b.extents.x + (tree ? Mathf.Abs(b.center.x) : 0f)),
                        b.extents.z + (tree ? Mathf.Abs(b.center.z) : 0f)).magnitude;
                }
                float clearance = Envelope(profile);
                // Shrinks the object to fit its dressing radius, e.g. clearance 3 and radius 2
                // scales by 2/3, then measures again because bounds need not scale exactly in
                // proportion.
                if (clearance > radius) { scale *= radius / clearance; profile = _scenery.LandscapeBounds(prefab, scale); }
                float envelope = Envelope(profile);
                // Rejects if the resized footprint still overshoots the radius by more than 0.1 or
                // collides with layout, sites or earlier dressing.
                if (envelope > radius + 0.1f || !Clear(x, z, envelope, tree)) { _rejected++; return; }
                GameObject instance = _scenery.PlaceNumberedNatural(_parent, prefab, _origin, _floor,
                    x, z, scale, (float)d.Yaw, log, tree, d.Kind == FloorDressingKind.GolemCrystal);
                if (Snow) _scenery.ApplySnowCrown(instance, true);
                else if (_floor == 1) _scenery.ApplySandstone(instance);
                _occupied.Add((new Vector2(x, z), envelope, tree)); _placed++;
                if (d.Kind == FloorDressingKind.Crystal)
                {
                    // Places a smaller second crystal toward the edge of the radius: radius 2 and
                    // envelope 1.5 give offset 2 - 0.795 - 0.08 = 1.125, so it sits about 0.88
                    // along x and 0.70 back along z at 0.53 scale, turned 61 degrees.
                    float offset = Mathf.Max(0, radius - envelope * 0.53f - 0.08f);
                    _scenery.PlaceNumberedNatural(_parent, prefab, _origin, _floor,
                        x + offset * 0.78f, z - offset * 0.62f, scale * 0.53f, (float)d.Yaw + 61f, false, false, false);
                }
            }

            private bool Clear(float x, float z, float radius, bool tree)
            {
                if (!NumberedFloorLayout.EntryShrineClear(_floor, x, z, radius)) return false;
                // Keeps the footprint within x ±46 and z ±98, at least 0.45 beyond the plan's
                // clearance value and 0.5 from sites.
                if (Mathf.Abs(x) + radius > 46f || Mathf.Abs(z) + radius > 98
                    || NumberedSceneryPlan.Clearance(_floor, x, z) < radius + 0.45f || !_plan.SiteClear(_floor, x, z, radius, 0.5)) return false;
                // Two trees may sit closer: radii 2 and 1.5 need 3.5 * 0.72 + 0.3 = 2.82 apart,
                // while a tree and a rock need 3.8.
                foreach (var occupied in _occupied)
                    if (Vector2.Distance(new Vector2(x, z), occupied.Position)
                        < (radius + occupied.Radius) * (tree && occupied.Tree ? 0.72f : 1f) + 0.3f) return false;
                return true;
            }

            private void Foliage(int x, int z)
            {
                if (ServerPresentation.Headless) return;
                // Seeded from floor and cell, so the same floor always scatters the same foliage;
                // floor 2 at cell (-40, -90) seeds 326 - 680 - 8730 = -9084.
                System.Random random = new System.Random(_floor * 163 + x * 17 + z * 97);
                List<Matrix4x4> matrices = new List<Matrix4x4>(180);
                // Sparse cover on the listed floors, thinner still on snow floors, dense
                // elsewhere; samples are drawn per cell before any are rejected.
                int count = _floor == 1 || _floor == 6 || _floor == 9 || _floor == 10
                    || _floor == 15 || _floor == 16 || _floor == 20 ? 32 : Snow ? 25 : 155;
                for (int sample = 0; sample < count; sample++)
                {
                    float px = x + (float)random.NextDouble() * 16f;
                    float pz = z + (float)random.NextDouble() * 16f;
                    // Skips samples near the entry shrine, beyond x ±44 or z ±96, or on noticeably
                    // paved ground.
                    if (!NumberedFloorLayout.EntryShrineClear(_floor, px, pz, 0.3f)
                        || Mathf.Abs(px) > 44f || Mathf.Abs(pz) > 96
                        || NumberedGroundArt.Paving(_floor, _plan, px, pz) > 0.06f) continue;
                    bool pad = false;
                    foreach (NumberedSiteBlueprint site in _plan.Blueprints)
                    {
                        // Rotates the sample's offset into the site's frame to test it against the
                        // roofed footprint, enlarged by 0.2 on each side.
                        float yaw = (float)site.Site.Yaw * Mathf.Deg2Rad, dx = px - (float)site.Site.X, dz = pz - (float)site.Site.Z;
                        if (site.Roofed && Mathf.Abs(Mathf.Cos(yaw) * dx - Mathf.Sin(yaw) * dz) < site.Width / 2d + 0.2
                            && Mathf.Abs(Mathf.Sin(yaw) * dx + Mathf.Cos(yaw) * dz) < site.Depth / 2d + 0.2) { pad = true; break; }
                    }
                    if (pad || Snow && FloorTerrain.Height(_floor, px, pz) > 9.5) continue;
                    // The scale draw happens before the noise test, so the random sequence, and
                    // with it later samples, stays the same whatever the noise decides.
                    float scale = 0.34f + (float)random.NextDouble() * (_floor == 3 || _floor == 4 ? 0.95f : 0.6f);
                    if (LandscapePreviewLayout.Noise(px * 0.17f, pz * 0.17f, _floor * 29) < -0.22f) continue;
                    // Each bush sits 0.1 below the surface, turns randomly around the vertical and
                    // is flattened to 65 percent height.
                    matrices.Add(Matrix4x4.TRS(
                        Ground(px, pz) - Vector3.up * 0.1f,
                        Quaternion.Euler(0, (float)random.NextDouble() * 360, 0), new Vector3(scale, scale * 0.65f, scale)));
                }
                foreach (var part in _foliage)
                {
                    List<Matrix4x4> local = new List<Matrix4x4>(matrices.Count);
                    // Combines every placement with the part's own local transform so multi-part
                    // shrubs keep their shape.
                    foreach (Matrix4x4 matrix in matrices) local.Add(matrix * part.Transform);
                    Material material = Snow ? _scenery.SnowCrownMaterial(part.Material, true) : part.Material;
                    material.enableInstancing = true;
                    // Each cell's batch is keyed to its centre on the ground, which the clutter's
                    // distance limit of 54 is measured against.
                    _clutter.Add(part.Mesh, material, part.Submesh, local, Ground(x + 8, z + 8));
                }
            }

            private Vector3 Point(SitePoint p) { return _origin + new Vector3((float)p.X, (float)p.Y, (float)p.Z); }

            private void DescribeSite(NumberedSiteBlueprint site, int index)
            {
                foreach (SitePart part in site.Parts)
                {
                    SitePart captured = part;
                    Queue(() =>
                    {
                        Vector3 position = Point(captured.Point);
                        switch (captured.Kind)
                        {
                            case SitePartKind.LowerSockets:
                                _scenery.PlaceAtLowerSockets(_parent, captured.Prefab, position, (float)captured.Yaw, Snow); break;
                            case SitePartKind.NativeSurface:
                                _scenery.PlaceNativeSurface(_parent, captured.Prefab, position, (float)captured.Yaw); break;
                            case SitePartKind.Beam:
                                _scenery.PlaceNumberedBeam(_parent, captured.Prefab, position, Point(captured.End), Snow); break;
                            case SitePartKind.roof_45:
                            {
                                Vector3 direction = Point(captured.End) - position; direction.y = 0;
                                // Yaw turns the profile's own direction onto the horizontal span
                                // from the point to its end, both measured as angles from +z; a
                                // span along +x with a profile facing +z gives 90 degrees.
                                float yaw = (Mathf.Atan2(direction.x, direction.z) - Mathf.Atan2(_roof.Direction.x, _roof.Direction.z)) * Mathf.Rad2Deg;
                                _scenery.PlaceSocketPiece(_parent, captured.Prefab, position, _roof.Eave, Quaternion.Euler(0, yaw, 0), Snow);
                                break;
                            }
                            case SitePartKind.Natural:
                                // For natural site parts the part width serves as the scale, and
                                // prefab names ending in "_log" are placed as logs.
                                GameObject trunk = _scenery.PlaceNumberedNatural(_parent, captured.Prefab, _origin, _floor,
                                    (float)captured.Point.X, (float)captured.Point.Z, (float)captured.Width, (float)captured.Yaw,
                                    captured.Prefab.EndsWith("_log", StringComparison.Ordinal), false, false);
                                if (Snow) _scenery.ApplySnowCrown(trunk, true);
                                else if (_floor == 1) _scenery.ApplySandstone(trunk);
                                break;
                        }
                    });
                }
                // Ramp meshes are looked up by blueprint index, so the ramp list must line up with
                // the plan's blueprints.
                if (site.Ramp.Count > 0)
                {
                    Queue(() =>
                    {
                        GameObject road = new GameObject("Beyond continuous supported approach") { layer = LayerMask.NameToLayer("static_solid") };
                        // Parents without keeping the world pose, then puts the object at the
                        // floor origin, where the ramp mesh vertices are expected to be relative
                        // to.
                        road.transform.SetParent(_parent, false); road.transform.position = _origin;
                        if (!ServerPresentation.Headless)
                        {
                            road.AddComponent<MeshFilter>().sharedMesh = _ramps[index];
                            road.AddComponent<MeshRenderer>().sharedMaterial = _ground;
                        }
                        // The collider is added even when headless so the approach stays walkable
                        // on the server; only the visible mesh and renderer depend on
                        // presentation.
                        MeshCollider collider = road.AddComponent<MeshCollider>(); collider.sharedMesh = _ramps[index];
                        collider.contactOffset = 0.005f;
                    });
                }
            }
        }
    }
}
