/*
 * Presents the rift damage theme to the player. RiftThemeIcons lazily loads one 128-pixel icon per
 * theme from embedded PNGs. RiftThemeNoticeHud builds and reuses a full-screen, click-through text
 * overlay on the Jotunn front GUI canvas. RiftThemePresentation maps a theme to its localised name
 * and text colour. Icon loading tries each theme once until Dispose resets it, and the HUD creates
 * its objects on the first successful Show and rebuilds them if the front canvas is replaced.
 */
using System;
using System.IO;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Lazily loaded damage-theme icons from embedded PNGs. The textures are
/// destroyed together with their sprites.
/// </summary>
internal sealed class RiftThemeIcons : IDisposable
{
    private readonly Sprite[] _sprites = new Sprite[8];
    private readonly Texture2D[] _textures = new Texture2D[8];
    /// <summary>
    /// Marks themes already attempted, so a missing or bad icon is not reloaded and Get keeps
    /// returning null for it.
    /// </summary>
    private readonly bool[] _tried = new bool[8];

    internal Sprite Get(RiftDamageTheme theme)
    {
        int index = (int)theme;
        if (index < 0 || index >= _sprites.Length) return null;
        if (_tried[index]) return _sprites[index];
        _tried[index] = true;
        // The resource name comes from the lowercased enum name, for example Fire reads
        // PassiveTree.ticon.fire.png from the assembly containing Pov.
        string name = theme.ToString().ToLowerInvariant();
        Texture2D texture = null;
        try
        {
            using var stream = typeof(Pov).Assembly.GetManifestResourceStream("PassiveTree.ticon." + name + ".png");
            // A missing, empty or over-64 KiB resource returns null without a warning; _tried is
            // already set, so it is not retried.
            if (stream == null || stream.Length < 1 || stream.Length > 65536) return null;
            using var data = new MemoryStream();
            stream.CopyTo(data);
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { name = "Beyond theme " + name, hideFlags = HideFlags.DontSave };
            // The second LoadImage argument releases the CPU copy after upload; anything but
            // 128×128 is rejected.
            if (!texture.LoadImage(data.ToArray(), true) ||
                texture.width != 128 || texture.height != 128)
                throw new InvalidDataException("Unsupported tooltip icon dimensions.");
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            var sprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.DontSave;
            // Stored only after every step succeeded, so a failure leaves both slots null.
            _textures[index] = texture;
            _sprites[index] = sprite;
            return sprite;
        }
        catch (Exception error)
        {
            // Destroys the texture created before the failure.
            if (texture != null) UnityEngine.Object.Destroy(texture);
            Debug.LogWarning("Beyond theme icon unavailable; heading text retained: " + error.GetBaseException().Message);
            return null;
        }
    }

    public void Dispose()
    {
        for (int i = 0; i < _sprites.Length; i++)
        {
            if (_sprites[i] != null) UnityEngine.Object.Destroy(_sprites[i]);
            if (_textures[i] != null) UnityEngine.Object.Destroy(_textures[i]);
            // Resetting _tried lets Get retry every theme after a dispose.
            _sprites[i] = null; _textures[i] = null; _tried[i] = false;
        }
    }
}

/// <summary>Stationary Valheim-font notice. It blocks no input.</summary>
internal sealed class RiftThemeNoticeHud : IDisposable
{
    private GameObject _root;
    private Text _text;

    /// <summary>
    /// Returns false, showing nothing, while the front canvas does not exist.
    /// </summary>
    internal bool Show(string value, Color colour)
    {
        var parent = GUIManager.CustomGUIFront;
        if (parent == null) return false;
        // A root attached to an older canvas is destroyed and rebuilt under the current one.
        if (_root != null && _root.transform.parent != parent.transform) Dispose();
        if (_root == null)
        {
            _root = new GameObject("Beyond Rift theme reminder", typeof(RectTransform), typeof(CanvasGroup));
            _root.layer = LayerMask.NameToLayer("UI");
            _root.transform.SetParent(parent.transform, false);
            var root = (RectTransform)_root.transform;
            // Stretches the root over the whole parent; the CanvasGroup settings below keep it
            // from catching clicks.
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero;
            var visibility = _root.GetComponent<CanvasGroup>();
            visibility.blocksRaycasts = false; visibility.interactable = false;
            var message = new GameObject("Theme", typeof(RectTransform), typeof(Text), typeof(Outline));
            message.layer = _root.layer;
            message.transform.SetParent(root, false);
            _text = message.GetComponent<Text>();
            _text.font = GUIManager.Instance.NorseBold;
            _text.fontSize = 38;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.raycastTarget = false;
            // Never interpret dynamic wielded-weapon text as Unity rich-text
            // markup, and never let a localised theme silently truncate.
            _text.supportRichText = false;
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks long text from 38 down to 20 points to fit the wrapped
            // 78-pixel-high box.
            _text.resizeTextForBestFit = true;
            _text.resizeTextMinSize = 20;
            _text.resizeTextMaxSize = 38;
            var rect = _text.rectTransform;
            // Zero-height anchors at 67% of the parent's height, spanning 10%–90% of its width;
            // sizeDelta supplies the 78-pixel height.
            rect.anchorMin = new Vector2(.1f, .67f);
            rect.anchorMax = new Vector2(.9f, .67f);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(0, 78);
            var outline = message.GetComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, .9f); outline.effectDistance = new Vector2(1.5f, -1.5f);
        }
        // Text is reassigned only when it differs; colour and visibility are refreshed on every
        // call.
        if (_text.text != value) _text.text = value;
        _text.color = colour; _root.SetActive(true);
        return true;
    }
    internal void Hide() { if (_root != null) _root.SetActive(false); }
    public void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); _root = null; _text = null; }
}

internal static class RiftThemePresentation
{
    /// <summary>
    /// Any value not listed, including Spirit, falls to the Spirit name, and Colour uses the same
    /// default arm.
    /// </summary>
    internal static string Name(RiftDamageTheme theme) => theme switch
    {
        RiftDamageTheme.Blunt => L.Text("Blunt"),
        RiftDamageTheme.Slash => L.Text("Slash"),
        RiftDamageTheme.Pierce => L.Text("Pierce"),
        RiftDamageTheme.Fire => L.Text("Fire"),
        RiftDamageTheme.Frost => L.Text("Frost"),
        RiftDamageTheme.Lightning => L.Text("Lightning"),
        RiftDamageTheme.Poison => L.Text("Poison"),
        _ => L.Text("Spirit")
    };

    internal static Color Colour(RiftDamageTheme theme) => theme switch
    {
        RiftDamageTheme.Blunt => new Color(.91f, .74f, .49f),
        RiftDamageTheme.Slash => new Color(.94f, .53f, .58f),
        RiftDamageTheme.Pierce => new Color(.7f, .83f, .94f),
        RiftDamageTheme.Fire => new Color(1, .48f, .22f),
        RiftDamageTheme.Frost => new Color(.38f, .85f, 1),
        RiftDamageTheme.Lightning => new Color(.83f, .66f, 1),
        RiftDamageTheme.Poison => new Color(.57f, .9f, .35f),
        _ => new Color(.93f, .86f, .61f)
    };
}
