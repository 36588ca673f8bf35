/*
 * Gives the quest Cave Troll, either ambush actor 0 or a rescue jailer, a fixed health target of
 * 1,000,000 by writing layout, target and revision into its ZDO at birth, and later derives a
 * health multiplier from that record. Stamp runs on the server owner of an untouched new actor.
 * TryFactor checks the record against the plan, prefab and hashes on each call and returns the
 * factor without throwing. Initialize needs TryFactor to succeed while the birth is still
 * settling, then applies initial health, cancels the birth guard and records the published state.
 * Revision 1 marks quest 1 (ambush) and revision 2 marks quest 2 (rescue).
 */
using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Fixed health budget for the quest Cave Troll.</summary>
internal static class QuestCaveTrollHealth
{
    /// <summary>
    /// ZDO int key; 0 means not yet stamped, and Stamp refuses any other value.
    /// </summary>
    internal const string RevisionKey = "mellarel.beyond.quest.caveTroll.healthRevision";
    const string TargetKey = "mellarel.beyond.quest.caveTroll.healthTarget";
    const string LayoutKey = "mellarel.beyond.quest.caveTroll.healthLayout";
    const int Revision = 1;
    const int RescueRevision = 2;
    /// <summary>
    /// Plans cached per layout hash and rebuilt only when a ZDO names a different layout.
    /// </summary>
    static Beyond.Core.QuestAmbushPlan _ambushPlan;
    static Beyond.Core.QuestRescuePlan _rescuePlan;

    /// <summary>
    /// Throws unless it runs on the server, as owner of a valid view for this exact ZDO, on a
    /// living non-player with finite positive health, before any birth-health handling, with no
    /// revision yet and with ExactNewActor accepting it.
    /// </summary>
    internal static void Stamp(Character body, ZDO native, int slot, string run, string layoutHash,
        int quest = 1)
    {
        var view = body == null ? null : body.GetComponent<ZNetView>();
        if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner()
            || view.GetZDO() != native || body.IsPlayer() || body.IsDead()
            || !float.IsFinite(body.GetHealth()) || body.GetHealth() <= 0f
            || native.GetBool("mellarel.beyond.birthHealthHandled", false)
            || native.GetBool("mellarel.beyond.freshHealthPending", false)
            || native.GetInt(RevisionKey) != 0 || !ExactNewActor(native, run, slot, layoutHash, quest))
            throw new InvalidOperationException("The Cave Troll health budget requires its exact untouched new quest birth.");
        Beyond.Plugin.Integration.PovSpawnHealth.ValidateCaveTroll();
        native.Set(LayoutKey, layoutHash);
        native.Set(TargetKey, 1_000_000f);
        // ExactNewActor has already rejected quest values other than 1 and 2, so this maps 1 to
        // Revision and 2 to RescueRevision.
        native.Set(RevisionKey, quest == 1 ? Revision : RescueRevision);
    }

    /// <summary>
    /// For quest 1 the actor must be index 0, the plan's first actor must be stationary, the ambush
    /// director must match it, and the stored hash must equal a freshly built plan's content hash.
    /// For quest 2 the actor must be a jailer and pass the rescue director's matching checks. Any
    /// other quest value fails.
    /// </summary>
    static bool ExactNewActor(ZDO native, string run, int slot, string layoutHash, int quest)
    {
        var actor = native.GetInt("mellarel.beyond.rift.actor", -1);
        if (quest == 1
            ? actor != 0 || QuestAmbushPlan.Actors[0].Role != QuestAmbushRole.Stationary
                || !Beyond.Plugin.Runtime.QuestAmbushDirector.IsExactActor(native, run, slot, layoutHash)
                || native.GetString("mellarel.beyond.rift.hash", "")
                    != new QuestAmbushPlan(layoutHash).ContentHash
            : quest != 2 || !QuestRescuePlan.IsJailer(actor)
                || !Beyond.Plugin.Runtime.QuestRescueDirector.IsExactActor(
                    native, run, slot, layoutHash)
                || native.GetString("mellarel.beyond.rift.hash", "")
                    != new QuestRescuePlan(layoutHash).ContentHash) return false;
        return true;
    }

    /// <summary>
    /// Example: a base max health of 1,000 at level 2 gives 2,000; if BeyondDifficulty.Maximum
    /// returns 1,000,000, the factor is 500. Any missing or mismatched record yields false with
    /// factor 0.
    /// </summary>
    internal static bool TryFactor(Character body, ZDO native, out float factor)
    {
        factor = 0f;
        if (body == null || body.IsPlayer() || native == null || !native.IsValid()
            || native.GetFloat(TargetKey, 0f) != 1_000_000f || !RiftCreatures.Owned(native))
            return false;
        var revision = native.GetInt(RevisionKey);
        var actor = native.GetInt("mellarel.beyond.rift.actor", -1);
        if (revision != Revision && revision != RescueRevision) return false;
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO() != native) return false;
        var run = native.GetString("mellarel.beyond.run", "");
        var slot = native.GetInt("mellarel.beyond.rift.slot", -1);
        // The run must parse as a 32-digit "N" Guid and equal the rift run, and the slot must be
        // between 0 and 3.
        if (!Guid.TryParseExact(run, "N", out var runId) || native.GetString("mellarel.beyond.rift.run", "") != run
            || slot < 0 || slot >= 4) return false;
        var layout = native.GetString(LayoutKey, "");
        var hash = native.GetString("mellarel.beyond.rift.hash", "");
        QuestAmbushActor exact;
        string hashKey;
        try
        {
            // The revision picks the plan: ambush accepts only actor 0, rescue only jailers, and
            // each has its own quest hash key checked below.
            if (revision == Revision)
            {
                var plan = _ambushPlan;
                if (plan == null || plan.LayoutHash != layout) plan = _ambushPlan = new QuestAmbushPlan(layout);
                if (actor != 0 || !plan.TryActor(hash, actor, out exact)) return false;
                hashKey = "mellarel.beyond.quest.ambush";
            }
            else
            {
                var plan = _rescuePlan;
                if (plan == null || plan.LayoutHash != layout) plan = _rescuePlan = new QuestRescuePlan(layout);
                if (!QuestRescuePlan.IsJailer(actor) || !plan.TryGuard(hash, actor, out exact)) return false;
                hashKey = "mellarel.beyond.quest.rescue";
            }
        }
        catch (ArgumentException) { return false; }
        // Also requires a stationary role, the planned prefab, and a quest-specific hash equal to
        // the stored rift hash.
        if (exact.Role != QuestAmbushRole.Stationary || native.GetPrefab() != exact.Prefab.GetStableHashCode()
            || native.GetString(hashKey, "") != hash)
            return false;
        // A non-finite or non-positive base would make the division meaningless, so it is rejected
        // first.
        var baseHealth = body.GetMaxHealthBase() * body.GetLevel();
        if (!float.IsFinite(baseHealth) || baseHealth <= 0f) return false;
        factor = Beyond.Plugin.Integration.BeyondDifficulty.Maximum(native, 1_000_000f) / baseHealth;
        return float.IsFinite(factor) && factor > 0f;
    }

    /// <summary>
    /// Throws unless it runs on the server owner, TryFactor succeeds, and FreshSpawnHealth still
    /// reports the ZDO as settling. Then it applies initial health, cancels the birth guard and
    /// records the published state.
    /// </summary>
    internal static void Initialize(Character body)
    {
        var view = body == null ? null : body.GetComponent<ZNetView>();
        if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner()
            || !TryFactor(body, view.GetZDO(), out var _) || !FreshSpawnHealth.IsSettling(view.GetZDO()))
            throw new InvalidOperationException(
                "The Cave Troll initial health requires its exact untouched pending owner birth.");
        Beyond.Plugin.Integration.PovSpawnHealth.InitializeCaveTroll(body);
        (body.GetComponent<FreshSpawnHealth>() ?? throw new InvalidOperationException(
            "The Cave Troll birth guard disappeared.")).Cancel();
        var native = view.GetZDO();
        // Passes on the revision stored by Stamp, so ambush and rescue trolls keep their own
        // revision.
        QuestGuardLoadedHealth.StampBrutePublished(body, native, native.GetString("mellarel.beyond.run", ""),
            native.GetInt("mellarel.beyond.rift.slot", -1), native.GetString(LayoutKey, ""),
            native.GetInt(RevisionKey) == Revision ? Revision : RescueRevision);
    }
}
