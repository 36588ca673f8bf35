/*
 * Plain data holders: a revival context with an active flag, a run string, a checkpoint that
 * starts at -1 and a peer list, plus one record per peer with position, alive flag and token.
 */
using System.Collections.Generic;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed class RevivalContext
    {
        internal bool Active;
        internal string Run = "";
        internal long Checkpoint = -1;
        internal List<RevivalPeer> Peers = new List<RevivalPeer>();
    }
    internal sealed class RevivalPeer
    {
        internal long Peer, Character;
        internal Vector3 Position;
        internal bool Alive;
        internal string Token = "";
    }
}
