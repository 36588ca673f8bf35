/*
 * Runs one step per tick and skips ticks that arrive while a step is still running. After a
 * failure it waits until now has grown by 1, and it reports failures at most once per 30, so
 * failures at 10 and 11 give one report.
 */
using System;

namespace Beyond.Plugin;

internal sealed class RuntimeServicePump(string name, Action step,
    Action<string, Exception> report)
{
    private double retryAt;
    private double logAt;
    private bool running;

    internal void Tick(double now)
    {
        if (running || now < retryAt) return;
        running = true;
        try
        {
            step();
            retryAt = 0;
        }
        catch (Exception exception)
        {
            retryAt = now + 1;
            if (now < logAt) return;
            logAt = now + 30;
            try { report(name, exception); } catch (Exception) { }
        }
        finally { running = false; }
    }
}
