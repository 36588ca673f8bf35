/*
 * Chooses a weather override for Odin encounters near the local player and injects it into the
 * game's environment lookup. Agents register through Track and Forget. Tick, limited to one scan
 * per 0.25 seconds, derives fight and clear flags and stores the environment name that the EnvMan
 * postfix reads. Leaving the world or getting a new EnvMan resets the cached state.
 */
using HarmonyLib;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World;

internal static class OdinWeather
{
  private static readonly System.Collections.Generic.List<OdinAgent> _actors = new();
  private static double _next, _clearUntil;
  private static UnityEngine.Vector3 _clearAt;
  private static string _desired = "";
  private static EnvMan _environment;

  internal static void Track(OdinAgent agent) => _actors.Add(agent);
  internal static void Forget(OdinAgent agent) => _actors.Remove(agent);
  internal static void Dispose() { _desired = ""; _next = _clearUntil = 0; _environment = null; }
  internal static void Tick()
  {
    if (Player.m_localPlayer == null || EnvMan.instance == null) { Dispose(); return; }
    // A replaced EnvMan drops the throttle and the clear window, so state from a previous world
    // does not carry over.
    if (_environment != EnvMan.instance) { Dispose(); _environment = EnvMan.instance; }
    if (OdinAgent.Now < _next) return;
    _next = OdinAgent.Now + 0.25;
    Vector3 player = Player.m_localPlayer.transform.position;
    bool fight = false, clear = false;
    foreach (OdinAgent actor in _actors)
    {
      if (actor == null || !actor.Valid || actor.Actor != OdinActor.All) continue;
      var body = actor.Body;
      if (body == null || body.IsDead() || body.GetHealth() <= 0f) continue;
      Vector3 at = actor.Yielding ? actor.TrialOrigin : body.transform.position;
      // 10000 is a squared distance, so only agents within 100 units count.
      if ((at - player).sqrMagnitude > 10000f) continue;
      if (actor.Yielding && actor.YieldAge >= actor.AscendAt)
      {
        clear = true; _clearAt = at;
        // Clear lasts until the recorded yield time plus AscendAt plus 60 seconds. For example, a
        // yield at 500 s with AscendAt 20 stays clear until 580 s.
        _clearUntil = OdinAgent.Seconds(actor.Data.GetLong("mellarel.beyond.odin.yield", 0L)) + actor.AscendAt + 60d;
      }
      else if (actor.AwaitingStorm || actor.Data.GetBool("mellarel.beyond.odin.fighting") || actor.Yielding) fight = true;
    }
    clear |= OdinAgent.Now < _clearUntil && (player - _clearAt).sqrMagnitude < 10000f;
    _desired = Player.m_localPlayer.InInterior() ? "" : OdinEndingRules.Weather(fight, clear);
  }

  [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
  private static class Environment
  {
    private static void Postfix(EnvMan __instance, ref string __result)
    {
      // Never replaces an override the game already chose, and applies only a name that exists in
      // this EnvMan's environment list.
      if (!string.IsNullOrEmpty(__result) || _desired.Length == 0 || Player.m_localPlayer == null) return;
      foreach (var setup in __instance.m_environments)
        if (setup.m_name == _desired) { __result = _desired; return; }
    }
  }
}
