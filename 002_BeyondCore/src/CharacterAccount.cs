/*
 * Keeps one character's serialisable progress and coin balance, guarded by Valid. Every mutator
 * first checks Valid plus its own inputs and returns false without changing anything when a check
 * fails. Most also require the epoch or revision the caller read. The reset and money methods
 * advance revision, so stale requests stop matching. Create fills epoch with a new GUID, which
 * Valid requires.
 */
using System;

namespace Beyond.Core;

[Serializable]
public sealed class CharacterAccount
{
    public int schema = 1;
    public string epoch = "";
    public int highest = -1;
    /// <summary>Independent one-time Rift route progress; every existing account starts at tier 1.</summary>
    public int HighestRiftTier = 1;
    public bool allowLegacyProgress = true;
    public bool fullReset;
    public int balance;
    public long revision;
    public long dismissedBefore;
    public long deaths;
    public long bossKills;
    public string trackingSince = "";

    public static CharacterAccount Create(int highest = -1) => new()
    {
        epoch = Guid.NewGuid().ToString("N"),
        highest = highest,
    };

    /// <summary>
    /// dismissedBefore may be non-zero only from schema 3 onward and never exceeds revision.
    /// </summary>
    public bool Valid => schema is >= 1 and <= 4
        && Guid.TryParseExact(epoch, "N", out _) && highest is >= -1 and <= 20 && HighestRiftTier is >= 1 and <= 10
        && balance is >= 0 and <= 1_000_000_000
        && revision is >= 0 and < long.MaxValue && dismissedBefore >= 0 && dismissedBefore <= revision
        && (dismissedBefore == 0 || schema >= 3) && deaths >= 0 && bossKills >= 0 && trackingSince is not null and { Length: <= 40 };

    public bool DismissTransactions(long hostRevision)
    {
        // Staying two below long.MaxValue leaves room for the increment while keeping Valid's
        // revision bound.
        if (!Valid || hostRevision < 0 || Math.Max(revision, hostRevision) >= long.MaxValue - 2) return false;

        // The new revision passes both this account's and the host's; for example, local 5 and
        // host 9 give 10, and dismissedBefore then marks everything before it.
        revision = Math.Max(revision, hostRevision) + 1;
        dismissedBefore = revision;
        schema = Math.Max(schema, 3);
        epoch = Guid.NewGuid().ToString("N");
        allowLegacyProgress = false;
        fullReset = true;
        return true;
    }

    public bool WithRiftTierClear(int sourceTier)
    {
        if (!Valid || sourceTier is < 1 or > 10) return false;
        // Clearing tier t unlocks t + 1, capped at 10, so clearing tier 10 when 10 is already
        // unlocked returns false.
        var next = Math.Min(10, sourceTier + 1);
        if (next <= HighestRiftTier) return false;
        HighestRiftTier = next;
        return true;
    }

    public bool Complete(string? expectedEpoch, int floor)
    {
        // Only raises highest; repeating or lowering a floor returns false.
        if (!Valid || epoch != expectedEpoch || floor is < 0 or > 20 || floor <= highest) return false;
        highest = floor;
        return true;
    }

    public bool ResetAll(string? expectedEpoch, long expectedRevision, string nextEpoch, string since)
    {
        // Both epoch and revision must match what the caller read, and the replacement epoch must
        // be a different GUID.
        if (!Valid || epoch != expectedEpoch || revision != expectedRevision || revision >= long.MaxValue - 2
            || !Guid.TryParseExact(nextEpoch, "N", out _) || nextEpoch == epoch || since is null || since.Length > 40)
            return false;

        epoch = nextEpoch;
        highest = -1;
        HighestRiftTier = 1;
        allowLegacyProgress = false;
        fullReset = true;
        balance = 0;
        deaths = bossKills = 0;
        trackingSince = since;
        revision++;
        return true;
    }

    public bool ApplyBank(int before, long expectedRevision, string kind, int amount, int moved)
    {
        // Deposits move all or nothing, while withdrawals may move any part of the amount. For
        // example, a balance of 1200 withdrawing 2000 with moved 1200 ends at 0.
        if (!Valid || revision >= long.MaxValue - 1 || balance != before
            || revision != expectedRevision || amount is not (500 or 2000)
            || kind is not "deposit" and not "withdraw" || moved < 0 || moved > amount
            || (kind == "deposit" && moved != 0 && moved != amount)) return false;
        // Computed in long so the bounds check runs before the cast back to int.
        var next = balance + (long)(kind == "deposit" ? moved : -moved);
        if (next < 0 || next > 1_000_000_000) return false;
        balance = (int)next;
        revision++;
        return true;
    }

    public bool TryAddDeveloperBank(int amount)
    {
        // Compares against the remaining headroom instead of adding first, so the sum cannot
        // overflow int.
        if (!Valid || amount <= 0 || amount > 1_000_000_000 - balance || revision >= long.MaxValue - 1) return false;
        balance += amount;
        revision++;
        return true;
    }

    public bool ApplyMarketplace(string? expectedEpoch, int before, long expectedRevision, int delta)
    {
        // delta is limited to ±100,000,000 per call.
        if (!Valid || epoch != expectedEpoch || balance != before || revision != expectedRevision
            || revision >= long.MaxValue - 1 || delta is < -100000000 or > 100000000) return false;
        var next = balance + (long)delta;
        if (next < 0 || next > 1_000_000_000) return false;
        balance = (int)next;
        revision++;
        return true;
    }

}
