/*
 * Resolves Atlas nodes and branch names to icon keys and turns each key into a cached Unity
 * sprite. Most keys load an embedded PNG that must be exactly 256 pixels square (64 for the
 * "-small" variant) and contain both transparent and visible pixels; the "bloodmist" key is
 * instead painted pixel by pixel. Passive nodes get the small variant, while notable nodes and
 * plain branch lookups get the large one. Each sprite is cached by image name, and its texture is
 * tracked so Dispose can destroy both; any lookup after Dispose throws. A failed load destroys its
 * partial texture and sprite, rethrows, and leaves the cache unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Owns the runtime sprites used by the compact Atlas UI.
/// Notable kind has priority over passive branch.</summary>
internal sealed class AtlasBranchIcons : IDisposable
{
    /// <summary>
    /// Keyed by image name, meaning the key plus an optional "-small" suffix, so the large and
    /// small versions of one key are separate entries.
    /// </summary>
    private readonly Dictionary<string, Sprite> _sprites = new(StringComparer.Ordinal);
    /// <summary>
    /// Textures behind the cached sprites, held separately so Dispose can destroy them after the
    /// sprites.
    /// </summary>
    private readonly List<Texture2D> _textures = new();
    private bool _disposed;

    /// <summary>
    /// Always returns the large variant; "potential" borrows the artifice artwork, and any other
    /// branch name loads the resource of the same name.
    /// </summary>
    internal Sprite Get(string branch)
        => Load(branch == "potential" ? "artifice" : branch, false);

    /// <summary>
    /// Only passive nodes use the small variant; for example, a passive node on the "bounty" branch
    /// loads "coins-small".
    /// </summary>
    internal Sprite Get(AtlasNode node)
    {
        if (node == null) throw new ArgumentNullException(nameof(node));
        return Load(IconKey(node), node.Kind == AtlasNodeKind.Passive);
    }

    internal static string IconKey(AtlasNode node)
    {
        // Passive nodes resolve by branch alone; an unlisted branch throws instead of falling back
        // to a default.
        if (node.Kind == AtlasNodeKind.Passive) return node.Branch switch
        {
            "bounty" => "coins",
            "fortune" => "omen",
            "relics" => "echo",
            "conclave" => "command",
            "artifice" => "weapon",
            "ascension" => "crystal",
            "depths" => "depths",
            "bloodmist" => "bloodmist",
            "potential" => "weapon",
            _ => throw new InvalidOperationException("Atlas passive artwork is undefined: " + node.Id)
        };
        // Every other kind resolves by exact Id, for example "conclave.20" gives "heavy"; any
        // unlisted Id throws, even one on a listed branch.
        return node.Id switch
        {
            "bounty.11" or "bounty.12" => "bounty",
            "bounty.19" or "bounty.20" => "crown",
            "bounty.21" => "command",
            "bounty.22" => "weapon",
            "bounty.23" or "bounty.24" => "coins",
            "fortune.11" or "fortune.20" or "fortune.22" or "fortune.24" => "omen",
            "fortune.12" or "fortune.19" or "fortune.21" or "fortune.23" => "fortune",
            "relics.11" or "relics.20" or "relics.21" or "relics.22" or "relics.24" => "relics",
            "relics.12" or "relics.19" or "relics.23" => "echo",
            "conclave.11" or "conclave.12" or "conclave.22" => "conclave",
            "conclave.19" or "conclave.23" => "command",
            "conclave.20" => "heavy",
            "conclave.21" => "crystal",
            "conclave.24" => "coins",
            "artifice.11" or "artifice.20" or "artifice.21" or "artifice.23" => "weapon",
            "artifice.12" or "artifice.19" or "artifice.22" => "artifice",
            "artifice.24" => "coins",
            "ascension.11" or "ascension.20" or "ascension.21" or "ascension.22" => "crystal",
            "ascension.12" or "ascension.19" or "ascension.23" => "ascension",
            "ascension.24" => "relics",
            "depths.11" or "depths.12" or "depths.21" or "depths.22" => "depths",
            "depths.19" => "relics",
            "depths.20" => "crown",
            "depths.23" => "command",
            "depths.24" => "coins",
            "bloodmist.11" or "bloodmist.12" or "bloodmist.19" or "bloodmist.20" or
            "bloodmist.21" or "bloodmist.22" or "bloodmist.23" or "bloodmist.24" => "bloodmist",
            "potential.11" or "potential.12" or "potential.20" => "artifice",
            "potential.19" or "potential.21" or "potential.22" or "potential.23" or "potential.24" => "crystal",
            _ => throw new InvalidOperationException("Atlas notable artwork is undefined: " + node.Id)
        };
    }

    private Sprite Load(string key, bool small)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AtlasBranchIcons));
        // For example, key "coins" with small set gives "coins-small" and the resource
        // "Beyond.Atlas.coins-small.png".
        string image = key + (small ? "-small" : "");
        // The cache is checked before the bloodmist dispatch, so the painted emblem is also built
        // only once per size.
        if (_sprites.TryGetValue(image, out Sprite sprite)) return sprite;
        if (key == "bloodmist") return CreateBloodmist(image, small ? 64 : 256);
        string resource = "Beyond.Atlas." + image + ".png";
        using Stream stream = typeof(AtlasBranchIcons).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Mandatory authored Atlas artwork is missing: " + resource);
        using MemoryStream memory = new();
        // ImageConversion.LoadImage takes a byte array, so the resource stream is copied into
        // memory first.
        stream.CopyTo(memory);
        int size = small ? 64 : 256;
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the PNG's own
        // dimensions.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
        {
            name = "Beyond Atlas " + image,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Sprite created = null;
        try
        {
            // Passing false keeps the pixels readable so GetPixels32 below can scan them, and the
            // size must match exactly rather than being rescaled.
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), false) || texture.width != size || texture.height != size)
                throw new InvalidOperationException("Authored Atlas artwork has invalid PNG dimensions: " + resource);
            // The scan stops as soon as both a fully transparent pixel and a visible pixel have
            // been seen, so images that are fully opaque or fully empty are rejected.
            bool transparent = false, visible = false;
            foreach (Color32 pixel in texture.GetPixels32())
            {
                transparent |= pixel.a == 0;
                visible |= pixel.a > 0;
                if (transparent && visible) break;
            }
            if (!transparent || !visible)
                throw new InvalidOperationException("Authored Atlas artwork must have visible art and transparent pixels: " + resource);
            // Uploads without mipmaps and marks the texture non-readable, which drops its CPU-side
            // pixel copy once validation is done.
            texture.Apply(false, true);
            // Pivot at the centre with 100 pixels per unit, so a 256-pixel sprite spans 2.56 world
            // units.
            created = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
            if (created == null) throw new InvalidOperationException("Authored Atlas sprite could not be created: " + resource);
            created.name = "Beyond Atlas " + image;
            // The sprite is cached only after every check passes, so a failed load never leaves a
            // half-built entry behind.
            _sprites.Add(image, created);
            _textures.Add(texture);
            return created;
        }
        catch
        {
            // Destroys the sprite first and then the texture it depends on before rethrowing the
            // original error.
            if (created != null) UnityEngine.Object.Destroy(created);
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>Renders the Bloodmist emblem procedurally.</summary>
    private Sprite CreateBloodmist(string image, int size)
    {
        // Created at its final size directly, because every pixel is computed below and nothing is
        // decoded.
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = "Beyond Atlas " + image,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        Sprite created = null;
        try
        {
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Color color = Color.clear;
                // Four subsamples per pixel on a 2x2 grid at quarter offsets, with each weighted
                // 0.25 when added up below.
                for (int sample = 0; sample < 4; sample++)
                {
                    // Maps each subsample to the range -1 to 1; for example, at size 64, with x =
                    // 0 and sample 0, this gives 0.25 / 64 * 2 - 1 ≈ -0.992.
                    float sx = (x + .25f + (sample & 1) * .5f) / size * 2f - 1f;
                    float sy = (y + .25f + (sample >> 1) * .5f) / size * 2f - 1f;
                    float ax = sx / .62f, ay = (sy + .02f) / .61f;
                    // Axes are scaled by 0.62 and 0.61 and y is shifted by 0.02, so the body fills
                    // roughly the central 60 percent of the square.
                    float body = ax * ax + ay * ay - 1f;
                    float inside = body * body * body - ax * ax * ay * ay;
                    Color sampleColor = Color.clear;
                    // A subsample where the implicit expression is at or below zero lies inside
                    // the emblem body.
                    if (inside <= 0f)
                    {
                        // Shading rises toward negative sx and positive sy; rim adds 0.11 to red
                        // on one side of the line sx + 0.36·sy = 0 and subtracts 0.05 on the
                        // other.
                        float depth = Mathf.Clamp01(.52f - sx * .32f + sy * .34f);
                        float rim = sx + sy * .36f > 0f ? .11f : -.05f;
                        sampleColor = new Color(.32f + depth * .43f + rim, .025f + depth * .065f, .055f + depth * .09f, 1f);
                        // A thin highlight stroke of half-width 0.018 around the line sx + 0.19·sy
                        // = 0.035, drawn only where sy > -0.48.
                        if (Mathf.Abs(sx + sy * .19f - .035f) < .018f && sy > -.48f)
                            sampleColor = Color.Lerp(sampleColor, new Color(1f, .36f, .24f, 1f), .65f);
                        // Values between -0.09 and 0 lie just inside the boundary, and those get
                        // blended toward a bright edge colour.
                        if (inside > -.09f) sampleColor = Color.Lerp(sampleColor, new Color(.96f, .35f, .21f, 1f), .52f);
                    }
                    float radius = Mathf.Sqrt(sx * sx + sy * sy);
                    // Folds the angle into a π/3 period, so the rail and arm pattern repeats six
                    // times around the centre.
                    float angle = Mathf.Repeat(Mathf.Atan2(sy, sx) + Mathf.PI * 2f, Mathf.PI * .5f / 1.5f);
                    // A ring at radius 0.87 with half-width 0.013, broken where the folded angle
                    // is at most 0.12, which leaves one gap per sector.
                    bool rail = Mathf.Abs(radius - .87f) < .013f && angle > .12f;
                    // The offset from π/6, which is the middle of each sector.
                    float diagonal = angle - Mathf.PI / 6f;
                    // Inside the radial band from 0.81 to 0.95: a straight spoke at mid-sector
                    // plus a slanted stroke whose angular offset grows with radius.
                    bool arm = radius > .81f && radius < .95f && (Mathf.Abs(diagonal) < .018f
                        || Mathf.Abs(diagonal - (radius - .86f) * 1.5f) < .016f);
                    // Ring and arms paint over the body colour, at alpha 0.92.
                    if (rail || arm) sampleColor = new Color(.72f, .29f, .14f, .92f);
                    // A subsample outside every shape adds nothing, so pixels on an edge end up
                    // with partial alpha, which antialiases the outline.
                    color += sampleColor * .25f;
                }
                // Stored row-major with y = 0 as the bottom row, matching Unity's texture origin.
                pixels[y * size + x] = color;
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            created = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
            if (created == null) throw new InvalidOperationException("Bloodmist Atlas sprite could not be created.");
            created.name = "Beyond Atlas " + image;
            _sprites.Add(image, created);
            _textures.Add(texture);
            return created;
        }
        catch
        {
            if (created != null) UnityEngine.Object.Destroy(created);
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Sprites already handed out are destroyed too, so callers must not
    /// use them after Dispose.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (Sprite sprite in _sprites.Values) if (sprite != null) UnityEngine.Object.Destroy(sprite);
        foreach (Texture2D texture in _textures) if (texture != null) UnityEngine.Object.Destroy(texture);
        _sprites.Clear();
        _textures.Clear();
    }
}
