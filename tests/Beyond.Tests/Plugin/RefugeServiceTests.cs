using System.Linq;
using Beyond.Api;
using Beyond.Plugin.World;
using UnityEngine;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The refuge's own services, used as a user would once the trader trip has brought the player there.</summary>
[Collection("host")]
public class RefugeServiceTests
{
    private readonly HostFixture _host;
    public RefugeServiceTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));
    private static int Bank() => BeyondApi.TryGetBankBalance(out int bank) ? bank : -1;
    private static int Coins() => Player.m_localPlayer.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    // The scene makes the refuge's services when the player arrives beside them: Ragn's shop lists
    // his gambling kinds with their prices and sells one for coins withdrawn at the pavilion trader,
    // and the runic anvil opens the player's private anvil stash; the refuge's portal then leads back.
    [Fact]
    public void RefugeServicesShowRagnsShopAndThePrivateAnvil()
    {
        Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
        _host.TravelToTrader();
        Do("use Beyond Ruby pavilion trader", "click Withdraw 500", "key Escape");
        int carried = Coins();
        string shop = Do("use PoV_Ragn", "ui", "click Weapons", "wait 3", "ui", "click Close");
        string anvil = Do("use PT_RunicAnvil", "wait 2", "ui");
        Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");
        Assert.Contains("[HallMapShop]\n  Ragn\n  Choose a kind.", shop);
        Assert.Contains("  Weapons\n  160 coins\n  Armour\n  210 coins", shop);
        Assert.Contains("Your purchase has been saved.", shop);
        Assert.Equal(160, carried - Coins());
        Assert.Contains("  Private Beyond Anvil\n  Private storage", anvil);
    }

    // The pavilion trader's store sells the required mod's supplies on its Crafting tab: the glyph page's glyph
    // is paid from the bank and comes into the inventory, and with the Elder defeated so does a themed Enchant Scroll.
    [Fact]
    public void StoreGlyphIsPaidFromTheBankIntoTheInventory()
    {
        Do("wait 5", "beyond_unlockall", "spawn Eikthyr", "killall", "spawn gd_king", "killall", "beyond_bank_add 2000", "wait 5", "key F8");
        Do("click Travel to trader · 200 coins", "wait 15");
        int bank = Bank(), carried = Player.m_localPlayer.GetInventory().CountItems("Glyph Three Knots");
        string page = Do("use Beyond Ruby pavilion trader", "click Crafting", "click >", "click >", "ui");
        string bought = Do("click Glyph Three Knots", "click Buy", "wait 4", "ui");
        int paid = bank - Bank(), gained = Player.m_localPlayer.GetInventory().CountItems("Glyph Three Knots") - carried;
        string scroll = Do("click >", "click >", "click >", "click >", "click >", "click Enchant Scroll", "click Buy", "wait 4", "ui");
        int spent = bank - Bank();
        var scrolls = Player.m_localPlayer.GetInventory().GetAllItems().Where(item => item.m_customData.ContainsKey("pt.scroll")).ToList();
        Do("key Escape", "use mellarel.beyond.portal interaction", "wait 10");
        Assert.Contains("  Glyph Three Knots\n  500", page);
        Assert.Contains("Bought 1 Glyph Three Knots.", bought);
        Assert.Equal(500, paid);
        Assert.Equal(1, gained);
        Assert.Contains("Bought 1 Enchant Scroll.", scroll);
        Assert.Equal(1500, spent);
        Assert.StartsWith("theme:", Assert.Single(scrolls).m_customData["pt.scroll"]);
    }

    // Reloading the world gives the game a new environment manager; the refuge's atmosphere then builds
    // its basin setups into the new one as it did into the first.
    [Fact]
    public void RefugeAtmosphereBuildsIntoANewEnvironmentManager()
    {
        Transform player = Player.m_localPlayer.transform;
        Vector3 was = player.position;
        EnvMan previous = EnvMan.instance;
        var atmosphere = new BeyondAtmosphere(new TrialWorld());
        var managers = new GameObject("EnvMan");
        try
        {
            player.position = SharedTraderHubSpace.Center;
            for (int load = 0; load < 2; load++)
            {
                EnvMan manager = new GameObject("EnvMan " + load).AddComponent<EnvMan>();
                manager.transform.SetParent(managers.transform);
                manager.m_environments.Add(new EnvSetup { m_name = "Misty" });
                EnvMan.instance = manager;
                atmosphere.LateUpdate();
                Assert.Contains(manager.m_environments, e => e.m_name == "mellarel.beyond.basin.1.paint6");
            }
        }
        finally
        {
            atmosphere.Dispose();
            EnvMan.instance = previous;
            Object.Destroy(managers);
            player.position = was;
        }
    }
}
