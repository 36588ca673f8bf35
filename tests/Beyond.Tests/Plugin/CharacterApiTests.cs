/*
 * Confirms through the public Beyond API that a bank credit typed into the host console raises
 * BankBalanceChanged and that the balance read back rises by the credited amount.
 */
using System;
using System.Collections.Generic;
using Beyond.Api;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The public snapshot API other mods read, in the host world.</summary>
[Collection("host")]
public class CharacterApiTests
{
    private readonly HostFixture _host;
    public CharacterApiTests(HostFixture host) => _host = host;

    [Fact]
    public void BankChangeIsSeenThroughThePublicApi()
    {
        var seen = new List<int>();
        Action<BeyondBankSnapshot> changed = bank => seen.Add(bank.Balance);
        // The handler is removed in finally, so a failing assertion leaves no subscriber behind in
        // the shared host for later tests.
        BeyondApi.BankBalanceChanged += changed;
        try
        {
            Assert.True(BeyondApi.TryGetBankBalance(out int before));
            _host.Type("beyond_bank_add 250");
            Assert.True(BeyondApi.TryGetBankBalance(out int after));
            Assert.Equal(before + 250, after);
            // The last event seen must carry the new balance, before + 250.
            Assert.Equal(after, seen[^1]);
        }
        finally { BeyondApi.BankBalanceChanged -= changed; }
    }
}
