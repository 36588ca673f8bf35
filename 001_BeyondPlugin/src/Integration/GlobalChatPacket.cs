using System.Runtime.Serialization;

namespace Beyond.Plugin.Integration;

[DataContract]
internal sealed class GlobalChatPacket
{
    /// <summary>
    /// Packet format version; serialised as "v".
    /// </summary>
    [DataMember(Name = "v")] public int V { get; set; } = 1;
    [DataMember(Name = "kind")] public string Kind { get; set; } = "";
    [DataMember(Name = "id")] public string Id { get; set; } = "";
    [DataMember(Name = "name")] public string Name { get; set; } = "";
    [DataMember(Name = "text")] public string Text { get; set; } = "";
}
