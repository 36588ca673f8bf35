/*
 * Unity component holding one object's animator, LookAt reference, three flags and two check
 * times.
 */
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal sealed class HallvardSeatedPresentation : MonoBehaviour
{
    internal Animator Animator;
    internal LookAt Look;
    internal bool Verified;
    internal bool Warned;
    internal bool PoseWarned;
    internal float NextCheck;
    internal float FirstCheck;
}
