/*
 * Hides the minimap while the player is inside Beyond or a rift walk and restores the previous
 * mode afterwards. The Update prefix records the map instance and its mode once, then forces mode
 * None, hides both roots and skips the native Update. Leaving, or seeing a new map instance, calls
 * Restore. The SetMapMode prefix forces other mode changes to None except during Restore, and
 * IsOpen reports the runtime's map input state instead.
 */
using HarmonyLib;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class BeyondMap
{
    private static Minimap _map;
    private static Minimap.MapMode _previous;
    private static bool _restoring;

    private static bool Inside =>
        BeyondPlugin.Instance?.Runtime?.Client?.IsInsideBeyond == true ||
        BeyondPlugin.Instance?.RiftWalk?.Inside == true;

    public static void Restore()
    {
        var map = _map;
        _map = null;
        if (map != null)
        {
            // _restoring lets this SetMapMode call pass the Mode prefix unchanged; the finally
            // block resets it even on error.
            _restoring = true;
            try
            {
                map.SetMapMode(_previous);
            }
            finally
            {
                _restoring = false;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class UpdateMap
    {
        private static bool Prefix(Minimap __instance)
        {
            if (!Inside)
            {
                Restore();
                return true;
            }
            if (_map != __instance)
            {
                Restore();
                _map = __instance;
                _previous = __instance.m_mode;
            }
            __instance.SetMapMode(Minimap.MapMode.None);
            __instance.m_smallRoot.SetActive(false);
            __instance.m_largeRoot.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    private static class Mode
    {
        private static void Prefix(ref Minimap.MapMode mode)
        {
            if (!_restoring && Inside) mode = Minimap.MapMode.None;
        }
    }

    [HarmonyPatch(typeof(Minimap), "IsOpen")]
    private static class Open
    {
        private static void Postfix(ref bool __result)
        {
            if (Inside) __result = BeyondPlugin.Instance?.Runtime?.MapInputActive == true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    private static class CameraUpdated
    {
        private static void Postfix(GameCamera __instance)
        {
            // Only the main camera's forward direction is forwarded to the runtime.
            if (__instance != null && __instance == GameCamera.instance)
                BeyondPlugin.Instance?.Runtime?.MapCameraUpdated(__instance.transform.forward);
        }
    }
}
