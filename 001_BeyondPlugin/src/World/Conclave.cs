/*
 * Plays the embedded Conclave sound bank through a fixed pool of 3D audio sources, draws a blue
 * silhouette outline over a skinned rig, and uses Harmony patches to give Conclave creatures their
 * own hostility, damage, AI, movement and stagger rules, plus a combined health-and-shield readout
 * for the Archon. Callers drive the audio with one-shot `Play` calls and with looped `Loop` calls
 * that must be repeated every frame. A loop that is not repeated fades out on its own. The
 * faction, stagger and HUD code all read the shared ZDO of a creature, so every peer sees the same
 * stagger timing and shield values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World
{
    /// <summary>Pooled spatial playback of the embedded Conclave sound bank: 24 cues with two variants each.</summary>
    internal sealed class ConclaveAudioBus : MonoBehaviour
    {
        /// <summary>
        /// `Release` is -1 while a voice plays at full level and holds the unscaled time its
        /// fade-out began once released. `Touched` is the last frame a loop was refreshed, which
        /// `Update` uses to find loops nobody keeps alive.
        /// </summary>
        private sealed class Voice { internal AudioSource Source; internal ConclaveAudio Actor; internal int Channel, Priority, Touched; internal ConclaveCue Cue; internal float Release = -1, Gain, Pitch; internal bool Loop; }
        /// <summary>
        /// These clips are static and shared. `Prepare` fills them once and `Dispose` destroys and
        /// clears them.
        /// </summary>
        private static readonly AudioClip[,] Clips = new AudioClip[24, 2];
        /// <summary>
        /// 32 pooled sources. `Begin` reuses a free one or steals the least important one, so no
        /// further sources are ever created.
        /// </summary>
        private readonly Voice[] _voices = new Voice[32];
        private static ConclaveAudioBus _instance;
        private AudioMixerGroup _mixer;
        private float _routingAt, _burstAt;
        private int _bursts;

        /// <summary>
        /// Creates the bus lazily. It returns null on headless servers and before a camera and the
        /// network scene exist, so callers must null-check it. Parenting to the scene object ties
        /// the bus's lifetime to that scene.
        /// </summary>
        private static ConclaveAudioBus Get()
        {
            if (ServerPresentation.Headless) return null;
            if (_instance) return _instance;
            if (!Utils.GetMainCamera() || !ZNetScene.instance) return null;
            Prepare();
            GameObject change = new GameObject("Beyond Conclave spatial audio");
            change.transform.SetParent(ZNetScene.instance.transform, false);
            return change.AddComponent<ConclaveAudioBus>();
        }
        private void Awake()
        {
            _instance = this;
            for (int i = 0; i < _voices.Length; i++)
            {
                GameObject voice = new GameObject("Voice " + i);
                voice.transform.SetParent(transform, false);
                AudioSource source = voice.AddComponent<AudioSource>();
                source.playOnAwake = false; source.spatialBlend = 1; source.dopplerLevel = 0;
                // The 60 m max distance matches the 3600 (60²) squared-distance cull in `Begin`.
                source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 3; source.maxDistance = 60; source.reverbZoneMix = .5f; source.spread = 35; source.priority = 160;
                _voices[i] = new Voice { Source = source };
            }
            Route();
        }
        /// <summary>
        /// Looks for a mixer group named SFX among all groups of the master mixer and routes every
        /// voice to it. If none is found, `_mixer` stays null and `Update` retries once per second.
        /// </summary>
        private void Route()
        {
            _routingAt = Time.unscaledTime + 1;
            if (!AudioMan.instance || !AudioMan.instance.m_masterMixer) return;
            foreach (AudioMixerGroup group in AudioMan.instance.m_masterMixer.FindMatchingGroups(""))
                if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) { _mixer = group; break; }
            foreach (Voice voice in _voices) voice.Source.outputAudioMixerGroup = _mixer;
        }
        /// <summary>
        /// Decodes the sound bank only once, using `Clips[0, 0]` as the loaded flag. The stream
        /// layout is an 8-byte tag, then the sample rate, cue count and variant count as ints, then
        /// for each cue and variant a sample count followed by that many 16-bit mono samples.
        /// </summary>
        private static void Prepare()
        {
            if (Clips[0, 0]) return;
            try
            {
                using Stream compressed = typeof(ConclaveAudioBus).Assembly.GetManifestResourceStream("Beyond.Conclave.Audio.sound") ?? throw new InvalidDataException("Missing original Conclave sound bank");
                using GZipStream expanded = new GZipStream(compressed, CompressionMode.Decompress);
                using BinaryReader input = new BinaryReader(expanded);
                if (System.Text.Encoding.ASCII.GetString(input.ReadBytes(8)) != "BEAS0001" || input.ReadInt32() != 32000 || input.ReadInt32() != 24 || input.ReadInt32() != 2) throw new InvalidDataException("Unsupported original sound bank");
                for (int cue = 0; cue < 24; cue++)
                    for (int variant = 0; variant < 2; variant++)
                    {
                        int length = input.ReadInt32();
                        // At 32000 Hz this range allows clips from 0.1 s (3200 samples) to 3 s
                        // (96000 samples).
                        if (length < 3200 || length > 96000) throw new InvalidDataException("Invalid sound length");
                        float[] samples = new float[length];
                        for (int i = 0; i < length; i++) samples[i] = input.ReadInt16() / 32767f;
                        AudioClip clip = AudioClip.Create("Beyond original Conclave " + (ConclaveCue)cue + " " + variant, length, 1, 32000, false);
                        Clips[cue, variant] = clip;
                        if (!clip.SetData(samples, 0)) throw new InvalidDataException("Unable to prepare original Conclave sound");
                    }
                // The stream must end exactly after the last clip, or the whole bank is rejected.
                if (input.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected sound-bank tail");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Decodes the bank ahead of the first cue, so that `Play` does not pay the decoding cost.
        /// </summary>
        internal static void Warm() { if (!ServerPresentation.Headless && Utils.GetMainCamera()) Prepare(); }
        /// <summary>Plays a one-shot cue at the shared original loudness table.</summary>
        internal static void Play(ConclaveAudio actor, ConclaveCue cue, Vector3 point, int seed, float size = 1, float pitch = 1) { ConclaveAudioBus bus = Get(); if (bus) bus.Begin(actor, 0, cue, point, seed, size, false, pitch); }
        /// <summary>
        /// A loop is kept alive by calling this every frame with the same actor, channel and cue. A
        /// match only moves the voice and updates its gain. A new voice starts only when `start` is
        /// true, so passing false just refreshes an existing loop.
        /// </summary>
        internal static void Loop(ConclaveAudio actor, int channel, ConclaveCue cue, Vector3 point, int seed, float gain, bool start)
        {
            ConclaveAudioBus bus = Get();
            if (!bus) return;
            foreach (Voice active in bus._voices)
                if (active.Actor == actor && active.Loop && active.Channel == channel && active.Cue == cue && active.Release < 0)
                { active.Source.transform.position = point; active.Gain = ConclaveSound.Volume(cue) * gain; active.Touched = Time.frameCount; return; }
            if (start) bus.Begin(actor, channel, cue, point, seed, gain, true, 1);
        }
        /// <summary>
        /// Starts a voice after several gates: the distance cull, a burst limit for one-shots, a
        /// cap of 12 playing loops, and voice stealing when no voice is free.
        /// </summary>
        private void Begin(ConclaveAudio actor, int channel, ConclaveCue cue, Vector3 point, int seed, float gain, bool loop, float pitch)
        {
            Camera camera = Utils.GetMainCamera();
            if (!camera) return;
            Vector3 offset = point - camera.transform.position;
            float distanceSq = offset.sqrMagnitude;
            if (distanceSq > 3600) return;
            // Smaller numbers mean higher priority, as with Unity's AudioSource priority. The cues
            // ArchonSkyfall and Soulrend get 80, the cues Attack, Beam, Temporal and BlinkIn get
            // 200, and all other cues get 140.
            int priority = cue == ConclaveCue.ArchonSkyfall || cue == ConclaveCue.Soulrend ? 80 : cue == ConclaveCue.Attack || cue is ConclaveCue.Beam or ConclaveCue.Temporal or ConclaveCue.BlinkIn ? 200 : 140;
            if (!loop)
            {
                // One-shots are counted in 100 ms windows. In each window, priority-80 cues may
                // start 10 and all other cues 8, and further one-shots are dropped.
                if (Time.unscaledTime - _burstAt >= .1f) { _bursts = 0; _burstAt = Time.unscaledTime; }
                if (_bursts >= (priority < 100 ? 10 : 8)) return;
            }
            Voice voice = null;
            int activeAgents = 0;
            foreach (Voice active in _voices)
            {
                if (active.Actor && active.Loop && active.Source.isPlaying) activeAgents++;
                // Takes the first voice that has no actor or has finished playing.
                if (!active.Actor || !active.Source.isPlaying) { voice = active; break; }
            }
            if (loop)
            {
                activeAgents = 0;
                foreach (Voice active in _voices) if (active.Actor && active.Loop && active.Source.isPlaying) activeAgents++;
                if (activeAgents >= 12) return;
            }
            if (voice == null)
            {
                // The steal score is priority plus squared distance / 100, so far and unimportant
                // voices score highest. For example, a new 140 cue at 20 m scores 144, and a
                // playing 200 cue at 10 m scores 201, so the playing cue is replaced.
                float candidate = priority + distanceSq / 100;
                foreach (Voice active in _voices)
                {
                    float current = active.Priority + (active.Source.transform.position - camera.transform.position).sqrMagnitude / 100;
                    if (current > candidate) { voice = active; candidate = current; }
                }
                if (voice == null) return;
            }
            voice.Source.Stop(); voice.Actor = actor; voice.Channel = channel; voice.Cue = cue; voice.Loop = loop; voice.Priority = priority; voice.Release = -1; voice.Touched = Time.frameCount;
            // The seed picks a pitch from 0.97 to 1.03 in 0.01 steps (seed mod 7). The uint cast
            // keeps this and the variant index non-negative for negative seeds.
            voice.Gain = ConclaveSound.Volume(cue) * Mathf.Clamp(gain, 0, 1.5f); voice.Pitch = pitch * (.97f + (int)((uint)seed % 7) * .01f);
            voice.Source.clip = Clips[(int)cue, (int)((uint)seed % 2U)]; voice.Source.loop = loop; voice.Source.pitch = voice.Pitch; voice.Source.transform.position = point; voice.Source.priority = priority;
            // Loops start silent and are faded in by `Update`. One-shots start at their full level
            // at once.
            voice.Source.volume = loop ? 0 : voice.Gain * Settings(); voice.Source.Play();
            if (!loop) _bursts++;
        }
        /// <summary>
        /// When output goes through the SFX mixer, the mixer applies the player's volume. Otherwise
        /// that volume is applied here as its square root, so a setting of 0.25 gives 0.5.
        /// </summary>
        private float Settings() => _mixer ? 1 : Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume()));
        private void Update()
        {
            if (!_mixer && Time.unscaledTime >= _routingAt) Route();
            float master = Settings();
            foreach (Voice voice in _voices)
            {
                // Frees voices whose actor was destroyed or whose clip ended, which is what makes
                // them reusable in `Begin`.
                if (!voice.Actor || !voice.Source.isPlaying) { voice.Source.Stop(); voice.Actor = null; continue; }
                // A loop not refreshed on the previous frame begins its release.
                if (voice.Loop && Time.frameCount - voice.Touched > 1 && voice.Release < 0) voice.Release = Time.unscaledTime;
                // The release fade falls from 1 to 0 over 0.06 s, and the voice is stopped once it
                // reaches 0.
                float fade = voice.Release < 0 ? 1 : Mathf.Clamp01(1 - (Time.unscaledTime - voice.Release) / .06f);
                if (fade <= 0) { voice.Source.Stop(); voice.Actor = null; continue; }
                // Volume moves toward its target at 8 per second, so a fade-in from 0 to 1 takes
                // 0.125 s.
                voice.Source.volume = Mathf.MoveTowards(voice.Source.volume, voice.Gain * master * fade, Time.unscaledDeltaTime * 8);
            }
        }
        /// <summary>
        /// Without `immediate`, only this actor's loops are released and its one-shots play to the
        /// end. With `immediate`, every voice of the actor is cut at once.
        /// </summary>
        internal static void Stop(ConclaveAudio actor, bool immediate = false)
        {
            if (!_instance) return;
            foreach (Voice voice in _instance._voices)
                if (voice.Actor == actor && (immediate || voice.Loop))
                {
                    if (immediate) { voice.Source.Stop(); voice.Actor = null; }
                    else if (voice.Release < 0) voice.Release = Time.unscaledTime;
                }
        }
        /// <summary>
        /// Releases this actor's loops except those on channels 10 to 19, which keep playing.
        /// </summary>
        internal static void StopCast(ConclaveAudio actor)
        {
            if (!_instance) return;
            foreach (Voice voice in _instance._voices)
                if (voice.Actor == actor && voice.Loop && (voice.Channel < 10 || voice.Channel >= 20) && voice.Release < 0)
                    voice.Release = Time.unscaledTime;
        }
        private void OnDestroy() { if (_instance == this) _instance = null; }
        /// <summary>
        /// Clearing `Clips` to null lets a later `Prepare` load the bank again.
        /// </summary>
        internal static void Dispose()
        {
            if (_instance) { foreach (Voice voice in _instance._voices) voice.Source.Stop(); Destroy(_instance.gameObject); _instance = null; }
            for (int cue = 0; cue < 24; cue++)
                for (int variant = 0; variant < 2; variant++) { if (Clips[cue, variant]) Destroy(Clips[cue, variant]); Clips[cue, variant] = null; }
        }
    }

    /// <summary>Local blue silhouette outline traced from the skinned rig's contour topology.</summary>
    internal sealed class ConclaveCloak : MonoBehaviour
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<int> _visible = new List<int>();
        private readonly Plane[] _planes = new Plane[6];
        private SkinnedMeshRenderer _skin;
        private Mesh _baked;
        private Topology _topology;
        private bool[] _front = Array.Empty<bool>();
        private ConclaveRibbons _lines;

        /// <summary>
        /// The contour faces index the vertices baked from the Art0 renderer, so the Sentinel
        /// contour mesh must share that renderer's vertex order.
        /// </summary>
        private void Start()
        {
            _skin = transform.Find("ConclaveAuthoredRig/Art0").GetComponent<SkinnedMeshRenderer>();
            _topology = ConclaveArt.For(ConclaveKind.Sentinel).Contour;
            _baked = new Mesh { name = "Conclave reusable cloak pose" }; _baked.MarkDynamic();
            _front = new bool[_topology.Faces.Length / 3];
            _lines = new ConclaveRibbons(transform, 2048);
        }
        internal void Draw(float opacity, float power)
        {
            if (_lines == null) return;
            Camera camera = Utils.GetMainCamera();
            // The outline is hidden when opacity is near zero or the camera is more than 80 m away
            // (6400 squared).
            if (!camera || opacity <= .001f || (camera.transform.position - transform.position).sqrMagnitude > 6400) { _lines.Hide(); return; }
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            // The bounds are padded by 2 units on each axis so that animated limbs stay inside the
            // culling test.
            Bounds bounds = new Bounds(transform.TransformPoint(_skin.sharedMesh.bounds.center), _skin.sharedMesh.bounds.size + Vector3.one * 2);
            if (!GeometryUtility.TestPlanesAABB(_planes, bounds)) { _lines.Hide(); return; }
            _skin.BakeMesh(_baked); _baked.GetVertices(_vertices);
            // The eye is moved into the renderer's local space so the facing test can use the
            // baked vertices directly.
            Vector3 eye = _skin.transform.InverseTransformPoint(camera.transform.position);
            int[] faces = _topology.Faces;
            for (int i = 0; i < _front.Length; i++)
            {
                Vector3 a = _vertices[faces[i * 3]], b = _vertices[faces[i * 3 + 1]], c = _vertices[faces[i * 3 + 2]];
                // A triangle faces the camera when its normal points toward the eye.
                _front[i] = Vector3.Dot(Vector3.Cross(b - a, c - a), eye - a) > 0;
            }
            _visible.Clear();
            for (int e = 0; e < _topology.Edges.Count; e++)
            {
                var edge = _topology.Edges[e];
                // An edge on the mesh border (`Right` < 0) is drawn when its face is front-facing.
                // An interior edge is drawn only where a front face meets a back face, which is
                // the silhouette.
                if (edge.Item4 < 0 ? _front[edge.Item3] : _front[edge.Item3] != _front[edge.Item4]) _visible.Add(e);
            }
            _lines.Begin(camera.transform.position);
            // At most 900 segments are drawn, spread evenly over the visible edges. For example,
            // with 1800 visible edges, `i * 1800 / 900` takes every second edge.
            int drawn = Math.Min(900, _visible.Count);
            // The width grows by 0.0003 per metre, clamped to 0.006 to 0.018. At 30 m this gives
            // 0.009.
            float width = Mathf.Clamp(Vector3.Distance(camera.transform.position, transform.position) * .0003f, .006f, .018f);
            Color color = new Color(.12f, .72f, .86f, .36f * opacity * Mathf.Clamp(power, .7f, 1.3f));
            for (int i = 0; i < drawn; i++)
            {
                var edge = _topology.Edges[_visible[i * _visible.Count / drawn]];
                _lines.Line(_skin.transform.TransformPoint(_vertices[edge.Item1]), _skin.transform.TransformPoint(_vertices[edge.Item2]), width, color);
            }
            _lines.End();
        }
        private void OnDisable() => _lines?.Hide();
        private void OnDestroy() { _lines?.Dispose(); if (_baked) Destroy(_baked); }
        /// <summary>
        /// Builds the edge list once from a mesh. Each entry holds the two original vertex indices
        /// and its left and right face, with `Right` set to -1 when only one face uses the edge.
        /// </summary>
        internal sealed class Topology
        {
            internal readonly int[] Faces;
            internal readonly List<(int A, int B, int Left, int Right)> Edges = new List<(int, int, int, int)>();
            internal Topology(Mesh mesh)
            {
                Faces = mesh.triangles;
                var vertices = mesh.vertices;
                // Vertices that share a position and the same bone weights are welded into one
                // point. UV or normal seams would otherwise split the surface and show up as false
                // border edges.
                var points = new Dictionary<(Vector3, int, int, int, int, Vector4), int>();
                var mapping = new int[vertices.Length]; var weights = mesh.boneWeights;
                for (int i = 0; i < mapping.Length; i++)
                {
                    BoneWeight w = weights[i]; var key = (vertices[i], w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3, new Vector4(w.weight0, w.weight1, w.weight2, w.weight3));
                    if (!points.TryGetValue(key, out int point)) { point = points.Count; points.Add(key, point); }
                    mapping[i] = point;
                }
                var pairs = new Dictionary<(int, int), (int, int, int, int)>();
                for (int face = 0; face < Faces.Length / 3; face++)
                    for (int edge = 0; edge < 3; edge++)
                    {
                        int a = Faces[face * 3 + edge], b = Faces[face * 3 + (edge + 1) % 3], pa = mapping[a], pb = mapping[b];
                        // Edges whose two ends weld to the same point are skipped.
                        if (pa == pb) continue;
                        var key = pa < pb ? (pa, pb) : (pb, pa);
                        if (pairs.TryGetValue(key, out var found))
                        {
                            // A second face fills `Right`. A third face marks the edge -2, and
                            // such edges are left out of `Edges`.
                            pairs[key] = (found.Item1, found.Item2, found.Item3, found.Item4 == -1 ? face : -2);
                        }
                        else pairs.Add(key, (a, b, face, -1));
                    }
                foreach (var edge in pairs.Values) if (edge.Item4 != -2) Edges.Add(edge);
            }
        }
    }

    /// <summary>Conclave identity, relationships, friendly-fire exclusion, authored AI and stagger hooks.</summary>
    internal static class ConclaveFaction
    {
        internal const Character.Faction Faction = (Character.Faction)16985;
        /// <summary>
        /// A mask of the listed layers, rebuilt on each access.
        /// </summary>
        internal static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// A creature counts as Conclave only if it has a `ConclaveAgent`. With a valid network
        /// view, its ZDO prefab is checked; otherwise its prefab name is looked up in the roster.
        /// </summary>
        internal static bool Is(Character c) => c && c.GetComponent<ConclaveAgent>() && (c.GetComponent<ZNetView>() is { } view && view && view.IsValid() ? ConclavePrefabs.IsPrefab(view.GetZDO().GetPrefab()) : ConclaveRoster.TryFind(Utils.GetPrefabName(c.gameObject), out _));
        /// <summary>
        /// A target must be alive, targetable and networked. Players are skipped while managed by
        /// the revival service, teleporting, in ghost mode or debug-flying, and the enemy check
        /// goes through the patched `IsEnemy`.
        /// </summary>
        internal static bool Hostile(Character source, Character target)
            => target && target != source && !target.IsDead() && target.GetHealth() > 0 && !target.m_aiSkipTarget &&
               (!(target is Player player) || (!RevivalService.IsManagedTarget(player) && !player.IsTeleporting() && !player.InGhostMode() && !player.IsDebugFlying())) &&
               target.GetComponent<ZNetView>() is { } view && view && view.IsValid() && BaseAI.IsEnemy(source, target);

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        private static class Relationships
        {
            /// <summary>
            /// Pairs with no Conclave member run the original check. Conclave members are never
            /// enemies of themselves or of each other, and are enemies of every other faction
            /// except AnimalsVeg and TrainingDummy, whichever argument they are.
            /// </summary>
            private static bool Prefix(Character a, Character b, ref bool __result)
            {
                bool ca = Is(a), cb = Is(b);
                if (!ca && !cb) return true;
                if (!a || !b || a == b || ca && cb) { __result = false; return false; }
                Character other = ca ? b : a;
                __result = other.GetFaction() != Character.Faction.AnimalsVeg && other.GetFaction() != Character.Faction.TrainingDummy;
                return false;
            }
        }
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class FriendlyFire
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit) => hit == null || !Is(__instance) || !Is(hit.GetAttacker());
        }
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class AuthoredAi
        {
            /// <summary>
            /// For Conclave creatures, the agent's `Drive` replaces the monster AI update, which
            /// reports success.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (!Is(__instance.GetComponent<Character>())) return true;
                __instance.GetComponent<ConclaveAgent>().Drive(dt); __result = true; return false;
            }
        }
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class NoDonorAttack
        {
            /// <summary>
            /// Conclave humanoids never start a built-in attack.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result) { if (!Is(__instance)) return true; __result = false; return false; }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
        private static class Movement
        {
            /// <summary>
            /// Movement for Conclave creatures depends only on being alive and not staggering, and
            /// skips the original checks.
            /// </summary>
            private static bool Prefix(Character __instance, ref bool __result) { if (!Is(__instance)) return true; __result = !__instance.IsDead() && __instance.GetHealth() > 0 && !__instance.IsStaggering(); return false; }
        }
        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static class Stagger
        {
            /// <summary>
            /// The original stagger is always skipped for Conclave creatures. Only the owner
            /// records one, and a new stagger is ignored while the stored end tick is still in the
            /// future.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                if (!Is(__instance)) return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view.IsValid() && view.IsOwner() && !__instance.IsDead() && __instance.GetHealth() > 0)
                {
                    ZDO z = view.GetZDO(); double now = ConclaveAgent.Now;
                    if (z.GetLong("mellarel.beyond.conclave.stagger", 0) <= ConclaveAgent.Ticks(now))
                    { float seconds = ConclaveArt.For(__instance.GetComponent<ConclaveAgent>().Kind).Clips["Stagger"].Seconds; z.Set("mellarel.beyond.conclave.staggerStart", ConclaveAgent.Ticks(now)); z.Set("mellarel.beyond.conclave.stagger", ConclaveAgent.Ticks(now + seconds)); ConclaveAgent.Cancel(z, now, .7f); }
                }
                return false;
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
        private static class StaggerState
        {
            private static void Postfix(Character __instance, ref bool __result)
            {
                if (!Is(__instance)) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Reads stagger only from the shared end tick, so every peer reports the same
                // state as the owner.
                __result = view.IsValid() && view.GetZDO().GetLong("mellarel.beyond.conclave.stagger", 0) > ConclaveAgent.Ticks(ConclaveAgent.Now);
            }
        }
    }
    /// <summary>Shows the Archon's health combined with its shield in both the vanilla and the PoV enemy HUD.</summary>
    [HarmonyPatch]
    internal static class ConclaveHud
    {
        /// <summary>
        /// Patches the built-in enemy HUD and, if it can be found by name, the PoV health-number
        /// postfix. A warning is logged when the PoV postfix is absent.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
            Type pov = AccessTools.TypeByName("PassiveTree.UI.EnemyHealthText+UpdateHuds");
            var inspected = pov == null ? null : AccessTools.Method(pov, "Postfix");
            if (inspected != null) yield return inspected;
            else Debug.LogWarning("Beyond: inspected PoV health-number HUD hook unavailable; combined Archon numeric display needs review.");
        }
        private static bool Archon(Character c, out ZDO z)
        {
            z = null;
            if (!ConclaveFaction.Is(c) || c.GetComponent<ConclaveAgent>().Kind != ConclaveKind.Archon) return false;
            ZNetView view = c.GetComponent<ZNetView>(); if (!view.IsValid()) return false; z = view.GetZDO(); return true;
        }
        /// <summary>
        /// Health plus any positive shield, so 800 health with a 300 shield shows 1100. A dead
        /// Archon shows 0 whatever its shield.
        /// </summary>
        private static float Health(Character c) { return Archon(c, out ZDO z) ? (c.GetHealth() <= 0 ? 0 : c.GetHealth() + Mathf.Max(0, z.GetFloat("mellarel.beyond.conclave.shield", 0))) : c.GetHealth(); }
        private static float Maximum(Character c)
        {
            float maximum = c.GetMaxHealth();
            // When the ZDO has no stored shield maximum, one is derived from the shield layout
            // (default 1) and the maximum health. For example, 1000 health with a 500 shield
            // maximum gives 1500.
            return Archon(c, out ZDO z) ? maximum + Mathf.Max(0, z.GetFloat("mellarel.beyond.conclave.shieldMax", ConclaveShieldRules.InitialShield(z.GetInt("mellarel.beyond.conclave.shieldLayout", 1), maximum))) : maximum;
        }
        /// <summary>
        /// A maximum of zero or less returns 0 instead of dividing. With the figures above, 1100 /
        /// 1500 gives about 0.73.
        /// </summary>
        private static float Percentage(Character c) { float maximum = Maximum(c); return maximum <= 0 ? 0 : Mathf.Clamp01(Health(c) / maximum); }
        /// <summary>
        /// Replaces calls to the three health getters with the static methods here. The instance
        /// call already has the Character on the stack, which becomes the static method's argument.
        /// Copying the instruction keeps its labels and exception blocks, and the opcode becomes
        /// `Call` because the replacement methods are static.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo hp = AccessTools.Method(typeof(Character), nameof(Character.GetHealth)), max = AccessTools.Method(typeof(Character), nameof(Character.GetMaxHealth)), percent = AccessTools.Method(typeof(Character), nameof(Character.GetHealthPercentage));
            foreach (CodeInstruction instruction in instructions)
            {
                string replacement = instruction.Calls(hp) ? nameof(Health) : instruction.Calls(max) ? nameof(Maximum) : instruction.Calls(percent) ? nameof(Percentage) : null;
                if (replacement == null) yield return instruction;
                else yield return new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(ConclaveHud), replacement) };
            }
        }
    }
}
