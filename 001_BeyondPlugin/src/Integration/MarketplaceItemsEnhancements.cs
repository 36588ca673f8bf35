/*
 * Validates item enhancement records, converts them between JSON and MarketplaceItemsEnhancements,
 * and checks an item's enhancements against a rules object. The codec's Read parses a JObject,
 * rejecting bad values and empty records, and Write builds the JSON and then passes its own output
 * through Read. Allows re-parses the rules and builds the expected craft-affix templates. It then
 * round-trips the item's enhancements through Write and Read and matches each present field
 * against the category flags in the rules. Parse failures come from MarketplaceItemsCodec.Bad(),
 * and Allows turns the exception types it catches into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
  internal static class MarketplaceItemsEnhancementPolicy {
    internal const string Policy = "enhancements-v1";
    /// <summary>
    /// Sources and Stats are parallel arrays: Templates finds a source's index in Sources and
    /// requires the template's stat to equal Stats at that index, so "smith.armour" at index 2 must
    /// carry stat 111.
    /// </summary>
    static readonly string[] Sources = { "smith.damage", "tanner.stamina", "smith.armour", "tanner.weight" };
    static readonly int[] Stats = { 12, 562, 111, 725 };

    /// <summary>
    /// Only a JSON boolean passes; a missing token or any other type, including the string "true",
    /// throws.
    /// </summary>
    static bool Bool(JToken token) {
      if (token == null || token.Type != JTokenType.Boolean) throw MarketplaceItemsCodec.Bad();
      return (bool)token;
    }
    /// <summary>
    /// Only an explicit JSON null yields null; a missing key and every other value are handed to
    /// MarketplaceItemsCodec.Text with the given length limit.
    /// </summary>
    static string OptionalId(JToken token, int maximum) => token == null || token.Type != JTokenType.Null ? MarketplaceItemsCodec.Text(token, maximum, true) : null;
    /// <summary>
    /// Answers false for a null item, state or rules, for a rules kind other than Policy, and for
    /// any enhancement the rule flags do not permit. approvedLookVariants maps a look prefab to its
    /// variant count and is consulted only for visible looks.
    /// </summary>
    internal static bool Allows(MarketplaceItemsItem item, JObject rules, IReadOnlyDictionary<string, int> approvedLookVariants = null) {
      try {
        var state = item?.State;
        if (state == null || rules == null) return false;
        // Rules are serialized and re-parsed through MarketplaceItemsCodec.Object, so the checks
        // below run on a separate copy that has passed that parser.
        rules = MarketplaceItemsCodec.Object(rules.ToString(Formatting.None));
        // Field names are checked against this list by MarketplaceItemsCodec.Fields before any
        // value is read.
        MarketplaceItemsCodec.Fields(rules, "kind", "gear", "weapon", "armour", "food", "brewKind", "quiver", "trinket", "ring", "fish", "bornRelevant", "bornCorrupted", "stackable", "weaponKind", "craftTemplates", "requiresQuiverRoll");
        if (MarketplaceItemsCodec.Text(rules["kind"], 32, true) != Policy) return false;
        // Every flag must be a JSON boolean; a missing or mistyped flag throws and ends the check.
        bool gear = Bool(rules["gear"]), weapon = Bool(rules["weapon"]), armour = Bool(rules["armour"]),
          food = Bool(rules["food"]), quiver = Bool(rules["quiver"]), quiverRoll = Bool(rules["requiresQuiverRoll"]),
          trinket = Bool(rules["trinket"]), ring = Bool(rules["ring"]),
          fish = Bool(rules["fish"]), bornCorrupted = Bool(rules["bornCorrupted"]), stackable = Bool(rules["stackable"]);
        // bornRelevant is read only so that a non-boolean value is rejected; its value affects
        // nothing below.
        Bool(rules["bornRelevant"]);
        string brew = OptionalId(rules["brewKind"], 16), weaponKind = OptionalId(rules["weaponKind"], 32);
        // The brew kind must be null, Potion, Mead or Oil, and a weapon kind must appear in
        // WeaponKinds under ordinal comparison.
        if (brew is not (null or "Potion" or "Mead" or "Oil") || weaponKind is not null && !MarketplaceItemsEnhancementCodec.WeaponKinds.Contains(weaponKind, StringComparer.Ordinal)) return false;
        // Templates are built even when the item has no craft affixes, so a malformed
        // craftTemplates rejects every item.
        var templates = Templates(rules["craftTemplates"]);
        var enhancements = state.Enhancements;
        // This runs before the null check on enhancements, so when requiresQuiverRoll is set, an
        // item without enhancements or without a roll fails even on a quiver.
        if (quiverRoll && (!quiver || enhancements?.QuiverRollBits == null)) return false;
        // Once the rules have passed, an item with no enhancements is allowed.
        if (enhancements == null) return true;
        // Write throws on values it cannot emit and Read applies all codec checks, so the tests
        // below see a validated copy rather than the item's own object.
        var value = MarketplaceItemsEnhancementCodec.Read(MarketplaceItemsEnhancementCodec.Write(enhancements));
        if (value.CraftAffixes != null) {
          // More than four rows is rejected; since Read already forbids duplicate sources, each
          // source can appear at most once.
          if (value.CraftAffixes.Length > Sources.Length) return false;
          foreach (var row in value.CraftAffixes) {
            // Each row must match its template exactly and carry no gates; ValueBits is the only
            // row value left free.
            if (!templates.TryGetValue(row.Source, out var expected) || row.Gates.Length != 0 || row.Stat != expected.Stat ||
              row.Form != expected.Form || row.SourceStat != expected.SourceStat || row.PerBits != expected.PerBits ||
              row.From != expected.From || !row.Subjects.SequenceEqual(expected.Subjects)) return false;
            // Damage and stamina rows need the weapon flag, and armour and weight rows need the
            // armour flag, so a "tanner.weight" row under rules with armour false fails.
            if ((row.Source is "smith.damage" or "tanner.stamina") ? !weapon : !armour) return false;
          }
          // Any craft affix also requires gear.
          if (!gear) return false;
        }
        // Quiver affixes may only be an empty array, and only on a quiver; durability fields need
        // gear and food fields need food.
        if (value.QuiverAffixes is not null && (!quiver || value.QuiverAffixes.Length != 0) ||
          value.QuiverRollBits != null && !quiver ||
          (value.DurabilityBonusBits != null || value.DurabilityShareCheckpointBits != null) && !gear ||
          (value.FoodPowerBits != null || value.FoodDurationBits != null || value.FoodFreshBits != null) && !food) return false;
        // Brew power and keep allow Mead or Oil, potion power only Potion, aged only Mead, and oil
        // fields only Oil. Stored brew and weapon kinds must equal the rule values. A bonus on a
        // stackable item is rejected unless the item is unidentified or the rules set
        // bornCorrupted.
        if ((value.BrewPowerBits != null || value.BrewKeepBits != null) && brew is not ("Mead" or "Oil") ||
          value.PotionPowerBits != null && brew != "Potion" || value.Aged == true && brew != "Mead" ||
          (value.OilPowerBits != null || value.OilKeepBits != null) && brew != "Oil" ||
          value.BrewKind != null && value.BrewKind != brew || value.TrinketId != null && !trinket ||
          value.Ring && !ring || value.WeaponKind != null && value.WeaponKind != weaponKind ||
          (value.FoodCapacity.HasValue || value.ArrowCapacity.HasValue) && !gear ||
          (value.FishCaught && !fish || value.Bonus && stackable && !state.Unidentified && !bornCorrupted)) return false;
        // Any look requires gear; a hidden look skips the variant check.
        if (value.Look != null) {
          if (!gear) return false;
          if (!value.Look.Hidden) {
            var id = value.Look.Prefab;
            // The Keys.Any test forces an ordinal key match whatever comparer the dictionary uses.
            // Counts must lie in 0 to 1024, and the variant must be below Math.Max(1, count):
            // count 3 allows variants 0 to 2, and count 0 still allows variant 0.
            if (approvedLookVariants == null || !approvedLookVariants.Keys.Any(key => string.Equals(key, id, StringComparison.Ordinal)) ||
              !approvedLookVariants.TryGetValue(id, out var count) || count < 0 || count > 1024 ||
              value.Look.Variant >= Math.Max(1, count)) return false;
          }
        }
        return true;
      } catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or InvalidOperationException or ArgumentException or FormatException or OverflowException) { return false; }
    }

    /// <summary>
    /// Requires exactly four objects, one per entry in Sources, in any order, each with fixed
    /// values. "tanner.stamina" (index 1) needs stat 562 and subjects [138, 11]; each other source
    /// needs subjects [138]. form, sourceStat, perBits and from must all be 0.
    /// </summary>
    static Dictionary<string, MarketplaceItemsCraftAffix> Templates(JToken token) {
      if (token is not JArray array || array.Count != Sources.Length) throw MarketplaceItemsCodec.Bad();
      var valid = new Dictionary<string, MarketplaceItemsCraftAffix>(StringComparer.Ordinal);
      foreach (JToken x in array) {
        if (x is not JObject value) throw MarketplaceItemsCodec.Bad();
        MarketplaceItemsCodec.Fields(value, "source", "stat", "form", "sourceStat", "perBits", "from", "subjects");
        string source = MarketplaceItemsCodec.Text(value["source"], 128, true);
        var order = Array.IndexOf(Sources, source);
        // A repeated source is rejected, and subjects is limited to two entries before any of them
        // is parsed.
        if (order < 0 || valid.ContainsKey(source) || value["subjects"] is not JArray subjects || subjects.Count > 2) throw MarketplaceItemsCodec.Bad();
        var row = new MarketplaceItemsCraftAffix {
          Source = source,
          Stat = MarketplaceItemsCodec.Int(value["stat"], 0, int.MaxValue),
          Form = MarketplaceItemsCodec.Int(value["form"], 0, int.MaxValue),
          SourceStat = MarketplaceItemsCodec.Int(value["sourceStat"], 0, int.MaxValue),
          PerBits = MarketplaceItemsCodec.UInt(value["perBits"]),
          From = MarketplaceItemsCodec.Int(value["from"], 0, int.MaxValue),
          Subjects = subjects.Select(s => MarketplaceItemsCodec.Int(s, 0, int.MaxValue)).ToArray()
        };
        var expectedSubjects = order == 1 ? new[] { 138, 11 } : new[] { 138 };
        if (row.Stat != Stats[order] || row.Form != 0 || row.SourceStat != 0 || row.PerBits != 0 ||
          row.From != 0 || !row.Subjects.SequenceEqual(expectedSubjects)) throw MarketplaceItemsCodec.Bad();
        valid.Add(source, row);
      }
      return valid;
    }
  }
  /// <summary>
  /// A null or false field means absent. After Read, at least one field (provenance and aged
  /// included) is set. The Bits fields are uint values that Read checks with
  /// MarketplaceItemsCodec.Finite.
  /// </summary>
  internal sealed class MarketplaceItemsEnhancements {
    internal MarketplaceItemsCraftAffix[] CraftAffixes;
    internal MarketplaceItemsCraftAffix[] QuiverAffixes;
    internal uint? QuiverRollBits, DurabilityBonusBits, FoodPowerBits, FoodDurationBits, FoodFreshBits;
    internal uint? BrewPowerBits, BrewKeepBits, PotionPowerBits, OilPowerBits, OilKeepBits, DurabilityShareCheckpointBits;
    internal string BrewKind, TrinketId, WeaponKind;
    internal bool Ring, Bonus, FishCaught;
    /// <summary>
    /// After Read this is only null or true; Write throws when it is false.
    /// </summary>
    internal bool? Aged;
    internal int? FoodCapacity, ArrowCapacity;
    internal MarketplaceItemsLook Look;
    internal MarketplaceItemsProvenance Provenance;
  }
  /// <summary>
  /// ValueBits is free in Allows; Read only requires it to pass MarketplaceItemsCodec.Finite.
  /// </summary>
  internal sealed class MarketplaceItemsCraftAffix {
    internal string Source = "";
    internal int Stat;
    internal int Form;
    internal int SourceStat;
    internal uint ValueBits;
    internal uint PerBits;
    internal int From;
    internal int[] Subjects = Array.Empty<int>();
    internal MarketplaceItemsCraftGate[] Gates = Array.Empty<MarketplaceItemsCraftGate>();
  }
  internal sealed class MarketplaceItemsCraftGate {
    internal int When;
    internal uint ThresholdBits;
    internal int After;
    internal int Over;
  }
  /// <summary>
  /// When Hidden is true, Read requires a null Prefab and Variant 0; otherwise Prefab must pass
  /// MarketplaceItemsCodec.Id.
  /// </summary>
  internal sealed class MarketplaceItemsLook {
    internal bool Hidden;
    internal string Prefab;
    internal int Variant;
  }
  internal static class MarketplaceItemsEnhancementCodec {
    /// <summary>
    /// Write always emits every key listed here; provenance and aged are appended to the field list
    /// only when the JSON has them.
    /// </summary>
    static readonly string[] Names = { "craftAffixes", "quiverAffixes", "quiverRollBits", "durabilityBonusBits", "foodPowerBits", "foodDurationBits", "foodFreshBits", "brewPowerBits", "brewKeepBits", "potionPowerBits", "oilPowerBits", "oilKeepBits", "brewKind", "durabilityShareCheckpointBits", "trinketId", "weaponKind", "ring", "foodCapacity", "arrowCapacity", "look", "bonus", "fishCaught" };
    internal static readonly string[] WeaponKinds = { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Axes", "Unarmed", "Bows", "Crossbows", "ElementalMagic", "BloodMagic", "Pickaxes", "BareHands", "Bombs", "Scepters", "Traps", "Torch" };
    static JObject Obj(JToken token) => token as JObject ?? throw MarketplaceItemsCodec.Bad();
    static JArray Arr(JToken token, int maximum) { var array = token as JArray ?? throw MarketplaceItemsCodec.Bad(); if (array.Count > maximum) throw MarketplaceItemsCodec.Bad(); return array; }
    static bool Bool(JToken token) { if (token == null || token.Type != JTokenType.Boolean) throw MarketplaceItemsCodec.Bad(); return (bool)token; }
    static bool Null(JToken token) => token != null && token.Type == JTokenType.Null;
    static string Text(JToken token, int maximum) => Null(token) ? null : MarketplaceItemsCodec.Text(token, maximum, false);
    /// <summary>
    /// JSON null yields null. Any other value must parse as a uint, must not be 0x80000000, and
    /// must pass MarketplaceItemsCodec.Finite with true.
    /// </summary>
    static uint? Bits(JToken token) { if (Null(token)) return null; var value=MarketplaceItemsCodec.UInt(token); if (value==0x80000000u || !MarketplaceItemsCodec.Finite(value,true)) throw MarketplaceItemsCodec.Bad(); return value; }
    /// <summary>
    /// Capacities are null or an integer from 1 to 3.
    /// </summary>
    static int? Capacity(JToken token) => Null(token) ? null : MarketplaceItemsCodec.Int(token, 1, 3);

    /// <summary>
    /// Read rejects a record for which this is false, so Write also throws for an all-empty value.
    /// </summary>
    internal static bool HasAny(MarketplaceItemsEnhancements value) => value.CraftAffixes != null || value.QuiverAffixes != null || value.QuiverRollBits != null || value.DurabilityBonusBits != null ||
      value.FoodPowerBits != null || value.FoodDurationBits != null || value.FoodFreshBits != null || value.BrewPowerBits != null || value.BrewKeepBits != null ||
      value.PotionPowerBits != null || value.OilPowerBits != null || value.OilKeepBits != null || value.BrewKind != null || value.DurabilityShareCheckpointBits != null || value.TrinketId != null ||
      value.WeaponKind != null || value.Ring || value.FoodCapacity != null || value.ArrowCapacity != null || value.Look != null || value.Bonus || value.FishCaught || value.Provenance != null || value.Aged != null;

    internal static MarketplaceItemsEnhancements Read(JObject json) {
      if (json == null) throw MarketplaceItemsCodec.Bad();
      // Re-parsing from compact text means Read works on a copy, leaving the caller's JObject,
      // including the one passed in by Write, untouched.
      json = MarketplaceItemsCodec.Object(json.ToString(Formatting.None));
      MarketplaceItemsCodec.Fields(json, Names.Concat(json.Property("provenance", StringComparison.Ordinal) is null ? Array.Empty<string>() : new[] { "provenance" })
        .Concat(json.Property("aged", StringComparison.Ordinal) is null ? Array.Empty<string>() : new[] { "aged" }).ToArray());
      var value = new MarketplaceItemsEnhancements {
        CraftAffixes = Rows(json["craftAffixes"]), QuiverAffixes = Rows(json["quiverAffixes"]), QuiverRollBits = Bits(json["quiverRollBits"]),
        DurabilityBonusBits = Bits(json["durabilityBonusBits"]), FoodPowerBits = Bits(json["foodPowerBits"]), FoodDurationBits = Bits(json["foodDurationBits"]),
        FoodFreshBits = Bits(json["foodFreshBits"]), BrewPowerBits = Bits(json["brewPowerBits"]), BrewKeepBits = Bits(json["brewKeepBits"]),
        PotionPowerBits = Bits(json["potionPowerBits"]), OilPowerBits = Bits(json["oilPowerBits"]), OilKeepBits = Bits(json["oilKeepBits"]),
        BrewKind = Text(json["brewKind"], 16), DurabilityShareCheckpointBits = Bits(json["durabilityShareCheckpointBits"]), TrinketId = Text(json["trinketId"], 32),
        WeaponKind = Text(json["weaponKind"], 32), Ring = Bool(json["ring"]), FoodCapacity = Capacity(json["foodCapacity"]),
        ArrowCapacity = Capacity(json["arrowCapacity"]), Bonus = Bool(json["bonus"]), FishCaught = Bool(json["fishCaught"])
      };
      if (json.Property("aged", StringComparison.Ordinal) is not null) {
        // A present aged must be true; false is rejected, so absence is the only encoding of not
        // aged.
        if (!Bool(json["aged"])) throw MarketplaceItemsCodec.Bad();
        value.Aged = true;
      }
      if (json.Property("provenance", StringComparison.Ordinal) is not null) {
        if (json["provenance"] is not JObject provenance) throw MarketplaceItemsCodec.Bad();
        value.Provenance=MarketplaceItemsProvenanceCodec.Read(provenance);
      }
      // A non-null look must be an object with hidden, prefab and variant, and the variant must
      // lie in 0 to 1024.
      if (!Null(json["look"])) {
        var look = Obj(json["look"]);
        MarketplaceItemsCodec.Fields(look, "hidden", "prefab", "variant");
        value.Look = new MarketplaceItemsLook { Hidden = Bool(look["hidden"]), Prefab = Text(look["prefab"], 128), Variant = MarketplaceItemsCodec.Int(look["variant"], 0, 1024) };
        if (value.Look.Hidden ? value.Look.Prefab != null || value.Look.Variant != 0 : !MarketplaceItemsCodec.Id(value.Look.Prefab, 128)) throw MarketplaceItemsCodec.Bad();
      }
      // The record must be non-empty, and the quiver roll read as a float via
      // MarketplaceItemsCodec.Float must not exceed 0.99999. A trinket id must be 32 lowercase hex
      // digits (format "N") and not Guid.Empty; the character test rejects uppercase digits that
      // TryParseExact would accept.
      if (!HasAny(value) || value.QuiverRollBits != null && MarketplaceItemsCodec.Float(value.QuiverRollBits.Value) > 0.99999f || value.BrewKind != null && value.BrewKind is not ("Potion" or "Mead" or "Oil") ||
        value.WeaponKind != null && !WeaponKinds.Contains(value.WeaponKind, StringComparer.Ordinal) || value.TrinketId != null && (!Guid.TryParseExact(value.TrinketId, "N", out var trinketGuid) || trinketGuid == Guid.Empty || value.TrinketId.Any(c => c is < '0' or > '9' and < 'a' or > 'f'))) throw MarketplaceItemsCodec.Bad();
      return value;
    }
    /// <summary>
    /// JSON null yields null; otherwise at most 64 rows, each with at most 64 subjects and 64
    /// gates, unique sources, and an estimated encoded size of at most 24576 bytes.
    /// </summary>
    static MarketplaceItemsCraftAffix[] Rows(JToken token) {
      if (Null(token)) return null;
      var rows = Arr(token, 64).Select(t => {
        var row = Obj(t);
        MarketplaceItemsCodec.Fields(row, "source", "stat", "valueBits", "form", "sourceStat", "perBits", "from", "subjects", "gates");
        var result = new MarketplaceItemsCraftAffix {
          Source = MarketplaceItemsCodec.Text(row["source"], 128, false), Stat = MarketplaceItemsCodec.Int(row["stat"], 0, int.MaxValue), ValueBits = MarketplaceItemsCodec.UInt(row["valueBits"]),
          Form = MarketplaceItemsCodec.Int(row["form"], 0, int.MaxValue), SourceStat = MarketplaceItemsCodec.Int(row["sourceStat"], 0, int.MaxValue), PerBits = MarketplaceItemsCodec.UInt(row["perBits"]),
          From = MarketplaceItemsCodec.Int(row["from"], 0, int.MaxValue), Subjects = Arr(row["subjects"], 64).Select(s => MarketplaceItemsCodec.Int(s, 0, int.MaxValue)).ToArray(),
          Gates = Arr(row["gates"], 64).Select(g => { var gate=Obj(g); MarketplaceItemsCodec.Fields(gate,"when","thresholdBits","after","over"); var result=new MarketplaceItemsCraftGate{When=MarketplaceItemsCodec.Int(gate["when"],0,int.MaxValue),ThresholdBits=MarketplaceItemsCodec.UInt(gate["thresholdBits"]),After=MarketplaceItemsCodec.Int(gate["after"],0,int.MaxValue),Over=MarketplaceItemsCodec.Int(gate["over"],0,int.MaxValue)}; if (!MarketplaceItemsCodec.Finite(result.ThresholdBits, false)) throw MarketplaceItemsCodec.Bad(); return result;}).ToArray()
        };
        // Gate thresholds, ValueBits and PerBits must all pass MarketplaceItemsCodec.Finite with
        // false.
        if (!MarketplaceItemsCodec.Finite(result.ValueBits, false) || !MarketplaceItemsCodec.Finite(result.PerBits, false)) throw MarketplaceItemsCodec.Bad();
        return result;
      }).ToArray();
      if (rows.Select(r => r.Source).Distinct(StringComparer.Ordinal).Count() != rows.Length) throw MarketplaceItemsCodec.Bad();
      // The estimate starts at 8 and adds the source length prefix, its bytes, 32, 4 per subject
      // and 16 per gate. A 12-byte source with one subject and no gates adds 1 + 12 + 32 + 4 = 49,
      // giving 57.
      int bytes = 8;
      foreach (var r in rows) { var length = MarketplaceItemsCodec.Utf8.GetByteCount(r.Source); bytes += (length < 128 ? 1 : 2) + length + 32 + r.Subjects.Length * 4 + r.Gates.Length * 16; if (bytes > 24576) throw MarketplaceItemsCodec.Bad(); }
      return rows;
    }
    /// <summary>
    /// Numbers are widened to long for JValue, so every uint keeps its full range.
    /// </summary>
    static JToken Nullable(uint? value) => value == null ? JValue.CreateNull() : new JValue((long)value.Value);
    static JToken Nullable(int? value) => value == null ? JValue.CreateNull() : new JValue((long)value.Value);
    static JToken Nullable(string value) => value == null ? JValue.CreateNull() : new JValue(value);
    /// <summary>
    /// Mirrors the limits in Rows: more than 64 rows, a null row or gate, a source failing
    /// MarketplaceItemsCodec.Plain, and null or oversized subject or gate arrays all throw.
    /// </summary>
    static JToken WriteRows(MarketplaceItemsCraftAffix[] rows) => rows == null ? JValue.CreateNull() : rows.Length > 64 ? throw MarketplaceItemsCodec.Bad() :
      new JArray(rows.Select(row => row is null || !MarketplaceItemsCodec.Plain(row.Source, 128) || row.Subjects == null || row.Subjects.Length > 64 || row.Gates == null || row.Gates.Length > 64 ? throw MarketplaceItemsCodec.Bad() : new JObject {
        ["source"] = row.Source, ["stat"] = row.Stat, ["valueBits"] = row.ValueBits, ["form"] = row.Form, ["sourceStat"] = row.SourceStat, ["perBits"] = row.PerBits, ["from"] = row.From,
        ["subjects"] = new JArray(row.Subjects), ["gates"] = new JArray(row.Gates.Select(g => g is null ? throw MarketplaceItemsCodec.Bad() : (JToken)new JObject { ["when"] = g.When, ["thresholdBits"] = g.ThresholdBits, ["after"] = g.After, ["over"] = g.Over }))
      }));
    /// <summary>
    /// Emits every key, with JSON null for absent values, and adds provenance and aged only when
    /// set. The result must then pass Read, which throws for anything it rejects, and the built
    /// object is returned unchanged.
    /// </summary>
    internal static JObject Write(MarketplaceItemsEnhancements value) {
      if (value == null) throw MarketplaceItemsCodec.Bad();
      var result = new JObject {
        ["craftAffixes"]=WriteRows(value.CraftAffixes), ["quiverAffixes"]=WriteRows(value.QuiverAffixes),["quiverRollBits"]=Nullable(value.QuiverRollBits), ["durabilityBonusBits"]=Nullable(value.DurabilityBonusBits), ["foodPowerBits"]=Nullable(value.FoodPowerBits),
        ["foodDurationBits"]=Nullable(value.FoodDurationBits), ["foodFreshBits"]=Nullable(value.FoodFreshBits), ["brewPowerBits"]=Nullable(value.BrewPowerBits), ["brewKeepBits"]=Nullable(value.BrewKeepBits),
        ["potionPowerBits"]=Nullable(value.PotionPowerBits), ["oilPowerBits"]=Nullable(value.OilPowerBits), ["oilKeepBits"]=Nullable(value.OilKeepBits), ["brewKind"]=Nullable(value.BrewKind),
        ["durabilityShareCheckpointBits"]=Nullable(value.DurabilityShareCheckpointBits), ["trinketId"]=Nullable(value.TrinketId), ["weaponKind"]=Nullable(value.WeaponKind), ["ring"]=value.Ring,
        ["foodCapacity"]=Nullable(value.FoodCapacity), ["arrowCapacity"]=Nullable(value.ArrowCapacity),
        ["look"]=value.Look==null?JValue.CreateNull():new JObject{["hidden"]=value.Look.Hidden,["prefab"]=Nullable(value.Look.Prefab),["variant"]=value.Look.Variant},
        ["bonus"]=value.Bonus,["fishCaught"]=value.FishCaught
      };
      if (value.Provenance!=null) result.Add("provenance",MarketplaceItemsProvenanceCodec.Write(value.Provenance));
      // Without this check a false Aged would be silently dropped, because Read accepts a record
      // with no aged key.
      if (value.Aged==false) throw MarketplaceItemsCodec.Bad();
      if (value.Aged==true) result.Add("aged",true);
      Read(result);
      return result;
    }
  }
}
