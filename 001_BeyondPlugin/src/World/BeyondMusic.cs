/*
 * Plays local audio files in place of Valheim's music while the plugin runtime reports a music
 * area. A postfix on MusicMan.UpdateCurrentMusic drives Tick. When Tick reports that it is
 * engaged, the postfix sets the mixer's "Music_ontop_ducking" parameter to 0. A postfix on
 * UpdateMusic scales the native source's volume by 1 minus _nativeDuck. On each tick, Update
 * resolves the folder, reads the area's track list through BeyondMusicLibrary and streams one file
 * at a time with UnityWebRequest. It then plays the file on an AudioSource under the manager,
 * fades it in and out, and handles the gap between tracks or the trader restart. Files that fail
 * are skipped until the root changes. Any exception leaves the system faulted until the folder
 * setting changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Beyond.Plugin.Integration;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace Beyond.Plugin.World
{
    [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
    internal static class BeyondMusicSelectionPatch
    {
        private static void Postfix(MusicMan __instance)
        {
            // Comparing with true treats a missing plugin instance or music object as not engaged.
            if (BeyondPlugin.Instance?.Music?.Tick(__instance) == true)
                __instance.m_musicMixer.audioMixer.SetFloat("Music_ontop_ducking", 0f);
        }
    }

    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
    internal static class BeyondMusicVolumePatch
    {
        private static void Postfix(MusicMan __instance, AudioSource ___m_musicSource) => BeyondPlugin.Instance?.Music?.DuckNative(__instance, ___m_musicSource);
    }

    internal sealed class BeyondMusic : IDisposable
    {
        private readonly BeyondSettings _settings;
        private readonly ManualLogSource _log;
        private readonly System.Random _random = new System.Random();
        /// <summary>
        /// Paths that failed to load are skipped by StartNext. The set survives area changes and is
        /// cleared only when the resolved root folder changes.
        /// </summary>
        private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private MusicMan _manager;
        private AudioSource _source;
        private AudioClip _clip;
        private UnityWebRequest _request;
        private string _root = "";
        private string _configured = "";
        private string _area = "";
        private string _loading = "";
        private string _currentPath = "";
        private string _faultedSetting = "";
        private string[] _tracks = Array.Empty<string>();
        private int _previous = -1;
        /// <summary>
        /// _gain is the fade-in level and _nativeDuck is the fraction removed from native music
        /// volume, both 0..1. The deadlines are in unscaled seconds.
        /// </summary>
        private float _gain, _nativeDuck, _loadDeadline, _startDeadline, _requestDeadline;
        private bool _fallback, _faulted, _disposed, _started, _engaged;
        /// <summary>
        /// Both are absolute unscaled times; 0 means no restart or pause is pending.
        /// </summary>
        private double _traderRestartAt, _nextTrackAt;

        internal BeyondMusic(BeyondSettings settings, ManualLogSource log) { _settings = settings; _log = log; }

        internal bool Tick(MusicMan manager)
        {
            if (_disposed) return false;
            // A fault stays in effect until custom music is on and the folder setting differs from
            // the one that faulted. Clearing _area and _root then forces Update to resolve
            // everything again.
            if (_faulted)
            {
                if (!_settings.CustomMusic.Value || _settings.MusicFolder.Value == _faultedSetting) return false;
                _faulted = false;
                _area = "";
                _root = "";
            }
            try { return Update(manager); }
            catch (Exception exception)
            {
                // Remembers which setting faulted and releases all playback. Returning false hands
                // music back to the game.
                _faulted = true;
                _faultedSetting = _settings.MusicFolder.Value;
                ClearPlayback();
                _log.LogWarning("Beyond music released control to Valheim: " + exception.Message);
                return false;
            }
        }

        private bool Update(MusicMan manager)
        {
            // An empty area means "not ours". This covers custom music turned off, no runtime, no
            // mixer, and a dead player, intro or cinematic.
            string area = _settings.CustomMusic.Value ? BeyondPlugin.Instance?.Runtime?.MusicArea ?? "" : "";
            if (manager.m_musicMixer == null || Game.instance == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                Player.m_localPlayer.InIntro() || Game.instance.InIntro() || CinematicsManager.IsPlaying()) area = "";
            if (area.Length == 0)
            {
                // Clears only when something is playing or loading, so idle ticks do no work.
                if (_area.Length > 0 || _request != null || _source != null) ClearPlayback();
                _area = "";
                return false;
            }

            string setting = _settings.MusicFolder.Value;
            // Any change of manager instance, folder setting or area, or an unresolved root,
            // rebuilds the track list and stops current audio.
            if (_manager != manager || _root.Length == 0 || _configured != setting || _area != area)
            {
                string root = _root;
                // The root is re-resolved only when there is none or the setting changed; a change
                // of area alone reuses it.
                if (root.Length == 0 || _configured != setting)
                {
                    string configured = setting.Trim();
                    // A relative path throws, which Tick turns into the faulted state. An empty
                    // setting resolves to a "music" folder next to the plugin assembly.
                    if (configured.Length > 0 && !Path.IsPathFullyQualified(configured)) throw new InvalidDataException("Use an absolute local soundtrack folder.");
                    root = Path.GetFullPath(configured.Length == 0 ? Path.Combine(Path.GetDirectoryName(typeof(BeyondPlugin).Assembly.Location), "music") : configured);
                    if (new Uri(root).IsUnc) throw new InvalidDataException("Use a local soundtrack folder, not a network share.");
                }
                ClearPlayback();
                // Failures are kept while switching areas within the same root folder.
                if (_root != root) _failed.Clear();
                _manager = manager;
                _root = root;
                _configured = setting;
                _area = area;
                _tracks = BeyondMusicLibrary.Read(root, area);
                _previous = -1;
                _fallback = false;
            }

            // During the gap between tracks it reports engaged, so the native music stays ducked
            // until the gap ends.
            if (_nextTrackAt > 0d)
            {
                if (Time.unscaledTimeAsDouble < _nextTrackAt) return true;
                _nextTrackAt = 0d;
            }

            // A hard 25 second deadline, on top of the request's own 20 second timeout. A stuck
            // load marks the file failed and aborts it.
            if (_request != null && !_request.isDone && Time.unscaledTime >= _requestDeadline)
            {
                Reject(_loading);
                _request.Abort();
                _request.Dispose();
                _request = null;
                _loading = "";
            }

            if (_request != null)
            {
                // While a file is loading, the previous engaged state is kept, so native music is
                // neither newly ducked nor released.
                if (!_request.isDone) return _engaged;
                try
                {
                    // GetContent runs only on success. On any other result _clip stays null and
                    // the file is rejected.
                    if (_request.result == UnityWebRequest.Result.Success) _clip = DownloadHandlerAudioClip.GetContent(_request);
                    if (_clip == null || _clip.loadState == AudioDataLoadState.Failed)
                    {
                        Reject(_loading);
                        ClearAudio();
                    }
                    else
                    {
                        _currentPath = _loading;
                        // A streamed clip gets 5 more seconds to leave the Loading state before it
                        // is rejected.
                        _loadDeadline = Time.unscaledTime + 5f;
                    }
                }
                catch
                {
                    Reject(_loading);
                    ClearAudio();
                }
                finally
                {
                    _request.Dispose();
                    _request = null;
                    _loading = "";
                }
            }

            if (_clip != null && _source == null)
            {
                if (_clip.loadState == AudioDataLoadState.Loading && Time.unscaledTime < _loadDeadline) return _engaged;
                if (_clip.loadState != AudioDataLoadState.Loaded || _clip.length <= 0f)
                {
                    Reject(_currentPath);
                    ClearAudio();
                }
                else
                {
                    GameObject holder = null;
                    try
                    {
                        holder = new GameObject("Beyond soundtrack");
                        holder.transform.SetParent(manager.transform, false);
                        _source = holder.AddComponent<AudioSource>();
                        _source.playOnAwake = false;
                        _source.spatialBlend = 0f;
                        _source.priority = 0;
                        _source.bypassReverbZones = true;
                        _source.outputAudioMixerGroup = manager.m_musicMixer;
                        _source.clip = _clip;
                        // Loops only when the area has exactly one track and is neither "trader"
                        // nor an area that pauses between tracks.
                        _source.loop = _area != "trader" && !BeyondMusicLibrary.PausesBetweenTracks(_area) && _tracks.Length == 1;
                        // Starts silent; the volume is raised each tick through _gain.
                        _source.volume = 0f;
                        _gain = 0f;
                        _started = false;
                        // Allows 2 seconds for isPlaying to become true before the file counts as
                        // failed.
                        _startDeadline = Time.unscaledTime + 2f;
                        _source.Play();
                    }
                    catch
                    {
                        Reject(_currentPath);
                        ClearAudio();
                        if (holder != null) UnityEngine.Object.Destroy(holder);
                    }
                }
            }

            // A finished trader track is replayed from the start after 10 seconds, with a fresh
            // fade-in and start deadline.
            if (_source != null && _traderRestartAt > 0d)
            {
                if (Time.unscaledTimeAsDouble < _traderRestartAt) return true;
                _traderRestartAt = 0d;
                _gain = 0f;
                _started = false;
                _startDeadline = Time.unscaledTime + 2f;
                try { _source.time = 0f; _source.Play(); }
                catch { Reject(_currentPath); ClearAudio(); }
            }

            if (_source != null)
            {
                if (_clip == null || _clip.loadState == AudioDataLoadState.Failed)
                {
                    Reject(_currentPath);
                    ClearAudio();
                }
                else if (_source.isPlaying)
                {
                    _started = true;
                    _engaged = true;
                    // The step is capped at 0.1 s and divided by 1.5, so a full fade-in takes 1.5
                    // s. At 60 fps each step is about 0.011, taking about 90 frames.
                    _gain = Mathf.MoveTowards(_gain, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.1f) / 1.5f);
                    _nativeDuck = Mathf.MoveTowards(_nativeDuck, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.1f) / 1.5f);
                    // Non-looping tracks fade out over their last 1.5 seconds. For example, 0.75 s
                    // left gives 0.5.
                    float terminal = _source.loop ? 1f : Mathf.Clamp01((_clip.length - _source.time) / 1.5f);
                    // The final volume multiplies the game's master music volume, the plugin's
                    // percentage setting, the fade-in, the tail fade and the manager's current
                    // music maximum.
                    _source.volume = Mathf.Clamp01(MusicMan.m_masterMusicVolume) * (_settings.MusicVolume.Value / 100f) * _gain * terminal * Mathf.Clamp01(manager.m_currentMusicVolMax);
                    return true;
                }
                else if (!_started && Time.unscaledTime < _startDeadline)
                {
                    return _engaged;
                }
                else if (_started && _area == "trader")
                {
                    _nativeDuck = 1f;
                    _traderRestartAt = Time.unscaledTimeAsDouble + 10d;
                    return true;
                }
                else if (_started && BeyondMusicLibrary.PausesBetweenTracks(_area))
                {
                    ClearAudio();
                    _nativeDuck = 1f;
                    _nextTrackAt = Time.unscaledTimeAsDouble + 10d;
                    return true;
                }
                else
                {
                    // Only a track that never started counts as failed; a track that ended
                    // normally just makes way for the next one.
                    if (!_started) Reject(_currentPath);
                    ClearAudio();
                }
            }

            // If no track can be started, control goes back to native music at full volume.
            if (!StartNext())
            {
                _engaged = false;
                _nativeDuck = 0f;
            }
            return _engaged;
        }

        private bool StartNext()
        {
            // Picks a random index other than the previous one, then walks forward circularly,
            // skipping failed paths. With 4 tracks and a start of 2, it tries 2, 3, 0, 1. The
            // first request it sends returns true.
            int index = BeyondMusicLibrary.Next(_tracks.Length, _previous, _random);
            for (int offset = 0; index >= 0 && offset < _tracks.Length; offset++)
            {
                int candidate = (index + offset) % _tracks.Length;
                string path = _tracks[candidate];
                if (_failed.Contains(path)) continue;
                _previous = candidate;
                _loading = path;
                try
                {
                    // The size is checked again here because the file may have changed since Read
                    // filtered it.
                    if (!File.Exists(path) || new FileInfo(path).Length > BeyondMusicLibrary.MaximumFileBytes)
                    {
                        Reject(path);
                        continue;
                    }
                    string address = new Uri(path).AbsoluteUri;
                    // Any extension other than .mp3 or .ogg is requested as WAV; Read only admits
                    // .ogg, .wav and .mp3.
                    var type = Path.GetExtension(path).ToLowerInvariant() switch { ".mp3" => AudioType.MPEG, ".ogg" => AudioType.OGGVORBIS, _ => AudioType.WAV };
                    _request = UnityWebRequestMultimedia.GetAudioClip(address, type);
                    _request.timeout = 20;
                    // A streamed clip lets playback start before the whole file is decoded, which
                    // is why the clip's load state is watched afterwards.
                    _requestDeadline = Time.unscaledTime + 25f;
                    ((DownloadHandlerAudioClip)_request.downloadHandler).streamAudio = true;
                    _request.SendWebRequest();
                    return true;
                }
                catch
                {
                    _request?.Dispose();
                    _request = null;
                    Reject(path);
                }
            }

            // "rifts" and any "floors/" area fall back once to the "dungeon" folder. Returning
            // true starts no request; the next tick calls StartNext on the new list.
            string fallback = BeyondMusicLibrary.Fallback(_area);
            if (!_fallback && fallback != null)
            {
                _fallback = true;
                _tracks = BeyondMusicLibrary.Read(_root, fallback);
                _previous = -1;
                return _tracks.Length > 0;
            }
            return false;
        }

        private void Reject(string path)
        {
            // HashSet.Add returns false for a path already present, so each file is warned about
            // once, and only by its file name.
            if (_failed.Add(path)) _log.LogWarning("Beyond music skipped an unreadable/unsupported audio file: " + Path.GetFileName(path));
        }

        internal void DuckNative(MusicMan manager, AudioSource nativeSource)
        {
            // Acts only for the manager this instance tracks and only while engaged. A _nativeDuck
            // of 1 silences the native source.
            if (!_disposed && manager == _manager && _engaged && nativeSource != null) nativeSource.volume *= 1f - _nativeDuck;
        }

        /// <summary>
        /// Destroys the holder object and the clip but keeps any pending request and the track
        /// list.
        /// </summary>
        private void ClearAudio()
        {
            if (_source != null)
            {
                _source.Stop();
                _source.clip = null;
                UnityEngine.Object.Destroy(_source.gameObject);
            }
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _source = null;
            _clip = null;
            _gain = 0f;
            _started = false;
            _currentPath = "";
            _traderRestartAt = 0d;
        }

        /// <summary>
        /// Unlike ClearAudio, it also aborts loading, cancels the pause between tracks and
        /// disengages.
        /// </summary>
        private void ClearPlayback()
        {
            if (_request != null)
            {
                _request.Abort();
                _request.Dispose();
                _request = null;
            }
            _loading = "";
            ClearAudio();
            _nextTrackAt = 0d;
            _engaged = false;
            _nativeDuck = 0f;
        }

        public void Dispose()
        {
            // Once disposed, Tick always returns false and DuckNative does nothing.
            _disposed = true;
            ClearPlayback();
        }
    }

    internal static class BeyondMusicLibrary
    {
        internal const int MaximumTracks = 32;
        /// <summary>
        /// 128 MiB, that is 128 × 1024 × 1024 bytes.
        /// </summary>
        internal const long MaximumFileBytes = 134217728;
        internal static bool Supported(string path) => string.Equals(Path.GetExtension(path), ".ogg", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase);
        internal static string[] Read(string root, string area)
        {
            string directory = Path.Combine(root, area);
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            // Only the first 256 directory entries, in enumeration order, are considered. They are
            // filtered by extension, sorted case-insensitively and filtered by size. "trader"
            // keeps one track and every other area keeps up to 32.
            return Directory.EnumerateFiles(directory).Take(256).Where(Supported).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).Where(Usable).Take(area == "trader" ? 1 : MaximumTracks).ToArray();
        }
        /// <summary>
        /// A file is usable when it is non-empty and at most MaximumFileBytes. I/O and permission
        /// errors count as unusable instead of throwing.
        /// </summary>
        private static bool Usable(string path)
        {
            try
            {
                long length = new FileInfo(path).Length;
                return length > 0 && length <= MaximumFileBytes;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        internal static string Fallback(string area) => area == "rifts" || area.StartsWith("floors/", StringComparison.Ordinal) ? "dungeon" : null;
        internal static bool PausesBetweenTracks(string area) => area == "rifts" || area == "dungeon" || area.StartsWith("floors/", StringComparison.Ordinal);
        /// <summary>
        /// Never repeats the previous index when there is more than one track. With 5 tracks and a
        /// previous index of 2, Next(4) gives 0..3; 0 and 1 stay as they are, while 2 and 3 map to
        /// 3 and 4.
        /// </summary>
        internal static int Next(int count, int previous, System.Random random)
        {
            if (count <= 0) return -1;
            if (count == 1) return 0;
            if (previous < 0 || previous >= count) return random.Next(count);
            int index = random.Next(count - 1);
            return index < previous ? index : index + 1;
        }
    }
}
