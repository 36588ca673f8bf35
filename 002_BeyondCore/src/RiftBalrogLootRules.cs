/*
 * Defines the fixed jewel catalogue for named-Balrog checkpoint rewards, the two random pools
 * built from it, and the gate and identity used for that reward. Both pools are filtered once from
 * Catalog and keep its order, so an index given to PickOther always maps to the same jewel.
 * CanBegin is a pure predicate over the caller's flags. Identity turns a validated run, encounter,
 * actor, user and serial into a repeatable 32-character hex string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core {
    /// <summary>Deterministic named-Balrog checkpoint rewards.</summary>
    public static class RiftBalrogLootRules {
        /// <summary>Reserved and never selected from a random pool.</summary>
        public const string FallenHeart = "PT_Jewel_HeartOfFallenRunes";
        /// <summary>Reserved and never selected from a random pool.</summary>
        public const string ElderHeart = "PT_Jewel_HeartOfElderRunes";
        public const int BundleSize = 3;
        /// <summary>
        /// Catalog holds 24 ids, so Ordinary has 21 and Bloodmist has 22.
        /// </summary>
        public static ReadOnlyCollection<string> Catalog { get; } = Array.AsReadOnly(new[] {
            "PT_Jewel_AmberOfTheFirstRoot", "PT_Jewel_BarrowVolley", "PT_Jewel_ChoirOfTheUnburied",
            "PT_Jewel_CircletOfEmeraldFlame", "PT_Jewel_DeadCrownBreath", "PT_Jewel_DeadCrownFlesh",
            "PT_Jewel_DeadCrownSpirit", "PT_Jewel_DeadCrownVeil", "PT_Jewel_EyeBetweenWorlds",
            "PT_Jewel_FlameWithoutABurial", ElderHeart, FallenHeart, "PT_Jewel_HeartOfTheMountainMother",
            "PT_Jewel_HuginsMemory", "PT_Jewel_OathOfIron", "PT_Jewel_SeidrOfTheSilent",
            "PT_Jewel_TearOfTheMistMother", "PT_Jewel_EmptyThrone", "PT_Jewel_ThreeFacesOfDelusion",
            "PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_WanderingHearth", "PT_Jewel_WhisperOfNiflheim",
            "PT_Jewel_WintersDebt", "PT_Jewel_WombOfCorruption"
        });

        /// <summary>Both Hearts and the Womb are excluded.</summary>
        private static readonly ReadOnlyCollection<string> Ordinary = Array.AsReadOnly(Catalog.Where(id => id != FallenHeart && id != ElderHeart && id != "PT_Jewel_WombOfCorruption").ToArray());
        /// <summary>Bloodmist pool; only the Hearts are excluded.</summary>
        private static readonly ReadOnlyCollection<string> Bloodmist = Array.AsReadOnly(Catalog.Where(id => id != FallenHeart && id != ElderHeart).ToArray());

        /// <summary>
        /// The Bloodmist pool is Ordinary plus the Womb.
        /// </summary>
        public static IReadOnlyList<string> RandomPool(bool bloodmist) { return bloodmist ? Bloodmist : Ordinary; }
        public static string PickOther(bool bloodmist, int index) {
            var pool = RandomPool(bloodmist);
            // Valid indexes are 0 to 20 for the ordinary pool and 0 to 21 for the Bloodmist pool;
            // anything else throws rather than wrapping.
            if (index < 0 || index >= pool.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return pool[index];
        }
        public static bool CanBegin(bool checkpointRule, int tier, string creature, bool named, bool required, bool activeDeathProof, bool credited, bool cheated, bool attempted) {
            // Only tiers 11 and 12 qualify, and only for the creature id "uber_balrog". A repeat
            // attempt or a cheated run is refused even when every other flag holds.
            return checkpointRule && tier >= 11 && tier <= 12 && creature == "uber_balrog" && named && required && activeDeathProof && credited && !cheated && !attempted;
        }
        /// <summary>Deterministic non-secret identifier for this one optional choice.</summary>
        public static string Identity(string run, string encounterHash, int actor, long user, uint serial) {
            if (!Guid.TryParseExact(run, "N", out _)) throw new ArgumentException("Invalid Rift run.", nameof(run));
            // The encounter hash must be exactly 64 hex characters; either letter case passes
            // here, and it is lowercased below.
            if (encounterHash == null || encounterHash.Length != 64 || encounterHash.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Invalid encounter identity.", nameof(encounterHash));
            if (actor < 0 || actor >= 2000 || user == 0 || serial == 0) throw new ArgumentOutOfRangeException(nameof(actor));
            // Run and hash are reprinted in one normal form and numbers use invariant culture, so
            // the same inputs give the same text on any machine. The leading label keeps these ids
            // apart from the other policies that hash the same fields.
            var material = $"beyond-rift-balrog-jewels-v1|{Guid.ParseExact(run,"N"):N}|{encounterHash.ToLowerInvariant()}|{actor.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{user.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{serial.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            using var hash = System.Security.Cryptography.SHA256.Create(); byte[] bytes = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(material));
            // The first 16 digest bytes become a Guid; Guid's byte-order rules mean the text is
            // not a plain hex dump of those bytes.
            var guid = new byte[16]; Array.Copy(bytes, guid, 16); return new Guid(guid).ToString("N");
        }
    }
}
