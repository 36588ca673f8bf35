/*
 * Builds a schematic map for each of quests 1, 2 and 3 from the quest's landscape footprints. It
 * produces the outline of their union as deduplicated line segments, the extents of all vertices,
 * fixed landmarks and region names. Each footprint edge is split wherever another edge crosses it,
 * and a piece is kept only when points just either side of it differ in Landscape.Contains, so
 * seams where footprints overlap drop out. The three maps are built once when the type initialises
 * and are handed out by For; Region then names a point by z bands.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

// Canonical schematic map extents and features.
public sealed class QuestMapLayout
{
    private QuestMapLayout(int quest)
    {
        Landscape = QuestLandscapeLayout.For(quest);
        var segments = new List<Segment>();
        var seen = new HashSet<(int,int,int,int)>();
        // Extents start at opposite extremes so the first vertex sets them; with no footprints
        // they stay at float.MaxValue and float.MinValue.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var footprint in Landscape.Footprints)
        {
            foreach (var v in footprint.Vertices) { minX = Math.Min(minX, v.X); maxX = Math.Max(maxX, v.X); minZ = Math.Min(minZ, v.Z); maxZ = Math.Max(maxZ, v.Z); }
            for (int i = 0; i < footprint.Vertices.Count; i++)
            {
                var a = footprint.Vertices[i];
                // The modulo wraps the last vertex back to the first, closing the polygon.
                var b = footprint.Vertices[(i + 1) % footprint.Vertices.Count];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // A repeated vertex gives a zero-length edge, which would divide by zero in the
                // normal below.
                if (length < .001f) continue;
                var cuts = new List<float> { 0f, 1f };
                foreach (var other in Landscape.Footprints)
                    for (int j = 0; j < other.Vertices.Count; j++)
                    {
                        var p = other.Vertices[j]; var q = other.Vertices[(j + 1) % other.Vertices.Count];
                        float ex = q.X - p.X, ez = q.Z - p.Z, d = dx * ez - dz * ex;
                        // Parallel or collinear edges have no single crossing, so they never cut
                        // this edge.
                        if (Math.Abs(d) < 1e-6f) continue;
                        // This solves a + t·(dx,dz) = p + s·(ex,ez); for a=(0,0), b=(10,0),
                        // p=(4,-1), q=(4,1): d=20, t=0.4, s=0.5, a cut at x=4.
                        float t = ((p.X - a.X) * ez - (p.Z - a.Z) * ex) / d;
                        float s = ((p.X - a.X) * dz - (p.Z - a.Z) * dx) / d;
                        // A strict t leaves out this edge's own ends, which are already cuts; an
                        // inclusive s counts another edge that ends on this one.
                        if (t > 0 && t < 1 && s >= 0 && s <= 1) cuts.Add(t);
                    }
                cuts.Sort();
                for (int c = 1; c < cuts.Count; c++)
                {
                    float t0 = cuts[c - 1], t1 = cuts[c];
                    if ((t1 - t0) * length < .002f) continue;
                    float middle = (t0 + t1) * .5f;
                    float mx = a.X + dx * middle, mz = a.Z + dz * middle;
                    // This is the unit left-hand normal scaled to 0.003, used to probe both sides
                    // of the piece's midpoint.
                    float nx = -dz / length * .003f, nz = dx / length * .003f;
                    if (Landscape.Contains(mx + nx, mz + nz) == Landscape.Contains(mx - nx, mz - nz)) continue;
                    float sx = a.X + dx * t0, sz = a.Z + dz * t0, ex2 = a.X + dx * t1, ez2 = a.Z + dz * t1;
                    int sax = (int)MathF.Round(sx * 1000f), saz = (int)MathF.Round(sz * 1000f), ebx = (int)MathF.Round(ex2 * 1000f), ebz = (int)MathF.Round(ez2 * 1000f);
                    // Endpoints are rounded to thousandths and ordered, so the same piece traced
                    // in either direction yields one key.
                    var key = sax < ebx || (sax == ebx && saz < ebz) ? (sax, saz, ebx, ebz) : (ebx, ebz, sax, saz);
                    if (seen.Add(key)) segments.Add(new Segment(sx, sz, ex2, ez2));
                }
            }
        }
        Boundary = segments.AsReadOnly();
        Bounds = (minX, maxX, minZ, maxZ);
        var landmarks = new List<Landmark> { new("Entrance portal", Landscape.Exit.X, Landscape.Exit.Z) };
        if (quest == 1) landmarks.Add(new("Foreman’s remains", 30f, 111f));
        if (quest == 2) { landmarks.Add(new("Captive miner's cage", 0f, 140f)); landmarks.Add(new("Goblin-held work hall", 23f, 107f)); }
        if (quest == 3) { landmarks.Add(new("Balrog's bridge", 0f, 51f)); landmarks.Add(new("Altar of Rekindling", 0f, 166.5f)); }
        Landmarks = landmarks.AsReadOnly();
        Regions = Array.AsReadOnly(
            quest == 1 ? new[]{"Loading yard and shift shelter","Quarry and drainage gallery","Foreman’s survey room"} :
            quest == 2 ? new[]{"Entry gallery","Pump hall","Goblin-held work hall","Captive's cave"} :
                         new[]{"High cut gallery","Bridge over the abyss","Great excavation","Altar of Rekindling"});
    }
    public QuestLandscapeLayout Landscape { get; }
    private static readonly QuestMapLayout[] Maps = { new(1), new(2), new(3) };

    public readonly struct Segment
    {
        public readonly float AX, AZ, BX, BZ;
        internal Segment(float ax, float az, float bx, float bz) { AX=ax; AZ=az; BX=bx; BZ=bz; }
    }

    public readonly struct Landmark
    {
        public readonly string Name; public readonly float X, Z;
        internal Landmark(string name, float x, float z) { Name=name; X=x; Z=z; }
    }

    public ReadOnlyCollection<Segment> Boundary { get; }
    public ReadOnlyCollection<Landmark> Landmarks { get; }
    public ReadOnlyCollection<string> Regions { get; }
    public (float MinX, float MaxX, float MinZ, float MaxZ) Bounds { get; }

    public static QuestMapLayout For(int quest)
    {
        if (!QuestPreviewPlan.ValidQuest(quest)) throw new ArgumentOutOfRangeException(nameof(quest));
        // Maps holds quests 1, 2 and 3 at indices 0, 1 and 2.
        return Maps[quest - 1];
    }

    /// <summary>
    /// Any quest number other than 1 or 2 falls through to the third title, and the same holds for
    /// Setting.
    /// </summary>
    public string Title => Landscape.Quest switch { 1 => "The Last Shift", 2 => "The Lost Miner", _ => "The Heart Below" };

    public string Setting => Landscape.Quest switch { 1 => "Ashvein Approach", 2 => "Upper Workings", _ => "The Deep Forge" };

    /// <summary>
    /// Points outside the landscape get the setting name; inside points pick a band by z alone. For
    /// quest 2 at z=100, the point fails z&lt;72 and passes z&lt;127, giving the work hall.
    /// </summary>
    public string Region(float x, float z)
    {
        if (!Landscape.Contains(x, z)) return Setting;
        if (Landscape.Quest == 1) return Regions[z < 30 ? 0 : z < 87 ? 1 : 2];
        if (Landscape.Quest == 2) return Regions[z < 30 ? 0 : z < 72 ? 1 : z < 127 ? 2 : 3];
        return Regions[z < 27 ? 0 : z < 83 ? 1 : z < 151 ? 2 : 3];
    }
}
