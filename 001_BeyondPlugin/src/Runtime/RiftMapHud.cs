using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Holds the map UI objects it creates plus the procedural sprites and textures. After Dispose,
    /// Tick and AfterCamera return at once.
    /// </summary>
    sealed class RiftMapHud : IDisposable
    {
        /// <summary>
        /// Caps how many markers Snapshot copies and sizes the parallel icon, height-label and
        /// marker arrays. The label obstacle arrays get 8 extra slots so up to eight offered hearts
        /// can follow the markers.
        /// </summary>
        internal const int MaximumMarkers = 184;
        /// <summary>
        /// Unity's built-in UI layer index. Each GameObject the map creates is put on it.
        /// </summary>
        const int Layer = 5;
        /// <summary>
        /// Looked up by name through Harmony's AccessTools. UpdateEmpoweredHud reads it to treat
        /// the status-effect list as an obstacle, and the null-conditional read there keeps a
        /// failed lookup harmless.
        /// </summary>
        static readonly System.Reflection.FieldInfo EmpoweredStatusField =
            AccessTools.Field(typeof(Hud), "m_statusEffectListRoot");
        /// <summary>
        /// Read the same way to reach the Hud's root object, under which UpdateEmpoweredHud
        /// searches for a "PT_BuffStrip" child to use as another obstacle.
        /// </summary>
        static readonly System.Reflection.FieldInfo EmpoweredNativeRootField =
            AccessTools.Field(typeof(Hud), "m_rootObject");
        /// <summary>
        /// Per-room state shared by Bind, ApplyPlan, PlaceRoomLabels and Locate: the plan entry,
        /// the badge and callout objects, label placement results and two views of the room's floor
        /// cells.
        /// </summary>
        sealed class Room
        {
            internal RiftRoom Data;
            internal RectTransform Badge;
            internal RectTransform Callout;
            internal Text Label;
            internal Vector2 LabelPosition;
            internal bool LabelPlaced;
            internal bool LabelOutside;
            internal bool LabelVisible;
            internal string Name = "";
            internal string Number = "";
            /// <summary>
            /// Floor cell centres in the room's unrotated blueprint space, two units apart. Locate
            /// snaps points to odd coordinates before testing membership here, and the wall tracing
            /// in Bind looks for neighbours at ±2.
            /// </summary>
            internal readonly HashSet<ValueTuple<int, int>> Cells = new HashSet<ValueTuple<int, int>>();
            /// <summary>
            /// The same cells rotated by the room's QuarterTurns into map orientation, still
            /// relative to the room centre. VisitMapLabels.FitsFloor tests badge footprints against
            /// this set.
            /// </summary>
            internal readonly HashSet<ValueTuple<int, int>> MapCells = new HashSet<ValueTuple<int, int>>();
            /// <summary>
            /// MapCells ordered from the highest row down, left to right within a row.
            /// PlaceRoomLabels samples it for anchors, so labels prefer the top of a room, and
            /// ApplyPlan picks a Bloodmist relief point from it.
            /// </summary>
            internal ValueTuple<int, int>[] LabelCandidates = Array.Empty<ValueTuple<int, int>>();
            /// <summary>
            /// Absolute map positions of the sampled candidates whose floor can hold the badge at
            /// the current scale. Rebuilt only when the overview scale changes.
            /// </summary>
            internal Vector2[] LabelAnchors = Array.Empty<Vector2>();
            /// <summary>
            /// Placeholder until ApplyPlan measures the label. It is then half the badge width plus
            /// 2 units of spacing, and it is used both to clamp the badge inside the viewport and
            /// to keep badges apart.
            /// </summary>
            internal float BadgeHalfWidth = 16;
        }
        /// <summary>
        /// Logger passed in by the owner. Fail and the Empowered label path write their warnings
        /// here.
        /// </summary>
        readonly ManualLogSource _log;
        /// <summary>
        /// Tracks whether the map is open or expanded. Tick feeds it input each frame, and Hide
        /// resets it.
        /// </summary>
        readonly VisitMapDisplay _display = new VisitMapDisplay();
        /// <summary>
        /// Zoom state read by AfterCamera (OverviewMultiplier, CompactSpan) and changed by
        /// VisitMapControls.Zoom each Tick.
        /// </summary>
        readonly VisitMapZoom _zoom = new VisitMapZoom();
        readonly List<Room> _rooms = new List<Room>();
        /// <summary>
        /// Created a few per Tick and reused afterwards. Slot i shows _markers[i], and slots at or
        /// beyond _count are hidden rather than destroyed.
        /// </summary>
        readonly Image[] _icons = new Image[MaximumMarkers];
        /// <summary>
        /// Child text of the icon in the same slot. It shows the up/down height hint, the Next
        /// label or a quest place name.
        /// </summary>
        readonly Text[] _heights = new Text[MaximumMarkers];
        /// <summary>
        /// Copy of the latest Snapshot markers. Only the first _count entries are meaningful.
        /// </summary>
        readonly RiftMapMarker[] _markers = new RiftMapMarker[MaximumMarkers];
        /// <summary>
        /// Draws the teammate dots with the same projection as the markers, keyed by the bound run.
        /// </summary>
        readonly FriendlyMapLayer _friends = new FriendlyMapLayer();
        /// <summary>
        /// Screen-space obstacles for room labels. The first _count entries hold marker positions
        /// and the following entries hold offered hearts, with matching radii in _labelRadii.
        /// </summary>
        readonly Vector2[] _labelObstacles = new Vector2[MaximumMarkers + 8];
        readonly float[] _labelRadii = new float[MaximumMarkers + 8];
        /// <summary>
        /// Textures and sprites created by Sprite, kept so Dispose can destroy them explicitly.
        /// </summary>
        readonly List<Texture2D> _textures = new List<Texture2D>();
        readonly List<Sprite> _sprites = new List<Sprite>();
        /// <summary>
        /// Supplies per-kind shrine sprites. Tick prepares them and AfterCamera reads them, falling
        /// back to the ring sprite when none is ready.
        /// </summary>
        readonly RiftShrineMapIcons _shrineIcons = new RiftShrineMapIcons();
        /// <summary>
        /// Panel root: an Image for the background and a CanvasGroup for opacity. Layout re-parents
        /// it between the HUD front and the overview canvas.
        /// </summary>
        GameObject _root;
        /// <summary>
        /// Separate overlay canvas created on first expansion. It stays alive and is only
        /// deactivated in compact mode.
        /// </summary>
        Canvas _overview;
        /// <summary>
        /// _viewport is the clipping rectangle that holds icons and badges, and _geometry is the
        /// mesh child that AfterCamera pans, scales and rotates.
        /// </summary>
        RectTransform _viewport, _geometry;
        RiftMapGeometry _mesh;
        RiftBloodmistFogGraphic _bloodmistFog;
        RiftBloodmistMapGraphic _bloodmistMesh;
        /// <summary>
        /// Texts created in Ensure. Layout positions them differently for compact and overview.
        /// </summary>
        Text _title, _room, _objective, _legend, _effects, _north;
        Text _modifierPageLabel;
        Button _modifierPrevious, _modifierNext;
        /// <summary>
        /// Index into _modifierPages. PaintModifierPage clamps it after each change.
        /// </summary>
        int _modifierPage;
        readonly List<string> _modifierPages = new List<string>();
        Image _panel;
        /// <summary>
        /// Null when no combat theme applies. It changes the title, the room subtitle and the panel
        /// tint.
        /// </summary>
        RiftDamageTheme? _combatTheme;
        /// <summary>
        /// Encounter ordinal divided by ten for the current theme, or -1 without one. A change
        /// re-renders the title and room text even when the theme stays the same.
        /// </summary>
        long _themeSection = -1;
        CanvasGroup _opacity;
        float _sizeScale;
        Sprite _dot, _ring, _arrow, _diamond, _diamondOutline, _heart, _next, _chest;
        /// <summary>
        /// Run identifier from the last Bind. A different run fully hides the map and clears
        /// Bloodmist, and UpdateEmpoweredHud only shows snapshots bound to this run.
        /// </summary>
        string _boundRun = "";
        /// <summary>
        /// Modifier or quest note text before pagination. _modifierRevision records the L.Revision
        /// it was built under, so Layout rebuilds it when that value moves.
        /// </summary>
        string _modifierText = "";
        int _modifierRevision = -1;
        /// <summary>
        /// -2 is a sentinel apart from -1 (in a passage) and every room index, so the next Snapshot
        /// always rewrites the room text.
        /// </summary>
        int _roomIndex = -2;
        RiftPlan _plan;
        RiftRequest _displayRequest;
        /// <summary>
        /// True when Bind received an explicit display request. Snapshot then stops deriving the
        /// combat theme, and the caller is expected to use SetCombatTheme.
        /// </summary>
        bool _externalCombatTheme;

        /// <summary>
        /// Quads built by Bind or BindQuestMap in map units. ApplyPlan passes them to every
        /// geometry graphic.
        /// </summary>
        List<RiftMapQuad> _pieces;
        /// <summary>
        /// _origin is the world position of the map's (0,0). _player is refreshed from Snapshot and
        /// again from the live player in AfterCamera.
        /// </summary>
        Vector3 _origin, _player;
        /// <summary>
        /// Padded map bounds and their midpoint. The geometry rect is sized to them and the
        /// overview fits them into the view.
        /// </summary>
        Vector2 _minimum, _maximum, _centre;
        /// <summary>
        /// Both start dirty so the first visible frame places labels and orders markers.
        /// </summary>
        bool _labelsDirty = true, _markerOrderDirty = true;
        /// <summary>
        /// -1 never equals a real scale, so the next PlaceRoomLabels rebuilds every room's anchors.
        /// </summary>
        float _labelScale = -1;
        /// <summary>
        /// _viewSize is the viewport size in panel units, set by Layout. _labelFocus is the focus
        /// the labels were last placed for.
        /// </summary>
        Vector2 _viewSize, _labelFocus;
        /// <summary>
        /// _width and _height are the screen size Layout last laid out for. A change re-runs the
        /// layout.
        /// </summary>
        int _count, _width, _height;
        /// <summary>
        /// _heading is the smoothed camera heading used to rotate the compact map. _nextWarning is
        /// the earliest time Fail may log again.
        /// </summary>
        float _heading, _nextWarning;
        bool _expanded, _layoutReady, _disposed;
        /// <summary>
        /// Up to eight offered Bloodmist heart icons and their world positions, filled by
        /// SetBloodmist.
        /// </summary>
        readonly Image[] _heartIcons = new Image[8];
        readonly Vector3[] _heartPositions = new Vector3[8];
        bool _bloodmist;
        int _heartCount;
        /// <summary>
        /// Parent lossy scale at the last compact layout. A change (for example, HUD scaling)
        /// forces a relayout.
        /// </summary>
        Vector3 _parentScale;
        Text _empoweredLabel;
        /// <summary>
        /// Found lazily through the Hud root object and cached once found. _empoweredFindAt
        /// throttles the search while it is missing.
        /// </summary>
        RectTransform _empoweredPovStrip;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused to avoid an allocation per bounds query.
        /// </summary>
        readonly Vector3[] _empoweredCorners = new Vector3[4];
        /// <summary>
        /// Rectangles the Empowered label must avoid, rebuilt on each update. AddEmpoweredObstacle
        /// stops adding at eight.
        /// </summary>
        readonly List<EmpoweredHudRect> _empoweredObstacles =
            new List<EmpoweredHudRect>(8);
        /// <summary>
        /// _empoweredPollAt throttles relayout to every 0.2 s, _empoweredRetryAt delays retries
        /// after an exception, and _empoweredFindAt throttles the buff-strip search.
        /// </summary>
        float _empoweredPollAt, _empoweredRetryAt, _empoweredFindAt;
        /// <summary>
        /// Cache key for the label text: run, snapshot content hash and L.Revision. Any mismatch
        /// rebuilds the text.
        /// </summary>
        string _empoweredRun = "", _empoweredHash = "";
        int _empoweredLanguage = -1;
        /// <summary>
        /// Makes sure a failing Empowered label logs only one warning for the life of this
        /// instance.
        /// </summary>
        bool _empoweredWarned;
        QuestMapLayout _questMap;
        /// <summary>
        /// Quest stage and objective last given to SetQuestObjective. Identical repeats are
        /// ignored.
        /// </summary>
        QuestMapObjectiveStage _questStage;
        string _questObjective = "";
        internal RiftMapHud(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Rebuilds the map for a plan with its world origin. Optional room labels replace the
        /// 1-based numbers, an explicit display request overrides the plan's request for titles and
        /// modifiers, and inactive rooms are drawn dimmed. Old badges are destroyed and every room
        /// is rebuilt on each call. If the UI already exists the plan is applied at once; otherwise
        /// Ensure applies it when it first builds the UI.
        /// </summary>
        internal void Bind(string run, RiftPlan plan, Vector3 origin,
            IReadOnlyDictionary<int, string> roomLabels = null,
            RiftRequest displayRequest = null,
            IReadOnlyCollection<int> inactiveRooms = null)
        {
            // Clears the Empowered label cache and its retry delay so the label is rebuilt for the
            // new binding.
            HideEmpoweredHud(true);
            // A new run resets the display state and Bloodmist. A rebind of the same run only
            // deactivates the root, and Tick turns it back on.
            if (!StringComparer.Ordinal.Equals(_boundRun, run))
            {
                Hide();
                SetBloodmist(false, null);
                _boundRun = run;
            }
            else if (_root != null)
            {
                _root.SetActive(false);
            }

            // Clears any theme left from the previous binding so Title and Snapshot start from the
            // plain Astral Rift look.
            _combatTheme = null;
            _themeSection = -1;
            if (_title != null)
            {
                _title.color = GUIManager.Instance.ValheimOrange;
            }
            // Only an explicit display request hands theme control to the caller. A null request
            // falls back to the plan's own request on the next line.
            _externalCombatTheme = displayRequest != null;
            _plan = plan;
            _displayRequest = displayRequest ?? plan.Request;
            _origin = origin;
            _roomIndex = -2;
            // Copied into a set so the per-link and per-room checks below are hash lookups. Null
            // means no room is dimmed.
            var inactive = inactiveRooms == null ? null : new HashSet<int>(inactiveRooms);
            // Badges and callouts belong to the old Room objects. ApplyPlan creates fresh ones for
            // each new Room whose Label is null, so the old ones are destroyed here.
            foreach (Room obsolete in _rooms)
            {
                if (obsolete.Badge != null)
                {
                    UnityEngine.Object.Destroy(obsolete.Badge.gameObject);
                }
                if (obsolete.Callout != null)
                {
                    UnityEngine.Object.Destroy(obsolete.Callout.gameObject);
                }
            }
            _rooms.Clear();
            _questMap = null;
            // A quest preview replaces the room layout with a landscape. No rooms are built, so
            // Locate returns -1 and no badges appear.
            if (plan.Request.QuestPreview > 0)
            {
                BindQuestMap(plan.Request.QuestPreview);
                return;
            }
            // Preallocated because a large plan can produce thousands of floor and wall quads.
            var pieces = new List<RiftMapQuad>(4096);
            // Bounds start inverted so the first Quad call sets them. Wall segments bypass Quad
            // and never widen them; they lie on cell edges already covered by the floor quads.
            _minimum = new Vector2(float.MaxValue, float.MaxValue);
            _maximum = new Vector2(float.MinValue, float.MinValue);
            // Adds an axis-aligned rectangle with corners in order min, top-left, max,
            // bottom-right, and grows the map bounds to include it.
            void Quad(Vector2 min, Vector2 max, Color color, bool boss = false, bool dimmed = false)
            {
                _minimum = Vector2.Min(_minimum, min);
                _maximum = Vector2.Max(_maximum, max);
                pieces.Add(new RiftMapQuad(min, new Vector2(min.x, max.y), max,
                    new Vector2(max.x, min.y), color, boss, dimmed));
            }
            // Connecting passages first, spanning the gap between the two
            // rooms' reserved extents.
            foreach (RiftLink link in plan.Links)
            {
                // Rooms sit on a 72-unit grid, and each link joins two grid neighbours. Example:
                // source at grid (0,0) with reserved half-extent 20 and target at (1,0) with 24
                // give sourceEdge 20 and targetEdge 48, centre (34,0) and reach (14,6), so the
                // passage spans x 20 to 48 and is 12 units wide.
                RiftRoom source = plan.Rooms[link.A], target = plan.Rooms[link.B];
                Vector2 position = new Vector2(source.X * 72,
                    source.Z * 72);
                Vector2 axis = new Vector2(target.X - source.X, target.Z - source.Z);
                float sourceEdge = RiftRoomCatalogue.ByPrefab[source.Prefab].ReservedHalfExtent;
                float targetEdge = 72 - RiftRoomCatalogue.ByPrefab[target.Prefab].ReservedHalfExtent;
                Vector2 centre = position + axis * ((sourceEdge + targetEdge) * .5f);
                // A vertical link (axis.x of 0) gets a 6-unit half-width in x and its length in y;
                // a horizontal link gets the reverse. For a negative axis the centre moves the
                // other way, while the reach stays positive.
                Vector2 reach = axis.x == 0 ? new Vector2(6, (targetEdge - sourceEdge) * .5f)
                    : new Vector2((targetEdge - sourceEdge) * .5f, 6);
                // A passage is dimmed when either of its rooms is inactive.
                bool dimmed = inactive?.Contains(link.A) == true || inactive?.Contains(link.B) == true;
                Quad(centre - reach, centre + reach,
                    dimmed ? new Color(.14f, .16f, .19f) : new Color(.24f, .27f, .34f),
                    false, dimmed);
            }

            // Per-room distances indexed by room index, used below to drop the boss styling from
            // named rooms.
            int[] distances = RiftObjectiveRules.RoomDistances(plan);
            foreach (RiftRoom data in plan.Rooms)
            {
                // Collects a direction flag for each linked neighbour so the blueprint can open
                // doors on those sides.
                RiftSocket opening = 0;
                foreach (RiftLink link in plan.Links)
                {
                    int other = link.A == data.Index ? link.B : link.B == data.Index ? link.A : -1;
                    if (other >= 0)
                        opening |= RiftRoomCatalogue.Direction(
                            plan.Rooms[other].X - data.X, plan.Rooms[other].Z - data.Z);
                }
                // Openings are rotated back by (4 - QuarterTurns) % 4 because the blueprint is
                // built in the prefab's unrotated frame. A room turned once has its openings
                // turned three more times.
                RiftRoomBlueprint blueprint = RiftRoomBlueprints.Build(
                    data.Prefab, RiftRoomCatalogue.Rotate(opening, (4 - data.QuarterTurns) % 4));
                // A non-blank caller label wins. Otherwise room index 0 shows as "1".
                string number = roomLabels != null && roomLabels.TryGetValue(data.Index, out string label) &&
                    !string.IsNullOrWhiteSpace(label) ? label : (data.Index + 1).ToString(CultureInfo.InvariantCulture);
                var room = new Room { Data = data, Name = DisplayName(data.Prefab), Number = number };
                _rooms.Add(room);
                // Natural rooms are clipped to an outline with door sockets cut in. Without an
                // outline the ?? true below keeps every non-timber tile.
                RiftNaturalOutline outline = blueprint.Natural == null ? null : RiftNaturalOutline.For(
                    blueprint.Template.NaturalIndex,
                    blueprint.Template.Category == RiftRoomCategory.Boss).WithSockets(
                    blueprint.Openings, blueprint.DoorWidth);
                foreach (RiftFloorTile floor in blueprint.Floor)
                {
                    // Timber tiles never count as floor, so they are left out of the map, of
                    // Locate and of the walls.
                    if (!floor.Timber && (outline?.Contains(floor.X, floor.Z) ?? true))
                        room.Cells.Add((floor.X, floor.Z));
                }
                foreach ((int x, int z) cell in room.Cells)
                {
                    // The cells already sit on whole-number coordinates and quarter turns only
                    // swap and negate them, so the int casts are exact.
                    Vector2 mapCell = Rotate(new Vector2(cell.x, cell.z), data.QuarterTurns);
                    room.MapCells.Add(((int)mapCell.x, (int)mapCell.y));
                }
                room.LabelCandidates = room.MapCells
                    .OrderByDescending(p => p.Item2).ThenBy(p => p.Item1).ToArray();
                // Dimmed rooms keep their boss flag but the dimmed colour below replaces the role
                // colour.
                bool dimmed = inactive?.Contains(data.Index) ?? false;
                bool boss = data.Role == RiftRoomRole.Boss;
                Color colour = data.Role == RiftRoomRole.Start ? new Color(.24f, .36f, .39f)
                    : data.Role == RiftRoomRole.Boss ? new Color(.44f, .19f, .71f)
                    : data.Role == RiftRoomRole.Treasure ? new Color(.36f, .29f, .38f)
                    : data.Role == RiftRoomRole.Trader || data.Role == RiftRoomRole.Shrine ? new Color(.32f, .27f, .44f)
                    : new Color(.29f, .32f, .38f);
                // Outside endless runs, a named room close to the start does
                // not get the boss tint or outline.
                if (!plan.IsEndless && data.IsNamed && distances[data.Index] < 3)
                {
                    colour = new Color(.29f, .32f, .38f);
                    boss = false;
                }
                // Applied last so an inactive room is dim regardless of its role or the named-room
                // rule.
                if (dimmed)
                {
                    colour = new Color(.18f, .2f, .24f);
                }

                // Combine adjacent floor cells into larger map quads. This
                // preserves the architectural silhouette while avoiding an
                // unnecessary GameObject per two-unit cell.
                foreach (IGrouping<int, (int x, int z)> row in room.Cells.GroupBy(p => p.Item2))
                {
                    // Sorted x values of one row. Values exactly two apart form one run. Example:
                    // xs 1,3,5,9 give runs 1–5 and 9–9, and the first becomes a quad centred at x
                    // 3 with half-width (5-1)/2+1 = 3, covering x 0 to 6.
                    int[] xs = row.Select(p => p.x).OrderBy(x => x).ToArray();
                    int start = xs[0], previous = xs[0];
                    // Runs one past the end so the final run is emitted without a separate flush
                    // after the loop.
                    for (int i = 1; i <= xs.Length; i++)
                    {
                        if (i < xs.Length && xs[i] == previous + 2)
                        {
                            previous = xs[i];
                            continue;
                        }
                        Vector2 centre = Rotate(new Vector2((start + previous) * .5f, row.Key), data.QuarterTurns) + Centre(data);
                        // After an odd number of quarter turns the row lies along the map's y
                        // axis, so the half extents swap.
                        Vector2 extent = data.QuarterTurns % 2 == 0
                            ? new Vector2((previous - start) * .5f + 1, 1)
                            : new Vector2(1, (previous - start) * .5f + 1);
                        Quad(centre - extent, centre + extent, colour, boss, dimmed);
                        if (i < xs.Length)
                        {
                            start = previous = xs[i];
                        }
                    }
                }
                // Draws one cell edge as a quad 0.36 units thick by pushing both endpoints 0.18 to
                // each side of the edge. Boss rooms get a violet wall colour and dimmed rooms a
                // muted grey.
                void WallSegment(float x1, float z1, float x2, float z2)
                {
                    Vector2 first = Rotate(new Vector2(x1, z1), data.QuarterTurns) + Centre(data);
                    Vector2 second = Rotate(new Vector2(x2, z2), data.QuarterTurns) + Centre(data);
                    Vector2 side = new Vector2(-(second - first).y, (second - first).x).normalized * .18f;
                    Color wall = dimmed ? new Color(.3f, .32f, .37f)
                        : boss ? new Color(.8f, .59f, 1) : new Color(.65f, .65f, .73f);
                    pieces.Add(new RiftMapQuad(first - side, first + side, second + side, second - side,
                        wall, boss, dimmed));
                }
                // An edge gets a wall only where the neighbouring cell two units away is missing,
                // so the walls trace the room's outer and inner silhouette.
                foreach ((int x, int z) cell in room.Cells)
                {
                    if (!room.Cells.Contains((cell.x - 2, cell.z)))
                    {
                        WallSegment(cell.x - 1, cell.z - 1, cell.x - 1, cell.z + 1);
                    }
                    if (!room.Cells.Contains((cell.x + 2, cell.z)))
                    {
                        WallSegment(cell.x + 1, cell.z - 1, cell.x + 1, cell.z + 1);
                    }
                    if (!room.Cells.Contains((cell.x, cell.z - 2)))
                    {
                        WallSegment(cell.x - 1, cell.z - 1, cell.x + 1, cell.z - 1);
                    }
                    if (!room.Cells.Contains((cell.x, cell.z + 2)))
                    {
                        WallSegment(cell.x - 1, cell.z + 1, cell.x + 1, cell.z + 1);
                    }
                }
            }

            // Eight units of padding keep edge walls and markers off the viewport border when the
            // overview fits the bounds.
            const float border = 8;
            _minimum -= Vector2.one * border;
            _maximum += Vector2.one * border;
            _centre = (_minimum + _maximum) * .5f;
            _pieces = pieces;
            // Ensure returns false while the HUD front canvas is missing. The plan then stays
            // stored and Ensure applies it once the UI can be built.
            if (Ensure())
            {
                ApplyPlan();
            }
        }

        /// <summary>
        /// Pushes the stored quads into the UI graphics, builds Bloodmist relief points and missing
        /// room badges, and refreshes the title and modifier text. It needs a plan, quads and the
        /// UI, and returns quietly otherwise, which is why both Bind and Ensure call it.
        /// </summary>
        void ApplyPlan()
        {
            if (_plan == null || _pieces == null || _geometry == null)
            {
                return;
            }
            // The geometry rect matches the padded bounds. AfterCamera positions it by projecting
            // _centre, the same midpoint the graphics are bound around.
            _geometry.sizeDelta = _maximum - _minimum;
            _mesh.Bind(_pieces, _centre);
            // Ensure creates the fog and energy graphics together and Dispose clears them
            // together, so this one check guards both.
            if (_bloodmistMesh != null)
            {
                _bloodmistFog.rectTransform.sizeDelta = _geometry.sizeDelta;
                _bloodmistFog.Bind(_pieces, _centre);
                _bloodmistFog.gameObject.SetActive(_bloodmist);
                _bloodmistMesh.rectTransform.sizeDelta = _geometry.sizeDelta;
                var relief = new List<Vector2>(24);
                // Takes at most 24 relief points. stride is ceil(rooms / 24): with 50 rooms the
                // stride is 3, giving rooms 0, 3, …, 48, which is 17 points.
                int stride = Math.Max(1, (_rooms.Count + 23) / 24);
                for (int i = 0; i < _rooms.Count; i += stride)
                {
                    Room room = _rooms[i];
                    if (room.LabelCandidates.Length == 0)
                    {
                        continue;
                    }
                    var point = room.LabelCandidates[0];
                    int distance = int.MaxValue;
                    // Keeps the candidate cell nearest the room centre by squared distance, so
                    // each relief point lies on the room's own floor near its middle.
                    foreach (var candidate in room.LabelCandidates)
                    {
                        int value = candidate.Item1 * candidate.Item1 + candidate.Item2 * candidate.Item2;
                        if (value < distance)
                        {
                            distance = value;
                            point = candidate;
                        }
                    }
                    relief.Add(Centre(room.Data) + new Vector2(point.Item1, point.Item2));
                }
                _bloodmistMesh.Bind(_pieces, _centre, relief);
                _bloodmistMesh.gameObject.SetActive(_bloodmist);
            }
            // Only rooms without a label get UI here. Bind replaces every Room, so each rebind
            // creates a fresh set of badges.
            foreach (Room room in _rooms)
            {
                if (room.Label == null)
                {
                    // A thin line joining a room to a badge placed outside it. It stays hidden
                    // until PlaceRoomLabels reports the badge as outside.
                    var callout = new GameObject("Room number callout", typeof(RectTransform), typeof(Image));
                    callout.layer = Layer;
                    callout.transform.SetParent(_viewport, false);
                    room.Callout = (RectTransform)callout.transform;
                    room.Callout.anchorMin = room.Callout.anchorMax =
                        room.Callout.pivot = new Vector2(.5f, .5f);
                    Image callLine = callout.GetComponent<Image>();
                    callLine.color = new Color(.8f, .82f, .9f, .42f);
                    callLine.raycastTarget = false;
                    callout.SetActive(false);
                    var badge = new GameObject("Room " + room.Number + " number",
                        typeof(RectTransform), typeof(Image));
                    badge.layer = Layer;
                    badge.transform.SetParent(_viewport, false);
                    room.Badge = (RectTransform)badge.transform;
                    room.Badge.anchorMin = room.Badge.anchorMax =
                        room.Badge.pivot = new Vector2(.5f, .5f);
                    room.Badge.sizeDelta = new Vector2(28, 20);
                    Image plate = badge.GetComponent<Image>();
                    plate.color = new Color(.035f, .04f, .065f, .85f);
                    plate.raycastTarget = false;
                    room.Label = Label(badge.transform, "Number",
                        L.Resolve(room.Number), 14, Color.white);
                    room.Label.alignment = TextAnchor.MiddleCenter;
                    room.Label.fontStyle = FontStyle.Bold;
                    // The badge width follows the rendered number. Example: a preferred width of
                    // 23.4 gives ceil 24 + 10 = 34, so the plate is 34 wide and BadgeHalfWidth is
                    // 19. Short labels keep the 28-unit minimum.
                    float width = Mathf.Max(28, Mathf.Ceil(room.Label.preferredWidth) + 10);
                    room.BadgeHalfWidth = width * .5f + 2;
                    room.Badge.sizeDelta = room.Label.rectTransform.sizeDelta = new Vector2(width, 20);
                }
            }
            // Rebuilds the modifier text for the new plan, returns to page 1 and forces layout,
            // label placement and anchor rebuilding on the next visible frame.
            RiftRequest request = _displayRequest ?? _plan.Request;
            Title();
            _modifierText = L.Resolve(Modifiers(request));
            _modifierRevision = L.Revision;
            _modifierPage = 0;
            _layoutReady = false;
            _labelsDirty = true;
            _labelScale = -1;
        }

        /// <summary>
        /// Builds quads for a quest landscape: filled footprints, thin boundary strokes and a wider
        /// route line. Bounds come from the layout's Bounds tuple, read as min x, max x, min z, max
        /// z and padded by 8 like rift maps. Bloodmist is always turned off for quest maps.
        /// </summary>
        void BindQuestMap(int quest)
        {
            _questMap = QuestMapLayout.For(quest);
            _questStage = QuestMapObjectiveStage.Waiting;
            _questObjective = "";
            QuestMapLayout layout = _questMap;
            var pieces = new List<RiftMapQuad>();
            // Adds a quad along from→to, offset by width on each side, so the drawn stroke is
            // twice as thick as width.
            void Stroke(Vector2 from, Vector2 to, float width, Color color)
            {
                Vector2 normal = (to - from).normalized;
                Vector2 side = new Vector2(-normal.y, normal.x) * width;
                pieces.Add(new RiftMapQuad(from - side, from + side, to + side, to - side,
                    color, false, false));
            }
            static Vector2 Point((float, float) p) => new Vector2(p.Item1, p.Item2);
            foreach (QuestLandscapeFootprint footprint in layout.Landscape.Footprints)
            {
                var v = footprint.Vertices;
                pieces.Add(new RiftMapQuad(Point(v[0]), Point(v[1]), Point(v[2]), Point(v[3]),
                    new Color(.19f, .3f, .28f), false, false));
            }
            foreach (QuestMapLayout.Segment wall in layout.Boundary)
            {
                Stroke(new Vector2(wall.AX, wall.AZ), new Vector2(wall.BX, wall.BZ),
                    .15f, new Color(.48f, .67f, .6f));
            }
            var route = layout.Landscape.Route;
            for (int i = 1; i < route.Count; ++i)
            {
                Stroke(Point(route[i - 1]), Point(route[i]), .25f,
                    new Color(.4f, .76f, .64f));
            }
            _minimum = new Vector2(layout.Bounds.Item1 - 8, layout.Bounds.Item3 - 8);
            _maximum = new Vector2(layout.Bounds.Item2 + 8, layout.Bounds.Item4 + 8);
            _centre = (_minimum + _maximum) * .5f;
            _pieces = pieces;
            SetBloodmist(false, null);
            if (Ensure())
            {
                ApplyPlan();
            }
        }

        internal void SetQuestObjective(QuestMapObjectiveStage stage, string objective)
        {
            // Does nothing outside a quest map or when neither the stage nor the objective
            // changed. Otherwise it rebuilds the notes and forces a layout, which repaginates them
            // in the overview.
            if (_questMap == null || (_questStage == stage && _questObjective == objective))
            {
                return;
            }
            _questStage = stage;
            _questObjective = objective;
            _modifierText = QuestNotes(_questMap.Landscape.Quest);
            _modifierRevision = L.Revision;
            _layoutReady = false;
        }

        /// <summary>
        /// Quest-map legend. Quest 2 lists enemy and jailer markers, other quests describe the
        /// objective and the route, and the final line changes with the expanded state.
        /// </summary>
        string QuestLegend(bool large) => L.Format(
            "{0}\n<color=#59D9FF>● Teammates</color>  <color=#C77AFF>○ Entrance portal</color>\n[{1}]",
            _questMap?.Landscape.Quest == 2
                ? L.Text("<color=#6BE0AD>◇ Objective</color>  <color=#FF3B4C>● Enemy  ◆ Jailer</color>")
                : L.Text("<color=#6BE0AD>◇ Current objective · green line: route</color>"),
            large ? L.Text("Map / Esc: close · North up · Map zoom controls") : L.Text("Map: overview · Map zoom controls"));

        /// <summary>
        /// Quest notes: setting text, the current objective (or a waiting message while it is
        /// empty) and fixed guidance lines. Modifiers also uses it for quest previews.
        /// </summary>
        string QuestNotes(int quest)
        {
            QuestMapLayout layout = QuestMapLayout.For(quest);
            string objective = _questObjective.Length > 0
                ? L.Resolve(_questObjective)
                : L.Text("Waiting for your current mission objectives.");
            return L.Format("THE LAST EMBER\n{0}\n\nCURRENT OBJECTIVE\n{1}",
                L.Text(layout.Setting), objective) + "\n\n" +
                L.Text("Follow the green route. Dark areas lie outside the walking ground.") + "\n\n" +
                L.Text("Finish all three missions for one full potential refill. Repeat the chain for another use.");
        }

        /// <summary>
        /// Turns the Bloodmist overlays on or off and stores the offered heart positions. Hearts
        /// are kept only while Bloodmist is inactive: active gives 0 hearts, and inactive with 10
        /// offers keeps the first 8. A null list counts as no offers.
        /// </summary>
        internal void SetBloodmist(bool active,
            IReadOnlyList<Vector3> offerPositions)
        {
            bool changed = _bloodmist != active;
            int previousHearts = _heartCount;
            _bloodmist = active;
            _heartCount = active
                ? 0
                : Math.Min(offerPositions?.Count ?? 0, _heartPositions.Length);
            bool heartMoved = false;
            for (int i = 0; i < _heartCount; ++i)
            {
                // A heart counts as moved only beyond a squared distance of 0.0001, i.e. 0.01
                // units, so small float changes do not re-place labels.
                heartMoved |= (_heartPositions[i] - offerPositions[i]).sqrMagnitude > .0001f;
                _heartPositions[i] = offerPositions[i];
            }
            if (_bloodmistMesh != null)
            {
                _bloodmistMesh.gameObject.SetActive(active);
            }
            if (_bloodmistFog != null)
            {
                _bloodmistFog.gameObject.SetActive(active);
            }
            if (changed)
            {
                Title();
            }
            // A change of state or heart count alters the legend text, so the layout is rebuilt.
            // Movement alone only re-places room labels.
            if (changed || previousHearts != _heartCount)
            {
                _layoutReady = false;
            }
            if (changed || previousHearts != _heartCount || heartMoved)
            {
                _labelsDirty = true;
            }
        }

        /// <summary>
        /// Sets the title for the three cases: quest maps show the quest number and title, a combat
        /// theme shows tier and theme name in the theme colour, and otherwise the plain Astral Rift
        /// title is shown. The font drops to 20 when theme or Bloodmist text makes it longer.
        /// </summary>
        void Title()
        {
            if (_title == null || _plan == null)
            {
                return;
            }
            if (_questMap != null)
            {
                _title.fontSize = 24;
                _title.text = L.Format("Quest {0} · {1}", _questMap.Landscape.Quest,
                    L.Text(_questMap.Title));
                return;
            }
            _title.fontSize = _bloodmist || _combatTheme.HasValue ? 20 : 24;
            _title.color = _combatTheme.HasValue
                ? RiftThemePresentation.Colour(_combatTheme.Value)
                : GUIManager.Instance.ValheimOrange;
            _title.text = _combatTheme.HasValue
                ? L.Format("RIFT · T{0} · {1}{2}",
                    (_displayRequest ?? _plan.Request).Rank,
                    RiftThemePresentation.Name(_combatTheme.Value).ToUpperInvariant(),
                    _bloodmist ? L.Text("  <color=#FF6578>Bloodmist</color>") : "")
                : L.Format("Astral Rift · Tier {0}{1}",
                    (_displayRequest ?? _plan.Request).Rank,
                    _bloodmist ? L.Text("  <color=#FF6578>Bloodmist</color>") : "");
        }

        /// <summary>
        /// Derives the combat theme for an encounter. A theme applies only with a combat rule, a
        /// non-zero rank, no quest preview and a non-negative ordinal. The section groups ordinals
        /// by tens: ordinal 23 is section 2, shown by Snapshot as encounters 21–30. An unchanged
        /// theme and section return early; otherwise the room text is forced to refresh and the
        /// layout to retint.
        /// </summary>
        internal void SetCombatTheme(RiftRequest request, uint expeditionSeed, long encounterOrdinal)
        {
            RiftDamageTheme? theme = request.CombatRule > 0 && request.Rank > 0
                && request.QuestPreview == 0 && encounterOrdinal >= 0
                ? RiftCombatRules.Theme(expeditionSeed, encounterOrdinal)
                : null;
            long section = theme.HasValue ? encounterOrdinal / 10 : -1;
            if (theme == _combatTheme && section == _themeSection)
            {
                return;
            }
            _combatTheme = theme;
            _themeSection = section;
            _roomIndex = -2;
            _layoutReady = false;
            Title();
        }

        /// <summary>
        /// Takes the latest markers, player position and objective text. At most 184 markers are
        /// copied, and labels and sibling order are marked dirty. On rift maps it also locates the
        /// player's room, updates the theme when this instance owns it, and rewrites the room text
        /// when the room changed.
        /// </summary>
        internal void Snapshot(RiftMapMarker[] markers, int count, Vector3 player, string objective)
        {
            _count = Math.Min(count, _markers.Length);
            Array.Copy(markers, _markers, _count);
            _player = player;
            _labelsDirty = true;
            _markerOrderDirty = true;
            if (_objective != null)
            {
                _objective.text = L.Resolve(objective);
            }
            if (_questMap != null)
            {
                if (_room != null)
                {
                    // Quest maps name the region under the player instead of a room and have no
                    // themes.
                    _room.text = L.Text(_questMap.Region(
                        player.x - _origin.x, player.z - _origin.z));
                }
                return;
            }
            int index = Locate(player - _origin);
            if (!_externalCombatTheme)
            {
                // Endless runs theme by chapter, with the room index clamped to 0–9: chapter 3 in
                // room 12 gives ordinal 39, and in a passage (-1) gives 30. Other runs use the
                // room index with the layout seed, so passages count as room 0.
                SetCombatTheme(_plan.Request,
                    _plan.IsEndless ? _plan.EndlessSeed : _plan.Request.LayoutSeed,
                    _plan.IsEndless
                        ? _plan.EndlessChapter * 10L + Math.Min(9, Math.Max(0, index))
                        : Math.Max(0, index));
            }
            // Runs after the theme update so the subtitle uses the current section. The -2
            // sentinel set by Bind and SetCombatTheme forces this branch.
            if (index != _roomIndex)
            {
                _roomIndex = index;
                if (_room != null)
                {
                    string location = index >= 0
                        ? L.Format("Room {0} · {1}", _rooms[index].Number,
                            L.Text(_rooms[index].Name))
                        : L.Text("Connecting passage");
                    _room.text = _combatTheme.HasValue
                        ? location + "\n" + L.Format("{0} · {1}–{2}",
                            RiftThemePresentation.Name(_combatTheme.Value),
                            _themeSection * 10 + 1, _themeSection * 10 + 10)
                        : location;
                }
            }
        }

        /// <summary>
        /// Per-frame update. It turns input into open, toggle and close requests, hides everything
        /// when the map is not allowed, and otherwise builds the UI if needed, lays it out, updates
        /// the Empowered label and zoom, and creates icons a few at a time. Exceptions go to Fail,
        /// which hides the map.
        /// </summary>
        internal void Tick(bool beyondMenu)
        {
            if (_disposed || _plan == null)
            {
                return;
            }
            try
            {
                bool eligible = !Game.m_noMap && CanShow(beyondMenu);
                // A gamepad map press counts unless both left trigger and left bumper are held. It
                // toggles when the overview is open or the alternate-keys modifier is not held, so
                // that modifier combination is left to other bindings.
                bool singlePress = ZInput.GetButtonDown("JoyMap") &&
                    (!ZInput.GetButton("JoyLTrigger") || !ZInput.GetButton("JoyLBumper"));
                bool toggle = ZInput.GetButtonDown("Map") ||
                    (singlePress && (_display.Expanded || !ZInput.GetButton("JoyAltKeys")));
                bool close = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB");
                _display.Update(eligible, toggle, close, Time.frameCount);
                // Hides the root and the Empowered label but keeps the label's retry delay, since
                // this is a visibility change and not a new binding.
                if (!eligible)
                {
                    if (_root != null)
                    {
                        _root.SetActive(false);
                    }
                    HideEmpoweredHud(false);
                    return;
                }
                if (!Ensure())
                {
                    return;
                }
                // A root coming back from hidden may face a new screen size or parent scale, so
                // the cached layout is discarded.
                if (!_root.activeSelf)
                {
                    _layoutReady = false;
                }
                _root.SetActive(true);
                if (_display.Expanded)
                {
                    _root.transform.SetAsLastSibling();
                }
                Layout(_display.Expanded);
                UpdateEmpoweredHud();
                VisitMapControls.Zoom(_zoom, _display.Expanded);

                // The loop stops at the first shrine for which Prepare returns true, so at most
                // one such preparation happens per tick.
                for (int i = 0; i < _count; ++i)
                {
                    if (_markers[i].Mark == RiftMapMark.Shrine &&
                        _shrineIcons.Prepare(_markers[i].ShrineKind))
                    {
                        break;
                    }
                }

                // Allocate visible map icons progressively. The cap bounds a
                // tick's additional GameObject work.
                int createdThisTick = 0;
                // Creates at most four marker or heart icons per tick, shared across both loops:
                // 20 markers need five ticks. AfterCamera skips slots that are still null.
                for (int i = 0; i < _count && createdThisTick < 4; ++i)
                {
                    if (_icons[i] == null)
                    {
                        _icons[i] = Icon("Rift map marker", _dot, 12);
                        _heights[i] = Label(_icons[i].transform, "Height", "", 12, Color.white);
                        _heights[i].alignment = TextAnchor.MiddleCenter;
                        _heights[i].rectTransform.sizeDelta = new Vector2(16, 16);
                        _heights[i].rectTransform.anchoredPosition = new Vector2(0, 11);
                        ++createdThisTick;
                        _markerOrderDirty = true;
                    }
                }
                for (int i = 0; i < _heartCount && createdThisTick < 4; ++i)
                {
                    if (_heartIcons[i] == null)
                    {
                        _heartIcons[i] = Icon("Offered Bloodmist Heart", _heart, 17);
                        ++createdThisTick;
                        _markerOrderDirty = true;
                    }
                }
                // Unscaled time keeps the Bloodmist animation running while the game's time scale
                // is changed.
                _bloodmistFog?.Animate(Time.unscaledTime);
                _bloodmistMesh?.Animate(Time.unscaledTime);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Runs after the camera has moved, using its forward vector. It computes scale, rotation
        /// and focus, then positions the geometry, marker icons, hearts, room badges, north marker
        /// and teammate dots with one projection. The compact map turns with the camera, while the
        /// overview stays north-up and fits the whole layout.
        /// </summary>
        internal void AfterCamera(Vector3 forward)
        {
            if (_disposed || !Visible || _plan == null)
            {
                return;
            }
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                _player = player.transform.position;
                // The heading is smoothed by VisitMapProjection against its previous value.
                _heading = VisitMapProjection.CameraHeading(forward.x, forward.z, _heading);

                Vector2 point = new Vector2(_player.x - _origin.x, _player.z - _origin.z);
                bool large = _display.Expanded;
                // The overview fits the padded bounds inside the view less a 36-unit margin, then
                // applies the zoom multiplier. Example: a 600×400 view and 300×150 bounds give
                // min(564/300, 364/150) = 1.88 at multiplier 1. The compact map shows CompactSpan
                // map units across its width.
                float scale = large
                    ? Mathf.Min((_viewSize.x - 36) / (_maximum.x - _minimum.x),
                        (_viewSize.y - 36) / (_maximum.y - _minimum.y)) * _zoom.OverviewMultiplier
                    : _viewSize.x / _zoom.CompactSpan;
                float angle = large ? 0 : _heading;
                Vector2 focus = large ? _centre : point;
                // When zoomed, OverviewFocus picks a focus for the visible span that depends on
                // the bounds and the player position.
                if (large)
                {
                    (float x, float z) visible = VisitMapZoom.OverviewFocus(
                        _minimum.x, _minimum.y, _maximum.x, _maximum.y, point.x, point.y,
                        (_viewSize.x - 36) / scale, (_viewSize.y - 36) / scale);
                    focus = new Vector2(visible.x, visible.z);
                }
                // Map point to viewport position: subtract the focus, rotate by angle, multiply by
                // scale.
                Vector2 Project(Vector2 worldPoint)
                {
                    worldPoint -= focus;
                    float radians = angle * Mathf.Deg2Rad;
                    return new Vector2(Mathf.Cos(radians) * worldPoint.x - Mathf.Sin(radians) * worldPoint.y,
                        Mathf.Sin(radians) * worldPoint.x + Mathf.Cos(radians) * worldPoint.y) * scale;
                }

                // The geometry mesh is built around _centre, so projecting _centre and giving the
                // rect the same scale and rotation lines the mesh up with the projected markers.
                _geometry.anchoredPosition = Project(_centre);
                _geometry.localScale = Vector3.one * scale;
                _geometry.localEulerAngles = new Vector3(0, 0, angle);

                for (int i = 0; i < _icons.Length; ++i)
                {
                    Image icon = _icons[i];
                    if (icon == null)
                    {
                        continue;
                    }
                    bool active = i < _count;
                    icon.gameObject.SetActive(active);
                    if (!active)
                    {
                        continue;
                    }
                    RiftMapMarker marker = _markers[i];
                    // The local player's own marker uses the live position read this frame rather
                    // than the snapshot copy.
                    Vector3 world = marker.Mark == RiftMapMark.You ? _player : marker.Position;
                    icon.rectTransform.anchoredPosition = Project(new Vector2(
                        world.x - _origin.x, world.z - _origin.z));
                    icon.sprite = marker.Mark == RiftMapMark.You ? _arrow
                        : marker.Mark == RiftMapMark.Next ? _next
                        : marker.Mark == RiftMapMark.BossCandidate || marker.Mark == RiftMapMark.QuestPlace ? _diamondOutline
                        : marker.Mark == RiftMapMark.Bloodmist ? _heart
                        : marker.Mark == RiftMapMark.Shrine ? _shrineIcons.Get(marker.ShrineKind) ?? _ring
                        : marker.Mark == RiftMapMark.SupplyChest || marker.Mark == RiftMapMark.OpenedSupplyChest ? _chest
                        : marker.Mark == RiftMapMark.QuestJailer ? _diamond
                        : marker.Mark == RiftMapMark.Boss || marker.Mark == RiftMapMark.Elite ? (marker.Area ? _diamondOutline : _diamond)
                        : marker.Mark == RiftMapMark.Escape || marker.Mark == RiftMapMark.Trader ? _ring : _dot;
                    icon.color = marker.Mark == RiftMapMark.You ? Color.white
                        : marker.Mark == RiftMapMark.Player ? new Color(.35f, .85f, 1)
                        : marker.Mark == RiftMapMark.Boss || marker.Mark == RiftMapMark.QuestEnemy || marker.Mark == RiftMapMark.QuestJailer ? new Color(1, .23f, .3f)
                        : marker.Mark == RiftMapMark.Shrine ? Color.white
                        : marker.Mark == RiftMapMark.SupplyChest ? new Color(.96f, .89f, 1)
                        : marker.Mark == RiftMapMark.OpenedSupplyChest ? new Color(.58f, .4f, .72f, .85f)
                        : marker.Mark == RiftMapMark.QuestPlace ? new Color(.42f, .88f, .68f)
                        : marker.Mark == RiftMapMark.BossCandidate ? new Color(.76f, .62f, 1)
                        : marker.Mark == RiftMapMark.Next ? new Color(.3f, 1, .72f)
                        : marker.Mark == RiftMapMark.Bloodmist ? new Color(1, .3f, .42f)
                        : marker.Mark == RiftMapMark.Elite ? new Color(1, .68f, .26f)
                        : marker.Mark == RiftMapMark.Escape ? new Color(.78f, .47f, 1) : new Color(1, .84f, .42f);
                    // The player arrow turns by the map angle minus the player's yaw, and the Next
                    // arrow by the map angle minus the marker heading, so both point the right way
                    // on a rotating compact map.
                    icon.rectTransform.localEulerAngles = new Vector3(0, 0,
                        marker.Mark == RiftMapMark.You ? angle - player.transform.eulerAngles.y
                            : marker.Mark == RiftMapMark.Next ? angle - marker.Heading : 0);
                    float size = marker.Mark == RiftMapMark.Shrine ? (large ? 22 : 20)
                        : marker.Mark == RiftMapMark.Next ? 22
                        : marker.Mark == RiftMapMark.QuestJailer ? 20
                        : marker.Mark == RiftMapMark.QuestEnemy ? 10
                        : marker.Mark == RiftMapMark.You ? 16
                        : marker.Mark == RiftMapMark.QuestPlace ? 16
                        : marker.Mark == RiftMapMark.SupplyChest || marker.Mark == RiftMapMark.OpenedSupplyChest
                        ? (large ? 20 : 18)
                        : marker.Mark == RiftMapMark.Escape || marker.Mark == RiftMapMark.Trader || marker.Mark == RiftMapMark.Bloodmist
                        ? 18 : 12;
                    icon.rectTransform.sizeDelta = new Vector2(size, size);
                    // Quest places show their label only in the overview;
                    // other markers show a height hint.
                    bool questMarker = _questMap != null && (marker.Mark == RiftMapMark.Escape ||
                        marker.Mark == RiftMapMark.QuestPlace);
                    // Quest places show their name only in the overview. Other markers show "^"
                    // when more than 2 units above the player and "v" when more than 2 below: a
                    // marker at y 10 with the player at 7 shows "^".
                    _heights[i].text = marker.Mark == RiftMapMark.Shrine ? "" : questMarker ? (large ? L.Resolve(marker.Label) : "")
                        : marker.Mark == RiftMapMark.Next ? L.Resolve(marker.Label)
                        : world.y - _player.y > 2 ? "^" : world.y - _player.y < -2 ? "v" : "";
                    _heights[i].rectTransform.sizeDelta = new Vector2(questMarker ? 190 : marker.Mark == RiftMapMark.Next ? 96 : 16, 18);
                    _heights[i].rectTransform.anchoredPosition = new Vector2(0, marker.Mark == RiftMapMark.Next ? 18 : 11);
                    _heights[i].fontStyle = marker.Mark == RiftMapMark.Next ? FontStyle.Bold : FontStyle.Normal;
                    _heights[i].color = marker.Mark == RiftMapMark.Next ? new Color(.3f, 1, .72f) : Color.white;
                    // Counter-rotates the label so text stays upright when its icon is turned.
                    _heights[i].rectTransform.localEulerAngles = -icon.rectTransform.localEulerAngles;
                }
                for (int i = 0; i < _heartIcons.Length; ++i)
                {
                    Image icon = _heartIcons[i];
                    if (icon == null)
                    {
                        continue;
                    }
                    bool active = i < _heartCount;
                    icon.gameObject.SetActive(active);
                    if (!active)
                    {
                        continue;
                    }
                    Vector3 world = _heartPositions[i] - _origin;
                    icon.rectTransform.anchoredPosition = Project(new Vector2(world.x, world.z));
                    // Alpha pulses between 0.72 and 1.0 once every π seconds.
                    icon.color = new Color(1, .3f, .42f, .86f + .14f * Mathf.Sin(Time.unscaledTime * 2));
                    icon.rectTransform.localEulerAngles = Vector3.zero;
                }
                // Later UI siblings draw on top. Raise markers by priority so
                // players stay above chests, elites and bosses.
                if (_markerOrderDirty)
                {
                    // Each pass moves the icons of one priority to the end, so later passes draw
                    // on top: chests first, then elites, bosses, objective markers, teammates, and
                    // the player's own marker in the default bucket last. Creating icons sets the
                    // flag again, since new objects start at the end.
                    for (int priority = -1; priority <= 4; ++priority)
                    {
                        for (int i = 0; i < _count; ++i)
                        {
                            RiftMapMark markerKind = _markers[i].Mark;
                            int currentPriority =
                                markerKind == RiftMapMark.SupplyChest ||
                                    markerKind == RiftMapMark.OpenedSupplyChest ? -1
                                : markerKind == RiftMapMark.Elite ||
                                    markerKind == RiftMapMark.BossCandidate ||
                                    markerKind == RiftMapMark.QuestEnemy ? 0
                                : markerKind == RiftMapMark.Boss ||
                                    markerKind == RiftMapMark.QuestJailer ? 1
                                : markerKind == RiftMapMark.Escape ||
                                    markerKind == RiftMapMark.Trader ||
                                    markerKind == RiftMapMark.Bloodmist ||
                                    markerKind == RiftMapMark.Next ||
                                    markerKind == RiftMapMark.Shrine ? 2
                                : markerKind == RiftMapMark.Player ? 3 : 4;
                            if (currentPriority == priority && _icons[i] != null)
                            {
                                _icons[i].transform.SetAsLastSibling();
                            }
                        }
                        // Offered hearts share the priority of the other
                        // objective markers.
                        if (priority == 2)
                        {
                            for (int i = 0; i < _heartCount; ++i)
                            {
                                _heartIcons[i]?.transform.SetAsLastSibling();
                            }
                        }
                    }
                    _markerOrderDirty = false;
                }
                if (large)
                {
                    // Labels are placed only in the overview, and only when markers changed or the
                    // scale or focus moved.
                    if (_labelsDirty || _labelScale != scale || _labelFocus != focus)
                    {
                        PlaceRoomLabels(scale, focus);
                    }
                }
                foreach (Room room in _rooms)
                {
                    if (room.Badge != null)
                    {
                        // Badges show only in the overview for rooms whose centre is near the
                        // view. The callout shows only when the badge sits outside the room.
                        bool show = large && room.LabelVisible;
                        room.Badge.gameObject.SetActive(show);
                        room.Callout.gameObject.SetActive(show && room.LabelOutside);
                        if (show)
                        {
                            room.Badge.anchoredPosition = room.LabelPosition;
                        }
                    }
                }
                // In the overview N sits at the top centre. On the compact map it rides a circle
                // of radius (width/2 − 12) in the direction of map north: at angle 90 it lands at
                // the left edge.
                _north.rectTransform.anchoredPosition = large
                    ? new Vector2(0, _viewSize.y * .5f - 16)
                    : new Vector2(-Mathf.Sin(angle * Mathf.Deg2Rad), Mathf.Cos(angle * Mathf.Deg2Rad)) * (_viewSize.x * .5f - 12);
                // Teammate dots use the same focus, angle and scale as the markers. The player's
                // height is passed along with them.
                _friends.Draw(_boundRun, _viewport, _dot, _ring, _origin,
                    VisitMapProjection.Follow(focus.x, focus.y, angle, scale, 1), _player.y);
                // The friend layer adds objects after the markers, so the player's own marker and
                // then the N label are raised above them again.
                for (int i = 0; i < _count; ++i)
                {
                    if (_markers[i].Mark == RiftMapMark.You)
                    {
                        _icons[i]?.transform.SetAsLastSibling();
                    }
                }
                _north.transform.SetAsLastSibling();
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Chooses a position for each room badge in the overview. Anchors on the room's floor come
        /// first. If none is clear, the nearest clear point of a grid over the viewport is used and
        /// joined to the room by a callout line. Markers, hearts and badges placed earlier in the
        /// same pass are obstacles, so earlier rooms in the list win contested spots.
        /// </summary>
        void PlaceRoomLabels(float scale, Vector2 focus)
        {
            // No rotation is needed because the overview is always drawn with angle 0.
            Vector2 Project(Vector2 hp) => (hp - focus) * scale;
            int obstacleCount = 0;
            // A point is clear when the badge stays 2 units inside the view horizontally and 14
            // units inside vertically, overlaps no marker circle, and is at least the combined
            // half-widths apart in x or 24 units apart in y from every badge already placed.
            bool Clear(Vector2 point, float halfWidth)
            {
                if (Mathf.Abs(point.x) > _viewSize.x * .5f - halfWidth - 2
                    || Mathf.Abs(point.y) > _viewSize.y * .5f - 14)
                {
                    return false;
                }
                for (int id = 0; id < obstacleCount; ++id)
                {
                    if (VisitMapLabels.OverlapsMarker(point.x, point.y,
                        halfWidth, 12, _labelObstacles[id].x, _labelObstacles[id].y, _labelRadii[id]))
                    {
                        return false;
                    }
                }
                foreach (Room other in _rooms)
                {
                    if (other.LabelPlaced
                        && Mathf.Abs(point.x - other.LabelPosition.x) < halfWidth + other.BadgeHalfWidth
                        && Mathf.Abs(point.y - other.LabelPosition.y) < 24)
                    {
                        return false;
                    }
                }
                return true;
            }

            // At most about 64 cells per room are tested as anchors. The stride is ceil(count /
            // 64): a room of 200 cells uses stride 4 and tests 50 cells.
            const int candidateBudget = 64;
            const int viewportSearch = 16;
            // Anchors depend only on scale, because the badge's size in map units is its screen
            // size divided by scale.
            if (_labelScale != scale)
            {
                foreach (Room room in _rooms)
                {
                    var candidates = new List<Vector2>();
                    int count = room.LabelCandidates.Length;
                    int stride = Math.Max(1, (count + candidateBudget - 1) / candidateBudget);
                    for (int i = 0; i < count; i += stride)
                    {
                        var cell = room.LabelCandidates[i];
                        if (VisitMapLabels.FitsFloor(room.MapCells,
                            cell.Item1, cell.Item2, room.BadgeHalfWidth / scale, 12 / scale))
                        {
                            candidates.Add(Centre(room.Data) + new Vector2(cell.Item1, cell.Item2));
                        }
                    }
                    room.LabelAnchors = candidates.ToArray();
                }
            }

            // Reserve the projected markers and hearts before choosing room
            // label positions.
            for (int i = 0; i < _count; ++i)
            {
                RiftMapMarker marker = _markers[i];
                Vector3 world = marker.Mark == RiftMapMark.You ? _player : marker.Position;
                _labelObstacles[i] = Project(new Vector2(world.x - _origin.x, world.z - _origin.z));
                _labelRadii[i] = marker.Mark == RiftMapMark.Next ? 48
                    : marker.Mark == RiftMapMark.Shrine ? 13
                    : marker.Mark == RiftMapMark.Escape || marker.Mark == RiftMapMark.Trader || marker.Mark == RiftMapMark.SupplyChest || marker.Mark == RiftMapMark.OpenedSupplyChest ? 13
                    : marker.Mark == RiftMapMark.You ? 12 : 10;
                if (marker.Mark != RiftMapMark.Shrine && Mathf.Abs(world.y - _player.y) > 2)
                {
                    _labelRadii[i] = 22;
                }
            }
            obstacleCount = _count;
            for (int i = 0; i < _heartCount; ++i)
            {
                Vector3 world = _heartPositions[i] - _origin;
                _labelObstacles[obstacleCount] = Project(new Vector2(world.x, world.z));
                _labelRadii[obstacleCount++] = 14;
            }

            // Cleared first so Clear only sees badges placed during this pass.
            foreach (Room room in _rooms)
            {
                room.LabelPlaced = false;
            }
            foreach (Room room in _rooms)
            {
                Vector2 worldPosition = Centre(room.Data);
                bool placed = false;
                Vector2 point = Project(worldPosition);
                // A room is treated as visible while its projected centre is within its reserved
                // half-extent, in screen units, of the view edges. Rooms partly on screen still
                // get a label.
                float margin = RiftRoomCatalogue.ByPrefab[room.Data.Prefab].ReservedHalfExtent * scale;
                room.LabelVisible = Mathf.Abs(point.x) <= _viewSize.x * .5f + margin
                    && Mathf.Abs(point.y) <= _viewSize.y * .5f + margin;
                if (room.LabelVisible)
                {
                    // First try the room's own floor cells.
                    foreach (Vector2 offset in room.LabelAnchors)
                    {
                        Vector2 candidate = Project(offset);
                        if (Clear(candidate, room.BadgeHalfWidth))
                        {
                            room.LabelPosition = candidate;
                            placed = true;
                            break;
                        }
                    }
                    if (!placed)
                    {
                        // Otherwise search a small grid over the viewport for
                        // the clear point nearest the room.
                        Vector2 projectedCentre = Project(worldPosition);
                        float bestDistance = float.PositiveInfinity;
                        Vector2 bestPoint = projectedCentre;
                        float xMinimum = -_viewSize.x * .5f + room.BadgeHalfWidth + 2;
                        float xMaximum = _viewSize.x * .5f - room.BadgeHalfWidth - 2;
                        float yMinimum = -_viewSize.y * .5f + 14;
                        float yMaximum = _viewSize.y * .5f - 14;
                        // The grid is at most 16 by 16. Example: a 600×400 view and half-width 19
                        // give x from −279 to 279, so floor(558/38)+1 = 15 columns, and y from
                        // −186 to 186, so floor(372/24)+1 = 16 rows, searched from the top row
                        // down.
                        int columns = Mathf.Clamp(Mathf.FloorToInt((xMaximum - xMinimum) / (room.BadgeHalfWidth * 2)) + 1, 1, viewportSearch);
                        int rows = Mathf.Clamp(Mathf.FloorToInt((yMaximum - yMinimum) / 24) + 1, 1, viewportSearch);
                        for (int row = 0; row < rows; ++row)
                        {
                            for (int column = 0; column < columns; ++column)
                            {
                                float x = columns == 1 ? 0 : Mathf.Lerp(xMinimum, xMaximum, column / (float)(columns - 1));
                                float y = rows == 1 ? 0 : Mathf.Lerp(yMaximum, yMinimum, row / (float)(rows - 1));
                                Vector2 candidate = new Vector2(x, y);
                                float distance = (candidate - projectedCentre).sqrMagnitude;
                                if (distance >= bestDistance || !Clear(candidate, room.BadgeHalfWidth))
                                {
                                    continue;
                                }
                                bestDistance = distance;
                                bestPoint = candidate;
                            }
                        }
                        // When no grid point is clear, the badge falls back to the projected room
                        // centre and is still treated as outside.
                        room.LabelPosition = bestPoint;
                    }
                    room.LabelOutside = !placed;
                    if (!placed && room.Callout != null)
                    {
                        // The callout is a 1-unit-high bar centred between room and badge,
                        // stretched to their distance and turned toward it. Example: room at (0,0)
                        // and badge at (30,40) give length 50, centre (15,20) and angle
                        // atan2(−40,−30) ≈ −126.9°.
                        Vector2 roomPoint = Project(worldPosition);
                        Vector2 outside = roomPoint - room.LabelPosition;
                        room.Callout.anchoredPosition = (roomPoint + room.LabelPosition) * .5f;
                        room.Callout.sizeDelta = new Vector2(outside.magnitude, 1);
                        room.Callout.localEulerAngles = new Vector3(0, 0,
                            Mathf.Atan2(outside.y, outside.x) * Mathf.Rad2Deg);
                    }
                    room.LabelPlaced = true;
                }
            }
            _labelsDirty = false; _labelScale = scale; _labelFocus = focus;
        }

        /// <summary>
        /// Returns the index of the first room whose floor contains the point, or -1, as in
        /// passages. The point is moved into the room's frame, turned back by the inverse rotation
        /// and snapped to the odd cell grid. Example: local (3.4, −0.6) snaps to cell (3, −1).
        /// </summary>
        int Locate(Vector3 p)
        {
            foreach (Room room in _rooms)
            {
                Vector2 relative = new Vector2(p.x, p.z) - Centre(room.Data);
                Vector2 local = Rotate(relative, (4 - room.Data.QuarterTurns) % 4);
                if (room.Cells.Contains((Mathf.FloorToInt(local.x / 2) * 2 + 1, Mathf.FloorToInt(local.y / 2) * 2 + 1)))
                {
                    return room.Data.Index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sizes and positions the panel for compact or overview mode and returns early when
        /// nothing that affects layout changed. The overview moves the panel onto its own canvas
        /// with a side column for modifiers. The compact map anchors it to the HUD's top-right
        /// corner, scaled by VisitMapCompactSize. Each run stores the cache keys and marks labels
        /// dirty.
        /// </summary>
        void Layout(bool large)
        {
            RectTransform panelRect = (RectTransform)_root.transform;
            // A change in L.Revision rebuilds the modifier text and title and returns to page 1.
            if (_modifierRevision != L.Revision && _plan != null)
            {
                _modifierText = L.Resolve(Modifiers(_displayRequest ?? _plan.Request));
                _modifierRevision = L.Revision;
                _modifierPage = 0;
                _layoutReady = false;
                Title();
            }
            float requestedSize = VisitMapControls.SizeScale;
            // The overview is opaque and takes clicks for its page buttons. The compact map uses
            // the configured opacity and lets clicks pass through.
            _opacity.alpha = large ? 1 : VisitMapControls.Opacity;
            _opacity.interactable = large;
            _opacity.blocksRaycasts = large;
            // Cache check: the mode and screen size must match. For the compact map the parent
            // scale and size setting must also match, since only the compact panel depends on
            // them.
            if (_layoutReady && _expanded == large && _width == Screen.width &&
                _height == Screen.height && (large || (_parentScale == panelRect.parent.lossyScale &&
                    _sizeScale == requestedSize)))
            {
                return;
            }
            Vector2 panelSize;
            Color panelColour;
            VisitMapOverviewSize overview;
            if (large)
            {
                if (_overview == null)
                {
                    var overviewObject = new GameObject("Beyond Rift map overview",
                        typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                    overviewObject.layer = Layer;
                    _overview = overviewObject.GetComponent<Canvas>();
                    _overview.renderMode = RenderMode.ScreenSpaceOverlay;
                    // A screen-space overlay with a high sort order, so the overview draws over
                    // canvases with lower order.
                    _overview.sortingOrder = 2001;
                }
                overview = new VisitMapOverviewSize(Screen.width, Screen.height);
                _overview.scaleFactor = overview.CanvasScale;
                _overview.gameObject.SetActive(true);
                panelRect.SetParent(_overview.transform, false);
                panelRect.localScale = Vector3.one;
                panelRect.anchorMin = panelRect.anchorMax = panelRect.pivot = new Vector2(.5f, .5f);
                panelRect.anchoredPosition = Vector2.zero;
                panelSize = new Vector2(overview.Width, overview.Height);
                // 340 units are kept for the modifier column and 180 for header and footer, with a
                // minimum map width of 260. The viewport moves 150 left to clear the column.
                _viewSize = new Vector2(Mathf.Max(260f, panelSize.x - 340f), panelSize.y - 180f);
                _viewport.anchoredPosition = new Vector2(-150f, -5f);
            }
            else
            {
                panelRect.SetParent(GUIManager.CustomGUIFront.transform, false);
                if (_overview != null)
                {
                    _overview.gameObject.SetActive(false);
                }
                panelRect.anchorMin = panelRect.anchorMax = panelRect.pivot = Vector2.one;
                panelRect.anchoredPosition = new Vector2(-24, -36);
                VisitMapCompactSize compact = new VisitMapCompactSize(Screen.width, Screen.height,
                    Mathf.Abs(panelRect.parent.lossyScale.x), Mathf.Abs(panelRect.parent.lossyScale.y),
                    396f, 200f, requestedSize);
                panelRect.localScale = Vector3.one * compact.Scale;
                panelSize = new Vector2(compact.Width, compact.Height);
                _viewSize = new Vector2(compact.Map, compact.Map);
                _viewport.anchoredPosition = new Vector2(0, 52);
            }
            panelRect.sizeDelta = panelSize;
            _viewport.sizeDelta = _viewSize;
            // Theme colours tint the panel by 12%, and Bloodmist then shifts it 25% toward dark
            // red.
            panelColour = _combatTheme.HasValue
                ? Color.Lerp(new Color(.025f, .029f, .045f),
                    RiftThemePresentation.Colour(_combatTheme.Value), .12f)
                : new Color(.035f, .04f, .065f);
            if (_bloodmist)
            {
                panelColour = Color.Lerp(panelColour, new Color(.18f, .015f, .045f), .25f);
            }
            panelColour.a = large ? 1 : .96f;
            _panel.color = panelColour;
            Place(_title.rectTransform, new Vector2(.5f, 1), new Vector2(0, -21), new Vector2(panelSize.x - 24, 30), new Vector2(.5f, .5f));
            // In the overview the room status sits at the header's left edge.
            Place(_room.rectTransform, large ? new Vector2(0, 1) : new Vector2(.5f, 0),
                large ? new Vector2(22, -48) : new Vector2(0, 125),
                new Vector2(large ? _viewSize.x : 304, 46),
                large ? new Vector2(0, 1) : new Vector2(.5f, .5f));
            _room.alignment = large ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter;
            Place(_objective.rectTransform, new Vector2(.5f, 0), new Vector2(large ? -150 : 0, large ? 56 : 77), new Vector2(large ? _viewSize.x : 300, 48), new Vector2(.5f, .5f));
            Place(_legend.rectTransform, new Vector2(.5f, 0), new Vector2(large ? -150 : 0, large ? 21 : 28), new Vector2(large ? _viewSize.x : 304, 46), new Vector2(.5f, .5f));
            _legend.text = _questMap != null ? QuestLegend(large) : L.Format(
                "<color=#C29EFF>◇ Arena</color> <color=#FF3B4C>◆ Boss</color> <color=#FFAD42>◆ Elite</color> <color=#4DFFB8>» Next</color> <color=#F5E3FF>▣ Supplies</color>\n<color=#59D9FF>● Teammates</color> <color=#C71424>○ Downed</color> <color=#C77AFF>○ Escape</color> <color=#FFD66B>○ Trader</color>{0}\n[{1}]",
                _bloodmist ? L.Text("  <color=#FF6578>⌁ Bloodmist active</color>")
                    : _heartCount > 0 ? L.Text("  <color=#FF6578>♥ Bloodmist Heart</color>") : "", large
                ? L.Text("Map / Esc: close · North up · Map zoom controls")
                : L.Text("Map: overview · Map zoom controls"));
            _effects.gameObject.SetActive(large);
            Place(_effects.rectTransform, new Vector2(1, 1), new Vector2(-22, -75), new Vector2(276, panelSize.y - 152), new Vector2(1, 1));
            // Quest maps show notes without the pager.
            _modifierPrevious.gameObject.SetActive(large && _questMap == null);
            _modifierNext.gameObject.SetActive(large && _questMap == null);
            _modifierPageLabel.gameObject.SetActive(large && _questMap == null);
            Place(_modifierPrevious.transform as RectTransform, new Vector2(1, 0),
                new Vector2(-258, 44), new Vector2(80, 32), new Vector2(.5f, .5f));
            Place(_modifierPageLabel.rectTransform, new Vector2(1, 0),
                new Vector2(-160, 44), new Vector2(100, 32), new Vector2(.5f, .5f));
            Place(_modifierNext.transform as RectTransform, new Vector2(1, 0),
                new Vector2(-62, 44), new Vector2(80, 32), new Vector2(.5f, .5f));
            // Pagination needs the overview's effect rect, and the text is only visible there.
            if (large)
            {
                PaginateModifiers();
            }
            _expanded = large;
            _width = Screen.width;
            _height = Screen.height;
            _parentScale = ((RectTransform)_root.transform).parent.lossyScale;
            _sizeScale = requestedSize;
            _layoutReady = true;
            _labelsDirty = true;
        }

        /// <summary>
        /// Splits _modifierText into pages that fit the effects rect height, measured with the
        /// text's own generator. Lines are added until one overflows. A line that alone is too tall
        /// is cut at the longest fitting prefix, moved back to a grapheme start and then to the
        /// last whitespace. Bold tags are removed because this text has rich text turned off.
        /// </summary>
        void PaginateModifiers()
        {
            if (_effects == null)
            {
                return;
            }
            var text = _effects;
            Rect viewport = text.rectTransform.rect;
            TextGenerationSettings settings = text.GetGenerationSettings(new Vector2(viewport.width, 0));
            // The local function captures settings itself, so the wrap settings assigned on the
            // next two lines apply to every measurement.
            float Height(string value) => text.cachedTextGeneratorForLayout.GetPreferredHeight(value, settings) / text.pixelsPerUnit;
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            settings.verticalOverflow = VerticalWrapMode.Overflow;

            _modifierPages.Clear();
            string current = "";
            foreach (string line in _modifierText.Replace("<b>", "").Replace("</b>", "").Split('\n'))
            {
                string candidate = current.Length == 0 ? line : current + "\n" + line;
                if (Height(candidate) <= viewport.height - 2)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                {
                    _modifierPages.Add(current);
                    current = "";
                }
                string remainder = line;
                while (remainder.Length > 0 && Height(remainder) > viewport.height - 2)
                {
                    // Binary search for the longest fitting prefix. Rounding the midpoint up keeps
                    // the loop moving when low and high are one apart. In a 100-character line
                    // that fits up to 57 characters, low ends at 57.
                    int low = 0, high = remainder.Length;
                    while (low < high)
                    {
                        int middle = low + ((high - low + 1) / 2);
                        if (Height(remainder.Substring(0, middle)) <= viewport.height - 2)
                        {
                            low = middle;
                        }
                        else
                        {
                            high = middle - 1;
                        }
                    }
                    int length = low;
                    if (length < remainder.Length)
                    {
                        // Never split a surrogate pair or a decomposed
                        // grapheme cluster across a forced wrap boundary.
                        int grapheme = 0;
                        // Takes the last grapheme start at or before the cut, so a cut at 57
                        // inside a two-unit character moves back to its first unit.
                        foreach (int start in StringInfo.ParseCombiningCharacters(remainder))
                        {
                            if (start > length)
                            {
                                break;
                            }
                            grapheme = start;
                        }
                        length = grapheme;
                    }
                    // If not even one grapheme fits, the pages are replaced by a single message
                    // asking for a larger window.
                    if (length == 0)
                    {
                        _modifierPages.Clear();
                        _modifierPages.Add(L.Text("Increase the window size to read the frozen modifiers."));
                        PaintModifierPage();
                        return;
                    }
                    // Example: a cut at 57 with a space at index 52 moves back to 53, so the page
                    // ends with that word. A run with no whitespace is split at the grapheme
                    // boundary.
                    int breakIndex = length;
                    while (breakIndex > 0 && !char.IsWhiteSpace(remainder[breakIndex - 1]))
                    {
                        --breakIndex;
                    }
                    if (breakIndex > 0)
                    {
                        length = breakIndex;
                    }
                    _modifierPages.Add(remainder.Substring(0, length).TrimEnd());
                    remainder = remainder.Substring(length).TrimStart();
                }
                // The rest of the line starts the next page and may share it with the following
                // lines.
                current = remainder;
            }
            if (current.Length > 0)
            {
                _modifierPages.Add(current);
            }
            // An empty text still produces one empty page, so the pager reads "Page 1/1".
            if (_modifierPages.Count == 0)
            {
                _modifierPages.Add("");
            }
            PaintModifierPage();
        }

        /// <summary>
        /// Clamps the page index, shows that page, updates the counter and button states, and
        /// relabels the buttons so they follow the current L.Text result. Example: with 3 pages,
        /// index 5 becomes 2 and shows "Page 3/3".
        /// </summary>
        void PaintModifierPage()
        {
            if (_effects == null || _modifierPrevious == null || _modifierNext == null ||
                _modifierPageLabel == null)
            {
                return;
            }
            _modifierPage = Math.Max(0, Math.Min(_modifierPage, _modifierPages.Count - 1));
            _effects.text = _modifierPages.Count > 0 ? _modifierPages[_modifierPage] : "";
            _modifierPageLabel.text = L.Format("Page {0}/{1}", _modifierPage + 1, Math.Max(1, _modifierPages.Count));
            _modifierPrevious.interactable = _modifierPage > 0;
            _modifierNext.interactable = _modifierPage + 1 < _modifierPages.Count;
            Text previousLabel = _modifierPrevious.GetComponentInChildren<Text>();
            if (previousLabel != null)
            {
                previousLabel.text = L.Text("Previous");
            }
            Text nextLabel = _modifierNext.GetComponentInChildren<Text>();
            if (nextLabel != null)
            {
                nextLabel.text = L.Text("Next");
            }
        }

        /// <summary>
        /// Creates a page button that adds delta (−1 or +1) to the page index and repaints.
        /// Existing listeners are removed first so each click moves exactly one page. Layout
        /// positions it later.
        /// </summary>
        Button ModifierButton(string name, string text, int delta)
        {
            Button button = GUIManager.Instance.CreateButton(
                    text, _root.transform, new Vector2(1, 0), new Vector2(.5f, .5f),
                    Vector2.zero, 80, 32).GetComponent<Button>();
            button.name = name;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                _modifierPage += delta;
                PaintModifierPage();
            });
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = 14;
                label.raycastTarget = false;
            }
            return button;
        }

        /// <summary>
        /// Builds the UI once the HUD front canvas exists and returns whether it exists. The root
        /// holds the background and opacity group. Under it, a clipping viewport holds the geometry
        /// mesh, and the fog and energy graphics sit under the mesh so they share its pan, zoom and
        /// rotation. The last step applies any plan Bind stored before the UI existed.
        /// </summary>
        bool Ensure()
        {
            if (_root != null)
            {
                return true;
            }
            if (GUIManager.CustomGUIFront == null)
            {
                return false;
            }
            _root = new GameObject("Beyond Rift minimap", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _root.layer = Layer;
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            _opacity = _root.GetComponent<CanvasGroup>();
            _opacity.interactable = false; _opacity.blocksRaycasts = false;
            _panel = _root.GetComponent<Image>();
            _panel.raycastTarget = false;
            // RectMask2D clips the mesh, icons, badges and N label to the viewport rectangle.
            var clip = new GameObject("Rift map viewport", typeof(RectTransform), typeof(RectMask2D));
            clip.layer = Layer;
            clip.transform.SetParent(_root.transform, false);
            _viewport = (RectTransform)clip.transform;
            _viewport.anchorMin = _viewport.anchorMax = _viewport.pivot = new Vector2(.5f, .5f);
            var geometry = new GameObject("Cached canonical room silhouettes", typeof(RectTransform), typeof(RiftMapGeometry));
            geometry.layer = Layer;
            geometry.transform.SetParent(clip.transform, false);
            _geometry = (RectTransform)geometry.transform;
            _geometry.anchorMin = _geometry.anchorMax = _geometry.pivot = new Vector2(.5f, .5f);
            _mesh = geometry.GetComponent<RiftMapGeometry>();
            _mesh.raycastTarget = false;
            var fog = new GameObject("Owned drifting Bloodmist fog",
                typeof(RectTransform), typeof(RiftBloodmistFogGraphic));
            fog.layer = Layer;
            fog.transform.SetParent(geometry.transform, false);
            var fogRect = (RectTransform)fog.transform;
            fogRect.anchorMin = fogRect.anchorMax = fogRect.pivot = new Vector2(.5f, .5f);
            _bloodmistFog = fog.GetComponent<RiftBloodmistFogGraphic>();
            _bloodmistFog.raycastTarget = false;
            fog.SetActive(_bloodmist);
            var bloodmist = new GameObject("Owned Bloodmist energy boundary and runes",
                typeof(RectTransform), typeof(RiftBloodmistMapGraphic));
            bloodmist.layer = Layer;
            bloodmist.transform.SetParent(geometry.transform, false);
            var bloodmistRect = (RectTransform)bloodmist.transform;
            bloodmistRect.anchorMin = bloodmistRect.anchorMax =
                bloodmistRect.pivot = new Vector2(.5f, .5f);
            _bloodmistMesh = bloodmist.GetComponent<RiftBloodmistMapGraphic>();
            _bloodmistMesh.raycastTarget = false;
            bloodmist.SetActive(_bloodmist);
            _title = Label(_root.transform, "Title", L.Text("Astral Rift"), 24, GUIManager.Instance.ValheimOrange);
            _title.font = GUIManager.Instance.NorseBold;
            _title.alignment = TextAnchor.MiddleCenter;
            _room = Label(_root.transform, "Current room", "", 15, new Color(.9f, .9f, .96f));
            _objective = Label(_root.transform, "Objective", "", 15, Color.white);
            _objective.alignment = TextAnchor.MiddleCenter;
            _legend = Label(_root.transform, "Map legend", "", 12, new Color(.7f, .72f, .8f));
            _legend.alignment = TextAnchor.MiddleCenter;
            _effects = Label(_root.transform, "Frozen Atlas modifiers", "", 15, new Color(.8f, .81f, .86f));
            _effects.alignment = TextAnchor.UpperLeft;
            // Plain text, matching pagination, which measures text with the bold tags removed.
            _effects.supportRichText = false;
            _modifierPrevious = ModifierButton(
                "Previous frozen modifier page", L.Text("Previous"), -1);
            _modifierNext = ModifierButton(
                "Next frozen modifier page", L.Text("Next"), 1);
            _modifierPageLabel = Label(_root.transform,
                "Frozen modifier page", "", 14, new Color(.8f, .81f, .86f));
            _modifierPageLabel.alignment = TextAnchor.MiddleCenter;
            _north = Label(clip.transform, "North", L.Text("N"), 14, Color.white);
            _north.alignment = TextAnchor.MiddleCenter;
            _north.rectTransform.sizeDelta = new Vector2(24, 20);
            // The index picks a shape in Sprite: 0 dot, 1 ring, 2 arrow, 3 diamond, 4 diamond
            // outline, 5 heart, 6 double chevron, 7 chest.
            _dot = Sprite(0); _ring = Sprite(1); _arrow = Sprite(2);
            _diamond = Sprite(3); _diamondOutline = Sprite(4); _heart = Sprite(5);
            _next = Sprite(6); _chest = Sprite(7);
            _layoutReady = false;
            ApplyPlan();
            return true;
        }

        /// <summary>
        /// Creates a text through Jotunn's GUIManager with the Averia Serif font, passing the text
        /// through L.Resolve. Raycasts are off so labels never block the overview's buttons, and
        /// rich text is on for the colour tags in the titles and legends.
        /// </summary>
        Text Label(Transform parent, string name, string text, int size, Color color)
        {
            GameObject g = GUIManager.Instance.CreateText(L.Resolve(text), parent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                GUIManager.Instance.AveriaSerif, size, color, false, Color.black, 300, 32, false);
            g.name = name;
            Text label = g.GetComponent<Text>();
            label.raycastTarget = false;
            label.supportRichText = true;
            return label;
        }

        /// <summary>
        /// Icons sit in the viewport with centred anchors and pivot, so anchoredPosition equals the
        /// projected offset from the viewport centre.
        /// </summary>
        Image Icon(string name, Sprite sprite, float size)
        {
            var icon = new GameObject(name, typeof(RectTransform), typeof(Image)){ layer = Layer };
            icon.transform.SetParent(_viewport, false);
            Image image = icon.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = image.rectTransform.pivot = new Vector2(.5f, .5f);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            return image;
        }

        /// <summary>
        /// Draws a white 32×32 mask for a symbol; Image.color tints it later. Pixel centres are
        /// offset by 15.5 so every shape is symmetric around the texture centre. Shape 5 uses the
        /// implicit heart curve (x²+y²−1)³ − x²y³ &lt; 0. Shape 2 narrows toward +y, so the arrow
        /// points up.
        /// </summary>
        Sprite Sprite(int shape)
        {
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; ++y)
            {
                for (int x = 0; x < 32; ++x)
                {
                    float centredX = x - 15.5f, centredY = y - 15.5f;
                    float distance = Mathf.Sqrt(centredX * centredX + centredY * centredY);
                    float diamond = Mathf.Abs(centredX) + Mathf.Abs(centredY);
                    float heartX = centredX / 13, heartY = (centredY + 1) / 13;
                    float heartBody = heartX * heartX + heartY * heartY - 1;
                    bool solid = shape switch
                    {
                        2 => centredY >= -12 && centredY <= 13 && Mathf.Abs(centredX) < (13 - centredY) * .42f,
                        3 or 4 => diamond < 14 && (shape != 4 || diamond >= 10),
                        5 => heartBody * heartBody * heartBody - heartX * heartX * heartY * heartY * heartY < 0,
                        6 => Mathf.Abs(centredX) < 11 && centredY > -14 &&
                            (Mathf.Abs(centredY - 5 + Mathf.Abs(centredX) * 1.1f) < 2 ||
                            Mathf.Abs(centredY + 5 + Mathf.Abs(centredX) * 1.1f) < 2),
                        // Side walls, lid and base bands, a middle band and a
                        // clasp make a chest readable at marker scale.
                        7 => Mathf.Abs(centredX) <= 13 && centredY >= -10 && centredY <= 9 &&
                            (Mathf.Abs(centredX) >= 10 || centredY <= -7 || centredY >= 6 ||
                            Mathf.Abs(centredY - 1) <= 1.5f || (Mathf.Abs(centredX) <= 2 &&
                            centredY >= -4 && centredY <= 3)),
                        _ => distance <= 14 && (shape != 1 || distance >= 10),
                    };
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(solid ? 255 : 0));
                }
            }
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "Beyond original Rift map symbol", filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            // The second argument frees the CPU copy of the pixels once uploaded. The texture is
            // tracked so Dispose can destroy it.
            texture.Apply(false, true);
            _textures.Add(texture);
            Sprite result = UnityEngine.Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 32);
            _sprites.Add(result);
            return result;
        }

        static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2 pivot)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Quarter turns in the map plane: one turn maps (1,0) to (0,−1). Values other than 0, 1
        /// and 2 take the three-turn branch. Rotating by t and then by (4 − t) % 4 restores the
        /// point, which Locate relies on.
        /// </summary>
        static Vector2 Rotate(Vector2 p, int turns) => turns switch
        {
            0 => p,
            1 => new Vector2(p.y, -p.x),
            2 => -p,
            _ => new Vector2(-p.y, p.x),
        };

        /// <summary>
        /// Room centre on the 72-unit grid: X 2 and Z −1 give (144, −72).
        /// </summary>
        static Vector2 Centre(RiftRoom room) => new Vector2(room.X * 72, room.Z * 72);

        /// <summary>
        /// Removes the 17-character prefix and puts a space before each capital that follows a
        /// non-capital: "CrystalHall" becomes "Crystal Hall", while "BigHALL" becomes "Big HALL".
        /// </summary>
        static string DisplayName(string prefab)
        {
            string name = prefab.StartsWith("Beyond_Rift_Room_", StringComparison.Ordinal) ? prefab.Substring(17) : prefab;
            var builder = new StringBuilder();
            for (int i = 0; i < name.Length; ++i)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(name[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds the frozen modifier text. Quest previews get quest notes, and tier 0 stops after
        /// the header. Otherwise it lists Empowered effects, difficulty and rewards, using the
        /// combat-rule wording when a rule is set.
        /// </summary>
        string Modifiers(RiftRequest request)
        {
            if (request.QuestPreview > 0)
            {
                return QuestNotes(request.QuestPreview);
            }
            AtlasEffects effects = request.Atlas.Effects;
            var value = new StringBuilder(L.Format(
                "<b>Frozen Rift modifiers</b>\n\nTier {0} · Atlas {1}/120\n", request.Rank, request.Atlas.Spent));
            if (request.Rank == 0)
            {
                return value.Append(L.Text("Atlas effects and Bloodmist do not apply to T0 Rifts.")).ToString();
            }
            if (request.Empowered != null)
            {
                value.Append("\n").Append(Integration.EmpoweredTabletText.FrozenEffects(request.Empowered))
                    .Append("\n\n");
            }
            value.Append(L.Format("Affix focus: {0}", L.Text(request.Atlas.Focus.ToString())))
                .Append(L.Text("\n\n<b>Difficulty</b>\n"));
            if (request.CombatRule > 0)
            {
                value.Append(L.Format("Resistance penetration: {0}%", request.Rank * 5)).Append("\n");
                value.Append(L.Text("Theme damage: +30%")).Append("\n");
            }
            value.Append(request.CombatRule > 0 ? AtlasWording.Summary(request.Atlas, true, request.CombatRule)
                : AtlasWording.Summary(effects, true)).Append("\n\n")
                .Append(AtlasWording.ChallengeNotes);
            value.Append(L.Text("\n\n<b>Rewards</b>\n"));
            value.Append(request.CombatRule > 0 ? AtlasWording.Summary(request.Atlas, false, request.CombatRule)
                : AtlasWording.Summary(effects, false)).Append("\n\n");
            string extraRewards = AtlasWording.ExtraRewards(request.Atlas);
            if (extraRewards.Length > 0)
            {
                value.Append(extraRewards).Append("\n\n");
            }
            // The extra chance counts 10000 per full level. Example: 25050 gives two more
            // guaranteed levels, and the remaining 5050 shows as a 50.5% chance for one more.
            int guaranteedLevels = effects[AtlasStat.UpgradeBonusChance];
            int extraLevelChance = effects[AtlasStat.ExtraUpgradeBonusChance];
            if (guaranteedLevels > 0 || extraLevelChance > 0)
            {
                value.Append(L.Format("Total guaranteed upgrade levels on new eligible equipment: <b>+{0}</b>",
                    guaranteedLevels + (long)(extraLevelChance / 10000)));
                int extraChance = extraLevelChance % 10000;
                if (extraChance > 0)
                {
                    value.Append(L.Format("; <b>{0}%</b> chance for one more",
                        (extraChance / 100d).ToString("0.##", CultureInfo.InvariantCulture)));
                }
                value.Append("\n\n");
            }
            return value.Append(AtlasWording.RewardNotes).ToString();
        }

        /// <summary>
        /// The map may show only for a living local player who is not teleporting or in a cutscene,
        /// while the HUD is visible, no Beyond menu is open, and no listed game window, popup,
        /// radial menu, virtual keyboard or focused text field (legacy or TextMeshPro) is active.
        /// </summary>
        internal static bool CanShow(bool beyondMenu)
        {
            Player player = Player.m_localPlayer;
            GameObject current = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            return player != null && !player.IsDead() && !player.IsTeleporting()
                && !Hud.IsUserHidden() && Hud.instance != null
                && Hud.instance.IsVisible() && !beyondMenu && !Menu.IsActive()
                && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
                && !TextInput.IsVisible() && !global::Console.IsVisible()
                && Chat.instance?.HasFocus() != true
                && TextViewer.instance?.IsVisible() != true
                && !UnifiedPopup.IsVisible() && !PassiveTree.UI.TreeWindow.IsOpen
                && !Hud.instance.m_buildUi.SearchFieldFocused
                && !Hud.InRadial() && !Hud.IsPieceSelectionVisible()
                && !PlayerCustomizaton.IsBarberGuiVisible() && !player.InCutscene()
                && !ZInput.VirtualKeyboardOpen
                && current?.GetComponent<InputField>()?.isFocused != true
                && current?.GetComponent<TMPro.TMP_InputField>()?.isFocused != true;
        }

        internal bool Visible => _root != null && _root.activeInHierarchy;
        /// <summary>
        /// Only the compact map is returned, so other HUD code gets no rectangle while the overview
        /// or nothing is shown.
        /// </summary>
        internal RectTransform CompactHudRoot =>
            Visible && !_display.Expanded ? _root.transform as RectTransform : null;
        internal string ThemeLabel =>
            _combatTheme.HasValue ? RiftThemePresentation.Name(_combatTheme.Value).ToUpperInvariant() : "";
        internal RiftDamageTheme? CombatTheme => _combatTheme;
        internal Color ThemeColour => _combatTheme.HasValue
            ? RiftThemePresentation.Colour(_combatTheme.Value) : GUIManager.Instance.ValheimOrange;
        internal bool Expanded => _display.Expanded;
        /// <summary>
        /// Asks the display state, by frame number, whether the map is taking input this frame.
        /// </summary>
        internal bool InputActive => _display.CapturesInput(Time.frameCount);

        /// <summary>
        /// Resets the open state so a hidden map does not come back expanded, and hides the root,
        /// the overview canvas and the Empowered label. Objects are kept for reuse.
        /// </summary>
        internal void Hide()
        {
            _display.Reset();
            HideEmpoweredHud(true);
            if (_root != null)
            {
                _root.SetActive(false);
            }
            if (_overview != null)
            {
                _overview.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Always hides the map but logs at most once every ten seconds, so a per-frame error
        /// cannot flood the log.
        /// </summary>
        internal void Fail(Exception error)
        {
            Hide();
            if (Time.unscaledTime < _nextWarning)
            {
                return;
            }
            _nextWarning = Time.unscaledTime + 10;
            _log.LogWarning("Beyond optional Rift map unavailable; travel/recovery unchanged: " + error.Message);
        }

        /// <summary>
        /// Repeat calls do nothing. It destroys the root (with badges and icons under it), the
        /// overview canvas, the sprites and textures and the Empowered label, and drops plan state
        /// so Tick and AfterCamera have nothing to draw.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Hide();
            DisposeEmpoweredHud();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
            if (_overview != null)
            {
                UnityEngine.Object.Destroy(_overview.gameObject);
                _overview = null;
            }
            foreach (Sprite sprite in _sprites)
            {
                UnityEngine.Object.Destroy(sprite);
            }
            _sprites.Clear();
            foreach (Texture2D texture in _textures)
            {
                UnityEngine.Object.Destroy(texture);
            }
            _textures.Clear();
            _shrineIcons.Dispose();
            _rooms.Clear();
            _plan = null;
            _displayRequest = null;
            _pieces = null;
            _bloodmistFog = null;
            _bloodmistMesh = null;
            _heartCount = 0;
            _bloodmist = false;
        }

        /// <summary>
        /// Shows the bound run's Empowered modifiers in a HUD label while only the compact map is
        /// visible. The label goes in a free region beside the map that avoids known HUD strips, at
        /// font size 16 down to 14. A missing or foreign snapshot clears the cache. The text
        /// rebuilds only when run, content hash or L.Revision change, and the layout polls every
        /// 0.2 s.
        /// </summary>
        void UpdateEmpoweredHud()
        {
            EmpoweredRiftSnapshot snapshot = _displayRequest?.Empowered;
            if (snapshot == null || snapshot.Binding.Run != _boundRun)
            {
                HideEmpoweredHud(true);
                return;
            }
            // Hidden without clearing the retry delay, so a recent failure still waits its 2
            // seconds.
            if (_display.Expanded || !Visible || ProphecyView.IsOpen)
            {
                HideEmpoweredHud(false);
                return;
            }
            RectTransform hudRoot = GUIManager.CustomGUIFront?.transform as
                RectTransform;
            if (hudRoot == null || !hudRoot.gameObject.activeInHierarchy || _root == null)
            {
                HideEmpoweredHud(false);
                return;
            }
            if (Time.unscaledTime < _empoweredRetryAt)
            {
                return;
            }
            bool snapshotChanged = _empoweredRun != _boundRun ||
                _empoweredHash != snapshot.ContentHash || _empoweredLanguage != L.Revision;
            if (!snapshotChanged && Time.unscaledTime < _empoweredPollAt)
            {
                return;
            }
            _empoweredPollAt = Time.unscaledTime + .2f;
            try
            {
                if (_empoweredLabel == null)
                {
                    // Created under the HUD front root and anchored to its top-left corner,
                    // matching the top-left, y-down rectangles EmpoweredBounds produces.
                    _empoweredLabel = GUIManager.Instance.CreateText("", hudRoot,
                        Vector2.up, Vector2.up, Vector2.zero, GUIManager.Instance.AveriaSerif,
                        16, Color.white, true, Color.black, 360, 300, false)
                        .GetComponent<Text>();
                    _empoweredLabel.name = "Beyond active Empowered Rift modifiers";
                    _empoweredLabel.rectTransform.pivot = Vector2.up;
                    _empoweredLabel.raycastTarget = false;
                    _empoweredLabel.supportRichText = false;
                    _empoweredLabel.alignment = TextAnchor.UpperLeft;
                    _empoweredLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                    _empoweredLabel.verticalOverflow = VerticalWrapMode.Overflow;
                    _empoweredLabel.resizeTextForBestFit = false;
                    snapshotChanged = true;
                }
                if (snapshotChanged)
                {
                    _empoweredLabel.text = L.Resolve(
                        Integration.EmpoweredTabletText.FrozenEffects(snapshot));
                    _empoweredRun = _boundRun; _empoweredHash = snapshot.ContentHash;
                    _empoweredLanguage = L.Revision;
                }
                if (!EmpoweredBounds(_root.transform as RectTransform,
                    hudRoot, out EmpoweredHudRect map))
                {
                    HideEmpoweredHud(false);
                    return;
                }
                _empoweredObstacles.Clear();
                AddEmpoweredObstacle(ProphecyHud.VisibleRect, hudRoot);
                AddEmpoweredObstacle(RiftShrineHud.VisibleRect, hudRoot);
                Hud hud = Hud.instance;
                RectTransform statusRoot = hud == null ? null :
                    EmpoweredStatusField?.GetValue(hud) as RectTransform;
                if (statusRoot != null && statusRoot.gameObject.activeInHierarchy &&
                    EmpoweredBounds(statusRoot, hudRoot, out EmpoweredHudRect envelope))
                {
                    // Grow the status envelope over its first active icons.
                    for (int i = 0; i < Math.Min(32, statusRoot.childCount); ++i)
                    {
                        if (statusRoot.GetChild(i) is RectTransform icon &&
                            icon.gameObject.activeInHierarchy &&
                            EmpoweredBounds(icon, hudRoot, out EmpoweredHudRect child))
                        {
                            float left = Math.Min(envelope.Left, child.Left);
                            float top = Math.Min(envelope.Top, child.Top);
                            envelope = new EmpoweredHudRect(left, top,
                                Math.Max(envelope.Right, child.Right) - left,
                                Math.Max(envelope.Bottom, child.Bottom) - top);
                        }
                    }
                    _empoweredObstacles.Add(envelope);
                }
                // Searches for the buff strip at most every 3 seconds while it is missing, and
                // stops once found.
                if (_empoweredPovStrip == null && hud != null &&
                    Time.unscaledTime >= _empoweredFindAt)
                {
                    _empoweredFindAt = Time.unscaledTime + 3;
                    _empoweredPovStrip = (EmpoweredNativeRootField?.GetValue(hud)
                        as GameObject)?.transform.Find("PT_BuffStrip") as
                        RectTransform;
                }
                AddEmpoweredObstacle(_empoweredPovStrip, hudRoot);
                // The Rift walk's tracker and objective strips are obstacles too.
                RectTransform trackerStrip = null, objectiveStrip = null;
                BeyondPlugin.Instance?.RiftWalk?.EmpoweredHudObjective(
                    out trackerStrip, out objectiveStrip);
                AddEmpoweredObstacle(trackerStrip, hudRoot);
                AddEmpoweredObstacle(objectiveStrip, hudRoot);
                // Converts a height of 106 pixels at 1080p, scaled between 0.75 and 2 by screen
                // height, into HUD units. Example: a 2560×1440 screen with a 1920-wide HUD root
                // gives 1.333 pixels per unit and scale 1.333, so labelHeight is 106.
                float pixelsPerSceneUnit = Screen.width / hudRoot.rect.width;
                float sceneScale = Math.Max(.75f,
                    Math.Min(2, Screen.height / 1080f));
                float labelHeight = 106 * sceneScale / pixelsPerSceneUnit;
                EmpoweredHudRect labelBounds = default, textBounds = default;
                // The second pass runs only when a tracker or objective strip exists, and repeats
                // the search with TryRegion's boolean argument set.
                for (int pass = 0; pass < 2; ++pass)
                {
                    if (pass == 1 && trackerStrip == null && objectiveStrip == null)
                    {
                        continue;
                    }
                    if (!EmpoweredHudLayout.TryRegion(hudRoot.rect.width,
                        hudRoot.rect.height, map,
                        labelHeight, _empoweredObstacles, pass == 1,
                        out labelBounds, 0))
                    {
                        continue;
                    }
                    RectTransform rect = _empoweredLabel.rectTransform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
                    rect.anchoredPosition = new Vector2(labelBounds.Left, -labelBounds.Top);
                    rect.sizeDelta = new Vector2(labelBounds.Width, labelBounds.Height);
                    // Tries font sizes 16, 15 and 14 and keeps the first whose text, plus 4 units,
                    // fits a region. If no pass and size fits, the label is hidden.
                    for (int size = 16; size >= 14; --size)
                    {
                        _empoweredLabel.fontSize = size;
                        float preferred = _empoweredLabel.preferredHeight;
                        if (!float.IsFinite(preferred) || preferred <= 0)
                        {
                            continue;
                        }
                        if (EmpoweredHudLayout.TryRegion(hudRoot.rect.width,
                            hudRoot.rect.height, map,
                            labelHeight, _empoweredObstacles, pass == 1,
                            out textBounds, preferred + 4))
                        {
                            rect.anchoredPosition = new Vector2(textBounds.Left,
                                -textBounds.Top);
                            rect.sizeDelta = new Vector2(textBounds.Width, preferred + 4);
                            _empoweredLabel.gameObject.SetActive(true);
                            return;
                        }
                    }
                }
                _empoweredLabel.gameObject.SetActive(false);
            }
            catch (Exception ex)
            {
                // Hides the label, waits 2 seconds before trying again and logs only the first
                // failure.
                HideEmpoweredHud(false);
                _empoweredRetryAt = Time.unscaledTime + 2;
                if (!_empoweredWarned)
                {
                    _empoweredWarned = true;
                    _log.LogWarning("Beyond optional Empowered modifier HUD hidden: " +
                        ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Adds a rectangle only for an active source whose bounds convert, and stops at eight
        /// entries.
        /// </summary>
        void AddEmpoweredObstacle(RectTransform source, RectTransform parent)
        {
            if (source != null && source.gameObject.activeInHierarchy &&
                _empoweredObstacles.Count < 8 && EmpoweredBounds(source, parent,
                out EmpoweredHudRect obstacle))
            {
                _empoweredObstacles.Add(obstacle);
            }
        }

        /// <summary>
        /// Converts a RectTransform's four world corners to screen points with its canvas camera
        /// (none for overlay canvases), then into parent-local points. It returns their bounding
        /// box measured from the parent's top-left with y down. Example: parent xMin −960 and yMax
        /// 540 turn local (−900, 500) into (60, 40). It fails if any corner cannot be mapped or the
        /// box is not Valid.
        /// </summary>
        bool EmpoweredBounds(RectTransform source, RectTransform parent,
            out EmpoweredHudRect bounds)
        {
            bounds = default;
            Canvas sourceCanvas = source.GetComponentInParent<Canvas>()?.rootCanvas;
            Canvas parentCanvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera sourceCamera = sourceCanvas == null ||
                sourceCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : sourceCanvas.worldCamera;
            Camera parentCamera = parentCanvas == null ||
                parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : parentCanvas.worldCamera;
            float minimumX = float.MaxValue, minimumY = float.MaxValue;
            float maximumX = float.MinValue, maximumY = float.MinValue;
            source.GetWorldCorners(_empoweredCorners);
            foreach (Vector3 worldCorner in _empoweredCorners)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                    sourceCamera, worldCorner);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, screen, parentCamera, out Vector2 local))
                {
                    return false;
                }
                float x = local.x - parent.rect.xMin;
                float y = parent.rect.yMax - local.y;
                minimumX = Math.Min(minimumX, x);
                maximumX = Math.Max(maximumX, x);
                minimumY = Math.Min(minimumY, y);
                maximumY = Math.Max(maximumY, y);
            }
            bounds = new EmpoweredHudRect(minimumX, minimumY,
                maximumX - minimumX, maximumY - minimumY);
            return bounds.Valid;
        }

        /// <summary>
        /// Clearing the cached hash and run forces a full rebuild when the label is shown again.
        /// </summary>
        /// <summary>
        /// Lays the Empowered modifier label out again now (a moved map skips the .2 second poll)
        /// and returns it, or null while it is hidden.
        /// </summary>
        internal RectTransform ReflowEmpoweredHud(bool mapMoved)
        {
            if (mapMoved) _empoweredPollAt = 0f;
            UpdateEmpoweredHud();
            // Hands back the rectangle only while the label is active, so callers can tell shown
            // from hidden.
            return _empoweredLabel != null && _empoweredLabel.gameObject.activeSelf ? _empoweredLabel.rectTransform : null;
        }

        /// <summary>
        /// Clears the text and cache keys so the next visible update counts as changed. The retry
        /// delay is cleared only for rebinds and disposal.
        /// </summary>
        void HideEmpoweredHud(bool resetRetry = false)
        {
            if (_empoweredLabel != null)
            {
                _empoweredLabel.gameObject.SetActive(false);
                _empoweredLabel.text = "";
            }
            _empoweredRun = _empoweredHash = "";
            _empoweredLanguage = -1; _empoweredPollAt = 0;
            if (resetRetry)
            {
                _empoweredRetryAt = 0;
            }
        }

        /// <summary>
        /// Hides the label, then destroys its object and drops the cached strip and obstacles, so a
        /// later update would start from scratch.
        /// </summary>
        void DisposeEmpoweredHud()
        {
            HideEmpoweredHud(true);
            if (_empoweredLabel != null)
            {
                UnityEngine.Object.Destroy(_empoweredLabel.gameObject);
            }
            _empoweredLabel = null;
            _empoweredPovStrip = null;
            _empoweredObstacles.Clear();
        }
    }
}
