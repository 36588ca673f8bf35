/*
 * Replaces a tablet item drop's own look with a stone tablet built from generated meshes, with the
 * item icon on both faces. Refresh is the entry point: it adds the component to tablet drops and
 * syncs right away, and LateUpdate then syncs again every half second. Sync rebuilds only when the
 * fractured, corrupted or plain state changes; otherwise it just hides the native renderers and
 * lights again. On any exception, Fail calls Release, which restores the recorded enabled flags of
 * the native parts and destroys every generated object, then puts off the next sync by three
 * seconds. Each distinct failure message is logged only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World
{
    internal sealed class EmpoweredTabletVisual : MonoBehaviour
    {
        /// <summary>
        /// Filled by Refresh, or fetched lazily in Sync if it was never assigned.
        /// </summary>
        private ItemDrop _drop;
        /// <summary>
        /// Each native renderer is stored with its enabled flag from capture time, so Release can
        /// restore the exact prior state.
        /// </summary>
        private readonly List<ValueTuple<Renderer, bool>> _native = new List<ValueTuple<Renderer, bool>>();
        private readonly List<ValueTuple<Light, bool>> _lights = new List<ValueTuple<Light, bool>>();
        /// <summary>
        /// Materials and meshes made for the current build; Release destroys them all.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        private GameObject _root;
        /// <summary>
        /// Shared by every instance and reused while its shader is still supported.
        /// </summary>
        private static Material _stoneSource;
        private static Material _inscriptionSource;
        private bool _fractured;
        private bool _corrupted;
        private bool _plain;
        /// <summary>
        /// Unscaled time before which LateUpdate skips work: half a second after each pass, three
        /// seconds after a failure.
        /// </summary>
        private float _next;
        /// <summary>
        /// The last failure message, cleared after a successful build. It stops repeat logging and
        /// lets Refresh hold off during the retry delay.
        /// </summary>
        private string _failure = "";

        internal static void Refresh(ItemDrop drop)
        {
            // Physics is refreshed even on a headless server, before the presentation-only checks
            // below.
            EmpoweredTabletPhysics.Refresh(drop);
            if (drop == null || ServerPresentation.Headless) return;
            var behavior = drop.GetComponent<EmpoweredTabletVisual>();
            // Non-tablets get no new component, but an existing one still syncs so it can release
            // itself when the item stops being a tablet.
            if (behavior == null && !EmpoweredTabletItem.Is(drop.m_itemData)) return;
            try
            {
                behavior = behavior ?? drop.gameObject.AddComponent<EmpoweredTabletVisual>();
                behavior._drop = drop;
                // During the retry delay, tablets are skipped; a drop that is no longer a tablet
                // still reaches Sync so it gets released.
                if (behavior._failure.Length != 0 && EmpoweredTabletItem.Is(drop.m_itemData) &&
                    Time.unscaledTime < behavior._next) return;
                behavior.SafeSync();
            }
            catch (Exception ex)
            {
                // A null behavior means AddComponent itself threw, so there is nothing to release
                // and only a warning is logged.
                if (behavior != null) behavior.Fail(ex);
                else Debug.LogWarning("Beyond Tablet presentation was unavailable; the native item was retained. " +
                                      ex.GetBaseException().Message);
            }
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            SafeSync();
        }

        private void SafeSync()
        {
            try { Sync(); }
            catch (Exception error) { Fail(error); }
        }

        private void Fail(Exception error)
        {
            // Release runs first so the native item becomes visible again even after a
            // half-finished build.
            try { Release(); }
            catch (Exception cleanup)
            {
                Debug.LogWarning("Beyond Tablet presentation cleanup: " + cleanup.GetBaseException().Message);
            }
            _next = Time.unscaledTime + 3f;
            var message = error.GetBaseException().Message;
            // A repeated message is not logged again, but the retry delay above is still renewed.
            if (_failure == message) return;
            _failure = message;
            Debug.LogWarning("Beyond Tablet presentation is waiting for native materials; the item was retained. " +
                             message);
        }

        private static Material StoneSource()
        {
            if (_stoneSource != null && _stoneSource.shader != null && _stoneSource.shader.isSupported)
                return _stoneSource;
            // Prefabs are tried in order; the first material with a supported shader is cached and
            // returned.
            var prefabs = new[] { "Stone", "stone_wall_2x1", "rock4_coast" };
            foreach (var prefabName in prefabs)
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(prefabName) ??
                             PrefabManager.Instance.GetPrefab(prefabName);
                if (prefab == null) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null && material.shader != null && material.shader.isSupported)
                            return _stoneSource = material;
            }
            // Sync treats this like any failure: the native item stays visible and Fail retries
            // three seconds later.
            throw new InvalidOperationException("A loaded native stone material is not available yet.");
        }

        private Material Inscription(Material stone, Sprite icon)
        {
            // If the alpha-blended material can't be loaded, the inscription falls back to a copy
            // of the stone material.
            if (_inscriptionSource == null || _inscriptionSource.shader == null ||
                !_inscriptionSource.shader.isSupported)
                try { _inscriptionSource = CosmicPortalAssets.Native("Alpha Blended"); }
                catch (InvalidOperationException) { _inscriptionSource = null; }
            var inscription = Own(new Material(_inscriptionSource != null ? _inscriptionSource : stone)
            {
                name = "Beyond Tablet inscription",
                hideFlags = HideFlags.DontSave,
                mainTexture = icon.texture,
                mainTextureScale = Vector2.one,
                mainTextureOffset = Vector2.zero
            });
            // A white colour leaves the icon untinted; the half-grey tint is applied only by
            // shaders that have that property.
            if (inscription.HasProperty("_Color")) inscription.SetColor("_Color", Color.white);
            if (inscription.HasProperty("_TintColor")) inscription.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            return inscription;
        }

        private void Sync()
        {
            // ReferenceEquals is used so the lookup happens only when no drop was ever assigned. A
            // destroyed drop still fails the Unity null check on the next line and is released.
            if (ReferenceEquals(_drop, null)) _drop = GetComponent<ItemDrop>();
            if (_drop == null || !EmpoweredTabletItem.Is(_drop.m_itemData)) { Release(); return; }
            // While the tablet data isn't ready, the current visual state is kept as it is.
            if (!EmpoweredTabletItem.Ready) return;

            var fractured = EmpoweredTabletItem.UsesFracturedArtwork(_drop.m_itemData);
            var corrupted = PassiveTree.ItemCorruption.Is(_drop.m_itemData);
            var plain = EmpoweredTabletItem.IsPlain(_drop.m_itemData);
            // With the state unchanged, only the hiding is reapplied, so any native part that was
            // switched back on is turned off again.
            if (_root != null && _fractured == fractured && _corrupted == corrupted && _plain == plain)
            {
                HideNative();
                return;
            }
            // Release restores the native flags before they are captured again, so the new capture
            // records their real state, not the hidden one.
            Release();
            _fractured = fractured;
            _corrupted = corrupted;
            _plain = plain;

            foreach (var renderer in _drop.GetComponentsInChildren<Renderer>(true))
                _native.Add(new ValueTuple<Renderer, bool>(renderer, renderer.enabled));
            foreach (var light in _drop.GetComponentsInChildren<Light>(true))
                _lights.Add(new ValueTuple<Light, bool>(light, light.enabled));
            _root = new GameObject("Beyond Tablet presentation") { hideFlags = HideFlags.DontSave };
            EmpoweredTabletShape.Place(_root.transform, transform, fractured);

            var stone = Own(new Material(StoneSource())
            {
                name = "Beyond Tablet chipped stone",
                hideFlags = HideFlags.DontSave
            });
            // Fractured wins over corrupted, which wins over plain. For example, a fractured and
            // corrupted tablet gets (.40, .28, .39).
            if (stone.HasProperty("_Color")) stone.SetColor("_Color", fractured
                ? new Color(.40f, .28f, .39f, 1f)
                : corrupted
                    ? new Color(.54f, .46f, .46f, 1f)
                    : plain ? new Color(.60f, .60f, .60f, 1f) : new Color(.62f, .59f, .68f, 1f));
            if (stone.HasProperty("_EmissionColor")) stone.SetColor("_EmissionColor", Color.black);
            if (stone.HasProperty("_Glossiness")) stone.SetFloat("_Glossiness", .14f);
            if (stone.HasProperty("_Metallic")) stone.SetFloat("_Metallic", .03f);

            var outline = EmpoweredTabletShape.Outline(fractured);
            var size = EmpoweredTabletShape.Size(fractured);
            float width = size.x, height = size.y, depth = size.z;
            MeshChild("Chipped tablet stone", Body(outline, width, height, depth), stone);
            var icon = _drop.m_itemData.GetIcon();
            var inscription = Inscription(stone, icon);
            // The face is scaled to 98% and set at -depth*.505, just outside the body's front cap
            // at -depth/2.
            MeshChild("Inscribed face", Face(outline, width * .98f, height * .98f, -depth * .505f, false), inscription);
            // The reverse is a copy of the inscription material, darkened through _Color and
            // _TintColor.
            var reverse = Own(new Material(inscription)
            {
                name = "Beyond Tablet reverse", hideFlags = HideFlags.DontSave
            });
            if (reverse.HasProperty("_Color")) reverse.SetColor("_Color", new Color(.65f, .65f, .65f, 1));
            if (reverse.HasProperty("_TintColor")) reverse.SetColor("_TintColor", new Color(.34f, .34f, .34f, .5f));
            // Passing true flips the winding and mirrors U, so the reverse faces outward and the
            // icon reads correctly from behind.
            MeshChild("Inscribed reverse", Face(outline, width * .98f, height * .98f, depth * .505f, true),
                reverse);
            // Clearing the failure lets Refresh sync again without waiting for the retry delay.
            HideNative();
            _failure = "";
        }

        private void HideNative()
        {
            foreach (var renderer in _native) if (renderer.Item1 != null) renderer.Item1.enabled = false;
            foreach (var light in _lights) if (light.Item1 != null) light.Item1.enabled = false;
        }

        /// <summary>
        /// Everything passed through here is destroyed by the next Release.
        /// </summary>
        private T Own<T>(T value) where T : Object
        {
            _owned.Add(value);
            return value;
        }

        private void MeshChild(string label, Mesh mesh, Material material)
        {
            var child = new GameObject(label) { hideFlags = HideFlags.DontSave };
            child.transform.SetParent(_root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = Own(mesh);
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Extrudes an outline whose x runs around -0.5..0.5 and y around 0..1, scaled by width and
        /// height. Each edge gets its own four-vertex quad, so side normals are not shared.
        /// </summary>
        private static Mesh Body(Vector2[] shape, float width, float height, float depth)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            int n = shape.Length;
            for (int i = 0; i < n; i++)
            {
                var a = shape[i]; var b = shape[(i + 1) % n]; int o = vertices.Count;
                vertices.Add(new Vector3(a.x * width, a.y * height, -depth / 2));
                vertices.Add(new Vector3(b.x * width, b.y * height, -depth / 2));
                vertices.Add(new Vector3(b.x * width, b.y * height, depth / 2));
                vertices.Add(new Vector3(a.x * width, a.y * height, depth / 2));
                triangles.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
            }
            for (int side = 0; side < 2; side++)
            {
                int center = vertices.Count;
                // Each cap is a fan from the point (0, height/2). This is only correct when every
                // outline vertex can be seen from that point.
                vertices.Add(new Vector3(0, height * .5f, side == 0 ? -depth / 2 : depth / 2));
                foreach (var p in shape)
                    vertices.Add(new Vector3(p.x * width, p.y * height, side == 0 ? -depth / 2 : depth / 2));
                // The back and front caps use opposite winding so both face outward.
                for (int i = 0; i < n; i++)
                    triangles.AddRange(side == 0
                        ? new[] { center, center + (i + 1) % n + 1, center + i + 1 }
                        : new[] { center, center + i + 1, center + (i + 1) % n + 1 });
            }
            var uv = new List<Vector2>(vertices.Count);
            // A planar projection: an outline point (.5, 1) maps to u = 1, v = 1, and the centre
            // (0, .5) maps to (.5, .5).
            foreach (var v in vertices) uv.Add(new Vector2(v.x / width + .5f, v.y / height));
            var mesh = new Mesh { name = "Beyond unsaved chipped tablet", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Face(Vector2[] shape, float width, float height, float z, bool reverse)
        {
            // Builds a single flat fan at depth z. The centre UV is (.5, .5) and the rim UVs come
            // straight from the outline.
            int n = shape.Length;
            var vertices = new Vector3[n + 1];
            var uv = new Vector2[n + 1];
            var triangles = new int[n * 3];
            vertices[0] = new Vector3(0, height * .5f, z); uv[0] = new Vector2(.5f, .5f);
            for (int i = 0; i < n; i++)
            {
                vertices[i + 1] = new Vector3(shape[i].x * width, shape[i].y * height, z);
                // The reverse face mirrors U as .5 - x, so x = .5 maps to u = 0 instead of 1.
                uv[i + 1] = new Vector2(reverse ? .5f - shape[i].x : shape[i].x + .5f, shape[i].y);
                triangles[i * 3] = 0;
                // Swapping the last two indices reverses the winding, so the reverse face points
                // the other way.
                triangles[i * 3 + 1] = reverse ? i + 1 : (i + 1) % n + 1;
                triangles[i * 3 + 2] = reverse ? (i + 1) % n + 1 : i + 1;
            }
            var mesh = new Mesh
            {
                name = "Beyond unsaved tablet face",
                hideFlags = HideFlags.DontSave,
                vertices = vertices,
                uv = uv,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Release()
        {
            foreach (var renderer in _native) if (renderer.Item1 != null) renderer.Item1.enabled = renderer.Item2;
            _native.Clear();
            foreach (var light in _lights) if (light.Item1 != null) light.Item1.enabled = light.Item2;
            _lights.Clear();
            // The root is deactivated first because Destroy takes effect only at the end of the
            // frame.
            if (_root != null) { _root.SetActive(false); Destroy(_root); _root = null; }
            foreach (var value in _owned) if (value != null) Destroy(value);
            _owned.Clear();
        }

        /// <summary>
        /// Removing the component always brings the native item back and frees the generated
        /// assets.
        /// </summary>
        private void OnDestroy() { Release(); }
    }
}
