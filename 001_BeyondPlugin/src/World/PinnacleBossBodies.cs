/*
 * Prepares an inactive pinnacle boss clone. It strips one known external behaviour, refuses any
 * other from that namespace, and copies a validated health value from the donor prefab.
 */
using Beyond.Core;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class PinnacleBossBodies
{
    internal static void Prepare(GameObject clone, PinnacleAppearance appearance)
    {
        // The clone must still be inactive so the removed behaviour never gets to run.
        if (clone.activeInHierarchy) throw new InvalidOperationException("Pinnacle template activated before isolation: " + clone.name);
        if (clone.GetComponent<CapsuleCollider>() == null) throw new InvalidOperationException("Pinnacle body lacks the required spawn footprint: " + clone.name);
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            var type = behaviour.GetType().FullName ?? "";
            // Only the nested Boss behaviour is removed. Any other PassiveTree component aborts
            // preparation.
            if (type == "PassiveTree.MonolithBoss+Boss") UnityEngine.Object.DestroyImmediate(behaviour);
            else if (type.StartsWith("PassiveTree.", StringComparison.Ordinal)) throw new InvalidOperationException("Unsupported PoV pinnacle component; refusing activation: " + type);
        }
        var original = PrefabManager.Instance.GetPrefab(appearance.PreviousBody)?.GetComponent<Character>()
               ?? throw new InvalidOperationException("Missing original pinnacle health/material donor: " + appearance.PreviousBody);
        // Rejects NaN, infinite, zero or negative donor health.
        if (float.IsNaN(original.m_health) || float.IsInfinity(original.m_health) || original.m_health <= 0f)
            throw new InvalidOperationException("Invalid original pinnacle health budget: " + appearance.PreviousBody);
        clone.GetComponent<Character>().m_health = original.m_health;
    }
}
