using System.Linq;
using Beyond.Plugin.World;
using UnityEngine;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Trial floors, started from the F8 menu of the host world as a user would.</summary>
[Collection("host")]
public class TrialFloorTests
{
    private readonly HostFixture _host;
    public TrialFloorTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));

    // Floor 0's shop sells the Empowered Tablet, whose runes are checked against the inspected
    // build of the required mod by digest; the stand-in is not that build, so the floor's
    // preparation stops on purpose before any payment, and the menu says why.
    [Fact]
    public void FloorZeroFromTheMenuStopsBeforePaymentOnTheTabletDigest()
    {
        string shown = Do("wait 5", "key F8", "click Trial [0]", "click Open portal", "wait 3", "ui");
        Do("key F8");
        Assert.Contains("Floor preparation failed before payment: The installed PoV rune implementation differs from the inspected build.", shown);
        Assert.DoesNotContain("THE GATE IS OPEN", shown);
    }

    // The trader opens once the Trial is cleared and Eikthyr is defeated: the menu's travel pays and
    // takes the player to the refuge, the trader's shop sells from the bank, and the refuge's return
    // portal brings the player back to where the trip began; its bank panel moves coins both ways.
    [Fact]
    public void TraderTripFromTheMenuBuysFromTheBankAndReturns()
    {
        Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
        _host.TravelToTrader();
        Vector3 inside = Player.m_localPlayer.transform.position;
        string shop = Do("use Beyond Ruby pavilion trader", "wait 2", "ui", "click Runic Punch", "click Buy", "wait 3", "ui",
            "click Withdraw 500", "wait 3", "ui", "click Deposit 500", "wait 3", "ui");
        Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");
        Assert.True(Vector3.Distance(inside, SharedTraderHubSpace.Center) < 30f, "in the refuge: " + inside);
        Assert.Contains("Runic Punch", shop);
        Assert.Contains("Bought 1 Runic Punch.", shop);
        Assert.Contains("Withdrew 500 coins.", shop);
        Assert.Contains("Deposited 500 coins.", shop);
        Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, Vector3.zero) < 40f, "back outside: " + Player.m_localPlayer.transform.position);
    }
}
