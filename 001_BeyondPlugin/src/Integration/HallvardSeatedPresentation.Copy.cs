/*
 * Holds per-component state for a seated presentation: an Animator, a LookAt target, warning flags
 * and two check times.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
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
}
