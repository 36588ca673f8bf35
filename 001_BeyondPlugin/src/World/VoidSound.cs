/*
 * Prepare synthesizes ten mono 22050 Hz clips once, each from seeded pseudo-random noise, a
 * filtered copy of that noise and sine tones under a decaying envelope. Play picks a clip by index
 * and sets pitch by creature kind. PlayAttack maps an attack to cue 0 for wind-up or a release
 * cue. Play does nothing until Prepare has run; Dispose destroys the clips so Prepare can rebuild
 * them.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal static class VoidSound
{
    private static readonly List<AudioClip> Clips = new();
    internal static void Prepare()
    {
        // Runs once; later calls return while clips exist.
        if (Clips.Count > 0) return;
        for (int cue = 0; cue < 10; cue++)
        {
            // Cue 2 lasts 1.25 s, cue 0 lasts 1 s and the rest .55 s; 22050 × .55 truncates to
            // 12127 samples.
            float length = cue == 2 ? 1.25f : cue == 0 ? 1f : .55f;
            float[] s = new float[(int)(22050 * length)];
            // A fixed per-cue seed makes each clip repeat exactly across runs while differing
            // between cues.
            uint seed = (uint)(617 + cue);
            float filtered = 0;
            for (int i = 0; i < s.Length; i++)
            {
                double t = i / 22050.0;
                double u = t / length;
                seed = 1664525U * seed + 1013904223U;
                // The top 24 bits of the linear congruential state are scaled to the range [-1,
                // 1).
                float noise = (seed >> 8) / 8388608f - 1;
                // A one-pole low-pass filter that keeps 94% of the previous value.
                filtered = filtered * .94f + noise * .06f;
                double envelope = Math.Sin(Math.PI / 2 * Math.Min(1, u * 5)) * Math.Exp(-u * (cue == 0 ? 1.2 : 4));
                // Past 20% of the clip the sine attack ramp is replaced by decay times a linear
                // fade that reaches zero at the end.
                if (u > .2) envelope = Math.Exp(-u * (cue == 0 ? 1.2 : 4)) * (1 - u) / .8;
                // Base pitch: cue 3 is 46 Hz, cue 2 falls from 100 to 50 Hz, cue 0 rises from 74
                // to 159 Hz, and others use 58 Hz.
                double f = cue == 3 ? 46.0 : cue == 2 ? 100 - 50 * u : cue == 0 ? 74 + 85 * u : 58.0;
                double core = Math.Sin(2 * Math.PI * f * t) + .24 * Math.Sin(2 * Math.PI * f * 1.503 * t) + .16 * Math.Sin(2 * Math.PI * f * 2.01 * t);
                double sample = cue switch
                {
                    4 => filtered * .8 + noise * .12 * Math.Sin(Math.PI * u) + .08 * Math.Sin(2 * Math.PI * (190 - 130 * u) * t),
                    5 => filtered * .5 + noise * .1 + .1 * Math.Sin(2 * Math.PI * (320 - 220 * u) * t),
                    6 => filtered * 1.5 + noise * .09 * Math.Exp(-u * 18) + core * .16,
                    7 => Math.Sin(2 * Math.PI * (62 - 35 * u) * t) * .28 + filtered * .6,
                    8 => filtered * 1.2 + noise * .06 + core * .12,
                    9 => Math.Sin(2 * Math.PI * (440 + 280 * u) * t) * .07 + noise * .035,
                    1 => core * .12 + filtered * .9 + noise * .1 * Math.Exp(-u * 12) + Math.Sin(2 * Math.PI * 1380 * t) * .055 * Math.Exp(-u * 9),
                    _ => core * .14 + filtered * .3 + noise * .01
                };
                s[i] = (float)(sample * envelope);
            }
            AudioClip clip = AudioClip.Create("Beyond original void " + cue, s.Length, 1, 22050, false);
            clip.SetData(s, 0);
            Clips.Add(clip);
        }
    }
    /// <summary>
    /// Does nothing before Prepare or on a disabled source; Riftstalker plays higher and Eidolon
    /// lower.
    /// </summary>
    internal static void Play(AudioSource source, int cue, VoidKind kind, float volume = 1)
    {
        if (Clips.Count == 0 || !source.enabled) return;
        source.pitch = kind == VoidKind.Riftstalker ? 1.25f : kind == VoidKind.Eidolon ? .72f : 1;
        source.PlayOneShot(Clips[cue], volume);
    }
    internal static void PlayAttack(AudioSource source, VoidAttack attack, VoidKind kind, bool release)
    {
        // A release stops what the source is already playing so the strike is not layered on the
        // wind-up.
        if (release) source.Stop();
        int cue = release
            ? attack switch { VoidAttack.RivenSweep => 4, VoidAttack.ReturningRend => 5, VoidAttack.Gravebreak or VoidAttack.Rupture => 6, VoidAttack.HollowPulse => 7, VoidAttack.SeveringAdvance => 8, VoidAttack.Spirits or VoidAttack.Brood => 9, _ => 1 }
            : 0;
        Play(source,cue,kind,release?.85f:.7f);
        if (!release) source.pitch *= attack switch { VoidAttack.Gravebreak => .8f, VoidAttack.HollowPulse => .65f, VoidAttack.ReturningRend => 1.25f, VoidAttack.SeveringAdvance => .9f, _ => 1 };
    }
    internal static void Dispose()
    {
        foreach (AudioClip clip in Clips) UnityEngine.Object.Destroy(clip);
        Clips.Clear();
    }
}
