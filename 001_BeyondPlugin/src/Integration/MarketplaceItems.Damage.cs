/*
 * Builds the weapon damage preview lines for a marketplace item. DamageLines first rejects
 * anything that is not an identified weapon in a supported state. It then gathers damage modifiers
 * from catalogued affixes, crafted affixes and socketed sigils, sums a quality percent, and picks
 * the base and per-level damage vectors. Those vectors come from the shared item data, from frozen
 * ascension bits, or from a live ascension that TryLocalAscensionDamage resolved for the local
 * player. Everything goes to MarketplaceDamageProjection.TryCalculate, and FormatDamage renders
 * the result. DamageThread stores _damageVersion, which TryLocalAscensionDamage compares before it
 * reflects into ItemAscension.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using PassiveTree.Loot;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems
{
    /// <summary>
    /// Throws unless the game is in play mode on the Unity synchronization context. It then
    /// requires the game capture and presentation bindings, checks that the API and gear types
    /// share one assembly and that the named plugin is loaded, and records that plugin's version
    /// for later comparison.
    /// </summary>
    static void DamageThread()
    {
        if (!Application.isPlaying ||
            SynchronizationContext.Current?.GetType().FullName !=
            "UnityEngine.UnitySynchronizationContext")
            throw new InvalidOperationException();
        RequireCaptureGame(typeof(ItemDrop).Assembly);
        MarketplacePovPresentationBinding.Require(
            "Marketplace weapon damage previews",
            "items.details", "affixes.catalog");
        if (!ReferenceEquals(
                typeof(Valheiman.Api.Items).Assembly,
                typeof(GearEnvelope).Assembly) ||
            !Chainloader.PluginInfos.TryGetValue(
                "treextr.pathofvalheiman", out PluginInfo info))
            throw new InvalidOperationException();
        _damageVersion = info.Metadata.Version.ToString();
    }

    /// <summary>
    /// Returns true only when every check passes, with resolved holding the base and per-level
    /// damage vectors. Any failure, including exceptions from reflection or AscensionField, leaves
    /// resolved null and returns false, so callers can fall back.
    /// </summary>
    static bool TryLocalAscensionDamage(
        Player owner, ItemDrop.ItemData source, string fingerprint,
        out LocalAscensionDamage resolved)
    {
        resolved = null;
        try
        {
            DamageThread();
            RequireCaptureGame(typeof(ItemDrop).Assembly);
            // The caller's fingerprint ties the result to the exact item state it rendered; it is
            // checked again after Of runs, in case the item changed meanwhile.
            if (_damageVersion != "6.0.16" || owner != Player.m_localPlayer ||
                !MarketplaceItemsLocalPreview.OwnedCell(owner, source,
                    source.m_gridPos.x, source.m_gridPos.y) ||
                MarketplaceItemsLocalPreview.Fingerprint(source) != fingerprint)
                return false;
            var db = ObjectDB.instance;
            // The size bounds on ObjectDB, plus the identity check, make sure the prefab
            // registered under this name is this item's own prefab.
            if (db == null || db.m_items == null || db.m_items.Count is < 1 or > 4096 ||
                db.m_recipes == null || db.m_recipes.Count > 8192 ||
                source.m_dropPrefab == null ||
                !ReferenceEquals(db.GetItemPrefab(source.m_dropPrefab.name), source.m_dropPrefab))
                return false;
            // Reads the private static refs and biomeCache fields of ItemAscension; the type, name
            // and sealing checks below reject any unexpected layout before the values are used.
            Type type = typeof(ItemAscension);
            FieldInfo refs = type.GetField("refs",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            FieldInfo cache = type.GetField("biomeCache",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            object references = refs?.GetValue(null);
            if (refs == null || references == null ||
                references.GetType() != refs.FieldType ||
                references.GetType().DeclaringType != type ||
                references.GetType().Name != "Refs" ||
                !references.GetType().IsSealed ||
                !WarmAscensionReferences(references, db) ||
                cache?.FieldType != typeof(Dictionary<string, Heightmap.Biome>) ||
                !(cache.GetValue(null) is Dictionary<string, Heightmap.Biome> biomes &&
                    biomes.Count <= 16384) ||
                (!biomes.ContainsKey(source.m_dropPrefab.name) &&
                    UniqueGear.Find(source.m_dropPrefab.name) == null))
                return false;
            // Only weapon classes continue: a null class, summon, and any shield: or armour: class
            // are refused.
            string id = ItemAscension.ClassOf(source.m_shared,
                source.m_dropPrefab.name);
            if (id == null || id == "summon" || id.StartsWith("shield:", StringComparison.Ordinal) ||
                id.StartsWith("armour:", StringComparison.Ordinal))
                return false;
            Type data = typeof(ItemAscension.Data);
            MethodInfo of = type.GetMethod("Of",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly, null,
                new[] { typeof(ItemDrop.ItemData) }, null);
            // Data must expose exactly twelve public fields, and the AscensionField calls below
            // name all twelve; a wrong name or type throws and is caught as false.
            if (of == null || of.ReturnType != data || !data.IsSealed || !data.IsNestedPublic ||
                data.GetFields().Length != 12)
                return false;
            FieldInfo damage = AscensionField(data, "D", typeof(HitData.DamageTypes));
            FieldInfo growth = AscensionField(data, "DL", typeof(HitData.DamageTypes));
            FieldInfo levelOnly = AscensionField(data, "LevelOnly", typeof(bool));
            AscensionField(data, "Essence", typeof(string));
            AscensionField(data, "Ref", typeof(string));
            AscensionField(data, "Biome", typeof(Heightmap.Biome));
            foreach (string field in new[] { "Dur", "DurL", "Block", "BlockL", "Defl", "DeflL" })
                AscensionField(data, field, typeof(float));
            // Of runs on a clone so the source is never touched. The clone must own a distinct
            // custom-data dictionary with equal contents while sharing the same shared data and
            // drop prefab.
            var clone = source.Clone();
            if (ReferenceEquals(clone, source) || clone.m_customData == null ||
                ReferenceEquals(clone.m_customData, source.m_customData) ||
                !SameData(clone.m_customData, source.m_customData) ||
                !ReferenceEquals(clone.m_shared, source.m_shared) ||
                clone.m_dropPrefab != source.m_dropPrefab)
                return false;
            // Clears equip and attack state on the clone before evaluating it.
            clone.m_equipped = false;
            clone.m_lastAttackTime = 0;
            clone.m_lastProjectile = null;
            // A copy of the custom data taken before Of runs, used afterwards to prove the call
            // left it unchanged.
            var original = new Dictionary<string, string>(
                clone.m_customData, StringComparer.Ordinal);
            object info = of.Invoke(null, new object[] { clone });
            // The result is refused if Of returned another type, changed data, or swapped refs
            // during the call, or if its LevelOnly flag is set.
            if (info == null || info.GetType() != data ||
                !SameData(clone.m_customData, original) ||
                MarketplaceItemsLocalPreview.Fingerprint(source) != fingerprint ||
                !ReferenceEquals(references, refs.GetValue(null)) ||
                (bool)levelOnly.GetValue(info))
                return false;
            var damageVector = (HitData.DamageTypes)damage.GetValue(info);
            var growthVector = (HitData.DamageTypes)growth.GetValue(info);
            // Non-player damage is refused because DamageVector has no slot for it and it would
            // silently drop out of the total.
            if (damageVector.m_nonPlayer != 0 || growthVector.m_nonPlayer != 0)
                return false;
            float[] d = DamageVector(damageVector);
            float[] growths = DamageVector(growthVector);
            // Every base and growth value must be finite and between 0 and 1E9 inclusive.
            if (d.Concat(growths).Any(value => !float.IsFinite(value) ||
                value < 0 || value > 1E9f))
                return false;
            resolved = new LocalAscensionDamage(d, growths);
            return true;
        }
        catch (Exception)
        {
            resolved = null;
            return false;
        }
    }

    /// <summary>
    /// Returns a public, non-static, declared instance field of the exact given type, and throws
    /// otherwise.
    /// </summary>
    static FieldInfo AscensionField(Type type, string name, Type fieldType)
    {
        FieldInfo value = type.GetField(name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (value == null || value.IsStatic || value.FieldType != fieldType)
            throw new InvalidOperationException();
        return value;
    }

    /// <summary>
    /// Checks that the Refs instance has exactly seven public instance fields and points at this
    /// ObjectDB with a matching item count. It needs 1 to 4096 Row entries, each with a valid M
    /// array, and an eight-entry Curve whose arrays start at zero. Cells, Count and RefRow must
    /// each be eight dictionaries of bounded size.
    /// </summary>
    static bool WarmAscensionReferences(object refs, ObjectDB db)
    {
        var type = refs.GetType();
        if (type.GetFields(BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.DeclaredOnly).Length != 7 ||
            !ReferenceEquals(Value("Db", refs, type), db) ||
            Value("Items", refs, type) is not int uniques ||
            uniques != db.m_items.Count ||
            Value("Rows", refs, type) is not IList rows || rows.Count is < 1 or > 4096 ||
            Value("Curve", refs, type) is not Array curve || curve.Length != 8)
            return false;
        foreach (object valid in curve)
            if (!Valid(valid, 8, true))
                return false;
        foreach (object item in rows)
            if (item == null || item.GetType().DeclaringType != typeof(ItemAscension) ||
                item.GetType().Name != "Row")
                return false;
            else
            {
                var m = item.GetType().GetField("M",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (!Valid(m?.GetValue(item), 8, false))
                    return false;
            }
        // RefRow values must be one of the rows above, compared through AscensionRowIdentity
        // rather than default equality.
        HashSet<object> rowIdentities = new HashSet<object>(rows.Cast<object>(),
            AscensionRowIdentity.Instance);
        foreach (string name in new[] { "Cells", "Count", "RefRow" })
        {
            if (Value(name, refs, type) is not Array arrays || arrays.Length != 8)
                return false;
            foreach (object arrayValue in arrays)
            {
                if (arrayValue is not IDictionary map || map.Count > 4096)
                    return false;
                foreach (DictionaryEntry entry in map)
                {
                    // Keys must pass MarketplaceItemsCodec.Plain with a limit of 128. Cells values
                    // must be valid ending arrays, Count values integers from 1 to 4096, and
                    // RefRow values known rows.
                    if (entry.Key is not string id || !MarketplaceItemsCodec.Plain(id, 128) ||
                        (name == "Cells" && !Valid(entry.Value, 8, false)) ||
                        (name == "Count" && (entry.Value is not int count || count is < 1 or > 4096)) ||
                        (name == "RefRow" && (entry.Value == null || !rowIdentities.Contains(entry.Value))))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns an empty array for non-weapons and for a zero total, one notice for unidentified
    /// items, and DamageUnavailable for unsupported states. result stays null unless TryCalculate
    /// produced one, and validation failures throw to the caller.
    /// </summary>
    static string[] DamageLines(MarketplaceItemsItem item, ItemDrop.ItemData source,
        JObject row, out MarketplaceDamageProjection.Result result,
        bool local = false, LocalAscensionDamage resolved = null)
    {
        result = null;
        var tags = ItemTags.Of(source);
        if (!tags.Has("weapon"))
            return Array.Empty<string>();
        if (item.State?.Unidentified == true)
            return new[] { L.Text("Unidentified. Weapon damage remains hidden.") };
        // && binds tighter than ||, so a Kind 2 ascension is unavailable only when this is not a
        // local preview or no resolved damage was supplied.
        if (item.WorldLevel != 0 || item.State?.Ascension?.Kind == 2 &&
            (!local || resolved == null) || tags.Has("kind.Scepters") ||
            source.m_shared.m_damages.m_nonPlayer != 0 ||
            source.m_shared.m_damagesPerLevel.m_nonPlayer != 0)
            return DamageUnavailable();
        List<MarketplaceDamageProjection.Modifier> mods = new();
        float gear = 0;
        // Only affixes with Target 0 count. Each must match its catalog definition's revision,
        // modifier count, and every modifier's stat, form and subject list, or the method throws.
        foreach (MarketplaceItemsAffix affix in item.Gear?.Affixes ??
                 Array.Empty<MarketplaceItemsAffix>())
        {
            if (affix.Target != 0)
                continue;
            var definition = LootCatalog.Find(affix.Definition);
            if (definition == null || definition.Rev != affix.Revision ||
                definition.Mods.Count != affix.Modifiers.Length)
                throw new InvalidOperationException();
            for (int m = 0; m < affix.Modifiers.Length; m++)
            {
                MarketplaceItemsModifier modifier = affix.Modifiers[m];
                LootCatalog.ModTemplate template = definition.Mods[m];
                if (modifier.Stat != (int)template.Stat ||
                    modifier.Form != (int)template.Form ||
                    !modifier.Subjects.SequenceEqual((template.Overs ??
                        Array.Empty<PassiveTree.Subject>()).Select(value => (int)value)))
                    throw new InvalidOperationException();
                // Values of stat 924 with a form other than 3 add to the gear quality total; stat
                // 12 becomes a damage modifier. Shaped templates are refused for both.
                if (modifier.Stat == 924 && modifier.Form != 3)
                {
                    if (template.HasShape)
                        throw new InvalidOperationException();
                    gear += MarketplaceItemsCodec.Float(modifier.ValueBits);
                }
                if (modifier.Stat == 12)
                {
                    if (template.HasShape)
                        throw new InvalidOperationException();
                    DamageMod(mods, modifier.Form, modifier.ValueBits, modifier.Subjects);
                }
            }
        }
        // This check runs after the affix loop, so an affix mismatch throws before a legacy-affix
        // item reports unavailable.
        if (item.State?.LegacyAffixes != null)
            return DamageUnavailable();
        foreach (MarketplaceItemsCraftAffix craft in item.State?.Enhancements?.CraftAffixes ??
                 Array.Empty<MarketplaceItemsCraftAffix>())
            if (craft.Stat == 12)
            {
                // Crafted damage affixes must have From 0 and no gates.
                if (craft.From != 0 || craft.Gates.Length != 0)
                    throw new InvalidOperationException();
                DamageMod(mods, craft.Form, craft.ValueBits, craft.Subjects);
            }
        // Implicit quality comes from the tunable when there is no row, otherwise from the row's
        // corruption qualityBits, and is rounded half to even.
        int implicitQuality = item.State?.Corruption?.Implicit == "quality"
            ? DamageRound(row == null
                ? PassiveTree.Tunables.Of("corrupt.imp-quality")
                : MarketplaceItemsCodec.Float((uint)DamageStateRules(row)["corruption"]!["qualityBits"]!))
            : 0;
        if (!float.IsFinite(gear) || Math.Abs(gear) > 1000)
            throw new InvalidOperationException();
        // Example: quality 3, gear 4.5 (rounds to 4), implicit 0 and craft marks 1 give 8.
        // Negative gear is clamped to 0, and checked throws on overflow.
        int percent = checked(item.Quality + Math.Max(0, DamageRound(gear)) +
            implicitQuality + (item.State?.CraftMarks?.Quality ?? 0));
        SocketDamage(mods, item.State, source, row, local);
        float[] d = DamageVector(source.m_shared.m_damages);
        float[] growth = DamageVector(source.m_shared.m_damagesPerLevel);
        // A Kind 1 ascension replaces both vectors with its stored bits; locally resolved damage
        // overrides either source and is also treated as frozen.
        bool grownFrozen = item.State?.Ascension is { Kind: 1 };
        if (grownFrozen)
        {
            d = item.State.Ascension.DamageBits.Select(MarketplaceItemsCodec.Float).ToArray();
            growth = item.State.Ascension.DamagePerLevelBits.Select(MarketplaceItemsCodec.Float).ToArray();
        }
        if (local && resolved != null)
        {
            d = resolved.Damage;
            growth = resolved.Growth;
            grownFrozen = true;
        }
        // Base damage defaults to 1, and base growth defaults to base damage.
        float baseDamage = item.BaseValues.DamageBits.HasValue
            ? MarketplaceItemsCodec.Float(item.BaseValues.DamageBits.Value) : 1;
        float baseGrowth = item.BaseValues.DamagePerLevelBits.HasValue
            ? MarketplaceItemsCodec.Float(item.BaseValues.DamagePerLevelBits.Value) : baseDamage;
        if (!MarketplaceDamageProjection.TryCalculate(d, growth, percent, baseDamage, baseGrowth,
                grownFrozen, mods, out result) || result == null)
            return DamageUnavailable();
        return result.Total <= 0 ? Array.Empty<string>() : FormatDamage(result);
    }

    /// <summary>
    /// Emits a header and the total, then each component above zero except Chop and Pickaxe
    /// (indices 4 and 5). Names follow the DamageVector order.
    /// </summary>
    internal static string[] FormatDamage(MarketplaceDamageProjection.Result result)
    {
        List<string> lines = new()
        {
            L.Text("Item damage (before character effects)"),
            L.Format("Total damage: {0}", DamageNumber(result.Total)),
        };
        string[] names =
        {
            "Damage", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire",
            "Frost", "Lightning", "Poison", "Spirit",
        };
        for (int index = 0; index < names.Length; index++)
            if ((index < 4 || index > 5) && result[index] > 0)
                lines.Add(L.Format("{0}: {1}", L.Text(names[index]),
                    DamageNumber(result[index])));
        return lines.ToArray();
    }

    /// <summary>
    /// Prefers stateRules over rules and throws when neither is a JSON object.
    /// </summary>
    static JObject DamageStateRules(JObject row)
    {
        JToken definition = row["semantic"]?["familyDefinition"];
        return ((definition?["stateRules"] ?? definition?["rules"]) as JObject) ??
            throw new InvalidOperationException();
    }

    /// <summary>
    /// Adds one flat modifier per socket holding a sigil whose line is Local. In a local preview
    /// the live sockets come from the API (at most 36, no nulls) and their kinds must match the
    /// decoded cells; otherwise the stored kinds and sigils are read through
    /// MarketplaceDamageSocketPolicy.
    /// </summary>
    static void SocketDamage(List<MarketplaceDamageProjection.Modifier> mods,
        MarketplaceItemsState state, ItemDrop.ItemData source, JObject row, bool local)
    {
        MarketplaceItemsSocketsState raw = state?.Sockets;
        if (raw == null)
            return;
        MarketplaceItemsSocketPreview.Row[] cells;
        if (local)
        {
            IReadOnlyList<SocketInfo> sockets = Valheiman.Api.Items.Sockets(source);
            if (sockets == null || sockets.Count > 36 || sockets.Any(cell => cell == null))
                throw new InvalidOperationException();
            if (sockets.Count == 0)
                return;
            if (!MarketplaceItemsSocketPreview.TryRead(raw.StoredKinds,
                    sockets.Select(cell => cell.Sigil).ToArray(), sockets.Count, out cells))
                throw new InvalidOperationException();
            for (int index = 0; index < cells.Length; index++)
                if (sockets[index].Kind != MarketplaceItemsSocketPreview.ApiKind(cells[index].Kind))
                    throw new InvalidOperationException();
        }
        else
        {
            bool weapon = row != null && ((bool?)DamageStateRules(row)["canSockets"]).GetValueOrDefault();
            if (!MarketplaceDamageSocketPolicy.TryRead(
                    raw.StoredKinds, raw.Sigils, weapon,
                    state?.Corruption?.Implicit == "socket", out cells))
                throw new InvalidOperationException();
        }
        // Any socketed sigil needs an item slot, which also makes slot.Value safe in the loop.
        BossSigils.Slot? slot = BossSigils.SlotOf(source);
        if (slot == null && cells.Any(cell => cell.Sigil != null))
            throw new InvalidOperationException();
        // For example, a sigils implicit worth 0.2 gives a scale of 1.2; without that implicit the
        // scale is 1.
        float scale = 1 + (state?.Corruption?.Implicit == "sigils"
            ? (row == null
                ? PassiveTree.Tunables.Of("corrupt.imp-sigils")
                : MarketplaceItemsCodec.Float((uint)DamageStateRules(row)["corruption"]!["sigilsBits"]!))
            : 0);
        foreach (MarketplaceItemsSocketPreview.Row cell in cells)
        {
            if (cell.Sigil == null)
                continue;
            // SingleOrDefault throws if more than one line matches this sigil and slot, and a
            // missing line throws just below.
            BossSigils.Line line = BossSigils.Lines.SingleOrDefault(value =>
                value.Sigil == cell.Sigil && value.Slots.Contains(slot.Value));
            if (line == null)
                throw new InvalidOperationException();
            if (line.LocalBuild != null)
                throw new InvalidOperationException();
            if (!line.Local)
                continue;
            string kind = cell.Sigil switch
            {
                "PT_SigilOfFire" => "fire",
                "PT_SigilOfFrost" => "frost",
                "PT_SigilOfLightning" => "lightning",
                "PT_SigilOfPoison" => "poison",
                _ => "",
            };
            // Each line must be the matching element's .weapon line with power exactly 15 and 20,
            // no fixed values and no steady values; only the first power is used.
            if (kind.Length == 0 || line.Id != kind + ".weapon" ||
                line.Power.Length != 2 || line.Power[0] != 15 || line.Power[1] != 20 ||
                line.Fixed.Length != 0 || line.Steady is { Length: > 0 })
                throw new InvalidOperationException();
            // Each word is the element's index in DamageVector: 6 fire, 7 frost, 8 lightning, 9
            // poison.
            int word = kind switch
            {
                "fire" => 6,
                "frost" => 7,
                "lightning" => 8,
                _ => 9,
            };
            // Example: a 'd' socket at scale 1 gives 15 × 1.5 × 0.01 = 0.225; any other kind gives
            // 0.15. The value is added as a form 0 modifier masked to that one element.
            float value = line.Power[0] * ((cell.Kind == 'd' ? 1.5f : 1) * scale) * 0.01f;
            mods.Add(new MarketplaceDamageProjection.Modifier(0, 1 << word, value));
        }
    }

    /// <summary>
    /// Allows at most 256 modifiers, 32 subject ids and forms 0 to 3. Every id must be a defined
    /// Subject, and the set must include DamageAll. Bit w of the mask is set when the slotted scope
    /// for DamageVector index w, which is DamageAll alone when the DamageSubjects entry is 0, both
    /// fits and accepts the subjects.
    /// </summary>
    static void DamageMod(List<MarketplaceDamageProjection.Modifier> mods,
        int form, uint bits, int[] ids)
    {
        if (mods.Count >= 256 || ids == null || ids.Length > 32 || form is < 0 or > 3)
            throw new InvalidOperationException();
        PassiveTree.Subject[] subjects = ids.Select(value =>
        {
            if (!Enum.IsDefined(typeof(PassiveTree.Subject), value))
                throw new InvalidOperationException();
            return (PassiveTree.Subject)value;
        }).ToArray();
        if (!subjects.Contains(PassiveTree.Subject.DamageAll))
            throw new InvalidOperationException();
        int mask = 0;
        for (int word = 0; word < 11; word++)
        {
            PassiveTree.Subjects scope = DamageSubjects[word] == 0
                ? PassiveTree.Subjects.Of(PassiveTree.Subject.DamageAll).Slotted()
                : PassiveTree.Subjects.Of(PassiveTree.Subject.DamageAll,
                    DamageSubjects[word]).Slotted();
            if (scope.FitsAll(subjects) && scope.Accepts(subjects))
                mask |= 1 << word;
        }
        mods.Add(new MarketplaceDamageProjection.Modifier(form, mask,
            MarketplaceItemsCodec.Float(bits)));
    }

    /// <summary>
    /// This order fixes the indices used by FormatDamage names, sigil words and modifier masks.
    /// </summary>
    static float[] DamageVector(HitData.DamageTypes damage) =>
        new[]
        {
            damage.m_damage, damage.m_blunt, damage.m_slash, damage.m_pierce,
            damage.m_chop, damage.m_pickaxe, damage.m_fire, damage.m_frost,
            damage.m_lightning, damage.m_poison, damage.m_spirit,
        };

    /// <summary>
    /// Rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4; non-finite values and magnitudes
    /// above 1E6 throw.
    /// </summary>
    static int DamageRound(float value)
    {
        if (!float.IsFinite(value) || Math.Abs(value) > 1E6f)
            throw new InvalidOperationException();
        return (int)Math.Round(value, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Uses the same half-to-even rounding and the invariant culture, with no decimals.
    /// </summary>
    static string DamageNumber(float value) =>
        Math.Round(value, MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture);

    static string[] DamageUnavailable() =>
        new[] { L.Text("Weapon damage could not be calculated safely for this item.") };

    /// <summary>
    /// Accepts only a double array of the given length with finite values from 0 to 100, at most
    /// six decimals, and strict increases. With after set, the first entry must be 0 and the second
    /// must therefore be positive. Without it, the last entry must be exactly 100, for example 5,
    /// 10, … 100.
    /// </summary>
    static bool Valid(object value, int count, bool after)
    {
        double[] y = value as double[];
        if (y == null || y.Length != count)
            return false;
        int index = 0;
        if (after)
        {
            if (y[0] != 0)
                return false;
            index = 1;
        }
        double previous = 0;
        for (; index < count; index++)
        {
            if (!double.IsFinite(y[index]) || y[index] < 0 || y[index] > 100 ||
                Math.Round(y[index], 6) != y[index] ||
                (index != 0 && y[index] <= previous))
                return false;
            previous = y[index];
        }

        return after || y[^1] == 100;
    }
}
