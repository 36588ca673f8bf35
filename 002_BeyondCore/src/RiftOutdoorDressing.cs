using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Beyond.Core;

public readonly struct RiftOutdoorClutter
{
    internal RiftOutdoorClutter(
        string prefab,
        float x,
        float y,
        float z,
        float yaw,
        float length)
    {
        Prefab = prefab;
        X = x;
        Y = y;
        Z = z;
        Yaw = yaw;
        Length = length;
    }

    public string Prefab { get; }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public float Yaw { get; }

    public float Length { get; }
}

/// <summary>
/// Cosmetic outdoor dressing for natural rift rooms: season-matched grass,
/// snow and marsh clutter scattered inside each room's natural outline,
/// resting on the terrain and kept clear of pools, doors, arrival pads,
/// enemies and standing dressing.
/// </summary>
public static class RiftOutdoorDressing
{
    /// <summary>Versions the placement algorithm, prefab catalogue and density.</summary>
    public const string Revision =
        "outdoor-pockets-2-native-marsh-with-clear-pools";

    public const int MaximumClutter = 512;

    private static readonly ConditionalWeakTable<RiftRoomBlueprint, System.Collections.ObjectModel.ReadOnlyCollection<RiftOutdoorClutter>> Cached = new();

    public static string ContentHash { get; } = RiftDigest.Compute(writer =>
    {
        writer.Write(Revision);
        writer.Write(MaximumClutter);
        // Folds the style of every template index 0..30 into the hash, so changing the style table
        // changes the hash.
        for (var candidate = 0; candidate < 31; candidate++)
            writer.Write((int)StyleFor(candidate));
        writer.Write("instanced_meadows_grass");
        writer.Write("instanced_meadows_grass_short");
        writer.Write("instanced_forest_groundcover_snow");
        writer.Write("SnowFirTree_small");
        writer.Write("SwampTree2");
        writer.Write("instanced_swamp_grass");
        writer.Write("instanced_swamp_ormbunke");
    });

    /// <summary>The outdoor style of a natural template: grass, snow, marsh or bare earth.</summary>
    public static RiftOutdoorStyle StyleFor(int naturalIndex) => naturalIndex switch
    {
        0 or 5 or 8 or 12 or 15 or 26 => RiftOutdoorStyle.Grass,
        3 or 22 or 23 => RiftOutdoorStyle.Snow,
        30 => RiftOutdoorStyle.Marsh,
        _ => RiftOutdoorStyle.Earth
    };

    private static float Noise(int x, int z, int seed)
    {
        // Multiplicative integer hash of the grid coordinates and seed; arithmetic wraps on
        // purpose, so the result is deterministic on every platform.
        var value = unchecked(x * 374761393 + z * 668265263 + seed * 1442695041);
        value = unchecked((value ^ (int)((uint)value >> 13)) * 1274126177);
        // Keeps the low 16 bits and divides by 65535, so the result lies in 0..1 inclusive (65535
        // maps to exactly 1.0).
        return ((uint)(value ^ (int)((uint)value >> 16)) % 65536u) / 65535.0f;
    }

    /// <summary>
    /// The room's scattered clutter, placed on a jittered grid, filtered by
    /// coordinate noise and sampled inside the room's natural outline. An
    /// empty list when the room has no natural ground. Results are cached
    /// per room blueprint.
    /// </summary>
    public static System.Collections.ObjectModel.ReadOnlyCollection<RiftOutdoorClutter> Build(RiftRoomBlueprint room)
    {
        if (room.Natural is null)
            return Array.AsReadOnly(Array.Empty<RiftOutdoorClutter>());
        // Rooms that share a template can differ in enemies, dressing, doors or pools, so the
        // cache is keyed by the room's own blueprint.
        return Cached.GetValue(room, BuildPockets);
    }

    private static System.Collections.ObjectModel.ReadOnlyCollection<RiftOutdoorClutter> BuildPockets(
        RiftRoomBlueprint room)
    {
        var result = new List<RiftOutdoorClutter>();
        var naturalStyle = StyleFor(room.Template.NaturalIndex);
        if (room.Natural is null || naturalStyle == RiftOutdoorStyle.Earth)
            return result.AsReadOnly();
        var outline = RiftNaturalOutline.For(
            room.Template.NaturalIndex,
            room.Template.Category == RiftRoomCategory.Guardian);
        // Offsets the seed so that template 0 does not seed the noise with zero; each template
        // gets a stable, distinct pattern.
        var seed = room.Template.NaturalIndex + 41;
        var candidates = new List<(float, float, float)>();
        // A 71 by 71 grid at 0.72 spacing spans about ±25.2 units; jitter moves each point by at
        // most ±0.19.
        for (var sz = -35; sz <= 35; sz++)
        {
            for (var x = -35; x <= 35; x++)
            {
                var jitterX = x * 0.72f + (Noise(x, sz, seed) - 0.5f) * 0.38f;
                // The coordinate arguments are swapped and the seed is shifted so that the Z
                // jitter is not correlated with the X jitter.
                var jitterZ = sz * 0.72f + (Noise(sz, x, seed + 7) - 0.5f) * 0.38f;
                if (!CanPlant(room, outline, jitterX, jitterZ))
                    continue;
                // Smooth low-frequency field whose sum lies in -2..2; the patches above the
                // threshold form the pockets.
                var density = (float)(Math.Sin(jitterX * 0.24 + seed) * Math.Cos(jitterZ * 0.19 - seed)
                    + Math.Sin((jitterX + jitterZ) * 0.12));
                var threshold = naturalStyle switch
                {
                    RiftOutdoorStyle.Marsh => -0.50,
                    RiftOutdoorStyle.Grass => -0.35,
                    _ => 0.2
                };
                if (density >= threshold)
                    candidates.Add((jitterX, jitterZ, Noise(x, sz, seed + 11)));
            }
        }

        var limit = naturalStyle switch
        {
            RiftOutdoorStyle.Marsh => 256,
            RiftOutdoorStyle.Grass => MaximumClutter,
            _ => 160
        };
        // Marsh keeps up to 256, grass up to MaximumClutter (512), and snow up to 160.
        foreach (var candidate in candidates
            .OrderBy(c => c.Item3)
            .Take(limit))
        {
            // Scales the position by 30 before truncating, so nearby candidates still fall on
            // different integer keys.
            var variant = Noise(
                (int)(candidate.Item1 * 30), (int)(candidate.Item2 * 30), seed + 19);
            var prefab = naturalStyle switch
            {
                RiftOutdoorStyle.Marsh => variant > 0.28
                    ? "instanced_swamp_grass"
                    : "instanced_swamp_ormbunke",
                RiftOutdoorStyle.Snow => "instanced_forest_groundcover_snow",
                _ when variant > 0.28 => "instanced_meadows_grass",
                _ => "instanced_meadows_grass_short"
            };
            var scale = naturalStyle == RiftOutdoorStyle.Snow
                ? 0.85f + variant * 0.55f
                : 1.05f + variant * 0.65f;
            // Takes the lowest of five terrain samples (centre plus four corners 0.30 away) and
            // sinks the result by 0.045, so the base never floats above a slope.
            var edge = room.Natural.HeightAt(candidate.Item1, candidate.Item2);
            foreach (var (ox, oz) in (ReadOnlySpan<(float, float)>)stackalloc[]
            {
                (-0.30f, -0.30f), (-0.30f, 0.30f),
                (0.30f, -0.30f), (0.30f, 0.30f)
            })
                edge = Math.Min(edge, room.Natural.HeightAt(candidate.Item1 + ox, candidate.Item2 + oz));
            result.Add(new RiftOutdoorClutter(
                prefab, candidate.Item1, edge - 0.045f, candidate.Item2,
                variant * 360.0f, scale));
        }

        return result.AsReadOnly();
    }

    /// <summary>Whether clutter may be planted at a point of the room.</summary>
    public static bool CanPlant(
        RiftRoomBlueprint room,
        RiftNaturalOutline outline,
        float x,
        float z)
    {
        // Keeps a 1-unit margin inside the outline and a 3-unit clear cross along both axes
        // through the centre.
        if (!outline.Contains(x, z, 1.0f)
            || Math.Abs(x) < 3.0f
            || Math.Abs(z) < 3.0f)
            return false;
        if (room.Aquatic is not null)
        {
            // Aquatic rooms widen the central cross to 6.1, then keep a 1-unit margin around each
            // square pool.
            if (Math.Abs(x) < 6.1f || Math.Abs(z) < 6.1f)
                return false;
            foreach (var pool in room.Aquatic.Pools)
                if (Math.Abs(x - pool.X) < pool.HalfExtent + 1.0f
                    && Math.Abs(z - pool.Z) < pool.HalfExtent + 1.0f)
                    return false;
        }
        // Applies only when the boss clear radius is positive; a zero radius adds no exclusion.
        if (Math.Sqrt(x * x + z * z) < room.BossClearRadius + 1.0f
            && room.BossClearRadius > 0.0f)
            return false;
        // Beyond 17 units out along an axis, keeps the doorway strip clear: half the door width
        // plus 1.
        if (Math.Max(Math.Abs(x), Math.Abs(z)) > 17.0f
            && Math.Min(Math.Abs(x), Math.Abs(z)) < room.DoorWidth * 0.5f + 1.0f)
            return false;
        foreach (var pad in RiftRoomBlueprints.ArrivalPads)
            if ((x - pad.Item1) * (x - pad.Item1) + (z - pad.Item2) * (z - pad.Item2)
                < 1.2f * 1.2f)
                return false;
        foreach (var enemy in room.Enemies)
        {
            // Leaves a 0.55 clearance beyond each enemy's largest body radius.
            var radius = enemy.MaximumBodyRadius + 0.55f;
            if ((x - enemy.X) * (x - enemy.X) + (z - enemy.Z) * (z - enemy.Z)
                < radius * radius)
                return false;
        }
        foreach (var dressing in room.Dressing)
        {
            // Roof and hanging dressing sit overhead, so they do not block ground clutter.
            if (dressing.Kind == RiftDressingKind.Roof || dressing.Kind == RiftDressingKind.Hanging)
                continue;
            // A square exclusion; dressing without a length is treated as 1.6 long, so it blocks
            // within 0.8 + 0.75 = 1.55.
            var radius = (dressing.Length > 0.0f ? dressing.Length : 1.6f) * 0.5f + 0.75f;
            if (Math.Abs(x - dressing.X) < radius && Math.Abs(z - dressing.Z) < radius)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whether a natural point of the room is covered by snow, delegated to
    /// <see cref="RiftSnowCover" />.
    /// </summary>
    public static bool SnowAt(RiftRoomBlueprint room, float x, float z) =>
        RiftSnowCover.SnowAt(room, x, z);

    /// <summary>
    /// The room's floor split into cells, each tagged with whether snow
    /// covers it — delegated to <see cref="RiftSnowCover.Surfaces" />.
    /// </summary>
    public static IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snowy)> GroundSurfaces(
        RiftRoomBlueprint room,
        RiftStoneRoomSurface surface) =>
        RiftSnowCover.Surfaces(room, surface);
}

/// <summary>
/// One room's outdoor floor surfaces and their top height.
/// </summary>
public sealed class RiftOutdoorScreen
{
    internal RiftOutdoorScreen(
        int room,
        IReadOnlyList<RiftStoneRoomSurface> surfaces,
        float top)
    {
        RoomIndex = room;
        Surfaces = surfaces;
        TopHeight = top;
    }

    public int RoomIndex { get; }

    public IReadOnlyList<RiftStoneRoomSurface> Surfaces { get; }

    public float TopHeight { get; }
}
