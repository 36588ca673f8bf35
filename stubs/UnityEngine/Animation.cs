// Plain stand-in for the Unity engine (animation), written from this project's calls.
// An animator holds its parameters and the state it was told to play; no animation runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        private readonly Dictionary<int, int> m_Playing = new Dictionary<int, int>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        // No controller is loaded, so no parameters or states are known.
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public bool isInitialized => false;

        public bool HasState(int layerIndex, int stateID) => false;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_Playing[Math.Max(0, layer)] = stateNameHash;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { fullPathHash = m_Playing.TryGetValue(layerIndex, out int hash) ? hash : 0 };
        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public bool GetBool(string name) => m_Bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => m_Bools[name] = true;
        public void ResetTrigger(string name) => m_Bools[name] = false;
    }
}
