/*
 * Turns marketplace item prefabs into typed catalog rows and socket summary lines. TypedFamily
 * sorts an item into a family from its id and donor. TypedClass turns that family and the donor's
 * tags into a finer class. TypedRow then assembles the class, policy checks, projections and
 * eligibility into one JObject, which is stamped with a fingerprint. CaptureTypedCandidate steps a
 * capture session until it finishes and returns the completed capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using Beyond.Core;
using AffixCatalog = Valheiman.Api.AffixCatalog;
using VItems = Valheiman.Api.Items;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// The first entry is a header that counts all rows and the filled ones. Then comes one
        /// line per row, in input order. For example, three rows with one sigil give "Sockets: 3 (1
        /// filled)" followed by three socket lines.
        /// </summary>
        private static string[] SocketDescriptions(
            IReadOnlyList<MarketplaceItemsSocketPreview.Row> rows,
            Func<string, string> name)
        {
            var r = new List<string> { L.Format("Sockets: {0} ({1} filled)",
                rows.Count.ToString(CultureInfo.InvariantCulture),
                rows.Count(row => row.Sigil != null)
                    .ToString(CultureInfo.InvariantCulture)) };
            foreach (var row in rows)
            {
                // The socket kind must be one of the four known characters. Any other character
                // throws, so the whole description fails rather than coming back partly built.
                var kind = row.Kind == 'r' ? L.Text("Runic") :
                    row.Kind == 'c' ? L.Text("Corrupted") :
                    row.Kind == 'd' ? L.Text("Divine") :
                    row.Kind == 'p' ? L.Text("Phantom") :
                    throw MarketplaceItemsCodec.Bad();
                // A filled socket's sigil id is resolved through the caller's name function and
                // then run through Plain with a limit argument of 96.
                string sigil = row.Sigil == null ? L.Text("Empty") :
                    MarketplaceItemsLocalPreview.Plain(name(row.Sigil), 96, false);
                // When the resolved name comes back empty, a fallback label is used so a filled
                // socket is never shown with a blank name.
                if (sigil.Length == 0) sigil = L.Text("Unrecognized sigil");
                r.Add(L.Format("Socket {0} — {1}: {2}",
                    row.Index.ToString(CultureInfo.InvariantCulture), kind, sigil));
            }
            return r.ToArray();
        }

        internal static MarketplaceItemsCapture CaptureCandidate()
            => CaptureTypedCandidate();

        private static MarketplaceItemsCapture CaptureTypedCandidate()
        {
            // The using block disposes the session even when Step or Complete throws.
            using (var session = BeginCaptureCandidate())
            {
                // The loop has no step limit of its own. It ends only when Step reports completion
                // by returning true.
                while (!session.Step()) { }
                return session.Complete();
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins, so order decides overlaps. An id that
        /// is both a jewel and a gem is classed as a jewel. An id listed as an alloy is never
        /// classed as ore. Only the three listed kinds from VItems.Kind are passed through.
        /// Currency is checked before the item-type fallbacks, and anything left over becomes
        /// "other".
        /// </summary>
        private static string TypedFamily(string id, ItemDrop.ItemData donor)
        {
            if (PassiveTree.Jewels.Find(id) != null) return "jewel";
            if (PassiveTree.Gems.GemCatalog.OfPrefab(id) != null) return "gem";
            if (PassiveTree.Gems.GemItems.IsUncut(id)) return "uncut-gem";
            if (id == "PT_GemPatternChisel") return "chisel";
            if (PassiveTree.RunicCraft.EnchantLoot.IsScroll(id)) return "scroll";
            if (PassiveTree.Loot.ItemSockets.SigilOf(id) != null) return "sigil";
            if (Defs.Glyphs.Any(d => d.Id == id)) return "glyph";
            if (Defs.Alloys.Any(d => d.Id == id)) return "alloy";
            if (Defs.Alloys.Any(d => d.Ore == id)) return "ore";
            if (PassiveTree.Encounters.HallMaps.HallMapDefs.Get(id) != null) return "hall-room";
            if (PassiveTree.Runes.Of(donor) != null) return "rune";
            string k = VItems.Kind(donor);
            if (k == "gear" || k == "treasure-map" || k == "hall-map") return k;
            if (LootCatalog.Currency.Any(d => d.Id == id)) return "currency";
            if (donor.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                return "consumable";
            if (donor.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                return "material";
            return "other";
        }

        private static string TypedClass(ItemDrop.ItemData donor, string family)
        {
            ItemTags tags = ItemTags.Of(donor);
            // "paired" takes precedence over "two_handed". A sword tagged with both is therefore
            // dual_swords, not greatswords.
            string grip = tags.Has("paired") ? "paired"
                : tags.Has("two_handed") ? "two" : "one";
            Func<string, string, string, string> Pick = (one, two, paired) =>
                grip == "paired" ? paired : grip == "two" ? two : one;
            if (family == "gear")
            {
                if (tags.Has("kind.Swords")) return Pick("arming_swords",
                    "greatswords", "dual_swords");
                if (tags.Has("kind.Knives")) return Pick("daggers",
                    "daggers", "dual_knives");
                if (tags.Has("kind.Axes")) return Pick("hand_axes",
                    "battleaxes", "dual_axes");
                // Clubs have no paired variant: a paired club falls through to hand_clubs because
                // only the "two" grip maps to sledgehammers.
                if (tags.Has("kind.Clubs")) return grip == "two"
                    ? "sledgehammers" : "hand_clubs";
                if (tags.Has("kind.Polearms")) return "polearms";
                if (tags.Has("kind.Spears")) return "spears";
                if (tags.Has("kind.Unarmed") || tags.Has("kind.BareHands"))
                    return "fist_weapons";
                if (tags.Has("kind.Bows")) return "bows_only";
                if (tags.Has("kind.Crossbows")) return "crossbows";
                if (tags.Has("kind.ElementalMagic")) return "elemental_staves";
                if (tags.Has("kind.BloodMagic")) return "blood_staves";
                if (tags.Has("kind.Scepters")) return "sceptres";
                if (tags.Has("kind.Pickaxes")) return "pickaxes";
                if (tags.Has("kind.Bombs")) return "bombs";
                if (tags.Has("kind.Traps")) return "traps";
                if (tags.Has("kind.Torch")) return "torches";
                // Bucklers and tower shields are tested before the plain "shield" tag, because
                // those items may also carry it. Moving the generic test first would turn them
                // into round_shields.
                if (tags.Has("shield.buckler")) return "bucklers";
                if (tags.Has("shield.tower")) return "tower_shields";
                if (tags.Has("shield")) return "round_shields";
                if (tags.Has("slot.helmet")) return "helmets";
                if (tags.Has("slot.chest")) return "chest_armour";
                if (tags.Has("slot.legs")) return "leg_armour";
                if (tags.Has("slot.cape")) return "capes";
                if (tags.Has("trinket")) return "trinkets";
                if (tags.Has("ring")) return "rings";
                if (tags.Has("belt")) return "belts";
                if (tags.Has("quiver")) return "quivers";
                if (tags.Has("utility")) return "utility";
                return "other";
            }
            // Families other than gear map one to one, except that "ore" and "material" both map
            // to "materials". Unknown families map to "other".
            switch (family)
            {
                case "gem": return "gems";
                case "uncut-gem": return "uncut_gems";
                case "jewel": return "jewels";
                case "rune": return "runes";
                case "sigil": return "sigils";
                case "glyph": return "glyphs";
                case "alloy": return "alloys";
                case "ore": return "materials";
                case "chisel": return "awakening_chisels";
                case "scroll": return "enchantment_scrolls";
                case "treasure-map": return "treasure_maps";
                case "hall-room": return "hall_rooms";
                case "hall-map": return "hall_maps";
                case "currency": return "currency";
                case "material": return "materials";
                case "consumable": return "consumables";
                default: return "other";
            }
        }

        private static string ReviewName(ItemDrop.ItemData donor, string id)
        {
            // The name is localized only when a Localization instance exists; otherwise the raw
            // shared name is used as it is.
            string raw = Localization.instance == null
                ? donor.m_shared.m_name : Localization.instance.Localize(donor.m_shared.m_name);
            var b = new System.Text.StringBuilder();
            bool tag = false;
            foreach (char c in raw ?? "")
            {
                // Text between '<' and '>' is dropped, along with control, surrogate and format
                // characters. Surrogates are removed one unit at a time, so characters outside the
                // basic plane disappear entirely. For example, "<b>Iron Sword</b>" becomes "Iron
                // Sword".
                if (c == '<') tag = true;
                else if (c == '>') tag = false;
                else if (!tag && !char.IsControl(c) && !char.IsSurrogate(c) &&
                    char.GetUnicodeCategory(c) != UnicodeCategory.Format) b.Append(c);
            }
            string text = b.ToString().Trim();
            // If the cleaned name is empty or longer than 96 characters, the prefab id is returned
            // instead.
            return text.Length > 0 && text.Length <= 96 ? text : id;
        }

        private static JObject TypedRow(string id, ItemDrop.ItemData donor,
            string family, LootCatalog.AffixDef[] definitions,
            JToken familyOverride = null,
            bool includeMarketEligibility = true,
            Action<string> captureStage = null,
            bool compactDonorFields = false,
            Action<int, int, int, int> captureProjectionBytes = null,
            JObject ascensionProjection = null,
            bool residentReferences = true,
            JObject marketEligibility = null)
        {
            // The state object collects the row's policy, unsupported marks and tags. Its
            // CanRollOn and IsUnsupportedKey checks are used further down.
            TypedRowState s = new TypedRowState();
            s.compactDonorFields = compactDonorFields;
            // Each stage name is reported before its work begins. When a stage throws, the last
            // name reported is the one that failed.
            if (captureStage != null) captureStage("DonorClassification");
            ItemDrop.ItemData.SharedData sh = donor.m_shared;
            string cls = TypedClass(donor, family);
            s.tags = ItemTags.Of(donor);
            PassiveTree.ItemRarity rarity = default;
            // fixedRarity holds the lowercased enum name when the rarity is fixed, otherwise null.
            // It is compared below against "legendary" and "unique".
            string fixedRarity = PassiveTree.Rarity.Fixed(donor, out rarity) ?
                rarity.ToString().ToLowerInvariant() : null;
            if (captureStage != null) captureStage("ImplicitProjection");
            JArray impl; string implErr = null;
            // Only these two exception types are turned into an empty implicit list plus an error
            // message, which is later marked as implicit_binding. Any other exception escapes
            // TypedRow.
            try { impl = TypedImplicitProjection(donor, s.compactDonorFields); }
            catch (Exception e) when (e is InvalidOperationException || e is InvalidDataException)
            { impl = new JArray(); implErr = e.Message; }
            // The row counts as v2 when any "type" property at any depth names an array type that
            // ArrayType accepts.
            bool qualifiedImplicitV2 = impl
                .Descendants().OfType<JProperty>().Any(p =>
                    p.Name == "type" && p.Value.Type == JTokenType.String &&
                    MarketplaceImplicitBindings616.ArrayType((string)p.Value));
            // A failed projection also yields "none", because impl was replaced with an empty
            // array.
            string implPolicy = impl.Count == 0 ? "none" :
                qualifiedImplicitV2 ? "registered-v2" : "registered-v1";
            // A jewel is supported only when its definition has a Base. Jewels without one, hall
            // maps, treasure maps and "other" are unsupported. Every remaining non-gear family
            // gets plain-v2.
            s.policy = family == "gear" ? "gear-state-v1" :
                family == "gem" ? "gem-v1" :
                family == "scroll" ? "scroll-v1" :
                family == "jewel" && PassiveTree.Jewels.Find(id)?.Base != null ? "jewel-gear-v1" :
                family == "jewel" || family == "hall-map" || family == "treasure-map"
                    || family == "other" ? "unsupported" : "plain-v2";
            s.policyFailure = null;
            // Unique gear overrides the gear policy here. A legacy-loot rule kind can still
            // override either policy further down.
            if (family == "gear" && PassiveTree.Loot.UniqueGear.Find(id) != null)
                s.policy = "unique-gear-v1";
            LootCatalog.BaseRollDef bd;
            // bd stays null when no base-roll entry exists. Later that gives a default of 1 for
            // the base damage fields and sets requiresBaseRolls to false.
            LootCatalog.ItemBaseRolls.TryGetValue(id, out bd);
            // Affix ids are sorted ordinally, so the row and its fingerprint do not depend on the
            // order of the definitions passed in.
            string[] affixIds = definitions.Where(s.CanRollOn).Select(d => d.Id)
                .OrderBy(v => v, StringComparer.Ordinal).ToArray();
            if (captureStage != null) captureStage("NativeGraphProjection");
            JObject donorProjection = DonorProjection(
                donor, true, s.compactDonorFields, captureProjectionBytes,
                residentReferences);
            if (captureStage != null) captureStage("FamilyDefinition");
            JToken familyDefinition;
            try
            {
                // The override is deep-cloned so the row never shares a token with the caller.
                // When building the definition throws one of the listed exceptions, a placeholder
                // holding the message is stored and the row is marked unsupported.
                familyDefinition = familyOverride?.DeepClone() ??
                    TypedFamilyProjection(id, donor, family, s.compactDonorFields);
            }
            catch (Exception e) when (e is InvalidOperationException ||
                e is InvalidDataException || e is ArgumentException)
            {
                familyDefinition = new JObject { ["unsupported"] = e.Message };
                s.MarkUnsupported("family_definition");
            }
            // A legacy-loot rule kind replaces whatever policy was chosen above, including
            // unique-gear-v1.
            if ((string)familyDefinition["rules"]?["kind"] == "legacy-loot-v1")
                s.policy = "legacy-loot-v1";
            if (sh.m_questItem) s.MarkUnsupported("quest_item");
            // These bounds reject shared data outside fixed ranges. For example, a max stack of 0
            // or 1000001 marks stack_limit.
            if (sh.m_maxStackSize < 1 || sh.m_maxStackSize > 1000000)
                s.MarkUnsupported("stack_limit");
            if (sh.m_maxQuality < 1 || sh.m_maxQuality > 1000)
                s.MarkUnsupported("quality_limit");
            if (sh.m_variants < 0 || sh.m_variants > 1024) s.MarkUnsupported("variant_limit");
            if (donor.m_customData.Keys.Any(s.IsUnsupportedKey)) s.MarkUnsupported("unknown_metadata_key");
            if (implErr != null) s.MarkUnsupported("implicit_binding");
            // Legendary gear is accepted only under legacy-loot-v1. Unique gear is accepted under
            // unique-gear-v1 or legacy-loot-v1. Other fixed-rarity combinations pass this check.
            if ((family == "gear" && fixedRarity == "legendary" &&
                s.policy != "legacy-loot-v1") ||
                (family == "gear" && fixedRarity == "unique" &&
                 s.policy != "unique-gear-v1" && s.policy != "legacy-loot-v1"))
                s.MarkUnsupported("unique_policy");
            // A missing or false projectionComplete counts as incomplete. So does any object at
            // any depth that has an opaqueLocalType property or has unresolvedReference set to
            // true.
            if (!((bool?)donorProjection["projectionComplete"]).GetValueOrDefault() ||
                donorProjection.DescendantsAndSelf().OfType<JObject>().Any(
                    o => o.Property("opaqueLocalType", StringComparison.Ordinal) != null ||
                         ((bool?)o["unresolvedReference"]).GetValueOrDefault()))
                s.MarkUnsupported("native_projection");
            if (captureStage != null) captureStage("EnhancementRules");
            JObject enhancementRules = TypedEnhancementRules(donor, family);
            if (captureStage != null) captureStage("RowAssembly");
            // Row property order is fixed here, and the fingerprint is computed over the finished
            // content further down. Values added after the fingerprint would not be covered by it.
            var row = new JObject
            {
                ["prefab"] = id,
                ["displayName"] = ReviewName(donor, id),
                ["itemType"] = cls,
                ["family"] = family,
                ["fixedRarity"] = fixedRarity == null ? JValue.CreateNull() :
                    new JValue(fixedRarity),
                ["maxStack"] = sh.m_maxStackSize,
                ["maxQuality"] = sh.m_maxQuality,
                ["variants"] = sh.m_variants,
                ["durabilityBits"] = F(sh.m_maxDurability),
                ["durabilityPerLevelBits"] = F(sh.m_durabilityPerLevel),
                ["bornRelevant"] = PassiveTree.Identify.Relevant(donor),
                ["bornCorrupted"] = PassiveTree.ItemCorruption.BornCorrupted(id),
                ["baseDamageBits"] = F(bd == null ? 1f : bd.Damage),
                ["basePerLevelBits"] = F(bd == null ? 1f : bd.DamagePerLevel),
                ["requiresBaseRolls"] = bd != null,
                ["implicitPolicy"] = implPolicy,
                ["statePolicy"] = s.policy,
                ["affixIds"] = new JArray((object[])affixIds),
                ["slotMultiplierBits"] = F(TypedSlotMultiplier(s.tags)),
                ["semantic"] = new JObject
                {
                    ["donor"] = donorProjection,
                    ["tags"] = new JArray(AffixCatalog.TagsOf(donor)
                        .OrderBy(v => v, StringComparer.Ordinal)),
                    ["enhancementRules"] = enhancementRules,
                    ["baseRolls"] = TypedBaseProjection(id),
                    ["implicits"] = impl,
                    ["implicitReviewError"] = implErr == null ? JValue.CreateNull() :
                        new JValue(implErr),
                    ["familyDefinition"] = familyDefinition
                }
            };
            // In compact mode an ascension projection is required. A null one throws instead of
            // producing a row without it.
            if (s.compactDonorFields)
            {
                ((JObject)row["semantic"])["ascension"] = (JToken)ascensionProjection?.DeepClone()
                    ?? throw MarketplaceItemsCodec.Bad();
                ((JObject)row["semantic"])["evasionWear"] = PassiveTree.EquipmentDefences.Wear(donor);
            }
            if (captureStage != null) captureStage("FreshEligibility");
            // A precomputed eligibility object is cloned into the row; otherwise eligibility is
            // computed fresh from the family definition built above.
            if (includeMarketEligibility)
                row["marketEligibility"] = (JToken)marketEligibility?.DeepClone() ??
                    TypedMarketEligibility(id, donor, family, definitions, familyDefinition);
            // An unsupported row records its specific failure when one was set. Otherwise it falls
            // back to "family_policy".
            if (s.policy == "unsupported")
                row["capturePolicyFailure"] = s.policyFailure ?? "family_policy";
            if (captureStage != null) captureStage("RowFingerprint");
            // The fingerprint is computed over the finished row and then inserted as its first
            // property, so it does not cover itself. This has to stay the last change to the row.
            row.AddFirst(new JProperty("fingerprint", MarketplaceItemsTypedFreshPolicy.Fingerprint(row)));
            return row;
        }

        private static float TypedSlotMultiplier(ItemTags t)
        {
            return MarketplacePov615Policy.SlotMultiplier(t.All);
        }

        private static JToken TypedBaseProjection(string id)
        {
            LootCatalog.BaseRollDef d;
            // Items without a base-roll entry project to JSON null rather than an empty object.
            if (!LootCatalog.ItemBaseRolls.TryGetValue(id, out d)) return JValue.CreateNull();
            return new JObject
            {
                ["damageBits"] = F(d.Damage),
                ["damagePerLevelBits"] = F(d.DamagePerLevel),
                ["ascensionDamageBits"] = F(d.AscensionDamage),
                ["oneHandedAscension"] = d.OneHandedAscension,
                ["critChanceBits"] = F(d.CritChance),
                ["breakCoefficientBits"] = F(d.BreakCoefficient),
                ["bleedSecondsBits"] = F(d.BleedSeconds)
            };
        }

        /// <summary>
        /// The sources are tried in a fixed order: a legacy definition, a jewel with a Base, unique
        /// gear, plain gear rules, sigil, rune, gem, hall room, then scroll themes. The first match
        /// is returned. Anything else gets a stub holding only id and family. The current flag is
        /// passed only to the legacy and unique builders.
        /// </summary>
        private static JToken TypedFamilyProjection(string id,
            ItemDrop.ItemData donor, string family, bool current = false)
        {
            JObject legacy = TypedLegacyFamilyDefinition(id, donor, family, current);
            if (legacy != null) return legacy;
            var jewel = PassiveTree.Jewels.Find(id);
            if (family == "jewel" && jewel?.Base != null)
                return new JObject
                {
                    ["id"] = id, ["family"] = family,
                    ["rules"] = TypedGearStateRules(donor),
                    ["definition"] = new JObject
                    {
                        ["familySemantic"] = LegacyFamilySemantic(jewel)
                    }
                };
            var unique = PassiveTree.Loot.UniqueGear.Find(id);
            if (unique != null) return TypedUniqueDefinition(unique, donor, current);
            if (family == "gear") return new JObject
            {
                ["id"] = id, ["family"] = family,
                ["rules"] = TypedGearStateRules(donor)
            };
            var sigil = PassiveTree.Loot.ItemSockets.SigilOf(id);
            if (sigil != null) return TypedSigilDefinition(sigil);
            var rune = PassiveTree.Runes.Of(donor);
            // The rune category, and the room biome below, are written as integers; the room type
            // is written as its enum name.
            if (rune != null) return new JObject
            {
                ["id"] = rune.Id, ["category"] = (int)rune.Cat,
                ["stack"] = rune.Stack, ["consumable"] = rune.Consumable
            };
            var gem = PassiveTree.Gems.GemCatalog.OfPrefab(id);
            if (gem != null) return TypedPublicFields(gem);
            var room = PassiveTree.Encounters.HallMaps.HallMapDefs.Get(id);
            if (room != null) return new JObject
            {
                ["id"] = room.Id, ["biome"] = (int)room.Biome,
                ["type"] = room.Type.ToString(), ["unique"] = room.Unique
            };
            if (family == "scroll")
                return new JObject
                {
                    ["id"] = id,
                    ["themes"] = new JArray((object[])EnchantThemes),
                    ["bosses"] = new JArray((object[])EnchantBosses)
                };
            return new JObject { ["id"] = id, ["family"] = family };
        }
    }
}
