/*
 * Adds Empowered Tablet affixes to the native loot catalogue and patches native rune crafting so
 * that Tablets roll, craft and corrupt only under their own rules. Register first checks the
 * native assembly contract. It then registers one attribute and one affix per descriptor, and
 * ConfigureOwnedRows rewrites each catalogue row and records its tier objects. Most patch classes
 * gate on Patchable and pass straight through unless the item is a Tablet. Thread-static flags
 * carry context between nested native calls, and CorruptionAttempts keeps one prepared corruption
 * per item so that a repeated native Corrupt call replays the same result. Magic crafting and
 * corruption both work on a detached clone, check that only permitted metadata changed, and only
 * then copy the result onto the real item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;

namespace Beyond.Plugin.Integration;

internal static class EmpoweredTabletRunes
{
    /// <summary>
    /// The only item tag a Tablet reports, and the only AllowAny entry a Tablet catalogue row may
    /// carry. SeparatePool uses it to split Tablet affixes from every other pool.
    /// </summary>
    internal const string Tag = "mellarel.beyond.tablet";
    /// <summary>
    /// Catalogue rows are looked up under this prefix plus the descriptor id, for example
    /// "ext.mellarel.beyond.tablet.fire", while the affix itself is registered with the unprefixed
    /// attribute id.
    /// </summary>
    private const string NativePrefix = "ext.mellarel.beyond.";
    /// <summary>
    /// Private instance field of ItemTags. RequireContract checks that it is a non-static
    /// HashSet&lt;string&gt; before TabletTags writes into it.
    /// </summary>
    private static readonly FieldInfo TagSet = typeof(ItemTags).GetField("set", BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// Maps the catalogue affix id to its descriptor. Register fills it, and TryRead,
    /// ConfigureOwnedRows and ApplyCorruptedModifiers use it to recognise Tablet rows.
    /// </summary>
    private static readonly Dictionary<string, EmpoweredTabletDescriptor> Definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Descriptor id mapped to the integer stat that CustomStats resolved. It is used to confirm
    /// that catalogue rows and rolled mods point at the registered attribute.
    /// </summary>
    private static readonly Dictionary<string, int> Stats = new(StringComparer.Ordinal);
    /// <summary>
    /// Survives a failed Register, so a retry does not try to register the same attribute a second
    /// time.
    /// </summary>
    private static readonly HashSet<string> RegisteredStats = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches a single ItemTags holding only Tag, so every ItemTags.Of call for a Tablet returns
    /// the same instance.
    /// </summary>
    private static readonly Dictionary<string, ItemTags> Tags = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the TierDef objects created by ConfigureOwnedRows. TabletTierEligibility matches them
    /// by reference, which is why the set is cleared on each rebuild.
    /// </summary>
    private static readonly HashSet<LootCatalog.TierDef> OwnedTiers = new();
    /// <summary>
    /// Weak table keyed on the item instance, so entries disappear with the item. It holds a
    /// prepared corruption so that repeated Corrupt calls on an unchanged item reuse one outcome.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, CorruptionAttempt> CorruptionAttempts = new();
    /// <summary>
    /// Reflection handles resolved in RequireContract. They are used either as Harmony target
    /// methods or through Invoke for private native helpers.
    /// </summary>
    private static MethodInfo? _pickCorruption, _vaultCraft, _rollCount, _raise;
    /// <summary>
    /// _contract caches a successful contract check. _registered marks a completed Register.
    /// _registering blocks reentry and tells CatalogueReload to skip while Register does the
    /// configuring itself.
    /// </summary>
    private static bool _contract, _registered, _registering;
    /// <summary>
    /// One corruption decision for one item. Before is the packed item at preparation time,
    /// Candidate is the custom data to install, and Error is a failure that is re-thrown on every
    /// later attempt.
    /// </summary>
    private sealed class CorruptionAttempt
    {
        internal CorruptionAttempt(string before) => Before = before;
        internal readonly string Before;
        internal ItemCorruption.Outcome Outcome;
        internal Dictionary<string, string>? Candidate;
        internal string? Error;
        internal string Detail = "", Feedback = "";
    }
    /// <summary>
    /// Wraps feedback text in a reference type so that it can be stored as a ConditionalWeakTable
    /// value.
    /// </summary>
    private sealed class CorruptionResult
    {
        internal CorruptionResult(string text) => Text = text;
        internal readonly string Text;
    }
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, CorruptionResult> CorruptionFeedback = new();
    /// <summary>
    /// Holds the last base exception message from registration or the contract check. It is empty
    /// only after Register succeeds.
    /// </summary>
    internal static string Failure { get; private set; } = "Empowered Rift rune crafting is still preparing.";
    /// <summary>
    /// ThreadStatic gives each thread its own flags. _tabletRoll marks native calls that have a
    /// Tablet argument, _inVaultCraft marks a vault craft of a Tablet, and _preparingMagic blocks
    /// nested PrepareMagic calls.
    /// </summary>
    [ThreadStatic] private static bool _tabletRoll, _inVaultCraft, _preparingMagic;
    internal static bool Ready => _registered;

    internal static void Register()
    {
        // Returns early while a registration is running or after success. After a failure, a later
        // call retries the whole sequence.
        if (_registering || _registered) return;
        _registering = true;
        try
        {
            // The contract is checked before anything is registered, so a mismatched native
            // assembly throws before any attribute or affix is added.
            RequireContract();
            LootCatalog.Ensure();
            foreach (EmpoweredTabletDescriptor descriptor in EmpoweredTabletRules.Descriptors)
            {
                // For example, descriptor "tablet.fire" gives the attribute
                // "mellarel.beyond.tablet.fire", which is also used as the affix Id below.
                string attributeId = "mellarel.beyond." + descriptor.Id;
                if (!RegisteredStats.Contains(attributeId))
                {
                    // Percent is set for non-count descriptors, matching the divisor of 100
                    // applied to their values.
                    var attribute = new Valheiman.Api.CustomAttribute
                    {
                        Id = attributeId,
                        Text = EffectText(descriptor),
                        Percent = !descriptor.IsCount,
                        Flag = false
                    };
                    if (!Valheiman.Api.Attributes.Register(attribute))
                        throw new InvalidOperationException("The Tablet attribute identity is unavailable: " + descriptor.Id);
                    RegisteredStats.Add(attributeId);
                }
                // Registration is confirmed by looking the stat up again. Its integer value is
                // kept for the identity checks in ConfigureOwnedRows and TryRead.
                if (!CustomStats.Find(attributeId, out Stat stat))
                    throw new InvalidOperationException("The Tablet attribute registration did not verify.");
                Stats[descriptor.Id] = (int)stat;

                string affixId = NativePrefix + descriptor.Id;
                if (LootCatalog.Find(affixId) == null)
                {
                    // Descriptor values are divided by Divisor. A percent descriptor whose tier
                    // minimum is 500 registers Min 5, while count descriptors keep their raw
                    // value. The level range and weight make the row available at any item level.
                    var affix = new Valheiman.Api.CustomAffix
                    {
                        Id = attributeId,
                        Attribute = attributeId,
                        Prefix = descriptor.Side == EmpoweredTabletAffixSide.Prefix,
                        Min = descriptor.TierMinimum(1) / Divisor(descriptor),
                        Max = descriptor.TierMaximum(1) / Divisor(descriptor),
                        Step = descriptor.Step / Divisor(descriptor),
                        Weight = 100,
                        MinLevel = 0,
                        MaxLevel = 100000,
                        ItemTags = new List<string> { Tag }
                    };
                    if (!Valheiman.Api.Attributes.AddAffix(affix))
                        throw new InvalidOperationException("The Tablet affix registration did not complete: " + descriptor.Id);
                }
                // Recorded even when the row already existed, so a retried Register rebinds the
                // descriptor to its catalogue id.
                Definitions[affixId] = descriptor;

            }
            // Throws if any recorded row is missing or has a changed identity. In that case
            // _registered stays false.
            ConfigureOwnedRows();
            _registered = true;
            Failure = "";
        }
        catch (Exception e)
        {
            // Attributes already added stay in RegisteredStats, so the next Register skips them
            // and only retries the remaining steps.
            _registered = false;
            Failure = e.GetBaseException().Message;
        }
        finally { _registering = false; }
    }

    internal static void RequireContract()
    {
        // Only success is cached. A failed check throws and is repeated in full by the next
        // caller.
        if (_contract) return;
        // The named capabilities must be present, and the assembly returned must be the one that
        // defines RuneActions.
        Assembly native = Pov6Compatibility.Require("Empowered Rift rune crafting", "attributes", "affixes.custom", "affixes.catalog", "items.details");
        // The plugin must be loaded under this exact id and version string, otherwise nothing is
        // patched or registered.
        if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out BepInEx.PluginInfo plugin)
            || plugin.Metadata.Version.ToString() != "6.0.16"
            || native != typeof(RuneActions).Assembly)
            throw new InvalidOperationException("Empowered Rift rune crafting requires the inspected Path of Valheiman 6.0.16 build.");
        // Hashes the native assembly file with SHA-256 and formats it as uppercase hex with the
        // dashes removed. Any file whose digest differs from the fixed value fails the contract.
        using (var stream = File.OpenRead(native.Location))
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (actual != "EE9454B56868FCC17FCC12B667C739AB33A35D364B40B4AAF551D76EF5FC27ED")
                throw new InvalidOperationException("The installed PoV rune implementation differs from the inspected build.");
        }

        if (TagSet?.FieldType != typeof(HashSet<string>) || TagSet.IsStatic)
            throw new MissingFieldException("The native item-tag contract changed.");
        // Each StaticMethod call looks up a static method by name, return type and parameter
        // types. The patch targets and invoked helpers used below are all resolved here.
        Pov6Compatibility.StaticMethod(typeof(Rarity), "CanHave", typeof(bool), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(ItemTags), "Of", typeof(ItemTags), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(RuneActions), "CanTarget", typeof(bool), typeof(string), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(RuneActions), "Apply", typeof(bool), typeof(string), typeof(ItemDrop.ItemData), typeof(string).MakeByRefType(), typeof(string).MakeByRefType(), typeof(Inventory));
        _raise = Pov6Compatibility.StaticMethod(typeof(RuneActions), "Raise", typeof(bool), typeof(ItemDrop.ItemData), typeof(ItemRarity), typeof(ItemRarity), typeof(System.Random), typeof(float), typeof(string), typeof(string).MakeByRefType(), typeof(string).MakeByRefType());
        _rollCount = Pov6Compatibility.StaticMethod(typeof(LootRoller), "RollCount", typeof(int), typeof(System.Random), typeof(List<LootCatalog.CountWeight>));
        // Raise and RollCount are reached only through reflection, so they are required to still
        // be private.
        if (!_raise.IsPrivate || !_rollCount.IsPrivate)
            throw new MissingMethodException("The inspected native Magic crafting helpers changed visibility.");
        Pov6Compatibility.StaticMethod(typeof(LootRoller), "ReforgeMagic", typeof(bool), typeof(ItemDrop.ItemData), typeof(float), typeof(System.Random), typeof(string).MakeByRefType());
        Pov6Compatibility.StaticMethod(typeof(LootRoller), "AddAffix", typeof(bool), typeof(ItemDrop.ItemData), typeof(string), typeof(LootCatalog.Place?), typeof(float), typeof(System.Random), typeof(string).MakeByRefType());
        Pov6Compatibility.StaticMethod(typeof(ItemCorruption), "Corrupt", typeof(ItemCorruption.Outcome), typeof(ItemDrop.ItemData), typeof(System.Random), typeof(bool));
        _pickCorruption = Pov6Compatibility.StaticMethod(typeof(ItemCorruption), "Pick", typeof(ItemCorruption.Outcome), typeof(System.Random), typeof(bool));
        if (!_pickCorruption.IsPrivate)
            throw new MissingMethodException("The inspected native corruption picker changed visibility.");
        _vaultCraft = Pov6Compatibility.StaticMethod(typeof(RuneChest), "Craft", typeof(bool), typeof(Container), typeof(Inventory), typeof(string), typeof(ItemDrop.ItemData), typeof(string).MakeByRefType(), typeof(string).MakeByRefType());
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.UI.CorruptionFx), "Shatter", typeof(void), typeof(InventoryGrid), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(ItemSockets), "CanHave", typeof(bool), typeof(ItemDrop.ItemData));
        // Set only after every check above has passed.
        _contract = true;
    }

    /// <summary>
    /// Used as the Prepare hook of the patch classes. Returning false makes Harmony skip that patch
    /// class and records the reason in Failure.
    /// </summary>
    private static bool Patchable()
    {
        try { RequireContract(); return true; }
        catch (Exception e) { Failure = e.GetBaseException().Message; return false; }
    }

    private static void ConfigureOwnedRows()
    {
        // Cleared first so that tier objects from a previous catalogue load no longer count as
        // Tablet tiers.
        OwnedTiers.Clear();
        foreach (KeyValuePair<string, EmpoweredTabletDescriptor> item in Definitions)
        {
            EmpoweredTabletDescriptor descriptor = item.Value;
            LootCatalog.AffixDef definition = LootCatalog.Find(item.Key)
                ?? throw new InvalidOperationException("A Tablet affix row was lost during native catalogue loading.");
            // Before any edit, the row must have one mod bound to the registered stat, target
            // Armour, and allow exactly the Tablet tag.
            if (definition.Mods.Count != 1
                || (int)definition.Mods[0].Stat != Stats[descriptor.Id]
                || definition.Target != LootCatalog.Target.Armour
                || definition.AllowAny.Length != 1
                || definition.AllowAny[0] != Tag)
                throw new InvalidOperationException("A Tablet affix identity changed; no item was modified.");
            definition.Group = descriptor.Group;
            // Fire, frost and lightning rows also join their elemental family. Every row keeps Tag
            // as a family.
            definition.Families = descriptor.Id switch
            {
                "tablet.fire" => new[] { "fire", Tag },
                "tablet.frost" => new[] { "frost", Tag },
                "tablet.lightning" => new[] { "lightning", Tag },
                _ => new[] { Tag }
            };
            // Percentage stats get a "%" suffix. Automatic text and level scaling are turned off,
            // so the native code shows the stored value as it is.
            definition.Text = EffectText(descriptor) + (descriptor.IsCount ? "" : "%");
            definition.AutoText = false;
            definition.Scaled = false;
            // Replaces all native tiers with a single row whose Id is "tablet". TryRead rejects
            // any affix with another tier id.
            definition.Tiers.Clear();
            for (int tier = 1; tier <= 1; tier++)
            {
                var native = new LootCatalog.TierDef
                {
                    Id = "tablet",
                    Min = descriptor.TierMinimum(tier) / Divisor(descriptor),
                    Max = descriptor.TierMaximum(tier) / Divisor(descriptor),
                    Step = descriptor.Step / Divisor(descriptor),
                    MinLevel = 0,
                    MaxLevel = 100000,
                    Weight = 100
                };
                definition.Tiers.Add(native);
                OwnedTiers.Add(native);
            }
        }
    }

    /// <summary>
    /// Converts a native rolled affix back into a Tablet modifier row. It returns false, with row
    /// null and group empty, for anything that is not an exact Tablet affix.
    /// </summary>
    internal static bool TryRead(GearEnvelope.Affix affix, out EmpoweredRiftModifierData row, out string group)
    {
        row = null!; group = "";
        // The affix must belong to a registered descriptor, be revision 1, target Armour, sit on
        // the descriptor's side, and have one mod on the "tablet" tier.
        if (!_registered || affix == null || !Definitions.TryGetValue(affix.Def, out EmpoweredTabletDescriptor descriptor)
            || affix.Rev != 1 || affix.Target != LootCatalog.Target.Armour
            || affix.Place != (descriptor.Side == EmpoweredTabletAffixSide.Prefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix)
            || affix.Mods.Count != 1 || affix.Tier != "tablet")
            return false;
        GearEnvelope.RawMod mod = affix.Mods[0];
        // scaled returns to descriptor units, and expected is the Value the native code should
        // have stored. A percent Rolled of 5 gives scaled 500 and expected 0.05. A count Rolled of
        // 2 gives 2 and 2.
        float scaled = mod.Rolled * Divisor(descriptor);
        float expected = mod.Rolled * (descriptor.IsCount ? 1f : .01f);
        // Rejects unknown or foreign mods, non-finite values, values more than 0.001 from a whole
        // number, values out of int range, and values the descriptor does not allow at tier 1.
        if (!mod.Known || mod.Stat != Stats[descriptor.Id] || mod.Form != 0 || mod.Overs.Length != 0
            || !float.IsFinite(scaled) || Math.Abs(scaled - MathF.Round(scaled)) > .001f || Math.Abs(mod.Value - expected) > .00001f
            || scaled is < int.MinValue or > int.MaxValue
            || !descriptor.OwnsValue(1, (int)MathF.Round(scaled)))
            return false;
        row = new EmpoweredRiftModifierData
        {
            id = descriptor.Id,
            tier = 1,
            values = new[] { (int)MathF.Round(scaled) }
        };
        group = descriptor.Group;
        return true;
    }

    /// <summary>
    /// Percentage descriptors are stored in hundredths of a percent, so native values are divided
    /// by 100. Count descriptors are kept as they are.
    /// </summary>
    private static float Divisor(EmpoweredTabletDescriptor descriptor) => descriptor.IsCount ? 1 : 100;
    internal static string Describe(EmpoweredTabletDescriptor descriptor, string value)
        => string.Format(EffectText(descriptor), value);

    internal static string Describe(EmpoweredTabletStat stat, string value)
        => string.Format(EffectText(stat), value);

    /// <summary>
    /// For example, a percent stat of 1250 renders as "12.5%", and a count stat of 3 renders as
    /// "3".
    /// </summary>
    internal static string DescribeStat(EmpoweredTabletStat stat, int effectiveValue)
    {
        string value = EmpoweredTabletRules.IsCount(stat)
            ? effectiveValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (effectiveValue / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
        return Describe(stat, value);
    }

    private static string EffectText(EmpoweredTabletDescriptor descriptor)
        => EffectText(descriptor.Stat);

    /// <summary>
    /// Returns a format string with a {0} placeholder for the value. An unmapped stat throws, which
    /// makes Register fail and set Failure.
    /// </summary>
    private static string EffectText(EmpoweredTabletStat stat)
        => stat switch
        {
            EmpoweredTabletStat.ItemRarity => "Increased item rarity: {0}",
            EmpoweredTabletStat.ItemQuantity => "Increased eligible item reward opportunities: {0}",
            EmpoweredTabletStat.Experience => "Increased experience: {0}",
            EmpoweredTabletStat.Gold => "Increased earned gold: {0}",
            EmpoweredTabletStat.RuneChance => "Increased rune reward chance: {0}",
            EmpoweredTabletStat.UniqueChance => "Increased eligible unique chance: {0}",
            EmpoweredTabletStat.BossExperience => "Increased boss experience: {0}",
            EmpoweredTabletStat.BossItemRarity => "Increased boss item rarity: {0}",
            EmpoweredTabletStat.PackDensity => "Increased pack density: {0}",
            EmpoweredTabletStat.EliteChance => "Increased elite encounter chance: {0}",
            EmpoweredTabletStat.ShrineChance => "Increased shrine chance: {0}",
            EmpoweredTabletStat.GuardedContainers => "Additional guarded chests: {0}",
            EmpoweredTabletStat.BloodmistChance => "Increased Bloodmist Heart chance: {0}",
            EmpoweredTabletStat.TwinBossChance => "Increased twin-boss chance: {0}",
            EmpoweredTabletStat.TabletDropChance => "Increased Tablet drop chance: {0}",
            EmpoweredTabletStat.MonsterHealth => "Increased monster health: {0}",
            EmpoweredTabletStat.MonsterDamage => "Increased monster damage: {0}",
            EmpoweredTabletStat.MonsterSpeed => "Increased monster movement speed: {0}",
            EmpoweredTabletStat.MonsterAttackSpeed => "Increased monster attack speed: {0}",
            EmpoweredTabletStat.MonsterFire => "Monster damage gained as extra fire: {0}",
            EmpoweredTabletStat.MonsterFrost => "Monster damage gained as extra frost: {0}",
            EmpoweredTabletStat.MonsterLightning => "Monster damage gained as extra lightning: {0}",
            EmpoweredTabletStat.MonsterTakenDamage => "Reduced monster damage taken: {0}",
            EmpoweredTabletStat.AdditionalModifiers => "Additional monster modifiers: {0}",
            EmpoweredTabletStat.AdditionalStars => "Additional star chance: {0}",
            EmpoweredTabletStat.BossHealth => "Increased boss health: {0}",
            EmpoweredTabletStat.HealthRegen => "Reduced health regeneration: {0}",
            EmpoweredTabletStat.StaminaRegen => "Reduced stamina regeneration: {0}",
            EmpoweredTabletStat.EitrRegen => "Reduced eitr regeneration: {0}",
            EmpoweredTabletStat.ResistancePenetration => "Additional monster resistance penetration: {0}",
            EmpoweredTabletStat.RoomHazards => "Additional room hazards: {0}",
            EmpoweredTabletStat.ProjectileVolume => "Additional supported monster projectiles: {0}",
            EmpoweredTabletStat.RarityTierBonus => "Increased equipment affix-tier weighting: {0}",
            EmpoweredTabletStat.UniqueLuck => "Luckier eligible unique values: {0}",
            EmpoweredTabletStat.UpgradeCapacity => "Extra upgrade levels on fresh equipment: {0}",
            _ => throw new InvalidOperationException("An unsupported Tablet stat cannot be registered.")
        };

    /// <summary>
    /// Builds the tag set by writing Tag straight into the private HashSet through reflection, then
    /// reuses that instance.
    /// </summary>
    private static ItemTags TabletTags()
    {
        if (!Tags.TryGetValue(Tag, out ItemTags? tags))
        {
            tags = new ItemTags();
            ((HashSet<string>)TagSet.GetValue(tags)!).Add(Tag);
            Tags[Tag] = tags;
        }
        return tags;
    }

    /// <summary>
    /// A Tablet can be changed only when supported, registered, not reserved, not Uber, not
    /// corrupted, and its modifiers can be captured under the stricter mode.
    /// </summary>
    private static bool Mutable(ItemDrop.ItemData item)
        => EmpoweredTabletItem.Supported(item) && Ready && !EmpoweredTabletItem.Reserved(item) && !EmpoweredTabletItem.IsUber(item)
            && !ItemCorruption.Is(item) && EmpoweredTabletItem.TryCaptureModifiers(item, out _, out _, true);

    internal static ItemDrop.ItemData CreateCorruptedRareDrop(int baseTier, System.Random rng, out ItemCorruption.Outcome outcome)
    {
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        ItemDrop.ItemData tablet = EmpoweredTabletItem.CreateRare(baseTier, rng);
        // The Tablet must be eligible for the Corruption rune through the normal CanTarget path,
        // which includes the RuneEligibility patch.
        if (!Ready || !RuneActions.CanTarget("PT_RuneOfCorruption", tablet))
            throw new InvalidOperationException("The fresh Rare Tablet is not eligible for native corruption.");

        // Use the native Corruption rune's PRNG order and outcome selection.
        outcome = ItemCorruption.Corrupt(tablet, rng, true);
        // An outcome outside the native enum is rejected before any result is trusted.
        if (!Enum.IsDefined(typeof(ItemCorruption.Outcome), outcome))
            throw new InvalidOperationException("The fresh Tablet's native corruption result is unsupported.");
        // A destroyed Tablet returns null, so callers must handle a null item together with the
        // Destroyed outcome.
        if (outcome == ItemCorruption.Outcome.Destroyed)
            return null!;
        // A surviving Tablet must be corrupted, carry a tier between CorruptedTier(baseTier, 1)
        // and CorruptedTier(baseTier, 2), and have readable modifiers.
        if (!ItemCorruption.Is(tablet)
            || !EmpoweredTabletItem.TryTier(tablet, out int tier)
            || tier < EmpoweredTabletTierRules.CorruptedTier(baseTier, 1)
            || tier > EmpoweredTabletTierRules.CorruptedTier(baseTier, 2)
            || !EmpoweredTabletItem.TryCaptureModifiers(tablet, out _, out _, false))
            throw new InvalidOperationException("The fresh corrupted Tablet's properties could not be verified.");
        return tablet;
    }

    /// <summary>
    /// Rebuilds a Tablet as Magic on a detached clone and copies the custom data back only after
    /// every check passes. It returns false and leaves the original unchanged on refusal.
    /// </summary>
    private static bool PrepareMagic(ItemDrop.ItemData original,
        EmpoweredTabletMagicOperation operation, float rarity, System.Random rng, out string why)
    {
        // Every early false return reports this text. why is cleared only on success.
        why = L.Text("This rune could not prepare the Tablet's properties. The Tablet and rune were kept.");
        // Blocks nested calls, so a native path that reaches back into Raise or ReforgeMagic
        // during AddAffix fails instead of recursing.
        if (_preparingMagic || rng == null) return false;
        _preparingMagic = true;
        // Keeps the original dictionary reference so the catch block can restore it if a failure
        // happens after commit.
        var before = original.m_customData;
        bool committed = false;
        string rollDetail = null!;
        try
        {
            if (!Mutable(original)
                || !RuneActions.CanTarget(operation == EmpoweredTabletMagicOperation.Magic ? "PT_RuneOfSpark" : "PT_RuneOfChange", original))
                return false;
            // packedBefore fingerprints the item. The clone gets its own dictionary so that affix
            // writes cannot reach the original.
            string packedBefore = MirrorItemFactory.Pack(original);
            ItemDrop.ItemData candidate = original.Clone();
            candidate.m_customData = new Dictionary<string, string>(original.m_customData, StringComparer.Ordinal);
            if (ReferenceEquals(candidate, original) || MirrorItemFactory.Pack(candidate) != packedBefore)
                throw new InvalidDataException("The native Tablet copy changed its identity.");

            // Round-tripping through Encode and Decode gives an independent envelope. Its guid is
            // kept, its affixes are cleared, and it is written to the candidate before the rarity
            // becomes Magic.
            GearEnvelope envelope = GearEnvelope.Decode(GearEnvelope.Of(original).Encode());
            string guid = envelope.Guid;
            envelope.Affixes.Clear();
            envelope.Write(candidate);
            Rarity.Set(candidate, ItemRarity.Magic);
            // Spark adds one fresh affix. Change rolls the native Magic count through private
            // RollCount, whose result FreshTabletCount adjusts when _tabletRoll is set.
            int fresh = operation == EmpoweredTabletMagicOperation.Magic ? 1
                : (int)_rollCount!.Invoke(null, new object[] { rng, LootCatalog.MagicCount });
            int total = EmpoweredTabletRuneRules.ResultCount(operation, fresh);
            for (int i = 0; i < total; i++)
                if (!LootRoller.AddAffix(candidate, null!, null, rarity, rng, ref rollDetail)) return false;
            // The result must still be Magic, keep the same guid, and hold rows that
            // ValidMagicResult accepts for this operation and count.
            if (Rarity.Of(candidate) != ItemRarity.Magic || GearEnvelope.Of(candidate).Guid != guid
                || !EmpoweredTabletItem.TryCaptureModifiers(candidate, out EmpoweredRiftModifierData[] rows, out _, false)
                || !EmpoweredTabletRuneRules.ValidMagicResult(operation, total, rows))
                return false;
            // Only the gear envelope and rarity keys may differ. Any other changed or added key
            // refuses the craft.
            foreach (string key in original.m_customData.Keys.Union(candidate.m_customData.Keys, StringComparer.Ordinal))
            {
                original.m_customData.TryGetValue(key, out string oldValue);
                candidate.m_customData.TryGetValue(key, out string newValue);
                if (oldValue != newValue && key is not ("pt.gear" or "pt.rarity"))
                    return false;
            }
            // Packing the candidate with the original's custom data must match packedBefore. This
            // shows that the clone differs only in custom data, and the original is rechecked as
            // unchanged and mutable.
            ItemDrop.ItemData projection = candidate.Clone();
            projection.m_customData = new Dictionary<string, string>(original.m_customData, StringComparer.Ordinal);
            if (MirrorItemFactory.Pack(projection) != packedBefore
                || MirrorItemFactory.Pack(original) != packedBefore || !Mutable(original))
                return false;

            // A fresh copy is installed. committed tells the catch block to put the old dictionary
            // back if refreshing affixes or decoration throws.
            original.m_customData = new Dictionary<string, string>(candidate.m_customData, StringComparer.Ordinal);
            committed = true;
            ItemAffixes.Invalidate(original);
            EmpoweredTabletItem.Decorate(original);
            why = null!;
            return true;
        }
        catch (Exception e)
        {
            if (committed)
            {
                original.m_customData = before;
                try { ItemAffixes.Invalidate(original); EmpoweredTabletItem.Decorate(original); }
                catch { }
            }
            UnityEngine.Debug.LogWarning("Beyond Tablet Magic crafting refused its detached result: " + e.GetBaseException().Message);
            return false;
        }
        finally { _preparingMagic = false; }
    }

    /// <summary>
    /// Accepts the listed rune ids and any native essence key. A null rune is looked up as an empty
    /// string.
    /// </summary>
    private static bool AllowedRune(string rune)
        => rune is "PT_RuneOfInsight" or "PT_RuneOfWeaving" or "PT_RuneOfSpark" or "PT_RuneOfChange" or "PT_RuneOfAscent"
            or "PT_RuneOfJarl" or "PT_GreatRuneOfOblivion" or "PT_GreatRuneOfFate" or "PT_RuneOfCorruption" or "PT_RuneOfCrimsonSeal"
            || RuneActions.Essences.ContainsKey(rune ?? "");

    /// <summary>
    /// Patches every non-generic static method of the three native types that takes an ItemData.
    /// While one runs with a Tablet argument, _tabletRoll is true, and the Finalizer restores the
    /// outer value as nested calls unwind.
    /// </summary>
    [HarmonyPatch]
    private static class NativeTabletScope
    {
        private static bool Prepare() => Patchable();
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(LootRoller), typeof(RuneActions), typeof(ItemSeal) })
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!method.ContainsGenericParameters && method.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)))
                        yield return method;
        }
        /// <summary>
        /// Priority 3000 makes this prefix run before the Tablet prefixes at 2000 and 1500, so
        /// _tabletRoll is already set when they run.
        /// </summary>
        [HarmonyPriority(3000)]
        private static void Prefix(object[] __args, out bool __state)
        {
            __state = _tabletRoll;
            _tabletRoll = __args.OfType<ItemDrop.ItemData>().Any(EmpoweredTabletItem.Is);
        }
        private static Exception Finalizer(bool __state, Exception __exception) { _tabletRoll = __state; return __exception; }
    }

    [HarmonyPatch(typeof(LootRoller), "Capacity")]
    private static class TabletCapacity
    {
        private static bool Prepare() => Patchable();
        private static void Postfix(ItemRarity r, ref int __result)
        {
            // During a Tablet roll, Rare capacity becomes 2, whatever the native value was.
            if (_tabletRoll && r == ItemRarity.Rare) __result = 2;
        }
    }

    [HarmonyPatch(typeof(LootRoller), "RollCount")]
    private static class FreshTabletCount
    {
        private static bool Prepare() => Patchable();
        /// <summary>
        /// During a Tablet roll, Rare counts are clamped to 3..4: a native 5 becomes 4 and a native
        /// 2 becomes 3. Magic counts go through FreshMagicCount.
        /// </summary>
        private static void Postfix(List<LootCatalog.CountWeight> table, ref int __result)
        {
            if (!_tabletRoll) return;
            if (ReferenceEquals(table, LootCatalog.RareCount))
                __result = Math.Clamp(__result, 3, 4);
            else if (ReferenceEquals(table, LootCatalog.MagicCount))
                __result = EmpoweredTabletRuneRules.FreshMagicCount(__result);
        }
    }

    [HarmonyPatch]
    private static class TabletEnhancement
    {
        private static bool Prepare() => Patchable();
        /// <summary>
        /// Targets the private Raise helper resolved in RequireContract.
        /// </summary>
        private static MethodBase TargetMethod() => _raise!;
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData it, ItemRarity from, ItemRarity to, System.Random rng, float rarity, string name, ref string why, ref string done, ref bool __result)
        {
            // Only a White to Magic raise of a Tablet is taken over. Every other raise runs the
            // native method.
            if (!EmpoweredTabletItem.Is(it) || from != ItemRarity.White || to != ItemRarity.Magic) return true;
            __result = PrepareMagic(it, EmpoweredTabletMagicOperation.Magic, rarity, rng, out why);
            done = __result ? L.Format("{0} is now Magic.", name) : null!;
            return false;
        }
    }

    /// <summary>
    /// Every Magic reforge of a Tablet is replaced by PrepareMagic, and the native method is
    /// skipped.
    /// </summary>
    [HarmonyPatch(typeof(LootRoller), "ReforgeMagic")]
    private static class TabletMagicReforge
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData item, float rarityBonus, System.Random rng, ref string why, ref bool __result)
        {
            if (!EmpoweredTabletItem.Is(item)) return true;
            __result = PrepareMagic(item, EmpoweredTabletMagicOperation.Reforge, rarityBonus, rng, out why);
            return false;
        }
    }

    [HarmonyPatch(typeof(Rarity), "CanHave")]
    private static class ExactMaterialAffixes
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(1500)]
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            if (!EmpoweredTabletItem.Is(item)) return true;
            // A Tablet can hold affixes only when it is supported, registration has finished, and
            // it is a single item rather than a stack.
            __result = EmpoweredTabletItem.Supported(item) && Ready && item.m_stack == 1;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemTags), "Of")]
    private static class ExactMaterialTags
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(1500)]
        private static bool Prefix(ItemDrop.ItemData item, ref ItemTags __result)
        {
            // Tablets always report the cached tag set holding only Tag, so native affix filters
            // see the Tablet pool.
            if (!EmpoweredTabletItem.Is(item)) return true;
            __result = TabletTags();
            return false;
        }
    }

    /// <summary>
    /// Tablet items see only Tablet affixes, and Tablet affixes fit only Tablet items. For example,
    /// a Tablet affix id checked against normal gear tags returns false.
    /// </summary>
    [HarmonyPatch]
    private static class SeparatePool
    {
        private static bool Prepare() => Patchable();
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(LootCatalog.AffixDef), "Fits", new[] { typeof(ItemTags), typeof(int) });
            yield return HarmonyLib.AccessTools.Method(typeof(LootCatalog.AffixDef), "FitsTags", new[] { typeof(ItemTags) });
            yield return HarmonyLib.AccessTools.Method(typeof(LootCatalog.AffixDef), "SummonOk", new[] { typeof(ItemTags) });
            yield return HarmonyLib.AccessTools.Method(typeof(LootCatalog.AffixDef), "UsableOn", new[] { typeof(ItemTags) });
        }
        [HarmonyPriority(1500)]
        private static bool Prefix(LootCatalog.AffixDef __instance, ItemTags tags, ref bool __result)
        {
            bool materialItem = tags != null && tags.Has(Tag);
            bool tabletAffix = __instance.Id != null && __instance.Id.StartsWith(NativePrefix + "tablet.", StringComparison.Ordinal);
            // When both sides agree, the native check decides. A mismatch forces false.
            if (materialItem == tabletAffix) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(LootCatalog.TierDef), "Allows")]
    private static class TabletTierEligibility
    {
        private static bool Prepare() => Patchable();
        private static bool Prefix(LootCatalog.TierDef __instance, int itemLevel, ref bool __result)
        {
            // Tablet tiers ignore every native restriction except Special and the level range,
            // which is 0..100000 for these rows.
            if (!OwnedTiers.Contains(__instance)) return true;
            __result = !__instance.Special && itemLevel >= __instance.MinLevel && itemLevel <= __instance.MaxLevel;
            return false;
        }
    }

    /// <summary>
    /// A catalogue reload can replace rows, so the Tablet fields and tiers are reapplied
    /// afterwards. Reloads during Register are skipped because Register configures the rows itself.
    /// </summary>
    [HarmonyPatch(typeof(LootCatalog), "Load")]
    private static class CatalogueReload
    {
        private static bool Prepare() => Patchable();
        private static void Postfix()
        {
            if (!_registered || _registering) return;
            try { ConfigureOwnedRows(); }
            catch (Exception e) { _registered = false; Failure = e.GetBaseException().Message; }
        }
    }

    [HarmonyPatch(typeof(ItemSockets), "CanHave")]
    private static class NoInventedSockets
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(1500)]
        private static bool Prefix(ItemDrop.ItemData it, ref bool __result)
        {
            // Tablets never report socket capacity.
            if (!EmpoweredTabletItem.Is(it)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Implicits), "Rerollable")]
    private static class NoInventedImplicits
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(1500)]
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            // Tablets never report rerollable implicits.
            if (!EmpoweredTabletItem.Is(item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(RuneActions), "CanTarget")]
    private static class RuneEligibility
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(1500)]
        private static bool Prefix(string rune, ItemDrop.ItemData it, ref bool __result)
        {
            if (!EmpoweredTabletItem.Is(it)) return true;
            // Any Tablet that cannot be changed, or any rune outside the allowed list, is refused.
            // Allowed runes then use the native check, except Crimson Seal.
            if (!Mutable(it) || !AllowedRune(rune)) { __result = false; return false; }
            if (rune == "PT_RuneOfCrimsonSeal")
            {
                // Crimson Seal needs an identified Rare Tablet with exactly four affixes, no
                // influences and no existing seal.
                __result = !Identify.Unidentified(it) && Rarity.Of(it) == ItemRarity.Rare
                    && GearEnvelope.Of(it).Affixes.Count == 4 && Influences.Of(it).Count == 0 && ItemSeal.Of(it) == null;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(RuneActions), "Apply")]
    private static class GuardNativeCraft
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(2000)]
        private static bool Prefix(string rune, ItemDrop.ItemData it, ref string why, ref string done, ref bool __result)
        {
            // Allowed crafts fall through to the native Apply. A refusal explains a reserved or
            // corrupted Tablet before falling back to a generic message.
            if (!EmpoweredTabletItem.Is(it) || (Mutable(it) && AllowedRune(rune))) return true;
            why = EmpoweredTabletItem.Reserved(it) ? "This Tablet is reserved for an opening. Cancel that opening before crafting it."
                : ItemCorruption.Is(it) ? "A corrupted Tablet cannot be modified." : "This rune cannot be used on that Tablet.";
            done = null!;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Replaces native corruption for Tablets. The outcome is picked and the result fully built
    /// once per item state, then replayed from CorruptionAttempts, so a retried call cannot roll a
    /// second result.
    /// </summary>
    [HarmonyPatch(typeof(ItemCorruption), "Corrupt")]
    private static class TabletCorruption
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData it, System.Random rng, bool allowDestroy, ref ItemCorruption.Outcome __result)
        {
            if (!EmpoweredTabletItem.Is(it)) return true;
            if (!Mutable(it))
                throw new InvalidOperationException("The exact Tablet cannot be corrupted while reserved or already Uber.");

            string packedBefore = MirrorItemFactory.Pack(it);
            // A cached attempt made for a different packed state is dropped, so a changed Tablet
            // gets a new roll.
            if (CorruptionAttempts.TryGetValue(it, out CorruptionAttempt? stale)
                && stale.Before != packedBefore)
                CorruptionAttempts.Remove(it);
            // First call for this state: pick the outcome with the native private picker, then
            // build the candidate. Any failure is stored in Error instead of thrown here.
            if (!CorruptionAttempts.TryGetValue(it, out CorruptionAttempt? attempt))
            {
                attempt = new CorruptionAttempt(packedBefore);
                CorruptionAttempts.Add(it, attempt);
                try
                {
                    attempt.Outcome = (ItemCorruption.Outcome)_pickCorruption!.Invoke(null, new object[] { rng, allowDestroy });
                    if (!Enum.IsDefined(typeof(ItemCorruption.Outcome), attempt.Outcome))
                        throw new InvalidDataException("The native corruption outcome is unsupported.");
                    PrepareCorruption(it, rng, attempt);
                }
                catch (Exception e) { attempt.Error = e.GetBaseException().Message; }
            }
            // A stored failure is re-thrown on this call and every later one, and
            // TabletCorruptionFeedback turns it into a refusal message.
            if (attempt.Error != null)
                throw new InvalidOperationException(attempt.Error);

            try
            {
                // The item must still match the state the attempt was prepared from, or nothing is
                // applied.
                if (MirrorItemFactory.Pack(it) != attempt.Before || !Mutable(it))
                    throw new InvalidOperationException("The selected Tablet changed before corruption completed.");
                if (attempt.Outcome != ItemCorruption.Outcome.Destroyed)
                {
                    it.m_customData = new Dictionary<string, string>(attempt.Candidate!, StringComparer.Ordinal);
                    ItemAffixes.Invalidate(it);
                    EmpoweredTabletItem.Decorate(it);
                }
                ItemCorruption.LastDetail = attempt.Detail;
                __result = ItemCorruption.Last = attempt.Outcome;
                // Any older feedback for the item is replaced with this attempt's text.
                CorruptionFeedback.Remove(it);
                CorruptionFeedback.Add(it, new CorruptionResult(attempt.Feedback));
                // Inside a vault craft, or after a Destroyed outcome, the attempt is kept for
                // replay. The vault boundary and shatter patches remove it later.
                if (!_inVaultCraft && attempt.Outcome != ItemCorruption.Outcome.Destroyed)
                    CorruptionAttempts.Remove(it);
            }
            catch (Exception e)
            {
                attempt.Error = e.GetBaseException().Message;
                throw;
            }
            return false;
        }
    }

    /// <summary>
    /// Builds the corrupted custom data on a clone and stores it in attempt.Candidate. It throws if
    /// the clone, the rules result or the metadata differences break any check.
    /// </summary>
    private static void PrepareCorruption(ItemDrop.ItemData original, System.Random rng, CorruptionAttempt attempt)
    {
        ItemDrop.ItemData candidate = original.Clone();
        candidate.m_customData = new Dictionary<string, string>(original.m_customData, StringComparer.Ordinal);
        if (ReferenceEquals(original, candidate) || ReferenceEquals(original.m_customData, candidate.m_customData)
            || MirrorItemFactory.Pack(candidate) != attempt.Before)
            throw new InvalidOperationException("The native Tablet clone did not preserve its properties.");
        EmpoweredTabletCorruptionResult result;
        // Maps each native outcome to the Tablet rules enum. An unknown value throws.
        EmpoweredTabletCorruptionOutcome outcome = attempt.Outcome switch
        {
            ItemCorruption.Outcome.Destroyed => EmpoweredTabletCorruptionOutcome.Destroyed,
            ItemCorruption.Outcome.Converted => EmpoweredTabletCorruptionOutcome.Converted,
            ItemCorruption.Outcome.Gained => EmpoweredTabletCorruptionOutcome.Gained,
            ItemCorruption.Outcome.Uber => EmpoweredTabletCorruptionOutcome.Uber,
            ItemCorruption.Outcome.Failed => EmpoweredTabletCorruptionOutcome.Failed,
            ItemCorruption.Outcome.Restored => EmpoweredTabletCorruptionOutcome.Restored,
            ItemCorruption.Outcome.Nothing => EmpoweredTabletCorruptionOutcome.Nothing,
            _ => throw new InvalidDataException("The native corruption outcome is unsupported.")
        };
        if (!EmpoweredTabletItem.TryCaptureModifiers(original, out EmpoweredRiftModifierData[]? beforeRows, out string error, true))
            throw new InvalidOperationException(error);
        // The rarity gives the affix count the rules start from: White 0, Magic 2, Rare 4.
        int previousCount = Rarity.Of(original) switch { ItemRarity.White => 0, ItemRarity.Magic => 2, ItemRarity.Rare => 4, _ => throw new InvalidDataException("Unsupported Tablet rarity.") };
        result = EmpoweredTabletCorruptionRules.Prepare(beforeRows!, previousCount, outcome, rng);
        if (result.Destroyed)
        {
            attempt.Feedback = L.Text("The Tablet shattered.");
        }
        else
        {
            ApplyCorruptedModifiers(candidate, result, rng);
            ItemCorruption.Set(candidate);
            // Stored as "1:<tier>". For example, RiftTier 7 writes "1:7".
            candidate.m_customData["mellarel.beyond.tablet.tier"] = "1:" + result.RiftTier.ToString(System.Globalization.CultureInfo.InvariantCulture);
            attempt.Detail = "independent modifier rolls; one added difficulty modifier";
            attempt.Feedback = result.IsUber
                ? L.Text("The Tablet became Uber. Each modifier rolled independently and one difficulty modifier was added.")
                : L.Text("Corrupted. Each modifier rolled independently and one difficulty modifier was added.");
            attempt.Feedback += " " + L.Format("Rift tier increased to T{0}.", result.RiftTier);
        }
        ItemAffixes.Invalidate(candidate);
        EmpoweredTabletItem.Decorate(candidate);
        if (!EmpoweredTabletItem.TryCaptureModifiers(candidate, out EmpoweredRiftModifierData[]? afterRows, out string afterError, false))
            throw new InvalidOperationException(afterError);
        // Only the gear envelope, the corruption flag, the Uber flag, the tier key and
        // per-modifier roll keys may change.
        foreach (string key in original.m_customData.Keys.Union(candidate.m_customData.Keys, StringComparer.Ordinal))
        {
            original.m_customData.TryGetValue(key, out string oldValue);
            candidate.m_customData.TryGetValue(key, out string newValue);
            if (oldValue != newValue
                && key is not ("pt.gear" or "pt.corrupt" or "mellarel.beyond.tablet.uber" or "mellarel.beyond.tablet.tier")
                && !key.StartsWith("mellarel.beyond.tablet.roll.", StringComparison.Ordinal))
                throw new InvalidOperationException("Corruption would change unsupported Tablet metadata. The original was kept.");
        }
        // The clone with the original's custom data must pack exactly as before, so corruption
        // changes only custom data.
        ItemDrop.ItemData projection = candidate.Clone();
        projection.m_customData = new Dictionary<string, string>(original.m_customData, StringComparer.Ordinal);
        if (MirrorItemFactory.Pack(projection) != attempt.Before)
            throw new InvalidOperationException("Corruption would change the Tablet's native identity or invested property.");
        // A copy is stored, so later changes to the clone cannot alter the cached result.
        attempt.Candidate = new Dictionary<string, string>(candidate.m_customData, StringComparer.Ordinal);
    }

    /// <summary>
    /// Adds the rules' one new difficulty affix to the item's envelope and records Uber flags and
    /// roll keys. The existing affixes must stay exactly as they were.
    /// </summary>
    private static void ApplyCorruptedModifiers(ItemDrop.ItemData item, EmpoweredTabletCorruptionResult result, System.Random rng)
    {
        EmpoweredRiftModifierData[] rows = result.Capture();
        // Single throws unless exactly one row carries the added id.
        EmpoweredRiftModifierData added = rows.Single(row => row.id == result.AddedId);
        string envelope = GearEnvelope.Of(item).Encode();
        GearEnvelope candidate = GearEnvelope.Decode(envelope);
        LootCatalog.AffixDef definition = LootCatalog.Find(NativePrefix + result.AddedId)!;
        // The added modifier must be a registered Tablet suffix.
        if (definition == null || !Definitions.TryGetValue(definition.Id, out EmpoweredTabletDescriptor descriptor)
            || descriptor.Side != EmpoweredTabletAffixSide.Suffix)
            throw new InvalidDataException("The added Tablet difficulty modifier is unsupported.");
        // Rolled with the row's single tier and the Tablet tags, then overwritten with the value
        // the rules chose.
        GearEnvelope.Affix affix = LootRoller.Rematerialize(definition, definition.Tiers.Single(), TabletTags(), rng);
        WriteTabletValue(affix, descriptor, added.values[0]);
        candidate.Affixes.Add(affix);

        // Removing the last affix from a re-decoded copy must give back the original encoding.
        // This proves the new affix was only appended.
        GearEnvelope reorder = GearEnvelope.Decode(candidate.Encode());
        reorder.Affixes.RemoveAt(reorder.Affixes.Count - 1);
        if (reorder.Encode() != envelope)
            throw new InvalidOperationException("Corruption would replace an original Tablet property. The original was kept.");
        candidate.Write(item);
        if (result.IsUber)
            item.m_customData["mellarel.beyond.tablet.uber"] = "1";
        // Each "tablet.uber-roll.<name>" row is stored as "mellarel.beyond.tablet.roll.<name>"
        // with the value "1:<value>".
        foreach (EmpoweredRiftModifierData row in rows.Where(row => row.id.StartsWith("tablet.uber-roll.", StringComparison.Ordinal)))
            item.m_customData["mellarel.beyond.tablet.roll." + row.id["tablet.uber-roll.".Length..]]
                = "1:" + row.values[0].ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    private static void WriteTabletValue(GearEnvelope.Affix affix, EmpoweredTabletDescriptor descriptor, int value)
    {
        // For example, a percent value of 750 gives Rolled 7.5 and Value 0.075, and a count value
        // of 2 gives 2 and 2.
        if (!descriptor.OwnsValue(1, value) || affix.Mods.Count != 1)
            throw new InvalidDataException("The added Tablet value is unsupported.");
        float rolled = value / Divisor(descriptor);
        affix.Mods[0].Rolled = rolled;
        affix.Mods[0].Value = rolled * (descriptor.IsCount ? 1f : .01f);
    }

    /// <summary>
    /// After the native shatter effect, a cached attempt is dropped once the destroyed Tablet is no
    /// longer in the grid's inventory, or in the local player's if there is no grid.
    /// </summary>
    [HarmonyPatch(typeof(PassiveTree.UI.CorruptionFx), "Shatter")]
    private static class NativeShatterCompleted
    {
        private static bool Prepare() => Patchable();
        private static void Postfix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!EmpoweredTabletItem.Is(item)) return;
            Inventory inventory = grid != null ? grid.GetInventory() : Player.m_localPlayer?.GetInventory()!;
            if (inventory != null && !inventory.ContainsItem(item))
                CorruptionAttempts.Remove(item);
        }
    }

    [HarmonyPatch(typeof(RuneActions), "Apply")]
    private static class TabletCorruptionFeedback
    {
        private static bool Prepare() => Patchable();
        /// <summary>
        /// After a successful Corruption rune on a Tablet, the native done text is replaced with
        /// the prepared feedback. The feedback entry is always removed.
        /// </summary>
        private static void Postfix(string rune, ItemDrop.ItemData it, bool __result, ref string done)
        {
            if (rune != "PT_RuneOfCorruption" || !EmpoweredTabletItem.Is(it)) return;
            if (__result && CorruptionFeedback.TryGetValue(it, out CorruptionResult? feedback))
                done = feedback.Text;
            CorruptionFeedback.Remove(it);
        }
        /// <summary>
        /// Swallows only exceptions whose attempt recorded an Error, and turns them into a false
        /// result with a reason. Other exceptions pass through unchanged.
        /// </summary>
        private static Exception Finalizer(string rune, ItemDrop.ItemData it, Exception __exception, ref bool __result, ref string why, ref string done)
        {
            if (__exception == null || rune != "PT_RuneOfCorruption" || !EmpoweredTabletItem.Is(it)
                || !CorruptionAttempts.TryGetValue(it, out CorruptionAttempt? attempt)
                || attempt.Error == null)
                return __exception;
            __result = false;
            done = null!;
            why = "This corruption attempt could not be completed. The Tablet and rune were kept: " + attempt.Error;
            CorruptionFeedback.Remove(it);
            return null!;
        }
    }

    /// <summary>
    /// Marks a vault craft of a Tablet so that TabletCorruption keeps its attempt. After a
    /// successful craft, a surviving attempt is dropped, and the outer flag value is restored.
    /// </summary>
    [HarmonyPatch]
    private static class NativeVaultCorruptionBoundary
    {
        private static bool Prepare() => Patchable();
        private static MethodBase TargetMethod() => _vaultCraft!;
        private static void Prefix(ItemDrop.ItemData item, out bool __state)
        {
            __state = _inVaultCraft;
            if (EmpoweredTabletItem.Is(item)) _inVaultCraft = true;
        }
        private static Exception Finalizer(ItemDrop.ItemData item, bool __result, bool __state, Exception __exception)
        {
            if (__exception == null && __result && CorruptionAttempts.TryGetValue(item, out CorruptionAttempt? attempt)
                && attempt.Outcome != ItemCorruption.Outcome.Destroyed)
                CorruptionAttempts.Remove(item);
            _inVaultCraft = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MirrorItemFactory), "CanMirror")]
    private static class MirrorReservation
    {
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData item, ref string reason, ref bool __result)
        {
            // A reserved Tablet cannot be mirrored. Unreserved Tablets use the native check.
            if (!EmpoweredTabletItem.Is(item) || !EmpoweredTabletItem.Reserved(item)) return true;
            reason = "Cancel this Tablet's opening before mirroring it.";
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(RecreationItemFactory), "CanRecreate")]
    private static class RecreationReservation
    {
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData target, ref string reason, ref bool __result)
        {
            // A reserved Tablet cannot be recreated. Unreserved Tablets use the native check.
            if (!EmpoweredTabletItem.Is(target) || !EmpoweredTabletItem.Reserved(target)) return true;
            reason = "Cancel this Tablet's opening before recreating it.";
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PassiveTree.RunicCraft.Enchants), "Fits")]
    private static class NoEquipmentEnchantments
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData it, ref bool __result)
        {
            // Tablets never accept equipment enchantments.
            if (!EmpoweredTabletItem.Is(it)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ForgeHost), "EligibleKind")]
    private static class NoLivingWeapon
    {
        private static bool Prepare() => Patchable();
        [HarmonyPriority(2000)]
        private static bool Prefix(ItemDrop.ItemData it, ref bool __result)
        {
            // Tablets are never an eligible forge host kind.
            if (!EmpoweredTabletItem.Is(it)) return true;
            __result = false;
            return false;
        }
    }
}
