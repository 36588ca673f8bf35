/*
 * Server-side checks for whether a sender may change or apply difficulty. A Harmony patch records
 * which ZRpc is delivering the current routed RPC, so CanApply can tell a local call from a
 * network call and confirm the call came over the sender's own connection. CanChange then checks
 * the peer and admin status, and both results go to BeyondDifficultyRules.
 */
using Beyond.Core;
using HarmonyLib;

namespace Beyond.Plugin.Runtime;

static class BeyondDifficultyAuthority
{
    /// <summary>
    /// Thread-static so each thread only sees the connection it is dispatching. It stays null
    /// outside RPC_RoutedRPC, so a local call counts as having no transport.
    /// </summary>
    [System.ThreadStatic]
    static ZRpc _incoming;
    internal static bool CanApply(long sender)
    {
        return ZNet.instance is { } net && net.IsServer() && BeyondDifficultyRules.RequestOrigin(
            sender == ZNet.GetUID(), _incoming != null,
            _incoming != null && net.GetPeer(sender) is { } peer && ReferenceEquals(peer.m_rpc, _incoming)) && CanChange(sender);
    }

    internal static bool CanChange(long sender)
    {
        if (ZNet.instance is not { } net || !net.IsServer()) return false;
        if (sender == ZNet.GetUID()) return BeyondDifficultyRules.CanChange(true, true, false, false);
        ZNetPeer peer = net.GetPeer(sender);
        // A remote sender counts only when its peer exists, reports the same uid and is ready.
        // Otherwise the socket is null and the change is refused.
        ISocket socket = peer != null && peer.m_uid == sender && peer.IsReady() ? peer.m_rpc?.GetSocket() : null;
        return socket != null && socket.IsConnected() &&
            BeyondDifficultyRules.CanChange(true, false, true, net.IsAdmin(socket.GetHostName()));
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
        /// This runs even when the patched method throws, so _incoming is never left pointing at a
        /// finished RPC. The exception is returned unchanged.
        /// </summary>
        static System.Exception Finalizer(ZRpc __state, System.Exception __exception)
        {
            _incoming = __state;
            return __exception;
        }
    }
}
