using System;
using System.Collections.Generic;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class CoreEnumTests
{
    [Fact]
    public void NewPreparationWorkIsQueuedAndRunsItsSteps()
    {
        int ran = 0;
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
        Assert.True(AtlasAllocation.TryCreate([], 0, AtlasAffixFocus.Life, out var atlas, out var reason), reason);
        var request = new RiftRequest(1, 3, atlas, 4, 1, 1, 1, 2, 0, 0, 7, null, 2, 2);
        Assert.True(RiftPackXpRules.Applies(request.Rank, request.CombatRule));
    }
}
