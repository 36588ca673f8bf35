/*
 * Builds UI meshes for a map from a list of quads, each shifted by a centre point so that point
 * becomes the graphic's local origin. RiftMapGeometry fills every quad with its flat colour. The
 * fog graphic draws only the non-rim quads, three times over, with a copied texture that repeats,
 * turns and drifts. The map graphic draws only the rim quads with a pulsing colour, then adds
 * short strokes around each rune point. Each graphic takes its data through Bind, and the two
 * animated ones rebuild through Animate at most once per 0.125 time units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// Direct cell mesh quad supplied by the map layout.
    internal readonly struct RiftMapQuad
    {
        /// <summary>
        /// Corners go in order around the quad: every graphic splits it into triangles A-B-C and
        /// A-C-D.
        /// </summary>
        internal readonly Vector2 A, B, C, D;
        internal readonly Color Color;
        /// <summary>
        /// Only the two bloodmist graphics read these flags, to change colour or fade alpha;
        /// RiftMapGeometry ignores them.
        /// </summary>
        internal readonly bool Boss, Dimmed;

        /// <summary>
        /// True when the A-B edge or the B-C edge is shorter than one unit, which marks a thin
        /// strip. For example, A=(0,0), B=(0.5,0), C=(0.5,10) gives min(0.25, 100) = 0.25 &lt; 1,
        /// so the quad counts as rim.
        /// </summary>
        internal bool Rim => Mathf.Min((B - A).sqrMagnitude, (C - B).sqrMagnitude) < 1;

        internal RiftMapQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color,
                             bool boss = false, bool dimmed = false)
        {
            A = a; B = b; C = c; D = d; Color = color; Boss = boss; Dimmed = dimmed;
        }
    }

    internal sealed class RiftMapGeometry : MaskableGraphic
    {
        /// <summary>
        /// The list is kept by reference, so changes to it only show after the next rebuild that
        /// Bind requests.
        /// </summary>
        private List<RiftMapQuad> _pieces;
        private Vector2 _centre;

        internal void Bind(List<RiftMapQuad> pieces, Vector2 centre)
        {
            _pieces = pieces; _centre = centre; SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Before the first Bind the mesh stays empty.
            if (_pieces == null) return;
            foreach (RiftMapQuad q in _pieces)
            {
                // Vertices pile up across quads, so the triangle indices must start from the
                // current count.
                int b = vh.currentVertCount;
                vh.AddVert(q.A - _centre, q.Color, Vector2.zero);
                vh.AddVert(q.B - _centre, q.Color, Vector2.zero);
                vh.AddVert(q.C - _centre, q.Color, Vector2.zero);
                vh.AddVert(q.D - _centre, q.Color, Vector2.zero);
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }
    }

    /// Cell-shaped decorative native crimson fog.
    internal sealed class RiftBloodmistFogGraphic : MaskableGraphic
    {
        public override Texture mainTexture => _texture != null ? _texture : base.mainTexture;

        private List<RiftMapQuad> _pieces;
        private Texture2D _texture;
        private Vector2 _centre;
        private float _time, _next;
        private bool _textureChecked;

        internal void Bind(List<RiftMapQuad> pieces, Vector2 centre)
        {
            _pieces = pieces; _centre = centre;
            // The texture lookup runs once per graphic, even if it fails, so a missing texture
            // logs only one warning.
            if (!_textureChecked)
            {
                _textureChecked = true;
                Texture2D source = PassiveTree.UI.UiKit.Zone("crimson-fog", false);
                if (source != null)
                {
                    // A copy is changed instead of the source asset. Repeat wrapping is needed
                    // because the UVs built below go well past the 0 to 1 range. The copy is
                    // destroyed in OnDestroy.
                    _texture = Instantiate(source);
                    _texture.name = "Beyond Rift drifting native crimson fog";
                    _texture.hideFlags = HideFlags.HideAndDontSave;
                    _texture.wrapMode = TextureWrapMode.Repeat;
                    // This makes the graphic pick up the new mainTexture.
                    SetMaterialDirty();
                }
                else
                    Debug.LogWarning("Beyond Rift Bloodmist: native crimson fog art is unavailable; boundary and runes remain visible.");
            }
            SetVerticesDirty();
        }

        internal void Animate(float time)
        {
            // Rebuilds are throttled. With Animate(10) the next allowed time is 10.125, so
            // Animate(10.1) is ignored and Animate(10.2) rebuilds.
            if (!gameObject.activeInHierarchy || time < _next) return;
            _time = time; _next = time + 0.125f;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Without the fog texture nothing is drawn, while the map graphic still shows the rims
            // and runes.
            if (_pieces == null || _texture == null) return;
            // Three layers are stacked, and each has its own turn speed, scale, opacity and drift.
            for (int layer = 0; layer < 3; layer++)
            {
                // Turn speeds are in degrees per time unit: 0.35, -0.22 (the other way) and 0.12.
                float angle = _time * (layer == 0 ? .35f : layer == 1 ? -.22f : .12f) * Mathf.Deg2Rad;
                float sine = Mathf.Sin(angle), cosine = Mathf.Cos(angle);
                // The base scale wobbles with a sine of amplitude 0.012, 0.015 or 0.018 for layers
                // 0 to 2.
                float scale = (layer == 0 ? 1.04f : layer == 1 ? 1.0712f : .936f) +
                    Mathf.Sin(_time * .19f + layer * 2f) * (.012f + layer * .003f);
                // The resulting alphas are 0.68×0.55 = 0.374, 0.209 and 0.165.
                float alpha = (layer == 0 ? .68f : layer == 1 ? .38f : .3f) * .55f;
                // The drift offset is wrapped into [0,1). Since the texture repeats, this changes
                // nothing on screen and keeps the values small.
                Vector2 flow = new Vector2(Mathf.Repeat(_time * (layer == 1 ? -.011f : .014f) + layer * .31f, 1f),
                                           Mathf.Repeat(_time * (layer == 2 ? .016f : -.009f) + layer * .23f, 1f));
                // UVs come from the uncentred map points, at one texture repeat per 72 units at
                // scale 1, then are rotated and shifted. At time 0, layer 0 has scale 1.04, angle
                // 0 and drift (0,0), so the point (72,0) maps to (1.04,0).
                Vector2 Uv(Vector2 point)
                {
                    point *= scale / 72f;
                    return new Vector2(cosine * point.x - sine * point.y,
                                       sine * point.x + cosine * point.y) + flow;
                }
                foreach (RiftMapQuad q in _pieces)
                {
                    if (q.Rim) continue;
                    // Dimmed quads keep 25% of the alpha and boss quads 18%. A dimmed boss quad on
                    // layer 0 gets 0.374×0.25×0.18 ≈ 0.017.
                    Color color = new Color(1f, 1f, 1f, alpha * (q.Dimmed ? .25f : 1f) * (q.Boss ? .18f : 1f));
                    int b = vh.currentVertCount;
                    vh.AddVert(q.A - _centre, color, Uv(q.A));
                    vh.AddVert(q.B - _centre, color, Uv(q.B));
                    vh.AddVert(q.C - _centre, color, Uv(q.C));
                    vh.AddVert(q.D - _centre, color, Uv(q.D));
                    vh.AddTriangle(b, b + 1, b + 2);
                    vh.AddTriangle(b, b + 2, b + 3);
                }
            }
        }

        protected override void OnDestroy()
        {
            // Only the copied texture is destroyed here, never the shared source.
            if (_texture != null) Destroy(_texture);
            _texture = null;
            base.OnDestroy();
        }
    }

    /// Cell-shaped rime plus sparse animated runes: no separately placed marks.
    internal sealed class RiftBloodmistMapGraphic : MaskableGraphic
    {
        private List<RiftMapQuad> _pieces;
        /// <summary>
        /// Rune centres share the quads' coordinate space and are centred the same way.
        /// </summary>
        private IReadOnlyList<Vector2> _runes;
        private Vector2 _centre;
        private float _time, _next;

        internal void Bind(List<RiftMapQuad> pieces, Vector2 centre, IReadOnlyList<Vector2> runes)
        {
            _pieces = pieces; _centre = centre; _runes = runes; SetVerticesDirty();
        }

        internal void Animate(float time)
        {
            if (!gameObject.activeInHierarchy || time < _next) return;
            _time = time; _next = time + 0.125f;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_pieces == null) return;
            // Turns the segment a to n into a bar that reaches width on each side, so it is
            // 2×width thick. If a equals n, the direction is zero and the quad has no area.
            void Stroke(Vector2 a, Vector2 n, float width, Color color)
            {
                Vector2 dir = (n - a).normalized;
                Vector2 side = new Vector2(-dir.y, dir.x) * width;
                Quad(a - side, a + side, n + side, n - side, color);
            }
            void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
            {
                int start = vh.currentVertCount;
                vh.AddVert(a - _centre, color, Vector2.zero);
                vh.AddVert(b - _centre, color, Vector2.zero);
                vh.AddVert(c - _centre, color, Vector2.zero);
                vh.AddVert(d - _centre, color, Vector2.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }
            foreach (RiftMapQuad q in _pieces)
            {
                if (!q.Rim) continue;
                // The midpoint of diagonal A-C is where the wave is sampled, so nearby rim pieces
                // pulse together.
                Vector2 centre = (q.A + q.C) * .5f;
                // Three waves with amplitudes 0.21, 0.17 and 0.12 around 0.5 keep the wave within
                // 0 to 1.
                float wave = .5f + .21f * Mathf.Sin(centre.x * .034f + centre.y * .022f + _time * .23f) +
                             .17f * Mathf.Cos(centre.x * .018f - centre.y * .043f - _time * .17f) +
                             .12f * Mathf.Sin((centre.x + centre.y) * .065f + _time * .11f);
                // Boss rims get alpha 0.62 to 0.77 and other rims 0.37 to 0.56.
                Color color = q.Boss
                    ? new Color(.8f, .52f, 1f, .62f + .15f * wave)
                    : new Color(1f, .12f, .29f, .37f + .19f * wave);
                // After the wave, dimming keeps 32% of the alpha.
                if (q.Dimmed) color.a *= .32f;
                Quad(q.A, q.B, q.C, q.D, color);
            }
            // The rims are already in the mesh, so with no runes the graphic shows rims alone.
            if (_runes == null) return;
            for (int i = 0; i < _runes.Count; i++)
            {
                Vector2 center = _runes[i];
                // A phase step of 2.4 per index keeps the runes from pulsing in step; alpha ranges
                // from 0.24 to 0.60.
                float alpha = .42f + .18f * Mathf.Sin(_time * 1.1f + i * 2.4f);
                Color color = new Color(1f, .37f, .46f, alpha);
                // Each rune's angle steps 2.399 radians per index and turns slowly, at 0.025
                // radians per time unit.
                Vector2 tangent = new Vector2(Mathf.Cos(i * 2.399f + _time * .025f),
                                              Mathf.Sin(i * 2.399f + _time * .025f));
                Vector2 normal = new Vector2(-tangent.y, tangent.x);
                // Each stroke is 0.24 thick. Every rune gets a 2.4-long bar along its tangent plus
                // two slanted strokes, and even indices add a fourth.
                Stroke(center - tangent * 1.2f, center + tangent * 1.2f, .12f, color);
                Stroke(center - tangent * .45f, center + tangent * .5f + normal * .8f, .12f, color);
                Stroke(center + tangent * .3f, center - tangent * .65f - normal * .8f, .12f, color);
                if ((i & 1) == 0)
                    Stroke(center + tangent * .2f, center + tangent * .9f - normal * .65f, .12f, color);
            }
        }
    }
}
