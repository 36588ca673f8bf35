/*
 * Builds bounded, deterministic JSON projections of game item data for the Marketplace payload:
 * gear state rules, sigil definitions, unique gear definitions, and a reviewed snapshot of the
 * SwordIron armour-break implicit. Most builders reject out-of-range input by throwing the
 * exception from MarketplaceItemsCodec.Bad(), and they sort keys and ids ordinally so the same
 * data always produces the same JSON. ImplicitDescriptions re-verifies an item through a
 * write/read round trip before turning its implicits into preview strings. The Known* helpers
 * share one KnownProjectionContext per projection, which carries a running byte estimate and the
 * Complete, Stopped and UnverifiedContext state. Oversized or unsupported values become
 * "unsupported" marker objects and clear Complete instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree.Loot;
using static Valheiman.Api.Items;

namespace Beyond.Plugin.Integration
{
    /// <summary>Converts supported inventory items to and from the reviewed Marketplace payload.</summary>
    internal static partial class MarketplaceItems
    {
        private static JObject TypedGearStateRules(ItemDrop.ItemData donor)
        {
            // The count is capped before any sorting or copying, so an oversized influence
            // registry is rejected up front.
            if (PassiveTree.Influences.All.Count > 32) throw MarketplaceItemsCodec.Bad();
            var influences = PassiveTree.Influences.All.Select(d => d.Id).OrderBy(v => v, StringComparer.Ordinal).ToArray();
            // Duplicates are found by comparing the distinct count with the length: ids ["a","a"]
            // give 1 against 2, and the call throws.
            if (influences.Any(id => !MarketplaceItemsCodec.Id(id, 128)) || influences.Distinct(StringComparer.Ordinal).Count() != influences.Length) throw MarketplaceItemsCodec.Bad();
            return new JObject { ["kind"] = "gear-state-v1", ["canSockets"] = ItemSockets.CanHave(donor), ["influences"] = new JArray(influences), ["corruption"] = new JObject { ["qualityBits"] = F(PassiveTree.Tunables.Of("corrupt.imp-quality")), ["affixesBits"] = F(PassiveTree.Tunables.Of("corrupt.imp-affixes")), ["sigilsBits"] = F(PassiveTree.Tunables.Of("corrupt.imp-sigils")) } };
        }
        /// <summary>
        /// Null tags are treated as an empty array. Only BossSigils lines whose Sigil matches this
        /// sigil's id are projected, and there may be at most 90 of them.
        /// </summary>
        private static JObject TypedSigilDefinition(ItemSockets.Sigil sigil)
        {
            var tags = sigil.Tags ?? Array.Empty<string>();
            if (tags.Length > 32 || tags.Any(t => !MarketplaceItemsCodec.Id(t, 128))) throw MarketplaceItemsCodec.Bad();
            var lines = BossSigils.Lines.Where(line => line.Sigil == sigil.Id).ToArray();
            if (lines.Length > 90) throw MarketplaceItemsCodec.Bad();
            var outcomes = new JArray();
            foreach (var line in lines)
            {
                // Slots, Power and Fixed must be non-null. NodeNames and Steady may be null,
                // because a lifted comparison such as null > 32 is false, and they are then
                // written as JSON null.
                if (!MarketplaceItemsCodec.Id(line.Id, 128) || line.Slots == null || line.Slots.Length > 16 || line.Power == null || line.Power.Length > 32 || line.Fixed == null || line.Fixed.Length > 32 || line.NodeNames?.Length > 32 || line.Steady?.Length > 32) throw MarketplaceItemsCodec.Bad();
                outcomes.Add(new JObject { ["id"] = line.Id, ["slots"] = new JArray(line.Slots.Select(v => (int)v)), ["powerBits"] = new JArray(line.Power.Select(F)), ["fixedBits"] = new JArray(line.Fixed.Select(F)), ["node"] = line.Node == null ? JValue.CreateNull() : new JValue(line.Node), ["local"] = line.Local, ["nodeNames"] = line.NodeNames == null ? JValue.CreateNull() : new JArray(line.NodeNames), ["steady"] = line.Steady == null ? JValue.CreateNull() : new JArray(line.Steady), ["build"] = TypedImplicitDelegate(line.Build, false), ["localBuild"] = TypedImplicitDelegate(line.LocalBuild, false) });
            }
            return new JObject { ["kind"] = "sigil-v1", ["id"] = sigil.Id, ["blight"] = sigil.Blight, ["tags"] = new JArray(tags), ["boss"] = ItemSockets.IsBoss(sigil.Id), ["lines"] = outcomes };
        }

        /// <summary>
        /// The inner "rules" object is built first and handed to ReadUniqueGearRules together with
        /// the current flag. The outer object then adds the donor's gear state rules and the
        /// reviewed projection of definition.Base. A null or empty Defence becomes JSON null.
        /// </summary>
        private static JObject TypedUniqueDefinition(UniqueGear.Def definition, ItemDrop.ItemData donor, bool current = false)
        {
            var result = new JObject
            {
                ["kind"] = "unique-gear-v1", ["id"] = definition.Id, ["key"] = definition.Key,
                ["revision"] = definition.Rev, ["level"] = definition.Level,
                ["defence"] = string.IsNullOrEmpty(definition.Defence) ? JValue.CreateNull() : new JValue(definition.Defence),
                ["rows"] = new JArray(definition.Rows.Select(r => r.Affix))
            };
            MarketplaceItemsSpecialPolicy.ReadUniqueGearRules(result, current);
            // The counter is passed by ref through the whole recursion, so the 1024-node cap
            // covers the entire Base tree rather than each branch.
            var nodes = 0;
            return new JObject
            {
                ["id"] = definition.Id, ["family"] = "gear",
                ["rules"] = result,
                ["stateRules"] = TypedGearStateRules(donor),
                ["kind"] = definition.Kind, ["donor"] = definition.Donor,
                ["base"] = TypedReviewJson(definition.Base, 0, ref nodes)
            };
        }

        /// <summary>
        /// The node counter is incremented before the null check, so nulls also count: a dictionary
        /// holding three scalars uses 4 nodes. Boxed types are matched exactly, which means a boxed
        /// short or decimal matches no branch and reaches the final throw.
        /// </summary>
        private static JToken TypedReviewJson(object value, int depth, ref int nodes)
        {
            if (depth > 8 || ++nodes > 1024) throw MarketplaceItemsCodec.Bad();
            if (value == null) return JValue.CreateNull();
            if (value is string text) { if (!MarketplaceItemsCodec.Plain(text, 2048)) throw MarketplaceItemsCodec.Bad(); return text; }
            if (value is bool flag) return flag; if (value is int integer) return integer; if (value is long integerValue) return integerValue;
            // A finite double within ±1e9 is stored as its raw 64-bit pattern under "doubleBits",
            // so the exact value survives JSON.
            if (value is double number) { if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e9) throw MarketplaceItemsCodec.Bad(); return new JObject { ["doubleBits"] = (ulong)BitConverter.DoubleToInt64Bits(number) }; }
            if (value is float decimalValue) return new JObject { ["floatBits"] = F(decimalValue) };
            if (value is Dictionary<string, object> map)
            {
                if (map.Count > 128) throw MarketplaceItemsCodec.Bad();
                var result = new JObject();
                // Keys are emitted in ordinal order, and empty keys are rejected.
                foreach (var pair in map.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!MarketplaceItemsCodec.Plain(pair.Key, 128) || pair.Key.Length == 0) throw MarketplaceItemsCodec.Bad();
                    result.Add(pair.Key, TypedReviewJson(pair.Value, depth + 1, ref nodes));
                }
                return result;
            }
            // Arrays implement IList, so string[] and object[] values are handled here, with their
            // elements recursed one level deeper.
            if (value is IList list)
            {
                if (list.Count > 128) throw MarketplaceItemsCodec.Bad();
                var result = new JArray();
                foreach (var item in list) result.Add(TypedReviewJson(item, depth + 1, ref nodes));
                return result;
            }
            throw new InvalidOperationException("A unique item's local definition contains an unreviewed data type.");
        }

        private static MarketplaceItemsImplicit[] ReadImplicit(string raw)
        {
            // Only the exact text "base-break-buildup:N" with N from 8 to 12 is accepted.
            // NumberStyles.None rejects signs and whitespace. The final round-trip comparison
            // rejects forms such as ":08", which parses to 8 but does not equal ":8".
            if (raw == null || !raw.StartsWith("base-break-buildup:", StringComparison.Ordinal) || !int.TryParse(raw.Substring(ImplicitId.Length + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 8 || value > 12 || raw != "base-break-buildup:" + value.ToString(System.Globalization.CultureInfo.InvariantCulture)) throw new InvalidOperationException("SwordIron requires its exact known armour-break implicit; missing or unknown implicit data is not rerolled.");
            return new[] { new MarketplaceItemsImplicit { Definition = ImplicitId, Value = value } };
        }
        /// <summary>
        /// Probes a clone of the donor that is turned into a SwordIron holding the implicit value
        /// 8. Two independent readers must agree on one implicit with range 8–12 and value 8, and
        /// the custom data must come back unchanged. The grant delegate must have a single target
        /// declared in the GearEnvelope assembly.
        /// </summary>
        private static JObject ImplicitProjection(ItemDrop.ItemData donor)
        {
            var query = donor.Clone();
            query.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
            query.m_customData = new Dictionary<string, string>(StringComparer.Ordinal) { ["pt.implicit"] = "base-break-buildup:8" };
            var summaries = Implicits(query); var definitions = PassiveTree.Implicits.Of(query);
            if (summaries.Count != 1 || summaries[0].Id != ImplicitId || summaries[0].Min != 8 || summaries[0].Max != 12 || summaries[0].Value != 8 || definitions.Count != 1 || definitions[0].Item1.Id != ImplicitId || definitions[0].Item2 != 8 || query.m_customData.Count != 1 || query.m_customData["pt.implicit"] != "base-break-buildup:8") throw MarketplaceItemsCodec.Bad();
            var definition = definitions[0].Item1; var grant = definition.Grants;
            if (definition.Shown != null || definition.GrantsMany != null || grant == null || grant.GetInvocationList().Length != 1 || grant.Method.DeclaringType?.Assembly != typeof(PassiveTree.Loot.GearEnvelope).Assembly) throw new InvalidOperationException("SwordIron's implicit constructor requires review.");
            var values = new JArray();
            // Every allowed value is run through the real grant and compared field by field with a
            // hand-built expected Mod. For value 10 the expected value is 10/100f, and it must
            // match bit for bit.
            for (var value = 8; value <= 12; value++)
            {
                var mod = grant(value); var expected = new PassiveTree.Mod(PassiveTree.Stat.EnemyArmourBreakBuild, value / 100f, false) { Form = PassiveTree.Form.More, Overs = new[] { PassiveTree.Subject.ArmourBreakBuild } };
                // Because && binds tighter than ||, Gates passes this check when it is either null
                // or empty.
                if (mod.Key != expected.Key || MarketplaceItemsCodec.Bits(mod.Value) != MarketplaceItemsCodec.Bits(expected.Value) || mod.Form != expected.Form || mod.Source != expected.Source || mod.From != expected.From || mod.Per != expected.Per || mod.Count != expected.Count || mod.Cooldown != expected.Cooldown || mod.Cap != expected.Cap || mod.Gates != null && mod.Gates.Length != 0 || mod.Overs == null || !mod.Overs.SequenceEqual(expected.Overs)) throw new InvalidOperationException("SwordIron implicit semantics differ from the inspected pure grant.");
                values.Add(new JObject { ["value"] = value, ["valueBits"] = MarketplaceItemsCodec.Bits(mod.Value) });
            }
            // The declaring type name and method metadata token of the grant are recorded
            // alongside the per-value bits.
            return new JObject { ["id"] = ImplicitId, ["minimum"] = 8, ["maximum"] = 12, ["stat"] = (int)PassiveTree.Stat.EnemyArmourBreakBuild, ["form"] = (int)PassiveTree.Form.More, ["subjects"] = new JArray((int)PassiveTree.Subject.ArmourBreakBuild), ["grantType"] = grant.Method.DeclaringType.FullName, ["grantMethodToken"] = grant.Method.MetadataToken, ["values"] = values };
        }

        /// <summary>Return the implicit text shown in a Marketplace preview.</summary>
        internal static string[] ImplicitDescriptions(MarketplaceItemsItem item)
        {
            // Descriptions are built from the written-then-read copy of the item, not from the
            // caller's object, and Admission checks that copy first.
            var verified = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
            Admission(verified);
            // Overwrite corruption hides every implicit in the preview.
            if (verified.State?.Corruption?.Overwrite == true) return Array.Empty<string>();
            if (verified.Schema == 1) return verified.Implicits.Select(v => "+" + v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "% increased armour-break buildup").ToArray();
            // For schemas other than 1, text comes from the prefab's typed row at
            // semantic.implicits. When that entry is missing, nothing is shown.
            var exact = _typedRows[verified.Prefab]["semantic"]?["implicits"] as JArray;
            if (exact == null) return Array.Empty<string>();
            // ToDictionary throws if two implicits share a definition id.
            var reviewed = verified.Implicits.ToDictionary(v => v.Definition, StringComparer.Ordinal); var result = new List<string>(); var totalCharacters = 0;
            foreach (var value in exact)
            {
                if (value is not JObject shape) throw MarketplaceItemsCodec.Bad();
                var id = MarketplaceItemsCodec.Text(shape["id"], 64, true); var text = MarketplaceItemsCodec.Text(shape["text"], 2048, false); string number;
                // An implicit the item carries shows its value. One the item lacks is shown only
                // when its shape has a "shown" object; it then shows "…" and is suffixed "
                // (derived)". Any other implicit is skipped.
                if (reviewed.TryGetValue(id, out var recovered)) number = recovered.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (shape["shown"]?.Type == JTokenType.Object) number = "…";
                else continue;
                var row = FormatImplicitText(text, number); if (!reviewed.ContainsKey(id)) row += " (derived)";
                // Limits are checked before each add, so at most 16 rows are returned. Going past
                // 6000 total characters throws rather than truncating.
                totalCharacters += row.Length; if (totalCharacters > 6000 || result.Count >= 16) throw new InvalidOperationException("Implicit descriptions exceed their preview bound."); result.Add(row);
            }
            return result.ToArray();
        }
        /// <summary>
        /// Only the {0} placeholder is filled in. "+{0}% armour" with "10" gives "+10% armour",
        /// while any brace that remains, such as "{1}", throws.
        /// </summary>
        private static string FormatImplicitText(string text, string value)
        {
            var result = text.Replace("{0}", value);
            if (result.IndexOf('{') >= 0 || result.IndexOf('}') >= 0 || !MarketplaceItemsCodec.Plain(result, 2048)) throw new InvalidOperationException("This implicit text requires an additional bounded preview formatter.");
            return result;
        }
        private static JObject KnownIncomplete(KnownProjectionContext context, string reason) { context.Complete = false; return new JObject { ["unsupported"] = reason }; }
        /// <summary>
        /// Strings longer than 4096 characters, or containing any surrogate character, become a
        /// placeholder and are not charged. Other strings cost their UTF-8 length plus 16, so 10
        /// ASCII characters cost 26. Going over 262144 sets Stopped, but the value is still
        /// returned.
        /// </summary>
        private static string KnownText(string value, KnownProjectionContext context) { if (value == null) return ""; if (value.Length > 4096 || value.Any(char.IsSurrogate)) { context.Complete = false; return "[unsupported_string]"; } context.EstimatedBytes += MarketplaceItemsCodec.Utf8.GetByteCount(value) + 16; if (context.EstimatedBytes > 262144) { context.Complete = false; context.Stopped = true; } return value; }
        private static void KnownCharge(KnownProjectionContext context, int bytes) { context.EstimatedBytes += bytes; if (context.EstimatedBytes > 262144) { context.Complete = false; context.Stopped = true; } }
        /// <summary>
        /// 24 bytes are charged whether or not the float is finite. A non-finite float still
        /// records its bits inside the marker.
        /// </summary>
        private static JToken KnownFloat(float value, KnownProjectionContext context) { KnownCharge(context, 24); if (float.IsFinite(value)) return (long)MarketplaceItemsCodec.Bits(value); context.Complete = false; return new JObject { ["unsupported"] = "nonfinite_float", ["bits"] = MarketplaceItemsCodec.Bits(value) }; }
        private static JToken KnownDouble(double value, KnownProjectionContext context) { KnownCharge(context, 32); var bits = (ulong)BitConverter.DoubleToInt64Bits(value); if (!double.IsNaN(value) && !double.IsInfinity(value)) return bits; context.Complete = false; return new JObject { ["unsupported"] = "nonfinite_double", ["bits"] = bits }; }
        private static void KnownNoteContext(KnownProjectionContext context, string policy) => context.UnverifiedContext.Add(policy);
        /// <summary>
        /// Any collected context policies wrap the result, sorted ordinally. The compact JSON is
        /// then measured in both characters and UTF-8 bytes against 262144, independently of the
        /// running estimate.
        /// </summary>
        private static JToken KnownFinish(JToken result, KnownProjectionContext context)
        { if (context.UnverifiedContext.Count > 0) result = new JObject { ["value"] = result, ["unverifiedContext"] = new JArray(context.UnverifiedContext.OrderBy(p => p, StringComparer.Ordinal)) }; try { var text = result.ToString(Formatting.None); if (text.Length > 262144 || MarketplaceItemsCodec.Utf8.GetByteCount(text) > 262144) return KnownIncomplete(context, "graph_byte_limit"); } catch (ArgumentException) { return KnownIncomplete(context, "graph_invalid_text"); } return result; }
        /// <summary>
        /// Each entry point starts a fresh context at depth 0 and reports the context's final
        /// Complete flag through the out parameter.
        /// </summary>
        private static JToken KnownLocalProjection(UnityEngine.Object value, out bool complete) { var context = new KnownProjectionContext(); var result = KnownFinish(KnownVisit(value, typeof(UnityEngine.Object), context, 0), context); complete = context.Complete; return result; }
        private static JToken KnownSharedDataProjection(ItemDrop.ItemData.SharedData value, out bool complete, bool scoped = false, bool residentReferences = false) { var context = new KnownProjectionContext { Scoped = scoped, ResidentReferences = residentReferences }; var result = KnownFinish(KnownVisit(value, typeof(ItemDrop.ItemData.SharedData), context, 0), context); complete = context.Complete; return result; }
        private static JToken KnownAttackProjection(Attack value, out bool complete) { var context = new KnownProjectionContext(); var result = KnownFinish(KnownVisit(value, typeof(Attack), context, 0), context); complete = context.Complete; return result; }
        /// <summary>
        /// Unlike the entry points above, this one reuses the caller's context, so byte charges
        /// accumulate and KnownFinish is not applied here.
        /// </summary>
        private static JToken KnownValueProjection(object value, Type declaredType, KnownProjectionContext context) => KnownVisit(value, declaredType, context, 0);
    }
}
