/*
 * Picks the monsters, elites and bosses for Rift rooms and places each one on a battle pad.
 * TryGenerate handles a finite multi-room plan. First it chooses which rooms must hold an elite.
 * Then, room by room and wave by wave, it filters the catalogue packs, draws one, places it with
 * TryFormation and finally checks the whole actor list against coverage rules. GenerateStreamRoom
 * builds one room of a continuous stream by packing bodies one at a time through a density
 * placement. GenerateStreamCheckpoint places all guardians and escorts at once on four added arena
 * pads. Every random draw comes from a RiftRandom keyed by the layout seed and a domain string, so
 * the same inputs always give the same encounters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    public static class RiftEncounterSelector
    {
        /// <summary>
        /// Used as the prefix of every random domain in TryGenerate, so changing this text changes
        /// every draw for every layout.
        /// </summary>
        public const string Revision = "astral-rifts-encounter-selector-9-uniform-boss-identities";
        /// <summary>
        /// Hard cap on waves per room in WaveCount. The pack weighting also reuses it, giving packs
        /// of exactly this many members this value as their weight.
        /// </summary>
        public const int MaximumWaves = 12;
        /// <summary>
        /// Actor budget for a finite plan. TryGenerate fails instead of dropping actors once the
        /// running total passes it.
        /// </summary>
        public const int MaximumActors = 2000;

        /// <summary>
        /// Throwing wrapper over TryGenerate: the failure reason becomes the ArgumentException
        /// message.
        /// </summary>
        public static RiftEncounterPlan Generate(RiftPlan plan)
        {
            if (!TryGenerate(plan, out var encounters, out var reason))
                throw new ArgumentException(reason, nameof(plan));
            return encounters;
        }

        public static bool TryGenerate(RiftPlan plan, out RiftEncounterPlan encounters, out string reason)
        {
            // encounters stays null on every failure path; it is assigned only after all
            // validation passes.
            encounters = null;
            if (plan == null) { reason = "Missing Rift layout for encounter selection."; return false; }

            var actors = new List<RiftEncounterActor>();
            // Indexed by room Index. It feeds both the optional-named test and the final check
            // that no named actor stands closer than distance 3.
            var distances = RiftObjectiveRules.RoomDistances(plan);

            // A named room counts as an optional boss room only at distance three or more; nearer
            // named rooms get no boss wave from this test.
            bool OptionalNamedRoom(RiftRoom room) => room.IsNamed && distances[room.Index] >= 3;
            // Any non-arrival room outside the optional-named set may receive one of the three
            // rival elites.
            bool RequiredEliteRoom(RiftRoom r) => r.Role != RiftRoomRole.Arrival && !OptionalNamedRoom(r);
            // Every named room starts in the set of rooms whose first wave must contain an elite.
            var squadRooms = new HashSet<int>(plan.Rooms.Where(r => r.IsNamed).Select(r => r.Index));
            // Half the room count, rounded down, is the minimum number of elite-bearing rooms. For
            // example, 9 rooms give 4. The final validation checks this again.
            int required = plan.Rooms.Count / 2;
            // One generator drives all elite-room choices. Its draw order therefore matters: the
            // coverage draws, then the EliteMix rolls, then the rival draws.
            var order = new RiftRandom(plan.Request.LayoutSeed,
                Revision + "/elite-rooms");
            var coverage = plan.Rooms.Where(r => r.Role != RiftRoomRole.Arrival && !r.IsNamed)
                .Select(r => r.Index).ToList();
            // Moves randomly drawn unnamed, non-arrival rooms into the set until the minimum is
            // met or none are left, removing each drawn room so it is never drawn twice.
            while (squadRooms.Count < required && coverage.Count > 0)
            {
                int at = order.Next(coverage.Count);
                squadRooms.Add(coverage[at]); coverage.RemoveAt(at);
            }
            // Each leftover room gets one independent roll out of 10000 against EliteMix. The
            // effect is clamped, so 10000 or more always adds the room and 0 never does.
            foreach (int index in coverage)
                if (order.Next(10000) < Math.Min(10000,
                    plan.Request.Atlas.Effects[AtlasStat.EliteMix]))
                    squadRooms.Add(index);
            var rivals = new Dictionary<int, int>();
            var rivalRooms = plan.Rooms
                .Where(RequiredEliteRoom)
                .Select(r => r.Index).ToList();
            // The layout must offer three rooms that can take a rival elite; fewer fails the whole
            // plan instead of giving fewer rivals.
            int cadres = Math.Min(3, rivalRooms.Count);
            if (cadres < 3) { reason = "The layout cannot support three distinct named-elite rooms."; return false; }
            // Draws three distinct rival rooms without replacement. Each is marked as needing one
            // elite and is also added to the squad set.
            for (int n = 0; n < cadres; n++)
            {
                int at = order.Next(rivalRooms.Count);
                int room = rivalRooms[at];
                rivalRooms.RemoveAt(at);
                rivals.Add(room, 1); squadRooms.Add(room);
            }

            foreach (var room in plan.Rooms)
            {
                if (room.Role == RiftRoomRole.Arrival) continue;
                // The room's base blueprint, before high-ground expansion, is what the pack
                // filters and TryFormation use.
                var blueprint = BaseBlueprint(plan, room);
                if (blueprint.Enemies.Count == 0)
                {
                    reason = "A non-arrival room has no supported encounter pads: " + room.Prefab; return false;
                }
                // Each room has its own generator keyed by its index, so the draws in one room do
                // not depend on how many draws other rooms used.
                var random = new RiftRandom(plan.Request.LayoutSeed,
                    Revision + "/room/" + room.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Guardian rooms take their wave count from the plan; every other room rolls it
                // through WaveCount on this room's generator.
                int waves = room.Role == RiftRoomRole.Guardian ? plan.GuardianCount : WaveCount(plan.Request, ref random);
                for (int wave = 0; wave < waves; wave++)
                {
                    // An optional named room gets a boss on wave 0 only, unless it is a guardian
                    // room, where every wave is a boss wave.
                    bool boss = OptionalNamedRoom(room) && (wave == 0 || room.Role == RiftRoomRole.Guardian);
                    // Squad and rival rooms only ask for an elite on the first non-boss wave;
                    // later waves have no minimum.
                    bool squad = !boss && wave == 0 && squadRooms.Contains(room.Index);
                    // Rival rooms store 1 in the dictionary, so in practice this yields 1 for
                    // squad or rival rooms on wave 0 and 0 otherwise.
                    int minimumElites = !boss && wave == 0 && rivals.TryGetValue(room.Index, out var rival)
                        ? rival : squad ? 1 : 0;
                    var candidates = new List<(RiftEncounterPackTemplate Pack, int[] Pads)>();
                    foreach (var pack in RiftEncounterCatalogue.Packs)
                    {
                        // A keystone pack may skip the ecology test at nonzero rank: a
                        // non-guardian boss pack in a non-conclave, non-aquatic room whose members
                        // are all non-aquatic.
                        bool keystone = boss && !room.IsConclave && !pack.Guardian && pack.Boss
                            && blueprint.Aquatic == null
                            && pack.Formation.All(member => !RiftEncounterCatalogue.ById[member.CreatureId].Aquatic);
                        if (!RiftEncounterRosterRules.Allows(plan.Request.RosterRule, pack)) continue;
                        if (!RiftBossTierRules.Allows(pack, plan.Request.Rank)) continue;
                        if (pack.Conclave != room.IsConclave || pack.Boss != boss) continue;
                        // Rank 0 uses only the early-habitat test and ignores keystone; higher
                        // ranks need ecology approval unless the pack is a keystone.
                        if (plan.Request.Rank == 0
                            ? !RiftTierProfile.EarlyHabitat(blueprint, pack)
                            : !RiftEncounterEcology.Allows(blueprint, pack) && !keystone) continue;
                        if (pack.Guardian != (room.Role == RiftRoomRole.Guardian)) continue;
                        // Packs with too few elites for the wave's minimum, or more members than
                        // the room's pack limit, are dropped.
                        if (pack.EliteCount < minimumElites || pack.Formation.Count > blueprint.EncounterPackLimit) continue;
                        // Because && binds tighter than ||, this drops later-wave packs with more
                        // than four members, and also any pack with more elites than the wave
                        // allows: one on wave 0, none afterwards.
                        if (wave > 0 && pack.Formation.Count > 4 || pack.EliteCount > (wave == 0 ? 1 : 0)) continue;
                        // A conclave boss must match the room prefab's heavy kind: a colossus
                        // member only when the prefab's heavy is Colossus, and a carrier member
                        // only when it is Carrier.
                        if (room.IsConclave && boss)
                        {
                            var heavy = RiftRoomCatalogue.ByPrefab[room.Prefab].Heavy;
                            if (pack.Members.Contains("conclave_colossus") != (heavy == ConclaveKind.Colossus)
                                || pack.Members.Contains("conclave_carrier") != (heavy == ConclaveKind.Carrier))
                                continue;
                        }
                        // Only packs that fully fit the room's pads become candidates, and the
                        // pads found here are kept for placement.
                        if (!TryFormation(blueprint, pack, out var pads)) continue;
                        candidates.Add((pack, pads));
                    }
                    if (candidates.Count == 0)
                    {
                        reason = "No complete reusable encounter formation fits " + room.Prefab + "."; return false;
                    }
                    // Bosses: every leader identity is equally likely, then each of its packs.
                    // Others: every theme is equally likely, then packs are weighted by size.
                    (RiftEncounterPackTemplate Pack, int[] Pads) selected;
                    // Weights for the draw inside a theme. Every pack weighs 1 after wave 0. On
                    // wave 0 a twelve-member pack weighs 12, packs under six weigh 1, and the rest
                    // weigh 3.
                    int Weight(RiftEncounterPackTemplate pack) => wave > 0 ? 1
                        : pack.Formation.Count == MaximumWaves ? MaximumWaves
                        : pack.Formation.Count < 6 ? 1 : 3;
                    if (boss)
                    {
                        // Grouping by the boss member's creature id makes each leader identity
                        // equally likely, however many packs share that leader.
                        var choices = candidates
                            .GroupBy(candidate => BossLeaderId(candidate.Pack), StringComparer.Ordinal)
                            .ToArray();
                        var deck = choices[random.Next(choices.Length)].ToArray();
                        selected = deck[random.Next(deck.Length)];
                    }
                    else
                    {
                        var themes = candidates.GroupBy(candidate => candidate.Pack.Theme,
                            StringComparer.Ordinal).ToArray();
                        var pool = themes[random.Next(themes.Length)].ToArray();
                        // Weighted draw. With pack sizes 4, 8 and 12 the weights are 1, 3 and 12,
                        // total 16. A roll of 5 becomes 4 after the first pack, then 1 after the
                        // second, and 1 is below 12, so the third pack is chosen.
                        int roll = random.Next(pool.Sum(candidate => Weight(candidate.Pack))), at = 0;
                        while (roll >= Weight(pool[at].Pack)) roll -= Weight(pool[at++].Pack);
                        selected = pool[at];
                    }
                    // The expanded blueprint is what actors store their pad from; Prefer returns,
                    // for each formation member in order, the pad index used into
                    // expanded.Enemies.
                    var expanded = RiftHighGroundSpawns.Expand(blueprint);
                    var front = RiftHighGroundSpawns.Prefer(expanded, selected.Pack.Formation
                        .Select(member => RiftEncounterCatalogue.ById[member.CreatureId]).ToArray(), selected.Pads,
                        selected.Pack.Formation.Select(member => member.Role == RiftEncounterMemberRole.Boss).ToArray());
                    // at is the member's position in the formation and must match the order of
                    // selected.Pads and front.
                    for (int at = 0; at < selected.Pack.Formation.Count; at++)
                    {
                        // The rank profile may change the member's stats or even its creature id,
                        // so the creature is looked up from the profiled member and not from the
                        // formation entry.
                        var reviewed = RiftBossTierRules.Profile(selected.Pack.Formation[at], plan.Request.Rank);
                        var c = RiftEncounterCatalogue.ById[reviewed.CreatureId];
                        bool namedMember = reviewed.Role == RiftEncounterMemberRole.Boss;
                        bool eliteMember = reviewed.Role == RiftEncounterMemberRole.Elite;
                        int pad = front[at];
                        // Named members get a boss title, elites an elite title, and everyone else
                        // an empty identity string.
                        string identity = namedMember ? BossTitle(c, wave)
                            : eliteMember ? EliteTitle(c) : "";
                        // actors.Count serves as a running slot number across the whole plan. A
                        // named member is marked required only when its room is required.
                        actors.Add(new RiftEncounterActor(actors.Count, room.Index, wave, at, selected.Pack.Id,
                            c, pad, expanded.Enemies[pad], namedMember, namedMember && room.IsRequired, eliteMember,
                            identity, reviewed));
                    }
                }
                // Checked after each room, so the plan stops at the first room that pushes the
                // total past MaximumActors.
                if (actors.Count > MaximumActors)
                { reason = "The finite Rift encounter plan exceeds its birth budget; no content was clipped."; return false; }
            }

            // Each required optional-named room adds one required target, and the TwinGuardians
            // effect adds that many more.
            int requiredTargets = plan.Rooms.Count(r => r.IsRequired && OptionalNamedRoom(r))
                + plan.Request.Atlas.Effects[AtlasStat.TwinGuardians];
            // Final coverage check. It requires: the exact required count; a loot alias on every
            // named or elite actor; at least one named actor and three elites; no named actor
            // within distance 3; at most one elite per room; pairwise distinct identities; an
            // actor in every non-arrival room; and at least the required number of rooms holding a
            // named or elite actor.
            if (actors.Count(a => a.Required) != requiredTargets || actors.Any(a => (a.Named || a.Elite) && a.LootAlias == null)
                || actors.Count(a => a.Named) < 1 || actors.Count(a => a.Elite) < 3
                || actors.Any(a => a.Named && distances[a.RoomIndex] < 3)
                || actors.Where(a => a.Elite).GroupBy(a => a.RoomIndex).Any(group => group.Count() > 1)
                || actors.Select(a => a.Identity).Distinct(StringComparer.Ordinal).Count() != actors.Count
                || plan.Rooms.Any(r => r.Role != RiftRoomRole.Arrival && !actors.Any(a => a.RoomIndex == r.Index))
                || actors.Where(a => a.Named || a.Elite).Select(a => a.RoomIndex).Distinct().Count() < required)
            {
                reason = "Rift encounter coverage, target identity or reward mapping is incomplete."; return false;
            }

            // The finite plan carries no domain string, unlike the stream plans built further
            // down.
            encounters = new RiftEncounterPlan(plan, actors.ToArray(), null);
            reason = "";
            return true;
        }

        /// <summary>
        /// Throws if a pack does not have exactly one Boss-role member, so every pack passed here
        /// must have a single leader.
        /// </summary>
        private static string BossLeaderId(RiftEncounterPackTemplate pack)
            => pack.Formation.Single(member => member.Role == RiftEncounterMemberRole.Boss).CreatureId;

        /// <summary>
        /// Depth-first backtracking that gives each formation member, in formation order, its own
        /// pad. The pad must pass Fits and be clear of every earlier member's body. On success
        /// pads[i] is the pad for member i; on failure pads is empty.
        /// </summary>
        public static bool TryFormation(RiftRoomBlueprint blueprint, RiftEncounterPackTemplate pack, out int[] pads)
        {
            pads = Array.Empty<int>();
            // More members than pads can never fit, so this fails early without searching.
            if (blueprint == null || pack == null || pack.Formation.Count > blueprint.Enemies.Count) return false;
            var selected = Enumerable.Repeat(-1, pack.Formation.Count).ToArray();
            var used = new bool[blueprint.Enemies.Count];
            // Counts every call to Search across the whole run, including calls on branches that
            // were later abandoned.
            int attempts = 0;
            bool Search(int index)
            {
                if (index == selected.Length) return true;
                // Once the budget of 12000 calls is spent, this call and every later one fails,
                // which ends the whole search with no result.
                if (++attempts > 12000) return false;
                var creature = RiftEncounterCatalogue.ById[pack.Formation[index].CreatureId];
                // Ranged creatures try higher pads first; height times ten outweighs the
                // ranged-pad bonus, so a height-2 plain pad scores 20 and beats a height-1 ranged
                // pad at 11. For other creatures all keys are zero, and the stable sort keeps pad
                // order.
                foreach (int pad in Enumerable.Range(0, blueprint.Enemies.Count)
                             .OrderByDescending(p => creature.Ranged
                                 ? blueprint.Enemies[p].Height * 10f + (blueprint.Enemies[p].Ranged ? 1 : 0)
                                 : 0f))
                {
                    if (used[pad] || !Fits(blueprint, blueprint.Enemies[pad], creature)) continue;
                    bool clear = true;
                    for (int other = 0; other < index; other++)
                    {
                        var otherCreature = RiftEncounterCatalogue.ById[pack.Formation[other].CreatureId];
                        float x = blueprint.Enemies[pad].X - blueprint.Enemies[selected[other]].X;
                        float z = blueprint.Enemies[pad].Z - blueprint.Enemies[selected[other]].Z;
                        // Horizontal centre distance must be at least both radii plus 0.5. Radii
                        // 1.0 and 0.8 need 2.3, squared 5.29, so pads 2 apart, squared 4, are
                        // rejected.
                        float required = creature.BodyRadius + otherCreature.BodyRadius + 0.5f;
                        if (x * x + z * z < required * required) { clear = false; break; }
                    }
                    if (!clear) continue;
                    used[pad] = true; selected[index] = pad;
                    if (Search(index + 1)) return true;
                    // Undoes the claim before the next pad is tried, so used and selected only
                    // ever hold the current partial assignment.
                    used[pad] = false; selected[index] = -1;
                }
                return false;
            }
            if (!Search(0)) return false;
            pads = selected;
            return true;
        }

        /// <summary>
        /// Public form of the room blueprint, with high-ground spawns already expanded, built from
        /// the same base the selector filters on.
        /// </summary>
        public static RiftRoomBlueprint Blueprint(RiftPlan plan, RiftRoom room)
            => RiftHighGroundSpawns.Expand(BaseBlueprint(plan, room));

        /// <summary>
        /// Builds the room's blueprint from its prefab and the directions to its linked neighbours.
        /// </summary>
        private static RiftRoomBlueprint BaseBlueprint(RiftPlan plan, RiftRoom room)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            var openings = RiftSocket.None;
            foreach (var link in plan.Links)
            {
                // Finds the neighbour on either end of the link, or -1 when this room is not part
                // of it. plan.Rooms is then indexed by that room Index.
                int other = link.A == room.Index ? link.B : link.B == room.Index ? link.A : -1;
                if (other >= 0) openings |= RiftRoomCatalogue.Direction(plan.Rooms[other].X - room.X, plan.Rooms[other].Z - room.Z);
            }
            // Openings are found in world directions; rotating by (4 - QuarterTurns) % 4 turns
            // them back into the prefab's own frame. For example, one quarter turn gives three,
            // and zero stays zero.
            return RiftRoomBlueprints.Build(room.Prefab, RiftRoomCatalogue.Rotate(openings, (4 - room.QuarterTurns) % 4));
        }

        /// <summary>
        /// Tests whether one creature may stand on one pad. Both must be aquatic or both not. The
        /// body radius must be within the pad's limits and the blueprint's limits, and within 0.8
        /// in small-only rooms. Body height, pad height, 8 extra for fliers and 0.5 must fit under
        /// the ceiling: a flier of height 2 on a height-1 pad needs 11.5. Raised dry pads take only
        /// high-ground creatures, and in natural rooms only those of radius 0.8 or less.
        /// </summary>
        public static bool Fits(RiftRoomBlueprint blueprint, RiftBattlePad pad, RiftEncounterCreature creature)
            => blueprint != null && creature != null && creature.BodyRadius > 0f && creature.BodyHeight > 0f
                && creature.Aquatic == pad.Aquatic
                && creature.BodyRadius <= pad.MaximumBodyRadius && creature.BodyRadius <= pad.Radius
                && creature.BodyRadius <= blueprint.MaximumEncounterBodyRadius
                && (!blueprint.SmallEncountersOnly || creature.BodyRadius <= 0.8f)
                && creature.BodyHeight + pad.Height + (creature.Flying ? 8f : 0f) + 0.5f
                    <= blueprint.CeilingHeight
                && (pad.Aquatic || pad.Height == 0f
                    || (RiftHighGroundSpawns.PrefersHighGround(creature)
                        && (blueprint.Natural == null || creature.BodyRadius <= 0.8f)));

        /// <summary>
        /// Takes the room generator by ref so this roll moves the caller's room sequence forward
        /// before the pack draws.
        /// </summary>
        private static int WaveCount(RiftRequest request, ref RiftRandom random)
        {
            int rank = request.Rank;
            int effect = request.Atlas.Effects[AtlasStat.Packs];
            // For rank 9, a Packs effect of 15000 and no reinforcements, this is 1 + 2 + 1 = 4.
            // Integer division makes rank 0 add nothing, since (0 - 1) / 4 is 0.
            int count = 1 + (rank - 1) / 4 + effect / 10000
                + RiftCombatRules.Reinforcements(request.Atlas, request.CombatRule);
            // The leftover part of the effect is a chance out of 10000 for one extra wave; with
            // 15000 it is a 5000 in 10000 chance of a fifth wave.
            if (random.Next(10000) < effect % 10000) count++;
            // Exceeding the cap throws rather than trimming waves, so the wave count always comes
            // straight from the tuning.
            if (count > MaximumWaves)
                throw new InvalidOperationException("Atlas pack tuning exceeds the finite authored wave contract.");
            return count;
        }

        /// <summary>
        /// Fixed elite titles for the listed creature ids. Other ids fall back to the catalogue's
        /// native, conclave and void title lookups, in that order, and it throws when none of them
        /// gives a title.
        /// </summary>
        private static string EliteTitle(RiftEncounterCreature creature) => creature.Id switch
        {
            "skeleton" => "Vargan, Keeper of the Ossuary",
            "draugr" => "Hroth, the Drowned Oath",
            "charred" => "Cinderjaw, the Unburied",
            "fuling" => "Skrit, Gold-Tooth Reaver",
            "wolf" => "Skoll, the Moon-Hungry",
            "tick" => "Veska, Blood of the Brood",
            "seeker" => "Veska, Blood of the Brood",
            "north_guard" => "Hrimvald, the Winterbound",
            "cultist" => "Ysra, Voice Below the Stone",
            "troll" => "Brakk, the Vaultbreaker",
            "named_marksman" => "Ash-Eye, the Interred",
            "conclave_darktemplar" => "Nerath, Blade of Exile",
            "conclave_zealot" => "Azael, the Severed Spear",
            "conclave_adept" => "Ilyra, Echo of the Conclave",
            "conclave_hightemplar" => "Tharos, the Silent Storm",
            _ => RiftEncounterCatalogue.NativeTitle(creature.Id, false)
                ?? RiftEncounterCatalogue.ConclaveTitle(creature.Id, false)
                ?? RiftEncounterCatalogue.VoidTitle(creature.Id, false)
                ?? throw new InvalidOperationException("Missing authored Rift elite name: " + creature.Id)
        };

        /// <summary>
        /// Chooses a boss title by the same fixed-list-then-catalogue order as EliteTitle, passing
        /// true to the catalogue lookups for boss names.
        /// </summary>
        private static string BossTitle(RiftEncounterCreature creature, int wave)
        {
            string title = creature.Id switch
            {
                "guardian_rungard" => "Rungard, Fracture Warden",
                "guardian_mother" => "The Riftbrood Matriarch",
                "guardian_morgrim" => "Morgrim, Keeper of the Tear",
                "named_sentinel" => "The Hollow Sentinel",
                "guardian_white_maw" => "The White Maw, Rimebound Colossus",
                "named_oracle" => "Oracle of the Broken Vault",
                "conclave_colossus" => "The Vault Strider",
                "conclave_immortal" => "The Unyielding Exile",
                "conclave_archon" => "The Severed Convergence",
                _ => RiftEncounterCatalogue.NativeTitle(creature.Id, true)
                    ?? RiftEncounterCatalogue.ConclaveTitle(creature.Id, true)
                    ?? RiftEncounterCatalogue.VoidTitle(creature.Id, true)
                    ?? throw new InvalidOperationException("Missing authored Rift boss name: " + creature.Id)
            };
            // Guardian rooms repeat the boss on later waves; the suffix gives those repeats an
            // identity apart from wave 0 for the distinct-identity check.
            return title + (wave > 0 ? " — Second Echo" : "");
        }

        /// <summary>
        /// Builds the encounter for one room of a continuous stream as a one-room plan with room
        /// index 0. Arrival rooms get no actors, guardian rooms go to the checkpoint builder, and
        /// combat rooms get a density-filled initial population.
        /// </summary>
        internal static RiftStreamEncounter GenerateStreamRoom(RiftRequest frozen,
            EndlessRiftStreamRoom descriptor)
        {
            if (frozen == null || descriptor == null) throw new ArgumentNullException();
            // The domain ties every draw to this descriptor's id and content hash, and is stored
            // in the resulting plans.
            var domain = "continuous-rift-room-combat-9-uniform-guardian-identities/"
                + descriptor.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + descriptor.ContentHash;
            var random = new RiftRandom(frozen.LayoutSeed, domain);
            // The one-room request gets a fresh seed from two draws, the second shifted left by
            // one and XORed in; the other rules are copied from the frozen request.
            var streamRequest = new RiftRequest((uint)(random.Next(int.MaxValue)
                ^ (random.Next(int.MaxValue) << 1)), frozen.Rank, frozen.Atlas,
                frozen.RewardRule, frozen.BalanceRule, frozen.EntryRule, frozen.RosterRule,
                frozen.SharedRewardRule, frozen.EarlyLootRule, 0, frozen.CombatRule,
                frozen.Empowered, frozen.ItemLevelRule, frozen.TabletDropRule);
            var source = descriptor.Layout;
            var room = new RiftRoom(0, source.X, source.Z, source.Prefab,
                source.QuarterTurns, source.Role);
            var layout = new RiftPlan(streamRequest, new[] { room }, Array.Empty<RiftLink>(), 1,
                frozen.LayoutSeed, descriptor.Id, true);
            var actors = new List<RiftEncounterActor>();
            if (room.Role == RiftRoomRole.Arrival)
                return new RiftStreamEncounter(descriptor, layout,
                    new RiftEncounterPlan(layout, Array.Empty<RiftEncounterActor>(), domain),
                    default, null);
            // The descriptor's boss flag must agree with the room role; a mismatch throws instead
            // of building the wrong kind of room.
            bool source_guardian = descriptor.IsBossCandidate;
            if ((room.Role == RiftRoomRole.Guardian) != source_guardian)
                throw new InvalidOperationException(
                    "Continuous Rift boss identity differs from its logical route.");
            // Openings come straight from the descriptor, because this one-room plan has no links
            // to derive them from.
            var blueprint = RiftRoomBlueprints.Build(room.Prefab,
                RiftRoomCatalogue.Rotate(descriptor.Openings, (4 - room.QuarterTurns) % 4));
            if (source_guardian)
                return GenerateStreamCheckpoint(frozen, descriptor, layout, blueprint,
                    domain, ref random);
            if (blueprint.Enemies.Count == 0)
                throw new InvalidOperationException(
                    "A continuous combat room has no supported encounter pads.");
            var effects = frozen.Atlas.Effects;
            // Position along the spine within a cycle of ten; for example, spine ordinal 23 gives
            // stage 3.
            int stage = (int)(descriptor.SpineOrdinal % 10L);
            bool first = descriptor.BranchDepth == 0;
            // Rooms where spine ordinal plus branch depth is even are always elite rooms, for
            // example spine 13 at depth 1. Other rooms roll EliteMix plus the empowered elite
            // chance out of 10000.
            bool elite_room = (descriptor.SpineOrdinal + descriptor.BranchDepth) % 2L == 0L
                || random.Next(10000) < Math.Min(10000, effects[AtlasStat.EliteMix]
                    + EmpoweredTabletRules.Aggregate(frozen.Empowered,
                        EmpoweredTabletStat.EliteChance));
            var candidates = new List<RiftEncounterPackTemplate>();
            foreach (var pack in RiftEncounterCatalogue.Packs)
            {
                // Only plain packs are candidates: no conclave, boss or guardian packs.
                if (!RiftEncounterRosterRules.Allows(frozen.RosterRule, pack) || pack.Conclave
                    || pack.Boss || pack.Guardian) continue;
                if (frozen.Rank == 0 ? !RiftTierProfile.AllowsEarlyPack(pack)
                        || !RiftTierProfile.EarlyHabitat(blueprint, pack)
                    : !RiftEncounterEcology.Allows(blueprint, pack)) continue;
                // Together with the next check, a pack must have exactly one elite in elite rooms
                // and none elsewhere, and must not exceed the room's pack limit.
                if (pack.Formation.Count > blueprint.EncounterPackLimit
                    || pack.EliteCount > (elite_room ? 1 : 0)) continue;
                if (elite_room && pack.EliteCount != 1) continue;
                // Only packs that can fully fit the room count as candidates; the pads found here
                // are not kept, since placement below works on density pads.
                if (!TryFormation(blueprint, pack, out _)) continue;
                candidates.Add(pack);
            }
            if (candidates.Count == 0)
                throw new InvalidOperationException("No complete initial Rift formation fits " + room.Prefab + ".");
            // Uniform over themes, then the same wave-0 size weights as the finite selector: 12
            // for twelve-member packs, 1 under six, 3 otherwise.
            var deck = candidates.GroupBy(pack => pack.Theme, StringComparer.Ordinal).ToArray();
            int Weight(RiftEncounterPackTemplate pack) => pack.Formation.Count == MaximumWaves
                ? MaximumWaves : pack.Formation.Count < 6 ? 1 : 3;
            var themeCandidates = deck[random.Next(deck.Length)].ToArray();
            int roll = random.Next(themeCandidates.Sum(Weight)), selected = 0;
            while (roll >= Weight(themeCandidates[selected]))
                roll -= Weight(themeCandidates[selected++]);
            var baselinePack = themeCandidates[selected];
            var baseline = RiftStreamDensityRules.ExpandPads(blueprint, false);
            var placement = new RiftStreamDensityRules.Placement(baseline);
            // occupied and placed grow together in Place and are cut back together in PlaceAll, so
            // they always have the same length and matching entries.
            var occupied = new List<(RiftEncounterCreature, int)>();
            var placed = new List<(string PackId, RiftEncounterPackMember Member, int Source, float Bounty)>();

            // Places one member on a free density pad and records it with its pack id and bounty.
            // It refuses members the roster or rank rules forbid, and refuses any once 200 are
            // placed.
            bool Place(string pack, RiftEncounterPackMember member, float bounty = 1f)
            {
                if (!RiftEncounterRosterRules.AllowsMember(frozen.RosterRule, member.CreatureId))
                    return false;
                if (!RiftBossTierRules.AllowsMember(member, frozen.Rank)) return false;
                if (placed.Count >= 200) return false;
                var creature = RiftEncounterCatalogue.ById[member.CreatureId];
                if (!placement.TryPlace(creature, occupied, out int at)) return false;
                occupied.Add((creature, at));
                placed.Add((pack, member, at, bounty));
                return true;
            }
            // Places a whole pack or nothing: elites first, then larger bodies first, and on any
            // failure it removes everything this call added.
            bool PlaceAll(RiftEncounterPackTemplate pack)
            {
                int before = placed.Count;
                foreach (var member in pack.Formation
                    .OrderByDescending(value => value.Role == RiftEncounterMemberRole.Elite)
                    .ThenByDescending(value => RiftEncounterCatalogue.ById[value.CreatureId].BodyRadius))
                {
                    if (Place(pack.Id, member)) continue;
                    placed.RemoveRange(before, placed.Count - before);
                    occupied.RemoveRange(before, occupied.Count - before);
                    return false;
                }
                return true;
            }

            // When the drawn baseline does not fit, the other candidates are tried,
            // those of the same theme first.
            if (!PlaceAll(baselinePack))
            {
                bool seeded = false;
                // Fallback order after the drawn pack: packs of the same theme first, then by
                // ordinal id, so the choice is deterministic and uses no further draws.
                foreach (var pack in candidates.Where(pack => pack.Id != baselinePack.Id)
                    .OrderByDescending(pack => pack.Theme == baselinePack.Theme)
                    .ThenBy(pack => pack.Id, StringComparer.Ordinal))
                    if (PlaceAll(pack)) { baselinePack = pack; seeded = true; break; }
                if (!seeded)
                    throw new InvalidOperationException(
                        "The initial baseline formation lacks complete safe body support in " + room.Prefab + ".");
            }

            // Adds one complete conclave squad: command packs with one elite when named, soldier
            // packs with none. Packs with reserved children or colossus members are excluded.
            // Choices are tried in random order without replacement, and it throws when none fits.
            void PlaceOptionalPack(bool named)
            {
                var choices = RiftEncounterCatalogue.Packs.Where(pack =>
                    RiftEncounterRosterRules.Allows(frozen.RosterRule, pack) && pack.Conclave
                    && !pack.Boss && !pack.Guardian
                    && RiftBossTierRules.Allows(pack, frozen.Rank)
                    && pack.EliteCount == (named ? 1 : 0)
                    && pack.Formation.All(member => RiftEncounterCatalogue.ById[member.CreatureId]
                        .ReservedChildren == 0
                        && RiftEncounterCatalogue.ById[member.CreatureId].Conclave is not ConclaveKind.Colossus)).ToList();
                while (choices.Count > 0)
                {
                    int pick = random.Next(choices.Count);
                    var pack = choices[pick]; choices.RemoveAt(pick);
                    if (!PlaceAll(pack)) continue;
                    return;
                }
                throw new InvalidOperationException("The complete optional Conclave "
                    + (named ? "command" : "soldier") + " squad cannot fit beside the initial encounter in "
                    + room.Prefab + ".");
            }

            // Spine rooms at stages 1 to 8 are conclave rooms when the stage is within
            // ConclaveRooms, for example stages 1 to 3 with a value of 3. Otherwise they roll
            // ConclaveChance. Because || short-circuits, that roll is drawn only when the first
            // test fails, so reordering these tests shifts every later draw.
            bool conclave_room = first && stage is >= 1 and <= 8
                && (stage <= effects[AtlasStat.ConclaveRooms]
                    || random.Next(10000) < effects[AtlasStat.ConclaveChance]);
            // The named squad goes to the last ConclaveNamedRooms stages up to 8; a value of 2
            // covers stages 7 and 8. Conclave rooms can also gain it on a ConclaveNamedChance
            // roll. It is placed before the soldier squad.
            if (first && stage is >= 1 and <= 8
                && (stage > 8 - effects[AtlasStat.ConclaveNamedRooms]
                    || (conclave_room && random.Next(10000) < effects[AtlasStat.ConclaveNamedChance])))
                PlaceOptionalPack(true);
            if (conclave_room)
                PlaceOptionalPack(false);
            // Spine rooms at stages 1 up to RequiredNamed get one hunt. Branch rooms at depth 2
            // and stage 4 add OptionalNamed more.
            int optionalNamedHunts = first && stage is >= 1 && stage <= effects[AtlasStat.RequiredNamed] ? 1 : 0;
            if (descriptor.BranchDepth == 2 && stage == 4)
                optionalNamedHunts += effects[AtlasStat.OptionalNamed];
            for (int hunt = 0; hunt < optionalNamedHunts; hunt++)
            {
                // A hunt places only the single elite member of an eligible one-elite pack, not
                // the whole pack. Each draw removes its choice, and it throws when none of them
                // fits.
                var choices = RiftEncounterCatalogue.Packs
                    .Where(pack => RiftEncounterRosterRules.Allows(frozen.RosterRule, pack) && !pack.Conclave
                        && !pack.Boss && !pack.Guardian && pack.EliteCount == 1
                        && RiftEncounterEcology.Allows(blueprint, pack))
                    .SelectMany(pack => pack.Formation
                        .Where(member => member.Role == RiftEncounterMemberRole.Elite)
                        .Select(member => (pack.Id, Member: member))).ToList();
                bool hunted = false;
                while (choices.Count > 0)
                {
                    int pick = random.Next(choices.Count);
                    var choice = choices[pick]; choices.RemoveAt(pick);
                    if (!Place(choice.Id, choice.Member)) continue;
                    hunted = true; break;
                }
                if (!hunted)
                    throw new InvalidOperationException(
                        "An allocated optional elite hunt cannot fit the initial encounter in " + room.Prefab + ".");
            }
            // The baseline's ordinary members are the only ones repeated to raise density; a
            // baseline without any is rejected.
            var ordinary = baselinePack.Formation
                .Where(member => member.Role == RiftEncounterMemberRole.Monster).ToArray();
            if (ordinary.Length == 0)
                throw new InvalidOperationException("Initial density requires an ordinary baseline.");
            int desired = RiftStreamDensityRules.RequestedPopulation(ordinary.Length,
                checked(effects[AtlasStat.Packs]
                    + EmpoweredTabletRules.Aggregate(frozen.Empowered,
                        EmpoweredTabletStat.PackDensity)));
            // Branch rooms at depth 1 and stage 4 add Rooms extra packs, and early spine stages
            // within Loops add one more. Each extra pack is worth four bodies and each
            // reinforcement two.
            int branch_packs = descriptor.BranchDepth == 1 && stage == 4 ? effects[AtlasStat.Rooms] : 0;
            if (first && stage is >= 1 && stage <= effects[AtlasStat.Loops]) branch_packs++;
            int reinforcements = RiftCombatRules.Reinforcements(frozen.Atlas, frozen.CombatRule);
            int generated = checked(desired + branch_packs * 4 + reinforcements * 2);
            int minimumPopulation = ordinary.Length;
            int population = minimumPopulation;
            // Extra bodies cycle through the ordinary members. With 3 ordinary members and 8
            // generated, the indices 3 to 7 place members 0, 1, 2, 0 and 1. population starts at
            // the baseline count and grows only on successful placements.
            for (int at = minimumPopulation; at < generated; at++)
            {
                var ordinary_member = ordinary[(at - minimumPopulation) % ordinary.Length];
                // The first four extra bodies in this branch position get a bounty of 1.5 when the
                // atlas holds that node; all others get 1.
                bool hoard_pack = descriptor.BranchDepth == 1 && stage == 4
                    && frozen.Atlas.Nodes.Contains("depths.11")
                    && at < minimumPopulation + 4;
                if (Place(baselinePack.Id, ordinary_member, hoard_pack ? 1.5f : 1f)) population++;
            }
            // generated is the count that was asked for and population the count that fit; the
            // density record keeps both.
            var density = new RiftStreamDensity(generated, population);
            var expanded = RiftHighGroundSpawns.Expand(baseline);
            int[] front = RiftHighGroundSpawns.Prefer(expanded, placed
                .Select(entry => RiftEncounterCatalogue.ById[entry.Member.CreatureId]).ToArray(),
                placed.Select(entry => entry.Source).ToArray(), null);
            // Actors follow placement order: baseline, optional squads, hunts, then extra bodies.
            // front[at] is the expanded pad index for placed entry at.
            for (int at = 0; at < placed.Count; at++)
            {
                var entry = placed[at];
                var reviewed = frozen.Rank == 0 ? RiftTierProfile.EarlyMember(entry.Member) : entry.Member;
                // Only ordinary non-conclave monsters get the density adjustment. Their modifiers
                // rise by the compact bonus, capped at 5, and their health is scaled by the
                // compact health factor.
                if (reviewed.Role == RiftEncounterMemberRole.Monster
                    && !RiftEncounterCatalogue.ById[reviewed.CreatureId].Conclave.HasValue)
                {
                    int extra = density.CompactModifierBonus;
                    // The first two entries per reinforcement get at least one extra modifier,
                    // even when the density bonus is zero.
                    if (reinforcements > 0 && at < reinforcements * 2) extra = Math.Max(1, extra);
                    reviewed = new RiftEncounterPackMember(reviewed.CreatureId, reviewed.Role,
                        reviewed.NativeLevel,
                        Math.Min(5, reviewed.ModifierCount + extra),
                        reviewed.HealthFactor * density.CompactHealthFactor,
                        reviewed.DamageFactor);
                }
                var creature = RiftEncounterCatalogue.ById[reviewed.CreatureId];
                bool elite_member = reviewed.Role == RiftEncounterMemberRole.Elite;
                int padIndex = front[at];
                actors.Add(new RiftEncounterActor(at, 0, 0, at, entry.PackId, creature,
                    padIndex, expanded.Enemies[padIndex], false, false, elite_member,
                    elite_member ? EliteTitle(creature) : "", reviewed, entry.Bounty));
            }
            // Stream rooms must hold 1 to 200 actors, all on wave 0, none named, required or with
            // reserved children. Every elite needs a loot alias, and all identities must differ.
            if (actors.Count == 0 || actors.Count > 200
                || actors.Any(actor => actor.Named || actor.Required || actor.Wave != 0 || actor.ReservedChildren != 0)
                || actors.Where(actor => actor.Elite).Any(actor => actor.LootAlias == null)
                || actors.Select(actor => actor.Identity).Distinct(StringComparer.Ordinal).Count() != actors.Count)
                throw new InvalidOperationException(
                    "Initial continuous Rift coverage or finite actor identity is invalid.");
            return new RiftStreamEncounter(descriptor, layout,
                new RiftEncounterPlan(layout, actors.ToArray(), domain), density, null);
        }

        /// <summary>
        /// Builds a checkpoint of one or two distinct guardians together with the primary
        /// guardian's pack, commander and heavy escorts, all placed at once on the
        /// added arena pads.
        /// </summary>
        private static RiftStreamEncounter GenerateStreamCheckpoint(RiftRequest frozen,
            EndlessRiftStreamRoom descriptor, RiftPlan layout, RiftRoomBlueprint source,
            string domain, ref RiftRandom random)
        {
            // The guardians are fitted on a copy of the room with four extra arena pads; the
            // room's own pads keep their indices.
            var blueprint = StreamCheckpointPads(source);
            int bossCount = RiftStreamEncounterSelector.BossCount(frozen, descriptor.CheckpointOrdinal);
            // Guardian boss packs allowed by roster, rank and habitat (early habitat at rank 0,
            // ecology otherwise). Each must also fit the arena blueprint on its own.
            var native = RiftEncounterCatalogue.Packs.Where(pack =>
                RiftEncounterRosterRules.Allows(frozen.RosterRule, pack) && pack.Guardian
                && pack.Boss && RiftBossTierRules.Allows(pack, frozen.Rank)
                && (frozen.Rank == 0 ? RiftTierProfile.EarlyHabitat(source, pack)
                    : RiftEncounterEcology.Allows(source, pack))
                && TryFormation(blueprint, pack, out _)).ToArray();
            // Grouping by leader makes each guardian identity equally likely and guarantees that
            // two chosen guardians are different creatures.
            var choices = native.GroupBy(pack => BossLeaderId(pack), StringComparer.Ordinal).ToArray();
            if (choices.Length < bossCount)
                throw new InvalidOperationException("The checkpoint habitat has too few distinct supported guardians.");
            string LeaderId(RiftEncounterPackTemplate pack) => BossLeaderId(pack);
            var boss_deck = choices[random.Next(choices.Length)].ToArray();
            var primary = boss_deck[random.Next(boss_deck.Length)];
            var members = new List<(string PackId, RiftEncounterPackMember Member)>();
            members.Add((primary.Id, primary.Formation.Single(member =>
                member.Role == RiftEncounterMemberRole.Boss)));
            if (bossCount == 2)
            {
                // The second guardian is drawn from the remaining leaders in the same
                // identity-then-pack way.
                var second_deck = choices.Where(group => group.Key != LeaderId(primary))
                    .ToArray();
                var second_choices = second_deck[random.Next(second_deck.Length)].ToArray();
                var secondary = second_choices[random.Next(second_choices.Length)];
                members.Add((secondary.Id, secondary.Formation.Single(member =>
                    member.Role == RiftEncounterMemberRole.Boss)));
            }
            // Bosses are ordered tallest first before the primary's non-boss members are added
            // behind them.
            members.Sort((a, b) => RiftEncounterCatalogue.ById[b.Member.CreatureId].BodyHeight
                .CompareTo(RiftEncounterCatalogue.ById[a.Member.CreatureId].BodyHeight));
            foreach (var member in primary.Formation.Where(member =>
                member.Role != RiftEncounterMemberRole.Boss))
                members.Add((primary.Id, member));

            int commanderWaves = RiftStreamEncounterSelector.CommanderWaveCount(frozen,
                descriptor.CheckpointOrdinal);
            var commanders = RiftEncounterCatalogue.Packs.Where(pack =>
                    RiftEncounterRosterRules.Allows(frozen.RosterRule, pack) && pack.Conclave
                    && pack.Boss && RiftBossTierRules.Allows(pack, frozen.Rank)
                    && !pack.Members.Contains("conclave_colossus")
                    && pack.Formation.All(member => RiftEncounterCatalogue.ById[member.CreatureId]
                        .ReservedChildren == 0))
                .ToArray();
            // Each commander wave adds one conclave boss member demoted to an ordinary monster.
            // Packs with colossus members or reserved children are not eligible.
            for (int commander = 0; commander < commanderWaves; commander++)
            {
                var pack = commanders[random.Next(commanders.Length)];
                var member = pack.Formation.Single(entry => entry.Role == RiftEncounterMemberRole.Boss);
                members.Add((pack.Id, StreamEscort(member)));
            }
            var effects = frozen.Atlas.Effects;
            var heavyKind = RiftStreamEncounterSelector.HeavyKind(frozen,
                descriptor.CheckpointOrdinal);
            // A heavy kind adds the matching carrier or colossus escort, again demoted to a
            // monster.
            if (heavyKind is ConclaveKind heavy)
            {
                string packId = heavy == ConclaveKind.Carrier
                    ? "conclave_carrier_escort" : "conclave_colossus_escort";
                var pack = RiftEncounterCatalogue.ByPack[packId];
                members.Add((pack.Id, StreamEscort(pack.Formation.Single(member =>
                    member.Role == RiftEncounterMemberRole.Boss))));
            }
            if (effects[AtlasStat.TwinGuardians] > 0)
            {
                var pack = RiftEncounterCatalogue.ByPack["conclave_immortal_guard"];
                members.Add((pack.Id, StreamEscort(pack.Formation[0])));
            }
            // Final order for the joint search: bosses first, tallest first; then the rest, widest
            // first; ties broken by creature id and then pack id, both ordinal. Because
            // TryFormation assigns pads in this order, the ordering decides which bodies get first
            // pick.
            members.Sort((a, b) =>
            {
                bool aMain = a.Member.Role == RiftEncounterMemberRole.Boss;
                bool bMain = b.Member.Role == RiftEncounterMemberRole.Boss;
                if (aMain != bMain) return aMain ? -1 : 1;
                var ace = RiftEncounterCatalogue.ById[a.Member.CreatureId];
                var bce = RiftEncounterCatalogue.ById[b.Member.CreatureId];
                int bodyOrder = aMain ? bce.BodyHeight.CompareTo(ace.BodyHeight)
                    : bce.BodyRadius.CompareTo(ace.BodyRadius);
                return bodyOrder != 0 ? bodyOrder : StringComparer.Ordinal.Compare(a.Member.CreatureId, b.Member.CreatureId) is var id && id != 0 ? id
                    : StringComparer.Ordinal.Compare(a.PackId, b.PackId);
            });
            // Everything is placed at the same time, so the full member count must fit the
            // blueprint's pack limit.
            if (members.Count > blueprint.EncounterPackLimit)
                throw new InvalidOperationException("Checkpoint escorts exceed the simultaneous formation limit.");
            // All members go into one formation so that TryFormation spaces every body against
            // every other in a single search.
            var combined = new RiftEncounterPackTemplate("stream-checkpoint-placement", "Checkpoint",
                "stream", false, true,
                members.Select(entry => entry.Member).ToArray());
            if (!TryFormation(blueprint, combined, out var pads))
                throw new InvalidOperationException("The complete concurrent checkpoint formation does not fit "
                    + source.Template.Prefab + ".");
            var actors = new RiftEncounterActor[members.Count];
            for (int at = 0; at < members.Count; at++)
            {
                var entry = members[at];
                var creature = RiftEncounterCatalogue.ById[entry.Member.CreatureId];
                bool isMain = entry.Member.Role == RiftEncounterMemberRole.Boss;
                // Each placed body is also checked against the room's dressing and headroom, which
                // TryFormation does not test.
                if (!StreamBodyClear(source, blueprint.Enemies[pads[at]], creature))
                    throw new InvalidOperationException("A concurrent checkpoint body overlaps authored dressing or headroom.");
                // Only the Boss-role members are named and required and get a boss title; escorts
                // get neither.
                actors[at] = new RiftEncounterActor(at, 0, 0, at, entry.PackId, creature,
                    pads[at], blueprint.Enemies[pads[at]], isMain, isMain, false,
                    isMain ? BossTitle(creature, 0) : "",
                    RiftBossTierRules.Profile(entry.Member, frozen.Rank));
            }
            IReadOnlyList<RiftBattlePad> mirrorPads = null;
            bool uberCheckpoint = EmpoweredUberBossRules.ReplacesCheckpoint(frozen.Empowered,
                descriptor.CheckpointOrdinal);
            if (uberCheckpoint)
            {
                var primaryId = primary.Formation.Single(member =>
                    member.Role == RiftEncounterMemberRole.Boss).CreatureId;
                // Finds the primary guardian's actor by pack and creature id; only that actor is
                // swapped for the Uber creature.
                int index = Array.FindIndex(actors, actor => actor.Required
                    && actor.PackId == primary.Id && actor.Creature.Id == primaryId);
                if (index < 0)
                    throw new InvalidOperationException(
                        "The exact primary Uber checkpoint guardian is unavailable.");
                var actor = actors[index];
                var pad = blueprint.Enemies[actor.PadIndex];
                var creature = EmpoweredUberBossRules.CreatureFor(frozen.Empowered);
                // The replacement body must be supported on the floor, clear of dressing, and at
                // least both radii plus 0.5 from every other actor.
                if (!RiftStreamDensityRules.Supported(source, pad.X, pad.Height, pad.Z,
                        creature.BodyRadius, false)
                    || !RiftStreamDensityRules.BodyClear(source, pad, creature)
                    || actors.Where((_, at) => at != index).Any(other =>
                        (pad.X - other.X) * (pad.X - other.X) + (pad.Z - other.Z) * (pad.Z - other.Z)
                            < (creature.BodyRadius + other.BodyRadius + 0.5f)
                            * (creature.BodyRadius + other.BodyRadius + 0.5f)))
                    throw new InvalidOperationException(
                        "The full Uber Balrog body does not fit the supported checkpoint formation.");
                var mainMember = new RiftEncounterPackMember(creature.Id,
                    RiftEncounterMemberRole.Boss, 1, 0, 1f, 1f);
                // The new actor keeps the old slot, wave, ordinal and pad, so the order of the
                // actors array does not change.
                actors[index] = new RiftEncounterActor(actor.Slot, actor.RoomIndex, actor.Wave,
                    actor.Ordinal, "uber_balrog_checkpoint", creature, actor.PadIndex, pad,
                    true, true, false, "Balrog", mainMember);
                mirrorPads = EmpoweredUberBossRules.MirrorPads(source, actors);
                // The digest covers the Uber creature's body and its mirror pads, and is appended
                // to the domain so the plan's identity reflects this variant.
                string mirrorIdentity = RiftDigest.Compute(writer =>
                {
                    writer.Write("empowered-uber-balrog-1");
                    writer.Write(creature.Id);
                    writer.Write(creature.BodyRadius);
                    writer.Write(creature.BodyHeight);
                    writer.Write(creature.ReservedChildren);
                    writer.Write(mirrorPads.Count);
                    foreach (var p in mirrorPads)
                    {
                        writer.Write(p.X);
                        writer.Write(p.Height);
                        writer.Write(p.Z);
                    }
                    // Written only when the finite children differ from the reserved ones,
                    // so other identities stay unchanged.
                    if (creature.FiniteChildren != creature.ReservedChildren)
                    {
                        writer.Write("finite-images-v2");
                        writer.Write(creature.FiniteChildren);
                    }
                });
                domain += "/empowered-uber-balrog-1/" + mirrorIdentity;
            }
            // Reserved children expected in total: 8 for a carrier escort, 16 for an Uber
            // checkpoint, and 24 when both apply.
            int expectedChildren = (heavyKind == ConclaveKind.Carrier ? 8 : 0)
                + (uberCheckpoint ? 16 : 0);
            // Checks that the required count equals the guardian count, that the child
            // reservations sum as expected, that there is exactly one carrier when one was
            // requested, and that no escort is named, elite or carries a loot alias.
            if (actors.Count(actor => actor.Required) != bossCount
                || actors.Sum(actor => actor.ReservedChildren) != expectedChildren
                || actors.Count(actor => actor.Creature.Conclave == ConclaveKind.Carrier)
                    != (heavyKind == ConclaveKind.Carrier ? 1 : 0)
                || actors.Any(actor => !actor.Required && (actor.Named || actor.Elite || actor.LootAlias != null)))
                throw new InvalidOperationException("Concurrent checkpoint roles or native child reservations are invalid.");
            var normalLayout = new RiftEncounterPlan(layout, actors, domain);
            // An Uber checkpoint fails when the plan's finite birth limit exceeds 100.
            if (uberCheckpoint && normalLayout.FiniteBirthLimit > 100)
                throw new InvalidOperationException(
                    "The complete Uber checkpoint and its future player images exceed their finite living budget.");
            return new RiftStreamEncounter(descriptor, layout, normalLayout,
                default, mirrorPads);
        }

        /// <summary>
        /// Copies a member with its stats unchanged but its role set to Monster, so escorts do not
        /// count as bosses in sorting or validation.
        /// </summary>
        private static RiftEncounterPackMember StreamEscort(RiftEncounterPackMember source)
            => new RiftEncounterPackMember(source.CreatureId, RiftEncounterMemberRole.Monster,
                source.NativeLevel, source.ModifierCount, source.HealthFactor,
                source.DamageFactor);

        /// <summary>
        /// Tests whether a body on a pad stays clear of the room's dressing with a 0.35 margin, and
        /// leaves 0.5 under the ceiling. Fliers count 8 extra height.
        /// </summary>
        private static bool StreamBodyClear(RiftRoomBlueprint room,
            RiftBattlePad pad, RiftEncounterCreature body)
        {
            const float Margin = 0.35f;
            float occupiedHeight = pad.Height + body.BodyHeight
                + (body.Flying ? 8f : 0f);
            float occupiedRadius = body.BodyRadius + Margin;
            if (occupiedHeight + 0.5f > room.CeilingHeight) return false;
            foreach (var prop in room.Dressing)
            {
                // Props without a length are treated as 1.6 long, so a half-extent of 0.8.
                float run = prop.Length > 0f ? prop.Length : 1.6f;
                float half = run * 0.5f;
                var mount = (prop.Kind is RiftDressingKind.Roof or RiftDressingKind.Hanging)
                    || RiftNativeAssets.LampMount(prop.Prefab) == RiftLampMount.Ceiling;
                var wall = RiftNativeAssets.LampMount(prop.Prefab) == RiftLampMount.Wall;
                // Ceiling-mounted props hang down from Y by their length, wall lamps span half the
                // length either side of Y, and other props rise from Y (floored at 0) by their
                // length.
                float bottom = mount ? prop.Y - run : wall ? prop.Y - half : prop.Y;
                float top = mount ? prop.Y : wall ? prop.Y + half : Math.Max(0f, prop.Y) + run;
                bool intersectsHeight = top >= pad.Height - Margin && bottom <= occupiedHeight + Margin;
                if (!intersectsHeight) continue;
                // Horizontal gap from the pad centre to the prop's square footprint. For example,
                // a prop 2 long (half 1) standing 2 away leaves a gap of 1.0, which blocks a body
                // of radius 0.8 because 0.8 plus the margin is 1.15.
                float dx = Math.Max(0f, Math.Abs(prop.X - pad.X) - half);
                float dz = Math.Max(0f, Math.Abs(prop.Z - pad.Z) - half);
                if (dx * dx + dz * dz < occupiedRadius * occupiedRadius) return false;
            }
            return true;
        }

        /// <summary>Adds four clear arena pads for the simultaneous checkpoint bosses.</summary>
        private static RiftRoomBlueprint StreamCheckpointPads(RiftRoomBlueprint source)
        {
            var pads = source.Enemies.ToList();
            // Only flat, non-timber tiles at height 0 count as arena floor.
            var floor = source.Floor.Where(tile => !tile.Timber && tile.Height == 0f && tile.Slope == 0f)
                .Select(tile => (tile.X, tile.Z)).ToHashSet();
            foreach (var center in new[] { (X: -12f, Z: 0f), (X: 12f, Z: 0f), (X: 0f, Z: -12f), (X: 0f, Z: 12f) })
            {
                bool supported = true;
                // Walks the odd grid coordinates around each centre. For X = 12 that is 7 to 17,
                // and for X = -12 it is -17 to -7, so every tile must be arena floor and no timber
                // tile may share its coordinate.
                for (int z = 2 * (int)Math.Floor((center.Z - 5f - 0.5f) / 2f) + 1;
                    z <= center.Z + 5f + 0.5f + 1f; z += 2)
                for (int x = 2 * (int)Math.Floor((center.X - 5f - 0.5f) / 2f) + 1;
                    x <= center.X + 5f + 0.5f + 1f; x += 2)
                    if (!floor.Contains((x, z))
                        || source.Floor.Any(tile => tile.Timber && tile.X == x && tile.Z == z))
                        supported = false;
                var pad = new RiftBattlePad(center.X, center.Z, 5f, false, 0f, 5f, false);
                // Any missing tile or intruding prop throws instead of dropping the pad, so
                // checkpoints always get all four.
                if (!supported || source.Dressing.Any(prop => !RiftRoomBlueprints.DressingKeepsEncountersClear(prop, new[] { pad })))
                    throw new InvalidOperationException("A concurrent boss pad is not on clear supported arena floor.");
                pads.Add(pad);
            }
            return new RiftRoomBlueprint(source.Template, source.Openings, source.Identity,
                source.Floor.ToArray(), source.Dressing.ToArray(), pads.ToArray(),
                source.BossClearRadius, source.Cavern, source.SmallEncountersOnly, source.EncounterPackLimit,
                source.MaximumEncounterBodyRadius, source.Natural, source.Aquatic);
        }
    }
}
