/*
 * Builds a basin landscape in two layouts: placement of scenery and water for the revision3
 * layout, and the full build pipeline for the revision4 layout. The generators return
 * IEnumerable<System.Action>, and each yielded delegate is one small construction step for a
 * caller to run in order. The revision4 build starts a background Task that computes the surface
 * grid, ground art, atlases and vista field. Later steps read that result on the main thread, so
 * the step that starts the task must run before any step that reads it. Created meshes, materials
 * and water objects are collected in shared lists, and the placement counters feed the log and a
 * SHA-256 signature in the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : System.IDisposable
{
    /// <summary>
    /// Decorates one terrain cell whose corner is (x, z). Every random value comes from a generator
    /// seeded by the coordinates, so the same cell always produces the same scenery. Because of
    /// this, adding or removing a NextDouble call changes every later placement in the cell.
    /// </summary>
    private void Revision3BasinSceneryCell(int x, int z)
    {
        // For example, cell (8, 16) gives seed 96217 + 1096 + 5072 = 102385.
        System.Random random = new System.Random(96217 + x * 137 + z * 317);
        // The anchor lands 1 to 7 units inside the cell, so it stays in the cell's 8-unit span
        // used below.
        float num = x + 1 + (float)random.NextDouble() * 6f;
        float num2 = z + 1 + (float)random.NextDouble() * 6f;
        if (!BasinRevision3Layout.InsideTravelBounds(num, 0f, num2))
        {
            return;
        }

        // The setting selects a Composition tuple. As used here, Item1 is the tree chance, Item2
        // the tree scale, Item3 the number of shrub attempts, Item5 the rock chance and Item6 the
        // log chance.
        int num3 = BasinRevision3Layout.Setting(num, num2);
        // Family indexes _showcaseRecipes. Family 4 gets trees only below height 65 and south of z
        // 145, and it never gets shrubs or logs. Family 2 gets small trees.
        int num4 = this._revision3BasinSurface.Family(num, num2);
        SharedRealmWorld.ShowcaseRecipe recipe = this._showcaseRecipes[num4];
        (float, float, int, int, float, float) tuple = BasinRevision3Layout.Composition[num3];
        float num5 = BasinRevision3Layout.Density(num, num2);
        float groundY = Revision3BasinHeight(num, num2);
        // Ground within 0.3 of the water level, or below it, gets nothing at all.
        if (groundY < this._revision3BasinSurface.Water(num, num2) + 0.3f)
        {
            return;
        }

        float yaw = (float)random.NextDouble() * 360f;
        // The chance is Item1 times density. For example, Item1 0.5 and density 0.6 give a 30%
        // tree chance.
        if (recipe.Tree.Length > 0 && (num4 != 4 || (groundY < 65f && num2 < 145f)) && random.NextDouble() < (double)(tuple.Item1 * num5))
        {
            // Tree length is 9–16 for family 4, 5–8 for family 2 and 14–26 for the rest, before
            // the composition scale is applied.
            float num6 = ((num4 != 4) ? ((num4 != 2) ? (14f + (float)random.NextDouble() * 12f) : (5f + (float)random.NextDouble() * 3f)) : (9f + (float)random.NextDouble() * 7f));
            num6 *= tuple.Item2;
            string prefab = ((random.NextDouble() < 0.35) ? recipe.OtherTree : recipe.Tree);
            Revision3BasinNatural(prefab, num, num2, num6, yaw, true, false, 0.35f);
        }

        int num7 = 0;
        // Family 4 sets the loop bound to 0, so no shrubs are drawn. Other families make Item3
        // attempts.
        while (num7 < ((num4 != 4) ? tuple.Item3 : 0))
        {
            // Both coordinates are drawn before the keep test, so rejected attempts still use the
            // same random values as kept ones.
            float num8 = x + (float)random.NextDouble() * 8f;
            float num9 = z + (float)random.NextDouble() * 8f;
            // An attempt survives with probability equal to density and only if no reservation
            // lies within 0.6 units.
            if (!(random.NextDouble() > (double)num5) && !this._revision3BasinSurface.Reserved(num8, num9, 0.6f))
            {
                // Shrub size is 0.35–0.85 for family 2, 0.65–1.85 for family 0 and 0.5–1.5
                // otherwise.
                float num10 = ((num4 != 2) ? ((num4 != 0) ? (0.5f + (float)random.NextDouble()) : (0.65f + (float)random.NextDouble() * 1.2f)) : (0.35f + (float)random.NextDouble() * 0.5f));
                // The yaw moves 69 degrees per attempt, so shrubs in one cell do not share a
                // facing.
                Revision3BasinNatural(recipe.Shrub, num8, num9, num10, yaw + (float)num7 * 69f, false, false, 0.1f);
            }

            num7++;
        }

        // The rock slot sits at anchor (+2, −2), away from the tree at the anchor and the log at
        // (−2, +2).
        if (random.NextDouble() < (double)(num5 * tuple.Item5) && !this._revision3BasinSurface.Reserved(num + 2f, num2 - 2f, 1.5f))
        {
            // 12% of rocks are boulders of size 3–6, and the rest are 0.7–2.1. Burial is 30% of
            // the size.
            float num11 = ((random.NextDouble() < 0.12) ? (3f + (float)random.NextDouble() * 3f) : (0.7f + (float)random.NextDouble() * 1.4f));
            Revision3BasinNatural((random.NextDouble() < 0.4) ? recipe.OtherRock : recipe.Rock, num + 2f, num2 - 2f, num11, yaw, false, false, num11 * 0.3f);
        }

        if (num4 != 4 && recipe.Log.Length > 0 && random.NextDouble() < (double)(tuple.Item6 * num5))
        {
            Revision3BasinNatural(recipe.Log, num - 2f, num2 + 2f, 3f + (float)random.NextDouble() * 3f, yaw, false, true, 0.22f);
        }

        bool flag = num4 == 0 || num4 == 1 || num4 == 5;
        // Glow plants need family 0, 1 or 5, a setting that is not a multiple of 3, a cell on the
        // 40-unit lattice and fewer than 36 lights so far. The placement call comes last in the &&
        // chain, so it is tried only when every cheaper test passes.
        if (flag && num3 % 3 != 0 && x % 40 == 0 && z % 40 == 0 && this._revision3BasinLightPockets < 36 && !this._revision3BasinSurface.Reserved(num, num2, 1f) && Revision3BasinNatural(recipe.Glow, num, num2, 1.3f, yaw, false, false, 0.1f, luminous: true, recipe.Light))
        {
            // A light is registered only after a successful placement. It sits 1 unit above the
            // anchor's ground, in world space through the basin origin.
            this._plantLights.Add(Revision3BasinOrigin + new Vector3(num, Revision3BasinHeight(num, num2) + 1f, num2), recipe.Light);
            this._revision3BasinLightPockets++;
        }
    }

    /// <summary>
    /// Checks a footprint for clearance and flatness, then places the prefab. It returns true on
    /// success. Each exit bumps either _revision3BasinRejected or _revision3BasinObjects, so the
    /// two counters together equal the number of calls.
    /// </summary>
    private bool Revision3BasinNatural(string prefab, float x, float z, float length, float yaw, bool tree, bool fallen, float burial, bool luminous = false, Color? color = null)
    {
        // The reservation radius is max(2, 0.2L) for trees, 0.5L for fallen logs and min(2, 0.4L)
        // for other objects. For example, a tree of length 20 checks 4 units and a rock of 1.0
        // checks 0.4.
        float num = (tree ? Math.Max(2f, length * 0.2f) : (fallen ? (length * 0.5f) : Math.Min(2f, length * 0.4f)));
        if (this._revision3BasinSurface.Reserved(x, z, num) || this._revision3BasinSurface.Opening(x, z) || Revision3BasinHeight(x, z) < this._revision3BasinSurface.Water(x, z) + 0.3f)
        {
            this._revision3BasinRejected++;
            return false;
        }

        Bounds bounds = this._scenery.LandscapeBounds(prefab, length);
        // The probe radius comes from the prefab's horizontal bounds, except fallen logs, which
        // use half their length along the ground.
        float num2 = (tree ? Math.Max(bounds.extents.x, bounds.extents.z) : (fallen ? (length * 0.5f) : Math.Max(bounds.extents.x, bounds.extents.z)));
        float y = Revision3BasinHeight(x, z);
        float min = y;
        float max = y;
        // Samples 24 points: 12 directions 30 degrees apart, at half and at full probe radius.
        for (int i = 1; i <= 2; i++)
        {
            for (int j = 0; j < 12; j++)
            {
                float num3 = (float)j * (float)Math.PI / 6f;
                float num4 = num2 * (float)i * 0.5f;
                float num5 = x + Mathf.Cos(num3) * num4;
                float num6 = z + Mathf.Sin(num3) * num4;
                if (this._revision3BasinSurface.Opening(num5, num6) || this._revision3BasinSurface.Reserved(num5, num6, 0.1f))
                {
                    this._revision3BasinRejected++;
                    return false;
                }

                float num7 = Revision3BasinHeight(num5, num6);
                min = Math.Min(min, num7);
                max = Math.Max(max, num7);
                // Each tree sample needs 0.55 units above water, which is stricter than the 0.3
                // used at the centre.
                if (tree && num7 < this._revision3BasinSurface.Water(num5, num6) + 0.55f)
                {
                    this._revision3BasinRejected++;
                    return false;
                }

                // A tree is rejected where any sample rises more than max(1.5, 0.16L) above the
                // centre. For length 20 that limit is 3.2 units.
                if (tree && num7 > Revision3BasinHeight(x, z) + Math.Max(1.5f, length * 0.16f))
                {
                    this._revision3BasinRejected++;
                    return false;
                }
            }
        }

        // This limits the height spread under the footprint: 0.15L for trees (3 units at length
        // 20), 1.3 for fallen logs and max(0.8, 0.5L) for everything else.
        if ((tree && max - min > length * 0.15f) || (fallen && max - min > 1.3f) || (!tree && !fallen && max - min > Math.Max(0.8f, length * 0.5f)))
        {
            this._revision3BasinRejected++;
            return false;
        }

        // The position passes y = 0. The height callback receives world x/z, converts them back to
        // basin-local coordinates and returns world height. Fallen pieces tilt to the surface
        // normal, while all other pieces stand upright.
        this._scenery.PlaceLandscape(this._root.transform, prefab, Revision3BasinOrigin + new Vector3(x, 0f, z), length, yaw, fallen ? Revision3BasinNormal(x, z) : Vector3.up, fallen, burial, (float px, float pz) => Revision3BasinOrigin.y + Revision3BasinHeight(px - Revision3BasinOrigin.x, pz - Revision3BasinOrigin.z), luminous, BasinRevision3Layout.Family(x, z) == 4, color, tree);
        this._revision3BasinObjects++;
        return true;
    }

    /// <summary>
    /// Scatters low-cost instanced trees on 48-unit tiles across ±640, skipping tiles inside the
    /// ±224 square where the detailed scenery lies. The first step creates the PreviewClutter that
    /// every tile step writes into.
    /// </summary>
    private IEnumerable<System.Action> Revision3BasinDistantWoods()
    {
        yield return delegate
        {
            this._revision3BasinDistant = this._root.AddComponent<PreviewClutter>();
            this._revision3BasinDistant.MaxDistance = 1200f;
            this._revision3BasinDistant.RespectVegetationQuality = false;
        };

        for (int x = -640; x < 640; x += 48)
        {
            for (int z = -640; z < 640; z += 48)
            {
                if (Math.Abs(x) >= 224 || Math.Abs(z) >= 224)
                {
                    // Copies are needed because the delegates run after the loop variables have
                    // moved on, and capturing x and z directly would give every step the wrong
                    // tile.
                    int xx = x;
                    int zz = z;
                    yield return delegate
                    {
                        System.Random random = new System.Random(xx * 137 + zz * 317 + 283);
                        int num = BasinRevision3Layout.VisualFamily((float)(xx + 24), (float)(zz + 24));
                        // Families 2, 3 and 4 get no distant trees.
                        if (num < 2 || num > 4)
                        {
                            SharedRealmWorld.ShowcaseRecipe recipe = this._showcaseRecipes[num];
                            if (recipe.Tree.Length != 0)
                            {
                                // Resolves the tree prefab at length 14 into its mesh parts, which
                                // are shared by all instances in this tile.
                                this._scenery.LandscapeInstances(recipe.Tree, 14f, out List<NativeScenery.LandscapePart> parts);
                                List<Matrix4x4> list = new List<Matrix4x4>();
                                for (int i = 0; i < 9; i++)
                                {
                                    float num2 = xx + (float)random.NextDouble() * 48f;
                                    float num3 = zz + (float)random.NextDouble() * 48f;
                                    // A sample is dropped only when it is both above height 105
                                    // and north of z 160. It must also pass the vista visibility
                                    // test below.
                                    if (!(BasinRevision3Layout.VisualHeight(num2, num3) > 105f) || !(num3 > 160f))
                                    {
                                        float num4 = BasinRevision3Layout.VisualHeight(num2, num3);
                                        if (this._revision3BasinVistas.Visible(num2, num4, num3, 19f))
                                        {
                                            // Trees sit 0.8 units below the visual ground and are
                                            // scaled 0.85–1.25.
                                            Vector3 position = Revision3BasinOrigin + new Vector3(num2, num4 - 0.8f, num3);
                                            list.Add(Matrix4x4.TRS(position, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), Vector3.one * (0.85f + (float)random.NextDouble() * 0.4f)));
                                        }
                                    }
                                }

                                // Each mesh part gets its own matrix list: the instance transform
                                // times the part's local transform, so multi-part trees stay
                                // assembled. Each list is registered at the tile centre at visual
                                // height.
                                foreach (NativeScenery.LandscapePart part in parts)
                                {
                                    List<Matrix4x4> list2 = new List<Matrix4x4>();
                                    foreach (Matrix4x4 item in list)
                                    {
                                        list2.Add(item * part.Transform);
                                    }

                                    this._revision3BasinDistant.Add(part.Mesh, part.Material, part.Submesh, list2, Revision3BasinOrigin + new Vector3((float)(xx + 24), BasinRevision3Layout.VisualHeight((float)(xx + 24), (float)(zz + 24)), (float)(zz + 24)));
                                }
                            }
                        }
                    };
                }
            }
        }

        yield return delegate
        {
            this._revision3BasinDistant.MaxDistance = 1200f;
        };
    }

    /// <summary>
    /// Queues 56 lake tiles (8 along x by 7 along z, 16 units each), then one step per river
    /// segment, then one rounded cap for each river end.
    /// </summary>
    private IEnumerable<System.Action> Revision3BasinWater()
    {
        for (int x = -48; x < 80; x += 16)
        {
            for (int z = -80; z < 32; z += 16)
            {
                int x2 = x;
                int z2 = z;
                yield return delegate
                {
                    this.Revision3BasinLakePatch(x2, z2);
                };
            }
        }

        // The river array is read once and shared by every segment and cap delegate.
        RealmPoint[] river = BasinRevision3Layout.CurvedRiver;
        for (int i = 1; i < river.Length; i++)
        {
            int index = i;
            yield return delegate
            {
                this.Revision3BasinRiverPatch(river, index);
            };
        }

        yield return delegate
        {
            this.Revision3BasinRiverCap(river, start: true);
        };
        yield return delegate
        {
            this.Revision3BasinRiverCap(river, start: false);
        };
    }

    /// <summary>
    /// Finds where the terrain beside a river point rises to the water surface, using a 7-step
    /// bisection along side from 0 to half width + 13. With half width 3, the 16-unit range narrows
    /// to 0.125.
    /// </summary>
    private Vector3 Revision3RiverBank(Vector3 p, Vector3 side)
    {
        float num = BasinRevision3Layout.RiverHalfWidth(p.x, p.z);
        float num2 = 0f;
        float num3 = num + 13f;
        for (int i = 0; i < 7; i++)
        {
            float num4 = (num2 + num3) * 0.5f;
            Vector3 vector = p + side * num4;
            // Terrain still under the surface means the bank is farther out, so the inner bound
            // moves outward.
            if (Revision3BasinHeight(vector.x, vector.z) < p.y + 0.03f)
            {
                num2 = num4;
            }
            else
            {
                num3 = num4;
            }
        }

        // Returns the interval midpoint. If the terrain never rises within the range, this ends
        // near the outer limit.
        return p + side * ((num2 + num3) * 0.5f);
    }

    /// <summary>
    /// Gives the horizontal right-hand perpendicular at point i from a central difference of its
    /// neighbours. At the first and last point it falls back to a one-sided difference. The cross
    /// product with up ignores any height change along the river.
    /// </summary>
    private static Vector3 Revision3RiverSide(RealmPoint[] points, int i)
    {
        Vector3 vector = V(points[Math.Max(0, i - 1)]);
        Vector3 vector2 = V(points[Math.Min(points.Length - 1, i + 1)]);
        return Vector3.Cross(Vector3.up, vector2 - vector).normalized;
    }

    /// <summary>
    /// Builds one river segment as a quad between the bank points of two consecutive river points,
    /// so the water edge follows the terrain rather than a fixed width.
    /// </summary>
    private void Revision3BasinRiverPatch(RealmPoint[] river, int i)
    {
        Vector3 vector = V(river[i - 1]);
        Vector3 vector2 = V(river[i]);
        Vector3 vector3 = Revision3RiverSide(river, i - 1);
        Vector3 vector4 = Revision3RiverSide(river, i);
        Vector3 vector5 = this.Revision3RiverBank(vector, -vector3);
        Vector3 vector6 = this.Revision3RiverBank(vector, vector3);
        Vector3 vector7 = this.Revision3RiverBank(vector2, -vector4);
        Vector3 vector8 = this.Revision3RiverBank(vector2, vector4);
        BasinMeshBuilder basinMeshBuilder = new BasinMeshBuilder();
        // V advances 0.12 per segment, so the texture runs on from one segment to the next, while
        // U goes from 0 on one bank to 1 on the other.
        basinMeshBuilder.Quad(vector5, vector7, vector8, vector6, new Vector2(0f, (float)(i - 1) * 0.12f), new Vector2(0f, (float)i * 0.12f), new Vector2(1f, (float)i * 0.12f), new Vector2(1f, (float)(i - 1) * 0.12f), doubleSided: false);
        // The bounds start as a zero-size box at one corner and grow to enclose the other three.
        // They size the water trigger.
        Bounds owner = new Bounds(vector5, Vector3.zero);
        owner.Encapsulate(vector7);
        owner.Encapsulate(vector6);
        owner.Encapsulate(vector8);
        this.Revision3CreateBasinWater("curved stream " + i, basinMeshBuilder.Build("bank-matched curved river"), owner);
    }

    /// <summary>
    /// Closes one river end with a half-disc of 18 wedges, 10 degrees each, whose rim points come
    /// from the bank search. The end pool therefore follows the shore, and the river needs at least
    /// two points.
    /// </summary>
    private void Revision3BasinRiverCap(RealmPoint[] river, bool start)
    {
        int num = (start ? 0 : (river.Length - 1));
        Vector3 vector = V(river[num]);
        // The outward direction runs from point 1 to point 0 at the start, and from the
        // second-last to the last point at the end.
        Vector3 vector2 = (start ? (V(river[0]) - V(river[1])) : (V(river[num]) - V(river[num - 1])));
        vector2.y = 0f;
        vector2.Normalize();
        Vector3 vector3 = Vector3.Cross(Vector3.up, vector2);
        BasinMeshBuilder basinMeshBuilder = new BasinMeshBuilder();
        Bounds owner = new Bounds(vector, Vector3.zero);
        for (int i = 0; i < 18; i++)
        {
            // Angles sweep from −90 to +90 degrees around the outward direction, giving a
            // half-disc that faces away from the river.
            float num2 = -(float)Math.PI / 2f + (float)i * (float)Math.PI / 18f;
            float num3 = -(float)Math.PI / 2f + (float)(i + 1) * (float)Math.PI / 18f;
            Vector3 vector4 = this.Revision3RiverBank(vector, vector2 * Mathf.Cos(num2) + vector3 * Mathf.Sin(num2));
            Vector3 vector5 = this.Revision3RiverBank(vector, vector2 * Mathf.Cos(num3) + vector3 * Mathf.Sin(num3));
            basinMeshBuilder.Triangle(vector, vector4, vector5, Vector2.zero, new Vector2(vector4.x, vector4.z) * 0.04f, new Vector2(vector5.x, vector5.z) * 0.04f, doubleSided: true);
            owner.Encapsulate(vector4);
            owner.Encapsulate(vector5);
        }

        this.Revision3CreateBasinWater("rounded stream head/tail", basinMeshBuilder.Build("rounded bank-matched pool"), owner);
    }

    /// <summary>
    /// Tiles a 16×16 unit area with two triangles per square at the fixed lake level.
    /// ClipRevision3Triangle sends each triangle through the shared context, which collects mesh,
    /// bounds and whether anything survived.
    /// </summary>
    private void Revision3BasinLakePatch(int x, int z)
    {
        SharedRealmWorld.LakePatchContext context = default(SharedRealmWorld.LakePatchContext);
        context.owner = this;
        context.mesh = new BasinMeshBuilder();
        context.any = false;
        context.bounds = default(Bounds);
        for (int px = x; px < x + 16; px++)
        {
            for (int pz = z; pz < z + 16; pz++)
            {
                float y = -4f;
                Vector3 vector = new Vector3((float)px, y, (float)pz);
                Vector3 vector2 = new Vector3((float)px, y, (float)(pz + 1));
                Vector3 vector3 = new Vector3((float)(px + 1), y, (float)pz);
                Vector3 vector4 = new Vector3((float)(px + 1), y, (float)(pz + 1));
                ClipRevision3Triangle(vector, vector2, vector3, ref context);
                ClipRevision3Triangle(vector3, vector2, vector4, ref context);
            }
        }

        // A water object is made only if at least one clipped triangle remained.
        if (context.any)
        {
            this.Revision3CreateBasinWater("contour lake " + x + " " + z, context.mesh.Build("terrain-clipped lake shore"), context.bounds);
        }
    }

    /// <summary>
    /// Wraps a mesh in a game water volume that borrows the water material of the zone prefab. The
    /// call throws if that material cannot be found.
    /// </summary>
    private void Revision3CreateBasinWater(string name, Mesh mesh, Bounds bounds)
    {
        WaterVolume waterVolume = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(includeInactive: true);
        if (((waterVolume != null) ? waterVolume.m_waterSurface?.sharedMaterial : null) == null)
        {
            throw new System.InvalidOperationException("Native water material unavailable.");
        }

        this._meshes.Add(mesh);
        GameObject gameObject = new GameObject("Beyond " + name);
        // The object stays inactive until every component is configured. Unity defers Awake on
        // inactive objects, so the WaterVolume starts with these fields already set.
        gameObject.SetActive(value: false);
        gameObject.transform.SetParent(this._root.transform, worldPositionStays: false);
        gameObject.layer = waterVolume.gameObject.layer;
        GameObject gameObject2 = new GameObject("Beyond bank-matched water surface");
        gameObject2.transform.SetParent(gameObject.transform, worldPositionStays: false);
        gameObject2.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer meshRenderer = gameObject2.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = waterVolume.m_waterSurface.sharedMaterial;
        // Reading .material makes a per-renderer copy of the material. It is tracked in _materials
        // with the other created resources.
        Material material = meshRenderer.material;
        this._materials.Add(material);
        if (material.HasProperty("_RefractionScale"))
        {
            material.SetFloat("_RefractionScale", 0f);
        }

        BoxCollider boxCollider = gameObject.AddComponent<BoxCollider>();
        boxCollider.isTrigger = true;
        // The trigger reaches 7 units below the lowest surface point. For a flat surface at −4,
        // the centre is at −7.5 and the height is 7, so the box spans −11 to −4.
        boxCollider.center = new Vector3(bounds.center.x, (bounds.max.y + bounds.min.y - 7f) * 0.5f, bounds.center.z);
        // The horizontal size is at least 0.2, so a thin strip of water still gets a usable
        // trigger.
        boxCollider.size = new Vector3(Math.Max(0.2f, bounds.size.x), bounds.size.y + 7f, Math.Max(0.2f, bounds.size.z));
        WaterVolume waterVolume2 = gameObject.AddComponent<WaterVolume>();
        waterVolume2.m_waterSurface = meshRenderer;
        waterVolume2.m_heightmap = null;
        waterVolume2.m_forceDepth = 0.18f;
        waterVolume2.m_surfaceOffset = 0f;
        waterVolume2.m_useGlobalWind = false;
        gameObject.AddComponent<BasinWaterShape>().Bind(waterVolume2, Revision3BasinOrigin, 3);
        gameObject.SetActive(value: true);
        this._waters.Add(gameObject);
    }

    private float Revision4BasinHeight(float x, float z)
    {
        return this._revision4BasinSurface.Height(x, z);
    }

    /// <summary>
    /// Central differences over 1 unit. Flat ground gives (0, 1, 0), and a slope of 1 unit per unit
    /// along x gives (−1, 1, 0) normalized.
    /// </summary>
    private Vector3 Revision4BasinNormal(float x, float z)
    {
        return new Vector3(Revision4BasinHeight(x - 0.5f, z) - Revision4BasinHeight(x + 0.5f, z), 1f, Revision4BasinHeight(x, z - 0.5f) - Revision4BasinHeight(x, z + 0.5f)).normalized;
    }

    /// <summary>
    /// Queues the whole revision4 basin build as ordered steps, updating _revision4BasinStage as
    /// the text for each phase.
    /// </summary>
    private IEnumerable<System.Action> BuildRevision4Basin()
    {
        yield return delegate
        {
            this._revision4BasinStage = "Shaping the landscape…";
            this._revision4BasinCancellation = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken cancellationToken = this._revision4BasinCancellation.Token;
            // The surface grid, 12 ground art buffers, 2 atlases and the vista field are built off
            // the main thread with a shared cancellation token.
            this._revision4BasinSurfaceTask = System.Threading.Tasks.Task.Run(delegate
            {
                Beyond.Core.BasinRevision4SurfaceGrid item = Beyond.Core.BasinRevision4SurfaceGrid.Build(cancellationToken);
                // Ground art is indexed family × 2 + variant, and this same index is used for
                // _showcaseMaterials below.
                byte[][] array = new byte[12][];
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        array[i * 2 + j] = Beyond.Core.BasinRevision4TerrainArt.Create(i, j == 1, cancellationToken);
                    }
                }

                byte[][] item2 = new byte[2][]
                {
                    Beyond.Core.BasinRevision4TerrainArt.Atlas(item, false, cancellationToken),
                    Beyond.Core.BasinRevision4TerrainArt.Atlas(item, true, cancellationToken)
                };
                return new System.ValueTuple<Beyond.Core.BasinRevision4SurfaceGrid, byte[][], byte[][], Beyond.Core.BasinRevision4VistaField>(item, array, item2, Beyond.Core.BasinRevision4VistaField.Build(cancellationToken));
            }, cancellationToken);
        };
        yield return delegate
        {
            // GetResult blocks the step until the background task finishes and rethrows any
            // failure or cancellation here.
            this._revision4BasinSurface = this._revision4BasinSurfaceTask.GetAwaiter().GetResult().Item1;
            // The evidence begins with the module version ids of the game assembly and this
            // assembly, so the final signature changes when either build changes.
            this._revision4BasinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId).Append('|').Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
        };
        for (int family = 0; family < 6; family++)
        {
            for (int path = 0; path < 2; path++)
            {
                int id = family;
                int variant = path;
                yield return delegate
                {
                    this._revision4BasinStage = "Preparing landscape surfaces…";
                    // Result is already complete here, because the previous step waited for it.
                    Material material = this.Revision4BasinGroundMaterial(id, variant == 1, this._revision4BasinSurfaceTask.Result.Item2[id * 2 + variant], 256);
                    this._showcaseMaterials[id * 2 + variant] = material;
                    this._materials.Add(material);
                    this._revision4BasinEvidence.Append(id).Append(':').Append(material.mainTexture?.name).Append('|');
                };
            }
        }

        yield return delegate
        {
            // The near-ground material uses atlas 0 at size 2048, and the horizon material uses
            // atlas 1 at size 1024.
            this._revision4BasinTerrainMaterial = this.Revision4BasinGroundMaterial(-1, false, this._revision4BasinSurfaceTask.Result.Item3[0], 2048);
            this._materials.Add(this._revision4BasinTerrainMaterial);
        };
        yield return delegate
        {
            this._revision4BasinHorizonMaterial = this.Revision4BasinGroundMaterial(-1, false, this._revision4BasinSurfaceTask.Result.Item3[1], 1024);
            this._materials.Add(this._revision4BasinHorizonMaterial);
            this._revision4BasinVistas = this._revision4BasinSurfaceTask.Result.Item4;
        };
        yield return delegate
        {
            // The task reference is cleared after its last use, so any later step that reads it
            // would fail.
            this._revision4BasinSurfaceTask = null;
            this._previewForest = this._showcaseMaterials[0];
            this._previewPath = this._showcaseMaterials[1];
            this._plantLights = this._root.AddComponent<PreviewPlantLights>();
            this._plantLights.Soft = true;
            this._clutter = this._root.AddComponent<PreviewClutter>();
            this._revision4BasinStage = "Preparing safe ground…";
        };
        // Near ground: 28 × 28 tiles of 16 units at 1-unit spacing with colliders, covering ±224.
        for (int x = -224; x < 224; x += 16)
        {
            for (int z = -224; z < 224; z += 16)
            {
                int xx = x;
                int zz = z;
                yield return delegate
                {
                    this.Revision4BasinGround(xx, zz, 16, 1, collision: true);
                };
            }
        }

        yield return delegate
        {
            this._revision4BasinStage = "Shaping distant peaks and woods…";
        };
        // Far ground: 64-unit tiles at 8-unit spacing across ±768. Only tiles that reach outside
        // the ±224 square are queued, which is 540 of 576.
        for (int x = -768; x < 768; x += 64)
        {
            for (int z = -768; z < 768; z += 64)
            {
                if (x < -224 || x + 64 > 224 || z < -224 || z + 64 > 224)
                {
                    int xx = x;
                    int zz = z;
                    yield return delegate
                    {
                        this.Revision4BasinGround(xx, zz, 64, 8, collision: false);
                    };
                }
            }
        }

        yield return delegate
        {
            this._revision4BasinStage = "Preparing the caves and shore…";
        };
        foreach (System.Action item in this.Revision4BasinCaves())
        {
            yield return item;
        }

        foreach (System.Action item2 in this.Revision4BasinWater())
        {
            yield return item2;
        }

        yield return delegate
        {
            this._revision4BasinStage = "Building the settlements and ruins…";
        };
        foreach (System.Action item3 in this.Revision4BasinArchitecture())
        {
            yield return item3;
        }

        foreach (System.Action item4 in this.Revision4BasinPlaces())
        {
            yield return item4;
        }

        for (int i = 0; i < 128; i++)
        {
            int id2 = i;
            yield return delegate
            {
                this.Revision4BasinBorder(id2);
            };
        }

        // Recipes are prepared as a separate step before the focal scenery, vegetation and cover
        // steps.
        yield return new System.Action(this.PrepareShowcaseRecipes);
        foreach (System.Action item5 in this.Revision4BasinFocalScenery())
        {
            yield return item5;
        }

        yield return delegate
        {
            this._revision4BasinStage = "Rooting the forest…";
        };
        foreach (System.Action item6 in this.Revision4BasinVegetation())
        {
            yield return item6;
        }

        yield return delegate
        {
            this._revision4BasinStage = "Dressing the forest floor and reeds…";
        };
        foreach (System.Action item7 in this.Revision4BasinCover())
        {
            yield return item7;
        }

        yield return delegate
        {
            // Exactly 25 authored places must have been built, otherwise the build fails before
            // the portal and signature are created.
            if (this._revision4BasinPlacesBuilt != 25)
            {
                throw new System.InvalidOperationException("Not all25 authored places were prepared.");
            }

            RealmPoint center = BasinRevision4Layout.Districts[0].Center;
            // The exit portal stands 4 units toward −z from the centre of the first district.
            this._travel.BuildRealmPortal(this._root.transform, Revision4BasinOrigin + V(center) + new Vector3(0f, 0f, -4f), InteractionKind.RealmExit);
            // Pushes pending transform changes to physics, so colliders created by earlier steps
            // are in place before the build reports ready.
            Physics.SyncTransforms();
            this._revision4BasinEvidence.Append(this._revision4BasinObjects).Append(':').Append(this._revision4BasinRejected).Append(':')
                .Append(this._clutter.Instances)
                .Append('|')
                .Append(this._showcaseEvidence);
            using (System.Security.Cryptography.SHA256 sHA = System.Security.Cryptography.SHA256.Create())
            {
                // The signature is "basin4:" followed by the uppercase hex SHA-256 of the UTF-8
                // evidence, with the dashes from BitConverter removed.
                this.Signature = "basin4:" + System.BitConverter.ToString(sHA.ComputeHash(System.Text.Encoding.UTF8.GetBytes(this._revision4BasinEvidence.ToString()))).Replace("-", "");
            }

            this._revision4BasinStage = "Landscape ready";
            BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin revision4 ready; vertices=" + this._revision4BasinGroundVertices + ", triangles=" + this._revision4BasinGroundTriangles + ", scenery=" + this._revision4BasinObjects + ", clearance rejects=" + this._revision4BasinRejected + ", cover instances=" + this._clutter.Instances + ", queued steps=" + this._constructionSteps + ", maximum step ms=" + this._maxConstructionStepMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ", signature=" + this.Signature + ". Native visual and cold/warm entry-time acceptance pending.");
        };
    }

    /// <summary>
    /// Builds one square ground tile as a regular grid. For example, size 16 at spacing 1 gives 17
    /// × 17 = 289 vertices and up to 512 triangles, while size 64 at spacing 8 gives 81 vertices
    /// and up to 128 triangles.
    /// </summary>
    private void Revision4BasinGround(int x, int z, int size, int spacing, bool collision)
    {
        int num = size / spacing;
        Vector3[] array = new Vector3[(num + 1) * (num + 1)];
        Vector3[] array2 = new Vector3[array.Length];
        Vector2[] array3 = new Vector2[array.Length];
        Color32[] array4 = new Color32[array.Length];
        List<int> list = new List<int>();
        // UVs map ±224 (near) or ±768 (far) onto 0–1, so a single atlas spans the whole area. For
        // example, local x = 0 maps to u = 0.5.
        float num2 = (collision ? 224 : 768);
        for (int i = 0; i <= num; i++)
        {
            for (int j = 0; j <= num; j++)
            {
                int num3 = i * (num + 1) + j;
                float num4 = x + j * spacing;
                float num5 = z + i * spacing;
                array[num3] = new Vector3(num4, collision ? Revision4BasinHeight(num4, num5) : BasinRevision4Layout.VisualHeight(num4, num5), num5);
                // Far normals use differences across 4 units with y = 4, which matches the 1-unit,
                // y = 1 form used for near ground.
                array2[num3] = (collision ? Revision4BasinNormal(num4, num5) : new Vector3(BasinRevision4Layout.VisualHeight(num4 - 2f, num5) - BasinRevision4Layout.VisualHeight(num4 + 2f, num5), 4f, BasinRevision4Layout.VisualHeight(num4, num5 - 2f) - BasinRevision4Layout.VisualHeight(num4, num5 + 2f)).normalized);
                array3[num3] = new Vector2((num4 + num2) / (num2 * 2f), (num5 + num2) / (num2 * 2f));
                array4[num3] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
                // The last row and column only supply corner vertices and own no cell.
                if (j == num || i == num)
                {
                    continue;
                }

                float num6 = num4 + (float)spacing * 0.5f;
                float num7 = num5 + (float)spacing * 0.5f;
                // Each cell is judged by its centre. Far tiles drop cells inside ±224 so they do
                // not overlap near ground, and near tiles leave holes where the surface reports an
                // opening.
                if ((!collision && Math.Abs(num6) < 224f && Math.Abs(num7) < 224f) || (collision && this._revision4BasinSurface.Opening(num6, num7)))
                {
                    continue;
                }

                list.AddRange(new int[6]
                {
                    num3,
                    num3 + num + 1,
                    num3 + 1,
                    num3 + 1,
                    num3 + num + 1,
                    num3 + num + 2
                });
            }
        }

        Mesh mesh = new Mesh
        {
            name = "Beyond basin " + (collision ? "1m support" : "snow ridges and forest outskirts"),
            vertices = array,
            normals = array2,
            uv = array3,
            colors32 = array4
        };
        mesh.SetTriangles(list, 0);
        int num8 = list.Count / 3;
        // When every cell was dropped, the mesh is destroyed and no object is created or counted.
        if (num8 == 0)
        {
            UnityEngine.Object.Destroy(mesh);
            return;
        }

        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        this._revision4BasinGroundVertices += array.Length;
        this._revision4BasinGroundTriangles += num8;
        this.ObjectMesh("basin cell " + x + " " + z, mesh, collision ? this._revision4BasinTerrainMaterial : this._revision4BasinHorizonMaterial, collision);
    }

    /// <summary>
    /// Builds one of 128 invisible wall segments along the boundary radius curve, each spanning
    /// about 2.8 degrees of arc.
    /// </summary>
    private void Revision4BasinBorder(int id)
    {
        float num = (float)id * (float)Math.PI * 2f / 128f;
        float num2 = (float)(id + 1) * (float)Math.PI * 2f / 128f;
        float num3 = BasinRevision4Layout.BoundaryRadius(num);
        float num4 = BasinRevision4Layout.BoundaryRadius(num2);
        Vector3 vector = new Vector3(Mathf.Cos(num) * num3, 0f, Mathf.Sin(num) * num3);
        Vector3 vector2 = new Vector3(Mathf.Cos(num2) * num4, 0f, Mathf.Sin(num2) * num4);
        vector.y = Revision4BasinHeight(vector.x, vector.z);
        vector2.y = Revision4BasinHeight(vector2.x, vector2.z);
        GameObject gameObject = new GameObject("Beyond basin invisible travel boundary");
        gameObject.transform.SetParent(this._root.transform, worldPositionStays: false);
        gameObject.layer = LayerMask.NameToLayer("static_solid");
        // The box sits at the chord midpoint, raised 18 units. With a height of 50, it spans from
        // 7 units below to 43 units above the average ground height.
        gameObject.transform.localPosition = (vector + vector2) * 0.5f + Vector3.up * 18f;
        // LookRotation aligns the box's z axis with the chord, which is the axis given the segment
        // length.
        gameObject.transform.localRotation = Quaternion.LookRotation(new Vector3(vector2.x - vector.x, 0f, vector2.z - vector.z));
        BoxCollider boxCollider = gameObject.AddComponent<BoxCollider>();
        // The extra 0.4 units of length make neighbouring segments overlap slightly, so no gap
        // opens at their joints.
        boxCollider.size = new Vector3(1f, 50f, Vector3.Distance(vector, vector2) + 0.4f);
        boxCollider.contactOffset = 0.005f;
    }
}
