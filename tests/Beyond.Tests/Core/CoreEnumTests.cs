/*
 * Pins how the core enums and rule helpers read when the plug-in uses them, in two groups. The
 * first class calls the Beyond.Core rules directly with fixed inputs. Several of its tests assert
 * two enum names against one result, which passes only where those names share a value. The second
 * class runs in the shared host collection: it types console commands into the running world, runs
 * wait commands, and looks up the spawned objects or interface. It then clears them and restores
 * the player before asserting, so a failed assertion leaves nothing behind for the next host test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class CoreEnumTests
{
    [Fact]
    public void NewPreparationWorkIsQueuedAndRunsItsSteps()
    {
        int ran = 0;
        // Only one action is yielded, so ran must end at 1: two Step calls are enough to run it
        // once and reach Ready, and the second Step must not run it again.
        IEnumerator<Action> Steps() { yield return () => ran++; }
        var work = new PreparationWork(Steps());
        Assert.False(work.Terminal);
        work.Step();
        work.Step();
        Assert.Equal(1, ran);
        Assert.Equal(PreparationPhase.Ready, work.Phase);
    }

    [Fact]
    public void WarlordArchonIsTheArchonDefinition() =>
        Assert.Equal("Beyond_ConclaveArchon", ConclaveRoster.For(ConclaveKind.WarlordArchon).Prefab);

    [Fact]
    public void RiftRequestAcceptsTheRulesThePluginSends()
    {
        // The reason string is passed as the assertion message, so a refused allocation shows why.
        Assert.True(AtlasAllocation.TryCreate([], 0, AtlasAffixFocus.Life, out var atlas, out var reason), reason);
        var request = new RiftRequest(1, 3, atlas, 4, 1, 1, 1, 2, 0, 0, 7, null, 2, 2);
        Assert.True(RiftPackXpRules.Applies(request.Rank, request.CombatRule));
    }

    [Fact]
    public void FinishedPreparationIsWhatTheLoadingScreenAndRealmCallPreparedAndComplete()
    {
        // With an empty step sequence, a single Step is expected to finish the work at once.
        var work = new PreparationWork(Enumerable.Empty<Action>().GetEnumerator());
        work.Step();
        Assert.Equal(PreparationPhase.Prepared, work.Phase);
        // Both names are checked against the same Phase, so Prepared and Complete must share a
        // value.
        Assert.Equal(PreparationPhase.Complete, work.Phase);
    }

    [Fact]
    public void CarrierNamesReachTheRosterAndPrefabsKeepTheKindNames()
    {
        Assert.Equal(2 + ConclaveRoster.CarrierLiving, ConclaveRoster.WingBase([ConclaveKind.RiftCarrier, ConclaveKind.RiftCarrier], 1));
        Assert.Equal("Beyond_ConclaveInterceptor", ConclaveRoster.For(ConclaveKind.Wingling).Prefab);
        Assert.Equal(["Zealot", "Adept", "Stalker", "DarkTemplar", "Phoenix", "Sentry", "HighTemplar", "Immortal", "Archon", "Colossus", "Carrier", "Interceptor"],
            ConclaveRoster.All.Select(d => d.Prefab["Beyond_Conclave".Length..]));
    }

    [Fact]
    public void FloorMapFrameWithTargetsAndGateEncodes()
    {
        var scope = new VisitMapScope(1, 3, 0, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), "0.131.29");
        // The three dots are written as Boss, Territory and Gate, and must decode in that order as
        // Live, Shared and LocalPortal. The gate's id is the largest ushort value, the top of its
        // range.
        var frame = new VisitMapFrame(scope, 1, [new(1, 0, 0, 0, VisitMapMark.Boss), new(2, 0, 0, 0, VisitMapMark.Territory), new(ushort.MaxValue, 0, 0, 0, VisitMapMark.Gate)]);
        Assert.True(VisitMapFrame.TryDecode(frame.Encode(), out var decoded));
        Assert.Equal([VisitMapMark.Live, VisitMapMark.Shared, VisitMapMark.LocalPortal], decoded.Dots.Select(d => d.Mark));
    }

    [Fact]
    public void PluginPortalNamesAreTheArtKinds()
    {
        Assert.Equal(EmpoweredPortalArt.Tint(EmpoweredPortalKind.Empowered), EmpoweredPortalArt.Tint(EmpoweredPortalKind.Ordinary));
        Assert.Equal(EmpoweredPortalArt.Fractures(EmpoweredPortalKind.Corrupted), EmpoweredPortalArt.Fractures(EmpoweredPortalKind.CorruptedEmpowered));
    }

    [Fact]
    public void DownedMemberReadsAsThePluginsDown()
    {
        var party = new RevivalParty(Guid.NewGuid().ToString("N"), [1, 2]);
        Assert.True(party.TryDown(1, 0));
        Assert.Equal(RevivalLife.Down, party.Get(1).Life);
        Assert.Equal(RevivalLife.Active, party.Get(2).Life);
    }

    [Fact]
    public void DeadInsulterIsThePluginsInsulterDied() =>
        Assert.Equal(OdinChallengeOutcome.InsulterDied, OdinChallengeRules.Resolve(OdinChallengeOutcome.None, true, true));

    [Fact]
    public void NumberedFloorRulesAcceptCheckpointProgress() =>
        Assert.Equal(FloorObjective.BossKill, new FloorRules(3, objective: FloorObjective.CheckpointProgress).Objective);

    [Fact]
    public void ClearedOdinMoveReadsAsIdle()
    {
        Assert.Equal(OdinMove.Idle, (OdinMove)0);
        Assert.Equal(OdinMove.None, (OdinMove)0);
    }

    [Fact]
    public void PluginCorruptionOutcomesShatterAndMakeUber()
    {
        // The fixed seed makes the roll and both corruption outcomes repeatable. One Random is
        // shared by all three calls, so changing their order changes the draws.
        var rng = new Random(1);
        EmpoweredRiftModifierData[] rows = [EmpoweredTabletRules.Roll("tablet.chests", 1, rng)];
        Assert.True(EmpoweredTabletCorruptionRules.Prepare(rows, 2, EmpoweredTabletCorruptionOutcome.Destroyed, rng).Destroyed);
        Assert.True(EmpoweredTabletCorruptionRules.Prepare(rows, 2, EmpoweredTabletCorruptionOutcome.Uber, rng).IsUber);
    }

    [Fact]
    public void InterceptorsAreTheLaunchRole() =>
        Assert.Equal(ConclaveRole.Launch, ConclaveRoster.For(ConclaveKind.Interceptor).Role);

    [Fact]
    public void PluginVoidRoleNamesAreTheThreeClonedKinds()
    {
        Assert.Equal(["Beyond_VoidEidolon", "Beyond_Riftstalker", "Beyond_HollowCantor"],
            new[] { VoidKind.Boss, VoidKind.Skirmisher, VoidKind.Ranged }.Select(VoidCreatureRules.Prefab));
        // GetValues lists a value once for each name, so Distinct counts values. Stalker is also a
        // member, so the four names used here come to three values.
        Assert.Equal(3, Enum.GetValues<VoidKind>().Distinct().Count());
        Assert.Equal("riftstalker", Beyond.Plugin.World.VoidRevisionArt.Subject(VoidKind.Stalker));
    }

    [Fact]
    public void AllfatherAndRavenNamesGiveOdinsModelKeysAndPrefabs()
    {
        // Distinct drops repeated values before mapping, so exactly three keys are expected, in
        // the enum's value order.
        Assert.Equal(["odin", "raven", "valkyrie"], Enum.GetValues<OdinActor>().Distinct().Select(OdinCombatRules.Actor));
        Assert.Equal("Beyond_Odin", OdinCombatRules.Prefab(OdinActor.Allfather));
        Assert.Equal("raven", OdinCombatRules.Actor(OdinActor.Sigrun));
    }

    [Fact]
    public void RosterSoundCuesAreInTheSoundBank()
    {
        Assert.True(ConclaveSound.Loop(ConclaveCue.ConclaveHover));
        foreach (var cue in new[] { ConclaveCue.ConclaveHover, ConclaveCue.FastStep, ConclaveCue.MeleeImpact, ConclaveCue.Spawn })
            Assert.NotEmpty(ConclaveSound.Render(cue, 1));
    }

    // The guidance text names its stages apart from Select; a first visit of chapter 1 must read as the foreman.
    [Fact]
    public void ChapterOneFirstVisitIsTheGuidanceTextsReachForeman() =>
        Assert.Equal(QuestMapObjectiveStage.ReachForeman, QuestMapObjectives.Select(1, 0, true, false, false));

    [Fact]
    public void SmallAtlasNodesTakeTheirBranchPassiveIcon() =>
        Assert.Equal("coins", Beyond.Plugin.Runtime.AtlasBranchIcons.IconKey(AtlasCatalogue.ById["bounty.01"]));
}

/// <summary>Enum mappings seen through the plug-in in the host world.</summary>
[Collection("host")]
public class CoreEnumHostTests(Beyond.Tests.Plugin.HostFixture host)
{
    [Fact]
    public void AtlasFocusDropdownListsEachFocusOnce()
    {
        // Opens the atlas and runs a wait so the dropdown exists before FindObjectsOfType. Single
        // fails if no dropdown, or more than one, is named AffixFocus.
        host.Type("beyond_atlas");
        host.Type("wait 1");
        var focus = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Dropdown>().Single(d => d.name == "AffixFocus");
        // The window is closed before the assertion, so even a failing list leaves the interface
        // shut for later host tests.
        host.Type("click Close");
        Assert.Equal(["Lightning", "Physical", "Fire", "Cold", "Life", "Defence"], focus.options.Select(o => o.text));
    }

    [Fact]
    public void CarrierCastingLaunchLaunchesInterceptors()
    {
        static int Count(ConclaveKind kind) => UnityEngine.Object.FindObjectsOfType<Beyond.Plugin.World.ConclaveAgent>().Count(a => a.Kind == kind);
        // After its Warp_In the carrier's own AI takes the player beside it as its target and begins its sequence's first attack, Launch.
        host.Type("beyond_conclave spawn carrier");
        host.Type("wait 3");
        // Interceptors are counted before clear removes the agents; the carrier count is read
        // after clear and must then be zero.
        int launched = Count(ConclaveKind.Interceptor);
        host.Type("beyond_conclave clear");
        host.Type("wait 1");
        Assert.True(launched > 0);
        Assert.Equal(0, Count(ConclaveKind.Carrier));
    }

    // The Sentry reaches its support (its roster name is the agent's healer) and the Zealot's blades run the agent's combo.
    [Fact]
    public void SentryHealsAndZealotsBlowLands()
    {
        var player = Player.m_localPlayer;
        host.Type("beyond_conclave spawn sentry");
        host.Type("beyond_conclave spawn zealot");
        host.Type("wait 10");
        // This is the player's health after the zealot has had ten waits to strike; it must be
        // below maximum for the blow to count.
        float struck = player.GetHealth();
        var zealot = UnityEngine.Object.FindObjectsOfType<Beyond.Plugin.World.ConclaveAgent>().First(a => a.Kind == ConclaveKind.Zealot).GetComponent<Character>();
        // Halving the zealot's health gives the sentry something to heal; any rise above half
        // within the next wait counts as a heal.
        zealot.SetHealth(zealot.GetMaxHealth() / 2);
        host.Type("wait 2");
        bool healed = zealot.GetHealth() > zealot.GetMaxHealth() / 2;
        host.Type("beyond_conclave clear");
        host.Type("wait 1");
        // The player is restored to full health before the asserts, so the next host test starts
        // unhurt even if one fails.
        player.SetHealth(player.GetMaxHealth());
        Assert.True(healed);
        Assert.True(struck < player.GetMaxHealth());
    }

    // The numbered landscape places a hall's walls, floors and roof by the kinds its blueprint gives them.
    [Fact]
    public void HallBlueprintPartsAreTheKindsTheLandscapePlaces()
    {
        var kinds = NumberedSiteBlueprint.Build(1, new FloorSite(FloorSiteKind.Hall, 0, 0, 0)).Parts.Select(part => part.Kind).ToHashSet();
        Assert.Contains(SitePartKind.LowerSockets, kinds);
        Assert.Contains(SitePartKind.NativeSurface, kinds);
        Assert.Contains(SitePartKind.roof_45, kinds);
    }

    // The challenge credit refuses a victory earned before the character's progress was reset, and waits on a journal of another epoch.
    [Fact]
    public void ChallengeCreditOfAnOldEpochIsRefusedAndAnUnconfirmedOneWaits()
    {
        string earned = Guid.NewGuid().ToString("N"), current = Guid.NewGuid().ToString("N");
        // The first two calls share their arguments, so NoCredit and Reject must share a value;
        // the same holds for AlreadyRecorded and Deferred.
        Assert.Equal(ProgressCreditDecision.NoCredit, ProgressCreditRules.Decide(earned, current, ""));
        Assert.Equal(ProgressCreditDecision.Reject, ProgressCreditRules.Decide(earned, current, ""));
        Assert.Equal(ProgressCreditDecision.AlreadyRecorded, ProgressCreditRules.Decide(earned, "", current));
        Assert.Equal(ProgressCreditDecision.Deferred, ProgressCreditRules.Decide(earned, "", current));
    }
}
