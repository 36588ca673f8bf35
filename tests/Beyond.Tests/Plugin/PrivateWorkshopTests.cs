using System.Linq;
using System.Text.RegularExpressions;
using Beyond.Api;
using UnityEngine;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The private workshop at the refuge's runic anvil: its anvil and its rune chest, bought into from the bank.</summary>
[Collection("host")]
public class PrivateWorkshopTests
{
    private readonly HostFixture _host;
    public PrivateWorkshopTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));
    private static int Bank() => BeyondApi.TryGetBankBalance(out int bank) ? bank : -1;
    private static long Shown(string ui, string pattern) => long.Parse(Regex.Matches(ui, pattern).Last().Groups[1].Value);

    // As the refuge's services are reached: the trip from the menu, then the anvil opens the workshop.
    private string Open()
    {
        Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
        _host.TravelToTrader();
        return Do("use PT_RunicAnvil", "wait 2", "ui");
    }

    private void Leave() => Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");

    // Buy Materials on an empty material: a packet too many is refused, one packet takes its price from the
    // bank into the private stash, and the stash's stack is withdrawn; Escape gives the container panel back.
    [Fact]
    public void AnvilMaterialPurchaseTakesTheBankIntoThePrivateStash()
    {
        string opened = Open();
        int bank = Bank();
        string refused = Do("click Buy Materials", "click PT_AzuriteDust", "click 100", "ui", "click Buy & Stock");
        string bought = Do("click 1", "click Buy & Stock", "wait 3", "ui");
        int paid = bank - Bank();
        string withdrawn = Do("click PT_AzuriteDust", "ui");
        Leave();
        Assert.Contains("  Private Beyond Anvil\n  Private storage", opened);
        Assert.Contains("Not enough bank and carried coins.", refused);
        Assert.Contains("The button cannot be pressed now: Buy & Stock", refused);
        Assert.Contains("Bought 100 materials into your Private Beyond Anvil.", bought);
        Assert.Equal(200, paid);
        Assert.Equal(Shown(opened, @"\n  Azurite Dust (\d+)") + 100, Shown(bought, @"\n  Azurite Dust (\d+)"));
        Assert.Equal(Shown(bought, @"\n  Azurite Dust (\d+)") - 100, Shown(withdrawn, @"\n  Azurite Dust (\d+)"));
        Assert.True(Player.m_localPlayer.GetInventory().CountItems("Azurite Dust") >= 100);
        Assert.True(InventoryGui.instance.m_containerGrid.gameObject.activeSelf);
    }

    // The rune lane: Buy Runes on a rune buys its packet from the bank into the Personal Runic Chest.
    [Fact]
    public void RuneChestPurchaseBuysARuneIntoTheChest()
    {
        string opened = Open();
        int bank = Bank();
        string bought = Do("click Buy Runes", "click PT_RuneOfInsight", "click Buy & Stock", "wait 3", "ui");
        int paid = bank - Bank();
        Leave();
        Assert.Contains("[InventoryGui]\n  Personal Runic Chest", opened);
        Assert.Contains("Bought 10 runes into your Personal Runic Chest.", bought);
        Assert.Equal(200, paid);
        Assert.Equal(Shown(opened, @"Rune Of Insight\n  (\d+)") + 10, Shown(bought, @"Rune Of Insight\n  (\d+)"));
    }
}
