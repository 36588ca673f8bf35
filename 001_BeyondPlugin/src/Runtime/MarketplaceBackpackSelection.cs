/*
 * Holds the local backpack grid rebuilt from snapshots, with card selection and drag state on top.
 * Apply checks a snapshot and ignores one older than the current generation and revision. It
 * builds fresh id and position indexes and only then swaps them in, which also clears the
 * selection. A snapshot with the same generation and revision must match cell for cell and may
 * only change Status. Selection and drag act on card ids in the current index, and the drag steps
 * also require the caller's generation and revision to still be current.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Plugin.Runtime;

internal sealed class MarketplaceBackpackCell
{
    internal int X { get; }
    internal int Y { get; }
    internal MarketplaceCard Card { get; }
    internal string BlockedReason { get; }
    internal bool Dimmed { get; }

    internal MarketplaceBackpackCell(
        int x,
        int y,
        MarketplaceCard card,
        string blockedReason,
        bool dimmed = false)
    {
        X = x;
        Y = y;
        Card = card;
        BlockedReason = blockedReason;
        Dimmed = dimmed;
    }
}

internal sealed class MarketplaceBackpackSnapshot
{
    internal long Generation { get; }
    internal long Revision { get; }
    internal int Width { get; }
    internal int Rows { get; }
    internal IReadOnlyList<MarketplaceBackpackCell> Cells { get; }
    internal string Status { get; }

    internal MarketplaceBackpackSnapshot(
        long generation,
        long revision,
        int width,
        int rows,
        IReadOnlyList<MarketplaceBackpackCell> cells,
        string status = "")
    {
        Generation = generation;
        Revision = revision;
        Width = width;
        Rows = rows;
        Cells = cells;
        Status = status;
    }
}

internal sealed class MarketplaceBackpackSelection
{
    /// <summary>
    /// Both indexes hold the same cells: _items by card id with ordinal comparison, and _positions
    /// by y * Width + x, so on width 8 the cell at (3, 2) has key 19.
    /// </summary>
    private readonly Dictionary<string, MarketplaceBackpackCell> _items = new(StringComparer.Ordinal);
    private readonly Dictionary<int, MarketplaceBackpackCell> _positions = new();

    internal long Generation { get; private set; }
    internal long Revision { get; private set; }
    internal int Width { get; private set; }
    internal int Rows { get; private set; }
    internal MarketplaceBackpackCell Selected => Find(SelectedId);
    internal bool Dragging => DragId.Length > 0;
    internal string Status { get; private set; } = "";
    internal string SelectedId { get; private set; } = "";
    internal string DragId { get; private set; } = "";

    internal MarketplaceBackpackCell Find(string id) =>
        _items.TryGetValue(id, out var cell) ? cell : null;

    internal MarketplaceBackpackCell At(int x, int y) =>
        _positions.TryGetValue(y * Width + x, out var cell) ? cell : null;

    /// <summary>
    /// Returns false only for a stale snapshot; changed is true only when the grid was replaced,
    /// and invalid input throws.
    /// </summary>
    internal bool Apply(MarketplaceBackpackSnapshot snapshot, out bool changed)
    {
        changed = false;
        if (snapshot == null || snapshot.Generation <= 0 || snapshot.Revision <= 0 ||
            snapshot.Width is < 1 or > 16 ||
            snapshot.Rows is < 1 or > 64 ||
            snapshot.Width * snapshot.Rows > 512 ||
            snapshot.Cells == null || snapshot.Cells.Count > 512)
            throw new ArgumentException("Unsupported local marketplace backpack.");
        MarketplacePresentation.Plain(snapshot.Status, 240);

        // With current (3, 5), snapshots (3, 4) or (2, 9) are ignored, while (3, 5) and (4, 1) go
        // on.
        if (snapshot.Generation < Generation ||
            (snapshot.Generation == Generation && snapshot.Revision < Revision)) return false;

        // Indexes are built in locals so that a throw on any cell leaves the current grid
        // untouched.
        var items = new Dictionary<string, MarketplaceBackpackCell>(StringComparer.Ordinal);
        var positions = new Dictionary<int, MarketplaceBackpackCell>();
        foreach (var source in snapshot.Cells)
        {
            if (source == null || source.X < 0 || source.X >= snapshot.Width ||
                source.Y < 0 || source.Y >= snapshot.Rows)
                throw new ArgumentException("Unsupported local backpack cell.");
            var card = MarketplacePresentation.CopyBackpackCard(source.Card);
            MarketplacePresentation.Plain(source.BlockedReason, 240);
            var cell = new MarketplaceBackpackCell(
                source.X, source.Y, card, source.BlockedReason, source.Dimmed);
            // A card id or a position seen twice throws, so each cell is reachable by exactly one
            // id and one slot.
            if (!items.TryAdd(card.Id, cell) ||
                !positions.TryAdd(source.Y * snapshot.Width + source.X, cell))
                throw new ArgumentException("Duplicate local backpack cell.");
        }

        // Same generation and revision: the cells must be identical per Same, only Status is
        // taken, and changed stays false.
        if (Generation == snapshot.Generation && Revision == snapshot.Revision)
        {
            if (Width != snapshot.Width || Rows != snapshot.Rows ||
                items.Count != _items.Count || items.Any(entry =>
                    !_items.TryGetValue(entry.Key, out var existing) || !Same(existing, entry.Value)))
                throw new ArgumentException("Local backpack changed without a new revision.");
            Status = snapshot.Status;
            return true;
        }

        // Clear drops the selection and any drag, so a replaced grid never keeps either.
        Clear();
        Generation = snapshot.Generation;
        Revision = snapshot.Revision;
        Width = snapshot.Width;
        Rows = snapshot.Rows;
        Status = snapshot.Status;
        foreach (var entry in items) _items.Add(entry.Key, entry.Value);
        foreach (var entry in positions) _positions.Add(entry.Key, entry.Value);
        changed = true;
        return true;
    }

    private static bool Same(MarketplaceBackpackCell left, MarketplaceBackpackCell right)
    {
        var a = left.Card;
        var b = right.Card;
        return left.X == right.X && left.Y == right.Y &&
            left.BlockedReason == right.BlockedReason && left.Dimmed == right.Dimmed &&
            a.Id == b.Id && a.Name == b.Name && a.Description == b.Description &&
            a.Action == b.Action && a.Price == b.Price && a.Rarity == b.Rarity &&
            a.ItemType == b.ItemType && a.Quality == b.Quality &&
            a.ItemLevel == b.ItemLevel && a.Stack == b.Stack;
    }

    /// <summary>
    /// An unknown id returns false and keeps the old selection; a known one also ends any drag.
    /// </summary>
    internal bool Select(string id)
    {
        if (Find(id) == null) return false;
        SelectedId = id;
        CancelDrag();
        return true;
    }

    internal bool BeginDrag(long generation, long revision, string id)
    {
        if (generation != Generation || revision != Revision || Find(id) == null) return false;
        DragId = id;
        return true;
    }

    /// <summary>
    /// The drag ends first in every case; the card is selected only if the generation and revision
    /// still match and the card is still present.
    /// </summary>
    internal bool Drop(long generation, long revision)
    {
        var id = DragId;
        CancelDrag();
        return generation == Generation && revision == Revision && id.Length > 0 && Select(id);
    }

    internal void CancelDrag() => DragId = "";

    internal void ClearSelection()
    {
        SelectedId = "";
        CancelDrag();
    }

    /// <summary>
    /// Generation and revision return to 0, so the next snapshot, which must have both positive,
    /// passes the stale check.
    /// </summary>
    internal void Clear()
    {
        _items.Clear();
        _positions.Clear();
        Generation = Revision = 0;
        Width = Rows = 0;
        Status = "";
        ClearSelection();
    }
}
