/*
 * Picks which scenery fixtures near a viewer get lights or visible flames, and supplies a light
 * range and intensity for each fixture. Both selections fill a caller-provided array with fixture
 * indices sorted nearest first, capped at 24, by insertion over squared horizontal distance. The
 * flame variant considers only braziers within 512 units. Azurite pieces get a short, dim light,
 * and in quest 3 braziers at fixed bridge coordinates get a wider, brighter one.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class QuestSceneryLighting
    {
        public const int MaximumActive = 24;
        public const int MaximumVisibleFlames = 24;
        public const float FlameVisibilityRange = 512f;

        /// <summary>
        /// Range and Intensity test the same cases in the same order: Azurite in any quest, then
        /// quest 3 bridge braziers, then the default.
        /// </summary>
        public static float Range(
            int quest, QuestSceneryPiece piece) => piece.Kind == QuestSceneryKind.Azurite
                ? 5f
                : quest == 3 && BridgeStation(piece) ? 38f : 30f;

        public static float Intensity(int quest, QuestSceneryPiece piece) =>
            piece.Kind == QuestSceneryKind.Azurite ? .38f
            : quest == 3 && BridgeStation(piece) ? 4.5f : 3.5f;

        public static int Select(
            int quest, IReadOnlyList<QuestSceneryPiece> fixtures,
            float x, float y, float z, int[] selected)
        {
            return SelectAll(fixtures, x, y, z, selected, false);
        }

        public static int SelectFlames(
            int quest, IReadOnlyList<QuestSceneryPiece> fixtures,
            float x, float y, float z, int[] selected)
        {
            return SelectAll(fixtures, x, y, z, selected, true);
        }

        private static int SelectAll(
            IReadOnlyList<QuestSceneryPiece> fixtures,
            float x, float y, float z, int[] selected, bool flames)
        {
            int limit = flames ? MaximumVisibleFlames : MaximumActive;
            // Every slot up to the limit is reset to -1, so unused slots are marked even when
            // nothing is selected.
            if (selected is null || selected.Length < limit)
            {
                throw new ArgumentException(
                    "All bounded fixture slots are required.", nameof(selected));
            }
            for (int index = 0; index < limit; index++)
            {
                selected[index] = -1;
            }
            // A NaN or infinite coordinate makes the sum non-finite, and the call then selects
            // nothing; y plays no other part because distance is horizontal.
            if (!float.IsFinite(x + y + z))
            {
                return 0;
            }
            int count = 0;
            // Runs parallel to selected, holding ascending squared distances for the first count
            // slots.
            float[] distances = new float[limit];
            for (int index = 0; index < fixtures.Count; index++)
            {
                // Flame selection counts only braziers within the visibility range. Both selections
                // keep the fixtures nearest to the viewer, nearest first.
                if (flames && fixtures[index].Kind != QuestSceneryKind.Brazier)
                {
                    continue;
                }
                float dx = fixtures[index].X - x;
                float dz = fixtures[index].Z - z;
                float distance = dx * dx + dz * dz;
                // Compares squared values to avoid a square root, and the negated form also skips
                // NaN distances.
                if (flames && !(distance <= FlameVisibilityRange * FlameVisibilityRange))
                {
                    continue;
                }
                // Drops the farthest fixture when more fixtures qualify than the budget allows.
                if (count == limit)
                {
                    // The negated form rejects NaN here too; a tie with the farthest kept fixture
                    // is rejected, so earlier fixtures win.
                    if (!(distance < distances[limit - 1]))
                    {
                        continue;
                    }
                    count--;
                }
                int slot = count++;
                // Shifts farther entries up one slot until the new distance fits; equal distances
                // stay behind earlier ones. Example: kept [4, 9], new 5 moves 9 to slot 2 and
                // lands in slot 1.
                while (slot > 0 && distances[slot - 1] > distance)
                {
                    distances[slot] = distances[slot - 1];
                    selected[slot] = selected[slot - 1];
                    slot--;
                }
                distances[slot] = distance;
                selected[slot] = index;
            }
            return count;
        }

        /// <summary>
        /// Uses exact float equality, so only braziers whose coordinates compare equal to these
        /// literals count as bridge stations.
        /// </summary>
        private static bool BridgeStation(QuestSceneryPiece piece) =>
            piece.Kind == QuestSceneryKind.Brazier &&
            (piece.Z == 25f || piece.Z == 44f || piece.Z == 60f || piece.Z == 77f) &&
            (Math.Abs(piece.X) == 16f || Math.Abs(piece.X) == 14.4f);
    }
}
