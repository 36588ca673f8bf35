/*
 * Checks that Endless Rift plans are reproducible from their seeds. A room window can be restored
 * only when seed, range and content hash all agree. A chapter's hash changes with either of its
 * arguments, and the guardian sits at the far end of its route.
 */
using System;
using System.Linq;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class PlannerTests
{
    [Fact]
    public void EndlessWindowRestoresOnlyFromItsOwnHash()
    {
        // The window from seed 11 over 0 to 15 must restore from its own hash with an empty
        // reason. A different seed gives a null plan, a wider range is refused, and a malformed
        // hash gets its own reason.
        var window = EndlessRiftStreamPlanner.Generate(11, 0, 15);
        Assert.True(EndlessRiftStreamPlanner.TryRestore(11, 0, 15, window.ContentHash, out var restored, out string reason));
        Assert.Equal("", reason);
        Assert.Equal(window.Rooms.Count, restored.Rooms.Count);
        Assert.NotEqual(window.ContentHash, EndlessRiftStreamPlanner.Generate(12, 0, 15).ContentHash);
        Assert.False(EndlessRiftStreamPlanner.TryRestore(12, 0, 15, window.ContentHash, out var none, out reason));
        Assert.Null(none);
        Assert.Equal("Endless room-window content differs from its frozen identity.", reason);
        Assert.False(EndlessRiftStreamPlanner.TryRestore(11, 0, 16, window.ContentHash, out _, out reason));
        Assert.Equal("Endless room-window range exceeds its bounded identity.", reason);
        Assert.False(EndlessRiftStreamPlanner.TryRestore(11, 0, 15, "x", out _, out reason));
        Assert.Equal("Invalid Endless room-window hash.", reason);
    }

    [Fact]
    public void EndlessChapterIsFixedByItsSeedWithTheBossAtTheRouteEnd()
    {
        var plan = EndlessRiftPlanner.Generate(5, 2);
        Assert.Equal(plan.ContentHash, EndlessRiftPlanner.Generate(5, 2).ContentHash);
        Assert.NotEqual(plan.ContentHash, EndlessRiftPlanner.Generate(5, 3).ContentHash);
        Assert.NotEqual(plan.ContentHash, EndlessRiftPlanner.Generate(6, 2).ContentHash);
        Assert.True(plan.IsEndless);
        Assert.InRange(plan.Rooms.Count, 13, 14);
        // Room 9 is the guardian, has exactly one link and lies at distance 9, so it is a dead end
        // at the end of the route. A negative chapter throws.
        Assert.Equal(RiftRoomRole.Guardian, plan.Rooms[9].Role);
        Assert.Equal(1, plan.Links.Count(link => link.A == 9 || link.B == 9));
        Assert.Equal(9, RiftObjectiveRules.RoomDistances(plan)[9]);
        Assert.Throws<ArgumentOutOfRangeException>(() => EndlessRiftPlanner.Generate(5, -1));
    }
}
