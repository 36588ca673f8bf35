/*
 * Builds the basin realm's scenery as lazy sequences of small actions, each yielded step doing one
 * bounded slice of work such as a woods cell, a water patch, a ground tile or a border segment.
 * The revision 4 sequences instance distant trees into a shared clutter component and create water
 * volumes from the zone prefab's native water material. The revision 5 builder starts one
 * background task for the pure CPU terrain data, blocks on it in the next step, and reads its
 * result in later steps until a step clears it, so steps must run in yielded order. The steps
 * share _root, the _meshes, _materials and _waters lists, and an evidence text that the last step
 * hashes into Signature.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld
    {
        /// <summary>
        /// Yields one setup step, then one step per 48 m cell from -640 up to 608 on each axis (27
        /// x 27 = 729 cells). The setup must run first because every cell step adds to
        /// _revision4BasinDistant.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Action> Revision4BasinDistantWoods()
        {
            yield return () =>
            {
                _revision4BasinDistant = _root.AddComponent<PreviewClutter>();
                _revision4BasinDistant.MaxDistance = 1200f;
                _revision4BasinDistant.RespectVegetationQuality = false;
            };
            for (var x = -640; x < 640; x += 48)
            for (var z = -640; z < 640; z += 48)
            {
                // Copies of the loop variables, because the lambdas run after the loop has moved
                // on and would otherwise all see its final values.
                var xx = x;
                var zz = z;
                yield return () =>
                {
                    // The seed depends only on the cell corner, so a cell plants the same trees on
                    // every build; for the cell at (-640, -640) it is -87680 - 202880 + 283 =
                    // -290277.
                    var rng = new System.Random(xx * 137 + zz * 317 + 283);
                    var buckets = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Matrix4x4>>();
                    // Up to nine candidate trees per cell; a rejected attempt is simply dropped,
                    // so a cell can end up with fewer trees or none.
                    for (var attempt = 0; attempt < 9; attempt++)
                    {
                        var wx = xx + (float)rng.NextDouble() * 48f;
                        var wz = zz + (float)rng.NextDouble() * 48f;
                        var wy = BasinRevision4Layout.VisualHeight(wx, wz);
                        if (!BasinRevision4Planting.DistantTreeAllowed(wx, wz, wy)
                            || !_revision4BasinVistas.Visible(wx, wy, wz, 21f)) continue;
                        var family = BasinRevision4Planting.HorizonFamily(wx, wz, wy);
                        // Groups instance matrices by horizon family so that each family's recipe
                        // meshes are fetched once per cell.
                        if (!buckets.TryGetValue(family, out var list)) buckets.Add(family, list = new System.Collections.Generic.List<Matrix4x4>());
                        // Trees sit 0.8 below the visual surface, get a random yaw and a uniform
                        // scale between 0.85 and 1.25.
                        list.Add(Matrix4x4.TRS(Revision4BasinOrigin + new Vector3(wx, wy - .8f, wz),
                            Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0), Vector3.one * (.85f + (float)rng.NextDouble() * .4f)));
                    }
                    foreach (var bucket in buckets)
                    {
                        var recipe = _showcaseRecipes[bucket.Key];
                        // Families whose recipe has no tree prefabs contribute nothing.
                        if (recipe.Tree.Length == 0) continue;
                        // Family 4 passes 16 rather than 14 and, below, swaps each part's material
                        // for the snow-crown variant.
                        _scenery.LandscapeInstances(recipe.Tree, bucket.Key == 4 ? 16 : 14, out var pieces);
                        foreach (var part in pieces)
                        {
                            var transforms = new System.Collections.Generic.List<Matrix4x4>();
                            // Multiplying instance by part applies the part's own transform inside
                            // the prefab first, then places the result at the tree's position.
                            foreach (var m in bucket.Value) transforms.Add(m * part.Transform);
                            var material = bucket.Key == 4 ? _scenery.SnowCrownMaterial(part.Material, false) : part.Material;
                            // Passes the cell centre, lifted to the visual height there, as the
                            // reference point for this batch.
                            _revision4BasinDistant.Add(part.Mesh, material, part.Submesh, transforms,
                                Revision4BasinOrigin + new Vector3(xx + 24, BasinRevision4Layout.VisualHeight(xx+24, zz+24), zz + 24));
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Lake patches cover x from -48 to 64 and z from -80 to 16 in 16 m steps (8 x 7 = 56
        /// patches); then one patch per consecutive pair of river points, then a rounded cap at
        /// each end.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Action> Revision4BasinWater()
        {
            for (var x = -48; x < 80; x += 16)
            for (var z = -80; z < 32; z += 16)
            {
                var xx = x;
                var zz = z;
                yield return () => Revision4BasinLakePatch(xx, zz);
            }

            var river = BasinRevision4Layout.CurvedRiver;
            for (var i = 1; i < river.Length; i++)
            {
                var at = i;
                yield return () => Revision4BasinRiverPatch(river, at);
            }
            yield return () => Revision4BasinRiverCap(river, true);
            yield return () => Revision4BasinRiverCap(river, false);
        }

        /// <summary>
        /// Bisects along the side direction, between the channel centre and 13 m past the nominal
        /// half width, for where the terrain climbs to 0.03 above the water point's height. Seven
        /// halvings shrink the bracket to 1/128 of its start; with a half width of 3 that is 16/128
        /// = 0.125 m. If the ground never rises within the bracket, the result settles near its
        /// outer end.
        /// </summary>
        private Vector3 Revision4RiverBank(Vector3 p, Vector3 side)
        {
            var half = BasinRevision4Layout.RiverHalfWidth(p.x, p.z);
            var inner = 0f;
            var outer = half + 13f;
            for (var i = 0; i < 7; i++)
            {
                var distance = (inner + outer) * .5f;
                var candidate = p + side * distance;
                if (Revision4BasinHeight(candidate.x, candidate.z) < p.y + .03f) inner = distance;
                else outer = distance;
            }
            return p + side * ((inner + outer) * .5f);
        }

        /// <summary>
        /// Uses the neighbours on both sides of point i, clamped at the ends, and crosses with up,
        /// so the side is horizontal and perpendicular to the local flow.
        /// </summary>
        private static Vector3 Revision4RiverSide(RealmPoint[] points, int i)
        {
            var before = V(points[Math.Max(0, i - 1)]);
            var after = V(points[Math.Min(points.Length - 1, i + 1)]);
            return Vector3.Cross(Vector3.up, after - before).normalized;
        }

        /// <summary>
        /// Covers points i-1 to i. Each end uses the bank positions computed for that point alone,
        /// so this quad's end edge equals the next quad's start edge and the river has no seams.
        /// </summary>
        private void Revision4BasinRiverPatch(RealmPoint[] river, int i)
        {
            var start = V(river[i - 1]);
            var end = V(river[i]);
            var startSide = Revision4RiverSide(river, i - 1);
            var endSide = Revision4RiverSide(river, i);
            var a = Revision4RiverBank(start, -startSide);
            var b = Revision4RiverBank(start, startSide);
            var d = Revision4RiverBank(end, -endSide);
            var c = Revision4RiverBank(end, endSide);
            var mesh = new BasinMeshBuilder();
            // The V coordinate advances 0.12 per segment, so the texture runs continuously down
            // the river.
            mesh.Quad(a, d, c, b,
                new Vector2(0, (i - 1) * .12f), new Vector2(0, i * .12f),
                new Vector2(1, i * .12f), new Vector2(1, (i - 1) * .12f), false);
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(d); bounds.Encapsulate(b); bounds.Encapsulate(c);
            Revision4CreateBasinWater("curved stream " + i, mesh.Build("bank-matched curved river"), bounds);
        }

        private void Revision4BasinRiverCap(RealmPoint[] river, bool start)
        {
            var index = start ? 0 : river.Length - 1;
            var center = V(river[index]);
            // The axis points outward from the river: from the second point to the first at the
            // start, and from the second-to-last to the last at the end.
            var axis = start ? V(river[0]) - V(river[1]) : V(river[index]) - V(river[index - 1]);
            axis.y = 0f; axis.Normalize();
            var side = Vector3.Cross(Vector3.up, axis);
            var mesh = new BasinMeshBuilder();
            var bounds = new Bounds(center, Vector3.zero);
            // Fans 18 triangles across a half circle from -90 to +90 degrees around the outward
            // axis; each rim point is pulled to the bank, so the pool follows the shore.
            for (var segment = 0; segment < 18; segment++)
            {
                var a0 = -Mathf.PI * .5f + segment * Mathf.PI / 18f;
                var a1 = -Mathf.PI * .5f + (segment + 1) * Mathf.PI / 18f;
                var p0 = Revision4RiverBank(center, axis * Mathf.Cos(a0) + side * Mathf.Sin(a0));
                var p1 = Revision4RiverBank(center, axis * Mathf.Cos(a1) + side * Mathf.Sin(a1));
                // Rim UVs are planar world coordinates scaled by 0.04, so the texture matches
                // across both caps.
                mesh.Triangle(center, p0, p1, Vector2.zero, new Vector2(p0.x, p0.z) * .04f, new Vector2(p1.x, p1.z) * .04f, true);
                bounds.Encapsulate(p0); bounds.Encapsulate(p1);
            }
            Revision4CreateBasinWater("rounded stream head/tail", mesh.Build("rounded bank-matched pool"), bounds);
        }

        /// <summary>
        /// Tiles a 16 m square into 1 m cells of two triangles and keeps only triangles that fall
        /// inside the lake polygon, all flat at height -4. A patch with no kept triangle creates no
        /// water object.
        /// </summary>
        private void Revision4BasinLakePatch(int x, int z)
        {
            var mesh = new BasinMeshBuilder();
            var any = false;
            var bounds = new Bounds();
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                if (!RealmRaster.PolygonInside(
                    new[] { new RealmPoint(a.x,a.z), new RealmPoint(b.x,b.z), new RealmPoint(c.x,c.z) },
                    Revision4BasinLake)) return;
                var y = -4f;
                mesh.Triangle(new Vector3(a.x, y, a.z), new Vector3(b.x, y, b.z), new Vector3(c.x, y, c.z), Vector2.zero, new Vector2(0,1), new Vector2(1,0), true);
                // Bounds starts from the first kept triangle, because a default Bounds would also
                // enclose the origin.
                if (!any) { bounds = new Bounds(a, Vector3.zero); any = true; }
                bounds.Encapsulate(a); bounds.Encapsulate(b); bounds.Encapsulate(c);
            }
            for (var xx = x; xx < x + 16; xx++)
            for (var zz = z; zz < z + 16; zz++)
            {
                var y = -4f;
                var a = new Vector3(xx, y, zz);
                var b = new Vector3(xx, y, zz + 1);
                var c = new Vector3(xx + 1, y, zz);
                var d = new Vector3(xx + 1, y, zz + 1);
                Tri(a, b, c);
                Tri(c, b, d);
            }
            if (any) Revision4CreateBasinWater("contour lake " + x + " " + z, mesh.Build("terrain-clipped lake shore"), bounds);
        }

        /// <summary>
        /// Throws when the zone prefab offers no water surface material, so no basin water is built
        /// without it.
        /// </summary>
        private void Revision4CreateBasinWater(string name, Mesh mesh, Bounds bounds)
        {
            var template = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
            if (template?.m_waterSurface?.sharedMaterial == null) throw new InvalidOperationException("Native water material unavailable.");
            _meshes.Add(mesh);
            var root = new GameObject("Beyond " + name);
            // The object stays inactive while its collider and WaterVolume are set up, and is
            // activated only at the end.
            root.SetActive(false);
            root.transform.SetParent(_root.transform, false);
            root.layer = template.gameObject.layer;
            var visual = new GameObject("Beyond bank-matched water surface");
            visual.transform.SetParent(root.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = template.m_waterSurface.sharedMaterial;
            // Reading renderer.material gives this renderer its own material instance, which is
            // tracked in _materials alongside the mesh in _meshes.
            var material = renderer.material;
            _materials.Add(material);
            if (material.HasProperty("_RefractionScale")) material.SetFloat("_RefractionScale", 0f);
            var collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // The trigger spans from 7 below the surface's lowest point to its highest point; a
            // flat lake at -4 gets a box from -11 to -4.
            collider.center = new Vector3(bounds.center.x, (bounds.max.y + bounds.min.y - 7f) * .5f, bounds.center.z);
            // Width and depth are at least 0.2, so a degenerate patch still gets a usable trigger.
            collider.size = new Vector3(Math.Max(.2f, bounds.size.x), bounds.size.y + 7f, Math.Max(.2f, bounds.size.z));
            var water = root.AddComponent<WaterVolume>();
            water.m_waterSurface = renderer;
            water.m_heightmap = null;
            water.m_forceDepth = .18f;
            water.m_surfaceOffset = 0f;
            water.m_useGlobalWind = false;
            root.AddComponent<BasinWaterShape>().Bind(water, Revision4BasinOrigin, 4);
            root.SetActive(true);
            _waters.Add(root);
        }

        private float Revision5BasinHeight(float x, float z)
        {
            return _revision5BasinSurface.Height(x, z);
        }

        /// <summary>
        /// Central differences over 1 m with an up component of 1 give the surface normal from the
        /// local slope.
        /// </summary>
        private Vector3 Revision5BasinNormal(float x, float z)
        {
            return new Vector3(
                Revision5BasinHeight(x - .5f, z) - Revision5BasinHeight(x + .5f, z), 1f,
                Revision5BasinHeight(x, z - .5f) - Revision5BasinHeight(x, z + .5f)).normalized;
        }

        /// <summary>
        /// Builds the revision 5 basin as ordered steps: background data, materials, ground tiles,
        /// caves, water, architecture, places, border, ecology and vegetation, and a final check
        /// and signature. _revision5BasinStage names the current phase.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Action> BuildRevision5Basin()
        {
            yield return () => {
                _revision5BasinStage = "Shaping the landscape…";
                _revision5BasinCancellation = new CancellationTokenSource();
                var cancel = _revision5BasinCancellation.Token;
                // The deterministic terrain substrate is pure CPU work: shape it off the main thread.
                // All mesh, GameObject and Unity material phases remain on the main thread.
                _revision5BasinSurfaceTask = Task.Run(() => {
                    // The task hands the cancellation token to every generator and to Task.Run.
                    var surface = BasinRevision5SurfaceGrid.Build(cancel);
                    var art = new byte[12][];
                    for (var family = 0; family < 6; family++) for (var variant = 0; variant < 2; variant++)
                        art[family * 2 + variant] = BasinRevision5TerrainArt.Create(family, variant == 1, cancel);
                    var atlases = new byte[][] {
                        BasinRevision5TerrainArt.Atlas(surface, false, cancel),
                        BasinRevision5TerrainArt.Atlas(surface, true, cancel)
                    };
                    return (surface, art, atlases, BasinRevision5VistaField.Build(cancel));
                }, cancel);
            };
            yield return () => {
                // Blocks until the background work finishes; a failure in it is rethrown here and
                // stops the build.
                var result = _revision5BasinSurfaceTask.GetAwaiter().GetResult();
                _revision5BasinSurface = result.Item1;
                // Evidence begins with the module version ids of the game assembly and this
                // plugin, so the final signature changes whenever either build changes.
                _revision5BasinEvidence.Append(typeof(Player).Assembly.ManifestModule.ModuleVersionId)
                    .Append('|').Append(typeof(SharedRealmWorld).Assembly.ManifestModule.ModuleVersionId).Append('|');
            };
            // Twelve material steps, one per family and variant pair, using the art array at index
            // family * 2 + variant.
            for (var family = 0; family < 6; family++) for (var variant = 0; variant < 2; variant++)
            {
                var id = family;
                var path = variant;
                yield return () => {
                    _revision5BasinStage = "Preparing landscape surfaces…";
                    var atlas = _revision5BasinSurfaceTask.Result.Item2[id * 2 + path];
                    var material = Revision5BasinGroundMaterial(id, path == 1, atlas, 256);
                    _showcaseMaterials[id * 2 + path] = material;
                    _materials.Add(material);
                    _revision5BasinEvidence.Append(id).Append(':').Append(material.mainTexture?.name).Append('|');
            };
            }
            yield return () => {
                _revision5BasinTerrainMaterial = Revision5BasinGroundMaterial(-1, false,
                    _revision5BasinSurfaceTask.Result.Item3[0], 2048);
                _materials.Add(_revision5BasinTerrainMaterial);
            };
            yield return () => {
                _revision5BasinHorizonMaterial = Revision5BasinGroundMaterial(-1, false,
                    _revision5BasinSurfaceTask.Result.Item3[1], 1024);
                _materials.Add(_revision5BasinHorizonMaterial);
                _revision5BasinVistas = _revision5BasinSurfaceTask.Result.Item4;
            };
            yield return () => {
                // From here on the task is gone; every read of its Result happens in the steps
                // above.
                _revision5BasinSurfaceTask = null;
                _previewForest = _showcaseMaterials[0];
                _previewPath = _showcaseMaterials[1];
                _plantLights = _root.AddComponent<PreviewPlantLights>();
                _plantLights.Soft = true;
                _clutter = _root.AddComponent<PreviewClutter>();
                _revision5BasinStage = "Preparing safe ground…";
            };

            // Supporting ground covers -224 to 208 in 16 m tiles at 1 m spacing (28 x 28 = 784
            // tiles), each with collision.
            for (var x = -224; x < 224; x += 16)
            for (var z = -224; z < 224; z += 16)
            {
                var xx = x;
                var zz = z;
                yield return () => Revision5BasinGround(xx, zz, 16, 1, true);
            }
            yield return () => _revision5BasinStage = "Shaping distant peaks and woods…";
            // Horizon ground covers -768 to 704 in 64 m tiles at 8 m spacing; the 36 tiles lying
            // wholly inside the ±224 square are skipped, leaving 540.
            for (var x = -768; x < 768; x += 64)
            for (var z = -768; z < 768; z += 64)
            {
                if (x >= -224 && x + 64 <= 224 && z >= -224 && z + 64 <= 224) continue;
                var xx = x;
                var zz = z;
                yield return () => Revision5BasinGround(xx, zz, 64, 8, false);
            }
            yield return () => _revision5BasinStage = "Preparing the caves and shore…";
            // Nested sequences are flattened into this one, so their steps run in the same order.
            foreach (var at in Revision5BasinCaves()) yield return at;
            foreach (var at in Revision5BasinWater()) yield return at;
            yield return () => _revision5BasinStage = "Building the settlements and ruins…";
            foreach (var at in Revision5BasinArchitecture()) yield return at;
            foreach (var at in Revision5BasinPlaces()) yield return at;
            for (var i = 0; i < 128; i++)
            {
                var id = i;
                yield return () => Revision5BasinBorder(id);
            }
            yield return PrepareShowcaseRecipes;
            foreach (var at in Revision5BasinEcologyPalette()) yield return at;
            foreach (var at in Revision5BasinFocalScenery()) yield return at;
            yield return () => _revision5BasinStage = "Rooting the forest…";
            foreach (var at in Revision5BasinVegetation()) yield return at;
            yield return () => _revision5BasinStage = "Dressing the forest floor and reeds…";
            foreach (var at in Revision5BasinCover()) yield return at;
            yield return () => {
                // The count of prepared places must be exactly 25, or the build fails before the
                // portal and signature are made.
                if (_revision5BasinPlacesBuilt != 25) throw new InvalidOperationException("Not all25 authored places were prepared.");
                var entrance = BasinRevision5Layout.Districts[0].Center;
                _travel.BuildRealmPortal(_root.transform, Revision5BasinOrigin + V(entrance) + new Vector3(0, 0, -4),
                    InteractionKind.RealmExit);
                // Pushes the transforms of everything created during the build to the physics
                // engine before the world is used.
                Physics.SyncTransforms();
                _revision5BasinEvidence.Append(_revision5BasinObjects).Append(':').Append(_revision5BasinRejected)
                    .Append(':').Append(_clutter.Instances).Append('|').Append(_showcaseEvidence);
                // The signature is "basin5:" followed by the 64 uppercase hex digits of the
                // SHA-256 of the evidence text, with the separators from BitConverter removed.
                using var sha = SHA256.Create();
                Signature = "basin5:" + BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(_revision5BasinEvidence.ToString()))).Replace("-", "");
                _revision5BasinStage = "Landscape ready";
                BeyondPlugin.Instance?.LoggerForWorld("Fractured Basin revision5 ready; vertices=" + _revision5BasinGroundVertices +
                    ", triangles=" + _revision5BasinGroundTriangles + ", scenery=" + _revision5BasinObjects +
                    ", clearance rejects=" + _revision5BasinRejected + ", cover instances=" + _clutter.Instances +
                    ", queued steps=" + _constructionSteps + ", maximum step ms=" + _maxConstructionStepMs.ToString("F2", CultureInfo.InvariantCulture) +
                    ", signature=" + Signature + ". Native visual and cold/warm entry-time acceptance pending.");
            };
        }

        /// <summary>
        /// Builds one square tile of (size/spacing + 1)² vertices: 17 x 17 for a collision tile and
        /// 9 x 9 for a horizon tile. Collision tiles follow the surface grid; horizon tiles follow
        /// the visual layout height.
        /// </summary>
        private void Revision5BasinGround(int x, int z, int size, int spacing, bool collision)
        {
            var n = size / spacing;
            var vertices = new Vector3[(n + 1) * (n + 1)];
            var normals = new Vector3[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var colors = new Color32[vertices.Length];
            var triangles = new List<int>();
            var extent = collision ? 224f : 768f;
            var cell = extent * 2f;
            for (var j = 0; j <= n; j++) for (var k = 0; k <= n; k++)
            {
                var i = j * (n + 1) + k;
                var wxv = x + k * (float)spacing;
                var wzv = z + j * (float)spacing;
                vertices[i] = new Vector3(wxv, collision
                    ? Revision5BasinHeight(wxv, wzv)
                    : BasinRevision5Layout.VisualHeight(wxv, wzv), wzv);
                normals[i] = collision
                    ? Revision5BasinNormal(wxv, wzv)
                    : new Vector3(BasinRevision5Layout.VisualHeight(wxv-2, wzv) - BasinRevision5Layout.VisualHeight(wxv+2, wzv), 4,
                        BasinRevision5Layout.VisualHeight(wxv, wzv-2) - BasinRevision5Layout.VisualHeight(wxv, wzv+2)).normalized;
                // UVs map the whole ±extent square to 0..1; with extent 224, x = -224 maps to 0
                // and x = 0 to 0.5.
                uv[i] = new Vector2((wxv + extent) / cell, (wzv + extent) / cell);
                colors[i] = new Color32(255, 255, 255, 255);
                // The last row and column only supply vertices; each quad is built from its
                // lower-left vertex.
                if (k == n || j == n) continue;
                var tx = wxv + spacing * .5f;
                var tz = wzv + spacing * .5f;
                // A horizon quad whose centre lies inside the ±224 square is dropped, because a
                // collision tile already covers it; this trims horizon tiles that straddle the
                // edge.
                if (!collision && Math.Abs(tx) < 224f && Math.Abs(tz) < 224f) continue;
                // A collision quad is left out where the surface reports an opening at its centre.
                if (collision && _revision5BasinSurface.Opening(tx, tz)) continue;
                triangles.AddRange(new[] { i, i + n + 1, i + 1, i + 1, i + n + 1, i + n + 2 });
            }
            var mesh = new Mesh { name = "Beyond basin " + (collision ? "1m support" : "snow ridges and forest outskirts"), vertices = vertices, normals = normals, uv = uv, colors32 = colors };
            mesh.SetTriangles(triangles, 0);
            var tris = triangles.Count / 3;
            // A tile with every quad dropped is destroyed and adds nothing to the counters.
            if (tris == 0) { UnityEngine.Object.Destroy(mesh); return; }
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            _revision5BasinGroundVertices += vertices.Length;
            _revision5BasinGroundTriangles += tris;
            ObjectMesh("basin cell " + x + " " + z, mesh, collision ? _revision5BasinTerrainMaterial : _revision5BasinHorizonMaterial, collision);
        }

        /// <summary>
        /// Segment id of 128 around the boundary curve: a thin box between two boundary points, as
        /// long as the chord plus 0.4 so neighbouring boxes overlap.
        /// </summary>
        private void Revision5BasinBorder(int id)
        {
            var a0 = id * Mathf.PI * 2f / 128f;
            var a1 = (id + 1) * Mathf.PI * 2f / 128f;
            var r0 = BasinRevision5Layout.BoundaryRadius(a0);
            var r1 = BasinRevision5Layout.BoundaryRadius(a1);
            var p0 = new Vector3(Mathf.Cos(a0) * r0, 0f, Mathf.Sin(a0) * r0);
            var p1 = new Vector3(Mathf.Cos(a1) * r1, 0f, Mathf.Sin(a1) * r1);
            p0.y = Revision5BasinHeight(p0.x, p0.z);
            p1.y = Revision5BasinHeight(p1.x, p1.z);
            var barrier = new GameObject("Beyond basin invisible travel boundary");
            barrier.transform.SetParent(_root.transform, false);
            barrier.layer = LayerMask.NameToLayer("static_solid");
            // Raised 18 above the mean ground height of the two ends; with a height of 50 it
            // reaches from 7 below to 43 above that height.
            barrier.transform.localPosition = (p0 + p1) * .5f + Vector3.up * 18f;
            // Looks along the chord, so the box's local z axis, its long side, follows the
            // segment.
            barrier.transform.localRotation = Quaternion.LookRotation(new Vector3(p1.x - p0.x, 0f, p1.z - p0.z));
            var box = barrier.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 50f, Vector3.Distance(p0, p1) + .4f);
            box.contactOffset = .005f;
        }

        /// <summary>
        /// The first step checks that the required pieces exist and that their sockets match a 2 m
        /// grid within 0.08, throwing otherwise; native gables are optional and only recorded. Each
        /// building then yields a step that plans a work queue, followed by that queue's actions.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Action> Revision5BasinArchitecture()
        {
            yield return () => {
                foreach (var name in new[] { "woodwall", "wood_floor", "wood_pole2", "wood_roof_45", "stone_wall_2x1", "stone_floor_2x2" })
                    if (PrefabManager.Instance.GetPrefab(name) == null) throw new InvalidOperationException("Basin architecture requires native piece " + name);
                if (!_scenery.TryRoof45Profile("wood_roof_45", out _revision5BasinRoof)) throw new InvalidOperationException("Required basin roof content could not be prepared; see host log.");
                if (!_scenery.TryPieceSockets("woodwall", out var wallSockets) || Math.Abs(wallSockets.size.y-2f)>.08f || Math.Abs(wallSockets.size.x-2f)>.08f)
                    throw new InvalidOperationException("Native timber wall sockets do not match the authored grid.");
                _revision5BasinEvidence.Append("roof-sockets:").Append(_revision5BasinRoof.Run.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(_revision5BasinRoof.Rise.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                _revision5BasinGables = PrefabManager.Instance.GetPrefab("woodwall_roof_45") != null && _scenery.TryPieceSockets("woodwall_roof_45", out var gableSockets) && Math.Abs(gableSockets.size.x-2f)<.08f && Math.Abs(gableSockets.size.y-2f)<.08f;
                if (!_scenery.TryPieceSockets("wood_pole2", out var poleSockets) || Math.Abs(poleSockets.size.y-2f)>.08f) throw new InvalidOperationException("Native timber tie sockets do not match the authored grid.");
                // The pole socket point is the centre of the pole's socket bounds at their lowest
                // y.
                _revision5BasinPoleSocket = new Vector3(poleSockets.center.x, poleSockets.min.y, poleSockets.center.z);
                _revision5BasinEvidence.Append(_revision5BasinGables ? "native-gables|" : "open-timber-gables|");
            };
            foreach (var building in BasinRevision5Layout.Buildings)
            {
                var b = building;
                Queue<System.Action> work = null;
                // work is still null until this action has run, so the consumer must invoke each
                // yielded action before asking for the next one, or the Count check below fails.
                yield return () => work = _scenery.Plan(() => Revision5DescribeBasinBuilding(b));
                while (work.Count > 0) yield return work.Dequeue();
            }
            // Same plan-then-drain pattern as the buildings; the observatory's work runs last.
            Queue<System.Action> observatory = null;
            yield return () => observatory = _scenery.Plan(Revision5DescribeBasinObservatory);
            while (observatory.Count > 0) yield return observatory.Dequeue();
        }
    }
}
