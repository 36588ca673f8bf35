/*
 * Defines immutable records for marketplace account operations whose constructors validate every
 * field and throw the codec's Bad() exception on a violation. A scope names the account, character
 * and authority plus an epoch. An intent plans a coin effect against a native snapshot, a binding
 * ties the intent's operation id and begin sequence to a descriptor hash, and a proof checks the
 * native after-snapshot and derives a checkpoint hash. A receipt collects these with acknowledged
 * and retired flags that can only be set in order. Fences reduce a retired receipt or a rejected
 * intent to hashes, and MarketplaceAccountReplay derives a floor from at most one of them and
 * decides which later intents lie above it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Scopes compare at two strengths: MatchesIdentity ignores Epoch and is used for replay
    /// floors, while Matches also requires the same epoch and is used by fences.
    /// </summary>
    internal sealed class MarketplaceAccountScope
    {
        internal string Origin { get; }
        internal string Generation { get; }
        internal string SteamId { get; }
        internal long Character { get; }
        internal string Authority { get; }
        internal string Epoch { get; }
        /// <summary>
        /// Depends only on SteamId, so all characters, authorities and epochs of one SteamId share
        /// the same account key.
        /// </summary>
        internal string AccountKey => MarketplaceLedgerCodec.Hash("account\0" + SteamId);

        internal MarketplaceAccountScope(string origin, string generation, string steamId, long character, string authority, string epoch)
        {
            // The authority is normalized first, so the ledger-scope check and the stored property
            // both see the normalized form. The constructed MarketplaceLedgerScope is discarded
            // and serves only to reuse its validation.
            authority = NormalizeAuthority(authority);
            _ = new MarketplaceLedgerScope(origin, generation, steamId, character, authority);
            if (!MarketplaceLedgerCodec.Id(epoch))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Origin = origin;
            Generation = generation;
            SteamId = steamId;
            Character = character;
            Authority = authority;
            Epoch = epoch;
        }

        /// <summary>
        /// An empty value stays empty. Otherwise the value must be 32 or 64 lowercase hex
        /// characters: a 64-character value is kept and a 32-character value is replaced by its
        /// hash. Null, uppercase letters or any other length throw.
        /// </summary>
        internal static string NormalizeAuthority(string value)
        {
            if (value == "")
            {
                return "";
            }
            if (value == null || (value.Length != 32 && value.Length != 64) ||
                value.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            return value.Length == 64 ? value : MarketplaceLedgerCodec.Hash(value);
        }

        internal bool MatchesIdentity(MarketplaceAccountScope other) =>
            other != null && Origin == other.Origin && Generation == other.Generation &&
            SteamId == other.SteamId && Character == other.Character && Authority == other.Authority;

        internal bool Matches(MarketplaceAccountScope other) => MatchesIdentity(other) && Epoch == other.Epoch;
    }

    internal sealed class MarketplaceAccountIntent
    {
        internal MarketplaceAccountScope Scope { get; }
        internal string OperationId { get; }
        internal string BeginJson { get; }
        internal string BeginHash { get; }
        internal long BeginSequence { get; }
        internal MarketplaceAccountEffect Effect { get; }
        internal MarketplaceNativeSnapshot Before { get; }
        internal string PayloadDigest { get; }
        internal int Amount { get; }
        internal int Price { get; }

        internal MarketplaceAccountIntent(MarketplaceAccountScope scope, string operationId, string beginJson, MarketplaceAccountEffect effect,
            MarketplaceNativeSnapshot before, string payloadDigest, int amount, int price = 0)
        {
            // Rules enforced here: the snapshot epoch must equal the scope epoch; amount and price
            // must be 0 to 100,000,000; DebitCoins and CreditCoins need amount of at least 1, and
            // every other effect needs amount 0. A credit must also keep the balance at or below
            // 1,000,000,000. For example, balance 999,999,990 with credit 20 is rejected because
            // 999,999,990 > 999,999,980. The revision limit keeps the proof's Revision + 1 from
            // overflowing.
            if (scope == null || before == null || !MarketplaceLedgerCodec.Id(operationId) ||
                !Enum.IsDefined(typeof(MarketplaceAccountEffect), effect) || before.Epoch != scope.Epoch ||
                before.Revision >= long.MaxValue - 2L || !MarketplaceLedgerCodec.Digest(payloadDigest) ||
                amount < 0 || amount > 100000000 ||
                price < 0 || price > 100000000 || (effect == MarketplaceAccountEffect.DebitCoins ||
                effect == MarketplaceAccountEffect.CreditCoins ? amount < 1 : amount != 0) ||
                effect == MarketplaceAccountEffect.CreditCoins && before.Balance > 1000000000 - amount)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            // The codec parses the begin sequence from beginJson and checks it against scope,
            // operation and effect. This happens before any property is assigned, so a bad begin
            // document prevents the object from being constructed.
            BeginSequence = MarketplaceAccountLedgerCodec.ValidateBegin(beginJson, scope, operationId, effect);
            Scope = scope;
            OperationId = operationId;
            BeginJson = beginJson;
            BeginHash = MarketplaceLedgerCodec.Hash(beginJson);
            Effect = effect;
            Before = before;
            PayloadDigest = payloadDigest;
            Amount = amount;
            Price = price;
        }

        /// <summary>
        /// Compares full codec encodings, so every encoded field has to agree, not just the
        /// operation id.
        /// </summary>
        internal bool Matches(MarketplaceAccountIntent other) =>
            other != null && MarketplaceAccountLedgerCodec.Encode(this) == MarketplaceAccountLedgerCodec.Encode(other);
    }

    internal sealed class MarketplaceAccountBinding
    {
        internal string OperationId { get; }
        internal string DescriptorHash { get; }
        internal long Sequence { get; }
        internal MarketplaceAccountBinding(string operationId, string descriptorHash, long sequence)
        {
            // Sequence must be at least 1 and below long.MaxValue - 1, and this same range is
            // reused by the floor and fence constructors through a discarded binding.
            if (!MarketplaceLedgerCodec.Id(operationId) || !MarketplaceLedgerCodec.Digest(descriptorHash) ||
                sequence < 1L || sequence >= long.MaxValue - 1L)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            OperationId = operationId;
            DescriptorHash = descriptorHash;
            Sequence = sequence;
        }
        internal bool Matches(MarketplaceAccountBinding other) => other != null &&
            OperationId == other.OperationId && DescriptorHash == other.DescriptorHash && Sequence == other.Sequence;
    }

    internal sealed class MarketplaceAccountProof
    {
        internal MarketplaceAccountIntent Intent { get; }
        internal MarketplaceAccountBinding Binding { get; }
        internal MarketplaceNativeSnapshot NativeBefore { get; }
        internal MarketplaceNativeSnapshot After { get; }
        internal bool Unused { get; }
        internal string CheckpointHash { get; }
        internal MarketplaceAccountProof(MarketplaceAccountIntent intent, MarketplaceAccountBinding binding,
            MarketplaceNativeSnapshot nativeBefore, MarketplaceNativeSnapshot after, bool unused = false)
        {
            // The binding must belong to the intent. An intent with effect None must be unused. An
            // unused proof requires the native state to be unchanged (after matches nativeBefore);
            // otherwise nativeBefore must match the intent's recorded snapshot and after must be
            // the effect's exact result.
            if (intent == null || binding == null || nativeBefore == null || after == null ||
                binding.OperationId != intent.OperationId || binding.Sequence != intent.BeginSequence ||
                intent.Effect == MarketplaceAccountEffect.None && !unused || (unused ? !nativeBefore.Matches(after) :
                !nativeBefore.Matches(intent.Before) || !ValidAfter(intent, after)))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Intent = intent;
            Binding = binding;
            NativeBefore = nativeBefore;
            After = after;
            Unused = unused;
            // Hashes a compact JSON of a fixed domain tag, the intent, the binding, both snapshots
            // and the unused flag. Changing any of these changes the hash, and fences and
            // acknowledgements compare exactly this value.
            CheckpointHash = MarketplaceLedgerCodec.Hash(new JObject
            {
                ["domain"] = "beyond-account-native-proof/1",
                ["intent"] = MarketplaceAccountLedgerCodec.IntentJson(intent),
                ["binding"] = MarketplaceAccountLedgerCodec.BindingJson(binding),
                ["nativeBefore"] = MarketplaceAccountLedgerCodec.SnapshotJson(nativeBefore),
                ["after"] = MarketplaceAccountLedgerCodec.SnapshotJson(after),
                ["unused"] = unused
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Debits clamp at zero: with balance 30 and amount 50, the expected balance is 30 -
        /// min(30, 50) = 0. A credit of 50 expects 80, and any other effect expects the balance
        /// unchanged. The epoch must stay the same and the revision must be exactly one higher.
        /// </summary>
        private static bool ValidAfter(MarketplaceAccountIntent intent, MarketplaceNativeSnapshot after)
        {
            int expected = intent.Effect == MarketplaceAccountEffect.DebitCoins
                ? intent.Before.Balance - Math.Min(intent.Before.Balance, intent.Amount)
                : intent.Effect == MarketplaceAccountEffect.CreditCoins
                    ? intent.Before.Balance + intent.Amount : intent.Before.Balance;
            return after.Epoch == intent.Before.Epoch && after.Revision == intent.Before.Revision + 1L &&
                after.Balance == expected;
        }
    }

    internal sealed class MarketplaceAccountAcknowledgement
    {
        internal string OperationId { get; }
        internal string DescriptorHash { get; }
        internal string NativeCheckpointHash { get; }
        internal MarketplaceAccountAcknowledgement(string operationId, string descriptorHash, string nativeCheckpointHash)
        {
            // The checkpoint hash may be null here, and Matches decides whether null is
            // acceptable: it is required for effect None and refused for every other effect, which
            // must carry the proof's exact checkpoint hash.
            if (!MarketplaceLedgerCodec.Id(operationId) || !MarketplaceLedgerCodec.Digest(descriptorHash) ||
                nativeCheckpointHash != null && !MarketplaceLedgerCodec.Digest(nativeCheckpointHash))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            OperationId = operationId;
            DescriptorHash = descriptorHash;
            NativeCheckpointHash = nativeCheckpointHash;
        }
        internal bool Matches(MarketplaceAccountProof proof) => proof != null &&
            OperationId == proof.Intent.OperationId && DescriptorHash == proof.Binding.DescriptorHash &&
            (proof.Intent.Effect == MarketplaceAccountEffect.None
                ? NativeCheckpointHash == null : NativeCheckpointHash == proof.CheckpointHash);
    }

    internal sealed class MarketplaceAccountFloor
    {
        internal MarketplaceAccountScope Scope { get; }
        internal string OperationId { get; }
        internal string DescriptorHash { get; }
        internal long Sequence { get; }
        internal MarketplaceAccountFloor(MarketplaceAccountScope scope, string operation, string descriptor, long sequence)
        {
            // Builds and discards a binding only to reuse its validation of the operation id,
            // descriptor hash and sequence range.
            _ = new MarketplaceAccountBinding(operation, descriptor, sequence);
            if (scope == null)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Scope = scope;
            OperationId = operation;
            DescriptorHash = descriptor;
            Sequence = sequence;
        }
    }

    internal static class MarketplaceAccountReplay
    {
        /// <summary>
        /// At most one source may be given, otherwise it throws. A fence wins first, then the
        /// rejected fence's stored floor, then a retired head receipt. A missing or not-yet-retired
        /// head yields null, which means no floor.
        /// </summary>
        internal static MarketplaceAccountFloor Floor(MarketplaceAccountReceipt head, MarketplaceAccountFence fence,
            MarketplaceAccountRejectedFence rejected)
        {
            if ((head != null ? 1 : 0) + (fence != null ? 1 : 0) + (rejected != null ? 1 : 0) > 1)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            if (fence != null)
            {
                return new MarketplaceAccountFloor(fence.Scope, fence.OperationId, fence.DescriptorHash, fence.Sequence);
            }
            if (rejected != null)
            {
                return rejected.Floor;
            }
            if (head == null || !head.Retired)
            {
                return null;
            }
            if (!head.ServiceAcknowledged || head.Binding == null || head.Proof == null)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            return new MarketplaceAccountFloor(head.Intent.Scope, head.Binding.OperationId,
                head.Binding.DescriptorHash, head.Binding.Sequence);
        }

        /// <summary>
        /// Returns false when the binding does not belong to the intent. With no floor, or a floor
        /// for a different identity (the epoch is ignored), anything is allowed. Otherwise the
        /// operation id must differ and both the begin sequence and the binding sequence must
        /// exceed the floor: with a floor sequence of 7, an intent at 8 passes and one at 7 is
        /// refused.
        /// </summary>
        internal static bool Allows(MarketplaceAccountFloor floor, MarketplaceAccountIntent intent, MarketplaceAccountBinding binding = null)
        {
            if (intent == null || binding != null && (binding.OperationId != intent.OperationId ||
                                                      binding.Sequence != intent.BeginSequence))
            {
                return false;
            }
            if (floor == null || !floor.Scope.MatchesIdentity(intent.Scope))
            {
                return true;
            }
            return intent.OperationId != floor.OperationId && intent.BeginSequence > floor.Sequence &&
                   (binding == null || binding.Sequence > floor.Sequence);
        }
    }

    /// <summary>
    /// Keeps only the hash of the intent's codec encoding instead of the intent itself, together
    /// with the binding fields, the proof checkpoint and the unused flag.
    /// </summary>
    internal sealed class MarketplaceAccountFence
    {
        internal MarketplaceAccountScope Scope { get; }
        internal string OperationId { get; }
        internal string DescriptorHash { get; }
        internal long Sequence { get; }
        internal string CheckpointHash { get; }
        internal string IntentHash { get; }
        internal bool Unused { get; }

        internal MarketplaceAccountFence(MarketplaceAccountReceipt receipt)
        {
            // Only a terminal receipt (retired, acknowledged, with proof and binding) can be
            // condensed into a fence.
            if (receipt == null || !receipt.Retired || !receipt.ServiceAcknowledged ||
                receipt.Proof == null || receipt.Binding == null)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Scope = receipt.Intent.Scope;
            OperationId = receipt.Intent.OperationId;
            DescriptorHash = receipt.Binding.DescriptorHash;
            Sequence = receipt.Binding.Sequence;
            CheckpointHash = receipt.Proof.CheckpointHash;
            IntentHash = MarketplaceLedgerCodec.Hash(MarketplaceAccountLedgerCodec.Encode(receipt.Intent));
            Unused = receipt.Proof.Unused;
        }
        internal MarketplaceAccountFence(MarketplaceAccountScope scope, string operation, string descriptor,
            long sequence, string checkpoint, string intentHash, bool unused)
        {
            // Rebuilds a fence from stored fields. The discarded binding validates operation,
            // descriptor and sequence, and both hashes must be digests.
            _ = new MarketplaceAccountBinding(operation, descriptor, sequence);
            if (scope == null || !MarketplaceLedgerCodec.Digest(checkpoint) || !MarketplaceLedgerCodec.Digest(intentHash))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Scope = scope;
            OperationId = operation;
            DescriptorHash = descriptor;
            Sequence = sequence;
            CheckpointHash = checkpoint;
            IntentHash = intentHash;
            Unused = unused;
        }

        /// <summary>
        /// Requires the full scope match, including epoch, and an intent whose encoding hashes to
        /// the saved IntentHash, so any field change in the intent makes it fail.
        /// </summary>
        internal bool Matches(MarketplaceAccountIntent intent) => intent != null &&
            intent.OperationId == OperationId && intent.Scope.Matches(Scope) &&
            MarketplaceLedgerCodec.Hash(MarketplaceAccountLedgerCodec.Encode(intent)) == IntentHash;
        internal bool Matches(MarketplaceAccountBinding binding) => binding != null && binding.OperationId == OperationId &&
            binding.Sequence == Sequence && binding.DescriptorHash == DescriptorHash;
        /// <summary>
        /// A receipt matches only if its intent, binding, proof checkpoint and unused flag all
        /// agree with the fence.
        /// </summary>
        internal bool Matches(MarketplaceAccountReceipt receipt) => receipt != null && Matches(receipt.Intent) &&
            receipt.Binding != null && Matches(receipt.Binding) && receipt.Proof != null &&
            receipt.Proof.CheckpointHash == CheckpointHash && receipt.Proof.Unused == Unused;
    }

    internal sealed class MarketplaceAccountRejectedFence
    {
        internal MarketplaceAccountScope Scope { get; }
        internal string OperationId { get; }
        internal string IntentHash { get; }
        internal MarketplaceAccountFloor Floor { get; }

        /// <summary>
        /// The chained constructor validates the fields first; this body then refuses an intent
        /// that does not lie above the given floor.
        /// </summary>
        internal MarketplaceAccountRejectedFence(MarketplaceAccountIntent intent, MarketplaceAccountFloor floor = null)
            : this(intent.Scope, intent.OperationId, MarketplaceLedgerCodec.Hash(
                MarketplaceAccountLedgerCodec.Encode(intent)), floor)
        {
            if (!MarketplaceAccountReplay.Allows(floor, intent))
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
        }

        internal MarketplaceAccountRejectedFence(MarketplaceAccountScope scope, string operation, string intentHash, MarketplaceAccountFloor floor)
        {
            // Also rejects a floor that has the same identity and the same operation id as the
            // rejected operation.
            if (scope == null || !MarketplaceLedgerCodec.Id(operation) || !MarketplaceLedgerCodec.Digest(intentHash) ||
                floor != null && floor.Scope.MatchesIdentity(scope) && floor.OperationId == operation)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Scope = scope;
            OperationId = operation;
            IntentHash = intentHash;
            Floor = floor;
        }

        internal bool Matches(MarketplaceAccountIntent intent) => intent != null && intent.OperationId == OperationId &&
            intent.Scope.Matches(Scope) && MarketplaceLedgerCodec.Hash(MarketplaceAccountLedgerCodec.Encode(intent)) == IntentHash;
    }

    internal sealed class MarketplaceAccountReceipt
    {
        internal MarketplaceAccountIntent Intent { get; }
        internal MarketplaceAccountBinding Binding { get; }
        internal MarketplaceAccountProof Proof { get; }
        internal bool ServiceAcknowledged { get; }
        internal bool Retired { get; }
        internal MarketplaceAccountReceipt(MarketplaceAccountIntent intent, MarketplaceAccountBinding binding,
            MarketplaceAccountProof proof = null, bool serviceAcknowledged = false, bool retired = false)
        {
            // Receipt states form a ladder: intent alone, then a binding for that intent, then a
            // proof for the same intent and binding, then acknowledged (needs the proof), then
            // retired (needs the acknowledgement). Any state that skips a rung throws.
            if (intent == null || binding != null && (binding.OperationId != intent.OperationId ||
                                                      binding.Sequence != intent.BeginSequence) ||
                proof != null && (!proof.Intent.Matches(intent) || binding == null || !proof.Binding.Matches(binding)) ||
                serviceAcknowledged && proof == null || retired && !serviceAcknowledged)
            {
                throw MarketplaceAccountLedgerCodec.Bad();
            }
            Intent = intent;
            Binding = binding;
            Proof = proof;
            ServiceAcknowledged = serviceAcknowledged;
            Retired = retired;
        }
    }
}
