using System;
using System.Collections.Generic;
using Beyond.Core;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene
{
    /// <summary>
    /// The steps of one streamed room: wait for the session's sources, create the room from its
    /// cached module, finish its batches, check its clearances, then screen its outdoor edges
    /// against the planned neighbourhood. Each yielded step must run before the next is asked for,
    /// as later steps read what earlier ones fill in.
    /// </summary>
    private IEnumerable<Action> BuildStreamRoom(RiftSocket openings, EndlessRiftStreamRoom descriptor)
    {
        foreach (var step in WaitStreamSources()) yield return step;
        var build = new StreamRoomBuild
        {
            openings = openings, layout = _layout[0], room = new Room(), scene = this, descriptor = descriptor
        };
        yield return build.CreateRoom;
        foreach (var step in CloneRoomSteps(build.room, _session.Module(build.layout.Prefab), 0))
            yield return step;
        foreach (var step in AquaticSteps(build.room, 0, descriptor.ContentHash)) yield return step;
        yield return build.FinalizeRoom;
        yield return Lambdas.Instance.SyncPhysicsAfterStream;
        yield return build.Validate;
        // Index 0 of the screened neighbourhood is this room; the others only shape its screens.
        var screen = new StreamScreenBuild { stream = build, blueprints = new Dictionary<int, RiftRoomBlueprint>() };
        yield return screen.PlanNeighbourhood;
        foreach (var step in screen.BlueprintSteps()) yield return step;
        foreach (var step in ScreenSteps(screen.blueprints, screen.neighbours, 0)) yield return step;
        yield return Lambdas.Instance.SyncPhysicsAfterScreen;
        yield return build.MarkFinished;
    }
}
