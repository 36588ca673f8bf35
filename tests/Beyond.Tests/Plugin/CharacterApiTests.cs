/*
 * Checks, inside the shared host world, that the public API other mods read follows the plug-in's
 * own state. A bank credit typed at the console must show up both by polling TryGetBankBalance and
 * through the BankBalanceChanged event. A reset prepared right after the game's native load must
 * come back as a full reset.
 */
using System;
using System.Collections.Generic;
using Beyond.Api;
using Beyond.Plugin.Integration;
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
        BeyondApi.BankBalanceChanged += changed;
        try
        {
            Assert.True(BeyondApi.TryGetBankBalance(out int before));
            _host.Type("beyond_bank_add 250");
            Assert.True(BeyondApi.TryGetBankBalance(out int after));
            Assert.Equal(before + 250, after);
            // seen[^1] is the last snapshot raised, so the check still holds if the credit raised
            // more than one event; if no event was raised, the empty list makes this line throw.
            Assert.Equal(after, seen[^1]);
        }
        finally { BeyondApi.BankBalanceChanged -= changed; }
    }

    // A reset prepared right after the game reloads the character reads its record again.
    [Fact]
    public void ResetPreparedAfterANativeLoadReadsTheRecordAgain()
    {
        Player player = Player.m_localPlayer;
        var account = CharacterSave.Get(player);
        CharacterSave.NativeLoaded(player);
        string json = CharacterSave.PrepareReset(player, account.epoch, account.revision, Guid.NewGuid().ToString("N"));
        Assert.Contains("\"fullReset\":true", json);
    }
}
