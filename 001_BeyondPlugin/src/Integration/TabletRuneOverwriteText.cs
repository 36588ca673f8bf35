/*
 * Builds the tooltip text for Rift Tablets. EmpoweredTabletText.FrozenEffects turns a decoded
 * snapshot into a plain summary. EmpoweredTabletTooltip binds private members of the native
 * ItemTooltip by reflection and patches its BuildCore with Harmony. For Tablets, the prefix saves
 * and clears the thread-static allShown flag, the postfix rewrites the finished model with Tablet
 * rows, and the finalizer restores the flag. Fallback builds a rich-text tooltip of its own when
 * binding failed or the native tooltip runs in plain mode; otherwise it hands back the native text
 * unchanged.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Beyond.Core;
using HarmonyLib;

internal static class EmpoweredTabletText
{
    /// <summary>
    /// Throws ArgumentException carrying the decoder's failure text when the snapshot does not
    /// decode. The title checks Uber before Corrupted before an empty affix list, so a plain Tablet
    /// at tier 5 with no affixes starts as "Rift · Tier 5 baseline".
    /// </summary>
    internal static string FrozenEffects(EmpoweredRiftSnapshot snapshot)
    {
        if (!EmpoweredTabletRules.TryDecode(snapshot, out var modifiers, out var failure))
            throw new ArgumentException(failure, nameof(snapshot));
        var text = new StringBuilder(modifiers.IsUber ? "Uber Empowered Rift" :
            modifiers.IsCorrupted ? "Corrupted Empowered Rift" :
            modifiers.AffixCount == 0 ? "Rift" : "Empowered Rift")
            .Append(" · Tier ").Append(modifiers.RiftTier).Append(" baseline");
        // Walks the snapshot's modifiers in their stored order and skips ids the rule table does
        // not know. Each line shows the decoded effective roll and its pair, not the stored raw
        // value, so corruption and Uber strengthening are reflected.
        foreach (var applied in snapshot.Modifiers)
        {
            if (!EmpoweredTabletRules.ById.TryGetValue(applied.Id, out var descriptor)) continue;
            var first = modifiers.EffectiveRoll(descriptor.Id);
            var second = modifiers.EffectivePair(descriptor.Id);
            text.Append("\n")
                .Append(EmpoweredTabletRunes.DescribeStat(descriptor.Stat, first))
                .Append("; ")
                .Append(EmpoweredTabletRunes.DescribeStat(descriptor.PairedStat, second));
        }
        return text.ToString();
    }
}

internal static class EmpoweredTabletTooltip
{
    /// <summary>
    /// The native tooltip type whose nested Model and Affix types and private statics are bound by
    /// Prepare.
    /// </summary>
    private static readonly Type Native = typeof(PassiveTree.UI.ItemTooltip);

    /// <summary>
    /// Keyed by exact field name and filled by Prepare. Apply and Row index these directly, and
    /// they only run after Prepare has returned true.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, FieldInfo> ModelFields =
        new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, FieldInfo> AffixFields =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Reflection handles cached by Prepare. They are null until binding succeeds.
    /// </summary>
    private static MethodInfo? _buildCore;
    private static MethodInfo? _details;
    private static FieldInfo? _allShown;
    private static FieldInfo? _plain;
    private static FieldInfo? _lootTint;
    private static ConstructorInfo? _affixConstructor;
    /// <summary>
    /// Set only as the last step of a complete binding, so a failed Prepare is retried in full on
    /// its next call. _warned limits the failure warning to one message per session.
    /// </summary>
    private static bool _ready;
    private static bool _warned;

    /// <summary>
    /// Carries the saved allShown value from Prefix to Finalizer. The default value has Affected
    /// false, so calls for non-Tablet items leave the flag untouched.
    /// </summary>
    private readonly struct DetailScope
    {
        internal readonly bool Affected;
        internal readonly bool Previous;

        internal DetailScope(bool previous)
        {
            Affected = true;
            Previous = previous;
        }
    }

    private static bool Prepare()
    {
        if (_ready) return true;
        try
        {
            // Any exception from the contract check or from the lookups below lands in the catch
            // block. There it becomes a single warning and a false result, which also keeps the
            // Harmony patch from being applied.
            EmpoweredTabletRunes.RequireContract();
            var model = Native.GetNestedType("Model", BindingFlags.NonPublic) ??
                throw new MissingMemberException("The native tooltip model is unavailable.");
            var affix = Native.GetNestedType("Affix", BindingFlags.NonPublic) ??
                throw new MissingMemberException("The native tooltip affix is unavailable.");
            _buildCore = Pov6Compatibility.StaticMethod(Native, "BuildCore",
                model, typeof(ItemDrop.ItemData));
            _details = Pov6Compatibility.StaticMethod(Native, "get_Details", typeof(bool));
            _allShown = Field(Native, "allShown", typeof(bool), true, false);
            // Prefix and Finalizer save and restore allShown around one BuildCore call. That only
            // holds while the field stays per-thread, so any other shape aborts the binding.
            if (!_allShown.IsDefined(typeof(ThreadStaticAttribute), false))
                throw new MissingFieldException("The native tooltip detail scope changed.");
            _plain = Field(Native, "Plain", typeof(bool), true, false);
            _lootTint = Field(Native, "LootTint", typeof(UnityEngine.Color), true, true);
            // The text fields must be writable instance strings, because Apply overwrites each of
            // them.
            foreach (var name in new[] { "Kind", "TypeWord", "TypeKey", "Name", "Desc", "UseHint", "Tags" })
                ModelFields[name] = Field(model, name, typeof(string));
            // The list fields are read-only instance fields. Apply therefore clears and refills
            // the existing list objects instead of assigning new ones.
            ModelFields["AttackTags"] = Field(model, "AttackTags", typeof(System.Collections.Generic.List<string>), false, true);
            ModelFields["Affixes"] = Field(model, "Affixes",
                typeof(System.Collections.Generic.List<>).MakeGenericType(affix), false, true);
            ModelFields["Implicits"] = Field(model, "Implicits",
                typeof(System.Collections.Generic.List<>).MakeGenericType(affix), false, true);
            ModelFields["Unknown"] = Field(model, "Unknown",
                typeof(System.Collections.Generic.List<string>), false, true);
            foreach (var name in new[] { "Name", "Effect", "Kind" })
                AffixFields[name] = Field(affix, name, typeof(string));
            foreach (var name in new[] { "Tint", "Accent" })
                AffixFields[name] = Field(affix, name, typeof(UnityEngine.Color));
            foreach (var name in new[] { "Modified", "PlainEffect", "Sealed" })
                AffixFields[name] = Field(affix, name, typeof(bool));
            AffixFields["SealedAge"] = Field(affix, "SealedAge", typeof(float));
            // Row needs a parameterless constructor, public or not, to create native affix rows.
            _affixConstructor = affix.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, Type.EmptyTypes, null) ??
                throw new MissingMethodException("The native tooltip affix constructor changed.");
            _ready = true;
            return true;
        }
        catch (Exception error)
        {
            Warn(error);
            return false;
        }
    }

    /// <summary>
    /// Matches only fields declared on the owner itself, with the exact type, static-ness and
    /// read-only-ness expected. Anything else throws MissingFieldException naming Owner.field.
    /// </summary>
    private static FieldInfo Field(Type owner, string name, Type type,
        bool isStatic = false, bool readOnly = false)
        => owner.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
            BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } field &&
            field.FieldType == type && field.IsStatic == isStatic && field.IsInitOnly == readOnly
                ? field
                : throw new MissingFieldException("The inspected native tooltip field changed: " +
                    owner.Name + "." + name);

    /// <summary>
    /// Reports only the first failure, using the innermost exception's message.
    /// </summary>
    private static void Warn(Exception error)
    {
        if (_warned) return;
        _warned = true;
        BeyondPlugin.Instance?.WarnForWorld(
            "Empowered Tablet native tooltip unavailable: " + error.GetBaseException().Message);
    }

    /// <summary>
    /// Rewrites a model that BuildCore has already filled. When details is true, rows also carry
    /// modifier names and roll ranges.
    /// </summary>
    private static void Apply(object model, ItemDrop.ItemData item, bool details)
    {
        ModelFields["Tags"].SetValue(model, "");
        ((System.Collections.IList)ModelFields["AttackTags"].GetValue(model)!).Clear();
        bool uber = EmpoweredTabletItem.IsUber(item);
        bool usable = !PassiveTree.Identify.Unidentified(item);
        var rows = new System.Collections.Generic.List<object>();
        // Loading happens in two stages, capture then decode. Whichever stage fails supplies the
        // reason that Description shows for unsupported Tablets.
        bool loaded = EmpoweredTabletItem.TryCaptureModifiers(item, out var captured, out var reason);
        EmpoweredTabletModifiers? modifiers = null;
        if (loaded)
            loaded = EmpoweredTabletRules.TryDecodeModifiers(captured!, out modifiers, out reason);
        if (loaded)
        {
            // For each known modifier, Single finds the one envelope affix whose rune id matches.
            // Zero matches or several matches throw, and the Postfix catch reports that exception.
            var envelope = PassiveTree.Loot.GearEnvelope.Of(item);
            foreach (var applied in captured!)
            {
                if (!EmpoweredTabletRules.ById.TryGetValue(applied.id, out var descriptor)) continue;
                var sealedAffix = envelope.Affixes.Single(a =>
                    EmpoweredTabletRunes.TryRead(a, out var read, out _) && read.id == descriptor.Id);
                string description = details ? L.Text(descriptor.Name) : "";
                // The base-roll line appears only for corrupted rolls. It shows the raw stored
                // value next to its paired value.
                if (details && modifiers!.HasCorruptedRolls)
                    description += "\n" + L.Format("Base roll: {0} / {1}",
                        Number(applied.values[0], descriptor.IsCount),
                        Number(descriptor.PairValue(applied.values[0]), descriptor.PairedIsCount));
                rows.Add(Row(Effect(descriptor, applied.values[0], modifiers!, details),
                    description, uber, PassiveTree.Loot.ItemSeal.Is(item, sealedAffix),
                    PassiveTree.Loot.ItemSeal.Since(item)));
            }
        }
        else
        {
            // Unreadable modifiers collapse into a single unmodified, unsealed row. Its text
            // depends on whether the item is identified.
            rows.Add(Row(usable ? L.Text("Unsupported Tablet properties. The original was kept.") :
                L.Text("Unidentified"), "", false, false, 999f));
        }
        ModelFields["Kind"].SetValue(model, L.Text("Rift · Tablet"));
        ModelFields["TypeWord"].SetValue(model, L.Text("Tablet"));
        ModelFields["TypeKey"].SetValue(model, "tablet");
        ModelFields["Name"].SetValue(model, ItemName(item));
        ModelFields["Desc"].SetValue(model, Description(item, loaded, usable, reason!, modifiers));
        ModelFields["UseHint"].SetValue(model, UseHint(item, usable));
        var affixes = (System.Collections.IList)ModelFields["Affixes"].GetValue(model)!;
        affixes.Clear();
        foreach (var row in rows) affixes.Add(row);
        var implicits = (System.Collections.IList)ModelFields["Implicits"].GetValue(model)!;
        implicits.Clear();
        // The tier implicit is added only when a tier can be read. The implicit list is cleared
        // either way.
        if (EmpoweredTabletItem.TryTier(item, out int tier))
            implicits.Add(Row(L.Format("Rift Tier: T{0}", tier),
                details ? L.Text("Baseline tier before explicit modifiers. Corruption raises this implicit.") : "",
                false, false, 999f));
        ((System.Collections.IList)ModelFields["Unknown"].GetValue(model)!).Clear();
    }

    /// <summary>
    /// Creates one native affix row. Tint and Accent both take the native static LootTint, Kind
    /// stays empty and PlainEffect is always true.
    /// </summary>
    private static object Row(string text, string detail, bool modified,
        bool sealedAffix, float sealedAge)
    {
        var row = _affixConstructor!.Invoke(null);
        AffixFields["Name"].SetValue(row, text);
        AffixFields["Effect"].SetValue(row, detail);
        AffixFields["Kind"].SetValue(row, "");
        var tint = (UnityEngine.Color)_lootTint!.GetValue(null)!;
        AffixFields["Tint"].SetValue(row, tint);
        AffixFields["Accent"].SetValue(row, tint);
        AffixFields["Modified"].SetValue(row, modified);
        AffixFields["PlainEffect"].SetValue(row, true);
        AffixFields["Sealed"].SetValue(row, sealedAffix);
        AffixFields["SealedAge"].SetValue(row, sealedAge);
        return row;
    }

    /// <summary>
    /// Returns two lines, the primary stat and its paired stat, both from effective values. With
    /// details, corrupted Tablets show the range CorruptedMinimum(raw) to CorruptedMaximum, with
    /// the pair mapped through PairEffectiveValue. Other Tablets show the tier-1 range,
    /// strengthened when Uber.
    /// </summary>
    private static string Effect(EmpoweredTabletDescriptor descriptor, int raw,
        EmpoweredTabletModifiers modifiers, bool details)
    {
        int first = modifiers.EffectiveRoll(descriptor.Id);
        int second = modifiers.EffectivePair(descriptor.Id);
        string primary = LocalizedStat(descriptor.Stat, first);
        string pair = LocalizedStat(descriptor.PairedStat, second);
        if (details)
        {
            if (modifiers.HasCorruptedRolls)
            {
                int minimum = descriptor.CorruptedMinimum(raw);
                int maximum = descriptor.CorruptedMaximum;
                primary += Range(minimum, maximum, descriptor.IsCount);
                pair += Range(descriptor.PairEffectiveValue(minimum),
                    descriptor.PairEffectiveValue(maximum), descriptor.PairedIsCount);
            }
            else
            {
                int minimum = descriptor.TierMinimum(1);
                int maximum = descriptor.TierMaximum(1);
                primary += Range(Effective(minimum, descriptor.IsCount, modifiers.IsUber),
                    Effective(maximum, descriptor.IsCount, modifiers.IsUber), descriptor.IsCount);
                pair += Range(Effective(descriptor.PairValue(minimum), descriptor.PairedIsCount, modifiers.IsUber),
                    Effective(descriptor.PairValue(maximum), descriptor.PairedIsCount, modifiers.IsUber),
                    descriptor.PairedIsCount);
            }
        }
        return primary + "\n" + pair;
    }

    /// <summary>
    /// Only Uber Tablets strengthen values; every other value passes through unchanged.
    /// </summary>
    private static int Effective(int raw, bool count, bool uber)
        => uber ? EmpoweredTabletRules.EmpoweredStrengthen(raw, count) : raw;

    private static string LocalizedStat(EmpoweredTabletStat stat, int value)
        => L.Format(EmpoweredTabletRunes.Describe(stat, "{0}"),
            Number(value, EmpoweredTabletRules.IsCount(stat)));

    private static string ItemName(ItemDrop.ItemData item)
        => L.Text(EmpoweredTabletItem.DisplayName(item));

    /// <summary>
    /// Counts print as plain integers. Any other value is in hundredths of a percent, so 1250
    /// prints "12.5%" and 300 prints "3%". The invariant culture keeps "." as the decimal mark.
    /// </summary>
    private static string Number(int value, bool count)
        => count ? value.ToString(CultureInfo.InvariantCulture) :
            (value / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// For example, minimum 500, maximum 1000 and count false give "
    /// &lt;color=#FFFFFF&gt;(5%–10%)&lt;/color&gt;".
    /// </summary>
    private static string Range(int minimum, int maximum, bool count)
        => " <color=#FFFFFF>(" + Number(minimum, count) + "–" + Number(maximum, count) + ")</color>";

    /// <summary>
    /// A reserved Tablet shows the reserved message whether or not it is identified.
    /// </summary>
    private static string UseHint(ItemDrop.ItemData item, bool identified)
        => !EmpoweredTabletItem.Reserved(item)
            ? identified ? L.Text("Right-click in your inventory or use a hotbar slot to open its Rift.") :
                L.Text("Identify this Tablet before using it.")
            : L.Text("Reserved for the current opening.");

    /// <summary>
    /// Lines are always added in a fixed order: baseline, consumption rule, use hint, then any shop
    /// preview. Unidentified Tablets stop there. Unsupported ones add only the resolved reason.
    /// Supported ones go on to corruption, Uber or crafting notes, the Balrog note above tier 10
    /// and the Alt hint.
    /// </summary>
    private static string Description(ItemDrop.ItemData item, bool supported, bool identified,
        string reason, EmpoweredTabletModifiers? modifiers)
    {
        var text = new StringBuilder(EmpoweredTabletItem.TryTier(item, out int tier)
            ? L.Format(EmpoweredTabletItem.IsPlain(item)
                ? "Opens a Rift with a Tier {0} baseline." : "Opens an Empowered Rift with a Tier {0} baseline.", tier)
            : L.Text("This Tablet has an unsupported implicit tier. Its original was kept."))
            .Append("\n").Append(L.Text("Consumed when the first participant enters; an unused opening keeps the Tablet."))
            .Append("\n").Append(UseHint(item, identified));
        // Any missing link in the plugin, runtime, client or shop chain yields an empty preview,
        // and nothing is appended.
        string preview = BeyondPlugin.Instance?.Runtime?.Client?.Shop.TabletPreviewRequirement(item) ?? "";
        if (preview.Length != 0) text.Append("\n").Append(preview);
        if (!identified) return text.ToString();
        if (!supported) return text.Append("\n").Append(L.Resolve(reason)).ToString();
        // Reaching this point means decoding succeeded, so modifiers is non-null here.
        if (modifiers!.HasCorruptedRolls)
            text.Append("\n").Append(L.Text("Corrupted rolls: each modifier had a 25% chance to fall, 15% to stay and 60% to rise, up to 150% of its normal range maximum. Corruption added one difficulty modifier."));
        if (EmpoweredTabletItem.IsUber(item))
        {
            // The Uber strength note is left out for corrupted rolls, whose own note was already
            // added above.
            if (!modifiers.HasCorruptedRolls)
                text.Append("\n").Append(L.Text("Uber: all modifier effects are 25% stronger, with an additional difficulty modifier."));
            text.Append("\n").Append(L.Text("Further rune changes are unavailable."));
        }
        else if (PassiveTree.ItemCorruption.Is(item))
            text.Append("\n").Append(L.Text("Corrupted: this Tablet remains usable. Further rune changes are unavailable."));
        else
            text.Append("\n").Append(L.Text("Use existing runes to craft its modifiers.")).Append(" ")
                .Append(CorruptionWarning());
        if (tier > 10)
            text.Append("\n").Append(L.Text("Each boss checkpoint has a 10% chance to encounter Balrog."));
        text.Append("\n").Append(L.Text("Hold Alt to see both roll ranges."));
        return text.ToString();
    }

    /// <summary>
    /// Appends the current shatter chance as the "destroy" weight's share of all seven outcome
    /// weights, with negative weights counted as zero. Weights totalling 20 with destroy at 3 give
    /// "15%". A non-finite weight, a zero total or a forced corruption outcome returns the base
    /// warning alone.
    /// </summary>
    private static string CorruptionWarning()
    {
        string warning = L.Text("Surviving corruption adds one difficulty modifier and raises the tier by 1–2, up to T12. Each modifier rolls independently: 25% lower, 15% unchanged, 60% higher. The Tablet may shatter.");
        // A live probability total of zero means there is no chance to quote.
        double total = 0d; double destroy = 0d;
        foreach (string outcome in new[] { "nothing", "reshape", "implicit", "tiers", "destroy", "fill", "transform" })
        {
            float weight = PassiveTree.Tunables.Of("corrupt.w." + outcome);
            if (!float.IsFinite(weight)) return warning;
            double value = Math.Max(0f, weight);
            total += value;
            if (outcome == "destroy") destroy = value;
        }
        return total <= 0d || PassiveTree.ItemCorruption.Forced.HasValue ? warning :
            warning + " " + L.Format("Current shatter chance: {0}%.",
                (100d * destroy / total).ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Non-Tablets get the original text back.
    /// </summary>
    internal static string Fallback(ItemDrop.ItemData item, string original)
    {
        if (!EmpoweredTabletItem.Is(item)) return original;
        // When the native binding works and plain mode is off, the patched native tooltip is used,
        // so the original is returned. A full text is built here only when binding failed or Plain
        // is true.
        if (Prepare() && !(bool)_plain!.GetValue(null)!) return original;
        bool loaded = EmpoweredTabletItem.TryCaptureModifiers(item, out var captured, out var reason);
        bool usable = !PassiveTree.Identify.Unidentified(item);
        EmpoweredTabletModifiers? modifiers = null;
        if (loaded)
            loaded = EmpoweredTabletRules.TryDecodeModifiers(captured!, out modifiers, out reason);
        // No native detail flag is read here, so holding either Alt key decides whether ranges are
        // shown.
        bool alt = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt) ||
            UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt);
        // The item name is wrapped in the RGB hex of its rarity's name colour.
        var rarity = PassiveTree.Rarity.Of(PassiveTree.Rarity.Of(item));
        var text = new StringBuilder("<color=#").Append(
            UnityEngine.ColorUtility.ToHtmlStringRGB(rarity.Name)).Append(">")
            .Append(ItemName(item)).Append("</color>\n");
        if (EmpoweredTabletItem.TryTier(item, out int tier)) text.Append(L.Format("Rift Tier: T{0}", tier)).Append("\n");
        text.Append(Description(item, loaded, usable, reason!, modifiers));
        // Modifier blocks follow the description, separated by blank lines. Unknown ids are
        // skipped, as in Apply.
        if (loaded)
            foreach (var applied in captured!)
                if (EmpoweredTabletRules.ById.TryGetValue(applied.id, out var descriptor))
                    text.Append("\n\n").Append(Effect(descriptor, applied.values[0], modifiers!, alt));
        return text.ToString();
    }

    /// <summary>
    /// Harmony applies this patch only if Prepare binds every native member. TargetMethod then
    /// hands over the cached BuildCore, which is non-null by that point.
    /// </summary>
    [HarmonyPatch]
    private static class NativeModel
    {
        // ItemTooltip.BuildCore(ItemData) -> Model.
        private static bool Prepare() => EmpoweredTabletTooltip.Prepare();
        private static MethodBase TargetMethod() => _buildCore!;
        /// <summary>
        /// For Tablets, saves the current allShown value in __state and clears the flag for the
        /// duration of BuildCore.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData item, out DetailScope __state)
        {
            __state = default;
            if (!EmpoweredTabletItem.Is(item)) return;
            __state = new DetailScope((bool)_allShown!.GetValue(null)!);
            _allShown.SetValue(null, false);
        }

        /// <summary>
        /// Reads the native Details getter to decide on detail rows. A failure inside Apply is
        /// warned about once and does not propagate.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, object __result)
        {
            if (!EmpoweredTabletItem.Is(item)) return;
            try { EmpoweredTabletTooltip.Apply(__result, item, (bool)_details!.Invoke(null, null)!); }
            catch (Exception error) { EmpoweredTabletTooltip.Warn(error); }
        }

        /// <summary>
        /// Runs even when BuildCore throws, so the saved flag is always restored for Tablets. It
        /// returns the exception unchanged, so any error still propagates.
        /// </summary>
        private static Exception? Finalizer(DetailScope __state, Exception? __exception)
        {
            if (__state.Affected) _allShown!.SetValue(null, __state.Previous);
            return __exception;
        }
    }
}
