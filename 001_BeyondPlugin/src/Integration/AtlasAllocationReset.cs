/*
 * Runs a full Atlas allocation reset for the local character in two phases. Prepare checks
 * readiness and wraps a prepared save in a Draft. Apply assigns that save, writes a character
 * checkpoint and finishes once the save is durable. One static pending draft remembers a reset
 * whose checkpoint is still unconfirmed, so Prepare returns that same draft for a retry and Apply
 * refuses to start a different one. BlockReason returns the first user-facing reason the reset
 * cannot run, and RequireReady turns a non-empty reason into an exception.
 */
using Beyond.Core;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration;

internal static class AtlasAllocationReset
{
    /// <summary>
    /// The constructor captures the owner, the game profile, the player id and the world UID, so
    /// that ValidateOwner can reject the draft if any of them changes before or during Apply.
    /// </summary>
    internal sealed class Draft
    {
        internal readonly Player Owner;
        internal readonly AtlasCharacterSave.PreparedAllocationReset Save;
        private readonly PlayerProfile _profile;
        private readonly long _character, _world;
        internal int Points => Save.Points;
        internal bool Completed => Save.Completed;
        internal Draft(Player owner, AtlasCharacterSave.PreparedAllocationReset save)
        { Owner = owner; Save = save; _profile = Game.instance?.GetPlayerProfile(); _character = owner.GetPlayerID(); _world = ZNet.instance.GetWorldUID(); }
        /// <summary>
        /// Throws if the local player, its id, the profile or the loaded world no longer match the
        /// captured values; a captured id of zero is rejected too.
        /// </summary>
        internal void ValidateOwner()
        {
            if (Owner != Player.m_localPlayer || Owner.GetPlayerID() != _character ||
                _character == 0 || _profile != Game.instance?.GetPlayerProfile() ||
                _profile?.GetPlayerID() != _character || ZNet.instance?.GetWorld() == null ||
                ZNet.instance.GetWorldUID() != _world)
                throw new System.InvalidOperationException("Your character changed. Review Reset Atlas again.");
        }
    }
    /// <summary>
    /// Draft whose save still owns the Atlas checkpoint; it is cleared only by the durable-save
    /// callback.
    /// </summary>
    private static Draft _pending;
    internal static string BlockReason(Player player)
    {
        try
        {
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0 ||
                Game.instance?.GetPlayerProfile() is not { } profile || profile.GetPlayerID() != player.GetPlayerID())
                return L.Text("Wait for your character to finish loading.");
            var client = BeyondPlugin.Instance?.Runtime?.Client;
            // Loading and full-reset blocks are checked first; the client's own reason is
            // preferred, and a generic loading message is used when it gives none.
            string loading = !ServerCharacterOperations.LocalCheckpointed(player) || client?.FullResetAllowed != true
                ? client?.FullResetBlockReason ?? L.Text("Wait for Beyond to finish loading.") : "";
            if (loading.Length > 0)
                return loading;
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player))
                return L.Text("Saving your server character. Please wait.");
            if (!BankCharacterCheckpoint.CanSave(player) || !CharacterSave.TryGetLoadedAccount(player, out _) || !CharacterSave.Checkpointed)
                return L.Text("Finish loading and saving your character before resetting Atlas.");
            // A pending checkpoint owned by this player's reset draft does not block, so a
            // confirmed reset can be retried while its checkpoint is still required.
            bool owns = _pending != null && ReferenceEquals(_pending.Owner, player) && _pending.Save.OwnsCheckpoint;
            if (AtlasCharacterSave.CheckpointRequired && !owns)
                return L.Text("Finish saving Atlas changes before resetting Atlas.");
            if (ProphecyService.PendingCheckpointFor(player))
                return L.Text("Finish saving Prophecy changes before resetting Atlas.");
            if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) ||
                AtlasRespecIntent.Blocked(player) || ProphecyService.InventoryBlocked(player) ||
                Pov6IslandTransactions.Blocked(player))
                return L.Text("Finish pending coin, item and recovery operations before resetting Atlas.");
            if (MarketplaceLedger.Mutating)
                return L.Text("Finish the current item action before resetting Atlas.");
            return "";
        }
        catch (System.Exception) { return L.Text("Resolve the current character recovery warning before resetting Atlas."); }
    }

    internal static Draft Prepare(Player player)
    {
        RequireReady(player);
        // On a retry, the existing draft is revalidated and returned rather than preparing again
        // from a save that has already been reset.
        if (_pending != null && ReferenceEquals(_pending.Owner, player) && _pending.Save.OwnsCheckpoint)
        {
            _pending.ValidateOwner(); _pending.Save.Validate(); return _pending;
        }
        return new Draft(player, AtlasCharacterSave.PrepareAllocationReset(player));
    }

    internal static void Apply(Draft draft)
    {
        if (draft == null) throw new System.ArgumentNullException(nameof(draft));
        draft.ValidateOwner();
        // A completed draft returns at once, so a repeated Apply does nothing.
        if (draft.Completed) return;
        RequireReady(draft.Owner);
        draft.Save.Validate();
        // Only one reset may hold the checkpoint; a different pending draft that still owns it
        // must be retried first.
        if (_pending != null && _pending != draft && _pending.Save.OwnsCheckpoint)
            throw new System.InvalidOperationException("Retry the confirmed Atlas reset before starting another reset.");
        _pending = draft;
        // For a non-authoritative client, a true result from Defer ends this call with the draft
        // left pending; the deferred callback re-enters Apply and repeats every check.
        if (!ServerCharacterOperations.LocalAuthority(draft.Owner) &&
            ServerCharacterOperations.Defer(draft.Owner, "atlas-allocation-reset", () => Apply(draft))) return;
        // Owner and readiness are checked again right before assigning, because a deferred replay
        // can run later.
        draft.ValidateOwner();
        RequireReady(draft.Owner);
        draft.Save.Assign();
        BankCharacterCheckpoint.Save(draft.Owner, "C:\\Users\\modder\\Documents\\ValheimModding\\Beyond\\src\\Beyond.Plugin\\Integration\\AtlasAllocationReset.cs");
        // The save is marked succeeded, the pending slot cleared (if it still holds this draft)
        // and the player told only once the checkpoint is durable.
        ServerCharacterOperations.AfterDurable(() =>
        {
            draft.ValidateOwner();
            draft.Save.CheckpointSucceeded();
            if (_pending == draft) _pending = null;
            draft.Owner.Message(MessageHud.MessageType.TopLeft, L.Text("Atlas reset. All earned points are available again."), 0, null);
        });
    }

    private static void RequireReady(Player player)
    {
        string blocked = BlockReason(player);
        if (blocked.Length > 0) throw new System.InvalidOperationException(blocked);
    }
}
