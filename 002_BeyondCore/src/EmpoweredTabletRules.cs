/*
 * Validates a Tablet's stored modifier rows, decodes them into capped stat totals and rolls the
 * values those rows carry. A row is either a descriptor affix from the Descriptors table or an
 * intrinsic: the tier row, the Uber marker, an Uber Balrog eligibility row or a per-affix Uber
 * roll marker. TryDecodeRows sits behind every public decode. It reads the intrinsics first and
 * checks how they combine, then admits each affix under group and rarity limits. Each affix adds
 * its effective value to its own stat and a derived value to the stat Pair names, and each total
 * is clamped with Cap or the corrupted budgets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    public static class EmpoweredTabletRules
    {
        public const string Revision = "beyond-empowered-tablet-rules-1";
        public const string UberId = "tablet.uber";
        public const string UberRollPrefix = "tablet.uber-roll.";
        public const int MaximumCommonAffixes = 0;
        public const int MaximumMagicAffixes = 2;
        public const int MaximumRareAffixes = 4;
        public const int MaximumCorruptedAffixes = 5;
        public const int TierCount = 1;
        public const double CorruptionFactor = 1.25;

        /// <summary>
        /// Raises a value by a quarter using long arithmetic, with counts rounding up and others
        /// rounding down: a count of 3 becomes 4, a count of 1 becomes 2 and 1001 becomes 1251.
        /// Negative input, or a result above int.MaxValue, throws.
        /// </summary>
        public static int EmpoweredStrengthen(int value, bool isCount)
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            long product = (long)value * 5L;
            long strengthened = isCount ? (product + 3L) / 4L : product / 4L;
            if (strengthened > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(value));
            return (int)strengthened;
        }

        /// <summary>
        /// Ceilings for summed totals on Tablets without per-affix rolls; count stats have small
        /// caps from 4 to 6, and an undefined stat throws.
        /// </summary>
        public static int Cap(EmpoweredTabletStat stat)
        {
            switch (stat)
            {
                case EmpoweredTabletStat.RewardRarity:
                case EmpoweredTabletStat.PackDensity:
                case EmpoweredTabletStat.TwinBossChance:
                case EmpoweredTabletStat.ExtraStars: return 10000;
                case EmpoweredTabletStat.Experience:
                case EmpoweredTabletStat.FireDamage:
                case EmpoweredTabletStat.FrostDamage:
                case EmpoweredTabletStat.LightningDamage: return 5000;
                case EmpoweredTabletStat.Quantity:
                case EmpoweredTabletStat.RuneChance:
                case EmpoweredTabletStat.UniqueChance:
                case EmpoweredTabletStat.EliteChance:
                case EmpoweredTabletStat.Damage: return 7500;
                case EmpoweredTabletStat.BossExperience:
                case EmpoweredTabletStat.BossRarity:
                case EmpoweredTabletStat.ShrineChance:
                case EmpoweredTabletStat.BloodmistChance:
                case EmpoweredTabletStat.Health:
                case EmpoweredTabletStat.AffixTierWeight: return 15000;
                case EmpoweredTabletStat.Gold:
                case EmpoweredTabletStat.BossHealth: return 20000;
                case EmpoweredTabletStat.TabletDropChance: return 2000;
                case EmpoweredTabletStat.MovementSpeed:
                case EmpoweredTabletStat.Resistance: return 5000;
                case EmpoweredTabletStat.StaminaRecoveryPenalty:
                case EmpoweredTabletStat.EitrRecoveryPenalty: return 4000;
                case EmpoweredTabletStat.AttackSpeed:
                case EmpoweredTabletStat.Penetration: return 2500;
                case EmpoweredTabletStat.HealthRecoveryPenalty: return 4000;
                case EmpoweredTabletStat.ExtraChests:
                case EmpoweredTabletStat.HazardCount:
                case EmpoweredTabletStat.Potential: return 6;
                case EmpoweredTabletStat.ExtraModifiers:
                case EmpoweredTabletStat.ExtraProjectiles: return 4;
                case EmpoweredTabletStat.LuckyUnique: return 5;
                default: throw new ArgumentOutOfRangeException(nameof(stat));
            }
        }

        public static int CorruptedCap(EmpoweredTabletStat stat)
        {
            // The uint cast rejects negative stats along with values past the table.
            if ((uint)stat >= (uint)CorruptedBudgets.Values.Length) throw new ArgumentOutOfRangeException(nameof(stat));
            return CorruptedBudgets.Values[(int)stat];
        }

        /// <summary>
        /// Exactly the shape TryDecodeRows accepts for the Uber intrinsic: tier 1 and the single
        /// value 1.
        /// </summary>
        public static EmpoweredRiftModifierData UberMarker()
        {
            return new EmpoweredRiftModifierData
            {
                id = UberId,
                tier = TierCount,
                values = new[] { 1 }
            };
        }

        public static EmpoweredRiftModifierData UberRollMarker(string descriptorId, int effective)
        {
            // The effective value must be a step multiple from Step to CorruptedMaximum. The id
            // swaps the tablet. prefix, which every descriptor id has, for UberRollPrefix, so
            // tablet.rarity becomes tablet.uber-roll.rarity, which TryDecodeRows maps back.
            if (descriptorId == null || !ById.TryGetValue(descriptorId, out EmpoweredTabletDescriptor descriptor)
                || effective < descriptor.Step || effective > descriptor.CorruptedMaximum || effective % descriptor.Step != 0)
                throw new ArgumentException("Invalid per-affix Uber roll.");
            return new EmpoweredRiftModifierData
            {
                id = UberRollPrefix + descriptorId.Substring("tablet.".Length),
                tier = TierCount,
                values = new[] { effective }
            };
        }

        public static int RollCorruptedValue(EmpoweredTabletDescriptor descriptor, int raw, Random rng)
        {
            if (descriptor == null || !descriptor.OwnsValue(TierCount, raw))
                throw new ArgumentException("Invalid original Tablet roll.", nameof(descriptor));
            if (rng == null) throw new ArgumentNullException(nameof(rng));

            // One draw in 100 picks a band: 0 to 24 gives the lower band, 25 to 39 keeps raw, and
            // 40 to 99 gives the band above raw. For rarity (step 100, maximum 5000) with raw
            // 2000, the lower band is 1000 to 1900 and the upper band 2100 to 7500.
            int roll = rng.Next(100);
            int minimum;
            int maximum;
            if (roll < 25)
            {
                minimum = descriptor.CorruptedMinimum(raw);
                maximum = descriptor.CorruptedLowerMaximum(raw);
                // The lower band can be empty for small counts: chests at raw 1 give a minimum of
                // 1 and a lower maximum of 0, so raw comes back after a single draw.
                if (maximum < minimum) return raw;
            }
            else if (roll < 40) return raw;
            else
            {
                // The upper band starts one step above raw, so returning raw itself is left to the
                // 15 percent middle case.
                minimum = raw + descriptor.Step;
                maximum = descriptor.CorruptedMaximum;
            }
            // A second draw picks uniformly among the band's stepped values.
            return minimum + (rng.Next((maximum - minimum) / descriptor.Step + 1) * descriptor.Step);
        }

        public static bool TryCreateRoll(string id, int tier, int value, out EmpoweredRiftModifierData roll)
        {
            roll = null;
            // Like Roll but for a given value: returns false rather than throwing for an unknown
            // id, a tier other than 1 or an off-ladder value.
            if (id == null || !ById.TryGetValue(id, out EmpoweredTabletDescriptor descriptor) || !descriptor.OwnsValue(tier, value)) return false;
            roll = new EmpoweredRiftModifierData { id = id, tier = tier, values = new[] { value } };
            return true;
        }

        public static EmpoweredRiftModifierData Roll(string id, int tier, Random rng)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            if (id == null || !ById.TryGetValue(id, out EmpoweredTabletDescriptor d)) throw new ArgumentException("Unknown Tablet modifier.", nameof(id));

            // Tier 1 is the only tier, and any other makes the descriptor throw. Rarity offers
            // (5000 - 1000) / 100 + 1 = 41 equally likely values.
            int minimum = d.TierMinimum(tier);
            int maximum = d.TierMaximum(tier);
            return new EmpoweredRiftModifierData
            {
                id = id,
                tier = tier,
                values = new[] { minimum + (rng.Next((maximum - minimum) / d.Step + 1) * d.Step) }
            };
        }

        public static bool TryValidateModifiers(EmpoweredRiftModifierData[] modifiers, int maximumAffixes, out string reason)
            => TryDecodeRows(modifiers, maximumAffixes, out _, out reason);

        public static bool TryDecode(EmpoweredRiftSnapshot snapshot, out EmpoweredTabletModifiers modifiers, out string reason)
        {
            modifiers = null;
            if (snapshot == null)
            {
                reason = "A frozen Empowered Rift Tablet is required.";
                return false;
            }
            // Each stored modifier's Capture result is decoded at the Rare limit of 4, the same
            // limit TryDecodeModifiers uses.
            return TryDecodeRows(snapshot.Modifiers.Select(value => value.Capture()).ToArray(), 4, out modifiers, out reason);
        }

        public static bool TryDecodeModifiers(EmpoweredRiftModifierData[] rows, out EmpoweredTabletModifiers modifiers, out string reason)
            => TryDecodeRows(rows, 4, out modifiers, out reason);

        public static int Aggregate(EmpoweredRiftSnapshot snapshot, EmpoweredTabletStat stat)
        {
            // The stat is checked before the null test, so an undefined stat throws even without a
            // snapshot, while a null snapshot with a defined stat gives 0.
            if (!ValidStat(stat)) throw new ArgumentOutOfRangeException(nameof(stat));
            if (snapshot == null) return 0;
            if (!TryDecode(snapshot, out EmpoweredTabletModifiers modifiers, out string reason)) throw new ArgumentException(reason, nameof(snapshot));
            return modifiers[stat];
        }

        public static bool IsUber(EmpoweredRiftSnapshot snapshot)
        {
            // A null snapshot means no Uber state; a snapshot that fails decoding throws rather
            // than answering false.
            if (snapshot == null) return false;
            if (!TryDecode(snapshot, out EmpoweredTabletModifiers modifiers, out string reason)) throw new ArgumentException(reason, nameof(snapshot));
            return modifiers.IsUber;
        }

        public static bool IsCorrupted(EmpoweredRiftSnapshot snapshot)
        {
            if (snapshot == null) return false;
            if (!TryDecode(snapshot, out EmpoweredTabletModifiers modifiers, out string reason)) throw new ArgumentException(reason, nameof(snapshot));
            return modifiers.IsCorrupted;
        }

        public static int RiftTier(EmpoweredRiftSnapshot snapshot)
        {
            // Unlike the other snapshot queries, a null snapshot throws here instead of yielding a
            // default.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (!TryDecode(snapshot, out EmpoweredTabletModifiers modifiers, out string reason)) throw new ArgumentException(reason, nameof(snapshot));
            return modifiers.RiftTier;
        }

        private static bool TryDecodeRows(EmpoweredRiftModifierData[] rows, int maximumAffixes, out EmpoweredTabletModifiers modifiers, out string reason)
        {
            modifiers = null;
            // More than 13 rows, or a limit other than 0, 2 or 4, rejects the rows outright.
            if (rows == null || rows.Length > 13 || maximumAffixes != MaximumCommonAffixes && maximumAffixes != MaximumMagicAffixes && maximumAffixes != MaximumRareAffixes)
            {
                reason = "Unsupported Empowered Rift Tablet affix count.";
                return false;
            }

            HashSet<string> groups = new HashSet<string>(StringComparer.Ordinal);
            int[] totals = new int[Enum.GetValues(typeof(EmpoweredTabletStat)).Length];
            int count = 0;
            int prefixes = 0;
            int suffixes = 0;
            int uberCount = 0;
            // Without a tier row riftTier stays 10 and hasRiftTier stays false, which later
            // becomes HasExplicitTier.
            int riftTier = 10;
            bool hasRiftTier = false;
            bool corrupted = false;
            int uberTier = 0;
            bool hasUberTier = false;
            bool checkpoint = false;
            Dictionary<string, int> corruptedRolls = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> descriptorValues = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> pairedValues = new Dictionary<string, int>(StringComparer.Ordinal);
            // This first pass reads only intrinsics, so their flags are settled before any affix
            // is counted.
            foreach (EmpoweredRiftModifierData row in rows)
            {
                if (row == null || row.values == null)
                {
                    reason = "Malformed Empowered Rift Tablet roll.";
                    return false;
                }
                if (row.id == "tablet.rift-tier")
                {
                    // At most one tier row is allowed, holding the tier and a corruption flag of 0
                    // or 1, and the pair must also pass EmpoweredTabletTierRules.Valid.
                    if (hasRiftTier || row.tier != TierCount || row.values.Length != 2 || (uint)row.values[1] > 1u || !EmpoweredTabletTierRules.Valid(row.values[0], row.values[1] == 1))
                    {
                        reason = "Unsupported Empowered Rift Tablet tier intrinsic.";
                        return false;
                    }
                    hasRiftTier = true;
                    riftTier = row.values[0];
                    corrupted = row.values[1] == 1;
                    continue;
                }
                // Every other row holds exactly one value. Affix rows are only shape-checked here,
                // and their descriptors are checked in the second pass.
                if (row.values.Length != 1)
                {
                    reason = "Malformed Empowered Rift Tablet roll.";
                    return false;
                }
                if (row.id == UberId)
                {
                    if (uberCount != 0 || row.tier != TierCount || row.values[0] != 1)
                    {
                        reason = "Unsupported Uber Rift Tablet intrinsic.";
                        return false;
                    }
                    uberCount = 1;
                    continue;
                }
                // Only one eligibility row with value 1000 is allowed. tablet.uber-balrog yields
                // phase value 1 and any other eligibility id yields 2, while the checkpoint id
                // also sets its own flag.
                if (EmpoweredUberBossRules.EligibilityId(row.id))
                {
                    if (hasUberTier || row.tier != TierCount || row.values[0] != 1000)
                    {
                        reason = "Unsupported Uber Balrog eligibility intrinsic.";
                        return false;
                    }
                    hasUberTier = true;
                    uberTier = row.id == "tablet.uber-balrog" ? 1 : 2;
                    checkpoint = row.id == "tablet.checkpoint-balrog-v1";
                    continue;
                }
                if (row.id != null && row.id.StartsWith(UberRollPrefix, StringComparison.Ordinal))
                {
                    // Maps the marker back to its descriptor id; a second marker for the same
                    // descriptor is rejected, and its value is checked against the raw affix
                    // later.
                    string descriptorId = "tablet." + row.id.Substring(UberRollPrefix.Length);
                    if (row.tier != TierCount || !ById.ContainsKey(descriptorId) || corruptedRolls.ContainsKey(descriptorId))
                    {
                        reason = "Unsupported per-affix Uber roll intrinsic.";
                        return false;
                    }
                    corruptedRolls.Add(descriptorId, row.values[0]);
                }
            }

            // Checkpoint eligibility needs an explicit corrupted tier above 10 but no Uber marker,
            // and any other eligibility needs the marker. Per-affix rolls need the marker or an
            // explicit corrupted tier, and an explicit tier beside the marker must carry the
            // corruption flag.
            if (checkpoint && (!hasRiftTier || !corrupted || riftTier <= 10))
            {
                reason = "Checkpoint Balrog eligibility requires an explicitly corrupted Tier 11 or Tier 12 Rift Tablet.";
                return false;
            }
            if (hasUberTier && !checkpoint && uberCount == 0)
            {
                reason = "Uber Balrog eligibility requires an Uber Rift Tablet.";
                return false;
            }
            if (corruptedRolls.Count != 0 && uberCount == 0 && !(hasRiftTier && corrupted))
            {
                reason = "Per-affix corruption rolls require a corrupted Rift Tablet.";
                return false;
            }
            if (uberCount != 0 && hasRiftTier && !corrupted)
            {
                reason = "Uber Rift Tablet tier requires its native corruption flag.";
                return false;
            }
            // An Uber marker or any per-affix roll allows one affix and one suffix beyond the
            // limit, while prefixes stay at half. With limit 4 a Tablet normally holds at most 4
            // affixes, 2 prefixes and 2 suffixes; with this flag it may hold 5 affixes, 2 prefixes
            // and 3 suffixes.
            bool financialDifficulty = uberCount != 0 || corruptedRolls.Count != 0;
            foreach (EmpoweredRiftModifierData row in rows)
            {
                // Intrinsic rows were handled in the first pass.
                if (row.id == UberId || row.id == "tablet.rift-tier" || EmpoweredUberBossRules.EligibilityId(row.id) || row.id?.StartsWith(UberRollPrefix, StringComparison.Ordinal) == true) continue;
                // groups.Add fails on a shared group, so fire and frost, or rarity and
                // boss-rarity, cannot sit on one Tablet; an unknown id or an off-ladder value
                // fails the same way.
                if (row.id == null || !ById.TryGetValue(row.id, out EmpoweredTabletDescriptor descriptor) || !descriptor.OwnsValue(row.tier, row.values[0]) || !groups.Add(descriptor.Group))
                {
                    reason = "Unknown, incompatible or out-of-range Empowered Rift Tablet roll.";
                    return false;
                }
                count++;
                if (descriptor.Side == EmpoweredTabletAffixSide.Prefix) prefixes++; else suffixes++;
                if (count > maximumAffixes + (financialDifficulty ? 1 : 0) || prefixes > maximumAffixes / 2 || suffixes > maximumAffixes / 2 + (financialDifficulty ? 1 : 0))
                {
                    reason = "Empowered Rift Tablet exceeds native rarity affix limits.";
                    return false;
                }
                int effective;
                int effectivePair;
                if (corruptedRolls.Count != 0)
                {
                    // With rolls present every affix needs its own roll, valid against the raw
                    // value. The roll replaces the raw value, its pair is derived by
                    // PairEffectiveValue, and no 5/4 strengthening is applied.
                    if (!corruptedRolls.TryGetValue(descriptor.Id, out effective) || !descriptor.OwnsCorruptedValue(row.values[0], effective))
                    {
                        reason = "Missing or out-of-range per-affix corruption roll.";
                        return false;
                    }
                    effectivePair = descriptor.PairEffectiveValue(effective);
                }
                else
                {
                    // Without rolls an Uber Tablet strengthens primary and pair separately, each
                    // with its own count rounding: Uber rarity 1000 gives 1250 RewardRarity and
                    // 1250 Health. Otherwise the raw value and PairValue apply.
                    effective = uberCount == 0 ? row.values[0] : EmpoweredStrengthen(row.values[0], descriptor.IsCount);
                    effectivePair = descriptor.PairValue(row.values[0]);
                    if (uberCount != 0) effectivePair = EmpoweredStrengthen(effectivePair, descriptor.PairedIsCount);
                }
                // The group check already rejected a repeated descriptor, so these Adds never meet
                // a duplicate key.
                descriptorValues.Add(descriptor.Id, effective);
                pairedValues.Add(descriptor.Id, effectivePair);
                // checked makes an overflowing sum throw OverflowException instead of returning
                // false.
                totals[(int)descriptor.Stat] = checked(totals[(int)descriptor.Stat] + effective);
                totals[(int)descriptor.PairedStat] = checked(totals[(int)descriptor.PairedStat] + effectivePair);
            }
            // An Uber or rolled Tablet must carry at least one suffix, the slot Prepare fills with
            // its added difficulty modifier.
            if (financialDifficulty && suffixes == 0)
            {
                reason = "Corrupted Empowered Rift Tablet is missing its additional difficulty modifier.";
                return false;
            }
            // Each affix found a roll, and rolls are unique per descriptor, so equal counts mean
            // no roll names a descriptor absent from the affixes.
            if (corruptedRolls.Count != 0 && corruptedRolls.Count != count)
            {
                reason = "Per-affix corruption roll intrinsics do not match the complete raw affix set.";
                return false;
            }

            // Totals clamp to the normal cap, or to the larger corrupted budget when rolls are
            // present; an Uber Tablet without rolls keeps the normal caps. A BossHealth total of
            // 25000 reports 20000 plainly and 22500 with rolls.
            foreach (EmpoweredTabletStat stat in Enum.GetValues(typeof(EmpoweredTabletStat)))
                totals[(int)stat] = Math.Min(corruptedRolls.Count != 0 ? CorruptedCap(stat) : Cap(stat), totals[(int)stat]);
            // The Balrog chance is 1000 whenever an eligibility row exists, the only value
            // accepted for it, and an Uber Tablet counts as corrupted even without a tier row.
            modifiers = new EmpoweredTabletModifiers(totals, uberCount != 0, count, prefixes, suffixes, hasUberTier ? 1000 : 0, uberTier, corruptedRolls.Count != 0, descriptorValues, pairedValues, riftTier, corrupted || uberCount != 0, hasRiftTier);
            reason = string.Empty;
            return true;
        }

        private static bool ValidStat(EmpoweredTabletStat stat) => Enum.IsDefined(typeof(EmpoweredTabletStat), stat);

        /// <summary>
        /// Count stats round up when strengthened; any other defined stat is false, and an
        /// undefined one throws.
        /// </summary>
        public static bool IsCount(EmpoweredTabletStat stat)
        {
            switch (stat)
            {
                case EmpoweredTabletStat.ExtraChests:
                case EmpoweredTabletStat.ExtraModifiers:
                case EmpoweredTabletStat.HazardCount:
                case EmpoweredTabletStat.ExtraProjectiles:
                case EmpoweredTabletStat.LuckyUnique:
                case EmpoweredTabletStat.Potential:
                    return true;
                default:
                    if (!ValidStat(stat)) throw new ArgumentOutOfRangeException(nameof(stat));
                    return false;
            }
        }

        /// <summary>
        /// Membership test only; any other defined stat is false, and an undefined one throws.
        /// </summary>
        public static bool IsChallenge(EmpoweredTabletStat stat)
        {
            switch (stat)
            {
                case EmpoweredTabletStat.PackDensity:
                case EmpoweredTabletStat.EliteChance:
                case EmpoweredTabletStat.TwinBossChance:
                case EmpoweredTabletStat.Health:
                case EmpoweredTabletStat.Damage:
                case EmpoweredTabletStat.MovementSpeed:
                case EmpoweredTabletStat.AttackSpeed:
                case EmpoweredTabletStat.FireDamage:
                case EmpoweredTabletStat.FrostDamage:
                case EmpoweredTabletStat.LightningDamage:
                case EmpoweredTabletStat.Resistance:
                case EmpoweredTabletStat.ExtraModifiers:
                case EmpoweredTabletStat.ExtraStars:
                case EmpoweredTabletStat.BossHealth:
                case EmpoweredTabletStat.HealthRecoveryPenalty:
                case EmpoweredTabletStat.StaminaRecoveryPenalty:
                case EmpoweredTabletStat.EitrRecoveryPenalty:
                case EmpoweredTabletStat.Penetration:
                case EmpoweredTabletStat.HazardCount:
                case EmpoweredTabletStat.ExtraProjectiles:
                    return true;
                default:
                    if (!ValidStat(stat)) throw new ArgumentOutOfRangeException(nameof(stat));
                    return false;
            }
        }

        /// <summary>
        /// Gives each stat its paired stat and a ratio. PairValue multiplies by the numerator and
        /// floors after dividing by the denominator, so Experience 4000 pairs with 2000 Damage and
        /// Tablet drop chance 100 with 500 Health. A stat missing here makes descriptor
        /// construction throw.
        /// </summary>
        internal static (EmpoweredTabletStat Stat, int Numerator, int Denominator) Pair(EmpoweredTabletStat stat)
        {
            switch (stat)
            {
                case EmpoweredTabletStat.RewardRarity: return (EmpoweredTabletStat.Health, 1, 1);
                case EmpoweredTabletStat.Quantity: return (EmpoweredTabletStat.PackDensity, 1, 1);
                case EmpoweredTabletStat.Experience: return (EmpoweredTabletStat.Damage, 1, 2);
                case EmpoweredTabletStat.Gold: return (EmpoweredTabletStat.BossHealth, 1, 1);
                case EmpoweredTabletStat.RuneChance: return (EmpoweredTabletStat.MovementSpeed, 2, 5);
                case EmpoweredTabletStat.UniqueChance: return (EmpoweredTabletStat.Resistance, 2, 5);
                case EmpoweredTabletStat.BossExperience:
                case EmpoweredTabletStat.BossRarity: return (EmpoweredTabletStat.BossHealth, 1, 1);
                case EmpoweredTabletStat.PackDensity: return (EmpoweredTabletStat.Quantity, 1, 1);
                case EmpoweredTabletStat.EliteChance: return (EmpoweredTabletStat.RewardRarity, 1, 1);
                case EmpoweredTabletStat.ShrineChance: return (EmpoweredTabletStat.Damage, 1, 5);
                case EmpoweredTabletStat.ExtraChests: return (EmpoweredTabletStat.HazardCount, 1, 1);
                case EmpoweredTabletStat.BloodmistChance: return (EmpoweredTabletStat.BossHealth, 1, 2);
                case EmpoweredTabletStat.TwinBossChance: return (EmpoweredTabletStat.BossRarity, 1, 1);
                case EmpoweredTabletStat.TabletDropChance: return (EmpoweredTabletStat.Health, 5, 1);
                case EmpoweredTabletStat.Health: return (EmpoweredTabletStat.Experience, 2, 5);
                case EmpoweredTabletStat.Damage: return (EmpoweredTabletStat.RewardRarity, 2, 1);
                case EmpoweredTabletStat.MovementSpeed: return (EmpoweredTabletStat.Quantity, 1, 1);
                case EmpoweredTabletStat.AttackSpeed: return (EmpoweredTabletStat.Experience, 3, 2);
                case EmpoweredTabletStat.FireDamage:
                case EmpoweredTabletStat.FrostDamage:
                case EmpoweredTabletStat.LightningDamage: return (EmpoweredTabletStat.RewardRarity, 1, 1);
                case EmpoweredTabletStat.Resistance: return (EmpoweredTabletStat.Gold, 2, 1);
                // Count stats pair at large ratios: 2 extra modifiers add 2000 UniqueChance.
                case EmpoweredTabletStat.ExtraModifiers: return (EmpoweredTabletStat.UniqueChance, 1000, 1);
                case EmpoweredTabletStat.ExtraStars: return (EmpoweredTabletStat.Experience, 1, 2);
                case EmpoweredTabletStat.BossHealth: return (EmpoweredTabletStat.Gold, 1, 1);
                case EmpoweredTabletStat.HealthRecoveryPenalty: return (EmpoweredTabletStat.RewardRarity, 1, 1);
                case EmpoweredTabletStat.StaminaRecoveryPenalty:
                case EmpoweredTabletStat.EitrRecoveryPenalty: return (EmpoweredTabletStat.Gold, 3, 2);
                case EmpoweredTabletStat.Penetration: return (EmpoweredTabletStat.Quantity, 2, 1);
                case EmpoweredTabletStat.HazardCount: return (EmpoweredTabletStat.ExtraChests, 1, 1);
                case EmpoweredTabletStat.ExtraProjectiles: return (EmpoweredTabletStat.RuneChance, 1000, 1);
                case EmpoweredTabletStat.AffixTierWeight: return (EmpoweredTabletStat.Health, 1, 2);
                case EmpoweredTabletStat.LuckyUnique:
                case EmpoweredTabletStat.Potential: return (EmpoweredTabletStat.BossHealth, 2500, 1);
                default: throw new ArgumentOutOfRangeException(nameof(stat));
            }
        }

        /// <summary>
        /// Prefix and Suffix build non-count descriptors stepping by 100, and Count builds count
        /// descriptors stepping by 1; the tablets entry below is built directly to step by 25.
        /// </summary>
        private static EmpoweredTabletDescriptor Prefix(string id, string name, string group, EmpoweredTabletStat stat, params int[] ranges)
        {
            return new EmpoweredTabletDescriptor(id, name, group, EmpoweredTabletAffixSide.Prefix, stat, false, 100, ranges);
        }

        private static EmpoweredTabletDescriptor Suffix(string id, string name, string group, EmpoweredTabletStat stat, params int[] ranges)
        {
            return new EmpoweredTabletDescriptor(id, name, group, EmpoweredTabletAffixSide.Suffix, stat, false, 100, ranges);
        }

        private static EmpoweredTabletDescriptor Count(string id, string name, string group, EmpoweredTabletAffixSide side, EmpoweredTabletStat stat, params int[] ranges)
        {
            return new EmpoweredTabletDescriptor(id, name, group, side, stat, true, 1, ranges);
        }

        /// <summary>
        /// Prepare picks a compatible suffix by its index in this list after filtering, so
        /// reordering entries changes seeded corruption results. Each id and group gains the
        /// tablet. prefix in the descriptor.
        /// </summary>
        public static IReadOnlyList<EmpoweredTabletDescriptor> Descriptors { get; } = Array.AsReadOnly(new[]
        {
            Prefix("rarity", "Collector's", "rarity", EmpoweredTabletStat.RewardRarity, 1000, 5000),
            Prefix("quantity", "Abundant", "quantity", EmpoweredTabletStat.Quantity, 1000, 4000),
            Prefix("xp", "Enlightened", "experience", EmpoweredTabletStat.Experience, 1000, 4000),
            Prefix("gold", "Gilded", "gold", EmpoweredTabletStat.Gold, 2500, 10000),
            Prefix("runes", "Runic", "runes", EmpoweredTabletStat.RuneChance, 1000, 5000),
            Prefix("unique", "Reliquary", "unique", EmpoweredTabletStat.UniqueChance, 1000, 5000),
            Prefix("boss-xp", "Conqueror's", "experience", EmpoweredTabletStat.BossExperience, 2500, 10000),
            Prefix("boss-rarity", "Sovereign's", "rarity", EmpoweredTabletStat.BossRarity, 2500, 10000),
            Prefix("packs", "Crowded", "density", EmpoweredTabletStat.PackDensity, 1000, 5000),
            Prefix("elites", "Teeming", "elites", EmpoweredTabletStat.EliteChance, 1000, 5000),
            Prefix("shrines", "Anointed", "shrines", EmpoweredTabletStat.ShrineChance, 2500, 10000),
            Count("chests", "Treasured", "chests", EmpoweredTabletAffixSide.Prefix, EmpoweredTabletStat.ExtraChests, 1, 4),
            Prefix("bloodmist", "Crimson", "bloodmist", EmpoweredTabletStat.BloodmistChance, 2500, 10000),
            Prefix("twins", "Twinned", "twins", EmpoweredTabletStat.TwinBossChance, 1000, 5000),
            new EmpoweredTabletDescriptor("tablets", "Cartographer's", "supply", EmpoweredTabletAffixSide.Prefix, EmpoweredTabletStat.TabletDropChance, false, 25, 100, 1000),
            Suffix("health", "Stalwart", "health", EmpoweredTabletStat.Health, 2500, 10000),
            Suffix("damage", "Brutal", "damage", EmpoweredTabletStat.Damage, 1000, 4000),
            Suffix("movement", "Hasted", "haste", EmpoweredTabletStat.MovementSpeed, 1000, 2500),
            Suffix("attack-speed", "Frenzied", "haste", EmpoweredTabletStat.AttackSpeed, 500, 2000),
            Suffix("fire", "Kindled", "elemental-damage", EmpoweredTabletStat.FireDamage, 1000, 4000),
            Suffix("frost", "Rimebound", "elemental-damage", EmpoweredTabletStat.FrostDamage, 1000, 4000),
            Suffix("lightning", "Stormcharged", "elemental-damage", EmpoweredTabletStat.LightningDamage, 1000, 4000),
            Suffix("resistance", "Warded", "resistance", EmpoweredTabletStat.Resistance, 500, 2500),
            Count("modifiers", "Dread", "modifiers", EmpoweredTabletAffixSide.Suffix, EmpoweredTabletStat.ExtraModifiers, 1, 3),
            Suffix("stars", "Exalted", "stars", EmpoweredTabletStat.ExtraStars, 2500, 7500),
            Suffix("boss-health", "Titanic", "health", EmpoweredTabletStat.BossHealth, 2500, 15000),
            Suffix("health-recovery", "Oppressive", "recovery", EmpoweredTabletStat.HealthRecoveryPenalty, 1000, 3000),
            Suffix("stamina-recovery", "Exhausting", "recovery", EmpoweredTabletStat.StaminaRecoveryPenalty, 1000, 2500),
            Suffix("eitr-recovery", "Draining", "recovery", EmpoweredTabletStat.EitrRecoveryPenalty, 1000, 2500),
            Suffix("penetration", "Piercing", "penetration", EmpoweredTabletStat.Penetration, 500, 1500),
            Count("hazards", "Volatile", "hazards", EmpoweredTabletAffixSide.Suffix, EmpoweredTabletStat.HazardCount, 1, 3),
            Count("projectiles", "Splintering", "projectiles", EmpoweredTabletAffixSide.Suffix, EmpoweredTabletStat.ExtraProjectiles, 1, 3),
            Prefix("affix-tier", "Artificer's", "affix-tier", EmpoweredTabletStat.AffixTierWeight, 2500, 10000),
            Count("lucky", "Fortunate", "lucky", EmpoweredTabletAffixSide.Prefix, EmpoweredTabletStat.LuckyUnique, 1, 4),
            Count("potential", "Tempered", "potential", EmpoweredTabletAffixSide.Prefix, EmpoweredTabletStat.Potential, 1, 4)
        });

        /// <summary>
        /// Declared after Descriptors because static initializers run in text order; a duplicate id
        /// would make ToDictionary throw during type initialization.
        /// </summary>
        public static IReadOnlyDictionary<string, EmpoweredTabletDescriptor> ById { get; } = new ReadOnlyDictionary<string, EmpoweredTabletDescriptor>(Descriptors.ToDictionary(value => value.Id, StringComparer.Ordinal));

        private static class CorruptedBudgets
        {
            /// <summary>
            /// Each stat's budget is the larger of its Cap and the largest primary or paired value
            /// any descriptor can contribute under corruption. It is built once, when CorruptedCap
            /// first reads Values.
            /// </summary>
            private static int[] Create()
            {
                EmpoweredTabletStat[] stats = (EmpoweredTabletStat[])Enum.GetValues(typeof(EmpoweredTabletStat));
                int[] result = new int[stats.Length];
                foreach (EmpoweredTabletStat stat in stats) result[(int)stat] = Cap(stat);
                foreach (EmpoweredTabletDescriptor descriptor in Descriptors)
                {
                    // BossHealth's own corrupted maximum is 15000 * 3 / 2 = 22500, above every
                    // other contribution to it and above its cap of 20000, so its budget is 22500.
                    result[(int)descriptor.Stat] = Math.Max(result[(int)descriptor.Stat], descriptor.CorruptedMaximum);
                    result[(int)descriptor.PairedStat] = Math.Max(result[(int)descriptor.PairedStat], descriptor.PairEffectiveValue(descriptor.CorruptedMaximum));
                }
                return result;
            }
            internal static readonly int[] Values = Create();
        }
    }
}
