/*
 * Exercises the economy rules in isolation: a bank ledger built over two empty lists, an even coin
 * split, and the binary frame of visit-map dots. Each test builds its own ledger or frame, so no
 * test shares state with another. Key gives every authorization a fresh idempotency key, and a key
 * repeats only where a test stores it and passes it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class EconomyTests
{
    /// <summary>
    /// Thirty-two hex digits with no dashes, so two calls never share a key unless the same value
    /// is kept and reused.
    /// </summary>
    private static string Key() => Guid.NewGuid().ToString("N");

    [Fact]
    public void WithdrawalIsReservedThenRefundsWhatDidNotMove()
    {
        var bank = new BankLedger(new List<BankAccount>(), new List<BankTransfer>());
        Assert.True(bank.Synchronize("c", 1000, 1));
        // Authorizing a 500 withdrawal from 1000 takes the coins out at once, leaving 500 while
        // the transfer is open. A second authorization is refused with this reason until the first
        // settles.
        Assert.True(bank.TryAuthorize("c", Key(), "withdraw", 500, out var transfer, out _));
        Assert.Equal(500, bank.Balance("c"));
        Assert.False(bank.TryAuthorize("c", Key(), "withdraw", 100, out _, out string reason));
        Assert.Equal("Finish the pending bank transfer first.", reason);
        // Settling with 200 means only 200 left the bank: the other 300 return, 500 + 300 = 800,
        // and the revision steps from 1 to 2.
        Assert.True(bank.Settle(transfer, 200));
        Assert.Equal(800, bank.Balance("c"));
        Assert.Equal(2, bank.Revision("c"));
        // Settling again with the same amount succeeds as a repeat, but a different amount on the
        // same transfer is refused.
        Assert.True(bank.Settle(transfer, 200));
        Assert.False(bank.Settle(transfer, 100));
    }

    [Fact]
    public void BankRefusesOverdraftsOddAmountsAndReusedKeys()
    {
        var bank = new BankLedger(new List<BankAccount>(), new List<BankTransfer>());
        bank.Synchronize("c", 100, 1);
        // A 500 withdrawal against a balance of 100 fails with this exact reason. The 300 deposit
        // that follows is also refused, though its reason is not checked.
        Assert.False(bank.TryAuthorize("c", Key(), "withdraw", 500, out _, out string reason));
        Assert.Equal("Not enough coins in your bank.", reason);
        Assert.False(bank.TryAuthorize("c", Key(), "deposit", 300, out _, out _));
        string key = Key();
        Assert.True(bank.TryAuthorize("c", key, "deposit", 100, out var first, out _));
        // The same key with the same character and request returns the very same transfer object
        // rather than a second one. The same key under another character is refused.
        Assert.True(bank.TryAuthorize("c", key, "deposit", 100, out var replay, out _));
        Assert.Same(first, replay);
        Assert.False(bank.TryAuthorize("d", key, "deposit", 100, out _, out _));
        // A sync to revision 9 straight after revision 1 is refused.
        Assert.False(bank.Synchronize("c", 5, 9));
    }

    [Fact]
    public void CoinsSplitEvenlyWithTheRemainderInOrdinalOrder()
    {
        // 10 coins over three names gives 3 each with 1 left over. That coin goes to "a", first in
        // ordinal order, whatever order the names arrive in. Duplicate names throw.
        var shares = CoinSplit.Divide(10, new[] { "c", "a", "b" });
        Assert.Equal(4, shares["a"]);
        Assert.Equal(3, shares["b"]);
        Assert.Equal(3, shares["c"]);
        Assert.Throws<ArgumentException>(() => CoinSplit.Divide(10, new[] { "a", "a" }));
    }

    [Fact]
    public void MapFramesRoundTripAndRefuseUnknownMarks()
    {
        var scope = new VisitMapScope(7, 3, 1, Key(), Key(), "c1");
        var frame = new VisitMapFrame(scope, 5, new[] { new VisitMapDot(1, 12.34f, 0, -5, VisitMapMark.Shared) });
        Assert.True(VisitMapFrame.TryDecode(frame.Encode(), out var read));
        // An X of 12.34 comes back as 12.3, so the frame keeps one decimal place for coordinates.
        Assert.Equal(12.3f, read.Dots[0].X, 3);
        Assert.Equal(VisitMapMark.Shared, read.Dots[0].Mark);
        // Mark value 3 lies outside the known marks, so Valid reports false and Encode throws
        // instead of writing the frame.
        var bad = new VisitMapFrame(scope, 5, new[] { new VisitMapDot(1, 0, 0, 0, (VisitMapMark)3) });
        Assert.False(bad.Valid());
        Assert.Throws<InvalidDataException>(() => bad.Encode());
    }
}
