/*
 * Supplies shrine artwork in two forms. RiftShrineIcons cuts ten 300-pixel medallions from an
 * embedded 1536×1024 atlas on the first Get, and paints a procedural glyph disc for any slot the
 * atlas could not fill. RiftShrineMapIcons rasterises a kind's sculpt mesh into a 64-pixel map
 * sprite only when Prepare is called, and its Get returns null before that. Both classes destroy
 * the textures and sprites they created in Dispose and clear their slots, so later calls rebuild
 * them. The three serialisable state classes at the end are plain field holders for shrine offers,
 * buffs and their revisioned set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.World;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Loads the painted shrine medallions from the embedded atlas. Procedural
/// glyphs remain only an explicit failure fallback and are never the default asset.
/// </summary>
internal sealed class RiftShrineIcons : IDisposable
{
    private readonly Sprite[] _icons = new Sprite[10];
    private readonly List<UnityEngine.Object> _owned = new();
    private bool _loaded;

    internal Sprite Get(RiftShrineKind kind)
    {
        if (!_loaded) Load();
        // The ref stores the fallback straight into the slot, so a kind missing from the atlas is
        // painted only once.
        ref var icon = ref _icons[(int)kind];
        return icon ?? (icon = Fallback(kind));
    }

    private void Load()
    {
        // Set before the attempt so a failing atlas is not reread on every Get; kinds left without
        // a sprite then use Fallback individually.
        _loaded = true;
        try
        {
            using var stream = typeof(RiftShrineIcons).Assembly.GetManifestResourceStream(
                "Beyond.Shrines.Icons.png") ??
                throw new InvalidDataException("Original shrine icon atlas is missing.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // LoadImage resizes this 2×2 texture to the decoded PNG's size; Own registers it first
            // so Dispose destroys it even if a later check throws.
            var atlas = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "Beyond original painted shrine medallions",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            });
            // Any other size would misplace the fixed crop rectangles below, so it is treated as a
            // load failure.
            if (!atlas.LoadImage(memory.ToArray(), false) ||
                atlas.width != 1536 || atlas.height != 1024)
                throw new InvalidDataException("Original shrine icon atlas dimensions differ from its reviewed layout.");

            // Horizontal centres of the five columns; the first five kinds use the row centred 326
            // pixels from the top, the last five the row at 708.
            int[] centres = [177, 475, 771, 1068, 1368];
            for (int i = 0; i < 10; i++)
            {
                int row = i < 5 ? 326 : 708;
                // Unity rects measure y from the bottom, so the top-based row is flipped: kind 0
                // gets x = 177 − 150 = 27, y = 1024 − 326 − 150 = 548; kind 7 uses column 2,
                // giving x = 621, y = 166.
                var icon = Own(Sprite.Create(atlas,
                    new Rect(centres[i % 5] - 150, 1024 - row - 150, 300, 300),
                    new Vector2(.5f, .5f), 100));
                icon.name = "Beyond original " +
                            RiftShrineArt.Name((RiftShrineKind)i) + " icon";
                _icons[i] = icon;
            }
            // Applied after all sprites exist; the second argument drops the CPU pixel copy, so
            // the atlas cannot be read back afterwards.
            atlas.Apply(false, true);
        }
        catch (Exception error)
        {
            // An exception partway through keeps the sprites already cut; the remaining kinds fall
            // back one by one.
            Debug.LogWarning("Beyond shrine painted icons unavailable; using original inset-rune fallback: " +
                             error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Paints a 96-pixel dark disc with a bronze rim and the kind's glyph strokes in its accent
    /// colour lightened 34% toward white.
    /// </summary>
    private Sprite Fallback(RiftShrineKind kind)
    {
        const int size = 96;
        var pixels = new Color[size * size];
        var glyph = RiftShrineSculpt.GlyphStrokes((int)kind);
        var accent = RiftShrineArt.ColorFor(kind);

        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float nx = (x + .5f - size * .5f) / (size * .5f);
            float ny = (y + .5f - size * .5f) / (size * .5f);
            float radius = Mathf.Sqrt(nx * nx + ny * ny);
            if (radius > 1f) { pixels[y * size + x] = Color.clear; continue; }
            float shimmer = .94f + .06f * Mathf.Sin(x * 2.1f + y * 3.7f);
            // Pixel centres are mapped to −1..1, and alpha ramps over one pixel at the edge: (1 −
            // radius) × 48 reaches 1 about 1/48 inside.
            var colour = new Color(.045f * shimmer, .043f * shimmer, .064f * shimmer,
                Mathf.Clamp01((1f - radius) * (size * .5f)));
            // Rim band beyond radius .83 blends from light bronze inward to dark bronze outward:
            // at .83 the factor (.98 − .83) × 18 clamps to 1, at .98 it is 0.
            if (radius > .83f) colour = Color.Lerp(new Color(.24f, .16f, .055f, 1f),
                new Color(.78f, .58f, .25f, 1f), Mathf.Clamp01((.98f - radius) * 18f));
            float mark = 0f;
            foreach (var stroke in glyph)
            {
                var a = new Vector2(stroke.Ax * .76f, stroke.Ay * .76f);
                var b = new Vector2(stroke.Bx * .76f, stroke.By * .76f);
                var p = new Vector2(nx, ny);
                var segment = b - a;
                // Projects the pixel onto the stroke, scaled to 76%, and clamps to the segment to
                // get the nearest-point distance; the .0001 floor avoids dividing by zero for a
                // zero-length stroke.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, segment) / Mathf.Max(.0001f, segment.sqrMagnitude));
                float distance = (p - (a + segment * t)).magnitude;
                // Full coverage within Width × .42 − .017 of the line, fading to none over .035
                // further; overlapping strokes keep the strongest value.
                mark = Mathf.Max(mark, Mathf.Clamp01((stroke.Width * .42f + .018f - distance) / .035f));
            }
            colour = Color.Lerp(colour, Color.Lerp(accent, Color.white, .34f), mark);
            pixels[y * size + x] = colour;
        }

        var texture = Own(new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "Beyond original shrine inset-rune fallback",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        });
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return Own(Sprite.Create(texture, new Rect(0, 0, size, size),
            new Vector2(.5f, .5f), 100));
    }

    private T Own<T>(T asset) where T : UnityEngine.Object
    {
        _owned.Add(asset);
        return asset;
    }

    /// <summary>
    /// Clearing _loaded lets the next Get reload the atlas after a dispose.
    /// </summary>
    public void Dispose()
    {
        foreach (var asset in _owned)
            if (asset != null)
                UnityEngine.Object.Destroy(asset);
        _owned.Clear();
        Array.Clear(_icons, 0, _icons.Length);
        _loaded = false;
    }
}

internal sealed class RiftShrineMapIcons : IDisposable
{
    private readonly Sprite[] _sprites = new Sprite[10];
    private readonly Texture2D[] _textures = new Texture2D[10];

    internal Sprite Get(RiftShrineKind kind) =>
        (uint)(int)kind >= 10u ? null : _sprites[(int)kind];

    internal bool Prepare(RiftShrineKind kind)
    {
        int index = (int)kind;
        // Returns true only when it builds a new sprite; out-of-range or already prepared kinds
        // return false without work.
        if ((uint)index >= 10u || _sprites[index] != null) return false;

        const int source = 128;
        const int size = 64;
        // Coverage mask at twice the output resolution, averaged 2×2 later for antialiasing.
        var mask = new bool[source * source];
        var sculpt = RiftShrineSculpt.Glyph(index);
        for (int i = 0; i < sculpt.Triangles.Length; i += 3)
        {
            int a = sculpt.Triangles[i] * 3;
            int b = sculpt.Triangles[i + 1] * 3;
            int c = sculpt.Triangles[i + 2] * 3;
            // Indices are scaled by 3 for flat x,y,z arrays; only triangles whose first vertex
            // normal points mostly along +z fill the mask, so sides and backs are ignored.
            if (sculpt.Normals[a + 2] < .5f) continue;
            float ax = Coordinate(sculpt.Vertices[a]), ay = Coordinate(sculpt.Vertices[a + 1]);
            float bx = Coordinate(sculpt.Vertices[b]), by = Coordinate(sculpt.Vertices[b + 1]);
            float cx = Coordinate(sculpt.Vertices[c]), cy = Coordinate(sculpt.Vertices[c + 1]);
            float area = Cross(ax, ay, bx, by, cx, cy);
            if (Mathf.Abs(area) < .00001f) continue;
            // Bounding box is clamped to the mask so triangles partly outside are cropped rather
            // than indexing out of range.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(ax, Mathf.Min(bx, cx))), 0, source - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(ax, Mathf.Max(bx, cx))), 0, source - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(ay, Mathf.Min(by, cy))), 0, source - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(ay, Mathf.Max(by, cy))), 0, source - 1);
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                float px = x + .5f, py = y + .5f;
                float w0 = Cross(ax, ay, bx, by, px, py);
                float w1 = Cross(bx, by, cx, cy, px, py);
                float w2 = Cross(cx, cy, ax, ay, px, py);
                // All three edge functions must share the area's sign, which accepts either
                // winding; pixel centres exactly on an edge count as inside.
                if (area > 0 ? w0 >= 0 && w1 >= 0 && w2 >= 0 : w0 <= 0 && w1 <= 0 && w2 <= 0)
                    mask[y * source + x] = true;
            }
        }

        var pixels = new Color32[size * size];
        var medallion = RiftShrineArt.ColorFor(kind);
        var sign = Color.Lerp(medallion, Color.white, .38f);
        var work = Color.Lerp(medallion, Color.white, .16f);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float px = (x + .5f - size * .5f) / (size * .5f);
            float py = (y + .5f - size * .5f) / (size * .5f);
            float radius = Mathf.Sqrt(px * px + py * py);
            float edge = Mathf.Clamp01((.99f - radius) * size * .5f);
            var colour = new Color(.018f, .018f, .030f, edge * .96f);
            // Ring around radius .88: at .88 the factor is .035 × 32 = 1.12, clamped to 1, falling
            // to 0 at .88 ± .035.
            float rim = Mathf.Clamp01((.035f - Mathf.Abs(radius - .88f)) * size * .5f);
            colour = Color.Lerp(colour, work, rim);
            // Each output pixel reads the 2×2 mask block it covers; each covered cell adds 25%
            // toward the glyph colour, so 3 covered gives 75%.
            int source2X = x * 2, source2Y = y * 2;
            // Mildly smooth the generated sculpt to antialias a padded
            // map-icon raster while retaining its author-chosen sign.
            int covered = 0;
            if (mask[source2Y * source + source2X]) covered++;
            if (mask[source2Y * source + source2X + 1]) covered++;
            if (mask[(source2Y + 1) * source + source2X]) covered++;
            if (mask[(source2Y + 1) * source + source2X + 1]) covered++;
            colour = Color.Lerp(colour, sign, covered * .25f);
            pixels[y * size + x] = colour;
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "Beyond original shrine map medallion " + index,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        // Kept so Dispose can destroy it, since HideAndDontSave leaves it out of scene cleanup.
        _textures[index] = texture;
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size),
            new Vector2(.5f, .5f), size);
        sprite.name = "Beyond original shrine map sign " + index;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        _sprites[index] = sprite;
        return true;

        // Maps sculpt space to mask pixels: −.1665 becomes 0, 0 becomes 64 and .1665 becomes 128.
        static float Coordinate(float value) => (value / .1665f * .5f + .5f) * source;
        static float Cross(float ax, float ay, float bx, float by, float cx, float cy) =>
            (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
    }

    public void Dispose()
    {
        for (int i = 0; i < _sprites.Length; i++)
        {
            if (_sprites[i] != null) UnityEngine.Object.Destroy(_sprites[i]);
            _sprites[i] = null;
            if (_textures[i] != null) UnityEngine.Object.Destroy(_textures[i]);
            _textures[i] = null;
        }
    }
}

[Serializable]
internal sealed class RiftShrineOfferState
{
    public long room;
    public int kind;
    public string id = "";
    public string descriptor = "";
    public Vector3 position;
    public float yaw;
}

[Serializable]
internal sealed class RiftShrineBuffState
{
    public int kind;
    public string id = "";
    public double expires;
    public long[] recipients = Array.Empty<long>();
}

[Serializable]
internal sealed class RiftShrineState
{
    public long revision;
    public RiftShrineOfferState[] offers = Array.Empty<RiftShrineOfferState>();
    public RiftShrineBuffState[] buffs = Array.Empty<RiftShrineBuffState>();
}
