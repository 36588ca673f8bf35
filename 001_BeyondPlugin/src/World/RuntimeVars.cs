namespace Beyond.Plugin.World;

/// <summary>Names of the ZDO values a spawned Rift actor carries, read back when a record is restored.</summary>
internal static class RuntimeVars
{
    internal const string RiftActor = "mellarel.beyond.rift.actor";
    internal const string RiftHash = "mellarel.beyond.rift.hash";
}
