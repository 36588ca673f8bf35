/*
 * Builds the hand-placed showcase scenery of the shared realm. DescribeDistrict adds fixed
 * landmarks for one district id and then scatters a seeded field of trees, rocks, bushes and
 * crystals around it. Roof, RampTread and Arch each build a stone mesh through
 * CanyonLayout.Builder and hand it to ObjectMesh. BuildShowcaseLocations first fills
 * _showcaseRecipes through PrepareShowcaseRecipes, which fails fast when no candidate prefab
 * exists. For each section it then yields an action that builds a court, fills a root object with
 * vegetation and beacons, and registers that root as a zone location in Texts.locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : IDisposable
{
    /// <summary>
    /// Landmark geometry depends only on id and c, and the scatter uses a generator seeded from id,
    /// so rebuilding a district gives the same layout.
    /// </summary>
    private void DescribeDistrict(Transform parent, int id, Vector3 c)
    {
        // The seed for id 2 is 9637 + 394 = 10031. The landmark branches never draw from this
        // generator, so the scatter below starts at the beginning of its sequence.
        var original = new System.Random(9637 + id * 197);
        if (id == 0)
        {
            Box(c, 36, 30, 0);
            Tower(c + new Vector3(0, 0, 17), 16, 12);
            Tower(c + new Vector3(-20, 0, 4), 10, 16);
            Tower(c + new Vector3(20, 0, 2), 10, 12);
            Stair(c + new Vector3(0, -3, -26), c + new Vector3(0, 0, -15), 12);
            _scenery.Run(() => Roof(parent, c + Vector3.up * 3, 35, 29));
            // The loop value is copied into archSide because the lambda goes to _scenery.Run; a C#
            // for variable is shared by all iterations, and a captured copy keeps each arch at its
            // own side (-18 or +18).
            for (var side = -1; side <= 1; side += 2) { var archSide = side; _scenery.Run(() => Arch(parent, c + new Vector3(archSide * 18, 6, -4), 11, 3, false)); }
        }
        else if (id == 2)
        {
            Box(c, 36, 34, 0);
            Tower(c + new Vector3(0, 0, 23), 18, 12, false);
            for (var side = -1; side <= 1; side += 2)
            {
                for (var pair = 0; pair < 4; pair++)
                {
                    var basePoint = c + new Vector3(side * 15, 0, -10 + pair * 7);
                    for (var level = 0; level < 5; level++) Placed("stone_pillar", basePoint + Vector3.up * level);
                    // Each pair of roofSide and roofPair gives one roof lambda its own captured
                    // values, as described for the arches above.
                    var roofSide = side; var roofPair = pair;
                    _scenery.Run(() => Roof(parent, c + new Vector3(roofSide * 15, 7, 2 + roofPair * 7), 6, 6));
                }
                Box(c + new Vector3(side * 15, 0, 0), 6, 28, 7);
                Stair(c + new Vector3(side * 25, 0, -16), c + new Vector3(side * 15, 7, 0), 7);
                // Only the negative side gets treads: three steps at x -25, rising 2.55 and
                // advancing 5 in z per step.
                if (side < 0) for (var riser = 0; riser < 3; riser++) { var step = riser; _scenery.Run(() => RampTread(parent, c + new Vector3(-25, step * 2.55f, 3 + step * 5), 6, 5, 0, step)); }
            }
            Wall(c + new Vector3(-18, 0, 17), c + new Vector3(-9, 0, 17), 6); Wall(c + new Vector3(9, 0, 17), c + new Vector3(18, 0, 17), 6);
        }
        else if (id == 3)
        {
            Tower(c + new Vector3(-28, 0, 13), 18, 24);
            Tower(c + new Vector3(6, 0, 15), 14, 18);
            Box(c + new Vector3(-12, 0, 15), 16, 6, 0);
            for (var arch = 0; arch < 4; arch++) { var bay = arch; _scenery.Run(() => Arch(parent, c + new Vector3(-22 + bay * 6, 2, 9), 10, 4, false)); }
            Box(c + new Vector3(23, 0, 12), 14, 14, 3);
            Stair(c + new Vector3(25, 0, -12), c + new Vector3(25, 3, 5), 8);
        }
        else if (id == 4)
        {
            Quad("aqueduct complete walking deck", c + new Vector3(0, 7, 26), new Vector3(44, 1.5f, 9));
            for (var pier = 0; pier < 4; pier++) Quad("aqueduct pier", c + new Vector3(-21 + pier * 14, -3, 26), new Vector3(4, 19, 9));
            for (var arch = 0; arch < 3; arch++) { var span = arch; _scenery.Run(() => Arch(parent, c + new Vector3(-16 + span * 16, 3, 26), 10, 5, false)); }
            Wall(c + new Vector3(-22, 7.7f, 22), c + new Vector3(22, 7.7f, 22), 1);
            Wall(c + new Vector3(-22, 7.7f, 30), c + new Vector3(22, 7.7f, 30), 1);
            Stair(c + new Vector3(-41, 0, 26), c + new Vector3(-22, 7.7f, 26), 8); Stair(c + new Vector3(41, 0, 26), c + new Vector3(22, 7.7f, 26), 8);
            Tower(c + new Vector3(-38, 0, 3), 12, 14);
            Quad("lower stone causeway", c + new Vector3(0, -7, -18), new Vector3(70, 2, 10));
            for (var footing = 0; footing < 3; footing++) Quad("causeway submerged footing", c + new Vector3(-22 + footing * 22, -10, -18), new Vector3(5, 8, 10));
            Stair(c + new Vector3(-38, -6, -18), c + new Vector3(-41, 0, 26), 8); Stair(c + new Vector3(38, -6, -18), c + new Vector3(41, 0, 26), 8);
        }
        else if (id == 5)
        {
            for (var index = 1; index <= 2; index++)
            {
                // Rocks go at the four diagonal corners, 18 out from the midpoint of the last two
                // points of cave chambers 1 and 2; each corner gets its own yaw from dx * 37 + dz
                // * 71.
                var chamber = SharedRealmLayout.Caves[index];
                var exit = Vector3.Lerp(V(chamber[chamber.Length - 2]), V(chamber[chamber.Length - 1]), .5f);
                for (var dx = -1; dx <= 1; dx += 2) for (var dz = -1; dz <= 1; dz += 2) _scenery.Place(parent, "Rock_4", Origin + exit + new Vector3(dx * 18, -3, dz * 18), new Vector3(12, 17, 12), dx * 37 + dz * 71, false, false, false, false, false);
            }
            for (var boundary = 0; boundary < 12; boundary++)
            {
                // Twelve slots sit 30 degrees apart on an ellipse of radii 25 by 23. Slots 0, 3, 6
                // and 9 (0, 90, 180 and 270 degrees) are left open as route gaps, so eight rocks
                // are placed.
                var angle = boundary * Mathf.PI * 2 / 12;
                var isRouteGap = boundary is 0 or 3 or 6 or 9;
                if (!isRouteGap) { var boundaryPoint = c + new Vector3(Mathf.Cos(angle) * 25, 0, Mathf.Sin(angle) * 23); _scenery.Place(parent, "Rock_4", Origin + boundaryPoint - Vector3.up * 4, new Vector3(17, 23, 17), boundary * 37, false, false, false, false, false); }
            }
            for (var brace = 0; brace < 4; brace++) _scenery.Place(parent, "Rock_4", Origin + c + new Vector3(-11 + brace * 8, -2, 13), new Vector3(5, 10, 5), brace * 71, false, false, false, false, false);
        }
        else if (id == 6)
        {
            Tower(c + new Vector3(-25, 0, 20), 18, 10);
            Box(c + new Vector3(-8, 0, 24), 10, 10, 2);
            Stair(c + new Vector3(-8, 0, 6), c + new Vector3(-8, 2, 19), 8);
        }
        else if (id == 7)
        {
            Box(c, 40, 40, 0);
            for (var shard = 0; shard < 8; shard++)
            {
                // An octagon of radius 23 has eight edges; skipping shards 1 and 5 leaves two
                // openings. Each kept edge gets a wall and a stack of six pillars at its starting
                // vertex.
                if (shard == 1 || shard == 5) continue;
                var a = shard * Mathf.PI / 4;
                var b = (shard + 1) * Mathf.PI / 4;
                var va = c + new Vector3(Mathf.Cos(a) * 23, 0, Mathf.Sin(a) * 23);
                var vb = c + new Vector3(Mathf.Cos(b) * 23, 0, Mathf.Sin(b) * 23);
                Wall(va, vb, 3);
                for (var harvest = 0; harvest < 6; harvest++) Placed("stone_pillar", va + Vector3.up * harvest);
            }
            Tower(c + new Vector3(0, 0, 30), 14, 10);
            Stair(c + new Vector3(-29, -4, -20), c + new Vector3(-18, 0, -16), 10);
        }
        else if (id == 1)
        {
            // Five buttes are spaced 13 apart in x; odd-indexed ones are 7 taller (33 instead of
            // 26).
            for (var butte = 0; butte < 5; butte++) _scenery.Place(parent, "Rock_4", Origin + c + new Vector3(-35 + butte * 13, -8, 32), new Vector3(19, 26 + butte % 2 * 7, 22), butte * 31, false, true, false, false, false);
        }
        else if (id == 8)
        {
            for (var bridge = 0; bridge < 3; bridge++)
                Quad("basalt shelf", c + new Vector3(-35 + bridge * 35, -2, 25), new Vector3(24, 4, 25));
        }

        var random = original;
        // The scatter loop tries a fixed number of candidates, and the checks below reject some of
        // them, so fewer objects than the density may be placed.
        var density = id == 3 ? 260 : 170;
        for (var candidateIndex = 0; candidateIndex < density; candidateIndex++)
        {
            // ring spreads candidates round-robin over five ellipses centred away from c. The
            // square root of a uniform value spreads points evenly over each ellipse's area
            // instead of crowding the centre. For example, ring 2 is centred at (-44, -38) from c
            // with radii 32 in x and 19 in z.
            var ring = candidateIndex % 5;
            var angle = (float)(random.NextDouble() * Math.PI * 2); var radiusFactor = (float)Math.Sqrt(random.NextDouble());
            var outerRadius = 22 + ring * 5; var innerRadius = 13 + ring * 3;
            var centerOffsetX = ring == 0 ? -64 : ring == 1 ? 50 : ring == 2 ? -44 : ring == 3 ? 54 : 0;
            var centerOffsetZ = ring == 0 ? 17 : ring == 1 ? 39 : ring == 2 ? -38 : ring == 3 ? -42 : 61;
            var x = c.x + centerOffsetX + Mathf.Cos(angle) * outerRadius * radiusFactor;
            var z = c.z + centerOffsetZ + Mathf.Sin(angle) * innerRadius * radiusFactor;
            // Candidates are rejected in this order: more than 480 from the world origin, closer
            // than 10 to a route (except in district 5), within 29 of the district centre, or,
            // outside district 5, on collision height below -25.5.
            if (new Vector2(x, z).magnitude > 480f) continue;
            var layoutClearance = SharedRealmLayout.RouteDistance(x, z);
            if (id != 5 && layoutClearance < 10f) continue;
            var dc = new Vector2(x - c.x, z - c.z);
            if (dc.magnitude < 29f) continue;
            // District 5 takes its height from c.y instead of sampling terrain, so all of its
            // scatter sits at the centre's level.
            var collisionHeight = id == 5 ? c.y : SharedRealmLayout.CollisionHeight(x, z);
            if (id != 5 && collisionHeight < -25.5f) continue;
            // Trees appear only in districts 0 and 3, on every fourth candidate. Crystals appear
            // in districts 5 and 8 on every third candidate that is not a tree. Every fifth
            // candidate is otherwise a large Rock_4 outcrop, and the rest split into Bush01 (every
            // third) and small rocks.
            var outcrop = candidateIndex % 5 == 0; var normalTerrain = id != 5; var tree = normalTerrain && (id == 0 || id == 3) && candidateIndex % 4 == 0;
            var prefab = tree ? candidateIndex % 3 == 0 ? "PineTree" : "FirTree" : (id == 5 || id == 8) && candidateIndex % 3 == 0 ? "Pickable_MountainCaveCrystal" : outcrop ? "Rock_4" : candidateIndex % 3 == 0 ? "Bush01" : "Rock_4";
            // For example, candidate 12 in district 0 is a tree (12 % 4 == 0) and a PineTree (12 %
            // 3 == 0), with scale 15 + 12 % 7 = 20, footX 1 and footZ 0.1.
            var scale = tree ? 15 + candidateIndex % 7 : prefab == "Bush01" ? 1.5f : prefab == "Pickable_MountainCaveCrystal" ? 3 + candidateIndex % 4 : outcrop ? 7 + candidateIndex % 6 : .45f + candidateIndex % 3 * .25f;
            var footX = tree ? 1 : prefab == "Bush01" ? 3 : outcrop ? 8 : 2.3f;
            var footZ = tree ? .1f : prefab == "Bush01" ? .15f : prefab == "Pickable_MountainCaveCrystal" ? .45f : outcrop ? .45f : .8f;
            // The lowest of three samples (centre, half a footprint toward -x, half toward -z) is
            // used, so the base is not left hanging where the ground falls away on those sides.
            // Continuing candidate 12, the root is sunk 20 * 0.1 + 0.15 = 2.15 below that height.
            var rootClearance = !normalTerrain ? collisionHeight : Mathf.Min(collisionHeight, Mathf.Min(SharedRealmLayout.CollisionHeight(x - footX * .5f, z), SharedRealmLayout.CollisionHeight(x, z - footX * .5f)));
            _scenery.Place(parent, prefab, Origin + new Vector3(x, rootClearance - scale * footZ - .15f, z), new Vector3(footX, scale, footX), candidateIndex * 137.5f, tree, id == 1, false, id == 6 || id == 7, false);
        }
    }

    /// <summary>
    /// Two sloped quads meet at a ridge 3 above center and run the full depth along z. With width
    /// 35, the eaves lie at x ±17.5 and the ridge at x 0.
    /// </summary>
    private void Roof(Transform parent, Vector3 center, float width, float depth)
    {
        var builder = new CanyonLayout.Builder(); var halfWidth = width / 2;
        builder.Quad(center + new Vector3(-halfWidth, 0, -depth / 2), center + new Vector3(-halfWidth, 0, depth / 2), center + new Vector3(0, 3, depth / 2), center + new Vector3(0, 3, -depth / 2), true);
        builder.Quad(center + new Vector3(0, 3, -depth / 2), center + new Vector3(0, 3, depth / 2), center + new Vector3(halfWidth, 0, depth / 2), center + new Vector3(halfWidth, 0, -depth / 2), true);
        ObjectMesh("pitched supported roof", builder.Build("authored roof"), _stone, true, parent);
    }

    private void RampTread(Transform parent, Vector3 p, float width, float depth, float yaw, int index)
    {
        // The box is built at the origin and its vertices are moved afterwards, so yaw turns it
        // about its own centre before it is shifted to p.
        var builder = new CanyonLayout.Builder(); builder.Box(Vector3.zero, new Vector3(width, .7f, depth));
        var mesh = builder.Build("ramp tread"); var vertices = mesh.vertices; var rotation = Quaternion.Euler(0, yaw, 0);
        for (var vertex = 0; vertex < vertices.Length; vertex++) vertices[vertex] = rotation * vertices[vertex] + p;
        // Bounds and normals are recalculated because the vertex positions changed after Build.
        mesh.vertices = vertices; mesh.RecalculateBounds(); mesh.RecalculateNormals();
        ObjectMesh("supported stair " + index, mesh, _stone, true, parent);
    }

    private void Arch(Transform parent, Vector3 center, float span, float depth, bool alongZ)
    {
        // P places a point on a half circle in the x-y plane with depth h along z. alongZ swaps x
        // and z so the arch spans along z instead.
        Vector3 P(float angle, float radius, float h) { var p = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, h); if (alongZ) p = new Vector3(p.z, p.y, p.x); return center + p; }
        var builder = new CanyonLayout.Builder(); var radius = span / 2; var thickness = 1.2f;
        // Twelve segments of π/12 cover the half circle from 0 to π. Each segment adds four quads:
        // the front face, the back face, the inner curve and the outer curve. With span 10, the
        // inner radius is 5 and the outer radius is 6.2.
        for (var segment = 0; segment < 12; segment++)
        {
            var a = segment * Mathf.PI / 12; var b = (segment + 1) * Mathf.PI / 12;
            builder.Quad(P(a, radius, -depth / 2), P(b, radius, -depth / 2), P(b, radius + thickness, -depth / 2), P(a, radius + thickness, -depth / 2), true);
            builder.Quad(P(a, radius, depth / 2), P(a, radius + thickness, depth / 2), P(b, radius + thickness, depth / 2), P(b, radius, depth / 2), true);
            builder.Quad(P(a, radius, -depth / 2), P(a, radius, depth / 2), P(b, radius, depth / 2), P(b, radius, -depth / 2), true);
            builder.Quad(P(a, radius + thickness, -depth / 2), P(b, radius + thickness, -depth / 2), P(b, radius + thickness, depth / 2), P(a, radius + thickness, depth / 2), true);
        }
        ObjectMesh("segmented structural arch", builder.Build("authored arch"), _stone, true, parent);
    }

    /// <summary>
    /// Returns the first id whose prefab exists and records it in _showcaseEvidence followed by
    /// '|'. If none of the ids exists it throws, which stops recipe preparation.
    /// </summary>
    private string ShowcasePick(params string[] ids)
    {
        foreach (var id in ids) if (PrefabManager.Instance.GetPrefab(id) != null) { _showcaseEvidence.Append(id).Append('|'); return id; }
        throw new InvalidOperationException("Required showcase scenery unavailable: " + string.Join(" / ", ids));
    }

    private IEnumerable<Action> BuildShowcaseLocations()
    {
        // As this is an iterator, PrepareShowcaseRecipes and everything else here runs only once
        // enumeration starts, and each section's work happens as its court action is requested.
        var m = SharedRealmLayout.ShowcaseLocation; PrepareShowcaseRecipes();
        // roles only labels the root object names and is indexed by section.
        var roles = new[] {"route preview stone stand", "routeless monument only", "second monument clipboard", "third development monument", "canyon practice hall and tutorial board", "basin practice hall and skill board", "heath practice hall and tutorial board"};
        for (var section = 0; section < SharedRealmLayout.Sections.Length; section++)
        {
            var center = m + SharedRealmLayout.Sections[section].Center; var recipe = _showcaseRecipes[section];
            yield return () => DescribeShowcaseCourt(center, section);
            var root = new GameObject("Showcase / " + center.ToString("F0") + " / " + roles[section]); root.transform.position = center;
            for (var tree = 0; tree < recipe.Trees; tree++)
            {
                // Tree index times a fixed angle step combined with square-root radial growth
                // spreads trees in a spiral that fills the disc evenly. The outer radius shrinks
                // by 4 per ring, from 47 down to 31.
                var ring = tree % 5; var angle = (float)(tree * 2.399963229728653 + section * .41); var radius = Mathf.Sqrt((tree + .35f) / recipe.Trees) * (47 - ring * 4);
                var point = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius); if (new Vector2(point.x, point.z).magnitude > 499) continue;
                // The route check applies the same five per-section offsets used for the district
                // scatter ellipses, and drops trees closer to the route than
                // RouteNorthSouthClearance.
                var lineOffsetX = (section == 0 ? -64 : section == 1 ? 50 : section == 2 ? -44 : section == 3 ? 54 : 0); var lineOffsetZ = (section == 0 ? 17 : section == 1 ? 39 : section == 2 ? -38 : section == 3 ? -42 : 61); var lineClearance = SharedRealmLayout.RouteDistance(point.x + lineOffsetX, point.z + lineOffsetZ); if (lineClearance < SharedRealmLayout.RouteNorthSouthClearance) continue;
                var height = 13.5f + tree % 10 * 1.45f; var rootY = SharedRealmLayout.CollisionHeight(point.x, point.z);
                // Within each block of ten, indices 0–4 use Tree and 5–9 use OtherTree. Height
                // runs from 13.5 to 26.55, and the root is sunk by a tenth of the height plus
                // 0.35.
                _scenery.Place(root.transform, recipe.Tree == recipe.OtherTree || tree % 10 > 4 ? recipe.OtherTree : recipe.Tree, Origin + new Vector3(point.x, rootY - height * .1f - .35f, point.z), new Vector3(1, height, 1), tree * 137.5f, true, false, false, false, false);
            }
            for (var shrub = 0; shrub < recipe.Shrubs; shrub++)
            {
                var stratum = shrub % 4; var ring = shrub % 2; var angle = (float)(shrub * 2.399963229728653); var radius = Mathf.Sqrt((shrub + .5f) / recipe.Shrubs) * (45f - ring * 9f);
                if (angle > 1.5f && angle < 1.75f) continue;
                var point = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius); if (new Vector2(point.x, point.z).magnitude > 499) continue;
                // stratum cycles through four kinds: 0 is shrub or rock, 3 is the other shrub or
                // other rock, 5 is log or stump, and 6 is glow or the other shrub. The numbering
                // is only used to select the scale and foot rules below.
                var type = stratum == 0 ? 0 : stratum == 1 ? 3 : stratum == 2 ? 5 : 6; var prefab = type == 0 ? (shrub % 3 < 2 ? recipe.Shrub : recipe.Rock) : type == 3 ? (shrub % 2 == 0 ? recipe.OtherShrub : recipe.OtherRock) : type == 5 ? (shrub % 3 < 2 ? recipe.Log : recipe.Stump) : (shrub % 4 < 2 ? recipe.Glow : recipe.OtherShrub);
                // Only type 0 must keep the full route clearance; the other types only need to
                // stay 1.1 away.
                var baseScale = type == 0 ? 1.4f + shrub % 10 * .07f : type == 3 ? 3.2f + shrub % 8 * .11f : type == 5 ? 4.5f + shrub % 12 * .13f : .8f + shrub % 7 * .09f; var lineOffsetX = section == 0 ? -64 : section == 1 ? 50 : section == 2 ? -44 : section == 3 ? 54 : 0; var lineOffsetZ = section == 0 ? 17 : section == 1 ? 39 : section == 2 ? -38 : section == 3 ? -42 : 61; var lineClearance = SharedRealmLayout.RouteDistance(point.x + lineOffsetX, point.z + lineOffsetZ); if (lineClearance < (type == 0 ? SharedRealmLayout.RouteNorthSouthClearance : 1.1f)) continue;
                var scale = type == 3 ? new Vector3(baseScale, baseScale * (.42f + shrub % 9 * .055f), baseScale * (.8f + shrub % 5 * .055f)) : type == 5 ? new Vector3(baseScale, .85f, baseScale * .88f) : new Vector3(baseScale, baseScale * (.85f + shrub % 5 * .12f), baseScale);
                // footprintX widens the footprint by 0.45 before the three-point height sampling,
                // in the same way as the district scatter.
                var footX = type == 0 ? 4.25f + shrub % 4 * .9f : type == 3 ? scale.x * .92f : type == 5 ? scale.x * .75f : 2 + baseScale * .64f; var footZ = type == 0 ? .55f + shrub % 3 * .35f : type == 3 ? .42f : type == 5 ? .22f : .28f; var footprintX = footX + .45f;
                var rootY = Mathf.Min(SharedRealmLayout.CollisionHeight(point.x, point.z), Mathf.Min(SharedRealmLayout.CollisionHeight(point.x - footprintX * .5f, point.z), SharedRealmLayout.CollisionHeight(point.x, point.z - footprintX * .5f)));
                // Types 0 and 5 are passed as terrain-type placements. Other types that use a
                // GuckSack or Mushroom prefab get the fifth flag set as well.
                var position = Origin + new Vector3(point.x, rootY - Mathf.Max(1, scale.y) * footZ - (type == 0 ? .35f : .16f), point.z); var typeTerrain = type is 0 or 5; _scenery.Place(root.transform, prefab, position, scale, shrub * 137.5f, false, !typeTerrain, false, !typeTerrain && (prefab.Contains("GuckSack") || prefab.Contains("Mushroom")), false);
            }
            // The 16 beacons form four rows of four. Sides 0 and 1 run along z at x ∓offset, and
            // sides 2 and 3 run along x at z ∓offset. For example, index 2 on side 0 lies at z 72,
            // with y = center.y + 1.36 and width 1.84. Height comes from center.y, not from a
            // terrain sample.
            for (var beacon = 0; beacon < 16; beacon++) { var side = beacon < 4 ? 0 : beacon < 8 ? 1 : beacon < 12 ? 2 : 3; var index = beacon % 4; var offset = SharedRealmLayout.RouteNorthSouthClearance + index * .42f; var point = (side == 0 || side == 1 ? new Vector3(side == 0 ? -offset : offset, 0, 50 + index * 11) : new Vector3(-68 + index * 12, 0, side == 2 ? -offset : offset)) + center; var prefab = beacon < 4 && section == 3 ? "StatueStone" : beacon % 2 == 0 ? "Pickable_Thistle" : "Pickable_MountainCaveCrystal"; _scenery.Place(root.transform, prefab, Origin + new Vector3(point.x, center.y + .2f + index * .58f, point.z), new Vector3(2.2f - index * .18f, prefab == "StatueStone" ? 2 : 1.7f, 2.2f - index * .18f), beacon * 137.5f, false, false, false, true, false); }
            // Sections 1 and 5 map to SwampZone, 2 to Ashlands, 3 to DeepNorth and 6 to HeathZone;
            // all others fall back to PlainsZone. The biome is derived from that same string, and
            // the location is stored under the showcase name plus the section index.
            var zone = section == 2 ? "Ashlands" : section == 3 ? "DeepNorth" : section == 5 ? "SwampZone" : section == 6 ? "HeathZone" : (section == 1 ? "SwampZone" : "PlainsZone"); Texts.locations[ShowcaseLocationName + " / " + section] = new ZoneSystem.ZoneLocation{m_prefab = root, m_enable = true, m_group = "beybound", m_groupRadius = 38, m_minDistance = 0, m_maxDistanceFromSpawn = 100, m_biome = zone == "Ashlands" ? Heightmap.Biome.AshLands : zone == "DeepNorth" ? Heightmap.Biome.DeepNorth : zone == "SwampZone" ? Heightmap.Biome.Swamp : zone == "HeathZone" ? Heightmap.Biome.Heath : Heightmap.Biome.Plains, m_quantity = 1, m_exteriorRadius = 24, m_interiorRadius = 22, m_environments = new List<ZoneSystem.ZoneLocation.EnvironmentBiome>{new(){m_environment = zone, m_biome = Heightmap.Biome.None}}};
        }
        // The court for section 4 is also built directly once the loop has finished.
        DescribeShowcaseCourt(m + SharedRealmLayout.Sections[4].Center, 4);
    }

    private void DescribeShowcaseCourt(Vector3 center, int section)
    {
        // Shell forces IsTerrainAnchored on for each single placement and restores the previous
        // value afterwards, so other placements keep their own setting. Every piece is lifted 0.65
        // above its given y.
        void Shell(string prefab, float x, float y, float z, float yaw) { var local = new Vector3(x, y + .65f, z); var old = _scenery.IsTerrainAnchored; _scenery.IsTerrainAnchored = true; _scenery.Place(null, prefab, Origin + center + local, Vector3.one, yaw, false, false, false, false, false); _scenery.IsTerrainAnchored = old; }
        // This lays a 6 by 6 grid of floor tiles at odd offsets from -5 to 5.
        for (var x = -5; x <= 5; x += 2) for (var z = -5; z <= 5; z += 2) Shell("stone_floor_2x2", x, -.45f, z, 0);
        // Walls rise three courses, or four in section 4. They run along the back (z 6) and the
        // left side (x -6). The right side (x 6) only gets its z 3 and 5 pieces on the lowest two
        // courses, and the front (z -6) has no wall at all.
        for (var level = 0; level < (section == 4 ? 4 : 3); level++) { for (var x = -5; x <= 5; x += 2) Shell("stone_wall_2x1", x, level - .2f, 6, 0); for (var z = -5; z <= 5; z += 2) Shell("stone_wall_2x1", -6, level - .2f, z, 90); if (level < 2) for (var z = 3; z <= 5; z += 2) Shell("stone_wall_2x1", 6, level - .2f, z, 90); }
        foreach (var x in new float[] {-6, 6}) foreach (var z in new float[] {-6, 6}) Shell("stone_pillar", x, -.2f, z, 0);
    }

    private void PrepareShowcaseRecipes()
    {
        // Each ShowcasePick lists fallbacks in order of preference. If any single slot finds no
        // prefab, the exception ends preparation before later sections are filled.
        _showcaseRecipes[0] = new ShowcaseRecipe { Tree = ShowcasePick("FirTree"), OtherTree = ShowcasePick("PineTree", "FirTree"), Shrub = ShowcasePick("shrub_2", "Bush01"), Rock = ShowcasePick("Rock_4"), OtherRock = ShowcasePick("Rock_3"), Log = ShowcasePick("FirTree_oldLog"), Stump = ShowcasePick("FirTree_Stub"), Glow = ShowcasePick("Pickable_Thistle"), Trees = 170, Shrubs = 1050, Light = new Color(.30f, .75f, 1) };
        _showcaseRecipes[1] = new ShowcaseRecipe { Tree = ShowcasePick("SwampTree1"), OtherTree = ShowcasePick("SwampTree2"), Shrub = ShowcasePick("shrub_2", "Bush01"), Rock = ShowcasePick("rock4_forest", "Rock_4"), OtherRock = ShowcasePick("Rock_3"), Log = ShowcasePick("SwampTree2_log", "SwampTree1_log"), Stump = ShowcasePick("SwampTree1_Stub", "FirTree_Stub"), Glow = ShowcasePick("GuckSack_small", "GuckSack"), Trees = 185, Shrubs = 1250, Light = new Color(.5f, 1, .2f) };
        _showcaseRecipes[2] = new ShowcaseRecipe { Tree = ShowcasePick("FirTree_small_dead"), OtherTree = ShowcasePick("AshlandsTree1", "FirTree_small_dead"), Shrub = ShowcasePick("shrub_2_heath", "Bush01_heath"), Rock = ShowcasePick("Rock_7"), OtherRock = ShowcasePick("rock4_coast", "Rock_3"), Log = ShowcasePick("AshlandsBranch1", "FirTree_oldLog"), Stump = ShowcasePick("FirTree_Stub"), Glow = ShowcasePick("Pickable_Mushroom_yellow"), Trees = 22, Shrubs = 390, Light = new Color(1, .65f, .25f) };
        // Section 3 has no trees (Trees = 0), so the tree loop never reads its empty Tree and
        // OtherTree strings.
        _showcaseRecipes[3] = new ShowcaseRecipe { Tree = "", OtherTree = "", Shrub = ShowcasePick("Pickable_Mushroom_yellow"), Rock = ShowcasePick("Rock_7"), OtherRock = ShowcasePick("Rock_3"), Log = "", Stump = "", Glow = ShowcasePick("Pickable_MountainCaveCrystal"), Trees = 0, Shrubs = 170, Light = new Color(.35f, .65f, 1) };
        _showcaseRecipes[4] = new ShowcaseRecipe { Tree = ShowcasePick("FirTree"), OtherTree = ShowcasePick("FirTree_small"), Shrub = ShowcasePick("Bush01_deepnorth", "Bush01"), Rock = ShowcasePick("rock1_mountain", "Rock_7"), OtherRock = ShowcasePick("rock3_ice", "rock2_mountain", "Rock_3"), Log = ShowcasePick("FirTree_oldLog"), Stump = ShowcasePick("FirTree_Stub"), Glow = ShowcasePick("Pickable_MountainCaveCrystal"), Trees = 92, Shrubs = 210, Light = new Color(.4f, .75f, 1) };
        _showcaseRecipes[5] = new ShowcaseRecipe { Tree = ShowcasePick("AshlandsTree1", "SwampTree2"), OtherTree = ShowcasePick("AshlandsTree3", "SwampTree2"), Shrub = ShowcasePick("AshlandsBush1", "FirTree_small_dead"), Rock = ShowcasePick("rock4_ashlands_frac", "Rock_7"), OtherRock = ShowcasePick("Rock_3"), Log = ShowcasePick("AshlandsTreeLog1", "SwampTree2_log"), Stump = ShowcasePick("AshlandsTreeStump1", "SwampTree1_Stub"), Glow = ShowcasePick("Pickable_MountainCaveCrystal"), Trees = 135, Shrubs = 650, Light = new Color(1, .32f, .09f) };
    }
}
