/*
 * Builds and owns one inspection scene for a Rift plan. The constructor picks the room layout: a
 * grid over the whole room catalogue, or the plan's rooms and links. It takes assets either from
 * its own lease or from the shared session cache, then wraps the enumerator returned by Build in a
 * PreparationWork. Each call to Step runs one queued action, such as those yielded by AquaticSteps
 * and ConnectorSteps. Piece gathers native mesh parts into per-room batches of pending matrices,
 * and Support adds invisible box colliders. A lifetime component disposes the scene if its root is
 * destroyed, and outside headless mode Draw is hooked to every camera's pre-cull.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>One inspection instance of the immutable Rift plan.</summary>
internal sealed partial class RiftNativeScene : IDisposable {
	/// <summary>
	/// Set at most once by BindAquaticRun to a 64-character layout identity, and it cannot change
	/// afterwards. AquaticSteps prefers an explicit argument, then this, then the plan's content
	/// hash.
	/// </summary>
	private string _aquaticLayoutIdentity;
	private readonly GameObject _root;
	private readonly NativeScenery _scenery;
	private readonly RiftNativeAssetLease _assets;
	private readonly RiftRoomSessionCache.Lease _session;
	private readonly bool _ownsSources;
	private readonly Core.PreparationWork _work;
	private readonly IReadOnlyList<RiftRoom> _layout;
	private readonly IReadOnlyList<RiftLink> _links;
	/// <summary>
	/// Counters for the Status text and the completion log: finished rooms, batched native pieces,
	/// and Step calls.
	/// </summary>
	private int _finished, _placed, _steps;
	private double _maximumStepMilliseconds;
	private bool _reported;
	internal const int WalkingNeighbourhoodRoomLimit = 5;
	private const int WalkingLampsPerRoom = 4;
	private bool _disposed;
	private bool _nativeRootLost;
	private bool _drawAttached;
	private UnityEngine.Camera _reviewCamera;
	private bool _cutaway;
	private RoomModule _recording;
	private ushort _recordingVariant;
	private QuestForgeBarrier _questForgeBarrier;
	private Transform _questCageHinge;
	private UnityEngine.Collider _questCageDoor;
	private bool _questCageReleased;
	private QuestLandscapeLayout _questLandscape;
	private bool _questFixturesVisible;
	private CancellationTokenSource _screenCancellation;
	private Task<IReadOnlyList<ScreenDescription>> _screenDescription;
	private readonly List<Material> _aquaticMaterials = new();
	private readonly List<Mesh> _aquaticMeshes = new();
	private string _aquaticRun = "";
	/// <summary>
	/// Construction timestamp, used for the elapsed seconds in the one-time completion log.
	/// </summary>
	private readonly long _started = Stopwatch.GetTimestamp();
	private readonly List<Room> _rooms = new();
	/// <summary>
	/// Cache filled by Parts, so each native piece id is extracted from the scenery only once.
	/// </summary>
	private readonly Dictionary<string, (List<NativeScenery.LandscapePart> Parts, Vector3 Height)> _parts = new();
	private readonly UnityEngine.Collider[] _clearanceHits = new UnityEngine.Collider[8];
	private readonly List<Room> _connectors = new();
	private readonly Matrix4x4[] _drawBuffer = new Matrix4x4[1023];
	private readonly Plane[] _planes = new Plane[6];
	private int _litRoom = -1;
	private readonly List<(Renderer Renderer, bool OriginallyEnabled)> _roofState = new();
	private readonly Dictionary<string, Mesh> _naturalMeshes = new(StringComparer.Ordinal);
	private readonly Dictionary<(string, float), NaturalShape> _stoneShapes = new();
	private readonly Dictionary<string, NaturalShape> _questShapes = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Material> _questMaterials = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Texture2D> _questTextures = new(StringComparer.Ordinal);
	private readonly List<QuestSceneryPiece> _questFixtures = new();
	private readonly List<ParticleSystem> _questFixtureFlames = new();
	private readonly List<Room> _screens = new();
	private readonly Dictionary<int, float> _screenTops = new();
	private readonly Dictionary<RiftSocket, StreamDoor> _streamDoors = new();
	private readonly List<Mesh> _terraceMeshes = new();
	private readonly HashSet<int> _walkingRooms = new();
	private readonly HashSet<int> _walkingWanted = new();

	/// <summary>
	/// Yields nothing for a room without aquatic data. Otherwise the first step adds the room logic
	/// and each pool adds three steps. Those three share the captured water and renderer locals, so
	/// they must run in the order yielded.
	/// </summary>
	private IEnumerable<Action> AquaticSteps(Room room, int index, string layoutIdentity = null) {
		if (room.Blueprint.Aquatic == null) yield break;
		yield return () => {
			var logic = room.Root.gameObject.AddComponent<RiftAquaticRoom>();
			logic.Bind(room.Blueprint, layoutIdentity ?? _aquaticLayoutIdentity ?? Plan.ContentHash, index, !IsCatalogue);
			logic.Run = _aquaticRun;
		};
		foreach (var pool in room.Blueprint.Aquatic.Pools) {
			// The pool is copied into a per-iteration local, and the lambdas fill water and
			// renderer for the later steps of the same pool.
			var source = pool; GameObject water = null; MeshRenderer renderer = null;
			yield return () => {
				water = new GameObject("Beyond owned Mire water");
				// The object stays inactive while components are added over several steps, and the
				// last step activates it fully configured.
				water.SetActive(false);
				water.transform.SetParent(room.Root, false);
				water.transform.localPosition = new Vector3(source.X, source.Level, source.Z);
				var layerIndex = LayerMask.NameToLayer("WaterVolume");
				// A missing layer aborts the step with an error rather than placing water on the
				// wrong layer.
				if (layerIndex < 0) throw new InvalidOperationException("Native water-volume layer is unavailable.");
				water.layer = layerIndex;
				var collider = water.AddComponent<BoxCollider>();
				collider.isTrigger = true;
				// For HalfExtent 3 the trigger is 6 × 1.8 × 6. Its centre is 0.9 below the pool
				// level, so the box runs from the surface down to 1.8 below it.
				collider.size = new Vector3(source.HalfExtent * 2, 1.8f, source.HalfExtent * 2);
				collider.center = new Vector3(0, -0.9f, 0);
			};
			yield return () => {
				// Headless mode builds no surface, so renderer stays null and the volume gets no
				// surface renderer.
				if (ServerPresentation.Headless) return;
				var mesh = new Mesh { name = "Beyond bounded Mire water surface" };
				_aquaticMeshes.Add(mesh);
				var h = source.HalfExtent;
				// A flat quad at the pool's level spanning ±HalfExtent, matching the trigger's
				// footprint.
				mesh.vertices = new[] {
					new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h)
				};
				mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
				mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
				mesh.RecalculateNormals();
				mesh.RecalculateBounds(); mesh.RecalculateTangents();
				var visual = new GameObject("Mire water visible below opaque banks");
				visual.transform.SetParent(water.transform, false);
				// The visible surface takes the layer of the native zone prefab's water surface,
				// so cameras treat it like normal water.
				var zone = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
				if (zone == null || zone.m_waterSurface == null)
					throw new InvalidOperationException("Native zone water renderer layer is unavailable.");
				visual.layer = zone.m_waterSurface.gameObject.layer;
				visual.AddComponent<MeshFilter>().sharedMesh = mesh;
				renderer = visual.AddComponent<MeshRenderer>();
			};
			yield return () => {
				if (!ServerPresentation.Headless) {
					// The exact water material must already have been leased, or the step fails.
					var exact = _assets.ResolveMaterial("water_surface") ?? throw new InvalidOperationException("Required exact native water surface was not leased.");
					renderer.sharedMaterial = exact;
					// Reading renderer.material makes a per-renderer copy. It is tracked so
					// DisposeAquatic destroys it, and tinting it leaves the leased shared material
					// untouched.
					var material = renderer.material;
					_aquaticMaterials.Add(material);
					material.name = "Beyond owned still Mire water";
					// Each property is set only if the shader has it.
					if (material.HasProperty("_ColorTop"))
						material.SetColor("_ColorTop", new Color(.12f, .17f, .1f, .65f));
					if (material.HasProperty("_ColorBottomShallow"))
						material.SetColor("_ColorBottomShallow", new Color(.13f, .16f, .08f, .6f));
					if (material.HasProperty("_RefractionScale")) material.SetFloat("_RefractionScale", 0f);
					if (material.HasProperty("_NormalPower")) material.SetFloat("_NormalPower", .2f);
				}
				// Server ownership and depth are independent of material drawing.
				water.AddComponent<BeyondWaterPresentation>();
				// The volume is added in every mode, because ownership and depth do not depend on
				// drawing.
				var volume = water.AddComponent<WaterVolume>();
				volume.m_waterSurface = renderer;
				volume.m_heightmap = null;
				volume.m_forceDepth = .1f;
				volume.m_surfaceOffset = 0;  // the graph is already the actual level
				volume.m_useGlobalWind = false;  // no aesthetic new current
				water.SetActive(true);
			};
		}
	}

	/// <summary>
	/// Returns null for an out-of-range index or for a room that has no aquatic logic.
	/// </summary>
	internal RiftAquaticRoom AquaticRoom(int index) {
		if (index < 0 || index >= _rooms.Count) return null;
		return _rooms[index].Root.GetComponent<RiftAquaticRoom>();
	}

	/// <summary>
	/// The run must be a 32-hex-digit "N" GUID, and the plan hash must be 64 characters. Catalogue
	/// scenes are rejected. Rebinding with the same run is allowed, but a different run throws.
	/// </summary>
	internal void BindAquaticRun(string run, string layoutIdentity = null) {
		if (!Guid.TryParseExact(run, "N", out _) || Plan == null || Plan.ContentHash.Length != 64 || IsCatalogue)
			throw new ArgumentException("Aquatic support requires an exact live Rift run and immutable layout identity.", nameof(run));
		if (_aquaticRun.Length > 0 && _aquaticRun != run)
			throw new InvalidOperationException("An existing aquatic support scene cannot be rebound to another run.");
		if (layoutIdentity != null) {
			if (layoutIdentity.Length != 64 || (_aquaticLayoutIdentity != null && _aquaticLayoutIdentity != layoutIdentity))
				throw new InvalidOperationException("Aquatic support cannot change its frozen room identity.");
			// Every existing room's logic is checked before the identity is stored, so a mismatch
			// throws without changing any state.
			foreach (var obsolete in _rooms) {
				var logic = obsolete.Root.GetComponent<RiftAquaticRoom>();
				if (logic != null && !logic.HasLayout(layoutIdentity)) {
					throw new InvalidOperationException("Existing aquatic support differs from the frozen room identity.");
				}
			}
			_aquaticLayoutIdentity = layoutIdentity;
		}
		_aquaticRun = run;
		// Rooms already built get the run here. Rooms built later receive _aquaticRun in
		// AquaticSteps.
		foreach (var room in _rooms) {
			var logic = room.Root.GetComponent<RiftAquaticRoom>();
			if (logic != null) logic.Run = run;
		}
	}

	/// <summary>
	/// Roots that Unity has already destroyed are skipped. Room logic is closed before the owned
	/// materials and meshes are destroyed.
	/// </summary>
	private void DisposeAquatic() {
		foreach (var room in _rooms) {
			if (room.Root == null) continue;
			var logic = room.Root.GetComponent<RiftAquaticRoom>();
			if (logic != null) logic.Close();
		}
		foreach (var material in _aquaticMaterials) UnityEngine.Object.Destroy(material);
		_aquaticMaterials.Clear();
		foreach (var mesh in _aquaticMeshes) UnityEngine.Object.Destroy(mesh);
		_aquaticMeshes.Clear();
	}

	/// <summary>
	/// Flat passages are handed off entirely to PassageSteps. Other connectors first prepare the
	/// textures and natural surfaces. Roofed ones then add floor paving, a floor collider, inverted
	/// roof paving, a roof collider, and side walls with their colliders.
	/// </summary>
	private IEnumerable<Action> ConnectorSteps(Room model, RiftConnectorLayout layout) {
		if (layout.Style == RiftConnectorStyle.FlatPassage) {
			foreach (var step in PassageSteps(model, layout.Start, layout.End, layout.Height)) yield return step;
			yield break;
		}
		yield return _scenery.PrepareRiftStoneTexture;
		yield return _scenery.PrepareRiftGroundTexture;
		foreach (var surface in layout.Surfaces) {
			foreach (var step in NaturalSourceSteps(model, surface, RiftSnowCover.ConnectorSurfaces(layout, surface)))
				yield return step;
		}
		if (!layout.HasRoof) yield break;
		// The seven tiles at x = -6..6 step 2 are scaled to fill the floor width. For
		// FloorHalfWidth 3.5 the scale is 0.5, giving tiles one unit wide at x = -3..3, 7 units in
		// all.
		var pavingScale = layout.FloorHalfWidth / 7f;
		// Two-unit tiles are centred at odd offsets. For IndoorFloorStart 0 and End 6, z is 1, 3,
		// 5.
		for (var z = layout.IndoorFloorStart + 1; z < layout.IndoorFloorEnd; z += 2)
			for (var x = -6; x <= 6; x += 2) {
				// The for-loop variables are copied because each lambda must capture its own
				// values. Captured directly, every lambda would see the final ones.
				var xx = x; var zz = z;
				yield return () => Piece(model, "MountainKit_int_floor_2x2",
					new Vector3(xx * pavingScale, 0, zz), Quaternion.identity,
					new Vector3(pavingScale, 1, 1), false);
			}
		yield return () => Support(model.Root,
			"Indoor threshold paving support",
			new Vector3(0, -.5f, (layout.IndoorFloorStart + layout.IndoorFloorEnd) / 2f),
			new Vector3(layout.FloorHalfWidth * 2, 1, layout.IndoorFloorEnd - layout.IndoorFloorStart), Quaternion.identity);
		for (var z = layout.RoofStart + 1; z < layout.RoofEnd; z += 2)
			for (var x = -6; x <= 6; x += 2) {
				var xx = x; var zz = z;
				// Roof tiles are flipped about X, raised to the connector height, and marked as
				// ceiling pieces.
				yield return () => Piece(model, "MountainKit_int_floor_2x2",
					new Vector3(xx * pavingScale, layout.Height, zz), Quaternion.Euler(180, 0, 0),
					new Vector3(pavingScale, 1, 1), true);
			}
		yield return () => Support(model.Root,
			"Terminating indoor threshold roof",
			new Vector3(0, layout.Height + .5f, (layout.RoofStart + layout.RoofEnd) / 2f),
			new Vector3(layout.FloorHalfWidth * 2, 1, layout.RoofEnd - layout.RoofStart), Quaternion.identity);
		for (var z = layout.RoofStart + 1; z < layout.RoofEnd; z += 2)
			foreach (var sign in new[] { -1, 1 }) {
				var zz = z; var side = sign;
				// One wall piece per unit of height, at ±(FloorHalfWidth + 0.5), so each wall
				// stands just outside the floor edge.
				for (var y = 0; y < layout.Height; ++y) { var yy = y;
					yield return () => Piece(model, "stone_wall_2x1",
						new Vector3(side * (layout.FloorHalfWidth + .5f), yy + 1, zz),
						Quaternion.Euler(0, 90, 0), Vector3.one, false); }
				yield return () => Support(model.Root,
					"Threshold surviving side masonry",
					new Vector3(side * (layout.FloorHalfWidth + .5f), layout.Height / 2f, zz),
					new Vector3(1, layout.Height, 2), Quaternion.identity);
			}
	}

	/// <summary>
	/// While live, shows the phase, room and piece progress, and any asset, session or error text.
	/// After disposal it tells apart a root destroyed by something else from an ordinary Dispose.
	/// </summary>
	internal string Status =>
		!_disposed ? _work.Phase + "; rooms " + _finished + "/" + _layout.Count +
			"; native pieces " + _placed + "; " + _assets.Status +
			(_session is { Ready: false } ? "; " + _session.Status : "") +
			(_work.Error.Length > 0 ? "; " + _work.Error : "") :
		_nativeRootLost ? Plan.Request.QuestPreview > 0 ? "Unavailable: native quest geometry was destroyed." :
			"Unavailable: native Rift geometry was destroyed." : "Disposed.";

	internal RiftPlan Plan { get; }
	internal bool Ready => !_disposed && _root != null && _work.Phase == Core.PreparationPhase.Ready;
	internal bool Failed => _nativeRootLost || _work.Phase == Core.PreparationPhase.Failed;
	internal Vector3 Origin { get; }
	internal int RoomCount => _rooms.Count;
	internal Bounds RoomBounds(int index) => _rooms[index].Bounds;
	internal string RoomName(int index) => _layout[index].Prefab;
	internal Vector3 RoomCentre(int index) => _rooms[index].Root.position;
	internal int RoomHeight(int index) => _rooms[index].Blueprint.CeilingHeight;
	internal RiftRoomBlueprint RoomBlueprint(int index) => _rooms[index].Blueprint;

	/// <summary>
	/// In catalogue mode room i is placed at column i % 6 - 3 and row i / 6 - 2, so room 7 sits at
	/// (-2, -1), with no links. Catalogue and quest previews own their asset lease. Other plans
	/// borrow assets and scenery from the session cache lease.
	/// </summary>
	internal RiftNativeScene(RiftPlan plan, bool catalogue = false, Vector3? origin = null) {
		Plan = plan; Origin = origin ?? InspectionOrigin;
		_layout = catalogue
			? RiftRoomCatalogue.All.Select((template, index) => new RiftRoom(index, index % 6 - 3,
				index / 6 - 2, template.Prefab, 0, RiftRoomRole.Accepted)).ToArray()
			: plan.Rooms;
		_links = catalogue ? Array.Empty<RiftLink>() : plan.Links;
		IsCatalogue = catalogue;
		_root = new GameObject("Beyond unoccupied Rift inspection " + plan.ContentHash[..12]);
		_root.transform.position = Origin;
		if (catalogue || plan.Request.QuestPreview > 0) {
			_ownsSources = true;
			_assets = plan.Request.QuestPreview > 0
				? new RiftNativeAssetLease(QuestNativeAssets.Ids, null)
				: new RiftNativeAssetLease(null, null);
			_scenery = new NativeScenery(_root.transform, true, _assets.Resolve,
				_assets.ResolveMaterial);
		} else {
			_session = RiftRoomSessionCache.Acquire();
			_assets = _session.Assets;
			_scenery = _session.Scenery;
		}
		// Nothing is built here; the enumerator only advances through Step.
		_work = new Core.PreparationWork(Build().GetEnumerator());
		AttachLifetime();
	}

	private void AttachLifetime() {
		// When the root is destroyed while the scene is live, the scene is marked lost and
		// disposed. The _disposed check makes destruction after disposal a no-op.
		_root.AddComponent<RiftNativeSceneLifetime>().Destroyed = () => {
			if (_disposed) return;
			_nativeRootLost = true;
			Dispose();
		};
		// Headless servers register no draw callback, so DetachDraw then does nothing.
		if (ServerPresentation.Headless) return;
		UnityEngine.Camera.onPreCull += Draw;
		_drawAttached = true;
	}

	private void DetachDraw() {
		if (!_drawAttached) return;
		UnityEngine.Camera.onPreCull -= Draw;
		_drawAttached = false;
	}

	internal bool IsCatalogue { get; }

	/// <summary>
	/// Runs one queued action and records the slowest step. The summary is logged once, on the
	/// first Step that finds the work terminal.
	/// </summary>
	internal void Step() {
		if (_disposed) return;
		var before = Stopwatch.GetTimestamp();
		_work.Step();
		++_steps;
		// Timestamp ticks are converted to milliseconds by scaling by 1000 over the stopwatch
		// frequency.
		_maximumStepMilliseconds = Math.Max(_maximumStepMilliseconds,
			(Stopwatch.GetTimestamp() - before) * 1000d / Stopwatch.Frequency);
		if (_reported || !_work.Terminal) return;
		_reported = true;
		BeyondPlugin.Instance?.LoggerForWorld(FormattableString.Invariant($"{(Plan.Request.QuestPreview > 0 ? "Quest" : "Rift")} geometry {_work.Phase}: rooms {_finished}/{_layout.Count}, native pieces {_placed}, queued steps {_steps}, elapsed {(Stopwatch.GetTimestamp() - _started) / (double)Stopwatch.Frequency:0.000}s, largest step {_maximumStepMilliseconds:0.000}ms, session modules {_session != null}; {_work.Error}{(Plan.Request.QuestPreview > 0 ? "; " + _scenery.QuestModelDiagnostics : "")}"));
	}

	// Extract the native parts and pivot offset once per id.
	private (List<NativeScenery.LandscapePart> Parts, Vector3 Height) Parts(string id) {
		if (_parts.TryGetValue(id, out var parts)) return parts;
		parts = (_scenery.RiftParts(id, out var height), height);
		_parts.Add(id, parts);
		return parts;
	}

	/// <summary>
	/// If RecordPiece consumes the call, nothing is batched and _placed is unchanged. Otherwise
	/// each native part gets a pending matrix in a batch keyed by mesh, material, submesh, ceiling
	/// flag and variant 0.
	/// </summary>
	private void Piece(Room room, string id, Vector3 top, Quaternion rotation, Vector3 scale, bool ceiling = false) {
		if (RecordPiece(id, top, rotation, scale, ceiling)) return;
		var parts = Parts(id);
		// The final translation moves the piece down by its extracted height, so the top argument
		// marks where its top lands. For a height of 1, the pivot ends up 1 unit below top.
		var matrix = room.Root.localToWorldMatrix * Matrix4x4.TRS(top, rotation, scale) * Matrix4x4.Translate(Vector3.down * parts.Height.y);
		foreach (var part in parts.Parts) {
			var key = (part.Mesh, part.Material, part.Submesh, ceiling, (ushort)0);
			if (!room.Batches.TryGetValue(key, out var batch))
				room.Batches.Add(key, batch = new Batch { Part = part, Ceiling = ceiling });
			batch.Pending.Add(matrix * part.Transform);
		}
		++_placed;
	}

	/// <summary>
	/// Adds a collider-only object on the static_solid layer under the parent, unless RecordSupport
	/// consumes the call.
	/// </summary>
	private void Support(Transform parent, string name, Vector3 centre, Vector3 size, Quaternion rotation) {
		if (RecordSupport(name, centre, size, rotation)) return;
		var support = new GameObject(name) { layer = LayerMask.NameToLayer("static_solid") };
		support.transform.SetParent(parent, false);
		support.transform.localPosition = centre;
		support.transform.localRotation = rotation;
		var box = support.AddComponent<BoxCollider>();
		box.size = size;
		// Too small to create a fake wall/ceiling gap, but enough headroom for
		// the physics engine to separate adjacent manifolds instead of treating
		// edge-sharing support faces as two static blockers for each other.
		box.contactOffset = .005f;
	}
}
