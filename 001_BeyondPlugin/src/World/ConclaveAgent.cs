/*
 * Runs one networked conclave combatant on the peer that owns its ZDO. Start caches components and
 * initializes shared state. Drive, given a frame delta, picks a target, starts attacks through
 * Begin, advances them and turns each attack's elapsed window into hits. Update plays out death.
 * Peers share state through ZDO keys prefixed with Key. Each attack carries a "seq" number plus
 * the owner and owner revision that began it, so a change of ownership stops in-flight hits.
 * Projectile, Segment and Area all go through Deliver, whose per-slot hit lists damage each victim
 * once per attack. The ring wave, healer support and launched children each keep their own set of
 * keys.
 */
using System;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// Start fetches the Character, MonsterAI, ZNetView, Rigidbody and CapsuleCollider on the same
/// object. Kind selects the definition, art model, reach, attack choice and damage mix.
/// </summary>
internal sealed class ConclaveAgent : MonoBehaviour
{
	/// <summary>
	/// Every ZDO key here starts with this prefix. Some methods write the prefix out as a literal
	/// for ring and shield keys. It is the same string, so Key + "ringStart" and the literal
	/// address the same value.
	/// </summary>
	internal const string Key = "mellarel.beyond.conclave.";
	/// <summary>
	/// Blades reads these ten points as two edges of five, at indices 0–4 and 5–9. Each edge yields
	/// four segments between consecutive points.
	/// </summary>
	internal static readonly Vector3[] Scythe =
	{
		new Vector3(-0.8819577f, 1.1927404f, 0.36f),
		new Vector3(-1.0324305f, 1.3198544f, 0.36f),
		new Vector3(-1.0830681f, 1.5620027f, 0.36f),
		new Vector3(-1.021351f, 1.847469f, 0.36f),
		new Vector3(-0.8620387f, 2.0690985f, 0.36f),
		new Vector3(0.8819577f, 2.0472596f, 0.36f),
		new Vector3(1.0324305f, 1.9201456f, 0.36f),
		new Vector3(1.0830681f, 1.6779974f, 0.36f),
		new Vector3(1.021351f, 1.392531f, 0.36f),
		new Vector3(0.8620387f, 1.1709017f, 0.36f)
	};
	/// <summary>
	/// This is the reusable buffer for SphereCastNonAlloc. If a cast fills all 128 entries,
	/// Projectile marks the shot ended (state 2) and deals no damage.
	/// </summary>
	private readonly RaycastHit[] _contacts = new RaycastHit[128];
	delegate bool MoveCall(BaseAI ai, float dt, Vector3 point, float distance, bool run);
	/// <summary>
	/// Bound once through Harmony AccessTools to BaseAI.MoveTo(dt, point, distance, run). Navigate
	/// uses it for kinds that walk.
	/// </summary>
	static readonly MoveCall Move = AccessTools.MethodDelegate<MoveCall>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
	/// <summary>
	/// Drive and Support write this reflected MonsterAI field so the AI's own target matches the
	/// one chosen here, or is cleared.
	/// </summary>
	static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
	public ConclaveKind Kind;
	/// <summary>
	/// Initialize copies this into the ZDO only for ArchonAnvil, and only when the stored layout is
	/// 0 and this value is non-zero. A stored layout is never overwritten.
	/// </summary>
	internal int ShieldLayout;
	internal bool PreserveInitialMax;
	Character _body;

	/// <summary>
	/// Runs only for realm members with a living Player target. Groupmates read combatTarget in
	/// RallyRealmTarget. The key is written only when the value differs. eliteEngaged is set once
	/// and is never cleared here.
	/// </summary>
	void PublishRealmTarget(ZDO z, Character target)
	{
		if (!ConclaveArmy.RealmMember(z) || target is not Player || target.IsDead()) return;
		var target_id = target.GetZDOID();
		if (z.GetZDOID(Key + "combatTarget") != target_id) z.Set(Key + "combatTarget", target_id);
		if (AuricEncounterRules.Elite(Kind) && !z.GetBool(Key + "eliteEngaged")) z.Set(Key + "eliteEngaged", true);
	}

	/// <summary>
	/// An explicit reinforcementTarget comes first. If there is none and the encounter allows a
	/// shared alert, the method takes the first combatTarget it finds on a living same-group realm
	/// member, in GetAllCharacters order. The result must be a hostile Player within 48 m.
	/// Returning one also refreshes the sensed time and position.
	/// </summary>
	Character RallyRealmTarget(ZDO z, double now)
	{
		if (!ConclaveArmy.RealmMember(z)) return null;
		var target_id = z.GetZDOID(Key + "reinforcementTarget");
		if (target_id == ZDOID.None && AuricEncounterRules.SharedAlert(z.GetInt(Key + "encounter")))
			foreach (var candidate in Character.GetAllCharacters())
			{
				if (candidate == null || candidate == _body || candidate.IsDead()) continue;
				var view = candidate.GetComponent<ZNetView>();
				if (view == null || !view.IsValid()) continue;
				var other = view.GetZDO();
				if (!ConclaveArmy.RealmMember(other) || !SameGroup(z, other)) continue;
				target_id = other.GetZDOID(Key + "combatTarget");
				if (target_id != ZDOID.None) break;
			}
		if (target_id == ZDOID.None) return null;
		var target = ZNetScene.instance.FindInstance(target_id);
		var character = target == null ? null : target.GetComponent<Character>();
		// Squared distances are compared. A player 50 m away gives 2500 > 2304, so nothing is
		// returned.
		if (character is not Player || !ConclaveFaction.Hostile(_body, character) || (character.transform.position - transform.position).sqrMagnitude > 48f * 48f) return null;
		_lastSensed = now; _lastKnown = character.transform.position;
		return character;
	}
	/// <summary>
	/// _revision and _owner hold the ZDO ownership that this instance last acted under. Drive
	/// resets per-owner state when either changes.
	/// </summary>
	ushort _revision;
	/// <summary>
	/// This is the unscaled cast age reached last tick. It is multiplied by AttackRate whenever it
	/// is passed as "before".
	/// </summary>
	float _previous;
	/// <summary>
	/// Begin sets this to the "seq" value it wrote. Live requires the ZDO to still hold it, so a
	/// newer attack or another peer's attack invalidates this one.
	/// </summary>
	int _sequence;
	MonsterAI _ai;
	ZNetView _view;
	long _owner;
	/// <summary>
	/// Set by ReleaseRing to the ring's "ringSeq". Zero means this instance drives no ring.
	/// </summary>
	int _ringSequence;
	float _ringPrevious;
	/// <summary>
	/// Support uses this as the time of its last sample. Zero or a stale value restarts the heal
	/// window.
	/// </summary>
	double _healSample;
	/// <summary>
	/// Support keeps up to three heal targets here, sorted from lowest to highest health fraction.
	/// </summary>
	readonly Character[] _patients = new Character[3];
	Character _escort;
	Rigidbody _physics;
	CapsuleCollider _capsule;
	Character _target;
	Character _retaliation;
	double _retaliateUntil;
	/// <summary>
	/// This is the time of the next target search. Drive sets it 0.2 s ahead, and Retaliate and
	/// relaunch reset it to 0 so the next tick searches.
	/// </summary>
	double _search;
	double _lastSensed;
	Vector3 _lastKnown;
	bool _started;
	bool _wasOwner;
	/// <summary>
	/// Ensures _body.OnDeath is called only once after the death clip finishes.
	/// </summary>
	bool _finishingDeath;

	/// <summary>
	/// Gates every hit of the current attack. The loops re-check it, so an attack cancelled or
	/// handed over mid-loop delivers no further hits.
	/// </summary>
	bool Live(ZDO z) => _view.IsValid() && _view.IsOwner() && Authority(z) && z.GetInt(Key + "seq") == _sequence && z.GetInt(Key + "attack") != (int)ConclaveAttack.None && _body.GetHealth() > 0f && !_body.IsDead() && !_body.IsStaggering();

	/// <summary>
	/// before and age are scaled cast times that bracket this tick. Timed events fire when their
	/// time falls inside that window, and windowed effects run while the window overlaps their
	/// span.
	/// </summary>
	void Combat(ZDO z, ConclaveAttack a, float before, float age)
	{
		if (!Live(z)) return;
		if (a is ConclaveAttack.ComboStrike or ConclaveAttack.CoilRush or ConclaveAttack.ArmBlade or ConclaveAttack.ScytheReap) Blades(z, a, before, age);
		var shots = ConclaveShots.For(a);
		for (int i = 0; i < shots.Length && Live(z); ++i) Projectile(z, a, shots[i], i, before, age);
		// Bombardment strikes eight times, at 1.7, 1.95, … up to 3.45, each a 4.4 m area around
		// the stored ground target.
		if (a == ConclaveAttack.Bombardment)
			for (int i = 0; i < 8 && Live(z); ++i)
				if (Cross(before, age, 1.7f + i * 0.25f)) Area(z, i, z.GetVec3(Key + "target", Vector3.zero) + Vector3.up * 0.5f, 4.4f, 0.16f);
		// AnvilStrike repeats on every tick overlapping 1.125–1.375. The beam runs 3.4 m along the
		// stored direction and stops 0.05 m short of solid geometry. The segment and the area both
		// use slot 0, so they share one hit list and a victim takes only one of them.
		if (a == ConclaveAttack.AnvilStrike && age >= 1.125f && before <= 1.375f)
		{
			var hand = Emitter(z, a, "hand.R", new Vector3(1.34f, 1.46f, 0.447f), age);
			var reach = hand + z.GetVec3(Key + "direction", transform.forward) * 3.4f;
			if (Physics.Linecast(hand, reach, out var hit, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) reach = hit.point - z.GetVec3(Key + "direction", transform.forward) * 0.05f;
			Segment(z, 0, hand, reach, 1f, 1.05f);
			Area(z, 0, reach, 1.8f, 1.05f);
		}
		// Fires once at scaled time 1. ReleaseRing ignores the call if a ring is already running.
		if (a == ConclaveAttack.RingWave && Cross(before, age, 1f)) ReleaseRing(z);
		// ThermalSweep spans 1.9–4.3. Each tick draws a segment from the sweep point at the
		// clamped previous time to the one at the clamped current time. The two mirrored sides (-1
		// and +1) use slots 0 and 1.
		if (a == ConclaveAttack.ThermalSweep && age >= 1.9f && before <= 4.3f)
			for (int i = 0; i < 2 && Live(z); ++i)
				Segment(z, i, ConclaveShots.Thermal(z, Mathf.Max(1.9f, before), i == 0 ? -1 : 1) + Vector3.up * 0.5f, ConclaveShots.Thermal(z, Mathf.Min(4.3f, age), i == 0 ? -1 : 1) + Vector3.up * 0.5f, 0.7f, 0.65f);
		// Four beams fire at 2, 2.325, 2.65 and 2.975, from the prow to the stored aim point. Each
		// uses its own slot.
		if (a == ConclaveAttack.BreakerSweep)
			for (int i = 0; i < 4 && Live(z); ++i)
				if (Cross(before, age, 2f + i * 0.325f)) Segment(z, i, Emitter(z, a, "prow", new Vector3(0f, 3.05f, 3.95f), age), z.GetVec3(Key + "aim", Vector3.zero), 0.65f, 0.3f);
	}

	/// <summary>
	/// The window is inclusive at both ends. For example, before 0.9, now 1.0 and time 1.0 gives
	/// true.
	/// </summary>
	static bool Cross(float before, float now, float time) => before <= time && now >= time;

	/// <summary>
	/// Returns the world position of a point on a bone at a given clip time. For kinds other than
	/// BalanceBoss, the root motion from Extract is subtracted because Advance already moves the
	/// body by that motion.
	/// </summary>
	Vector3 Emitter(ZDO z, ConclaveAttack a, string bone, Vector3 rest, float time)
	{
		var clip = Model.Clips[ConclaveRoster.Clip(a)];
		return transform.TransformPoint(Kind == ConclaveKind.BalanceBoss ? ConclaveArt.FlightLocalPoint(Model, bone, rest, clip, time) : Model.Point(bone, rest, clip, time) - Extract(a, clip, time));
	}

	/// <summary>
	/// Each slot tracks its state in "shot{slot}": 0 means not fired, 1 in flight and 2 ended. On
	/// the tick that crosses Release, the start, aim and fire time are stored. If the spawn point
	/// is inside solid geometry, or a wall stands between the body's center and it, the shot ends
	/// at once with no contact.
	/// </summary>
	void Projectile(ZDO z, ConclaveAttack a, ConclaveShots.Shot shot, int slot, float before, float age)
	{
		string key = Key + "shot" + slot;
		int state = z.GetInt(key);
		bool lobbed = a == ConclaveAttack.ArtilleryLob;
		if (state == 0 && Cross(before, age, shot.Release))
		{
			z.Set(key, 1);
			var from = Emitter(z, a, shot.Bone, shot.Rest, shot.Release);
			// A lobbed shot lands on the stored ground point. Other shots lead the target by the
			// remaining flight time. For example, Release 0.5, Flight 1.0 and age 0.6 gives a 0.9
			// s lead.
			var to = lobbed ? z.GetVec3(Key + "target", Vector3.zero) + Vector3.up * 0.2f : ReleaseAim(z, Mathf.Max(0f, shot.Release + shot.Flight - age));
			if (Physics.CheckSphere(from, shot.Radius, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore) || Physics.Linecast(_body.GetCenterPoint(), from, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore))
			{
				z.Set(key, 2); z.Set(key + "contact", false);
				return;
			}
			z.Set(key + "from", from); z.Set(key + "to", to); z.Set(key + "fired", Ticks(Now));
			state = 1;
		}
		if (state != 1 || age < shot.Release) return;
		var start = z.GetVec3(key + "from", Vector3.zero);
		var aim = z.GetVec3(key + "to", Vector3.zero);
		// The shot's path is swept from its position at last tick's progress to this tick's, with
		// both positions normalized by Flight.
		var previous = ConclaveShots.Projectile(start, aim, (Mathf.Max(before, shot.Release) - shot.Release) / shot.Flight, lobbed);
		var current = ConclaveShots.Projectile(start, aim, (age - shot.Release) / shot.Flight, lobbed);
		var path = current - previous; float length = path.magnitude;
		Character victim = null; var point = current; bool struck = false;
		if (length > 0.00001f)
		{
			// The cast uses all layers. The loop keeps only hostile characters and non-character
			// colliders on SolidMask layers, and picks the nearest of those.
			int count = Physics.SphereCastNonAlloc(previous, shot.Radius, path / length, _contacts, length, -1, QueryTriggerInteraction.Ignore);
			if (count == _contacts.Length) { z.Set(key, 2); return; }
			// The start value exceeds any possible contact distance, so the first valid contact
			// always replaces it.
			float nearest = length + 1f;
			for (int i = 0; i < count; ++i)
			{
				var contact = _contacts[i];
				var character = contact.collider.GetComponentInParent<Character>();
				if (character != null ? !ConclaveFaction.Hostile(_body, character) : (ConclaveFaction.SolidMask & 1 << contact.collider.gameObject.layer) == 0) continue;
				if (contact.distance < nearest) { nearest = contact.distance; victim = character; point = contact.point; struck = true; }
			}
		}
		// The shot ends either on a strike or when its flight time is over. An expired shot
		// records its end at the current point.
		bool expired = age >= shot.Release + shot.Flight;
		if (!struck && !expired) return;
		z.Set(key, 2); z.Set(key + "end", point); z.Set(key + "ended", Ticks(Now));
		// A lobbed shot always counts as contact, so its landing raises an impact even when
		// nothing is struck.
		bool contacted = struck || lobbed;
		z.Set(key + "contact", contacted);
		if (contacted) Impact(z, point, a);
		if (shot.Splash > 0f)
		{
			// A direct shot splashes only on a strike. A lobbed shot splashes when it lands clear,
			// or when it strikes within 0.75 m of its aim (0.5625 = 0.75²). Shots without splash
			// damage only the struck victim.
			if (!lobbed && struck || lobbed && (!struck || (point - aim).sqrMagnitude < 0.5625f)) Area(z, slot, point, shot.Splash, shot.Damage);
		}
		else if (victim != null) Deliver(z, slot, victim, point, shot.Damage, previous, false);
	}

	/// <summary>
	/// The segment is clipped at the first solid hit. For each hostile character, the point on the
	/// segment nearest its center is found, then the collider point nearest that. A hit needs them
	/// within radius. "length" holds the squared length. Example: start (0,0,0), end (4,0,0),
	/// center (1,0,3) gives dot 4 / 16 = 0.25, so the nearest point is (1,0,0).
	/// </summary>
	void Segment(ZDO z, int slot, Vector3 start, Vector3 end, float radius, float damage)
	{
		if (Physics.Linecast(start, end, out var hit, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) end = hit.point;
		var line = end - start; float length = line.sqrMagnitude;
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (!Live(z)) return;
			if (!ConclaveFaction.Hostile(_body, candidate)) continue;
			var collider = candidate.GetComponent<Collider>(); if (collider == null) continue;
			float along = length < 0.00001f ? 0f : Mathf.Clamp01(Vector3.Dot(candidate.GetCenterPoint() - start, line) / length);
			var nearest = start + line * along; var closest = collider.ClosestPoint(nearest);
			if ((closest - nearest).sqrMagnitude <= radius * radius) Deliver(z, slot, candidate, closest, damage, start, false);
		}
	}

	void Area(ZDO z, int slot, Vector3 center, float radius, float damage)
	{
		// The center is lifted 0.06 m, and a hit is tested against each hostile collider's closest
		// point.
		center += Vector3.up * 0.06f;
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (!Live(z)) return;
			if (!ConclaveFaction.Hostile(_body, candidate)) continue;
			var collider = candidate.GetComponent<Collider>(); if (collider == null) continue;
			var closest = collider.ClosestPoint(center);
			if ((closest - center).sqrMagnitude <= radius * radius) Deliver(z, slot, candidate, closest, damage, center, false);
		}
	}

	/// <summary>
	/// Solid geometry between the source and the hit point blocks the hit. Each slot's hit list is
	/// a string of "|id|" marks. Once it passes 4096 characters, no further hits are recorded or
	/// dealt.
	/// </summary>
	void Deliver(ZDO z, int slot, Character victim, Vector3 point, float factor, Vector3 from, bool ring = false)
	{
		if (!(ring ? RingLive(z) : Live(z)) || Physics.Linecast(from, point, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) return;
		string key = Key + (ring ? "ringHits" : "hits") + slot;
		string hits = z.GetString(key, "");
		string mark = "|" + victim.GetZDOID() + "|";
		if (hits.Contains(mark) || hits.Length > 4096) return;
		z.Set(key, hits + mark);
		// The damage is the product of the roster damage, the definition damage, factor and the
		// level multiplier. The split depends on Kind. For example, a product of 100 with factor
		// 0.5 gives an Inferno 27.5 blunt and 22.5 fire.
		float damage = ConclavePrefabs.ComboDamage * Definition!.Damage * factor * Beyond.Plugin.Integration.PovAdapter.VoidLevelDamage(_body);
		var hit = new HitData
		{
			m_point = point,
			m_dir = (victim.GetCenterPoint() - from).normalized,
			m_blockable = true,
			m_dodgeable = true,
			m_pushForce = Kind is ConclaveKind.ArchonAnvil or ConclaveKind.OverloadRail ? 9f : 4f,
			m_hitType = HitData.HitType.EnemyHit
		};
		if (Kind is ConclaveKind.ChainBlades or ConclaveKind.WarScythe) hit.m_damage.m_slash = damage;
		else if (Kind is ConclaveKind.Inferno or ConclaveKind.OverloadRail) { hit.m_damage.m_blunt = damage * 0.55f; hit.m_damage.m_fire = damage * 0.45f; }
		else { hit.m_damage.m_lightning = damage * 0.65f; hit.m_damage.m_blunt = damage * 0.35f; }
		hit.SetAttacker(_body);
		victim.Damage(hit);
		// An impact is published only if the attack or ring is still live after Damage.
		if (ring ? RingLive(z) : Live(z)) Impact(z, point, ring ? ConclaveAttack.RingWave : (ConclaveAttack)z.GetInt(Key + "attack"));
	}

	/// <summary>
	/// Raising impactSeq on every call lets a reader tell each new impact apart, even when two land
	/// on the same point.
	/// </summary>
	static void Impact(ZDO z, Vector3 point, ConclaveAttack attack)
	{
		z.Set(Key + "impact", point); z.Set(Key + "impactAttack", (int)attack);
		z.Set(Key + "impactTime", Ticks(Now)); z.Set(Key + "impactSeq", z.GetInt(Key + "impactSeq") + 1);
	}

	/// <summary>
	/// Samples the tick window at seven evenly spaced times. ComboStrike runs two passes.
	/// ChainBlades strikes from the blade center to the tip. ComboStrike uses the right blade on
	/// pass 0 and the left on pass 1, in hit slots 0 and 1, and CoilRush uses both blades in slot
	/// 0. Other kinds sweep the eight scythe segments.
	/// </summary>
	void Blades(ZDO z, ConclaveAttack a, float before, float age)
	{
		int passes = a == ConclaveAttack.ComboStrike ? 2 : 1;
		for (int pass = 0; pass < passes; ++pass)
			for (int step = 0; step <= 6 && Live(z); ++step)
			{
				float time = Mathf.Lerp(before, age, step / 6f);
				bool swinging = a is ConclaveAttack.ComboStrike or ConclaveAttack.CoilRush
					? ConclaveCombatRules.Active(a == ConclaveAttack.ComboStrike ? 1 : 2, pass, time)
					: a == ConclaveAttack.ArmBlade ? time >= 0.5517857f && time <= 0.6964286f : time >= 0.6617647f && time <= 1.0852941f;
				if (!swinging) continue;
				if (Kind == ConclaveKind.ChainBlades)
				{
					for (int blade = 0; blade < (a == ConclaveAttack.CoilRush ? 2 : 1); ++blade)
					{
						string side = a == ConclaveAttack.ComboStrike ? (pass == 0 ? "R" : "L") : (blade == 0 ? "R" : "L");
						int bone = Array.IndexOf(Model.Names, "blade." + side);
						if (bone < 0) continue;
						Segment(z, pass, Emitter(z, a, "blade." + side, Model.Centers[bone], time), Emitter(z, a, "blade." + side, Model.Tips[bone], time), 0.2f * Definition!.Scale, a == ConclaveAttack.ComboStrike ? 0.5f : 1.15f);
					}
				}
				else
					for (int edge = 0; edge < 2; ++edge)
						for (int link = 0; link < 4; ++link)
							Segment(z, 0, Emitter(z, a, "scythe", Scythe[edge * 5 + link], time), Emitter(z, a, "scythe", Scythe[edge * 5 + link + 1], time), 0.16f, a == ConclaveAttack.ScytheReap ? 1.1f : 1f);
			}
	}

	/// <summary>
	/// Now is network time in seconds (ticks / 1e7) when ZNet exists, otherwise local Unity time.
	/// Ticks converts seconds back to stored long ticks.
	/// </summary>
	internal static double Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 10000000d : Time.timeAsDouble;
	internal static long Ticks(double value) => (long)(value * 10000000d);
	/// <summary>
	/// For an unset key, which reads as 0, the result is Now itself.
	/// </summary>
	internal static float Age(ZDO z, string key, double now) => (float)(now - z.GetLong(Key + key) / 10000000d);
	/// <summary>
	/// Scales the attack age by AttackRate, the same scaling Drive applies before calling Combat.
	/// </summary>
	internal static float CastAge(ZDO z, double now) => Age(z, "start", now) * ConclaveRoster.AttackRate((ConclaveAttack)z.GetInt(Key + "attack"));
	/// <summary>
	/// Holds only while the ZDO's current owner and revision equal those Begin recorded.
	/// </summary>
	internal static bool Authority(ZDO z) => z.GetLong(Key + "owner") == z.GetOwner() && z.GetInt(Key + "ownerRevision") == z.OwnerRevision;
	ConclaveDefinition Definition => ConclaveRoster.For(Kind);
	ConclaveArt.Model Model => ConclaveArt.For(Kind);

	/// <summary>
	/// Realm members in a primary slot take their resident name, except BalanceBoss. Only the owner
	/// continues past the ownership check. An instance with no run id standing in a Beyond position
	/// is destroyed. Otherwise the ZDO is initialized, and BalanceBoss stops colliding with its
	/// parent.
	/// </summary>
	void Start()
	{
		_body = GetComponent<Character>();
		_ai = GetComponent<MonsterAI>();
		_view = GetComponent<ZNetView>();
		_physics = GetComponent<Rigidbody>(); _capsule = GetComponent<CapsuleCollider>();
		_body.m_onDamaged += Retaliate; _started = true;
		if (!_view.IsValid()) return;
		var z = _view.GetZDO();
		if (ConclaveArmy.RealmMember(z))
		{
			int slot = z.GetInt("mellarel.beyond.realmSlot", -1);
			if (AuricEncounterRules.Primary(slot) && Kind != ConclaveKind.BalanceBoss)
			{
				var name = AuricEnclaveLayout.Resident(slot).Name;
				if (name.Length > 0) _body.m_name = name;
			}
		}
		if (!_view.IsOwner()) return;
		if (z.GetString("mellarel.beyond.run", "").Length == 0 && BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(transform.position) == true)
		{
			ZNetScene.instance.Destroy(gameObject);
			return;
		}
		Initialize(z);
		if (Kind == ConclaveKind.BalanceBoss) IgnoreParent(z);
	}

	/// <summary>
	/// The "initialized" flag makes the first-run writes happen once per ZDO. Drive calls this
	/// every tick, so a later owner sees the same state. The first run stores home and spawn, sets
	/// a cooldown lasting the spawn clip, sets the level to the DeepNorth biome level + 15, and
	/// marks the creature "developer" when it has no run id.
	/// </summary>
	void Initialize(ZDO z)
	{
		if (Kind == ConclaveKind.ArchonAnvil && z.GetInt(Key + "shieldLayout") == 0 && ShieldLayout != 0)
			z.Set(Key + "shieldLayout", ShieldLayout);
		if (z.GetBool(Key + "initialized"))
		{
			if (Kind == ConclaveKind.ArchonAnvil) ConclaveArchonHealth.Complete(_body, z);
			return;
		}
		_ai.SetDespawnInDay(false); _ai.SetEventCreature(false);
		double now = Now;
		z.Set(Key + "home", transform.position);
		z.Set(Key + "spawn", Ticks(now));
		z.Set(Key + "cooldown", Ticks(now + Model.Clips[SpawnClip(Kind)].Seconds));
		int level = Valheiman.Api.Creatures.BiomeLevel(Heightmap.Biome.DeepNorth) + 15;
		z.Set("pt_level", level); z.Set("pt_level_native", level);
		z.Set(Key + "developer", z.GetString("mellarel.beyond.run", "").Length == 0);
		z.Set("pt.loot.event", true);
		z.Set(Key + "initialized", true);
		if (Kind == ConclaveKind.ArchonAnvil) ConclaveArchonHealth.Complete(_body, z);
	}

	/// <summary>
	/// Records hurt time and sequence for any positive damage. A hostile attacker starts an 8 s
	/// retaliation window and forces a search on the next tick.
	/// </summary>
	void Retaliate(float damage, Character attacker)
	{
		if (!_view.IsValid() || !_view.IsOwner() || damage <= 0f) return;
		var z = _view.GetZDO();
		z.Set(Key + "hurtTime", Ticks(Now)); z.Set(Key + "hurtSeq", z.GetInt(Key + "hurtSeq") + 1);
		if (ConclaveFaction.Hostile(_body, attacker))
		{
			_retaliation = attacker; _retaliateUntil = Now + 8.0; _search = 0;
			PublishRealmTarget(z, attacker);
		}
	}

	void Update()
	{
		if (!_started || !_view.IsValid()) return;
		if (Kind == ConclaveKind.BalanceBoss)
			_capsule.enabled = _view.GetZDO().GetInt(Key + "childPhase") != 4 || _body.GetHealth() <= 0f;
		if (!_view.IsOwner())
		{
			_wasOwner = false;
			return;
		}
		var z = _view.GetZDO();
		// On the owner, a dead body stamps its death time once and cancels its attack and ring.
		// OnDeath runs once, after the Death clip has played out.
		if (_body.GetHealth() > 0f && !_body.IsDead()) return;
		if (z.GetLong(Key + "death") == 0)
		{
			z.Set(Key + "death", Ticks(Now));
			Cancel(z, Now, 0.7f);
			StopRing(z);
		}
		if (!_finishingDeath && Age(z, "death", Now) >= Model.Clips["Death"].Seconds) { _finishingDeath = true; _body.OnDeath(); }
	}

	/// <summary>
	/// Each tick runs, in order: initialize, ArchonAnvil health gate, ownership reset, death,
	/// leash, ring, revalidation, stagger, child logic, spawn clip, healer, target search, active
	/// attack, then idle or approach.
	/// </summary>
	internal void Drive(float dt)
	{
		if (!_started || !_view.IsValid()) return;
		if (!_view.IsOwner())
		{
			_wasOwner = false;
			return;
		}
		var z = _view.GetZDO();
		double now = Now;
		Initialize(z);
		if (Kind == ConclaveKind.ArchonAnvil && !ConclaveArchonHealth.Complete(_body, z))
		{
			_ai.StopMoving();
			return;
		}
		// The first tick as owner, or a change of owner or revision, forgets targets and cancels
		// the stored attack and ring. Their authority keys name the old owner.
		if (!_wasOwner || _revision != z.OwnerRevision || _owner != z.GetOwner())
		{
			_wasOwner = true; _revision = z.OwnerRevision; _owner = z.GetOwner(); _target = null; _retaliation = null; _search = 0; _healSample = 0; _escort = null;
			Cancel(z, now, 0.7f);
			StopRing(z);
		}
		if (_body.GetHealth() <= 0f || _body.IsDead())
		{
			_ai.StopMoving();
			return;
		}
		// A realm member more than 48 m from home drops combat and runs back. For example, 50 m
		// away returns here every tick until it is back within range.
		if (ConclaveArmy.RealmMember(z) && Kind != ConclaveKind.BalanceBoss && Vector3.Distance(transform.position, z.GetVec3(Key + "home", transform.position)) > 48f)
		{
			Cancel(z, now, 0.7f); StopRing(z); _target = null; _retaliation = null;
			Navigate(dt, z.GetVec3(Key + "home", transform.position), true);
			return;
		}
		TickRing(z, now);
		// TickRing delivers damage, so ownership and health are checked again before continuing.
		if (!_view.IsValid() || !_view.IsOwner() || z.GetOwner() != _owner || z.OwnerRevision != _revision || _body.GetHealth() <= 0f || _body.IsDead())
			return;
		// ArchonAnvil also stands still for 3 s after its shield breaks.
		if (_body.IsStaggering() || (Kind == ConclaveKind.ArchonAnvil && z.GetLong("mellarel.beyond.conclave.shieldBreak") > 0 && Age(z, "shieldBreak", now) < 3f))
		{
			Cancel(z, now, 0.7f);
			_ai.StopMoving();
			return;
		}
		if (Kind == ConclaveKind.BalanceBoss && Child(z, dt, now)) return;
		if (Age(z, "spawn", now) < Model.Clips[SpawnClip(Kind)].Seconds)
		{
			_ai.StopMoving();
			return;
		}
		if (Kind == ConclaveKind.GuardianHealer)
		{
			Support(z, dt, now);
			return;
		}
		if (now >= _search && !BeyondEnemyAttention.Committed(_body))
		{
			_search = now + 0.2;
			// The search range is 100 m for BalanceBoss, 40 m or 28 m for realm members with the
			// Magic role or other roles, and 55 m otherwise.
			float range = Kind == ConclaveKind.BalanceBoss ? 100f : ConclaveArmy.RealmMember(z) ? (Definition!.Role == ConclaveRole.Magic ? 40f : 28f) : 55f;
			bool retained = BeyondEnemyPursuit.Retain(_body, _target, range);
			// && binds before ||. The target is dropped when it is not hostile, when it is
			// unretained and out of range, or when it has gone unsensed for more than 5 s (50 s if
			// retained).
			if (!ConclaveFaction.Hostile(_body, _target) || (!retained && (_target.transform.position - transform.position).sqrMagnitude > range * range || now - _lastSensed > (retained ? 50.0 : 5.0)))
			{
				_target = null;
			}
			// A recent hostile attacker in range and sensed takes priority over the current
			// target.
			if (now < _retaliateUntil && ConclaveFaction.Hostile(_body, _retaliation) && (_retaliation.transform.position - transform.position).sqrMagnitude < range * range && _ai.CanSenseTarget(_retaliation))
			{
				_target = _retaliation;
			}
			if (_target == null) _target = RallyRealmTarget(z, now);
			if (_target == null)
			{
				// Next come a rallied group target, then the nearest sensed hostile. Owned rift
				// creatures look only within 22 m.
				var bonded = RiftCreatures.Owned(z); float Limit = bonded ? 22f : range; var nearest = Limit * Limit;
				foreach (var candidate in Character.GetAllCharacters())
				{
					if (!ConclaveFaction.Hostile(_body, candidate)) continue;
					var gap = (candidate.transform.position - transform.position).sqrMagnitude;
					if (gap < nearest && _ai.CanSenseTarget(candidate))
					{
						_target = candidate;
						nearest = gap;
					}
				}
			}
			// A provoker overrides every other choice and refreshes its sensed position.
			if (BeyondEnemyAttention.Provoker(_body) is {} provoker && _target != provoker)
			{
				_target = provoker; _lastKnown = provoker.transform.position; _lastSensed = now;
			}
			if (_target != null && _ai.CanSenseTarget(_target))
			{
				_lastSensed = now;
				_lastKnown = _target.transform.position;
			}
			PublishRealmTarget(z, _target);
			Target.SetValue(_ai, _target);
		}
		// This check runs every tick, including between searches.
		if (!ConclaveFaction.Hostile(_body, _target) || (BeyondEnemyAttention.Owned(_body) && _target is Player provoked && !BeyondEnemyPursuit.Eligible(_body, provoked)))
		{
			_target = null;
		}
		var active = (ConclaveAttack)z.GetInt(Key + "attack");
		// While an attack runs, BalanceBoss keeps chasing and other kinds stand still facing the
		// stored direction. A start time in the future waits.
		if (active != ConclaveAttack.None)
		{
			if (Kind == ConclaveKind.BalanceBoss && _target != null) Chase(_target); else _ai.StopMoving();
			TrackAim(z, active);
			if (Kind != ConclaveKind.BalanceBoss) _body.SetLookDir(z.GetVec3(Key + "direction", transform.forward));
			float age = Age(z, "start", now);
			if (age < 0)
			{
				return;
			}
			float rate = ConclaveRoster.AttackRate(active);
			float roll = ConclaveRoster.CastDuration(active, Model.Clips[ConclaveRoster.Clip(active)].Seconds);
			bool owned = Authority(z) && z.GetInt(Key + "seq") == _sequence;
			// CanFinish and CanStep decide whether the attack may complete or keep stepping. If
			// neither holds, the attack is cancelled with the default cooldown.
			bool complete = ConclaveRoster.CanFinish(owned, _previous, age, roll);
			if (!complete && !ConclaveRoster.CanStep(owned, _previous, age, roll)) { Cancel(z, now, 0.7f); return; }
			float final = Math.Min(age, roll);
			// The first failed Advance sets "blocked", and the body stops moving for the rest of
			// this attack.
			if (Travels(active) && !z.GetBool(Key + "blocked") && !Advance(z, active, _previous * rate, final * rate))
				z.Set(Key + "blocked", true);
			Combat(z, active, _previous * rate, final * rate);
			_previous = final;
			if (!_view.IsValid() || !_view.IsOwner()) return;
			if (!Live(z)) { Cancel(z, now, 0.7f); _ai.StopMoving(); return; }
			if (!complete) return;
			// A completed ComboStrike waits for its recovery time, while other attacks allow the
			// next one at once.
			Cancel(z, now, active == ConclaveAttack.ComboStrike ? ConclaveCombatTuning.ComboRecovery(Model.Clips[ConclaveRoster.Clip(active)].Seconds) : 0f);
		}
		if (!ConclaveFaction.Hostile(_body, _target)) _target = null;
		// With no target, BalanceBoss rallies at its parent's bay. Others walk home until within 2
		// m (4 = 2²).
		if (_target == null)
		{
			if (Kind == ConclaveKind.BalanceBoss) { Rally(z); return; }
			var home = z.GetVec3(Key + "home", transform.position);
			if ((home - transform.position).sqrMagnitude > 4f) Navigate(dt, home, false);
			else _ai.StopMoving();
			return;
		}
		_ai.Alert();
		var toward = _lastKnown - transform.position;
		toward.y = 0f;
		_body.SetLookDir(toward);
		float distance = toward.magnitude;
		float reach = Reach(Kind) * Definition!.Scale;
		// Shade jumps when the target is beyond reach, both cooldowns have passed and the target
		// is visible. The next jump is held 4 s off, and the jump begins only if the landing point
		// is over 1 m away.
		if (Kind == ConclaveKind.Shade && distance > reach && now >= z.GetLong(Key + "cooldown") / 10000000d && now >= z.GetLong(Key + "shadeReady") / 10000000d && _ai.CanSeeTarget(_target))
		{
			z.Set(Key + "shadeReady", Ticks(now + 4));
			var end = ShadeEnd(z, toward.normalized, ConclaveCombatTuning.ShadeDistance(distance, reach));
			if ((end - transform.position).sqrMagnitude > 1f) { z.Set(Key + "shadeEnd", end); Begin(z, ConclaveAttack.Shade, _target, now); return; }
		}
		if (distance <= reach && now >= z.GetLong(Key + "cooldown") / 10000000d && _ai.CanSeeTarget(_target))
		{
			// Humanoids first turn toward the target by moving to it until they are facing it.
			if (Definition!.Humanoid && toward.sqrMagnitude > 0.001f && !ConclaveCombatRules.Facing(Vector3.Dot(transform.forward, toward.normalized)))
			{
				Navigate(dt, _lastKnown, true);
				return;
			}
			Begin(z, Choose(z, distance), _target, now);
		}
		else if (Kind == ConclaveKind.BalanceBoss) Chase(_target);
		else Navigate(dt, _lastKnown, true);
	}

	/// <summary>
	/// Kinds not listed reach 16 m. Drive multiplies this by the definition's Scale.
	/// </summary>
	static float Reach(ConclaveKind kind) => kind switch { ConclaveKind.ChainBlades => 1.7f, ConclaveKind.WarScythe => 1.7f, ConclaveKind.ArchonAnvil => 3.8f, ConclaveKind.OverloadRail => 22f, ConclaveKind.WarMind => 25f, ConclaveKind.GuardianHealer => 12f, ConclaveKind.BalanceBoss => 7f, _ => 16f };

	/// <summary>
	/// Uses "seq" before Begin increments it. WarMind launches on seq % 3 == 0 when it can,
	/// otherwise uses BreakerSweep on 1 and MortarShell otherwise. Hawk teleports only within 5 m
	/// on seq % 3 == 2. The default cycles its list: seq 5 with three attacks picks attacks[2].
	/// </summary>
	ConclaveAttack Choose(ZDO z, float range)
	{
		int sequence = z.GetInt(Key + "seq");
		var attacks = Definition!.Attacks;
		if (Kind == ConclaveKind.ArchonAnvil && z.GetLong("mellarel.beyond.conclave.ringStart") > 0) return ConclaveAttack.AnvilStrike;
		if (Kind == ConclaveKind.WarMind)
		{
			if (sequence % 3 == 0 && ConclaveArmy.CanLaunch(z)) return ConclaveAttack.ConclaveLaunch;
			return sequence % 3 == 1 ? ConclaveAttack.BreakerSweep : ConclaveAttack.MortarShell;
		}
		if (Kind == ConclaveKind.Hawk)
		{
			return range < 5f && sequence % 3 == 2 ? ConclaveAttack.RavenTeleport : ConclaveAttack.PinningScythe;
		}
		if (Kind == ConclaveKind.Shade) return ConclaveAttack.SingularityHowl;
		return attacks[sequence % attacks.Length];
	}

	/// <summary>
	/// Stores everything the attack reads later: owner and revision for Authority, start time,
	/// flattened direction (falling back to forward) and a ground point found by a ray from 2 m
	/// above the target down 6 m. It also stores the aim center, origin and target id.
	/// </summary>
	void Begin(ZDO z, ConclaveAttack attack, Character target, double now)
	{
		if (Kind == ConclaveKind.BalanceBoss) Chase(target); else _ai.StopMoving();
		var direction = target.transform.position - transform.position; direction.y = 0f;
		if (direction.sqrMagnitude < 0.001f) direction = transform.forward;
		z.Set(Key + "owner", z.GetOwner()); z.Set(Key + "ownerRevision", (int)z.OwnerRevision);
		z.Set(Key + "start", Ticks(now)); z.Set(Key + "direction", direction.normalized);
		if (attack == ConclaveAttack.CoilRush)
			z.Set(Key + "takeoffPhase", GetComponent<ConclaveAnimation>().GaitPhase);
		var point = target.transform.position; if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 6f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) point = hit.point;
		z.Set(Key + "target", point); z.Set(Key + "aim", target.GetCenterPoint()); z.Set(Key + "origin", transform.position); z.Set(Key + "targetId", target.GetZDOID());
		// Clears hit lists and shot states for slots 0–15, and fire, end and contact data for
		// slots 0–3.
		for (int i = 0; i < 16; ++i) { z.Set(Key + "hits" + i, ""); z.Set(Key + "shot" + i, 0); if (i < 4) { z.Set(Key + "shot" + i + "fired", 0L); z.Set(Key + "shot" + i + "ended", 0L); z.Set(Key + "shot" + i + "contact", false); } }
		z.Set(Key + "released", 0); z.Set(Key + "blocked", false); z.Set(Key + "barrierClear", false); z.Set(Key + "seq", z.GetInt(Key + "seq") + 1);
		// The attack is written after the new seq is adopted, so Live sees a matching sequence.
		_sequence = z.GetInt(Key + "seq"); _previous = 0; z.Set(Key + "attack", (int)attack);
	}

	internal static bool Travels(ConclaveAttack a) => a is ConclaveAttack.CoilRush or ConclaveAttack.Shade or ConclaveAttack.RavenTeleport or ConclaveAttack.ArmBlade or ConclaveAttack.ScytheReap or ConclaveAttack.Lunge;
	/// <summary>
	/// Gives root motion only for traveling attacks and Slam. Other attacks stay in place.
	/// </summary>
	internal static Vector3 Extract(ConclaveAttack a, ConclaveArt.Clip clip, float time) => Travels(a) || a == ConclaveAttack.Slam ? clip.Root(time) : Vector3.zero;

	internal static string SpawnClip(ConclaveKind kind) => kind == ConclaveKind.BalanceBoss ? "Launch" : "Warp_In";

	/// <summary>
	/// Root-motion delta between two times, rotated into the stored direction and scaled. Shade
	/// instead moves the share of origin-to-shadeEnd given by ShadeProgress. A capsule cast with
	/// 0.03 m margin blocks the move, and Shade's end is then pinned where it stopped.
	/// </summary>
	bool Advance(ZDO z, ConclaveAttack a, float before, float now)
	{
		var clip = Model.Clips[ConclaveRoster.Clip(a)];
		var move = Quaternion.LookRotation(z.GetVec3(Key + "direction", transform.forward), Vector3.up)
			* (Extract(a, clip, now) - Extract(a, clip, before)) * Definition!.Scale;
		if (a == ConclaveAttack.Shade) move = (z.GetVec3(Key + "shadeEnd", transform.position) - z.GetVec3(Key + "origin", transform.position)) * (ConclaveCombatTuning.ShadeProgress(now) - ConclaveCombatTuning.ShadeProgress(before));
		if (move.sqrMagnitude < 0.000001f) return true;
		var center = transform.TransformPoint(_capsule.center);
		// Capsule direction 2 is the Z axis. Any other value is treated as vertical.
		var offset = (_capsule.direction == 2 ? transform.forward : Vector3.up) * Mathf.Max(0, _capsule.height * 0.5f - _capsule.radius) * Definition.Scale;
		if (Physics.CapsuleCast(center - offset, center + offset, _capsule.radius * Definition.Scale, move.normalized, move.magnitude + 0.03f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore))
		{
			if (a == ConclaveAttack.Shade) z.Set(Key + "shadeEnd", _physics.position);
			return false;
		}
		_physics.MovePosition(_physics.position + move);
		return true;
	}

	/// <summary>
	/// Walkers use MoveTo with a stop distance of (Radius + 0.3) × Scale, capped at 2 m. Fliers
	/// steer directly, climbing or sinking toward 0.08 m above the ground at up to 1 per unit.
	/// </summary>
	void Navigate(float dt, Vector3 point, bool run)
	{
		if (!Definition!.Flying)
		{
			Move(_ai, dt, point, Mathf.Min((Definition.Radius + 0.3f) * Definition.Scale, 2f), run);
			return;
		}
		var travel = point - transform.position; travel.y = 0;
		if (Physics.Raycast(transform.position + Vector3.up * 4f, Vector3.down, out var ground, 12f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore))
			travel.y = Mathf.Clamp(ground.point.y + 0.08f - transform.position.y, -1f, 1f);
		if (travel.sqrMagnitude > 0.01f) _body.SetLookDir(travel);
		_body.SetMoveDir(Vector3.ClampMagnitude(travel, 1f));
		_body.SetRun(run);
	}

	/// <summary>
	/// Tests a placement spot. It needs ground with normal.y ≥ 0.8 under a ray from 12 m above.
	/// OverloadRail also needs four foot probes within 0.35 m of that height. The capsule must be
	/// clear, and the spot must be outside Beyond unless realm is set.
	/// </summary>
	internal static bool Ground(Vector3 proposed, ConclaveDefinition d, out Vector3 point, bool realm = false)
	{
		point = proposed;
		if (!Physics.Raycast(proposed + Vector3.up * 12f, Vector3.down, out var ground, 32f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.8f) return false;
		point = ground.point + Vector3.up * 0.06f;
		float radius = Mathf.Min(d.Radius, 1.25f) * d.Scale;
		if (d.Kind == ConclaveKind.OverloadRail)
			foreach (var step in new[] { new Vector3(-2.4f, 0, -1.4f), new Vector3(2.4f, 0, -1.4f), new Vector3(-2.4f, 0, 1.4f), new Vector3(2.4f, 0, 1.4f) })
				if (!Physics.Raycast(point + step + Vector3.up * 2f, Vector3.down, out var hit, 4f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.8f || Mathf.Abs(hit.point.y - ground.point.y) > 0.35f) return false;
		if (Physics.CheckCapsule(point + Vector3.up * (radius + 0.1f), point + Vector3.up * Mathf.Max(radius + 0.1f, d.Height * d.Scale - radius), radius, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) return false;
		return realm || BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(point) != true;
	}

	/// <summary>
	/// Ignores collisions between every collider pair of this object and its parent.
	/// </summary>
	void IgnoreParent(ZDO z)
	{
		var parentObject = ZNetScene.instance.FindInstance(z.GetZDOID(Key + "parent"));
		if (parentObject == null) return;
		foreach (var mine in GetComponentsInChildren<Collider>())
			foreach (var theirs in parentObject.GetComponentsInChildren<Collider>())
				Physics.IgnoreCollision(mine, theirs);
	}

	/// <summary>
	/// Returns true when child logic controls this tick. A missing or cleared parent or group, or a
	/// dead parent, cancels and stops. For the first 2.4 s after spawn, the child flies out beside
	/// its bay.
	/// </summary>
	bool Child(ZDO z, float dt, double now)
	{
		var parent = ZDOMan.instance.GetZDO(z.GetZDOID(Key + "parent"));
		var group = ZDOMan.instance.GetZDO(z.GetZDOID(Key + "group"));
		if (parent == null || group == null || !ConclaveArmy.Matches(group, parent) || !ConclaveArmy.Matches(group, z) || group.GetBool(Key + "group.clear") || parent.GetFloat(ZDOVars.s_health, 1f) <= 0)
		{
			Cancel(z, now, 0.7f); _ai.StopMoving(); return true;
		}
		float launch = Age(z, "spawn", now); int side = z.GetInt(Key + "launchSide", 1);
		var bay = ConclaveArmy.Bay(parent, side);
		if (launch < 2.4f)
		{
			IgnoreParent(z);
			var exit = bay + parent.GetRotation() * new Vector3(side * 3f, 0f, 2f);
			FlyTo(exit); z.Set(Key + "childPhase", 1); return true;
		}
		int phase = z.GetInt(Key + "childPhase");
		// The child is active only while a hostile target was sensed within 5 s and stays within
		// 96 m of the parent. childIdle stamps when idleness began.
		bool active = ConclaveFaction.Hostile(_body, _target) && now - _lastSensed <= 5.0;
		if (active && (_target.transform.position - parent.GetPosition()).sqrMagnitude > 96f * 96f) active = false;
		if (active) z.Set(Key + "childIdle", 0L);
		else if (z.GetLong(Key + "childIdle") == 0) z.Set(Key + "childIdle", Ticks(now));
		if (phase is not (3 or 4) &&
			ConclaveCombatTuning.ReturnChild(active, z.GetLong(Key + "childIdle") == 0 ? 0f : Age(z, "childIdle", now), Vector3.Distance(transform.position, parent.GetPosition())))
		{
			z.Set(Key + "returnStart", Ticks(now)); z.Set(Key + "dockingStart", 0L); z.Set(Key + "childPhase", 3);
			phase = 3;
		}
		if (phase is 3 or 4)
		{
			if (phase == 3 && z.GetLong(Key + "returnStart") == 0) z.Set(Key + "returnStart", Ticks(now));
			// dockingStart is stamped within 3 m of the bay. Within about 0.71 m (0.5 squared) the
			// child docks and enters phase 4.
			if (phase == 3 && z.GetLong(Key + "dockingStart") == 0 && (transform.position - bay).sqrMagnitude < 3f * 3f)
				z.Set(Key + "dockingStart", Ticks(now));
			Cancel(z, now, 0.7f); FlyTo(bay);
			if (phase == 4)
			{
				// After 5 s docked, the child relaunches. Resetting "spawn" repeats the 2.4 s
				// launch.
				if (Age(z, "docked", now) >= 5.0) { z.Set(Key + "spawn", Ticks(now)); z.Set(Key + "docked", 0L); z.Set(Key + "returnStart", 0L); z.Set(Key + "dockingStart", 0L); z.Set(Key + "childIdle", 0L); z.Set(Key + "childPhase", 1); _target = null; _search = 0; }
			}
			else if ((transform.position - bay).sqrMagnitude < 0.5f)
			{ z.Set(Key + "docked", Ticks(now)); z.Set(Key + "childPhase", 4); }
			else z.Set(Key + "childPhase", 3);
			return true;
		}
		z.Set(Key + "childPhase", 2); return false;
	}

	void FlyTo(Vector3 point)
	{
		var travel = point - transform.position;
		_body.SetMoveDir(Vector3.ClampMagnitude(travel, 1f)); _body.SetRun(true);
		if (travel.sqrMagnitude > 0.01f) _body.SetLookDir(travel);
	}

	/// <summary>
	/// Ends any attack and heal window, restarts the heal pulse, schedules the next heal 0.25 s
	/// later and sets the attack cooldown.
	/// </summary>
	internal static void Cancel(ZDO z, double now, float cooldown = 0.7f)
	{
		z.Set(Key + "attack", (int)ConclaveAttack.None);
		z.Set(Key + "guardianUntil", 0L);
		z.Set(Key + "healUntil", 0L);
		z.Set(Key + "healPulse", Ticks(now));
		z.Set(Key + "healDue", Ticks(now + 0.25));
		z.Set(Key + "cooldown", Ticks(now + cooldown));
	}
	void OnDestroy() { if (_body != null) _body.m_onDamaged -= Retaliate; }

	/// <summary>
	/// The ring's counterpart of Authority, valid only while a ring is running.
	/// </summary>
	internal static bool RingAuthority(ZDO z) => z.GetLong("mellarel.beyond.conclave.ringStart") > 0 && z.GetLong("mellarel.beyond.conclave.ringOwner") == z.GetOwner() && z.GetInt("mellarel.beyond.conclave.ringRevision") == z.OwnerRevision;
	bool RingLive(ZDO z) => _view.IsValid() && _view.IsOwner() && RingAuthority(z) && _ringSequence == z.GetInt("mellarel.beyond.conclave.ringSeq") && _ringSequence > 0 && _body.GetHealth() > 0f && !_body.IsDead();
	/// <summary>
	/// The ring starts at the attack origin with a fresh hit list. Raising ringSeq invalidates any
	/// older ring.
	/// </summary>
	void ReleaseRing(ZDO z)
	{
		if (z.GetLong("mellarel.beyond.conclave.ringStart") > 0) return;
		z.Set("mellarel.beyond.conclave.ringOwner", z.GetOwner()); z.Set("mellarel.beyond.conclave.ringRevision", (int)z.OwnerRevision);
		z.Set("mellarel.beyond.conclave.ringStart", Ticks(Now)); z.Set("mellarel.beyond.conclave.ringOrigin", z.GetVec3(Key + "origin", transform.position));
		z.Set("mellarel.beyond.conclave.ringHits0", ""); _ringSequence = z.GetInt("mellarel.beyond.conclave.ringSeq") + 1; z.Set("mellarel.beyond.conclave.ringSeq", _ringSequence); _ringPrevious = 0f;
	}
	void StopRing(ZDO z) { if (z.GetLong("mellarel.beyond.conclave.ringStart") != 0) z.Set("mellarel.beyond.conclave.ringStart", 0L); _ringSequence = 0; _ringPrevious = 0f; }
	/// <summary>
	/// The ring grows for 2.8 s. Each tick hits hostiles whose flat distance lies between last
	/// tick's radius − 0.4 and this tick's + 0.4, within 2 m of height. The damage factor is 1.35,
	/// from 0.6 m above the origin.
	/// </summary>
	void TickRing(ZDO z, double now)
	{
		if (z.GetLong("mellarel.beyond.conclave.ringStart") == 0) return;
		float age = Age(z, "ringStart", now), roll = 2.8f;
		bool owned = RingLive(z);
		bool complete = ConclaveRoster.CanFinish(owned, _ringPrevious, age, roll);
		if (!complete && !ConclaveRoster.CanStep(owned, _ringPrevious, age, roll)) { StopRing(z); return; }
		float final = Math.Min(age, roll);
		float previousRadius = ConclaveCombatTuning.RingRadius(_ringPrevious);
		float currentRadius = ConclaveCombatTuning.RingRadius(final);
		var origin = z.GetVec3("mellarel.beyond.conclave.ringOrigin", transform.position);
		foreach (var candidate in Character.GetAllCharacters())
		{
			if (!RingLive(z)) return;
			if (!ConclaveFaction.Hostile(_body, candidate)) continue;
			var delta = candidate.transform.position - origin; delta.y = 0f;
			if (delta.magnitude >= previousRadius - 0.4f && delta.magnitude <= currentRadius + 0.4f && Mathf.Abs(candidate.transform.position.y - origin.y) < 2f)
				Deliver(z, 0, candidate, candidate.GetCenterPoint(), 1.35f, origin + Vector3.up * 0.6f, true);
		}
		if (!RingLive(z)) return;
		// _ringPrevious advances only while the ring stays live. On completion the ring is
		// stopped.
		_ringPrevious = final;
		if (complete) StopRing(z);
	}

	/// <summary>
	/// Resolves the stored target id. It yields null unless the target is hostile, eligible, sensed
	/// and visible.
	/// </summary>
	Character SensedTarget(ZDO z)
	{
		var target_object = ZNetScene.instance.FindInstance(z.GetZDOID(Key + "targetId"));
		var target = target_object == null ? null : target_object.GetComponent<Character>();
		if (BeyondEnemyAttention.Owned(_body) && target is Player provoked && !BeyondEnemyPursuit.Eligible(_body, provoked)) return null;
		return ConclaveFaction.Hostile(_body, target) && _ai.CanSenseTarget(target) && _ai.CanSeeTarget(target) ? target : null;
	}

	/// <summary>
	/// Without a sensed target, the stored aim is used, falling back to 4 m ahead. Lead runs on
	/// System.Numerics vectors.
	/// </summary>
	Vector3 ReleaseAim(ZDO z, float flight)
	{
		var target = SensedTarget(z);
		if (target == null) return z.GetVec3(Key + "aim", transform.position + transform.forward * 4f);
		var point = target.GetCenterPoint(); var velocity = target.GetVelocity();
		var aim = ConclaveCombatTuning.Lead(
			new System.Numerics.Vector3(point.x, point.y, point.z),
			new System.Numerics.Vector3(velocity.x, velocity.y, velocity.z), flight);
		return new Vector3(aim.X, aim.Y, aim.Z);
	}
	/// <summary>
	/// Only shot attacks other than ArtilleryLob turn toward the target. The direction is rewritten
	/// only when it differs by more than about 1.8° (dot 0.9995).
	/// </summary>
	void TrackAim(ZDO z, ConclaveAttack attack)
	{
		if (ConclaveShots.For(attack).Length == 0 || attack == ConclaveAttack.ArtilleryLob) return;
		var target = SensedTarget(z);
		if (target == null) return;
		var delta = target.GetCenterPoint() - transform.position; delta.y = 0;
		if (delta.sqrMagnitude > 0.001f)
		{
			delta.Normalize();
			if (Vector3.Dot(delta, z.GetVec3(Key + "direction", transform.forward)) < 0.9995f)
				z.Set(Key + "direction", delta);
		}
	}
	void Chase(Character target)
	{
		// The goal is 2.5 m out on the current side of the target, 0.65 m below its center and
		// shifted 0.65 m sideways. The body runs beyond 5 m.
		var offset = transform.position - target.transform.position; offset.y = 0; if (offset.sqrMagnitude < 0.01f) offset = -transform.forward;
		var goal = target.GetCenterPoint() - Vector3.up * 0.65f + offset.normalized * 2.5f;
		var side = Vector3.Cross(Vector3.up, offset.normalized); goal += side * 0.65f;
		FlyTo(goal); _body.SetRun(offset.magnitude > 5f);
		var look = target.GetCenterPoint() - _body.GetCenterPoint(); look.y = 0; if (look.sqrMagnitude > 0.01f) _body.SetLookDir(look);
	}

	void Rally(ZDO zdo)
	{
		var parent = ZDOMan.instance.GetZDO(zdo.GetZDOID(Key + "parent")); if (parent == null) { _ai.StopMoving(); return; }
		int side = zdo.GetInt(Key + "launchSide", 1);
		// Waits beside the bay, 3 m to the launch side and 3 m forward.
		FlyTo(ConclaveArmy.Bay(parent, side) + parent.GetRotation() * new Vector3(side * 3f, 0, 3f));
	}

	/// <summary>
	/// Realm members match on world, epoch and encounter. Other creatures match on group id and
	/// token. Failing both, they need an equal non-empty run id.
	/// </summary>
	internal static bool SameGroup(ZDO a, ZDO b)
	{
		if (ConclaveArmy.RealmMember(a) && ConclaveArmy.RealmMember(b))
			return a.GetLong("mellarel.beyond.conclave.realmWorld") == b.GetLong("mellarel.beyond.conclave.realmWorld") &&
				a.GetString("mellarel.beyond.conclave.realmEpoch") == b.GetString("mellarel.beyond.conclave.realmEpoch") &&
				a.GetInt("mellarel.beyond.conclave.encounter") == b.GetInt("mellarel.beyond.conclave.encounter");
		var left = a.GetZDOID(Key + "group"); if (left != ZDOID.None) return left == b.GetZDOID(Key + "group") && a.GetString(Key + "groupToken") == b.GetString(Key + "groupToken");
		string run = a.GetString("mellarel.beyond.run"); return run.Length > 0 && run == b.GetString("mellarel.beyond.run");
	}
	/// <summary>
	/// Holds while healUntil lies ahead and the last pulse was within 0.5 s, under the same owner
	/// and revision.
	/// </summary>
	internal static bool SupportAuthority(ZDO z, double now) => z.GetLong("mellarel.beyond.conclave.healOwner") == z.GetOwner() && z.GetInt("mellarel.beyond.conclave.healRevision") == z.OwnerRevision && z.GetLong("mellarel.beyond.conclave.healUntil") > Ticks(now) && Age(z, "healPulse", now) >= 0f && Age(z, "healPulse", now) <= 0.5f;
	bool SupportLive(ZDO z) => _view.IsValid() && _view.IsOwner() && _owner == z.GetOwner() && _revision == z.OwnerRevision && _body.GetHealth() > 0f && !_body.IsDead() && !_body.IsStaggering();
	bool FriendlyPatient(Character c, ZDO z)
	{
		if (c == _body || !ConclaveFaction.Is(c) || c.IsDead() || c.GetHealth() <= 0f) return false;
		var view = c.GetComponent<ZNetView>(); if (!view.IsValid()) return false;
		var o = view.GetZDO();
		// Two developer-spawned creatures without run ids also count as friends.
		return SameGroup(z, o) || (z.GetBool(Key + "developer") && o.GetBool(Key + "developer") && z.GetString("mellarel.beyond.run").Length == 0 && o.GetString("mellarel.beyond.run").Length == 0);
	}
	/// <summary>
	/// Clears any target. The first call, a gap over 0.5 s or a clock going backwards resets the
	/// heal window and returns, so healing needs two close samples.
	/// </summary>
	void Support(ZDO z, float dt, double now)
	{
		Target.SetValue(_ai, null); _target = null;
		double due = z.GetLong(Key + "healDue") / 10000000d;
		if (_healSample <= 0 || now < _healSample || now - _healSample > 0.5)
		{
			_healSample = now; z.Set(Key + "healUntil", 0L); z.Set(Key + "healPulse", Ticks(now)); z.Set(Key + "healDue", Ticks(Math.Max(due, now + 0.25))); return;
		}
		bool elapsed = ConclaveCombatTuning.HealTick(_healSample, now, due);
		_healSample = now;
		if (elapsed)
		{
			// The heal strength is the seconds since the last pulse, capped at 0.5.
			float HealPulse = Mathf.Min(0.5f, Age(z, "healPulse", now));
			z.Set(Key + "healDue", Ticks(now + 0.25));
			for (int Slot = 0; Slot < _patients.Length; ++Slot) _patients[Slot] = null;
			_escort = null;
			Character nearest = null;
			float nearestDistance = 55f * 55f, nearestHurtDistance = 55f * 55f;
			foreach (var candidate in Character.GetAllCharacters())
			{
				if (!FriendlyPatient(candidate, z)) continue;
				float distance = (candidate.transform.position - transform.position).sqrMagnitude;
				if (distance < nearestDistance) { nearestDistance = distance; _escort = candidate; }
				if (candidate.GetHealth() < candidate.GetMaxHealth() && distance < nearestHurtDistance) { nearestHurtDistance = distance; nearest = candidate; }
				float pending = ConclaveCombatTuning.HealAmount(candidate.GetHealth(), candidate.GetMaxHealth(), 0.25f);
				// Patients must be within 18 m, have a clear line and still need healing.
				if (pending <= 0f || distance > 18f * 18f || Physics.Linecast(_body.GetCenterPoint(), candidate.GetCenterPoint(), ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) continue;
				for (int Slot = 0; Slot < _patients.Length; ++Slot)
				{
					var ranked = _patients[Slot];
					// Sorted insertion: lower-ranked entries shift down. For example, [0.4, 0.7,
					// empty] with a 0.5 candidate becomes [0.4, 0.5, 0.7]. Ties go after existing
					// entries.
					if (ranked != null && ranked.GetHealth() / ranked.GetMaxHealth() <= candidate.GetHealth() / candidate.GetMaxHealth()) continue;
					for (int moved = _patients.Length - 1; moved > Slot; --moved) _patients[moved] = _patients[moved - 1];
					_patients[Slot] = candidate; break;
				}
			}
			int Count = 0;
			for (int Slot = 0; Slot < _patients.Length; ++Slot) if (_patients[Slot] != null) ++Count;
			// The escort is the most hurt patient if there is one, otherwise the nearest hurt
			// friend. With neither, the nearest friend set in the loop stays.
			if (_patients[0] != null) _escort = _patients[0];
			else if (nearest != null)
			{
				_escort = nearest;
			}
			if (!SupportLive(z)) return;
			if (Count > 0 && z.GetLong(Key + "healUntil") <= Ticks(now)) z.Set(Key + "healStart", Ticks(now));
			z.Set(Key + "healOwner", z.GetOwner()); z.Set(Key + "healRevision", (int)z.OwnerRevision);
			z.Set(Key + "healCount", Count);
			z.Set(Key + "healPulse", Ticks(now));
			z.Set(Key + "healUntil", Count == 0 ? 0L : Ticks(now + 0.5));
			for (int Slot = 0; Slot < _patients.Length; ++Slot)
				z.Set(Key + "healTarget" + Slot, _patients[Slot] == null ? ZDOID.None : _patients[Slot].GetZDOID());
			float healStrength = HealPulse;
			for (int Slot = 0; Slot < Count; ++Slot)
			{
				if (!SupportLive(z)) return;
				var candidate = _patients[Slot];
				if (candidate == null || !FriendlyPatient(candidate, z)) continue;
				float distance = (candidate.transform.position - transform.position).sqrMagnitude;
				if (distance > 324f || Physics.Linecast(_body.GetCenterPoint(), candidate.GetCenterPoint(), ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) continue;
				float wanted = ConclaveCombatTuning.HealAmount(candidate.GetHealth(), candidate.GetMaxHealth(), healStrength);
				if (wanted > 0f) candidate.Heal(wanted, false);
			}
		}
		// Follows the escort once it is more than 8 m away (64 = 8²).
		if (_escort != null && FriendlyPatient(_escort, z))
		{
			float distance = (_escort.transform.position - transform.position).sqrMagnitude;
			if (distance > 64f)
			{
				Navigate(dt, _escort.transform.position, true);
				return;
			}
		}
		_ai.StopMoving();
	}

	/// <summary>
	/// The first pass walks out in steps of at most 2 m. Each step needs flat ground, a height
	/// change of at most 0.85 m and a clear capsule path. For example, 7 m gives 4 steps of 1.75 m.
	/// </summary>
	Vector3 ShadeEnd(ZDO z, Vector3 direction, float distance)
	{
		var origin = transform.position;
		var end = origin;
		var center = transform.TransformPoint(_capsule.center) - origin;
		var offset = Vector3.up * Mathf.Max(0, _capsule.height * 0.5f - _capsule.radius) * Definition!.Scale;
		int steps = Mathf.CeilToInt(distance / 2f);
		for (int step = 1; step <= steps; ++step)
		{
			var proposed = origin + direction * (distance * step / steps); proposed.y = end.y;
			if (!Physics.Raycast(proposed + Vector3.up * 1.5f, Vector3.down, out var ground, 3f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.8f) break;
			var point = ground.point + Vector3.up * 0.08f; if (Mathf.Abs(point.y - end.y) > 0.85f) break;
			if (z.GetBool(Key + "developer") && BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(point) == true) break;
			var path = point - end; float length = path.magnitude;
			if (length > 0.001f && Physics.CapsuleCast(end + center - offset, end + center + offset, _capsule.radius * Definition.Scale, path / length, length + 0.03f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) break;
			end = point;
		}
		// The second pass clamps to 25 m and walks straight from the origin in 0.4 m steps. Ground
		// must stay within 0.18 m of the interpolated height, and the last accepted point is
		// returned.
		var limit = origin + Vector3.ClampMagnitude(end - origin, 25f);
		end = origin; int landing = Mathf.CeilToInt(Vector3.Distance(origin, limit) / 0.4f);
		for (int step = 1; step <= landing; ++step)
		{
			var proposed = Vector3.Lerp(origin, limit, (float)step / landing);
			bool grounded = Physics.Raycast(proposed + Vector3.up * 0.3f, Vector3.down, out var ground, 0.7f, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore) && ground.normal.y >= 0.8f;
			if (!grounded || Mathf.Abs(ground.point.y + 0.08f - proposed.y) > 0.18f) break;
			end = proposed;
		}
		return end;
	}
}
