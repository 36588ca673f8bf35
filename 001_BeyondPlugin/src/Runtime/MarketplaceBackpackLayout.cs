/*
 * Sizes a backpack grid in a fixed panel: the constructor rejects more than 16 columns, 64 rows or
 * 512 cells and heights outside 588 to 662, derives a gap and a square cell side, and X and Y
 * place cells from Left and Top.
 */
using System;

namespace Beyond.Plugin.Runtime;

internal readonly struct MarketplaceBackpackLayout
{
    internal const float Top = 78f;
    internal int Columns { get; }
    internal int Rows { get; }
    internal float Gap { get; }
    internal float Side { get; }
    internal float Left { get; }
    internal float Bottom => Top + Rows * Side + (Rows - 1) * Gap;

    internal MarketplaceBackpackLayout(int columns, int rows, float height)
    {
        if (columns < 1 || columns > 16 || rows < 1 || rows > 64 ||
            columns * rows > 512 || float.IsNaN(height) ||
            float.IsInfinity(height) || height < 588f || height > 662f)
        {
            throw new ArgumentOutOfRangeException(nameof(columns));
        }

        Columns = columns;
        Rows = rows;
        Gap = Math.Min(6f, (height - Top - 20f) / (rows * 8));
        // For 8 columns, 6 rows and height 600: Gap = min(6, 502 / 48) = 6, and Side = min(88, 766
        // / 8 = 95.75, 472 / 6 ≈ 78.7) ≈ 78.7.
        Side = Math.Min(
            88f,
            Math.Min(
                (808f - (columns - 1) * Gap) / columns,
                (height - Top - 20f - (rows - 1) * Gap) / rows));
        Left = 24f;
    }

    internal float X(int column) => Left + column * (Side + Gap);

    internal float Y(int row) => Top + row * (Side + Gap);
}
