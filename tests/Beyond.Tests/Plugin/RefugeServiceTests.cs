using System.Linq;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The refuge's own services, used as a user would once the trader trip has brought the player there.</summary>
[Collection("host")]
public class RefugeServiceTests
{
    private readonly HostFixture _host;
    public RefugeServiceTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));

    // The scene makes the refuge's runic anvil when the player arrives beside it; using it opens
    // the player's private anvil stash, and the refuge's portal then leads back.
    [Fact]
    public void RunicAnvilInTheRefugeOpensThePrivateAnvil()
    {
        Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
        Do("click Travel to trader · 100 coins", "wait 15");
        string anvil = Do("use PT_RunicAnvil", "wait 2", "ui");
        Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");
        Assert.Contains("[InventoryGui]\n  Private Beyond Anvil", anvil);
    }
}
