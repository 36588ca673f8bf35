/*
 * Serializable message with a mirror exchange's kind, token, error, ids, centre and optional build
 * snapshot.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.World;

[Serializable] internal sealed class MirrorPacket
{
    public int version = 2; public string kind = "", token = "", error = "";
    public long world, character; public Vector3 centre; public MirrorSnapshot? build;
}
