/*
 * Decides whether an item type may enter new marketplace trades, and moves one marketplace
 * operation at a time through the local player's native state. The policy class builds and checks
 * versioned eligibility projections, fingerprints item rows and bounds a probe level. The summary
 * class only carries item fields. The ledger stores an encoded receipt in the player's custom data
 * under a fixed key and keeps it in step with files in the character folder: Begin writes a
 * prepared intent, Apply mutates the inventory and saves a result with proof, ConfirmService saves
 * the acknowledgement and retires the files, and Reconcile sorts the stored evidence into a phase.
 * The static mutating and awaiting fields are shared by all these calls and block overlapping
 * operations until the durable save callback clears them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Eligibility rules are shape-checked JSON projections; an approved row and the current item must
/// carry projections that are valid and deeply equal.
/// </summary>
internal static class MarketplaceItemsTypedFreshPolicy
{
    /// <summary>
    /// Version 1 has exactly three properties, and ValidProjection accepts it only with no extra
    /// ones.
    /// </summary>
    internal static JObject Projection(bool affixCapable, bool shopStock)
    {
        return new JObject
        {
            ["version"] = 1,
            ["affixCapable"] = affixCapable,
            ["shopStock"] = shopStock,
        };
    }

    /// <summary>
    /// Version 2 adds playerRoot, so a valid version 2 projection has exactly four properties.
    /// </summary>
    internal static JObject Projection(bool affixCapable, bool shopStock, bool playerRoot)
    {
        return new JObject
        {
            ["version"] = 2,
            ["affixCapable"] = affixCapable,
            ["shopStock"] = shopStock,
            ["playerRoot"] = playerRoot,
        };
    }

    /// <summary>
    /// Property names are matched ordinally, so "Version" or "ShopStock" fail. Version must be a
    /// JSON integer. Any version other than 1 or 2 gives false. For example,
    /// {"version":1,"affixCapable":true,"shopStock":false,"extra":0} fails because it has four
    /// properties.
    /// </summary>
    internal static bool ValidProjection(JToken token)
    {
        JObject projection = token as JObject;
        if (projection is null
                || projection.Property("version", StringComparison.Ordinal) is null
                || projection.Property("affixCapable", StringComparison.Ordinal) is null
                || projection.Property("shopStock", StringComparison.Ordinal) is null
                || token["version"]?.Type != JTokenType.Integer)
        {
            return false;
        }

        // The cast cannot fail here because the integer type was checked above. Version 3 falls
        // through to false in the next expression.
        long version = (long)projection["version"]!;
        bool versionedShape = version == 1
                ? projection.Properties().Count() == 3
                : version == 2 && projection.Properties().Count() == 4
                    && projection.Property("playerRoot", StringComparison.Ordinal) is not null
                    && token["playerRoot"]?.Type == JTokenType.Boolean;
        return versionedShape && token["affixCapable"]?.Type == JTokenType.Boolean
                && token["shopStock"]?.Type == JTokenType.Boolean;
    }

    /// <summary>
    /// The row is cloned so the caller's object keeps all its fields. The fingerprint, display name
    /// and eligibility fields are removed before hashing, so a rename or an eligibility change
    /// leaves the hash the same. Compact JSON keeps property order, so the same fields in another
    /// order give a different hash.
    /// </summary>
    internal static string Fingerprint(JObject row)
    {
        JObject reviewed = (JObject)row.DeepClone();
        reviewed.Remove("fingerprint");
        reviewed.Remove("displayName");
        reviewed.Remove("marketEligibility");
        return MarketplaceItemsCodec.Hash(reviewed.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets the reason. The generic default
    /// reason is kept for a projection mismatch or a non-affix item. A version 1 approved
    /// projection never equals a version 2 current one, so a version change blocks trades until the
    /// approval is refreshed. On success the reason is set to empty.
    /// </summary>
    internal static bool Allows(JObject approved, JObject current, out string reason)
    {
        reason = "This item type is unavailable for new marketplace trades.";
        // The prefab check runs first, so the NPC equipment message wins even when the projections
        // also differ.
        if (!MarketplaceTradableRootPolicy.FreshPrefab((string)approved["prefab"]!))
        {
            reason = "NPC combat equipment cannot be traded on the marketplace.";
            return false;
        }

        JToken eligibility = approved["marketEligibility"]!;
        if (!ValidProjection(eligibility) || !ValidProjection(current) || !JToken.DeepEquals(eligibility, current))
        {
            return false;
        }
        if ((bool)current["shopStock"]!)
        {
            reason = "Fixed shop goods cannot be traded on the marketplace.";
            return false;
        }
        // Both the projection flag and the item type check must agree that affixes are possible.
        if (!(bool)current["affixCapable"]! || !MarketplaceEquipmentTypes.AffixCapable((string)approved["itemType"]!))
        {
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The level is the larger of the two minimums, floored at 0. It succeeds only if that level is
    /// at most the smaller maximum, capped at 100000. Definition 5..50 with tier 10..40 gives level
    /// 10, true. Definition 60..80 with tier 1..50 gives level 60, false. The level is still set
    /// when the result is false.
    /// </summary>
    internal static bool TryProbeLevel(int definitionMinimum, int definitionMaximum,
            int tierMinimum, int tierMaximum, out int level)
    {
        level = Math.Max(0, Math.Max(definitionMinimum, tierMinimum));
        return level <= Math.Min(100000, Math.Min(definitionMaximum, tierMaximum));
    }
}

/// <summary>
/// Read-only carrier of item summary fields, all set once in the constructor.
/// </summary>
internal sealed class MarketplaceItemsSummary
{
    internal string Prefab { get; }
    internal string DisplayName { get; }
    internal string ItemType { get; }
    internal string Family { get; }
    internal string Rarity { get; }
    internal int Quality { get; }
    internal int ItemLevel { get; }
    internal int Stack { get; }
    internal int AffixCount { get; }

    /// <summary>
    /// Parameter names differ from the properties: name fills DisplayName, type fills ItemType,
    /// level fills ItemLevel and count fills AffixCount.
    /// </summary>
    internal MarketplaceItemsSummary(string prefab, string name, string type, string family, string rarity,
            int quality, int level, int stack, int count)
    {
        Prefab = prefab;
        DisplayName = name;
        ItemType = type;
        Family = family;
        Rarity = rarity;
        Quality = quality;
        ItemLevel = level;
        Stack = stack;
        AffixCount = count;
    }
}

internal static class MarketplaceLedger
{
    /// <summary>
    /// Custom-data key whose value is the encoded receipt of the latest marketplace operation for
    /// this character.
    /// </summary>
    internal const string Key = "mellarel.beyond.market.v1";
    /// <summary>
    /// True only while Apply or ConfirmService is synchronously writing custom data and committing.
    /// It is reset in their finally blocks.
    /// </summary>
    private static bool _mutating;
    /// <summary>
    /// Set just before a commit and cleared by that commit's durable callback or by NativeLoaded.
    /// While it names an owner, Begin, NoEffectHash, mutation and confirmation refuse, and
    /// Reconcile reports AwaitingDurable.
    /// </summary>
    private static Player? _awaitingOwner;
    /// <summary>
    /// Paired with the owner so that ClearAwaiting clears only the operation that set it.
    /// </summary>
    private static string _awaitingOperation = "";
    internal static bool Mutating => _mutating || MarketplaceAccountLedger.Mutating;

    /// <summary>
    /// Clears the awaiting state for this exact player instance, whatever operation set it.
    /// </summary>
    internal static void NativeLoaded(Player owner)
    {
        if (ReferenceEquals(_awaitingOwner, owner))
        {
            _awaitingOwner = null;
            _awaitingOperation = "";
        }
    }

    /// <summary>
    /// Only the local player with a valid loaded account can be captured. The inventory is
    /// serialized and hashed, and packages above the size bound throw instead. The snapshot pairs
    /// that hash with the account balance, revision and epoch so intents can detect any change.
    /// </summary>
    internal static MarketplaceNativeSnapshot Capture(Player owner)
    {
        if (owner != Player.m_localPlayer || !CharacterSave.TryGetLoadedAccount(owner, out CharacterAccount account) || !account.Valid)
        {
            throw new InvalidOperationException("The native character account is not ready for marketplace comparison.");
        }
        ZPackage package = new();
        ((Humanoid)owner).GetInventory().Save(package);
        if (package.Size() > 3145728)
        {
            throw new InvalidDataException("Native inventory exceeds the marketplace comparison bound.");
        }
        return new MarketplaceNativeSnapshot(MarketplaceLedgerCodec.Hash(package.GetArray()),
                account.balance, account.revision, account.epoch);
    }

    /// <summary>
    /// The order is: authority, then no operation in flight with a checkpointed save, then receipt
    /// ordering, then snapshot, then the file write. A stored receipt must be acknowledged, its
    /// frontier must be below the new sequence, and the operation id must differ. With frontier 7,
    /// sequence 7 throws and sequence 8 proceeds.
    /// </summary>
    internal static void Begin(Player owner, MarketplaceLedgerIntent intent, string? itemJson = null)
    {
        RequireOwner(owner, intent.Scope, false);
        if (_mutating || ReferenceEquals(_awaitingOwner, owner)
                || !CharacterSave.Checkpointed || !BankCharacterCheckpoint.CanSave(owner))
        {
            throw new InvalidOperationException("Finish the current marketplace save before another marketplace operation.");
        }
        MarketplaceLedgerReceipt? existing = ReadReceipt(owner, intent.Scope);
        if (existing is not null && (!existing.Acknowledged || intent.Sequence <= existing.Frontier
                || intent.OperationId == existing.Intent.OperationId))
        {
            throw new InvalidOperationException("The earlier marketplace operation must be reconciled first.");
        }
        if (!Capture(owner).Matches(intent.Before))
        {
            throw new InvalidOperationException("The selected native inventory or bank changed. Review the trade again.");
        }
        MarketplaceLedgerFiles.Begin(Folder(owner), intent, itemJson);
    }

    /// <summary>
    /// NoEffectHash is called only as a guard, and its hash is discarded. If it throws, the
    /// prepared files are not abandoned.
    /// </summary>
    internal static void AbandonPrepared(Player owner, MarketplaceLedgerIntent intent)
    {
        NoEffectHash(owner, intent);
        MarketplaceLedgerFiles.AbandonPrepared(Folder(owner), intent);
    }

    /// <summary>
    /// This needs the files to hold exactly this intent with no result, no unknown evidence, and
    /// any stored receipt acknowledged and older. The result hashes the intent's descriptor hash
    /// with the hash of the current receipt string, or "none" when the key is absent.
    /// </summary>
    internal static string NoEffectHash(Player owner, MarketplaceLedgerIntent intent)
    {
        RequireOwner(owner, intent.Scope, false);
        MarketplaceLedgerReceipt? existing = ReadReceipt(owner, intent.Scope);
        string folder = Folder(owner);
        if (_mutating || ReferenceEquals(_awaitingOwner, owner)
                || !CharacterSave.Checkpointed || MarketplaceLedgerFiles.HasUnknownEvidence(folder)
                || (existing is not null && (!existing.Acknowledged
                || existing.Intent.Sequence >= intent.Sequence || existing.Intent.OperationId == intent.OperationId))
                || MarketplaceLedgerFiles.ReadIntent(folder)?.Matches(intent) != true
                || MarketplaceLedgerFiles.ReadResult(folder) is not null)
        {
            throw new InvalidOperationException("Marketplace preparation has no exact no-movement native proof; evidence retained.");
        }

        // The item read's return value is discarded; any exception it throws stops the proof.
        MarketplaceLedgerFiles.ReadItem(folder, intent);
        string nativeReceipt;
        if (owner.m_customData.TryGetValue(Key, out string? serialized))
        {
            nativeReceipt = MarketplaceLedgerCodec.Hash(serialized);
        }
        else
        {
            nativeReceipt = "none";
        }
        return MarketplaceLedgerCodec.Hash("no-native-effect-v1:" + intent.DescriptorHash + ":" + nativeReceipt);
    }

    internal static string PreparedItem(Player owner, MarketplaceLedgerIntent intent)
    {
        RequireOwner(owner, intent.Scope, false);
        return MarketplaceLedgerFiles.ReadItem(Folder(owner), intent);
    }

    /// <summary>
    /// Compares the native receipt with the file intent and result and classifies the state. The
    /// order of checks matters: awaiting first, then unknown evidence, then missing-intent
    /// recovery, scope, and receipt agreement.
    /// </summary>
    internal static MarketplaceLedgerPhase Reconcile(Player owner, MarketplaceLedgerScope scope,
            out MarketplaceLedgerIntent? intent, out MarketplaceNativeProof? proof)
    {
        intent = null;
        proof = null;
        // allowAwaiting lets reconciliation pass the readiness check for the owner whose save is
        // still awaiting.
        RequireOwner(owner, scope, false, true);
        if (ReferenceEquals(_awaitingOwner, owner))
        {
            return MarketplaceLedgerPhase.AwaitingDurable;
        }
        if (MarketplaceLedgerFiles.HasUnknownEvidence(Folder(owner)))
        {
            return MarketplaceLedgerPhase.Ambiguous;
        }
        MarketplaceLedgerReceipt? native = ReadReceipt(owner, scope);
        MarketplaceLedgerIntent? ordered = MarketplaceLedgerFiles.ReadIntent(Folder(owner));
        MarketplaceLedgerReceipt? ordered_result = MarketplaceLedgerFiles.ReadResult(Folder(owner));
        // An item file with no intent or result is recovered only when the save is checkpointed
        // and the bank can save; otherwise the state stays Ambiguous.
        if (ordered is null && ordered_result is null && MarketplaceLedgerFiles.HasItem(Folder(owner)))
        {
            if (!CharacterSave.Checkpointed || !BankCharacterCheckpoint.CanSave(owner))
            {
                return MarketplaceLedgerPhase.Ambiguous;
            }
            ordered = MarketplaceLedgerFiles.RecoverMissingIntent(Folder(owner), scope, native);
            if (ordered is null)
            {
                return MarketplaceLedgerPhase.Ambiguous;
            }
        }
        if ((ordered is not null && !ordered.Scope.Matches(scope))
                || (ordered_result is not null && !ordered_result.Intent.Scope.Matches(scope)))
        {
            return MarketplaceLedgerPhase.Ambiguous;
        }
        // With no native receipt, a result file cannot be explained, so it is Ambiguous. Otherwise
        // the phase is Empty or Prepared.
        if (native is null)
        {
            intent = ordered;
            if (ordered_result is null)
            {
                return ordered is null ? MarketplaceLedgerPhase.Empty : MarketplaceLedgerPhase.Prepared;
            }
            return MarketplaceLedgerPhase.Ambiguous;
        }

        intent = native.Intent;
        proof = native.Proof;
        // A newer file intent after an acknowledged receipt is a fresh preparation. For example,
        // receipt op A acknowledged with frontier 7 and file intent op B at sequence 8 returns
        // Prepared for B with no proof.
        if (native.Acknowledged && ordered is not null && !ordered.Matches(native.Intent)
                && ordered_result is null && ordered.Sequence > native.Frontier
                && ordered.OperationId != native.Intent.OperationId)
        {
            intent = ordered;
            proof = null;
            return MarketplaceLedgerPhase.Prepared;
        }
        // Any file intent or result that disagrees with the receipt, including a different
        // checkpoint hash, is Ambiguous.
        if ((ordered is not null && !ordered.Matches(native.Intent))
                || (ordered_result is not null && (!ordered_result.Intent.Matches(native.Intent)
                || ordered_result.Proof?.CheckpointHash != native.Proof?.CheckpointHash)))
        {
            return MarketplaceLedgerPhase.Ambiguous;
        }
        // Acknowledged receipts retire their files only once the save is checkpointed, but report
        // Acknowledged either way.
        if (native.Acknowledged)
        {
            if (CharacterSave.Checkpointed)
            {
                MarketplaceLedgerFiles.Retire(Folder(owner), native);
            }
            return MarketplaceLedgerPhase.Acknowledged;
        }
        if (native.Proof is null || !CharacterSave.Checkpointed)
        {
            return MarketplaceLedgerPhase.Ambiguous;
        }
        return MarketplaceLedgerPhase.NativeCommitted;
    }

    /// <summary>
    /// The null check reports nativeMutation for whichever of the three callbacks is missing. The
    /// profile and world are captured now, and every later step rechecks them. The effect is
    /// deferred through ServerCharacterOperations when Defer accepts it; otherwise it runs at once.
    /// </summary>
    internal static void Apply(Player owner, MarketplaceLedgerIntent intent, Action nativeMutation,
            Func<MarketplaceNativeSnapshot, MarketplaceNativeSnapshot, bool> verifyAfter, Action<MarketplaceNativeProof> afterDurable,
            Func<bool>? operationCurrent = null, Action? refused = null)
    {
        if (nativeMutation is null || verifyAfter is null || afterDurable is null)
        {
            throw new ArgumentNullException(nameof(nativeMutation));
        }
        RequireOwner(owner, intent.Scope, false);
        PlayerProfile? profile = Game.instance?.GetPlayerProfile();
        long world = ZNet.instance.GetWorldUID();
        Action effect = () =>
        {
            RequireContext(owner, intent.Scope, profile, world);
            // A stale operation or a busy subsystem is a refusal, not an error: the refusal
            // callback runs after the next durable point and nothing is changed.
            if (operationCurrent is not null && !operationCurrent())
            {
                ServerCharacterOperations.AfterDurable(() => { if (refused is not null) Notify(refused); });
                return;
            }
            try { RequireMutationReady(owner); }
            catch (InvalidOperationException)
            {
                ServerCharacterOperations.AfterDurable(() => { if (refused is not null) Notify(refused); });
                return;
            }
            string folder = Folder(owner);
            // This closes same-domain cancellation before the first native hook.
            if (MarketplaceLedgerFiles.ReadIntent(folder)?.Matches(intent) != true
                    || MarketplaceLedgerFiles.ReadResult(folder) is not null)
            {
                throw new InvalidDataException("Marketplace native application needs its exact unused pending intent.");
            }
            // This is the same receipt ordering rule as Begin, checked again because time may have
            // passed since preparation.
            MarketplaceLedgerReceipt? previous = ReadReceipt(owner, intent.Scope);
            if (previous is not null && (!previous.Acknowledged || intent.Sequence <= previous.Frontier
                    || intent.OperationId == previous.Intent.OperationId))
            {
                throw new InvalidOperationException("Marketplace native application cannot repeat an earlier operation.");
            }
            MarketplaceNativeSnapshot before = Capture(owner);
            if (!before.Matches(intent.Before))
            {
                // Nothing enters native item mutation, durable awaiting, or the
                // marketplace read-model apply callback on a stale prerequisite.
                ServerCharacterOperations.AfterDurable(() => { if (refused is not null) Notify(refused); });
                return;
            }

            // The pending receipt has no proof and is unacknowledged, and it carries the previous
            // frontier forward, or 0 for a first operation.
            MarketplaceLedgerReceipt pending = new(intent, null, false, previous?.Frontier ?? 0);
            string preserved = MarketplaceLedgerCodec.Encode(pending);
            bool checkpointed = false;
            _mutating = true;
            try
            {
                // The pending receipt is stored before the mutation, so any save taken during it
                // records an intent without proof.
                owner.m_customData[Key] = preserved;
                nativeMutation();
                RequireContext(owner, intent.Scope, profile, world);
                MarketplaceNativeSnapshot after = Capture(owner);
                // Both the intent's own rule and the caller's before/after comparison must accept
                // the new snapshot. Otherwise the state is kept and the error is thrown.
                if (!intent.ValidAfter(after) || !verifyAfter(before, after))
                {
                    throw new InvalidDataException("Native marketplace result changed unexpectedly; actual property and evidence retained.");
                }
                RequireContext(owner, intent.Scope, profile, world);
                MarketplaceNativeProof proof = new(intent, after);
                MarketplaceLedgerReceipt result = new(intent, proof, false, pending.Frontier);
                // The result file is written before the custom data. If the custom data still
                // holds the pending receipt, Reconcile sees differing checkpoint hashes and
                // reports Ambiguous.
                MarketplaceLedgerFiles.Result(folder, result);
                owner.m_customData[Key] = MarketplaceLedgerCodec.Encode(result);
                _awaitingOwner = owner;
                _awaitingOperation = intent.OperationId;
                CharacterSave.Commit(owner);
                checkpointed = true;
                ServerCharacterOperations.AfterDurable(() =>
                {
                    RequireContext(owner, intent.Scope, profile, world);
                    // The durable callback confirms the saved receipt still carries this proof
                    // before it clears awaiting. Exceptions from afterDurable are logged, not
                    // rethrown, because the result is already saved.
                    if (ReadReceipt(owner, intent.Scope)?.Proof?.CheckpointHash != proof.CheckpointHash || !CharacterSave.Checkpointed)
                    {
                        throw new InvalidDataException("Marketplace result lost its exact native checkpoint; pending evidence retained.");
                    }
                    ClearAwaiting(owner, intent.OperationId);
                    try { afterDurable(proof); }
                    catch { Debug.LogWarning("Beyond marketplace result is saved; its outward callback needs reconciliation."); }
                });
            }
            catch
            {
                // After a successful commit the result receipt is kept even if a later step
                // throws, since it is already on disk.
                if (!checkpointed)
                {
                    // A pre-checkpoint throw restores the exact pending custom-data value.
                    owner.m_customData[Key] = preserved;
                }
                throw;
            }
            finally { _mutating = false; }
        };
        if (!ServerCharacterOperations.Defer(owner, "marketplace-native-effect", effect))
        {
            effect();
        }
    }

    /// <summary>
    /// Acknowledges a saved native result. The acknowledgement must match the proof before anything
    /// is deferred.
    /// </summary>
    internal static void ConfirmService(Player owner, MarketplaceNativeProof proof,
            MarketplaceServiceAcknowledgement acknowledgement, Action completed)
    {
        if (acknowledgement is null || !acknowledgement.Matches(proof) || completed is null)
        {
            throw new InvalidDataException("Marketplace acknowledgement does not cover the exact native result.");
        }
        MarketplaceLedgerIntent intent = proof.Intent;
        RequireOwner(owner, intent.Scope, false);
        PlayerProfile? profile = Game.instance?.GetPlayerProfile();
        long world = ZNet.instance.GetWorldUID();
        Action confirmation = () =>
        {
            RequireContext(owner, intent.Scope, profile, world);
            if (_mutating || ReferenceEquals(_awaitingOwner, owner)
                    || !CharacterSave.Checkpointed || !BankCharacterCheckpoint.CanSave(owner))
            {
                throw new InvalidOperationException("Marketplace acknowledgement is waiting for its native save.");
            }
            MarketplaceLedgerReceipt? saved = ReadReceipt(owner, intent.Scope);
            if (saved?.Proof?.CheckpointHash != proof.CheckpointHash || !saved.Intent.Matches(intent))
            {
                throw new InvalidDataException("Marketplace acknowledgement has no exact native result.");
            }
            // A repeated confirmation of an already acknowledged receipt only retires the files
            // and notifies, so calling it twice is harmless.
            if (saved.Acknowledged)
            {
                ServerCharacterOperations.AfterDurable(() =>
                {
                    MarketplaceLedgerFiles.Retire(Folder(owner), saved);
                    Notify(completed);
                });
                return;
            }
            // The frontier becomes this intent's sequence. After acknowledging sequence 8, Begin
            // needs sequence 9 or later.
            MarketplaceLedgerReceipt acknowledged = new(intent, proof, true, intent.Sequence);
            string preserved = MarketplaceLedgerCodec.Encode(saved);
            bool checkpointed = false;
            _mutating = true;
            try
            {
                owner.m_customData[Key] = MarketplaceLedgerCodec.Encode(acknowledged);
                _awaitingOwner = owner;
                _awaitingOperation = intent.OperationId;
                CharacterSave.Commit(owner);
                checkpointed = true;
                ServerCharacterOperations.AfterDurable(() =>
                {
                    RequireContext(owner, intent.Scope, profile, world);
                    MarketplaceLedgerReceipt? result = ReadReceipt(owner, intent.Scope);
                    // The callback checks that the acknowledged receipt with the same proof is
                    // what was saved before it retires the files.
                    if (result?.Acknowledged != true || result.Proof?.CheckpointHash != proof.CheckpointHash || !CharacterSave.Checkpointed)
                    {
                        throw new InvalidDataException("Marketplace acknowledgement has not reached its exact durable native frontier.");
                    }
                    ClearAwaiting(owner, intent.OperationId);
                    MarketplaceLedgerFiles.Retire(Folder(owner), result);
                    Notify(completed);
                });
            }
            catch
            {
                if (!checkpointed)
                {
                    owner.m_customData[Key] = preserved;
                }
                throw;
            }
            finally { _mutating = false; }
        };
        if (!ServerCharacterOperations.Defer(owner, "marketplace-service-acknowledgement", confirmation))
        {
            confirmation();
        }
    }

    /// <summary>
    /// A missing key gives null. A receipt for another scope throws rather than being treated as
    /// absent, so foreign evidence is never overwritten.
    /// </summary>
    private static MarketplaceLedgerReceipt? ReadReceipt(Player owner, MarketplaceLedgerScope scope)
    {
        if (!owner.m_customData.TryGetValue(Key, out string? serialized))
        {
            return null;
        }
        MarketplaceLedgerReceipt receipt = MarketplaceLedgerCodec.ReadReceipt(serialized);
        if (!receipt.Intent.Scope.Matches(scope))
        {
            throw new InvalidDataException("Native marketplace receipt belongs to another authority; original retained.");
        }
        return receipt;
    }

    private static string Folder(Player owner) => BeyondDataPaths.Character(owner.GetPlayerID());

    /// <summary>
    /// Callback exceptions are logged and swallowed because the ledger state is already saved by
    /// the time this runs.
    /// </summary>
    private static void Notify(Action completed)
    {
        try { completed(); }
        catch
        {
            Debug.LogWarning("Beyond marketplace acknowledgement is saved; its outward callback needs reconciliation.");
        }
    }

    private static void ClearAwaiting(Player owner, string operation)
    {
        if (ReferenceEquals(_awaitingOwner, owner) && _awaitingOperation == operation)
        {
            _awaitingOwner = null;
            _awaitingOperation = "";
        }
    }

    /// <summary>
    /// Requires the local player, matching character ids in player and profile, a loaded world, and
    /// a logged-on Steam user whose id matches the scope. Without local authority, an executing
    /// step needs a local checkpoint. A non-executing step needs readiness, or, when allowed, an
    /// awaiting owner. The authority string is empty under local authority and otherwise must equal
    /// the recovery key.
    /// </summary>
    private static void RequireOwner(Player owner, MarketplaceLedgerScope scope, bool executing, bool allowAwaiting = false)
    {
        if (owner == null || owner != Player.m_localPlayer
                || owner.GetPlayerID() != scope.Character
                || Game.instance?.GetPlayerProfile()?.GetPlayerID() != scope.Character
                || ZNet.instance?.GetWorld() is null || !SteamManager.Initialized || !Steamworks.SteamUser.BLoggedOn()
                || Steamworks.SteamUser.GetSteamID().m_SteamID.ToString(CultureInfo.InvariantCulture) != scope.SteamId
                || (!ServerCharacterOperations.LocalAuthority(owner)
                    && (executing ? !ServerCharacterOperations.LocalCheckpointed(owner)
                        : !ServerCharacterOperations.Ready(owner) && !(allowAwaiting && ReferenceEquals(_awaitingOwner, owner))))
                || ((ServerCharacterOperations.LocalAuthority(owner) ? ""
                    : ServerCharacterOperations.RecoveryKey(scope.Character)) != scope.Authority))
        {
            throw new InvalidOperationException("The exact native marketplace authority is not ready.");
        }
    }

    /// <summary>
    /// Executing comes from ServerCharacterOperations at call time. The profile must be the same
    /// instance and the world id unchanged since the operation was scheduled.
    /// </summary>
    private static void RequireContext(Player owner, MarketplaceLedgerScope scope, PlayerProfile? profile, long world)
    {
        RequireOwner(owner, scope, ServerCharacterOperations.Executing);
        if (!ReferenceEquals(Game.instance?.GetPlayerProfile(), profile) || ZNet.instance!.GetWorldUID() != world)
        {
            throw new InvalidOperationException("Marketplace character or world changed; pending evidence retained.");
        }
    }

    /// <summary>
    /// Refuses during any in-flight marketplace save, death, missing checkpoint, or a busy or
    /// blocked state in the other listed item, coin and save subsystems.
    /// </summary>
    private static void RequireMutationReady(Player owner)
    {
        if (_mutating || ReferenceEquals(_awaitingOwner, owner) || ((Character)owner).IsDead()
                || !BankCharacterCheckpoint.CanSave(owner) || !CharacterSave.Checkpointed
                || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(owner) || BankIntentFile.Blocked(owner)
                || CommerceOwner.Blocked(owner) || ProphecyService.InventoryBlocked(owner)
                || Pov6IslandTransactions.InFlight || Pov6IslandTransactions.Blocked(owner)
                || PrivateRunicChest.Busy || PrivateRunicChest.Blocked(owner)
                || PrivateBeyondAnvil.Busy || PrivateBeyondAnvil.Blocked(owner)
                || MirrorTransaction.Blocked(owner) || RecreationTransaction.Blocked(owner))
        {
            throw new InvalidOperationException("Finish the current native item, coin or save operation before applying this marketplace effect.");
        }
    }
}
