using System.Linq;
using Beyond.Plugin;
using Beyond.Plugin.World;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Early Rift opened from the menu, entered and left; the quest portal as far as the stand-ins let it go.</summary>
[Collection("host")]
public class RiftAndQuestTests
{
    private readonly HostFixture _host;
    public RiftAndQuestTests(HostFixture host) => _host = host;

    private string Type(string line) => string.Join("\n", _host.Type(line));

    [Fact]
    public void EarlyRiftOpensFromTheMenuIsEnteredAndLeft()
    {
        // The character has not defeated Yagluth: the host turns boss locks off, as the menu tells.
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        locks.Value = false;
        try
        {
            // The Rift's room kit is built in the background from the game's dungeon pieces, a little each frame.
            for (int i = 0; i < 400 && !(RiftRoomSessionCache.WarmReady && RiftCreatures.Ready); i++) _host.Host.Tick(50);
            Assert.True(RiftRoomSessionCache.WarmReady && RiftCreatures.Ready, RiftRoomSessionCache.WarmStatus + "; " + RiftCreatures.Status);
            Type("beyond_bank_add 1000"); // the entry cost, paid on opening
            Type("key F8");
            Type("click Early · T0");
            Assert.Contains("Astral Rift walk requested", Type("click Open Astral Rift"));
            Type("wait 5");
            Assert.Contains("Rift slot1 ready. Its entrance is open", Type("beyond_rift_walk_status"));
            Assert.Contains("Joining the Astral Rift", Type("beyond_rift_enter"));
            Type("wait 10");
            var screen = _host.Type("ui");
            Assert.True(screen.Any(l => l.StartsWith("  ASTRAL RIFT ·") && l.EndsWith("ROOM 1")), string.Join("\n", screen));
            Assert.Contains("Returning to this character's saved outdoor entry position", Type("beyond_rift_exit"));
            Type("wait 5");
            Assert.Contains("Rift instances 0/4", Type("beyond_rift_walk_status"));
        }
        finally
        {
            if (BeyondPlugin.Instance.RiftWalk.HasMarker) Type("beyond_rift_exit");
            locks.Value = true;
        }
    }

    [Fact]
    public void QuestPortalStopsAtTheRequiredModsBinaryCheck()
    {
        Assert.Contains("Close the console to prepare the selected quest", Type("the_last_ember_1"));
        Type("wait 3");
        Assert.Contains("Quest Cave Troll health differs from its inspected native writer", Type("beyond_rift_walk_status"));
    }
}
