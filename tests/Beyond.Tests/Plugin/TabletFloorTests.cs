using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>Floor 0, and the opening of floors 2 to 20, behind the Empowered Tablet's digest check of the required mod.</summary>
[Collection("host")]
public class TabletFloorTests
{
    private readonly HostFixture _host;
    public TabletFloorTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));
    private int Balance() => int.Parse(Regex.Match(Do("beyond_rewards"), @"Local account: .*?balance=(\d+)").Groups[1].Value);

    // Only these tests give the Tablet runes the state their contract check leaves when it passes (the checked
    // members found, the contract marked passed), run the job, and put the state back for the other tests.
    private static void BehindTheTabletCheck(Action job)
    {
        Assembly plugin = typeof(Beyond.Plugin.BeyondPlugin).Assembly;
        Type runes = plugin.GetType("Beyond.Plugin.Integration.EmpoweredTabletRunes", true)!;
        Dictionary<FieldInfo, object> saved = new[] { runes, plugin.GetType("Beyond.Plugin.Integration.EmpoweredTabletItem", true)! }
            .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.NonPublic)).Where(field => !field.IsInitOnly && !field.IsLiteral)
            .ToDictionary(field => field, field => field.GetValue(null));
        void Set(string name, object value) => runes.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);
        try
        {
            Set("_raise", AccessTools.DeclaredMethod(typeof(RuneActions), "Raise"));
            Set("_rollCount", AccessTools.DeclaredMethod(typeof(LootRoller), "RollCount"));
            Set("_pickCorruption", AccessTools.DeclaredMethod(typeof(ItemCorruption), "Pick"));
            Set("_vaultCraft", AccessTools.DeclaredMethod(typeof(RuneChest), "Craft"));
            Set("_contract", true);
            job();
        }
        finally { foreach (KeyValuePair<FieldInfo, object> field in saved) field.Key.SetValue(null, field.Value); }
    }

    // Behind the Tablet's check, Floor 0 runs from the menu to its reward.
    [Fact]
    public void FloorZeroBehindTheTabletDigestRunsFromTheMenuToItsReward() => BehindTheTabletCheck(() =>
    {
        int before = Balance();
        // The Trial's creatures strike, so the player clears them while the survival timer runs.
        string shown = Do("wait 5", "key F8", "click Trial [0]", "click Open portal", "wait 5", "use mellarel.beyond.portal interaction", "wait 10", "ui")
            + Do(Enumerable.Repeat(new[] { "killall", "wait 2" }, 63).SelectMany(step => step).ToArray()) + Do("killall", "wait 10", "ui");
        Assert.Contains("THE GATE IS OPEN", shown);
        Assert.Contains("Floor complete! 200 coins banked.", shown);
        Assert.Equal(before + 200, Balance());
        // The trader portal leads to the shared refuge, whose portal brings the player back outside.
        Do("use mellarel.beyond.portal interaction", "wait 15", "use mellarel.beyond.portal interaction", "wait 10");
    });

    // Behind the same set-aside, with boss locks off as the host may set them, floors 2 to 20 are opened from the menu in
    // turn: each prepares, takes its entry fee from the bank and stands its gate portal; nobody enters, and once its
    // admission closes the menu opens the next.
    [Fact]
    public void FloorsTwoToTwentyBehindTheTabletDigestPrepareAndTakeTheirEntryFromTheMenu() => BehindTheTabletCheck(() =>
    {
        var locks = Beyond.Plugin.BeyondPlugin.Instance.Settings.LockFloorsBehindBossProgression;
        bool locked = locks.Value;
        try
        {
            locks.Value = false;
            Do("wait 10", "beyond_unlockall", "beyond_bank_add 11000", "key F8");
            var opened = new List<string>();
            for (int floor = 2; floor <= 20; floor++)
            {
                int before = Balance();
                string shown = Do("click " + FloorCatalog.Name(floor) + " [" + floor + "]");
                for (int i = 0; i < 30 && (shown = Do("click Open portal")).Contains("cannot be pressed now"); i++) Do("wait 1");
                for (int i = 0; i < 60 && Balance() == before && !shown.Contains("Message: Floor preparation failed"); i++) shown += Do("wait 1");
                shown += Do("key F8", "ui");
                opened.Add(floor + ": paid " + (before - Balance()) + (shown.Contains("A portal is open.") ? ", portal" : "") + Regex.Match(shown, @"Message: Floor preparation failed.*").Value);
            }
            Do("wait 15", "key F8"); // the last admission closes, and the menu with it
            Assert.Equal(Enumerable.Range(2, 19).Select(floor => floor + ": paid " + EntryPriceRules.DefaultFloorRate * floor + ", portal"), opened);
        }
        finally { locks.Value = locked; }
    });
}
