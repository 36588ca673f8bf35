/*
 * Poses an Elian model's bone transforms from authored clips. Initialize starts the looping Idle
 * clip. Play restarts a clip at the current time, SetPose freezes one at a given second, and
 * LateUpdate samples the playing clip each frame. OnDestroy unregisters from the owner and clears
 * references.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class ElianNpcAnimation : MonoBehaviour
    {
        ElianNpcAssets _owner;
        ElianNpcAssets.Model _model;
        ElianNpcAssets.Clip _clip;
        Transform[] _bones = Array.Empty<Transform>();
        double _started;
        bool _loop;
        bool _playing;

        internal void Initialize(ElianNpcAssets owner, ElianNpcAssets.Model model, Transform[] bones)
        {
            _owner = owner;
            _model = model;
            _bones = bones;
            Play("Idle");
        }

        internal void Play(string clip, bool loop = true)
        {
            var value = RequireClip(clip);
            _clip = value;
            _loop = loop;
            _started = Time.timeAsDouble;
            _playing = true;
            Apply(value, 0);
        }

        internal void SetPose(string clip, float seconds)
        {
            var value = RequireClip(clip);
            if (!float.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
            _clip = value;
            _playing = false;
            Apply(value, Mathf.Clamp(seconds, 0, value.Seconds));
        }

        /// <summary>
        /// Throws InvalidOperationException before Initialize, runs the owner's RequireReady check,
        /// and throws ArgumentException for a null or unknown name, so Play and SetPose leave state
        /// unchanged on failure.
        /// </summary>
        ElianNpcAssets.Clip RequireClip(string name)
        {
            if (_owner == null || _model == null) throw new InvalidOperationException(
                "Elian visual has not been initialized.");
            _owner.RequireReady();
            if (name == null || !_model.Clips.TryGetValue(name, out var value)) throw new ArgumentException(
                "Unknown authored Elian clip.", nameof(name));
            return value;
        }

        void LateUpdate()
        {
            if (!_playing || _clip == null) return;
            var elapsed = Math.Max(0d, Time.timeAsDouble - _started);
            // Looping wraps elapsed by the clip length, so 2.5 s into a 2 s clip samples 0.5 s; a
            // one-shot clip is sampled at its end and then stops.
            var time = _loop ? (float)(elapsed % _clip.Seconds) : (float)Math.Min(elapsed, _clip.Seconds);
            Apply(_clip, time);
            if (!_loop && elapsed >= _clip.Seconds) _playing = false;
        }

        void Apply(ElianNpcAssets.Clip clip, float time)
        {
            // Resets to the bind pose so bones this clip does not animate drop values left by a
            // previous clip; bones and Nodes are matched by index.
            var bind = _model.Nodes;
            for (var i = 0; i < _bones.Length; ++i)
            {
                _bones[i].localPosition = bind[i].Position;
                _bones[i].localRotation = bind[i].Rotation;
                _bones[i].localScale = bind[i].Scale;
            }
            foreach (var track in clip.Tracks)
            {
                // On a miss, BinarySearch returns the complement of the insertion point, so ~index
                // − 1 is the key at or before time, and times before the first key clamp to 0.
                // With keys {0, 1, 2} at time 1.5, ~index is 2, so index is 1, next is 2 and
                // amount is 0.5.
                var index = Array.BinarySearch(track.Times, time);
                if (index < 0) index = Math.Max(0, ~index - 1);
                var next = Math.Min(index + 1, track.Times.Length - 1);
                var amount = track.Step || index == next
                    ? 0 : Mathf.Clamp01((time - track.Times[index]) / (track.Times[next] - track.Times[index]));
                var bone = _bones[track.Joint];
                // Property 1 reads four floats per key as a quaternion; other tracks read three
                // floats, 0 meaning position and any other value scale.
                if (track.Property == 1)
                {
                    var a = index * 4;
                    var b = next * 4;
                    var left = new Quaternion(
                        track.Values[a], track.Values[a + 1], track.Values[a + 2], track.Values[a + 3]
                    );
                    var right = new Quaternion(
                        track.Values[b], track.Values[b + 1], track.Values[b + 2], track.Values[b + 3]
                    );
                    bone.localRotation = Quaternion.Slerp(left, right, amount);
                    continue;
                }
                var i = index * 3;
                var j = next * 3;
                var from = new Vector3(track.Values[i], track.Values[i + 1], track.Values[i + 2]);
                var to = new Vector3(track.Values[j], track.Values[j + 1], track.Values[j + 2]);
                var value = Vector3.Lerp(from, to, amount);
                if (track.Property == 0) bone.localPosition = value;
                else bone.localScale = value;
            }
        }

        void OnDestroy()
        {
            _playing = false;
            _owner?.RemoveInstance(this);
            _owner = null;
            _model = null;
            _clip = null;
            _bones = Array.Empty<Transform>();
        }
    }
}
