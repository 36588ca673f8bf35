/*
 * Keeps the cursors of visited pages, up to 32, with page one at index 0 and an empty cursor; Next
 * moves forward and Previous moves back.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Runtime;

internal sealed class MarketplacePageHistory
{
    internal const int MaximumPages = 32;
    private readonly List<string> _cursors = new() { "" };
    private int _index;
    internal string Cursor => _cursors[_index];
    internal int Page => _index + 1;
    internal bool CanPrevious => _index > 0;
    internal bool CanNext => _index + 1 < MaximumPages;

    internal void Reset()
    {
        _cursors.Clear();
        _cursors.Add("");
        _index = 0;
    }

    internal bool Next(string cursor)
    {
        if (!CanNext || string.IsNullOrEmpty(cursor) ||
            cursor.Length > 128 || cursor == Cursor) return false;
        if (_index + 1 < _cursors.Count)
        {
            // Going forward from a page reached by stepping back drops later cursors: at index 1
            // of ["", a, b, c], Next(d) gives ["", a, d] at index 2.
            _cursors.RemoveRange(_index + 1, _cursors.Count - _index - 1);
        }

        _cursors.Add(cursor);
        _index++;
        return true;
    }

    internal bool Previous()
    {
        if (!CanPrevious) return false;
        _index--;
        return true;
    }
}
