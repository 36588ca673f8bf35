/*
 * Tests the rift arithmetic: reservations against a living limit, socket rotation as quarter
 * turns, experience scaling, and the chance of unique floor rewards. Each rule is static and must
 * refuse NaN or overflowing input instead of returning a value built from it.
 */
using System;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class RiftRulesTests
{
    [Fact]
    public void ReservationStaysWithinTheLivingLimitWithoutOverflow()
    {
        // 90 + 5 + 5 = 100 fits but 90 + 5 + 6 = 101 does not. An all-zero request is refused, and
        // int.MaxValue sums must not wrap into a passing total.
        Assert.True(RiftRules.CanReserve(90, 5, 5));
        Assert.False(RiftRules.CanReserve(90, 5, 6));
        Assert.False(RiftRules.CanReserve(0, 0, 0));
        Assert.False(RiftRules.CanReserve(int.MaxValue, int.MaxValue, 1));
    }

    [Fact]
    public void SocketsRotateAsAFourBitRing()
    {
        // One step turns North+East into East+South and three steps turn it into North+West, so
        // each step is a clockwise quarter turn. Four steps throw, and (-1, 0) points West.
        Assert.Equal(RiftSocket.East | RiftSocket.South, RiftRoomCatalogue.Rotate(RiftSocket.North | RiftSocket.East, 1));
        Assert.Equal(RiftSocket.North | RiftSocket.West, RiftRoomCatalogue.Rotate(RiftSocket.North | RiftSocket.East, 3));
        Assert.Equal(RiftSocket.West, RiftRoomCatalogue.Direction(-1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RiftRoomCatalogue.Rotate(RiftSocket.All, 4));
    }

    [Fact]
    public void ExperienceScalesWithHealthAndBloodmist()
    {
        // Linear scaling gives 10 × 3 = 30, while the weighted form with balance rule 1 gives 21
        // for the same input. On NaN, TryScale returns false and leaves the out value at the
        // original 10. A float.MaxValue input is refused.
        Assert.True(RiftXpScaling.TryScale(10, 3, 1, false, out float linear));
        Assert.Equal(30f, linear, 3);
        Assert.True(RiftXpScaling.TryScale(10, 3, 1, true, out float weighted, balanceRule: 1));
        Assert.Equal(21f, weighted, 3);
        Assert.False(RiftXpScaling.TryScale(10, float.NaN, 1, false, out float kept));
        Assert.Equal(10f, kept);
        Assert.False(RiftXpScaling.TryScale(float.MaxValue, 3, 1, true, out _));
    }

    [Fact]
    public void UniqueChanceGrowsWithQuantityAndIsCapped()
    {
        // (2, 5000) gives 0.75, NaN gives 0, and 100 is capped at 1.
        Assert.Equal(0.75, FloorUniqueRewards.EffectiveChance(2, 5000), 6);
        Assert.Equal(0, FloorUniqueRewards.EffectiveChance(double.NaN));
        Assert.Equal(1, FloorUniqueRewards.EffectiveChance(100));
    }
}
