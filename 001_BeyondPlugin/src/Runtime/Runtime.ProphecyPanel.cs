/*
 * Computes panel geometry in a fixed 1000-unit-high design space and scales it to the screen.
 * ProphecyPanelLayout fits a three-column panel (card pairs on the left, an icon grid in the
 * middle, a progress rail on the right) into 84% of the screen width and 88% of its height. It
 * derives the column widths from the leftover width and places cards, grid cells and rail lenses.
 * It also formats favor amounts and charge percentages with invariant culture.
 * ProphecyStatusLayout applies the same fitting rule to a fixed 1200×1000 design.
 */
using System;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal readonly struct ProphecyPanelLayout
{
    internal const float DesignHeight = 1000f;
    internal const float MinimumWidth = 1696f;
    internal const float WidthFraction = 0.84f;
    internal const float HeightFraction = 0.88f;
    internal const float Margin = 30f;
    internal const float Gap = 20f;
    internal const float CardTop = 165f;
    internal const float CardHeight = 390f;
    internal const float CardRowGap = 20f;
    internal const int GridColumns = 6;
    internal const int GridVisibleRows = 5;
    internal const float GridTop = 280f;
    internal const float GridHeight = 420f;
    internal const float GridGap = 12f;
    internal const float HelpTop = 706f;
    internal const float HelpHeight = 150f;
    internal const float RailWidth = 300f;
    internal const float RailTop = 284f;
    internal const float RailBottom = 914f;
    internal const float LensSize = 56f;
    internal const float LensLabelWidth = 52f;
    internal const float LensLabelHeight = 26f;
    internal const float LensLabelTop = -4f;
    internal const float CardRewardSide = 170f;
    internal const float CardRewardLeft = 12f;
    internal const float CardRewardTop = 54f;
    internal const float CardLensSide = 56f;
    internal const float CardLensRight = 14f;
    internal const float CardLensTop = 84f;
    internal const float CardTriggerTop = 240f;
    internal const float CardTrackTop = 296f;
    internal const float CardProgressTop = 308f;
    internal const float CardCountsTop = 336f;

    internal readonly float PixelWidth;
    internal readonly float PixelHeight;
    internal readonly float Scale;
    internal readonly float Width;
    internal readonly float LeftWidth;
    internal readonly float MiddleX;
    internal readonly float MiddleWidth;
    internal readonly float RailX;
    internal readonly float CardWidth;

    /// <summary>
    /// Scale is the smaller of the height fit and the width fit. Width is then whatever design
    /// width fills 84% of the screen at that scale. For 1920×1080, Scale is 0.9504 and Width is
    /// about 1697. That leaves space ≈1297, LeftWidth ≈557.7, CardWidth ≈268.9 and MiddleWidth
    /// ≈739.3.
    /// </summary>
    internal ProphecyPanelLayout(float pixelWidth, float pixelHeight)
    {
        if (!float.IsFinite(pixelWidth) || pixelWidth <= 0f) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (!float.IsFinite(pixelHeight) || pixelHeight <= 0f) throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        PixelWidth = pixelWidth; PixelHeight = pixelHeight;
        Scale = Math.Min(pixelHeight * HeightFraction / DesignHeight, pixelWidth * WidthFraction / MinimumWidth);
        Width = pixelWidth * WidthFraction / Scale;
        var space = Width - Margin * 2f - Gap * 2f - RailWidth;
        LeftWidth = Math.Min(780f, space * .43f);
        MiddleX = Margin + LeftWidth + Gap;
        MiddleWidth = space - LeftWidth;
        RailX = Width - Margin - RailWidth;
        CardWidth = (LeftWidth - Gap) / 2f;
    }

    /// <summary>
    /// Cards fill two columns, then rows. Slot 3 is column 1, row 1, so CardY is 165 + 410 = 575.
    /// </summary>
    internal float CardX(int slot) => Margin + slot % 2 * (CardWidth + Gap);
    internal static float CardY(int slot) => CardTop + slot / 2 * (CardHeight + CardRowGap);
    internal float CardLensX => CardWidth - CardLensSide - CardLensRight;

    /// <summary>
    /// Integer division drops the fraction, so 2500 units at 1000 per favor gives "2".
    /// </summary>
    internal static string WholeFavor(long units, long unitsPerFavor)
    {
        if (units < 0L) throw new ArgumentOutOfRangeException(nameof(units));
        if (unitsPerFavor <= 0L) throw new ArgumentOutOfRangeException(nameof(unitsPerFavor));
        return (units / unitsPerFavor).ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Decimal division keeps up to four places with thousands separators, so 2500 units at 1000
    /// per favor gives "2.5".
    /// </summary>
    internal static string ExactFavor(long units, long unitsPerFavor)
    {
        if (units < 0L) throw new ArgumentOutOfRangeException(nameof(units));
        if (unitsPerFavor <= 0L) throw new ArgumentOutOfRangeException(nameof(unitsPerFavor));
        return ((decimal)units / unitsPerFavor).ToString("#,0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds the fractional remainder to whole units and caps the result at 100. For example, 1 unit
    /// plus remainder 1 of 2 against 3 required gives 50. Every invalid argument is reported under
    /// requiredUnits.
    /// </summary>
    internal static decimal ChargePercentage(long units, int remainder, int denominator, long requiredUnits)
    {
        if (units < 0L || denominator <= 0 || remainder < 0 || remainder >= denominator || requiredUnits <= 0L)
            throw new ArgumentOutOfRangeException(nameof(requiredUnits));
        return Math.Min(100m, 100m * (units + (decimal)remainder / denominator) / requiredUnits);
    }

    /// <summary>
    /// Floors rather than rounds to two decimals, so 2 of 3 gives 66.666… and shows as "66.66%".
    /// </summary>
    internal static string ChargePercentLabel(long units, int remainder, int denominator, long requiredUnits)
        => (decimal.Floor(ChargePercentage(units, remainder, denominator, requiredUnits) * 100m) / 100m)
            .ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Ceiling division with a floor of one row, so 0 items gives 1 row and 13 items give 3 rows.
    /// </summary>
    internal static int GridRows(int count) => Math.Max(1, (count + GridColumns - 1) / GridColumns);

    /// <summary>
    /// Takes the smallest of 112, the width-fit for six columns, and the height-fit for up to five
    /// visible rows. With 13 items and MiddleWidth ≈739.3, the height fit is (420 − 24) / 3 = 132,
    /// so the width fit of ≈106.5 wins.
    /// </summary>
    internal float GridSide(int count)
    {
        var rows = Math.Min(GridVisibleRows, GridRows(count));
        return Math.Min(112f, Math.Min((MiddleWidth - 40f - 60f) / 6f,
            (GridHeight - (rows - 1) * GridGap) / rows));
    }

    internal float GridWidth(int count)
    {
        var columns = Math.Min(GridColumns, Math.Max(1, count));
        return columns * GridSide(count) + (columns - 1) * GridGap;
    }

    /// <summary>
    /// Counts every row, not just the visible ones, so it exceeds GridHeight once more than five
    /// rows exist.
    /// </summary>
    internal float GridContentHeight(int count)
        => GridRows(count) * GridSide(count) + (GridRows(count) - 1) * GridGap;

    /// <summary>
    /// Lenses alternate between two horizontal positions on the rail by index parity.
    /// </summary>
    internal float LensX(int index) => RailX + (index % 2 == 0 ? 22f : 222f);
    internal float LensLabelX(int index) => RailX + (index % 2 == 0 ? 84f : 164f);
    /// <summary>
    /// Progress is clamped to 0..1 and mapped down the rail, then offset by half a lens to centre
    /// it. A progress of 0.5 gives 284 + 315 − 28 = 571.
    /// </summary>
    internal static float LensY(float progress) => RailTop + Math.Clamp(progress, 0f, 1f)
        * (RailBottom - RailTop) - LensSize / 2f;

    internal float RenderedWidth => Width * Scale;
    internal float RenderedHeight => DesignHeight * Scale;
}

internal readonly struct ProphecyStatusLayout
{
    internal const float Width = 1200f;
    internal const float Height = 1000f;
    internal const float Margin = 30f;
    internal const float CardWidth = 350f;
    internal const float HelpX = 770f;
    internal const float HelpWidth = 400f;
    internal const float HelpHeight = 805f;

    internal readonly float PixelWidth;
    internal readonly float PixelHeight;
    internal readonly float Scale;

    /// <summary>
    /// Uses the same 84%/88% fitting rule as the panel layout, but against a fixed 1200-unit design
    /// width.
    /// </summary>
    internal ProphecyStatusLayout(float pixelWidth, float pixelHeight)
    {
        if (!float.IsFinite(pixelWidth) || pixelWidth <= 0f) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (!float.IsFinite(pixelHeight) || pixelHeight <= 0f) throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        PixelWidth = pixelWidth; PixelHeight = pixelHeight;
        Scale = Math.Min(pixelWidth * .84f / Width, pixelHeight * .88f / Height);
    }

    internal static float CardX(int slot) => Margin + slot % 2 * (CardWidth + 20f);
}
