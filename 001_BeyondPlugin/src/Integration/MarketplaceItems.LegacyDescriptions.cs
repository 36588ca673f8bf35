/*
 * Decides whether a legacy unique gear or jewel can be offered, turns its roll rules into bounded
 * JSON, later checks a concrete item's saved affixes against the catalogue copy of that JSON, and
 * renders those affixes as preview text. Definitions come from the UniqueItems current and history
 * registries or, when neither exists, the builtin table in LootAffixes. LegacyDefinitionSource
 * projects either kind into one JSON shape, so the capture side and the guard side compare like
 * with like. Malformed or oversized input throws MarketplaceItemsCodec.Bad() or
 * InvalidOperationException and is never trimmed. Each capture or guard call creates its own
 * LegacyProjectionContext and threads it through the profile and binding steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Beyond.Core;
using PassiveTree;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems
{
    /// <summary>
    /// Returns null when the id is not a legacy unique at all, true when it has something that can
    /// roll, and false when a UniqueItems definition exists but none of its lines is ready.
    /// </summary>
    private static bool? LegacyMarketCapability(string id, string family)
    {
        // UniqueGear entries are excluded here, so an id found there is never treated as legacy
        // even if the legacy registries also know it.
        if (family != "gear" && family != "jewel" || PassiveTree.Loot.UniqueGear.Find(id) is not null)
        {
            return null;
        }

        PassiveTree.Loot.UniqueItems.Def current = PassiveTree.Loot.UniqueItems.Find(id);
        // The builtin table is read through LegacyRegistry by field name; a missing id just leaves
        // builtin null.
        LegacyRegistry<PassiveTree.LootAffixes.UniqueDef>(typeof(PassiveTree.LootAffixes), "uniques").TryGetValue(id, out PassiveTree.LootAffixes.UniqueDef builtin);
        PassiveTree.Jewels.Kind jewel = PassiveTree.Jewels.Find(id);
        // A jewel only counts when its Jewels kind exists and has no Base; base-derived jewels
        // fall outside this path.
        if (current == null && builtin == null || family == "jewel" && (jewel is null || jewel.Base != null))
        {
            return null;
        }

        // The result is discarded; the call is made so a malformed definition throws here rather
        // than being reported as capable.
        LegacyDefinitionSource(current, builtin);
        if (current is not null)
        {
            // One budget is shared across all lines, so UniqueLineReady's limit applies to the
            // whole definition and not to each line.
            int budget = 0;
            foreach (PassiveTree.Loot.UniqueItems.Line line in current.Lines)
            {
                if (UniqueLineReady(line, 0, ref budget))
                {
                    return true;
                }
            }
            return false;
        }

        // A builtin is capable if it has a custom roller or at least one group that picks one or
        // more entries from a non-empty pool; a group with pick 0 or an empty pool adds nothing.
        return builtin.Custom != null || builtin.Groups.Any(group => group.Item2 > 0 && group.Item1.Length != 0);
    }

    [SuppressMessage("Maintainability", "CA1502", Justification = "Legacy revision tracking is a flat validation protocol.")]
    [SuppressMessage("Maintainability", "CA1506", Justification = "Legacy revision tracking is a flat validation protocol.")]
    private static JObject TypedLegacyFamilyDefinition(string id, ItemDrop.ItemData donor, string family, bool currentProfile = false)
    {
        if (family != "gear" && family != "jewel" || PassiveTree.Loot.UniqueGear.Find(id) is not null)
        {
            return null;
        }

        // The donor's drop prefab must carry exactly this id, which ties the captured rules to the
        // item actually being listed.
        if (donor?.m_dropPrefab == null || donor.m_dropPrefab.name != id || !MarketplaceItemsCodec.Id(id, 96))
        {
            throw MarketplaceItemsCodec.Bad();
        }

        Dictionary<string, PassiveTree.Loot.UniqueItems.Def> history = LegacyRegistry<PassiveTree.Loot.UniqueItems.Def>(typeof(PassiveTree.Loot.UniqueItems), "history");
        PassiveTree.Loot.UniqueItems.Def current = PassiveTree.Loot.UniqueItems.Find(id);
        LegacyRegistry<PassiveTree.LootAffixes.UniqueDef>(typeof(PassiveTree.LootAffixes), "uniques").TryGetValue(id, out PassiveTree.LootAffixes.UniqueDef builtin);
        PassiveTree.Jewels.Kind jewel = PassiveTree.Jewels.Find(id);
        if (current == null && builtin == null || family == "jewel" && (jewel is null || jewel.Base != null))
        {
            return null;
        }

        LegacyProjectionContext context = new();
        JArray profiles = new();
        JArray semantics = new();
        // Only history entries whose Id matches are kept, ordered by ascending Revision so
        // profiles are emitted in a stable order.
        PassiveTree.Loot.UniqueItems.Def[] revisions = history.Values.Where(d => d.Id == id).OrderBy(d => d.Revision).ToArray();
        // More than seven stored revisions, or two entries with the same revision number, reject
        // the whole capture.
        if (revisions.Length > 7 || revisions.Select(d => d.Revision).Distinct().Count() != revisions.Length)
        {
            throw MarketplaceItemsCodec.Bad();
        }

        // The unrevised profile uses history revision 1 when present and the live definition
        // otherwise; with no live definition it falls back to the builtin passed on the next call.
        PassiveTree.Loot.UniqueItems.Def currentProjection = current is null
            ? null
            : revisions.FirstOrDefault(d => d.Revision == 1) ?? current;
        // The null revision stands for items saved without a UniqueRevision; the guard matches
        // such items to this profile.
        LegacyProfile(null, currentProjection, builtin, context, profiles, semantics, id);
        foreach (PassiveTree.Loot.UniqueItems.Def revision in revisions)
        {
            LegacyProfile(revision.Revision, revision, null, context, profiles, semantics);
        }

        // The live definition gets its own profile only when no history entry shares its revision.
        // For example, history revisions 1 and 2 with current at 3 produce profiles null, 1, 2 and
        // 3.
        if (current != null && !revisions.Any(d => d.Revision == current.Revision))
        {
            LegacyProfile(current.Revision, current, null, context, profiles, semantics);
        }

        // Rarity is recorded only when the donor has a fixed rarity, as a lower-case enum name;
        // otherwise the rule holds JSON null.
        string rarity = PassiveTree.Rarity.Fixed(donor, out PassiveTree.ItemRarity which) ? which.ToString().ToLowerInvariant() : null;
        JObject rules = new()
        {
            ["kind"] = "legacy-loot-v1",
            ["id"] = id,
            ["family"] = family,
            ["rarity"] = rarity is null ? JValue.CreateNull() : new JValue(rarity),
            ["maximumLevel"] = 100000,
            ["allowMissingLevel"] = true,
            ["allowJewelBalance"] = string.Equals(family, "jewel", StringComparison.Ordinal),
            ["profiles"] = profiles
        };
        JObject definition = new()
        {
            ["id"] = id,
            ["family"] = family,
            ["rules"] = rules,
            ["definition"] = new JObject
            {
                ["familySemantic"] = LegacyFamilySemantic(jewel),
                ["currentSource"] = LegacyDefinitionSource(current, null),
                ["profiles"] = semantics
            }
        };
        // The first size check measures the expanded form before the current-profile sharing step
        // runs.
        int representationBytes = MarketplaceItemsCodec.Utf8.GetByteCount(definition.ToString(Formatting.None));
        if (currentProfile)
        {
            if (representationBytes > MaximumTypedCaptureBytes)
            {
                throw new InvalidOperationException("This legacy item's expanded review projection exceeds its bounded family budget.");
            }
            // Under the current profile, profiles are shared in both the rules and the semantic
            // definition and the family budget is enforced before the rules are read back.
            MarketplaceItemsLegacyPolicy.ShareProfiles(rules, profiles, false);
            MarketplaceItemsLegacyPolicy.ShareProfiles((JObject)definition["definition"], semantics, true);
            MarketplaceItemsLegacyPolicy.FamilyBudget(definition, true);
        }

        // Reading the rules and semantic profiles back through the policy parsers ensures the JSON
        // that is returned is one the guard can later parse.
        MarketplaceItemsLegacyPolicy.ReadRules(rules, currentProfile);
        MarketplaceItemsLegacyPolicy.SemanticProfiles((JObject)definition["definition"], currentProfile);
        string text = definition.ToString(Formatting.None);
        // The final bound is 8 MiB for the current profile and 2 MiB otherwise, measured on the
        // compact serialization.
        if (MarketplaceItemsCodec.Utf8.GetByteCount(text) > (currentProfile ? 8388608 : 2097152))
        {
            throw new InvalidOperationException("This legacy item's review projection exceeds its bounded family budget.");
        }
        return definition;
    }

    /// <summary>
    /// Throws unless the item matches the approved catalogue row field by field: marker rules,
    /// family semantic, live source, the profile for its saved revision, and each affix binding
    /// with its fingerprints and resource budget.
    /// </summary>
    private static void GuardTypedLegacyBindings(MarketplaceItemsItem item, JObject rulesJson, bool enhancementsValidated = false, bool ascensionValidated = false)
    {
        // The current profile is chosen by reference identity with Current616, not by value
        // equality.
        bool currentProfile = ReferenceEquals(_typedProfile, MarketplaceCatalogueProfiles.Current616);
        if (!MarketplaceItemsLegacyPolicy.Allows(item, rulesJson, enhancementsValidated, ascensionValidated, currentProfile))
        {
            throw new InvalidOperationException("The legacy item does not match its exact reviewed marker and reference rules.");
        }

        MarketplaceItemsLegacyPolicy.Rules rules = MarketplaceItemsLegacyPolicy.ReadRules(rulesJson, currentProfile);
        // The approved row must exist in _typedRows under the item's prefab and carry
        // semantic.familyDefinition.definition.familySemantic; any missing level fails the same
        // way as a mismatch.
        if (_typedRows is null || !_typedRows.TryGetValue(item.Prefab, out JObject row)
            || row["semantic"]?["familyDefinition"] is not JObject approvedFamily
            || approvedFamily["definition"] is not JObject approved
            || approved["familySemantic"] is not JObject approvedFamilySemantic
            || !MarketplaceItemsLegacyPolicy.SemanticEquals(approvedFamilySemantic, LegacyFamilySemantic(PassiveTree.Jewels.Find(item.Prefab)), currentProfile))
        {
            throw new InvalidOperationException("This item's local definition differs from the marketplace catalogue.");
        }

        PassiveTree.Loot.UniqueItems.Def current = PassiveTree.Loot.UniqueItems.Find(item.Prefab);
        // The approved definition must contain a currentSource property, even a null one, and it
        // must equal the projection of the local live definition.
        if (approved.Property("currentSource", StringComparison.Ordinal) is null
            || !MarketplaceItemsLegacyPolicy.SemanticEquals(approved["currentSource"], LegacyDefinitionSource(current, null), currentProfile))
        {
            throw new InvalidOperationException("This item's local roll rules differ from the marketplace catalogue.");
        }

        PassiveTree.Loot.UniqueItems.Def stored = null;
        PassiveTree.LootAffixes.UniqueDef builtin = null;
        if (current is not null)
        {
            // An item without a saved revision is looked up as revision 1. A history key looks
            // like "Prefab@2"; when it is absent the live definition stands in.
            int revision = item.State.UniqueRevision ?? 1;
            stored = LegacyRegistry<PassiveTree.Loot.UniqueItems.Def>(typeof(PassiveTree.Loot.UniqueItems), "history").TryGetValue(item.Prefab + "@" + revision.ToString(CultureInfo.InvariantCulture), out PassiveTree.Loot.UniqueItems.Def old) ? old : current;
        }
        else
        {
            // The builtin table is consulted only when no live UniqueItems definition exists,
            // matching the capture-side fallback.
            LegacyRegistry<PassiveTree.LootAffixes.UniqueDef>(typeof(PassiveTree.LootAffixes), "uniques").TryGetValue(item.Prefab, out builtin);
        }

        if (approved["profiles"] is not JArray profiles)
        {
            throw MarketplaceItemsCodec.Bad();
        }

        // profileEncoding is accepted only under the current profile; its presence elsewhere
        // rejects the row.
        if (!currentProfile && approved.Property("profileEncoding", StringComparison.Ordinal) is not null)
        {
            throw MarketplaceItemsCodec.Bad();
        }

        // The parsed semantic profiles come from LegacySemanticProfiles for this approved object,
        // and the current-profile family budget is checked inside the factory, before parsing.
        JObject[] semantic = LegacySemanticProfiles.GetValue(approved, value =>
        {
            if (currentProfile)
            {
                MarketplaceItemsLegacyPolicy.FamilyBudget(approvedFamily, true);
            }
            return MarketplaceItemsLegacyPolicy.SemanticProfiles(value, currentProfile);
        });
        (JToken Profile, int Index)[] matches = profiles.Select((p, index) => (Profile: p, Index: index)).Where(p => item.State.UniqueRevision
            .HasValue ? p.Profile["revision"]?.Type == JTokenType.Integer && (int?)p.Profile["revision"] == item.State.UniqueRevision
            : p.Profile["revision"]?.Type == JTokenType.Null).ToArray();
        // Exactly one profile must match, and its source must equal the projection of the stored
        // or builtin definition found above.
        if (matches.Length != 1 || semantic[matches[0].Index].Property("source", StringComparison.Ordinal) is null
            || !MarketplaceItemsLegacyPolicy.SemanticEquals(semantic[matches[0].Index]["source"], LegacyDefinitionSource(stored, builtin), currentProfile))
        {
            throw new InvalidOperationException("This item's saved roll rules differ from the marketplace catalogue.");
        }

        // Single requires exactly one parsed profile with the item's revision, null included.
        MarketplaceItemsLegacyPolicy.Profile profile = rules.Profiles.Single(p => p.Revision == item.State.UniqueRevision);
        LegacyProjectionContext context = new();
        Beyond.Core.MarketplaceModSafety.Accumulator resources = new();
        foreach (MarketplaceItemsLegacyAffixState value in item.State.LegacyAffixes)
        {
            // The first binding that accepts the affix is used; whether a jewel balance is absent
            // is passed in, so bindings can depend on it. First throws when none matches.
            MarketplaceItemsLegacyPolicy.Binding binding = profile.Bindings.First(b => b.Matches(value, item.State.JewelBalance is null));
            PassiveTree.LootAffixes.Def definition = PassiveTree.LootAffixes.Find(value.Definition) ?? throw MarketplaceItemsCodec.Bad();
            JObject reference = value.Reference is null ? null : context.Reference(definition, value.Reference);
            // Definition and reference projections are hashed and compared with the fingerprints
            // approved at capture time.
            if (LegacyHash(context.Definition(value.Definition)) != binding.DefinitionFingerprint
                || reference is not null && LegacyHash(reference) != binding.ReferenceFingerprint)
            {
                throw new InvalidOperationException("A used legacy definition or reference differs from the approved local catalogue.");
            }
            // A modifier-reference affix needs a resolved reference, and its stat and value bits
            // must fit the shared Accumulator. Adding the same stat across affixes draws on one
            // budget.
            if (definition.ModRef && (reference is null || !resources.TryAdd(MarketplaceItemsCodec.Int(reference["stat"], 0, int.MaxValue), value.ValueBits)))
            {
                throw new InvalidOperationException("The legacy item's resource modifiers exceed the bounded transfer budget.");
            }
            if (reference is not null)
            {
                GuardLegacyReferenceResourceValues(reference);
            }
        }
    }

    private static void GuardLegacyReferenceResourceValues(JObject reference)
    {
        // Every JObject in the reference tree, the root included, is checked, so nested
        // stat/valueBits pairs cannot escape the policy.
        foreach (JObject node in ((JContainer)reference).DescendantsAndSelf().OfType<JObject>())
        {
            if (node.Property("stat", StringComparison.Ordinal) is not null && node.Property("valueBits", StringComparison.Ordinal) is not null
                && !Beyond.Core.MarketplaceModSafety.Allows(MarketplaceItemsCodec.Int(node["stat"], 0, int.MaxValue), MarketplaceItemsCodec.UInt(node["valueBits"])))
            {
                throw new InvalidOperationException("A referenced local resource modifier exceeds the bounded transfer policy.");
            }
        }
    }

    /// <summary>
    /// Projects a definition into comparable JSON: a live UniqueItems definition takes priority,
    /// then the builtin, and JSON null when there is neither.
    /// </summary>
    private static JToken LegacyDefinitionSource(PassiveTree.Loot.UniqueItems.Def definition, PassiveTree.LootAffixes.UniqueDef builtin)
    {
        if (definition is not null)
        {
            // Limits are an id within the 96 check, revision at least 1, and at most 128 top-level
            // lines.
            if (!MarketplaceItemsCodec.Id(definition.Id, 96) || definition.Revision < 1
                || definition.Lines is null || definition.Lines.Count > 128)
            {
                throw MarketplaceItemsCodec.Bad();
            }

            // The line budget is shared by every line of this definition, nested lines included,
            // through UniqueLineJson.
            int budget = 0;
            JArray lines = new();
            foreach (PassiveTree.Loot.UniqueItems.Line line in definition.Lines)
            {
                lines.Add(UniqueLineJson(line, 0, ref budget));
            }

            return new JObject
            {
                ["kind"] = "unique-items",
                ["id"] = definition.Id,
                ["revision"] = definition.Revision,
                ["lines"] = lines
            };
        }

        if (builtin is null)
        {
            return JValue.CreateNull();
        }

        // Builtins are capped at 32 groups; each group's pool holds at most 128 non-null ids, and
        // its pick count lies between 0 and 128.
        if (builtin.Groups is null || builtin.Groups.Count > 32)
        {
            throw MarketplaceItemsCodec.Bad();
        }

        JArray groups = new();
        foreach ((PassiveTree.LootAffixes.Def[] Pool, int Pick) group in builtin.Groups)
        {
            if (group.Pool is null || group.Pool.Length > 128 || group.Pick < 0 || group.Pick > 128
                || group.Pool.Any(d => d is null || !MarketplaceItemsCodec.Id(d.Id, 128)))
            {
                throw MarketplaceItemsCodec.Bad();
            }

            groups.Add(new JObject
            {
                ["pick"] = group.Pick,
                ["pool"] = new JArray(group.Pool.Select(d => d.Id))
            });
        }

        return new JObject
        {
            ["kind"] = "builtin",
            ["groups"] = groups,
            ["custom"] = TypedImplicitDelegate(builtin.Custom, false)
        };
    }

    internal static string[] LegacyDescriptions(MarketplaceItemsItem item)
    {
        // Writing and reading the item through the codec normalizes it, so descriptions are built
        // from the same form the codec would transfer.
        MarketplaceItemsItem normalized = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
        Admission(normalized);
        if (normalized.State?.LegacyAffixes is null)
        {
            return Array.Empty<string>();
        }

        List<string> properties = new();
        int budget = 0;
        // The jewel limit line comes first and counts toward the entry cap below but not the
        // character budget.
        if (normalized.State.JewelBalance.HasValue)
        {
            properties.Add("Jewel limit: " + normalized.State.JewelBalance.Value.ToString(CultureInfo.InvariantCulture));
        }

        foreach (MarketplaceItemsLegacyAffixState value in normalized.State.LegacyAffixes)
        {
            PassiveTree.LootAffixes.Def definition = PassiveTree.LootAffixes.Find(value.Definition) ?? throw MarketplaceItemsCodec.Bad();
            // The "R" format keeps the float's full round-trip digits, so text shows the exact
            // saved value.
            string number = MarketplaceItemsCodec.Float(value.ValueBits).ToString("R", CultureInfo.InvariantCulture);
            string label = null;
            bool radius = false;
            if (value.Reference is not null)
            {
                label = value.Reference;
                // Label steps run in order and later ones replace earlier ones: node name, then
                // path name, then spaced theme words, then modifier label. An unknown node keeps
                // the raw reference.
                if (definition.NodeRef && PassiveTree.Tree.Nodes.TryGetValue(value.Reference, out PassiveTree.Node node))
                {
                    label = node.Name ?? value.Reference;
                }
                if (definition.PathRef)
                {
                    label = PassiveTree.TreePaths.All.FirstOrDefault(p => p.Key == value.Reference)?.Name ?? label;
                }
                if (definition.ThemeRef)
                {
                    label = LegacyWords(label);
                }
                if (definition.ModRef)
                {
                    label = LegacyModifierLabel(value.Reference, number);
                }
                // LegacyPlain is applied last with a 2048 limit, whichever step produced the
                // label.
                label = LegacyPlain(label, 2048);
            }

            string target = number;
            // Radius text is used only without a label and when Shown is exactly
            // LootAffixes.RadiusShown.
            if (label is null && LegacyRadiusShown(definition.Shown))
            {
                if (PassiveTree.LootAffixes.RadiusNames is null || PassiveTree.LootAffixes.RadiusNames.Length < 1
                    || PassiveTree.LootAffixes.RadiusNames.Length > 16)
                {
                    throw MarketplaceItemsCodec.Bad();
                }

                // The value is rounded and clamped into the name table: with 4 names, 2.6 selects
                // index 3 and 9.0 also selects index 3.
                int index = Mathf.Clamp(Mathf.RoundToInt(MarketplaceItemsCodec.Float(value.ValueBits)), 0, PassiveTree.LootAffixes.RadiusNames.Length - 1);
                target = LegacyPlain(PassiveTree.LootAffixes.RadiusNames[index], 128);
                radius = true;
            }

            string text = LegacyPlain(definition.Text ?? "Legacy property", 2048);
            // A custom Shown formatter that is not the radius one is not executed; the placeholder
            // is filled with "[unformatted]" and the raw value appended.
            bool unformatted = definition.Shown is not null && !radius && label is null;
            string rendered = text.Replace("{0}", unformatted ? "[unformatted]" : label ?? target);
            if (unformatted)
            {
                rendered += " (raw value " + number + ")";
            }
            else if (radius || (label is not null && !definition.ModRef) || (!text.Contains("{0}")
                && MarketplaceItemsCodec.Float(value.ValueBits) != 0))
            {
                rendered += " (value " + number + ")";
            }

            budget += rendered.Length;
            // Total rendered characters may not exceed 60000, and with the check made before
            // adding, the list holds at most 131 entries.
            if (budget > 60000 || properties.Count >= 64 * 2 + 3)
            {
                throw new InvalidOperationException("Legacy descriptions exceed their preview bound.");
            }
            properties.Add(rendered);
        }

        return properties.ToArray();
    }

    /// <summary>
    /// Identifies the built-in radius formatter by method identity, without invoking it.
    /// </summary>
    private static bool LegacyRadiusShown(Delegate function)
    {
        if (function is null)
        {
            return false;
        }

        Delegate[] invocations = function.GetInvocationList();
        System.Reflection.MethodInfo expected = typeof(PassiveTree.LootAffixes).GetMethod(
            "RadiusShown",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly,
            null,
            new[] { typeof(float) },
            null);
        // A match needs one static invocation whose module and metadata token equal those of
        // RadiusShown(float) returning string; multicast or instance delegates never match.
        return invocations.Length == 1 && invocations[0].Target is null && expected is not null
            && expected.ReturnType == typeof(string) && invocations[0].Method.Module == expected.Module
            && invocations[0].Method.MetadataToken == expected.MetadataToken;
    }

    private static string LegacyModifierLabel(string reference, string value)
    {
        LegacyModReference(reference);
        // The reference has the form name|source|tags. For "FireDamage|Gear|melee,two_hand" with
        // value 5 the result is "5 Gear Fire Damage (melee, two hand)"; a source of "Native" is
        // omitted and empty tags add no brackets.
        string[] reference_parts = reference.Split('|');
        // The indexing relies on the reference having at least three parts after
        // LegacyModReference.
        string source = reference_parts[1] == "Native" ? "" : LegacyWords(reference_parts[1]) + " ";
        string tags = reference_parts[2].Length == 0 ? "" : " (" + string.Join(", ", reference_parts[2].Split(',').Select(LegacyWords)) + ")";
        return value + " " + source + LegacyWords(reference_parts[0]) + tags;
    }

    /// <summary>
    /// Turns identifiers into spaced words: '_', '-' and '.' become spaces and a space is inserted
    /// before an upper-case letter after a lower-case one, so "fireDamage" becomes "fire Damage"
    /// and "HTTPServer" is unchanged.
    /// </summary>
    private static string LegacyWords(string value)
    {
        StringBuilder text = new();
        char previous = ' ';
        foreach (char character in value)
        {
            if (character == '_' || character == '-' || character == '.')
            {
                text.Append(' ');
                // Resetting previous to a space stops a following capital from adding a second
                // space, as in "a_B" giving "a B".
                previous = ' ';
            }
            else
            {
                if (char.IsUpper(character) && char.IsLower(previous))
                {
                    text.Append(' ');
                }
                text.Append(character);
                previous = character;
            }
        }
        return text.ToString();
    }

    [SuppressMessage("Maintainability", "CA1502", Justification = "Legacy loot rules have one validation protocol.")]
    [SuppressMessage("Maintainability", "CA1506", Justification = "Legacy loot rules have one validation protocol.")]
    private static void LegacyLine(PassiveTree.Loot.UniqueItems.Line line, int depth, ref int budget, JArray bindings, JArray projection, HashSet<string> duplicate, LegacyProjectionContext context)
    {
        // Depth runs from 0, so seven nesting levels are allowed; budget counts every line visited
        // across the whole recursion and fails past 256. A leaf without oneOf choices must name a
        // valid affix id.
        if (line is null || depth > 6 || ++budget > 256 || line.Pool is null || line.OneOf is null
            || line.Pool.Count > 1024 || line.OneOf.Count > 128 || line.Count is < 1 or > 128
            || line.OneOf.Count == 0 && !MarketplaceItemsCodec.Id(line.Affix, 128))
        {
            throw MarketplaceItemsCodec.Bad();
        }

        JArray oneOf = new();
        foreach (PassiveTree.Loot.UniqueItems.Line choice in line.OneOf)
        {
            // Choices are projected before the line's own shape is known, so nested limits are
            // enforced even for leaves.
            LegacyLine(choice, depth + 1, ref budget, bindings, oneOf, duplicate, context);
        }

        // A line with choices becomes a pure oneOf node carrying only its weight; its own pool,
        // range and affix are not projected or bound.
        if (line.OneOf.Count > 0)
        {
            projection.Add(new JObject { ["oneOf"] = oneOf, ["weightBits"] = LegacyBits(line.Weight) });
            return;
        }

        PassiveTree.LootAffixes.Def definition = PassiveTree.LootAffixes.Find(line.Affix) ?? throw MarketplaceItemsCodec.Bad();
        JArray pool = new();
        foreach (PassiveTree.Loot.UniqueItems.PoolEntry entry in line.Pool)
        {
            if (entry is null)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            string reference = string.IsNullOrEmpty(entry.Ref) ? null : entry.Ref;
            pool.Add(new JObject
            {
                ["reference"] = reference is null ? JValue.CreateNull() : new JValue(LegacyString(reference, 128)),
                ["minimumBits"] = LegacyBits(entry.Min),
                ["maximumBits"] = LegacyBits(entry.Max),
                ["weightBits"] = LegacyBits(entry.Weight)
            });
            // Each pool entry also becomes a binding; an empty reference string is treated as no
            // reference.
            LegacyAdd(definition, reference, entry.Min, entry.Max, bindings, duplicate, context);
        }

        if (line.Pool.Count == 0)
        {
            // Without a pool, a reference domain binds every reference in it with a 0..0 range, an
            // explicit range binds once without reference, and otherwise the affix's default
            // binding is used.
            if (!string.IsNullOrEmpty(line.Ref))
            {
                foreach (string reference in LegacyDomain(line.Ref))
                {
                    LegacyAdd(definition, reference, 0, 0, bindings, duplicate, context);
                }
            }
            else if (line.HasRange)
            {
                LegacyAdd(definition, null, line.Min, line.Max, bindings, duplicate, context);
            }
            else
            {
                LegacyAddDefault(definition, bindings, duplicate, context);
            }
        }

        // Leaf projection records floats as bits so comparisons are exact, and includes an empty
        // oneOf array to keep the shape uniform.
        projection.Add(new JObject
        {
            ["affix"] = line.Affix,
            ["count"] = line.Count,
            ["hasRange"] = line.HasRange,
            ["minimumBits"] = LegacyBits(line.Min),
            ["maximumBits"] = LegacyBits(line.Max),
            ["weightBits"] = LegacyBits(line.Weight),
            ["refDomain"] = LegacyString(line.Ref, 32),
            ["distinct"] = line.Distinct,
            ["pool"] = pool,
            ["oneOf"] = oneOf
        });
    }
}
