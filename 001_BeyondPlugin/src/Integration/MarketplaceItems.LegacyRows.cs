/*
 * Builds a legacy JSON projection of marketplace item data. For a built-in item id,
 * LegacyBuiltinRows chooses the affix definitions, reference lists and value ranges, and passes
 * each combination to LegacyAdd. LegacyAdd validates the input, drops repeats using a key set
 * shared across calls, and appends a row carrying fingerprints taken from the projection context.
 * LegacyDomain supplies ordinally sorted reference lists from the passive tree and path tables.
 * The remaining helpers serialize jewel kinds, tree nodes, modifiers and modifier references,
 * storing floats through LegacyBits. Malformed or oversized input makes these methods throw
 * instead of returning a value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using PassiveTree;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Definitions flagged as node, theme, path or mod references are rejected here, because
        /// this path passes a null reference. A definition with no tiers yields one 0..0 row.
        /// Otherwise each tier yields one row with its Min and Max, and tiers with equal ranges
        /// collapse into a single row through LegacyAdd's key set.
        /// </summary>
        private static void LegacyAddDefault(LootAffixes.Def definition, JArray rows, HashSet<string> duplicate,
            LegacyProjectionContext context)
        {
            if (definition == null) throw MarketplaceItemsCodec.Bad();
            if (definition.NodeRef || definition.ThemeRef || definition.PathRef || definition.ModRef)
                throw new InvalidOperationException("A legacy reference generator needs an explicit reviewed global reference domain.");
            // A null tier array and an empty one are treated alike: both produce the single
            // zero-range row.
            if (definition.Tiers == null || definition.Tiers.Length == 0)
            {
                LegacyAdd(definition, null, 0f, 0f, rows, duplicate, context);
                return;
            }
            foreach (LootAffixes.Tier tier in definition.Tiers)
            {
                // A null tier throws, but rows already added for earlier tiers stay in the
                // caller's array.
                if (tier == null) throw MarketplaceItemsCodec.Bad();
                LegacyAdd(definition, null, tier.Min, tier.Max, rows, duplicate, context);
            }
        }

        /// <summary>
        /// The 4096 check runs before anything is appended, so the shared array can never grow
        /// beyond 4096 rows, whichever generators feed it.
        /// </summary>
        private static void LegacyAdd(LootAffixes.Def definition, string reference, float minimum, float maximum,
            JArray rows, HashSet<string> duplicate, LegacyProjectionContext context, bool markerlessTrailRecovery = false)
        {
            if (definition == null || !MarketplaceItemsCodec.Id(definition.Id, 128) || minimum > maximum || rows.Count >= 4096)
                throw MarketplaceItemsCodec.Bad();
            uint minimumBits = LegacyBits(minimum);
            uint maximumBits = LegacyBits(maximum);
            if (reference != null && !MarketplaceItemsCodec.Plain(reference, 128)) throw MarketplaceItemsCodec.Bad();
            // Fields are joined with NUL separators, and string concatenation turns a null
            // reference into empty text. The range enters as bit strings, and the flag enters as
            // "True" or "False". A recovery row and a normal row with the same range therefore get
            // different keys.
            string key = definition.Id + "\0" + reference + "\0" + minimumBits.ToString(CultureInfo.InvariantCulture) + "\0" +
                maximumBits.ToString(CultureInfo.InvariantCulture) + "\0" + markerlessTrailRecovery;
            // A repeated key returns without adding anything, so the first caller to produce a
            // combination decides its row. Because the set is shared, this also removes repeats
            // across different definitions and generators in one build.
            if (!duplicate.Add(key)) return;
            // The definition fingerprint is always written. The reference fingerprint is computed
            // only when a reference exists, and is otherwise JSON null.
            JObject row = new JObject
            {
                ["definition"] = definition.Id,
                ["reference"] = reference == null ? JValue.CreateNull() : new JValue(reference),
                ["minimumBits"] = minimumBits,
                ["maximumBits"] = maximumBits,
                ["definitionFingerprint"] = LegacyHash(context.Definition(definition.Id)),
                ["referenceFingerprint"] = reference == null
                    ? JValue.CreateNull()
                    : new JValue(LegacyHash(context.Reference(definition, reference)))
            };
            // The flag is written only when it is true, so ordinary rows omit the property instead
            // of storing false.
            if (markerlessTrailRecovery) row["markerlessTrailRecovery"] = true;
            rows.Add(row);
        }

        /// <summary>
        /// Maps a built-in item id to its rows through three local helpers that share the caller's
        /// rows, key set and context. An id that matches no case and is not in the CrownStat
        /// registry throws.
        /// </summary>
        private static void LegacyBuiltinRows(string id, JArray rows, HashSet<string> duplicate, LegacyProjectionContext context)
        {
            // Adds one unreferenced row whose range is 0..0.
            void Zero(LootAffixes.Def definition) => LegacyAdd(definition, null, 0f, 0f, rows, duplicate, context);
            // Adds one 0..0 row for each reference in the sorted domain, so the row order follows
            // LegacyDomain's ordinal order.
            void Domain(LootAffixes.Def definition, string kind)
            {
                foreach (string reference in LegacyDomain(kind))
                    LegacyAdd(definition, reference, 0f, 0f, rows, duplicate, context);
            }
            void Pool(LootAffixes.Def definition, string field)
            {
                // Reads a static pool by field name through reflection. The field must be a
                // (string, float, float) array of at most 64 entries. Each tuple supplies the
                // reference, the minimum and the maximum.
                FieldInfo pool = RuntimeDefinitionField(typeof(LootAffixes), field);
                if (pool.FieldType != typeof((string, float, float)[]) ||
                    !(pool.GetValue(null) is ValueTuple<string, float, float>[] values) || values.Length > 64)
                    throw RuntimeDefinitionShape();
                foreach ((string Item1, float Item2, float Item3) in values)
                    LegacyAdd(definition, Item1, Item2, Item3, rows, duplicate, context);
            }
            switch (id)
            {
                case "PT_Jewel_WombOfCorruption":
                    Domain(LootAffixes.AllocatesNode, "keystone");
                    // At most 32 penalties are accepted, and each one gets the same 10..20 range
                    // with no reference.
                    if (LootAffixes.WombPenalties.Length > 32) throw MarketplaceItemsCodec.Bad();
                    foreach (LootAffixes.Def penalty in LootAffixes.WombPenalties)
                        LegacyAdd(penalty, null, 10f, 20f, rows, duplicate, context);
                    break;
                case "PT_Jewel_BarrowVolley": Zero(LootAffixes.SkeletonArchers); break;
                case "PT_Jewel_SeidrOfTheSilent": Zero(LootAffixes.SkeletonMages); break;
                case "PT_Jewel_WhisperOfNiflheim": Domain(LootAffixes.JewelFreeAround, "keystone"); break;
                case "PT_Jewel_HeartOfFallenRunes": Domain(LootAffixes.JewelTheme, "theme"); break;
                case "PT_Jewel_TrailOfTheFirstAntler": Pool(LootAffixes.PathStat, "PathPool"); break;
                case "PT_Jewel_ChoirOfTheUnburied": Zero(LootAffixes.ChoirSmall); Zero(LootAffixes.ChoirNotable); break;
                case "PT_Jewel_HuginsMemory": Zero(LootAffixes.HuginGain); break;
                case "PT_Jewel_WanderingHearth": Zero(LootAffixes.HearthKept); break;
                case "PT_Jewel_FlameWithoutABurial": Zero(LootAffixes.FlameSpirit); break;
                case "PT_Jewel_WintersDebt": Zero(LootAffixes.WinterDebt); break;
                case "PT_Jewel_EmptyThrone": Zero(LootAffixes.ThroneLone); break;
                case "PT_Jewel_OathOfIron": Zero(LootAffixes.OathWear); break;
                case "PT_BeltHelsTribute": Zero(LootAffixes.HelTribute); break;
                // Produces four fixed rows. For example, MeadSlots gets 1..3, and the two mead
                // rows each get the single value 25.
                case "PT_BeltKvasirsBlood":
                    LegacyAdd(LootAffixes.MeadSlots, null, 1f, 3f, rows, duplicate, context);
                    LegacyAdd(LootAffixes.KvasirMeadDuration, null, 25f, 25f, rows, duplicate, context);
                    LegacyAdd(LootAffixes.KvasirMeadPotency, null, 25f, 25f, rows, duplicate, context);
                    LegacyAdd(LootAffixes.AllResistMinus, null, 30f, 50f, rows, duplicate, context);
                    break;
                case "PT_Jewel_HeartOfTheMountainMother": Domain(LootAffixes.ExtraStart, "path-other"); break;
                case "PT_Jewel_CircletOfEmeraldFlame":
                    LegacyAdd(LootAffixes.RingRadius, null, 1f, 3f, rows, duplicate, context);
                    LegacyAdd(LootAffixes.RingResist, null, 5f, 15f, rows, duplicate, context);
                    break;
                case "PT_Jewel_TearOfTheMistMother":
                    LegacyAdd(LootAffixes.CorruptMagicEffect, null, 0f, 100f, rows, duplicate, context);
                    break;
                case "PT_Jewel_AmberOfTheFirstRoot":
                    Pool(LootAffixes.TearSmall, "TearSmallPool");
                    Pool(LootAffixes.TearNotable, "TearNotablePool");
                    break;
                case "PT_Jewel_EyeBetweenWorlds": Domain(LootAffixes.JewelRiftTo, "rift"); break;
                case "PT_Jewel_ThreeFacesOfDelusion": Domain(LootAffixes.JewelAddsNode, "notable"); break;
                default:
                    // The fallback looks the id up in the CrownStat registry. A hit produces one
                    // CrownShare row whose reference is the registry value and whose range is
                    // 0.03..0.05.
                    if (LegacyRegistry<string>(typeof(LootAffixes), "CrownStat").TryGetValue(id, out string crownReference))
                        LegacyAdd(LootAffixes.CrownShare, crownReference, 0.03f, 0.05f, rows, duplicate, context);
                    else throw new InvalidOperationException("This custom legacy generator needs a reviewed typed reference/value policy.");
                    break;
            }
        }

        /// <summary>
        /// Returns the sorted, distinct reference list for a domain kind. Size guards on the tree
        /// and path tables run first. For example, "keystone" collects the ids of Large nodes.
        /// "theme" collects categories, so many nodes sharing one category contribute a single
        /// entry. An unknown kind throws.
        /// </summary>
        private static string[] LegacyDomain(string kind)
        {
            if (Tree.Nodes.Count > 8192 || TreePaths.All.Count > 64) throw MarketplaceItemsCodec.Bad();
            IEnumerable<string> values = kind switch
            {
                "keystone" => Tree.Nodes.Values.Where(n => n.Size == NodeSize.Large).Select(n => n.Id),
                "notable" => Tree.Nodes.Values.Where(n => n.Size == NodeSize.Medium).Select(n => n.Id),
                "rift" => Tree.Nodes.Values.Where(n => n.Size == NodeSize.Rift).Select(n => n.Id),
                "theme" => Tree.Nodes.Values.Where(n => !string.IsNullOrEmpty(n.Category)).Select(n => n.Category),
                "path-other" => TreePaths.All.Select(p => p.Key),
                _ => throw new InvalidOperationException("An unreviewed legacy reference domain is preserved without transfer.")
            };
            // Duplicates are removed and the rest sorted ordinally, so the output does not depend
            // on dictionary order or culture; for example, "B" sorts before "a".
            string[] result = values.Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal).ToArray();
            // The result may hold at most 2048 entries, and every entry must be a non-empty plain
            // string of at most 128 characters.
            if (result.Length > 2048 || result.Any(v => !MarketplaceItemsCodec.Plain(v, 128) || v.Length == 0))
                throw MarketplaceItemsCodec.Bad();
            return result;
        }

        private static JObject LegacyFamilySemantic(Jewels.Kind kind)
        {
            // A null kind produces an object whose kind is JSON null, not an exception.
            if (kind == null) return new JObject { ["kind"] = JValue.CreateNull() };
            // A positive FamilyLimit wins. Otherwise a negative Limit becomes 1 for Legendary and
            // 0 for any other rarity, and a Limit of zero or more is kept. For example,
            // FamilyLimit 0 with Limit -1 on a Legendary gives 1, and FamilyLimit 0 with Limit 3
            // gives 3.
            int limit = kind.FamilyLimit > 0 ? kind.FamilyLimit :
                kind.Limit < 0 ? kind.Rarity == ItemRarity.Legendary ? 1 : 0 : kind.Limit;
            // The missing-balance limit overrides the computed value in two cases: 5 for the named
            // Antler jewel and 0 for the dead-crown family.
            int missingLimit = kind.Id == "PT_Jewel_TrailOfTheFirstAntler" ? 5 :
                kind.Family == "dead-crown" ? 0 : limit;
            return new JObject
            {
                ["kind"] = new JObject
                {
                    ["id"] = LegacyString(kind.Id, 128),
                    ["icon"] = LegacyString(kind.Icon, 2048),
                    ["name"] = LegacyString(kind.Name, 2048),
                    ["flavor"] = LegacyString(kind.Flavor, 8192),
                    ["tint"] = new JArray(LegacyBits(kind.Tint.r), LegacyBits(kind.Tint.g), LegacyBits(kind.Tint.b), LegacyBits(kind.Tint.a)),
                    ["rarity"] = kind.Rarity.HasValue ? new JValue((long)(int)kind.Rarity.Value) : JValue.CreateNull(),
                    ["zoneBits"] = LegacyBits(kind.Zone),
                    ["influence"] = LegacyString(kind.Influence, 128),
                    ["ownFrame"] = kind.OwnFrame,
                    ["runicZone"] = kind.RunicZone,
                    ["crimson"] = kind.Crimson,
                    ["emerald"] = kind.Emerald,
                    ["amber"] = kind.Amber,
                    ["fixedRadius"] = kind.FixedRadius,
                    ["base"] = LegacyString(kind.Base, 128),
                    ["family"] = LegacyString(kind.Family, 128),
                    ["familyLimit"] = kind.FamilyLimit,
                    ["limit"] = kind.Limit,
                    ["skin"] = LegacyString(kind.Skin, 2048),
                    ["globalWeightBits"] = LegacyBits(kind.GlobalWeight),
                    ["globalMinimumLevel"] = kind.GlobalMinLevel,
                    ["newBalanceLimit"] = limit,
                    ["missingBalanceLimit"] = missingLimit
                },
                ["radiusNames"] = new JArray(LootAffixes.RadiusNames.Select(v => LegacyString(v, 128))),
                ["radiusUnitsBits"] = new JArray(LootAffixes.RadiusUnits.Select(LegacyBits))
            };
        }

        /// <summary>
        /// Finds the definition by reference identity in WombPenalties; an equal but separate
        /// instance does not match. A definition outside that array yields JSON null. A match reads
        /// the penalty stats at the same index, so index 2 returns the stats in values[2].
        /// </summary>
        private static JToken LegacyDefinitionProvider(LootAffixes.Def definition)
        {
            int index = Array.FindIndex(LootAffixes.WombPenalties, d => ReferenceEquals(d, definition));
            if (index < 0) return JValue.CreateNull();
            FieldInfo info = RuntimeDefinitionField(typeof(WombOfCorruption), "PenaltyStats");
            // PenaltyStats must be a Stat[][] parallel to WombPenalties, with a non-null entry of
            // at most 32 stats at the matched index. Any mismatch throws a shape error.
            if (info.FieldType != typeof(Stat[][]) || !(info.GetValue(null) is Stat[][] values) ||
                values.Length != LootAffixes.WombPenalties.Length || values[index] == null || values[index].Length > 32)
                throw RuntimeDefinitionShape();
            return new JObject
            {
                ["kind"] = "womb-penalty",
                ["stats"] = new JArray(values[index].Select(v => (int)v))
            };
        }

        private static JObject LegacyNode(Node node)
        {
            // The node id must be plain text of at most 128 characters. Mods and options may be
            // null, but if present each may hold at most 128 entries.
            if (node == null || !MarketplaceItemsCodec.Plain(node.Id, 128) ||
                node.Mods?.Count > 128 || node.Options?.Count > 128)
                throw MarketplaceItemsCodec.Bad();
            return new JObject
            {
                ["id"] = node.Id,
                ["name"] = LegacyString(node.Name, 2048),
                ["extra"] = LegacyString(node.Extra, 8192),
                ["icon"] = LegacyString(node.Icon, 2048),
                ["nameKey"] = LegacyString(node.NameKey, 128),
                ["masteryUnlocks"] = LegacyStrings(node.MasteryUnlocks),
                ["masteryId"] = LegacyString(node.MasteryId, 128),
                ["signature"] = node.Sig,
                ["size"] = (int)node.Size,
                ["branch"] = (int)node.Branch,
                ["positionBits"] = new JArray(LegacyBits(node.Pos.x), LegacyBits(node.Pos.y)),
                ["mods"] = LegacyMods(node.Mods),
                ["links"] = LegacyStrings(node.Links),
                ["options"] = node.Options == null ? (JToken)JValue.CreateNull() :
                    new JArray(node.Options.Select(o => o == null ? throw MarketplaceItemsCodec.Bad() :
                        new JObject
                        {
                            ["id"] = LegacyString(o.Id, 128),
                            ["name"] = LegacyString(o.Name, 2048),
                            ["extra"] = LegacyString(o.Extra, 8192),
                            ["icon"] = LegacyString(o.Icon, 2048),
                            ["mods"] = LegacyMods(o.Mods), ["broken"] = o.Broken, ["craft"] = o.Craft
                        })),
                ["masteryNotable"] = node.MasteryNotable,
                ["defaultChoice"] = node.DefaultChoice,
                ["broken"] = node.Broken,
                ["category"] = LegacyString(node.Category, 128),
                ["tags"] = LegacyStrings(node.Tags),
                ["topicTerms"] = LegacyStrings(node.TopicTerms)
            };
        }

        /// <summary>
        /// A null list becomes JSON null and a list longer than 128 throws. Enums are written as
        /// integers and floats through LegacyBits. Null subject and gate arrays stay null, and
        /// arrays longer than 32 throw.
        /// </summary>
        private static JToken LegacyMods(List<Mod> values)
        {
            if (values == null) return JValue.CreateNull();
            if (values.Count > 128) throw MarketplaceItemsCodec.Bad();
            JArray array = new JArray();
            foreach (Mod mod in values)
            {
                if (mod.Overs?.Length > 32 || mod.Gates?.Length > 32) throw MarketplaceItemsCodec.Bad();
                array.Add(new JObject
                {
                    ["stat"] = (int)mod.Key, ["form"] = (int)mod.Form, ["valueBits"] = LegacyBits(mod.Value),
                    ["source"] = (int)mod.Source, ["from"] = (int)mod.From, ["perBits"] = LegacyBits(mod.Per),
                    ["countBits"] = LegacyBits(mod.Count), ["cooldownBits"] = LegacyBits(mod.Cooldown), ["capBits"] = LegacyBits(mod.Cap),
                    ["subjects"] = mod.Overs == null ? (JToken)JValue.CreateNull() : new JArray(mod.Overs.Select(v => (int)v)),
                    ["gates"] = mod.Gates == null ? (JToken)JValue.CreateNull() :
                        new JArray(mod.Gates.Select(g => new JObject { ["when"] = (int)g.When, ["thresholdBits"] = LegacyBits(g.Threshold), ["after"] = (int)g.After, ["over"] = (int)g.Over }))
                });
            }
            return array;
        }

        private static JObject LegacyModReference(string reference)
        {
            // A reference must have exactly three pipe-separated parts: stat, form and a
            // comma-separated subject list. For example, a reference ending in "|" has an empty
            // third part and yields no subjects.
            string[] parts = reference.Split('|');
            if (parts.Length != 3) throw MarketplaceItemsCodec.Bad();
            int stat = LegacyEnum<Stat>(parts[0]);
            int form = LegacyEnum<Form>(parts[1]);
            string[] subjects = parts[2].Length == 0 ? Array.Empty<string>() : parts[2].Split(',');
            // There may be at most 32 subjects, and repeated subject names throw rather than being
            // merged.
            if (subjects.Length > 32 || subjects.Distinct(StringComparer.Ordinal).Count() != subjects.Length)
                throw MarketplaceItemsCodec.Bad();
            return new JObject { ["kind"] = "modifier", ["stat"] = stat, ["form"] = form, ["subjects"] = new JArray(subjects.Select(LegacyEnum<Subject>)) };
        }

        private static int LegacyEnum<T>(string name) where T : struct, Enum
        {
            // Parsing is case-sensitive and must round-trip to the exact member name. A numeric
            // string such as "3" parses, but GetName returns the member's name, not "3", so it is
            // rejected. Undefined values fail IsDefined.
            if (!Enum.TryParse(name, false, out T value) || !Enum.IsDefined(typeof(T), value) || Enum.GetName(typeof(T), value) != name)
                throw MarketplaceItemsCodec.Bad();
            // The stored value is the enum's underlying number converted to int.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
