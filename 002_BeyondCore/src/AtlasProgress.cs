/*
 * Tracks an account's earned Atlas points, split into a base share and separately capped Empowered
 * and Corrupted shares, together with the committed node allocation. Instances are immutable and
 * the constructor is private. Create and TryRestore produce the first instance, and every award,
 * reset or allocation change returns a new instance with Revision advanced by a checked increment.
 * Calls that change nothing return the same instance with its revision untouched. A restored
 * legacy allocation blocks WithAllocation until WithRefundedTopology has swapped it for an empty
 * current-topology allocation that keeps the focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

/// <summary>Earned Atlas points and the current, fully valid allocation.</summary>
public sealed class AtlasProgress
{
    /// <summary>
    /// TryRestore accepts schemas 1 to 3; only the current schema may hold more than 100 base
    /// points, and schema 1 must carry no Empowered or Corrupted points.
    /// </summary>
    public const int Schema = 3;
    public const int PoolSchema = 2;
    public const int LegacySchema = 1;
    public const int BasePointLimit = 100;
    public const int SpecialPointLimit = 10;

    private AtlasProgress(int earned, int developerGranted, long revision, AtlasSnapshot allocation,
        int empoweredEarned = 0, int corruptedEarned = 0)
    {
        Earned = earned;
        DeveloperGranted = developerGranted;
        Revision = revision;
        Allocation = allocation;
        EmpoweredEarned = empoweredEarned;
        CorruptedEarned = corruptedEarned;
    }

    /// <summary>All Atlas points earned by the account.</summary>
    public int Earned { get; }
    /// <summary>The portion of Earned explicitly granted by the developer only.</summary>
    public int DeveloperGranted { get; }
    /// <summary>Additional, separately capped Empowered points.</summary>
    public int EmpoweredEarned { get; }
    /// <summary>Additional, separately capped Corrupted points.</summary>
    public int CorruptedEarned { get; }
    /// <summary>Non-special point category.</summary>
    public int BaseEarned => Earned - EmpoweredEarned - CorruptedEarned;
    /// <summary>
    /// Grows by one with each returned change; it is never reset, so even WithReset continues from
    /// the old value.
    /// </summary>
    public long Revision { get; }
    public AtlasSnapshot Allocation { get; }
    /// <summary>The catalogue revision carried by the allocation.</summary>
    public string CatalogueRevision => Allocation.CatalogueRevision;
    /// <summary>True for a legacy allocation that must be refunded before the allocation changes.</summary>
    public bool RequiresTopologyRebuild => Allocation.IsLegacy;
    /// <summary>
    /// Unspent points, computed as the difference between everything earned and what the allocation
    /// spends.
    /// </summary>
    public int Available => Earned - Allocation.Spent;

    /// <summary>Points loaded by the committed allocation that the draft no longer loads.</summary>
    public int RefundedPoints(AtlasSnapshot draft)
    {
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        // Each node counts as one point, so for a committed {a,b,c} and a draft {b,c,d}, one point
        // is refunded (a) and LearnedPoints likewise reports one (d).
        int refunded = 0;
        foreach (string id in Allocation.Nodes)
            if (!draft.Nodes.Contains(id))
                refunded++;
        return refunded;
    }

    /// <summary>Points loaded by the draft that the committed allocation does not load.</summary>
    public int LearnedPoints(AtlasSnapshot draft)
    {
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        int learned = 0;
        foreach (string id in draft.Nodes)
            if (!Allocation.Nodes.Contains(id))
                learned++;
        return learned;
    }

    public static AtlasProgress Create()
    {
        AtlasSnapshot? allocation;
        string? reason;
        // Builds an empty allocation with zero points and Lightning focus; the success result and
        // reason from TryCreate are not inspected.
        AtlasAllocation.TryCreate(Array.Empty<string>(), 0, AtlasAffixFocus.Lightning, out allocation, out reason);
        return new AtlasProgress(0, 0, 0, allocation!);
    }

    /// <summary>Clears the allocation and points while advancing the revision.</summary>
    public AtlasProgress WithReset()
    {
        AtlasProgress fresh = Create();
        // Starts from Create's empty allocation but keeps the revision rising, so a reset is still
        // seen as a newer state than the one it replaces.
        return new AtlasProgress(0, 0, checked(Revision + 1), fresh.Allocation);
    }

    public static bool TryRestore(int schema, string? catalogue, int earned, int developerGranted, long revision,
        IEnumerable<string> nodes, AtlasAffixFocus focus, out AtlasProgress? progress, out string? reason)
        => TryRestore(schema, catalogue, earned, developerGranted, 0, 0, revision, nodes, focus,
            out progress, out reason);

    public static bool TryRestore(int schema, string? catalogue, int earned, int developerGranted,
        int empoweredEarned, int corruptedEarned, long revision, IEnumerable<string> nodes,
        AtlasAffixFocus focus, out AtlasProgress? progress, out string? reason)
    {
        progress = null;
        // The subtraction is done in long so that extreme special counts cannot wrap before the
        // negative check below.
        long baseEarned = (long)earned - empoweredEarned - corruptedEarned;
        bool poolSchema = schema is >= LegacySchema and <= Schema;
        // Both special counts must lie in 0..10, and a schema-1 record with any special points
        // fails.
        bool specialsValid = poolSchema && !(schema == LegacySchema
            && (empoweredEarned != 0 || corruptedEarned != 0))
            && empoweredEarned is >= 0 and <= SpecialPointLimit
            && corruptedEarned is >= 0 and <= SpecialPointLimit;
        // For example, earned 110 with 5 Empowered and 3 Corrupted gives a base of 102, which
        // fails under schema 2 but passes under schema 3 because only the 120 total is checked
        // there. Revision long.MaxValue is refused because the next checked increment would throw.
        if (!specialsValid || baseEarned < 0 || (schema != Schema && baseEarned > BasePointLimit)
            || earned > 120
            || (catalogue != "beyond-atlas-7" && !AtlasCatalogue.IsExpandedPredecessor(catalogue)
                && catalogue != "beyond-atlas-1")
            || developerGranted < 0 || developerGranted > baseEarned || revision < 0 || revision == long.MaxValue)
        {
            reason = "Unsupported or corrupt Atlas record; original retained.";
            return false;
        }

        AtlasSnapshot? allocation;
        // "beyond-atlas-1" takes the legacy builder, an expanded-predecessor catalogue takes the
        // predecessor builder, and the remaining case, "beyond-atlas-7" after the check above,
        // uses the current builder.
        bool validAllocation = catalogue == "beyond-atlas-1"
            ? AtlasAllocation.TryCreateLegacy(nodes, earned, focus, out allocation, out reason)
            : AtlasCatalogue.IsExpandedPredecessor(catalogue)
                ? AtlasAllocation.TryCreatePredecessor(catalogue!, nodes, earned, focus, out allocation, out reason)
                : AtlasAllocation.TryCreate(nodes, earned, focus, out allocation, out reason);
        // The builder has already filled reason, so it is passed back unchanged.
        if (!validAllocation) return false;
        progress = new AtlasProgress(earned, developerGranted, revision, allocation!,
            empoweredEarned, corruptedEarned);
        return true;
    }

    /// <summary>Bounded developer-only grant.</summary>
    public AtlasProgress GrantDeveloperPoints(int amount, out int added)
    {
        if (amount < 1) throw new ArgumentOutOfRangeException(nameof(amount));
        int maximum = 120;
        // Only the 120 total bounds the grant, so Earned 115 with amount 10 adds 5, and at 120
        // nothing is added and this is returned.
        added = Math.Min(maximum - Earned, amount);
        return added == 0 ? this
            : new AtlasProgress(Earned + added, DeveloperGranted + added, checked(Revision + 1), Allocation,
                EmpoweredEarned, CorruptedEarned);
    }

    /// <summary>Awards one non-special point.</summary>
    public AtlasProgress EarnPoint(out bool added)
    {
        // Requires room under both the 100 base cap and the 120 total.
        added = BaseEarned < BasePointLimit && Earned < 120;
        return !added ? this
            : new AtlasProgress(Earned + 1, DeveloperGranted, checked(Revision + 1), Allocation,
                EmpoweredEarned, CorruptedEarned);
    }

    /// <summary>Awards a non-special point capped by the given tier's legacy limit.</summary>
    public AtlasProgress EarnPointForTier(int tier, out bool added)
    {
        // The tier's limit applies to the base share only, and the 120 total still applies.
        added = BaseEarned < RiftTierProfile.LegacyAtlasPointLimit(tier) && Earned < 120;
        return added
            ? new AtlasProgress(Earned + 1, DeveloperGranted, checked(Revision + 1), Allocation,
                EmpoweredEarned, CorruptedEarned)
            : this;
    }

    /// <summary>Awards one cumulative point capped by the given tier's limit.</summary>
    public AtlasProgress EarnCumulativePointForTier(int tier, out bool added)
    {
        // Only the total is compared with the tier's limit here, with no separate base or 120
        // check.
        added = Earned < RiftTierProfile.AtlasPointLimit(tier);
        return added
            ? new AtlasProgress(Earned + 1, DeveloperGranted, checked(Revision + 1), Allocation,
                EmpoweredEarned, CorruptedEarned)
            : this;
    }

    /// <summary>Awards one point from the separate Empowered source.</summary>
    public AtlasProgress EarnEmpoweredPoint(out bool added)
    {
        // Raises both Earned and EmpoweredEarned, so BaseEarned stays the same.
        added = EmpoweredEarned < SpecialPointLimit && Earned < 120;
        return added
            ? new AtlasProgress(Earned + 1, DeveloperGranted, checked(Revision + 1), Allocation,
                EmpoweredEarned + 1, CorruptedEarned)
            : this;
    }

    /// <summary>Awards one point from the separate Corrupted source.</summary>
    public AtlasProgress EarnCorruptedPoint(out bool added)
    {
        added = CorruptedEarned < SpecialPointLimit && Earned < 120;
        return added
            ? new AtlasProgress(Earned + 1, DeveloperGranted, checked(Revision + 1), Allocation,
                EmpoweredEarned, CorruptedEarned + 1)
            : this;
    }

    public AtlasProgress WithAllocation(AtlasSnapshot allocation)
    {
        // A legacy allocation has to pass through WithRefundedTopology first.
        if (RequiresTopologyRebuild)
            throw new InvalidOperationException(
                "The legacy Atlas points must be returned before changing the allocation.");
        if (allocation == null || allocation.IsLegacy)
            throw new ArgumentException("The allocation must use the current Atlas topology.", nameof(allocation));
        // Rebuilds the incoming snapshot against this account's Earned, so a draft that spends
        // more than was earned is rejected with the builder's reason.
        if (!AtlasAllocation.TryCreate(allocation.Nodes, Earned, allocation.Focus, out AtlasSnapshot? validated,
                out string? reason))
            throw new ArgumentException(reason, nameof(allocation));
        // An unchanged content hash means an equivalent allocation, so no new revision is issued.
        return validated!.ContentHash == Allocation.ContentHash
            ? this
            : new AtlasProgress(Earned, DeveloperGranted, checked(Revision + 1), validated, EmpoweredEarned,
                CorruptedEarned);
    }

    /// <summary>Converts a saved legacy allocation once without granting any new points.</summary>
    public AtlasProgress WithRefundedTopology()
    {
        // Calling this again after the conversion is a no-op.
        if (!RequiresTopologyRebuild)
            return this;
        // The empty node set keeps the current focus, and Earned is left as it is, so every
        // previously spent point becomes available again.
        if (!AtlasAllocation.TryCreate(Array.Empty<string>(), Earned, Allocation.Focus, out AtlasSnapshot? fresh,
                out string? reason))
            throw new InvalidOperationException(reason);
        return new AtlasProgress(Earned, DeveloperGranted, checked(Revision + 1), fresh!,
            EmpoweredEarned, CorruptedEarned);
    }
}
