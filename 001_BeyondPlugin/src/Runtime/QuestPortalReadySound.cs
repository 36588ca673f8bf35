/*
 * Builds a short bell chime in memory on first use and plays it as a non-positional sound through
 * the mixer group named SFX. Play checks that the game is ready, lazily calls Prepare, then
 * restarts the source. Prepare creates the clip and a holder object under the network scene, and
 * Dispose destroys them; any exception in Play disposes both, so the next call rebuilds them.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Beyond.Plugin.Runtime;

/// <summary>Plays a procedural readiness chime through the game's SFX mixer group.</summary>
internal sealed class QuestPortalReadySound : System.IDisposable
{
    /// <summary>
    /// With Duration this sizes the buffer at 24000 × 1.8 = 43200 mono samples.
    /// </summary>
    private const int Rate = 24000;
    private const float Duration = 1.8f;
    private GameObject _root;
    private AudioClip _clip;
    private AudioSource _source;
    /// <summary>
    /// Set on the first failure and never cleared, so only one warning is logged per instance.
    /// </summary>
    private bool _warned;

    /// <summary>Plays the lingering D-A-D chime through the game's normal SFX mixer group.</summary>
    internal void Play()
    {
        if (Beyond.Plugin.World.ServerPresentation.Headless || Player.m_localPlayer == null ||
            ZNetScene.instance == null || AudioMan.instance == null || Utils.GetMainCamera() == null) return;
        try
        {
            AudioMixerGroup group = null;
            AudioMixer master = AudioMan.instance.m_masterMixer;
            if (master != null)
                foreach (AudioMixerGroup candidate in master.FindMatchingGroups(""))
                    if (string.Equals(candidate.name, "SFX", System.StringComparison.OrdinalIgnoreCase))
                    { group = candidate; break; }
            // Without an SFX group nothing plays at all.
            if (group == null) return;
            if (_source == null) Prepare();
            if (_source == null) return;
            _source.outputAudioMixerGroup = group;
            _source.volume = 1f;
            // Stopping first makes a repeated call restart the chime from its beginning.
            _source.Stop();
            _source.Play();
        }
        catch (System.Exception exception)
        {
            Dispose();
            if (!_warned) { _warned = true; Debug.LogWarning("Beyond quest portal chime unavailable: " + exception.GetBaseException().Message); }
        }
    }

    /// <summary>Synthesizes one three-note 1.8 second D-A-D bell; partials continue after each note ends.</summary>
    private void Prepare()
    {
        float[] samples = new float[(int)(Rate * Duration)];
        double peak = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / (double)Rate;
            double wave = 0;
            for (int n = 0; n < 3; n++)
            {
                // Notes start 0.16 s apart, at 0, 0.16 and 0.32 s, and add nothing before their
                // start.
                double u = t - n * 0.16; if (u < 0) continue;
                double fundamental = n == 0 ? 587.3295 : n == 1 ? 880.0 : 1174.659;
                double phase = u * fundamental * System.Math.PI * 2;
                // The attack reaches about 63% after 9 ms, and decay rates are 3.5, 3.7 and 3.9
                // per second.
                double amp = (1 - System.Math.Exp(-u * 110)) * System.Math.Exp(-u * (3.5 + n * .2));
                // A slightly inharmonic bell with faster-decaying upper partials.
                wave += amp * (System.Math.Sin(phase) + .22 * System.Math.Sin(phase * 2.003) * System.Math.Exp(-u * 3) + .07 * System.Math.Sin(phase * 3.997) * System.Math.Exp(-u * 6));
            }
            // Fades over the last 0.14 s, so at t = 1.73 s the factor is 0.5; before the fade it
            // is clamped to 1.
            wave *= System.Math.Min(1, (Duration - t) / 0.14);
            samples[i] = (float)wave;
            peak = System.Math.Max(peak, System.Math.Abs(wave));
        }
        // Scales the peak to 0.85; a silent buffer gets gain 0 instead of a division by zero.
        float gain = peak > 0 ? (float)(0.85 / peak) : 0;
        for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
        _clip = AudioClip.Create("Beyond quest portal ready chime", samples.Length, 1, Rate, false);
        if (_clip == null || !_clip.SetData(samples, 0)) throw new System.InvalidOperationException("Readiness chime could not be prepared.");
        _root = new GameObject("Beyond quest portal ready sound");
        _root.transform.SetParent(ZNetScene.instance.transform, false);
        _source = _root.AddComponent<AudioSource>();
        _source.playOnAwake = false; _source.loop = false; _source.spatialBlend = 0; _source.dopplerLevel = 0;
        _source.bypassReverbZones = true; _source.priority = 32; _source.clip = _clip;
    }

    /// <summary>Stops playback and destroys the one-shot source and generated clip.</summary>
    public void Dispose()
    {
        if (_source != null) _source.Stop();
        // Destroying the holder removes its AudioSource, but the clip is not a component and needs
        // its own Destroy.
        if (_root != null) Object.Destroy(_root);
        if (_clip != null) Object.Destroy(_clip);
        _source = null; _root = null; _clip = null;
    }
}
