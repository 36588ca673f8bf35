/*
 * Invokes the Destroyed callback once when destroyed, clearing it before the call.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class RiftNativeSceneLifetime : MonoBehaviour
{
    internal Action Destroyed;

    private void OnDestroy()
    {
        Action destroyed = Destroyed;
        Destroyed = null;
        destroyed?.Invoke();
    }
}
