/*
 * Runs a ritual on the network owner of a creature: a cast stores a projectile's origin, velocity
 * and launch time in the ZDO, each frame sweeps its path since the previous frame for walls or
 * hostile bodies, and on contact reserves six children that TrySpawn places one per paced attempt
 * near the impact. Update drives the sweep, then placement, then wave clearing, while CanCast and
 * Launch are called from outside and share the same ZDO keys. Durable state lives in the ZDO so a
 * new owner resumes it, while _wasOwner and _previousAge belong to this instance and reset on
 * handoff.
 */
using System;

using Beyond.Core;

using Jotunn.Managers;

using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Owner-side lifetime of the brood ritual: projectile rail sweep and placement of reserved children.</summary>
internal sealed class VoidBrood : MonoBehaviour
{
  /// <summary>
  /// Prefix for brood ZDO keys; literal keys written out with the same text, such as the
  /// initialized flag, live in this same key space.
  /// </summary>
  internal const string Key = "mellarel.beyond.void.brood.";

  private ZNetView _view = null!;
  private Character _body = null!;
  /// <summary>
  /// False until this instance has acted as owner; Update treats the change to owner as a handoff
  /// and cancels any flight in progress.
  /// </summary>
  private bool _wasOwner;
  /// <summary>
  /// Launch age in seconds reached by the last sweep, so each frame sweeps only the stretch from
  /// here to the current age.
  /// </summary>
  private double _previousAge;

  /// <summary>
  /// ZDO times are stored as ticks; 25,000,000 ticks reads back as 2.5 seconds.
  /// </summary>
  private static double Seconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;

  private static long Ticks(double seconds) => VoidCreatureAgent.Ticks(seconds);

  private static System.Numerics.Vector3 Numeric(Vector3 v) => new(v.x, v.y, v.z);
  private static Vector3 Unity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

  /// <summary>
  /// Rebuilds the projectile position from the origin and velocity stored at launch, so any peer
  /// reading the ZDO can place it at a given age; missing values default to zero.
  /// </summary>
  internal static Vector3 Position(ZDO zdo, float age)
    => Unity(VoidBroodRules.Position(Numeric(zdo.GetVec3(Key + "origin", Vector3.zero)), Numeric(zdo.GetVec3(Key + "velocity", Vector3.zero)), age));

  /// <summary>The authored focus socket while simulation start is still bare data.</summary>
  internal Vector3 EmissionPoint => transform.TransformPoint(
    VoidRevisionArt.EmitterLocal("eidolon", "Brood_Ritual", VoidCreatureRules.Windup(VoidAttack.Brood), "focus", new Vector3(0, .29f, .13f)));

  /// <summary>The focus socket on the current pose, falling back to the authored emitter.</summary>
  internal Vector3 CurrentEmissionPoint {
    get {
      var anim = GetComponent<VoidRevisionAnimation>();
      var bone = anim.Bone("focus");
      // Transforms the rest position plus the socket offset through the live bone; without that
      // bone the authored emitter position is used.
      return bone != null ? bone.TransformPoint(anim.Rest("focus") + new Vector3(0, .29f, .13f)) : EmissionPoint;
    }
  }

  /// <summary>
  /// Caches the components used by Update, CanCast and Launch; until this runs _view is null and
  /// those members return early.
  /// </summary>
  private void Start() {
    _view = GetComponent<ZNetView>();
    _body = GetComponent<Character>();
  }

  /// <summary>
  /// Runs once per ZDO: the first cast is held back ten seconds from whichever call first
  /// initializes it, and the flag stops later calls from pushing that back.
  /// </summary>
  private static void Initialize(ZDO zdo, double now) {
    if (zdo.GetBool("mellarel.beyond.void.brood.initialized")) return;
    zdo.Set(Key + "nextCast", Ticks(now + 10d));
    zdo.Set("mellarel.beyond.void.brood.initialized", true);
  }

  /// <summary>
  /// Only the living owner may cast, and a cleared wave is settled first so the rules see the
  /// current deadline. The rules get the deadline, cast count, living and reserved children,
  /// whether a projectile flies, and whether another spawn counter on the ZDO is busy.
  /// </summary>
  internal bool CanCast(double now) {
    if (_view == null || !_view.IsValid() || !_view.IsOwner() || _body.IsDead() || _body.GetHealth() <= 0f) return false;
    var zdo = _view.GetZDO();
    Initialize(zdo, now);
    RefreshClearedWave(zdo, now);
    return VoidBroodRules.CanCast(
      now,
      Seconds(zdo.GetLong(Key + "nextCast")),
      zdo.GetInt(Key + "casts"),
      Living(zdo),
      zdo.GetInt(Key + "remaining"),
      zdo.GetInt(Key + "state") == 1,
      zdo.GetInt("mellarel.beyond.void.pending") > 0 || zdo.GetInt("mellarel.beyond.void.remaining") > 0);
  }

  /// <summary>
  /// Stores everything peers need to reproduce the flight and starts the 40-second cooldown at
  /// launch; remaining and impactTime are reset so the new flight starts with no reserved children
  /// and no recorded impact.
  /// </summary>
  internal void Launch(Vector3 aim, double now) {
    if (!CanCast(now)) return;
    var zdo = _view.GetZDO(); var origin = EmissionPoint;
    // Aims 0.05 units above the target point.
    var velocity = Unity(VoidBroodRules.Velocity(Numeric(origin), Numeric(aim + Vector3.up * .05f)));
    zdo.Set(Key + "casts", zdo.GetInt(Key + "casts") + 1);
    zdo.Set(Key + "nextCast", Ticks(now + 40d));
    zdo.Set(Key + "remaining", 0);
    zdo.Set(Key + "impactTime", 0L);
    zdo.Set(Key + "origin", origin); zdo.Set(Key + "velocity", velocity);
    zdo.Set(Key + "launch", Ticks(now)); zdo.Set(Key + "state", 1);
    // The sweep starts at age zero from the emission point.
    _wasOwner = true; _previousAge = 0d;
    // An origin already inside solid geometry cancels the flight at once.
    if (Physics.CheckSphere(origin, .42f, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) zdo.Set(Key + "state", 0);
  }

  /// <summary>
  /// Owner-only per-frame loop: death cancels flight and reservations, an ownership gain resets
  /// transient state, then the rail is swept, children placed and the wave checked for clearing.
  /// </summary>
  private void Update() {
    if (_view == null || !_view.IsValid()) return;
    if (!_view.IsOwner()) { _wasOwner = false; return; }
    var zdo = _view.GetZDO(); var now = VoidCreatureAgent.Now;
    Initialize(zdo, now);
    if (_body.IsDead() || _body.GetHealth() <= 0f) {
      zdo.Set(Key + "state", 0); zdo.Set(Key + "remaining", 0);
      return;
    }
    if (!_wasOwner) {
      _wasOwner = true;
      if (zdo.GetInt(Key + "state") == 1) zdo.Set(Key + "state", 0); // a previous owner cannot prove the rail is still current
      // Reserved children carry over to the new owner but wait 0.65 seconds before the next
      // placement attempt.
      if (zdo.GetInt(Key + "remaining") > 0) zdo.Set("mellarel.beyond.void.nextSpawn", Ticks(now + .65d));
    }
    if (zdo.GetInt(Key + "state") == 1) {
      var age = now - Seconds(zdo.GetLong(Key + "launch"));
      // No clock advance means nothing new to sweep, and _previousAge stays put.
      if (age == _previousAge) return;
      // When the rules reject the segment the flight ends with no impact and no children.
      if (!VoidBroodRules.CanSweep(age, _previousAge, _wasOwner)) zdo.Set(Key + "state", 0);
      else Sweep(zdo, _previousAge, age, now);
      _previousAge = age;
    }
    TrySpawn(zdo, now);
    RefreshClearedWave(zdo, now);
  }

  private static void RefreshClearedWave(ZDO zdo, double now) {
    // While children live the wave stays uncleared; clearing it moves the
    // next cast deadline relative to the clear frame.
    if (Living(zdo) > 0) { zdo.Set("mellarel.beyond.void.brood.waveUncleared", true); return; }
    // A wave clears once, and not while a projectile flies or children are still reserved, since
    // either can still add to it.
    if (!zdo.GetBool("mellarel.beyond.void.brood.waveUncleared") || zdo.GetInt(Key + "state") == 1 || zdo.GetInt(Key + "remaining") > 0) return;
    zdo.Set(Key + "nextCast", Ticks(VoidCombatRevision.ClearedBroodDeadline(Seconds(zdo.GetLong(Key + "nextCast")), now)));
    zdo.Set("mellarel.beyond.void.brood.waveUncleared", false);
  }

  /// <summary>Sweeps the rail since the last frame and records the first wall or hostile contact.</summary>
  private void Sweep(ZDO zdo, double previous, double age, double now) {
    // Splits the frame's travel into slices of about 0.04 seconds, between 1 and 9; a 0.1-second
    // frame gives ceil(2.5) = 3 slices, while a 1-second hitch is capped at 9.
    const float radius = .42f; var steps = Mathf.Clamp(Mathf.CeilToInt((float)(age - previous) / 0.04f), 1, 9);
    var prior = Position(zdo, (float)previous);
    for (var i = 1; i <= steps; i++) {
      var sampleAge = previous + (age - previous) * i / steps;
      var next = Position(zdo, (float)sampleAge); var delta = next - prior;
      var length = delta.magnitude;
      // A slice with no movement is skipped and prior is not advanced.
      if (length < .0001f) continue;
      var dir = delta / length; var impact = next; var normal = -dir; var remaining = length; var hit = false;
      // A wall hit shortens the slice, so only bodies nearer than the wall can take the impact.
      if (Physics.SphereCast(prior, radius, dir, out var wall, length, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) {
        remaining = wall.distance; impact = wall.point; normal = wall.normal; hit = true;
      }
      foreach (var body in Character.GetAllCharacters()) {
        if (VoidCombat.IsHostile(_body, body)) {
          // Ray–sphere test against the body grown by the projectile radius: with offset o and
          // direction d, entry distance is -(o·d) - sqrt((o·d)² - (|o|² - r²)), and a negative
          // discriminant means the path misses.
          var offset = prior - body.GetCenterPoint();
          var combinedRadius = body.GetRadius() + radius;
          var projection = Vector3.Dot(offset, dir);
          var discriminant = projection * projection - (offset.sqrMagnitude - combinedRadius * combinedRadius);
          if (discriminant < 0f) continue;
          // Already overlapping at the slice start counts as contact at distance zero.
          var hitDistance = offset.sqrMagnitude <= combinedRadius * combinedRadius ? 0f : -projection - Mathf.Sqrt(discriminant);
          // Contacts behind the start or beyond the nearest one so far are ignored, so the closest
          // body wins; an exact tie with the wall keeps the wall.
          if (hitDistance < 0f || hitDistance > remaining) continue;
          if (hit && hitDistance == remaining) continue;
          var point = prior + dir * hitDistance;
          // A body whose center lies behind static cover is not hit through the wall.
          if (Physics.Linecast(point, body.GetCenterPoint(), VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) continue;
          remaining = hitDistance;
          // Points from the body centre to the contact; when the two coincide the normalized
          // vector is zero and the reverse travel direction is used.
          normal = (point - body.GetCenterPoint()).normalized;
          if (normal.sqrMagnitude < .01f) normal = -dir;
          // Pulls the impact back by the projectile radius along the normal, toward the body.
          impact = point - normal * radius;
          hit = true;
        }
      }
      // The first slice with any contact ends the flight; later slices are not tested.
      if (hit) {
        zdo.Set(Key + "impact", impact); zdo.Set(Key + "normal", normal);
        zdo.Set(Key + "impactTime", Ticks(now));
        zdo.Set(Key + "state", 2);
        zdo.Set(Key + "attempts", 0);
        // The placement budget starts at contact, not at launch.
        zdo.Set(Key + "deadline", Ticks(now + 20d));
        // Six children are reserved, one per add slot, with the first attempt due after 0.25
        // seconds.
        zdo.Set(Key + "remaining", 6);
        zdo.Set("mellarel.beyond.void.nextSpawn", Ticks(now + .25d));
        return;
      }
      prior = next;
    }
  }

  /// <summary>
  /// A slot counts only for a Beyond_VoidBlob whose parent is this boss and whose health is above
  /// zero; a missing health value reads as 1, so a fresh child counts.
  /// </summary>
  private static bool IsLivingChild(ZDO child, ZDO boss)
    => child != null && child.GetPrefab() == "Beyond_VoidBlob".GetStableHashCode() && child.GetZDOID("mellarel.beyond.void.parent") == boss.m_uid
      && child.GetFloat(ZDOVars.s_health, 1f) > 0f;
  /// <summary>
  /// Counts occupied slots add0 through add5; a slot whose id leads to no such child is not
  /// counted.
  /// </summary>
  private static int Living(ZDO boss) {
    int count = 0;
    for (var i = 0; i < 6; i++) if (IsLivingChild(ZDOMan.instance.GetZDO(boss.GetZDOID(Key + "add" + i)), boss)) count++;
    return count;
  }

  /// <summary>
  /// Places at most one reserved child per call, paced by nextSpawn.
  /// </summary>
  private void TrySpawn(ZDO zdo, double now) {
    var remaining = zdo.GetInt(Key + "remaining");
    if (remaining <= 0) return;
    var attempts = zdo.GetInt(Key + "attempts");
    // Gives up after 20 seconds from contact or 30 attempts, dropping whatever is still reserved.
    if (now > Seconds(zdo.GetLong(Key + "deadline")) || attempts >= 30) {
      zdo.Set(Key + "remaining", 0);
      Debug.LogWarning($"Beyond Eidolon brood: safe placement expired; {remaining} reserved Blobs not constructed.");
      return;
    }
    // Placement attempts are paced by the spawn clock.
    if (now < Seconds(zdo.GetLong("mellarel.beyond.void.nextSpawn"))) return;
    // The clock and attempt count advance before any placement check, so each rejected spot below
    // still uses one of the 30 attempts and waits 0.65 seconds.
    zdo.Set("mellarel.beyond.void.nextSpawn", Ticks(now + .65d));
    zdo.Set(Key + "attempts", attempts + 1);
    int index = -1;
    // Takes the first slot without a living child; if all six are occupied the attempt passes
    // without a spawn.
    for (var i = 0; i < 6; i++) if (!IsLivingChild(ZDOMan.instance.GetZDO(zdo.GetZDOID(Key + "add" + i)), zdo)) { index = i; break; }
    if (index < 0) return;
    var prefab = PrefabManager.Instance.GetPrefab("Beyond_VoidBlob");
    if (prefab == null) { zdo.Set(Key + "remaining", 0); return; }
    var impact = zdo.GetVec3(Key + "impact", transform.position);
    // Each attempt turns a further 137.5 degrees around the impact: attempts 0, 1 and 2 face 0,
    // 137.5 and 275 degrees, at a distance from PlacementRadius.
    var rotation = Quaternion.Euler(0, attempts * 137.5f, 0);
    var spot = impact + rotation * Vector3.forward * VoidBroodRules.PlacementRadius(attempts);
    // Probes from 3 units above the spot to 6 below it and rejects ground whose normal has y under
    // 0.65, steeper than about 49 degrees.
    if (!Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out var ground, 9f, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore) || ground.normal.y < .65f) return;
    spot = ground.point + Vector3.up * .12f;
    // The spot must be visible from just off the impact surface at 0.6 units height, so children
    // do not appear behind walls.
    if (Physics.Linecast(impact + zdo.GetVec3(Key + "normal", Vector3.up) * .15f + Vector3.up * .6f, spot + Vector3.up * .6f, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) return;
    // The child body, not its model art, is what must fit the actual cradle.
    var capsule = prefab.GetComponent<CapsuleCollider>();
    var scale = prefab.transform.localScale.x;
    var capsuleRadius = capsule.radius * scale;
    // Half the distance between the capsule's sphere centres: radius 0.5, height 2 and scale 1
    // give 0.5, and a capsule no taller than its diameter collapses to a sphere.
    var halfLength = Mathf.Max(0f, capsule.height * scale * .5f - capsuleRadius);
    // CapsuleCollider.direction 0, 1 and 2 mean the X, Y and Z axes, turned here by the spawn
    // rotation.
    var axis = rotation * (capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up);
    var center = spot + rotation * (capsule.center * scale);
    if (Physics.CheckCapsule(center - axis * halfLength, center + axis * halfLength, capsuleRadius, VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore)) return;
    foreach (var other in Character.GetAllCharacters()) {
      if (other == null || other.IsDead()) continue;
      var bounds = other.GetComponent<CapsuleCollider>().bounds;
      // Keeps clear of other characters by their larger horizontal half-extent plus the child
      // radius plus 0.35, measured as straight distance from their origin.
      var clearance = Mathf.Max(bounds.extents.x, bounds.extents.z) + capsuleRadius + .35f;
      if ((other.transform.position - spot).sqrMagnitude < clearance * clearance) return;
    }
    // The reservation is taken before the object exists; an invalid view or an exception below
    // does not give it back.
    zdo.Set(Key + "remaining", remaining - 1);
    GameObject? obj = null;
    try {
      obj = Instantiate(prefab, spot, Quaternion.Euler(0, attempts * 137.5f, 0));
      var view = obj.GetComponent<ZNetView>();
      if (!view.IsValid()) { Destroy(obj); return; }
      var child = view.GetZDO();
      child.Set("mellarel.beyond.void.parent", zdo.m_uid);
      child.Set("mellarel.beyond.void.brood.child", true);
      // Recording the child's id in its slot is what makes Living and later slot searches count
      // it.
      zdo.Set(Key + "add" + index, child.m_uid);
      VoidBlobAgent.ConfigureSibling(child, index, now);
      // Reopens the wave so clearing waits for these children to die.
      zdo.Set("mellarel.beyond.void.brood.waveUncleared", true);
    } catch (Exception ex) {
      // On any failure the partial object is removed and the rest of the reservation is dropped.
      if (obj != null) ZNetScene.instance.Destroy(obj);
      zdo.Set(Key + "remaining", 0);
      Debug.LogWarning($"Beyond Eidolon brood construction stopped: {ex.Message}");
    }
  }

}
