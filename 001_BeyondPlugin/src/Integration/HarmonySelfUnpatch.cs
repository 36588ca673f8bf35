using HarmonyLib;

namespace Beyond.Plugin;

/// <summary>
/// The plug-in removes its own patches with UnpatchSelf, as under the mod loader's Harmony build;
/// with Lib.Harmony this is UnpatchAll for the instance's own id, which leaves other mods' patches
/// in place.
/// </summary>
internal static class HarmonySelfUnpatch
{
    internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
