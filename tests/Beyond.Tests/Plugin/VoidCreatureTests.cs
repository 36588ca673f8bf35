using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>Beyond's void creatures in the shared host world.</summary>
[Collection("host")]
public class VoidCreatureTests
{
    private readonly HostFixture _host;
    public VoidCreatureTests(HostFixture host) => _host = host;

    // A Riftstalker spawned next to the player claws it, each blow for the Core's claw damage.
    [Fact]
    public void ARiftstalkerNextToThePlayerLandsItsClaw()
    {
        Player player = Player.m_localPlayer;
        float max = player.GetMaxHealth(), health = player.GetHealth();
        player.SetMaxHealth(100000f); // one claw (190) would kill the 100-health character
        player.SetHealth(100000f);
        try
        {
            _host.Type("spawn Beyond_Riftstalker");
            _host.Type("wait 5");
            float taken = 100000f - player.GetHealth();
            Assert.True(taken > 0f && taken % VoidCreatureRules.Damage(VoidAttack.Claw) == 0f, "taken " + taken);
        }
        finally
        {
            _host.Type("killall");
            player.SetMaxHealth(max);
            player.SetHealth(health);
        }
    }
}
