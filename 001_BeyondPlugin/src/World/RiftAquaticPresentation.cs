using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

// Marks every rift-created WaterVolume. Dedicated servers skip its material setup and updates.
internal sealed class BeyondWaterPresentation : MonoBehaviour
{
}

internal static class RiftAquaticPresentation
{
    /// <summary>
    /// Presentation is skipped only for marked water on a headless server. Water without the marker
    /// always keeps its setup.
    /// </summary>
    internal static bool Required(WaterVolume water)
        => !ServerPresentation.Headless || water.GetComponent<BeyondWaterPresentation>() == null;
}

// Returns false only for rift water on a headless server.
[HarmonyPatch(typeof(WaterVolume), "SetupMaterial")]
internal static class RiftAquaticSetupMaterialPatch
{
    private static bool Prefix(WaterVolume __instance) => RiftAquaticPresentation.Required(__instance);
}

[HarmonyPatch(typeof(WaterVolume), "UpdateMaterials")]
internal static class RiftAquaticUpdateMaterialsPatch
{
    private static bool Prefix(WaterVolume __instance) => RiftAquaticPresentation.Required(__instance);
}

// Steer rift leeches towards the nearest water of their own room instead of the native search.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveToWater))]
internal static class RiftAquaticWaterReturn
{
    private static bool Prefix(BaseAI __instance)
    {
        var z = __instance.GetComponent<ZNetView>();
        var body = __instance.GetComponent<Character>();
        if (z == null || !z.IsValid() || !z.IsOwner() || body == null || body.IsDead()
            || !RiftCreatures.TryDefinition(z.GetZDO(), out var creature) || !creature.Aquatic || creature.Id != "leech")
            return true;
        var room = RiftAquaticRoom.For(z.GetZDO());
        if (room == null) return true;
        var direction = room.NearestWater(__instance.transform.position) - __instance.transform.position;
        // The vertical part is flattened so MoveTowards steers horizontally towards the water.
        direction.y = 0;
        __instance.MoveTowards(direction.normalized, true);
        return false;
    }
}
