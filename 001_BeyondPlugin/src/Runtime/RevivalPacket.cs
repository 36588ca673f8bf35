using System;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Only public fields, so Unity-style serializers can read and write the whole packet.
/// </summary>
[Serializable]
internal sealed class RevivalPacket
{
    public int version = 1;
    public long world;
    public long sequence;
    public long target;
    public long episode;
    /// <summary>
    /// Defaults to -1, not 0, when never assigned.
    /// </summary>
    public long checkpoint = -1;
    public string kind = "";
    public string run = "";
    public string token = "";
    public bool active;
    /// <summary>
    /// Like the empty strings, this empty default keeps a new packet free of null references.
    /// </summary>
    public RevivalMemberPacket[] members = Array.Empty<RevivalMemberPacket>();
}

[Serializable]
internal sealed class RevivalMemberPacket
{
    public long character;
    public long episode;
    public int life;
    public int revives;
    public float remaining;
    public float progress;
    /// <summary>
    /// Unity value type, so it defaults to the zero vector.
    /// </summary>
    public Vector3 position;
}
