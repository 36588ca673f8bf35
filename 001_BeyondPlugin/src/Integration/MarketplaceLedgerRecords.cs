/*
 * Defines the immutable ledger records, each checking its inputs in its constructor and throwing
 * InvalidDataException on any failed rule, so an existing instance already meets its bounds. A
 * scope says whose ledger it is, and a snapshot captures native balance, revision and epoch. An
 * intent describes one operation against a before-snapshot, and a proof pairs it with a valid
 * after-snapshot and hashes both. An acknowledgement is compared field by field against a proof,
 * and a receipt ties together an intent, an optional proof and a replay frontier. Comparisons are
 * ordinal, and for intents they cover the whole codec encoding.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal sealed class MarketplaceLedgerScope
    {
        internal string Origin { get; }
        internal string Generation { get; }
        internal string SteamId { get; }
        internal long Character { get; }
        internal string Authority { get; }
        internal MarketplaceLedgerScope(string origin, string generation, string steamId, long character, string authority)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsDefaultPort || parsed.HostNameType != UriHostNameType.Dns || parsed.IsLoopback || parsed.UserInfo.Length != 0 || parsed.AbsolutePath != "/" || parsed.Query.Length != 0 || parsed.Fragment.Length != 0 || parsed.GetLeftPart(UriPartial.Authority) != origin || !MarketplaceLedgerCodec.Id(generation) || steamId == null || steamId.Length != 17 || steamId.Any(c => c < '0' || c > '9') || !ulong.TryParse(steamId, NumberStyles.None, CultureInfo.InvariantCulture, out var steamValue) || steamValue == 0 || character == 0 || authority == null || (authority.Length != 0 && !MarketplaceLedgerCodec.Digest(authority))) throw new InvalidDataException("Unsupported marketplace authority; existing evidence retained.");
            Origin = origin; Generation = generation; SteamId = steamId; Character = character; Authority = authority;
        }
        internal bool Matches(MarketplaceLedgerScope other) => other != null && string.Equals(Origin, other.Origin, StringComparison.Ordinal) && string.Equals(Generation, other.Generation, StringComparison.Ordinal) && string.Equals(SteamId, other.SteamId, StringComparison.Ordinal) && Character == other.Character && string.Equals(Authority, other.Authority, StringComparison.Ordinal);
    }

    internal sealed class MarketplaceNativeSnapshot
    {
        internal string InventoryHash { get; }
        internal int Balance { get; }
        internal long Revision { get; }
        internal string Epoch { get; }
        internal MarketplaceNativeSnapshot(string inventoryHash, int balance, long revision, string epoch)
        {
            // Revision stays below long.MaxValue - 1, so the Revision + 1 in ValidAfter cannot
            // overflow; balance is held within 0 to 1,000,000,000.
            if (!MarketplaceLedgerCodec.Digest(inventoryHash) || balance < 0 || balance > 1000000000 || revision < 0 || revision >= long.MaxValue - 1 || !MarketplaceLedgerCodec.Id(epoch)) throw new InvalidDataException("Invalid native marketplace snapshot; existing property retained.");
            InventoryHash = inventoryHash; Balance = balance; Revision = revision; Epoch = epoch;
        }
        internal bool Matches(MarketplaceNativeSnapshot other) => other != null && string.Equals(InventoryHash, other.InventoryHash, StringComparison.Ordinal) && Balance == other.Balance && Revision == other.Revision && string.Equals(Epoch, other.Epoch, StringComparison.Ordinal);
    }

    internal sealed class MarketplaceLedgerIntent
    {
        internal const int MaximumTransfer = 100000000;
        internal MarketplaceLedgerScope Scope { get; }
        internal string OperationId { get; }
        internal long Sequence { get; }
        internal MarketplaceNativeEffect Effect { get; }
        internal string ListingId { get; }
        internal long ExpectedRevision { get; }
        internal string ClaimId { get; }
        internal int Amount { get; }
        internal int Price { get; }
        internal string PayloadDigest { get; }
        internal MarketplaceNativeSnapshot Before { get; }
        /// <summary>
        /// Hash of the full encoded intent, so any field change alters it, and acknowledgements
        /// must echo it.
        /// </summary>
        internal string DescriptorHash => MarketplaceLedgerCodec.Hash(MarketplaceLedgerCodec.Encode(this));
        internal MarketplaceLedgerIntent(MarketplaceLedgerScope scope, string operationId, long sequence, MarketplaceNativeEffect effect, string listingId, long expectedRevision, string claimId, int amount, string payloadDigest, MarketplaceNativeSnapshot before, int price = 0)
        {
            // Both flags name the same two effects: only coin debits and credits carry a claim id
            // and a transfer amount.
            bool requiresClaim = effect == MarketplaceNativeEffect.DebitCoins || effect == MarketplaceNativeEffect.CreditCoins, requiresTransfer = effect == MarketplaceNativeEffect.DebitCoins || effect == MarketplaceNativeEffect.CreditCoins;
            // Fields that an effect does not use must be empty or zero: claimId is "" and amount
            // is 0 outside debits and credits, and price is 0 outside CreateListing. The credit
            // bound is written as a subtraction so it cannot overflow; a balance of 999,999,990
            // with an amount of 20 is rejected.
            if (scope == null || before == null || before.Revision >= long.MaxValue - 2 || !MarketplaceLedgerCodec.Id(operationId) || sequence <= 0 || sequence >= long.MaxValue - 1 || !Enum.IsDefined(typeof(MarketplaceNativeEffect), effect) || !MarketplaceLedgerCodec.Id(listingId) || expectedRevision <= 0 || expectedRevision >= long.MaxValue - 1 || claimId == null || (requiresClaim ? !MarketplaceLedgerCodec.Id(claimId) : claimId.Length != 0) || (requiresTransfer ? (amount < 1 || amount > MaximumTransfer) : amount != 0) || !MarketplaceLedgerCodec.Digest(payloadDigest) || ((effect == MarketplaceNativeEffect.CreateListing) ? (price < 1 || price > MaximumTransfer) : price != 0) || (effect == MarketplaceNativeEffect.CreditCoins && before.Balance > 1000000000 - amount)) throw new InvalidDataException("Invalid marketplace operation; no property changed.");
            Scope = scope; OperationId = operationId; Sequence = sequence; Effect = effect; ListingId = listingId; ExpectedRevision = expectedRevision; ClaimId = claimId; Amount = amount; PayloadDigest = payloadDigest; Before = before; Price = price;
        }
        /// <summary>
        /// Any effect other than CreateListing or DebitCoins maps to claim_acknowledged.
        /// </summary>
        internal string SuccessCode => Effect == MarketplaceNativeEffect.CreateListing ? "listing_active" : Effect == MarketplaceNativeEffect.DebitCoins ? "sale_committed" : "claim_acknowledged";
        /// <summary>
        /// Two intents match only when their codec encodings are identical character for character.
        /// </summary>
        internal bool Matches(MarketplaceLedgerIntent other) => other != null && string.Equals(MarketplaceLedgerCodec.Encode(this), MarketplaceLedgerCodec.Encode(other), StringComparison.Ordinal);
        internal bool ValidAfter(MarketplaceNativeSnapshot after)
        {
            // A debit is clamped at zero, so a balance of 30 with an amount of 50 expects 0. A
            // credit of 50 on the same balance expects 80, and other effects expect the balance to
            // stay unchanged.
            int expected = Effect == MarketplaceNativeEffect.DebitCoins ? Before.Balance - Math.Min(Before.Balance, Amount) : (Effect == MarketplaceNativeEffect.CreditCoins ? Before.Balance + Amount : Before.Balance);
            // The after-snapshot must keep the same epoch and advance the revision by exactly one.
            return after != null && string.Equals(after.Epoch, Before.Epoch, StringComparison.Ordinal) && after.Revision == Before.Revision + 1 && after.Balance == expected;
        }
    }

    internal sealed class MarketplaceNativeProof
    {
        internal MarketplaceLedgerIntent Intent { get; }
        internal MarketplaceNativeSnapshot After { get; }
        internal string CheckpointHash { get; }
        internal MarketplaceNativeProof(MarketplaceLedgerIntent intent, MarketplaceNativeSnapshot after)
        {
            if (intent == null || !intent.ValidAfter(after)) throw new InvalidDataException("Marketplace native result disagrees with its operation.");
            // The checkpoint hash covers the encoded intent and the after-snapshot together, so a
            // different outcome of the same intent produces a different hash.
            Intent = intent; After = after; CheckpointHash = MarketplaceLedgerCodec.Hash(new JObject { ["intent"] = MarketplaceLedgerCodec.Json(intent), ["after"] = MarketplaceLedgerCodec.Json(after) }.ToString(Formatting.None));
        }
    }

    internal sealed class MarketplaceServiceAcknowledgement
    {
        internal string OperationId { get; }
        internal long Sequence { get; }
        internal string DescriptorHash { get; }
        internal string CheckpointHash { get; }
        internal string ListingId { get; }
        internal long Revision { get; }
        internal string ClaimId { get; }
        internal string Code { get; }
        /// <summary>
        /// Fields are stored without validation and are checked only through Matches.
        /// </summary>
        internal MarketplaceServiceAcknowledgement(string operationId, long sequence, string descriptorHash, string checkpointHash, string listingId, long revision, string claimId, string code) { OperationId = operationId; Sequence = sequence; DescriptorHash = descriptorHash; CheckpointHash = checkpointHash; ListingId = listingId; Revision = revision; ClaimId = claimId; Code = code; }
        internal bool Matches(MarketplaceNativeProof proof)
        {
            var intent = proof.Intent;
            var buyerClaim = intent.Effect == MarketplaceNativeEffect.DebitCoins;
            // For a buyer debit, the expected claim is the first 32 characters of the hash of the
            // listing id plus ":BuyerItem"; other effects use the intent's own claim id.
            var expectedClaim = buyerClaim ? MarketplaceLedgerCodec.Hash(intent.ListingId + ":BuyerItem").Substring(0, 32) : intent.ClaimId;
            // Every field must agree, including a revision of the intent's ExpectedRevision + 1
            // and a code equal to SuccessCode.
            return string.Equals(OperationId, intent.OperationId, StringComparison.Ordinal) && Sequence == intent.Sequence && string.Equals(DescriptorHash, intent.DescriptorHash, StringComparison.Ordinal) && string.Equals(CheckpointHash, proof.CheckpointHash, StringComparison.Ordinal) && string.Equals(ListingId, intent.ListingId, StringComparison.Ordinal) && Revision == intent.ExpectedRevision + 1 && string.Equals(ClaimId, expectedClaim, StringComparison.Ordinal) && string.Equals(Code, intent.SuccessCode, StringComparison.Ordinal);
        }
    }

    internal sealed class MarketplaceLedgerReceipt
    {
        internal MarketplaceLedgerIntent Intent { get; }
        internal MarketplaceNativeProof Proof { get; }
        internal bool Acknowledged { get; }
        internal long Frontier { get; }
        internal MarketplaceLedgerReceipt(MarketplaceLedgerIntent intent, MarketplaceNativeProof proof, bool acknowledged, long frontier)
        {
            // Frontier lies between 0 and the intent's sequence. An acknowledged receipt needs a
            // proof and a frontier equal to the sequence, while an unacknowledged one needs a
            // frontier below it. With sequence 5, acknowledged requires frontier 5 and
            // unacknowledged allows 0 through 4. A proof, when present, must carry a matching
            // intent.
            if (intent == null || frontier < 0 || frontier > intent.Sequence || (proof != null && !proof.Intent.Matches(intent)) || (acknowledged && (proof == null || frontier != intent.Sequence)) || (!acknowledged && frontier >= intent.Sequence)) throw new InvalidDataException("Invalid marketplace replay frontier; original retained.");
            Intent = intent; Proof = proof; Acknowledged = acknowledged; Frontier = frontier;
        }
    }
}
