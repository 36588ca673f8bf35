/*
 * Keeps two small JSON evidence files for each direct private runic chest purchase, under the
 * current world's data folder in "cp". Create writes the ".q" binding when a queued purchase is
 * quoted at an anvil station, and ReadBinding checks it again against the operation at any later
 * state. AuthorizeEnvelope finds the station again and writes, or re-checks, the ".a" record of
 * the operation in its "waiting" form. CompletedFamily and MatchesCompletedFamily hand both files
 * to retirement once the operation is done and confirmed. Every read and write first passes the
 * Family and SafePath checks, and no write ever replaces an existing file.
 */
using System;
using System.IO;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RunicChestPurchaseStationBinding
{
    /// <summary>
    /// Builds a path only for a direct operation whose nonzero world equals the world of the
    /// running server; with no ZNet instance, on a client or for another world it throws. For
    /// example, id "abc" with suffix ".q" gives the world folder plus "cp/abc.q".
    /// </summary>
    private static string PathFor(CommerceOperation op, string suffix)
    {
        if (!PrivateRunicChestPurchasePolicy.IsDirect(op) || op.world == 0 ||
            ZNet.instance?.IsServer() != true || op.world != ZNet.instance.GetWorldUID())
            throw new InvalidDataException("Private purchase has no exact current host/world authorization.");
        return Path.Combine(BeyondDataPaths.World(op.world), "cp", op.id + suffix);
    }

    /// <summary>
    /// Checks that the file and its ".tmp" and ".bak" siblings stay under the data root. A leftover
    /// ".tmp" or ".bak" means an earlier write stopped part way, so every read and write refuses to
    /// go on rather than pick one copy.
    /// </summary>
    private static void Family(string path)
    {
        SafePath(path); SafePath(path + ".tmp"); SafePath(path + ".bak");
        if (File.Exists(path + ".tmp") || File.Exists(path + ".bak"))
            throw new InvalidDataException("Private purchase station evidence is interrupted; originals retained.");
    }

    private static void SafePath(string path)
    {
        string full = Path.GetFullPath(path);
        // The root is normalized to exactly one trailing separator, so a sibling folder whose name
        // merely starts with the root's name fails the prefix test. The comparison ignores case.
        string root = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Private purchase evidence escaped its external local store.");
        StoragePathGuard.RejectLinks(full);
    }

    /// <summary>
    /// Reads at most 16384 bytes in full, then parses exactly one strict JSON object into T.
    /// </summary>
    private static T Read<T>(string path) where T : class
    {
        Family(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = file.Length;
        if (length is < 1 or > 16384)
            throw new InvalidDataException("Private purchase station proof is missing or unsupported.");
        var bytes = new byte[(int)length];
        int total = 0;
        // A single Read may return fewer bytes than asked, so it loops; a zero before the buffer
        // is full means the file shrank after its length was taken.
        while (total < bytes.Length)
        {
            int read = file.Read(bytes, total, bytes.Length - total);
            if (read == 0) throw new InvalidDataException("Private purchase station proof changed while reading.");
            total += read;
        }
        // An extra byte or a changed length after the loop means the file grew while it was read.
        if (file.ReadByte() != -1 || file.Length != length)
            throw new InvalidDataException("Private purchase station proof changed while reading.");
        // The decoder is built to throw on invalid UTF-8 instead of substituting characters.
        using var text = new StringReader(new UTF8Encoding(false, true).GetString(bytes));
        using var json = new JsonTextReader(text)
        {
            MaxDepth = 16,
            DateParseHandling = DateParseHandling.None,
        };
        // A repeated property name fails the load instead of silently keeping the last value.
        var root = JObject.Load(json, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
        });
        // After the one root object, any further token counts as trailing data.
        if (json.Read()) throw new InvalidDataException("Private purchase station proof has trailing data.");
        // Type names are not honoured and "$"-metadata properties are ignored, so the JSON cannot
        // pick the runtime type.
        var value = root.ToObject<T>(JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 16,
        }));
        return value ?? throw new InvalidDataException("Private purchase station proof is empty.");
    }

    /// <summary>
    /// Writes a file once: the same 16384-byte bound as Read, so anything written can be read back.
    /// The bytes go to a new ".tmp" (CreateNew fails if one exists), are flushed through to disk,
    /// and are then moved into place. A crash before the move leaves the ".tmp", which Family then
    /// treats as an interrupted write.
    /// </summary>
    private static void WriteNew(string path, object data)
    {
        Family(path);
        if (File.Exists(path) || File.Exists(path + ".bak"))
            throw new InvalidDataException("Private purchase station proof already exists; no adoption or replacement.");
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.None));
        if (bytes.Length > 16384)
            throw new InvalidDataException("Private purchase station proof exceeds its bound.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Checks the path again now that its directory exists.
        SafePath(path);
        using (var file = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
        File.Move(path + ".tmp", path);
    }

    /// <summary>
    /// Copies the operation through a JsonUtility round trip and resets the progress fields to
    /// their queued values. An operation that has since reached "waiting" or "done" can then be
    /// compared with the text stored when it was queued.
    /// </summary>
    private static CommerceOperation QueuedIdentity(CommerceOperation op)
    {
        var queued = JsonUtility.FromJson<CommerceOperation>(JsonUtility.ToJson(op));
        queued.state = "queued";
        queued.bankPart = queued.carriedPart = queued.beforeBalance = 0;
        queued.revision = 0;
        queued.confirmed = queued.resetSuperseded = false;
        return queued;
    }

    /// <summary>
    /// Only a refined anvil station without the "pt.anvil.cache" flag qualifies. The operation must
    /// be a valid "queued" one, and the token must be a nonempty Guid in 32-digit "N" form. Totals
    /// must succeed for the quoted sets, packet size and price and give exactly the operation's
    /// quantity and amount for the offer's stock id.
    /// </summary>
    internal static void Create(
        CommerceOperation queued,
        ZDO station,
        string token,
        ShopOffer offer,
        int sets,
        int packetPrice)
    {
        if (!Pov6IslandServices.Matches(station, "anvil") ||
            !Pov6IslandServices.AnvilRefined(station) ||
            station.GetBool("pt.anvil.cache", false) ||
            queued.state != "queued" || !queued.Valid ||
            !Guid.TryParseExact(token, "N", out Guid parsedToken) || parsedToken == Guid.Empty ||
            !PrivateRunicChestPurchasePolicy.Totals(
                sets, offer.Quantity, packetPrice, out int total, out int amount) ||
            queued.product != offer.StockId || queued.quantity != total || queued.amount != amount)
        {
            throw new InvalidDataException("Private purchase binding differs from its quoted packet.");
        }
        (long user, uint actor) = Pov6IslandTransactions.CanonicalAddress(station);
        WriteNew(PathFor(queued, ".q"), new Binding
        {
            world = queued.world, id = queued.id, character = queued.character, run = queued.run,
            token = token, offer = offer.Request, tab = offer.Tab, sets = sets,
            packet = offer.Quantity, price = packetPrice, user = user, actor = actor,
            epoch = station.GetInt("mellarel.beyond.pov6.island.epoch", 0),
            operation = JsonUtility.ToJson(queued),
        });
    }

    internal static Binding ReadBinding(CommerceOperation op)
    {
        // The operation may be at any later state; QueuedIdentity(op) must still match the stored
        // queued text exactly and through Matches. The offer must be 1 to 24 characters, and the
        // actor must be nonzero with a known epoch. Totals is recomputed from the stored sets,
        // packet and price and must give the operation's quantity and amount.
        Binding data = Read<Binding>(PathFor(op, ".q"));
        var recorded = JsonUtility.FromJson<CommerceOperation>(data.operation);
        if (data.schema != 1 ||
            data.world != op.world || data.id != op.id || data.character != op.character ||
            data.run != op.run || !Guid.TryParseExact(data.token, "N", out Guid token) ||
            token == Guid.Empty ||
            string.IsNullOrEmpty(data.offer) || data.offer.Length > 24 ||
            data.actor == 0 || !Pov6IslandIdentityRules.KnownEpoch(data.epoch) ||
            recorded?.Valid != true || recorded.state != "queued" ||
            data.operation != JsonUtility.ToJson(QueuedIdentity(op)) ||
            !recorded.Matches(QueuedIdentity(op)) ||
            !PrivateRunicChestPurchasePolicy.Totals(
                    data.sets, data.packet, data.price, out int total, out int amount) ||
            total != op.quantity || amount != op.amount)
        {
            throw new InvalidDataException("Private purchase station proof differs from its exact operation.");
        }
        return data;
    }

    internal static CompletedRecordRetirementFiles.Candidate CompletedFamily(CommerceOperation op)
    {
        // Only a valid, done and confirmed operation qualifies. Both files must still be present
        // and consistent: ".q" passes ReadBinding, and ".a" has schema 1 and a "waiting" operation
        // that matches op.
        if (!op.Valid || op.state != "done" || !op.confirmed)
            throw new InvalidDataException("Private purchase is not durably complete.");
        ReadBinding(op);
        JObject payment = Read<JObject>(PathFor(op, ".a"));
        var original = JsonUtility.FromJson<CommerceOperation>((string?)payment["operation"] ?? "");
        if ((int?)payment["schema"] != 1 ||
            original?.state != "waiting" || !original.Matches(op))
        {
            throw new InvalidDataException("Private purchase completion lacks its exact original authorization.");
        }
        // The candidate carries a JSON snapshot of the finished operation and the two evidence
        // paths, with no directories.
        return new CompletedRecordRetirementFiles.Candidate(
            "runic-chest-purchase",
            op.id,
            JObject.Parse(JsonUtility.ToJson(op)),
            new[] { PathFor(op, ".q"), PathFor(op, ".a") },
            null);
    }

    /// <summary>
    /// PathFor runs inside the lambdas, so once the other checks pass, this throws instead of
    /// returning false when called off the server or for another world. Both computed paths must
    /// appear among exactly two files, ignoring case.
    /// </summary>
    internal static bool MatchesCompletedFamily(
        CompletedRecordRetirementFiles.Candidate candidate, CommerceOperation op)
    {
        return candidate.Kind == "runic-chest-purchase" && candidate.Id == op.id &&
            PrivateRunicChestPurchasePolicy.IsDirect(op) && op.Valid && op.state == "done" &&
            op.confirmed && candidate.Directories.Length == 0 && candidate.Files.Length == 2 &&
            Array.Exists(
                candidate.Files,
                p => string.Equals(p, PathFor(op, ".q"), StringComparison.OrdinalIgnoreCase)) &&
            Array.Exists(
                candidate.Files,
                p => string.Equals(p, PathFor(op, ".a"), StringComparison.OrdinalIgnoreCase));
    }

    internal static void MatchRequest(
        Binding data, CommerceOperation op, string offer, int tab, int sets,
        string run, string token, ZDO station)
    {
        // A repeated request must repeat the retained offer, tab, sets, run and token. It must
        // also come to the same station actor with an unchanged epoch, in the current world.
        if (data.offer != offer || data.tab != tab || data.sets != sets || data.run != run || data.token != token ||
            !Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
            station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch ||
            op.world != ZNet.instance.GetWorldUID())
        {
            throw new InvalidDataException("Repeated private purchase request differs from its retained original.");
        }
    }

    internal static Binding AuthorizeEnvelope(CommerceOperation op, TrialWorld world, out ZDO station)
    {
        // The station is looked up by the user, actor and epoch stored in the binding; when none
        // is found, the reason given by TrialWorld becomes the exception message.
        Binding data = ReadBinding(op);
        station = world.RetainedRunicChestPurchaseStation(data.user, data.actor, data.epoch, out string reason) ??
            throw new InvalidOperationException(reason);
        if (!Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
            station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch)
        {
            throw new InvalidDataException("Private purchase station identity changed; no new destination was adopted.");
        }
        // The ".a" record always holds the operation in its "waiting", unconfirmed form. A later
        // "done" operation therefore derives the same text as long as its other fields are
        // unchanged.
        var waiting = JsonUtility.FromJson<CommerceOperation>(JsonUtility.ToJson(op));
        waiting.state = "waiting";
        waiting.confirmed = false;
        string path = PathFor(op, ".a");
        // Family runs before the existence check, so an interrupted write blocks both branches.
        Family(path);
        if (File.Exists(path))
        {
            JObject payment = Read<JObject>(path);
            var recorded = JsonUtility.FromJson<CommerceOperation>((string?)payment["operation"] ?? "");
            if ((int?)payment["schema"] != 1 || recorded?.Valid != true ||
                recorded.state != "waiting" ||
                (string?)payment["operation"] != JsonUtility.ToJson(waiting) ||
                !recorded.Matches(waiting))
            {
                throw new InvalidDataException("Private purchase authorized payment differs from its retained original.");
            }
        }
        else
        {
            // A new ".a" may only be created while the operation itself is waiting; a done
            // operation whose record is gone fails here.
            if (op.state != "waiting")
                throw new InvalidDataException("Completed private purchase has lost its original payment binding; no replacement proof was made.");
            // The operation is stored as a nested JSON string, which the branch above and
            // CompletedFamily compare as text.
            WriteNew(path, new { schema = 1, operation = JsonUtility.ToJson(waiting) });
        }
        return data;
    }

    /// <summary>
    /// The layout of the ".q" file: fields default to schema 1 and empty strings, and ReadBinding
    /// rejects any schema other than 1.
    /// </summary>
    internal sealed class Binding
    {
        public int schema = 1;
        public string id = "", character = "", run = "", token = "", offer = "", operation = "";
        public int epoch, sets, tab, packet, price;
        public long world, user;
        public uint actor;
    }
}
