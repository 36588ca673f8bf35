/*
 * Builds deferred placement actions for a basin's decoration. One pass seeds vegetation, rocks,
 * logs and slabs over a fixed square around the origin; others place rock banks and posts at cave
 * and tunnel mouths, and a stone enclosure around one district. Each iterator seeds its own
 * System.Random and computes positions only as the caller advances it. Nothing is placed until the
 * yielded actions run. The preview content string and the junction evidence are written only when
 * enumeration reaches those statements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld
{
	// Revision4 basin-edge decoration. Each placement is returned as a deferred action so the
	// caller can spread the work; every position is checked against the authored reservations.
	private IEnumerable<Action> Revision4BasinVegetation()
	{
		// The fixed seed makes the layout repeatable. All passes share this sequence, and the ||
		// checks skip later draws once an earlier test fails, so changing any check, range or draw
		// order shifts every placement after it.
		var random = new System.Random(96217);
		var fir = FirstAvailablePrefab(new[] { "FirTree" });
		var tree = FirstAvailablePrefab(new[] { "PineTree", "FirTree" });
		var bush = FirstAvailablePrefab(new[] { "Bush01" });
		var tallUnderstory = FirstAvailablePrefab(new[] { "FirTree_small", "FirTree_small_dead", "Bush01" });
		var shrub = FirstAvailablePrefab(new[] { "shrub_2", "Bush02", "Bush01" });
		string[] rocks =
		{
			FirstAvailablePrefab(new[] { "Rock_4" }),
			FirstAvailablePrefab(new[] { "Rock_3", "Rock_4" }),
			FirstAvailablePrefab(new[] { "rock4_coast", "Rock_3", "Rock_4" })
		};
		var stub = FirstAvailablePrefab(new[] { "FirTree_Stub" });
		var oldLog = FirstAvailablePrefab(new[] { "FirTree_oldLog", "FirTree_log" });
		var halfLog = FirstAvailablePrefab(new[] { "FirTree_log_half", "FirTree_oldLog" });
		var glow = FirstAvailablePrefab(new[] { "Pickable_Thistle" });
		// This runs on the first MoveNext, not when the method is called.
		_previewContent = string.Join("|", new[] { fir, tree, bush, tallUnderstory, shrub, string.Join("|", rocks), stub, oldLog, halfLog, glow });

		// Jittered tree grid, thinned by the shoreline density field.
		for (float x = -60f; x < 61f; x += 7.2f)
			for (float z = -60f; z < 61f; z += 7.2f)
			{
				// The grid has 17 steps per axis, from -60 to 55.2, giving 289 candidates. A
				// jitter of ±2 moves x = -60 to somewhere between -62 and -58.
				var xx = x + (float)random.NextDouble() * 4f - 2f;
				var zz = z + (float)random.NextDouble() * 4f - 2f;
				// Mathf.Lerp clamps its factor, so the skip chance runs from 2% at density 1 to
				// 28% at density 0.
				if (PreviewReserved(xx, zz, 2f) || PreviewHeight(xx, zz) < 0f ||
					random.NextDouble() < Mathf.Lerp(.02f, .28f, 1f - PreviewDensity(xx, zz))) continue;
				// A height of 13 to 25, divided by 12.5, gives a uniform scale of 1.04 to 2.0.
				var height = 13f + (float)random.NextDouble() * 12f;
				var yaw = (float)random.NextDouble() * 360f;
				var prefab = random.NextDouble() < .38 ? tree : fir;
				yield return () => StaticProp(prefab, xx, zz, Quaternion.Euler(0f, yaw, 0f), Vector3.one * (height / 12.5f));
			}
		// Denser understory pass with occasional taller fir branches.
		for (float x = -62f; x < 63f; x += 2.7f)
			for (float z = -62f; z < 63f; z += 2.7f)
			{
				// There are 47 steps per axis, so about 2209 candidates, each jittered by ±1.25.
				var xx = x + (float)random.NextDouble() * 2.5f - 1.25f;
				var zz = z + (float)random.NextDouble() * 2.5f - 1.25f;
				if (PreviewReserved(xx, zz, 0.4f) || PreviewHeight(xx, zz) < -0.3f ||
					random.NextDouble() < Mathf.Lerp(.07f, .35f, 1f - PreviewDensity(xx, zz))) continue;
				bool tallBranch = random.NextDouble() < .13;
				var prefab = tallBranch ? tallUnderstory :
					(random.NextDouble() < .45 ? shrub : bush);
				// Tall pieces pick 3 to 6 and low ones 0.45 to 1.65. Dividing by 1.9 gives scales
				// of about 1.58 to 3.16 and 0.24 to 0.87.
				var h = tallBranch ? 3f + (float)random.NextDouble() * 3f :
					.45f + (float)random.NextDouble() * 1.2f;
				var yaw = (float)random.NextDouble() * 360f;
				yield return () => StaticProp(prefab, xx, zz, Quaternion.Euler(0f, yaw, 0f), Vector3.one * (h / 1.9f));
			}
		// Mixed rock fields on spiralling rings around the basin.
		for (int i = 0; i < 150; i++)
		{
			// Each of the 7 rings has one fixed angle and a radius of 19 to 49. Rocks therefore
			// gather in 7 jittered patches (±12 in x, ±10 in z) of 21 or 22 candidates each.
			int ring = i % 7;
			float angle = ring * 2.39996f;
			float radius = 19 + ring * 5;
			float x = Mathf.Cos(angle) * radius + (float)random.NextDouble() * 24f - 12f;
			float z = Mathf.Sin(angle) * radius + (float)random.NextDouble() * 20f - 10f;
			if (PreviewReserved(x, z, 1f) || PreviewHeight(x, z) < -0.8f) continue;
			// i = 0, 9, … 144 gives 17 large candidates, 3 to 6 long instead of 0.6 to 2.6, and
			// the flag is also passed to StaticProp.
			bool large = i % 9 == 0;
			var length = large ? 3f + (float)random.NextDouble() * 3f : .6f + (float)random.NextDouble() * 2f;
			var rock = rocks[random.Next(rocks.Length)];
			var yaw = (float)random.NextDouble() * 360f;
			yield return () => StaticProp(rock, x, z, Quaternion.Euler(0f, yaw, 0f), Vector3.one * length, large);
		}
		// Standing stubs and downed logs.
		for (int i = 0; i < 78; i++)
		{
			int ring = i % 5;
			float angle = ring * 2.1f + 0.7f;
			// Five ring angles with radii of 23 to 47 and the same ±12 and ±10 jitter as the rock
			// patches.
			float x = Mathf.Cos(angle) * (23 + ring * 6) + (float)random.NextDouble() * 24f - 12f;
			float z = Mathf.Sin(angle) * (23 + ring * 6) + (float)random.NextDouble() * 20f - 10f;
			// 52 of the 78 candidates are fallen. Length is drawn before the reservation test
			// because fallen logs reserve 0.55 of their length (1.65 to 4.4) instead of 1.
			var fallen = i % 3 != 0;
			var length = fallen ? 3f + (float)random.NextDouble() * 5f : 1f + (float)random.NextDouble() * 1.5f;
			if (PreviewReserved(x, z, fallen ? length * .55f : 1f) || PreviewHeight(x, z) < 0f) continue;
			// Among fallen pieces, even i uses oldLog and odd i uses halfLog.
			var prefab = fallen ? (i % 2 == 0 ? oldLog : halfLog) : stub;
			var yaw = (float)random.NextDouble() * 360f;
			// Fallen logs keep scale 1, so their length only sizes the reservation; stubs scale
			// from 1 to 2.5.
			yield return () => StaticProp(prefab, x, z, Quaternion.Euler(0f, yaw, 0f), fallen ? Vector3.one : Vector3.one * length, fallen);
		}
		// Slab clusters at the steep bays, each with one glowing plant beside its first slab.
		var slabClusters = new[]
		{
			new Vector2(-5f, -37f), new Vector2(10f, -26f),
			new Vector2(-14f, -11f), new Vector2(13f, 3f),
			new Vector2(-6f, 25f), new Vector2(12f, 41f),
			new Vector2(-35f, -28f), new Vector2(33f, -13f),
			new Vector2(35f, 29f), new Vector2(-40f, 41f),
			new Vector2(-43f, 4f), new Vector2(30f, 48f)
		};
		foreach (var clusterCenter in slabClusters)
		{
			// The first slab in each cluster that passes the checks gets the plant. If all five
			// tries fail, the cluster gets no plant.
			var glowPlaced = false;
			for (int i = 0; i < 5; i++)
			{
				var x = clusterCenter.x + (float)random.NextDouble() * 4f - 2f;
				var z = clusterCenter.y + (float)random.NextDouble() * 4f - 2f;
				if (PreviewReserved(x, z, .3f) || PreviewHeight(x, z) < 0f) continue;
				var length = 1.1f + (float)random.NextDouble() * .65f;
				var yaw = (float)random.NextDouble() * 360f;
				yield return () => StaticProp(_revision4BasinSlabRock, x, z, Quaternion.Euler(0f, yaw, 0f), Vector3.one * length, true);
				if (glowPlaced) continue;
				glowPlaced = true;
				// The plant sits length (1.1 to 1.75) along +x from the slab and shares its yaw.
				yield return () => StaticProp(glow, x + length, z, Quaternion.Euler(0f, yaw, 0f), Vector3.one);
			}
		}
	}

	// Boulder banks along both flanks of a cave mouth, then a row of posts across the approach.
	private IEnumerable<Action> Revision4CaveMouthRocks(Vector3 mouth, Vector3 direction, int id)
	{
		// For direction (0,0,1), side is (1,0,0). Its length equals direction's horizontal length,
		// so the offsets below are world distances only for a unit horizontal direction.
		var side = Vector3.Cross(Vector3.up, direction);
		// The tunnel methods use the same seed expression, so one id gives identical flank
		// boulders in all three methods.
		var random = new System.Random(77219 + id * 271);
		for (int flank = -1; flank <= 1; flank += 2)
			for (int row = 0; row < 7; row++)
			{
				// Two flanks of 7 rows give 14 boulders, 9.8 to 11.8 to the side and from -3 to
				// 8.4 along direction. Their height is reset to mouth.y.
				var p = mouth + side * (flank * (9.8f + (float)random.NextDouble() * 2f)) + direction * (row * 1.9f - 3f);
				var size = 6f + (float)random.NextDouble() * 3f;
				var yaw = (float)random.NextDouble() * 360f;
				yield return () => StaticBlock(new Vector3(p.x, mouth.y, p.z), Vector3.one * size, 77300, Quaternion.Euler(0f, yaw, 0f), "Rock_4", .33f);
			}
		for (int i = 0; i < 4; i++)
		{
			// Posts sit at side offsets -6, -2, 2 and 6 and alternate between 1 and 3 ahead of the
			// mouth.
			var p = mouth + side * (-6 + i * 4) + direction * (1 + i % 2 * 2);
			float yaw = i * 53 + id * 31;
			yield return () => StaticColliderAtGround(p, new Vector3(.72f, 2.4f, .76f), 77400, Quaternion.Euler(0f, yaw, 0f), _revision4BasinSlabRock, .18f);
		}
	}

	// Boulder banks along both flanks of a tunnel entrance, then three staggered rows of posts.
	private IEnumerable<Action> Revision4TunnelEntranceRocks(Vector3 mouth, Vector3 direction, int id)
	{
		var side = Vector3.Cross(Vector3.up, direction);
		var random = new System.Random(77219 + id * 271);
		for (int flank = -1; flank <= 1; flank += 2)
			for (int row = 0; row < 7; row++)
			{
				var p = mouth + side * (flank * (9.8f + (float)random.NextDouble() * 2f)) + direction * (row * 1.9f - 3f);
				var size = 6f + (float)random.NextDouble() * 3f;
				var yaw = (float)random.NextDouble() * 360f;
				yield return () => StaticBlock(new Vector3(p.x, mouth.y, p.z), Vector3.one * size, 77300, Quaternion.Euler(0f, yaw, 0f), "Rock_4", .33f);
			}
		for (int row = 0; row < 3; row++)
			for (int i = 0; i < 4; i++)
			{
				// This places 12 posts. i % 2 staggers each row by 1, so row 2 sits at 6.4 and
				// 7.4.
				var p = mouth + side * (-6 + i * 4) + direction * (row * 3.2f + i % 2);
				// Adding row * 17 keeps later rows from repeating the first row's yaw values.
				float yaw = i * 53 + id * 31 + row * 17;
				yield return () => StaticColliderAtGround(p, new Vector3(.72f, 2.4f, .76f), 77400, Quaternion.Euler(0f, yaw, 0f), _revision4BasinSlabRock, .18f);
			}
	}

	// Same layout as the tunnel entrance, used for the far end of the tunnel.
	private IEnumerable<Action> Revision4TunnelExitRocks(Vector3 mouth, Vector3 direction, int id)
	{
		var side = Vector3.Cross(Vector3.up, direction);
		var random = new System.Random(77219 + id * 271);
		for (int flank = -1; flank <= 1; flank += 2)
			for (int row = 0; row < 7; row++)
			{
				var p = mouth + side * (flank * (9.8f + (float)random.NextDouble() * 2f)) + direction * (row * 1.9f - 3f);
				var size = 6f + (float)random.NextDouble() * 3f;
				var yaw = (float)random.NextDouble() * 360f;
				yield return () => StaticBlock(new Vector3(p.x, mouth.y, p.z), Vector3.one * size, 77300, Quaternion.Euler(0f, yaw, 0f), "Rock_4", .33f);
			}
		for (int row = 0; row < 3; row++)
			for (int i = 0; i < 4; i++)
			{
				var p = mouth + side * (-6 + i * 4) + direction * (row * 3.2f + i % 2);
				float yaw = i * 53 + id * 31 + row * 17;
				yield return () => StaticColliderAtGround(p, new Vector3(.72f, 2.4f, .76f), 77400, Quaternion.Euler(0f, yaw, 0f), _revision4BasinSlabRock, .18f);
			}
	}

	private IEnumerable<Action> Revision4JunctionWalls()
	{
		// All positions below derive from center, so the 0.04 drop applies to every piece.
		var center = V(BasinRevision4Layout.Districts[5].Center);
		center.y -= .04f;
		var enumerator = new System.Random(732791);
		// Irregular weathered enclosure, not a perfect circular ring/cylinder.
		for (int i = 0; i < 19; i++)
		{
			// The 19 stones are about 18.9 degrees apart, with jitter from -4 to +5 degrees. At
			// radius 23.5 the spacing is about 7.8, shorter than the 9.5 to 12 stone length, so
			// neighbours overlap.
			float angle = (i * 360f / 19f + (float)enumerator.NextDouble() * 9f - 4f) * Mathf.Deg2Rad;
			var p = center + new Vector3(Mathf.Cos(angle) * 23.5f, 0f, Mathf.Sin(angle) * 23.5f);
			// A stone within 13 of a cave is skipped. That also skips its length draw, which
			// shifts every later length.
			if (BasinRevision4Layout.CaveDistance(p.x, p.z, out var cave) < 13f) continue;
			var length = 9.5f + (float)enumerator.NextDouble() * 2.5f;
			var yaw = i * 41 + 17;
			// Pitch is 8 plus yaw % 5, so between 8 and 12, and the integer argument differs for
			// each stone.
			yield return () => StaticBlock(p, new Vector3(length, 4.2f, 3.4f), 92031 + yaw, Quaternion.Euler(8f + yaw % 5, yaw, 0f), "Rock_4", .33f);
		}
		// Low jumbled wall sections between the enclosure stones.
		var roof = new[] { new Vector2(-2,5), new Vector2(-13,-3), new Vector2(12,0), new Vector2(-5,-13), new Vector2(8,15), new Vector2(-13,14), new Vector2(16,-13), new Vector2(-17,-15), new Vector2(1,22), new Vector2(-21,2), new Vector2(21,9) };
		for (int i = 0; i < roof.Length; i++)
		{
			var p = center + new Vector3(roof[i].x, 0f, roof[i].y);
			// Lengths cycle from 13 to 16. i = 0, 3, 6 and 9 use Rock_4; the other seven use the
			// slab rock.
			var length = 13 + i % 4;
			var yaw = i * 57 + 23;
			var source = i % 3 == 0 ? "Rock_4" : _revision4BasinSlabRock;
			yield return () => StaticBlock(p, new Vector3(length, 2.3f, 2.7f), 940107 + yaw,
				Quaternion.Euler(-18f, yaw, 14f), source, .62f);
		}
		// Upright rocks forming narrow ruined slots and niches.
		var supports = new[] { new Vector2(10, -2), new Vector2(-9, 9) };
		for (int i = 0; i < supports.Length; i++)
		{
			var support = supports[i];
			var p = center + new Vector3(support.x, 0f, support.y);
			// Both uprights share size and tilt and differ only in position.
			yield return () => StaticRotatedBlock(p,
				new Vector3(1.35f, 5.3f, 1.45f), 0, Quaternion.Euler(5f, 24f, -8f), _revision4BasinSlabRock);
		}
		// Small stone pillars, rotated so nothing reads as a wall.
		for (int i = 0; i < 8; i++)
		{
			// Angles run from 280 to 399 degrees in 17-degree steps at radius 16, while yaw falls
			// from 90 to -29.
			float angle = (i * 17 + 280) * Mathf.Deg2Rad;
			var p = center + new Vector3(Mathf.Cos(angle) * 16f, 0f, Mathf.Sin(angle) * 16f);
			var yaw = 90 - i * 17;
			yield return () => StaticRotatedBlock(p,
				new Vector3(.42f, 4.5f, .46f), 9000 + yaw, Quaternion.Euler(0, yaw, 9f), _revision4BasinSlabRock, true, .28f, .72f);
		}
		foreach(var niche in new[] { new Vector2(-13,-10), new Vector2(13,11) })
		{
			var p = center + new Vector3(niche.x, 0f, niche.y);
			// These use the same post size and collider call as the cave-mouth posts.
			yield return () => StaticColliderAtGround(p,
				new Vector3(.72f, 2.4f, .76f), 9400, Quaternion.Euler(0, 24, 0), _revision4BasinSlabRock, .18f);
		}
		// This runs only when the caller enumerates past the last yield. Stopping early leaves the
		// evidence unrecorded.
		_revision4BasinEvidence.Append("junction:enclosed-rock-bays-roof-pillars-ruined-niches4|");
	}
}
