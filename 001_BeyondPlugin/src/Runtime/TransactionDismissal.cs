using System;
using System.Globalization;
using System.IO;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Dismisses a character's unfinished actions and transactions: every record made before the
/// dismissal revision stops counting. The client raises the saved dismissal revision of its
/// character; the host keeps a copy of its journal before it settles that character's records.
/// </summary>
internal static class TransactionDismissal
{
    private static Player _pendingOwner;
    private static long _pendingRevision;

    /// <summary>
    /// True while a dismissal has started but its character save has not finished; item actions
    /// wait for it.
    /// </summary>
    internal static bool LocalBusy => _pendingOwner != null;

    /// <summary>
    /// Raises the character's dismissal revision to the host's reset revision and saves it. If the
    /// save throws, the dismissal stays pending and Resume finishes it.
    /// </summary>
    internal static void Apply(Player player, long resetRevision)
    {
        if (player == null || resetRevision < 0 || resetRevision == long.MaxValue)
            throw new ArgumentException("Invalid transaction dismissal revision.");
        _pendingOwner = player;
        _pendingRevision = resetRevision;
        Commit(player);
    }

    /// <summary>
    /// Finishes a dismissal left pending for this character. A pending dismissal of a character
    /// that is no longer the local player is dropped.
    /// </summary>
    internal static void Resume(Player player)
    {
        if (_pendingOwner == null) return;
        if (!ReferenceEquals(_pendingOwner, player))
        {
            if (!ReferenceEquals(_pendingOwner, Player.m_localPlayer)) _pendingOwner = null;
            return;
        }
        Commit(player);
    }

    private static void Commit(Player player)
    {
        var account = CharacterSave.Get(player);
        // The revision never goes backwards, and a dismissal already saved is not saved again.
        if (_pendingRevision > account.dismissedBefore)
        {
            account.revision = Math.Max(account.revision, _pendingRevision);
            account.dismissedBefore = _pendingRevision;
            CharacterSave.Commit(player);
        }
        _pendingOwner = null;
    }

    /// <summary>
    /// Writes the host journal, as it stands before the character's records change, once per
    /// character and dismissal revision.
    /// </summary>
    internal static void PreserveHost(string character, long dismissedBefore, string journal)
    {
        TransactionDismissalEvidence.WriteOnce(Path.Combine(
            BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "transaction-dismissals", character,
            "host-" + dismissedBefore.ToString(CultureInfo.InvariantCulture) + ".json"), journal);
    }
}
