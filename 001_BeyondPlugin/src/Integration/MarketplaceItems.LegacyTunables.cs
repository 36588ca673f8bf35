/*
 * Builds ordered JSON snapshots of runtime game state and checks the rules for listing an item on
 * the marketplace. Tunable knobs, a private edits dictionary and the Unity-object fields of an
 * item's shared data are read by reflection and sorted by ordinal name. Floats are written as
 * codec bit values, so the same state always yields the same JSON text. Values over a length or
 * count limit, or with surrogate characters, throw the codec's Bad exception instead of being cut
 * short. Price checks round-trip the item through the codec before asking the price policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Knobs are sorted by Id and duplicate ids are rejected through the set. Each knob records
        /// its declared base value and its current effective value from Tunables.Of as bits, so
        /// overridden knobs show both.
        /// </summary>
        private static JObject LegacyTunables()
        {
            var knobs = PassiveTree.Tunables.All.ToArray();
            // The count limit is checked before any sorting or per-knob work is done.
            if (knobs.Length > 4096) throw MarketplaceItemsCodec.Bad();
            var knobArray = new JArray();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var knob in knobs.OrderBy(k => k.Id, StringComparer.Ordinal))
            {
                if (knob == null || !MarketplaceItemsCodec.Id(knob.Id, 128) || !ids.Add(knob.Id)) throw MarketplaceItemsCodec.Bad();
                knobArray.Add(new JObject { ["id"] = knob.Id, ["owner"] = (int)knob.Owner, ["baseBits"] = LegacyBits(knob.Base), ["effectiveBits"] = LegacyBits(PassiveTree.Tunables.Of(knob.Id)), ["percentage"] = knob.Pct, ["unit"] = LegacyString(knob.Unit, 128) });
            }
            // The lookup must find a declared, private, static field of exactly Dictionary<string,
            // float>. Any other shape throws RuntimeDefinitionShape, so a changed declaration
            // fails loudly instead of being read as the wrong thing.
            var field = typeof(PassiveTree.Tunables).GetField("edits", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field == null || !field.IsPrivate || !field.IsStatic || field.FieldType != typeof(Dictionary<string, float>) || !(field.GetValue(null) is Dictionary<string, float> edits) || edits.Count > 4096) throw RuntimeDefinitionShape();
            var editArray = new JArray();
            // Sorting by key makes the output independent of the dictionary's internal order.
            foreach (var pair in edits.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!MarketplaceItemsCodec.Id(pair.Key, 128)) throw MarketplaceItemsCodec.Bad();
                editArray.Add(new JObject { ["id"] = pair.Key, ["valueBits"] = LegacyBits(pair.Value) });
            }
            return new JObject { ["knobs"] = knobArray, ["edits"] = editArray };
        }

        /// <summary>
        /// The check d.GetType() != f.FieldType rejects subclasses of the dictionary type. The
        /// returned dictionary is the same instance held in the static field, not a copy, so
        /// callers that change it change the registry.
        /// </summary>
        private static Dictionary<string, T> LegacyRegistry<T>(Type owner, string name)
        {
            var f = RuntimeDefinitionField(owner, name);
            if (f.FieldType != typeof(Dictionary<string, T>) || !(f.GetValue(null) is Dictionary<string, T> d) || d.GetType() != f.FieldType || d.Count > 8192)
                throw RuntimeDefinitionShape();
            return d;
        }

        private static JToken LegacyStrings(List<string> values)
        {
            // A null list becomes JSON null, which stays distinct from an empty array.
            if (values == null) return JValue.CreateNull();
            if (values.Count > 256) throw MarketplaceItemsCodec.Bad();
            return new JArray(values.Select(v => LegacyString(v, 2048)));
        }

        private static string LegacyString(string value, int maximum)
        {
            // Null passes through unchanged. Any surrogate is rejected, so any character outside
            // the Basic Multilingual Plane fails the check even when the length is within the
            // limit.
            if (value != null && (value.Length > maximum || value.Any(char.IsSurrogate))) throw MarketplaceItemsCodec.Bad();
            return value;
        }

        /// <summary>
        /// The value is first converted by the codec, and the result is refused when the codec's
        /// Finite check fails.
        /// </summary>
        private static uint LegacyBits(float value)
        {
            var bits = MarketplaceItemsCodec.Bits(value);
            if (!MarketplaceItemsCodec.Finite(bits, false)) throw MarketplaceItemsCodec.Bad();
            return bits;
        }

        /// <summary>
        /// Compact formatting keeps whitespace from changing the hash of otherwise equal tokens.
        /// </summary>
        private static string LegacyHash(JToken value) => MarketplaceItemsCodec.Hash(value.ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>
        /// Text between '&lt;' and '&gt;' is dropped, and so are control, surrogate and format
        /// characters. For example, "&lt;b&gt;Axe&lt;/b&gt;" becomes "Axe". An unclosed '&lt;'
        /// drops the rest, so "a&lt;b" becomes "a". The length is checked after every character, so
        /// the call throws as soon as the limit is passed.
        /// </summary>
        private static string LegacyPlain(string value, int maximum)
        {
            var sb = new StringBuilder(); bool markup = false;
            foreach (char c in value)
            {
                if (c == '<') { markup = true; continue; }
                if (c == '>') { markup = false; continue; }
                if (!markup && !char.IsControl(c) && !char.IsSurrogate(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format) sb.Append(c);
                if (sb.Length > maximum) throw MarketplaceItemsCodec.Bad();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The typed approval is preferred, then the plain one, then an empty string.
        /// </summary>
        internal static string LocalReviewIdentity => _typedApproved ?? _approved ?? "";

        /// <summary>
        /// Only public instance fields whose type derives from UnityEngine.Object are projected, in
        /// name order.
        /// </summary>
        private static JArray LocalBehaviorProjection(ItemDrop.ItemData.SharedData data) => new JArray(typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)).OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => new JObject { ["field"] = f.Name, ["reference"] = LocalReferenceProjection(f.GetValue(data) as UnityEngine.Object) }));

        private static JToken LocalReferenceProjection(UnityEngine.Object value)
        {
            // The module version id in "N" format identifies the exact assembly build that defines
            // the type.
            if (value == null) return JValue.CreateNull();
            var type = value.GetType();
            var o = new JObject { ["name"] = value.name, ["type"] = type.FullName, ["assemblyMvid"] = type.Assembly.ManifestModule.ModuleVersionId.ToString("N") };
            if (value is UnityEngine.GameObject go)
            {
                var components = go.GetComponents<UnityEngine.Component>();
                if (components.Length > 128) throw MarketplaceItemsCodec.Bad();
                // Transform, Renderer, MeshFilter and null components are skipped, and the rest
                // are sorted by type name. The 128 limit is applied before this filtering.
                o["components"] = new JArray(components.Where(c => c != null && !(c is UnityEngine.Transform) && !(c is UnityEngine.Renderer) && !(c is UnityEngine.MeshFilter)).OrderBy(c => c.GetType().FullName, StringComparer.Ordinal).Select(c => new JObject { ["type"] = c.GetType().FullName, ["assemblyMvid"] = c.GetType().Assembly.ManifestModule.ModuleVersionId.ToString("N"), ["fields"] = LocalScalarFields(c) }));
            }
            else o["fields"] = LocalScalarFields(value);
            return o;
        }

        private static JArray LocalScalarFields(object value)
        {
            // Each field yields one entry. That entry is a scalar, an array of scalars for arrays
            // of up to 64 elements, or an opaqueLocalType entry naming the field type.
            var fields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            if (fields.Length > 512) throw MarketplaceItemsCodec.Bad();
            var array = new JArray();
            foreach (var field in fields.OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                var raw = field.GetValue(value);
                var scalar = LocalScalar(raw, field.FieldType);
                if (scalar != null) array.Add(new JObject { ["field"] = field.Name, ["value"] = scalar });
                else if (raw is Array source && source.Length <= 64)
                {
                    var values = new JArray();
                    bool ok = true;
                    // A single unconvertible element makes the whole array opaque instead of
                    // partially listed.
                    foreach (var entry in source) { var v = LocalScalar(entry, field.FieldType.GetElementType()); if (v == null) { ok = false; break; } values.Add(v); }
                    if (ok) array.Add(new JObject { ["field"] = field.Name, ["value"] = values });
                    else array.Add(new JObject { ["field"] = field.Name, ["opaqueLocalType"] = field.FieldType.FullName });
                }
                else array.Add(new JObject { ["field"] = field.Name, ["opaqueLocalType"] = field.FieldType.FullName });
            }
            return array;
        }

        /// <summary>
        /// Returns C# null for unsupported values, which callers treat as opaque. A null value
        /// itself gives JSON null.
        /// </summary>
        private static JToken LocalScalar(object value, Type type)
        {
            if (value == null) return JValue.CreateNull();
            if (value is string s) { if (s.Length > 4096 || s.Any(c => char.IsSurrogate(c))) throw MarketplaceItemsCodec.Bad(); return new JValue(s); }
            if (value is bool b) return new JValue(b);
            // Floats are stored as their codec bits widened to long. A non-finite float becomes
            // the string "nonfinite" here, while F throws on one.
            if (value is float f) { if (!float.IsFinite(f)) return new JValue("nonfinite"); return new JValue((long)MarketplaceItemsCodec.Bits(f)); }
            if (value is double d) return double.IsFinite(d) ? new JValue(d) : new JValue("nonfinite");
            // The enum and integer checks use the declared type that was passed in, not the
            // runtime type of the value.
            if (type.IsEnum) return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(int) || type == typeof(uint) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(long) || type == typeof(ulong)) return new JValue(value);
            if (value is UnityEngine.Vector2 v2) return new JArray(F(v2.x), F(v2.y));
            if (value is UnityEngine.Vector3 v3) return new JArray(F(v3.x), F(v3.y), F(v3.z));
            if (value is UnityEngine.Quaternion q) return new JArray(F(q.x), F(q.y), F(q.z), F(q.w));
            if (value is UnityEngine.Color c) return new JArray(F(c.r), F(c.g), F(c.b), F(c.a));
            // Nested Unity objects are not expanded. They are flagged as unresolvedReference with
            // only their identity recorded.
            if (value is UnityEngine.Object o) return new JObject { ["name"] = o.name, ["type"] = o.GetType().FullName, ["assemblyMvid"] = o.GetType().Assembly.ManifestModule.ModuleVersionId.ToString("N"), ["unresolvedReference"] = true };
            if (value is HitData.DamageTypes damage) return Damage(damage);
            return null;
        }

        /// <summary>
        /// All eleven damage channels are written under fixed keys through F.
        /// </summary>
        private static JObject Damage(HitData.DamageTypes d) => new JObject { ["damage"] = F(d.m_damage), ["blunt"] = F(d.m_blunt), ["slash"] = F(d.m_slash), ["pierce"] = F(d.m_pierce), ["chop"] = F(d.m_chop), ["pickaxe"] = F(d.m_pickaxe), ["fire"] = F(d.m_fire), ["frost"] = F(d.m_frost), ["lightning"] = F(d.m_lightning), ["poison"] = F(d.m_poison), ["spirit"] = F(d.m_spirit) };
        private static uint F(float value)
        {
            if (!float.IsFinite(value)) throw MarketplaceItemsCodec.Bad();
            return MarketplaceItemsCodec.Bits(value);
        }

        internal static bool TryMinimumPrice(MarketplaceItemsItem item, out int minimum, out int requiredRift, out string reason)
        {
            // The default reason is set first, so each early false return carries a message.
            minimum = 0; requiredRift = 0; reason = "This item's minimum price needs review.";
            try
            {
                if (item == null) return false;
                // Writing and then reading the item makes pricing see only what the codec accepts
                // and normalizes.
                var normalized = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
                if (!CanTradeFresh(normalized, out reason)) return false;
                if (normalized.State?.Unidentified == true) { reason = "Identify this item before listing it."; return false; }
                var row = TypedSummary(normalized, _typedRows[normalized.Prefab]);
                // The policy chooses the minimum from the normalized item together with the family
                // and rarity of its typed row.
                if (!MarketplaceItemsPricePolicy.TryMinimum(normalized, row.Family, row.Rarity, out minimum, out requiredRift)) { reason = "This item's minimum price needs review."; return false; }
                reason = "";
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is System.IO.IOException || ex is Newtonsoft.Json.JsonException || ex is ArgumentException || ex is OverflowException || ex is NotSupportedException) { minimum = 0; requiredRift = 0; reason = ex.Message; return false; }
        }
        internal static void RequireMinimumPrice(MarketplaceItemsItem item, int price)
        {
            if (!TryMinimumPrice(item, out var minimum, out _, out var reason)) throw new InvalidOperationException(reason);
            // The price is for the whole stack, and the range is inclusive. For example, with a
            // minimum of 250, a price of 200 fails with "from 250 to 100,000,000 coins."
            if (price < minimum || price > 100000000) throw new InvalidOperationException("Choose a total stack price from " + minimum.ToString("N0", CultureInfo.InvariantCulture) + " to " + (100000000).ToString("N0", CultureInfo.InvariantCulture) + " coins.");
        }
        internal static void RequireFreshSaleSource(ItemDrop.ItemData source, ItemDrop.ItemData selected)
        {
            // The altar check runs before the null checks, so its reason takes precedence.
            if (AltarRestoredSource(source)) throw new InvalidOperationException(AltarRestoredListingReason);
            // The source must be unequipped and not a quest item. It must also sit in a cell the
            // local player owns at the selected grid position, and still match the selection's
            // transfer properties.
            if (source == null || selected == null || source.m_shared == null || source.m_equipped || source.m_shared.m_questItem || !MarketplaceItemsLocalPreview.OwnedCell(Player.m_localPlayer, source, selected.m_gridPos.x, selected.m_gridPos.y) || !SameTransferProperties(source, selected)) throw new InvalidOperationException("This item changed. Select it again.");
        }
    }
}
