/*
 * Lays out the Atlas graph for drawing. AtlasTreeLayout is a static facade over the catalogue's
 * shared AtlasMeshGeometry. The geometry places eight anchor nodes per branch, rotated 40 degrees
 * apart. It joins these anchors with eleven curved links, and each link is split into three edges
 * through two intermediate nodes, giving thirty suffixes and thirty-three edges per branch. Node
 * positions and sampled edge paths are stored with Y negated, while the curve math runs on
 * unflipped double anchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Beyond.Core;

/// <summary>Deterministic layout for the Atlas topology.</summary>
public static class AtlasTreeLayout
{
    public const string Revision = "atlas-layout-7-outer-ring-branches";
    public const float CanvasSize = 6400;
    public const float MaximumNodeRadius = 2850;
    public const float MinimumNodeSpacing = 80;

    /// <summary>
    /// All members forward to the geometry held by AtlasCatalogue, so layout and catalogue share
    /// one instance.
    /// </summary>
    public static IReadOnlyDictionary<string, (float X, float Y)> Positions => AtlasCatalogue.MeshGeometry.Positions;

    public static IReadOnlyDictionary<string, (float X, float Y)> BranchLabels
        => AtlasCatalogue.MeshGeometry.BranchLabels;

    public static IReadOnlyList<(float X, float Y)> EdgePath(AtlasEdge edge)
        => AtlasCatalogue.MeshGeometry.EdgePath(edge);
}

internal sealed class AtlasMeshGeometry
{
    private readonly Dictionary<string, IReadOnlyList<(float X, float Y)>> _paths;

    internal IReadOnlyList<AtlasEdge> Edges { get; }
    internal IReadOnlyDictionary<string, (float X, float Y)> Positions { get; }
    internal IReadOnlyDictionary<string, (float X, float Y)> BranchLabels { get; }

    /// <summary>Builds the node positions and sampled edge paths for the given branches.</summary>
    internal AtlasMeshGeometry(IReadOnlyList<string> branches)
    {
        // Samples per edge path.
        const int arc = 12;
        _paths = new Dictionary<string, IReadOnlyList<(float X, float Y)>>(StringComparer.Ordinal);

        Dictionary<string, (float X, float Y)> visualPositions = new(StringComparer.Ordinal)
        {
            ["start"] = (0, 0)
        };
        List<AtlasEdge> meshEdges = new();
        Dictionary<string, (float X, float Y)> branchLabels = new(StringComparer.Ordinal);
        // Holds unflipped double coordinates for the curve math; visualPositions holds the
        // Y-negated float copies used for drawing.
        Dictionary<string, (double X, double Y)> anchors = new(StringComparer.Ordinal) { ["start"] = (0, 0) };
        // Each array has one entry per branch and is indexed by branch, so at most nine branches
        // can be laid out; nine branches at 40 degrees apart fill the full circle.
        int[] trunkAngles = { 610, 650, 620, 690, 600, 660, 630, 680, 625 };
        int[] ringAngles = { 1250, 1370, 1280, 1410, 1290, 1340, 1260, 1390, 1320 };
        for (int b = 0; b < branches.Count; b++)
        {
            // Suffixes 23, 21, 11 and 19 sit along and beside the branch axis through Rotate.
            // Suffixes 24, 22, 12 and 20 come from Point, which turns them a few degrees off the
            // axis on fixed radii.
            foreach ((int suffix, (double x, double y)) in new[]
            {
                (23, Rotate(b, trunkAngles[b], 0)),
                (21, Rotate(b, 900 + b % 3 * 40, -260 - b % 2 * 35)),
                (11, Rotate(b, ringAngles[b], 0)),
                (19, Rotate(b, 1580 + b % 3 * 35, 260 + b % 2 * 25)),
                (24, Point(b, 2300, -10)), (22, Point(b, 2300, 10)),
                (12, Point(b, 2850, -13)), (20, Point(b, 2780, 14))
            })
            {
                anchors.Add(Name(b, suffix), (x, y));
                visualPositions.Add(Name(b, suffix), Flip((x, y)));
            }

            branchLabels.Add(branches[b], Flip(Rotate(b, 3060, 0)));
        }

        int current;
        // Linking runs in a second loop because the outer-ring and rejoin links reach into
        // neighbouring branches, whose anchors must already exist.
        for (current = 0; current < branches.Count; current++)
        {

            // The sixteen in-branch intermediate suffixes (1-10 and 13-18) are consumed in pairs
            // by the eight links below, and 25-30 serve the three ring and rejoin links.
            Queue<int> pool = new(Enumerable.Range(1, 10).Concat(Enumerable.Range(13, 6)));
            Queue<int> outerRing = new(Enumerable.Range(25, 6));
            void Connect(int from, int to, Queue<int> queue, string role)
                => Mesh(from == 0 ? "start" : Name(current, from), Name(current, to), queue, role);
            Connect(0, 23, pool, "entry");
            Connect(23, 21, pool, "inner-branch");
            Connect(23, 11, pool, "trunk");
            Connect(11, 19, pool, "side-branch");
            Connect(11, 24, pool, "ring-access");
            Connect(11, 22, pool, "ring-access");
            Connect(24, 12, pool, "specialization");
            Connect(22, 20, pool, "specialization");

            Connect(24, 22, outerRing, "outer-ring");
            // Node 22 sits 10 degrees past branch b's axis and the next branch's 24 sits 10
            // degrees before its own axis, so this arc spans 20 degrees of the 2300 ring; the
            // modulo wraps the last branch back to the first.
            Mesh(Name(current, 22), Name((current + 1) % branches.Count, 24), outerRing, "outer-ring");
            // Links this branch's 23 back to the previous branch's 11; its intermediate nodes take
            // the current branch's names.
            Mesh(Name(current, 23), Name((current + branches.Count - 1) % branches.Count, 11), outerRing,
                "inner-rejoin");

            // Every suffix must be consumed exactly once, otherwise the branch would contain nodes
            // with no position.
            if (pool.Count != 0 || outerRing.Count != 0) throw new InvalidOperationException("Unmapped Atlas passives.");
        }

        Edges = meshEdges.AsReadOnly();
        Positions = new ReadOnlyDictionary<string, (float X, float Y)>(visualPositions);
        BranchLabels = new ReadOnlyDictionary<string, (float X, float Y)>(branchLabels);

        string Name(int branch, int suffix)
            => branches[branch] + "." + suffix.ToString("D2", CultureInfo.InvariantCulture);
        (double X, double Y) Rotate(int branch, double radial, double across)
        {
            // Branch b's axis lies at -90 + 40b degrees. Rotate measures radial along that axis
            // and across perpendicular to it.
            double angle = (-90 + 40 * branch) * Math.PI / 180;
            return (radial * Math.Cos(angle) - across * Math.Sin(angle),
                    radial * Math.Sin(angle) + across * Math.Cos(angle));
        }
        (double X, double Y) Point(int branch, double radius, double offset)
        {
            // Here offset is an angle in degrees added to the axis, not a distance.
            double angle = (-90 + 40 * branch + offset) * Math.PI / 180;
            return (radius * Math.Cos(angle), radius * Math.Sin(angle));
        }
        static (float X, float Y) Flip((double X, double Y) point) => ((float)point.X, (float)-point.Y);
        void Mesh(string from, string to, Queue<int> pool, string role)
        {
            var a = anchors[from];
            var b = anchors[to];
            // Intermediate nodes are named under the branch being linked even when the link ends
            // in a neighbouring branch.
            string first = Name(current, pool.Dequeue()), second = Name(current, pool.Dequeue());
            string[] chain = { from, first, second, to };
            Func<double, (double X, double Y)> curve;
            if (role == "outer-ring")
            {
                // Ring links follow a circular arc of radius 2300 from a to b. The loop adds full
                // turns so that the arc always runs forward even when Atan2 wraps past pi.
                double start = Math.Atan2(a.Y, a.X), end = Math.Atan2(b.Y, b.X);
                while (end < start) end += Math.PI * 2;
                curve = t => (2300 * Math.Cos(start + (end - start) * t),
                              2300 * Math.Sin(start + (end - start) * t));
            }
            else
            {
                double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
                int bend = role switch { "trunk" => 35, "inner-branch" => -22, "side-branch" => 20,
                    "inner-rejoin" => -25, "specialization" => 25, _ => 0 };
                // A straight line bowed sideways by bend units along the unit normal; sin(t*pi) is
                // zero at both ends, so the endpoints stay put and the bulge is largest at the
                // middle.
                curve = t => (a.X + dx * t - dy / length * bend * Math.Sin(t * Math.PI),
                              a.Y + dy * t + dx / length * bend * Math.Sin(t * Math.PI));
            }

            // The nodes sit at thirds of the curve, where the bow is about 0.87 of bend.
            visualPositions.Add(first, Flip(curve(1.0 / 3)));
            visualPositions.Add(second, Flip(curve(2.0 / 3)));
            for (int i = 1; i < chain.Length; i++)
            {
                var edge = new AtlasEdge(chain[i - 1], chain[i]);
                meshEdges.Add(edge);
                double start = (i - 1) / 3.0, end = i / 3.0;
                var sampled = Enumerable.Range(0, arc + 1)
                    .Select(j => Flip(curve(start + (end - start) * j / arc))).ToArray();
                // Each path has arc + 1 points, and its ends are set to the stored node positions
                // so that drawn paths meet the nodes exactly.
                sampled[0] = visualPositions[edge.A];
                sampled[^1] = visualPositions[edge.B];
                _paths.Add(Key(edge.A, edge.B), Array.AsReadOnly(sampled));
            }
        }
    }

    private static string Key(string a, string b) => a + "|" + b;

    internal IReadOnlyList<(float X, float Y)> EdgePath(AtlasEdge edge)
    {
        // Paths are stored only in link direction; a reversed request gets a reversed copy.
        if (_paths.TryGetValue(Key(edge.A, edge.B), out IReadOnlyList<(float X, float Y)>? path))
            return path;
        if (_paths.TryGetValue(Key(edge.B, edge.A), out path))
            return Array.AsReadOnly(path.Reverse().ToArray());
        throw new ArgumentException("Atlas drawing requested an unrelated edge.", nameof(edge));
    }
}
