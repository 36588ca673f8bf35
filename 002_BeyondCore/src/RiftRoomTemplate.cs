/*
 * Defines the fixed catalogue of rift room templates and a helper that proposes camera views for a
 * built room blueprint. The catalogue's static constructor builds every template once, in a fixed
 * order, and appends the natural-room templates. It then exposes them as a list, a by-prefab
 * lookup and a digest over all their fields. Rotate and Direction produce the socket masks that
 * Supports and the view builder test. Build turns a blueprint into named camera positions and
 * look-at targets, then either snaps them onto floor for natural rooms or moves each one until it
 * clears walls, ceiling and raised timber.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>
/// Holds one room kind: a prefab name made from a fixed prefix plus a suffix, a category, an
/// opening mask and an optional heavy unit. Only the catalogue can construct one.
/// </summary>
public sealed class RiftRoomTemplate {
    internal RiftRoomTemplate(string suffix, RiftRoomCategory category, RiftSocket sockets = RiftSocket.All,
        ConclaveKind? heavy = null, int naturalIndex = -1) {
        Prefab = "Beyond_Rift_Room_" + suffix; Category = category; Sockets = sockets; Heavy = heavy; NaturalIndex = naturalIndex;
    }
    public string Prefab { get; }
    public RiftRoomCategory Category { get; }
    public RiftSocket Sockets { get; }
    public ConclaveKind? Heavy { get; }
    public int NaturalIndex { get; }
    /// <summary>
    /// Both reserved sizes grow only when Heavy is set, and both are written into ContentHash, so
    /// changing either value changes the digest.
    /// </summary>
    public int ReservedHalfExtent => Heavy is null ? 28 : 32;
    public int ReservedHeadroom => Heavy is null ? 12 : 28;
    public bool NativeAssetVerified => false;
    /// <summary>
    /// True when quarterTurns is 0–3 and every requested socket bit is present in this room's
    /// sockets after rotating them by quarterTurns. The room may have extra sockets. Out-of-range
    /// turns return false instead of reaching Rotate's exception.
    /// </summary>
    public bool Supports(RiftSocket sockets, int quarterTurns) =>
        quarterTurns is >= 0 and < 4 && (sockets & ~RiftRoomCatalogue.Rotate(Sockets, quarterTurns)) == 0;
}
public static class RiftRoomCatalogue {
    /// <summary>
    /// This string is written first into ContentHash, so editing it changes the digest even when
    /// the rooms are identical.
    /// </summary>
    public const string Revision = "astral-rifts-rooms-3-natural-31-with-mire";
    public const int CellPitch = 72;
    /// <summary>
    /// Templates are listed, and hashed, in the order they are added here, with the natural ones
    /// after the built-in ones. Rooms added through Add get all four sockets, no heavy unit and
    /// NaturalIndex -1.
    /// </summary>
    static RiftRoomCatalogue() {
        var rooms = new List<RiftRoomTemplate>();
        void Add(RiftRoomCategory category, params string[] suffixes) {
            foreach (var suffix in suffixes) rooms.Add(new RiftRoomTemplate(suffix, category));
        }
        Add(RiftRoomCategory.Entry, "EntrySanctum", "EntryCourt", "EntryObservatory");
        // Passage shapes list only their unrotated openings; Supports tests these masks after
        // rotation.
        rooms.Add(new("StraightGallery", RiftRoomCategory.Passage, RiftSocket.North | RiftSocket.South));
        rooms.Add(new("BentGallery", RiftRoomCategory.Passage, RiftSocket.North | RiftSocket.East));
        rooms.Add(new("ForkedGallery", RiftRoomCategory.Passage, RiftSocket.North | RiftSocket.East | RiftSocket.West));
        rooms.Add(new("CrossGallery", RiftRoomCategory.Passage));
        rooms.Add(new("DoglegPassage", RiftRoomCategory.Passage, RiftSocket.North | RiftSocket.East));
        rooms.Add(new("BroadRamp", RiftRoomCategory.Passage, RiftSocket.North | RiftSocket.South));
        Add(RiftRoomCategory.Combat, "PillarCourt", "RootboundHall", "BrokenArchive",
            "TerracedCourt", "StoneGrotto", "SplitGallery");
        Add(RiftRoomCategory.Named, "StarVault", "WardenCourt", "EchoSanctum", "CrucibleHall");
        Add(RiftRoomCategory.Guardian, "GuardianCourt", "TwinThrones", "TitanCourt");
        Add(RiftRoomCategory.Optional, "Reliquary", "HiddenCourt");
        Add(RiftRoomCategory.Conclave, "ConclaveVanguardHall", "ConclaveBlinkGallery", "ConclavePsiCourt",
            "ConclaveBulwarkAtrium", "ConclaveSkyWell", "ConclaveConvergenceSanctum");
        rooms.Add(new("ConclaveSiegeCourt", RiftRoomCategory.Conclave, RiftSocket.All, ConclaveKind.Colossus));
        rooms.Add(new("ConclaveCarrierVault", RiftRoomCategory.Conclave, RiftSocket.All, ConclaveKind.Carrier));
        RiftNaturalRoomBlueprints.AddTemplates(rooms);
        All = rooms.AsReadOnly();
        // ToDictionary throws on a duplicate prefab, so two templates sharing a suffix would make
        // the type initializer fail.
        ByPrefab = new ReadOnlyDictionary<string, RiftRoomTemplate>(rooms.ToDictionary(r => r.Prefab, StringComparer.Ordinal));
        // Every template field is written in list order, with -1 standing for no heavy unit, so
        // any change in content or order gives a different hash.
        ContentHash = RiftDigest.Compute(writer => {
            writer.Write(Revision); writer.Write(CellPitch); writer.Write(rooms.Count);
            foreach (var room in rooms) {
                writer.Write(room.Prefab); writer.Write((int)room.Category); writer.Write((int)room.Sockets);
                writer.Write(room.ReservedHalfExtent); writer.Write(room.ReservedHeadroom); writer.Write(room.Heavy is { } h ? (int)h : -1);
                writer.Write(room.NativeAssetVerified); writer.Write(room.NaturalIndex);
            }
        });
    }
    public static IReadOnlyList<RiftRoomTemplate> All { get; }
    public static IReadOnlyDictionary<string, RiftRoomTemplate> ByPrefab { get; }
    public static string ContentHash { get; }

    /// <summary>
    /// Rotates the low four bits left by quarterTurns, wrapping the top bits round. For example,
    /// 0b1001 turned once gives (0b10010 | 0b0001) &amp; 15 = 0b0011. Zero turns returns the mask
    /// unchanged. Any bit above the low four, or turns outside 0–3, throw.
    /// </summary>
    public static RiftSocket Rotate(RiftSocket sockets, int quarterTurns) {
        if (quarterTurns is < 0 or > 3 || ((int)sockets & ~15) != 0) throw new ArgumentOutOfRangeException();
        var bits = (int)sockets;
        return (RiftSocket)(((bits << quarterTurns) | (bits >> (4 - quarterTurns))) & 15);
    }
    /// <summary>
    /// Maps a unit grid step to the socket on that side; diagonals, zero and longer steps give
    /// None.
    /// </summary>
    public static RiftSocket Direction(int dx, int dz) => (dx, dz) switch {
        (0, 1) => RiftSocket.North, (1, 0) => RiftSocket.East, (0, -1) => RiftSocket.South, (-1, 0) => RiftSocket.West,
        _ => RiftSocket.None,
    };
    /// <summary>
    /// Both conclave roles share one category; an undefined role throws.
    /// </summary>
    public static RiftRoomCategory Category(RiftRoomRole role) => role switch {
        RiftRoomRole.Entry => RiftRoomCategory.Entry,
        RiftRoomRole.Passage => RiftRoomCategory.Passage,
        RiftRoomRole.Combat => RiftRoomCategory.Combat,
        RiftRoomRole.RequiredNamed => RiftRoomCategory.Named,
        RiftRoomRole.Guardian => RiftRoomCategory.Guardian,
        RiftRoomRole.OptionalNamed => RiftRoomCategory.Optional,
        RiftRoomRole.Conclave or RiftRoomRole.ConclaveNamed => RiftRoomCategory.Conclave,
        _ => throw new ArgumentOutOfRangeException(nameof(role)),
    };
}
/// <summary>
/// An immutable camera: a named eye position and the point it looks at, both in the room's
/// coordinates.
/// </summary>
public readonly struct RiftRoomReviewView {
    public RiftRoomReviewView(string name, float x, float y, float z, float targetX, float targetY, float targetZ) {
        Name = name; X = x; Y = y; Z = z; TargetX = targetX; TargetY = targetY; TargetZ = targetZ;
    }
    public string Name { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float TargetX { get; }
    public float TargetY { get; }
    public float TargetZ { get; }
}

public static class RiftRoomReviewViews {
    /// <summary>
    /// Margin kept between the camera and the floor, ceiling, walls and raised tiles in Clear and
    /// Approach.
    /// </summary>
    private const float CameraClearance = 0.2f;
    /// <summary>
    /// Views are proposed in a fixed order: two end views, one per opening, then four per ramp.
    /// Natural rooms are only snapped onto floor. Other rooms are checked and moved, and a view
    /// with no clear spot throws InvalidOperationException.
    /// </summary>
    public static IReadOnlyList<RiftRoomReviewView> Build(RiftRoomBlueprint room) {
        var proposals = new List<RiftRoomReviewView>();
        var approaches = new Dictionary<int, (float Base, float Outward, float Height)>();
        var cells = room.Floor.Where(t => !t.Timber).ToArray();
        foreach (var sign in new[] { -1, 1 }) {
            // For sign -1 this picks the lowest-Z non-timber cell and for +1 the highest,
            // preferring the cell nearest X = 0 on ties. First throws if the room has no
            // non-timber cell.
            var edge = cells.OrderBy(t => sign * t.Z).ThenBy(t => Math.Abs(t.X)).First();
            var target = room.Natural?.HeightAt(edge.X, edge.Z) ?? edge.Height;
            proposals.Add(new(sign < 0 ? "Overview" : "Reverse overview", edge.X, target + 1.8f, edge.Z,
                0, (room.Natural?.HeightAt(0, 0) ?? 0) + 1.8f, 0));
        }
        // Entrance cameras sit 2 units inside the half extent on the opening's axis, at terrain
        // height plus 1.8 (or 1.8 with no terrain), looking at the centre.
        foreach (var socket in new[] { RiftSocket.North, RiftSocket.East, RiftSocket.South, RiftSocket.West }.Where(s => room.Openings.HasFlag(s))) {
            int sx = socket switch { RiftSocket.West => -1, RiftSocket.East => 1, _ => 0 };
            int sz = socket switch { RiftSocket.South => -1, RiftSocket.North => 1, _ => 0 };
            float offset = room.HalfExtent - 2;
            var edge = room.Natural?.HeightAt(sx * offset, sz * offset) ?? 0;
            proposals.Add(new(socket + " entrance", sx * offset, edge + 1.8f, sz * offset,
                0, (room.Natural?.HeightAt(0, 0) ?? 0) + 1.8f, 0));
        }
        var runs = new List<(int Axis, int Start, int End, float Slope, float Low, float High)>();
        // Sloped timber tiles are grouped into columns by X. Within a column, a run extends while
        // the next tile is exactly 2 further in Z with the same slope. Heights are taken at tile
        // centres and Slope is rise per unit Z, so each run's ends are Height ∓ Slope. For
        // example, tiles at Z 1, 3 and 5 with slope 0.5 give Start 0 and End 6.
        foreach (var axis in room.Floor.Where(t => t.Timber && t.Slope != 0)
                     .GroupBy(t => t.X).OrderBy(g => g.Key)) {
            var ordered = axis.OrderBy(t => t.Z).ToArray();
            for (int start = 0; start < ordered.Length; start++) {
                int end = start;
                while (end + 1 < ordered.Length && ordered[end + 1].Z == ordered[end].Z + 2
                    && ordered[end + 1].Slope == ordered[start].Slope) end++;
                var first = ordered[start]; var last = ordered[end];
                var low = first.Height - first.Slope; var high = last.Height + last.Slope;
                runs.Add((axis.Key, first.Z - 1,
                    last.Z + 1, first.Slope, Math.Min(low, high), Math.Max(low, high)));
                start = end;
            }
        }
        int rampIndex = 0;
        // Columns with the same Z span, slope and side of X = 0 form one ramp whose X extent spans
        // them. The base camera stands 0.6 past the low end looking up the ramp, and the landing
        // stands 1.5 past the high end looking down. The side and foundation cameras sit 2.5
        // outside the ramp edge nearer X = 0.
        foreach (var ramp in runs.GroupBy(r => (r.Start, r.End, r.Slope, Sign: Math.Sign(r.Axis)))) {
            rampIndex++;
            float first = ramp.Min(r => r.Axis) - 1;
            float last = ramp.Max(r => r.Axis) + 1;
            float middle = (first + last) / 2;
            float signed = Math.Sign(ramp.Key.Slope);
            float lowEnd = signed > 0 ? ramp.Key.Start : ramp.Key.End;
            float highEnd = signed > 0 ? ramp.Key.End : ramp.Key.Start;
            float low = ramp.Min(r => r.Low), high = ramp.Max(r => r.High);
            string name = "Ramp " + rampIndex;
            // Each approach records the ramp edge Z, the outward direction and the level floor
            // height there. It is keyed by the index the next Add will use.
            approaches.Add(proposals.Count, (lowEnd, -signed, low));
            proposals.Add(new(name + " base", middle, low + 1.8f, lowEnd - signed * 0.6f, middle, high + 1, highEnd));
            approaches.Add(proposals.Count, (highEnd, signed, high));
            proposals.Add(new(name + " landing", middle, high + 1.8f, highEnd + signed * 1.5f, middle, low + 1, lowEnd));
            float side = ramp.Key.Sign > 0 ? first - 2.5f : last + 2.5f;
            float centre = (lowEnd + highEnd) / 2;
            proposals.Add(new(name + " side", side, (low + high) / 2 + 1.8f, centre,
                middle, (low + high) / 2, centre));
            proposals.Add(new(name + " foundation", side, 1.2f, centre, middle, 0.6f, centre));
        }
        // In natural rooms, a view more than 1 unit from every non-timber cell moves to the
        // nearest one (ties by Z, then X). It is raised to at least terrain plus 1.2, and no wall
        // or ceiling check follows.
        if (room.Natural is not null) {
            for (int index = 0; index < proposals.Count; index++) {
                var item = proposals[index];
                if (cells.Any(t => Math.Abs(t.X - item.X) <= 1 && Math.Abs(t.Z - item.Z) <= 1)) continue;
                var edge = cells.OrderBy(t => (t.X - item.X) * (t.X - item.X) + (t.Z - item.Z) * (t.Z - item.Z))
                    .ThenBy(t => t.Z).ThenBy(t => t.X).First();
                proposals[index] = new(item.Name, edge.X, Math.Max(
                    item.Y, room.Natural.HeightAt(edge.X, edge.Z) + 1.2f), edge.Z,
                    item.TargetX, item.TargetY, item.TargetZ);
            }
            return proposals.AsReadOnly();
        }
        var floorCells = new HashSet<(int X, int Z)>(cells.Select(t => (t.X, t.Z)));
        var raised = room.Floor.Where(t => t.Timber).ToArray();
        var walls = new List<(float X, float Z, float HalfX, float HalfZ, float OpeningHeight)>();
        bool Clear(float x, float y, float z) {
            // A camera is clear only if it sits strictly inside the floor and ceiling margins, all
            // four corners of its 0.4-wide square lie on floor cells, it hits no wall box, and it
            // stays above every nearby raised tile.
            if (y <= CameraClearance || y >= room.CeilingHeight - CameraClearance) return false;
            foreach (float px in new[] { -CameraClearance, CameraClearance }) foreach (float pz in new[] { -CameraClearance, CameraClearance }) {
                // Cells have odd centres and are 2 wide, so floor(c/2)*2+1 maps a coordinate to
                // its cell. For example, x = 2.3 gives 3 and x = -0.1 gives -1.
                if (!floorCells.Contains((
                    (int)Math.Floor((x + px) / 2) * 2 + 1,
                    (int)Math.Floor((z + pz) / 2) * 2 + 1))) return false;
            }
            foreach (var wall in walls) {
                // A wall blocks only at or above its opening height. Solid walls use 0, so they
                // block every height, while a doorway lets cameras pass below DoorHeight minus the
                // margin.
                if (y + CameraClearance >= wall.OpeningHeight && Math.Abs(x - wall.X) <= wall.HalfX + CameraClearance
                    && Math.Abs(z - wall.Z) <= wall.HalfZ + CameraClearance) return false;
            }
            foreach (var tile in raised) {
                if (Math.Abs(x - tile.X) > 1.2f
                    || Math.Abs(z - tile.Z) > 1.2f) continue;
                // Only tiles within 1.2 of the camera in both axes count. local is the camera's Z
                // offset on the tile, pushed by the margin toward the uphill side and clamped to
                // the tile, so the test uses the higher surface under the camera's square.
                float local = Math.Max(-1f, Math.Min(
                    1f, z - tile.Z + Math.Sign(tile.Slope) * CameraClearance));
                if (y - CameraClearance <= tile.Height + local * tile.Slope) return false;
            }
            return true;
        }
        // Every floor-cell side without a neighbouring cell becomes a wall box on that edge, 2
        // long and 1 thick. It counts as a doorway only on a side in Openings that lies on the
        // room's half extent, within half the door width of the axis.
        foreach (var tile in floorCells) foreach (var direction in new[] { (0, 2), (2, 0), (0, -2), (-2, 0) }) {
            if (floorCells.Contains((tile.X + direction.Item1, tile.Z + direction.Item2))) continue;
            float x = tile.X + direction.Item1 / 2f, z = tile.Z + direction.Item2 / 2f;
            var side = RiftRoomCatalogue.Direction(direction.Item1 / 2, direction.Item2 / 2);
            bool open = room.Openings.HasFlag(side) && ((direction.Item1 == 0
                && Math.Abs(z) == room.HalfExtent && Math.Abs(x) < room.DoorWidth * 0.5f)
                || (direction.Item2 == 0 && Math.Abs(x) == room.HalfExtent
                    && Math.Abs(z) < room.DoorWidth * 0.5f));
            walls.Add((x, z, direction.Item1 == 0 ? 1 : .5f, direction.Item1 == 0 ? .5f : 1,
                open ? room.DoorHeight : 0));
        }
        for (int index = 0; index < proposals.Count; index++) {
            int approachIndex = index;
            // Views without an approach entry are unconstrained. Ramp base and landing views must
            // stay at least the margin beyond the ramp edge on the outward side, with all four
            // corners over flat tiles at the approach height, so a moved view cannot land on the
            // sloped tiles.
            bool Approach(float x, float z) {
                if (!approaches.TryGetValue(approachIndex, out var approach)) return true;
                if ((z - approach.Base) * approach.Outward < CameraClearance) return false;
                foreach (var dx in new[] { -CameraClearance, CameraClearance })
                    foreach (var dz in new[] { -CameraClearance, CameraClearance })
                        if (!room.Floor.Any(t => t.Slope == 0
                            && Math.Abs(t.Height - approach.Height) < 0.001f
                            && Math.Abs(t.X - x - dx) <= 1f
                            && Math.Abs(t.Z - z - dz) <= 1f)) return false;
                return true;
            }
            var view = proposals[index];
            if (Clear(view.X, view.Y, view.Z)) continue;
            // Candidates are a 5 by 5 grid of points inside each non-timber cell, tried nearest
            // first with ties by Z, then X. The height and target stay as proposed.
            var offsets = new[] { -.75f, -.25f, 0f, .25f, .75f };
            var candidates = cells.SelectMany(t => offsets.SelectMany(dx => offsets.Select(dz => (X: t.X + dx, Z: t.Z + dz))))
                .OrderBy(p => (p.X - view.X) * (p.X - view.X) + (p.Z - view.Z) * (p.Z - view.Z))
                .ThenBy(p => p.Z).ThenBy(p => p.X);
            bool placed = false;
            foreach (var candidate in candidates) {
                if (!Approach(candidate.X, candidate.Z) || !Clear(candidate.X, view.Y, candidate.Z)) continue;
                proposals[index] = new(view.Name, candidate.X, view.Y, candidate.Z,
                    view.TargetX, view.TargetY, view.TargetZ);
                placed = true;
                break;
            }
            if (!placed) throw new InvalidOperationException("No clear roof-on camera for " + room.Template.Prefab + " " + view.Name);
        }
        return proposals.AsReadOnly();
    }
}
