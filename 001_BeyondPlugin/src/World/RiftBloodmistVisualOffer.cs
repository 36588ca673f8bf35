namespace Beyond.Plugin.World;

// Placement offer for a bloodmist visual in a rift room.
internal readonly struct RiftBloodmistVisualOffer
{
    /// <summary>
    /// Id and RoomId identify the visual and the room it belongs to. Yaw defaults to zero.
    /// </summary>
    internal readonly string Id;
    internal readonly long RoomId;
    internal readonly UnityEngine.Vector3 Position;
    internal readonly float Yaw;

    internal RiftBloodmistVisualOffer(string id, long roomId, UnityEngine.Vector3 position, float yaw = 0f)
    {
        Id = id; RoomId = roomId; Position = position; Yaw = yaw;
    }
}
