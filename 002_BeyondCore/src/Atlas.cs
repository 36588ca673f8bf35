/*
 * Validates and builds Atlas allocations: sets of node ids that must be known, unique, paid for
 * with earned points and connected to the "start" centre through a neighbour graph.
 * AtlasAllocation produces AtlasSnapshot objects, and each one sums its nodes' effects into capped
 * stat totals through AtlasEffects and hashes the result with RiftDigest. Refunding and
 * path-adding compute a new node set and pass it back through TryCreate, so a changed snapshot
 * meets the same checks as a fresh one. Snapshots whose revision is not "beyond-atlas-7" count as
 * legacy, read the historical catalogue, and are refused by the refund and path operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;

namespace Beyond.Core;

public readonly struct AtlasEffect
{
    public AtlasEffect(AtlasStat stat, int value) { Stat = stat; Value = value; }
    public AtlasStat Stat { get; }
    public int Value { get; }
}

public sealed class AtlasNode
{
    /// <summary>
    /// The effects are copied into a new array, so later changes to the source sequence don't reach
    /// the node.
    /// </summary>
    internal AtlasNode(string id, string branch, string name, AtlasNodeKind kind, IEnumerable<AtlasEffect> effects, string reward, string challenge)
    { Id = id; Branch = branch; Name = name; Kind = kind; Effects = Array.AsReadOnly(effects.ToArray()); Reward = reward; Challenge = challenge; }
    public string Id { get; }
    public string Branch { get; }
    public string Name { get; }
    public AtlasNodeKind Kind { get; }
    public IReadOnlyList<AtlasEffect> Effects { get; }
    public string Reward { get; }
    public string Challenge { get; }
    /// <summary>
    /// Every node costs one point, which is why TryCreateForTopology compares the allocation count
    /// directly with earned points.
    /// </summary>
    public int Cost => 1;
}

public readonly struct AtlasEdge
{
    public AtlasEdge(string a, string b) { A = a; B = b; }
    public string A { get; }
    public string B { get; }
}

/// <summary>
/// Holds one total per AtlasStat, stored at the index of the stat's integer value.
/// </summary>
public sealed class AtlasEffects
{
    private readonly int[] _values;
    internal AtlasEffects(IEnumerable<string> nodes, bool historical = false)
    {
        _values = new int[Enum.GetValues(typeof(AtlasStat)).Length];
        // SearchRadius (another name for MinimumUniqueCandidates) has a base of 1 before any node
        // adds to it; each node then adds its value - 1.
        _values[(int)AtlasStat.SearchRadius] = 1;
        foreach (string id in nodes)
            foreach (AtlasEffect effect in (historical ? AtlasCatalogue.HistoricalById : AtlasCatalogue.ById)[id].Effects)
                _values[(int)effect.Stat] = checked(_values[(int)effect.Stat] + (effect.Stat == AtlasStat.MinimumUniqueCandidates ? effect.Value - 1 : effect.Value));
        // Caps are applied only after all nodes are summed, so a running total may pass its cap
        // before being cut back.
        foreach (AtlasStat stat in Enum.GetValues(typeof(AtlasStat)))
            _values[(int)stat] = Math.Min(_values[(int)stat], AtlasCatalogue.Cap(stat));
    }
    /// <summary>
    /// An undefined stat value throws here instead of indexing past the array or reading another
    /// stat's slot.
    /// </summary>
    public int this[AtlasStat stat] => Enum.IsDefined(typeof(AtlasStat), stat) ? _values[(int)stat] : throw new ArgumentOutOfRangeException(nameof(stat));
    /// <summary>
    /// Ratio stats are stored in ten-thousandths, so a total of 2500 reads as 0.25.
    /// </summary>
    public double Fraction(AtlasStat stat) => AtlasCatalogue.IsRatio(stat) ? this[stat] / 10000d : throw new ArgumentException("Effect is a count, not a ratio.", nameof(stat));
    /// <summary>
    /// Writes every total in index order; the snapshot hash depends on this order.
    /// </summary>
    internal void Write(BinaryWriter writer) { foreach (int value in _values) writer.Write(value); }
}

public sealed class AtlasSnapshot
{
    /// <summary>
    /// Any revision other than beyond-atlas-7 resolves effects through the historical catalogue.
    /// </summary>
    internal AtlasSnapshot(string[] nodes, AtlasAffixFocus focus, string catalogueRevision = "beyond-atlas-7")
    {
        Nodes = Array.AsReadOnly(nodes); Focus = focus;
        Effects = new AtlasEffects(nodes, catalogueRevision != "beyond-atlas-7");
        CatalogueRevision = catalogueRevision;
        // The hash covers a format tag, the catalogue hash, the revision, the focus, the node
        // count, each node and the capped totals. TryCreateForTopology passes nodes in sorted
        // order, so equal allocations hash alike.
        ContentHash = RiftDigest.Compute(writer =>
        {
            writer.Write("beyond-atlas-snapshot-1");
            writer.Write(AtlasCatalogue.ContentHash);
            writer.Write(catalogueRevision);
            writer.Write((int)focus); writer.Write(nodes.Length);
            foreach (string node in nodes) writer.Write(node);
            Effects.Write(writer);
        });
    }
    public ReadOnlyCollection<string> Nodes { get; }
    public AtlasAffixFocus Focus { get; }
    public AtlasEffects Effects { get; }
    public string ContentHash { get; }
    public string CatalogueRevision { get; }
    public bool IsLegacy => CatalogueRevision != "beyond-atlas-7";
    public int Spent => Nodes.Count;
}

public static class AtlasAllocation
{
    public const int PointLimit = 120; public const string Centre = "start";

    /// <summary>
    /// Uses the current catalogue and neighbour graph; TryCreateLegacy instead uses the
    /// beyond-atlas-1 graph with historical nodes.
    /// </summary>
    public static bool TryCreate(IEnumerable<string> nodes, int earned, AtlasAffixFocus focus, out AtlasSnapshot snapshot, out string reason) =>
        TryCreateForTopology(nodes, earned, focus, AtlasCatalogue.Neighbours, "beyond-atlas-7", out snapshot, out reason);

    public static bool TryCreateLegacy(IEnumerable<string> nodes, int earned, AtlasAffixFocus focus, out AtlasSnapshot snapshot, out string reason) =>
        TryCreateForTopology(nodes, earned, focus, AtlasCatalogue.LegacyNeighbours, "beyond-atlas-1", out snapshot, out reason);

    /// <summary>
    /// Accepts only expanded predecessor revisions and picks the neighbour graph for revision 6,
    /// revision 5 or any other such revision. It then also requires each node's branch to be
    /// allowed in that revision.
    /// </summary>
    internal static bool TryCreatePredecessor(string catalogue, IEnumerable<string> nodes, int earned, AtlasAffixFocus focus,
        out AtlasSnapshot snapshot, out string reason)
    {
        snapshot = null!;
        if (!AtlasCatalogue.IsExpandedPredecessor(catalogue)) { reason = "Unsupported Atlas catalogue; original retained."; return false; }
        IReadOnlyDictionary<string, IReadOnlyList<string>> neighbours = catalogue switch
        {
            "beyond-atlas-6" => AtlasCatalogue.MeshPredecessorNeighbours,
            "beyond-atlas-5" => AtlasCatalogue.PreviousNeighbours,
            _ => AtlasCatalogue.ExpandedNeighbours
        };
        if (!TryCreateForTopology(nodes, earned, focus, neighbours, catalogue, out AtlasSnapshot result, out reason)) return false;
        foreach (string node in result.Nodes) if (!AtlasCatalogue.HistoricalBranchAllowed(catalogue, AtlasCatalogue.HistoricalById[node].Branch))
        { reason = "Unsupported Atlas node in the previous catalogue; original retained."; return false; }
        snapshot = result; reason = "";
        return true;
    }

    /// <summary>
    /// Checks run in this order: the arguments, then each id, then earned points, then connectivity
    /// to the centre.
    /// </summary>
    private static bool TryCreateForTopology(IEnumerable<string> nodes, int earned, AtlasAffixFocus focus,
        IReadOnlyDictionary<string, IReadOnlyList<string>> neighbours, string catalogueRevision, out AtlasSnapshot snapshot, out string reason)
    {
        snapshot = null!;
        if (nodes == null || earned < 0 || earned > PointLimit || !Enum.IsDefined(typeof(AtlasAffixFocus), focus)) { reason = "Invalid Atlas points, focus or allocation."; return false; }
        var allocation = new HashSet<string>(StringComparer.Ordinal);
        IReadOnlyDictionary<string, AtlasNode> catalogue = catalogueRevision == "beyond-atlas-7" ? AtlasCatalogue.ById : AtlasCatalogue.HistoricalById;
        foreach (string id in nodes)
        {
            // The limit is checked before each id is added, so a 121st entry fails here even when
            // it repeats an earlier id.
            if (allocation.Count >= PointLimit) { reason = "Atlas allocation exceeds 120 nodes."; return false; }
            // The centre is implicit and never stored. An id must exist both in the catalogue and
            // in the neighbour graph, and a false result from Add catches repeats.
            if (id == null || id == Centre || id.Length > 48 || !catalogue.ContainsKey(id) || !neighbours.ContainsKey(id) || !allocation.Add(id)) { reason = "Unknown or duplicate Atlas node."; return false; }
        }
        // For example, 10 nodes with 9 earned points fail.
        if (allocation.Count > earned) { reason = "Insufficient earned Atlas points."; return false; }
        // A breadth-first search from the centre that walks only through allocated nodes.
        var seen = new HashSet<string>(StringComparer.Ordinal) { Centre };
        var pending = new Queue<string>(); pending.Enqueue(Centre);
        while (pending.Count > 0)
            foreach (string next in neighbours[pending.Dequeue()])
                if (allocation.Contains(next) && seen.Add(next)) pending.Enqueue(next);
        // seen also holds the centre, hence the + 1. For example, for {a, b} where only a touches
        // the centre and b touches only c, seen ends at 2, not 3.
        if (seen.Count != allocation.Count + 1) { reason = "Atlas nodes must connect to the centre."; return false; }
        // The ordinal sort makes the snapshot independent of input order.
        string[] ordered = allocation.OrderBy(id => id, StringComparer.Ordinal).ToArray();
        snapshot = new AtlasSnapshot(ordered, focus, catalogueRevision); reason = ""; return true;
    }

    /// <summary>
    /// Removes the node together with every node that would lose its link to the centre, then
    /// rebuilds through TryCreate, so earned points are checked again.
    /// </summary>
    public static bool TryRefund(AtlasSnapshot allocation, string node, int earned, out AtlasSnapshot result, out string reason)
    {
        if (allocation == null) throw new ArgumentNullException(nameof(allocation));
        if (allocation.IsLegacy) { result = null!; reason = "Review and rebuild the legacy Atlas before refunding points."; return false; }
        if (!allocation.Nodes.Contains(node)) { result = null!; reason = "Node is not allocated."; return false; }
        var removed = new HashSet<string>(GetRefundSelection(allocation, new[] { node }), StringComparer.Ordinal);
        return TryCreate(allocation.Nodes.Where(id => !removed.Contains(id)), earned, allocation.Focus, out result, out reason);
    }

    /// <summary>
    /// Returns the requested nodes plus every allocated node that can't be reached from the centre
    /// once they are gone, kept in the snapshot's sorted order.
    /// </summary>
    public static IReadOnlyList<string> GetRefundSelection(AtlasSnapshot allocation, IEnumerable<string> requestedNodes)
    {
        if (allocation == null) throw new ArgumentNullException(nameof(allocation));
        if (allocation.IsLegacy) throw new InvalidOperationException("Review and rebuild the legacy Atlas before changing its allocation.");
        if (requestedNodes == null) throw new ArgumentNullException(nameof(requestedNodes));
        var removed = new HashSet<string>(allocation.Nodes, StringComparer.Ordinal);
        int roots = 0;
        foreach (string node in requestedNodes)
        {
            // roots counts every entry, repeats included, so more than 120 entries throw even if
            // they name the same node.
            if (++roots > PointLimit || node == null || !allocation.Nodes.Contains(node))
                throw new ArgumentException("Refund roots must be allocated Atlas nodes within the point limit.", nameof(requestedNodes));
            removed.Remove(node);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal) { Centre };
        var pending = new Queue<string>(); pending.Enqueue(Centre);
        while (pending.Count > 0)
            foreach (string next in AtlasCatalogue.Neighbours[pending.Dequeue()])
                if (removed.Contains(next) && seen.Add(next)) pending.Enqueue(next);
        // Requested roots were taken out of the walkable set, so they are never reached and always
        // land in the result.
        return Array.AsReadOnly(allocation.Nodes.Where(id => !seen.Contains(id)).ToArray());
    }

    /// <summary>
    /// Finds the cheapest route from the centre to the target, where already chosen nodes cost 0
    /// and others cost 1. It adds that route and validates the result through TryCreate.
    /// </summary>
    public static bool TryAddPath(AtlasSnapshot allocation, string target, int earned, out AtlasSnapshot result, out string reason)
    {
        result = null!;
        if (allocation == null) throw new ArgumentNullException(nameof(allocation));
        if (allocation.IsLegacy) { reason = "Review and rebuild the legacy Atlas before learning nodes."; return false; }
        if (!AtlasCatalogue.ById.ContainsKey(target)) { reason = "Unknown Atlas node."; return false; }
        var chosen = new HashSet<string>(allocation.Nodes, StringComparer.Ordinal);
        var cost = new Dictionary<string, int>(StringComparer.Ordinal) { [Centre] = 0 };
        var previous = new Dictionary<string, string>(StringComparer.Ordinal);
        // A 0-1 breadth-first search: free steps go to the front of the deque and paid steps to
        // the back, so nodes are settled in order of cost, and a cheaper later route overwrites
        // cost and previous.
        var pending = new LinkedList<string>(); pending.AddFirst(Centre);
        while (pending.Count > 0)
        {
            string current = pending.First!.Value; pending.RemoveFirst();
            foreach (string next in AtlasCatalogue.Neighbours[current])
            {
                // The centre keeps cost 0 and has no previous entry, which is what stops the walk
                // back from the target.
                if (next == Centre) continue;
                int stepCost = chosen.Contains(next) ? 0 : 1, nextCost = cost[current] + stepCost;
                if (!cost.TryGetValue(next, out int knownCost) || knownCost > nextCost)
                {
                    cost[next] = nextCost; previous[next] = current;
                    if (stepCost == 0) pending.AddFirst(next); else pending.AddLast(next);
                }
            }
        }
        if (!cost.ContainsKey(target)) { reason = "No compatible Atlas path."; return false; }
        // Nodes on the route that are already chosen are added again without effect, because
        // chosen is a set.
        for (string node = target; node != Centre; node = previous[node]) chosen.Add(node);
        // Points are checked only here; for example, a route of 3 new nodes on 8 allocated ones
        // needs at least 11 earned.
        return TryCreate(chosen, earned, allocation.Focus, out result, out reason);
    }
}
