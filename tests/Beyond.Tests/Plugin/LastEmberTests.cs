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

    // Only this test gives the quest health the state its Cave Troll check leaves when it passes (the mod's
    // health plan, its fields and writer found, the checked assembly recorded); then chapter 1 opens from the
    // console, its entrance takes the player into the quest, and the entrance portal brings the player back.
    [Fact]
    public void ChapterOneBehindTheCaveTrollDigestOpensAndTakesThePlayerIn()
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
            Assert.Contains("Close the console to prepare the selected quest", Do("wait 5", "the_last_ember_1"));
            Assert.Contains("Quest request-to-entrance", Do("wait 25"));
            Assert.True(BeyondPlugin.Instance.RiftWalk.HasMarker);
            Assert.Contains("Quest 1 · The Last Shift", Do("ui"));
            Assert.Contains("Leaving the mine without completing this mission", Do("use Beyond quest portal", "beyond_rift_walk_status"));
            Do("wait 5");
            Assert.False(BeyondPlugin.Instance.RiftWalk.HasMarker);
        }
        finally { foreach (KeyValuePair<FieldInfo, object> field in saved) field.Key.SetValue(null, field.Value); }
    }
}
