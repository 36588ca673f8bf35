using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Plugin;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>The Last Ember's first chapter behind the quest Cave Troll's digest check of the required mod.</summary>
[Collection("host")]
public class LastEmberTests
{
    private readonly HostFixture _host;
    public LastEmberTests(HostFixture host) => _host = host;

    private string Do(params string[] lines) => string.Join("\n", lines.SelectMany(_host.Type));

    // Chapter 1 opens from the console, its entrance takes the player into the quest, and the entrance portal
    // brings the player back.
    [Fact]
    public void ChapterOneBehindTheCaveTrollDigestOpensAndTakesThePlayerIn() => BehindTheCaveTrollDigest(() =>
    {
        Assert.Contains("Close the console to prepare the selected quest", Do("wait 5", "the_last_ember_1"));
        Assert.Contains("Quest request-to-entrance", Do("wait 25"));
        Assert.True(BeyondPlugin.Instance.RiftWalk.HasMarker);
        Assert.Contains("Quest 1 · The Last Shift", Do("ui"));
        // The leaving notice is the walk status until the emptied quest's own status follows it a few frames later.
        string left = Do("use Beyond quest portal", "beyond_rift_walk_status");
        Assert.True(left.Contains("Leaving the mine without completing this mission") || left.Contains("The last player left"), left);
        Do("wait 5");
        Assert.False(BeyondPlugin.Instance.RiftWalk.HasMarker);
    });

    // Chapter 3's Balrog: at the bridge start the party's health is committed, two mirror phases of the player's images
    // (each armed with its sword) break its shield, and its death breaks the forge seal.
    [Fact]
    public void ChapterThreeBalrogFallsAfterItsTwoMirrorPhases() => BehindTheCaveTrollDigest(() =>
    {
        Assert.Contains("Quest Balrog allocated", Do("wait 5", "the_last_ember_3", "wait 60"));
        // The Balrog and the player's images strike, so from the bridge start the player keeps clearing them until it falls.
        string fight = Do("goto -2048 -2028 14002");
        for (int i = 0; i < 25 && !fight.Contains("Quest Balrog actual native death"); i++) fight += Do("killenemies", "wait 2");
        Assert.Contains("Quest Balrog party health committed", fight);
        Assert.Contains("mirror phase 2", fight);
        Assert.Contains("Quest Balrog actual native death", fight);
        Assert.Contains("The Balrog has fallen. The forge seal is broken.", Do("ui"));
        Do("use Beyond quest portal", "wait 8");
    });

    // Only these tests give the quest health the state its Cave Troll check leaves when it passes (the mod's
    // health plan, its fields and writer found, the checked assembly recorded), and restore it after the play.
    private void BehindTheCaveTrollDigest(Action play)
    {
        Type health = typeof(BeyondPlugin).Assembly.GetType("Beyond.Plugin.Integration.PovSpawnHealth", true)!;
        Dictionary<FieldInfo, object> saved = health.GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .ToDictionary(field => field, field => field.GetValue(null));
        void Set(string name, object value) => health.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);
        Type plan = typeof(PassiveTree.EnemyDifficulty).GetNestedType("HealthPlan", BindingFlags.Public | BindingFlags.NonPublic)!;
        try
        {
            health.GetMethod("Validate", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
            Set("_healthPlan", plan);
            Set("_planMaximum", plan.GetField("Maximum")!);
            Set("_planCurrent", plan.GetField("Current")!);
            Set("_writeHealth", typeof(PassiveTree.EnemyDifficulty).GetMethod("WriteHealth", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
            Set("_caveTrollAssembly", typeof(PassiveTree.EnemyDifficulty).Assembly);
            play();
        }
        finally { foreach (KeyValuePair<FieldInfo, object> field in saved) field.Key.SetValue(null, field.Value); }
    }
}
