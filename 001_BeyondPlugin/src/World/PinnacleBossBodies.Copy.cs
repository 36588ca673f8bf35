/*
 * Readies an inactive boss clone before activation. It requires a CapsuleCollider and removes the
 * one PassiveTree behaviour type it knows, throwing on any other PassiveTree component, including
 * ones on inactive children. It then copies m_health from the donor prefab named by
 * appearance.PreviousBody, which must be finite and above zero.
 */
using System;
namespace Beyond.Plugin.World {
    internal static class PinnacleBossBodies { internal static void Prepare(UnityEngine.GameObject clone, Beyond.Core.PinnacleAppearance appearance) {
        // Checked first because behaviours on an active object would already have run their Awake
        // before being stripped.
        if (clone.activeInHierarchy) throw new InvalidOperationException("Pinnacle template activated before isolation: " + clone.name);
        if (clone.GetComponent<UnityEngine.CapsuleCollider>() == null) throw new InvalidOperationException("Pinnacle body lacks the required spawn footprint: " + clone.name);
        foreach (UnityEngine.MonoBehaviour behaviour in clone.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)) {
            string n = behaviour.GetType().FullName ?? "";
            // DestroyImmediate removes the component now, so it is gone before any later
            // activation.
            if (n == "PassiveTree.MonolithBoss+Boss") UnityEngine.Object.DestroyImmediate(behaviour);
            else if (n.StartsWith("PassiveTree.", StringComparison.Ordinal)) throw new InvalidOperationException("Unsupported PoV pinnacle component; refusing activation: " + n);
        }
        UnityEngine.GameObject previous = Jotunn.Managers.PrefabManager.Instance.GetPrefab(appearance.PreviousBody);
        Character original = previous == null ? null : previous.GetComponent<Character>();
        if (original == null) throw new InvalidOperationException("Missing original pinnacle health/material donor: " + appearance.PreviousBody);
        // NaN, infinity, zero or negative donor health all throw instead of being copied.
        if (Single.IsNaN(original.m_health) || Single.IsInfinity(original.m_health) || original.m_health <= 0) throw new InvalidOperationException("Invalid original pinnacle health budget: " + appearance.PreviousBody);
        clone.GetComponent<Character>().m_health = original.m_health;
    } }
}
