using Xunit;

namespace Beyond.Tests.Plugin;

[Collection("host")]
public class HostActionTests
{
    private readonly HostFixture _host;
    public HostActionTests(HostFixture host) => _host = host;

    [Fact]
    public void MenuKeyOpensTheBeyondMenu()
    {
        _host.Type("key F8");
        var screen = _host.Type("ui");
        _host.Type("key F8");
        Assert.Contains("[Beyond presentation]", screen);
        Assert.Contains("  Settings", screen);
    }

    // A game creature spawned beside the player runs up and strikes; the player's health is given back after.
    [Fact]
    public void SpawnedTrollStrikesThePlayer()
    {
        Player player = Player.m_localPlayer;
        float health = player.GetHealth();
        _host.Type("spawn Troll");
        _host.Type("wait 3");
        float struck = player.GetHealth();
        _host.Type("killall");
        player.SetHealth(health);
        Assert.True(struck < health, "health " + health + " -> " + struck);
    }
}
