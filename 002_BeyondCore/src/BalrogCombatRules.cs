/*
 * Holds the Balrog encounter's combat rules as pure functions over constants: which attack to
 * choose at a given range, when to time and aim it, and which points its hit areas cover. Clip
 * times are measured on each attack's own timeline; RealTime and AttackTime convert using the
 * clip's rate, and Timely and Crossed test per-tick windows in wall seconds. Hit shapes are tested
 * on the horizontal plane only. The smaller classes add health and heal scaling, a Fire Nova that
 * fires after 10 s with no ordinary attack, two-bone stride correction, X-axis mirroring and a
 * turn-then-commit plan for attacks.
 */
using System;
using System.Numerics;

namespace Beyond.Core
{
	// The Balrog encounter's fixed combat numbers, timing and hit-area rules.
	public static class BalrogCombatRules
	{
		/// <summary>
		/// Attack timings here are on the clip's attack timeline, so for example SmashContact 1.78
		/// occurs 1.78 / 1.2 ≈ 1.483 wall seconds into SwordSmash. BreathFlightSpeed works out to
		/// 28.8 and GroundRadius to 8.
		/// </summary>
		public const float Health = 10_000_000f, WalkDuration = 2.2f, WalkDistance = 3.9196565f, WalkSpeed = 3.0985427f, MeleeRange = 9f, RangedRange = 19.5f, AcquireRange = 70f, MinimumSwordDistance = 4.5f, SwordSpacingTarget = 5.25f, SweepBegin = 1.4f, SweepEnd = 2.1f, SmashBegin = 1.45f, SmashContact = 1.78f, WhipContact = 2.4916668f, WhipReach = 14.484806f, BreathBegin = 1.55f, BreathSourceEnd = 2.95f, BreathEnd = 4.35f, GroundBegin = 1.68f, GroundEnd = 5.6f, BreathTickInterval = .28f, GroundTickInterval = .35f, BreathSpeed = 24f, AttackSpeed = 1.2f, BreathFlightSpeed = AttackSpeed * BreathSpeed, GroundRadius = 4f * 2f, SmashLength = 15.044f, SmashWidth = 3.762f, BreathGroundRadius = 10f, BreathStartRadius = .45f, BreathEndRadius = 2f, SweepSlash = 750f, SweepFire = 225f, SmashBlunt = 1_500f, SmashFire = 450f, WhipSlash = 2_000f, WhipFire = 600f, BreathFire = 150f, GroundFire = 150f, PredictionSpeedLimit = 8f, PredictionDistanceLimit = 6f, PredictionTimeLimit = 3f;
		public const string WhipContactAnchor = "WhipForkR";
		/// <summary>
		/// WhipFlames is 176: indices 0–79 are edge flames and 80–175 are interior flames.
		/// </summary>
		public const int BreathTicks = 10, WhipEdgeFlames = 80, WhipInteriorFlames = 96, WhipFlames = WhipEdgeFlames + WhipInteriorFlames;
		/// <summary>
		/// Shared cap checked by CanAddReceipt.
		/// </summary>
		public const int HitReceiptLimit = 8192;

		/// <summary>
		/// A smash hit area made of up to three horizontal capsules; Close adds the origin→aim and
		/// aim→contact legs to the contact→end strike.
		/// </summary>
		public readonly struct SmashFootprint
		{
			public readonly Vector3 Start, Target, Contact, End; public readonly bool Close;
			public SmashFootprint(Vector3 start, Vector3 target, Vector3 contact, Vector3 end, bool close) { Start = start; Target = target; Contact = contact; End = end; Close = close; }
			/// <summary>
			/// The capsule radius is half of SmashWidth plus the victim radius, 1.881 + r. When
			/// Close is false, Start and Target both equal Contact, so only the contact→end capsule
			/// matters.
			/// </summary>
			public bool Contains(Vector3 point, float victimRadius = 0f) => Finite(point) && Finite(victimRadius) && victimRadius >= 0f && (InCapsule(point, Contact, End, SmashWidth * .5f + victimRadius) || Close && (InCapsule(point, Start, Target, SmashWidth * .5f + victimRadius) || InCapsule(point, Target, Contact, SmashWidth * .5f + victimRadius)));
		}

		/// <summary>
		/// Only the four ordinary attacks play at 1.2×; every other clip, FireNova included, keeps
		/// rate 1.
		/// </summary>
		public static float Rate(string clip) => clip == "SwordSweep" || clip == "SwordSmash" || clip == "WhipLash" || clip == "FireBreath" ? AttackSpeed : 1f;
		public static float AttackTime(string clip, float wallSeconds) => wallSeconds * Rate(clip);
		public static float RealTime(string clip, float attackSeconds) => attackSeconds / Rate(clip);
		/// <summary>
		/// Converting both times to wall seconds first means that at rate 1.2 an attack-time step
		/// of up to 0.24 still passes the 0.2 s window.
		/// </summary>
		public static bool AttackTimely(string clip, bool authority, float before, float now) => Timely(authority, RealTime(clip, before), RealTime(clip, now));
		/// <summary>
		/// True only on the tick where attack time moves from before `at` to at or past it, so each
		/// event fires once.
		/// </summary>
		public static bool AttackCrossed(string clip, float before, float now, float at) => AttackTimely(clip, true, before, now) && before < at && now >= at;
		public static bool InImpactSphere(Vector3 offset, float radius) => Finite(offset) && Finite(radius) && radius >= 0f && offset.LengthSquared() <= radius * radius;
		/// <summary>
		/// Tries the full offset first. If that ground point is more than 8 from center, it bisects
		/// the scale over 8 passes, keeping the farthest accepted sample. It fails and leaves floor
		/// at center when no sample lands within 8.
		/// </summary>
		public static bool TryWhipGroundPoint(Vector3 center, Vector3 offset, Func<Vector3, Vector3?>? ground, out Vector3 floor)
		{
			floor = center;
			if (!Finite(center) || !Finite(offset) || ground == null) return false;
			Vector3? sampled = ground(center + offset);
			if (sampled.HasValue && InImpactSphere(sampled.Value - center, GroundRadius)) { floor = sampled.Value; return true; }
			float low = 0f, high = 1f;
			for (int i = 0; i < 8; i++)
			{
				float scale = (low + high) * .5f;
				sampled = ground(center + offset * scale);
				if (sampled.HasValue && InImpactSphere(sampled.Value - center, GroundRadius)) { low = scale; floor = sampled.Value; } else high = scale;
			}
			return low > 0f;
		}
		// Edge flames on the ground radius, then interior flames spread over the disc.
		public static bool TryWhipFlameOffset(int index, out Vector3 offset)
		{
			offset = default;
			if (index < 0 || index >= WhipFlames) return false;
			// Interior flames are numbered from 0 in inner.
			bool edge = index < WhipEdgeFlames; int inner = index - WhipEdgeFlames;
			float angle = edge ? index * (float)Math.PI * 2f / WhipEdgeFlames : inner * 2.399963f;
			// The square-root radius places interior flames at roughly even area over the disc;
			// inner 0 sits at √(0.5/96)·8 ≈ 0.58 and inner 95 at about 7.96.
			float radius = edge ? GroundRadius : (float)Math.Sqrt((inner + .5f) / WhipInteriorFlames) * GroundRadius;
			offset = new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius); return true;
		}

		/// <summary>
		/// Chooses by range and by the parity of sequence. At 3 it picks FireBreath or SwordSmash,
		/// at 7 SwordSweep or SwordSmash, at 15 WhipLash then FireBreath, and at 10 FireBreath
		/// only. Above 19.5, or for invalid input, it returns an empty string.
		/// </summary>
		public static string Select(float distance, int sequence) => !Finite(distance) || distance < 0f || distance > RangedRange ? string.Empty
			: distance < MinimumSwordDistance ? sequence % 2 == 0 ? "FireBreath" : "SwordSmash"
			: distance <= MeleeRange ? (sequence % 2 == 0 ? "SwordSweep" : "SwordSmash")
			: distance >= 12f && sequence % 2 == 0 ? "WhipLash" : "FireBreath";
		/// <summary>
		/// Close breath and smash get no lead. For FireBreath at 10 the lead is 1.55 / 1.2 + 10 /
		/// 28.8 ≈ 1.292 + 0.347 = 1.639 s, and it is capped at 3.
		/// </summary>
		public static float AimLeadSeconds(string clip, float distance) => !Finite(distance) || distance < 0f || distance < MinimumSwordDistance && (clip == "FireBreath" || clip == "SwordSmash") ? 0f
			: clip switch
			{
				"SwordSweep" => RealTime(clip, 1.75f),
				"SwordSmash" => RealTime(clip, SmashContact),
				"WhipLash" => RealTime(clip, WhipContact),
				"FireBreath" => Math.Min(3f, RealTime(clip, BreathBegin) + distance / BreathFlightSpeed),
				_ => 0f
			};
		public static bool CommitClose(float distance, bool ready, bool sight) => Finite(distance) && distance >= 0f && distance < MinimumSwordDistance && ready && sight;
		/// <summary>
		/// Hysteresis: spacing starts below 4.5 and, once it has started, continues until 5.25 is
		/// reached.
		/// </summary>
		public static bool ShouldSpace(float distance, bool alreadySpacing) => Finite(distance) && distance >= 0f && (distance < MinimumSwordDistance || alreadySpacing && distance < SwordSpacingTarget);
		public static bool RollDodgeable(string clip) => clip == "SwordSweep" || clip == "SwordSmash" || clip == "WhipLash" || clip == "FireNova";
		public static bool PreferProvoker(float distanceSquared, bool hostile, bool sensed, bool sight) => hostile && sensed && sight && Finite(distanceSquared) && distanceSquared >= 0f && distanceSquared <= 60f * 60f;
		/// <summary>
		/// Roughly one sample per 0.75 of length, plus one, kept within 8–24. SmashLength 15.044
		/// gives ceil(20.06) + 1 = 22.
		/// </summary>
		public static int SmashSamples(float length) => Finite(length) && length >= 0f ? Math.Clamp((int)Math.Ceiling(Math.Min(length, 100f) / .75f) + 1, 8, 24) : 0;
		/// <summary>
		/// Walks the flattened direction in 24 steps of about 0.627. Each step asks support for the
		/// floor from the last accepted end, and the walk stops on a missing floor, a height change
		/// over 0.5, or horizontal displacement over 0.01. It returns whether at least one step was
		/// accepted.
		/// </summary>
		public static bool TrySmashForwardEnd(Vector3 contact, Vector3 direction, Func<Vector3, Vector3, Vector3?>? support, out Vector3 end)
		{
			end = contact; direction.Y = 0f; float magnitude = direction.Length();
			if (!Finite(contact) || !Finite(direction) || !Finite(magnitude) || support == null || magnitude < .001f) return false;
			direction /= magnitude; int steps = 24; bool advanced = false;
			for (int step = 1; step <= steps; step++)
			{
				Vector3 target = contact + direction * (SmashLength * step / steps);
				Vector3? floor = support(end, target);
				if (!floor.HasValue || !Finite(floor.Value) || Math.Abs(floor.Value.Y - end.Y) > .5f) break;
				Vector3 move = floor.Value - target; move.Y = 0f;
				if (move.LengthSquared() > .0001f) break;
				end = floor.Value; advanced = true;
			}
			return advanced;
		}

		/// <summary>
		/// Clip lengths in seconds; for example SwordSweep is 117/30 = 3.9 and SwordSmash 126/30 =
		/// 4.2. Unknown clips return 0.
		/// </summary>
		public static float Duration(string clip) => clip switch
		{
			"Idle" => 6.4f,
			"Walk" => WalkDuration,
			"SwordSweep" => 117f / 30f,
			"SwordSmash" => 126f / 30f,
			"WhipLash" => 138f / 30f,
			"FireBreath" => 174f / 30f,
			"FireNova" => 108f / 30f,
			_ => 0f
		};

		/// <summary>
		/// FireNova has no animation of its own and is posed from SwordSmash.
		/// </summary>
		public static string SourceClip(string clip) => clip == "FireNova" ? "SwordSmash" : clip;
		/// <summary>
		/// For FireBreath, 1.55–4.35 maps onto source 1.55–2.95 at half speed, and after that the
		/// time is shifted back by 1.4. So 2.95 → 2.25, and 5 → 3.6.
		/// </summary>
		public static float SourceTime(string clip, float seconds) => clip == "FireNova" ? BalrogNovaRules.PoseTime(seconds)
			: clip == "FireBreath" && seconds > BreathBegin ? seconds <= BreathEnd ? BreathBegin + (seconds - BreathBegin) * (BreathSourceEnd - BreathBegin) / (BreathEnd - BreathBegin) : BreathSourceEnd + seconds - BreathEnd : seconds;
		/// <summary>
		/// Index 0 falls at 1.83, and index 9 lands exactly on BreathEnd, 4.35.
		/// </summary>
		public static float BreathTick(int index) => index >= 0 && index < BreathTicks ? BreathBegin + (index + 1) * BreathTickInterval : float.NaN;
		/// <summary>
		/// Ground ticks begin at the contact time, which must not precede GroundBegin, and are 0.35
		/// apart, so 10 ticks span 3.15 s.
		/// </summary>
		public static float GroundTick(int index, float contact) => index >= 0 && index < BreathTicks && Finite(contact) && contact >= GroundBegin ? contact + index * .35f : float.NaN;
		public static int BreathSlot(int index) => index >= 0 && index < BreathTicks ? index + 1 : -1;
		public static int BreathEventBit(int index) => index >= 0 && index < BreathTicks ? index + 1 : -1;
		/// <summary>
		/// Breath events use bits 1–10 and ground events bits 11–20, so the two never collide;
		/// invalid indices return -1.
		/// </summary>
		public static int GroundEventBit(int index) => index >= 0 && index < BreathTicks ? BreathTicks + index + 1 : -1;
		// A full receipt rejects a token, rather than admitting damage whose one-time event has no remembered slot.
		public static bool CanAddReceipt(int length, int tokenLength) => length >= 0 && tokenLength > 0 && tokenLength <= HitReceiptLimit && length <= HitReceiptLimit - tokenLength;

		/// <summary>
		/// Returns 0 for invalid input or when the reciprocal overflows to infinity for a tiny
		/// product.
		/// </summary>
		public static float CancelWorld(float difficulty, float rate)
		{
			if (!Finite(difficulty) || !Finite(rate) || difficulty <= 0f || rate <= 0f) return 0f;
			float world = 1f / (difficulty * rate);
			return Finite(world) ? world : 0f;
		}

		/// <summary>
		/// Requires authority, non-negative time that does not go backwards, and a step of at most
		/// 0.2 s; larger jumps are treated as missed rather than crossed.
		/// </summary>
		public static bool Timely(bool authority, float before, float now) => authority && Finite(before) && Finite(now) && before >= 0f && now >= before && now - before <= .2f;
		public static bool Crossed(float before, float now, float at) => Timely(true, before, now) && before < at && now >= at;
		public static bool Fresh(float age) => Finite(age) && age >= 0f && age < .25f;
		/// <summary>
		/// Widens linearly from 0.45 to 2 along the path and clamps beyond its end; halfway gives
		/// 1.225.
		/// </summary>
		public static float BreathRadius(float distance, float pathLength)
		{
			if (!Finite(distance) || !Finite(pathLength)) return 0f;
			if (pathLength <= 0f) return 0f;
			if (distance < 0f) return 0f;
			return BreathStartRadius + (BreathEndRadius - BreathStartRadius) * Math.Min(1f, distance / pathLength);
		}

		// Bounded independent-axis extrapolation.
		public static Vector3 Lead(Vector3 point, Vector3 velocity, float seconds)
		{
			// Non-positive or invalid lead time returns the point unchanged, and vertical velocity
			// is ignored.
			if (!Finite(point) || !Finite(velocity) || !Finite(seconds) || seconds <= 0f) return point;
			velocity.Y = 0f;
			float source = Math.Max(Math.Abs(velocity.X), Math.Abs(velocity.Z));
			if (source == 0f) return point;
			// Dividing by the largest component before taking Length keeps huge finite velocities
			// from overflowing to infinity.
			Vector3 axes = velocity / source;
			float rate = axes.Length();
			// The horizontal speed is capped at 8: (6,0,8) has speed 10 and becomes (4.8,0,6.4).
			velocity = axes * (Math.Min(PredictionSpeedLimit, source * rate) / rate);
			Vector3 motion = velocity * Math.Min(seconds, PredictionTimeLimit);
			float distance = motion.Length();
			// Time is capped at 3 s and displacement at 6; 8 units/s for 2 s gives 16, which is
			// scaled back to 6.
			if (distance > PredictionDistanceLimit) motion *= PredictionDistanceLimit / distance;
			return point + motion;
		}

		/// <summary>
		/// Targets that are airborne or have invalid vectors are aimed at directly, without lead.
		/// </summary>
		public static Vector3 PredictAim(string clip, Vector3 origin, Vector3 mouth, Vector3 point, Vector3 velocity, bool grounded)
			=> !grounded || !Finite(origin) || !Finite(mouth) || !Finite(point) || !Finite(velocity) ? point : PredictHorizontal(clip, origin, mouth, point, velocity);

		private static Vector3 PredictHorizontal(string clip, Vector3 origin, Vector3 mouth, Vector3 point, Vector3 velocity)
		{
			Vector3 flat = point - origin; flat.Y = 0f;
			// Lead time comes from horizontal range to the body origin; a zero lead aims directly.
			float seconds = AimLeadSeconds(clip, flat.Length());
			if (seconds <= 0f) return point;
			// The breath's travel time depends on where the target will be, so six fixed-point
			// passes re-measure from the mouth to the led point, each capped at 3 s.
			if (clip == "FireBreath")
				for (int pass = 0; pass < 6; pass++)
					seconds = Math.Min(PredictionTimeLimit, RealTime(clip, BreathBegin) + Vector3.Distance(mouth, Lead(point, velocity, seconds)) / BreathFlightSpeed);
			return Lead(point, velocity, seconds);
		}

		/// <summary>
		/// Tests a rectangle widened by the victim radius on every side, with along measured from
		/// the strip's start.
		/// </summary>
		public static bool InStrip(float along, float across, float length, float width, float victimRadius)
			=> Finite(along) && Finite(across) && Finite(length) && Finite(width) && Finite(victimRadius) && victimRadius >= 0f
				&& along >= -victimRadius && along <= length + victimRadius && Math.Abs(across) <= width * .5f + victimRadius;
		public static bool TrySmashFootprint(Vector3 origin, Vector3 aim, Vector3 contact, Vector3 tip, out SmashFootprint footprint, bool allowClose = true)
		{
			footprint = default; if (!Finite(origin) || !Finite(aim) || !Finite(contact) || !Finite(tip)) return false;
			// Fails when tip and contact coincide horizontally, since the strike has no direction.
			Vector3 axis = tip - contact; axis.Y = 0f; if (axis.LengthSquared() < 1e-6f) return false;
			// Close is measured from body origin to aim, horizontally, against 4.5.
			axis = Vector3.Normalize(axis); Vector3 heading = aim - origin; heading.Y = 0f; bool close = allowClose && heading.LengthSquared() < MinimumSwordDistance * MinimumSwordDistance;
			footprint = new SmashFootprint(close ? origin : contact, close ? aim : contact, contact, contact + axis * SmashLength, close);
			return true;
		}
		private static bool InCapsule(Vector3 point, Vector3 start, Vector3 end, float radius)
		{
			// Works in the horizontal plane only. A degenerate segment tests distance to start.
			point.Y = start.Y = end.Y = 0f; Vector3 axis = end - start; float lengthSquared = axis.LengthSquared();
			float scale = lengthSquared < 1e-6f ? 0f : Math.Clamp(Vector3.Dot(point - start, axis) / lengthSquared, 0f, 1f);
			return Vector3.DistanceSquared(point, start + axis * scale) <= radius * radius;
		}
		private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
		private static bool Finite(Vector3 p) => Finite(p.X) && Finite(p.Y) && Finite(p.Z);
	}

	public static class BalrogGemHealthRules
	{
		/// <summary>
		/// Positive, finite shares are cut to a quarter only for the exact Balrog; others,
		/// including zero, negative or NaN shares, pass through.
		/// </summary>
		public const float RetainedShare = .25f;
		public static float ScaleShare(float share, bool exactBalrog) => exactBalrog && float.IsFinite(share) && share > 0f ? share * RetainedShare : share;
	}
	public static class BalrogHealthReductionRules
	{
		public const float Fraction = .25f;
		/// <summary>
		/// Removes a quarter of maximum health, not below 0: 3M of 10M leaves 0.5M, and 2M leaves
		/// 0. It fails on invalid input or when float precision leaves health unchanged.
		/// </summary>
		public static bool TryRemaining(float health, float maximum, out float remaining)
		{
			remaining = health;
			if (float.IsNaN(health) || float.IsInfinity(health) || health <= 0f || float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f) return false;
			remaining = Math.Max(0f, health - maximum * Fraction); return remaining < health;
		}
	}
	public static class BalrogLocomotionRules
	{
		public const float SourceWalkDistance = 3.408397f, SourceWalkDuration = 2.2f, WalkSpeedMultiplier = 2f, StrideMultiplier = 1.15f;
		public const float TurnSpeed = 210f;
		public const float WalkDistance = 3.9196565f;
		public const float WalkSpeed = 3.0985427f;
		public const float WalkPhaseRate = 1.7391305f;
		public const float StrideCentreZ = .0555754f;
		/// <summary>
		/// Two-bone leg correction that stretches the ankle's Z about StrideCentreZ by 1.15, so Z 1
		/// becomes 1.1417. It fails when the goal is out of reach, too close, or degenerate.
		/// </summary>
		public static bool TryStride(Vector3 hip, Vector3 knee, Vector3 ankle, out Vector3 kneeAfter, out Vector3 ankleAfter, out Quaternion upperCorrection, out Quaternion lowerCorrection)
		{
			kneeAfter = knee; ankleAfter = ankle; upperCorrection = lowerCorrection = Quaternion.Identity;
			if (!Finite(hip) || !Finite(knee) || !Finite(ankle)) return false;
			Vector3 goal = ankle; goal.Z = StrideCentreZ + (ankle.Z - StrideCentreZ) * StrideMultiplier;
			Vector3 upper = knee - hip, lower = ankle - knee, reach = goal - hip;
			float upperLength = upper.Length(), lowerLength = lower.Length(), reachLength = reach.Length();
			if (!Finite(upperLength) || !Finite(lowerLength) || !Finite(reachLength) || upperLength < .00001f || lowerLength < .00001f || reachLength < .00001f || reachLength >= upperLength + lowerLength - .00001f || reachLength <= Math.Abs(upperLength - lowerLength) + .00001f) return false;
			// The knee stays in the plane it already bends in, because towardKnee is the part of
			// the thigh perpendicular to hip→goal.
			Vector3 aim = reach / reachLength, towardKnee = upper - aim * Vector3.Dot(upper, aim);
			if (towardKnee.LengthSquared() < 1e-10f) return false; towardKnee = Vector3.Normalize(towardKnee);
			// Law of cosines: along is the knee's distance along hip→goal and depth is its
			// sideways offset.
			float along = (upperLength * upperLength - lowerLength * lowerLength + reachLength * reachLength) / (2f * reachLength);
			float depth = (float)Math.Sqrt(Math.Max(0f, upperLength * upperLength - along * along));
			Vector3 correctedKnee = hip + aim * along + towardKnee * depth;
			Quaternion first = FromTo(upper, correctedKnee - hip);
			// The shin is rotated by first before it is aligned, so second corrects only what
			// remains; lowerCorrection is the combined rotation.
			Quaternion second = FromTo(Vector3.Transform(lower, first), goal - correctedKnee);
			if (!Finite(correctedKnee) || !Finite(first) || !Finite(second)) return false;
			kneeAfter = correctedKnee; ankleAfter = goal; upperCorrection = first;
			lowerCorrection = Quaternion.Normalize(second * first); return true;
		}
		private static Quaternion FromTo(Vector3 from, Vector3 to)
		{
			from = Vector3.Normalize(from); to = Vector3.Normalize(to); float cosine = Math.Max(-1f, Math.Min(1f, Vector3.Dot(from, to)));
			// Opposite vectors have no unique cross product, so a half turn about any
			// perpendicular is used.
			if (cosine < -.999999f) return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, Math.Abs(from.X) < .9f ? Vector3.UnitX : Vector3.UnitY)), (float)Math.PI);
			// Using the cross product and 1 + cosine builds the half-angle quaternion directly,
			// and normalising finishes it.
			return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1f + cosine));
		}
		private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
		private static bool Finite(Vector3 value) => Finite(value.X) && Finite(value.Y) && Finite(value.Z);
		private static bool Finite(Quaternion value) => Finite(value.X) && Finite(value.Y) && Finite(value.Z) && Finite(value.W);
	}
	public static class BalrogNovaRules
	{
		public const string Clip = "FireNova";
		public const string SourceClip = "SwordSmash";
		public const short PacketToolTier = -734;
		public const float WarningStart = .15f, Contact = 2f, Duration = 108f / 30f, Cooldown = 14f, FallbackDelay = 10f;
		public const float Radius = 12f, Height = 8f, PushForce = 4f, Fire = 975f;
		public const int AngularSites = 32, RadialBands = 3, HeightTiers = 5, CoverRays = 160, Flames = CoverRays * RadialBands;
		public const float FlameHeight = 1.6f;
		/// <summary>
		/// Requires a target within 12, a ready attack with sight, and now at or past the next
		/// allowed time.
		/// </summary>
		public static bool Ready(float distance, bool attackReady, bool sight, double now, double next) => float.IsFinite(distance) && distance >= 0f && distance <= Radius
			&& attackReady && sight && double.IsFinite(now) && double.IsFinite(next) && now >= next;
		public static bool Ordinary(string clip) => clip == "SwordSweep" || clip == SourceClip || clip == "WhipLash" || clip == "FireBreath";
		/// <summary>
		/// An upright cylinder of radius 12 spanning 0 to 8 above the offset's origin.
		/// </summary>
		public static bool Contains(Vector3 offset) => float.IsFinite(offset.X) && float.IsFinite(offset.Y) && float.IsFinite(offset.Z) && offset.Y >= 0f && offset.Y <= Height && offset.X * offset.X + offset.Z * offset.Z <= Radius * Radius;
		/// <summary>
		/// Stretches the first 2 s over source 0–1.78 and the remaining 1.6 s over 1.78–4.2,
		/// clamped at the end. So 1 → 0.89 and 3 → 3.2925.
		/// </summary>
		public static float PoseTime(float time) => time <= 2f ? Math.Max(0f, time) * BalrogCombatRules.SmashContact / 2f
			: BalrogCombatRules.SmashContact + Math.Min(Duration - 2f, time - 2f) * (BalrogCombatRules.Duration(SourceClip) - BalrogCombatRules.SmashContact) / (Duration - 2f);
		public static bool TryFlameOffset(int index, out Vector3 offset)
		{
			// 480 flames, three per cover ray.
			offset = default; if (index < 0 || index >= Flames || !TryCoverRay(index / RadialBands, out Vector3 edge)) return false;
			// Bands sit at thirds of 11.4 (2 × 5.7) along each ray's horizontal direction, giving
			// distances 3.8, 7.6 and 11.4 while keeping the ray's height.
			float along = ((index % RadialBands) + 1f) / RadialBands * (BalrogCombatRules.BreathEndRadius * 5.7f) / Radius;
			offset = new Vector3(edge.X * along, edge.Y, edge.Z * along); return true;
		}
		public static bool TryCoverRay(int index, out Vector3 edge)
		{
			edge = default; if (index < 0 || index >= CoverRays) return false;
			// 160 rays form 5 tiers of 32; each tier is rotated a further 0.13 of a site step so
			// the tiers do not line up.
			int tier = index / AngularSites; float angle = (index % AngularSites + tier * .13f) * (float)Math.PI * 2f / AngularSites;
			// Heights run 0.8, 2.4, 4.0, 5.6 and 7.2.
			float height = .8f + tier * 6.4f / (HeightTiers - 1);
			edge = new Vector3((float)Math.Cos(angle) * Radius, height, (float)Math.Sin(angle) * Radius); return true;
		}
	}
	/// <summary>
	/// Timer for the Fire Nova fallback. Observe must run every tick and start or restart timing;
	/// OrdinaryStarted restarts it; Ready reads it.
	/// </summary>
	public sealed class BalrogNovaFallback
	{
		private bool _active; private double _since;
		public void Reset() { _active = false; _since = _last = 0d; }
		public void Observe(double now, bool authority, bool activeCombat)
		{
			// Losing authority or combat, or receiving invalid time, clears the timer so it
			// restarts from zero.
			if (!authority || !activeCombat || !double.IsFinite(now) || now < 0d) { Reset(); return; }
			// A clock going backwards restarts timing instead of producing negative elapsed time.
			if (!_active || now < _last) { _active = true; _since = now; }
			_last = now;
		}
		public void OrdinaryStarted(double now, string clip)
		{
			if (!BalrogNovaRules.Ordinary(clip) || !_active) return;
			// When the timer is not active, ordinary attacks are ignored.
			if (!double.IsFinite(now) || now < 0d || now < _last) { Reset(); return; }
			_since = _last = now;
		}
		private double _last;
		// The first eligible authority tick, after continuous 10 s with no other ordinary Attack.
		public bool Ready(float distance, bool attackReady, bool sight, double now, double next, bool authority, bool ordinaryStarted)
		{
			double elapsed = now - _since; return _active && authority && !ordinaryStarted && now >= _last && double.IsFinite(elapsed) && elapsed >= BalrogNovaRules.FallbackDelay && BalrogNovaRules.Ready(distance, attackReady, sight, now, next);
		}
	}
	public static class BalrogRecoveryRules
	{
		public const float HealingFactor = .5f;
		/// <summary>
		/// While the burn is active, positive finite heals are halved; other amounts pass through.
		/// </summary>
		public static float HealAmount(float amount, bool activeBalrogBurn) => activeBalrogBurn && float.IsFinite(amount) && amount > 0f ? amount * .5f : amount;
	}
	/// <summary>
	/// Mirrors across the X axis; the quaternion negates Y and Z, and the matrix negates every
	/// entry with exactly one index equal to 1, as in S·M·S with S = diag(-1,1,1,1).
	/// </summary>
	public static class BalrogReflection
	{
		public static Vector3 Vector(Vector3 value) => new Vector3(-value.X, value.Y, value.Z);
		public static Quaternion Rotation(Quaternion value) => new Quaternion(value.X, -value.Y, -value.Z, value.W);
		public static Matrix4x4 Bind(Matrix4x4 value) { value.M12 = -value.M12; value.M13 = -value.M13; value.M14 = -value.M14; value.M21 = -value.M21; value.M31 = -value.M31; value.M41 = -value.M41; return value; }
	}
	/// <summary>
	/// Holds at most one pending attack plan. TryBegin records the direction to turn toward, and
	/// TryCommit releases the plan once the facing lines up.
	/// </summary>
	public sealed class BalrogTurnPreparation
	{
		public const double MaximumSeconds = 2d; public const float MaximumDrift = .35f, Alignment = .998f;
		public Plan? Active { get; private set; }
		public void Clear() => Active = null;
		public bool TryBegin(string clip, Vector3 origin, Vector3 aim, Vector3 direction, bool closeSmash, int sequence, double now)
		{
			// Existing plans are never replaced; Clear or a failed commit must come first.
			if (Active != null || !Finite(direction)) return false; direction.Y = 0f;
			if (clip != "SwordSweep" && clip != "SwordSmash" && clip != "WhipLash" && clip != "FireBreath" || closeSmash && clip != "SwordSmash"
				|| sequence < 0 || !double.IsFinite(now) || !Finite(origin) || !Finite(aim) || !Finite(direction) || direction.LengthSquared() < 1e-6f || !float.IsFinite(direction.LengthSquared())) return false;
			Active = new Plan(clip, origin, aim, Vector3.Normalize(direction), closeSmash, sequence, now); return true;
		}
		public bool TryCommit(double now, Vector3 origin, Vector3 forward, int sequence, bool allowed, out Plan? committed)
		{
			committed = null; Plan? plan = Active; if (plan == null) return false;
			// Timeout after 2 s, a sequence change, or drift over 0.35 discards the plan.
			if (!allowed || !double.IsFinite(now) || now < plan.Started || now - plan.Started >= MaximumSeconds || sequence != plan.Sequence
				|| !Finite(origin) || Vector3.DistanceSquared(origin, plan.Origin) > MaximumDrift * MaximumDrift || !Finite(forward)
				|| forward.LengthSquared() < 1e-6f || !float.IsFinite(forward.LengthSquared())) { Clear(); return false; }
			// Poor alignment keeps the plan so a later tick can retry. 0.998 is about 3.6°, and
			// forward is normalised in 3D against the flat direction.
			if (Vector3.Dot(Vector3.Normalize(forward), plan.Direction) < Alignment) return false;
			committed = plan; Clear(); return true;
		}
		private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
		/// <summary>
		/// Immutable snapshot of what was planned and when.
		/// </summary>
		public sealed class Plan
		{
			public string Clip { get; } public Vector3 Origin { get; } public Vector3 Aim { get; } public Vector3 Direction { get; }
			public bool CloseSmash { get; } public int Sequence { get; } public double Started { get; }
			internal Plan(string clip, Vector3 origin, Vector3 aim, Vector3 direction, bool closeSmash, int sequence, double started)
			{ Clip = clip; Origin = origin; Aim = aim; Direction = direction; CloseSmash = closeSmash; Sequence = sequence; Started = started; }
		}
	}
}
