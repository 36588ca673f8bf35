/*
 * Checks the floor unlock arithmetic and the timed phases of one floor attempt: entry window,
 * arrival grace, active combat, then either the shop or failure. FloorAttempt is driven only
 * through Advance with absolute seconds. The phase it reports depends on who has entered and who
 * is still present.
 */
using System;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class FloorTests
{
    [Fact]
    public void FloorOpensOnlyOneStepPastTheHighestClear()
    {
        // With no clear yet (-1), floor 0 opens. Floor 3 opens after clearing 2, but floor 4 does
        // not, and a third argument below the floor keeps it shut.
        Assert.True(FloorProgression.CanOpen(0, -1, 0));
        Assert.True(FloorProgression.CanOpen(3, 2, 5));
        Assert.False(FloorProgression.CanOpen(4, 2, 5));
        Assert.False(FloorProgression.CanOpen(3, 2, 2));
        // RecordCompletion(7, 3) yields 7, and floor 1001 is outside the accepted range, so
        // CanOpen throws.
        Assert.Equal(7, FloorProgression.RecordCompletion(7, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => FloorProgression.CanOpen(1001, 0, 0));
    }

    [Fact]
    public void SurvivalFloorPaysEachLivingPlayerOnce()
    {
        var attempt = new FloorAttempt(new FloorRules(survivalSeconds: 10, coinPool: 200, entryWindowSeconds: 5, arrivalGraceSeconds: 5));
        Assert.True(attempt.TryEnter("a", 1));
        Assert.True(attempt.TryEnter("b", 2));
        Assert.False(attempt.TryEnter("a", 3));
        // Advance takes absolute seconds: at 10 combat is running, and by 15 the survival rules
        // have moved the attempt to the shop.
        attempt.Advance(10);
        Assert.Equal(FloorPhase.Active, attempt.Phase);
        attempt.Advance(15);
        Assert.Equal(FloorPhase.Shop, attempt.Phase);
        // The pool of 200 is split between the two living players, and each may claim only once.
        Assert.True(attempt.TryClaimCoins("a", out int a));
        Assert.True(attempt.TryClaimCoins("b", out int b));
        Assert.Equal(200, a + b);
        Assert.False(attempt.TryClaimCoins("a", out _));
    }

    [Fact]
    public void FloorFailsWhenTheLastLivingPlayerLeavesCombat()
    {
        var attempt = new FloorAttempt(new FloorRules(entryWindowSeconds: 5, arrivalGraceSeconds: 5));
        Assert.True(attempt.TryEnter("a", 1));
        attempt.Advance(6);
        Assert.Equal(FloorPhase.Active, attempt.Phase);
        // Removing the only living player during combat fails the floor, and a failed floor denies
        // shop access.
        Assert.True(attempt.TryRemove("a"));
        Assert.Equal(FloorPhase.Failed, attempt.Phase);
        Assert.False(attempt.CanUseShop("a"));
    }

    [Fact]
    public void NobodyArrivingStartsCombatAsAFailure()
    {
        var attempt = new FloorAttempt(new FloorRules(entryWindowSeconds: 5, arrivalGraceSeconds: 5));
        // With no entrants once the window and grace have passed, the attempt goes straight to
        // Failed rather than Active.
        attempt.Advance(6);
        Assert.Equal(FloorPhase.Failed, attempt.Phase);
    }
}
