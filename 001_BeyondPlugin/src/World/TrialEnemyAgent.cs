/*
 * Makes a Trial creature, on the machine that owns it, lock onto a player once a second unless it
 * is already committed to a target. It prefers its recorded provoker, otherwise the nearest living
 * player within 95 m that the revival service does not manage, writes that player into MonsterAI's
 * private target field through reflection, and switches the AI to hunting and alert.
 */
using System.Linq;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class TrialEnemyAgent : MonoBehaviour
{
    private static readonly System.Reflection.FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private MonsterAI _ai = null!;
    private Character _character = null!;
    private float _next;

    private void Awake()
    {
        _ai = GetComponent<MonsterAI>();
        _character = GetComponent<Character>();
    }

    private void Update()
    {
        if (Time.time < _next || _character == null || _character.IsDead() || !_character.IsOwner() ||
            _ai == null)
        {
            return;
        }

        // Set only after the guards pass, so a dead or unowned creature is re-checked each frame.
        _next = Time.time + 1f;
        // A creature already committed to a target keeps it.
        if (BeyondEnemyAttention.Committed(_character))
        {
            return;
        }
        Player? provoker = BeyondEnemyAttention.Provoker(_character) ??
            Player.GetAllPlayers()
                .Where(p =>
                    p != null && !p.IsDead() &&
                    // Players managed by the revival service are not chased.
                    !RevivalService.IsManagedTarget(p) &&
                    Vector3.Distance(p.transform.position, transform.position) < 95f)
                .OrderBy(p => (p.transform.position - transform.position).sqrMagnitude)
                .FirstOrDefault();
        if (provoker == null)
        {
            return;
        }

        Target.SetValue(_ai, provoker);
        _ai.SetHuntPlayer(true);
        _ai.Alert();
    }
}
