/*
 * Caches one player's Atlas progress parsed from custom data, and writes changes back under a
 * single key followed by a character checkpoint save. The cache is reused only while the stored
 * string still matches it, and Get reloads otherwise. Commits compare the caller's expected
 * progress by reference with the cached instance, so drafts must come from Get. CheckpointRequired
 * is raised before each save and cleared after it. If the save throws, the flag stays set and
 * blocks new changes until a same-instance commit retries it.
 */
namespace Beyond.Plugin.Integration;

using Beyond.Core;

/// <summary>
/// Atlas state stored in the character's custom data. Missing data starts a fresh progress.
/// </summary>
internal static class AtlasCharacterSave
{
    /// <summary>
    /// Custom-data key for the Atlas JSON. Receipt keys must differ from it so that a receipt
    /// cannot overwrite the Atlas value.
    /// </summary>
    internal const string Key = "mellarel.beyond.atlas.v1";
    /// <summary>
    /// Cache of the last loaded or written state: the owning player, the exact stored string, its
    /// parsed progress, and the JSON document that Write reuses.
    /// </summary>
    private static Player? _owner;
    private static string? _raw;
    private static AtlasProgress? _progress;
    private static Newtonsoft.Json.Linq.JObject? _document;
    /// <summary>
    /// Marks that the pending checkpoint carries a free legacy topology refund, so a retry can
    /// still report it.
    /// </summary>
    private static bool _topologyRefundPending;
    internal static bool CheckpointRequired { get; private set; }

    internal static bool PendingCheckpointFor(Player player)
        => ReferenceEquals(_owner, player) && CheckpointRequired;

    /// <summary>
    /// Unlike Get, this never loads. It succeeds only when the cache belongs to this player, still
    /// matches the stored string and has no unconfirmed checkpoint.
    /// </summary>
    internal static bool TryGetLoadedProgress(Player player, out AtlasProgress progress)
    {
        progress = null!;
        _ = player.m_customData.TryGetValue(Key, out string? raw);
        if (!ReferenceEquals(_owner, player) || _progress == null || _raw != raw || CheckpointRequired)
            return false;
        progress = _progress;
        return true;
    }

    /// <summary>
    /// Drops the whole cache, including the pending flags, so the next Get reparses from custom
    /// data.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    {
        if (_owner != player) return;
        _owner = null; _raw = null; _progress = null; _document = null;
        CheckpointRequired = false; _topologyRefundPending = false;
    }

    /// <summary>
    /// Returns the same cached reference while the owner and the stored string are unchanged, which
    /// the ReferenceEquals checks in commits rely on. Otherwise it parses the string, or creates
    /// fresh progress when the key is absent.
    /// </summary>
    internal static AtlasProgress Get(Player player)
    {
        _ = player.m_customData.TryGetValue(Key, out string? raw);
        if (_owner == player && _progress != null && _raw == raw) return _progress;
        Newtonsoft.Json.Linq.JObject? document = null;
        AtlasProgress progress = raw == null
            ? AtlasProgress.Create()
            : AtlasStateCodec.Read(raw, out document);
        _owner = player; _raw = raw; _progress = progress; _document = document;
        CheckpointRequired = false; _topologyRefundPending = false;
        return progress;
    }

    /// <summary>
    /// Passing the same instance as expected and next stores nothing new, but it retries a pending
    /// checkpoint.
    /// </summary>
    internal static void Commit(Player player, AtlasProgress expected, AtlasProgress next)
        => CommitCore(player, expected, next, null, null);

    /// <summary>
    /// Refuses while a checkpoint is unconfirmed. Otherwise it returns the reset JSON without
    /// storing it; AssignReset stores it.
    /// </summary>
    internal static string PrepareReset(Player player)
    {
        if (CheckpointRequired)
            throw new InvalidOperationException("Finish saving Atlas changes before resetting Beyond.");
        AtlasProgress current = Get(player);
        PreserveExpandedOriginal(player);
        return AtlasStateCodec.Write(current.WithReset(), _document);
    }

    /// <summary>
    /// Parsing happens first, so a parse failure leaves the cache and custom data untouched. The
    /// method then stores the JSON without saving a checkpoint.
    /// </summary>
    internal static void AssignReset(Player player, string json)
    {
        _progress = AtlasStateCodec.Read(json, out Newtonsoft.Json.Linq.JObject? document);
        _document = document;
        _owner = player;
        _raw = json;
        player.m_customData[Key] = json;
        CheckpointRequired = false;
        _topologyRefundPending = false;
    }

    /// <summary>Commit (or, when Atlas itself didn't change, checkpoint) Atlas together with a
    /// reward receipt. Checkpoint failure keeps both pending; a later save retries.</summary>
    internal static void CommitWithReceipt(Player player, AtlasProgress expected, AtlasProgress next,
        string receiptKey, string receiptValue)
    {
        // CommitCore writes the receipt straight into custom data, so the key must be non-empty
        // and distinct from the Atlas key, and the value must be non-null.
        if (string.IsNullOrEmpty(receiptKey) || receiptKey == Key || receiptValue == null)
            throw new InvalidOperationException("Invalid Atlas reward receipt checkpoint.");
        CommitCore(player, expected, next, receiptKey, receiptValue);
    }

    /// <summary>Validate and serialise an Atlas reward commit WITHOUT assigning it, so the receipt
    /// can be written in the same save. The returned receipt's Assign() re-validates against the
    /// current state and can still throw.</summary>
    internal static PreparedReceipt PrepareWithReceipt(Player player, AtlasProgress expected,
        AtlasProgress next, string receiptKey, string receiptValue)
    {
        // Unlike CommitCore, this refuses any unconfirmed checkpoint, even for an unchanged draft.
        if (player != Player.m_localPlayer || CheckpointRequired || !ReferenceEquals(Get(player), expected)
            || string.IsNullOrEmpty(receiptKey) || receiptKey == Key || receiptValue == null)
            throw new InvalidOperationException("Atlas reward draft is unavailable or has an unconfirmed checkpoint.");
        // A legacy allocation awaiting a topology rebuild may not be altered here. Both states
        // must agree, and when the allocation is legacy both must keep the same content hash.
        if (expected.RequiresTopologyRebuild != next.RequiresTopologyRebuild
            || (expected.RequiresTopologyRebuild && expected.Allocation.ContentHash != next.Allocation.ContentHash))
            throw new InvalidOperationException("Legacy Atlas allocation changed; original retained.");
        string json = AtlasStateCodec.Write(next, _document);
        // Reparsing confirms that the JSON reads back, and it supplies the document that Assign
        // will cache.
        _ = AtlasStateCodec.Read(json, out Newtonsoft.Json.Linq.JObject document);   // round-trip validate
        if (!ReferenceEquals(expected, next)) PreserveExpandedOriginal(player);
        // The current receipt is kept so that Validate can detect any other write to that key.
        player.m_customData.TryGetValue(receiptKey, out string? oldReceipt);
        return new PreparedReceipt(player, expected, next, _raw, json, document, receiptKey, oldReceipt, receiptValue);
    }

    /// <summary>
    /// With next identical to expected, only the receipt (if any) is written, and a save runs only
    /// if a receipt was written or a checkpoint was already pending. A different next is reparsed,
    /// originals are preserved, the cache and custom data are replaced, and the flag is raised
    /// before saving.
    /// </summary>
    private static void CommitCore(Player player, AtlasProgress expected, AtlasProgress next,
        string? receiptKey, string? receiptValue)
    {
        if (player != Player.m_localPlayer || !ReferenceEquals(Get(player), expected))
            throw new InvalidOperationException("Atlas character changed; reload the draft.");
        // While a save is unconfirmed, only the same instance may be passed, which retries that
        // save instead of stacking a new change.
        if (CheckpointRequired && !ReferenceEquals(expected, next))
            throw new InvalidOperationException("Retry confirmation of the retained Atlas checkpoint first.");
        if (expected.RequiresTopologyRebuild != next.RequiresTopologyRebuild
            || (expected.RequiresTopologyRebuild && expected.Allocation.ContentHash != next.Allocation.ContentHash))
            throw new InvalidOperationException("Legacy Atlas points require the free topology return; original retained.");
        string json = AtlasStateCodec.Write(next, _document);
        Newtonsoft.Json.Linq.JObject? nextDocument = null;
        if (!ReferenceEquals(expected, next))
        {
            _ = AtlasStateCodec.Read(json, out nextDocument);
            PreserveExpandedOriginal(player);
        }
        // Receipt and Atlas value both reach custom data before the single save, so one checkpoint
        // holds both.
        if (receiptKey != null) player.m_customData[receiptKey] = receiptValue!;
        if (!ReferenceEquals(expected, next))
        {
            _progress = next; _raw = json; _document = nextDocument; player.m_customData[Key] = json;
            CheckpointRequired = true;
        }
        if (receiptKey != null) CheckpointRequired = true;
        if (!CheckpointRequired)
            return;

        // If Save throws, CheckpointRequired stays true and the respec intent is not marked as
        // succeeded.
        BankCharacterCheckpoint.Save(player);
        AtlasRespecIntent.CheckpointSucceeded(player);
        CheckpointRequired = false;
        _topologyRefundPending = false;
    }

    /// <summary>
    /// Commits a paid refund after checking that the removed count still matches the draft. A
    /// pending checkpoint or a zero cost is handed to Commit without any payment.
    /// </summary>
    internal static void CommitWithRespec(Player player, AtlasProgress expected, AtlasProgress next, int removed)
    {
        if (player != Player.m_localPlayer || !ReferenceEquals(Get(player), expected))
            throw new InvalidOperationException("Atlas character changed; reload the draft.");
        if (expected.RequiresTopologyRebuild || next.RequiresTopologyRebuild)
            throw new InvalidOperationException("Legacy Atlas points must be returned before normal purchases or refunds. No respec payment was taken.");
        int actual = expected.RefundedPoints(next.Allocation);
        if (actual != removed)
            throw new InvalidOperationException("Atlas refund selection changed.");
        if (CheckpointRequired) { Commit(player, expected, next); return; }
        if (MarketplaceLedger.Mutating) throw new InvalidOperationException("Finish the current item action before paying for an Atlas respec.");
        if (AtlasRespecIntent.Blocked(player)) throw new InvalidOperationException("Unconfirmed Atlas respec evidence retained; manual recovery is required. No payment replay.");
        PassiveTree.Progress? progress = PassiveTree.Progress.Current;
        if (progress == null || progress.Owner != player) throw new InvalidOperationException("PoV character owner is unavailable.");
        // Example: a CostPerPoint of 50 with 3 points gives raw 150. The long product exposes an
        // int overflow, and RefundCost must return exactly 150 or the respec is refused.
        long raw = (long)PassiveTree.Progress.CostPerPoint * actual;
        int cost = progress.RefundCost(actual);
        if (raw < 0L || raw > int.MaxValue || cost != raw) throw new InvalidOperationException("PoV respec price is out of range.");
        if (cost == 0) { Commit(player, expected, next); return; }
        if (!progress.CanPay(cost)) throw new InvalidOperationException("Not enough " + PassiveTree.Progress.PayLabel() + " for the selected refunds.");
        // Serialising and reparsing happen before payment, so an exception here leaves coins
        // untouched.
        string json = AtlasStateCodec.Write(next, _document);
        Newtonsoft.Json.Linq.JObject expectedDocument;
        AtlasProgress replacement = AtlasStateCodec.Read(json, out expectedDocument);
        PreserveExpandedOriginal(player);
        // Register the intent before paying.
        AtlasRespecIntent.Intent intent = AtlasRespecIntent.Begin(player, expected, next, cost, PassiveTree.Progress.PayWith.ToString());
        // A declined payment is recorded against the intent and nothing changes. A successful one
        // is recorded before the new state is stored.
        if (!progress.PayCoins(cost)) { AtlasRespecIntent.Declined(player, intent); throw new InvalidOperationException("PoV declined the payment; no Atlas changes applied."); }
        AtlasRespecIntent.Result(player, intent);
        _progress = replacement; _raw = json; _document = expectedDocument;
        player.m_customData[Key] = json;
        CheckpointRequired = true;
        BankCharacterCheckpoint.Save(player);
        AtlasRespecIntent.CheckpointSucceeded(player);
        CheckpointRequired = false;
    }

    /// <summary>
    /// Copies the current raw string into evidence files when it needs a topology rebuild, and
    /// separately when its schema is 1 or 2; both can apply.
    /// </summary>
    private static void PreserveExpandedOriginal(Player player)
    {
        if (_raw != null && _progress?.RequiresTopologyRebuild == true)
            AtlasTopologyEvidence.PreserveExpandedOriginal(BeyondDataPaths.Character((long)player.GetPlayerID()), (long)player.GetPlayerID(), _raw);
        bool cumulativeSchema = _raw != null && _document?.Value<int>("schema") is 1 or 2;
        if (cumulativeSchema)
            AtlasTopologyEvidence.PreserveCumulativeOriginal(BeyondDataPaths.Character((long)player.GetPlayerID()), (long)player.GetPlayerID(), _raw!);
    }

    /// <summary>
    /// Each group sets its reason before testing, so the returned message matches the first failing
    /// group. A client without local authority passes only once the server character is ready or
    /// already checkpointed locally.
    /// </summary>
    internal static bool CanCheckpoint(Player player, out string reason)
    {
        reason = "Finish loading or travelling before saving Atlas points.";
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0L
            || player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
        if (!ServerCharacterOperations.LocalAuthority(player))
        {
            reason = "Saving your server character. Please wait.";
            if (!ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player))
                return false;
        }
        reason = "Finish the pending coin operation before saving Atlas points.";
        if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player)
            || Pov6IslandTransactions.Blocked(player)) return false;
        reason = "Atlas respec evidence is unresolved; retained for recovery. No payment replay.";
        if (AtlasRespecIntent.Blocked(player)) return false;
        reason = "";
        return true;
    }

    /// <summary>Return the legacy Atlas allocation as a FREE topology rebuild in the ordinary
    /// Atlas save.</summary>
    internal static bool TryRefundLegacyAllocation(Player player)
    {
        if (!CanCheckpoint(player, out string reason))
            throw new InvalidOperationException(reason);
        AtlasProgress expected = Get(player);
        // A pending checkpoint is retried first with an unchanged draft.
        if (CheckpointRequired)
        {
            bool wasTopologyRefund = _topologyRefundPending;
            Commit(player, expected, expected);
            return wasTopologyRefund;
        }
        if (!expected.RequiresTopologyRebuild)
            return false;
        AtlasProgress next = expected.WithRefundedTopology();
        // Null means no Atlas was stored, so there is no exact original to keep as evidence.
        if (_raw == null)
            throw new InvalidOperationException("The exact legacy Atlas original is unavailable; no topology change applied.");
        string original = _raw;
        string json = AtlasStateCodec.Write(next, _document);
        Newtonsoft.Json.Linq.JObject nextDocument;
        AtlasProgress replacement = AtlasStateCodec.Read(json, out nextDocument);
        PreserveExpandedOriginal(player);
        AtlasTopologyEvidence.Preserve(BeyondDataPaths.Character((long)player.GetPlayerID()), (long)player.GetPlayerID(), original, json);
        _progress = replacement;
        _raw = json;
        _document = nextDocument;
        player.m_customData[Key] = json;
        CheckpointRequired = true;
        // Both flags stay set if Save throws, so a later call can retry and still report the
        // refund.
        _topologyRefundPending = true;
        BankCharacterCheckpoint.Save(player);
        CheckpointRequired = false;
        _topologyRefundPending = false;
        return true;
    }

    /// <summary>
    /// Holds a prepared reward commit for a combined save. Assign writes the Atlas value and the
    /// receipt and raises CheckpointRequired, and CheckpointSucceeded clears it; the save itself
    /// runs outside this class.
    /// </summary>
    internal sealed class PreparedReceipt
    {
        private readonly Player _player;
        private readonly AtlasProgress _expected;
        private readonly AtlasProgress _next;
        private readonly string? _expectedRaw;
        private readonly string? _oldReceipt;
        private readonly string _json;
        private readonly string _receiptKey;
        private readonly string _receiptValue;
        private readonly Newtonsoft.Json.Linq.JObject _nextDocument;
        private bool _assigned;
        internal PreparedReceipt(Player player, AtlasProgress expected, AtlasProgress next, string? expectedRaw,
            string json, Newtonsoft.Json.Linq.JObject document, string receiptKey, string? oldReceipt, string receiptValue)
        {
            _player = player; _expected = expected; _next = next; _expectedRaw = expectedRaw;
            _json = json; _nextDocument = document; _receiptKey = receiptKey; _oldReceipt = oldReceipt; _receiptValue = receiptValue;
        }
        /// <summary>
        /// Throws if anything has moved since preparation: the owner, the cached instance, a
        /// pending checkpoint, or the stored Atlas or receipt strings.
        /// </summary>
        internal void Validate()
        {
            _player.m_customData.TryGetValue(Key, out string? currentAtlas);
            _player.m_customData.TryGetValue(_receiptKey, out string? currentReceipt);
            if (_assigned || _player != Player.m_localPlayer || _owner != _player || !ReferenceEquals(_progress, _expected)
                || CheckpointRequired || _raw != _expectedRaw || currentAtlas != _expectedRaw || currentReceipt != _oldReceipt)
                throw new InvalidOperationException("Atlas reward changed before the combined checkpoint; no automatic replay.");
        }
        internal void Assign()
        {
            Validate();
            if (!ReferenceEquals(_expected, _next))
            {
                _progress = _next; _raw = _json; _document = _nextDocument;
                _player.m_customData[Key] = _json;
            }
            // The receipt is written even when Atlas is unchanged, and the flag rises either way.
            _player.m_customData[_receiptKey] = _receiptValue;
            CheckpointRequired = true;
            _assigned = true;
        }
        /// <summary>
        /// Requires a prior Assign, which also sets _assigned so that a second Assign fails
        /// Validate.
        /// </summary>
        internal void CheckpointSucceeded()
        {
            if (!_assigned || _player != Player.m_localPlayer || _owner != _player)
                throw new InvalidOperationException("Atlas shared checkpoint owner changed; evidence retained.");
            CheckpointRequired = false;
            _topologyRefundPending = false;
        }
    }
}
