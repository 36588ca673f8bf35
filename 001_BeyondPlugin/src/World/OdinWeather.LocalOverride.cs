/*
 * Chooses a forced weather environment around the local player from tracked Allfather agents and
 * applies it through a postfix on EnvMan.GetEnvironmentOverride. Agents join and leave through
 * Track and Forget. Tick runs at most every 0.25 s of OdinAgent.Now and scans living agents within
 * 100 m. It then stores OdinEndingRules.Weather's answer in _desired, which the postfix uses only
 * when no other override is set and the name exists in the current EnvMan's environments. State
 * resets when the player or EnvMan is gone, or a different EnvMan instance appears.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.World {
    internal static class OdinWeather {
        static readonly List<OdinAgent> _actors = new List<OdinAgent>();
        static string _desired = "";
        /// <summary>
        /// _next throttles Tick. _clearUntil and _clearAt keep a clear window at an ascension point
        /// after the agent stops counting. _environment remembers which EnvMan the state belongs
        /// to.
        /// </summary>
        static double _next, _clearUntil; static Vector3 _clearAt; static EnvMan _environment;
        internal static void Track(OdinAgent agent) { _actors.Add(agent); }
        internal static void Forget(OdinAgent agent) { _actors.Remove(agent); }
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
        static class Environment { static void Postfix(EnvMan __instance, ref string __result) {
            // A non-empty override from other code always wins, and an empty _desired leaves the
            // result untouched.
            if (!String.IsNullOrEmpty(__result) || _desired.Length == 0 || Player.m_localPlayer == null) return;
            foreach (EnvSetup env in __instance.m_environments) if (env.m_name == _desired) { __result = _desired; return; }
        } }
        internal static void Dispose() { _desired = ""; _next = 0; _clearUntil = 0; _environment = null; }
        internal static void Tick() {
            if (Player.m_localPlayer == null || EnvMan.instance == null) { Dispose(); return; }
            if (_environment != EnvMan.instance) { Dispose(); _environment = EnvMan.instance; }
            if (OdinAgent.Now < _next) return; _next = OdinAgent.Now + .25;
            Vector3 origin = Player.m_localPlayer.transform.position;
            bool fight = false, clear = false;
            foreach (OdinAgent agent in _actors) {
                if (agent == null || !agent.Valid || agent.Actor != OdinActor.Allfather) continue;
                Character c = agent.Body; if (c == null || c.IsDead() || c.GetHealth() <= 0) continue;
                // A yielding agent is measured from its trial origin rather than its body, so it
                // counts as long as the player stays near the trial.
                Vector3 anchor = agent.Yielding ? agent.TrialOrigin : c.transform.position;
                // Squared distance compared against 100*100 = 10000, that is, 100 m.
                if ((anchor-origin).sqrMagnitude > 100*100) continue;
                // The clear window ends 60 s after the agent's yield timestamp plus AscendAt, so
                // it outlasts the agent being scanned.
                if (agent.Yielding && agent.YieldAge >= agent.AscendAt) { clear = true; _clearAt = anchor; _clearUntil = OdinAgent.Seconds(agent.Data.GetLong("mellarel.beyond.odin.yield", 0)) + agent.AscendAt + 60; }
                else if (agent.AwaitingStorm || agent.Data.GetBool("mellarel.beyond.odin.fighting") || agent.Yielding) fight = true;
            }
            // Clear also holds while the window is open and the player is within 100 m of where
            // the ascension happened.
            clear = clear || (OdinAgent.Now < _clearUntil && (origin-_clearAt).sqrMagnitude < 100*100);
            // Indoors _desired is empty, which makes the postfix leave the environment alone.
            _desired = Player.m_localPlayer.InInterior() ? "" : OdinEndingRules.Weather(fight, clear);
        }
    }
}
