/*
 * Runs realm-owned monsters once per second on the client that owns them. Each one targets the
 * nearest living player within reach of its home, and after 30 seconds with no target it snaps
 * back home and heals to full. A Harmony postfix on death sets a death-done marker on the native
 * record and reports the death to the realm runtime; the reconciler later reads that marker.
 */
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class SharedRealmEnemyAgent : MonoBehaviour
{
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private float _next;
    private float _idle;

    private void Update()
    {
        if (Time.time < _next)
            return;
        _next = Time.time + 1;
        var character = GetComponent<Character>();
        var nview = GetComponent<ZNetView>();
        var ai = GetComponent<MonsterAI>();
        if (character == null || character.IsDead() || nview == null || !nview.IsValid() || !nview.IsOwner() || ai == null)
            return;
        var zdo = nview.GetZDO();
        if (!SharedRealmCreatures.Owned(zdo))
            return;
        var home = zdo.GetVec3("mellarel.beyond.home", transform.position);
        Player target = null;
        // Starting at 85 means only players closer than 85 units to the monster can be picked.
        var distance = 85.0f;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead() || !SharedRealmWorld.Contains(player.transform.position) ||
                // Keep challenger bounded to its own encounter.
                Vector3.Distance(player.transform.position, home) > 95)
                continue;
            // Players within 65 units of district 0's centre are never targeted.
            var outside = SharedRealmWorld.At(SharedRealmLayout.Districts[0].Center);
            if (Vector3.Distance(player.transform.position, outside) < 65)
                continue;
            var measured = Vector3.Distance(transform.position, player.transform.position);
            if (measured < distance)
            {
                distance = measured;
                target = player;
            }
        }
        // Player hunting is turned off on every pass, and the target is instead set directly
        // through the reflected field.
        ai.SetHuntPlayer(false);
        if (target != null)
        {
            _idle = Time.time;
            Target.SetValue(ai, target);
            ai.Alert();
            return;
        }
        Target.SetValue(ai, null);
        // Zero means no idle start has been recorded yet, so the 30-second wait starts now rather
        // than from the start of the game.
        if (_idle == 0)
            _idle = Time.time;
        if (Time.time - _idle < 30)
            return;
        if (Vector3.Distance(transform.position, home) > 5)
        {
            transform.position = home;
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = home;
                body.linearVelocity = Vector3.zero;
            }
            zdo.SetPosition(home);
        }
        character.SetHealth(character.GetMaxHealth());
        // Resetting the idle time here means the next return and heal waits another 30 seconds.
        _idle = Time.time;
    }
}

[HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
internal static class SharedRealmDeathEvidence
{
    private static void Postfix(CharacterDrop __instance)
    {
        var nview = __instance == null ? null : __instance.GetComponent<ZNetView>();
        // Only the owner of a realm-owned creature writes the marker and reports the death.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || !SharedRealmCreatures.Owned(nview.GetZDO()))
            return;
        nview.GetZDO().Set("mellarel.beyond.realmDeathDone", true);
        BeyondPlugin.Instance?.Runtime?.Realm?.ReportDeath(nview.GetZDO());
    }
}
