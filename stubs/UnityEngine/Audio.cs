// Plain stand-in for the Unity engine (audio and web requests), written from this project's calls.
// Nothing is heard and nothing is fetched: clips hold their samples, sources hold their settings,
// and a web request ends at once with a connection error.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        private float[] m_Data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data == null || data == null || offsetSamples < 0) return false;
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Data == null || data == null) return false;
            Array.Copy(m_Data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        /// <summary>
        /// Play sets this to true when a clip is set, and it stays true until Stop, even for a clip
        /// that does not loop, because nothing here moves playback on. In Unity, a non-looping
        /// source stops counting as playing once its clip ends.
        /// </summary>
        public bool isPlaying { get; private set; }

        // Silent: playing only marks the source as playing (a one-shot leaves no trace).
        public void Play() { time = 0f; isPlaying = clip != null; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.List<AudioMixerGroup> m_Groups = new System.Collections.Generic.List<AudioMixerGroup>();
        private readonly System.Collections.Generic.Dictionary<string, float> m_Floats = new System.Collections.Generic.Dictionary<string, float>();

        // Groups whose name contains the text (the engine matches a path pattern; "" matches all).
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
            => m_Groups.FindAll(g => g.name.Contains(subPath ?? "")).ToArray();

        /// <summary>
        /// Any name is stored and true is returned. Unity's SetFloat returns false for a name that
        /// is not an exposed parameter of the mixer.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            m_Floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => m_Floats.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        public bool streamAudio { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    // No network here: a request ends at once with a connection error.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url) { this.url = url; }

        public string url { get; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error => result == Result.ConnectionError ? "Cannot connect to destination host" : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            isDone = true;
            result = Result.ConnectionError;
            return new UnityWebRequestAsyncOperation();
        }

        public void Abort()
        {
            isDone = true;
            result = Result.ConnectionError;
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
