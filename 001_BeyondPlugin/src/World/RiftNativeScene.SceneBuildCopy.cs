/*
 * Builds a rift scene step by step, with small nested classes that each hold the state for one
 * kind of step and expose methods meant to be queued and run in order. Rooms and connectors get
 * GameObjects under the scene root on a 72-unit grid, turned in quarter turns, with bounds sized
 * from each blueprint. Room blueprints are resolved before any room object is created, because
 * creation reads the blueprint's floor, ceiling height and openings. Terrace pieces append quads
 * to shared vertex and triangle lists, and clearance checks cast capsules and throw on the first
 * blocked one. The avu enumerator's Dispose runs per-state cleanup and then releases every step it
 * holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    sealed partial class ati
    {
        /// <summary>
        /// Sets up one streamed room in a fixed order: blueprint, GameObject and transform, bounds,
        /// outline, floor cells, then registration; Batch, Validate and Finish are run later on
        /// this same room.
        /// </summary>
        internal void Create()
        {
            // The openings are turned back into the prefab's own frame before the blueprint is
            // requested, e.g. QuarterTurns 1 gives a rotation of 3, and QuarterTurns 0 gives (4 -
            // 0) % 4 = 0.
            RiftSocket i = RiftRoomCatalogue.Rotate(openings, (4 - layout.QuarterTurns) % 4);
            room.Blueprint = jrg._session.Blueprint(layout.Prefab, i);
            GameObject gameObject = new GameObject(layout.Prefab);
            gameObject.transform.SetParent(jrg._root.transform, false);
            // Grid cells are 72 units apart, so a layout cell at X 2, Z -1 sits at local (144, 0,
            // -72).
            gameObject.transform.localPosition = new Vector3(layout.X * 72, 0f, layout.Z * 72);
            gameObject.transform.localRotation = Quaternion.Euler(0f, 90 * layout.QuarterTurns, 0f);
            room.Root = gameObject.transform;
            // The bounds are centred half the ceiling height above the room origin and span one
            // 72x72 cell; a ceiling of 20 gives centre +10 and a height of 30, which is 10 more
            // than the ceiling.
            room.Bounds = new Bounds(gameObject.transform.position + Vector3.up * (room.Blueprint.CeilingHeight * 0.5f), new Vector3(72f, room.Blueprint.CeilingHeight + 10, 72f));
            if (room.Blueprint.Natural is not null)
            {
                // Only natural blueprints get a visible outline, which is cut by the blueprint's
                // openings at its door width.
                room.VisibleOutline = RiftNaturalOutline.For(room.Blueprint.Template.NaturalIndex, room.Blueprint.Template.Category == RiftRoomCategory.Start).WithSockets(room.Blueprint.Openings, room.Blueprint.DoorWidth);
            }

            foreach (RiftFloorTile item in room.Blueprint.Floor)
            {
                // Timber tiles are kept out of FloorCells; all other tiles add their grid
                // coordinates.
                if (!item.Timber)
                {
                    room.FloorCells.Add(new ValueTuple<int, int>(item.X, item.Z));
                }
            }

            // The room joins the scene's list only after all its fields are set.
            jrg._rooms.Add(room);
        }

        internal void Batch()
        {
            FinalizeBatches(room);
        }

        internal void Validate()
        {
            jrg.ValidateStreamRoom(room);
        }

        internal void Finish()
        {
            // This counts rooms that are fully done, and is kept apart from Batch so the two can
            // run as separate steps.
            jrg._finished++;
        }
    }

    /// <summary>
    /// Holds the blueprints for a streamed room's neighbourhood; ScreenNeighbours must run before
    /// Steps, and blueprints must be assigned before any step runs.
    /// </summary>
    sealed class NeighbourhoodBlueprints
    {
        public RiftPlan neighbours;

        public Dictionary<int, RiftRoomBlueprint> blueprints;

        public ati stream;

        internal void ScreenNeighbours()
        {
            neighbours = EndlessRiftStreamPlanner.ScreenNeighbourhood(stream.jrg.Plan.EndlessSeed, stream.jrg.Plan.Request, stream.descriptor.Id);
        }

        /// <summary>
        /// Nothing is added while iterating alone; each yielded action adds one room's blueprint
        /// only when it is invoked.
        /// </summary>
        internal IEnumerable<Action> Steps()
        {
            foreach (RiftRoom r in neighbours.Rooms)
            {
                // Each delegate captures its own copy of the room, so deferred invocation sees the
                // right one.
                RiftRoom source = r;
                yield return delegate
                {
                    // Index 0 reuses the streamed room's own blueprint; every other neighbour gets
                    // a blueprint with no openings, and Dictionary.Add throws if an index repeats.
                    blueprints.Add(source.Index, (source.Index == 0) ? stream.room.Blueprint : stream.jrg._session.Blueprint(source.Prefab, RiftSocket.None));
                };
            }
        }
    }

    /// <summary>
    /// Collects a terrace surface as vertex and triangle lists that Build hands to the scene in one
    /// call.
    /// </summary>
    sealed class TerraceMesh
    {
        public List<Vector3> vertices;

        public List<int> triangles;

        public RiftNativeScene scene;

        public Room room;

        internal void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Two triangles share the first and third corners; with 8 vertices already present the
            // quad adds (8,9,10) and (8,10,11), so corners must be passed in order around the
            // quad.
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
            scene.Terrace(room, vertices, triangles);
        }

        internal void BuildBacking()
        {
            // The backing is derived from the floor tiles alone and is only turned into a surface
            // when it has vertices.
            RiftTerraceBacking riftTerraceBacking = RiftTerraceBacking.Build(room.Blueprint.Floor);
            if (riftTerraceBacking.Vertices.Count != 0)
            {
                scene.NaturalSurface(room, RiftNativeScene.NaturalDescription("recessed terrace masonry backing", riftTerraceBacking.Vertices, riftTerraceBacking.Triangles, riftTerraceBacking.UV, riftTerraceBacking.Normals, flat: true, tall: false, 1f));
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
            // The top covers the 2x2 square around the tile centre, at low along its z-1 edge and
            // high along its z+1 edge, so it slopes along z; a tile at (4,6) with low 0 and high 1
            // gives corners (3,0,5), (3,1,7), (5,1,7), (5,0,5).
            mesh.AddQuad(new Vector3(tile.X - 1, low, tile.Z - 1), new Vector3(tile.X - 1, high, tile.Z + 1), new Vector3(tile.X + 1, high, tile.Z + 1), new Vector3(tile.X + 1, low, tile.Z - 1));
        }
    }

    /// <summary>
    /// Describes one side of a terrace tile: dx and dz give which side, x and z where it stands,
    /// and rotation how a wall piece faces it.
    /// </summary>
    sealed class TerraceEdge
    {
        public int dx;

        public int dz;

        public float x;

        public float z;

        public Quaternion rotation;

        public TerraceTile tileStep;

        /// <summary>
        /// dx is tested before dz, so an edge with both zero falls through to the last branch;
        /// every side starts at -0.25, just below floor level.
        /// </summary>
        internal void AddSide()
        {
            if (dx < 0)
            {
                // On the negative-x side the top follows the slope, low at z-1 and high at z+1.
                tileStep.mesh.AddQuad(new Vector3(x, -0.25f, z - 1f), new Vector3(x, -0.25f, z + 1f), new Vector3(x, tileStep.high, z + 1f), new Vector3(x, tileStep.low, z - 1f));
            }
            else if (dx > 0)
            {
                tileStep.mesh.AddQuad(new Vector3(x, -0.25f, z - 1f), new Vector3(x, tileStep.low, z - 1f), new Vector3(x, tileStep.high, z + 1f), new Vector3(x, -0.25f, z + 1f));
            }
            else if (dz < 0)
            {
                // On the negative-z side the top edge stays at the tile's low height.
                tileStep.mesh.AddQuad(new Vector3(x - 1f, -0.25f, z), new Vector3(x - 1f, tileStep.low, z), new Vector3(x + 1f, tileStep.low, z), new Vector3(x + 1f, -0.25f, z));
            }
            else
            {
                // On the positive-z side the top edge stays at the tile's high height.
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
            (GameObject, Vector3) tuple = edge.tileStep.mesh.scene.Parts("stone_wall_2x1");
            // Item2 is the part's size, used below to scale it to a target size.
            Vector3 item = tuple.Item2;
            // The wall is set 0.4 units from the tile centre towards the side.
            Vector3 item2 = new Vector3(edge.tileStep.tile.X + (float)edge.dx * 0.4f, yy, edge.tileStep.tile.Z + (float)edge.dz * 0.4f);
            // A side along z (dx non-zero) runs up the slope, so it is lengthened by the slope's
            // hypotenuse; slope 0.5 gives 2 × √1.25 ≈ 2.24, and dx 0 keeps 2.
            float num = ((edge.dx == 0) ? 2f : (2f * Mathf.Sqrt(1f + edge.tileStep.tile.Slope * edge.tileStep.tile.Slope)));
            // Dividing by the part's size makes the placed wall num long, 1 high and 0.5 thick
            // whatever the part's own size is.
            edge.tileStep.mesh.scene.Piece(edge.tileStep.mesh.room, "stone_wall_2x1", item2, edge.rotation, new Vector3(num / item.x, 1f / item.y, 0.5f / item.z));
        }
    }

    /// <summary>
    /// Shared state for a whole scene build: blueprints by room index, and the set of prefab names
    /// the rooms need.
    /// </summary>
    sealed class SceneBuild
    {
        public RiftNativeScene scene;

        public Dictionary<int, RiftRoomBlueprint> blueprints;

        public HashSet<string> required;

        internal void CheckSession()
        {
            if (scene._session.Failed)
            {
                // The session's status text becomes the exception message.
                throw new InvalidOperationException(scene._session.Status);
            }
        }

        internal void CheckInstancing()
        {
            // Instancing is only required when a real graphics device exists; the Null device type
            // lets the build run without one.
            if (!SystemInfo.supportsInstancing && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("Native Rift construction requires GPU instancing.");
            }

            scene._scenery.CheckRiftFloor();
        }
    }

    sealed class RoomBlueprintStep
    {
        public RiftRoom room;

        public SceneBuild build;

        /// <summary>
        /// Works out the room's openings from the catalogue and its links, then resolves and stores
        /// its blueprint and, when the scene owns its sources, records the prefabs it needs.
        /// </summary>
        internal void Resolve()
        {
            // Catalogue scenes start from the prefab's own sockets; other scenes start from none
            // and rely on links alone.
            RiftSocket openings = ((!build.scene.IsCatalogue) ? RiftSocket.None : RiftRoomCatalogue.ByPrefab[room.Prefab].Sockets);
            foreach (RiftLink link in build.scene._links)
            {
                // Picks the other end of a link touching this room, or -1 when the link does not
                // touch it.
                int num = ((link.A == room.Index) ? link.B : ((link.B == room.Index) ? link.A : (-1)));
                if (num >= 0)
                {
                    // The opening faces the linked room's grid offset, e.g. a neighbour one cell
                    // to +X adds the direction for (1, 0).
                    openings |= RiftRoomCatalogue.Direction(build.scene._layout[num].X - room.X, build.scene._layout[num].Z - room.Z);
                }
            }

            // Openings are world-facing, so they are turned back by the room's quarter turns
            // before the blueprint is built.
            RiftSocket i = RiftRoomCatalogue.Rotate(openings, (4 - room.QuarterTurns) % 4);
            // Without a session the blueprint is built directly.
            RiftRoomBlueprint riftRoomBlueprint = ((build.scene._session != null) ? build.scene._session.Blueprint(room.Prefab, i) : RiftRoomBlueprints.Build(room.Prefab, i));
            build.blueprints.Add(room.Index, riftRoomBlueprint);
            // Required prefabs are only collected when the scene owns its sources; the set removes
            // repeats.
            if (!build.scene._ownsSources)
            {
                return;
            }

            foreach (RiftDressing item in riftRoomBlueprint.Dressing)
            {
                build.required.Add(item.Prefab);
            }

            foreach (RiftOutdoorClutter item2 in RiftOutdoorDressing.Build(riftRoomBlueprint))
            {
                build.required.Add(item2.Prefab);
            }

            // Natural rooms and rooms with any timber tile also need the "Rock_4" prefab.
            if (riftRoomBlueprint.Natural is not null || riftRoomBlueprint.Floor.Any((RiftFloorTile t) => t.Timber))
            {
                build.required.Add("Rock_4");
            }
        }
    }

    sealed class RoomStep
    {
        public RiftRoom room;

        public Room model;

        public RiftRoomBlueprint blueprint;

        public SceneBuild build;

        /// <summary>
        /// Expects blueprint to be resolved already, since bounds, outline and floor cells all read
        /// from it.
        /// </summary>
        internal void Create()
        {
            GameObject gameObject = new GameObject(room.Prefab);
            gameObject.transform.SetParent(build.scene._root.transform, false);
            gameObject.transform.localPosition = new Vector3(room.X * 72, 0f, room.Z * 72);
            gameObject.transform.localRotation = Quaternion.Euler(0f, 90 * room.QuarterTurns, 0f);
            model.Root = gameObject.transform;
            model.Bounds = new Bounds(gameObject.transform.position + Vector3.up * (blueprint.CeilingHeight * 0.5f), new Vector3(72f, blueprint.CeilingHeight + 10, 72f));
            if (blueprint.Natural is not null)
            {
                model.VisibleOutline = RiftNaturalOutline.For(blueprint.Template.NaturalIndex, blueprint.Template.Category == RiftRoomCategory.Start).WithSockets(blueprint.Openings, blueprint.DoorWidth);
            }

            foreach (RiftFloorTile item in blueprint.Floor)
            {
                if (!item.Timber)
                {
                    model.FloorCells.Add(new ValueTuple<int, int>(item.X, item.Z));
                }
            }

            build.scene._rooms.Add(model);
        }

        internal void Finish()
        {
            // Batches are finalized before the room counts as finished.
            FinalizeBatches(model);
            build.scene._finished++;
        }
    }

    sealed class ConnectorStep
    {
        public RiftLink link;

        public RiftRoom a;

        public Vector3 direction;

        public Room model;

        public int passageHeight;

        public SceneBuild build;

        internal void Create()
        {
            // The name carries both link endpoints so each connector can be told apart.
            GameObject gameObject = new GameObject($"Rift connection {link.A}-{link.B}");
            gameObject.transform.SetParent(build.scene._root.transform, false);
            gameObject.transform.localPosition = new Vector3(a.X * 72, 0f, a.Z * 72);
            // The connector sits at room a's cell and faces along direction, towards the linked
            // room.
            gameObject.transform.localRotation = Quaternion.LookRotation(direction);
            model.Root = gameObject.transform;
            // Bounds centre sits half a cell (36) along the direction, 80 units square and 6
            // taller than the passage, so they reach a little past one 72-unit cell.
            model.Bounds = new Bounds(gameObject.transform.position + direction * 36f + Vector3.up * (passageHeight * 0.5f), new Vector3(80f, passageHeight + 6, 80f));
        }

        internal void Finish()
        {
            FinalizeBatches(model);
            // Connectors are listed only once their batches are final, unlike rooms, which are
            // listed at creation.
            build.scene._connectors.Add(model);
        }
    }

    sealed class ClearanceCheck
    {
        public Room room;

        public SceneBuild build;

        /// <summary>
        /// Probes arrival pads, encounter spots, door openings and, for boss rooms, the arena, in
        /// that order; the first blocked probe throws, so later ones are not run.
        /// </summary>
        internal void Run()
        {
            int num = 0;
            foreach (var (item, item2) in RiftRoomBlueprints.ArrivalPads)
            {
                int num2 = num++;
                Probe("arrival " + num2, new Vector3(item, 0f, item2));
            }

            num = 0;
            foreach (RiftBattlePad enemy in room.Blueprint.Enemies)
            {
                int num2 = num++;
                // Encounter probes use the enemy's height and a radius of at most 0.45, so large
                // bodies still get a 0.45 probe.
                Probe("encounter " + num2, new Vector3(enemy.X, enemy.Height, enemy.Z), Math.Min(0.45f, enemy.MaximumBodyRadius), 2f);
            }

            Vector3[] array = new Vector3[4]
            {
                Vector3.forward,
                Vector3.right,
                Vector3.back,
                Vector3.left
            };
            foreach (Vector3 vector in array)
            {
                RiftSocket riftSocket = RiftRoomCatalogue.Direction((int)vector.x, (int)vector.z);
                if (!room.Blueprint.Openings.HasFlag(riftSocket))
                {
                    continue;
                }

                // local is the direction turned a quarter turn around y, running across the
                // doorway; forward (0,0,1) gives (1,0,0).
                Vector3 local = new Vector3(vector.z, 0f, 0f - vector.x);
                // Probes are 2 units apart and start 1 unit inside the door edge; width 6 gives
                // offsets -2, 0 and 2, width 4 gives -1 and 1.
                for (float offset = (0f - room.Blueprint.DoorWidth) * 0.5f + 1f; offset < room.Blueprint.DoorWidth * 0.5f; offset += 2f)
                {
                    // Door probes sit one unit inside the room's half extent.
                    Probe($"door {riftSocket}", vector * (room.Blueprint.HalfExtent - 1) + local * offset);
                }
            }

            // Rooms with no positive boss radius skip the arena probes.
            if (room.Blueprint.BossClearRadius <= 0f)
            {
                return;
            }

            Probe("arena centre", Vector3.zero, 1f, 6f);
            for (int j = 0; j < 16; j++)
            {
                // 16 spokes π/8 apart (22.5°), probed 2 units inside the clear radius.
                float f = (float)j * Mathf.PI / 8f;
                Probe("arena edge " + j, new Vector3(Mathf.Sin(f), 0f, Mathf.Cos(f)) * (room.Blueprint.BossClearRadius - 2f), 1f, 6f);
            }
        }

        internal void Probe(string probe, Vector3 local, float radius = 0.45f, float height = 2f)
        {
            // Probes start 0.2 above the point, so they clear the floor surface.
            Vector3 position = room.Root.TransformPoint(local + Vector3.up * 0.2f);
            // The capsule's sphere centres are radius above the base and radius below the top, so
            // it covers height units; only static_solid colliders count, triggers are ignored, and
            // only the first hit in the shared buffer is reported.
            if (Physics.OverlapCapsuleNonAlloc(position + Vector3.up * radius, position + Vector3.up * (height - radius), radius, build.scene._clearanceHits, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore) != 0)
            {
                Collider collider = build.scene._clearanceHits[0];
                string text = collider.name;
                Transform transform = collider.transform.parent;
                // Builds the blocker's path up to the room root, stopping once the text reaches
                // 240 characters.
                while (transform != null && transform != room.Root && text.Length < 240)
                {
                    text = transform.name + "/" + text;
                    transform = transform.parent;
                }

                Vector3 vector = room.Root.InverseTransformPoint(collider.bounds.center);
                // Invariant formatting keeps decimal points the same in every culture.
                throw new InvalidOperationException(FormattableString.Invariant($"Rift clearance blocked: {room.Root.name}; probe {probe}; local ({local.x:0.00},{local.y:0.00},{local.z:0.00}); radius {radius:0.00}, height {height:0.00}; blocker {collider.GetType().Name} {text}; local bounds centre ({vector.x:0.00},{vector.y:0.00},{vector.z:0.00}); world bounds size ({collider.bounds.size.x:0.00},{collider.bounds.size.y:0.00},{collider.bounds.size.z:0.00})."));
            }
        }
    }

    sealed class DetailRecipe
    {
        public RiftDressing prop;

        internal Recipe Create()
        {
            return new Recipe
            {
                Kind = RecipeKind.Detail,
                Dressing = prop
            };
        }
    }

    sealed partial class avu : IEnumerable<Action>, IEnumerable, IEnumerator<Action>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Holds the state number: the constructor sets it, Dispose picks its cleanup from it, and
        /// Dispose leaves it at -2.
        /// </summary>
        private int jxi;

        private Action jxj;

        private int jxk;

        public RiftNativeScene jxl;

        private SceneBuild jxm;

        private RoomStep jxn;

        private ConnectorStep jxo;

        private IEnumerator<Action> jxp;

        private Action jxq;

        private IEnumerator<RiftRoom> jxr;

        private IEnumerator<RiftLink> jxs;

        private RiftConnectorLayout jxt;

        private IEnumerator<RiftStoneRoomSurface> jxu;

        private List<Room>.Enumerator jxv;

        [DebuggerHidden]
        public avu(int state)
        {
            jxi = state;
            // Records the thread that created the instance.
            jxk = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// For a state inside nested blocks, the inner cleanup runs before the outer one, since
        /// each call sits in a finally; states with no case run none.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int num = jxi;
            switch (num)
            {
                // States -3 and 1 call jxw only.
                case -3:
                case 1:
                    try
                    {
                    }
                    finally
                    {
                        jxw();
                    }
                    break;
                case -4:
                case 3:
                    try
                    {
                    }
                    finally
                    {
                        jxx();
                    }
                    break;
                case -5:
                case 4:
                    try
                    {
                    }
                    finally
                    {
                        jxy();
                    }
                    break;
                // Every state here ends with jxz; 7 and 8 and 9 (and -7, -8, -9) first call jya,
                // jyb or jyc, while 6 and 10 and -6 call jxz alone.
                case -9:
                case -8:
                case -7:
                case -6:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    try
                    {
                        switch (num)
                        {
                            case -7:
                            case 7:
                                try
                                {
                                    break;
                                }
                                finally
                                {
                                    jya();
                                }
                            case -8:
                            case 8:
                                try
                                {
                                    break;
                                }
                                finally
                                {
                                    jyb();
                                }
                            case -9:
                            case 9:
                                try
                                {
                                    break;
                                }
                                finally
                                {
                                    jyc();
                                }
                        }
                    }
                    finally
                    {
                        jxz();
                    }
                    break;
                // Every state here ends with jyd; 12 and 13 (and -11, -12) first call jye or jyf,
                // and 11, 15 and -10 call jyd alone.
                case -14:
                case -13:
                case -12:
                case -11:
                case -10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    try
                    {
                        switch (num)
                        {
                            case -11:
                            case 12:
                                try
                                {
                                    break;
                                }
                                finally
                                {
                                    jye();
                                }
                            case -12:
                            case 13:
                                try
                                {
                                    break;
                                }
                                finally
                                {
                                    jyf();
                                }
                            case -14:
                            case -13:
                            case 14:
                                try
                                {
                                    // States 14 and -14 call jyh, then jyg, then jyd; -13 skips
                                    // jyh.
                                    if (num != -14 && num != 14)
                                    {
                                        break;
                                    }
                                    try
                                    {
                                        break;
                                    }
                                    finally
                                    {
                                        jyh();
                                    }
                                }
                                finally
                                {
                                    jyg();
                                }
                        }
                    }
                    finally
                    {
                        jyd();
                    }
                    break;
                case -15:
                case 16:
                    try
                    {
                    }
                    finally
                    {
                        jyi();
                    }
                    break;
                case -16:
                case 18:
                    try
                    {
                    }
                    finally
                    {
                        jyj();
                    }
                    break;
            }

            // After cleanup every held step and enumerator is released and the state set to -2.
            jxm = null;
            jxn = null;
            jxo = null;
            jxp = null;
            jxq = null;
            jxr = null;
            jxs = null;
            jxt = null;
            jxu = null;
            jxv = default(List<Room>.Enumerator);
            jxi = -2;
        }
    }
}
