/*
 * Clears two kinds of PoV punishment from the local player: timed status effects flagged as
 * harmful, and armour-crush components. Validate resolves the PoV types, fields and a
 * deferred-call method by reflection and caches them once. Apply validates first, clears
 * immediately, then queues a second clear through the reflected Later method. That second clear
 * runs only if the same player is still local, in the same world, alive, not teleporting and
 * within 5 units of where Apply was called.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    /// <summary>Native-only clearing of PoV's survival and armour-crush punishments.</summary>
    internal static class SurvivorRestoration
    {
        private static Type _timed;
        private static Type _sunder;
        private static FieldInfo _harmful;
        private static FieldInfo _crush;
        private static FieldInfo _mine;
        private static MethodInfo _later;
        /// <summary>
        /// The cached members are assigned together, only after every check passes, and _ready
        /// guards reuse of that cache.
        /// </summary>
        private static bool _ready;

        internal static void Validate()
        {
            if (_ready) return;
            // Every lookup goes into locals first, so a throw anywhere leaves _ready false and the
            // next call tries again.
            SurvivorStatusAccess.Validate();
            Assembly assembly = Pov6Compatibility.Require("Survivor restoration");
            Type timed = assembly.GetType("PassiveTree.TimedStatus+SE_TreeTimed", true);
            Type sunder = assembly.GetType("PassiveTree.RarityMods3+Sunder", true);
            if (!typeof(StatusEffect).IsAssignableFrom(timed) || !typeof(MonoBehaviour).IsAssignableFrom(sunder))
                throw new InvalidOperationException("Unsupported PoV harmful-state types.");
            FieldInfo harmful = Field(timed, "Harmful", typeof(bool), false);
            FieldInfo crush = Field(sunder, "crush", typeof(float), false);
            // mine must be a static field whose type is the armour-crush type itself.
            FieldInfo mine = Field(sunder, "mine", sunder, true);
            MethodInfo later = Pov6Compatibility.StaticMethod(
                assembly.GetType("PassiveTree.StatusQueue", true), "Later",
                typeof(void), typeof(Action));
            _timed = timed; _sunder = sunder; _harmful = harmful;
            _crush = crush; _mine = mine; _later = later; _ready = true;
        }

        private static FieldInfo Field(Type owner, string name, Type expected, bool isStatic)
        {
            FieldInfo field = owner.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            // The field must have exactly the expected type and static-ness and must not be
            // readonly; any mismatch throws MissingFieldException.
            if (field == null || field.FieldType != expected || field.IsStatic != isStatic || field.IsInitOnly)
                throw new MissingFieldException("Unsupported PoV " + owner.FullName + "." + name + ".");
            return field;
        }

        internal static void Apply(Player player)
        {
            Validate();
            if (player == null || player != Player.m_localPlayer)
                throw new InvalidOperationException("Only the native owner can restore survivor state.");
            ClearNativeState(player);
            ZNet world = ZNet.instance;
            // worldId falls back to 0 when there is no network instance or no world.
            long worldId = world == null || world.GetWorld() == null ? 0 : world.GetWorldUID();
            Vector3 arrival = player.transform.position;
            _later.Invoke(null, new object[] { new Action(() =>
            {
                // The queued clear silently does nothing if the player changed or died, the
                // network instance or world changed, the player is teleporting, or the player
                // moved more than 5 units since Apply.
                if (player == null || player != Player.m_localPlayer || ZNet.instance != world
                    || ZNet.instance == null || ZNet.instance.GetWorld() == null
                    || ZNet.instance.GetWorldUID() != worldId || player.IsDead()
                    || player.IsTeleporting() || Vector3.Distance(player.transform.position, arrival) > 5)
                    return;
                ClearNativeState(player);
            }) });
        }

        private static void ClearNativeState(Player player)
        {
            // If the static crush owner belongs to another object, this throws before anything is
            // cleared. Unity's overloaded null check treats a destroyed owner as absent.
            if (_mine.GetValue(null) is Component mine && mine != null
                && mine.gameObject != player.gameObject)
                throw new InvalidOperationException("PoV armour-crush owner differs; unrelated state retained.");
            foreach (Component component in player.GetComponents(_sunder))
            {
                if (component == null) continue;
                // crush is zeroed before Destroy because Unity destroys components only at the end
                // of the frame, and the component could otherwise still act until then.
                _crush.SetValue(component, 0f);
                UnityEngine.Object.Destroy(component);
            }
            // Only effects of the PoV timed type whose Harmful field is true are passed to Clear.
            SurvivorStatusAccess.Clear(player.GetSEMan(), effect => _timed.IsInstanceOfType(effect)
                && (bool)_harmful.GetValue(effect));
        }
    }
}
