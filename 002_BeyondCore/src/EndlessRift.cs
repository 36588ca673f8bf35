/*
 * Builds mesh records and the population, support and placement rules for streamed rift rooms,
 * plus seeded per-checkpoint boss draws. RiftStoneRoomSurface wraps one fragment's geometry and
 * derives smooth vertex normals from its triangles. RiftStreamDensityRules scales a baseline
 * population, tests whether a body footprint stands on flat supported ground and clears dressing
 * and natural sections, and grows a room's pad list with a grid of extra candidates. Placement
 * reuses one SupportIndex and caches per-creature pad results while it walks pads in index order.
 * RiftStreamEncounterSelector seeds each checkpoint draw from the layout seed and a key built from
 * Revision and the checkpoint.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Beyond.Core;

/// <summary>One instantiated room fragment, not a shared map template.</summary>
public sealed class RiftStoneRoomSurface
{
    /// <summary>
    /// The lists are wrapped with AsReadOnly rather than copied, so later changes the caller makes
    /// to them show through these properties.
    /// </summary>
    internal RiftStoneRoomSurface(string label, List<(float X, float Y, float Z)> vertices, List<int> triangles, List<(float U, float V)> uv, bool stone, bool ceiling, bool visible = true, bool collision = true, IReadOnlyList<(float, float, float)>? normalsOverride = null)
    {
        Label = label; Vertices = vertices.AsReadOnly(); Triangles = triangles.AsReadOnly(); UV = uv.AsReadOnly();
        Stone = stone; Ceiling = ceiling; Visible = visible; Collision = collision;
        // Supplied normals are copied as given, with no check against the vertex count and no
        // normalisation.
        if (normalsOverride != null)
        {
            Normals = Array.AsReadOnly(normalsOverride.ToArray());
            return;
        }
        // Each vertex sums the unnormalised cross products of its triangles, so larger faces weigh
        // more and the winding order sets the direction.
        var normals = new (float X, float Y, float Z)[vertices.Count];
        for (var i = 0; i < triangles.Count; i += 3)
        {
            var ai = triangles[i]; var bi = triangles[i + 1]; var ci = triangles[i + 2];
            var a = vertices[ai]; var b = vertices[bi]; var c = vertices[ci];
            var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
            var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
            // Cross product u × v; for a=(0,0,0), b=(1,0,0), c=(0,0,1) it gives (0,-1,0).
            var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
            foreach (var index in new[] { ai, bi, ci })
            {
                normals[index].X += nx; normals[index].Y += ny; normals[index].Z += nz;
            }
        }
        for (var i = 0; i < normals.Length; i++)
        {
            var n = normals[i]; var length = (float)Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            // A vertex used by no triangle, or whose face normals cancel, keeps a zero vector
            // instead of being divided by zero.
            if (length > 0.0000001f) normals[i] = (n.X / length, n.Y / length, n.Z / length);
        }
        Normals = Array.AsReadOnly(normals);
    }

    /// <summary>Stable structural name retained through texturing.</summary>
    public string Label { get; }
    /// <summary>Local x,y,z coordinates in world units.</summary>
    public ReadOnlyCollection<(float X, float Y, float Z)> Vertices { get; }
    /// <summary>Three zero-based vertex indices per triangle.</summary>
    public ReadOnlyCollection<int> Triangles { get; }
    /// <summary>Texture coordinates per vertex.</summary>
    public ReadOnlyCollection<(float U, float V)> UV { get; }
    /// <summary>Unit normals computed from triangle winding unless supplied explicitly.</summary>
    public ReadOnlyCollection<(float X, float Y, float Z)> Normals { get; }
    public bool Stone { get; }
    /// <summary>True for ceiling/overhang geometry; false for floor support.</summary>
    public bool Ceiling { get; }
    /// <summary>True when the renderer should draw the fragment.</summary>
    public bool Visible { get; }
    /// <summary>True when the fragment takes part in collision.</summary>
    public bool Collision { get; }
}

public readonly struct RiftStoneRoomPlacement
{
    internal RiftStoneRoomPlacement(string meshId, float x, float y, float z, float yaw, float scale)
    {
        MeshId = meshId; X = x; Y = y; Z = z; Yaw = yaw; Scale = scale;
    }
    public string MeshId { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float Yaw { get; }
    public float Scale { get; }
}

/// <summary>Separates the requested ordinary population from what the room's pads could hold.</summary>
public readonly struct RiftStreamDensity
{
    internal RiftStreamDensity(int requested, int planned)
    { RequestedOrdinary = requested; PlannedOrdinary = planned; }
    public int RequestedOrdinary { get; }
    public int PlannedOrdinary { get; }
    /// <summary>
    /// Example: requested 30 and planned 20 give 10 unplaced, a health factor of 1.5 and a modifier
    /// bonus of 1; requested 50 gives 2.5, capped at 2. Planned 0 divides by 1.
    /// </summary>
    public int UnplacedOrdinary => Math.Max(0, RequestedOrdinary - PlannedOrdinary);
    public bool Limited => UnplacedOrdinary > 0;
    /// <summary>Encounter HP multiplier = requested/planned (capped at 2) when limited, otherwise 1.0.</summary>
    public float CompactHealthFactor => Limited ? Math.Min(2f, (float)RequestedOrdinary / Math.Max(1, PlannedOrdinary)) : 1f;
    /// <summary>One extra room-modifier point applies exactly while the population is limited.</summary>
    public int CompactModifierBonus => Limited ? 1 : 0;
}

/// <summary>Stable density rules applied before actor listing.</summary>
public static class RiftStreamDensityRules
{
    public const int MaximumPackBonus = 100_000, MaximumRoomActors = 200, MaximumCandidatePads = 1_024;
    const float Margin = 0.5f;

    /// <summary>
    /// Rounds baseline × (10,000 + bonus) / 10,000 up; baseline 12 with bonus 2,500 gives 159,999 /
    /// 10,000 = 15. The range checks keep the product within 22,000,000.
    /// </summary>
    public static int RequestedPopulation(int baseline, int bonus)
    {
        if (baseline < 0 || baseline > MaximumRoomActors || bonus is < 0 or > MaximumPackBonus) throw new ArgumentOutOfRangeException();
        return checked((int)(((long)baseline * (10_000 + bonus) + 9_999) / 10_000));
    }

    /// <summary>
    /// Builds a fresh SupportIndex on every call; Placement reuses one across many queries instead.
    /// </summary>
    public static bool Supported(RiftRoomBlueprint room, float x, float y, float z, float radius, bool aquatic = false)
        => room != null && Supported(room, x, y, z, radius, aquatic, new SupportIndex(room));

    internal sealed class SupportIndex
    {
        /// <summary>
        /// Several tiles can share one (X, Z) cell, so each cell maps to all of its tiles.
        /// </summary>
        internal SupportIndex(RiftRoomBlueprint room)
            => Floor = room.Floor.GroupBy(tile => (tile.X, tile.Z)).ToDictionary(group => group.Key, group => group.ToArray());
        internal Dictionary<(int, int), RiftFloorTile[]> Floor { get; }
    }

    // Placement asks this several times per pad and body; the compatibility table caches each creature's
    // per-pad result while this instance walks the room's pads in their stable order.
    internal sealed class Placement
    {
        readonly RiftRoomBlueprint _room; readonly SupportIndex _support;
        /// <summary>
        /// Per creature Id, one entry per pad: 0 not yet tested, 1 fits, -1 rejected. Creatures
        /// sharing an Id share results.
        /// </summary>
        readonly Dictionary<string, sbyte[]> _compatibility = new(StringComparer.Ordinal);
        internal Placement(RiftRoomBlueprint room) { _room = room; _support = new SupportIndex(room); }

        internal bool TryPlace(RiftEncounterCreature creature, IReadOnlyList<(RiftEncounterCreature Creature, int Pad)> occupied, out int selected)
        {
            if (!_compatibility.TryGetValue(creature.Id, out var fits)) _compatibility.Add(creature.Id, fits = new sbyte[_room.Enemies.Count]);
            for (var index = 0; index < _room.Enemies.Count; index++)
            {
                if (fits[index] < 0) continue;
                var pad = _room.Enemies[index];
                bool ok = true;
                // Occupancy is checked on every call and never cached; a pad is refused if it is
                // taken or its centre lies within both body radii plus 0.5 of an occupied pad,
                // e.g. radii 1 and 1.5 need 3 units.
                foreach (var placed in occupied)
                {
                    var other = _room.Enemies[placed.Pad];
                    var dx = pad.X - other.X; var dz = pad.Z - other.Z; var need = creature.BodyRadius + placed.Creature.BodyRadius + 0.5f;
                    if (placed.Pad == index || dx * dx + dz * dz < need * need) { ok = false; break; }
                }
                if (!ok) continue;
                // Terrain fit, support and body clearance are evaluated once per Id and pad; the
                // lowest-index pad that fits wins.
                if (fits[index] == 0) fits[index] = (sbyte)(RiftEncounterSelector.Fits(_room, pad, creature) && RiftStreamDensityRules.Supported(_room, pad.X, pad.Height, pad.Z, creature.BodyRadius, creature.Aquatic, _support) && RiftStreamDensityRules.BodyClear(_room, pad, creature) ? 1 : -1);
                if (fits[index] > 0) { selected = index; return true; }
            }
            selected = -1; return false;
        }
    }

    internal static bool Supported(RiftRoomBlueprint room, float x, float y, float z, float radius, bool aquatic, SupportIndex support)
    {
        if (room == null || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) || !float.IsFinite(radius) || radius <= 0f) return false;
        var reach = radius + Margin;
        // The footprint must stay one unit inside HalfExtent: with HalfExtent 20 and reach 2, x =
        // 17 passes and x = 17.5 fails.
        if (Math.Abs(x) + reach > room.HalfExtent - 1 || Math.Abs(z) + reach > room.HalfExtent - 1) return false;
        if (room.Natural != null)
        {
            if (!RiftNaturalOutline.For(room.Template.NaturalIndex, room.Template.Category == RiftRoomCategory.Guardian).Contains(x, z, reach)) return false;
            // Samples every even grid point in the footprint's bounding box; x = 3 with reach 2
            // checks 0, 2, 4 and 6. Each must be inside the heightfield at height y.
            var natural = room.Natural; int minX = 2 * (int)Math.Floor((x - reach) / 2f), maxX = 2 * (int)Math.Ceiling((x + reach) / 2f);
            int minZ = 2 * (int)Math.Floor((z - reach) / 2f), maxZ = 2 * (int)Math.Ceiling((z + reach) / 2f);
            for (int gz = minZ; gz <= maxZ; gz += 2) for (int gx = minX; gx <= maxX; gx += 2)
                if (!natural.Contains(gx, gz) || Math.Abs(natural.HeightAt(gx, gz) - y) > 0.0001f) return false;
            // Aquatic bodies need the water region to contain the footprint; other bodies fail
            // when the water surface at the centre lies above y.
            if (aquatic) return room.Aquatic != null && room.Aquatic.Contains(x, z, reach, 0.6f);
            return !(room.Aquatic?.TryWater(x, z, out var water) == true && water > y);
        }
        // Rooms without a natural heightfield cannot support aquatic bodies.
        if (aquatic) return false;
        // Floor cells sit at odd coordinates; x = 3 with reach 2 covers cells 1, 3 and 5.
        int minGx = 2 * (int)Math.Floor((x - reach) / 2f) + 1, maxGx = 2 * (int)Math.Floor((x + reach) / 2f) + 1;
        int minGz = 2 * (int)Math.Floor((z - reach) / 2f) + 1, maxGz = 2 * (int)Math.Floor((z + reach) / 2f) + 1;
        for (int gz = minGz; gz <= maxGz; gz += 2) for (int gx = minGx; gx <= maxGx; gx += 2)
        {
            bool supported = false;
            if (!support.Floor.TryGetValue((gx, gz), out var tiles)) return false;
            foreach (var tile in tiles)
            {
                // Any timber tile in a cell at another height or with a slope rejects the cell,
                // even if another tile there would support the body.
                if (tile.Timber && (Math.Abs(tile.Height - y) > 0.0001f || tile.Slope != 0f)) return false;
                if (Math.Abs(tile.Height - y) < 0.0001f && tile.Slope == 0f) supported = true;
            }
            if (!supported) return false;
        }
        return true;
    }

    public static bool BodyClear(RiftRoomBlueprint room, RiftBattlePad pad, RiftEncounterCreature body)
    {
        // Flying bodies reserve 8 extra units above the pad; the top must stay 0.5 below the
        // ceiling, and the clearance radius is the body radius plus 0.35.
        var top = pad.Height + body.BodyHeight + (body.Flying ? 8 : 0); var blocked = body.BodyRadius + 0.35f;
        if (top + 0.5f > room.CeilingHeight) return false;
        foreach (var obstacle in room.Dressing)
        {
            // Each obstacle is treated as a square footprint whose half-size is half its Length,
            // or 0.8 when Length is not positive.
            var oh = obstacle.Length > 0 ? obstacle.Length : 1.6f; var half = oh * 0.5f;
            bool overhead = obstacle.Kind is RiftDressingKind.Roof or RiftDressingKind.Hanging || RiftNativeAssets.LampMount(obstacle.Prefab) == RiftLampMount.Ceiling;
            bool wall = RiftNativeAssets.LampMount(obstacle.Prefab) == RiftLampMount.Wall;
            // Overhead pieces hang down from Y, wall lamps are centred on Y, and everything else
            // rises from Y clamped at 0.
            var low = overhead ? obstacle.Y - oh : wall ? obstacle.Y - half : obstacle.Y;
            var high = overhead ? obstacle.Y : wall ? obstacle.Y + half : Math.Max(0, obstacle.Y) + oh;
            // Obstacles whose vertical span misses the body's span by more than 0.35 are ignored.
            if (high < pad.Height - 0.35f || low > top + 0.35f) continue;
            var dx = Math.Max(0, Math.Abs(obstacle.X - pad.X) - half); var dz = Math.Max(0, Math.Abs(obstacle.Z - pad.Z) - half);
            if (dx * dx + dz * dz < blocked * blocked) return false;
        }
        if (room.Natural != null) foreach (var section in room.Natural.Sections)
            {
                if (section.Vertices.Count == 0) continue;
                // Each natural section is approximated by the axis-aligned box of its vertices.
                var high = section.Vertices.Max(v => v.y); var low = section.Vertices.Min(v => v.y);
                if (high < pad.Height - 0.35f || low > top + 0.35f) continue;
                var dx = Math.Max(0, Math.Max(section.Vertices.Min(v => v.x) - pad.X, pad.X - section.Vertices.Max(v => v.x)));
                var dz = Math.Max(0, Math.Max(section.Vertices.Min(v => v.z) - pad.Z, pad.Z - section.Vertices.Max(v => v.z)));
                if (dx * dx + dz * dz < blocked * blocked) return false;
            }
        return true;
    }

    /// <summary>Adds a bounded grid of extra candidate pads after a room's existing pads.</summary>
    public static RiftRoomBlueprint ExpandPads(RiftRoomBlueprint source, bool includeHighGround = true)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // Existing pads stay first, so index-ordered placement still prefers them over grid pads.
        var result = source.Enemies.ToList();
        var support = new SupportIndex(source);
        // The grid steps by 2 from -limit to limit on both axes, so a HalfExtent of 10 gives -7,
        // -5 … 7.
        var limit = Math.Min(24, source.HalfExtent - 3);
        for (int z = -limit; z <= limit; z += 2) for (int x = -limit; x <= limit; x += 2)
        {
            // The budget is checked before each grid point and throws once 1,024 pads exist, even
            // if every remaining point would have been skipped.
            if (result.Count >= MaximumCandidatePads) throw new InvalidOperationException("Initial density candidate-pad budget exceeded.");
            if (result.Any(p => Math.Abs(p.X - x) < 0.01f && Math.Abs(p.Z - z) < 0.01f)) continue;
            var ground = source.Natural == null ? 0f : source.Natural.HeightAt(x, z);
            var aquatic = source.Aquatic != null && source.Aquatic.TryWater(x, z, out var water) && water > ground;
            // Radii are tried largest first and the first supported one is kept; radii above the
            // room's maximum body radius, or above 0.8 in small-encounter rooms, are skipped. Pads
            // farther than 8 units from the centre on either axis are flagged.
            foreach (var radius in new[] { 2.5f, 1.5f, 1.25f, 0.8f, 0.55f })
            {
                if (radius > source.MaximumEncounterBodyRadius || (source.SmallEncountersOnly && radius > .8f)) continue;
                if (!Supported(source, x, ground, z, radius, aquatic, support)) continue;
                result.Add(new RiftBattlePad(x, z, radius, Math.Abs(x) > 8 || Math.Abs(z) > 8, ground, radius, aquatic));
                break;
            }
        }
        // Rebuilds the blueprint from the source data with the enlarged pad list, passing
        // MaximumRoomActors as an argument.
        var expanded = new RiftRoomBlueprint(source.Template, source.Openings, source.Identity, source.Floor.ToArray(), source.Dressing.ToArray(), result.ToArray(), source.BossClearRadius, source.Cavern, source.SmallEncountersOnly, MaximumRoomActors, source.MaximumEncounterBodyRadius, source.Natural, source.Aquatic);
        return includeHighGround ? RiftHighGroundSpawns.Expand(expanded) : expanded;
    }
}

public sealed class RiftStreamEncounter
{
    internal RiftStreamEncounter(EndlessRiftStreamRoom descriptor, RiftPlan layout, RiftEncounterPlan encounters, RiftStreamDensity density = default, IReadOnlyList<RiftBattlePad>? uberMirrorPads = null)
    { RoomId = descriptor.Id; RoomIdentity = descriptor.ContentHash; Layout = layout; Encounters = encounters; Density = density; UberMirrorPads = Array.AsReadOnly(uberMirrorPads?.ToArray() ?? Array.Empty<RiftBattlePad>()); }
    public long RoomId { get; }
    public string RoomIdentity { get; }
    public RiftPlan Layout { get; }
    public RiftEncounterPlan Encounters { get; }
    public RiftStreamDensity Density { get; }
    public ReadOnlyCollection<RiftBattlePad> UberMirrorPads { get; }
}

public static class RiftStreamEncounterSelector
{
    /// <summary>
    /// Revision is part of every checkpoint seed key, so changing it changes all draws for the same
    /// layout seed.
    /// </summary>
    public const string Revision = "continuous-rift-room-combat-9-uniform-guardian-identities";
    public const int LivingLimit = 200;
    public const int MaximumWaves = 1;
    public const int MaximumCommanderWaves = 9;
    public const int MaximumRequiredBosses = 2;
    public static RiftStreamEncounter Generate(RiftRequest frozen, EndlessRiftStreamRoom descriptor)
        => RiftEncounterSelector.GenerateStreamRoom(frozen, descriptor);

    public static int TwinBossChance(AtlasSnapshot atlas)
        => (atlas ?? throw new ArgumentNullException(nameof(atlas))).Effects[AtlasStat.TwinBossChance];

    /// <summary>
    /// Atlas and empowered-tablet chances are summed and capped at 10,000.
    /// </summary>
    public static int TwinBossChance(RiftRequest request)
        => Math.Min(10_000, TwinBossChance(request.Atlas) + EmpoweredTabletRules.Aggregate(request.Empowered, EmpoweredTabletStat.TwinBossChance));

    /// <summary>Pure per-checkpoint Bernoulli draw for a second boss.</summary>
    public static int BossCount(RiftRequest frozen, long checkpoint)
    {
        ValidateCheckpoint(frozen, checkpoint);
        var random = new RiftRandom(frozen.LayoutSeed, Revision + "/checkpoint-twins/" + checkpoint.ToString(CultureInfo.InvariantCulture));
        // Gives 2 when the draw is below the chance; with chance 2,500, a draw of 1,200 gives 2.
        return 1 + (random.Next(10_000) < TwinBossChance(frozen) ? 1 : 0);
    }

    public static ConclaveKind? HeavyKind(RiftRequest frozen, long checkpoint)
    {
        ValidateCheckpoint(frozen, checkpoint);
        // With a zero ConclaveHeavy stat no random draw is made.
        if (frozen.Atlas.Effects[AtlasStat.ConclaveHeavy] == 0) return null;
        var random = new RiftRandom(frozen.LayoutSeed, Revision + "/checkpoint-heavy/" + checkpoint.ToString(CultureInfo.InvariantCulture));
        // Candidates keep the fixed order Colossus, Carrier, so the same draw always maps to the
        // same kind.
        var eligible = new[] { ConclaveKind.Colossus, ConclaveKind.Carrier }.Where(kind => frozen.Rank >= RiftBossTierRules.HeavyMinimumTier(kind)).ToArray();
        return eligible.Length == 0 ? null : eligible[random.Next(eligible.Length)];
    }

    static void ValidateCheckpoint(RiftRequest frozen, long checkpoint)
    {
        if (frozen == null) throw new ArgumentNullException(nameof(frozen));
        // Valid checkpoints are 9, 19, 29 and so on, up to the given bound.
        if (checkpoint < 9 || checkpoint % 10 != 9 || checkpoint > 2_305_843_009_213_693_950L) throw new ArgumentOutOfRangeException(nameof(checkpoint));
    }

    public static int CommanderWaveCount(RiftRequest frozen, long checkpoint)
    {
        ValidateCheckpoint(frozen, checkpoint);
        // The checkpoint is only validated; the count depends on the atlas and combat rule alone.
        return RiftCombatRules.Reinforcements(frozen.Atlas, frozen.CombatRule);
    }
}
