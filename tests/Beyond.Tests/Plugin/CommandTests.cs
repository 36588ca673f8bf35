/*
 * Types each console command into the shared host world's console and checks the start or body of
 * its reply, with the returned lines joined into one string. Most tests also send a bad or missing
 * argument to see the usage or refusal reply. The mirror reflection test instead runs in a fresh
 * copied-save game started in a temporary folder, and the Conclave test counts real spawned units
 * after waiting.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Beyond.Tests.Plugin;

/// <summary>Each console command the plug-in registers, typed into the game's console of the host world.</summary>
[Collection("host")]
public class CommandTests
{
    private readonly HostFixture _host;
    public CommandTests(HostFixture host) => _host = host;

    private string Type(string line) => string.Join("\n", _host.Type(line));

    [Fact]
    public void BankAddCreditsTheCharactersBank()
    {
        // The reply prints the new balance with thousands separators, such as 1,500; the captured
        // digits, stripped of commas to 1500, must match the balance field that beyond_rewards
        // reports.
        var added = Regex.Match(Type("beyond_bank_add 500"), @"Added 500 coins\. Beyond bank: ([\d,]+)\.");
        Assert.True(added.Success);
        Assert.Contains("balance=" + added.Groups[1].Value.Replace(",", "") + ";", Type("beyond_rewards"));
        // A negative amount gets the usage reply, which starts with the host's devcommands prefix.
        Assert.StartsWith("Local host, devcommands: beyond_bank_add", Type("beyond_bank_add -5"));
    }

    [Fact]
    public void AtlasPointsAreAddedWithinTheirRange()
    {
        Assert.Contains("Added 5 developer Atlas points.", Type("beyond_atlas_points 5"));
        // 500 lies outside the accepted range of 1 to 100, so the usage reply comes back instead
        // of the credit message.
        Assert.StartsWith("Local host, devcommands: beyond_atlas_points <1-100>", Type("beyond_atlas_points 500"));
        Assert.StartsWith("Opening Beyond.", Type("beyond_atlas"));
    }

    [Fact]
    public void PerformanceCaptureStartsReportsAndStops()
    {
        Assert.Contains("Beyond performance capture started", Type("beyond_perf start"));
        Assert.Contains("Beyond performance running", Type("beyond_perf status"));
        Assert.Contains("Beyond performance stopped by owner", Type("beyond_perf stop"));
        Assert.StartsWith("Beyond performance stopped;", Type("beyond_perf status"));
    }

    [Fact]
    public void UnlockAllSavesFloorCompletion() =>
        Assert.StartsWith("Saved Beyond completion through Floor20", Type("beyond_unlockall"));

    [Fact]
    public void RiftInspectionPreparesAndIsReleased()
    {
        Assert.StartsWith("Preparing native random layout.", Type("beyond_rift_prepare 42 3"));
        string status = Type("beyond_rift_status");
        // The layout is built over time, so the status may still show planning or may already list
        // rooms; if the check fails, its message is the status text itself.
        Assert.True(status.Contains("Planning native room assembly") || status.Contains("; rooms "), status);
        Assert.StartsWith("Unoccupied Rift inspection scene released.", Type("beyond_rift_cancel"));
        Assert.StartsWith("beyond_rift_prepare <seed> [tier1-10]", Type("beyond_rift_prepare"));
    }

    [Fact]
    public void RiftWalkWithoutAnOpenRiftRefuses()
    {
        // Only the first returned line is checked, since the command may bring log lines after its
        // reply; with no Rift open, instances read 0 of 4.
        Assert.EndsWith("| Rift instances 0/4", _host.Type("beyond_rift_walk_status")[0]); // the reply, before any log line it brought
        Assert.StartsWith("No Astral Rift visit is active.", Type("beyond_rift_exit"));
        Assert.StartsWith("No open Rift entrance is within", Type("beyond_rift_enter"));
    }

    [Fact]
    public void ConclaveArmySpawnsAndIsCleared()
    {
        static int Units() => UnityEngine.Object.FindObjectsOfType<Beyond.Plugin.World.ConclaveAgent>().Length;
        Assert.StartsWith("Queued Conclave army: 38 adults", Type("beyond_conclave army 54"));
        Type("wait 5");
        Assert.True(Units() > 5, "units: " + Units());
        Type("beyond_conclave clear");
        Type("wait 1");
        Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth()); // the first Zealots have struck the player
        Assert.Equal(0, Units());
    }

    [Fact]
    public void MirrorEncounterReportsAndGuardsItsStart()
    {
        Assert.StartsWith("No mirror encounter.", Type("beyond_mirror status"));
        Assert.StartsWith("Use the dedicated copied-save development profile", Type("beyond_mirror start"));
    }

    // On copied saves the reflection, 2 m in front of the player, falls to the player's sword, swung on the attack button (the left mouse button).
    [Fact]
    public void MirrorReflectionFallsToThePlayersSword()
    {
        string folder = Directory.CreateTempSubdirectory("beyond-mirror-").FullName;
        // Fourteen pairs of a left-button press and a half-second wait, flattened into 28 console
        // lines, give about seven seconds of swings.
        string[] swings = Enumerable.Repeat(new[] { "key Mouse0", "wait 0.5" }, 14).SelectMany(l => l).ToArray();
        string shown = RestartTests.Start(folder, false, [ "beyond_mirror start", "wait 3", .. swings, "beyond_mirror status" ]);
        // The folder is deleted before the assert, so a failing assert does not leave it behind.
        Directory.Delete(folder, true);
        Assert.Contains("> beyond_mirror status\nAll reflections defeated.", shown);
    }

    [Fact]
    public void MarketplaceCaptureNeedsTheTestEnvironment() =>
        Assert.StartsWith("Catalogue capture requires the dedicated copied-save test environment.", Type("beyond_market capture"));

    [Fact]
    public void TabletSpawnStopsOnAnUnauditedRuneBuild() =>
        Assert.Contains("No tablet was dropped.", Type("beyond_rift_tablet"));

    [Fact]
    public void QuestSceneryPreviewOpens() =>
        Assert.StartsWith("Close the console to view The Last Ember quest scenery.", Type("beyond_quests"));

    [Fact]
    public void RewardDiagnosticsDescribeTheHostQueue() =>
        Assert.Contains("Host reward queue: character=1001; ready=True", Type("beyond_rewards"));
}
