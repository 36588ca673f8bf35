/*
 * Builds the drawn parts of a themed menu and keeps a per-world journal of numbered shrine offers.
 * MenuChoiceFrame and CelestialSigil generate their own meshes, and MythicMenuVisuals places the
 * sigil and gold Image inlays on a panel and recolors buttons. NumberedShrineJournal replays its
 * record file on construction and checks each offer, consumption, credit and closure against the
 * records before it. It then rewrites the file as a compact checkpoint, and credits go through
 * ProphecyXpBridge, with retries on load and at each run closure. NumberedShrineState checks a
 * TrialState's entry shrine against the floor's expected layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime;

/// <summary>
/// Overlay drawn inside a menu button: a grey crossed-out fill when locked, a violet outline with a
/// circling bright trail when unlocked and selected, and nothing otherwise.
/// </summary>
internal sealed class MenuChoiceFrame : MaskableGraphic
{
    static readonly Color Violet = new(.62f, .36f, .86f, .65f);
    static readonly Color LockedFill = new(.12f, .13f, .15f, .94f);
    static readonly Color LockedText = new(.58f, .59f, .63f, 1f);
    bool _unlocked, _selected, _initialized;
    Text _label;
    Color _labelColor;
    float _nextFrame;

    internal static MenuChoiceFrame Attach(Button button)
    {
        // The selected tint is set to the normal tint, so the button's color block no longer marks
        // selection; this frame's outline does that instead.
        var colors = button.colors; colors.selectedColor = colors.normalColor; button.colors = colors;
        var root = new GameObject("Beyond choice frame", typeof(RectTransform), typeof(MenuChoiceFrame));
        // As a first child of the target graphic, the frame draws over the button background but
        // beneath its other children, such as the label.
        root.transform.SetParent(button.targetGraphic == null ? button.transform : button.targetGraphic.transform, false);
        root.transform.SetAsFirstSibling();
        var rect = (RectTransform)root.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        var frame = root.GetComponent<MenuChoiceFrame>(); frame.raycastTarget = false; frame._label = button.GetComponentInChildren<Text>();
        if (frame._label != null) frame._labelColor = frame._label.color;
        // The frame stays hidden until the first SetState call chooses what to show.
        frame.enabled = false;
        return frame;
    }

    internal void SetState(bool unlocked, bool selected)
    {
        // After the first call, a repeated identical state does nothing, so a caller may call this
        // every frame without forcing a mesh rebuild.
        if (_initialized && _unlocked == unlocked && _selected == selected) return;
        _initialized = true; _unlocked = unlocked; _selected = selected;
        if (_label != null) _label.color = unlocked ? _labelColor : LockedText;
        // Unlocked but unselected buttons disable the component, which also stops Update from
        // animating.
        enabled = !unlocked || selected;
        SetVerticesDirty();
    }

    void Update()
    {
        // Uses unscaled time, so the trail still moves when Time.timeScale is zero, and rebuilds
        // the mesh at most 20 times a second.
        if (!_unlocked || !_selected || Time.unscaledTime < _nextFrame) return;
        _nextFrame = Time.unscaledTime + 1f / 20f;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = GetPixelAdjustedRect();
        // Rects under 8 pixels on either side draw nothing, since the 2.5-pixel inset plus the
        // 3-pixel diagonal margin would leave almost no area.
        if (rect.width < 8f || rect.height < 8f) return;
        rect.xMin += 2.5f; rect.xMax -= 2.5f; rect.yMin += 2.5f; rect.yMax -= 2.5f;
        if (!_unlocked)
        {
            Quad(mesh, rect, LockedFill);
            Line(mesh, new Vector2(rect.xMin + 3f, rect.yMin + 3f), new Vector2(rect.xMax - 3f, rect.yMax - 3f), 2.5f, new(.53f, .54f, .58f, .8f));
            return;
        }
        if (!_selected) return;

        // The outline path runs clockwise from the top-left corner, so any distance along it maps
        // to one point on the inset rect.
        var perimeter = 2f * (rect.width + rect.height);
        Stroke(mesh, rect, 0f, perimeter, 1.25f, Violet);
        // The head moves 0.24 perimeters per second, one lap about every 4.17 seconds, and the
        // trail is 24% of the perimeter behind it.
        var head = Mathf.Repeat(Time.unscaledTime * .24f, 1f) * perimeter;
        var trail = perimeter * .24f; const int steps = 24;
        for (var i = 0; i < steps; i++)
        {
            var fraction = (i + 1f) / steps;
            var color = Color.Lerp(Violet, new Color(.87f, .68f, 1f, 1f), fraction);
            // Alpha grows with the square of the step fraction: the tail piece (1/24) is nearly
            // clear and the piece at the head is opaque.
            color.a = fraction * fraction;
            // Near the start of a lap, head - trail is negative; Stroke wraps it back onto the
            // perimeter.
            Stroke(mesh, rect, head - trail + trail * i / steps, head - trail + trail * (i + 1) / steps, 2.5f, color);
        }
    }

    /// <summary>
    /// Emits a straight bar of the given width from a to b as two triangles, offset half the width
    /// along the perpendicular.
    /// </summary>
    static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        var normal = new Vector2(-(b - a).y, (b - a).x).normalized * (width * .5f);
        var first = mesh.currentVertCount;
        mesh.AddVert(a - normal, tint, Vector2.zero); mesh.AddVert(a + normal, tint, Vector2.zero);
        mesh.AddVert(b + normal, tint, Vector2.zero); mesh.AddVert(b - normal, tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
    }

    static void Quad(VertexHelper mesh, Rect rect, Color tint)
    {
        var first = mesh.currentVertCount;
        mesh.AddVert(new(rect.xMin, rect.yMin), tint, Vector2.zero); mesh.AddVert(new(rect.xMin, rect.yMax), tint, Vector2.zero);
        mesh.AddVert(new(rect.xMax, rect.yMax), tint, Vector2.zero); mesh.AddVert(new(rect.xMax, rect.yMin), tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>
    /// Draws the part of the clockwise perimeter between distances start and end as axis-aligned
    /// bars. Example: width 100, height 40 (perimeter 280), start 90, end 120: first pass draws 10
    /// along the top edge from x 90 to 100, second pass draws 20 down the right edge.
    /// </summary>
    static void Stroke(VertexHelper mesh, Rect rect, float start, float end, float width, Color tint)
    {
        var perimeter = 2f * (rect.width + rect.height);
        var remaining = end - start;
        var position = Mathf.Repeat(start, perimeter);
        // Each pass covers at most the rest of one edge, so five passes are enough for a span that
        // starts mid-edge and crosses all four corners.
        for (var pass = 0; pass < 5 && remaining > .001f; pass++)
        {
            Vector2 s, e; float length;
            if (position < rect.width)
            {
                length = Mathf.Min(remaining, rect.width - position); s = new(rect.xMin + position, rect.yMax); e = s + Vector2.right * length;
            }
            else if (position < rect.width + rect.height)
            {
                length = Mathf.Min(remaining, rect.width + rect.height - position); s = new(rect.xMax, rect.yMax - (position - rect.width)); e = s + Vector2.down * length;
            }
            else if (position < 2f * rect.width + rect.height)
            {
                length = Mathf.Min(remaining, 2f * rect.width + rect.height - position); s = new(rect.xMax - (position - rect.width - rect.height), rect.yMin); e = s + Vector2.left * length;
            }
            else
            {
                length = Mathf.Min(remaining, perimeter - position); s = new(rect.xMin, rect.yMin + (position - 2f * rect.width - rect.height)); e = s + Vector2.up * length;
            }
            var half = width * .5f;
            // Each piece is padded by half the width on all sides, so pieces meeting at a corner
            // overlap rather than leave a notch.
            Quad(mesh, Rect.MinMaxRect(Mathf.Min(s.x, e.x) - half, Mathf.Min(s.y, e.y) - half,
                Mathf.Max(s.x, e.x) + half, Mathf.Max(s.y, e.y) + half), tint);
            remaining -= length;
            position = Mathf.Repeat(position + length, perimeter);
        }
    }
}

/// <summary>
/// Draws a fixed-size seal around the pivot in local units, regardless of its rect size, using the
/// Graphic's color for every vertex.
/// </summary>
internal sealed class CelestialSigil : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        for (var ring = 0; ring < 2; ring++)
        {
            // Two rings, at radius 290 and 345, each approximated by 96 straight segments.
            var radius = ring == 0 ? 290f : 345f;
            const int segments = 96;
            for (var i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments, b = (i + 1) * Mathf.PI * 2f / segments;
                Segment(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, 1.5f);
            }
        }
        for (var i = 0; i < 12; i++)
        {
            // Twelve small diamonds at 15°, 45° and so on, midway between the ring points,
            // centered at radius 318 between the two rings.
            var angle = (i * 30 + 15) * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var across = new Vector2(-direction.y, direction.x);
            var center = direction * 318f;
            Segment(center - direction * 8f, center + across * 5f, 1.5f);
            Segment(center + across * 5f, center + direction * 8f, 1.5f);
            Segment(center + direction * 8f, center - across * 5f, 1.5f);
            Segment(center - across * 5f, center - direction * 8f, 1.5f);
        }
        // A central diamond 220 units wide and 300 tall.
        Segment(new Vector2(-110f, 0f), new Vector2(0f, 150f), 1.3f);
        Segment(new Vector2(0f, 150f), new Vector2(110f, 0f), 1.3f);
        Segment(new Vector2(110f, 0f), new Vector2(0f, -150f), 1.3f);
        Segment(new Vector2(0f, -150f), new Vector2(-110f, 0f), 1.3f);

        void Segment(Vector2 a, Vector2 b, float width)
        {
            var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
            var first = mesh.currentVertCount;
            var tint = (Color32)color;
            mesh.AddVert(a - normal, tint, Vector2.zero); mesh.AddVert(a + normal, tint, Vector2.zero);
            mesh.AddVert(b + normal, tint, Vector2.zero); mesh.AddVert(b - normal, tint, Vector2.zero);
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
    }
}

internal static class MythicMenuVisuals
{
    static readonly Color Gold = new(.76f, .60f, .30f, .80f);

    /// <summary>
    /// Dresses a menu panel. Children are added in this order, and that order stacks them: dark
    /// backdrop first, then the seal, then the gold rules and corner marks.
    /// </summary>
    public static void Decorate(GameObject panel)
    {
        var source = panel.GetComponent<Image>();
        if (source != null) source.color = new(.19f, .20f, .32f, 1f);
        Line(panel.transform, Vector2.zero, new(1380f, 810f), new(.035f, .042f, .085f, .96f));
        var sigilObject = new GameObject("Beyond celestial seal", typeof(RectTransform), typeof(CelestialSigil));
        sigilObject.transform.SetParent(panel.transform, false);
        var sigil = sigilObject.GetComponent<RectTransform>();
        sigil.pivot = sigil.anchorMin = sigil.anchorMax = new(.5f, .5f);
        sigil.sizeDelta = new(760f, 760f);
        // The seal is 760 units square and raised 20 units, with a faint violet tint and no
        // raycasts, so it never blocks clicks.
        sigil.anchoredPosition = new(0f, 20f);
        (sigilObject.GetComponent<CelestialSigil>() as Graphic).color = new(.68f, .49f, .88f, .12f);
        (sigilObject.GetComponent<CelestialSigil>() as Graphic).raycastTarget = false;
        Line(panel.transform, new(0f, 332f), new(1280f, 1f), Gold);
        Line(panel.transform, new(0f, -265f), new(1280f, 1f), Gold);
        // Each corner gets an L: a 24x2 bar at (±684, ±402) and a 2x24 bar at (±696, ±390), which
        // meet at (±696, ±402).
        foreach (var x in new[] { -1, 1 })
            foreach (var y in new[] { -1, 1 })
            {
                Line(panel.transform, new(x * 684f, y * 402f), new(24f, 2f), Gold);
                Line(panel.transform, new(x * 696f, y * 390f), new(2f, 24f), Gold);
            }
    }

    /// <summary>
    /// Adds a centered, non-raycast Image of the given size and color as a child of parent.
    /// </summary>
    static void Line(Transform parent, Vector2 position, Vector2 size, Color color)
    {
        var go = new GameObject("Beyond gold inlay", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>(); rect.pivot = rect.anchorMin = rect.anchorMax = new(.5f, .5f);
        rect.anchoredPosition = position; rect.sizeDelta = size;
        var image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
    }

    public static void Button(Button button)
    {
        var colors = button.colors;
        colors.normalColor = new(.52f, .56f, .72f, 1f);
        colors.highlightedColor = new(.84f, .74f, 1f, 1f);
        // Selection uses the highlight color, so keyboard or controller focus looks the same as
        // mouse hover.
        colors.selectedColor = colors.highlightedColor;
        colors.pressedColor = new(.68f, .48f, .84f, 1f);
        colors.disabledColor = new(.25f, .28f, .38f, .7f);
        button.colors = colors;
    }
}

/// <summary>
/// Per-world journal of numbered shrine receipts. Every record must be bound to records written
/// earlier, so the replay order matters and the checkpoint writes them in that order.
/// </summary>
internal sealed class NumberedShrineJournal : IDisposable
{
    sealed class Format { public int schema = 2; public long world; }
    /// <summary>
    /// Shared shape for "offered" and "consumed" records; offers leave character, expiry, epoch and
    /// recipients empty.
    /// </summary>
    internal sealed class Receipt { public int schema = 2; public string run = "", id = "", epoch = ""; public int floor, slot, kind; public long world, character; public Vector3 position; public double expires; public long[] recipients = Array.Empty<long>(); }
    sealed class Credit { public string id = "", epoch = ""; }
    sealed class Closed { public string run = ""; }
    readonly ProphecyEvidence _file;
    readonly long _world;
    /// <summary>
    /// Offers and consumptions are keyed by the receipt id. The consumption set and map always
    /// change together in Retain and Compact.
    /// </summary>
    readonly Dictionary<string, Receipt> _offers = new(StringComparer.Ordinal), _consumptions = new(StringComparer.Ordinal);
    readonly Dictionary<string, Credit> _credited = new(StringComparer.Ordinal);
    /// <summary>
    /// Each run holds at most one offer, because Validate rejects a second offer for a known run.
    /// </summary>
    readonly HashSet<string> _consumed = new(StringComparer.Ordinal), _runs = new(StringComparer.Ordinal), _closed = new(StringComparer.Ordinal);
    internal NumberedShrineJournal(long world)
    {
        _world = world; _file = new(Path.Combine(BeyondDataPaths.World(world), "numbered-shrines.v1.jsonl"), false);
        try
        {
            // Replays records in file order, so a credit must follow its consumption and a closure
            // must follow its run's offer. Any violation throws.
            foreach (var record in _file.Records)
                if (record.Kind == "shrine-format")
                {
                    var value = ProtocolJson.Read<Format>(record.Json);
                    // The format record must be the very first record and match schema 2 and this
                    // world.
                    if (!ReferenceEquals(record, _file.Records[0]) || value?.schema != 2 || value.world != world) throw new InvalidDataException("Invalid numbered shrine checkpoint format.");
                }
                else if (record.Kind == "credited-v2")
                {
                    var value = ProtocolJson.Read<Credit>(record.Json);
                    if (value is null || !_consumed.Contains(value.id) || !Guid.TryParseExact(value.epoch, "N", out _) || !_credited.TryAdd(value.id, value)) throw new InvalidDataException("Unbound numbered shrine credit checkpoint.");
                    // Schema-1 consumptions have an empty epoch, so only schema-2 ones must match
                    // the credited epoch.
                    if (_consumptions[value.id].epoch.Length != 0 && value.epoch != _consumptions[value.id].epoch) throw new InvalidDataException("Numbered shrine credit epoch changed.");
                }
                else if (record.Kind == "closed-v2")
                {
                    var value = ProtocolJson.Read<Closed>(record.Json);
                    if (value is null || !_runs.Contains(value.run) || !_closed.Add(value.run)) throw new InvalidDataException("Unbound numbered shrine closure.");
                }
                else
                {
                    var receipt = ProtocolJson.Read<Receipt>(record.Json);
                    Validate(record.Kind, receipt);
                    Retain(record.Kind, receipt);
                }
            // Replayed records are dropped from memory, since Compact rewrites the file from the
            // dictionaries.
            _file.Records.Clear();
            // Every run that is still open when the journal loads is treated as closed.
            foreach (var run in _runs) _closed.Add(run);
            Reconcile();
            Compact();
        }
        catch { _file.Dispose(); throw; }
    }
    /// <summary>
    /// Throws unless the receipt fits the kind and the current state. GUID fields must be 32 plain
    /// hex digits ("N" format), and new offers stop at 32768.
    /// </summary>
    void Validate(string kind, Receipt r)
    {
        if (r is null || r.schema is not (1 or 2) || r.world != _world || !NumberedShrineRules.Enabled(r.floor) || r.slot is < 0 or >= 4 || !RiftShrineRules.ValidKind(r.kind) || !Guid.TryParseExact(r.run, "N", out _) || !Guid.TryParseExact(r.id, "N", out _) || !float.IsFinite(r.position.x) || !float.IsFinite(r.position.y) || !float.IsFinite(r.position.z) || r.recipients is null || r.epoch is null || (_offers.Count >= 32768 && kind == "offered")) throw new InvalidDataException("Invalid numbered shrine evidence; originals retained.");
        if (kind == "offered")
        {
            // An offer carries no consumption data, and its id and run must both be new.
            if (r.character != 0L || r.expires != 0d || r.epoch.Length != 0 || r.recipients.Length != 0 || _offers.ContainsKey(r.id) || _runs.Contains(r.run)) throw new InvalidDataException("Conflicting numbered shrine offer; no reroll.");
        }
        else if (kind == "consumed")
        {
            // A consumption must match its unconsumed offer on run, floor, slot, kind and
            // position. It needs 1 to 16 distinct non-zero recipients, including the consumer.
            if (!_offers.TryGetValue(r.id, out var offer) || _consumed.Contains(r.id) || offer.run != r.run || offer.floor != r.floor || offer.slot != r.slot || offer.kind != r.kind || offer.position != r.position || r.character == 0L || (r.schema == 1 ? r.epoch.Length != 0 : !Guid.TryParseExact(r.epoch, "N", out _)) || !double.IsFinite(r.expires) || r.expires < 0d || r.recipients.Length == 0 || r.recipients.Length > 16 || !r.recipients.Contains(r.character) || r.recipients.Any(c => c == 0L) || r.recipients.Distinct().Count() != r.recipients.Length) throw new InvalidDataException("Conflicting numbered shrine consumption; no replay.");
        }
        else throw new InvalidDataException("Unsupported numbered shrine evidence; originals retained.");
    }
    void Retain(string kind, Receipt r)
    {
        if (kind == "offered") { _offers.Add(r.id, r); _runs.Add(r.run); }
        else { _consumed.Add(r.id); _consumptions.Add(r.id, r); }
    }
    /// <summary>
    /// Validates before writing, so a rejected receipt never reaches the file. Memory is updated
    /// only after the append returns.
    /// </summary>
    internal void Append(string kind, Receipt receipt)
    {
        Validate(kind, receipt); _file.Append(kind, receipt); Retain(kind, receipt);
    }
    /// <summary>
    /// Returns false only when the bridge declines to bind a new credit. Nothing is written then,
    /// and Reconcile tries again later. Already credited ids are only acknowledged again.
    /// </summary>
    internal bool RecordCredit(string id)
    {
        if (!_consumptions.TryGetValue(id, out var consumption)) throw new InvalidDataException("Missing exact numbered shrine consumption.");
        if (!_credited.ContainsKey(id))
        {
            if (!ProphecyXpBridge.TryBindNumberedShrine(id, consumption.run, consumption.floor, consumption.character, consumption.epoch, out var epoch)) return false;
            // The credit stores the epoch returned by the bridge, which on reload must be a GUID
            // and match a schema-2 consumption's epoch.
            var credit = new Credit { id = id, epoch = epoch }; _file.Append("credited-v2", credit); _credited.Add(id, credit);
        }
        ProphecyXpBridge.AcknowledgeNumberedShrine(id); return true;
    }
    /// <summary>
    /// Retries credits for every retained consumption, ignoring the results. The keys are copied
    /// first.
    /// </summary>
    void Reconcile() { foreach (var id in _consumptions.Keys.ToArray()) _ = RecordCredit(id); }
    internal void CloseRun(string run)
    {
        if (!_runs.Contains(run)) return;
        // A closure is appended only once per run, but reconcile and compaction run on every call.
        if (_closed.Add(run)) _file.Append("closed-v2", new Closed { run = run });
        Reconcile(); Compact();
    }
    /// <summary>
    /// Drops a closed run's offer if it was never consumed or is already credited. A consumed but
    /// uncredited offer is kept so its credit can be retried.
    /// </summary>
    void Compact()
    {
        foreach (var offer in _offers.Values.ToArray())
            if (_closed.Contains(offer.run) && (!_consumed.Contains(offer.id) || _credited.ContainsKey(offer.id)))
            { _offers.Remove(offer.id); _consumed.Remove(offer.id); _consumptions.Remove(offer.id); _credited.Remove(offer.id); _runs.Remove(offer.run); _closed.Remove(offer.run); }
        // Rebuilds the file with the format first, then offers, consumptions, credits and
        // closures, the order the constructor's replay requires.
        var records = new List<ProphecyEvidence.Record> { ProphecyEvidence.Entry("shrine-format", new Format { world = _world }) };
        foreach (var r in _offers.Values) records.Add(ProphecyEvidence.Entry("offered", r));
        foreach (var r in _consumptions.Values) records.Add(ProphecyEvidence.Entry("consumed", r));
        foreach (var r in _credited.Values) records.Add(ProphecyEvidence.Entry("credited-v2", r));
        foreach (var run in _closed) records.Add(ProphecyEvidence.Entry("closed-v2", new Closed { run = run }));
        _file.Checkpoint(records);
    }
    public void Dispose() => _file.Dispose();
}

internal static class NumberedShrineState
{
    /// <summary>
    /// Accepts a TrialState with no entry shrine. Otherwise the shrine must hold at most one offer
    /// or one buff, never both, on an enabled floor.
    /// </summary>
    internal static bool Valid(TrialState state)
    {
        var shrine = state.entryShrine;
        if (shrine is null) return true;
        if (!NumberedShrineRules.Enabled(state.completedFloor) || state.sharedHub || state.membership is not (1 or 2 or 5) || !Guid.TryParseExact(state.run, "N", out _) || !Guid.TryParseExact(state.supportToken, "N", out _) || state.slot is < 0 or >= 4 || shrine.revision < 0 || shrine.offers is null || shrine.offers.Length > 1 || shrine.buffs is null || shrine.buffs.Length > 1 || shrine.offers.Length + shrine.buffs.Length > 1) return false;
        var origin = FloorCatalog.LayoutOffset(state.completedFloor);
        var anchor = NumberedShrineRules.EntryAnchor(state.completedFloor);
        // Each slot's arena is 512 units further along x. Example: slot 2 adds 1024 to the floor
        // offset and anchor x, and y is the terrain height at the anchor.
        var expected = state.arena + new Vector3(state.slot * 512 + origin.X + (float)anchor.x, (float)Beyond.Core.FloorTerrain.Height(state.completedFloor, anchor.x, anchor.z), origin.Z + (float)anchor.z);
        // An offer must belong to this run and floor, have zero yaw, and lie within one unit of
        // the expected position.
        foreach (var offer in shrine.offers)
            if (offer is null || !Guid.TryParseExact(offer.id, "N", out _) || offer.descriptor != state.run || offer.room != state.completedFloor || !RiftShrineRules.ValidKind(offer.kind) || offer.yaw != 0f || (offer.position - expected).sqrMagnitude > 1f) return false;
        // Buffs follow the consumption recipient rules: 1 to 16 distinct non-zero ids and a
        // finite, non-negative expiry.
        foreach (var buff in shrine.buffs)
            if (buff is null || !Guid.TryParseExact(buff.id, "N", out _) || !RiftShrineRules.ValidKind(buff.kind) || !double.IsFinite(buff.expires) || buff.expires < 0d || buff.recipients is null || buff.recipients.Length == 0 || buff.recipients.Length > 16 || buff.recipients.Any(c => c == 0L) || buff.recipients.Distinct().Count() != buff.recipients.Length) return false;
        return true;
    }
}
