/*
 * Guards the persisted preparation document for a stock-backed shop purchase. Started writes a
 * skeleton in state started. Freeze stores the generated item payloads and their digest once and
 * moves the state to frozen. Advance allows only frozen to mutating and mutating to done, and
 * BeginDelivery attaches a delivery proof at the mutating step. Freeze, Advance and BeginDelivery
 * each work on a deep clone and run Validate before and after the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
/// <summary>Pure phase/payload policy for a stock-backed shop supply.</summary>
internal static class Pov6ShopPayloadPolicy {
  internal const int MaximumScrolls = 10;
  internal const int MaximumBytes = 128 * 1024;
  /// <summary>
  /// Enchant scrolls get one payload per unit; every other product stores a single payload, so
  /// PayloadCount is either the quantity or 1.
  /// </summary>
  internal static bool SeparateItems(CommerceOperation op) {
    return op.product == "PT_EnchantScroll";
  }

  internal static int PayloadCount(CommerceOperation op) {
    return SeparateItems(op) ? op.quantity : 1;
  }

  internal static int Level(CommerceOperation op, int balanceStockRevision = 0) {
    // Any revision other than one keeps the legacy loot level.
    return balanceStockRevision == 1 ? FloorCatalog.LootLevel(op.floor) :
      FloorCatalog.LegacyLootLevel(op.floor);
  }

  /// <summary>
  /// Scroll purchases are capped at MaximumScrolls units; other products have no quantity cap here.
  /// </summary>
  internal static bool Supported(CommerceOperation op) {
    return op.Valid && op.kind == "purchase" && op.state == "waiting" &&
      Pov6SupplyDefinitions.CategoryForPrefab(op.product).Length != 0 &&
      (!SeparateItems(op) || op.quantity <= MaximumScrolls);
  }

  /// <summary>
  /// balanceStockRevision is written only when it is nonzero, so revision-0 documents lack the key
  /// and Validate reads its absence as 0. The payloads and digest start empty, which Validate
  /// requires while the state is started.
  /// </summary>
  internal static JObject Started(CommerceOperation op,
      int balanceStockRevision = 0) {
    if (!Supported(op) || balanceStockRevision < 0 || balanceStockRevision > 1)
      throw new InvalidDataException("Unsupported native shop supply operation.");
    var document = new JObject {
      ["schema"] = 1, ["operation"] = JObject.FromObject(op),
      ["level"] = Level(op, balanceStockRevision), ["count"] = op.quantity,
      ["mode"] = SeparateItems(op) ? "separate" : "copies", ["itemVersion"] = 110,
      ["state"] = "started", ["payloads"] = new JArray(), ["digest"] = ""
    };
    if (balanceStockRevision != 0)
      document["balanceStockRevision"] = balanceStockRevision;
    return document;
  }

  /// <summary>
  /// Checks run in order: the optional balance revision, the document shape against values
  /// recomputed from op, the recorded command, the state name, any delivery proof, and then the
  /// payloads for that state. Nothing is repaired; each failure throws.
  /// </summary>
  internal static void Validate(JObject document, CommerceOperation op) {
    int balanceStockRevision = 0;
    if (document["balanceStockRevision"] != null &&
        (document["balanceStockRevision"].Type != JTokenType.Integer ||
         (balanceStockRevision = document.Value<int>("balanceStockRevision")) < 0 ||
         balanceStockRevision > 1))
      throw new InvalidDataException("Unsupported shop supply balance projection; exact original retained.");
    if (!Supported(op) || document["schema"]?.Type != JTokenType.Integer ||
        document.Value<int>("schema") != 1 || !(document["operation"] is JObject operationToken) ||
        document["level"]?.Type != JTokenType.Integer ||
        document.Value<int>("level") != Level(op, balanceStockRevision) ||
        document["count"]?.Type != JTokenType.Integer ||
        document.Value<int>("count") != op.quantity ||
        document["itemVersion"]?.Type != JTokenType.Integer ||
        document.Value<int>("itemVersion") != 110 ||
        document["mode"]?.Type != JTokenType.String ||
        document.Value<string>("mode") != (SeparateItems(op) ? "separate" : "copies") ||
        document["state"]?.Type != JTokenType.String ||
        !(document["payloads"] is JArray payloads) ||
        document["digest"]?.Type != JTokenType.String)
      throw new InvalidDataException("Unsupported shop supply payload evidence; original retained.");
    // Any persisted supply preparation contains the exact immutable command.
    var settings = JsonSerializer.Create(new JsonSerializerSettings {
      TypeNameHandling = TypeNameHandling.None,
      MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
      MaxDepth = 16
    });
    // A missing field, or one with the wrong JSON type, throws here instead of being converted by
    // ToObject.
    foreach (var key in new[] { "id", "character", "kind", "run", "product", "source",
      "state", "epoch" })
      if (!(operationToken[key] is JValue text) || text.Type != JTokenType.String)
        throw new InvalidDataException("Invalid shop operation identity evidence.");
    foreach (var key in new[] { "world", "revision", "floor", "amount", "bankPart",
      "carriedPart", "quantity", "beforeBalance" })
      if (!(operationToken[key] is JValue number) || number.Type != JTokenType.Integer)
        throw new InvalidDataException("Invalid shop operation amount evidence.");
    var recorded = operationToken.ToObject<CommerceOperation>(settings);
    // The stored command must be valid, still in state waiting, and pass Matches against op.
    if (recorded == null || !recorded.Valid || recorded.state != "waiting" || !recorded.Matches(op))
      throw new InvalidDataException("Shop supply operation differs from its immutable authorization.");
    string state = document.Value<string>("state");
    if (state != "started" && state != "frozen" && state != "mutating" && state != "done")
      throw new InvalidDataException("Unsupported shop supply state; original retained.");
    // A proof is allowed only once delivery has begun, in mutating or done. It is checked against
    // the document digest, which ties it to the frozen payloads.
    if (document["deliveryProof"] != null) {
      if (state != "mutating" && state != "done" ||
          !(document["deliveryProof"] is JObject proof))
        throw new InvalidDataException("Shop delivery proof has an unsupported phase; original retained.");
      Pov6ShopDeliveryProof.Validate(proof, op, document.Value<string>("digest"));
    }
    if (state == "started") {
      if (payloads.Count != 0 || document.Value<string>("digest") != "")
        throw new InvalidDataException("Ambiguous incomplete shop supply preparation.");
      return;
    }
    // Frozen and later states need exactly PayloadCount payloads, each a non-empty string of at
    // most 8192 characters, whose Digest equals the stored digest. Three scrolls need three
    // strings; any other product needs one.
    if (payloads.Count != PayloadCount(op) ||
        payloads.Any(payload => payload.Type != JTokenType.String ||
          string.IsNullOrEmpty(payload.Value<string>()) ||
          payload.Value<string>().Length > 8192) ||
      document.Value<string>("digest") !=
        Digest(payloads.Select(payload => payload.Value<string>())))
      throw new InvalidDataException("Shop supply frozen payload/count/digest differs; original retained without reroll.");
  }

  /// <summary>
  /// Payloads can be set only from started, so they are never regenerated once frozen. A wrong
  /// payload count makes the final Validate throw, and the input document stays unchanged.
  /// </summary>
  internal static JObject Freeze(JObject document, CommerceOperation op, string[] payloads) {
    Validate(document, op);
    if (document.Value<string>("state") != "started")
      throw new InvalidDataException("Shop supply preparation cannot be rerolled.");
    var frozen = (JObject)document.DeepClone();
    frozen["payloads"] = new JArray(payloads);
    frozen["digest"] = Digest(payloads);
    frozen["state"] = "frozen";
    Validate(frozen, op);
    return frozen;
  }

  /// <summary>
  /// Repeating or skipping a step throws.
  /// </summary>
  internal static JObject Advance(JObject document, CommerceOperation op, string state) {
    Validate(document, op);
    string current = document.Value<string>("state");
    if (!(current == "frozen" && state == "mutating") &&
        !(current == "mutating" && state == "done"))
      throw new InvalidDataException("Unsupported shop supply transition; no inventory replay.");
    var next = (JObject)document.DeepClone();
    next["state"] = state;
    Validate(next, op);
    return next;
  }

  internal static JObject BeginDelivery(JObject document, CommerceOperation op,
      JObject proof) {
    // The proof is added after the move to mutating, because Validate accepts a proof only in
    // mutating or done.
    var next = Advance(document, op, "mutating");
    next["deliveryProof"] = proof.DeepClone();
    Validate(next, op);
    return next;
  }

  internal static bool CanResume(JObject document, CommerceOperation op,
      bool nativePending, bool nativeDone) {
    Validate(document, op);
    return document.Value<string>("state") == "frozen" && !nativePending && !nativeDone;
  }

  /// <summary>
  /// Returns false only when native delivery is done and the document already records mutating or
  /// done; state frozen with nativeDone true still blocks.
  /// </summary>
  internal static bool Blocks(JObject document, CommerceOperation op, bool nativeDone) {
    Validate(document, op);
    return !nativeDone || document.Value<string>("state") != "mutating" && document.Value<string>("state") != "done";
  }

  /// <summary>
  /// Joins the payloads with '|', hashes the UTF-8 bytes with SHA-256, and returns 64 lowercase hex
  /// characters, the form the delivery proof accepts as a hash.
  /// </summary>
  internal static string Digest(IEnumerable<string> payloads) {
    using (var sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(
        Encoding.UTF8.GetBytes(string.Join("|", payloads)))).Replace("-", "").ToLowerInvariant();
  }
}
}
