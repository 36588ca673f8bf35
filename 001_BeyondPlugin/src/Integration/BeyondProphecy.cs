/*
 * Provides the checks and small state machines behind prophecy rewards, publications and on-disk
 * evidence. ProphecyMapRewards finds eligible treasure-map currency entries, draws one by weight
 * and hands it to a native loot method found by reflection. It then checks the produced reward
 * and, later, the spawned item against the same metadata. ProphecyOutbox holds messages for one
 * world between Begin and FlushAndPublish or Cancel. The remaining classes bound, parse and
 * compare JSON evidence, publication rows and generations, and throw instead of returning partial
 * results when anything is ambiguous.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Beyond.Core;
using Beyond.Plugin;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using SystemRandom = System.Random;
namespace Beyond.Plugin.Integration
{
	/// <summary>
	/// Decides when accumulated growth warrants a checkpoint.
	/// </summary>
	internal static class ProphecyMaintenancePolicy
	{
		internal const int GrowthRecords = 2048;
		/// <summary>
		/// 512 shifted left by 10 is 524288 bytes, that is 512 KiB.
		/// </summary>
		internal const long GrowthBytes = 512L << 10;
		internal const int ReclaimableRecords = 256;
		/// <summary>
		/// Any single threshold is enough. For example, 100 records, 600 KiB appended and 10
		/// reclaimable records returns true, because 614400 is at least 524288.
		/// </summary>
		internal static bool ShouldCheckpoint(int appendedRecords, long appendedBytes, int reclaimableRecords) => appendedRecords >= GrowthRecords || appendedBytes >= GrowthBytes || reclaimableRecords >= ReclaimableRecords;
	}

	internal static class ProphecyMapRewards
	{
		private const string CurrencyId = "PoV_TreasureMap";

		/// <summary>
		/// Accepts only a boss kill of BeyondProphecy by the local player, with a "prophecy:" event
		/// id, a nonzero world UID and a finite saved return point whose height is under 3000 in
		/// magnitude. Any other case throws rather than returning false.
		/// </summary>
		internal static void PrepareContext(PassiveTree.Loot.LootDrops.Context context)
		{
			var point = Vector3.zero;
			if (context?.Gate == null || context.Gate != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.GetWorldUID() == 0 || context.Source != "boss" || context.Creature != "BeyondProphecy" || !(context.EventId ?? "").StartsWith("prophecy:", StringComparison.Ordinal) || BeyondPlugin.Instance?.Runtime?.Client?.TryReturnPoint(context.Gate, out point) != true || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z) || Math.Abs(point.y) >= 3000f)
				throw new InvalidOperationException("A saved outdoor return point is required before preparing a treasure map; charges remain banked.");
			// Height is flattened to 0, so MapPrefab, TargetBiome and the "from" metadata all
			// depend only on the return point's x and z.
			context.Pos = new Vector3(point.x, 0f, point.z);
		}

		/// <summary>
		/// Returns an empty string when a map can be drawn, or a reason when it can't. A missing
		/// return point still throws from PrepareContext, and this call also rewrites context.Pos.
		/// </summary>
		internal static string Unavailable(PassiveTree.Loot.LootDrops.Context context)
		{
			PrepareContext(context);
			// The negated comparison also rejects a NaN multiplier, because NaN > 0 is false.
			if (PassiveTree.Loot.LootSystem.Disabled || !PassiveTree.Loot.LootSystem.Allows(PassiveTree.Loot.LootSystem.Group.Currency, context.Source) || !(PassiveTree.Loot.LootSystem.CurrencyMultiplier > 0f) || !float.IsFinite(PassiveTree.Loot.LootSystem.CurrencyMultiplier)) return "PoV currency rewards are disabled for this source.";
			return Eligible(context).Count == 0 ? "No native treasure map meets the source, progression, weights and filters." : "";
		}

		/// <summary>
		/// Draws one eligible entry by weight and passes it to the native CurrencyOf. The result
		/// reaches retain before it is checked, so the caller holds the reward even when validation
		/// throws.
		/// </summary>
		internal static PassiveTree.Loot.LootDrops.Reward Reward(PassiveTree.Loot.LootDrops.Context context, SystemRandom rng, Action<PassiveTree.Loot.LootDrops.Reward> retain)
		{
			var failure = Unavailable(context);
			if (failure.Length > 0) throw new InvalidOperationException(failure);
			var choices = Eligible(context);
			// The draw is a point in the cumulative weight range. With weights 1 and 3 the total
			// is 4, and NextDouble 0.5 gives 2. Subtracting 1 leaves 1, then subtracting 3 leaves
			// -2, so the second entry is chosen.
			var draw = rng.NextDouble() * choices.Sum(entry => (double)entry.Weight);
			// The last entry is the default, so a remainder left by floating-point rounding still
			// picks something.
			var selected = choices[choices.Count - 1];
			foreach (var entry in choices)
			{
				draw -= entry.Weight;
				if (draw <= 0) { selected = entry; break; }
			}
			// CurrencyOf is called through reflection with the prepared context, the chosen
			// definition and the same random source.
			var result = Native("CurrencyOf", typeof(PassiveTree.Loot.LootDrops.Reward), typeof(PassiveTree.Loot.LootDrops.Context), typeof(PassiveTree.Loot.LootCatalog.CurrencyDef), typeof(SystemRandom)).Invoke(null, new object[] { context, selected, rng }) as PassiveTree.Loot.LootDrops.Reward;
			retain(result);
			// The reward must be a single plain map whose prefab matches the biome-derived name
			// and whose data passes Metadata. It must not be gear, a jewel or a unique.
			if (result?.Prefab == null || result.Prefab.name != MapPrefab(context) || result.Stack != 1 || result.Gear || result.Jewel || result.Unique || result.Data == null || !Metadata(result.Data, context))
				throw new InvalidOperationException("Native map initialization changed; exact started evidence is retained without reroll or replacement.");
			return result;
		}

		/// <summary>
		/// Checks the spawned item against the prepared reward. It must use the same drop prefab
		/// and be a stack of 1, and it must be a separate instance, not the prefab's own ItemData.
		/// Its custom data must satisfy Metadata and contain every expected key with an equal
		/// value. It must also be a treasure map that has not been read.
		/// </summary>
		internal static void ValidateMaterialized(ItemDrop.ItemData item, PassiveTree.Loot.LootDrops.Reward expected, PassiveTree.Loot.LootDrops.Context context)
		{
			if (item?.m_dropPrefab == null || item.m_dropPrefab != expected.Prefab || item.m_stack != 1 || item == expected.Prefab.GetComponent<ItemDrop>()?.m_itemData || expected.Data == null || item.m_customData == null || !Metadata(item.m_customData, context) || expected.Data.Any(pair => !item.m_customData.TryGetValue(pair.Key, out var actual) || actual != pair.Value) || !PassiveTree.Encounters.TreasureMaps.IsMap(item) || PassiveTree.Encounters.TreasureMaps.IsRead(item))
				throw new InvalidOperationException("Native map identity or metadata differs from its prepared reward; exact evidence is retained.");
		}

		/// <summary>
		/// Each failure returns an empty list, which Unavailable reports as no map meeting the
		/// filters.
		/// </summary>
		private static List<PassiveTree.Loot.LootCatalog.CurrencyDef> Eligible(PassiveTree.Loot.LootDrops.Context context)
		{
			Pov6Compatibility.Require("Prophecy treasure maps");
			PassiveTree.Loot.LootCatalog.Ensure();
			// The registered currency maker must come from the TreasureMaps code, and both the
			// currency id and the map prefab must pass the loot filter.
			if (!PassiveTree.Loot.LootCatalog.CurrencyMakers.TryGetValue(CurrencyId, out var maker) || !NativeMapMaker(maker.Method) || PassiveTree.LootFilter.Blocked(CurrencyId)) return new List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
			var item = ObjectDB.instance?.GetItemPrefab(MapPrefab(context))?.GetComponent<ItemDrop>()?.m_itemData;
			// The target map prefab must exist in ObjectDB, must not be a quest item and must have
			// at least one icon.
			if (item?.m_shared == null || item.m_shared.m_questItem || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0) return new List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
			if (PassiveTree.LootFilter.Blocked(MapPrefab(context))) return new List<PassiveTree.Loot.LootCatalog.CurrencyDef>();
			var here = Native("CurrencyHere", typeof(bool), typeof(PassiveTree.Loot.LootDrops.Context), typeof(PassiveTree.Loot.LootCatalog.CurrencyDef));
			var open = Native("CurrencyOpen", typeof(bool), typeof(PassiveTree.Loot.LootDrops.Context), typeof(PassiveTree.Loot.LootSystem.Gate), typeof(PassiveTree.Loot.LootCatalog.CurrencyDef));
			Native("CurrencyOf", typeof(PassiveTree.Loot.LootDrops.Reward), typeof(PassiveTree.Loot.LootDrops.Context), typeof(PassiveTree.Loot.LootCatalog.CurrencyDef), typeof(SystemRandom));
			// The level range is inclusive at both ends. The reflected CurrencyHere and
			// CurrencyOpen must each return exactly true; a null or non-bool result counts as
			// false.
			return PassiveTree.Loot.LootCatalog.Currency.Where(entry => entry.Id == CurrencyId && entry.Family == "maps" && !entry.Corrupted && entry.Weight > 0f && float.IsFinite(entry.Weight) && context.Level >= entry.MinLevel && context.Level <= entry.MaxLevel && Equals(here.Invoke(null, new object[] { context, entry }), true) && Equals(open.Invoke(null, new object[] { context, PassiveTree.Loot.LootSystem.GateOf(PassiveTree.Loot.LootSystem.Group.Currency), entry }), true)).ToList();
		}

		/// <summary>
		/// A method qualifies only if it lives in the TreasureMaps assembly and is declared on
		/// TreasureMaps or on any type nested in it, at any depth.
		/// </summary>
		private static bool NativeMapMaker(System.Reflection.MethodInfo method)
		{
			if (method.Module.Assembly != typeof(PassiveTree.Encounters.TreasureMaps).Assembly) return false;
			for (var type = method.DeclaringType; type != null; type = type.DeclaringType) if (type == typeof(PassiveTree.Encounters.TreasureMaps)) return true;
			return false;
		}

		/// <summary>
		/// Relies on context.Pos having been set by PrepareContext before it is called.
		/// </summary>
		private static string MapPrefab(PassiveTree.Loot.LootDrops.Context context) => "PoV_TreasureMap_" + PassiveTree.Encounters.TreasureMaps.TargetBiome(context.Pos, context.Level);

		/// <summary>
		/// Missing keys read as "", which fails every check below.
		/// </summary>
		private static bool Metadata(IDictionary<string, string> data, PassiveTree.Loot.LootDrops.Context context)
		{
			string Value(string key) => data.TryGetValue(key, out var value) ? value : "";
			// Requires an id of 1 to 128 characters, the current world UID, the context level and
			// the target biome number. The "from" value is the rounded x and z joined by a comma,
			// so a position of (10.2, 0, -3.4) gives "10,-3". The kind must be a known map kind.
			return Value("pt.tmap.id").Length is > 0 and <= 128 && long.TryParse(Value("pt.tmap.world"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var world) && world == ZNet.instance.GetWorldUID() && int.TryParse(Value("pt.tmap.lvl"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) && level == context.Level && int.TryParse(Value("pt.tmap.biome"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var biome) && biome == (int)PassiveTree.Encounters.TreasureMaps.TargetBiome(context.Pos, context.Level) && Value("pt.tmap.from") == Mathf.RoundToInt(context.Pos.x) + "," + Mathf.RoundToInt(context.Pos.z) && PassiveTree.Encounters.TreasureMapKinds.Known(Value("pt.tmap.kind"));
		}

		/// <summary>
		/// Resolves a static LootDrops method by name, return type and parameter types through the
		/// compatibility layer.
		/// </summary>
		private static System.Reflection.MethodInfo Native(string name, Type result, params Type[] parameters) => Pov6Compatibility.StaticMethod(typeof(PassiveTree.Loot.LootDrops), name, result, parameters);
	}

	/// <summary>
	/// Collects messages for one world, up to a fixed capacity. The caller opens a batch with
	/// Begin, adds messages with TryQueue, and ends it with FlushAndPublish or Cancel.
	/// </summary>
	internal sealed class ProphecyOutbox
	{
		internal sealed class Message
		{
			internal readonly long Peer;
			internal readonly long World;
			internal readonly string Json;
			/// <summary>
			/// A null payload is rejected at construction, so every queued message carries JSON.
			/// </summary>
			internal Message(long peer, long world, string json) { Peer = peer; World = world; Json = json ?? throw new ArgumentNullException(nameof(json)); }
		}

		private readonly int _capacity;
		private readonly List<Message> _messages = new List<Message>();
		private long _world;
		internal bool IsBatching { get; private set; }
		internal int Count => _messages.Count;

		internal ProphecyOutbox(int capacity) { if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity)); _capacity = capacity; }

		/// <summary>
		/// World 0 is refused. A new batch can't start while one is open or while messages remain
		/// from an earlier batch.
		/// </summary>
		internal void Begin(long world)
		{
			if (world == 0) throw new ArgumentOutOfRangeException(nameof(world));
			if (IsBatching || _messages.Count != 0) throw new InvalidOperationException("A Prophecy transport batch is already pending.");
			_world = world;
			IsBatching = true;
		}

		internal bool TryQueue(long peer, long world, string json)
		{
			// Returns false outside a batch, telling the caller that nothing was queued.
			if (!IsBatching) return false;
			if (world != _world) throw new InvalidOperationException("The Prophecy transport world changed during a batch.");
			// A full batch throws instead of dropping the message.
			if (_messages.Count >= _capacity) throw new InvalidOperationException("The bounded Prophecy transport batch is full; durable event evidence remains available for retry.");
			_messages.Add(new Message(peer, world, json));
			return true;
		}

		// Durable flush stays inside the attempt's error path; a disconnected or foreign transport is only the absence of recipients, not durability success.
		internal void FlushAndPublish(long currentWorld, Action flush, Action<Message> publish)
		{
			if (!IsBatching) throw new InvalidOperationException("No Prophecy transport batch is pending.");
			if (flush == null) throw new ArgumentNullException(nameof(flush));
			if (publish == null) throw new ArgumentNullException(nameof(publish));
			// The batch is closed before flush runs, so a TryQueue made during flush returns
			// false.
			IsBatching = false;
			try
			{
				flush();
				// If the world changed, the queued messages are discarded without being published.
				// Cancel in the finally block clears them either way.
				if (currentWorld != _world) return;
				// If publish throws partway through, the messages not yet sent are dropped by the
				// finally block.
				for (var i = 0; i < _messages.Count; ++i) publish(_messages[i]);
			}
			finally { Cancel(); }
		}

		/// <summary>
		/// Resets the outbox so that Begin can run again.
		/// </summary>
		internal void Cancel() { IsBatching = false; _world = 0; _messages.Clear(); }
	}

	internal static class ProphecyOwnerEvidence
	{
		/// <summary>
		/// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
		/// </summary>
		internal static string Digest(string value) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
		internal static string Folder(Player player) => Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "prophecies");
		/// <summary>
		/// Rejects reparse points and files over the limit (256 KiB by default) before reading. It
		/// forbids duplicate property names, caps nesting at 24 and keeps dates as strings. Any
		/// token after the root object counts as trailing data.
		/// </summary>
		internal static JObject Read(string path, int maximum = 262_144)
		{
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > maximum) throw new InvalidDataException("Prophecy evidence is linked or too large; original retained.");
			using (var stream = new StringReader(File.ReadAllText(path))) using (var reader = new JsonTextReader(stream) { MaxDepth = 24, DateParseHandling = DateParseHandling.None })
			{ var result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read()) throw new InvalidDataException("Trailing prophecy evidence; original retained."); return result; }
		}
		/// <summary>
		/// Writes to a ".tmp" file first, flushes it to disk, then swaps it in. The previous file
		/// is kept as ".bak" when one exists.
		/// </summary>
		internal static void Write(string path, JObject value)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
			if (bytes.Length > 262_144) throw new InvalidDataException("Prophecy evidence exceeds its safe bound.");
			var temporary = path + ".tmp";
			// A leftover temporary file blocks every later write until it is dealt with.
			if (File.Exists(temporary)) throw new IOException("Interrupted prophecy evidence requires recovery; original retained.");
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
			if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
		}
	}

	internal static class ProphecyPublicationPartition
	{
		/// <summary>
		/// Checks that the rows form one contiguous run in the old stream, for one character and
		/// one world, with each Legacy flag matching whether its Sequence is at or below
		/// legacyBoundary. Non-legacy rows are copied into the new stream and renumbered from 1.
		/// With boundary 2 and rows 1 to 4, rows 3 and 4 become 1 and 2. When discardAll is set,
		/// the rows are still validated but the result is empty.
		/// </summary>
		internal static Beyond.Plugin.Runtime.ProphecyPublication[] Rebase(IEnumerable<Beyond.Plugin.Runtime.ProphecyPublication> rows, string oldStream, string newStream, long legacyBoundary, bool discardAll = false)
		{
			if (rows == null) throw new ArgumentNullException(nameof(rows));
			Guid parsed;
			// Both stream ids must be 32-digit hex GUIDs in "N" format and must differ.
			if (!Guid.TryParseExact(oldStream, "N", out parsed) || !Guid.TryParseExact(newStream, "N", out parsed) || oldStream == newStream || legacyBoundary < 0) throw new InvalidDataException("Invalid Prophecy publication generation; originals retained.");
			var result = new List<Beyond.Plugin.Runtime.ProphecyPublication>();
			long previous = 0, party = 0, foreign = 0;
			var seen = 0;
			foreach (var row in rows)
			{
				// The first row may start at any positive sequence. Each later row must follow the
				// previous one by exactly 1, and the long.MaxValue guard prevents overflow. More
				// than 65536 rows is refused.
				if (++seen > 65536 || row == null || row.Stream != oldStream || row.Character == 0 || row.Sequence < 1 || (seen > 1 && (previous == long.MaxValue || row.Sequence != previous + 1 || (party != 0 && row.Character != party)) || row.Legacy != row.Sequence <= legacyBoundary)) throw new InvalidDataException("Ambiguous Prophecy publication partition; originals retained.");
				var world = ValidatePayload(row);
				// The variable named foreign holds the world of the previous row, so every row
				// must share one world.
				if (foreign != 0 && foreign != world) throw new InvalidDataException("Foreign Prophecy world in publication partition; originals retained.");
				party = row.Character; foreign = world; previous = row.Sequence;
				if (!discardAll && !row.Legacy) result.Add(new Beyond.Plugin.Runtime.ProphecyPublication { Stream = newStream, Sequence = result.Count + 1, Character = row.Character, Kind = row.Kind, Legacy = row.Legacy, Observation = row.Observation, Completion = row.Completion, Death = row.Death });
			}
			return result.ToArray();
		}

		/// <summary>
		/// Exactly one payload must be present and it must match Kind. The return value is the
		/// world parsed from the payload's event id.
		/// </summary>
		private static long ValidatePayload(Beyond.Plugin.Runtime.ProphecyPublication row)
		{
			if ((row.Observation != null ? 1 : 0) + (row.Completion != null ? 1 : 0) + (row.Death != null ? 1 : 0) != 1) throw new InvalidDataException("Missing or conflicting Prophecy publication payload; originals retained.");
			long world, actorUser; string run; uint actorId;
			if (row.Kind == "observed" && row.Observation != null)
			{
				var observation = row.Observation;
				// Observed XP must be a finite value from 0 to one billion inclusive.
				if (!Event(observation.EventId, out world, out run, out var sourceUser, out var sourceId) || observation.World != world || observation.Run != run || observation.Character != row.Character || observation.Source == 0 || double.IsNaN(observation.ActualXp) || double.IsInfinity(observation.ActualXp) || observation.ActualXp < 0 || observation.ActualXp > 1_000_000_000) throw new InvalidDataException("Invalid Prophecy XP observation partition; originals retained.");
				return world;
			}
			if (row.Kind == "manifest" && row.Completion != null)
			{
				var completion = row.Completion; long eventWorld; string eventRun;
				// For a manifest, only the world and a nonzero Source are compared with the event
				// id.
				if (!Event(completion.EventId, out eventWorld, out eventRun, out actorUser, out actorId) || completion.World != eventWorld || completion.Source == 0) throw new InvalidDataException("Invalid Prophecy manifest partition; originals retained.");
				return eventWorld;
			}
			if (row.Kind == "death" && row.Death != null)
			{
				var packet = row.Death; long eventWorld; string eventRun;
				// A death record must also carry the actor user and actor id encoded in its event
				// id, plus a nonzero prefab.
				if (!Event(packet.EventId, out eventWorld, out eventRun, out actorUser, out actorId) || packet.World != eventWorld || packet.Run != eventRun || packet.Character != row.Character || packet.Source == 0 || packet.ActorUser != actorUser || packet.ActorId != actorId || packet.Prefab == 0) throw new InvalidDataException("Invalid Prophecy death publication partition; originals retained.");
				return eventWorld;
			}
			throw new InvalidDataException("Unknown Prophecy publication kind; originals retained.");
		}

		/// <summary>
		/// Parses "kill:world:run:actorUser:actorId". Run is a 32-digit hex GUID, and world and
		/// actorUser are nonzero. NumberStyles.None makes actorId reject signs and whitespace.
		/// Anything over 150 characters fails.
		/// </summary>
		private static bool Event(string value, out long world, out string run, out long actorUser, out uint actorId)
		{
			world = 0; run = ""; actorUser = 0; actorId = 0;
			if (value == null || value.Length > 150) return false;
			var parts = value.Split(':');
			if (parts.Length != 5 || parts[0] != "kill" || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out world) || world == 0 || !Guid.TryParseExact(parts[2], "N", out var stream) || !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out actorUser) || actorUser == 0 || !uint.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out actorId) || actorId == 0) return false;
			run = parts[2];
			return true;
		}
	}

	internal static class ProphecyPublisherFence
	{
		/// <summary>
		/// Compares the stored generation with a proposed one. A missing record advances only when
		/// no predecessor stream is named. A lower generation is Stale. An equal generation must
		/// repeat the same stream and boundary to be Current. A higher generation must name the
		/// stored stream as its predecessor, switch to a new stream and keep dismissedBefore from
		/// decreasing. For example, stored 3/A followed by 4 with predecessor A and stream B
		/// advances.
		/// </summary>
		internal static ProphecyPublisherTransition Evaluate(bool exists, long generation, string stream, long dismissedBefore, long nextGeneration, string previousStream, string nextStream, long nextDismissedBefore)
		{
			Guid parsed;
			if (generation < 0 || dismissedBefore < 0 || nextGeneration < 1 || nextDismissedBefore < 0 || previousStream == null || nextStream == null || !Guid.TryParseExact(nextStream, "N", out parsed) || (exists && !Guid.TryParseExact(stream, "N", out parsed))) throw new InvalidDataException("Invalid Prophecy publisher generation; originals retained.");
			if (!exists)
			{
				if (previousStream.Length != 0) throw new InvalidDataException("Unbound Prophecy publisher generation; originals retained.");
				return ProphecyPublisherTransition.Advance;
			}
			if (nextGeneration < generation) return ProphecyPublisherTransition.Stale;
			if (nextGeneration == generation)
			{
				if (nextStream != stream || nextDismissedBefore != dismissedBefore) throw new InvalidDataException("Conflicting Prophecy publisher generation; originals retained.");
				return ProphecyPublisherTransition.Current;
			}
			if (previousStream != stream || nextStream == stream || nextDismissedBefore < dismissedBefore) throw new InvalidDataException("Prophecy publisher generation moved backwards or changed its predecessor; originals retained.");
			return ProphecyPublisherTransition.Advance;
		}
	}
	internal static class ProphecyRetirementPolicy
	{
		/// <summary>
		/// True only when every recipient has finished, no credit is pending and any required clear
		/// is satisfied. Zero recipients with zero finished can retire.
		/// </summary>
		internal static bool CanRetire(int recipients, int finished, bool pendingCredit, bool clearRequired, bool clearSatisfied)
			=> recipients >= 0 && finished == recipients && !pendingCredit && (!clearRequired || clearSatisfied);
	}
	internal static class ProphecyRewardFreezeEvidence
	{
		/// <summary>
		/// Returns the files a completed frozen reward occupies: none, the primary alone, or the
		/// primary with its backup. A temporary entry, or a backup without a primary, throws
		/// instead.
		/// </summary>
		internal static string[] CompletedFiles(string folder, long character, Beyond.Core.ProphecyPacket packet)
		{
			var path = Path.Combine(folder, "rewards", packet.PacketId + ".json");
			if (File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp"))
				throw new IOException("Interrupted frozen reward retained.");
			if (!File.Exists(path))
			{
				if (File.Exists(path + ".bak")) throw new IOException("Missing frozen reward primary retained.");
				return new string[0];
			}
			var old = ReadFile(path);
			var identity = old.Value<string>("identity") ?? "";
			var prefix = packet.EventId + "|" + packet.Slot + "|" + packet.RewardId + "|" + packet.LensId + "|" + packet.Floor + "|" + packet.RewardTier + "|" + packet.Payloads.Count + "|";
			// The identity must be the packet's fields joined with "|", followed by the rules tag.
			// The stored payloads must equal the packet's payloads in order.
			if (!identity.StartsWith(prefix, StringComparison.Ordinal) || identity.Substring(prefix.Length) != "beyond-prophecies-4" || !Read(old, character, identity, packet.PacketId, packet.LensId, packet.Payloads.Count).SequenceEqual(packet.Payloads))
				throw new InvalidDataException("Completed frozen reward differs from its exact packet; retained.");
			if (!File.Exists(path + ".bak")) return new[] { path };
			// The backup must be the exact single-generation predecessor, not any coherent packet history.
			var backup = ReadFile(path + ".bak");
			// The expected predecessor is the primary without payloads and digest, with its state
			// set to "started".
			var previous = (JObject)old.DeepClone(); previous.Remove("payloads"); previous.Remove("digest"); previous["state"] = "started";
			if (!JToken.DeepEquals(backup, previous)) throw new InvalidDataException("Frozen reward backup differs; retained.");
			return new[] { path, path + ".bak" };
		}
		/// <summary>
		/// Guards the path, bounds the size at 256 KiB and parses with the same strict settings as
		/// the owner evidence reader.
		/// </summary>
		private static JObject ReadFile(string path)
		{
			CompletedRecordRetirementFiles.Guard(path);
			if (new FileInfo(path).Length > 262_144L) throw new InvalidDataException("Frozen reward exceeds its bound; retained.");
			using (var stream = File.OpenText(path)) using (var reader = new JsonTextReader(stream) { MaxDepth = 24, DateParseHandling = DateParseHandling.None })
			{ var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read()) throw new InvalidDataException("Frozen reward contains trailing data; retained."); return value; }
		}
		/// <summary>
		/// Accepts only schema 2 or 3 under rules 4. Every lens parameter must match the current
		/// lens rules, and the character, identity and packet must match the arguments. The state
		/// must be "frozen", with exactly itemCount string payloads.
		/// </summary>
		internal static string[] Read(JObject old, long character, string identity, string packet, string lens, int itemCount)
		{
			var schema = old.Value<int>("schema");
			JArray payloads;
			if ((schema == 2 || schema == 3) && old.Value<int>("rules") == 4 && old.Value<double>("tierBias") == ProphecyLensRules.TierBias(lens) && old.Value<int>("uniqueMultiplier") == ProphecyLensRules.UniqueMultiplier(lens) && old.Value<int>("luckyChance") == ProphecyLensRules.LuckyChancePercent(lens) && old.Value<int>("luckyCandidates") == ProphecyLensRules.LuckyCandidates(lens) && old.Value<long>("character") == character && old.Value<string>("identity") == identity && old.Value<string>("packet") == packet && old.Value<string>("state") == "frozen" && (payloads = old["payloads"] as JArray) != null && payloads.Count == itemCount && !payloads.Any(payload => payload.Type != JTokenType.String))
			{
				// Schema 3 also carries atlas evidence, which must validate.
				if (schema == 3) ProphecyAtlasEvidence.Validate(old["atlas"]);
				var snapshot = payloads.Values<string>().Select(value => value).ToArray();
				// The stored digest must equal the digest of the payloads joined with "|".
				if (old.Value<string>("digest") != ProphecyAtlasEvidence.Digest(string.Join("|", snapshot))) throw new InvalidDataException("Prophecy reward evidence differs; original retained.");
				return snapshot;
			}
			// Any other shape throws, so a mismatched record can't lead to a new draw.
			throw new InvalidDataException("Ambiguous prophecy reward preparation retained; no reroll is permitted.");
		}
	}

}
