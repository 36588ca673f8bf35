/*
 * Pins a trader animator child to a fixed seated pose relative to its parent actor. Hold validates
 * the request, attaches or reuses this component, computes the local position and stamps the
 * current frame. LateUpdate reapplies the pose only in that same frame, so callers must call Hold
 * every frame to keep it.
 */
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal sealed class NativeHaldorSeatedPose : MonoBehaviour
{
    private static readonly Vector3 NativeOffset = new(0.086231805f, 0f, 0.54051423f);
    private static readonly Quaternion NativeFacing = new(
        0.01903623f,
        0.9790906f,
        -0.19688709f,
        -0.04748379f);
    private static readonly Quaternion Correction = FacingCorrection();
    private Animator _animator;
    private Vector3 _position;
    private int _frame = -1;

    /// <summary>
    /// Flattens the stored facing's forward vector onto the horizontal plane and inverts its look
    /// rotation, so Correction cancels only that facing's yaw.
    /// </summary>
    private static Quaternion FacingCorrection()
    {
        var facing = NativeFacing * Vector3.forward;
        facing.y = 0;
        return Quaternion.Inverse(Quaternion.LookRotation(facing));
    }

    internal static bool Hold(Animator animator, Transform actor, float lift = 0)
    {
        if (!animator || animator.transform.parent != actor
            || animator.gameObject.name != "HaldorTheTrader"
            || float.IsNaN(lift) || float.IsInfinity(lift)
            || Mathf.Abs(lift) > 3f)
        {
            return false;
        }
        var native = animator.GetComponent<NativeHaldorSeatedPose>()
            ?? animator.gameObject.AddComponent<NativeHaldorSeatedPose>();
        native._animator = animator;
        // The offset is rotated by the same correction used for localRotation, then negated and
        // raised by lift (bounded to ±3 above).
        native._position = -(Correction * NativeOffset) + Vector3.up * lift;
        native._frame = Time.frameCount;
        if (animator.applyRootMotion) animator.applyRootMotion = false;
        native.Apply();
        return true;
    }

    private void LateUpdate()
    {
        if (_frame == Time.frameCount) Apply();
    }

    private void Apply()
    {
        if (!_animator) return;
        _animator.transform.localPosition = _position;
        _animator.transform.localRotation = Correction;
    }
}
