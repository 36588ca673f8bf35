using System;
using System.Linq;

namespace Beyond.Core;

/// <summary>Authoritative Atlas encounter effects shared by Godot actor preview and every gateway binary.</summary>
public sealed class AtlasRiftModifiers
{
    readonly int[] _extraDamage;
    private AtlasRiftModifiers(int stars, int[] damage) { ExtraStarChance = stars; _extraDamage = damage; }
    /// <summary>Additional chance points out of RiftActor.MaximumMagnitude. Gateway-3 and later adds additional deterministic Bloodmist.</summary>
    public int ExtraStarChance { get; }
    public int ExtraDamage(RiftDamageTheme theme)
    {
        // The enum check stops an undefined theme from indexing outside the eight-entry table.
        if (!Enum.IsDefined(typeof(RiftDamageTheme), theme)) throw new ArgumentOutOfRangeException(nameof(theme));
        return _extraDamage[(int)theme];
    }

    /// <summary>Replay tables are inert for generation revisions 0 and 3. Legacy snapshots are never redeemed.</summary>
    public static AtlasRiftModifiers For(AtlasSnapshot snapshot, int combatRule = RiftCombatRules.Revision)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        if (!RiftCombatRules.ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
        int stars = 0;
        var damage = new int[8];
        // Rule 0 and legacy snapshots produce all-zero modifiers.
        if (combatRule != 0 && !snapshot.IsLegacy)
        {
            foreach (string id in snapshot.Nodes)
            {
                // The indexer throws on an id missing from the catalogue instead of skipping it.
                var node = AtlasCatalogue.ById[id];
                // Checked sums throw rather than wrap when many nodes together overflow.
                stars = checked(stars + NodeStarChance(node, combatRule));
                int amount = NodeDamage(node, combatRule);
                if (amount != 0)
                {
                    int theme = (int)BranchTheme(node.Branch, combatRule);
                    damage[theme] = checked(damage[theme] + amount);
                }
            }
        }
        return new AtlasRiftModifiers(stars, damage);
    }
    /// <summary>Preview/detail identity including orphaned nodes; executable rifts still use the connected snapshot.</summary>
    public static AtlasRiftModifiers ForNode(AtlasNode node, int combatRule = RiftCombatRules.Revision)
    {
        if (node == null) throw new ArgumentNullException(nameof(node));
        if (!RiftCombatRules.ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
        var damage = new int[8];
        int stars = 0;
        // Only the catalogue's own instance counts; an equal copy with the same id yields zero
        // modifiers.
        if (combatRule != 0 && AtlasCatalogue.ById.TryGetValue(node.Id, out var canonical) &&
            ReferenceEquals(node, canonical))
        {
            stars = NodeStarChance(node, combatRule);
            int amount = NodeDamage(node, combatRule);
            if (amount != 0) damage[(int)BranchTheme(node.Branch, combatRule)] = amount;
        }
        return new AtlasRiftModifiers(stars, damage);
    }

    /// <summary>Only the eight three-state notables (five-point cap) grant effects. All are copper too. Gateway-1 applies a flat +5 percent per state total (8 x +5 max) to all eight damage channels, preserving classic sources; gateway-2 and replay-3 adds only fixed +5 percent on matching invested themes; replay 4 retains that and doubles the existing terminal Bloodmist head chance, never changing 25 percent; replay-6 supplies fortune.23 and rift.10 road coin/draft-choice capability with Waystone item-discovery; preview/detail remain able to show orphans.</summary>
    static int NodeStarChance(AtlasNode node, int combatRule)
    {
        if (combatRule == 0) return 0;
        // The first matching arm wins, so a node listed twice takes only the earlier value. Values
        // are out of 10000; 1000 is 10 percent.
        int star = combatRule >= 3 && node.Id is "bounty.23" or "relics.23" or "depths.23" or "fortune.23" or
            "conclave.23" or "artifice.23" or "ascension.23" or "bloodmist.23" or "potential.23" ? 1000
            : node.Id is "bounty.19" or "depths.22" ? 2000
            : node.Id == "bounty.20" ? 5000
            : node.Kind == AtlasNodeKind.Minor && node.Effects.Any(effect => effect.Stat == AtlasStat.ClearCoins) ? 100 : 0;
        // From rule 4 the Bloodmist chance values are added again at double weight on top of the
        // base star value.
        if (combatRule >= 4 && node.Branch == "bloodmist")
            foreach (var effect in node.Effects)
                if (effect.Stat == AtlasStat.BloodmistChance) star = checked(star + effect.Value * 2);
        return star;
    }
    /// <summary>
    /// Rule 1 scores every notable and keystone; later rules score only the listed notables, at 500
    /// basis points each.
    /// </summary>
    static int NodeDamage(AtlasNode node, int combatRule) =>
        combatRule == 1
            ? node.Kind switch { AtlasNodeKind.Notable => 500, AtlasNodeKind.Keystone => 1000, _ => 0 }
            : node.Kind == AtlasNodeKind.Notable && node.Id is "bounty.22" or "bounty.24" or "relics.22" or "relics.24" or
                "depths.22" or "depths.24" or "fortune.22" or "fortune.24" or "conclave.22" or "conclave.24" or
                "artifice.22" or "artifice.24" or "ascension.22" or "ascension.24" or "bloodmist.22" or "bloodmist.24" or
                "potential.22" or "potential.24" ? 500 : 0;

    /// <summary>Classic themes (1) remain in every replay-1 snapshot; revision 2 realigns only the remapped clusters.</summary>
    static RiftDamageTheme BranchTheme(string branch, int combatRule) =>
        combatRule == 1
            ? branch switch
            {
                "bounty" => RiftDamageTheme.Blunt, "fortune" or "conclave" => RiftDamageTheme.Lightning,
                "relics" => RiftDamageTheme.Spirit, "artifice" => RiftDamageTheme.Pierce,
                "ascension" => RiftDamageTheme.Frost, "depths" => RiftDamageTheme.Slash,
                "bloodmist" => RiftDamageTheme.Poison, "potential" => RiftDamageTheme.Fire,
                _ => throw new ArgumentOutOfRangeException(nameof(branch))
            }
            : branch switch
            {
                "bounty" or "artifice" or "potential" => RiftDamageTheme.Fire,
                "conclave" or "fortune" => RiftDamageTheme.Lightning,
                "depths" or "ascension" => RiftDamageTheme.Frost,
                "relics" => RiftDamageTheme.Spirit,
                "bloodmist" => RiftDamageTheme.Poison,
                _ => throw new ArgumentOutOfRangeException(nameof(branch))
            };
}
