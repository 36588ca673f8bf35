using Beyond.Plugin;
using Beyond.Plugin.World;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>An Atlas point spent by clicking a node, the map key, and a line in global chat.</summary>
[Collection("host")]
public class AtlasMapChatTests
{
    private readonly HostFixture _host;
    public AtlasMapChatTests(HostFixture host)
    {
        _host = host;
        // The Atlas left open by an earlier test would hold the Rift's preparation and the chat's input, as it would a user's.
        if (PassiveTree.UI.TreeWindow.IsOpen) Type("click Close");
    }

    private string Type(string line) => string.Join("\n", _host.Type(line));

    [Fact]
    public void AtlasNodeNextToTheCentreIsAllocatedByClickingIt()
    {
        Type("beyond_atlas_points 3");
        Type("beyond_atlas");
        Type("wait 2");
        try
        {
            Type("click bounty.12"); // twelve nodes from the centre: its path costs more points than earned
            Assert.Contains("Insufficient earned Atlas points.", Type("ui"));
            Type("click bounty.01");
            Type("click Apply points");
            Assert.Contains("  Kill bounty\n  +2%", Type("ui")); // the node's effect
        }
        finally { Type("click Close"); }
    }

    [Fact]
    public void MapKeySwitchesTheRiftMapToItsOverviewAndBack()
    {
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        locks.Value = false;
        try
        {
            // The Rift's room kit, built in the background (ready at once when the Early Rift test ran first).
            for (int i = 0; i < 400 && !(RiftRoomSessionCache.WarmReady && RiftCreatures.Ready); i++) _host.Host.Tick(50);
            Type("beyond_bank_add 1000");
            Type("key F8");
            Type("click Early · T0");
            Type("click Open Astral Rift");
            Type("wait 5");
            Type("beyond_rift_enter");
            Type("wait 10");
            Assert.Contains("[Map: overview · Map zoom controls]", Type("ui"));
            Type("key M");
            Assert.Contains("[Map / Esc: close · North up · Map zoom controls]", Type("ui"));
            Type("key M");
            Assert.Contains("[Map: overview · Map zoom controls]", Type("ui"));
        }
        finally
        {
            if (BeyondPlugin.Instance.RiftWalk.HasMarker) Type("beyond_rift_exit");
            Type("wait 5");
            locks.Value = true;
        }
    }

    [Fact]
    public void GlobalChatLineComesBackThroughTheRoom()
    {
        Type("key F8");
        Type("click Settings");
        Type("click Beyond chat: Inside Beyond"); // chat outside Beyond too
        Type("click Back");
        Type("click Close");
        try
        {
            Type("wait 12"); // the first search finds no room, the second opens one
            Type("key F7");
            Assert.Contains("The button cannot be pressed now: Send", Type("click Send")); // an empty line
            Type("type hello");
            Type("click Send");
            string screen = Type("ui");
            Type("key F7");
            Assert.Contains("Beyond | English | 1 online", screen);
            Assert.Contains(" #0001\n  hello\n", screen); // the local user's line, tagged with its steam id
        }
        finally { BeyondPlugin.Instance.GlobalChat.ToggleAvailability(); }
    }
}
