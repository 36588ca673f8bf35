/*
 * Turns a fixed table of per-floor actor reference health into health multipliers keyed by floor
 * and prefab. When the type initializes, Build walks floors 1 to 19 and copies each floor's
 * entries into mutable Actor objects. It fits each role's health into a band set relative to the
 * floor's strongest boss, then scales the bosses. Finally it rescales everything so the strongest
 * boss lands on the floor's Target value. Each result is stored as final health divided by
 * reference health. Factor reads that dictionary: a floor outside 1 to 19 gets 1, while an unknown
 * floor and prefab pair is an error.
 */
namespace Beyond.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public readonly struct NumberedHealthEntry
    {
        public NumberedHealthEntry(int floor, string prefab, double referenceHealth, NumberedHealthRole role)
        {
            if (floor < 1 || floor > 19)
                throw new ArgumentOutOfRangeException(nameof(floor));

            if (string.IsNullOrWhiteSpace(prefab))
                throw new ArgumentException("An exact actor identity is required.", nameof(prefab));

            // Reference health is the unscaled health that Build later divides by, which is why it
            // must be finite and above zero.
            if (double.IsNaN(referenceHealth)
                || double.IsInfinity(referenceHealth)
                || referenceHealth <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(referenceHealth));

            // Compares by underlying enum value, so only values from Normal up to Boss pass; Build
            // later groups actors by Normal, Elite, Named and Boss.
            if (role < NumberedHealthRole.Normal || role > NumberedHealthRole.Boss)
                throw new ArgumentOutOfRangeException(nameof(role));

            Floor = floor;
            Prefab = prefab;
            ReferenceHealth = referenceHealth;
            Role = role;
        }

        public int Floor { get; }

        public string Prefab { get; }

        public double ReferenceHealth { get; }

        public NumberedHealthRole Role { get; }
    }

    public static class NumberedHealthCurve
    {
        /// <summary>
        /// Working copy used only inside Build: Health starts at the reference value and is
        /// rewritten by Project and the boss scaling, while Entry keeps the reference for the final
        /// ratio. Because Actor is a class, an actor that sits in several role arrays is one shared
        /// object.
        /// </summary>
        private sealed class Actor
        {
            internal readonly NumberedHealthEntry Entry;
            internal double Health;

            internal Actor(NumberedHealthEntry entry)
            {
                Entry = entry;
                Health = entry.ReferenceHealth;
            }
        }

        /// <summary>
        /// Health the strongest boss of each floor ends with, indexed by floor minus one; Build
        /// divides it by the floor's boss reference to get the multiplier shared by all actors on
        /// that floor.
        /// </summary>
        private static readonly double[] Targets =
        {
            6000.0, 11500.0, 16000.0, 22500.0, 31500.0, 44000.0, 62000.0, 87000.0,
            122000.0, 171000.0, 240000.0, 336000.0, 470000.0, 658000.0, 921000.0,
            1290000.0, 1810000.0, 2530000.0, 3540000.0,
        };

        /// <summary>
        /// Every floor from 1 to 19 needs at least one Boss entry or Build throws, and a floor and
        /// prefab pair listed twice makes the Add in Build throw.
        /// </summary>
        private static NumberedHealthEntry[] ReferenceEntries()
            => new NumberedHealthEntry[]
            {
                new NumberedHealthEntry(1, "mellarel.beyond.canyon_guard", 96.084, NumberedHealthRole.Normal),
                new NumberedHealthEntry(1, "mellarel.beyond.canyon_archer", 96.084, NumberedHealthRole.Normal),
                new NumberedHealthEntry(1, "mellarel.beyond.canyon_king", 60939.734400000001, NumberedHealthRole.Boss),
                new NumberedHealthEntry(2, "mellarel.beyond.forest_greydwarf", 96.084, NumberedHealthRole.Normal),
                new NumberedHealthEntry(2, "mellarel.beyond.forest_brute", 432.378, NumberedHealthRole.Elite),
                new NumberedHealthEntry(2, "mellarel.beyond.forest_shaman", 144.126, NumberedHealthRole.Elite),
                new NumberedHealthEntry(2, "mellarel.beyond.forest_abomination", 11584.747008000001, NumberedHealthRole.Boss),
                new NumberedHealthEntry(3, "mellarel.beyond.swamp_draugr", 889.92, NumberedHealthRole.Normal),
                new NumberedHealthEntry(3, "mellarel.beyond.swamp_archer", 889.92, NumberedHealthRole.Normal),
                new NumberedHealthEntry(3, "mellarel.beyond.swamp_elite", 965.39558400000007, NumberedHealthRole.Elite),
                new NumberedHealthEntry(3, "mellarel.beyond.swamp_blob", 201.12408000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(3, "mellarel.beyond.swamp_jarl", 9267.7976064000004, NumberedHealthRole.Boss),
                new NumberedHealthEntry(4, "mellarel.beyond.vigil_draugr", 889.92, NumberedHealthRole.Normal),
                new NumberedHealthEntry(4, "mellarel.beyond.vigil_archer", 889.92, NumberedHealthRole.Normal),
                new NumberedHealthEntry(4, "mellarel.beyond.vigil_blob", 201.12408000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(4, "mellarel.beyond.vigil_wraith", 482.69779200000002, NumberedHealthRole.Normal),
                new NumberedHealthEntry(4, "mellarel.beyond.vigil_shade", 5792.3735040000003, NumberedHealthRole.Boss),
                new NumberedHealthEntry(5, "mellarel.beyond.cirque_wolf", 1451.52, NumberedHealthRole.Normal),
                new NumberedHealthEntry(5, "mellarel.beyond.cirque_fenring", 1967.35392, NumberedHealthRole.Elite),
                new NumberedHealthEntry(5, "mellarel.beyond.cirque_warden", 45327.834316800003, NumberedHealthRole.Boss),
                new NumberedHealthEntry(6, "mellarel.beyond.sanctum_ulv", 393.47078399999998, NumberedHealthRole.Normal),
                new NumberedHealthEntry(6, "mellarel.beyond.sanctum_cultist", 1311.5692800000001, NumberedHealthRole.Elite),
                new NumberedHealthEntry(6, "mellarel.beyond.sanctum_emberfang", 11331.95857920, NumberedHealthRole.Boss),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_fuling", 1567.7864999999999, NumberedHealthRole.Normal),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_brute", 7167.0240000000003, NumberedHealthRole.Elite),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_lox", 8958.7800000000007, NumberedHealthRole.Normal),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_captain0", 17200.857600000002, NumberedHealthRole.Boss),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_captain1", 17200.857600000002, NumberedHealthRole.Boss),
                new NumberedHealthEntry(7, "mellarel.beyond.f7_captain2", 17200.857600000002, NumberedHealthRole.Boss),
                new NumberedHealthEntry(8, "mellarel.beyond.f8_fuling", 1881.3438000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(8, "mellarel.beyond.f8_shaman", 895.87800000000004, NumberedHealthRole.Normal),
                new NumberedHealthEntry(8, "mellarel.beyond.f8_oracle", 9030.4502400000003, NumberedHealthRole.Boss),
                new NumberedHealthEntry(9, "mellarel.beyond.f9_seeker", 2910.4200000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(9, "mellarel.beyond.f9_tick", 727.60500000000002, NumberedHealthRole.Normal),
                new NumberedHealthEntry(9, "mellarel.beyond.f9_cragwarden", 26193.779999999999, NumberedHealthRole.Named),
                new NumberedHealthEntry(9, "mellarel.beyond.f9_nestkeeper", 6985.0079999999998, NumberedHealthRole.Named),
                new NumberedHealthEntry(9, "mellarel.beyond.f9_hunter", 104775.12, NumberedHealthRole.Boss),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_seeker", 3492.5039999999999, NumberedHealthRole.Normal),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_soldier", 21828.150000000001, NumberedHealthRole.Elite),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_tick", 727.60500000000002, NumberedHealthRole.Normal),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_brood1", 52387.560000000012, NumberedHealthRole.Named),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_brood2", 52387.560000000012, NumberedHealthRole.Named),
                new NumberedHealthEntry(10, "mellarel.beyond.f10_mother", 157162.68, NumberedHealthRole.Boss),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_charred", 14106.42, NumberedHealthRole.Normal),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_archer", 4702.1400000000003, NumberedHealthRole.Normal),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_asksvin", 18808.560000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_sentry1", 45140.544000000002, NumberedHealthRole.Named),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_sentry2", 33855.407999999996, NumberedHealthRole.Named),
                new NumberedHealthEntry(11, "mellarel.beyond.f11_emberhorn", 135421.63199999998, NumberedHealthRole.Boss),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_charred", 16927.704000000002, NumberedHealthRole.Normal),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_archer", 4702.1400000000003, NumberedHealthRole.Normal),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_morgen", 37617.120000000003, NumberedHealthRole.Normal),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_officer1", 33855.407999999996, NumberedHealthRole.Named),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_officer2", 11285.136000000001, NumberedHealthRole.Named),
                new NumberedHealthEntry(12, "mellarel.beyond.f12_commander", 121879.46880000002, NumberedHealthRole.Boss),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_frysling", 2869.2, NumberedHealthRole.Normal),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_warrior", 37299.600000000006, NumberedHealthRole.Normal),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_frozen", 2869.2, NumberedHealthRole.Normal),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_scout", 89519.039999999994, NumberedHealthRole.Named),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_sentinel", 89519.039999999994, NumberedHealthRole.Named),
                new NumberedHealthEntry(13, "mellarel.beyond.f13_maw", 495797.76000000007, NumberedHealthRole.Boss),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_warrior", 44759.520000000004, NumberedHealthRole.Normal),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_witch", 22953.599999999999, NumberedHealthRole.Normal),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_frysling", 2869.2, NumberedHealthRole.Normal),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_guardian1", 89519.039999999994, NumberedHealthRole.Named),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_guardian2", 206582.40000000002, NumberedHealthRole.Named),
                new NumberedHealthEntry(14, "mellarel.beyond.f14_herald", 165265.92000000001, NumberedHealthRole.Boss),
                new NumberedHealthEntry(15, "mellarel.beyond.f15_fenring", 72799.121304000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(15, "mellarel.beyond.f15_golem", 161775.82512000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(15, "mellarel.beyond.f15_rune1", 388261.98028800001, NumberedHealthRole.Named),
                new NumberedHealthEntry(15, "mellarel.beyond.f15_rune2", 388261.98028800001, NumberedHealthRole.Named),
                new NumberedHealthEntry(15, "mellarel.beyond.f15_rungard", 2456894.5306214388, NumberedHealthRole.Boss),
                new NumberedHealthEntry(16, "mellarel.beyond.f16_charred", 49235.472000000002, NumberedHealthRole.Normal),
                new NumberedHealthEntry(16, "mellarel.beyond.f16_cultist", 53386.022289600012, NumberedHealthRole.Normal),
                new NumberedHealthEntry(16, "mellarel.beyond.f16_oathwarden", 139774.31290368003, NumberedHealthRole.Named),
                new NumberedHealthEntry(16, "mellarel.beyond.f16_morgrim", 4548764.7309791241, NumberedHealthRole.Boss),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_seeker", 54159.019200000004, NumberedHealthRole.Normal),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_fenring", 88086.936777840004, NumberedHealthRole.Normal),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_tick", 11283.129000000001, NumberedHealthRole.Normal),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_grove1", 248099.40540403201, NumberedHealthRole.Named),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_grove2", 152540.44416000003, NumberedHealthRole.Named),
                new NumberedHealthEntry(17, "mellarel.beyond.f17_mother", 7239489.0946560018, NumberedHealthRole.Boss),
                new NumberedHealthEntry(18, "mellarel.beyond.f18_asksvin", 79433.228160000006, NumberedHealthRole.Normal),
                new NumberedHealthEntry(18, "mellarel.beyond.f18_seeker", 59574.921120000003, NumberedHealthRole.Normal),
                new NumberedHealthEntry(18, "mellarel.beyond.f18_champion1", 1632336.2137234292, NumberedHealthRole.Named),
                new NumberedHealthEntry(18, "mellarel.beyond.f18_champion2", 2008538.700480001, NumberedHealthRole.Named),
                new NumberedHealthEntry(18, "mellarel.beyond.f18_harvest", 856976.51220480013, NumberedHealthRole.Boss),
                new NumberedHealthEntry(19, "mellarel.beyond.f19_moder", 3593504.4018783453, NumberedHealthRole.Boss),
                new NumberedHealthEntry(19, "mellarel.beyond.f19_yagluth", 710169.3789037721, NumberedHealthRole.Boss),
                new NumberedHealthEntry(19, "mellarel.beyond.f19_fader", 1118516.7717734403, NumberedHealthRole.Boss),
            };

        public static IReadOnlyList<NumberedHealthEntry> Entries { get; }
            = Array.AsReadOnly(ReferenceEntries());

        /// <summary>
        /// Bounds come from the length of Targets, so floor 1 returns 6000, floor 19 returns
        /// 3540000, and anything else throws.
        /// </summary>
        public static double Target(int floor)
        {
            if (floor < 1 || floor > Targets.Length)
                throw new ArgumentOutOfRangeException(nameof(floor));

            return Targets[floor - 1];
        }

        /// <summary>
        /// Returns the multiplier for reference health: for floor 1's canyon guard it is about
        /// 2.498, so 96.084 × 2.498 ≈ 240, one twenty-fifth of that floor's 6000 target.
        /// </summary>
        public static float Factor(int floor, string prefab)
        {
            // Floors outside the calibrated range are left unscaled, and this test comes before
            // the prefab test, so a null prefab on such a floor is not an error.
            if (floor < 1 || floor > 19)
                return 1f;

            // The key is the invariant-culture floor number, a colon and the exact prefab,
            // matching what Build stores; the comparer is ordinal, so case must match.
            if (prefab == null
                || !Factors.TryGetValue(floor.ToString(CultureInfo.InvariantCulture) + ":" + prefab, out float factor))
                throw new ArgumentException("No reviewed numbered health profile for this floor and actor.", nameof(prefab));

            return factor;
        }

        /// <summary>
        /// Runs once, from the Factors initializer; any exception thrown here surfaces as a type
        /// initialization failure on first use of the class.
        /// </summary>
        private static Dictionary<string, float> Build()
        {
            var factors = new Dictionary<string, float>(StringComparer.Ordinal);

            for (int floor = 1; floor <= 19; floor++)
            {
                // Fresh Actor copies for each floor, so the projections below never change
                // Entries.
                var actors = Entries
                    .Where(e => e.Floor == floor)
                    .Select(e => new Actor(e))
                    .ToArray();

                var bosses = actors.Where(a => a.Entry.Role == NumberedHealthRole.Boss).ToArray();
                if (bosses.Length == 0)
                    throw new InvalidOperationException("Every reviewed floor requires a boss budget.");

                var normals = actors.Where(a => a.Entry.Role == NumberedHealthRole.Normal).ToArray();
                var elites = actors.Where(a => a.Entry.Role == NumberedHealthRole.Elite).ToArray();
                var named = actors.Where(a => a.Entry.Role == NumberedHealthRole.Named).ToArray();
                // Elites appear in both minions and elites, so they are projected twice: first
                // alongside normals, then within their own band.
                var minions = normals.Concat(elites).ToArray();

                double bossMaximum = Maximum(bosses);
                // The reference is raised when needed so that it is at least 1.25 times the
                // strongest elite or named actor and 2.5 times the strongest minion; Maximum gives
                // 0 for an empty role, so absent roles add no bound. On floor 1 the king's
                // 60939.7344 beats 2.5 × 96.084 = 240.21, so it stays the reference.
                double bossReference = Math.Max(bossMaximum,
                    Math.Max(1.25 * Maximum(elites.Concat(named).ToArray()),
                        2.5 * Maximum(minions)));

                // Minions are placed between 4 % and 40 % of the reference. On floor 1 both
                // normals are 96.084, so Project only scales them up to 60939.7344 / 25 ≈ 2437.59.
                Project(minions, bossReference / 25.0, bossReference * 0.40);
                // Runs after the minion pass, so its lower bound uses the already projected
                // normals: elites end at least 1.25 times the top normal and at most half the
                // reference.
                Project(elites, Math.Max(bossReference / 25.0, 1.25 * Maximum(normals)), bossReference * 0.50);
                // Named actors are placed last, at least 1.5 times the top minion after both
                // earlier passes and at most 80 % of the reference; reordering the three calls
                // changes the results.
                Project(named, Math.Max(bossReference / 25.0, 1.50 * Maximum(minions)), bossReference * 0.80);

                // Every boss gets the same ratio, so the strongest becomes exactly bossReference
                // and weaker bosses keep their proportion to it; bossMaximum is above zero because
                // each entry's health is positive.
                foreach (var boss in bosses)
                    boss.Health *= bossReference / bossMaximum;

                // Applied to every actor, so all keep their place relative to the reference while
                // the strongest boss ends at Target. On floor 1 this is 6000 / 60939.7344 ≈
                // 0.0985, which is also the king's factor.
                double multiplier = Target(floor) / bossReference;

                foreach (var actor in actors)
                {
                    // Final over reference health, so reference health times this factor gives the
                    // calibrated health; the check rejects NaN, infinity, zero and anything over
                    // 10000.
                    float factor = (float)(multiplier * actor.Health / actor.Entry.ReferenceHealth);
                    if (!float.IsFinite(factor) || factor <= 0f || factor > 10000f)
                        throw new InvalidOperationException("Invalid numbered health calibration.");

                    // Add throws if the same floor and prefab pair appears twice.
                    factors.Add(floor.ToString(CultureInfo.InvariantCulture) + ":" + actor.Entry.Prefab,
                        factor);
                }
            }

            return factors;
        }

        /// <summary>
        /// Returns 0 for an empty set, so missing roles drop out of the Math.Max bounds instead of
        /// making Max throw.
        /// </summary>
        private static double Maximum(IEnumerable<Actor> actors)
            => actors.Select(a => a.Health).DefaultIfEmpty(0.0).Max();

        /// <summary>
        /// Fits one role's healths into the range from minimum to maximum in two steps: it narrows
        /// their spread on a log scale, then multiplies all of them by one scale. Example with 100
        /// and 400 into 50 to 100: the exponent ln 2 / ln 4 = 0.5 turns 100 into 400 × 0.25^0.5 =
        /// 200, then a scale of 100 / 400 = 0.25 gives 50 and 100.
        /// </summary>
        private static void Project(Actor[] actors, double minimum, double maximum)
        {
            if (actors.Length == 0)
                return;

            // Throws for a band whose lower bound is not positive or lies above its upper bound.
            if (minimum <= 0.0 || maximum < minimum)
                throw new InvalidOperationException("Invalid reference role range.");

            double lowest = actors.Min(a => a.Health);
            double highest = actors.Max(a => a.Health);
            // The exponent shrinks the ratio highest / lowest to at most maximum / minimum and is
            // capped at 1, so a spread that already fits is kept; equal healths give 1 and avoid
            // dividing by log 1 = 0.
            double exponent = highest > lowest
                ? Math.Min(1.0, Math.Log(maximum / minimum) / Math.Log(highest / lowest))
                : 1.0;

            // Anchored on highest, which this step leaves unchanged, so highest need not be
            // recomputed before the scale step.
            foreach (var actor in actors)
                actor.Health = highest * Math.Pow(actor.Health / highest, exponent);

            lowest = actors.Min(a => a.Health);
            // Scale is 1 when all values already lie in the band; otherwise it lifts the lowest
            // onto minimum or pulls the highest onto maximum. Because the spread now fits the
            // band, either move keeps the other end inside it.
            double scale = Math.Max(minimum / lowest, Math.Min(1.0, maximum / highest));
            foreach (var actor in actors)
                actor.Health *= scale;
        }

        /// <summary>
        /// Declared after Targets and Entries because static field initializers run in textual
        /// order and Build reads both; above them, Build would see them as null.
        /// </summary>
        private static readonly Dictionary<string, float> Factors = Build();
    }
}
