using System.Linq;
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
}
