/*
 * Builds per-biome statistics from reference items and uses them to compute the stats a donor item
 * gets when it ascends to a target biome. A Table is built once from Reference rows. It pools rows
 * by class and by wildcard hand groups, then stores, per biome, the median of each metric, one
 * representative row per pool and per-metric growth curves between neighbouring biomes. TryResolve
 * reads a Donor and a Table, picks a scaling rule by hands and class, raises damage, growth or
 * defence metrics toward the table's target-biome values, picks a reference prefab, and re-checks
 * the outcome through AllowsStored. Arithmetic goes through Number, which throws
 * InvalidOperationException; the two public checks turn that into false, while the constructors
 * let it escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Core;

/// <summary>Pure semantics for bounded ascension reference matches and final marketplace placement.  Unity and Plugin types stay outside this class.</summary>
public static class MarketplaceAscension616Policy
{
    /// <summary>
    /// Raw biome values that configured targets must use; Index maps a value to its position 0 to
    /// 7, and elsewhere biomes are handled by that position.
    /// </summary>
    public static IReadOnlyList<int> Biomes { get; } = Array.AsReadOnly(new[] { 1, 8, 2, 4, 16, 512, 32, 64 });

    /// <summary>
    /// One measured item: metrics arrive as raw float bits and are decoded once, so each stored
    /// value is finite and within Number's bound.
    /// </summary>
    public sealed class Reference
    {
        private readonly float[] _metrics;
        public string Prefab { get; }
        public string Class { get; }
        public string Hands { get; }
        public int Biome { get; }
        public string? Station { get; }

        public Reference(string prefab, string cls, string hands, int biome, string? station, IReadOnlyList<uint> metrics)
        {
            // Rejects bad input instead of clamping: prefab up to 96 characters, class up to 128,
            // a known hands value, a biome position 0 to 7, and exactly 8 metrics. A null metrics
            // list also fails, because the null-conditional count is then null, which is not 8.
            if (!Text(prefab, 96) || !Text(cls, 128) || !Hand(hands) || biome is < 0 or > 7 || station != null && !Plain(station, 128) || metrics?.Count != 8) throw Bad();
            Prefab = prefab;
            Class = cls;
            Hands = hands;
            Biome = biome;
            Station = station;
            _metrics = Vector(metrics, 8);
        }

        /// <summary>
        /// Throws IndexOutOfRangeException outside 0 to 7.
        /// </summary>
        public float Metric(int index) => _metrics[index];
    }

    /// <summary>
    /// Immutable lookup built in one constructor pass; every per-biome array has 8 slots, indexed
    /// by biome position.
    /// </summary>
    public sealed class Table
    {
        internal readonly Reference[] Rows;
        internal readonly Dictionary<string, float[]>[] Cells = new Dictionary<string, float[]>[8];
        internal readonly Dictionary<string, Reference>[] RefRows = new Dictionary<string, Reference>[8];
        private readonly Dictionary<string, int>[] _counts = new Dictionary<string, int>[8];
        /// <summary>
        /// Read as Curves[metric][biome], the ratio from biome-1 to biome; entry 0 stays 0, and the
        /// helpers here read only entries 1 to 7.
        /// </summary>
        internal readonly float[][] Curves = new float[8][];
        internal readonly int[] Levels = new int[8];
        internal readonly Dictionary<string, int> Targets = new(StringComparer.Ordinal);

        public Table(IReadOnlyList<Reference> rows, IReadOnlyList<int> levels, IReadOnlyDictionary<string, int> targets)
        {
            // Accepts 1 to 4096 rows, exactly 8 level thresholds and 1 to 32 essence targets.
            if (rows == null || rows.Count is < 1 or > 4096 || levels == null || levels.Count != 8 || targets == null || targets.Count is < 1 or > 32) throw Bad();
            var prefabs = new HashSet<string>(StringComparer.Ordinal);
            Rows = new Reference[rows.Count];
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Prefabs must be unique (ordinal comparison), so a prefab name identifies one
                // row.
                if (row == null || !prefabs.Add(row.Prefab)) throw Bad();
                Rows[i] = row;
            }
            for (var biome = 0; biome < 8; biome++)
            {
                // Thresholds must rise strictly, which BiomeAt relies on when it scans downward.
                if (levels[biome] is < 1 or > 100000 || biome > 0 && levels[biome] <= levels[biome - 1]) throw Bad();
                Levels[biome] = levels[biome];
                Cells[biome] = new Dictionary<string, float[]>(StringComparer.Ordinal);
                RefRows[biome] = new Dictionary<string, Reference>(StringComparer.Ordinal);
                _counts[biome] = new Dictionary<string, int>(StringComparer.Ordinal);
                Curves[biome] = new float[8];
            }
            foreach (var target in targets)
            {
                // Each target must name one of the values in Biomes; a raw value such as 3 that is
                // not listed is refused.
                if (!Text(target.Key, 128) || Index(target.Value) < 0) throw Bad();
                Targets.Add(target.Key, target.Value);
            }
            var groups = new Dictionary<(string, int), List<Reference>>();
            foreach (var row in Rows) 
            {
                // Each row joins its own class pool; unless its class is a summon, curve-only or
                // tool class, it also joins a wildcard pool: shields and armour pool only with
                // their kind, while weapons join both their hands pool and the global "*" pool.
                Bus(row.Class, row);
                if (!OwnClassOnly(row.Class)) 
                {
                    if (row.Hands == "shield") Bus("shield:*", row);
                    else if (row.Hands == "armour") Bus("armour:*", row);
                    else { Bus("*/" + row.Hands, row); Bus("*", row); }
                }
            }
            // For each pool and biome, stores the metric medians, the pool size and one
            // representative row.
            foreach (var group in groups)
            {
                var value = new float[8];
                for (var metric = 0; metric < 8; metric++)
                {
                    var samples = new List<float>();
                    foreach (var row in group.Value) samples.Add(row.Metric(metric));
                    value[metric] = (float)Median(samples);
                }
                Cells[group.Key.Item2].Add(group.Key.Item1, value);
                _counts[group.Key.Item2].Add(group.Key.Item1, group.Value.Count);
                // Shield and armour pools pick their representative by metric 4, weapon pools by
                // metric 0.
                var dominant = group.Key.Item1.StartsWith("shield", StringComparison.Ordinal) || group.Key.Item1.StartsWith("armour", StringComparison.Ordinal) ? 4 : 0;
                Reference? chosen = null;
                // The representative is the row whose dominant metric lies closest to the pool
                // median; on a tie the earlier row in Rows order wins.
                foreach (var row in group.Value) 
                    if (chosen == null || Math.Abs(row.Metric(dominant) - value[dominant]) < Math.Abs(chosen.Metric(dominant) - value[dominant])) chosen = row;
                RefRows[group.Key.Item2].Add(group.Key.Item1, chosen!);
            }
            // Curve entry: the median ratio between consecutive biomes over concrete weapon and
            // shield classes present in both biomes. For example, class A going from 10 to 15 and
            // class B from 20 to 20 give ratios 1.5 and 1.0, so the median is 1.25.
            for (var metric = 0; metric < 8; metric++)
                for (var biome = 1; biome < 8; biome++)
                {
                    var ratios = new List<float>();
                    foreach (var cell in Cells[biome]) 
                    {
                        // Skips wildcard pools, own-class-only and armour classes, and
                        // non-positive values, so division by zero cannot occur.
                        if (cell.Key.Contains("*") || OwnClassOnly(cell.Key) || cell.Key.StartsWith("armour", StringComparison.Ordinal) || !Cells[biome - 1].TryGetValue(cell.Key, out var previous) || previous[metric] <= 0f || cell.Value[metric] <= 0f) continue;
                        ratios.Add(Number(cell.Value[metric] / previous[metric]));
                    }
                    // A biome step with no usable class pair counts as flat (1).
                    Curves[metric][biome] = ratios.Count == 0 ? 1f : (float)Median(ratios);
                }

            // Local helper that adds a row to the (key, biome) pool, creating the list on first
            // use.
            void Bus(string cls, Reference row)
            {
                if (!groups.TryGetValue((cls, row.Biome), out var list)) groups.Add((cls, row.Biome), list = new List<Reference>());
                list.Add(row);
            }
        }

        public int BiomeAt(int level)
        {
            // Returns the highest position whose threshold is at or below the level. With
            // thresholds 1, 10, 20, …, level 15 gives 1, and levels below the first threshold give
            // 0.
            for (var index = 7; index >= 0; index--) if (level >= Levels[index]) return index;
            return 0;
        }

        public string[] Classes(int biome) 
        {
            var value = new string[Cells[biome].Count];
            Cells[biome].Keys.CopyTo(value, 0);
            return value;
        }

        public float Cell(int biome, string cls, int metric) => Cells[biome][cls][metric];
        public float Curve(int metric, int biome) => Curves[metric][biome];
        public int Count(int biome, string cls) => _counts[biome][cls];
        public string ReferencePrefab(int biome, string cls) => RefRows[biome][cls].Prefab;
        /// <summary>
        /// Compares the raw biome value, not its position.
        /// </summary>
        public bool Target(string essence, int biome) => Text(essence, 128) && Targets.TryGetValue(essence, out var expected) && expected == biome;
        public bool HasReference(string prefab)
        {
            foreach (var row in Rows) if (row.Prefab == prefab) return true;
            return false;
        }
    }

    /// <summary>
    /// Input item to ascend. A null class is allowed and makes TryResolve return a level-only
    /// result.
    /// </summary>
    public sealed class Donor 
    {
        internal readonly float AscensionScale;
        internal readonly float[] Damage, Growth, Metrics;
        public string Class { get; }
        public string Hands { get; }
        public int BaseBiome { get; }
        public int? UniqueLevel { get; }
        public string? Station { get; }
        public bool OneHanded { get; }
        public bool UseDurability { get; }
        public Donor(string? cls, string? hands, int baseBiome, int? uniqueLevel, string? station, bool oneHanded, bool useDurability, uint ascensionScale, IReadOnlyList<uint> damage, IReadOnlyList<uint> growth, IReadOnlyList<uint> metrics)
        {
            // A class needs a hands value; a null unique level is allowed, because the pattern
            // test fails for null.
            if (cls != null && !Text(cls, 128) || hands != null && !Hand(hands) || cls != null && hands == null || baseBiome is < 0 or > 7 || uniqueLevel is < 1 or > 100000 || station != null && !Plain(station, 128)) throw Bad();
            Class = cls!;
            Hands = hands!;
            BaseBiome = baseBiome;
            UniqueLevel = uniqueLevel;
            Station = station;
            OneHanded = oneHanded;
            UseDurability = useDurability;
            // Decoded from bits like the vectors; TryResolve uses it only in the curve-only
            // branch.
            AscensionScale = Float(ascensionScale);
            Damage = Vector(damage, 11);
            Growth = Vector(growth, 11);
            Metrics = Vector(metrics, 6);
        }
    }

    /// <summary>
    /// Either LevelOnly with empty arrays, or full stat arrays plus an optional reference prefab.
    /// </summary>
    public sealed class Result
    {
        public bool LevelOnly { get; internal set; }
        public string? Reference { get; internal set; }
        public float[] Damage { get; internal set; } = Array.Empty<float>();
        public float[] Growth { get; internal set; } = Array.Empty<float>();
        public float[] Metrics { get; internal set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Checks whether stored ascension data is acceptable, returning false rather than throwing for
    /// wrong counts, non-finite values or out-of-range values.
    /// </summary>
    public static bool AllowsStored(Table table, string essence, int biome, string? reference, IReadOnlyList<uint> damage, IReadOnlyList<uint> growth, IReadOnlyList<uint> metrics)
    {
        try
        {
            // A null reference passes, while a non-null one must name an existing row prefab.
            if (table == null || !table.Target(essence, biome) || reference != null && (!Text(reference, 96) || !table.HasReference(reference))) return false;
            var d = Vector(damage, 11); var g = Vector(growth, 11); var m = Vector(metrics, 6);
            // Any negative component rejects the whole set.
            foreach (var v in d) if (v < 0f) return false;
            foreach (var v in g) if (v < 0f) return false;
            foreach (var v in m) if (v < 0f) return false;
            // Headroom check: each base plus 999 times its growth must stay within Number's bound,
            // otherwise Number throws and the catch returns false.
            for (var i = 0; i < 11; i++) Number(d[i] + g[i] * 999f);
            // The same check is applied to the metric pairs (0,1), (2,3) and (4,5).
            for (var i = 0; i < 6; i += 2) Number(m[i] + m[i + 1] * 999f);
            Number(Combat(d) + Combat(g) * 999f);
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    public static bool TryResolve(Table table, Donor donor, int gearLevel, string essence, int targetBiome, uint? damageBits, uint? growthBits, out Result? result)
    {
        // Re-encodes floats as raw bits so the finished result can be passed back through
        // AllowsStored.
        static uint[] Bits(float[] values) 
        {
            var output = new uint[values.Length];
            for (var i = 0; i < output.Length; i++) output[i] = (uint)BitConverter.SingleToInt32Bits(values[i]);
            return output;
        }
        result = null;
        try 
        {
            // The essence must be configured for exactly this raw target biome value.
            if (table == null || donor == null || gearLevel is < 0 or > 100000 || !Text(essence, 128) || !table.Targets.TryGetValue(essence, out var configured) || configured != targetBiome) return false;
            var target = Index(targetBiome);
            // A donor with a unique level takes its biome from the higher of that level and the
            // gear level; otherwise it uses its base biome.
            var donorIndex = donor.UniqueLevel != null ? table.BiomeAt(Max(donor.UniqueLevel.Value, gearLevel)) : donor.BaseBiome;
            if (target < 0) return false;
            // No class, or a donor already at or past the target: only the level changes, so no
            // stats are produced. For example, a donor at position 3 with a target at position 2
            // ends here.
            if (donor.Class == null || donorIndex >= target) { result = new Result { LevelOnly = true }; return true; }
            // Optional scale bits; negative scales are clamped to 0. Growth falls back to the
            // damage scale.
            var damageScale = damageBits != null ? Max(0f, Float(damageBits.Value)) : 1f;
            var growthScale = growthBits != null ? Max(0f, Float(growthBits.Value)) : damageScale;
            var damage = Scale(donor.Damage, damageScale); var growth = Scale(donor.Growth, growthScale);
            // Starts from clones so the donor arrays are never written.
            var matched = new Result { Damage = (float[])damage.Clone(), Growth = (float[])growth.Clone(), Metrics = (float[])donor.Metrics.Clone() };
            // Unmeasured classes fall back to a wildcard pool; fresh marks a class with no cell in
            // any biome.
            var c = Effective(table, donor.Class, donor.Hands);
            var hands = donor.Hands; var armor = hands == "armour"; var shield = hands == "shield" || armor; var fresh = !Measured(table, donor.Class);
            // Summons skip all stat raising; they still get the durability floor, the pass-through
            // indices and a reference.
            if (donor.Class != "summon")
            {
                if (!shield && donor.OneHanded) 
                {
                    c = "*/1h";
                    var peak = Value(table, c, target, 0); var growthPeak = Value(table, c, target, 1);
                    for (var i = donorIndex; i < target; i++) peak = Max(peak, Value(table, c, i, 0));
                    var combat = Combat(damage); var growthCombat = Combat(growth);
                    // Step keeps a minimum rise even when the pool values sit below the donor's
                    // own combat.
                    peak = Max(peak, Number(combat * Step(table, donorIndex, target)));
                    if (combat > 0f && peak > combat) matched.Damage = Scale(damage, Number(peak / combat));
                    if (growthPeak > growthCombat)
                    {
                        // With zero donor growth, growth is derived from the scaled damage at the
                        // target ratio.
                        if (growthCombat > 0f) matched.Growth = Scale(growth, Number(growthPeak / growthCombat));
                        else if (Combat(matched.Damage) > 0f) matched.Growth = Scale(matched.Damage, Number(growthPeak / Combat(matched.Damage)));
                    }
                }
                else if (!shield && (CurveOnly(donor.Class) || fresh)) 
                {
                    // Curve-only or unmeasured weapons take the largest cumulative damage-curve
                    // ratio from the donor biome to any later biome, up to the target. Curves 1.2
                    // then 0.9 give 1.2 and 1.08, so 1.2 is used; times an AscensionScale of 1.5
                    // this gives 1.8. The result is floored at 1.
                    var ratio = CurveRatio(table, 0, donorIndex, target);
                    for (var i = donorIndex + 1; i < target; i++) ratio = Max(ratio, CurveRatio(table, 0, donorIndex, i));
                    ratio = Max(1f, Number(ratio * donor.AscensionScale));
                    if (ratio > 1f) { matched.Damage = Scale(matched.Damage, ratio); matched.Growth = Scale(matched.Growth, ratio); }
                }
                else if (!shield) 
                {
                    // Measured two-handed or bow weapons: like the one-handed rule but with their
                    // own pool. Growth here also scans intermediate biomes and the Step floor.
                    var combat = Combat(damage);
                    var peak = Value(table, c, target, 0);
                    for (var i = donorIndex; i < target; i++) peak = Max(peak, Value(table, c, i, 0));
                    var rollStep = Step(table, donorIndex, target);
                    peak = Max(peak, Number(combat * rollStep));
                    if (combat > 0f && peak > combat) matched.Damage = Scale(damage, Number(peak / combat));
                    var growthCombat = Combat(growth);
                    var growthPeak = Value(table, c, target, 1);
                    for (var i = donorIndex; i < target; i++) growthPeak = Max(growthPeak, Value(table, c, i, 1));
                    growthPeak = Max(growthPeak, Number(growthCombat * rollStep));
                    if (growthPeak > growthCombat) 
                    {
                        if (growthCombat > 0f) matched.Growth = Scale(growth, Number(growthPeak / growthCombat));
                        else if (Combat(matched.Damage) > 0f) 
                        {
                            matched.Growth = Scale(matched.Damage, Number(growthPeak / Combat(matched.Damage)));
                            matched.Growth[4] = donor.Growth[4];
                            matched.Growth[5] = donor.Growth[5];
                        }
                    }
                }
                else if (fresh) 
                {
                    // Unmeasured shields and armour scale metrics 2 and 3 by the metric-4 curve
                    // and metrics 4 and 5 by the metric-6 curve, but only when those ratios exceed
                    // 1.
                    var block = CurveRatio(table, 4, donorIndex, target);
                    var parry = CurveRatio(table, 6, donorIndex, target);
                    if (block > 1f) { matched.Metrics[2] = Number(matched.Metrics[2] * block); matched.Metrics[3] = Number(matched.Metrics[3] * block); }
                    if (parry > 1f) { matched.Metrics[4] = Number(matched.Metrics[4] * parry); matched.Metrics[5] = Number(matched.Metrics[5] * parry); }
                }
                else 
                {
                    // Measured shields and armour take the highest of their current value, a
                    // same-station median (or the pool value), and the current value times one
                    // per-biome class step. Metrics 4 and 5 only get floors.
                    var step = ClassStep(table, c, 4, donorIndex, target);
                    var block = SameStation(table, c, target, donor.Station, 4);
                    var guard = SameStation(table, c, target, donor.Station, 5);
                    if (block < 0f) block = Value(table, c, target, 4);
                    if (guard < 0f) guard = Value(table, c, target, 5);
                    matched.Metrics[2] = Max(matched.Metrics[2], Max(block, Number(matched.Metrics[2] * step)));
                    matched.Metrics[3] = Max(matched.Metrics[3], Max(guard, Number(matched.Metrics[3] * step)));
                    matched.Metrics[4] = Max(matched.Metrics[4], Value(table, c, target, 6));
                    matched.Metrics[5] = Max(matched.Metrics[5], Value(table, c, target, 7));
                }
            }
            // Durability metrics are only ever raised, never lowered, toward table metrics 2 and
            // 3.
            if (donor.UseDurability) { matched.Metrics[0] = Max(matched.Metrics[0], Value(table, c, target, 2)); matched.Metrics[1] = Max(matched.Metrics[1], Value(table, c, target, 3)); }
            // Indices 4 and 5 ignore ascension and keep the donor value times the input scales;
            // Combat and Scale skip them too.
            matched.Damage[4] = Number(donor.Damage[4] * damageScale); matched.Damage[5] = Number(donor.Damage[5] * damageScale);
            matched.Growth[4] = Number(donor.Growth[4] * growthScale); matched.Growth[5] = Number(donor.Growth[5] * growthScale);
            // The reference is matched on block (metrics[2]) for shields and armour, and on total
            // combat damage for weapons.
            matched.Reference = RefFor(table, c, hands, target, shield ? matched.Metrics[2] : Combat(matched.Damage), donor.Station)?.Prefab;
            // Final range check; an out-of-range value throws and ends in false.
            foreach (var v in matched.Damage) Number(v); foreach (var v in matched.Growth) Number(v); foreach (var v in matched.Metrics) Number(v);
            // The result must also pass the storage check, so any negative or no-headroom output
            // is refused.
            if (!AllowsStored(table, essence, targetBiome, matched.Reference, Bits(matched.Damage), Bits(matched.Growth), Bits(matched.Metrics))) return false;
            result = matched; return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// True when the class key has a cell in any biome.
    /// </summary>
    private static bool Measured(Table table, string cls)
    {
        foreach (var cell in table.Cells) if (cell.ContainsKey(cls)) return true;
        return false;
    }

    private static string Effective(Table table, string cls, string hands)
    {
        // An unmeasured shield or armour class falls to its kind's pool; an unmeasured weapon uses
        // its hands pool if one exists, otherwise "*".
        if (!Measured(table, cls)) return hands == "shield" ? "shield:*" : hands == "armour" ? "armour:*" : Measured(table, "*/" + hands) ? "*/" + hands : "*";
        return cls;
    }

    private static float Value(Table table, string cls, int biome, int metric)
    {
        if (table.Cells[biome].TryGetValue(cls, out var value)) return value[metric];
        // When the class is missing in this biome, the nearest lower biome is projected upward
        // through the curves. A cell of 100 at biome 2 with curves 1.1 and 1.2 gives 132 at biome
        // 4.
        for (var i = biome - 1; i >= 0; i--) if (table.Cells[i].TryGetValue(cls, out value)) { var result = value[metric]; for (var j = i + 1; j <= biome; j++) result = Number(result * table.Curves[metric][j]); return result; }
        // Otherwise the nearest higher biome is projected downward, dividing by curves floored at
        // 0.01.
        for (var i = biome + 1; i < 8; i++) if (table.Cells[i].TryGetValue(cls, out value)) { var result = value[metric]; for (var j = i; j > biome; j--) result = Number(result / Max(0.01f, table.Curves[metric][j])); return result; }
        // A class absent from every biome yields 0, which the callers' Max calls treat as no
        // target.
        return 0f;
    }

    /// <summary>
    /// Product of curve entries src+1 to dst, so 1 when dst is at or below src.
    /// </summary>
    private static float CurveRatio(Table table, int metric, int src, int dst)
    {
        var result = 1f;
        for (var i = src + 1; i <= dst; i++) result = Number(result * table.Curves[metric][i]);
        return result;
    }

    private static float Step(Table table, int src, int dst)
    {
        if (dst <= src) return 1f;
        // The floor is the seventh root of the whole biome-1-to-7 product; a product of 2.0 gives
        // about 1.104.
        var final = CurveRatio(table, 0, 0, 7);
        var eightBiomeRoot = final > 1f ? Number((float)Math.Pow(final, 1f / 7)) : 1f;
        return Max(1f, Max(CurveRatio(table, 0, src, dst), eightBiomeRoot));
    }

    /// <summary>
    /// Geometric per-biome growth of one class between its first and last biomes with a positive
    /// value; src and dst only decide whether there is a step at all.
    /// </summary>
    private static float ClassStep(Table table, string cls, int metric, int src, int dst)
    {
        if (dst <= src) return 1f;
        var first = -1; var last = -1;
        for (var i = 0; i < 8; i++) if (table.Cells[i].TryGetValue(cls, out var value) && value[metric] > 0f) { if (first < 0) first = i; last = i; }
        if (first < 0 || last <= first) return 1f;
        var ratio = Number(table.Cells[last][cls][metric] / table.Cells[first][cls][metric]);
        // A first value of 10 at position 0 and a last value of 27 at position 3 give 2.7^(1/3) ≈
        // 1.39; fewer than two biomes or no rise gives 1.
        return ratio > 1f ? Number((float)Math.Pow(ratio, 1f / (last - first))) : 1f;
    }

    private static float SameStation(Table table, string cls, int biome, string? station, int metric)
    {
        // -1 marks no usable station data, so callers fall back to Value.
        if (station == null || cls.Contains("*")) return -1f;
        var values = new List<float>();
        foreach (var row in table.Rows) if (row.Biome == biome && row.Class == cls && row.Station == station) values.Add(row.Metric(metric));
        return values.Count > 0 ? Median(values) : -1f;
    }

    private static Reference? RefFor(Table table, string cls, string hands, int biome, float wanted, string? station)
    {
        var family = Group(hands);
        var metric = family == "weapon" ? 0 : 4;
        // For a concrete class, prefers a same-biome row of that class at the donor's station,
        // then the one nearest the wanted value; ties keep the earlier row.
        if (!cls.Contains("*")) 
        {
            Reference? exact = null; var exactStation = false;
            foreach (var row in table.Rows) if (row.Biome == biome && row.Class == cls) 
            { 
                var stationMatch = station != null && row.Station == station; 
                if (exact == null || stationMatch && !exactStation || stationMatch == exactStation && Math.Abs(row.Metric(metric) - wanted) < Math.Abs(exact.Metric(metric) - wanted)) { exact = row; exactStation = stationMatch; }
            }
            if (exact != null) return exact;
        }
        // Next comes the pool's stored representative.
        if (table.RefRows[biome].TryGetValue(cls, out var chosen)) return chosen;
        // Last resort: the nearest row in the same family, first with the same hands and then with
        // any hands. Pickaxe rows are used only for their own class.
        for (var ownHand = 0; ownHand < 2; ownHand++) 
        {
            Reference? result = null;
            foreach (var row in table.Rows) if (row.Biome == biome && Group(row.Hands) == family && (!Tool(row.Class) || row.Class == cls) && (ownHand != 0 || row.Hands == hands) && (result == null || Math.Abs(row.Metric(metric) - wanted) < Math.Abs(result.Metric(metric) - wanted))) result = row;
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Anything that is not shield or armour counts as a weapon.
    /// </summary>
    private static string Group(string hands) => hands == "shield" || hands == "armour" ? hands : "weapon";
    private static bool Hand(string hands) => hands is "1h" or "2h" or "bow" or "shield" or "armour";
    private static bool CurveOnly(string cls) => cls.StartsWith("ElementalMagic/", StringComparison.Ordinal) || cls.StartsWith("Scepters/", StringComparison.Ordinal);
    private static bool Tool(string cls) => cls.StartsWith("Pickaxes/", StringComparison.Ordinal);
    /// <summary>
    /// These classes stay out of the wildcard pools and the curve medians.
    /// </summary>
    private static bool OwnClassOnly(string cls) => cls == "summon" || CurveOnly(cls) || Tool(cls);
    /// <summary>
    /// Total damage over all 11 slots except 4 and 5.
    /// </summary>
    private static float Combat(float[] values) 
    {
        var result = values[0];
        for (var i = 1; i < 11; i++) if (i != 4 && i != 5) result = Number(result + values[i]);
        return result;
    }
    /// <summary>
    /// Returns a scaled copy; slots 4 and 5 are kept unscaled.
    /// </summary>
    private static float[] Scale(float[] source, float scale) 
    {
        var result = (float[])source.Clone();
        for (var i = 0; i < 11; i++) if (i != 4 && i != 5) result[i] = Number(result[i] * scale);
        return result;
    }
    /// <summary>
    /// Sorts the list in place; an even count averages the two middle values, and an empty list
    /// gives 0.
    /// </summary>
    private static float Median(List<float> values) { values.Sort(); var count = values.Count; return count == 0 ? 0f : count % 2 == 1 ? values[count / 2] : Number((values[count / 2 - 1] + values[count / 2]) * 0.5f); }
    /// <summary>
    /// The count must match exactly; a null list throws as well.
    /// </summary>
    private static float[] Vector(IReadOnlyList<uint> values, int count) { if (values == null || values.Count != count) throw Bad(); var result = new float[count]; for (var i = 0; i < count; i++) result[i] = Float(values[i]); return result; }
    /// <summary>
    /// Reinterprets the bits as a float, so NaN or infinity patterns are rejected by Number.
    /// </summary>
    private static float Float(uint bits) => Number(BitConverter.Int32BitsToSingle((int)bits));
    private static int Max(int a, int b) => a > b ? a : b;
    private static float Max(float a, float b) => a > b ? a : b;
    /// <summary>
    /// Central guard: NaN, infinity or a magnitude above 1e9 throws, and the public checks catch
    /// it.
    /// </summary>
    private static float Number(float value) { if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1e9f) throw Bad(); return value; }
    /// <summary>
    /// Like Text, but also accepts an empty string.
    /// </summary>
    private static bool Plain(string value, int maximum) => value.Length == 0 || Text(value, maximum);
    /// <summary>
    /// Non-empty, within the length limit, and free of control, surrogate and format characters;
    /// this means characters outside the basic plane are refused.
    /// </summary>
    private static bool Text(string value, int maximum) { if (string.IsNullOrEmpty(value) || value.Length > maximum) return false; foreach (var character in value) if (char.IsControl(character) || char.IsSurrogate(character) || char.GetUnicodeCategory(character) == UnicodeCategory.Format) return false; return true; }
    /// <summary>
    /// Position of a raw biome value, or -1 if the value is not listed.
    /// </summary>
    private static int Index(int biome) { for (var i = 0; i < 8; i++) if (Biomes[i] == biome) return i; return -1; }
    /// <summary>
    /// The exception type that AllowsStored and TryResolve catch.
    /// </summary>
    private static InvalidOperationException Bad() => new("The current ascension reference semantics exceed their reviewed bounds.");
}
