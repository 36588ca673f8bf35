/*
 * Holds the balance tables and geometry for three void creature kinds. VoidCreatureRules maps each
 * kind and attack to health, prefab, phase, timing, damage and reach. VoidLocomotion and
 * VoidPounceContact build on those tables: engagement limits scale the reach constants, and pounce
 * contact reads the pounce's wind-up and active times. VoidModelBlueprint.Create picks a builder
 * by kind that fills a bone list and a part list. The builders add each bone after the bone it
 * names as parent. Geometry turns a part's shape name into an unindexed prism mesh.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Beyond.Core;

/// <summary>
/// Pure lookup functions with no state. Attack timings split into wind-up, active and recovery, and
/// Duration adds the three back together.
/// </summary>
public static class VoidCreatureRules
{
    public const int MaximumAdds = 3;
    public const int LifetimeAdds = 6;
    /// <summary>
    /// ClawReach, PounceReach and ShardReach also feed VoidLocomotion.EngageDistance, which scales
    /// them by 0.8 before comparing distances.
    /// </summary>
    public const float ClawReach = 4.2f;
    public const float ClawArc = 75;
    public const float PounceReach = 8f;
    public const float PounceRadius = 2.2f;
    public const float SweepReach = 7f;
    public const float SweepArc = 100;
    public const float FractureReach = 16;
    public const float AdvanceReach = 10f;
    public const float PulseInner = 3;
    public const float PulseOuter = 17;
    /// <summary>
    /// ShardReach is also the engagement basis for Rupture, which has no reach of its own here.
    /// </summary>
    public const float ShardReach = 44;
    public const float ShardSpeed = 12;
    public const float RuptureRadius = 3f;

    /// <summary>
    /// Any kind other than Eidolon or Stalker falls through to the cantor prefab. Create makes the
    /// same choice by building the caster model in that case.
    /// </summary>
    public static string Prefab(VoidKind kind) => kind switch
    {
        VoidKind.Eidolon => "Beyond_VoidEidolon",
        VoidKind.Stalker => "Beyond_Riftstalker",
        _ => "Beyond_HollowCantor"
    };
    /// <summary>
    /// Uses the same fallback as Prefab, so an unlisted kind gets 1400.
    /// </summary>
    public static float Health(VoidKind kind) => kind switch
    {
        VoidKind.Eidolon => 45000,
        VoidKind.Stalker => 1800,
        _ => 1400
    };
    /// <summary>
    /// Thresholds are inclusive. For example 0.65 gives 1 and 0.3 gives 2. NaN fails both
    /// comparisons and gives 0.
    /// </summary>
    public static int Phase(float fraction) => fraction <= .3f ? 2 : fraction <= .65f ? 1 : 0;
    /// <summary>
    /// Bit 1 marks phase 1 reached and bit 2 marks phase 2 reached, and bits already in handled are
    /// cleared. With fraction 0.2 and handled 1, the result is (1|2)&amp;~1 = 2. A drop straight
    /// from 0.7 to 0.2 with handled 0 returns 3, so both thresholds show up in one call.
    /// </summary>
    public static int NewThresholds(float fraction, int handled) => ((Phase(fraction) >= 1 ? 1 : 0) | (Phase(fraction) >= 2 ? 2 : 0)) & ~handled;
    /// <summary>
    /// Unlisted attacks get no wind-up, so for them the live window opens at age 0.
    /// </summary>
    public static float Windup(VoidAttack attack) => attack switch
    {
        VoidAttack.Sweep => .65f,
        VoidAttack.ReturnSweep => .6f,
        VoidAttack.Fracture => 1.05f,
        VoidAttack.Pulse => 1.3f,
        VoidAttack.Advance => .9f,
        VoidAttack.Pounce => .15f,
        VoidAttack.Claw => .5f,
        VoidAttack.Shards => .7f,
        VoidAttack.Rupture => 1.05f,
        VoidAttack.Summon => 1.5f,
        VoidAttack.Brood => 1.2f,
        _ => 0
    };
    /// <summary>
    /// The default of .2 covers Rupture, Summon, Brood and any other unlisted attack.
    /// </summary>
    public static float Active(VoidAttack attack) => attack switch
    {
        VoidAttack.Sweep or VoidAttack.ReturnSweep => .28f,
        VoidAttack.Pulse => 1.4f,
        VoidAttack.Fracture => .9f,
        VoidAttack.Advance => .85f,
        VoidAttack.Pounce => .7f,
        VoidAttack.Claw => .34f,
        VoidAttack.Shards => 4f,
        _ => .2f
    };
    // Monotonically sampled presentations must open damage at a declared
    // point rather than inferring it from a different animation's phases.
    public static float StrikeDelay(VoidAttack attack) =>
        attack is VoidAttack.Sweep or VoidAttack.ReturnSweep or VoidAttack.Claw
            ? Active(attack) * .45f : 0f;
    /// <summary>
    /// Every attack not listed, Pulse and Summon among them, recovers for 1.05 seconds.
    /// </summary>
    public static float Recovery(VoidAttack attack) => attack switch
    {
        VoidAttack.Claw => .5f,
        VoidAttack.Pounce => .75f,
        VoidAttack.Sweep => .75f,
        VoidAttack.ReturnSweep => .85f,
        VoidAttack.Shards => .85f,
        _ => 1.05f
    };
    /// <summary>
    /// Claw gives .5 + .34 + .5 = 1.34 seconds. Sweep gives .65 + .28 + .75 = 1.68 seconds.
    /// </summary>
    public static float Duration(VoidAttack attack) => Windup(attack) + Active(attack) + Recovery(attack);
    /// <summary>
    /// Summon, Brood and unlisted attacks deal 0.
    /// </summary>
    public static float Damage(VoidAttack attack) => attack switch
    {
        VoidAttack.Sweep => 240,
        VoidAttack.ReturnSweep => 230,
        VoidAttack.Fracture => 350,
        VoidAttack.Pulse => 300,
        VoidAttack.Advance => 320,
        VoidAttack.Pounce => 240,
        VoidAttack.Claw => 190,
        VoidAttack.Shards => 160,
        VoidAttack.Rupture => 190,
        _ => 0
    };

    // An attack's shared-health share; summoning and unlisted attacks have none.
    public static float SpiritShare(VoidAttack attack) => attack switch
    {
        VoidAttack.Sweep or VoidAttack.ReturnSweep or VoidAttack.Pounce => .25f,
        VoidAttack.Fracture or VoidAttack.Advance => .3f,
        VoidAttack.Pulse => .7f,
        VoidAttack.Claw => .2f,
        VoidAttack.Shards => .6f,
        VoidAttack.Rupture => .65f,
        _ => 0
    };

    // The interval in which an attack's damage is live: from the end of its wind-up
    // to the end of its active phase. NaN and infinite ages are never live.
    public static bool IsWindowLive(double age, VoidAttack attack) =>
        !double.IsNaN(age) && !double.IsInfinity(age) &&
        age >= Windup(attack) && age <= Windup(attack) + Active(attack);
}

/// <summary>
/// Distance and gait helpers. All of them treat non-finite input as not engaging, not approaching
/// or not stepping.
/// </summary>
public static class VoidLocomotion
{
    /// <summary>
    /// The boss approaches only when strictly farther than this. At exactly 6.5, or at a NaN or
    /// infinite distance, BossMustApproach is false.
    /// </summary>
    public const float BossEngageRange = 6.5f;
    /// <summary>
    /// Metres covered per full gait cycle. PhaseStep uses the boss value by default, and a caller
    /// must pass HunterCycleMetres explicitly.
    /// </summary>
    public const float BossCycleMetres = 3.2f;
    public const float HunterCycleMetres = 2.6f;
    public const float HunterSpeed = 5.85f;
    public const float HunterRunSpeed = 9.75f;
    public const float EngageFraction = .8f;

    // A fixed fraction of each attack's reach; attacks without a reach give zero,
    // which CanEngage never accepts.
    public static float EngageDistance(VoidAttack attack) => EngageFraction * attack switch
    {
        VoidAttack.Claw => VoidCreatureRules.ClawReach,
        VoidAttack.Pounce => VoidCreatureRules.PounceReach,
        VoidAttack.Shards or VoidAttack.Rupture => VoidCreatureRules.ShardReach,
        _ => 0
    };

    /// <summary>
    /// For Claw the limit is 0.8 × 4.2 = 3.36, so 3.3 engages and 3.4 does not. Attacks whose limit
    /// is 0, such as Sweep, never engage, even at distance 0.
    /// </summary>
    public static bool CanEngage(VoidAttack attack, float distance)
    {
        var limit = EngageDistance(attack);
        return float.IsFinite(distance) && distance >= 0f && limit > 0f && distance <= limit;
    }

    public static bool BossMustApproach(float distance) =>
        float.IsFinite(distance) && distance > BossEngageRange;

    /// <summary>
    /// Returns radians of gait phase. Speed is capped at 20 and dt at .1, then multiplied by 2π per
    /// cycle length. With speed 4, dt .05 and the 3.2 m boss cycle: 4 × .05 × 1.9635 ≈ 0.393 rad.
    /// Speeds at or below .04 count as standing still and give 0.
    /// </summary>
    public static float PhaseStep(float horizontalSpeed, float dt, float cycleMetres = BossCycleMetres) =>
        !float.IsFinite(horizontalSpeed) || !float.IsFinite(dt) || !float.IsFinite(cycleMetres) ||
        horizontalSpeed <= .04f || dt <= 0 || cycleMetres <= 0 ? 0f
            : Math.Min(horizontalSpeed, 20f) * Math.Min(dt, .1f) * ((float)(Math.PI * 2) / cycleMetres);
}

/// <summary>
/// A named joint. Parent holds the parent bone's name, and an empty string marks the root. Position
/// is a new three-element array for each instance.
/// </summary>
public sealed class VoidBone
{
    public string Name { get; }
    public string Parent { get; }
    public float[] Position { get; }
    public VoidBone(string name, string parent, float x, float y, float z) { Name = name; Parent = parent; Position = new[] { x, y, z }; }
}

/// <summary>
/// One mesh piece attached to a bone by name. Shape chooses the cross-section in Geometry. The
/// builders use material indices 0 to 2.
/// </summary>
public sealed class VoidPart
{
    public string Bone { get; }
    public string Shape { get; }
    public int Material { get; }
    public float[] Position { get; }
    public float[] Size { get; }
    public float[] Rotation { get; }
    public VoidPart(string bone, string shape, int material, float x, float y, float z, float sx, float sy, float sz, float rx, float ry, float rz)
    { Bone = bone; Shape = shape; Material = material; Position = new[] { x, y, z }; Size = new[] { sx, sy, sz }; Rotation = new[] { rx, ry, rz }; }
}

public sealed class VoidModelBlueprint
{
    public List<VoidBone> Bones { get; } = [];
    public List<VoidPart> Parts { get; } = [];
    /// <summary>
    /// Bones are linked only by name strings, so a misspelt parent is not detected here.
    /// </summary>
    private void Bone(string name, string parent, float x, float y, float z) => Bones.Add(new(name, parent, x, y, z));
    /// <summary>
    /// The argument order differs from the VoidPart constructor: position and size come first, then
    /// material, shape and rotation. By default a part is material 0, a shell, with no rotation.
    /// </summary>
    private void Part(string bone, float x, float y, float z, float sx, float sy, float sz, int mat = 0, string shape = "shell", float rx = 0, float ry = 0, float rz = 0)
        => Parts.Add(new(bone, shape, mat, x, y, z, sx, sy, sz, rx, ry, rz));

    /// <summary>
    /// Each call returns a new blueprint with freshly filled lists.
    /// </summary>
    public static VoidModelBlueprint Create(VoidKind kind)
    {
        var m = new VoidModelBlueprint();
        if (kind == VoidKind.Eidolon) m.Boss();
        else if (kind == VoidKind.Stalker) m.Hunter();
        else m.Caster();
        return m;
    }

    /// <summary>
    /// Body is the root, 2.15 up. The side loop mirrors left (-1) and right (+1) by negating x
    /// offsets and z rotations, then shared centre parts and the right-arm blade follow.
    /// </summary>
    private void Boss()
    {
        Bone("body", "", 0, 2.15f, 0); Bone("chest", "body", 0, 1, 0); Bone("head", "chest", 0, 1.05f, 0); Bone("core", "chest", 0, 0, .12f);
        Part("body", 0, 0, 0, 1.15f, .62f, .65f); Part("body", 0, -.3f, .28f, .48f, .65f, .22f, 1, "shell", 0, 0, 180);
        for (int side = -1; side <= 1; side += 2)
        {
            string s = side < 0 ? "L" : "R";
            // The hand bone is added only when side is positive, so only the right arm has a hand.
            Bone("arm" + s, "chest", side * .92f, .43f, 0); Bone("fore" + s, "arm" + s, side * .12f, -.9f, 0); if (side > 0) Bone("handR", "foreR", .24f, -.7f, .31f);
            Bone("leg" + s, "body", side * .44f, -.13f, 0); Bone("shin" + s, "leg" + s, 0, -.98f, 0); Bone("foot" + s, "shin" + s, 0, -.8f, .15f);
            // A continuous helix of overlapping plates and sockets. There is no
            // detached card or decorative disc: each part is intentionally seated
            // into a neighbour rather than floating in front of the body.
            Part("chest", side * .57f, .1f, 0, .36f, 1.15f, .62f, 0, "shell", 0, 0, -12 * side);
            Part("chest", side * .37f, .55f, .03f, .76f, .3f, .67f, 0, "shell", 0, 0, 20 * side);
            Part("chest", side * .4f, -.47f, .07f, .64f, .3f, .59f, 0, "shell", 0, 0, -28 * side);
            // Three bands step inward and down. Band 0 sits at x = .49·side, y = .32 with z
            // rotation 24·side. Band 2 sits at x = .42·side, y = -.28 with z rotation -24·side.
            for (int band = 0; band < 3; band++) Part("chest", side * (.49f - band * .035f), .32f - band * .3f, .32f, .42f, .105f, .27f, 1, "shell", 0, 0, side * (24 - 24 * band));
            Part("arm" + s, side * .13f, -.12f, 0, .9f, .65f, .85f, 0, "shell", 0, 0, 20 * side);
            Part("arm" + s, side * .36f, .1f, -.04f, .42f, .35f, .35f, 1, "shell", 0, 0, -25 * side);
            Part("arm" + s, 0, -.57f, 0, .44f, .82f, .48f, 0, "shell", 0, 0, -8 * side);
            Part("arm" + s, 0, -.52f, .235f, .14f, .6f, .04f, 2, "shell", 0, 0, -8 * side);
            Part("fore" + s, 0, -.48f, 0, .55f, .95f, .57f, 0, "shell", 0, 0, 7 * side);
            Part("fore" + s, 0, -.52f, .29f, .3f, .7f, .07f, 1, "shell", 0, 0, 7 * side);
            Part("fore" + s, 0, -.99f, .08f, .44f, .34f, .48f, 0, "shell");
            // Toe x offsets are -.13, 0 and .13 for toe = 0, 1 and 2.
            for (int toe = 0; toe < 3; toe++) Part("fore" + s, (toe - 1) * .13f, -1.16f, .2f, .12f, .3f, .15f, 1, "shell", -20, 0, 0);
            Part("body", side * .52f, -.3f, .02f, .44f, .84f, .7f, 0, "shell", 0, 0, 18 * side);
            Part("leg" + s, 0, -.46f, 0, .51f, .94f, .62f, 0, "shell", 0, 0, 4 * side);
            Part("leg" + s, 0, -.51f, .31f, .18f, .53f, .045f, 1, "shell");
            Part("shin" + s, 0, -.43f, 0, .42f, .87f, .48f, 0, "shell");
            Part("shin" + s, 0, -.44f, .245f, .08f, .65f, .035f, 2, "shell");
            Part("foot" + s, 0, -.03f, .05f, .56f, .3f, .89f, 0, "shell");
            Part("head", side * .2f, .05f, 0, .34f, .53f, .5f, 0, "shell", 0, 0, -9 * side);
            Part("head", side * .28f, .32f, -.04f, .27f, .44f, .31f, 1, "shell", 0, 0, -18 * side);
            Part("head", side * .13f, .04f, .29f, .13f, .065f, .025f, 2, "shell", 0, 0, 14 * side);
        }
        Part("head", 0, -.21f, .02f, .39f, .23f, .4f, 0, "shell");
        Part("head", 0, -.05f, .28f, .065f, .42f, .06f, 2, "shell");
        Part("chest", 0, .04f, -.3f, .31f, 1.2f, .25f, 0, "shell");
        Part("core", 0, 0, 0, .42f, .62f, .42f, 2, "crystal", 0, 0, 18);
        Part("core", 0, 0, 0, .56f, .21f, .56f, 1, "crystal", 0, 45, 0);
        // Both blade parts hang only on foreR, so the boss is armed on one side.
        Part("foreR", .37f, -.55f, .08f, .33f, 1.85f, .3f, 0, "blade", 0, 0, -15);
        Part("foreR", .57f, -.54f, .08f, .1f, 1.7f, .13f, 2, "blade", 0, 0, -15);
        // The back bands use negative z, behind the chest, each tilted -20 about x.
        for (int band = 0; band < 3; band++) Part("chest", 0, .4f - band * .35f, -.4f, .35f, .25f, .29f, 1, "shell", -20, 0, 0);
    }

    /// <summary>
    /// The root body carries the thorax forward (+z) and the abdomen behind it. The tail chain
    /// hangs from the abdomen. Each side then adds its own neck/head/jaw chain, two legs and a
    /// sickle arm.
    /// </summary>
    private void Hunter()
    {
        Bone("body", "", 0, .98f, -.12f); Bone("thorax", "body", 0, .02f, .35f);
        Bone("abdomen", "body", 0, 0, -.48f); Bone("head", "thorax", 0, .02f, .67f);
        Bone("tail", "abdomen", 0, .03f, -.47f); Bone("tailtip", "tail", 0, 0, -.72f);
        // The hunter is treated as a stalking insect: two joined body masses,
        // four articulated legs, segmented sickle arms and overlapping chitin,
        // rather than an animal with separate shoulders and hind quarters.
        Part("thorax", 0, .15f, .35f, .64f, .28f, .55f);
        Part("abdomen", 0, .1f, -.15f, .54f, .3f, .52f);
        Part("body", 0, .02f, -.08f, .12f, 1.15f, .12f, 2, "shell", 90, 0, 0);
        // Dorsal bands sit at z = -.57, -.22 and .13, each with a thin material 2 strip just above
        // it.
        for (int band = 0; band < 3; band++)
        {
            Part("body", 0, .27f, -.57f + band * .35f, .39f, .18f, .4f, 1, "shell", 8, 0, 0);
            Part("body", 0, .37f, -.57f + band * .35f, .035f, .035f, .22f, 2, "shell", 0, 0, 0);
        }
        for (int side = -1; side <= 1; side += 2)
        {
            string s = side < 0 ? "L" : "R";
            // These chains hang from the shared head bone, giving headL/headR and jawL/jawR,
            // distinct from "head" itself.
            Bone("neck" + s, "head", side * .24f, .045f, -.08f); Bone("head" + s, "neck" + s, 0, .025f, .16f); Bone("jaw" + s, "head" + s, 0, -.08f, .06f);
            Part("neck" + s, 0, 0, .04f, .24f, .22f, .35f);
            Part("thorax", side * .23f, .02f, .41f, .22f, .26f, .6f, 0, "shell", 0, side * 12, 0);
            // Four side ridges at z = -.5, -.2, .1 and .4.
            for (int ridge = 0; ridge < 4; ridge++) Part("body", side * .25f, -.025f, -.5f + ridge * .3f, .15f, .39f, .18f, 1, "shell", 0, 0, -22 * side);
            for (int pair = 0; pair < 2; pair++)
            {
                // Produces names such as "frontL" or "rearR". The lower and foot bones append
                // "lower" and "foot", as in "frontLlower", which the Part calls must match
                // exactly.
                string leg = (pair == 0 ? "front" : "rear") + s;
                // Front legs hang from the thorax and rear legs from the abdomen. Each leg is a
                // three-bone chain, so the hunter has four legs and twelve leg bones in all.
                Bone(leg, pair == 0 ? "thorax" : "abdomen", side * .28f, -.03f, pair == 0 ? -.03f : -.14f);
                Bone(leg + "lower", leg, side * .28f, -.35f, pair == 0 ? -.14f : .14f);
                Bone(leg + "foot", leg + "lower", side * .1f, -.49f, .06f);
                Part(leg, side * .12f, -.12f, 0, .24f, .58f, .26f, 0, "shell", pair == 0 ? 18 : -18, 0, 38 * side);
                Part(leg + "lower", side * .07f, -.24f, 0, .19f, .65f, .2f, 0, "shell", pair == 0 ? -12 : 12, 0, 12 * side);
                Part(leg + "foot", side * .04f, -.02f, .11f, .25f, .13f, .4f, 1, "shell");
                Part(leg, side * .17f, -.09f, -.02f, .24f, .23f, .28f, 1, "shell", 0, 0, -20 * side);
            }
            Bone("sickle" + s, "thorax", side * .37f, .12f, .27f); Bone("hook" + s, "sickle" + s, side * .14f, -.26f, .35f);
            Part("sickle" + s, side * .08f, -.12f, .16f, .24f, .58f, .25f, 0, "shell", -52, 0, 15 * side);
            Part("hook" + s, side * .06f, -.19f, .19f, .2f, .65f, .26f, 0, "blade", -32, 0, -12 * side);
            Part("hook" + s, side * .12f, -.16f, .23f, .04f, .56f, .08f, 2, "blade", -32, 0, -12 * side);
            // The inner loop places a mirrored pair of plates on each side's head and jaw. That
            // gives four head plates and four jaw plates overall.
            for (int side2 = -1; side2 <= 1; side2 += 2)
            {
                Part("head" + s, side2 * .105f, .02f, .23f, .21f, .65f, .32f, 0, "shell", 90, 0, 7 * side2);
                Part("jaw" + s, side2 * .1f, -.06f, .22f, .105f, .4f, .14f, 1, "shell", 80, 0, -8 * side2);
            }
            Part("head" + s, 0, .02f, .23f, .04f, .55f, .06f, 2, "shell", 90, 0, 0);
        }
        Part("tail", 0, 0, -.3f, .26f, .77f, .25f, 0, "shell", 90, 0, 0);
        Part("tailtip", 0, .01f, -.28f, .18f, .68f, .19f, 1, "shell", 90, 0, 0);
        Part("tailtip", 0, .07f, -.45f, .035f, .29f, .05f, 2, "shell", 90, 0, 0);
    }

    /// <summary>
    /// A floating torso with a veil bone per side instead of legs. The core crystal sits slightly
    /// forward inside the chest.
    /// </summary>
    private void Caster()
    {
        Bone("body", "", 0, 1.25f, 0); Bone("chest", "body", 0, .26f, 0); Bone("head", "chest", 0, .6f, 0); Bone("core", "chest", 0, .27f, .05f);
        for (int side = -1; side <= 1; side += 2)
        {
            string s = side < 0 ? "L" : "R";
            Bone("veil" + s, "body", side * .25f, -.28f, 0); Bone("arm" + s, "chest", side * .48f, .26f, 0); Bone("fore" + s, "arm" + s, side * .14f, -.42f, .06f);
            Part("chest", side * .28f, 0, -.01f, .21f, .78f, .43f, 0, "shell", 0, 0, -8 * side);
            Part("arm" + s, side * .12f, -.03f, 0, .46f, .32f, .45f, 0, "shell", 0, 0, 22 * side);
            Part("arm" + s, side * .06f, -.29f, 0, .19f, .57f, .24f, 0, "shell", 0, 0, 14 * side);
            Part("fore" + s, 0, -.24f, .01f, .18f, .53f, .22f, 0, "shell", -22, 0, 0);
            Part("fore" + s, 0, -.48f, .14f, .22f, .23f, .23f, 1, "shell");
            for (int finger = 0; finger < 3; finger++) Part("fore" + s, (finger - 1) * .065f, -.56f, .27f, .06f, .18f, .07f, 1, "shell", -55, 0, 0);
            Part("head", side * .25f, .02f, 0, .22f, .68f, .5f, 0, "shell", 0, 0, -13 * side);
            Part("head", side * .15f, .33f, -.01f, .34f, .17f, .51f, 0, "shell", 0, 0, 26 * side);
            Part("head", side * .2f, .09f, .255f, .035f, .29f, .025f, 2, "shell", 0, 0, -13 * side);
            for (int band = 0; band < 3; band++) Part("chest", side * .22f, .19f - band * .19f, .25f, .26f, .055f, .14f, 1, "shell", 0, 0, side * (28 - 20 * band));
            // Three overlapping veil layers. Only the middle one uses material 1. Layer 2 sits at
            // x = .1·side, z = .28 with z rotation 18·side.
            for (int layer = 0; layer < 3; layer++) Part("veil" + s, side * (-.04f + layer * .07f), -.11f, -.08f + layer * .18f, .27f, .96f, .24f, layer == 1 ? 1 : 0, "shell", -8, 0, side * (8 + 5 * layer));
        }
        Part("head", 0, .08f, -.21f, .47f, .61f, .14f, 0, "shell");
        Part("head", 0, .38f, -.07f, .29f, .31f, .26f, 1, "shell");
        Part("core", 0, 0, 0, .19f, .39f, .19f, 2, "crystal");
        Part("chest", 0, -.3f, .08f, .23f, .3f, .29f, 1, "crystal");
        Part("body", 0, -.55f, .18f, .1f, .53f, .08f, 2, "crystal");
    }

    // Parameterised cross-sections give every organ a distinct silhouette from a
    // square-ish carapace to a thin, paired-edged sickle blade.
    public static (float[] V, int[] T, float[] U) Geometry(string shape)
    {
        // Shell gets 10 sides, plate 8, and spike, crystal, blade or any unknown name 6.
        int sides = shape == "shell" ? 10 : shape == "plate" ? 8 : 6;
        // Shell has six rings and spike three, and every other shape, plate included, four. The
        // widths table below follows the same counts: plate and unknown shapes fall to the default
        // four-entry profile.
        float[] heights = shape == "shell" ? new[] { -.5f, -.39f, -.18f, .18f, .39f, .5f } : shape == "spike" ? new[] { -.5f, -.28f, .5f } : new[] { -.5f, -.32f, .27f, .5f };
        float[] widths = shape switch
        {
            "shell" => new[] { .22f, .7f, 1f, 1f, .7f, .22f },
            "spike" => new[] { .72f, 1f, .015f },
            "crystal" => new[] { .08f, 1f, .83f, .07f },
            "blade" => new[] { .06f, .42f, 1f, .03f },
            _ => new[] { .65f, 1f, .92f, .56f }
        };
        // Vertices are not shared: each triangle appends its own three, so the vertex count is
        // always three times the triangle count.
        var verts = new List<float>(); var tris = new List<int>(); var uv = new List<float>();
        void Vertex(int ring, int side)
        {
            // For plate, the offset of 0.3926991 (π/8, half of the 45° step between its 8 sides)
            // moves vertices so that flat faces centre on the axes.
            float angle = (float)(Math.PI * 2 * side / sides) + (shape == "plate" ? .3926991f : 0);
            // Blades shift sideways by .65 × height², curving both tips the same way. At height
            // ±.5 the shift is .1625, and at the blade's middle rings it is smaller.
            float spread = shape == "blade" ? heights[ring] * heights[ring] * .65f : 0;
            // The radius is half the ring width, so a ring of width 1 spans one unit across before
            // the part's Size is applied.
            verts.Add((float)Math.Cos(angle) * .5f * widths[ring] + spread);
            verts.Add(heights[ring]);
            verts.Add((float)Math.Sin(angle) * .5f * widths[ring]);
            // Side can equal sides on the closing edge, so the seam gets u = 1 instead of wrapping
            // to 0.
            uv.Add((float)side / sides);
            uv.Add(heights[ring] + .5f);
        }
        void Triangle(int r0, int s0, int r1, int s1, int r2, int s2)
        {
            // The index of the first of the three vertices about to be appended.
            int i = verts.Count / 3;
            Vertex(r0, s0); Vertex(r1, s1); Vertex(r2, s2);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
        }
        // At side = sides-1, side+1 equals sides. Its angle is 2π, the same point as side 0, which
        // closes each ring.
        for (int ring = 0; ring < heights.Length - 1; ring++)
            for (int side = 0; side < sides; side++)
            {
                // Each quad between two rings is split into two triangles that share its diagonal.
                Triangle(ring, side, ring + 1, side, ring + 1, side + 1);
                Triangle(ring, side, ring + 1, side + 1, ring, side + 1);
            }
        // Each cap is a fan of sides-2 triangles from vertex 0 of the end ring. The top cap lists
        // its corners in reverse order so it faces the other way. A shell ends with 5 × 10 × 2 + 2
        // × 8 = 116 triangles.
        for (int side = 1; side < sides - 1; side++)
        {
            Triangle(0, 0, 0, side, 0, side + 1);
            Triangle(heights.Length - 1, 0, heights.Length - 1, side + 1, heights.Length - 1, side);
        }
        // V holds xyz triples, T indexes into them three per triangle, and U holds one uv pair per
        // vertex.
        return (verts.ToArray(), tris.ToArray(), uv.ToArray());
    }
}

// Follows a pounce's sampled positions and yields the travelled segment that
// overlaps the attack's active window. Samples of the same sequence must advance
// in age by no more than MaximumSampleGap to be joined into a segment; a sample
// that does not advance, or an invalid one, breaks the chain.
public sealed class VoidPounceContact
{
    public const float MaximumSampleGap = .25f;
    /// <summary>
    /// The last accepted sample. Clearing _sampled makes the next call start a new chain.
    /// </summary>
    private bool _sampled;
    private int _sequence;
    private float _age;
    private Vector3 _position;
    public void Reset() => _sampled = false;
    /// <summary>
    /// Returns true when the pounce's damage window is live at this sample. from and to hold the
    /// swept segment, or collapse to the current position when no earlier sample joins it.
    /// </summary>
    public bool Sample(int sequence, float age, Vector3 position, out Vector3 from, out Vector3 to)
    {
        from = to = position;
        // A negative or non-finite age, or a non-finite position, drops the chain and never
        // reports contact.
        if (!float.IsFinite(age) || age < 0f || !Finite(position)) { Reset(); return false; }
        bool same = _sampled && sequence == _sequence;
        var gap = age - _age;
        bool contiguous = same && gap > 0f && gap <= MaximumSampleGap;
        // The old sample must be captured here, before the fields are overwritten, because the
        // segment interpolates from it.
        var oldAge = _age; var oldPosition = _position;
        _sampled = true; _sequence = sequence; _age = age; _position = position;
        // A repeated or backward age in the same sequence ends the chain. The sample just stored
        // is discarded too, so the next call starts fresh.
        if (same && gap <= 0f) { Reset(); return false; }
        // For a pounce the window runs from .15 to .85 seconds.
        float start = VoidCreatureRules.Windup(VoidAttack.Pounce);
        float end = start + VoidCreatureRules.Active(VoidAttack.Pounce);
        if (age < start) return false;
        // If the previous sample was at age .1 at point A and this one is at .3 at B, the gap is
        // .2. The overlap runs .15–.3, so from = Lerp(A, B, .25) and to = B. A previous age of .8
        // with a current age of .95 is clipped to .8–.85 and still returns true.
        if (contiguous && oldAge < end)
        {
            var overlapBegin = Math.Max(oldAge, start);
            var overlapEnd = Math.Min(age, end);
            if (overlapBegin <= overlapEnd)
            {
                from = Vector3.Lerp(oldPosition, position, (overlapBegin - oldAge) / gap);
                to = Vector3.Lerp(oldPosition, position, (overlapEnd - oldAge) / gap);
                return true;
            }
        }
        // With no joinable earlier sample, contact is a single point that is live only while age
        // is within the window.
        return age <= end;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps it to the ends. A segment shorter than 0.001
    /// is treated as the point from.
    /// </summary>
    public static Vector3 ClosestPoint(Vector3 point, Vector3 from, Vector3 to)
    {
        var line = to - from; var lengthSquared = line.LengthSquared();
        return lengthSquared <= .000001f ? from
            : from + line * Math.Clamp(Vector3.Dot(point - from, line) / lengthSquared, 0f, 1f);
    }

    private static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
