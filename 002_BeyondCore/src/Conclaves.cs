/*
 * Defines the unit kinds and the rules shared around them. ConclaveRoster keeps one
 * ConclaveDefinition per kind, indexed by the kind's numeric value. It builds a fixed army order
 * for a capacity, locates each carrier's interceptor slots after the adult units, and maps attacks
 * to clip names, rates and durations. Its step checks accept only short, forward, finite time
 * steps, and GaitPhase advances a looping clip by the distance travelled. ConclaveDefinition
 * derives prefab names and real speeds, and ConclaveShieldRules picks a shield layout and the
 * starting shield.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class ConclaveRoster {
    /// <summary>
    /// These counts add to 28. With the ten units Army appends after them, a capacity of 54 yields
    /// 38 adults, and 38 + ArmyCarriers × CarrierLiving = 38 + 16 = 54.
    /// </summary>
    const int Zealots = 10, Adepts = 6, Stalkers = 6, Darks = 2, Phoenixes = 4;
    public const int ArmyDefault = 54;
    public const int ArmyMinimum = 54;
    public const int ArmyMaximum = 100;
    public const int CarrierLiving = 8;
    /// <summary>Adult flight formations have two carriers.</summary>
    public const int ArmyCarriers = 2;
    public const float InterceptorReach = 7F;
    public const float InterceptorLeash = 96F;
    public const float InterceptorReturn = 8F;
    public const float InterceptorTimeout = 20F;
    public static float CarrierRelease(int slot) {
        if (slot is < 0 or >= CarrierLiving) throw new ArgumentOutOfRangeException(nameof(slot));
        // Slots leave in pairs .6 apart, the second of each pair .16 after the first: slot 0 at
        // 1.4, slot 1 at 1.56, slot 2 at 2.0, slot 7 at 1.4 + 3 × .6 + .16 = 3.36.
        return 1.4F + slot / 2 * .6F + slot % 2 * .16F;
    }
    /// <summary>
    /// For reads this array by (int)kind, so each entry must sit at its kind's numeric position.
    /// Arguments run health, damage, authored walk and run speed, radius and height, then the idle,
    /// walk and run clips and the attacks; Sentry has no attacks.
    /// </summary>
    public static readonly ConclaveDefinition[] All = {
        new(ConclaveKind.Zealot, "zealot", ConclaveRole.Normal, 1F, 1F, 1.4F, 4.6F, .4F, 2.3F, "Idle", "Walk", "Run", ConclaveAttack.TwinCut),
        new(ConclaveKind.Adept, "adept", ConclaveRole.Normal, .8F, .8F, 1.5F, 4, .4F, 2.2F, "Idle", "Walk", "Run", ConclaveAttack.Resonance, ConclaveAttack.Shade),
        new(ConclaveKind.Stalker, "stalker", ConclaveRole.Normal, 1.3F, 1F, 1.4F, 3.6F, 1.05F, 2, "Idle", "Walk", "Run", ConclaveAttack.Disruptor, ConclaveAttack.Blink),
        new(ConclaveKind.DarkTemplar, "darktemplar", ConclaveRole.Normal, .85F, 1F, 1.35F, 5.4F, .42F, 2.4F, "Cloaked_Idle", "Stalk", "Pursuit", ConclaveAttack.Cleave, ConclaveAttack.Spin),
        new(ConclaveKind.Phoenix, "phoenix", ConclaveRole.Normal, .8F, .8F, 3, 3, .65F, 1.4F, "Hover_Idle", "Cruise", "Cruise", ConclaveAttack.IonPair, ConclaveAttack.Strafe),
        new(ConclaveKind.Sentry, "sentry", ConclaveRole.Support, .7F, .35F, 1.5F, 1.5F, .5F, 1.5F, "Float_Idle", "Drift", "Drift", []),
        new(ConclaveKind.HighTemplar, "hightemplar", ConclaveRole.Support, .65F, .75F, 1.05F, 1.9F, .4F, 2.35F, "Ritual_Idle", "Walk", "Ritual_Glide", ConclaveAttack.Storm),
        new(ConclaveKind.Immortal, "immortal", ConclaveRole.Elite, 3.5F, 1F, .9F, 1.8F, 1.25F, 3.3F, "Idle", "Crawl", "Heavy_Trot", ConclaveAttack.CannonPair, ConclaveAttack.Overload),
        new(ConclaveKind.Archon, "archon", ConclaveRole.Elite, 2.5F, 1F, 2, 4, 1.1F, 3.8F, "Float_Idle", "Glide", "Surge", ConclaveAttack.Lash, ConclaveAttack.Ring),
        new(ConclaveKind.Colossus, "colossus", ConclaveRole.Boss, 14F, 1F, 1.1F, 1.8F, 4.3F, 8.18F, "Idle", "Sequential_Advance", "Long_Stride", ConclaveAttack.Thermal, ConclaveAttack.CoreVent),
        new(ConclaveKind.Carrier, "carrier", ConclaveRole.Boss, 16F, 1F, 1.4F, 1.4F, 4.2F, 5.87F, "Hover_Idle", "Cruise", "Cruise", ConclaveAttack.Launch, ConclaveAttack.Lance, ConclaveAttack.Descent),
        new(ConclaveKind.Interceptor, "interceptor", ConclaveRole.Summon, .2F, .1F, 3.2F, 3.2F, .38F, 1.27F, "Hover_Idle", "Cruise", "Cruise", ConclaveAttack.Sortie),
    };
    public static ConclaveDefinition For(ConclaveKind kind) {
        return All[(int)kind];
    }
    /// <summary>Wing 0 follows the adults, wing 1 the first carrier's eight ships.</summary>
    public static int WingBase(ConclaveKind[] adults, int parent) {
        if (parent < 0 || parent >= adults.Length || adults[parent] is not ConclaveKind.Carrier)
            throw new ArgumentOutOfRangeException(nameof(parent));
        // Interceptor indices begin after the last adult, and each carrier earlier in the list
        // reserves CarrierLiving of them. With carriers at 36 and 37 in a 38-entry army, the first
        // carrier's slots start at 38 and the second's at 46.
        int result = adults.Length;
        for (int carrier = 0; carrier < parent; carrier++)
            if (adults[carrier] == ConclaveKind.Carrier) result += CarrierLiving;
        return result;
    }
    public static bool TryFind(string text, out ConclaveDefinition definition) {
        // Underscores and hyphens are dropped only for the Id test, so "Dark-Templar" matches
        // "darktemplar", while the Prefab test needs the whole name. The first match in All order
        // wins, and null text throws at Replace.
        foreach (ConclaveDefinition candidate in All)
            if (text.Replace("_", "").Replace("-", "").Equals(candidate.Id, StringComparison.OrdinalIgnoreCase) ||
                text.Equals(candidate.Prefab, StringComparison.OrdinalIgnoreCase)) {
                definition = candidate;
                return true;
            }
        definition = null;
        return false;
    }
    /// <summary>
    /// The order is the 28 line units, then capacity − 54 extras cycling Zealot, Adept, Stalker,
    /// Phoenix, then the support and elite units, with the two Carriers last. Capacity 57 adds a
    /// Zealot, an Adept and a Stalker; capacity 100 returns 84 kinds.
    /// </summary>
    public static ConclaveKind[] Army(int capacity) {
        if (capacity is < ArmyMinimum or > ArmyMaximum) throw new ArgumentOutOfRangeException(nameof(capacity));
        List<ConclaveKind> result = new();
        Fill(ConclaveKind.Zealot, Zealots);
        Fill(ConclaveKind.Adept, Adepts);
        Fill(ConclaveKind.Stalker, Stalkers);
        Fill(ConclaveKind.DarkTemplar, Darks);
        Fill(ConclaveKind.Phoenix, Phoenixes);
        ConclaveKind[] suffix = {ConclaveKind.Zealot, ConclaveKind.Adept, ConclaveKind.Stalker, ConclaveKind.Phoenix};
        for (int i = 0; i < capacity - ArmyMinimum; i++) result.Add(suffix[i % suffix.Length]);
        Fill(ConclaveKind.Sentry, 1);
        Fill(ConclaveKind.HighTemplar, 2);
        Fill(ConclaveKind.Immortal, 2);
        Fill(ConclaveKind.Archon, 2);
        Fill(ConclaveKind.Colossus, 1);
        Fill(ConclaveKind.Carrier, 2);
        return [.. result];
        void Fill(ConclaveKind kind, int count) {
            for (int i = 0; i < count; i++) result.Add(kind);
        }
    }
    public static string Clip(ConclaveAttack attack) => attack switch {
        ConclaveAttack.TwinCut => "Twin_Cut",
        ConclaveAttack.Lunge => "Lunge",
        ConclaveAttack.Resonance => "Resonance_Bolt",
        ConclaveAttack.Shade => "Shade_Shift",
        ConclaveAttack.Disruptor => "Disruptor_Bolt",
        ConclaveAttack.Blink => "Blink_Retreat",
        ConclaveAttack.Cleave => "Ambush_Cleave",
        ConclaveAttack.Spin => "Spin_Reap",
        ConclaveAttack.IonPair => "Ion_Pair",
        ConclaveAttack.Strafe => "Low_Strafe",
        ConclaveAttack.Guardian => "Guardian_Pulse",
        ConclaveAttack.Barrier => "Force_Barrier",
        ConclaveAttack.Storm => "Psionic_Storm",
        ConclaveAttack.Feedback => "Feedback_Lance",
        ConclaveAttack.CannonPair => "Cannon_Pair",
        ConclaveAttack.Overload => "Overload",
        ConclaveAttack.Lash => "Psionic_Lash",
        ConclaveAttack.Ring => "Expanding_Ring",
        ConclaveAttack.Thermal => "Thermal_Sweep",
        ConclaveAttack.CoreVent => "Core_Vent",
        ConclaveAttack.Launch => "Launch_Wing",
        ConclaveAttack.Lance => "Prow_Lance",
        ConclaveAttack.Descent => "Overload_Descent",
        ConclaveAttack.Sortie => "Attack_Pass",
        _ => "",
    };
    /// <summary>
    /// CastDuration divides an attack's authored length by this rate, so a Shade clip authored at 2
    /// lasts .2.
    /// </summary>
    public static float AttackRate(ConclaveAttack attack) => attack switch {
        ConclaveAttack.Shade => 10F,
        ConclaveAttack.TwinCut => 1.5F,
        _ => 1,
    };
    public static float CastDuration(ConclaveAttack attack, float authored) {
        // Ring ignores both the authored length and the rate.
        return attack == ConclaveAttack.Ring ? 1.2F : authored / AttackRate(attack);
    }
    /// <summary>
    /// Requires authority, finite values, a positive duration, a start of 0 or more, time not
    /// running backwards, and a step of at most .2. With duration 1, before .95 and now 1.02,
    /// CanStep is false but CanFinish is true; the next step starts at 1.02 and cannot finish
    /// again.
    /// </summary>
    static bool Timely(bool authority, float before, float now, float duration) =>
        authority && !float.IsNaN(before) && !float.IsInfinity(before) && !float.IsNaN(now) &&
        !float.IsInfinity(now) && !float.IsNaN(duration) && !float.IsInfinity(duration) &&
        duration > 0 && before >= 0 && now >= before && now - before <= .2F;
    /// <summary>A local, timely age in the closed visual window.</summary>
    public static bool CanStep(bool authority, float before, float now, float duration) =>
        Timely(authority, before, now, duration) && now <= duration;
    /// <summary>True once, only when this step carries the age across completion.</summary>
    public static bool CanFinish(bool authority, float before, float now, float duration) =>
        Timely(authority, before, now, duration) && before < duration && now >= duration;
    /// <summary>Map a cycle phase to real position along its clip.</summary>
    public static float GaitPhase(float phase, float distance, float authoredSpeed, float seconds) {
        // Bad distance, speed or clip length returns the phase unchanged and unwrapped.
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0 ||
            authoredSpeed <= 0 || seconds <= 0) return phase;
        // Speed × seconds is the ground one cycle covers. Phase .9 with distance .5, speed 2 and
        // seconds 1 gives 1.15, which the floor step wraps to .15.
        float next = phase + distance / (authoredSpeed * seconds);
        return next - (float)Math.Floor(next);
    }
}
public sealed class ConclaveDefinition {
    public ConclaveKind Kind { get; }
    public string Id { get; }
    public string Prefab => "Beyond_Conclave" + Kind;
    public ConclaveRole Role { get; }
    public float Health { get; }
    public float Damage { get; }
    public float AuthoredWalk { get; }
    public float AuthoredRun { get; }
    public float Scale => Kind == ConclaveKind.Zealot ? .7F : 1;
    /// <summary>
    /// Scale shrinks only Zealots, so Zealot walk is 1.4 × 1 × .7 = .98 and Stalker walk is 1.4 ×
    /// 1.5 = 2.1.
    /// </summary>
    public float Walk => AuthoredWalk * TravelScale * Scale;
    public float Run => AuthoredRun * TravelScale * Scale;
    float TravelScale => Kind switch {
        ConclaveKind.Zealot => 1,
        ConclaveKind.Adept => 1.4F,
        ConclaveKind.Stalker => 1.5F,
        ConclaveKind.DarkTemplar => 1.3F,
        ConclaveKind.Phoenix => 2,
        ConclaveKind.Sentry => 2,
        ConclaveKind.HighTemplar => 1.85F,
        ConclaveKind.Immortal => 5F / 3F,
        ConclaveKind.Archon => 1.4F,
        ConclaveKind.Colossus => 1.5F,
        ConclaveKind.Carrier => 2,
        ConclaveKind.Interceptor => 2.5F,
        _ => 1,
    };
    public float Radius { get; }
    public float Height { get; }
    public bool Flying => Kind is ConclaveKind.Phoenix or ConclaveKind.Sentry or ConclaveKind.Carrier or ConclaveKind.Interceptor;
    public bool Humanoid => Kind is
        ConclaveKind.Zealot or ConclaveKind.Adept or
        ConclaveKind.DarkTemplar or ConclaveKind.HighTemplar;
    public string Idle { get; }
    public string WalkClip { get; }
    public string RunClip { get; }
    public ConclaveAttack[] Attacks { get; }
    internal ConclaveDefinition(ConclaveKind kind, string id, ConclaveRole role, float hp, float damage,
        float walk, float run, float radius, float height, string idle, string walkClip, string runClip,
        params ConclaveAttack[] attacks) {
        Kind = kind; Id = id; Role = role; Health = hp; Damage = damage; AuthoredWalk = walk; AuthoredRun = run;
        Radius = radius;
        Height = height; Idle = idle; WalkClip = walkClip; RunClip = runClip; Attacks = attacks;
    }
}

public static class ConclaveShieldRules {
    /// <summary>Authored data must supply shield-only HP for Tier 2;
    /// Tier 1 preserves the legacy 35% recorded layout.</summary>
    public static int Layout(int recorded, bool reconstructed, bool hasHealth, bool hasShieldEvidence) {
        // A nonzero recorded layout is kept. With none recorded, any of the three flags selects
        // layout 1, and only when all are false is 2 chosen.
        return recorded == 0 ? reconstructed || hasHealth || hasShieldEvidence ? 1 : 2 : recorded;
    }
    /// <summary>
    /// A body maximum of 100 starts with 900 shield in layout 2 and 35 otherwise.
    /// </summary>
    public static float InitialShield(int layout, float bodyMaximum) =>
        bodyMaximum * (layout == 2 ? ShieldPerBody : .35F);
    public const float BodyFraction = .135F, ShieldPerBody = 9F;
}
