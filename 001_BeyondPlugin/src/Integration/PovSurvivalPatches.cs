/*
 * Keeps a player who dies while confined in the trial tied to the trial's return point rather than
 * the spot where they died. The death and tombstone prefixes store the owner and return point in a
 * thread-static context. The nested patches, and TombStone.Setup through Relocate, read that
 * context while the original call runs, and each Finalizer restores the context that was there
 * before, even when the call throws. The tombstone is moved and stamped with the world and origin
 * keys, which TryPersonalReturnDestination later checks. Teleports and piece placement are also
 * blocked while confined unless some authorization applies.
 */
using System;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class BeyondTombstonePatch
{
    [ThreadStatic]
    private static GraveContext _context;

    // Run before Purity of Valheim. It otherwise copies any active return
    // destination into the grave, which prevents Beyond from making a Marble
    // Tombstone that sends the player back *into* the confined trial.
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Player __instance, out GraveContext __state)
    {
        // The previous context is saved through __state so a nested call cannot leave this call's
        // context behind, and the context is cleared so a call that is not confined never inherits
        // an old one.
        __state = _context;
        _context = null;
        var trial = BeyondPlugin.Instance?.Runtime?.Client;
        if (trial == null || !trial.IsConfined(__instance) ||
            !trial.TryReturnPoint(__instance, out var origin))
        {
            return;
        }

        _context = new GraveContext { Owner = __instance.GetPlayerID(), Origin = origin };
    }

    private static Exception Finalizer(GraveContext __state, Exception __exception)
    {
        _context = __state;
        return __exception;
    }

    private sealed class GraveContext
    {
        public long Owner;
        public Vector3 Origin;
        public bool Relocated;
    }

    internal static void Relocate(TombStone stone, long owner)
    {
        var context = _context;
        // The stone is relocated at most once per death, and only for the dying player's own
        // stone.
        if (context == null || context.Relocated || context.Owner != owner)
        {
            return;
        }

        var view = stone.GetComponent<ZNetView>();
        // Only the owner of the object may write its ZDO and position.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        var data = view.GetZDO();
        // The world UID is stored so the origin is honoured only in the world where it was
        // recorded.
        data.Set("mellarel.beyond.grave.world", ZNet.instance.GetWorldUID());
        data.Set("mellarel.beyond.grave.origin", context.Origin);
        context.Relocated = true;

        // Instantiate already placed this newly-created local object at the
        // player's preserved death position. Move the physical stone too; otherwise
        // Purity uses this Transform for its return point.
        stone.transform.position = context.Origin;
        // The rigidbody is moved as well, and its velocity zeroed, so physics does not carry the
        // stone back to where it was first placed.
        var body = stone.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = context.Origin;
            body.linearVelocity = Vector3.zero;
        }
        data.SetPosition(context.Origin);
        data.Set(ZDOVars.s_spawnPoint, context.Origin);
    }

    internal static Vector3 ReturnDestination(ZDO data, Vector3 fallback)
    {
        return TryPersonalReturnDestination(data, out var origin) ? origin : fallback;
    }

    internal static bool TryPersonalReturnDestination(ZDO data, out Vector3 origin)
    {
        origin = default;
        // A stone from another world, or one with no stored world, falls back to its normal
        // destination.
        if (ZNet.instance == null || data.GetLong("mellarel.beyond.grave.world") != ZNet.instance.GetWorldUID())
        {
            return false;
        }

        // A missing origin reads as the default point, which goes through the same PortalAnchor
        // validity check as a stored one.
        var point = data.GetVec3("mellarel.beyond.grave.origin", new Vector3(0f, 6000f, 0f));
        if (!new Beyond.Core.PortalAnchor(point.x, point.y, point.z, 0f).Valid)
        {
            return false;
        }

        origin = point;
        return true;
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
internal static class BeyondTombstoneSetupPatch
{
    private static void Postfix(TombStone __instance, long ownerUID)
    {
        BeyondTombstonePatch.Relocate(__instance, ownerUID);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class BeyondDeathPatch
{
    private sealed class Context
    {
        public long Owner;
        public Vector3 Origin;
    }

    [ThreadStatic] private static Context _context;

    /// <summary>
    /// Uses the same save, clear and restore pattern as BeyondTombstonePatch.
    /// </summary>
    private static void Prefix(Player __instance, out Context __state)
    {
        __state = _context;
        _context = null;
        var trial = BeyondPlugin.Instance?.Runtime?.Client;
        if (trial?.IsConfined(__instance) == true && trial.TryReturnPoint(__instance, out var origin))
        {
            _context = new Context { Owner = __instance.GetPlayerID(), Origin = origin };
        }
    }

    private static Exception Finalizer(Context __state, Exception __exception)
    {
        _context = __state;
        return __exception;
    }

    /// <summary>
    /// Runs before the Finalizer restores the outer context, after the original OnDeath has
    /// finished, and reports the death only if the player is really dead and still confined.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        var trial = BeyondPlugin.Instance?.Runtime?.Client;
        if (trial != null && __instance.IsDead() && trial.IsConfined(__instance))
        {
            trial.Died();
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetDeathPoint))]
    private static class DeathPoint
    {
        private static void Prefix(PlayerProfile __instance, ref Vector3 point)
        {
            // The profile's death point is redirected only for the player whose death is being
            // handled.
            if (_context != null && __instance.GetPlayerID() == _context.Owner)
            {
                point = _context.Origin;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
    private static class DeathPin
    {
        private static void Prefix(Minimap.PinType type, ref Vector3 pos)
        {
            // Any death pin added while a context exists goes to the return point, whichever
            // player the pin is for.
            if (type == Minimap.PinType.Death && _context != null)
            {
                pos = _context.Origin;
            }
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
internal static class BeyondTeleportPatch
{
    // Beyond's own transition sets AuthorizedTeleport. Every other route is native
    // Valheim or PoV, including Odin's Promise, and cannot leave the trial.
    private static bool Prefix(Player __instance, ref bool __result)
    {
        var trial = BeyondPlugin.Instance?.Runtime?.Client;
        // The teleport goes ahead if the trial is absent or authorized, if the realm or the rift
        // walk is authorized, or if the player is not confined. Otherwise it is skipped and
        // reported as failed.
        if (trial != null && !trial.AuthorizedTeleport)
        {
            if (!(BeyondPlugin.Instance?.Runtime?.Realm?.AuthorizedTeleport == true ||
                  BeyondPlugin.Instance?.RiftWalk?.AuthorizedTeleport == true ||
                  !trial.IsConfined(__instance)))
            {
                __result = false;
                return false;
            }
        }

        return true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class BeyondBuildingPatch
{
    private static bool Prefix(Player __instance, Piece piece, Vector3 pos)
    {
        var trial = BeyondPlugin.Instance?.Runtime?.Client;
        // A confined player may place only what PovBallistaPlacement.Allowed accepts, and
        // placement is unrestricted otherwise.
        return trial == null || trial.IsConfined(__instance) == false || PovBallistaPlacement.Allowed(__instance, piece, pos);
    }
}
