/*
 * Wraps an on/off callback so that acquiring reports true once and disposing reports false once,
 * however often either is called. After Dispose, the lease can be acquired again.
 */
namespace Beyond.Core;

using System;

public sealed class InputBlockLease : IDisposable
{
    readonly Action<bool> _change;
    public bool Held { get; private set; }
    public InputBlockLease(Action<bool> change) => _change = change ?? throw new ArgumentNullException(nameof(change));
    public void Acquire()
    {
        if (Held) return;
        Held = true;
        _change(true);
    }
    public void Dispose()
    {
        if (!Held) return;
        Held = false;
        _change(false);
    }
}
