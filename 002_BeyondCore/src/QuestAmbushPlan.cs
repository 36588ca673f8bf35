/*
 * Defines a fixed ambush of placed actors and hashes it together with a quest landscape. Each
 * actor derives its spawn delay, prefab, health and damage factors and size from its role and
 * index. The plan keeps three revisions: the current 43-actor list (the 17 original actors plus 26
 * goblins), the 17-actor cave-pack list, and a previous list in which cave crawlers and hounds
 * become melee. The constructor hashes all three revisions, and TryActor picks the list that
 * matches a given hash, so a hash from any of these revisions still resolves to its actors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Beyond.Core
{
    public readonly struct QuestAmbushActor
    {
        internal QuestAmbushActor(
            int index,
            QuestAmbushRole role,
            float x,
            float z)
        {
            Index = index;
            Role = role;
            X = x;
            Z = z;
        }

        public int Index { get; }

        public QuestAmbushRole Role { get; }

        public float X { get; }

        public float Z { get; }

        /// <summary>
        /// Index 0 spawns after 2 s and each later index 0.6 s more, so index 42 waits 2 + 25.2 =
        /// 27.2 s.
        /// </summary>
        public double Delay => 2.0 + Index * 0.6;

        /// <summary>
        /// Any role not listed here, including CaveTroll, uses the brute prefab.
        /// </summary>
        public string Prefab => Role switch
        {
            QuestAmbushRole.Melee => "mellarel.beyond.quest.fuling_melee",
            QuestAmbushRole.Spear => "mellarel.beyond.quest.fuling_spear",
            QuestAmbushRole.Shaman => "mellarel.beyond.rift.shaman",
            QuestAmbushRole.CaveHound => "mellarel.beyond.quest.cave_hound",
            QuestAmbushRole.CaveCrawler => "mellarel.beyond.quest.cave_crawler",
            _ => "mellarel.beyond.rift.native_fuling_brute"
        };

        /// <summary>
        /// Only the cave troll is scaled: 1.5x health and 1.1x damage.
        /// </summary>
        public float HealthFactor =>
            Role == QuestAmbushRole.CaveTroll ? 1.5f : 1f;

        public float DamageFactor =>
            Role == QuestAmbushRole.CaveTroll ? 1.1f : 1f;

        public float Radius => Role switch
        {
            QuestAmbushRole.CaveTroll => 1.8f,
            QuestAmbushRole.CaveHound => 0.85f,
            _ => 0.7f
        };

        public float Height => Role switch
        {
            QuestAmbushRole.CaveTroll => 6f,
            QuestAmbushRole.Shaman => 3f,
            _ => 2.5f
        };
    }

    public sealed class QuestAmbushPlan
    {
        public const string Revision =
            "last-ember-ambush-4-dense-goblins";
        public const string CavePackRevision =
            "last-ember-ambush-3-cave-pack";
        public const string PreviousRevision =
            "last-ember-ambush-2-cave-troll";
        public const int Tier = 10;
        public const int NativeLevel = 2;
        public const int ModifierCount = 0;
        public const int LivingLimit = 43;
        public const float CaveTrollMaximumHealth = 1000000f;
        public const int CaveTrollModifierCount = 2;
        public const double WarningSeconds = 2;
        public const double BirthInterval = 0.6;
        public const float MinimumPlayerDistance = 8f;

        /// <summary>
        /// The actor list shared by the cave-pack and previous revisions. Indices must stay 0–16 in
        /// array order, because TryActor and the hash index this array directly.
        /// </summary>
        private static readonly QuestAmbushActor[] OriginalActors =
        {
            new(0, QuestAmbushRole.CaveTroll, 8f, 98f),
            new(1, QuestAmbushRole.Melee, 35f, 94f),
            new(2, QuestAmbushRole.Spear, 19f, 94f),
            new(3, QuestAmbushRole.Spear, 28f, 89f),
            new(4, QuestAmbushRole.CaveHound, 30f, 100f),
            new(5, QuestAmbushRole.Melee, 35f, 101f),
            new(6, QuestAmbushRole.Melee, 25f, 94f),
            new(7, QuestAmbushRole.Spear, 24f, 92f),
            new(8, QuestAmbushRole.CaveCrawler, 14f, 96f),
            new(9, QuestAmbushRole.Shaman, 19f, 99f),
            new(10, QuestAmbushRole.Spear, -4f, 92f),
            new(11, QuestAmbushRole.Melee, -8f, 89f),
            new(12, QuestAmbushRole.Shaman, -13f, 83f),
            new(13, QuestAmbushRole.CaveCrawler, -17f, 77f),
            new(14, QuestAmbushRole.Spear, -21f, 70f),
            new(15, QuestAmbushRole.CaveHound, -24f, 64f),
            new(16, QuestAmbushRole.Spear, -25f, 57f)
        };
        /// <summary>
        /// Built once when the type is initialised and exposed read-only, so every plan instance
        /// shares the same current actors.
        /// </summary>
        public static ReadOnlyCollection<QuestAmbushActor> Actors { get; } =
            Array.AsReadOnly(BuildActors());

        private static QuestAmbushActor[] BuildActors()
        {
            var actors = new List<QuestAmbushActor>(OriginalActors);
            (QuestAmbushRole Role, float X, float Z)[] goblins =
            {
                (QuestAmbushRole.Melee, -7f, 13f),
                (QuestAmbushRole.Spear, -16f, 15f),
                (QuestAmbushRole.Melee, -2f, 20f),
                (QuestAmbushRole.Melee, -20f, 21f),
                (QuestAmbushRole.Spear, -8f, 26f),
                (QuestAmbushRole.Melee, -17f, 28f),
                (QuestAmbushRole.Spear, -22f, 33f),
                (QuestAmbushRole.Melee, -5f, 32f),
                (QuestAmbushRole.Spear, -10f, 37f),
                (QuestAmbushRole.Melee, -8f, 44f),
                (QuestAmbushRole.Melee, -11f, 51f),
                (QuestAmbushRole.Spear, -9f, 60f),
                (QuestAmbushRole.Melee, -28f, 38f),
                (QuestAmbushRole.Spear, -21f, 42f),
                (QuestAmbushRole.Melee, -29f, 47f),
                (QuestAmbushRole.Spear, -21f, 51f),
                (QuestAmbushRole.Melee, -29f, 56f),
                (QuestAmbushRole.Spear, -21f, 61f),
                (QuestAmbushRole.Melee, -27f, 67f),
                (QuestAmbushRole.Melee, -22f, 73f),
                (QuestAmbushRole.Spear, -19f, 80f),
                (QuestAmbushRole.Melee, -12f, 81f),
                (QuestAmbushRole.Melee, -5f, 88f),
                (QuestAmbushRole.Melee, 4f, 95f),
                (QuestAmbushRole.Spear, 15f, 91f),
                (QuestAmbushRole.Melee, 33f, 88f)
            };
            foreach (var goblin in goblins)
            {
                // Goblins take indices that continue from the original list (17 to 42), so each
                // Index equals its position in Actors.
                actors.Add(new(
                    actors.Count,
                    goblin.Role,
                    goblin.X,
                    goblin.Z));
            }
            return actors.ToArray();
        }

        public QuestAmbushPlan(string layoutHash)
        {
            // The layout hash is part of every content hash, so it must pass RiftDigest.Valid
            // before anything is computed.
            if (!RiftDigest.Valid(layoutHash))
                throw new ArgumentException(
                    "An exact quest landscape hash is required.",
                    nameof(layoutHash));
            LayoutHash = layoutHash;
            // Revision numbers 2, 1 and 0 select the current, cave-pack and previous content in
            // Compute.
            ContentHash = Compute(2);
            CavePackContentHash = Compute(1);
            PreviousContentHash = Compute(0);
        }

        public string LayoutHash { get; }

        public string ContentHash { get; }

        public string CavePackContentHash { get; }

        public string PreviousContentHash { get; }

        public bool MatchesContentHash(string hash) =>
            hash == ContentHash ||
            hash == CavePackContentHash ||
            hash == PreviousContentHash;

        public bool TryActor(
            string hash,
            int index,
            out QuestAmbushActor actor)
        {
            actor = default;
            if (!MatchesContentHash(hash) || index < 0)
                return false;
            // Only the current hash reaches the goblins; older hashes stop at the 17 original
            // actors, so index 20 succeeds only with ContentHash.
            bool current = hash == ContentHash;
            int count = current ? Actors.Count : OriginalActors.Length;
            if (index >= count)
                return false;
            QuestAmbushActor prepared = current
                ? Actors[index]
                : hash == CavePackContentHash
                    ? OriginalActors[index]
                    : PreviousActor(OriginalActors[index]);
            actor = prepared;
            return true;
        }

        private static QuestAmbushActor PreviousActor(
            QuestAmbushActor actor)
        {
            // Other roles come through unchanged; only cave crawlers and hounds are rewritten as
            // melee, keeping their index and position.
            if (actor.Role != QuestAmbushRole.CaveCrawler &&
                actor.Role != QuestAmbushRole.CaveHound)
                return actor;
            return new(
                actor.Index,
                QuestAmbushRole.Melee,
                actor.X,
                actor.Z);
        }

        /// <summary>
        /// Tests 16 points, 22.5 degrees apart, on a circle of radius plus 0.35 around the position
        /// against landscape layout 1. It then requires the centre to lie more than 20 units from
        /// (0, -10); for example, (0, 5) gives 15² = 225 ≤ 400 and is rejected.
        /// </summary>
        public static bool Supported(float x, float z, float radius)
        {
            // The radius must be finite, positive and at most 3.
            if (!float.IsFinite(radius) || radius <= 0f || radius > 3f)
                return false;
            var layout = QuestLandscapeLayout.For(1);
            if (!layout.Contains(x, z))
                return false;
            for (int i = 0; i < 16; i++)
            {
                double angle = i * Math.PI / 8.0;
                if (!layout.Contains(
                    x + (float)Math.Cos(angle) * (radius + 0.35f),
                    z + (float)Math.Sin(angle) * (radius + 0.35f)))
                    return false;
            }
            return x * x + (z + 10f) * (z + 10f) > 400f;
        }

        /// <summary>
        /// Writes the revision label, layout hash, tuning constants and every actor's fields into
        /// RiftDigest. Changing any of these values therefore changes the hash, and a hash stored
        /// before the change no longer matches.
        /// </summary>
        private string Compute(int revision)
        {
            return RiftDigest.Compute(writer =>
            {
                writer.Write(revision == 2
                    ? Revision
                    : revision == 1
                        ? CavePackRevision
                        : PreviousRevision);
                writer.Write(LayoutHash);
                writer.Write(Tier);
                writer.Write(NativeLevel);
                writer.Write(ModifierCount);
                // The current revision writes LivingLimit (43) where older revisions write the
                // original actor count (17).
                writer.Write(revision == 2
                    ? LivingLimit
                    : OriginalActors.Length);
                writer.Write(WarningSeconds);
                writer.Write(BirthInterval);
                writer.Write(CaveTrollMaximumHealth);
                writer.Write(CaveTrollModifierCount);
                foreach (var actor in revision == 2
                    ? Actors
                    : (IEnumerable<QuestAmbushActor>)OriginalActors)
                {
                    // Revision 0 hashes the actors as PreviousActor rewrites them, which is what
                    // TryActor returns for that hash.
                    var prepared = revision > 0
                        ? actor
                        : PreviousActor(actor);
                    writer.Write(prepared.Index);
                    writer.Write((int)prepared.Role);
                    writer.Write(prepared.Prefab);
                    writer.Write(prepared.X);
                    writer.Write(prepared.Z);
                    writer.Write(prepared.HealthFactor);
                    writer.Write(prepared.DamageFactor);
                }
            });
        }
    }
}
