/*
 * Wraps a marketplace account receipt that the service has acknowledged and that is not retired,
 * and decides whether a saved native record already reflects it. Records match on intent, binding,
 * checkpoint hash and Unused value, or count as superseded by a later operation in the same scope
 * with a higher sequence.
 */
using Beyond.Core;

namespace Beyond.Plugin.Integration;

internal sealed class MarketplaceAccountCompletion
{
    internal MarketplaceAccountReceipt Receipt { get; }

    internal MarketplaceAccountCompletion(MarketplaceAccountReceipt receipt)
    {
        // Any other receipt is rejected with the codec's Bad exception, so Receipt always has
        // non-null Proof and Binding.
        if (receipt == null || !receipt.ServiceAcknowledged || receipt.Retired
            || receipt.Proof == null || receipt.Binding == null) throw MarketplaceAccountLedgerCodec.Bad();
        Receipt = receipt;
    }

    internal bool Pairs(MarketplaceAccountReceipt native)
        => native != null && native.Proof != null && native.Binding != null && native.Intent.Matches(Receipt.Intent)
            && native.Binding.Matches(Receipt.Binding)
            && native.Proof.CheckpointHash == Receipt.Proof.CheckpointHash
            && native.Proof.Unused == Receipt.Proof.Unused;

    internal bool Pairs(MarketplaceAccountFence native) => native != null && native.Matches(Receipt);

    internal bool Same(MarketplaceAccountCompletion other) => other != null && Pairs(other.Receipt);

    /// <summary>
    /// The saved text is tried as a fence, then as a rejected fence, then as a receipt; the first
    /// form that reads decides the answer.
    /// </summary>
    internal bool CoveredBy(string savedNative)
    {
        if (MarketplaceAccountLedgerCodec.TryReadFence(savedNative, out MarketplaceAccountFence? fence))
        {
            MarketplaceAccountFence presentFence = fence ?? throw MarketplaceAccountLedgerCodec.Bad();
            return Pairs(presentFence) || Later(presentFence.Scope, presentFence.OperationId, presentFence.Sequence);
        }
        if (MarketplaceAccountLedgerCodec.TryReadRejected(savedNative, out MarketplaceAccountRejectedFence? rejected))
        {
            MarketplaceAccountFloor? floor = rejected!.Floor;
            // A rejected fence covers this completion only through its floor: either a later
            // operation, or the same scope, operation, sequence and descriptor hash.
            return floor != null && (Later(floor.Scope, floor.OperationId, floor.Sequence)
                || (floor.Scope.MatchesIdentity(Receipt.Intent.Scope)
                    && floor.OperationId == Receipt.Intent.OperationId
                    && floor.Sequence == Receipt.Binding.Sequence
                    && floor.DescriptorHash == Receipt.Binding.DescriptorHash));
        }
        MarketplaceAccountReceipt present = MarketplaceAccountLedgerCodec.ReadReceipt(savedNative);
        // A saved receipt covers this one once it is retired and acknowledged with matching
        // fields, or when it belongs to a later operation.
        return present.Proof != null && present.Binding != null
            && ((present.Retired && present.ServiceAcknowledged && Pairs(present))
                || Later(present.Intent.Scope, present.Intent.OperationId, present.Binding.Sequence));
    }

    /// <summary>
    /// Example: with this receipt as operation a at sequence 5, a record in the same scope for
    /// operation b at 6 counts as later, while b at 5 or a at 9 does not.
    /// </summary>
    private bool Later(MarketplaceAccountScope scope, string operation, long sequence)
        => scope.MatchesIdentity(Receipt.Intent.Scope) && operation != Receipt.Intent.OperationId
            && sequence > Receipt.Binding.Sequence;

    internal static MarketplaceAccountCompletion Read(string raw)
        => new MarketplaceAccountCompletion(MarketplaceAccountLedgerCodec.ReadReceipt(raw));

    internal string Encode() => MarketplaceAccountLedgerCodec.Encode(Receipt);
}
