/*
 * Decides on the server whether a difficulty request may be applied, using both the claimed sender
 * and the connection the message actually arrived on. A Harmony prefix and finalizer around
 * ZRoutedRpc.RPC_RoutedRPC put the delivering ZRpc into a thread-static field while the routed
 * handler runs. They restore the previous value afterwards, so CanApply sees a transport only
 * during that dispatch on that thread.
 */
using System;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class BeyondDifficultyAuthority
{
    // Populated synchronously around ZRoutedRpc's generated handler. A direct SNet payload targeted at
    // mellarel.beyond.difficulty therefore has a nonforgeable transport peer in addition to its signed sender claim.
    [ThreadStatic] static ZRpc _incoming;
    internal static bool CanApply(long sender)
    {
        var net = ZNet.instance;
        if (net == null || !net.IsServer()) return false;
        var peer = net.GetPeer(sender);
        // Direct only when the peer registered for the claimed sender uses the very ZRpc that
        // delivered this message; a peer reached through another connection fails.
        var direct = _incoming != null && peer != null && peer.m_rpc == _incoming;
        return BeyondDifficultyRules.RequestOrigin(sender == ZNet.GetUID(), _incoming != null, direct) && CanChange(sender);
    }
    internal static bool CanChange(long sender)
    {
        var net = ZNet.instance;
        if (net == null || !net.IsServer()) return false;
        if (sender == ZNet.GetUID()) return BeyondDifficultyRules.CanChange(true, true, false, false);
        var peer = net.GetPeer(sender);
        // The peer's own uid must equal the sender and the peer must be ready, so a stale or
        // half-connected entry cannot pass.
        if (peer == null || peer.m_uid != sender || !peer.IsReady()) return false;
        var socket = peer.m_rpc?.GetSocket();
        return socket != null && socket.IsConnected() && BeyondDifficultyRules.CanChange(true, false, true, net.IsAdmin(socket.GetHostName()));
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    static class IncomingTransport
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(ZRpc rpc, out ZRpc __state)
        {
            __state = _incoming;
            _incoming = rpc;
        }
        /// <summary>
        /// Runs even when the handler throws, restores the outer value for nested dispatch and
        /// passes the exception on unchanged.
        /// </summary>
        static Exception Finalizer(ZRpc __state, Exception __exception)
        {
            _incoming = __state;
            return __exception;
        }
    }
}
