using System.Linq;
using Beyond.Api;
using Beyond.Plugin;
using Beyond.Plugin.World;
using UnityEngine;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Early Rift opened from the menu, entered and left, walked to its first boss, and a death inside it; the quest portal as far as the stand-ins let it go.</summary>
[Collection("host")]
public class RiftAndQuestTests
{
    private readonly HostFixture _host;
    public RiftAndQuestTests(HostFixture host) => _host = host;

    private string Type(string line) => string.Join("\n", _host.Type(line));

    // The character has not defeated Yagluth: the host turns boss locks off, as the menu tells (the caller turns them back on).
    private void EnterEarlyRift()
    {
        BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression.Value = false;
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
    }

    [Fact]
    public void EarlyRiftOpensFromTheMenuIsEnteredAndLeft()
    {
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        try
        {
            EnterEarlyRift();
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
    public void EarlyRiftWalksPastItsSupplyChestToItsFirstBossPayout()
    {
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        try
        {
            EnterEarlyRift();
            Assert.True(BeyondApi.TryGetBankBalance(out int paid));
            // The rooms lie on a 72 m grid: the player clears each and moves on to the next one's centre, through room 5's branch to the supplies.
            void Clear(int x, int z) { Type($"goto {x} {z} 14002"); Type("wait 3"); Type("killall"); }
            Type("killall"); // the entry room's creatures
            Clear(-2624, -2480); Clear(-2624, -2552); Clear(-2624, -2624); Clear(-2552, -2624); Clear(-2552, -2696);
            Type("goto -2552 -2768 14002");
            Inventory supplies = UnityEngine.Object.FindObjectsOfType<RiftSupplyChest>().Single().GetComponent<Container>().GetInventory();
            Assert.NotEqual(0, supplies.NrOfItems());
            Type("use Beyond_RiftSupplyChest");
            Type("click Take all");
            Assert.Equal(0, supplies.NrOfItems());
            Type("key Escape");
            Clear(-2480, -2624); Clear(-2408, -2624); Clear(-2336, -2624); Clear(-2336, -2552);
            // Entering room 10 chooses its boss; the player steps back to room 9 so as not to stand on the boss's pad.
            Type("goto -2264 -2552 14002");
            Type("wait 3");
            Type("goto -2336 -2552 14002");
            Type("wait 3");
            Type("killall");
            string screen = "";
            for (int i = 0; i < 5 && !screen.Contains("Floor complete!"); i++) screen = Type("wait 2") + Type("ui");
            Assert.Contains("Floor complete! 1000 coins banked.", screen);
            Assert.True(BeyondApi.TryGetBankBalance(out int bank) && bank == paid + 1000, "bank " + bank + ", after the fee " + paid);
        }
        finally
        {
            if (BeyondPlugin.Instance.RiftWalk.HasMarker) Type("beyond_rift_exit");
            locks.Value = true;
        }
    }

    [Fact]
    public void DeathInTheEarlyRiftLeavesTheGraveAndRespawnsAtItsReturnPoint()
    {
        var locks = BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        Vector3 entry = Player.m_localPlayer.transform.position;
        try
        {
            EnterEarlyRift();
            // A creature met in the Rift strikes until the player dies; the game's killall then clears it by the body.
            Player dead = Player.m_localPlayer;
            Type("spawn Greydwarf");
            for (int i = 0; i < 12 && !dead.IsDead(); i++) Type("wait 5");
            Assert.True(dead.IsDead(), "the player lives with " + dead.GetHealth() + " health");
            Type("killall");
            Type("wait 20");
            Player player = Player.m_localPlayer;
            Assert.True(player != dead && !player.IsDead(), "no living player respawned");
            Assert.True(Vector3.Distance(player.transform.position, entry) < 10f, "respawned at " + player.transform.position + ", entry " + entry);
            TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single();
            Assert.True(Vector3.Distance(grave.transform.position, entry) < 10f, "grave at " + grave.transform.position);
            Assert.True(grave.GetComponent<Container>().GetInventory().NrOfItems() > 0);
            Assert.Contains("Rift instances 0/4", Type("beyond_rift_walk_status"));
            Type("use Player_tombstone"); // the player takes the inventory back
            Assert.Equal(0, grave.GetComponent<Container>().GetInventory().NrOfItems());
            ZNetScene.instance.Destroy(grave.gameObject);
        }
        finally
        {
            if (BeyondPlugin.Instance.RiftWalk.HasMarker) Type("beyond_rift_exit");
            locks.Value = true;
        }
    }

    [Fact]
    public void ShrineOfferChangedUnderItsIdIsBuiltAgain()
    {
        var player = Player.m_localPlayer;
        var collider = new GameObject("Test shrine host collider");
        var shrines = new RiftShrinePresentation(new BepInEx.Logging.ManualLogSource("test")) { InteractOffer = _ => { }, ResolveHostCollider = _ => collider };
        SystemInfo.SetHeadless(false); // the shrine art is built only with a graphics device
        try
        {
            foreach (int kind in new[] { 0, 1 })
            {
                shrines.SyncOffers(new[] { new Beyond.Plugin.Runtime.RiftShrineOfferState { id = "shrine", room = 1, descriptor = "room", kind = kind, position = player.transform.position } });
                for (int i = 0; i < 20; i++) { Time.frameCount++; shrines.Tick(player.transform.position, true); }
                Assert.True(shrines.CanInteract("shrine"), "kind " + kind);
            }
        }
        finally { SystemInfo.SetHeadless(true); shrines.Dispose(); Object.Destroy(collider); }
    }

    [Fact]
    public void QuestPortalStopsAtTheRequiredModsBinaryCheck()
    {
        Assert.Contains("Close the console to prepare the selected quest", Type("the_last_ember_1"));
        Type("wait 3");
        Assert.Contains("Quest Cave Troll health differs from its inspected native writer", Type("beyond_rift_walk_status"));
    }
}
