/*
 * Builds, once during type initialisation, a fixed catalogue of atlas nodes for nine branches,
 * their edges, adjacency maps for several revisions, a fixed limit per stat, and a content digest.
 * AddBranches calls Branch once per branch to emit 40 nodes and the routes between them. The
 * static constructor then adds cross-branch ring edges in stages and snapshots a neighbour map
 * after each stage for older revisions. It also derives a smaller legacy layout from the first 24
 * nodes of the seven original branches, trims every branch to 30 nodes and takes the current edges
 * from AtlasMeshGeometry. ContentHash writes the current revision, nodes, edges and every stat's
 * Cap through RiftDigest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Beyond.Core;

public static class AtlasCatalogue
{
    /// <summary>
    /// The current revision and the only revision string written into ContentHash;
    /// IsExpandedPredecessor and HistoricalBranchAllowed both return false for it.
    /// </summary>
    public const string Revision = "beyond-atlas-7";
    /// <summary>
    /// Historical revision names, newest first; IsExpandedPredecessor accepts atlas-2 through
    /// atlas-6, while LegacyRevision matches neither that check nor any case in
    /// HistoricalBranchAllowed.
    /// </summary>
    public const string MeshPredecessorRevision = "beyond-atlas-6";
    public const string PreviousRevision = "beyond-atlas-5";
    public const string PotentialRevision = "beyond-atlas-4";
    public const string BloodmistRevision = "beyond-atlas-3";
    public const string ExpandedRevision = "beyond-atlas-2";
    public const string LegacyRevision = "beyond-atlas-1";
    /// <summary>
    /// Current-revision nodes: every branch trimmed to suffixes .01 to .30, so 9 × 30 = 270 nodes
    /// in AddBranches order.
    /// </summary>
    public static IReadOnlyList<AtlasNode> Nodes { get; }
    /// <summary>
    /// Current-revision edges, taken wholesale from AtlasMeshGeometry rather than from the routes
    /// Branch adds.
    /// </summary>
    public static IReadOnlyList<AtlasEdge> Edges { get; }
    /// <summary>
    /// Order matters: the first seven entries form the ring in the static constructor, where
    /// Branches[6] wraps to Branches[0], and the last two are joined after it; each name needs a
    /// matching case in Branch's terminal switch.
    /// </summary>
    public static IReadOnlyList<string> Branches { get; } = Array.AsReadOnly(new[]
    {
        "bounty", "fortune", "relics", "conclave", "artifice", "ascension", "depths", "bloodmist", "potential"
    });
    /// <summary>
    /// Lookup over Nodes only, so ids .31 to .40 are absent here but present in HistoricalById.
    /// </summary>
    public static IReadOnlyDictionary<string, AtlasNode> ById { get; }
    /// <summary>
    /// All 360 nodes (9 branches × 40) as built by AddBranches, before the trim to 30 per branch.
    /// </summary>
    internal static IReadOnlyDictionary<string, AtlasNode> HistoricalById { get; }
    /// <summary>
    /// Adjacency for atlas-6: every Branch route plus the nine-branch ring of .39 to .40 edges,
    /// with the direct depths-to-bounty link removed.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> MeshPredecessorNeighbours { get; }
    /// <summary>
    /// Built from Branches; its Edges become Edges and feed Neighbours, so each endpoint it emits
    /// must be "start" or an id in Nodes, or BuildNeighbours throws during type initialisation.
    /// </summary>
    internal static AtlasMeshGeometry MeshGeometry { get; }
    /// <summary>
    /// Current adjacency over Nodes and Edges, including a "start" key.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Neighbours { get; }
    /// <summary>
    /// Adjacency for atlas-5: the seven-branch ring plus depths → bloodmist → potential → bounty,
    /// so depths.39 links to both bounty.40 and bloodmist.40, and bounty.40 has two ring
    /// neighbours.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> PreviousNeighbours { get; }
    /// <summary>
    /// Adjacency with only the seven-branch ring; bloodmist and potential nodes are present as keys
    /// but connect to the rest only through "start".
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> ExpandedNeighbours { get; }
    /// <summary>
    /// Ids .01 to .24 of the seven original branches, 168 in all, in AddBranches order.
    /// </summary>
    public static IReadOnlyList<string> LegacyNodeIds { get; }
    /// <summary>
    /// Edges from AddLegacyEdges only, with none of the Branch routes or ring links.
    /// </summary>
    public static IReadOnlyList<AtlasEdge> LegacyEdges { get; }
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> LegacyNeighbours { get; }
    /// <summary>
    /// Digest of the current catalogue, computed once in the static constructor.
    /// </summary>
    public static string ContentHash { get; }
    /// <summary>
    /// True for atlas-2 to atlas-6. False for Revision, LegacyRevision, null or any other string,
    /// since it is a chain of ordinal equality tests.
    /// </summary>
    public static bool IsExpandedPredecessor(string revision) =>
        revision == MeshPredecessorRevision
        || revision == PreviousRevision
        || revision == PotentialRevision
        || revision == BloodmistRevision
        || revision == ExpandedRevision;
    /// <summary>
    /// Gives the same answer as IsExpandedPredecessor for every input.
    /// </summary>
    public static bool IsAdditivePredecessor(string revision) => IsExpandedPredecessor(revision);
    /// <summary>
    /// Which branches a historical revision may use. atlas-2 allows the seven original branches,
    /// atlas-3 adds bloodmist, and atlas-4 to atlas-6 allow all nine in Branches. Revision,
    /// LegacyRevision and unknown strings fall through to false.
    /// </summary>
    internal static bool HistoricalBranchAllowed(string revision, string branch) => revision switch
    {
        ExpandedRevision => IsOriginalBranch(branch),
        BloodmistRevision => IsOriginalBranch(branch) || branch == "bloodmist",
        PotentialRevision or PreviousRevision or MeshPredecessorRevision => Branches.Contains(branch),
        _ => false,
    };
    /// <summary>
    /// The seven branches used by the legacy layout and the first ring; the same as Branches
    /// without bloodmist and potential.
    /// </summary>
    private static bool IsOriginalBranch(string branch) => branch is "bounty" or "relics" or "depths" or
        "fortune" or "conclave" or "artifice" or "ascension";
    /// <summary>
    /// Builds an undirected adjacency map by adding each edge in both directions: edge (start,
    /// bounty.01) puts bounty.01 under start and start under bounty.01. A duplicate id makes Add
    /// throw, and an edge endpoint that is neither an id nor "start" makes the indexer throw
    /// KeyNotFoundException. A repeated edge produces repeated neighbour entries, and each list
    /// keeps edge insertion order.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildNeighbours(IEnumerable<string> ids, IReadOnlyList<AtlasEdge> edges)
    {
        // "start" is seeded explicitly because it is never in the node lists, yet every branch's
        // first edge hangs off it.
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal) { ["start"] = new() };
        foreach (var id in ids) map.Add(id, new());
        foreach (var edge in edges) { map[edge.A].Add(edge.B); map[edge.B].Add(edge.A); }
        // Copies into a fresh dictionary of read-only list wrappers, so callers cannot add or
        // remove neighbours.
        return new ReadOnlyDictionary<string, IReadOnlyList<string>>(map.ToDictionary(pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.AsReadOnly(), StringComparer.Ordinal));
    }
    /// <summary>
    /// Runs once, on first access to the class; a throw here (bad edge endpoint, duplicate id,
    /// missing Cap case) leaves the type unusable. The steps are ordered so each historical
    /// neighbour map captures the edges list at a given stage before later steps change it.
    /// </summary>
    static AtlasCatalogue()
    {
        var nodes = new List<AtlasNode>();
        var edges = new List<AtlasEdge>();
        // Fills nodes with 40 per branch, and fills edges with each branch's start link and
        // internal routes.
        AddBranches(nodes, edges);
        // Joins each original branch's .39 node to the next branch's .40, wrapping at seven:
        // branch = 6 gives depths.39–bounty.40.
        for (var branch = 0; branch < 7; branch++) edges.Add(new AtlasEdge(Branches[branch] + ".39", Branches[(branch + 1) % 7] + ".40"));
        // Snapshot taken before bloodmist and potential join the ring.
        ExpandedNeighbours = BuildNeighbours(nodes.Select(node => node.Id), edges);
        // Inserts bloodmist and potential into the ring between depths and bounty; the old
        // depths–bounty edge stays for now, so PreviousNeighbours keeps both.
        edges.Add(new AtlasEdge("depths.39", "bloodmist.40"));
        edges.Add(new AtlasEdge("bloodmist.39", "potential.40"));
        edges.Add(new AtlasEdge("potential.39", "bounty.40"));
        // Snapshot holding both the old wrap edge and the new nine-branch path.
        PreviousNeighbours = BuildNeighbours(nodes.Select(node => node.Id), edges);
        // Drops the wrap edge added at branch = 6. The match checks direction, which works because
        // that edge was added as (depths.39, bounty.40).
        edges.RemoveAll(edge => edge.A == "depths.39" && edge.B == "bounty.40");
        // Snapshot of the final nine-branch ring over full 40-node branches.
        MeshPredecessorNeighbours = BuildNeighbours(nodes.Select(node => node.Id), edges);
        // Captured while nodes still holds all 40 per branch.
        HistoricalById = new ReadOnlyDictionary<string, AtlasNode>(nodes.ToDictionary(n => n.Id, StringComparer.Ordinal));
        // Parses the suffix after the last dot as an integer, so "relics.24" gives 24 and is kept
        // while "relics.25" is not; bloodmist and potential are left out entirely.
        LegacyNodeIds = Array.AsReadOnly(nodes
            .Where(node => IsOriginalBranch(node.Branch) && int.Parse(node.Id[(node.Id.LastIndexOf('.') + 1)..], CultureInfo.InvariantCulture) <= 24)
            .Select(node => node.Id)
            .ToArray());
        var legacyEdges = new List<AtlasEdge>();
        // Iterates in Branches order, which keeps the legacy edge order stable.
        foreach (var branch in Branches.Where(IsOriginalBranch)) AddLegacyEdges(legacyEdges, branch);
        LegacyEdges = legacyEdges.AsReadOnly();
        // Keys are "start" plus the 168 legacy ids; every legacy edge endpoint lies in .01 to .24,
        // so each lookup finds its key.
        LegacyNeighbours = BuildNeighbours(LegacyNodeIds, LegacyEdges);
        // Trims every branch to .01–.30. This changes the same list HistoricalById was built from,
        // which is why that dictionary was filled earlier.
        nodes.RemoveAll(node => int.Parse(node.Id[(node.Id.LastIndexOf('.') + 1)..], CultureInfo.InvariantCulture) > 30);
        MeshGeometry = new AtlasMeshGeometry(Branches);
        // Replaces, rather than extends, the Branch routes and ring edges for the current
        // revision.
        edges = new List<AtlasEdge>(MeshGeometry.Edges);
        Nodes = nodes.AsReadOnly();
        Edges = edges.AsReadOnly();
        ById = new ReadOnlyDictionary<string, AtlasNode>(nodes.ToDictionary(n => n.Id, StringComparer.Ordinal));
        // The ring links on .39 and .40 are absent here, since both those nodes and the Branch
        // edges were dropped.
        Neighbours = BuildNeighbours(nodes.Select(node => node.Id), Edges);
        // Writes the revision, node count, each node's fields and effects, the edge count and
        // pairs, then every stat's Cap in enum order. Reordering nodes, edges or enum members
        // changes the written sequence.
        ContentHash = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision); writer.Write(nodes.Count);
            foreach (var n in nodes)
            {
                writer.Write(n.Id); writer.Write(n.Branch); writer.Write(n.Name); writer.Write((int)n.Kind);
                writer.Write(n.Reward); writer.Write(n.Challenge); writer.Write(n.Effects.Count);
                foreach (var e in n.Effects) { writer.Write((int)e.Stat); writer.Write(e.Value); }
            }
            writer.Write(edges.Count); foreach (var e in edges) { writer.Write(e.A); writer.Write(e.B); }
            // Enum.GetValues covers every AtlasStat member, so a member without a case in Cap
            // throws here during type initialisation.
            foreach (AtlasStat stat in Enum.GetValues(typeof(AtlasStat))) writer.Write(Cap(stat));
        });
    }
    /// <summary>
    /// Stats treated as ratio-valued; each one listed here has a Cap of 10 000 or more.
    /// </summary>
    public static bool IsRatio(AtlasStat stat) =>
        stat is AtlasStat.ClearCoins
            or AtlasStat.Bounty
            or AtlasStat.EliteBounty
            or AtlasStat.Health
            or AtlasStat.Damage
            or AtlasStat.NamedHealth
            or AtlasStat.UniqueChance
            or AtlasStat.AffixFamilyWeight
            or AtlasStat.AffixTierWeight
            or AtlasStat.Packs
            or AtlasStat.EliteMix
            or AtlasStat.ExtraUniqueCandidate
            or AtlasStat.DuplicateChance
            or AtlasStat.RareChance
            or AtlasStat.EssenceChance
            or AtlasStat.ConclaveChance
            or AtlasStat.ConclaveBounty
            or AtlasStat.ConclaveNamedChance
            or AtlasStat.SideRouteBounty
            or AtlasStat.TwinBossChance
            or AtlasStat.BloodmistChance
            or AtlasStat.BloodmistBounty
            or AtlasStat.BloodmistHealth
            or AtlasStat.PotentialChance;
    /// <summary>
    /// Returns a fixed integer per stat. Ratio stats get 10 000, 50 000, 100 000 or int.MaxValue,
    /// and counted stats get small values from 1 to 6. Unlisted members throw, and the static
    /// constructor calls this for every member.
    /// </summary>
    public static int Cap(AtlasStat stat) => stat switch
    {
        AtlasStat.ClearCoins or AtlasStat.Bounty or AtlasStat.EliteBounty or AtlasStat.Health or AtlasStat.NamedHealth or AtlasStat.UniqueChance or AtlasStat.AffixFamilyWeight or AtlasStat.AffixTierWeight or AtlasStat.EssenceChance or AtlasStat.ConclaveBounty or AtlasStat.SideRouteBounty or AtlasStat.BloodmistBounty or AtlasStat.BloodmistHealth => 50_000,
        AtlasStat.Packs => 100_000,
        AtlasStat.Damage or AtlasStat.EliteMix or AtlasStat.ExtraUniqueCandidate or AtlasStat.DuplicateChance or AtlasStat.RareChance or AtlasStat.ConclaveChance or AtlasStat.ConclaveNamedChance or AtlasStat.TwinBossChance or AtlasStat.BloodmistChance => 10_000,
        AtlasStat.Rooms => 6,
        AtlasStat.RequiredNamed => 6,
        AtlasStat.Loops => 2,
        AtlasStat.Reinforcements => 3,
        AtlasStat.ConclaveRooms or AtlasStat.ConclaveNamedRooms => 4,
        AtlasStat.MinimumUniqueCandidates => 4,
        AtlasStat.PotentialChance or AtlasStat.PotentialLevels => int.MaxValue,
        AtlasStat.GuaranteedRare => 3,
        AtlasStat.OptionalNamed or AtlasStat.TwinGuardians or AtlasStat.GuaranteedAffixFamily or AtlasStat.BestAffixTier or AtlasStat.GuaranteedEssence or AtlasStat.Heirloom or AtlasStat.EssenceGuardian or AtlasStat.CuratedUnique or AtlasStat.ConclaveHeavy => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(stat))
    };
    /// <summary>
    /// Bundles a node's name, effects and two texts into a Spec for Branch.
    /// </summary>
    private static Spec N(string name, AtlasEffect[] effects, string reward, string challenge) => new(name, effects, reward, challenge);
    /// <summary>
    /// Emits one branch's 40 nodes and its internal edges. By suffix, .01–.04 are small nodes.
    /// .05–.12 and .13–.20 are segments, each ending in a notable (.11, .19) and a keystone (.12,
    /// .20). .21–.24 take notables[2..5], and .25–.40 are terminal small nodes. notables needs at
    /// least six entries and keystones two, or indexing throws.
    /// </summary>
    private static void Branch(List<AtlasNode> nodes, List<AtlasEdge> edges, string branch, string smallName, AtlasEffect[] smallEffects, string smallReward, string smallChallenge, Spec[] notables, Spec[] keystones)
    {
        // Converts a zero-based index to a two-digit suffix: index 0 gives "bounty.01" and index
        // 39 gives "bounty.40".
        string Id(int index) => branch + "." + (index + 1).ToString("D2", CultureInfo.InvariantCulture);
        void Node(int index, AtlasNodeKind kind, Spec data) => nodes.Add(new AtlasNode(Id(index), branch, data.Name, kind, data.Effects, data.Reward, data.Challenge));
        // Takes one-based numbers equal to the id suffix, so Edge(4, 5) links .04 and .05; every
        // Route call uses this form.
        void Edge(int a, int b) => edges.Add(new AtlasEdge(Id(a - 1), Id(b - 1)));
        var small = N(smallName, smallEffects, smallReward, smallChallenge);
        for (var i = 0; i < 4; i++) Node(i, AtlasNodeKind.Small, small);
        // Within each segment, i = 6 is the notable and i = 7 the keystone; segment 1 starts at
        // index 12, so its notable is index 18, id .19.
        for (var segment = 0; segment < 2; segment++)
            for (var i = 0; i < 8; i++)
                Node((segment == 0 ? 4 : 12) + i, i == 7 ? AtlasNodeKind.Keystone : i == 6 ? AtlasNodeKind.Notable : AtlasNodeKind.Small, i == 7 ? keystones[segment] : i == 6 ? notables[segment] : small);
        for (var i = 0; i < 4; i++) Node(20 + i, AtlasNodeKind.Notable, notables[i + 2]);
        // Filler for the sixteen outer nodes .25 to .40; an unknown branch name throws.
        Spec terminal = branch switch
        {
            "bounty" => N("Collector's Footsteps", [new AtlasEffect(AtlasStat.Bounty, 50), new AtlasEffect(AtlasStat.Packs, 50)], "+0.5% kill bounty.", "+0.5% initial ordinary-enemy density, subject to room capacity."),
            "fortune" => N("Thread of Fate", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 25)], "+0.25% extra unique-value candidate chance.", ""),
            "relics" => N("Dust of Legends", [new AtlasEffect(AtlasStat.UniqueChance, 50)], "+0.5% relative eligible unique chance.", ""),
            "conclave" => N("Faint Fracture", [new AtlasEffect(AtlasStat.ConclaveBounty, 50), new AtlasEffect(AtlasStat.ConclaveChance, 25)], "+0.5% Conclave bounty; +0.25% initial Conclave encounter chance.", ""),
            "artifice" => N("Apprentice's Mark", [new AtlasEffect(AtlasStat.AffixFamilyWeight, 100)], "+1% selected compatible affix-family weight on bonus rares.", ""),
            "ascension" => N("Northern Echo", [new AtlasEffect(AtlasStat.EssenceChance, 50)], "+0.5% relative eligible Deep North Brand chance.", ""),
            "depths" => N("Distant Passage", [new AtlasEffect(AtlasStat.Packs, 167)], "+1.67% initial ordinary-enemy density, subject to room capacity.", ""),
            "bloodmist" => N("Crimson Footsteps", [new AtlasEffect(AtlasStat.BloodmistChance, 25), new AtlasEffect(AtlasStat.BloodmistBounty, 25)], "+0.25 percentage points to Bloodmist Heart chance; +0.25% kill bounty while Bloodmist is active.", ""),
            "potential" => N("Tempering Spark", [new AtlasEffect(AtlasStat.PotentialChance, 500)], "+5% chance for items to increase a level.", ""),
            _ => throw new ArgumentOutOfRangeException(nameof(branch))
        };
        // Each of the sixteen outer nodes gets the same Spec object.
        for (var i = 24; i < 40; i++) Node(i, AtlasNodeKind.Small, terminal);
        // The only link from the shared root into the branch.
        edges.Add(new AtlasEdge("start", Id(0)));
        // Links consecutive pairs: Route(1, 2, 3, 4) adds .01–.02, .02–.03 and .03–.04, while a
        // single-number route adds nothing.
        void Route(params int[] route) { for (var i = 1; i < route.Length; i++) Edge(route[i - 1], route[i]); }
        Route(1, 2, 3, 4);
        // From .04 the two segments fork toward outer nodes .25 and .26, which are joined through
        // .27.
        Route(4, 5, 6, 7, 8, 25);
        Route(4, 13, 14, 15, 16, 26);
        Route(25, 27, 26);
        // Segment keystones are reached from the outer nodes, not from the fork: .25 → .21 → .09 →
        // .11 → .10 → .12.
        Route(25, 21, 9, 11, 10, 12);
        Route(26, 22, 17, 19, 18, 20);
        // .29 is a hub. It is reached via .27–.28, via .35–.36 from .25 and via .37–.38 from .26,
        // and it leads through .30 or .31 to .32, then on to notables .23 and .24.
        Route(27, 28, 29);
        Route(29, 30, 32);
        Route(29, 31, 32);
        Route(32, 23, 33, 34, 24);
        Route(25, 35, 36, 29);
        Route(26, 37, 38, 29);
        // Ties each segment's notable to .24 through .39 and .40, the nodes later used for the
        // cross-branch ring edges.
        Route(11, 39, 24);
        Route(19, 40, 24);
    }
    /// <summary>
    /// Builds the legacy layout on the first 24 nodes. Indices here are zero-based (Edge(3, 4)
    /// links .04 and .05), unlike the Edge in Branch.
    /// </summary>
    private static void AddLegacyEdges(List<AtlasEdge> edges, string branch)
    {
        string Id(int index) => branch + "." + (index + 1).ToString("D2", CultureInfo.InvariantCulture);
        void Edge(int a, int b) => edges.Add(new AtlasEdge(Id(a), Id(b)));
        edges.Add(new AtlasEdge("start", Id(0)));
        for (var i = 0; i < 3; i++) Edge(i, i + 1);
        // Both segments fork from .04 and run as straight chains of eight: .05–.12 and .13–.20.
        foreach (var start in new[] { 4, 12 })
        {
            Edge(3, start);
            for (var i = 0; i < 7; i++) Edge(start + i, start + i + 1);
        }
        // A third chain, .21–.24, hangs off .04.
        Edge(3, 20);
        for (var i = 0; i < 3; i++) Edge(20 + i, 21 + i);
        // Cross-links each of .21–.24 into both segments, stepping two nodes each time and
        // clamping at indices 10 and 18. For i = 3, 5 + 6 = 11 is clamped to 10 (.11), and 13 + 6
        // = 19 is clamped to 18 (.19).
        for (var i = 0; i < 4; i++) { Edge(20 + i, Math.Min(10, 5 + i * 2)); Edge(20 + i, Math.Min(18, 13 + i * 2)); }
    }
    /// <summary>
    /// Builds all nine branches in Branches order, which fixes node order in Nodes, LegacyNodeIds
    /// and the digest.
    /// </summary>
    private static void AddBranches(List<AtlasNode> nodes, List<AtlasEdge> edges)
    {
        // Each call passes the small-node Spec parts, then six notables (the two segment notables,
        // then .21–.24), then the two segment keystones. The texts pair values with percentages,
        // e.g. Bounty 200 beside "+2% kill bounty" and Packs 1667 beside "+16.67%".
        Branch(nodes, edges, "bounty", "Marked Prey",
            [new AtlasEffect(AtlasStat.Bounty, 200), new AtlasEffect(AtlasStat.ClearCoins, 50), new AtlasEffect(AtlasStat.Packs, 167)],
            "+2% kill bounty; +0.5% clear coins.", "+1.67% initial ordinary-enemy density, subject to room capacity.",
            [N("Marked for Collection", [new AtlasEffect(AtlasStat.Bounty, 2000), new AtlasEffect(AtlasStat.Packs, 1667)], "+20% accumulated kill bounty.", "+16.67% initial ordinary-enemy density, subject to room capacity."),
             N("Sovereign's Share", [new AtlasEffect(AtlasStat.ClearCoins, 1000), new AtlasEffect(AtlasStat.NamedHealth, 500)], "+10% clear coins.", "Named enemies gain +5% health."),
             N("Elite Accounts", [new AtlasEffect(AtlasStat.EliteBounty, 4000), new AtlasEffect(AtlasStat.EliteMix, 500)], "+40% elite kill bounty.", "+5% additional elite-encounter chance."),
             N("Tithe of Blades", [new AtlasEffect(AtlasStat.Bounty, 1500), new AtlasEffect(AtlasStat.Reinforcements, 1)], "+15% kill bounty.", "An additional strengthened enemy joins initial encounters."),
             N("Collector's Route", [new AtlasEffect(AtlasStat.SideRouteBounty, 1500)], "+15% kill bounty from optional side-route encounters.", ""),
             N("No Coin Uncounted", [new AtlasEffect(AtlasStat.Bounty, 1000), new AtlasEffect(AtlasStat.Packs, 833)], "+10% kill bounty.", "+8.33% initial ordinary-enemy density, subject to room capacity.")],
            [N("Horde Dividend", [new AtlasEffect(AtlasStat.Bounty, 3000), new AtlasEffect(AtlasStat.Packs, 3333)], "+30% kill bounty.", "+33.33% initial ordinary-enemy density, subject to room capacity."),
             N("Crown's Due", [new AtlasEffect(AtlasStat.ClearCoins, 2500), new AtlasEffect(AtlasStat.Reinforcements, 1)], "+25% clear coins.", "An additional strengthened guard joins initial encounters, including the checkpoint.")]);
        Branch(nodes, edges, "fortune", "Distant Omen",
            [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 100), new AtlasEffect(AtlasStat.UniqueChance, 50), new AtlasEffect(AtlasStat.NamedHealth, 20)],
            "+1% extra unique-value candidate chance; +0.5% relative eligible unique chance.", "+0.2% boss health.",
            [N("Favourable Omens", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 1000), new AtlasEffect(AtlasStat.NamedHealth, 200)], "+10% extra-candidate chance on new unique value rolls.", "+2% boss health."),
             N("Measured Perfection", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 1000), new AtlasEffect(AtlasStat.Packs, 833)], "+10% extra-candidate chance.", "+8.33% initial ordinary-enemy density, subject to room capacity."),
             N("Chosen Outcome", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 1500), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+15% extra-candidate chance.", "+2.5% boss health."),
             N("A Better Hand", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 500), new AtlasEffect(AtlasStat.EliteMix, 500)], "+5% extra-candidate chance.", "+5% additional elite-encounter chance."),
             N("Written in Stars", [new AtlasEffect(AtlasStat.UniqueChance, 1000), new AtlasEffect(AtlasStat.NamedHealth, 200)], "+10% relative unique-opportunity chance.", "+2% boss health."),
             N("Perfect Interval", [new AtlasEffect(AtlasStat.ExtraUniqueCandidate, 500), new AtlasEffect(AtlasStat.EliteMix, 500)], "+5% extra-candidate chance.", "+5% additional elite-encounter chance.")],
            [N("Fortune Favours", [new AtlasEffect(AtlasStat.MinimumUniqueCandidates, 2), new AtlasEffect(AtlasStat.NamedHealth, 500)],
                "Add 1 candidate to new unique numeric roll groups; keep the better values on one item.", "+5% boss health."),
             N("Threefold Fate", [new AtlasEffect(AtlasStat.MinimumUniqueCandidates, 3), new AtlasEffect(AtlasStat.NamedHealth, 875)],
                "Add 2 candidates to new unique numeric roll groups; keep the better values on one item.", "+8.75% boss health.")]);
        Branch(nodes, edges, "relics", "Forgotten Name",
            [new AtlasEffect(AtlasStat.UniqueChance, 150), new AtlasEffect(AtlasStat.EliteMix, 50)],
            "+1.5% relative eligible unique chance.", "+0.5% additional elite-encounter chance.",
            [N("Relic Hunter", [new AtlasEffect(AtlasStat.UniqueChance, 1500), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+15% relative chance on eligible chance-based unique opportunities.", "+2.5% boss health."),
             N("Echo of a Legend", [new AtlasEffect(AtlasStat.DuplicateChance, 1000), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+10% additional-unique chance per original unique.", "+2.5% boss health."),
             N("Keeper of Histories", [new AtlasEffect(AtlasStat.RequiredNamed, 1)], "One additional optional main-route elite opportunity per ten-room segment, with eligible PoV rewards.", "An additional elite joins a room's initial encounter; it never blocks checkpoint completion."),
             N("Sealed Reliquary", [new AtlasEffect(AtlasStat.UniqueChance, 1000), new AtlasEffect(AtlasStat.EliteMix, 500)], "+10% relative eligible unique chance.", "+5% additional elite-encounter chance."),
             N("Unbroken Legacy", [new AtlasEffect(AtlasStat.DuplicateChance, 500), new AtlasEffect(AtlasStat.NamedHealth, 200)], "+5% additional-unique chance per original unique.", "+2% boss health."),
             N("Recovered Glory", [new AtlasEffect(AtlasStat.UniqueChance, 1000), new AtlasEffect(AtlasStat.Packs, 833)], "+10% relative eligible unique chance.", "+8.33% initial ordinary-enemy density, subject to room capacity.")],
            [N("Echoed Prize", [new AtlasEffect(AtlasStat.DuplicateChance, 2500), new AtlasEffect(AtlasStat.NamedHealth, 625)],
                "+25% additional-unique chance. At most 1 boss bonus per original unique.", "+6.25% boss health."),
             N("Curated Relic", [new AtlasEffect(AtlasStat.CuratedUnique, 1), new AtlasEffect(AtlasStat.NamedHealth, 625)],
                "Each boss grants one additional ordinary unique.", "+6.25% boss health.")]);
        Branch(nodes, edges, "conclave", "Fracture Signal",
            [new AtlasEffect(AtlasStat.ConclaveChance, 100), new AtlasEffect(AtlasStat.ConclaveBounty, 200)],
            "+1% initial Conclave encounter chance; +2% Conclave bounty.", "",
            [N("Fractured Gate", [new AtlasEffect(AtlasStat.ConclaveRooms, 1)], "Add 1 fitting initial Conclave squad per ten-room segment.", "The added squad drops no items."),
             N("Vanguard Contract", [new AtlasEffect(AtlasStat.ConclaveBounty, 2000), new AtlasEffect(AtlasStat.EliteMix, 500)], "+20% Conclave kill bounty.", "+5% additional elite-encounter chance."),
             N("Psionic Tribute", [new AtlasEffect(AtlasStat.ConclaveNamedChance, 1500)], "+15% chance for an optional named Conclave leader in a route-room command squad.", "The leader joins the initial encounter with eligible named loot and never blocks checkpoint completion."),
             N("Reinforced Incursion", [new AtlasEffect(AtlasStat.ConclaveChance, 1500)], "+15% initial Conclave encounter chance.", ""),
             N("Executor's Warrant", [new AtlasEffect(AtlasStat.ConclaveNamedRooms, 1)], "Add 1 optional named Conclave command-squad opportunity per ten-room segment.", "An initial route-room squad gains a leader with eligible named loot; it never blocks checkpoint completion."),
             N("Celestial Spoils", [new AtlasEffect(AtlasStat.ConclaveBounty, 1500), new AtlasEffect(AtlasStat.EliteMix, 500)], "+15% Conclave kill bounty.", "+5% additional elite-encounter chance.")],
            [N("Conclave Incursion", [new AtlasEffect(AtlasStat.ConclaveRooms, 1), new AtlasEffect(AtlasStat.ConclaveBounty, 2000)],
                "Add 1 fitting initial Conclave squad per ten-room segment and +20% Conclave bounty.", "The added squad drops no items."),
             N("Grand Convergence", [new AtlasEffect(AtlasStat.ConclaveNamedRooms, 1), new AtlasEffect(AtlasStat.ConclaveBounty, 3500), new AtlasEffect(AtlasStat.ConclaveHeavy, 1)],
                "Add 1 optional named command-squad opportunity per segment, +35% Conclave bounty and a fitting heavy checkpoint escort.", "The added leader has eligible named loot. The heavy escort drops no items and does not block checkpoint completion.")]);
        Branch(nodes, edges, "artifice", "Keen Chisel",
            [new AtlasEffect(AtlasStat.AffixFamilyWeight, 300), new AtlasEffect(AtlasStat.EliteMix, 50)],
            "+3% selected compatible affix-family weight on bonus rares.", "+0.5% additional elite-encounter chance.",
            [N("Focused Arsenal", [new AtlasEffect(AtlasStat.AffixFamilyWeight, 5000), new AtlasEffect(AtlasStat.EliteMix, 800)], "Selected compatible affix-family weight ×1.5.", "+8% additional elite-encounter chance."),
             N("Superior Temper", [new AtlasEffect(AtlasStat.AffixTierWeight, 2000), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+20% weight for the best 2 eligible affix tiers. High Rifts can unlock T1/T2.", "+2.5% boss health."),
             N("Intent of the Smith", [new AtlasEffect(AtlasStat.RareChance, 2000), new AtlasEffect(AtlasStat.EliteMix, 800)], "+20% bonus-rare chance on eligible bosses and elites.", "+8% additional elite-encounter chance."),
             N("Careful Selection", [new AtlasEffect(AtlasStat.AffixFamilyWeight, 2500), new AtlasEffect(AtlasStat.EliteMix, 800)], "+25% compatible selected-family weight.", "+8% additional elite-encounter chance."),
             N("Untarnished Form", [new AtlasEffect(AtlasStat.AffixTierWeight, 1000), new AtlasEffect(AtlasStat.NamedHealth, 200)], "+10% best-eligible-tier weight.", "+2% boss health."),
             N("Spoils of the Forge", [new AtlasEffect(AtlasStat.RareChance, 1000), new AtlasEffect(AtlasStat.Packs, 833)], "+10% bonus-rare chance.", "+8.33% initial ordinary-enemy density, subject to room capacity.")],
            [N("Masterwork Contract", [new AtlasEffect(AtlasStat.GuaranteedRare, 1), new AtlasEffect(AtlasStat.GuaranteedAffixFamily, 1), new AtlasEffect(AtlasStat.NamedHealth, 625)],
                "One extra guardian rare with 1 guaranteed compatible selected-family affix.", "+6.25% boss health."),
             N("Exalted Forge", [new AtlasEffect(AtlasStat.GuaranteedRare, 1), new AtlasEffect(AtlasStat.BestAffixTier, 1), new AtlasEffect(AtlasStat.RequiredNamed, 1)],
                "One bonus guardian rare targets 1 best compatible affix tier. High Rifts can unlock T1.", "An extra forge elite opportunity per ten-room segment.")]);
        Branch(nodes, edges, "ascension", "Northern Trace",
            [new AtlasEffect(AtlasStat.EssenceChance, 150), new AtlasEffect(AtlasStat.EliteMix, 50)],
            "+1.5% relative eligible Deep North Brand chance.", "+0.5% additional elite-encounter chance.",
            [N("Northern Inheritance", [new AtlasEffect(AtlasStat.EssenceChance, 1500), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+15% relative eligible Deep North ascension-Brand chance.", "+2.5% boss health."),
             N("Preserved Tradition", [new AtlasEffect(AtlasStat.EssenceChance, 1500), new AtlasEffect(AtlasStat.Reinforcements, 1)], "+15% eligible Brand-opportunity chance.", "An additional strengthened enemy joins initial encounters."),
             N("Keeper of the Crucible", [new AtlasEffect(AtlasStat.EssenceGuardian, 1), new AtlasEffect(AtlasStat.RequiredNamed, 1)], "An extra Brand-guardian opportunity.", "One extra authored elite opportunity per ten-room segment."),
             N("Brand Imprint", [new AtlasEffect(AtlasStat.EssenceChance, 1000), new AtlasEffect(AtlasStat.EliteMix, 800)], "+10% eligible Brand chance.", "+8% additional elite-encounter chance."),
             N("Frostbound Promise", [new AtlasEffect(AtlasStat.EssenceChance, 1000), new AtlasEffect(AtlasStat.NamedHealth, 200)], "+10% eligible Brand chance.", "+2% boss health."),
             N("Ancient Vessel", [new AtlasEffect(AtlasStat.RareChance, 1000), new AtlasEffect(AtlasStat.Rooms, 1)], "+10% bonus rare chance.", "One additional compact initial group per ten-room segment.")],
            [N("Northern Crucible", [new AtlasEffect(AtlasStat.GuaranteedEssence, 1), new AtlasEffect(AtlasStat.NamedHealth, 625)],
                "One guaranteed eligible Deep North Brand (Fader/Kall) from the final guardian.", "+6.25% boss health."),
             N("Heirloom Keeper", [new AtlasEffect(AtlasStat.Heirloom, 1), new AtlasEffect(AtlasStat.GuaranteedRare, 1), new AtlasEffect(AtlasStat.NamedHealth, 625)],
                "A bonus rare with eligible Deep North item level and selected family.", "+6.25% boss health.")]);
        Branch(nodes, edges, "depths", "Open Passage",
            [new AtlasEffect(AtlasStat.Packs, 500), new AtlasEffect(AtlasStat.ClearCoins, 50), new AtlasEffect(AtlasStat.TwinBossChance, 250)],
            "+0.5% clear coins; +2.5% concurrent twin-boss chance.", "+5% initial ordinary-enemy density, subject to room capacity.",
            [N("Forked Paths", [new AtlasEffect(AtlasStat.Rooms, 1)], "One additional side-route initial group per ten-room segment; its members earn +50% bounty.", ""),
             N("Hidden Court", [new AtlasEffect(AtlasStat.OptionalNamed, 1)], "Additional authored elite opportunities on short side paths, with eligible PoV rewards.", ""),
             N("Winding Descent", [new AtlasEffect(AtlasStat.Loops, 1), new AtlasEffect(AtlasStat.Rooms, 1)], "Two additional compact initial groups per ten-room segment.", ""),
             N("Long Circuit", [new AtlasEffect(AtlasStat.ClearCoins, 1000), new AtlasEffect(AtlasStat.RequiredNamed, 1)], "+10% clear coins; one additional optional main-route elite opportunity per ten-room segment.", "An additional elite joins an initial encounter."),
             N("Secret Audience", [new AtlasEffect(AtlasStat.RareChance, 1000), new AtlasEffect(AtlasStat.NamedHealth, 250)], "+10% named bonus-rare chance.", "+2.5% boss health."),
             N("No Straight Road", [new AtlasEffect(AtlasStat.Bounty, 1000), new AtlasEffect(AtlasStat.Rooms, 1)], "+10% kill bounty.", "One additional compact initial group per ten-room segment.")],
            [N("Labyrinth of Kings", [new AtlasEffect(AtlasStat.RequiredNamed, 2), new AtlasEffect(AtlasStat.TwinBossChance, 1000)],
                "Two additional optional main-route elite opportunities per ten-room segment; +10% concurrent twin-boss chance.", "The added elites join initial encounters."),
             N("Twin Sovereigns", [new AtlasEffect(AtlasStat.TwinGuardians, 1), new AtlasEffect(AtlasStat.TwinBossChance, 5000)],
                "+50% concurrent twin-boss chance.", "Stronger guardian escorts.")]);
        // Here the texts speak of percentage points, e.g. BloodmistChance 50 beside "+0.5
        // percentage points".
        Branch(nodes, edges, "bloodmist", "Blood Trace",
            [new AtlasEffect(AtlasStat.BloodmistChance, 50), new AtlasEffect(AtlasStat.BloodmistBounty, 100)],
            "+0.5 percentage points to Bloodmist Heart chance; +1% kill bounty while Bloodmist is active.", "",
            [N("Crimson Omen", [new AtlasEffect(AtlasStat.BloodmistChance, 250)], "+2.5 percentage points to Bloodmist Heart chance.", ""),
             N("Blood Tithe", [new AtlasEffect(AtlasStat.BloodmistBounty, 1500)], "+15% kill bounty while Bloodmist is active.", ""),
             N("Crimson Threshold", [new AtlasEffect(AtlasStat.BloodmistChance, 150)], "+1.5 percentage points to Bloodmist Heart chance.", ""),
             N("Price of Blood", [new AtlasEffect(AtlasStat.BloodmistBounty, 1000)], "+10% kill bounty while Bloodmist is active.", ""),
             N("Living Veil", [new AtlasEffect(AtlasStat.BloodmistChance, 150)], "+1.5 percentage points to Bloodmist Heart chance.", ""),
             N("Reaping Hour", [new AtlasEffect(AtlasStat.BloodmistBounty, 1000)], "+10% kill bounty while Bloodmist is active.", "")],
            [N("Red Horizon", [new AtlasEffect(AtlasStat.BloodmistChance, 250)],
                "+2.5 percentage points to Bloodmist Heart chance.", ""),
             N("Bitter Harvest", [new AtlasEffect(AtlasStat.BloodmistBounty, 2500), new AtlasEffect(AtlasStat.BloodmistHealth, 1000)],
                "+25% kill bounty while Bloodmist is active.", "Bloodmist enemies gain an additional 10% maximum health.")]);
        // The only branch whose small-node challenge text and terminal challenge text are both
        // empty, and whose entries use only PotentialChance and PotentialLevels; Cap gives both
        // stats int.MaxValue.
        Branch(nodes, edges, "potential", "Untapped Potential",
            [new AtlasEffect(AtlasStat.PotentialChance, 500)],
            "+5% chance for items to increase a level.", "",
            [N("Rising Star", [new AtlasEffect(AtlasStat.PotentialLevels, 1)],
                "+1 item level.", ""),
             N("Tempered Excellence", [new AtlasEffect(AtlasStat.PotentialChance, 2000)],
                "+20% chance for items to increase a level.", ""),
             N("First Spark", [new AtlasEffect(AtlasStat.PotentialChance, 2000)],
                "+20% chance for items to increase a level.", ""),
             N("Inner Reserve", [new AtlasEffect(AtlasStat.PotentialChance, 2000)],
                "+20% chance for items to increase a level.", ""),
             N("Flawless Promise", [new AtlasEffect(AtlasStat.PotentialChance, 1500)],
                "+15% chance for items to increase a level.", ""),
             N("Unbound Craft", [new AtlasEffect(AtlasStat.PotentialChance, 1500)],
                "+15% chance for items to increase a level.", "")],
            [N("Masterwork Potential", [new AtlasEffect(AtlasStat.PotentialLevels, 1)],
                "+1 item level.", ""),
             N("Perfect Potential", [new AtlasEffect(AtlasStat.PotentialLevels, 1)],
                "+1 item level.", "")]);
    }
    /// <summary>
    /// Read-only holder for one node template; Effects returns the array it was given.
    /// </summary>
    private sealed class Spec(string name, AtlasEffect[] effects, string reward, string challenge) { public string Name { get; } = name; public AtlasEffect[] Effects { get; } = effects; public string Reward { get; } = reward; public string Challenge { get; } = challenge; }
}
