/*
 * Holds per-attack sound schedules and the test that decides when a cue fires. Build creates one
 * array of windows per attack value at type initialisation, and For looks a schedule up by the
 * attack's numeric value. Attacks that are given no cues get an empty array. A caller compares
 * successive animation times against each window's Start, and its End when it loops, using Cross,
 * which fires only on the single short step that passes the point.
 */
using System;

namespace Beyond.Core;

public readonly struct ConclaveSoundWindow {
    /// <summary>
    /// An End at or below Start, including the default -1, is a one-shot; only an End later than
    /// Start makes a loop.
    /// </summary>
    public bool Loop => End > Start;
    public readonly ConclaveCue Cue;
    public readonly float Start;
    /// <summary>Negative: one shot at Start. Otherwise: the looping interval.</summary>
    public readonly float End;
    public readonly bool Target;
    public ConclaveSoundWindow(ConclaveCue cue, float start, float end = -1, bool target = false) {
        Cue = cue; Start = start; End = end; Target = target;
    }
}

public static class ConclaveSoundTiming {
    static readonly ConclaveSoundWindow[][] Plans = Build();
    /// <summary>
    /// A negative attack value, or one of 25 or more, falls outside the array and throws.
    /// </summary>
    public static ConclaveSoundWindow[] For(ConclaveAttack attack) => Plans[(int)attack];
    /// <summary>
    /// Accepts a finite lag from 0 to .2. Cross divides both the overshoot past the point and the
    /// whole step by rate before this test. With rate 1.5, at .506, before .5 and now .55, the lags
    /// are about .029 and .033, so the cue fires; the next step starts past the point and does not
    /// fire again. A jump from .1 to .9 at rate 1 is skipped, and a NaN time never fires.
    /// </summary>
    public static bool Fresh(float age) => !float.IsNaN(age) && !float.IsInfinity(age) && age >= 0 && age <= .2F;
    /// <summary>Trigger a point once; treat non-finite or negative samples as gaps.</summary>
    public static bool Cross(float before, float now, float at, float rate) =>
        rate > 0 && before < at && now >= at && Fresh((now - at) / rate) && Fresh((now - before) / rate);
    /// <summary>
    /// Every slot starts empty, so For returns an empty array rather than null for an attack with
    /// no cues. At replaces a slot wholesale, so a second call for the same attack would drop the
    /// first list.
    /// </summary>
    static ConclaveSoundWindow[][] Build() {
        var result = new ConclaveSoundWindow[25][];
        for (int i = 0; i < result.Length; i++) result[i] = Array.Empty<ConclaveSoundWindow>();
        void At(ConclaveAttack a, params ConclaveSoundWindow[] cues) => result[(int)a] = cues;
        At(ConclaveAttack.TwinCut,
           new(ConclaveCue.Blade, .506F),
           new(ConclaveCue.Blade, 1.298F));
        At(ConclaveAttack.Lunge, new ConclaveSoundWindow(ConclaveCue.Blade, .882F));
        At(ConclaveAttack.Resonance, new ConclaveSoundWindow(ConclaveCue.Charge, .1F, 1.041667F));
        At(ConclaveAttack.Shade, new ConclaveSoundWindow(ConclaveCue.Warp, .096F),
           new ConclaveSoundWindow(ConclaveCue.Dock, 1.44F));
        At(ConclaveAttack.Disruptor, new ConclaveSoundWindow(ConclaveCue.Charge, .1F, .708333F));
        At(ConclaveAttack.Blink, new ConclaveSoundWindow(ConclaveCue.Warp, .3F),
           new ConclaveSoundWindow(ConclaveCue.Dock, 1.2F));
        At(ConclaveAttack.Cleave, new ConclaveSoundWindow(ConclaveCue.Blade, .5517857F));
        At(ConclaveAttack.Spin, new ConclaveSoundWindow(ConclaveCue.Blade, 45F / 68F));
        At(ConclaveAttack.IonPair, new ConclaveSoundWindow(ConclaveCue.Charge, .1F, .75F));
        At(ConclaveAttack.Strafe, new ConclaveSoundWindow(ConclaveCue.Charge, 1.2F, 1.625F));
        At(ConclaveAttack.Guardian, new ConclaveSoundWindow(ConclaveCue.ShieldRise, 1.1F),
           new ConclaveSoundWindow(ConclaveCue.Field, 1.1F, 3.6F));
        At(ConclaveAttack.Barrier, new ConclaveSoundWindow(ConclaveCue.ShieldRise, .75F),
           new ConclaveSoundWindow(ConclaveCue.Field, .75F, 3.25F));
        // Both Storm windows that start at 1.7 carry the Target flag; the Psi one-shot keeps the
        // default End of -1.
        At(ConclaveAttack.Storm, new ConclaveSoundWindow(ConclaveCue.Charge, .5F, 1.7F),
           new ConclaveSoundWindow(ConclaveCue.Psi, 1.7F, target: true),
           new ConclaveSoundWindow(ConclaveCue.Storm, 1.7F, 3.7F, true));
        At(ConclaveAttack.Feedback, new ConclaveSoundWindow(ConclaveCue.Charge, .1F, 1.2F));
        At(ConclaveAttack.CannonPair, new ConclaveSoundWindow(ConclaveCue.Charge, .1F, 1F));
        At(ConclaveAttack.Overload, new ConclaveSoundWindow(ConclaveCue.Charge, .2F, 1.8F));
        At(ConclaveAttack.Lash, new ConclaveSoundWindow(ConclaveCue.Charge, .35F, 1.125F),
           new ConclaveSoundWindow(ConclaveCue.Psi, 1.125F));
        At(ConclaveAttack.Ring, new ConclaveSoundWindow(ConclaveCue.Charge, .2F, 1F));
        At(ConclaveAttack.Thermal, new ConclaveSoundWindow(ConclaveCue.Charge, .5F, 1.9F),
           new ConclaveSoundWindow(ConclaveCue.Thermal, 1.9F, 4.3F));
        At(ConclaveAttack.CoreVent, new ConclaveSoundWindow(ConclaveCue.Charge, .5F, 2.1F));
        At(ConclaveAttack.Launch, new ConclaveSoundWindow(ConclaveCue.Dock, .3F));
        At(ConclaveAttack.Lance, new ConclaveSoundWindow(ConclaveCue.Charge, .6F, 2F),
           new ConclaveSoundWindow(ConclaveCue.Beam, 2F, 3.3F));
        At(ConclaveAttack.Descent, new ConclaveSoundWindow(ConclaveCue.Launch, 1F));
        At(ConclaveAttack.Sortie, new ConclaveSoundWindow(ConclaveCue.Charge, 1.3F, 1.6F));
        return result;
    }
}
