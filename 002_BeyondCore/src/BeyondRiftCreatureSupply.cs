/*
 * Models Astral Rift encounters: catalogue creatures, pack members and templates, a habitat filter
 * that matches packs to rooms, placed actors, and the finished plan. Templates refer to creatures
 * by id, and the filter resolves those ids through RiftEncounterCatalogue.ById to read the Aquatic
 * flag. Each actor joins one pack member, its creature and a battle pad. The plan then totals
 * required actors and child budgets and hashes every actor field into a content digest. Separate
 * roster rules decide by revision whether a formation may name Void creatures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>
    /// The pure catalogue behind the Astral Rift encounter selector.  Every
    /// entry corresponds to the vanilla object's own combat/movement limits;
    /// role, native level and audited prefix never grant health, damage or
    /// reward authority outside the displayed nine-level frame.
    /// </summary>
    public sealed class RiftEncounterCreature
    {
        public string Id { get; }
        public string Prefab { get; }
        public string SourcePrefab { get; }
        public float BodyRadius { get; }
        public float BodyHeight { get; }
        public bool Ranged { get; }
        public string LootAlias { get; }
        public ConclaveKind? Conclave { get; }

        bool NativeFlying { get; }

        /// <summary>
        /// A conclave kind can make a creature fly even when its own flag is false. The roster for
        /// that kind is asked each time the property is read.
        /// </summary>
        public bool Flying => NativeFlying || (Conclave is { } kind && ConclaveRoster.For(kind).Flying);

        public bool Aquatic { get; }

        public int MinimumBossTier => RiftBossTierRules.MinimumTier(Id);

        readonly int _reservedChildren;
        readonly int _finiteChildren;
        /// <summary>
        /// A Carrier conclave ignores the constructor counts and reports 8 for both. For example, a
        /// Carrier built with reservedChildren 0 still yields 8 reserved and 8 finite children.
        /// </summary>
        public int ReservedChildren => Conclave == ConclaveKind.Carrier ? 8 : _reservedChildren;
        public int FiniteChildren => Conclave == ConclaveKind.Carrier ? 8 : _finiteChildren;

        internal RiftEncounterCreature(
            string id,
            string prefab,
            string source,
            float radius,
            float height,
            bool ranged = false,
            string lootAlias = null,
            ConclaveKind? conclave = null,
            bool flying = false,
            bool aquatic = false,
            int reservedChildren = 0,
            int? finiteChildren = null)
        {
            // Reserved children must lie in 0..16. A given finite total must be at least the
            // reserved count and at most 32. With reserved 4, a finite total of 3 or 33 throws.
            // Omitting it makes finite equal reserved.
            if (reservedChildren is < 0 or > 16)
                throw new ArgumentOutOfRangeException(nameof(reservedChildren));
            if (finiteChildren is { } total && (total < reservedChildren || total > 32))
                throw new ArgumentOutOfRangeException(nameof(finiteChildren));
            Id = id;
            Prefab = prefab;
            SourcePrefab = source;
            BodyRadius = radius;
            BodyHeight = height;
            Ranged = ranged;
            LootAlias = lootAlias;
            Conclave = conclave;
            NativeFlying = flying;
            Aquatic = aquatic;
            _reservedChildren = reservedChildren;
            _finiteChildren = finiteChildren ?? reservedChildren;
        }
    }
    public readonly struct RiftEncounterPackMember
    {
        /// <summary>
        /// Omitted health and damage factors default to 1, the unscaled value.
        /// </summary>
        public RiftEncounterPackMember(string creatureId, RiftEncounterMemberRole role, int nativeLevel,
            int modifierCount, float healthFactor = 1f, float damageFactor = 1f)
        {
            CreatureId = creatureId; Role = role; NativeLevel = nativeLevel;
            ModifierCount = modifierCount; HealthFactor = healthFactor; DamageFactor = damageFactor;
        }
        public string CreatureId { get; }
        public RiftEncounterMemberRole Role { get; }
        public int NativeLevel { get; }
        public int ModifierCount { get; }
        public float HealthFactor { get; }
        public float DamageFactor { get; }
    }

    public sealed class RiftEncounterPackTemplate
    {
        public string Id { get; }
        public string Prefab => $"Beyond_Rift_Pack_{Id}";
        public string Title { get; }
        public string Theme { get; }
        public bool Conclave { get; }
        public bool Guardian { get; }
        public ReadOnlyCollection<string> Members { get; }
        public ReadOnlyCollection<RiftEncounterPackMember> Formation { get; }
        /// <summary>
        /// Both values are recomputed from Formation on every read. A formation with no Boss role
        /// reports false and a count of 0.
        /// </summary>
        public bool Boss => Formation.Any(m => m.Role == RiftEncounterMemberRole.Boss);
        public int EliteCount => Formation.Count(m => m.Role == RiftEncounterMemberRole.Elite);

        internal RiftEncounterPackTemplate(string id, string title, string theme,
            bool conclave, bool guardian, params RiftEncounterPackMember[] formation)
        {
            Id = id; Title = title; Theme = theme;
            Conclave = conclave; Guardian = guardian;
            Formation = Array.AsReadOnly(formation);
            // Members keeps the Formation order with one id per member, so a creature listed twice
            // appears twice.
            Members = Array.AsReadOnly(formation.Select(m => m.CreatureId).ToArray());
        }
    }

    /// <summary>Natural terrain, authored room atmosphere and every creature in a formation must agree,
    /// so no creature ever appears in an environment it cannot inhabit (snow or water oddities on plains, forest or ruins).</summary>
    public static class RiftEncounterEcology
    {
        public const string Revision = "rift-ecology-1-wet-snow-green-and-ruins";

        public static bool Allows(RiftRoomBlueprint room, RiftEncounterPackTemplate pack)
        {
            // Conclave packs depend only on the room category; terrain and water are never checked
            // for them.
            if (pack.Conclave)
                return room.Template.Category == RiftRoomCategory.Conclave;

            // A pack counts as amphibious if even one member is aquatic.
            bool amphibious = pack.Members.Any(id =>
                RiftEncounterCatalogue.ById[id].Aquatic);
            // A natural water crossing is its own adversarial stage, never a
            // dry room with decorative cave depth behind it.
            if (amphibious && room.Aquatic == null)
                return false;

            // The "or" binds inside the pattern, so this reads amphibious AND theme is drowned or
            // swamp. A non-amphibious pack is always refused in a wet room.
            if (room.Aquatic != null)
                return amphibious && pack.Theme is "drowned" or "swamp";

            // The earlier return means any pack reaching this point has no aquatic member, so
            // every such pack is accepted in a room with no natural terrain.
            if (room.Natural is not { } natural)
                return !amphibious;

            // Outdoor/cave grid changes the passable interior but not the
            // habitat, element or mood; goblins and foresters therefore remain
            // valid in both natural variants of the same terrain/atmosphere.
            var style = RiftOutdoorDressing.StyleFor(room.Template.NaturalIndex);
            // The snow style admits only three themes plus the single pack whose id is
            // white_maw_court, whatever that pack's theme is.
            if (style == RiftOutdoorStyle.Snow)
                return pack.Theme is "moon" or "aurora" or "mountain"
                    || pack.Id == "white_maw_court";
            // A drowned-themed pack can pass on grass only because its members are not aquatic;
            // amphibious packs were already rejected above.
            if (style == RiftOutdoorStyle.Grass)
                return pack.Theme is "forest" or "meadows" or "plains" or "drowned"
                    or "moon" or "cinder";
            // Natural styles other than snow and grass place no theme restriction on the pack.
            return !amphibious;
        }
    }

    public sealed class RiftEncounterActor
    {
        public int Slot { get; }
        public int RoomIndex { get; }
        public int Wave { get; }
        public int PackIndex => Wave;
        public int Ordinal { get; }
        public string Identity { get; }
        public string PackId { get; }
        public RiftEncounterCreature Creature { get; }
        public string Prefab => Creature.Prefab;
        public string SourcePrefab => Creature.SourcePrefab;
        public string DisplayName { get; }
        public int PadIndex { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float BodyRadius => Creature.BodyRadius;
        public float BodyHeight => Creature.BodyHeight;
        public bool Flying => Creature.Flying;
        public bool Conclave => Creature.Conclave is not null;
        public int ReservedChildren => Creature.ReservedChildren;
        public int FiniteChildren => Creature.FiniteChildren;
        public bool Named { get; }
        public bool Required { get; }
        public bool Elite { get; }
        public int NativeLevel { get; }
        public int ModifierCount { get; }
        public float HealthFactor { get; }
        public float DamageFactor { get; }
        public float BountyFactor { get; }
        /// <summary>
        /// Only named or elite actors carry a loot alias. The creature's own alias is preferred,
        /// with its source prefab as the fallback. All other actors get null.
        /// </summary>
        public string LootAlias => (Named || Elite) ? Creature.LootAlias ?? Creature.SourcePrefab : null;
        /// <summary>
        /// The floor is the same fixed 20 for every actor.
        /// </summary>
        public int RewardFloor => 20;

        internal RiftEncounterActor(
            int slot, int room, int wave, int ordinal,
            string packId, RiftEncounterCreature creature,
            int padIndex, RiftBattlePad pad,
            bool named, bool required, bool elite, string displayName,
            RiftEncounterPackMember member, float bountyFactor = 1f)
        {
            // NaN fails both range comparisons, so the IsFinite check is what rejects it. Infinity
            // is rejected as well. The accepted range is 1 to 2 inclusive.
            if (!float.IsFinite(bountyFactor) || bountyFactor is < 1f or > 2f)
                throw new ArgumentOutOfRangeException(nameof(bountyFactor));
            Slot = slot;
            RoomIndex = room;
            Wave = wave;
            Ordinal = ordinal;
            PackId = packId;
            Creature = creature;
            PadIndex = padIndex;
            // The vertical coordinate comes from the pad's Height, not from any creature offset.
            X = pad.X;
            Y = pad.Height;
            Z = pad.Z;
            Named = named;
            Required = required;
            Elite = elite;
            DisplayName = displayName;
            NativeLevel = member.NativeLevel;
            ModifierCount = member.ModifierCount;
            HealthFactor = member.HealthFactor;
            DamageFactor = member.DamageFactor;
            BountyFactor = bountyFactor;
            // Room 3, wave 12, ordinal 5 gives "room03.pack12.actor05". The invariant culture
            // keeps the text stable across locales, and values above 99 simply print more digits.
            Identity = FormattableString.Invariant($"room{room:D2}.pack{wave:D2}.actor{ordinal:D2}");
        }
    }

    public sealed class RiftEncounterPlan
    {
        public string LayoutHash { get; }
        public string ContentHash { get; }
        public ReadOnlyCollection<RiftEncounterActor> Actors { get; }
        public int RequiredCount { get; }
        public int ReservedChildren { get; }
        /// <summary>
        /// Counts every actor once plus its finite children. For example, three actors with finite
        /// children 0, 8 and 2 give 3 + 10 = 13.
        /// </summary>
        public int FiniteBirthLimit => Actors.Count + Actors.Sum(actor => actor.FiniteChildren);
        public int LivingLimit { get; }

        internal RiftEncounterPlan(RiftPlan layout, RiftEncounterActor[] actors,
            string contentDomain = null)
        {
            LayoutHash = layout.ContentHash;
            Actors = Array.AsReadOnly(actors);
            // A single uber_balrog anywhere in the plan lifts the cap to 100. Otherwise the cap
            // comes from the request rank and whether the layout is endless.
            LivingLimit = actors.Any(actor => actor.Creature.Id == "uber_balrog")
                ? 100
                : RiftTierProfile.LivingLimit(layout.Request.Rank, layout.IsEndless);
            RequiredCount = actors.Count(a => a.Required);
            ReservedChildren = actors.Sum(a => a.ReservedChildren);
            // The digest reads LayoutHash and LivingLimit, so both must be assigned before this
            // call. Moving this block earlier would hash empty or zero values.
            ContentHash = RiftDigest.Compute(w =>
            {
                // These literal tags are part of the hashed input. Editing either string changes
                // every plan's hash.
                w.Write("astral-rifts-encounter-selector-9-uniform-boss-identities");
                w.Write(LayoutHash);
                w.Write(RiftEncounterCatalogue.ContentHash);
                w.Write(LivingLimit);
                w.Write(actors.Length);
                w.Write("rift-high-ground-spawns-1");
                // Fields are written in a fixed order for each actor, in array order. Reordering
                // the actors or the writes, or adding a field, changes the resulting hash.
                foreach (var actor in actors)
                {
                    w.Write(actor.Slot);
                    w.Write(actor.Identity);
                    w.Write(actor.RoomIndex);
                    w.Write(actor.Wave);
                    w.Write(actor.Ordinal);
                    w.Write(actor.PackId);
                    w.Write(actor.Creature.Id);
                    w.Write(actor.PadIndex);
                    w.Write(actor.X);
                    w.Write(actor.Y);
                    w.Write(actor.Z);
                    w.Write(actor.Named);
                    w.Write(actor.Required);
                    w.Write(actor.Elite);
                    w.Write(actor.DisplayName);
                    w.Write(actor.NativeLevel);
                    w.Write(actor.ModifierCount);
                    w.Write(actor.HealthFactor);
                    w.Write(actor.DamageFactor);
                }
                // BountyFactor is hashed only when a content domain is supplied. Plans built
                // without one hash identically whatever their bounty factors are.
                if (contentDomain != null)
                {
                    w.Write(contentDomain);
                    foreach (var actor in actors)
                        w.Write(actor.BountyFactor);
                }
            });
        }
    }
    /// <summary>
    /// Append-only authority for the arcane buildability correction.  Revision 0
    /// keeps the old Void members.  Revision 1 is the live authority: no
    /// encounter formation may name a Void creature.
    /// </summary>
    public static class RiftEncounterRosterRules
    {
        public const int Revision = 1;

        /// <summary>
        /// Any revision other than 0 or 1 makes both Allows methods reject every member and every
        /// pack.
        /// </summary>
        public static bool ValidRevision(int revision)
            => revision is 0 or 1;

        public static bool IsVoid(string creatureId)
            => creatureId is "void_stalker" or "void_cantor" or "void_blob";

        /// <summary>
        /// Revision 0 admits every id. Revision 1 refuses exactly the three ids listed in IsVoid.
        /// </summary>
        public static bool AllowsMember(int revision, string creatureId)
            => ValidRevision(revision) && (revision == 0 || !IsVoid(creatureId));

        /// <summary>
        /// A pack passes only when every formation member passes. An empty formation passes under
        /// either valid revision, because All over no elements is true.
        /// </summary>
        public static bool Allows(int revision, RiftEncounterPackTemplate pack)
            => ValidRevision(revision) && pack.Formation.All(member
                => AllowsMember(revision, member.CreatureId));
    }
}
