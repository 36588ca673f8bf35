/*
 * Works with VPO's indirect-rendering patches through reflection on its non-public types.
 * OriginalMaterial maps one material with a "VPO/" shader back to its single original in VPO's
 * replacement table. Restore takes an inactive scenery clone, swaps its VPO materials back to
 * their originals, and re-enables the renderers that VPO's batched-prefab components recorded. It
 * skips low combined meshes that have a high sibling. Restore returns false when VPO is not loaded
 * or the clone holds nothing of VPO's, and throws a descriptive InvalidOperationException when
 * VPO's data is missing, oversized or ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class VpoSceneryAdapter
{
    /// <summary>
    /// Namespace prefix of the VPO types that are looked up by name.
    /// </summary>
    private const string Prefix = "ValheimPerformanceOptimizations.Patches.IndirectRendering.";

    /// <summary>
    /// Returns the material unchanged when its shader is not a VPO one. Returns null when VPO is
    /// absent, its table cannot be read or holds more than 16384 entries, or no single valid
    /// original maps to the material.
    /// </summary>
    internal static Material OriginalMaterial(Material material)
    {
        if (material == null || material.shader == null)
            return null;
        if (!material.shader.name.StartsWith("VPO/", StringComparison.Ordinal))
            return material;
        if (!Chainloader.PluginInfos.TryGetValue("dev.ontrigger.vpo", out PluginInfo vpo))
            return null;

        FieldInfo field = vpo.Instance.GetType().Assembly.GetType(Prefix + "PieceMaterialReplacer")?.GetField("ReplacementByMaterial", BindingFlags.NonPublic | BindingFlags.Static);
        if (field?.FieldType != typeof(Dictionary<Material, Material>) || field.GetValue(null) is not Dictionary<Material, Material> replacements || replacements.Count > 16384)
            return null;

        Material original = null;
        // Scans the whole table for keys whose value is this material. Two different keys, such as
        // materials A and B both replaced by the same VPO material, make the original ambiguous
        // and the result null.
        foreach (KeyValuePair<Material, Material> pair in replacements)
        {
            if (pair.Value != material)
                continue;
            if (pair.Key == null || pair.Key.shader == null || pair.Key.shader.name.StartsWith("VPO/", StringComparison.Ordinal) || original != null && original != pair.Key)
                return null;
            original = pair.Key;
        }

        return original;
    }

    /// <summary>
    /// The clone must be inactive; otherwise this throws before touching anything.
    /// </summary>
    internal static bool Restore(GameObject clone)
    {
        if (clone.activeInHierarchy)
            throw new InvalidOperationException("Scenery compatibility requires an inactive owned clone.");
        if (!Chainloader.PluginInfos.TryGetValue("dev.ontrigger.vpo", out PluginInfo vpo))
            return false;

        Assembly assembly = vpo.Instance.GetType().Assembly;
        Type batchedType = assembly.GetType(Prefix + "VPOBatchedPrefab");
        if (batchedType == null)
            return false;

        // The search includes inactive children, because the clone itself is inactive.
        Component[] batched = clone.GetComponentsInChildren(batchedType, true);
        MeshRenderer[] renderers = clone.GetComponentsInChildren<MeshRenderer>(true);
        var replacedMaterials = new HashSet<Material>();
        foreach (MeshRenderer renderer in renderers)
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.shader != null && material.shader.name.StartsWith("VPO/", StringComparison.Ordinal))
                    replacedMaterials.Add(material);
            }
        }

        if (batched.Length == 0 && replacedMaterials.Count == 0)
            return false;
        // Caps the reflected work at 64 batched components, 512 renderers and 128 distinct VPO
        // materials.
        if (batched.Length > 64 || renderers.Length > 512 || replacedMaterials.Count > 128)
            throw Failure("scenery metadata exceeds its bounds");

        // Uses whichever of the two public renderer-list fields the component type declares.
        FieldInfo renderersField = batchedType.GetField("toggledRenderers", BindingFlags.Instance | BindingFlags.Public) ?? batchedType.GetField("disabledRenderers", BindingFlags.Instance | BindingFlags.Public);
        FieldInfo replacementField = assembly.GetType(Prefix + "PieceMaterialReplacer")?.GetField("ReplacementByMaterial", BindingFlags.NonPublic | BindingFlags.Static);
        if (renderersField?.FieldType != typeof(MeshRenderer[]) || replacementField?.FieldType != typeof(Dictionary<Material, Material>))
            throw Failure("unsupported renderer/material metadata (VPO " + vpo.Metadata.Version?.ToString() + ")");

        var originals = new Dictionary<Material, Material>();
        // The replacement table is needed only when a VPO material is present, and each such
        // material must map to exactly one non-VPO original.
        if (replacedMaterials.Count > 0)
        {
            if (replacementField.GetValue(null) is not Dictionary<Material, Material> replacements)
                throw Failure("original material evidence is unavailable");

            foreach (KeyValuePair<Material, Material> pair in replacements)
            {
                if (pair.Value == null || !replacedMaterials.Contains(pair.Value))
                    continue;
                if (pair.Key == null || pair.Key.shader == null || pair.Key.shader.name.StartsWith("VPO/", StringComparison.Ordinal))
                    throw Failure("an original scenery material is unavailable");
                if (originals.TryGetValue(pair.Value, out Material known) && known != pair.Key)
                    throw Failure("original material evidence is ambiguous");
                originals[pair.Value] = pair.Key;
            }

            // A VPO material missing from the table leaves originals smaller than the set; for
            // example, 3 materials found but only 2 mapped causes a throw.
            if (originals.Count != replacedMaterials.Count)
                throw Failure("exact original scenery materials are missing");
        }

        var toEnable = new HashSet<MeshRenderer>();
        foreach (Component component in batched)
        {
            if (renderersField.GetValue(component) is not MeshRenderer[] recorded || recorded.Length > 512)
                throw Failure("invalid recorded renderer list");

            foreach (MeshRenderer renderer in recorded)
            {
                // Every recorded renderer must lie under the clone, so renderers outside it are
                // never enabled.
                if (renderer == null || !renderer.transform.IsChildOf(clone.transform))
                    throw Failure("recorded renderer is outside its scenery clone");
                if (!SupersededCombinedMesh(renderer))
                    toEnable.Add(renderer);
            }
        }

        // Materials and renderers are changed only after all checks above, so a throw leaves the
        // clone untouched.
        foreach (MeshRenderer renderer in renderers)
        {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && originals.TryGetValue(materials[i], out Material original))
                {
                    materials[i] = original;
                    changed = true;
                }
            }

            // The sharedMaterials getter returns a copy, so the edited array is assigned back, and
            // only when a slot changed.
            if (changed)
                renderer.sharedMaterials = materials;
        }

        foreach (MeshRenderer renderer in toEnable)
            renderer.enabled = true;

        // True when any renderer was re-enabled or any material restored.
        return toEnable.Count > 0 || originals.Count > 0;
    }

    /// <summary>
    /// A "_Combined Mesh [low]" renderer counts as superseded when a sibling under the same parent
    /// has "_Combined Mesh [high]" in its name, so it is left disabled.
    /// </summary>
    private static bool SupersededCombinedMesh(MeshRenderer renderer)
    {
        Transform parent = renderer.transform.parent;
        if (parent == null || !renderer.name.Contains("_Combined Mesh [low]"))
            return false;

        foreach (Transform child in parent)
        {
            if (child.name.Contains("_Combined Mesh [high]"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the exception text from the reason and the steps shown to the user.
    /// </summary>
    private static InvalidOperationException Failure(string reason)
    {
        return new InvalidOperationException("Beyond scenery could not restore VPO rendering: " + reason + ". Disable VPO indirect rendering and restart, or use a supported VPO version.");
    }
}
