/*
 * Drives paging of a marketplace list behind a response fence. Open resets the page history and
 * starts a generation. TryIssue advances the generation and returns a request carrying it, the
 * current cursor and the limit, and Accept lets callers drop any response not tagged with the
 * latest generation. Resize and QueueFirstPage mark a reload, which disables Next and Previous
 * until the next TryIssue restarts from page one.
 */
using System;

namespace Beyond.Plugin.Runtime;

internal readonly struct MarketplaceNavigationRequest
{
    internal long Generation { get; }
    internal string Cursor { get; }
    internal int Limit { get; }

    internal MarketplaceNavigationRequest(long generation, string cursor, int limit)
    {
        Generation = generation;
        Cursor = cursor;
        Limit = limit;
    }
}

internal sealed class MarketplaceNavigation
{
    private readonly MarketplaceResponseFence _responses = new();
    private readonly MarketplacePageHistory _pages = new();
    private bool _open;
    /// <summary>
    /// _issued is set once a request has gone out since Open; before that, Resize only stores the
    /// new limit.
    /// </summary>
    private bool _issued;
    internal int Limit { get; private set; } = 20;
    internal bool ReloadPending { get; private set; }
    internal long Generation => _responses.Generation;
    internal int Page => _pages.Page;
    internal string Cursor => _pages.Cursor;
    internal bool CanPrevious => _open && !ReloadPending && _pages.CanPrevious;
    internal bool CanNext => _open && !ReloadPending && _pages.CanNext;

    internal void Open(int limit)
    {
        CheckLimit(limit);
        Limit = limit;
        _open = true;
        _issued = ReloadPending = false;
        _pages.Reset();
        _responses.Begin();
    }

    internal void Close()
    {
        _open = _issued = ReloadPending = false;
        _pages.Reset();
        _responses.Close();
    }

    /// <summary>
    /// After TryIssue moves the generation from 4 to 5, a late response tagged 4 is refused.
    /// </summary>
    internal bool Accept(long generation) => _open && _responses.Accept(generation);

    internal bool Resize(int limit)
    {
        CheckLimit(limit);
        if (Limit == limit) return false;
        Limit = limit;
        if (!_open || !_issued) return false;
        QueueFirstPage();
        return true;
    }

    internal void QueueFirstPage()
    {
        if (!_open) return;
        _pages.Reset();
        _responses.Renew();
        ReloadPending = true;
    }

    internal bool Next(string cursor) => CanNext && _pages.Next(cursor);
    internal bool Previous() => CanPrevious && _pages.Previous();

    internal bool TryIssue(bool ready, bool signIn, out MarketplaceNavigationRequest request)
    {
        request = default;
        if (!_open || !ready) return false;
        // A sign-in or a pending reload starts over at the first page's empty cursor.
        if (signIn || ReloadPending) _pages.Reset();
        _responses.Renew();
        _issued = true;
        ReloadPending = false;
        request = new(Generation, Cursor, Limit);
        return true;
    }

    private static void CheckLimit(int limit)
    {
        if (limit < 1 || limit > 20)
            throw new ArgumentOutOfRangeException(nameof(limit));
    }
}
