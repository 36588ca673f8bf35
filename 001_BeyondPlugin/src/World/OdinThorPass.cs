/*
 * Two MonoBehaviours drive the visuals of an Odin-related agent. OdinThorPass waits for an arrival
 * stamp in the agent's synced data, then spawns one visual-only copy of the game's Thor prefab
 * that flies past overhead. OdinMotion reads three skeleton models with keyframed clips from a
 * gzipped embedded resource into a shared static dictionary. Build clones a source rig under a
 * chassis object and copies its renderers onto the clone. Each LateUpdate poses the bones from the
 * clip the agent reports, then layers facing, clip-to-clip blending, hover, descent, yield and
 * death adjustments on top. Load must have filled the dictionary before an OdinMotion's Start
 * runs; Build guarantees this.
 */
using System.Collections.Generic;
using BepInEx;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed class OdinThorPass : MonoBehaviour
{
    /// <summary>
    /// Set in Start from the sibling OdinAgent; Update assumes that component exists.
    /// </summary>
    private OdinAgent _agent = null!;
    /// <summary>
    /// Latched once an arrival stamp is seen, so each component tries the pass at most once, even
    /// when the checks below reject it.
    /// </summary>
    private bool _consumed;
    /// <summary>
    /// Shared by every instance, so at most one pass exists at a time; Unity equality treats the
    /// root as null again once it is destroyed.
    /// </summary>
    private static GameObject? _active;
    private void Start() => _agent = GetComponent<OdinAgent>();
    private void Update()
    {
        // Only the Odin actor reacts, and only while its agent is valid.
        if (_consumed || !_agent.Valid || _agent.Actor != OdinActor.Odin)
        {
            return;
        }
        // A zero stamp means no arrival has been written yet, so polling continues on later
        // frames.
        long arrival = _agent.Data.GetLong("mellarel.beyond.odin.arrival", 0L);
        if (arrival == 0)
        {
            return;
        }
        // Marked consumed before the gating checks, so a stale or distant arrival is dropped
        // rather than retried.
        _consumed = true;
        // Skips on a Null graphics device, while another pass exists, while yielding, when the
        // arrival is over 0.75 s old, without a local player, or when that player is over 100
        // units away (10000 is 100 squared; at 120 units sqrMagnitude is 14400).
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || _active != null || _agent.Yielding ||
            OdinAgent.Now - OdinAgent.Seconds(arrival) > 0.75 || Player.m_localPlayer == null ||
            (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude>10000f)
        {
            return;
        }
        GameObject? prefab = null;
        // Searches all loaded objects, inactive ones included, and takes the first Thunder that
        // has a Thor prefab set.
        foreach (Thunder thunder in Resources.FindObjectsOfTypeAll<Thunder>())
        {
            if (thunder.m_thorPrefab)
            {
                prefab = thunder.m_thorPrefab;
                break;
            }
        }
        // The prefab must carry ThorFly and no networking, character, item-drop or spawn-ability
        // component in any child, so instantiating it yields visuals only.
        if (prefab == null || prefab.GetComponent<ThorFly>() == null || prefab.GetComponentInChildren<ZNetView>(true) ||
            prefab.GetComponentInChildren<Character>(true) || prefab.GetComponentInChildren<ItemDrop>(true) ||
            prefab.GetComponentInChildren<SpawnAbility>(true))
        {
            BeyondPlugin.Instance?.LoggerForWorld("Allfather cloud flyby skipped: native visual-only Thor prefab unavailable.");
            return;
        }
        Vector3 ahead = transform.forward;
        Vector3 across = transform.right;
        // The start point sits 100 units up, 140 ahead and 225 to the agent's left; the root's
        // forward axis points along the agent's right.
        Vector3 authored = transform.position + Vector3.up * 100f + ahead * 140f - across * 225f;
        GameObject root = new("Beyond native Thor cloud pass");
        // While the root is inactive, the instantiated copy's scripts do not run Awake or OnEnable
        // before they are stripped below.
        root.SetActive(false);
        root.transform.SetPositionAndRotation(authored, Quaternion.LookRotation(across));
        GameObject visual = Instantiate(prefab, root.transform, false);
        // Strips every script except ThorFly, then audio sources, colliders and rigidbodies,
        // leaving meshes and renderers.
        foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is not ThorFly)
            {
                DestroyImmediate(behaviour);
            }
        }
        foreach (AudioSource audio in visual.GetComponentsInChildren<AudioSource>(true))
        {
            DestroyImmediate(audio);
        }
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
        {
            DestroyImmediate(collider);
        }
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyImmediate(body);
        }
        // The prefab's own ThorFly copies go as well; a single ThorFly added to the root moves the
        // whole model instead.
        foreach (ThorFly fly in visual.GetComponentsInChildren<ThorFly>(true))
        {
            DestroyImmediate(fly);
        }
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.SetActive(true);
        // Speed and lifetime are set while the root is still inactive, so they are in place when
        // the component starts.
        ThorFly motion = root.AddComponent<ThorFly>();
        motion.m_speed = 75f;
        motion.m_ttl = 6f;
        // Recorded before activation so any other instance sees the pass as active.
        _active = root;
        root.SetActive(true);
    }
}

internal sealed class OdinMotion : MonoBehaviour
{
    /// <summary>
    /// Samples for one node and one property: 0 is position (3 floats per frame), 1 is rotation (4,
    /// xyzw) and 2 is scale (3). Values are stored frame after frame, so frame 2 of a rotation
    /// track reads Values[8..11].
    /// </summary>
    internal sealed class Track
    {
        internal int Node;
        internal int Property;
        internal float[] Values = System.Array.Empty<float>();
        internal Vector3 Vector(int frame)
        {
            int offset = frame * 3;
            return new(Values[offset], Values[offset + 1], Values[offset + 2]);
        }
        internal Quaternion Rotation(int frame)
        {
            int offset = frame * 4;
            return new(Values[offset], Values[offset + 1], Values[offset + 2], Values[offset + 3]);
        }
    }
    /// <summary>
    /// Times are strictly increasing and hold at least two entries; Centers holds either one sample
    /// per frame or none.
    /// </summary>
    internal sealed class Clip
    {
        internal float Duration;
        internal float[] Times = System.Array.Empty<float>();
        internal Vector3[] Centers = System.Array.Empty<Vector3>();
        internal Track[] Tracks = System.Array.Empty<Track>();
        /// <summary>
        /// Clamps time to [0, Duration] and binary-searches Times. On a miss the complement gives
        /// the insertion point, and one less is the previous key. For Times {0, 0.5, 1} and time
        /// 0.7, the search returns ~2, so frame 1, next 2 and blend (0.7-0.5)/0.5 = 0.4. On the
        /// last key next equals frame and blend is 0.
        /// </summary>
        internal (int A, int B, float Blend) Frame(float time)
        {
            int frame = System.Array.BinarySearch(Times, Mathf.Clamp(time, 0f, Duration));
            if (frame < 0)
            {
                frame = System.Math.Max(0, ~frame - 1);
            }
            int next = System.Math.Min(frame + 1, Times.Length - 1);
            return (
                frame,
                next,
                frame == next ? 0f : Mathf.Clamp01((time - Times[frame]) / (Times[next] - Times[frame])));
        }
        /// <summary>
        /// Interpolates the first position track on node 0; returns zero when the clip has no such
        /// track.
        /// </summary>
        internal Vector3 Root(float time)
        {
            (int frame, int next, float blend) = Frame(time);
            foreach (Track candidate in Tracks)
            {
                if (candidate.Node == 0 && candidate.Property == 0)
                {
                    return Vector3.Lerp(candidate.Vector(frame), candidate.Vector(next), blend);
                }
            }
            return Vector3.zero;
        }
        /// <summary>
        /// Clips of the model named "odin" carry no centre samples, so they return zero here.
        /// </summary>
        internal Vector3 Center(float time)
        {
            if (Centers.Length == 0)
            {
                return Vector3.zero;
            }
            (int frame, int next, float blend) = Frame(time);
            return Vector3.Lerp(Centers[frame], Centers[next], blend);
        }
    }
    /// <summary>
    /// Bind pose of one bone. An empty Path means the visual root; Parent is -1 only for node 0.
    /// </summary>
    internal sealed class Node
    {
        internal string Path = "";
        internal int Parent;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }
    internal sealed class Model
    {
        internal Node[] Nodes = System.Array.Empty<Node>();
        internal readonly Dictionary<string, Clip> Clips = new(System.StringComparer.Ordinal);
    }
    /// <summary>
    /// Filled once by Load with three models keyed by name and shared by all instances.
    /// </summary>
    private static readonly Dictionary<string, Model> Models = new(System.StringComparer.Ordinal);
    internal static void Load()
    {
        // Models is filled only after a complete parse, so a failed Load leaves it empty and a
        // later call parses again.
        if (Models.Count == 3)
        {
            return;
        }
        using System.IO.Stream stream = typeof(OdinMotion).Assembly.GetManifestResourceStream("Beyond.Odin.Motion") ??
            throw new System.InvalidOperationException("Missing Odin authored motion.");
        using System.IO.Compression.GZipStream gzip = new(stream, System.IO.Compression.CompressionMode.Decompress);
        using System.IO.BinaryReader reader = new(gzip, System.Text.Encoding.UTF8);
        // Rejects negative counts or counts above the limit before any array is sized from them.
        int Count(int maximum)
        {
            int value = reader.ReadInt32();
            if (value < 0 || value > maximum)
            {
                throw new System.IO.InvalidDataException("Odin motion count outside bounds.");
            }
            return value;
        }
        // Length-prefixed UTF-8 of at most 1024 bytes; a short read throws instead of returning a
        // truncated string.
        string Text()
        {
            int count = Count(1024);
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new System.IO.EndOfStreamException();
            }
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        float Float()
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new System.IO.InvalidDataException("Nonfinite Odin motion.");
            }
            return value;
        }
        Vector3 Vector() => new(Float(), Float(), Float());
        // Needs the four-byte ASCII tag and a model count of exactly 3.
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "OBM2" || Count(3) != 3)
        {
            throw new System.IO.InvalidDataException("Unsupported Odin motion schema.");
        }
        // Parsed into a local dictionary so that Models never holds a partial result; a duplicate
        // model name throws here.
        Dictionary<string,Model> parsed = new(System.StringComparer.Ordinal);
        for (int index=0;index<3;index++)
        {
            string name = Text();
            Model model = new()
            {
                Nodes = new Node[Count(512)]
            };
            for (int nodeIndex = 0; nodeIndex < model.Nodes.Length; nodeIndex++)
            {
                string path = Text();
                int parent = reader.ReadInt32();
                // Node 0 must have parent -1; every later node needs a parent in 0..NodeCount-1.
                if (parent >= model.Nodes.Length || parent < -1 || (nodeIndex == 0 && parent != -1) || (nodeIndex > 0 && parent < 0))
                {
                    throw new System.IO.InvalidDataException("Invalid Odin bone parent.");
                }
                // Object initializers run in written order, so the stream holds position, then
                // rotation xyzw, then scale.
                model.Nodes[nodeIndex] = new Node
                {
                    Path = path,
                    Parent = parent,
                    Position = Vector(),
                    Rotation = new Quaternion(Float(), Float(), Float(), Float()),
                    Scale = Vector()
                };
            }
            int clipCount = Count(16);
            for (int clipIndex = 0; clipIndex < clipCount; clipIndex++)
            {
                string id = Text();
                // The stream order per clip is id, duration, frame count and track count, then
                // times, centres and tracks.
                Clip clip = new()
                {
                    Duration = Float(),
                    Times = new float[Count(600)],
                    Tracks = new Track[Count(1536)]
                };
                // Needs at least two frames and a duration greater than 0 and at most 15 seconds.
                if (clip.Times.Length < 2 || clip.Duration <= 0f || clip.Duration > 15f)
                {
                    throw new System.IO.InvalidDataException("Invalid Odin clip duration.");
                }
                for (int frame = 0; frame < clip.Times.Length; frame++)
                {
                    clip.Times[frame] = Float();
                    // Strictly increasing times are what the binary search in Frame relies on.
                    if (frame > 0 && clip.Times[frame] <= clip.Times[frame - 1])
                    {
                        throw new System.IO.InvalidDataException("Unsorted Odin frames.");
                    }
                }
                clip.Centers = new Vector3[Count(600)];
                // Only the model named "odin" omits centre samples; every other model needs one
                // per frame.
                if ((name != "odin" && clip.Centers.Length != clip.Times.Length) ||
                    (name == "odin" && clip.Centers.Length != 0))
                {
                    throw new System.IO.InvalidDataException("Missing Odin bird centre samples.");
                }
                for (int frame = 0; frame < clip.Centers.Length; frame++)
                {
                    clip.Centers[frame] = Vector();
                }
                for (int trackIndex = 0; trackIndex < clip.Tracks.Length; trackIndex++)
                {
                    Track track = new()
                    {
                        Node = Count(model.Nodes.Length - 1),
                        Property = reader.ReadByte()
                    };
                    if (track.Property > 2)
                    {
                        throw new System.IO.InvalidDataException("Invalid Odin motion property.");
                    }
                    // For example, 30 frames of a rotation track need 120 floats.
                    track.Values = new float[clip.Times.Length * (track.Property == 1 ? 4 : 3)];
                    for (int value = 0; value < track.Values.Length; value++)
                    {
                        track.Values[value] = Float();
                    }
                    clip.Tracks[trackIndex] = track;
                }
                model.Clips.Add(id, clip);
            }
            parsed.Add(name,model);
        }
        foreach(KeyValuePair<string,Model> pair in parsed)
        {
            Models.Add(pair.Key,pair.Value);
        }
    }
    /// <summary>
    /// Throws KeyNotFoundException if the model or clip id is absent; needs Load to have run.
    /// </summary>
    internal static Clip Get(OdinActor actor,string id) => Models[OdinCombatRules.Actor(actor)].Clips[id];
    internal static void Build(GameObject chassis,GameObject source,OdinActor actor)
    {
        Load();
        Model model = Models[OdinCombatRules.Actor(actor)];
        // Turns off the chassis's own renderers, animators and LOD groups so only the cloned rig
        // is seen.
        foreach (Renderer renderer in chassis.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }
        foreach (Animator animator in chassis.GetComponentsInChildren<Animator>(true))
        {
            animator.enabled = false;
        }
        foreach (LODGroup group in chassis.GetComponentsInChildren<LODGroup>(true))
        {
            group.enabled = false;
        }
        Dictionary<Transform,Transform> map=new();
        // Copies only the transform tree and records each original-to-copy pair in map. The root
        // copy is named BeyondOdinVisual, the name Start looks up, and is forced active.
        Transform Copy(Transform original,Transform parent)
        {
            GameObject copy = new(original==source.transform ? "BeyondOdinVisual" : original.name);
            copy.transform.SetParent(parent,false);
            copy.transform.localPosition=original.localPosition;
            copy.transform.localRotation=original.localRotation;
            copy.transform.localScale=original.localScale;
            copy.SetActive(original==source.transform||original.gameObject.activeSelf);
            map.Add(original,copy.transform);
            foreach(Transform child in original) Copy(child,copy.transform);
            return copy.transform;
        }
        Transform root=Copy(source.transform,chassis.transform);
        root.localPosition=Vector3.zero;
        root.localRotation=Quaternion.identity;
        Transform? hazard=source.transform.Find("exclamation");
        // Headless servers skip every renderer copy. The "exclamation" subtree of the source also
        // gets none.
        foreach(KeyValuePair<Transform,Transform> pair in map)
        {
            if (ServerPresentation.Headless)
            {
                continue;
            }
            Transform original=pair.Key;
            Transform copy=pair.Value;
            if(hazard!= null && (original==hazard||original.IsChildOf(hazard)))
            {
                continue;
            }
            SkinnedMeshRenderer? skinned=original.GetComponent<SkinnedMeshRenderer>();
            if(skinned!= null)
            {
                SkinnedMeshRenderer visual=copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                visual.sharedMesh=skinned.sharedMesh;
                visual.sharedMaterials=skinned.sharedMaterials;
                Transform[] bones=new Transform[skinned.bones.Length];
                // Bones are remapped through map; a bone outside the source hierarchy throws
                // KeyNotFoundException.
                for(int index=0;index<bones.Length;index++) bones[index]=map[skinned.bones[index]];
                visual.bones=bones;
                visual.rootBone=skinned.rootBone==null ? null : map[skinned.rootBone];
                visual.localBounds=skinned.localBounds;
                visual.updateWhenOffscreen=true;
                // For Odin the renderers start disabled; LateUpdate turns them on later.
                visual.enabled=actor!=OdinActor.Odin;
                visual.shadowCastingMode=skinned.shadowCastingMode;
                visual.receiveShadows=skinned.receiveShadows;
            }
            MeshFilter? filter=original.GetComponent<MeshFilter>();
            MeshRenderer? renderer2=original.GetComponent<MeshRenderer>();
            if(filter!= null && renderer2!= null)
            {
                copy.gameObject.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
                MeshRenderer visual=copy.gameObject.AddComponent<MeshRenderer>();
                visual.sharedMaterials=renderer2.sharedMaterials;
                visual.enabled=actor!=OdinActor.Odin;
                visual.shadowCastingMode=renderer2.shadowCastingMode;
                visual.receiveShadows=renderer2.receiveShadows;
            }
        }
        Transform[] bonesByNode=new Transform[model.Nodes.Length];
        for(int index=0;index<bonesByNode.Length;index++)
        {
            Node node=model.Nodes[index];
            // An empty path binds to the root copy; any other path must resolve under it, or the
            // error names the source and path.
            bonesByNode[index]=node.Path.Length==0 ? root : root.Find(node.Path) ?? throw new System.InvalidOperationException("Native Odin rig path missing: "+source.name+"/"+node.Path);
        }
        for(int index=0;index<bonesByNode.Length;index++)
        {
            Node node=model.Nodes[index];
            Transform bone=bonesByNode[index];
            // Reparents into the model's hierarchy, forces the bone active and applies the bind
            // pose.
            if(node.Parent>=0) bone.SetParent(bonesByNode[node.Parent],false);
            bone.gameObject.SetActive(true);
            bone.localPosition=node.Position;
            bone.localRotation=node.Rotation;
            bone.localScale=node.Scale;
        }
        // Start rebuilds _bones itself by walking the reparented hierarchy, so these assignments
        // serve until then.
        OdinMotion motion=chassis.AddComponent<OdinMotion>();
        motion.Actor=actor;
        motion._bones=bonesByNode;
        motion._model=model;
    }
    private Transform[] _bones = System.Array.Empty<Transform>();
    private Renderer[] _renderers = System.Array.Empty<Renderer>();
    public OdinActor Actor;
    private Model _model = null!;
    private OdinAgent _agent = null!;
    private Vector3[] _fromPosition = System.Array.Empty<Vector3>();
    private Quaternion[] _fromRotation = System.Array.Empty<Quaternion>();
    private Vector3[] _fromScale = System.Array.Empty<Vector3>();
    /// <summary>
    /// Empty until the first LateUpdate, so the first clip never blends in.
    /// </summary>
    private string _pose = "";
    /// <summary>
    /// At -1, (Time.time + 1) / 0.22 exceeds 1, so no blend runs until a pose change sets a real
    /// start.
    /// </summary>
    private float _blendStart=-1f;
    private float _lastTime;
    private void Start()
    {
        _agent=GetComponent<OdinAgent>();
        _model=Models[OdinCombatRules.Actor(Actor)];
        Transform visual=transform.Find("BeyondOdinVisual");
        _bones=new Transform[_model.Nodes.Length];
        for(int index=0;index<_bones.Length;index++)
        {
            Node node=_model.Nodes[index];
            _bones[index]=node.Parent<0 ? visual : FindAuthored(index,visual);
        }
        _renderers=visual.GetComponentsInChildren<Renderer>(true);
        _fromPosition=new Vector3[_bones.Length];
        _fromRotation=new Quaternion[_bones.Length];
        _fromScale=new Vector3[_bones.Length];
    }
    /// <summary>
    /// Walks the parent chain from the root and finds each bone by the last segment of its path.
    /// For "Hips/Spine" it finds "Spine" under the transform of node Parent.
    /// </summary>
    private Transform FindAuthored(int index,Transform root)
    {
        Node node=_model.Nodes[index];
        if(node.Parent<0) return root;
        string name=node.Path.Substring(node.Path.LastIndexOf('/')+1);
        return FindAuthored(node.Parent,root).Find(name) ?? throw new System.InvalidOperationException("Authored Odin rig binding missing: "+node.Path);
    }
    /// <summary>
    /// Node 0's transform, or this object while no bones are bound.
    /// </summary>
    internal GameObject SpeechAnchor=>_bones.Length==0 ? gameObject : _bones[0].gameObject;
    /// <summary>
    /// Linear scan; returns the first bone with that name, or null.
    /// </summary>
    internal Transform? Bone(string name)
    {
        for(int index=0;index<_bones.Length;index++) if(_bones[index].name==name) return _bones[index];
        return null;
    }
    /// <summary>
    /// Midpoint of the two foot or talon bones for this actor; falls back to the object position if
    /// either is missing.
    /// </summary>
    internal Vector3 Contact()
    {
        Transform? left=Bone(Actor==OdinActor.Ravn ? "BackTalon1.l" : "l_toe_a1");
        Transform? right=Bone(Actor==OdinActor.Ravn ? "BackTalon1.r" : "r_toe_a1");
        return left!=null && right!=null ? (left.position+right.position)*.5f : transform.position;
    }
    private void LateUpdate()
    {
        if (_agent == null||!_agent.Valid)
        {
            return;
        }
        if (Actor == OdinActor.Odin)
        {
            foreach (Renderer renderer in _renderers)
            {
                // Odin is hidden while awaiting the storm, and while yielding once YieldAge
                // reaches DepartureAt.
                renderer.enabled = !_agent.AwaitingStorm && (!_agent.Yielding || _agent.YieldAge < _agent.DepartureAt);
            }
        }
        // The agent supplies the clip id and time; an id missing from the model throws.
        string clipId=_agent.Motion(out float time);
        Clip clip=_model.Clips[clipId];
        (int frame,int next,float blend)=clip.Frame(time);
        // A new pose starts on a clip change, or when a non-idle clip's time drops more than 0.01
        // s (last 1.2, now 0.1, so it restarted). Idle is left out because it loops.
        bool pose=clipId!=_pose||
            (clipId!=OdinCombatRules.Clip(Actor,OdinMove.Idle)&&time+.01f<_lastTime);
        // Snapshots last frame's finished pose as the blend source; skipped for Odin and for the
        // first clip.
        if(Actor!=OdinActor.Odin&&_pose!=""&&pose)
        {
            for(int index=0;index<_bones.Length;index++)
            {
                _fromPosition[index]=_bones[index].localPosition;
                _fromRotation[index]=_bones[index].localRotation;
                _fromScale[index]=_bones[index].localScale;
            }
            _blendStart=Time.time;
        }
        _pose=clipId;
        _lastTime=time;
        // Resets every bone to its bind pose first, so bones without tracks drop the previous
        // clip's values. Odin's root is pinned at zero.
        for(int index=0;index<_bones.Length;index++)
        {
            Node node=_model.Nodes[index];
            _bones[index].localPosition=index==0 && Actor==OdinActor.Odin ? Vector3.zero : node.Position;
            _bones[index].localRotation=node.Rotation;
            _bones[index].localScale=node.Scale;
        }
        foreach (Track track in clip.Tracks)
        {
            Transform bone=_bones[track.Node];
            // Odin ignores its root position track; later steps place the root.
            if((track.Node==0&&track.Property==0&&Actor==OdinActor.Odin))
            {
                continue;
            }
            if(track.Property==0) bone.localPosition=Vector3.Lerp(track.Vector(frame),track.Vector(next),blend);
            else if(track.Property==1) bone.localRotation=Quaternion.Slerp(track.Rotation(frame),track.Rotation(next),blend);
            else bone.localScale=Vector3.Lerp(track.Vector(frame),track.Vector(next),blend);
        }
        if(Actor!=OdinActor.Odin)
        {
            // While moving (not Idle or Stalk), turns the root by the gap between the object
            // rotation and Facing. It first subtracts the clip centre so the turn pivots on that
            // sample.
            Quaternion target=_agent.Move!=OdinMove.Idle&&_agent.Move!=OdinMove.Stalk ? _agent.Facing : transform.rotation;
            Quaternion delta=Quaternion.Inverse(transform.rotation)*target;
            _bones[0].localPosition=delta*(_bones[0].localPosition-clip.Center(time));
            _bones[0].localRotation=delta*_bones[0].localRotation;
            // Smoothstep over 0.22 s: 0.11 s after a change gives t 0.5 and weight 0.5. The loop
            // stops once the weight reaches 1.
            float blend2=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((Time.time-_blendStart)/.22f));
            for(int index=0;index<_bones.Length&&blend2<1f;index++)
            {
                _bones[index].localPosition=Vector3.Lerp(_fromPosition[index],_bones[index].localPosition,blend2);
                _bones[index].localRotation=Quaternion.Slerp(_fromRotation[index],_bones[index].localRotation,blend2);
                _bones[index].localScale=Vector3.Lerp(_fromScale[index],_bones[index].localScale,blend2);
            }
        }
        // Odin is drawn 12% larger and bobbed by HoverBob.
        if(Actor==OdinActor.Odin)
        {
            _bones[0].localScale*=1.12f;
            _bones[0].localPosition+=Vector3.up*_agent.HoverBob;
        }
        // During descent the root position is replaced outright, dropping the facing and hover
        // offsets.
        if(_agent.Descending)
        {
            _bones[0].localPosition=Vector3.up*OdinChallengeRules.Descent(_agent.ArrivalAge);
        }
        float death=_agent.DeathAge;
        if(_agent.Yielding)
        {
            float age=_agent.YieldAge;
            float lift=OdinEndingRules.Lift(age,_agent.AscendAt);
            _bones[0].localPosition=Vector3.up*lift;
            // Flap runs only in the first 2.4 s, scaled by a half-sine envelope: at age 1.2 the
            // envelope is sin(π/2) = 1, at full strength. Pitch is -1.8 times flap, in degrees.
            float flap=age<2.4f ? Mathf.Sin(age*18f)*Mathf.Sin(age/2.4f*Mathf.PI) : 0f;
            _bones[0].localRotation=Quaternion.Euler(-flap*1.8f,0f,0f);
            if(age>=_agent.DepartureAt)
            {
                foreach (Renderer renderer in _renderers)
                {
                    renderer.enabled=false;
                }
            }
        }
        // Spawned children with a parent id grow from zero to full scale over 0.55 s from their
        // birth stamp; at 0.275 s the scale is 0.5.
        if(Actor!=OdinActor.Odin&&_agent.Data.GetZDOID("mellarel.beyond.odin.parent")!=ZDOID.None)
        {
            float propagated=Mathf.Clamp01((float)(OdinAgent.Now-OdinAgent.Seconds(_agent.Data.GetLong("mellarel.beyond.odin.birth", 0L)))/.55f);
            _bones[0].localScale*=propagated;
        }
        // Odin's death sinks the root up to 1.3 units and rolls it up to 22° over 2 s; at death
        // age 1 that is 0.65 down and 11°.
        if(Actor==OdinActor.Odin&&death>=0f)
        {
            _bones[0].localPosition=Vector3.down*Mathf.Clamp01(death/2f)*1.3f;
            _bones[0].localRotation=Quaternion.Euler(0f,0f,Mathf.Clamp01(death/2f)*22f);
        }
        // Every actor is hidden once death age passes 72% of the current clip's duration; a 2.5 s
        // clip hides at 1.8 s.
        if(death>=0f&&death>clip.Duration*.72f)
        {
            foreach (Renderer renderer in _renderers)
            {
                renderer.enabled=false;
            }
        }
    }
}
