using System;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Builds a piece of presentation (a portal, an effect) that may fail while its art is not ready.
/// A failure is reported once per attempt and the next attempt waits two seconds; nothing is built
/// before the retry time.
/// </summary>
internal static class RetryablePresentation
{
    internal const double RetryDelay = 2d;

    internal static T Create<T>(double now, ref double retryAt, Func<T> create, Action<Exception> failed) where T : class
    {
        if (now < retryAt) return null;
        try
        {
            return create();
        }
        catch (Exception error)
        {
            retryAt = now + RetryDelay;
            failed?.Invoke(error);
            return null;
        }
    }
}
