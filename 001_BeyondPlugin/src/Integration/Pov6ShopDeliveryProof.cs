/*
 * Records and rechecks the inventory change that one shop delivery makes. Signature hashes an
 * item's identity into a 64-character hex key. A proof maps such keys to the counts held before
 * delivery and to the delivered delta, and binds them to an operation digest, the frozen payload
 * digest, the account epoch and the coins carried before. Create seals the proof with a digest
 * over every other field and validates it. MatchesAfter, MatchesDelta and AccountPhase later
 * compare the proof with the live inventory and account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
/// <summary>Durable proof of the inventory change made by one shop delivery.</summary>
internal static class Pov6ShopDeliveryProof {
  internal const int MaximumGroups = 512;
  const long MaximumCount = int.MaxValue;

  /// <summary>
  /// Metadata is sorted ordinally, so the same pairs give the same JSON and digest in any input
  /// order. For stackable items, a valid origin entry is dropped, and with stripTransient so are
  /// pt.born and pt.bonus, so that otherwise equal stacks share one key.
  /// </summary>
  internal static string Signature(string prefab, int quality, int variant,
      int worldLevel, bool cheated, bool stackable, bool stripTransient,
      IEnumerable<KeyValuePair<string, string>> metadata) {
    if (string.IsNullOrEmpty(prefab) || prefab.Length > 128)
      throw new InvalidDataException("Invalid native supply prefab identity.");
    JObject groups = new JObject();
    if (metadata != null)
      foreach (var pair in metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
        // A unique identity is proven with its own exact origin; a stack is not.
        if (stackable && pair.Key == "mellarel.beyond.origin.v1" &&
            ItemOrigin.Valid(pair.Value, prefab)) continue;
        if (stackable && stripTransient && (pair.Key == "pt.born" ||
            pair.Key == "pt.bonus")) continue;
        groups[pair.Key] = pair.Value;
      }
    var payload = new JObject {
      ["prefab"] = prefab, ["quality"] = quality, ["variant"] = variant,
      ["worldLevel"] = worldLevel, ["cheated"] = cheated, ["metadata"] = groups
    };
    return Pov6ShopPayloadPolicy.Digest(new[] { payload.ToString(Formatting.None) });
  }

  /// <summary>
  /// The digest is appended last, computed over every other field in insertion order. The record is
  /// validated before it is returned, so bad input throws here rather than in a later check.
  /// </summary>
  internal static JObject Create(CommerceOperation op, string payloadDigest,
      string accountEpoch, IReadOnlyDictionary<string, long> before,
      IReadOnlyDictionary<string, long> delta, int coinsBefore) {
    var proof = new JObject {
      ["schema"] = 1, ["operationDigest"] = OperationDigest(op),
      ["payloadDigest"] = payloadDigest, ["accountEpoch"] = accountEpoch,
      ["coinsBefore"] = coinsBefore, ["before"] = Groups(before),
      ["delta"] = Groups(delta)
    };
    proof["digest"] = Digest(proof);
    Validate(proof, op, payloadDigest);
    return proof;
  }

  /// <summary>
  /// Throws InvalidDataException unless every field has the expected JSON type and matches. The
  /// account epoch must be an N-format GUID that equals op.epoch when that is non-empty, and
  /// coinsBefore must lie between op.carriedPart and int.MaxValue.
  /// </summary>
  internal static void Validate(JObject proof, CommerceOperation op,
      string payloadDigest) {
    if (!Pov6ShopPayloadPolicy.Supported(op) || proof["schema"]?.Type != JTokenType.Integer ||
        proof.Value<int>("schema") != 1 || proof["operationDigest"]?.Type != JTokenType.String ||
        proof.Value<string>("operationDigest") != OperationDigest(op) || !Hash(payloadDigest) ||
        proof["payloadDigest"]?.Type != JTokenType.String ||
        proof.Value<string>("payloadDigest") != payloadDigest ||
        proof["accountEpoch"]?.Type != JTokenType.String ||
        !Guid.TryParseExact(proof.Value<string>("accountEpoch"), "N", out _) ||
        op.epoch.Length != 0 && op.epoch != proof.Value<string>("accountEpoch") ||
        proof["coinsBefore"]?.Type != JTokenType.Integer ||
        proof.Value<long>("coinsBefore") < op.carriedPart ||
        proof.Value<long>("coinsBefore") > MaximumCount ||
        proof["digest"]?.Type != JTokenType.String ||
        !Hash(proof.Value<string>("digest")) ||
        proof.Value<string>("digest") != Digest(proof))
      throw new InvalidDataException("Shop delivery proof differs from its exact operation/payload; originals retained.");
    var before = ReadGroups(proof["before"]);
    var delta = ReadGroups(proof["delta"]);
    // With quantity 3, a delta of {A:2, B:1} passes, while {A:3, B:1} or an empty delta throws.
    if (delta.Count == 0 || delta.Values.Sum() != op.quantity)
      throw new InvalidDataException("Shop delivery proof quantity differs; originals retained.");
    // The combined map is discarded; the call only makes a total above int.MaxValue, or more than
    // 512 groups, throw.
    Add(before, delta);
  }

  internal static string Marker(JObject proof) {
    return "1|" + proof.Value<string>("operationDigest") + "|" + proof.Value<string>("digest");
  }

  /// <summary>
  /// Before plus delta must equal the actual inventory with no extra or missing group, and the
  /// carried coins must have dropped by op.carriedPart: coinsBefore 50 with carriedPart 20 requires
  /// 30. A malformed proof throws instead of returning false.
  /// </summary>
  internal static bool MatchesAfter(JObject proof, CommerceOperation op,
      IReadOnlyDictionary<string, long> actual, int carriedCoins) {
    return Equal(Add(ReadGroups(proof["before"]), ReadGroups(proof["delta"])), actual) &&
      carriedCoins == proof.Value<long>("coinsBefore") - op.carriedPart;
  }

  internal static bool MatchesDelta(JObject proof, IReadOnlyDictionary<string, long> delta) {
    return Equal(ReadGroups(proof["delta"]), delta);
  }

  /// <summary>
  /// Returns 0 for an invalid or foreign-epoch account, when neither checkpoint flag is set, or
  /// when balance and revision fit neither side of the charge. Returns 1 while both still equal the
  /// operation's before values, and 2 once the balance is AfterBalance and the revision has moved
  /// by exactly one. For op revision 7 with matching balances: revision 7 gives 1, 8 gives 2 and 9
  /// gives 0.
  /// </summary>
  internal static int AccountPhase(JObject proof, CommerceOperation op,
      CharacterAccount account, bool checkpointed, bool sameFailedCheckpoint) {
    if (!account.Valid || account.epoch != proof.Value<string>("accountEpoch") ||
        op.epoch.Length != 0 && op.epoch != account.epoch ||
        (!checkpointed && !sameFailedCheckpoint)) return 0;
    if (account.balance == op.beforeBalance && account.revision == op.revision) return 1;
    if (account.balance != op.AfterBalance || account.revision != op.revision + 1)
      return 0;
    return 2;
  }

  internal static bool Equal(IReadOnlyDictionary<string, long> first,
      IReadOnlyDictionary<string, long> second) {
    return first.Count == second.Count && first.All(pair =>
      second.TryGetValue(pair.Key, out long value) && value == pair.Value);
  }

  /// <summary>
  /// Ordinal key order makes the proof JSON, and so its digest, independent of dictionary order;
  /// ReadGroups is called here only for its checks.
  /// </summary>
  static JObject Groups(IReadOnlyDictionary<string, long> values) {
    var groups = new JObject();
    foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
      groups[pair.Key] = pair.Value;
    ReadGroups(groups);
    return groups;
  }

  /// <summary>
  /// Keys must be 64-character lowercase hex and counts must be integers from 1 to int.MaxValue;
  /// any other entry throws rather than being skipped.
  /// </summary>
  static Dictionary<string, long> ReadGroups(JToken token) {
    if (!(token is JObject groups) || groups.Count > MaximumGroups)
      throw new InvalidDataException("Shop delivery signature groups exceed their bound.");
    var result = new Dictionary<string, long>(StringComparer.Ordinal);
    foreach (var pair in groups) {
      if (!Hash(pair.Key) || pair.Value?.Type != JTokenType.Integer ||
          pair.Value.Value<long>() <= 0 || pair.Value.Value<long>() > MaximumCount)
        throw new InvalidDataException("Invalid shop delivery signature quantity; originals retained.");
      result.Add(pair.Key, pair.Value.Value<long>());
    }
    return result;
  }

  /// <summary>
  /// Mutates and returns before. A missing key starts at zero, and checked turns a long overflow
  /// into an exception.
  /// </summary>
  static Dictionary<string, long> Add(Dictionary<string, long> before,
      Dictionary<string, long> delta) {
    foreach (var pair in delta) {
      before.TryGetValue(pair.Key, out long value);
      long total = checked(value + pair.Value);
      if (total > MaximumCount)
        throw new InvalidDataException("Shop supply total exceeds its supported bound.");
      before[pair.Key] = total;
    }
    if (before.Count > MaximumGroups)
      throw new InvalidDataException("Shop supply signature groups exceed their supported bound.");
    return before;
  }

  static bool Hash(string value) {
    return value != null && value.Length == 64 && value.All(c =>
      c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
  }

  static string Digest(JObject proof) {
    var clone = (JObject)proof.DeepClone();
    clone.Remove("digest");
    return Pov6ShopPayloadPolicy.Digest(new[] { clone.ToString(Formatting.None) });
  }

  /// <summary>
  /// The state field is not hashed, so operations that differ only in state share a digest.
  /// </summary>
  static string OperationDigest(CommerceOperation op) {
    return Pov6ShopPayloadPolicy.Digest(new[] { (new JObject {
      ["id"] = op.id, ["character"] = op.character, ["kind"] = op.kind,
      ["run"] = op.run, ["product"] = op.product, ["source"] = op.source,
      ["epoch"] = op.epoch, ["world"] = op.world, ["revision"] = op.revision,
      ["floor"] = op.floor, ["amount"] = op.amount, ["bankPart"] = op.bankPart,
      ["carriedPart"] = op.carriedPart, ["quantity"] = op.quantity,
      ["beforeBalance"] = op.beforeBalance
    }).ToString(Formatting.None) });
  }
}
}
