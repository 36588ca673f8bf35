/*
 * Builds a showcase basin scene around LegacyBasinOrigin, in staged form. The cover,
 * focal-scenery, architecture, vegetation and distant-wood builders each return a sequence of
 * actions that the consumer must invoke in yield order. Later actions read state written by
 * earlier ones, such as the per-family clutter lists and litter materials. Placement is repeatable
 * because every cell or pocket seeds its own System.Random from fixed constants and its
 * coordinates. Outcomes go into the _legacyBasinEvidence log and the _legacyBasinObjects,
 * _legacyBasinRejected and _legacyBasinLightPockets counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3 = UnityEngine.Vector3;
using Random = System.Random;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        /// <summary>
        /// Returns true only when the timber waystation was described. On false,
        /// DescribeLegacyBasinCourt goes on to build the ordinary stone court for district 3, so
        /// each early return is a fallback, not a failure.
        /// </summary>
        bool DescribeLegacyBasinWaystation()
        {
            // Prefers the "woodwall" prefab name and falls back to "wood_wall". The check below
            // then confirms that whichever name was chosen actually resolves.
            var wall = PrefabManager.Instance.GetPrefab("woodwall") != null ? "woodwall" : "wood_wall";
            NativeScenery.RoofProfile roof;
            if (PrefabManager.Instance.GetPrefab(wall) == null ||
                PrefabManager.Instance.GetPrefab("wood_floor") == null ||
                PrefabManager.Instance.GetPrefab("wood_pole2") == null ||
                !_scenery.TryRoof45Profile("wood_roof_45", out roof))
            {
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Basin waystation: native timber/socket profile unavailable; retaining explicit roofless stone-court fallback.");
                _legacyBasinEvidence.Append("waystation:stone-fallback|");
                return false;
            }
            _scenery.TryRoof45Profile("wood_roof_45", out roof);
            var wallSize = _scenery.NativeDimensions(wall);
            var floorSize = _scenery.NativeDimensions("wood_floor");
            // Each measured size must be within 0.25 of 2 m. For example, a wall measuring 2.1 ×
            // 2.0 × 0.2 passes, because the larger horizontal extent 2.1 is used, while a 4 m wall
            // is rejected.
            if (Math.Abs(Math.Max(wallSize.x, wallSize.z) - 2f) > 0.25f || Math.Abs(wallSize.y - 2f) > 0.25f ||
                Math.Abs(floorSize.x - 2f) > 0.25f || Math.Abs(floorSize.z - 2f) > 0.25f)
            {
                _legacyBasinEvidence.Append("waystation:dimension-fallback|");
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Basin waystation: native timber dimensions rejected; retaining the supported stone alternative.");
                return false;
            }
            var c = V(LegacyBasinLayout.Districts[3].Center);
            int wallYaw = wallSize.x >= wallSize.z ? 0 : 90;
            float poleHeight = _scenery.NativeDimensions("wood_pole2").y;
            // A pole far from 2 m tall would leave the stacked poles and the roof height (.06 +
            // poleHeight) misaligned, so it also falls back to stone.
            if (Math.Abs(poleHeight - 2f) > 0.25f)
            {
                _legacyBasinEvidence.Append("waystation:pole-fallback|");
                return false;
            }
            Foundation(0f, 8, 8, factor: 2);
            Foundation(-8f, 4, 8, factor: 1);
            WoodPoleLine(-5f, 2, 4);
            // Two rows, at north = -2 and +2. Each row gets one pole at x = -6 and a two-pole
            // stack at x = -4, with the upper pole's base at the lower one's top.
            foreach (float north in new[] { -2f, 2f })
            {
                PlaceTimber("wood_pole2", new Vector3(-6f, .06f, north), 0f);
                PlaceTimber("wood_pole2", new Vector3(-4f, .06f, north), 0f);
                PlaceTimber("wood_pole2", new Vector3(-4f, .06f + poleHeight, north), 0f);
            }
            // Converts the roof profile's horizontal direction into a yaw in degrees, computed as
            // 90° minus atan2(x, z). A direction of (0, 0, 1) gives 90°, and (1, 0, 0) gives 0°.
            float yaw = (1.57079637f - Mathf.Atan2(roof.Direction.x, roof.Direction.z)) * Mathf.Rad2Deg;
            foreach (float sign in new[] { -1f, 1f })
            {
                // Places one roof piece at z = -1 and one at z = +1, both at pole-top height,
                // using the profile's eave socket.
                _scenery.PlaceSocketPiece(_root.transform, "wood_roof_45", LegacyBasinOrigin + c + new Vector3(-6f, .06f + poleHeight, sign), roof.Eave, Quaternion.Euler(0f, yaw, 0f), false);
            }
            // The "R" format with the invariant culture keeps run and rise round-trippable in the
            // evidence log, whatever the locale.
            _legacyBasinEvidence.Append("waystation:socket-roof:")
                .Append(roof.Run.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(roof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            BeyondPlugin.Instance?.LoggerForWorld(
                "Basin waystation uses native wood_roof_45 eave/ridge sockets; run=" + roof.Run + ", rise=" + roof.Rise + ". Native visual acceptance pending.");
            return true;
        }
        void DescribeLegacyBasinObservatory()
        {
            // Fills a disc floor on a 2 m grid, admitting points with x² + z² ≤ 90. For example,
            // (8, 4) gives 80 and is kept, while (8, 6) gives 100 and is dropped.
            var c = V(LegacyBasinLayout.Districts[7].Center);
            for (int x = -8; x <= 8; x += 2)
            {
                for (int z = -8; z <= 8; z += 2)
                {
                    if (x * x + z * z <= 90)
                    {
                        int xx = x, zz = z;
                        _scenery.Run(() => VisibilityColliderCube(xx, zz));
                        PlaceNative("stone_wall_2x1", new Vector3(x, -1.7f, z), 0f);
                    }
                }
            }
            float pillarHeight = _scenery.NativeDimensions("stone_pillar").y;
            // Twelve stations at 30° steps on a 9 m ring. Skipping stations 0, 1, 5, 6 and 11
            // leaves seven, with one gap around 0° and another around 150–180°. Each station gets
            // two stacked pillars and two wall courses.
            for (int i = 0; i < 12; i++)
            {
                if (i is 0 or 1 or 5 or 6 or 11) continue;
                float a = i * Mathf.PI / 6f;
                var p = new Vector3(Mathf.Cos(a) * 9f, 0f, Mathf.Sin(a) * 9f);
                PlaceNative("stone_pillar", p, 0f);
                PlaceNative("stone_pillar", p + Vector3.up * pillarHeight, 0f);
                // The wall yaw 90 - i*30 lays each wall's long side along the ring at its
                // counter-clockwise station angle, so each wall pair faces the centre of the ring.
                for (int h = 0; h < 2; h++) PlaceNative("stone_wall_2x1", p + Vector3.up * h, 90 - i * 30);
            }
            _legacyBasinEvidence.Append("observatory:horseshoe1|");
        }
        /// <summary>
        /// The first action creates the debris mesh and its base matrix. The next six choose
        /// clutter records and litter materials per family. Only then come the cell actions, which
        /// read _showcaseGrass and _showcaseDebrisMaterials, so the yield order must be kept.
        /// </summary>
        IEnumerable<Action> LegacyBasinCover()
        {
            yield return () => _scenery.LandscapeDebris(out _showcaseDebris, out _, out _showcaseDebrisNative);
            for (int family = 0; family < 6; family++) {
                // Copies the loop variable so each closure captures its own family index.
                int id = family;
                // Up to three enabled, instanced clutter records of the family's biome with a
                // mesh and a supported material are admitted.
                yield return () => {
                    _showcaseGrass[id] = new List<ClutterSystem.Clutter>();
                    // Maps families to biomes: 0 BlackForest, 1 Swamp, 2 Plains, 4 Mountain and 5
                    // AshLands. Family 3 requests Biome.None, so the bitwise test below admits no
                    // records for it and it gets debris only.
                    var requested = id == 0 ? Heightmap.Biome.BlackForest : id == 1 ? Heightmap.Biome.Swamp : id == 2 ? Heightmap.Biome.Plains : id == 4 ? Heightmap.Biome.Mountain : id == 5 ? Heightmap.Biome.AshLands : Heightmap.Biome.None;
                    foreach (var cl in ClutterSystem.instance.m_clutter) {
                        if (!cl.m_enabled || !cl.m_instanced || (cl.m_biome & requested) == 0 || cl.m_prefab == null) continue;
                        var ir = cl.m_prefab.GetComponent<InstanceRenderer>();
                        if (ir?.m_mesh == null || ir.m_material == null) continue;
                        // The shader-support test is skipped on a Null graphics device, so
                        // headless runs still admit records.
                        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null && !ir.m_material.shader.isSupported) continue;
                        _showcaseGrass[id].Add(cl);
                        _legacyBasinEvidence.Append(cl.m_prefab.name).Append(':').Append(ir.m_mesh.name).Append('|');
                        if (_showcaseGrass[id].Count == 3) break;
                    }
                    // Each family's litter material is copied from every second entry of
                    // _showcaseMaterials and is registered in _materials alongside the other
                    // created materials.
                    var material = new Material(_showcaseMaterials[id * 2]) { name = "Beyond basin litter " + id, enableInstancing = true };
                    _showcaseDebrisMaterials[id] = material;
                    _materials.Add(material);
                };
            }
            // 52 × 52 cells of 8 m, spanning x and z from -208 to 200. Each cell is its own
            // action, which lets the work spread across invocations.
            for (int x = -208; x < 208; x += 8) for (int z = -208; z < 208; z += 8) {
                    int xx = x, zz = z; yield return () => LegacyBasinCoverCell(xx, zz);
                }
        }
        /// <summary>
        /// Fills one 8 m cell whose centre is (x+4, z+4). It emits one debris batch and one batch
        /// per admitted clutter record, each bounded at that centre.
        /// </summary>
        void LegacyBasinCoverCell(int x, int z)
        {
            if (!LegacyBasinLayout.InsideTravelBounds(x + 4f, 0f, z + 4f)) return;
            // Per-cell seed. For example, x = -8 and z = 16 give 38671 - 1096 + 5072 = 42647, so a
            // cell always produces the same samples.
            var random = new Random(38671 + x * 137 + z * 317);
            int family = LegacyBasinLayout.Family(x + 4f, z + 4f); var clutter = _showcaseGrass[family];
            var grass = new List<Matrix4x4>[clutter.Count];
            for (int i = 0; i < grass.Length; i++) grass[i] = new List<Matrix4x4>();
            var debris = new List<Matrix4x4>();
            // The sample count comes from the setting's Composition Item4. The Density value
            // serves below as a 0–1 acceptance chance for grass.
            int density = LegacyBasinLayout.Composition[LegacyBasinLayout.Setting(x + 4f, z + 4f)].Item4;
            float scale = LegacyBasinLayout.Density(x + 4f, z + 4f);
            for (int i = 0; i < density; i++) {
                float px = x + (float)random.NextDouble() * 8f, pz = z + (float)random.NextDouble() * 8f;
                // Samples are dropped on reserved ground (checked with a negative margin), at cave
                // openings, below -3.9 m, and where the surface normal's y is under .64, which is
                // steeper than about 50°.
                if (LegacyBasinLayout.Reserved(px, pz, -.7f) || LegacyBasinLayout.CaveOpening(px, pz)) continue;
                float py = LegacyBasinHeight(px, pz); if (py < -3.9f) continue;
                var normal = LegacyBasinNormal(px, pz); if (normal.y < .64f) continue;
                var tilt = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, (float)random.NextDouble()*360, 0);
                // Debris is added on every third sample, or on every sample for families 2 and
                // above. Sizes range from .08 to .40, or up to .73 for family 3. Pieces are
                // flattened to 55% height and sunk by a quarter of their size.
                if (i % 3 == 0 || family >= 2) {
                    float size = .08f + (float)random.NextDouble() * (family == 3 ? .65f : .32f);
                    debris.Add(Matrix4x4.TRS(LegacyBasinOrigin + new Vector3(px, py - size * .25f, pz), tilt,
                        new Vector3(size, size * .55f, size)) * _showcaseDebrisNative);
                }
                // Because && binds tighter than ||, family 2 keeps only every ninth sample and
                // family 4 only every fifth. The random draw happens only when clutter exists,
                // which shapes the rest of this cell's sequence.
                if (clutter.Count == 0 || random.NextDouble() > scale || family == 2 && i % 9 != 0 || family == 4 && i % 5 != 0) continue;
                // Assigns records round-robin: with three records, samples 0, 3, 6 … go to record
                // 0.
                int assigned = i % clutter.Count; var cl = clutter[assigned]; var ir = cl.m_prefab.GetComponent<InstanceRenderer>();
                float grassScale = Mathf.Lerp(cl.m_scaleMin, cl.m_scaleMax, (float)random.NextDouble());
                grass[assigned].Add(Matrix4x4.TRS(LegacyBasinOrigin + new Vector3(px, py - .035f, pz), tilt, ir.m_scale * grassScale));
            }
            // All debris and vegetation bounds share the same 8 m cell center.
            var cell = LegacyBasinOrigin + new Vector3(x + 4f, LegacyBasinHeight(x + 4f, z + 4f), z + 4f);
            _clutter.Add(_showcaseDebris, _showcaseDebrisMaterials[family], 0, debris, cell);
            for (int i = 0; i < grass.Length; i++) {
                var ir = clutter[i].m_prefab.GetComponent<InstanceRenderer>();
                _clutter.Add(ir.m_mesh, ShowcaseClutterMaterial(ir.m_material, family), 0, grass[i], cell);
            }
        }
        IEnumerable<Action> LegacyBasinFocalScenery()
        {
            // One generator feeds every pocket. All draws happen while the sequence is enumerated,
            // and each closure captures finished values, so positions depend only on enumeration
            // order, not on when the actions run.
            var random = new Random(771203);
            // Five rock pockets of 12 rocks each. The first three in a pocket are 5–9 m boulders
            // and the rest are .6–3.1 m. Only the pocket at (-88, 145), whose y exceeds 100, uses
            // recipe 4's rock; the others use recipe 2's.
            foreach (var pocket in new[] { new Vector2(-153, 4), new Vector2(-164, 43), new Vector2(-118, -91), new Vector2(-88, 145), new Vector2(177, -43) })
                for (int i = 0; i < 12; i++) {
                    float x = pocket.x + (float)random.NextDouble()*18 - 9, z = pocket.y + (float)random.NextDouble()*14 - 7;
                    float size = i < 3 ? 5 + (float)random.NextDouble()*4 : .6f + (float)random.NextDouble()*2.5f;
                    float yaw = (float)random.NextDouble()*360;
                    string prefab = pocket.y > 100 ? _showcaseRecipes[4].Rock : _showcaseRecipes[2].Rock;
                    yield return () => LegacyBasinNatural(prefab, x, z, size, yaw, false, false, size * .38f);
                }
            foreach (var pocket in new[] { new Vector2(30, -133), new Vector2(73, -151), new Vector2(93, -113) }) {
                // lit is declared per pocket and shared by that pocket's nine closures. Sizes are
                // 4–6 m at i = 2 and 5, and 1–2.8 m otherwise.
                bool lit = false; for (int i = 0; i < 9; i++) {
                    // Only the first accepted glow plant of a pocket requests a plant light.
                    float x = pocket.x + i*.9f + (float)random.NextDouble()*2-1, z = pocket.y + i*.4f + (float)random.NextDouble()*3-1.5f;
                    float sz = i is 2 or 5 ? 4 + (float)random.NextDouble()*2 : 1 + (float)random.NextDouble()*1.8f;
                    float yaw = (float)random.NextDouble()*360;
                    yield return () => { if (!LegacyBasinNatural(_showcaseRecipes[3].Glow, x, z, sz, yaw, false, false, sz * .3f, true, new Color(.85f,.38f,.16f))) return;
                        if (lit) return; lit = true; _plantLights.Add(LegacyBasinOrigin + new Vector3(x, LegacyBasinHeight(x, z)+1, z), new Color(.85f,.38f,.16f)); };
                }
            }
            // Three pockets of five fallen logs, each 3–7 m long, drawn from recipe 0.
            foreach (var pocket in new[] { new Vector2(95, 90), new Vector2(132, 62), new Vector2(111, 25) })
                for (int i = 0; i < 5; i++) {
                    float x = pocket.x + (float)random.NextDouble()*12-6, z = pocket.y + (float)random.NextDouble()*12-6;
                    float length = 3 + (float)random.NextDouble()*4; float yaw = (float)random.NextDouble()*360;
                    yield return () => LegacyBasinNatural(_showcaseRecipes[0].Log, x, z, length, yaw, false, true, .25f);
                }
        }
        /// <summary>
        /// For each foundation district, the first action plans the court description into a queue,
        /// and the following yields dequeue that queue. work is assigned only when that first
        /// action runs, so the consumer must invoke it before the loop condition is read.
        /// </summary>
        IEnumerable<Action> LegacyBasinArchitecture()
        {
            foreach (int district in LegacyBasinLayout.FoundationDistricts)
            {
                int id = district; Queue<Action> work = null;
                yield return () => work = _scenery.Plan(() => DescribeLegacyBasinCourt(id));
                while (work.Count > 0) yield return work.Dequeue();
            }
        }
        /// <summary>
        /// District 3 tries the timber waystation first and district 7 builds the observatory.
        /// Every other district, and district 3 after a fallback, gets a stone court of 16 × 12 for
        /// district 0 or 12 × 10 otherwise.
        /// </summary>
        void DescribeLegacyBasinCourt(int id)
        {
            if (id == 3 && DescribeLegacyBasinWaystation()) return;
            if (id == 7) { DescribeLegacyBasinObservatory(); return; }
            var c = V(LegacyBasinLayout.Districts[id].Center);
            int width = id == 7 ? 18 : id == 0 ? 16 : 12, depth = id == 7 ? 16 : id == 0 ? 12 : 10;
            // Floor tiles on a 2 m grid at odd offsets, each with a visibility collider. For 12 ×
            // 10, x runs -5…5 and z runs -4…4, giving 30 tiles at y = -1.8.
            for (int x = -width/2+1; x < width/2; x += 2) for (int z = -depth/2+1; z < depth/2; z += 2) {
                int xx = x, zz = z;
                _scenery.Run(() => VisibilityColliderCube(xx, zz));
                Landscape("stone_wall_2x1", x, -1.8f, z, 0f);
            }
            // The back and west walls get three courses. The east wall gets only two, and only on
            // its z ≥ 1 half.
            for (int h = 0; h < 3; h++) {
                for (int x = -width/2+1; x < width/2; x += 2) Landscape("stone_wall_2x1", x, h, depth/2, 0f);
                for (int z = -depth/2+1; z < depth/2; z += 2) Landscape("stone_wall_2x1", -width/2, h, z, 90f);
                if (h < 2) for (int z = 1; z < depth/2; z += 2) Landscape("stone_wall_2x1", width/2, h, z, 90f);
            }
            // The front wall starts at |x| = 3. Its 2 m pieces at ±3 leave an opening from -2 to 2
            // for the stairs and the entrance.
            foreach (int sign in new[] { -1, 1 }) for (int x = 3; x < width/2; x += 2) Landscape("stone_wall_2x1", x*sign, 0f, -depth/2, 0f);
            // District 0 alone gets a two-course inner partition at x = -4.
            if (id == 0) for (int h = 0; h < 2; h++) for (int z = -3; z <= 3; z += 2) Landscape("stone_wall_2x1", -4f, h, z, 90f);
            foreach (int sign in new[] { -1, 1 }) _scenery.Run(() => CourtPortalStairs(sign));
            // Nine ornaments in a 3 × 3 block just beyond the east wall. For example, i = 4 gives
            // x = width/2 + 2, z = 2 and yaw 284.
            for (int i = 0; i < 9; i++) {
                int x = width/2+1+i%3, z = 1+i/3, yaw = i*71;
                _scenery.Run(() => CourtOrnament(x, z, yaw));
            }
            _legacyBasinEvidence.Append("court:").Append(id).Append(':').Append(c.y).Append('|');
        }
        IEnumerable<Action> LegacyBasinVegetation()
        {
            // 50 × 50 scenery cells, spanning -200 to 192, come first. The distant-wood actions
            // follow, then one cave glow and light per cave-path segment.
            for (int x = -200; x < 200; x += 8) for (int z = -200; z < 200; z += 8) {
                    int xx = x, zz = z;
                    yield return () => LegacyBasinSceneryCell(xx, zz);
                }
            foreach (var staged in LegacyBasinDistantWoods()) yield return staged;
            foreach (var path in LegacyBasinLayout.Caves)
            {
                // Each glow sits at the midpoint of two consecutive cave points, shifted 4 m in x.
                // Its height callback always returns that fixed point's y, so it follows no
                // terrain.
                for (int i = 1; i < path.Length; i++) { var p = (V(path[i-1])+V(path[i]))*.5f;
                    yield return () => { var pp = LegacyBasinOrigin + p + new Vector3(4, .1f, 0);
                        _scenery.PlaceLandscape(_root.transform, _showcaseRecipes[3].Glow, pp, 2.4f, p.x*17, Vector3.up, false,.3f,(_,_)=>pp.y,true, false, new Color(.3f,.65f,1f), false, 0f);
                        _plantLights.Add(pp + Vector3.up, new Color(.3f,.65f,1f)); _legacyBasinObjects++; };
                }
            }
        }
        void LegacyBasinSceneryCell(int x, int z)
        {
            // Per-cell seed. The anchor point lies 1–7 m inside the cell, so an offset of ±2 m for
            // rocks and logs stays near the cell.
            var random = new Random(96217 + x * 137 + z * 317);
            float px = x + 1 + (float)random.NextDouble() * 6, pz = z + 1 + (float)random.NextDouble() * 6;
            if (!LegacyBasinLayout.InsideTravelBounds(px, 0, pz)) return;
            // The setting selects a Settings entry, whose Item2 indexes _showcaseRecipes, and a
            // Composition tuple. Here Item1 is the tree chance, Item2 the tree size factor, Item3
            // the shrub count, Item5 the rock chance and Item6 the log chance.
            int setting = LegacyBasinLayout.Setting(px, pz); var entries = LegacyBasinLayout.Settings[setting];
            var pair = _showcaseRecipes[entries.Item2]; var auth = LegacyBasinLayout.Composition[setting];
            float density = LegacyBasinLayout.Density(px, pz); float height = LegacyBasinHeight(px, pz);
            if (height < -3.7f) return;
            float yaw = (float)random.NextDouble() * 360;
            // The tree chance is Item1 × density. When the recipe has no tree, no draw is taken,
            // which shifts every later draw in the cell.
            bool birch = pair.Tree.Length > 0 && random.NextDouble() < auth.Item1 * density;
            if (birch) {
                // Base tree height is 9–16 m for recipe 4, 5–8 m for recipe 2 and 14–26 m
                // otherwise, then scaled by Item2.
                float size = entries.Item2 switch { 4 => 9f + (float)random.NextDouble() * 7, 2 => 5f + (float)random.NextDouble() * 3, _ => 14f + (float)random.NextDouble()*12 } * auth.Item2;
                string tree = random.NextDouble() < .35 ? pair.OtherTree : pair.Tree;
                LegacyBasinNatural(tree, px, pz, size, yaw, true, false, .35f);
            }
            for (int i = 0; i < auth.Item3; i++) {
                float sx = x + (float)random.NextDouble()*8, sz = z + (float)random.NextDouble()*8;
                if (random.NextDouble() > density || LegacyBasinLayout.Reserved(sx, sz, .6f)) continue;
                float size = entries.Item2 == 2 ? .35f + (float)random.NextDouble() * .5f : entries.Item2 == 0 ? .65f + (float)random.NextDouble() * 1.2f : .5f + (float)random.NextDouble();
                LegacyBasinNatural(pair.Shrub, sx, sz, size, yaw + i*69, false, false, .1f);
            }
            // About 12% of rocks are 3–6 m boulders. 40% use OtherRock, and burial is 30% of size.
            if (random.NextDouble() < density * auth.Item5 && !LegacyBasinLayout.Reserved(px + 2, pz - 2, 1.5f))
                { float size = random.NextDouble() < .12 ? 3 + (float)random.NextDouble()*3 : .7f + (float)random.NextDouble()*1.4f; LegacyBasinNatural(random.NextDouble() < .4 ? pair.OtherRock : pair.Rock, px + 2, pz - 2, size, yaw, false, false, size * .3f); }
            if (pair.Log.Length > 0 && random.NextDouble() < auth.Item6 * density) LegacyBasinNatural(pair.Log, px - 2, pz + 2, 3 + (float)random.NextDouble()*3, yaw, false, true, .22f);
            // Glow plants with a plant light: families 0, 1 and 5 only, on a 40 m lattice,
            // capped at 36 pockets.
            if (entries.Item2 is 0 or 1 or 5 && setting % 3 != 0 && x % 40 == 0 && z % 40 == 0 && _legacyBasinLightPockets < 36 && !LegacyBasinLayout.Reserved(px, pz, 1f)
                && LegacyBasinNatural(pair.Glow, px, pz, 1.3f, yaw, false, false, .1f, true, pair.Light))
            { _plantLights.Add(LegacyBasinOrigin + new Vector3(px, LegacyBasinHeight(px, pz) + 1, pz), pair.Light); ++_legacyBasinLightPockets; }
        }
        /// <summary>
        /// Rejects a placement, counting it in _legacyBasinRejected, on reserved ground, at cave
        /// openings or under water. For trees it also rejects a sample point that rises too far
        /// above the base, and any footprint spread of heights that is too uneven. Otherwise it
        /// places the prefab and counts it.
        /// </summary>
        bool LegacyBasinNatural(string prefab, float x, float z, float length, float yaw, bool tree, bool fallen, float burial, bool luminous = false, Color? color = null)
        {
            // Clearance is max(2, .2L) for trees, .5L for fallen logs and min(2, .4L) otherwise. A
            // 20 m tree therefore needs 4 m.
            float clear = tree ? Math.Max(2f, length * .2f) : fallen ? length * .5f : Math.Min(2f, length * .4f);
            if (LegacyBasinLayout.Reserved(x, z, clear) || LegacyBasinLayout.CaveOpening(x, z) || LegacyBasinHeight(x, z) < -3.85f) { ++_legacyBasinRejected; return false; }
            var bounds = _scenery.LandscapeBounds(prefab, length);
            float footprint = tree ? Math.Max(bounds.extents.x, bounds.extents.z) : fallen ? length * .5f : Math.Max(bounds.extents.x, bounds.extents.z);
            float low = LegacyBasinHeight(x, z), high = low;
            // Samples two rings of 12 points, at half and at full footprint radius, to record the
            // lowest and highest ground.
            for (int ring = 1; ring <= 2; ring++) for (int i = 0; i < 12; i++) {
                float angle = i * Mathf.PI / 6f, radius = footprint * ring * .5f; float tx = x + Mathf.Cos(angle) * radius, tz = z + Mathf.Sin(angle) * radius;
                if (LegacyBasinLayout.CaveOpening(tx, tz) || LegacyBasinLayout.Reserved(tx, tz, .1f)) { ++_legacyBasinRejected; return false; }
                float h = LegacyBasinHeight(tx, tz); low = Math.Min(low, h); high = Math.Max(high, h);
                if (tree && h > LegacyBasinHeight(x, z) + Math.Max(1.5f, length * .16f)) { ++_legacyBasinRejected; return false; }
            }
            // The allowed height spread is .15L for trees (3 m for a 20 m tree), 1.3 m for fallen
            // logs, and max(.8, .5L) for other props.
            if (tree && high - low > length * .15f || fallen && high - low > 1.3f || !tree && !fallen && high - low > Math.Max(.8f, length*.5f)) { ++_legacyBasinRejected; return false; }
            _scenery.PlaceLandscape(_root.transform, prefab, LegacyBasinOrigin + new Vector3(x, 0, z), length, yaw,
                fallen ? LegacyBasinNormal(x, z) : Vector3.up, fallen, burial,
                (px, pz) => LegacyBasinOrigin.y + LegacyBasinHeight(px - LegacyBasinOrigin.x, pz - LegacyBasinOrigin.z),
                luminous, LegacyBasinLayout.Family(x, z) == 4, color, tree, 0f);
            _legacyBasinObjects++; return true;
        }
        IEnumerable<Action> LegacyBasinDistantWoods()
        {
            // The distant batch ignores the vegetation-quality setting and draws out to 1200 m.
            yield return () => { _legacyBasinDistant = _root.AddComponent<PreviewClutter>(); _legacyBasinDistant.MaxDistance = 1200f; _legacyBasinDistant.RespectVegetationQuality = false; };
            for (int x = -640; x < 640; x += 48) for (int z = -640; z < 640; z += 48) {
                    // 48 m cells across ±640 m. Cells whose corner lies inside ±224 are skipped,
                    // which leaves the core to the detailed cells.
                    int xx = x, zz = z; if (Math.Abs(xx) < 224 && Math.Abs(zz) < 224) continue;
                    yield return () => { var random = new Random(xx * 137 + zz * 317 + 283);
                        // The family is read at the cell centre. Families 2, 3 and 4, and recipes
                        // without a tree, get no distant trees.
                        int setting = LegacyBasinLayout.Family(xx + 24, zz + 24);
                        if (setting is 2 or 3 or 4) return;
                        var pair = _showcaseRecipes[setting]; if (pair.Tree.Length == 0) return;
                        _scenery.LandscapeInstances(pair.Tree, 14f, out var parts);
                        var matrices = new List<Matrix4x4>(); for (int i = 0; i < 9; i++) { float px = xx + (float)random.NextDouble()*48, pz = zz + (float)random.NextDouble()*48;
                            // Uses the raw layout height rather than LegacyBasinHeight, sinks
                            // trees by .8 m, and scales them by .85–1.25.
                            Vector3 p = LegacyBasinOrigin + new Vector3(px, LegacyBasinLayout.Height(px, pz) - .8f, pz);
                            matrices.Add(Matrix4x4.TRS(p, Quaternion.Euler(0, (float)random.NextDouble() * 360, 0), Vector3.one * (.85f + (float)random.NextDouble() * .4f))); }
                        // Each mesh part of the tree gets all nine placement matrices,
                        // pre-multiplied by that part's own transform and bounded at the cell
                        // centre.
                        foreach (var part in parts) { var bonsai = new List<Matrix4x4>(); foreach (var m in matrices) bonsai.Add(m * part.Transform); _legacyBasinDistant.Add(part.Mesh, part.Material, part.Submesh, bonsai, LegacyBasinOrigin + new Vector3(xx + 24f, LegacyBasinLayout.Height(xx + 24f, zz + 24f), zz + 24f)); }
                    };
                }
            yield return () => _legacyBasinDistant.MaxDistance = 1200f;
        }
        float Revision2BasinHeight(float x, float z) => _revision2BasinSurface.Height(x, z);
        /// <summary>
        /// Central differences over 1 m. Ground rising 1 m per metre along x gives hx = -1 and a
        /// normal of (-1, 1, 0)/√2, which leans away from the rise.
        /// </summary>
        Vector3 Revision2BasinNormal(float x, float z) { float hx = Revision2BasinHeight(x - .5f, z) - Revision2BasinHeight(x + .5f, z), hz = Revision2BasinHeight(x, z - .5f) - Revision2BasinHeight(x, z + .5f); return new Vector3(hx, 1f, hz).normalized; }
    }
}
