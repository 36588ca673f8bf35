/*
 * Describes a layout preparation. PreparationIdentity validates and matches the token, run, floor
 * and slot that a preparation belongs to. PreparationWork runs the preparation as a sequence of
 * actions, one per Step call. Work moves to Building on the first step, then to Ready once the
 * sequence is exhausted, to Failed when a step throws, or to Cancelled if it is disposed first;
 * reaching Ready or Failed releases the enumerator.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public readonly struct PreparationIdentity
{
    public PreparationIdentity(string token, string run, int floor, int slot)
    {
        // Token must be a 32-digit GUID without dashes, and run may be empty or in the same form.
        // Floors 0 to 20 and slots 0 to 3 are accepted.
        if (!Guid.TryParseExact(token, "N", out _) || (run != "" && !Guid.TryParseExact(run, "N", out _)) || floor < 0 || floor > 20 || slot < 0 || slot >= 4) throw new ArgumentException("Invalid layout preparation identity.");
        Token = token; Run = run; Floor = floor; Slot = slot;
    }
    public string Token { get; }
    public string Run { get; }
    public int Floor { get; }
    public int Slot { get; }
    public bool Matches(string token, string run, int floor, int slot) => string.Equals(Token, token, StringComparison.Ordinal) && string.Equals(Run, run, StringComparison.Ordinal) && Floor == floor && Slot == slot;
}

public sealed class PreparationWork : IDisposable
{
    IEnumerator<Action> _steps;
    public PreparationPhase Phase { get; private set; }
    public string Error { get; private set; } = "";
    public bool Terminal => Phase == PreparationPhase.Ready || Phase == PreparationPhase.Failed || Phase == PreparationPhase.Cancelled;
    public PreparationWork(IEnumerator<Action> steps) { _steps = steps ?? throw new ArgumentNullException(nameof(steps)); }
    public void Step()
    {
        if (Terminal) return;
        Phase = PreparationPhase.Building;
        // Each call runs at most one action, so the caller can spread the work over as many calls
        // as it likes.
        try { if (_steps.MoveNext()) _steps.Current(); else { Phase = PreparationPhase.Ready; DisposeSteps(); } }
        catch (Exception e) { Error = e.Message; Phase = PreparationPhase.Failed; try { DisposeSteps(); } catch (Exception d) { Error += "; preparation disposal: " + d.Message; } }
    }
    /// <summary>
    /// The field is cleared before disposal, so a second call does nothing even if the first
    /// disposal threw.
    /// </summary>
    void DisposeSteps() { var steps = _steps; _steps = null; steps?.Dispose(); }
    public void Dispose() { if (!Terminal) Phase = PreparationPhase.Cancelled; try { DisposeSteps(); } catch (Exception e) { Error += "; preparation disposal: " + e.Message; } }
}
