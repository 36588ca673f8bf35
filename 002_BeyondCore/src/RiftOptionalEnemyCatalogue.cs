/*
 * Holds a fixed list of thirty-six optional creatures, builds two encounter packs for each, and
 * derives content hashes from selected parts of that data. Static property initializers run in the
 * order they appear, and each reads the ones above it: Entries, then KnownMask, then Packs, then
 * LegacyContentHash, then ContentHash. Moving one above a property it reads would let it see null
 * or zero. HashFor checks a roster mask and returns the legacy hash unchanged when no bit at or
 * above 17 is set; otherwise it returns a digest built on top of that hash. SelectPacks yields the
 * base catalogue's packs, then the packs of each creature a roster includes.
 */
using System;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>
    /// Exact immutable optional catalogue.  The catalogue remains arithmetic-only;
    /// the server verifies each actual source prefab before synchronous room build.
    /// </summary>
    public static class RiftOptionalEnemyCatalogue
    {
        /// <summary>Legacy catalogue fan-out</summary>
        public const int LegacyEntryCount = 17;
        /// <summary>Exactly the legacy first-through-seventeenth bits in bits 0..16</summary>
        public const long LegacyMask = (1L << LegacyEntryCount) - 1;

        /// <summary>
        /// Maps a roster mask to the catalogue hash for that selection. For example, mask 0b101
        /// (entries 0 and 2) returns LegacyContentHash. A mask with bit 17 set returns an expansion
        /// digest that covers the hobgoblin entry and its packs.
        /// </summary>
        public static string HashFor(long mask)
        {
            // mask <= 0 rejects an empty selection and any value with the sign bit set; the second
            // test rejects bits with no entry, such as bit 36.
            if (mask <= 0 || (mask & ~KnownMask) != 0) {
                throw new ArgumentOutOfRangeException(nameof(mask));
            }
            // Passes the catalogue's own entries, packs and legacy hash to the general routine.
            return ExpansionHash(mask, LegacyContentHash, Entries, Packs);
        }

        /// <summary>
        /// A roster containing no bit 17+ entries cryptographically remains the
        /// exact original seventeen-creature rule; expansion bits use their own domain.
        /// </summary>
        internal static string ExpansionHash(long mask, string legacyHash,
            System.Collections.Generic.IReadOnlyList<RiftOptionalEnemy> entries,
            System.Collections.Generic.IReadOnlyList<RiftEncounterPackTemplate> packs)
        {
            // Any mask that stays within bits 0..16 gives the same string. Masks 1 and 0x1FFFF
            // both return legacyHash, so which legacy entries are chosen does not affect this
            // result.
            if ((mask & ~LegacyMask) == 0) {
                return legacyHash;
            }
            // The domain string differs from the legacy one, and the legacy hash is written first.
            // As a result, any change to legacy content also changes every expansion digest.
            return RiftDigest.Compute(writer => {
                writer.Write("optional-rift-catalogue-2-selected-expansion");
                writer.Write(legacyHash);
                // Only entries at index 17 or above whose bit is in the mask are written, and they
                // are sorted by Index so the digest does not depend on list order.
                foreach (var entry in entries.Where(entry =>
                               entry.Index >= LegacyEntryCount && (mask & entry.Bit) != 0).OrderBy(entry => entry.Index)) {
                    var creature = entry.Creature;
                    writer.Write(entry.Index);
                    writer.Write(creature.Id);
                    writer.Write(creature.Prefab);
                    writer.Write(creature.SourcePrefab);
                    writer.Write(creature.BodyRadius);
                    writer.Write(creature.BodyHeight);
                    writer.Write(creature.Ranged);
                    // A null LootAlias is written as an empty string, so the writer always
                    // receives a string.
                    writer.Write(creature.LootAlias ?? "");
                    // A missing Conclave is written as -1 so it stays distinct from any cast enum
                    // value that is not negative.
                    writer.Write(creature.Conclave.HasValue ? (int)creature.Conclave.Value : -1);
                    writer.Write(creature.Flying);
                    writer.Write(creature.Aquatic);
                    writer.Write(creature.ReservedChildren);
                    writer.Write(creature.FiniteChildren);
                    writer.Write(entry.Theme);
                    writer.Write(entry.LeaderId);
                    // Gathers every pack that lists this creature as a member; for a catalogue
                    // creature this includes its own patrol and retinue.
                    var generated = packs
                        .Where(pack => pack.Members.Contains(creature.Id)).ToArray();
                    // The pack count is written before the packs, and the formation count before
                    // its members, so the boundaries between variable-length groups stay
                    // unambiguous in the digest.
                    writer.Write(generated.Length);
                    foreach (var pack in generated) {
                        writer.Write(pack.Id);
                        writer.Write(pack.Prefab);
                        writer.Write(pack.Title);
                        writer.Write(pack.Theme);
                        writer.Write(pack.Conclave);
                        writer.Write(pack.Guardian);
                        writer.Write(pack.Formation.Count);
                        foreach (var member in pack.Formation) {
                            writer.Write(member.CreatureId);
                            writer.Write((int)member.Role);
                            writer.Write(member.NativeLevel);
                            writer.Write(member.ModifierCount);
                            writer.Write(member.HealthFactor);
                            writer.Write(member.DamageFactor);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Checks the entry list before generating packs. There must be at most 48 entries, indexes
        /// must be distinct and lie in 0..47, ids must start with "optional_", Prefab must equal
        /// SourcePrefab, and LootAlias must be null.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<RiftEncounterPackTemplate> BuildPacks()
        {
            if (Entries.Count > RiftOptionalRoster.MaximumEntries
                    || Entries.Select(entry => entry.Index).Distinct().Count() != Entries.Count
                    || Entries.Any(entry => entry.Index < 0 || entry.Index >= RiftOptionalRoster.MaximumEntries
                        || !entry.Creature.Id.StartsWith("optional_", StringComparison.Ordinal)
                        || entry.Creature.Prefab != entry.Creature.SourcePrefab
                        || entry.Creature.LootAlias != null)) {
                // This runs inside a static initializer, so the throw surfaces as a
                // TypeInitializationException the first time the class is used, and the class
                // stays unusable afterwards.
                throw new InvalidOperationException("Invalid bounded optional Rift creature catalogue.");
            }
            var packs = new System.Collections.Generic.List<RiftEncounterPackTemplate>();
            foreach (var entry in Entries) {
                // Local helper that builds one Monster-role member of the entry's own creature,
                // with the same fixed numeric arguments every time.
                RiftEncounterPackMember Member() => new RiftEncounterPackMember(entry.Creature.Id, RiftEncounterMemberRole.Monster, 0, -1, 0f, 0f);
                // Patrol pack: id is the creature id plus "_patrol", the theme comes from the
                // entry, and the formation is four identical monsters.
                packs.Add(new RiftEncounterPackTemplate(entry.Creature.Id + "_patrol", "Rift Patrol",
                    entry.Theme, false, false, new[] { Member(), Member(), Member(), Member() }));
                // Retinue pack: an Elite of the entry's LeaderId followed by three monsters. For
                // entry 0 this gives "optional_monstrum_grizzly_retinue" led by "wolf".
                packs.Add(new RiftEncounterPackTemplate(entry.Creature.Id + "_retinue", "Rift Retinue",
                    entry.Theme, false, false,
                    new[] {
                        new RiftEncounterPackMember(entry.LeaderId, RiftEncounterMemberRole.Elite, 0, -1, 0f, 0f),
                        Member(), Member(), Member()
                    }));
            }
            // Thirty-six entries give seventy-two packs, in entry order with patrol before
            // retinue, behind a read-only wrapper.
            return packs.AsReadOnly();
        }

        /// <summary>Private roster of distinct curated source prefabs</summary>
        public static System.Collections.Generic.IReadOnlyList<RiftOptionalEnemy> Entries { get; } = System.Array.AsReadOnly(new[] {
                new RiftOptionalEnemy(0, new RiftEncounterCreature("optional_monstrum_grizzly",
                    "GrizzlyBear_TW", "GrizzlyBear_TW", 0.95f, 2.7f), "mountain", "wolf"),
                new RiftOptionalEnemy(1, new RiftEncounterCreature("optional_bestiary_minotaur",
                    "RDB_minotaur", "RDB_minotaur", 0.6f, 2.2f), "forest", "troll"),
                new RiftOptionalEnemy(2, new RiftEncounterCreature("optional_monstrum_fox",
                    "Fox_TW", "Fox_TW", 0.5f, 1.3f), "meadows", "wolf"),
                new RiftOptionalEnemy(3, new RiftEncounterCreature("optional_monstrum_razorback",
                    "Razorback_TW", "Razorback_TW", 0.7f, 1.5f), "forest", "wolf"),
                new RiftOptionalEnemy(4, new RiftEncounterCreature("optional_monstrum_rotting_elk",
                    "RottingElk_TW", "RottingElk_TW", 1.05f, 2.3f), "swamp", "draugr"),
                new RiftOptionalEnemy(5, new RiftEncounterCreature("optional_monstrum_prowler",
                    "Prowler_TW", "Prowler_TW", 0.7f, 1.6f), "plains", "fuling"),
                new RiftOptionalEnemy(6, new RiftEncounterCreature("optional_bestiary_fox",
                    "RDB_fox", "RDB_fox", 0.55f, 1.1f), "meadows", "wolf"),
                new RiftOptionalEnemy(7, new RiftEncounterCreature("optional_bestiary_genganger",
                    "RDB_Genganger", "RDB_Genganger", 0.6f, 2.9f), "forest", "draugr"),
                new RiftOptionalEnemy(8, new RiftEncounterCreature("optional_bestiary_wendigo",
                    "RDB_Wendigo", "RDB_Wendigo", 0.65f, 4.0f), "swamp", "draugr"),
                new RiftOptionalEnemy(9, new RiftEncounterCreature("optional_bestiary_lizard",
                    "RDB_lizardwarrior", "RDB_lizardwarrior", 0.55f, 2.6f), "swamp", "draugr"),
                new RiftOptionalEnemy(10, new RiftEncounterCreature("optional_bestiary_werewolf",
                    "RDB_Werewolf", "RDB_Werewolf", 0.65f, 3.4f), "mountain", "wolf"),
                new RiftOptionalEnemy(11, new RiftEncounterCreature("optional_bestiary_lion",
                    "RDB_lion", "RDB_lion", 0.95f, 2.0f), "plains", "fuling"),
                new RiftOptionalEnemy(12, new RiftEncounterCreature("optional_bestiary_lioness",
                    "RDB_lioness", "RDB_lioness", 0.8f, 1.6f), "plains", "fuling"),
                new RiftOptionalEnemy(13, new RiftEncounterCreature("optional_bestiary_graywolf",
                    "RDB_graywolf", "RDB_graywolf", 0.8f, 1.8f), "plains", "fuling"),
                new RiftOptionalEnemy(14, new RiftEncounterCreature("optional_legends_kobald",
                    "MeadowsKobald_RtD", "MeadowsKobald_RtD", 0.4f, 1.9f), "meadows", "wolf"),
                new RiftOptionalEnemy(15, new RiftEncounterCreature("optional_mythics_horror",
                    "MeadowsHorror_RtD", "MeadowsHorror_RtD", 0.4f, 2.0f, true), "meadows", "wolf"),
                new RiftOptionalEnemy(16, new RiftEncounterCreature("optional_ocean_neck",
                    "Neck_RtD", "Neck_RtD", 0.5f, 1.4f, true), "drowned", "draugr"),
                new RiftOptionalEnemy(17, new RiftEncounterCreature("optional_legends_hobgoblin",
                    "MeadowsHobgoblin_RtD", "MeadowsHobgoblin_RtD", 0.55f, 2.5f), "meadows", "wolf"),
                new RiftOptionalEnemy(18, new RiftEncounterCreature("optional_legends_spider",
                    "MeadowsSpider_RtD", "MeadowsSpider_RtD", 0.8f, 1.0f), "meadows", "wolf"),
                new RiftOptionalEnemy(19, new RiftEncounterCreature("optional_legends_undead",
                    "BlackForestUndead_RtD", "BlackForestUndead_RtD", 0.4f, 2.2f), "forest", "draugr"),
                new RiftOptionalEnemy(20, new RiftEncounterCreature("optional_legends_ghoul",
                    "SwampGhoul_RtD", "SwampGhoul_RtD", 0.4f, 2.2f), "swamp", "draugr"),
                new RiftOptionalEnemy(21, new RiftEncounterCreature("optional_legends_mummy",
                    "SwampMummy_RtD", "SwampMummy_RtD", 0.4f, 2.2f), "swamp", "draugr"),
                new RiftOptionalEnemy(22, new RiftEncounterCreature("optional_legends_rat",
                    "SwampRat_RtD", "SwampRat_RtD", 0.95f, 1.4f), "swamp", "draugr"),
                new RiftOptionalEnemy(23, new RiftEncounterCreature("optional_legends_vampire",
                    "SwampVampire_RtD", "SwampVampire_RtD", 0.5f, 2.5f), "swamp", "draugr"),
                new RiftOptionalEnemy(24, new RiftEncounterCreature("optional_legends_frozen_undead",
                    "MountainUndead_RtD", "MountainUndead_RtD", 0.4f, 2.0f, true), "mountain", "wolf"),
                new RiftOptionalEnemy(25, new RiftEncounterCreature("optional_legends_chomper",
                    "PlainsChomper1_RtD", "PlainsChomper1_RtD", 1.3f, 2.5f), "plains", "fuling"),
                new RiftOptionalEnemy(26, new RiftEncounterCreature("optional_legends_chimera",
                    "PlainsChimera_RtD", "PlainsChimera_RtD", 0.95f, 3.6f), "plains", "fuling"),
                new RiftOptionalEnemy(27, new RiftEncounterCreature("optional_legends_dragonide",
                    "PlainsDragonide_RtD", "PlainsDragonide_RtD", 0.6f, 3.2f), "plains", "fuling"),
                new RiftOptionalEnemy(28, new RiftEncounterCreature("optional_legends_orc",
                    "PlainsOrc_RtD", "PlainsOrc_RtD", 0.4f, 2.6f), "plains", "fuling"),
                new RiftOptionalEnemy(29, new RiftEncounterCreature("optional_mythics_forest_horror",
                    "BlackForestHorror_RtD", "BlackForestHorror_RtD", 0.4f, 2.0f, true), "forest", "draugr"),
                new RiftOptionalEnemy(30, new RiftEncounterCreature("optional_mythics_swamp_chaser",
                    "SwampChaser_RtD", "SwampChaser_RtD", 0.95f, 2.0f), "swamp", "draugr"),
                new RiftOptionalEnemy(31, new RiftEncounterCreature("optional_mythics_mountain_horror",
                    "MountainHorror_RtD", "MountainHorror_RtD", 0.4f, 2.0f, true), "mountain", "wolf"),
                new RiftOptionalEnemy(32, new RiftEncounterCreature("optional_mythics_plains_horror",
                    "PlainsHorror_RtD", "PlainsHorror_RtD", 0.4f, 2.0f, true), "plains", "fuling"),
                new RiftOptionalEnemy(33, new RiftEncounterCreature("optional_mythics_mistlands_horror",
                    "MistlandsHorror_RtD", "MistlandsHorror_RtD", 0.4f, 2.0f, true), "forest", "draugr"),
                new RiftOptionalEnemy(34, new RiftEncounterCreature("optional_mythics_ashlands_horror",
                    "AshLandsHorror_RtD", "AshLandsHorror_RtD", 0.4f, 2.0f, true), "cinder", "charred"),
                new RiftOptionalEnemy(35, new RiftEncounterCreature("optional_mythics_north_horror",
                    "DeepNorthHorror_RtD", "DeepNorthHorror_RtD", 0.4f, 2.0f, true), "aurora", "cultist")
            });

        /// <summary>
        /// ORs every entry's Bit together. With indexes 0..35 this gives (1L &lt;&lt; 36) - 1, the
        /// upper bound HashFor and the roster checks test against.
        /// </summary>
        public static long KnownMask { get; } = Entries.Aggregate(0L, (mask, entry) => mask | entry.Bit);

        /// <summary>
        /// Two generated themed packs per catalogue creature.  All generated
        /// members are checked before a selected room is built.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<RiftEncounterPackTemplate> Packs { get; } = BuildPacks();

        /// <summary>Domain-separated two-pack semantic hash for the original seventeen bits</summary>
        public static string LegacyContentHash { get; } = RiftDigest.Compute(writer => {
            // Domain string for the legacy digest.
            writer.Write("optional-rift-catalogue-1");
            // Writes only entries 0..16, in list order, and only their id, source prefab, body
            // size, ranged flag, theme and leader.
            foreach (var entry in Entries.Where(entry => entry.Index < LegacyEntryCount)) {
                writer.Write(entry.Index);
                writer.Write(entry.Creature.Id);
                writer.Write(entry.Creature.SourcePrefab);
                writer.Write(entry.Creature.BodyRadius);
                writer.Write(entry.Creature.BodyHeight);
                writer.Write(entry.Creature.Ranged);
                writer.Write(entry.Theme);
                writer.Write(entry.LeaderId);
            }
            // Selects packs whose id is a legacy creature's id plus "_patrol" or "_retinue", which
            // gives thirty-four packs. Unlike the expansion digest, no pack or formation counts
            // are written here.
            foreach (var pack in Packs.Where(pack => Entries.Any(entry => entry.Index < LegacyEntryCount
                    && (pack.Id == entry.Creature.Id + "_patrol" || pack.Id == entry.Creature.Id + "_retinue")))) {
                writer.Write(pack.Id);
                writer.Write(pack.Title);
                writer.Write(pack.Theme);
                foreach (var member in pack.Formation) {
                    writer.Write(member.CreatureId);
                    writer.Write((int)member.Role);
                    writer.Write(member.NativeLevel);
                    writer.Write(member.ModifierCount);
                    writer.Write(member.HealthFactor);
                    writer.Write(member.DamageFactor);
                }
            }
            // The combat reference value (80) is part of this hash. Changing it changes
            // LegacyContentHash, every expansion digest, and every roster fingerprint derived from
            // HashFor.
            writer.Write(RiftOptionalCombatRules.ContactReference);
        });

        /// <summary>
        /// KnownMask includes bits 17..35, so this is the expansion digest over every entry, not
        /// LegacyContentHash.
        /// </summary>
        public static string ContentHash { get; } = HashFor(RiftOptionalEnemyCatalogue.KnownMask);

        /// <summary>
        /// Lazy iterator: nothing runs until enumeration starts. It always yields every base
        /// catalogue pack first, then the packs of each included creature in entry order. For
        /// example, a roster with only bit 2 adds optional_monstrum_fox_patrol and
        /// optional_monstrum_fox_retinue after the base packs.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<RiftEncounterPackTemplate> SelectPacks(RiftOptionalRoster roster)
        {
            foreach (var pack in RiftEncounterCatalogue.Packs) {
                yield return pack;
            }
            // A null roster yields only the base packs.
            if (roster == null) yield break;
            foreach (var entry in Entries) {
                // Includes accepts only indexes 0..47 whose bit is set in the roster's mask.
                if (!roster.Includes(entry.Index)) continue;
                // Matches packs by the creature's id in their members, so a pack that lists
                // several selected creatures would be yielded once for each of them.
                foreach (var pack in Packs.Where(pack => pack.Members.Contains(entry.Creature.Id))) {
                    yield return pack;
                }
            }
        }
    }
}
