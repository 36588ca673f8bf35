using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene
{
    // What the actor-support probes of RiftNativeScene.ActorPoints.cs share: the room and blueprint probed,
    // the proposed placement, the layers hit, and the running low/high band of footing heights.
    private struct ActorFitState
    {
        internal Room room;
        internal RiftRoomBlueprint blueprint;
        internal Vector3 proposed;
        internal Quaternion rotation;
        internal int mask;
        internal float footLow;
        internal float footHigh;
    }
}
