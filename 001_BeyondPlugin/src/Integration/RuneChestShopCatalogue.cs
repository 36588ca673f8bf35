/*
 * Handles Runic Chest rune purchases on the host. It classifies rune currencies and finds their
 * shop offers, and binds a queued purchase to a station through per-world proof files. It also
 * relabels a purchase carried under the great-rune prefab product to the rune-recreation stock id,
 * but only when a frozen station quote agrees. The proofs sit in the world's cp folder, named by
 * operation id plus .q for the station binding, .a for payment authorization and .r for the
 * recovery witness. Each proof is written through a temporary sibling and read back with size,
 * JSON and path checks. Create must write .q before ReadBinding, AuthorizeEnvelope or
 * TryRecoverCarrierQueue can succeed, and Preserve separately snapshots a journal family into a
 * hash-named stage folder.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    /// <summary>Merges the fixed rune currencies into the ordinary Runic Chest; stock identity stays quote-time only.</summary>
    internal static class RuneChestShopCatalogue
    {
        /// <summary>
        /// Maps a product or stock id to its native item prefab name through RuneShopIdentity.
        /// IsCurrency and OfferFor both compare ids against this mapping.
        /// </summary>
        internal static string ItemId(string product)
        {
            return Beyond.Core.RuneShopIdentity.NativeItemId(product);
        }

        /// <summary>
        /// Returns true only when the id maps to a prefab that ObjectDB holds under exactly that
        /// name, the prefab carries an ItemDrop, and the RuneChest currency test accepts it. A null
        /// or empty id, an id over 256 characters, or a missing ObjectDB gives false before any
        /// lookup.
        /// </summary>
        internal static bool IsCurrency(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 256 || ObjectDB.instance == null) return false;
            string native = ItemId(id);
            GameObject go = ObjectDB.instance.GetItemPrefab(native);
            ItemDrop.ItemData i = go == null ? null : go.GetComponent<ItemDrop>()?.m_itemData;
            // A prefab whose name differs from the requested native id is rejected, so only the
            // exact prefab is classified.
            if (i == null || go.name != native) return false;
            // Probe only a disposable clone; never let classification mint or mutate game state.
            ItemDrop.ItemData probe = i.Clone();
            // Currency receives the clone with its drop prefab set to the looked-up prefab, the
            // same object whose name was just checked.
            probe.m_dropPrefab = go;
            return PassiveTree.RuneChest.Currency(probe);
        }

        /// <summary>
        /// Finds the first catalogue offer whose StockId equals the item and whose Prefab is that
        /// stock id's native item. The offer must also be unlocked for the character and have a
        /// quoted price above zero. A null state, a non-currency item or no match gives null.
        /// </summary>
        internal static ShopOffer OfferFor(string item, Beyond.Plugin.Runtime.TrialState state)
        {
            return state == null || !IsCurrency(item) ? null : ShopCatalogue.Offers.FirstOrDefault(offer =>
                offer.StockId == item && ItemId(offer.StockId) == offer.Prefab &&
                ShopCatalogue.UnlockedForCharacter(offer, state.best, state.shopRiftTier, state.LocalBossTier,
                    state.prices, state.LocalBossMask, state.LocalBalrogQuestDefeated) &&
                state.prices.Quoted(offer) && state.prices.Get(offer) > 0);
        }
    }

    /// <summary>
    /// Plans and publishes one correction for a direct rune purchase whose product is the
    /// great-rune prefab name: the product becomes the rune-recreation stock id, and every other
    /// queued field must agree with a frozen quote.
    /// </summary>
    internal static class RunicChestPurchaseQueueRecovery
    {
        /// <summary>
        /// Checks the path and its .tmp and .bak siblings. It uses the legacy Windows validator
        /// when the platform separator is a backslash and the general validator otherwise, so all
        /// three names are checked before any witness file is touched.
        /// </summary>
        internal static void ValidateWitnessPath(string path)
        {
            foreach (string suffix in new[] { "", ".tmp", ".bak" }) {
                if (System.IO.Path.DirectorySeparatorChar == '\\')
                    RecoveryFilePaths.ValidateLegacyWindows(path + suffix);
                else
                    RecoveryFilePaths.Validate(path + suffix);
            }
        }

        /// <summary>
        /// Publishes a planned correction by setting operation.product and calling durableSave. It
        /// first checks that a product change alone yields corrected, comparing Matches and the
        /// state, confirmed and resetSuperseded fields. If durableSave throws, the carrier product
        /// is restored before rethrowing, so a failed save leaves the in-memory product as it was.
        /// </summary>
        internal static void Publish(Beyond.Core.CommerceOperation operation, Beyond.Core.CommerceOperation corrected,
            System.Action durableSave)
        {
            var stock = operation.CopyForEnvelope();
            // stock stands for operation after the product change. It must agree with corrected in
            // Matches and in the three fields compared below, or publication throws.
            stock.product = "mellarel.beyond.rune-recreation";
            if (operation.product != "PT_GreatRuneOfFate" || !stock.Matches(corrected) ||
                stock.state != corrected.state || stock.confirmed != corrected.confirmed ||
                stock.resetSuperseded != corrected.resetSuperseded)
                throw new System.InvalidOperationException(
                    "Rune purchase recovery publication changed its exact plan.");
            // The carrier product is kept so the catch block can put it back.
            string carrier = operation.product;
            operation.product = corrected.product;
            try { durableSave(); }
            catch { operation.product = carrier; throw; }
        }

        // Required recovery identity: even waiting payment classification clears public progress/reset fields.
        internal static Beyond.Core.CommerceOperation QueuedIdentity(Beyond.Core.CommerceOperation operation)
        {
            // Zeroes the payment split, balance and revision and clears both flags, so a queued or
            // waiting operation reduces to one comparison form. For example, a waiting operation
            // with bankPart 30 and carriedPart 20 compares like its queued origin.
            var planned = operation.CopyForEnvelope();
            planned.state = "queued";
            planned.bankPart = planned.carriedPart = planned.beforeBalance = 0;
            planned.revision = 0;
            planned.confirmed = planned.resetSuperseded = false;
            return planned;
        }

        /// <summary>
        /// Runs TryPlan and passes the corrected plan to validate only on success. Because validate
        /// returns nothing, it can reject a plan only by throwing.
        /// </summary>
        internal static bool TryPlanValidated(Beyond.Core.CommerceOperation operation,
            Beyond.Core.CommerceOperation frozen, System.Action<Beyond.Core.CommerceOperation> validate,
            out Beyond.Core.CommerceOperation corrected)
        {
            if (!TryPlan(operation, frozen, out corrected)) return false;
            validate(corrected);
            return true;
        }

        /// <summary>
        /// corrected starts as the CopyForEnvelope value of operation, and only its product is
        /// changed. The plan fails unless operation is a direct, unconfirmed, non-reset, queued or
        /// waiting great-rune purchase in a nonzero world. Frozen must be a direct, unconfirmed,
        /// queued rune-recreation record that already equals its own queued form.
        /// </summary>
        internal static bool TryPlan(Beyond.Core.CommerceOperation operation,
            Beyond.Core.CommerceOperation frozen, out Beyond.Core.CommerceOperation corrected)
        {
            corrected = operation.CopyForEnvelope();
            if (!PrivateRunicChestPurchasePolicy.IsDirect(operation) || operation.world == 0 ||
                operation.confirmed || operation.resetSuperseded ||
                operation.state is not ("queued" or "waiting") || operation.product != "PT_GreatRuneOfFate" ||
                !PrivateRunicChestPurchasePolicy.IsDirect(frozen) || frozen.state != "queued" ||
                frozen.confirmed || frozen.resetSuperseded ||
                frozen.product != "mellarel.beyond.rune-recreation" ||
                !frozen.Matches(QueuedIdentity(frozen))) return false;
            // A queued operation must have no payment split, no balance and revision zero, which
            // is the state before any payment step.
            if (operation.state == "queued" &&
                (operation.bankPart != 0 || operation.carriedPart != 0 ||
                    operation.beforeBalance != 0 || operation.revision != 0)) return false;
            if (operation.state == "waiting") {
                // A waiting operation must show the split made from its balance: the bank pays
                // min(balance, amount) and the rest is carried. For example, balance 30 and amount
                // 50 give bankPart 30 and carriedPart 20, while balance 80 gives 50 and 0.
                int expectedBank = System.Math.Min(operation.beforeBalance, operation.amount);
                if (operation.bankPart != expectedBank ||
                    operation.carriedPart != operation.amount - expectedBank) return false;
            }
            // After the product change, frozen must match the queued form of corrected, so the
            // quote has to agree on everything except the fields that queued form clears.
            corrected.product = "mellarel.beyond.rune-recreation";
            return frozen.Matches(QueuedIdentity(corrected));
        }
    }

    /// <summary>Creates/releases exact station identity around ordinary character-cost custody.</summary>
    internal static class RunicChestPurchaseStationBinding
    {
        /// <summary>
        /// Builds a proof path from the world data folder, the cp folder and the operation id plus
        /// suffix. It throws unless the operation is direct, its world is nonzero, this peer is the
        /// server, and that world equals the running world UID. A null ZNet also fails the server
        /// check.
        /// </summary>
        private static string PathFor(Beyond.Core.CommerceOperation op, string suffix)
        {
            if (!PrivateRunicChestPurchasePolicy.IsDirect(op) || op.world == 0 ||
                ZNet.instance?.IsServer() != true || op.world != ZNet.instance.GetWorldUID())
                throw new System.IO.InvalidDataException(
                    "Private purchase has no exact current host/world authorization.");
            return System.IO.Path.Combine(BeyondDataPaths.World(op.world), "cp", op.id + suffix);
        }

        /// <summary>
        /// Keeps the path and its .tmp and .bak siblings inside the data root. It then refuses to
        /// go on if either sibling exists, treating that as an interrupted write.
        /// </summary>
        private static void Family(string path)
        {
            SafePath(path); SafePath(path + ".tmp"); SafePath(path + ".bak");
            if (System.IO.File.Exists(path + ".tmp") || System.IO.File.Exists(path + ".bak"))
                throw new System.IO.InvalidDataException(
                    "Private purchase station evidence is interrupted; originals retained.");
        }

        /// <summary>
        /// Rejects any path whose full form does not start with the data root plus a trailing
        /// separator, compared ignoring case. The separator stops a sibling such as C:\database
        /// from passing as a prefix of C:\data. Link checks then run on the target.
        /// </summary>
        private static void SafePath(string path)
        {
            string root = System.IO.Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(
                      System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) +
                              System.IO.Path.DirectorySeparatorChar;
            string target = System.IO.Path.GetFullPath(path);
            if (!target.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException(
                    "Private purchase evidence escaped its external local store.");
            StoragePathGuard.RejectLinks(target);
        }

        /// <summary>
        /// Loads one proof file of 1 to 16384 bytes after the family check. It reads until the
        /// measured length is filled and fails if the file ends early, grows or changes length. It
        /// then decodes strict UTF-8 and parses a single JSON object, rejecting duplicate keys,
        /// trailing tokens and nesting deeper than 16, before binding it to T.
        /// </summary>
        private static T Read<T>(string path) where T : class
        {
            Family(path);
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                       System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                long length = stream.Length;
                if (length < 1 || length > 16384)
                    throw new System.IO.InvalidDataException(
                        "Private purchase station proof is missing or unsupported.");
                byte[] bytes = new byte[checked((int)length)];
                int offset = 0;
                while (offset < bytes.Length) {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                        throw new System.IO.InvalidDataException(
                            "Private purchase station proof changed while reading.");
                    offset += read;
                }
                // An extra byte or a changed length after the loop means the file was written to
                // during the read.
                if (stream.ReadByte() >= 0 || stream.Length != length)
                    throw new System.IO.InvalidDataException(
                        "Private purchase station proof changed while reading.");
                const int depth = 16;
                // The encoding is set to throw on invalid byte sequences, so a malformed proof
                // fails instead of being silently repaired.
                using (var bodyRead = new System.IO.StringReader(
                           new System.Text.UTF8Encoding(false, true).GetString(bytes)))
                using (var body = new Newtonsoft.Json.JsonTextReader(bodyRead) { MaxDepth = depth })
                {
                    // Dates stay as plain strings, so string values keep their exact text for the
                    // string comparisons made later on witness fields.
                    body.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                    var document = Newtonsoft.Json.Linq.JObject.Load(body, new Newtonsoft.Json.Linq.JsonLoadSettings
                        { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
                    // After Load, the reader sits on the closing brace, so any further token means
                    // more content followed the object.
                    if (body.Read())
                        throw new System.IO.InvalidDataException("Private purchase station proof has trailing data.");
                    // With no type-name handling and metadata keys ignored, $type and similar keys
                    // in the file cannot choose the type being bound.
                    T parsed = document.ToObject<T>(Newtonsoft.Json.JsonSerializer.Create(
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                            MetadataPropertyHandling = Newtonsoft.Json.MetadataPropertyHandling.Ignore,
                            MaxDepth = depth
                        }));
                    return parsed ?? throw new System.IO.InvalidDataException(
                        "Private purchase station proof is empty.");
                }
            }
        }

        /// <summary>
        /// Writes a proof only once. It fails if the final file or its .bak exists, and through
        /// Family if a .tmp exists. It then serializes compactly within 16384 bytes, writes and
        /// flushes a new .tmp, and moves it into place so the final name appears only with complete
        /// content.
        /// </summary>
        private static void WriteNew(string path, object data)
        {
            Family(path);
            if (System.IO.File.Exists(path) || System.IO.File.Exists(path + ".bak"))
                throw new System.IO.InvalidDataException(
                    "Private purchase station proof already exists; no adoption or replacement.");
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
                Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None));
            if (bytes.Length > 16384)
                throw new System.IO.InvalidDataException("Private purchase station proof exceeds its bound.");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // SafePath runs again after CreateDirectory, so link checks see the folders that now
            // exist.
            SafePath(path);
            using (var stream = new System.IO.FileStream(path + ".tmp", System.IO.FileMode.CreateNew,
                       System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            System.IO.File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Uses the same queued form as the recovery planner, so station proofs and recovery
        /// witnesses are compared alike.
        /// </summary>
        private static Beyond.Core.CommerceOperation QueuedIdentity(Beyond.Core.CommerceOperation op)
        {
            return RunicChestPurchaseQueueRecovery.QueuedIdentity(op);
        }

        /// <summary>
        /// Reports presence by reading file attributes. Only FileNotFoundException counts as
        /// absent, so other errors, such as a missing directory, propagate to the caller.
        /// </summary>
        private static bool Present(string path)
        {
            SafePath(path);
            try { System.IO.File.GetAttributes(path); return true; }
            catch (System.IO.FileNotFoundException) { return false; }
        }

        /// <summary>
        /// Throws if the payment authorization proof or its .tmp or .bak sibling exists, so
        /// recovery stops once payment authorization has any evidence on disk.
        /// </summary>
        private static void NoAuthorization(Beyond.Core.CommerceOperation op)
        {
            string authorization = PathFor(op, ".a");
            foreach (string suffix in new[] { "", ".tmp", ".bak" })
                if (Present(authorization + suffix))
                    throw new System.IO.InvalidDataException(
                        "Rune purchase already has payment authorization evidence; no stock identity was changed.");
        }

        /// <summary>
        /// Unlike WriteNew, this writes through a uniquely named temporary sibling from
        /// RecoveryFilePaths and does not check for an existing final file. TryRecoverCarrierQueue
        /// calls it only after Present returned false.
        /// </summary>
        private static void WriteRecovery(string path, object data)
        {
            RunicChestPurchaseQueueRecovery.ValidateWitnessPath(path);
            Family(path);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
                Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None));
            if (bytes.Length > 16384)
                throw new System.IO.InvalidDataException("Rune purchase recovery proof exceeds its bound.");
            string unique = RecoveryFilePaths.TemporarySibling(path);
            SafePath(unique);
            if (System.IO.Path.DirectorySeparatorChar == '\\')
                RecoveryFilePaths.ValidateLegacyWindows(unique);
            using (var stream = new System.IO.FileStream(unique, System.IO.FileMode.CreateNew,
                       System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            System.IO.File.Move(unique, path);
        }

        /// <summary>
        /// Accepts a recovery witness only if it has exactly four keys: schema 1 plus string
        /// original, before and after. Original must replan against the frozen quote, and before
        /// must be the exact JSON of original's queued form. After must equal the quote text, and
        /// the plan's queued form must match op's. Any difference throws and leaves the files as
        /// they are.
        /// </summary>
        private static void RecoveryMatches(Newtonsoft.Json.Linq.JObject witness,
            Beyond.Core.CommerceOperation op, string frozen)
        {
            if (witness.Count != 4 || (int?)witness["schema"] != 1 ||
                witness["original"]?.Type != Newtonsoft.Json.Linq.JTokenType.String ||
                witness["before"]?.Type != Newtonsoft.Json.Linq.JTokenType.String ||
                witness["after"]?.Type != Newtonsoft.Json.Linq.JTokenType.String)
                throw new System.IO.InvalidDataException(
                    "Rune purchase recovery witness is unsupported; original retained.");
            var original = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(
                (string)witness["original"]);
            var quote = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(frozen);
            if (original == null || quote == null ||
                !RunicChestPurchaseQueueRecovery.TryPlan(original, quote, out var planned) ||
                (string)witness["before"] != UnityEngine.JsonUtility.ToJson(QueuedIdentity(original)) ||
                (string)witness["after"] != frozen ||
                !QueuedIdentity(planned).Matches(QueuedIdentity(op)))
                throw new System.IO.InvalidDataException(
                    "Rune purchase recovery differs from its immutable quote; original retained.");
        }

        // Only the exact carrier+station quote without payment authorization may be identified.
        internal static bool TryRecoverCarrierQueue(Beyond.Core.CommerceOperation op,
            out Beyond.Core.CommerceOperation corrected)
        {
            // corrected is assigned before the early checks, so a false return still leaves it set
            // to op's envelope value.
            corrected = op.CopyForEnvelope();
            if (op.product != "PT_GreatRuneOfFate" || !PrivateRunicChestPurchasePolicy.IsDirect(op) ||
                op.state is not ("queued" or "waiting") ||
                op.confirmed || op.resetSuperseded) return false;
            // Reading .q fails when no station binding exists, so only purchases bound by Create
            // reach planning.
            var data = Read<Binding>(PathFor(op, ".q"));
            var frozen = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(data.operation);
            // The validate callback rereads the binding against the corrected operation. The
            // stored queued JSON must therefore already carry the rune-recreation product, or
            // ReadBinding throws.
            if (frozen == null || !RunicChestPurchaseQueueRecovery.TryPlanValidated(op, frozen,
                    planned => ReadBinding(planned), out corrected)) return false;
            // The stored request must resolve to the rune-recreation offer on the great-rune
            // prefab, with the stored tab and packet size. Otherwise recovery throws instead of
            // returning false.
            var catalogue = ShopCatalogue.ForRequest(data.offer);
            if (catalogue == null || catalogue.StockId != "mellarel.beyond.rune-recreation" ||
                catalogue.Prefab != "PT_GreatRuneOfFate" || catalogue.Tab != data.tab ||
                catalogue.Quantity != data.packet)
                throw new System.IO.InvalidDataException(
                    "Rune purchase does not match the exact unpublished carrier defect; original retained.");
            // Authorization evidence is checked before and after the witness step, so a payment
            // proof that appears in between still aborts recovery.
            NoAuthorization(op);
            string path = PathFor(op, ".r");
            RunicChestPurchaseQueueRecovery.ValidateWitnessPath(path);
            Family(path);
            // An existing witness must already agree. Otherwise a witness is written that records
            // op's JSON, op's queued form and the quote text.
            if (Present(path)) RecoveryMatches(Read<Newtonsoft.Json.Linq.JObject>(path), corrected, data.operation);
            else WriteRecovery(path, new { schema = 1, original = UnityEngine.JsonUtility.ToJson(op),
                before = UnityEngine.JsonUtility.ToJson(QueuedIdentity(op)), after = data.operation });
            // The witness is read back from disk after either branch, so the stored bytes are what
            // gets verified.
            RecoveryMatches(Read<Newtonsoft.Json.Linq.JObject>(path), corrected, data.operation);
            NoAuthorization(op);
            return true;
        }

        /// <summary>
        /// Writes the .q station binding for a newly queued purchase. It throws unless the station
        /// is a refined anvil without the cache flag and the operation is valid, queued and carries
        /// the offer's stock id. The token must be a non-empty 32-digit N-format GUID, and Totals
        /// must turn sets, the offer quantity and packetPrice into exactly the operation's quantity
        /// and amount.
        /// </summary>
        internal static void Create(Beyond.Core.CommerceOperation queued, ZDO station, string token,
            ShopOffer offer, int sets, int packetPrice)
        {
            if (!Pov6IslandServices.Matches(station, "anvil") || !Pov6IslandServices.AnvilRefined(station) ||
                station.GetBool("pt.anvil.cache", false) ||
                queued.state != "queued" || !queued.Valid || !System.Guid.TryParseExact(token, "N", out Guid identity) ||
                identity == Guid.Empty || !PrivateRunicChestPurchasePolicy.Totals(sets, offer.Quantity, packetPrice,
                    out int packets, out int total) || queued.product != offer.StockId ||
                queued.quantity != packets || queued.amount != total) throw new System.IO.InvalidDataException(
                    "Private purchase binding differs from its quoted packet.");
            var (user, actor) = Pov6IslandTransactions.CanonicalAddress(station);
            // The binding stores the queued operation JSON with the station's user, actor and
            // epoch. WriteNew refuses to replace an existing binding.
            WriteNew(PathFor(queued, ".q"), new Binding {
                world = queued.world, id = queued.id, character = queued.character, run = queued.run,
                token = token, offer = offer.Request, tab = offer.Tab,
                sets = sets, packet = offer.Quantity, price = packetPrice,
                user = user, actor = actor, epoch = station.GetInt("mellarel.beyond.pov6.island.epoch", 0),
                operation = UnityEngine.JsonUtility.ToJson(queued)
            });
        }

        /// <summary>
        /// Loads the .q binding and throws unless the world, id, character and run equal op's. The
        /// token must be a non-empty GUID, the offer 1 to 24 characters, the actor nonzero and the
        /// epoch known. The stored operation must be valid, queued, textually equal to op's queued
        /// form and Matches it, and its stored totals must reproduce op's quantity and amount.
        /// </summary>
        internal static Binding ReadBinding(Beyond.Core.CommerceOperation op)
        {
            var data = Read<Binding>(PathFor(op, ".q"));
            var operation = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(data.operation);
            if (data.schema != 1 || data.world != op.world || data.id != op.id ||
                data.character != op.character || data.run != op.run || !System.Guid.TryParseExact(data.token,
                    "N", out System.Guid token) || token == System.Guid.Empty || string.IsNullOrEmpty(data.offer) ||
                data.offer.Length > 24 || data.actor == 0 ||
                !Pov6IslandIdentityRules.KnownEpoch(data.epoch) || operation == null || !operation.Valid ||
                operation.state != "queued" ||
                data.operation != UnityEngine.JsonUtility.ToJson(QueuedIdentity(op)) ||
                !operation.Matches(QueuedIdentity(op)) ||
                !PrivateRunicChestPurchasePolicy.Totals(data.sets, data.packet, data.price, out int packets,
                    out int total) || packets != op.quantity || total != op.amount)
                throw new System.IO.InvalidDataException(
                    "Private purchase station proof differs from its exact operation.");
            return data;
        }

        /// <summary>
        /// Collects retirement files for a done and confirmed purchase. It first checks the
        /// binding, then that .a holds schema 1 and a waiting operation matching op, and then that
        /// any .r witness still agrees. The candidate lists .q and .a, plus .r when present, with
        /// op's JSON and no directories.
        /// </summary>
        internal static CompletedRecordRetirementFiles.Candidate CompletedFamily(
            Beyond.Core.CommerceOperation op)
        {
            if (!op.Valid || op.state != "done" || !op.confirmed)
                throw new System.IO.InvalidDataException("Private purchase is not durably complete.");
            var data = ReadBinding(op);
            var authorization = Read<Newtonsoft.Json.Linq.JObject>(PathFor(op, ".a"));
            var wait = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(
                (string)authorization["operation"] ?? "");
            if ((int?)authorization["schema"] != 1 || wait == null ||
                wait.state != "waiting" || !wait.Matches(op))
                throw new System.IO.InvalidDataException(
                    "Private purchase completion lacks its exact original authorization.");
            string recovery = PathFor(op, ".r");
            Family(recovery);
            bool recoveryPresent = Present(recovery);
            if (recoveryPresent)
                RecoveryMatches(Read<Newtonsoft.Json.Linq.JObject>(recovery), op, data.operation);
            return new CompletedRecordRetirementFiles.Candidate(
                "runic-chest-purchase", op.id, Newtonsoft.Json.Linq.JObject.Parse(UnityEngine.JsonUtility.ToJson(op)),
                recoveryPresent ? new[] { PathFor(op, ".q"), PathFor(op, ".a"), recovery } :
                    new[] { PathFor(op, ".q"), PathFor(op, ".a") }, null);
        }

        /// <summary>
        /// Checks a candidate against op without reading file contents: the kind and id, a done and
        /// confirmed direct operation, and no directories. It needs two or three files, with .q and
        /// .a present by case-insensitive path and .r also required when there are three.
        /// </summary>
        internal static bool MatchesCompletedFamily(CompletedRecordRetirementFiles.Candidate candidate,
            Beyond.Core.CommerceOperation op)
        {
            bool shape = candidate.Kind == "runic-chest-purchase" && candidate.Id == op.id &&
                PrivateRunicChestPurchasePolicy.IsDirect(op) && op.Valid &&
                op.state == "done" && op.confirmed && candidate.Directories.Length == 0 &&
                candidate.Files.Length is 2 or 3;
            return shape && Array.Exists(candidate.Files, p => string.Equals(p, PathFor(op, ".q"),
                    StringComparison.OrdinalIgnoreCase)) && Array.Exists(candidate.Files, p =>
                        string.Equals(p, PathFor(op, ".a"), StringComparison.OrdinalIgnoreCase)) &&
                (candidate.Files.Length == 2 || Array.Exists(candidate.Files, p => string.Equals(p,
                    PathFor(op, ".r"), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Throws unless a repeated request carries the same offer, tab, sets, run and token as the
        /// stored binding. The station must still resolve to the stored actor at the stored epoch,
        /// and the operation's world must be the running world.
        /// </summary>
        internal static void MatchRequest(Binding data, Beyond.Core.CommerceOperation op, string offer, int tab,
            int sets, string run, string token, ZDO station)
        {
            if (data.offer != offer || data.tab != tab || data.sets != sets || data.run != run ||
                data.token != token || !Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
                station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch ||
                op.world != ZNet.instance.GetWorldUID())
                throw new System.IO.InvalidDataException(
                    "Repeated private purchase request differs from its retained original.");
        }

        /// <summary>
        /// Resolves the retained station for the binding, then verifies or creates the .a proof for
        /// the waiting form of op. An existing proof must equal that waiting form as text and by
        /// Matches. A new proof is written only while op itself is waiting, so a later state cannot
        /// create authorization afterwards.
        /// </summary>
        internal static Binding AuthorizeEnvelope(Beyond.Core.CommerceOperation op, Plugin.World.TrialWorld world,
            out ZDO station)
        {
            var data = ReadBinding(op);
            string detail;
            station = world.RetainedRunicChestPurchaseStation(data.user, data.actor, data.epoch, out detail) ??
                throw new System.InvalidOperationException(detail);
            if (!Pov6IslandTransactions.SameActor(station, data.user, data.actor) ||
                station.GetInt("mellarel.beyond.pov6.island.epoch", 0) != data.epoch)
                throw new System.IO.InvalidDataException(
                    "Private purchase station identity changed; no new destination was adopted.");
            // The JsonUtility round trip yields a separate instance, so setting state and
            // confirmed below leaves op unchanged.
            var waiting = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(
                UnityEngine.JsonUtility.ToJson(op));
            waiting.state = "waiting"; waiting.confirmed = false;
            string path = PathFor(op, ".a");
            Family(path);
            if (System.IO.File.Exists(path)) {
                var witness = Read<Newtonsoft.Json.Linq.JObject>(path);
                var authorized = UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(
                    (string)witness["operation"] ?? "");
                if ((int?)witness["schema"] != 1 || authorized == null || !authorized.Valid ||
                    authorized.state != "waiting" ||
                    (string)witness["operation"] != UnityEngine.JsonUtility.ToJson(waiting) ||
                    !authorized.Matches(waiting))
                    throw new System.IO.InvalidDataException(
                        "Private purchase authorized payment differs from its retained original.");
            } else {
                if (op.state != "waiting")
                    throw new System.IO.InvalidDataException(
                        "Completed private purchase has lost its original payment binding; no replacement proof was made.");
                WriteNew(path, new { schema = 1, operation = UnityEngine.JsonUtility.ToJson(waiting) });
            }
            return data;
        }

        /// <summary>
        /// Serialized content of the .q proof. schema stays 1, which ReadBinding requires, and
        /// operation holds the queued operation as JsonUtility text.
        /// </summary>
        internal sealed class Binding
        {
            public int schema = 1;
            public string id = "", character = "", run = "", token = "", offer = "", operation = "";
            public long world, user;
            public uint actor;
            public int epoch, sets, tab, packet, price;
        }
    }

    /// <summary>
    /// Keeps the pre-upgrade contents of a journal's file family in one backup folder per upgrade
    /// stage and content hash.
    /// </summary>
    internal static class SchemaUpgradeBackups
    {
        /// <summary>
        /// Order matters here: a stage's index plus two becomes its folder number, so the first
        /// entry maps to 2. Inserting or reordering entries renames every later stage's folder.
        /// </summary>
        internal static readonly string[] Stages = { "pre-shared-reward-backup", "pre-continuous-reward-backup",
            "pre-direct-trader-backup", "pre-native-boss-trader-backup", "pre-private-anvil-backup",
            "pre-performance-backup", "pre-early-rift-backup", "pre-balance-backup",
            "pre-trophy-shop-backup", "pre-cooperative-reward-backup", "pre-equal-profit-backup",
            "pre-personal-runic-chest-backup" };
        /// <summary>
        /// The journal name itself plus these backup and temporary variants form the family that is
        /// preserved together.
        /// </summary>
        internal static readonly string[] Suffixes = { "", ".bak", ".tmp", ".legacy.bak", ".pre-bank.bak" };

        /// <summary>
        /// Names the folder s/&lt;index+2&gt;-&lt;proof&gt; next to the journal. proof is the
        /// 32-byte identity in unpadded URL-safe Base64, which is 43 characters. An unknown stage
        /// or any other identity length throws.
        /// </summary>
        internal static string Folder(string journal, string stage, byte[] identity)
        {
            int index = System.Array.IndexOf(Stages, stage);
            if (index < 0 || identity.Length != 32) throw new System.ArgumentException(
                "Unsupported schema-original identity.");
            string proof = System.Convert.ToBase64String(identity).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_');
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(journal), "s",
                (index + 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + proof);
        }

        /// <summary>
        /// Copies each existing family file into a stage folder named by SHA-256 over name:hash
        /// lines of the present files. Different contents therefore land in different folders, and
        /// equal contents reuse one. Each copy goes through a write-through temporary sibling, is
        /// hash-checked and then moved. Finally, both source and backup must still match the first
        /// hash, or the labelled conflict is thrown.
        /// </summary>
        internal static void Preserve(string journal, string stage, string label)
        {
            string[] sources = Suffixes.Select(suffix => journal + suffix).ToArray();
            // All five candidate names are validated even when absent, so a bad path stops the
            // process before any copy.
            foreach (string source in sources) Guard(source);
            string[] present = sources.Where(System.IO.File.Exists).ToArray();
            if (present.Length == 0) return;
            string[] hashes = present.Select(Hash).ToArray();
            // Lines follow Suffixes order, one per present file, such as the journal's name, a
            // colon and its 64-digit hex hash.
            string aggregate = string.Join("\n", present.Select((file, i) =>
                System.IO.Path.GetFileName(file) + ":" + hashes[i]));
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                string backup = Folder(journal, stage,
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(aggregate)));
                foreach (string destination in present.Select((file, i) =>
                    System.IO.Path.Combine(backup, System.IO.Path.GetFileName(file)))) {
                    Guard(destination); Guard(RecoveryFilePaths.TemporarySibling(destination));
                }
                System.IO.Directory.CreateDirectory(backup);
                for (int i = 0; i < present.Length; i++) {
                    string destination = System.IO.Path.Combine(backup, System.IO.Path.GetFileName(present[i]));
                    // A destination left by an earlier run is not rewritten. The final check below
                    // still requires its hash to match.
                    if (!System.IO.File.Exists(destination)) {
                        string unique = RecoveryFilePaths.TemporarySibling(destination);
                        Guard(unique);
                        using (System.IO.FileStream source = System.IO.File.OpenRead(present[i]))
                        using (System.IO.FileStream temporary = new System.IO.FileStream(unique,
                                   System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
                                   System.IO.FileShare.Read, 4096, System.IO.FileOptions.WriteThrough)) {
                            source.CopyTo(temporary); temporary.Flush(true);
                        }
                        if (Hash(unique) != hashes[i]) throw Conflict(label);
                        // If the move fails because the destination now exists, that file is
                        // accepted only when its hash matches, and the temporary copy is then
                        // deleted.
                        try { System.IO.File.Move(unique, destination); }
                        catch (System.IO.IOException) when (System.IO.File.Exists(destination)) {
                            // A writer can still close its handle; genuinely different content keeps the conflict.
                            Guard(destination);
                            if (Hash(destination) != hashes[i]) throw Conflict(label);
                            System.IO.File.Delete(unique);
                        }
                    }
                    // Rechecking the source catches a journal that changed while it was being
                    // copied.
                    if (Hash(destination) != hashes[i] || Hash(present[i]) != hashes[i]) throw Conflict(label);
                }
            }
        }

        /// <summary>
        /// Combines name validation with link rejection for the paths Preserve reads or writes.
        /// </summary>
        private static void Guard(string path)
        {
            RecoveryFilePaths.Validate(path); StoragePathGuard.RejectLinks(path);
        }

        private static System.IO.InvalidDataException Conflict(string label)
        {
            return new System.IO.InvalidDataException("Conflicting " + label +
                " backup; originals retained without schema upgrade.");
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the whole file, 64 characters long. It is used both
        /// to compare files and to build the folder-naming aggregate.
        /// </summary>
        private static string Hash(string file)
        {
            using (System.IO.FileStream stream = System.IO.File.OpenRead(file))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
