/*
 * Poses the cloned Balrog rig from the model's clips and exposes sampled or live points on it.
 * Awake binds each model node to a same-named transform under the rig, and Initialize sizes the
 * per-joint buffers. Sample rebuilds local position, rotation and scale from the rest pose plus
 * the clip's tracks, caching by clip name and source time. SetPoseCore copies those buffers onto
 * the transforms. Matrix composes rig-space matrices from the same buffers, memoised through the
 * _computed flags. Play hands timing to LateUpdate against BalrogAgent.Now, while SetPose stops
 * that. Surface skinning reads the live transforms and refreshes its matrices at most once per
 * frame unless a new pose was written.
 */
namespace Beyond.Plugin.World;
using Beyond.Core;

using System;
using UnityEngine;
using numerics = System.Numerics;

/// <summary>Samples the Balrog's clips onto its cloned rig and, when the
/// exact six-joint leg structure is present, lengthens the walk stride.
/// Also skins body and eye surface points into world space.</summary>
internal sealed class BalrogAnimation : MonoBehaviour
{
    BalrogArt.Model _model;
    Transform[] _bones = Array.Empty<Transform>();
    Vector3[] _position = Array.Empty<Vector3>(), _scale = Array.Empty<Vector3>();
    Quaternion[] _rotation = Array.Empty<Quaternion>();
    Matrix4x4[] _matrices = Array.Empty<Matrix4x4>();
    Matrix4x4[] _surfaceMatrices = Array.Empty<Matrix4x4>();
    int _surfaceFrame = -1;
    bool[] _computed = Array.Empty<bool>();
    int[] _strideLegs = Array.Empty<int>();
    string _clip = "Idle";
    bool _loop = true;
    float _sampledTime = float.NaN;
    void Awake()
    {
        // Skips name binding when Initialize has already supplied a model and bones.
        if (_model != null) return;
        var model = BalrogArt.Data;
        var parent = transform.Find("BeyondBalrogRig");
        if (parent == null) throw new InvalidOperationException("Missing cloned Balrog rig.");
        var all = parent.GetComponentsInChildren<Transform>(true);
        var bones = new Transform[model.Nodes.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            // The search includes the rig object itself and inactive children, and the first
            // transform with a matching name wins if names repeat.
            foreach (var bone in all)
                if (bone.name == model.Nodes[i].Name) { bones[i] = bone; break; }
            if (bones[i] == null) throw new InvalidOperationException("Missing cloned Balrog bone " + model.Nodes[i].Name);
        }
        Initialize(model, bones);
    }
    internal void Initialize(BalrogArt.Model model, Transform[] bones)
    {
        _model = model; _bones = bones;
        int n = bones.Length;
        _position = new Vector3[n]; _scale = new Vector3[n]; _rotation = new Quaternion[n];
        _matrices = new Matrix4x4[n]; _surfaceMatrices = new Matrix4x4[n]; _computed = new bool[n];
        // Clearing the cached clip and using NaN as the time, which never compares equal, forces
        // the next Sample to rebuild every buffer.
        _surfaceFrame = -1; _sampledClip = null; _sampledTime = float.NaN;
        _strideLegs = StrideLegs(model);
        SetPose("Idle", 0f, loop: true);
    }
    /// <summary>
    /// FireNova uses a fixed 3.6 seconds instead of its source clip's length.
    /// </summary>
    internal float Length(string clip) => clip == "FireNova" ? 3.6f
        : _model.Clips[clip].Seconds;
    /// <summary>
    /// With a validated six-joint leg chain the stride is scaled by 1.15, for example a clip
    /// distance of 2 becomes 2.3.
    /// </summary>
    internal float WalkDistance => _model.Clips["Walk"].Distance * (_strideLegs.Length == 6 ? 1.15f : 1f);
    internal float WalkSpeed => WalkDistance / Length("Walk");
    /// <summary>Live cloned source bone. Visual-only; do not mutate transforms
    /// outside BalrogArt without restoring a canonical pose.</summary>
    internal Transform Bone(string name)
        => _model.Bones.TryGetValue(name, out int i) ? _bones[i] : null;
    /// <summary>Combat-local native animation phase, independent of authored key times.</summary>
    internal void Play(string clip, double startSeconds, bool loop = false)
    { _clip = clip; _start = startSeconds; _loop = loop; _auto = true; }
    double _start;
    bool _auto;
    string _sampledClip;
    void LateUpdate()
    {
        if (!_auto || _model == null) return;
        // Each frame, the combat-local elapsed time since Play is converted into an attack time
        // before posing.
        SetPoseCore(_clip, BalrogCombatRules.AttackTime(_clip, (float)(BalrogAgent.Now - _start)), _loop);
    }
    internal void SetPose(string clip, float seconds, bool loop = false)
    { _auto = false; SetPoseCore(clip, seconds, loop); }
    void SetPoseCore(string clip, float seconds, bool loop)
    {
        Sample(clip, seconds, loop);
        for (int i = 0; i < _bones.Length; i++)
        {
            _bones[i].localPosition = _position[i];
            _bones[i].localRotation = _rotation[i];
            _bones[i].localScale = _scale[i];
        }
        _surfaceFrame = -1;
    }
    void Sample(string name, float seconds, bool loop)
    {
        var clip = _model.Clips[BalrogCombatRules.SourceClip(name)];
        // A looping pose wraps the time by the rule duration for FireBreath and FireNova, and by
        // the clip length otherwise. For example, 5.5 seconds in a 2-second loop gives 1.5. The
        // phase is then mapped to a source time and clamped to the clip's span.
        float phase = loop ? Mathf.Repeat(seconds,
            name == "FireBreath" || name == "FireNova" ? BalrogCombatRules.Duration(name) : clip.Seconds)
            : seconds, local = Mathf.Clamp(
            BalrogCombatRules.SourceTime(name, phase), 0f, clip.Seconds);
        // When the clip name and source time match the last sample, the buffers already hold that
        // pose.
        if (_sampledClip == name && _sampledTime == local) return;
        _sampledClip = name; _sampledTime = local;
        for (int i = 0; i < _bones.Length; i++)
        {
            var node = _model.Nodes[i];
            // Starting from rest values ensures that joints without tracks in this clip do not
            // keep values from the previous clip.
            _position[i] = node.Position; _rotation[i] = node.Rotation; _scale[i] = node.Scale;
            _computed[i] = false;
        }
        foreach (var track in clip.Tracks)
        {
            // Property 0 is position, 1 is rotation, and any other value is treated as scale.
            if (track.Property == 0) _position[track.Joint] = track.Vector(local);
            else if (track.Property == 1) _rotation[track.Joint] = track.Rotation(local);
            else _scale[track.Joint] = track.Vector(local);
        }
        // The root's horizontal motion is pinned to its rest x and z, so only its vertical
        // movement survives and the pose stays in place.
        int root = _model.Bones["Root"];
        _position[root].x = _model.Nodes[root].Position.x;
        _position[root].z = _model.Nodes[root].Position.z;
        if (name == "Walk" && _strideLegs.Length == 6) ExtendWalkStride();
    }
    /// <summary>
    /// Collects thigh, shin and foot indices, right side first and then left. It returns an empty
    /// array, which disables stride extension and the 1.15 factor, if any bone is missing or either
    /// chain is not linked thigh to shin to foot.
    /// </summary>
    static int[] StrideLegs(BalrogArt.Model model)
    {
        var legs = new int[6];
        int j = 0;
        foreach (var side in new[] { "R", "L" }) foreach (var part in new[] { "Thigh", "Shin", "Foot" })
                if (!model.Bones.TryGetValue(part + side, out legs[j++])) return Array.Empty<int>();
        for (j = 0; j < 6; j += 3)
            if (model.Nodes[legs[j + 1]].Parent != legs[j] ||
                model.Nodes[legs[j + 2]].Parent != legs[j + 1]) return Array.Empty<int>();
        return legs;
    }
    // Extends only a validated archaic walk cycle. Hips stay anchored inside
    // Valheim's body. The reconstructed animation root carries the forward
    // progression, so the lower legs have zero forward ground velocity in local
    // space; the neutral pose remains centred between the planted feet.
    void ExtendWalkStride()
    {
        int r0 = _strideLegs[0], r1 = _strideLegs[1], r2 = _strideLegs[2];
        int l0 = _strideLegs[3], l1 = _strideLegs[4], l2 = _strideLegs[5];
        var b0 = Matrix(r0);
        var b1 = Matrix(r1);
        var r = Matrix(r2);
        var l0m = Matrix(l0);
        var l1m = Matrix(l1);
        var l = Matrix(l2);
        numerics.Quaternion q0, q1, l0q, l1q;
        numerics.Vector3 rs, ls;
        // Each side passes the hip, knee and foot positions, taken from the matrix translation
        // column. If either side's stride cannot be solved, the sampled pose is left unchanged.
        if (!BalrogLocomotionRules.TryStride(
                Numeric(b0.GetColumn(3)), Numeric(b1.GetColumn(3)), Numeric(r.GetColumn(3)),
                out rs, out ls, out q0, out q1) ||
            !BalrogLocomotionRules.TryStride(
                Numeric(l0m.GetColumn(3)), Numeric(l1m.GetColumn(3)), Numeric(l.GetColumn(3)),
                out ls, out rs, out l0q, out l1q)) return;

        // The solved deltas are premultiplied onto the rig-space rotations captured above. Each
        // call clears the matrix cache, so the next joint's local rotation is computed against its
        // already updated parent.
        SetRigRotation(r0, Unity(q0) * b0.rotation);
        SetRigRotation(r1, Unity(q1) * b1.rotation);
        // The foot reuses its pre-extension rig rotation, so it keeps its orientation in rig space
        // while its shin turns.
        SetRigRotation(r2, r.rotation);
        SetRigRotation(l0, Unity(l0q) * l0m.rotation);
        SetRigRotation(l1, Unity(l1q) * l1m.rotation);
        SetRigRotation(l2, l.rotation);
    }
    void SetRigRotation(int joint, Quaternion rotation)
    {
        int parent = _model.Nodes[joint].Parent;
        // Converts the desired rig-space rotation into a local rotation by removing the parent's
        // rig rotation.
        _rotation[joint] = parent < 0 ? rotation : Quaternion.Inverse(Matrix(parent).rotation) * rotation;
        // Every cached matrix is invalidated because the descendants of this joint depend on it.
        Array.Clear(_computed, 0, _computed.Length);
    }
    static numerics.Vector3 Numeric(Vector4 value) => new numerics.Vector3(value.x, value.y, value.z);
    static Quaternion Unity(numerics.Quaternion value) => new Quaternion(value.X, value.Y, value.Z, value.W);
    /// <summary>
    /// Recursively composes parent matrices up to the top node, so the result is in the space of
    /// the top node's parent rather than world space. This assumes the parent links form a tree.
    /// </summary>
    Matrix4x4 Matrix(int joint)
    {
        if (_computed[joint]) return _matrices[joint];
        var local = Matrix4x4.TRS(_position[joint], _rotation[joint], _scale[joint]);
        int parent = _model.Nodes[joint].Parent;
        _matrices[joint] = parent < 0 ? local : Matrix(parent) * local;
        _computed[joint] = true;
        return _matrices[joint];
    }
    /// <summary>
    /// Samples into the buffers without writing to the transforms, so the point is in rig space and
    /// the visible pose is not changed.
    /// </summary>
    internal Vector3 SampleAnchor(string clip, float seconds, string anchor)
    {
        Sample(clip, seconds, false);
        var sample = _model.Anchors[anchor];
        return Matrix(sample.Joint).MultiplyPoint3x4(sample.Position);
    }
    internal Vector3 SampleAnchor(string clip, float seconds, string bone, Vector3 offset)
    {
        Sample(clip, seconds, false);
        // The offset goes through BalrogArt.Mirror before it is transformed.
        return Matrix(_model.Bones[bone]).MultiplyPoint3x4(BalrogArt.Mirror(offset));
    }
    /// <summary>
    /// Uses the live transforms, so it reflects the last pose written by SetPoseCore rather than
    /// one produced only by SampleAnchor.
    /// </summary>
    internal Vector3 WorldAnchor(string name)
    { var sample = _model.Anchors[name]; return _bones[sample.Joint].TransformPoint(sample.Position); }
    internal Vector3 WorldAnchor(string bone, Vector3 offset)
        => _bones[_model.Bones[bone]].TransformPoint(BalrogArt.Mirror(offset));
    internal int SurfaceCount => _model.BodySurface.Length;
    internal int SurfaceZone(int index)
        => index < 0 || index >= _model.BodySurface.Length ? -1 : _model.BodySurface[index].Zone;
    internal bool TryWorldSurface(int index, out Vector3 position, out Vector3 normal)
    {
        // Both outputs stay at zero when the index is rejected.
        position = normal = Vector3.zero;
        if (index < 0 || index >= _model.BodySurface.Length) return false;
        SkinSurface(_model.BodySurface[index], out position, out normal);
        return true;
    }
    internal bool TryWorldSurface(int index, out Vector3 position,
                                  out Vector3 normal, out Vector3 tangent)
    {
        tangent = Vector3.zero;
        if (!TryWorldSurface(index, out position, out normal)) return false;
        var surface = _model.BodySurface[index];
        var weights = surface.Weights;
        // Blends the tangent with the same four bone weights as the position. This relies on the
        // skinning matrices that TryWorldSurface has just refreshed.
        tangent = _surfaceMatrices[weights.boneIndex0].MultiplyVector(surface.Tangent) * weights.weight0
                  + _surfaceMatrices[weights.boneIndex1].MultiplyVector(surface.Tangent) * weights.weight1
                  + _surfaceMatrices[weights.boneIndex2].MultiplyVector(surface.Tangent) * weights.weight2
                  + _surfaceMatrices[weights.boneIndex3].MultiplyVector(surface.Tangent) * weights.weight3;
        // A near-zero tangent is left unnormalised.
        if (tangent.sqrMagnitude > 1e-5f) tangent.Normalize();
        return true;
    }
    internal bool TryWorldEyeSurface(int side, out Vector3 position, out Vector3 normal)
    {
        position = normal = Vector3.zero;
        if (side < 0 || side >= _model.EyeSurface.Length) return false;
        SkinSurface(_model.EyeSurface[side], out position, out normal);
        return true;
    }
    void SkinSurface(BalrogArt.SurfacePoint point, out Vector3 position, out Vector3 normal)
    {
        position = normal = Vector3.zero;
        // Skinning matrices are the live world matrix times each node's bind matrix. SetPoseCore
        // resets the frame marker, so a pose change within the same frame forces a rebuild.
        if (_surfaceFrame != Time.frameCount)
        {
            for (int i = 0; i < _bones.Length; i++)
                _surfaceMatrices[i] = _bones[i].localToWorldMatrix * _model.Nodes[i].Bind;
            _surfaceFrame = Time.frameCount;
        }
        var w = point.Weights;
        Influence(w.boneIndex0, w.weight0, point.Position, point.Normal, ref position, ref normal);
        Influence(w.boneIndex1, w.weight1, point.Position, point.Normal, ref position, ref normal);
        Influence(w.boneIndex2, w.weight2, point.Position, point.Normal, ref position, ref normal);
        Influence(w.boneIndex3, w.weight3, point.Position, point.Normal, ref position, ref normal);
        // Falls back to world up when the blended normal is degenerate.
        normal = normal.sqrMagnitude > 1e-5f ? normal.normalized : Vector3.up;
    }
    void Influence(int bone, float weight, Vector3 p, Vector3 n,
                   ref Vector3 position, ref Vector3 normal)
    {
        // Bones with zero weight are skipped. Weights of 0.7 and 0.3 on two bones give 0.7·p0 +
        // 0.3·p1.
        if (weight <= 0f) return;
        var m = _surfaceMatrices[bone];
        position += m.MultiplyPoint3x4(p) * weight;
        normal += m.MultiplyVector(n) * weight;
    }
}
