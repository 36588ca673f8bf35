/*
 * Links a chosen set of island services after proving each one. Per-service refusal messages go
 * into the caller's failures dictionary instead of stopping the run. The selection is validated
 * first. verify then runs for each service that has not already failed, prepareAnchor runs once,
 * and link runs for each proven service.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Plugin.Integration;

internal static class IslandBindingContinuation
{
    private static readonly string[] Services =
        ["ragn", "sigrid", "hallvard", "keeper", "anvil", "runechest"];

    internal static void Apply(
        IEnumerable<string> services, IDictionary<string, string> failures,
        Func<string, string> verify, Action prepareAnchor,
        Action<string> link)
    {
        var requested = services.ToArray();
        // A duplicate, an unknown name or an over-long list throws before any callback runs. The
        // same applies to failures with unknown keys or empty messages.
        if (requested.Length > Services.Length
            || requested.Distinct(StringComparer.Ordinal).Count() != requested.Length
            || requested.Any(service => Array.IndexOf(Services, service) < 0)
            || failures.Count > Services.Length
            || failures.Any(pair => Array.IndexOf(Services, pair.Key) < 0
                                     || string.IsNullOrEmpty(pair.Value)))
        {
            throw new InvalidOperationException(
                "Unsupported incomplete island binding selection; no native identity was changed.");
        }
        var proven = new List<string>(requested.Length);
        foreach (var service in requested)
        {
            // A service already listed in failures is neither verified nor linked.
            if (failures.ContainsKey(service)) continue;
            try
            {
                var refusal = verify(service);
                // An empty string proves the service, and a null refusal is given a default
                // message.
                if (refusal == "") proven.Add(service);
                else failures[service] = string.IsNullOrEmpty(refusal)
                    ? "Current native identity proof is unavailable."
                    : refusal;
            }
            catch (Exception error) { failures[service] = Failure(error); }
        }
        // With nothing proven, prepareAnchor and link are never called. An exception from
        // prepareAnchor is not caught, and no proven service is linked.
        if (proven.Count == 0) return;
        prepareAnchor();
        foreach (var service in proven)
        {
            try { link(service); }
            catch (Exception error) { failures[service] = Failure(error); }
        }
    }

    /// <summary>
    /// Uses the innermost exception's message and falls back to a fixed text when that message is
    /// empty.
    /// </summary>
    private static string Failure(Exception error)
    {
        return string.IsNullOrEmpty(error.GetBaseException().Message)
            ? "Current native identity/link proof is unavailable; original data retained."
            : error.GetBaseException().Message;
    }
}
