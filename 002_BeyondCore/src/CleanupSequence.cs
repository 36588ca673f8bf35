/*
 * Calls every action in order, even after one throws, and collects each exception. It then throws
 * one AggregateException holding them in call order. An empty list or a run without failures
 * returns normally.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Runs independent cleanup actions and preserves every cleanup failure.</summary>
public static class CleanupSequence
{
    public static void Run(params Action[] actions)
    {
        List<Exception>? failures = null;
        foreach (var action in actions)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                (failures ??= new()).Add(exception);
            }
        }
        if (failures is not null) throw new AggregateException("One or more cleanup operations failed.", failures);
    }
}
