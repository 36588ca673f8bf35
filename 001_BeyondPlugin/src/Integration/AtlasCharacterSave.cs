/*
 * Caches the local character's Atlas progress, decoded from one custom-data entry, and writes
 * changes back to that entry followed by a character checkpoint save. Static fields record which
 * player, raw string, decoded progress and JSON document the cache reflects, and Get decodes again
 * whenever the stored string differs. CheckpointRequired stays true from a write to custom data
 * until its checkpoint is confirmed, and most writers refuse new changes while it is set. Plain
 * commits, receipt commits, paid respecs, legacy topology refunds and allocation resets all follow
 * this pattern, and the prepared classes split two of them into validate, assign and confirm
 * steps.
 */
using System;
using System.Runtime.CompilerServices;
using Beyond.Core;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class AtlasCharacterSave
{
    /// <summary>
    /// Holds the stored string seen at preparation and the reset JSON. Validate expects the source
    /// before Assign and the reset JSON after it, so any outside change to the entry aborts the
    /// reset.
    /// </summary>
    internal sealed class PreparedAllocationReset
    {
        private readonly Player _player;
        private readonly string _source, _json;
        private readonly AtlasProgress _target;
        private readonly JObject _document;
        private bool _assigned;
        internal bool Completed { get; private set; }
        internal int Points => _target.Earned;
        internal PreparedAllocationReset(Player player, string source, string json, AtlasProgress target, JObject document)
        { _player = player; _source = source; _json = json; _target = target; _document = document; }
        /// <summary>
        /// True only while this reset is assigned, not completed, still registered as the
        /// allocation reset and cache owner for its player, and its checkpoint is still pending.
        /// </summary>
        internal bool OwnsCheckpoint => _assigned && !Completed && ReferenceEquals(_allocationReset, this) && ReferenceEquals(_owner, _player) && CheckpointRequired;
        internal void Validate()
        {
            _player.m_customData.TryGetValue(Key, out var stored);
            // Before assignment no checkpoint may be pending; after assignment this reset must
            // still own the pending checkpoint.
            if (Completed || _player != Player.m_localPlayer || stored != (_assigned ? _json : _source) || (_assigned ? !OwnsCheckpoint : CheckpointRequired))
                throw new System.InvalidOperationException("Atlas changed after confirmation. Review Reset Atlas again.");
        }
        internal void Assign()
        {
            Validate(); if (_assigned) return;
            // Replaces the entry and the whole cache in one step and raises CheckpointRequired;
            // RequireNoAllocationReset then refuses other Atlas commits for this player until
            // CheckpointSucceeded.
            _player.m_customData[Key] = _json; _owner = _player; _raw = _json; _progress = _target; AtlasCharacterSave._document = _document;
            CheckpointRequired = true; _topologyRefundPending = false; _allocationReset = this; _assigned = true;
        }
        /// <summary>
        /// Revalidates before releasing the checkpoint; once Completed is set, Validate always
        /// throws.
        /// </summary>
        internal void CheckpointSucceeded() { Validate(); CheckpointRequired = false; _allocationReset = null; Completed = true; }
    }
    internal const string Key = "mellarel.beyond.atlas.v1";
    /// <summary>
    /// Cache fields describing the _owner player's entry; Get reloads them together when the stored
    /// string changes.
    /// </summary>
    private static Player _owner;
    private static string _raw;
    private static AtlasProgress _progress;
    private static JObject _document;
    /// <summary>
    /// Set when a legacy topology refund has been written but its checkpoint is not yet confirmed,
    /// so that a retry can report the refund.
    /// </summary>
    private static bool _topologyRefundPending;
    private static PreparedAllocationReset _allocationReset;
    /// <summary>
    /// True from a write to custom data until that checkpoint save is confirmed.
    /// </summary>
    internal static bool CheckpointRequired { get; private set; }
    internal static bool PendingCheckpointFor(Player player) => ReferenceEquals(_owner, player) && CheckpointRequired;
    internal static bool TryGetLoadedProgress(Player player, out AtlasProgress progress)
    {
        progress = null; player.m_customData.TryGetValue(Key, out var stored);
        // Unlike Get, this refuses instead of reloading when the cache is stale or a checkpoint is
        // pending.
        if (!ReferenceEquals(_owner, player) || _progress == null || _raw != stored || CheckpointRequired) return false;
        progress = _progress; return true;
    }
    /// <summary>
    /// Only the cached owner is cleared; a call for any other player does nothing.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    {
        if (_owner != player) return;
        _owner = null; _raw = null; _progress = null; _document = null; CheckpointRequired = false; _topologyRefundPending = false;
        _allocationReset = null;
    }
    internal static AtlasProgress Get(Player player)
    {
        player.m_customData.TryGetValue(Key, out string stored);
        // A cache hit needs the same player and exactly the same stored string. Otherwise the
        // entry is decoded again (or fresh progress is created when the entry is absent), and any
        // pending checkpoint flag is dropped.
        if (_owner == player && _progress != null && _raw == stored) return _progress;
        JObject document = null;
        var value = stored == null ? AtlasProgress.Create() : AtlasStateCodec.Read(stored, out document);
        _owner = player; _raw = stored; _progress = value; _document = document; CheckpointRequired = false;
        _topologyRefundPending = false;
        return value;
    }
    internal static void Commit(Player player, AtlasProgress expected, AtlasProgress next) =>
        CommitCore(player, expected, next, null, null);
    internal static string PrepareReset(Player player)
    {
        // Builds the reset string from the current progress and the cached document, and returns
        // it without changing the entry.
        if (CheckpointRequired)
            throw new System.InvalidOperationException("Finish saving Atlas changes before resetting Beyond.");
        AtlasProgress current = Get(player);
        PreserveExpandedOriginal(player);
        return AtlasStateCodec.Write(current.WithReset(), _document);
    }
    internal static PreparedAllocationReset PrepareAllocationReset(Player player)
    {
        if (player != Player.m_localPlayer || CheckpointRequired)
            throw new System.InvalidOperationException("Finish saving Atlas changes before resetting Atlas.");
        player.m_customData.TryGetValue(Key, out string source);
        // The codec returns both the reset string and its target progress; reading the string back
        // gives the document that Assign installs.
        string json = AtlasStateCodec.PrepareAllocationReset(source, out var target);
        AtlasStateCodec.Read(json, out var document);
        return new PreparedAllocationReset(player, source, json, target, document);
    }
    private static void RequireNoAllocationReset(Player player)
    {
        // Blocks only the cached owner, and only while a confirmed allocation reset still holds
        // the checkpoint.
        if (_allocationReset?.OwnsCheckpoint == true && ReferenceEquals(_owner, player))
            throw new System.InvalidOperationException("Finish saving the confirmed Atlas reset before changing Atlas again.");
    }
    internal static void AssignReset(Player player, string json)
    {
        _progress = AtlasStateCodec.Read(json, out var document);
        _document = document; _owner = player; _raw = json;
        // Overwrites the entry and the cache without a checkpoint save, leaving CheckpointRequired
        // false.
        player.m_customData[Key] = json; CheckpointRequired = false; _topologyRefundPending = false;
    }
    internal static void CommitWithReceipt(Player player, AtlasProgress expected, AtlasProgress next,
        string receiptKey, string receiptValue)
    {
        // The receipt needs its own non-empty key and a non-null value, so it can never overwrite
        // the Atlas entry.
        if (string.IsNullOrEmpty(receiptKey) || receiptKey == Key || receiptValue == null)
            throw new InvalidOperationException("Invalid Atlas reward receipt checkpoint.");
        CommitCore(player, expected, next, receiptKey, receiptValue);
    }
    /// <summary>
    /// Stages an Atlas change together with a reward receipt so both land in custom data at once.
    /// It keeps the receipt's previous value so that Validate can detect any change made before
    /// Assign.
    /// </summary>
    internal sealed class PreparedReceipt
    {
        private readonly Player _player;
        private readonly AtlasProgress _expected, _next;
        private readonly string _expectedRaw, _oldReceipt, _json, _receiptKey, _receiptValue;
        private readonly JObject _nextDocument; private bool _assigned;
        internal PreparedReceipt(Player player, AtlasProgress expected, AtlasProgress next, string expectedRaw,
            string json, JObject document, string receiptKey, string oldReceipt, string receiptValue)
        {
            _player = player; _expected = expected; _next = next; _expectedRaw = expectedRaw; _json = json;
            _nextDocument = document; _receiptKey = receiptKey; _oldReceipt = oldReceipt; _receiptValue = receiptValue;
        }
        internal void Validate()
        {
            _player.m_customData.TryGetValue(Key, out var stored);
            _player.m_customData.TryGetValue(_receiptKey, out var receipt);
            // The cache, the stored entry and the receipt must all still match what
            // PrepareWithReceipt saw; after assignment Validate always throws, so Assign runs at
            // most once.
            if (_assigned || _player != Player.m_localPlayer || _owner != _player ||
                !ReferenceEquals(_progress, _expected) || CheckpointRequired || _raw != _expectedRaw ||
                stored != _expectedRaw || receipt != _oldReceipt)
                throw new InvalidOperationException("Atlas reward changed before the combined checkpoint; no automatic replay.");
        }
        internal void Assign()
        {
            Validate();
            // When next is the same object as expected, only the receipt is written, although a
            // checkpoint is still required.
            if (!ReferenceEquals(_expected, _next))
            {
                _progress = _next; _raw = _json; _document = _nextDocument; _player.m_customData[Key] = _json;
            }
            _player.m_customData[_receiptKey] = _receiptValue; CheckpointRequired = true; _assigned = true;
        }
        internal void CheckpointSucceeded()
        {
            // Only assignment and owner are checked here, because after Assign the values that
            // Validate compares have changed.
            if (!_assigned || _player != Player.m_localPlayer || _owner != _player)
                throw new InvalidOperationException("Atlas shared checkpoint owner changed; evidence retained.");
            CheckpointRequired = false; _topologyRefundPending = false;
        }
    }
    internal static PreparedReceipt PrepareWithReceipt(Player player, AtlasProgress expected,
        AtlasProgress next, string receiptKey, string receiptValue)
    {
        RequireNoAllocationReset(player);
        if (player != Player.m_localPlayer || CheckpointRequired || !ReferenceEquals(Get(player), expected) ||
            string.IsNullOrEmpty(receiptKey) || receiptKey == Key || receiptValue == null)
            throw new InvalidOperationException("Atlas reward draft is unavailable or has an unconfirmed checkpoint.");
        // A legacy allocation that needs a topology rebuild must keep both its rebuild flag and
        // its content hash; changing it is left to TryRefundLegacyAllocation.
        if (expected.RequiresTopologyRebuild != next.RequiresTopologyRebuild ||
            (expected.RequiresTopologyRebuild && expected.Allocation.ContentHash != next.Allocation.ContentHash))
            throw new InvalidOperationException("Legacy Atlas allocation changed; original retained.");
        string json = AtlasStateCodec.Write(next, _document);
        AtlasStateCodec.Read(json, out var document);
        if (!ReferenceEquals(expected, next)) PreserveExpandedOriginal(player);
        player.m_customData.TryGetValue(receiptKey, out string oldReceipt);
        // _raw is the expected stored string; the Get call above has just confirmed it is current.
        return new PreparedReceipt(player, expected, next, _raw, json, document, receiptKey, oldReceipt, receiptValue);
    }
    private static void CommitCore(Player player, AtlasProgress expected, AtlasProgress next,
        string receiptKey, string receiptValue)
    {
        RequireNoAllocationReset(player);
        if (player != Player.m_localPlayer || !ReferenceEquals(Get(player), expected))
            throw new System.InvalidOperationException("Atlas character changed; reload the draft.");
        // While a checkpoint is pending, only a no-op commit (next identical to expected) is
        // accepted, and it retries the checkpoint save.
        if (CheckpointRequired && !ReferenceEquals(expected, next))
            throw new System.InvalidOperationException("Retry confirmation of the retained Atlas checkpoint first.");
        if (expected.RequiresTopologyRebuild != next.RequiresTopologyRebuild ||
            (expected.RequiresTopologyRebuild && expected.Allocation.ContentHash != next.Allocation.ContentHash))
            throw new System.InvalidOperationException("Legacy Atlas points require the free topology return; original retained.");
        string json = AtlasStateCodec.Write(next, _document); JObject nextDocument = null;
        if (!ReferenceEquals(expected, next))
        {
            AtlasStateCodec.Read(json, out nextDocument);
            PreserveExpandedOriginal(player);
        }
        // The receipt is written before the Atlas entry, and either write forces a checkpoint.
        if (receiptKey != null) player.m_customData[receiptKey] = receiptValue;
        if (!ReferenceEquals(expected, next))
        { _progress = next; _raw = json; _document = nextDocument; player.m_customData[Key] = json; CheckpointRequired = true; }
        if (receiptKey != null) CheckpointRequired = true;
        // With nothing written and nothing pending there is no save; for example, Commit(p, x, x)
        // with no pending checkpoint returns here.
        if (!CheckpointRequired) return;
        BankCharacterCheckpoint.Save(player, "C:\\Users\\modder\\Documents\\ValheimModding\\Beyond\\src\\Beyond.Plugin\\Integration\\AtlasCharacterSave.cs");
        // The flags clear only after Save returns; if Save throws they stay set, and a later no-op
        // commit retries the save.
        AtlasRespecIntent.CheckpointSucceeded(player); CheckpointRequired = false; _topologyRefundPending = false;
    }
    internal static void CommitWithRespec(Player player, AtlasProgress expected, AtlasProgress next, int removed)
    {
        RequireNoAllocationReset(player);
        if (player != Player.m_localPlayer || !ReferenceEquals(Get(player), expected))
            throw new System.InvalidOperationException("Atlas character changed; reload the draft.");
        if (expected.RequiresTopologyRebuild || next.RequiresTopologyRebuild)
            throw new System.InvalidOperationException("Legacy Atlas points must be returned before normal purchases or refunds. No respec payment was taken.");
        // The caller's removed count must equal the points that next actually refunds, so a stale
        // selection is rejected before any payment.
        int earned = expected.RefundedPoints(next.Allocation);
        if (earned != removed) throw new System.InvalidOperationException("Atlas refund selection changed.");
        // With a checkpoint already pending, the call is handed to Commit, which only accepts a
        // no-op retry, and no payment is made.
        if (CheckpointRequired) { Commit(player, expected, next); return; }
        if (MarketplaceLedger.Mutating)
            throw new System.InvalidOperationException("Finish the current item action before paying for an Atlas respec.");
        if (AtlasRespecIntent.Blocked(player))
            throw new System.InvalidOperationException("Unconfirmed Atlas respec evidence retained; manual recovery is required. No payment replay.");
        var progress = PassiveTree.Progress.Current;
        if (progress == null || progress.Owner != player)
            throw new System.InvalidOperationException("PoV character owner is unavailable.");
        // The cost is multiplied in long to catch overflow and must equal the progress's own
        // refund cost; for example, 3 points at 500 each gives 1500, which RefundCost(3) must also
        // return.
        long coins = (long)PassiveTree.Progress.CostPerPoint * earned;
        int price = progress.RefundCost(earned);
        if (coins < 0 || coins > int.MaxValue || price != coins)
            throw new System.InvalidOperationException("PoV respec price is out of range.");
        // A free refund skips payment and the respec intent entirely.
        if (price == 0) { Commit(player, expected, next); return; }
        if (!progress.CanPay(price))
            throw new System.InvalidOperationException("Not enough " + PassiveTree.Progress.PayLabel() + " for the selected refunds.");
        string json = AtlasStateCodec.Write(next, _document);
        var intent = AtlasStateCodec.Read(json, out var nextDocument);
        PreserveExpandedOriginal(player);
        // The intent is begun before paying and then resolved as declined or as a result; only
        // after that is the entry changed and saved, and the intent confirmed once the save
        // returns.
        var pending = AtlasRespecIntent.Begin(player, expected, next, price, PassiveTree.Progress.PayWith.ToString());
        if (!progress.PayCoins(price)) { AtlasRespecIntent.Declined(player, pending); throw new System.InvalidOperationException("PoV declined the payment; no Atlas changes applied."); }
        AtlasRespecIntent.Result(player, pending);
        _progress = intent; _raw = json; _document = nextDocument; player.m_customData[Key] = json; CheckpointRequired = true;
        BankCharacterCheckpoint.Save(player, "C:\\Users\\modder\\Documents\\ValheimModding\\Beyond\\src\\Beyond.Plugin\\Integration\\AtlasCharacterSave.cs");
        AtlasRespecIntent.CheckpointSucceeded(player); CheckpointRequired = false;
    }
    private static void PreserveExpandedOriginal(Player player)
    {
        // Keeps the current raw entry as evidence when it needs a topology rebuild, and separately
        // when its document schema is 1 or 2; both can apply.
        if (_raw != null && _progress?.RequiresTopologyRebuild == true)
            AtlasTopologyEvidence.PreserveExpandedOriginal(BeyondDataPaths.Character(player.GetPlayerID()),
                player.GetPlayerID(), _raw);
        if (_raw != null && _document?.Value<int>("schema") is 1 or 2)
            AtlasTopologyEvidence.PreserveCumulativeOriginal(BeyondDataPaths.Character(player.GetPlayerID()),
                player.GetPlayerID(), _raw);
    }
    internal static bool CanCheckpoint(Player player, out string reason)
    {
        // Each group of checks sets its reason before testing, so a false return carries the
        // message of the group that failed.
        reason = "Finish loading or travelling before saving Atlas points.";
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0 ||
            player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
        if (!ServerCharacterOperations.LocalAuthority(player))
        { reason = "Saving your server character. Please wait."; if (!ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player)) return false; }
        reason = "Finish the pending coin operation before saving Atlas points.";
        if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player) ||
            Pov6IslandTransactions.Blocked(player)) return false;
        reason = "Atlas respec evidence is unresolved; retained for recovery. No payment replay.";
        if (AtlasRespecIntent.Blocked(player)) return false;
        reason = ""; return true;
    }
    /// <summary>
    /// Returns true when a legacy topology refund is written, or when a pending refund's checkpoint
    /// is retried.
    /// </summary>
    internal static bool TryRefundLegacyAllocation(Player player)
    {
        RequireNoAllocationReset(player);
        if (!CanCheckpoint(player, out var reason))
            throw new System.InvalidOperationException(reason);
        AtlasProgress current = Get(player);
        if (CheckpointRequired)
        {
            // The flag is read before Commit, because a successful Commit clears it.
            bool refunded = _topologyRefundPending;
            Commit(player, current, current);
            return refunded;
        }
        if (!current.RequiresTopologyRebuild) return false;
        AtlasProgress next = current.WithRefundedTopology();
        // The exact original string is needed for the evidence file; without it nothing is
        // written.
        if (_raw == null)
            throw new System.InvalidOperationException("The exact legacy Atlas original is unavailable; no topology change applied.");
        string expected = _raw, json = AtlasStateCodec.Write(next, _document);
        AtlasProgress refreshed = AtlasStateCodec.Read(json, out var document);
        PreserveExpandedOriginal(player);
        // The original and refunded strings are both preserved before the entry changes.
        AtlasTopologyEvidence.Preserve(BeyondDataPaths.Character(player.GetPlayerID()),
            player.GetPlayerID(), expected, json);
        _progress = refreshed; _raw = json; _document = document;
        player.m_customData[Key] = json; CheckpointRequired = true; _topologyRefundPending = true;
        BankCharacterCheckpoint.Save(player, "C:\\Users\\modder\\Documents\\ValheimModding\\Beyond\\src\\Beyond.Plugin\\Integration\\AtlasCharacterSave.cs");
        // As in CommitCore, the flags clear only after Save returns, so a failed save leaves the
        // refund pending for the retry path above.
        CheckpointRequired = false; _topologyRefundPending = false;
        return true;
    }
}
