/*
 * Persists and checks two small JSON proof files per direct private purchase under the world's
 * data folder. Create writes the .q binding, which ties the queued operation to its quote and
 * station. AuthorizeEnvelope rereads that binding, rechecks the current station, and writes or
 * verifies the .a copy of the operation in its waiting state. CompletedFamily later confirms both
 * files and offers them for retirement. Paths come from PathFor, which refuses unless this process
 * serves the operation's world, and every read or write first refuses when a .tmp or .bak sibling
 * exists.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration;

// The private anvil's own exact durable destination. It binds the quote, station object,
// island actor/epoch, and queued operation before money leaves the wallet, then may
// authorize payment only when ready. Every proof is bounded, strict, no-follow,
// immutable at its id, and never a recoverable tmp/bak guess.
internal static class AnvilPurchaseStationBinding {
	/// <summary>
	/// Builds &lt;world data&gt;/ap/&lt;id&gt;&lt;suffix&gt;. It throws unless the operation is
	/// direct, its world is non-zero, and that world is the running server's world UID.
	/// </summary>
	private static string PathFor(CommerceOperation op, string suffix) {
		var current = ZNet.instance;
		if (!PrivateAnvilPurchasePolicy.IsDirect(op) || op.world == 0 ||
			current?.IsServer() != true || op.world != current.GetWorldUID())
			throw new InvalidDataException("Private purchase has no exact current host/world authorization.");
		return Path.Combine(BeyondDataPaths.World(op.world), "ap", op.id + suffix);
	}
	/// <summary>
	/// Checks that the path and both siblings stay inside the data root without links. A leftover
	/// .tmp or .bak marks an interrupted write, so everything stops and the existing files are kept
	/// unchanged.
	/// </summary>
	private static void Family(string path) {
		SafePath(path);
		SafePath(path + ".tmp");
		SafePath(path + ".bak");
		if (File.Exists(path + ".tmp") || File.Exists(path + ".bak"))
			throw new InvalidDataException("Private purchase station evidence is interrupted; originals retained.");
	}
	/// <summary>
	/// The root gets one trailing separator, so a sibling directory whose name merely begins with
	/// the root's name fails the prefix test. The comparison ignores case.
	/// </summary>
	private static void SafePath(string path) {
		var full = Path.GetFullPath(path);
		var root = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
			Path.DirectorySeparatorChar;
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Private purchase evidence escaped its external local store.");
		StoragePathGuard.RejectLinks(full);
	}
	/// <summary>
	/// Accepts 1 to 16384 bytes and reads exactly that many. A zero-length read, an extra byte, or
	/// a changed length means the file changed underneath, and it is refused.
	/// </summary>
	private static T Read<T>(string path) where T : class {
		Family(path);
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		var length = stream.Length;
		if (length < 1 || length > 16384) throw new InvalidDataException("Private purchase station proof is missing or unsupported.");
		var bytes = new byte[(int)length];
		var offset = 0;
		while (offset < bytes.Length) {
			var count = stream.Read(bytes, offset, bytes.Length - offset);
			if (count == 0) throw new InvalidDataException("Private purchase station proof changed while reading.");
			offset += count;
		}
		if (stream.ReadByte() != -1 || stream.Length != length)
			throw new InvalidDataException("Private purchase station proof changed while reading.");
		// Strict UTF-8 throws on invalid bytes instead of substituting characters.
		using var text = new StringReader(new UTF8Encoding(false, true).GetString(bytes));
		        using var r = new Newtonsoft.Json.JsonTextReader(text) { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
		        // Duplicate property names are errors, so a second value cannot silently override
		        // the first.
		        var len = Newtonsoft.Json.Linq.JObject.Load(r,
		            new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
		        // Any token after the root object is refused.
		        if (r.Read()) throw new InvalidDataException("Private purchase station proof has trailing data.");
		        // Type-name metadata is ignored and never resolved, so JSON content cannot choose
		        // the created type.
		        var t = len.ToObject<T>(JsonSerializer.Create(
		            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None,
		                MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16 }));
		        return t ?? throw new InvalidDataException("Private purchase station proof is empty.");
	}
	/// <summary>
	/// Write-once: refuses when the file or a .bak already exists and caps the output at 16 KiB.
	/// The data goes to a .tmp created with CreateNew and is flushed to disk before the move. A
	/// crash before the move leaves a .tmp that makes Family refuse later calls.
	/// </summary>
	private static void WriteNew(string path, object data) {
		Family(path);
		if (File.Exists(path) || File.Exists(path + ".bak"))
			throw new InvalidDataException("Private purchase station proof already exists; no adoption or replacement.");
		var raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.None));
		if (raw.Length > 16 * 1024) throw new InvalidDataException("Private purchase station proof exceeds its bound.");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// Rechecked after CreateDirectory so the link check also covers the directories just
		// created.
		SafePath(path);
		using (var w = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
			w.Write(raw, 0, raw.Length);
			w.Flush(true);
		}
		File.Move(path + ".tmp", path);
	}
	/// <summary>
	/// A JsonUtility round trip gives a separate copy. Resetting state, payment parts, balance,
	/// revision and flags recovers the queued form of an operation that has since advanced.
	/// </summary>
	private static CommerceOperation QueuedIdentity(CommerceOperation op) {
		var q = JsonUtility.FromJson<CommerceOperation>(JsonUtility.ToJson(op));
		q.state = "queued"; q.bankPart = q.carriedPart = q.beforeBalance = 0; q.revision = 0;
		q.confirmed = q.resetSuperseded = false;
		return q;
	}
	/// <summary>
	/// Refuses unless the operation is queued and valid and the token is a non-empty Guid in "N"
	/// form. The package and price that Totals derives from sets, packet size and packet price must
	/// also equal the operation's quantity and amount.
	/// </summary>
	internal static void Create(CommerceOperation queued, ZDO station, string token, ShopOffer offer,
		int sets, int packetPrice) {
		if (queued.state != "queued" || !queued.Valid || !Guid.TryParseExact(token, "N", out var g) || g == Guid.Empty ||
			!PrivateAnvilPurchasePolicy.Totals(sets, offer.Quantity, packetPrice, out var package, out var price) ||
			queued.product != offer.Prefab || queued.quantity != package || queued.amount != price)
			throw new InvalidDataException("Private purchase binding differs from its quoted packet.");
		// The station's canonical address supplies user and actor. Its island epoch, 0 when
		// absent, is stored alongside them so later steps can tell a changed station.
		var address = Pov6IslandTransactions.CanonicalAddress(station);
		WriteNew(PathFor(queued, ".q"), new Binding {
			world = queued.world, id = queued.id, character = queued.character, run = queued.run, token = token,
			offer = offer.Request, tab = offer.Tab, sets = sets, packet = offer.Quantity, price = packetPrice,
			user = address.Item1, actor = address.Item2, epoch = station.GetInt("mellarel.beyond.pov6.island.epoch", 0),
			operation = JsonUtility.ToJson(queued) });
	}
	/// <summary>
	/// The stored operation text must equal QueuedIdentity of the live operation exactly. This
	/// keeps the binding valid as the operation moves on to waiting or done. Ids, token, offer
	/// length (1 to 24), non-zero actor, known epoch and totals are all rechecked.
	/// </summary>
	internal static Binding ReadBinding(CommerceOperation op) {
		var data = Read<Binding>(PathFor(op, ".q"));
				var q = JsonUtility.FromJson<CommerceOperation>(data.operation);
		if (data.schema != 1 || data.world != op.world || data.id != op.id || data.character != op.character || data.run != op.run ||
			!Guid.TryParseExact(data.token, "N", out var g) || g == Guid.Empty || string.IsNullOrEmpty(data.offer) ||
			data.offer.Length > 24 || data.actor == 0 || !Pov6IslandIdentityRules.KnownEpoch(data.epoch) || q is null || !q.Valid ||
										q.state != "queued" || data.operation != JsonUtility.ToJson(
					Beyond.Plugin.Integration.AnvilPurchaseStationBinding.QueuedIdentity(op)) ||
					!q.Matches(Beyond.Plugin.Integration.AnvilPurchaseStationBinding.QueuedIdentity(op)) ||
					!PrivateAnvilPurchasePolicy.Totals(data.sets, data.packet, data.price, out var package, out var price) ||
			package != op.quantity || price != op.amount) throw new InvalidDataException("Private purchase station proof differs from its exact operation.");
		return data;
	}
	/// <summary>
	/// Only for a done, confirmed operation. It needs a valid binding and a schema-1 .a whose
	/// stored operation was in the waiting state and matches this one. Both files are then named as
	/// one retirement candidate.
	/// </summary>
	internal static CompletedRecordRetirementFiles.Candidate CompletedFamily(CommerceOperation op) {
		if (!op.Valid || op.state != "done" || !op.confirmed) throw new InvalidDataException("Private purchase is not durably complete.");
		ReadBinding(op);
		var a = Read<JObject>(PathFor(op, ".a"));
		// A missing operation field reads as an empty string, which then fails the null check.
		var original = JsonUtility.FromJson<CommerceOperation>((string)a["operation"] ?? "");
		if (((int?)a["schema"]) != 1 || original is null || original.state != "waiting" || !original.Matches(op))
			throw new InvalidDataException("Private purchase completion lacks its exact original authorization.");
		return new CompletedRecordRetirementFiles.Candidate("private-purchase", op.id, JObject.Parse(JsonUtility.ToJson(op)),
			new[] { PathFor(op, ".q"), PathFor(op, ".a") }, null);
	}
	/// <summary>
	/// The candidate must list exactly the .q and .a paths of this operation, compared ignoring
	/// case, and no directories.
	/// </summary>
	internal static bool MatchesCompletedFamily(CompletedRecordRetirementFiles.Candidate candidate, CommerceOperation op) {
		return candidate.Kind == "private-purchase" && candidate.Id == op.id && PrivateAnvilPurchasePolicy.IsDirect(op) && op.Valid &&
			op.state == "done" && op.confirmed && candidate.Directories.Length == 0 && candidate.Files.Length == 2 &&
			Array.Exists(candidate.Files, p => string.Equals(p, PathFor(op, ".q"), StringComparison.OrdinalIgnoreCase)) &&
			Array.Exists(candidate.Files, p => string.Equals(p, PathFor(op, ".a"), StringComparison.OrdinalIgnoreCase));
	}
	/// <summary>
	/// A repeated request must carry the same offer, tab, sets, run and token. It must also reach
	/// the same station actor and epoch while this world is loaded.
	/// </summary>
	internal static void MatchRequest(Binding data, CommerceOperation op, string offer, int tab, int sets, string run, string token,
		ZDO station) {
		if (data.offer != offer || data.tab != tab || data.sets != sets || data.run != run || data.token != token ||
			!Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
			station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch || op.world != ZNet.instance.GetWorldUID())
			throw new InvalidDataException("Repeated private purchase request differs from its retained original.");
	}
	/// <summary>
	/// Throws InvalidOperationException rather than InvalidDataException while no station is
	/// current. A station whose actor or epoch differs from the binding is refused.
	/// </summary>
	internal static Binding AuthorizeEnvelope(CommerceOperation op, TrialWorld world, out ZDO station) {
		var data = ReadBinding(op);
		station = world.CurrentAnvilPurchaseStation() ??
			throw new InvalidOperationException("The saved private anvil station is preparing; authorization retained.");
		if (!Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
			station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch)
			throw new InvalidDataException("Private purchase station identity changed; no new destination was adopted.");
		// The expected .a content is op with state waiting and confirmed false. An existing .a
		// must equal that JSON exactly.
		var waiting = JsonUtility.FromJson<CommerceOperation>(JsonUtility.ToJson(op));
		waiting.state = "waiting"; waiting.confirmed = false;
		var path = PathFor(op, ".a");
		Family(path);
		if (File.Exists(path)) {
			var existing = Read<JObject>(path);
			var stored = JsonUtility.FromJson<CommerceOperation>((string)existing["operation"] ?? "");
			if (((int?)existing["schema"]) != 1 || stored is null || !stored.Valid || stored.state != "waiting" ||
				(string)existing["operation"] != JsonUtility.ToJson(waiting) || !stored.Matches(waiting))
				throw new InvalidDataException("Private purchase authorized payment differs from its retained original.");
		} else {
			// Only a waiting operation may create the .a file; any later state must find it
			// already written.
			if (op.state != "waiting") throw new InvalidDataException("Completed private purchase has lost its original payment binding; no replacement proof was made.");
			WriteNew(path, new { schema = 1, operation = JsonUtility.ToJson(waiting) });
		}
		return data;
	}
	/// <summary>
	/// Fields are the JSON keys of the .q file. operation holds the queued operation as JsonUtility
	/// text, and user, actor and epoch identify the station.
	/// </summary>
	internal sealed class Binding {
		public int schema = 1;
		public string id = "";
		public long world;
		public string character = "";
		public string run = "";
		public string token = "";
		public string offer = "";
		public int tab;
		public int sets;
		public int packet;
		public int price;
		public long user;
		public uint actor;
		public int epoch;
		public string operation = "";
	}
}
