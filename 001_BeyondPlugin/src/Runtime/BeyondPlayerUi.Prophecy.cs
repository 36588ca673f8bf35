/*
 * Draws an optional, non-interactive overlay just below the visible map panel. It shows up to four
 * unlocked prophecy slots that have a selected reward, each as a radial charge ring, a reward icon
 * and a ready-charge count. Each ProphecyHud.Tick asks ProphecyHudContext for the map's bottom
 * edge, reads ProphecyService at most every 0.2 s, sizes the stack with ProphecyHudLayout and
 * repaints pooled Row objects. ProphecyHudRules supplies eligibility, fill fraction and count
 * text, and ProphecyIcons slices embedded atlases into sprites on first lookup. Unity objects are
 * built lazily; any exception tears them down and holds off rebuilding for two seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Forwards Unity's per-frame Update and its own destruction to the ProphecyGiftEffect in Owner;
/// while Owner is null both callbacks do nothing.
/// </summary>
internal sealed class ProphecyGiftMotion : MonoBehaviour
{
    internal ProphecyGiftEffect Owner;

    private void Update() => Owner?.Tick();

    private void OnDestroy() => Owner?.HostDestroyed(this);
}

// Optional HUD overlay; ProphecyView remains the only mutation surface.
internal static class ProphecyHud
{
        private static GameObject _root;
        private static Canvas _canvas;
        private static RectTransform _stack;
        private static ProphecyHudLifetime _lifetime;
        private static Texture2D _ringTexture;
        private static Sprite _ringSprite;
        private static Player _owner;
        /// <summary>
        /// Identity of the player, character and world the rows were last painted for; a mismatch
        /// in Tick wipes all cached row state.
        /// </summary>
        private static long _character, _world;
        /// <summary>
        /// _pollAt limits state reads to one per 0.2 s, while _retryAt blocks every poll for 2 s
        /// after a caught failure; Tick returns early until both have passed.
        /// </summary>
        private static float _pollAt, _retryAt;
        private static bool _warned;
        private static readonly ProphecyIcons Icons = ProphecyIcons.Shared;
        /// <summary>
        /// Four pooled rows and, per poll, the eligible slot numbers packed at the front of Slots
        /// in ascending order, so Slots[i] feeds Rows[i].
        /// </summary>
        private static readonly Row[] Rows = new Row[4];
        private static readonly int[] Slots = new int[4];
        private static readonly Color Gold = new(.94f,.79f,.43f,.96f);
        private static readonly Color Cyan = new(.66f,.91f,.96f);

        /// <summary>
        /// Yields the stack rect only while the root is active in the hierarchy and its canvas is
        /// enabled; otherwise null, including before Build or after disposal.
        /// </summary>
        internal static RectTransform VisibleRect =>
            _root != null && _root.activeInHierarchy && (_canvas?.enabled ?? false)
                ? _stack : null;

        /// <summary>
        /// Runs the whole update: gate on context, check identity, animate, throttle, choose
        /// eligible slots, lay out, build on demand and paint. Any exception anywhere is caught,
        /// logged once, and the view is released.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Missing map context, an unready XP bridge or an open prophecy panel hide the
                // overlay and also forget the owner, so the next showing starts from fresh row
                // caches.
                if (!ProphecyHudContext.TryGet(out float anchor) ||
                    !ProphecyXpBridge.Ready || ProphecyView.IsOpen)
                {
                    Hide(forgetOwner: true);
                    return;
                }
                Player player = Player.m_localPlayer;
                ZNet network = ZNet.instance;
                if (player == null || network == null)
                {
                    Hide(true);
                    return;
                }
                long character = player.GetPlayerID(), world = network.GetWorldUID();
                if (character == 0 || world == 0)
                {
                    Hide(true);
                    return;
                }
                if (_owner != player || _character != character || _world != world)
                {
                    // A new character or world forgets the animation baseline.
                    Hide(true); _owner = player; _character = character; _world = world;
                }

            float now = Time.unscaledTime;
                if (_canvas != null && _canvas.enabled)
                {
                    // Animation runs on every call while shown, ahead of the poll throttle, so
                    // glow pulses stay smooth between 0.2 s state reads.
                    foreach (Row row in Rows) row?.Animate(now);
                }
            if (now < _retryAt || now < _pollAt) return;
            _pollAt = now + .2f;

                ProphecyProgress state = ProphecyService.Get(player);
                int count = 0;
                for (int slot = 0; slot < 4; slot++)
                {
                    if (ProphecyHudRules.Eligible(state, slot)) Slots[count++] = slot;
                }
                // Hide(false) keeps the owner identity and row caches, so the rows repaint cheaply
                // when a slot becomes eligible again.
                if (count == 0) { Hide(false); return; }

                float width = Screen.width, height = Screen.height;
                if (width <= 0f || height <= 0f) { Hide(false); return; }
                // Example: a 2560×1440 screen with the map bottom 300 px from the top and 3 slots
                // gives Scale 1.333, top 237, height 152, and fits because (237+152+100)×1.333 ≈
                // 652 ≤ 1440.
                ProphecyHudLayout layout = new(width, height, anchor, count);
                if (!layout.Fits) { Hide(false); return; }
                // Build fails while Jotunn's front GUI or font is unavailable; no retry delay is
                // set, so the next poll 0.2 s later tries again.
                if (_canvas == null && !Build()) return;

                Canvas canvas = _canvas;
                RectTransform stack = _stack;
                canvas.scaleFactor = layout.Scale;
                // Pins the stack's top-right corner to the screen's top-right; the negative
                // offsets then move it left by the margin and down below the map.
                stack.anchorMin = stack.anchorMax = stack.pivot = Vector2.one;
                stack.anchoredPosition = new Vector2(
                    -ProphecyHudLayout.RightMargin, -layout.TopFromScreenTop);
                stack.sizeDelta = new Vector2(ProphecyHudLayout.Width, layout.Height);
                for (int i = 0; i < Rows.Length; i++)
                {
                    Row row = Rows[i];
                    if (i >= count) { row.Hide(); continue; }
                    int slot = Slots[i];
                    // An eligible slot without a selected recipe is treated as corrupt state; the
                    // throw lands in the catch below and disposes the view.
                    ProphecyRecipe recipe = state.SelectedRecipe(slot) ??
                        throw new InvalidOperationException("Selected prophecy recipe is missing.");
                    row.Paint(layout.RowY(i),
                        ProphecyCatalogue.Reward(recipe.RewardId).IconId, recipe);
                }
                _root.SetActive(true);
                canvas.enabled = true;
            }
            catch (Exception error)
            {
                // DisposeView runs after Warn, so the next successful poll rebuilds every object
                // from scratch.
                Warn(error);
                DisposeView();
                _retryAt = Time.unscaledTime + 2f; // Failures stay off all update paths.
            }
        }

        /// <summary>
        /// Creates the canvas, stack, ring sprite and all four rows once, leaving everything
        /// hidden; Tick enables it only after painting. Returns false without allocating if the GUI
        /// prerequisites are missing.
        /// </summary>
        private static bool Build()
        {
            if (GUIManager.CustomGUIFront == null ||
                GUIManager.Instance.AveriaSerifBold == null)
            {
                return false;
            }
            // Layer 5 is Unity's built-in UI layer; the root starts inactive so no empty canvas
            // flashes before the first paint.
            _root = new GameObject("Beyond passive prophecy HUD", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasGroup)) { layer = 5 };
            _root.SetActive(false);
            _lifetime = _root.AddComponent<ProphecyHudLifetime>();
            _canvas = _root.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 1001;
            _canvas.referencePixelsPerUnit = 100f;
            _canvas.enabled = false;
            CanvasGroup group = _root.GetComponent<CanvasGroup>();
            // A non-interactive group that blocks no raycasts lets clicks pass straight through
            // the overlay to the game.
            group.interactable = false;
            group.blocksRaycasts = false;
            GameObject stack = new("Selected prophecies", typeof(RectTransform)) { layer = 5 };
            stack.transform.SetParent(_root.transform, false);
            _stack = (RectTransform)stack.transform;
            MakeRing();
            for (int i = 0; i < Rows.Length; i++)
                Rows[i] = new Row(i, _stack, _ringSprite);
            return true;
        }

        /// <summary>
        /// Shared factory for child images; raycasts and masking are off so each image only draws.
        /// </summary>
        private static Image Image(Transform parent, string name, Sprite sprite, Color color)
        {
            GameObject go = new(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            image.maskable = false;
            return image;
        }

        // Closed alpha ring with anti-aliased edges.
        private static void MakeRing()
        {
            const int size = 64;
            _ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "Beyond owned prophecy progress ring" };
            _ringTexture.filterMode = FilterMode.Bilinear;
            _ringTexture.wrapMode = TextureWrapMode.Clamp;
            _ringTexture.hideFlags = HideFlags.DontSave;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distances run from pixel centres to the texture centre. Example: x=60, y=32
                    // gives px=28.5, py=0.5, distance ≈28.5, alpha 1. A distance of 30.6 gives
                    // clamp01(0.4)×clamp01(3.6) = 0.4.
                    float px = x + .5f - size / 2f, py = y + .5f - size / 2f;
                    float distance = Mathf.Sqrt(px * px + py * py);
                    // Band 27–31 px from the centre, anti-aliased at both edges.
                    float alpha = Mathf.Clamp01(31f - distance) *
                        Mathf.Clamp01(distance - 27f);
                    pixels[y * size + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            _ringTexture.SetPixels32(pixels);
            // Pixels must be written before this Apply, because dropping the CPU copy makes the
            // texture unreadable afterwards.
            _ringTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _ringSprite = Sprite.Create(_ringTexture, new Rect(0, 0, size, size),
                new Vector2(.5f, .5f), pixelsPerUnit: 100f);
            _ringSprite.name = _ringTexture.name;
            _ringSprite.hideFlags = HideFlags.DontSave;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, so x grows right and a positive y moves the
        /// rect down.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y,
            float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// forgetOwner=false only disables the canvas, keeping identity and caches.
        /// forgetOwner=true also clears identity, the poll timer, every row's icon, count and fill,
        /// and the slot list.
        /// </summary>
        private static void Hide(bool forgetOwner)
        {
            bool wasVisible = _canvas != null && _canvas.enabled;
            if (_canvas != null) _canvas.enabled = false;
            // Hiding a visible view resets the charge pulse, so a reward that
            // arrived while hidden does not resume a stale animation.
            if (wasVisible && !forgetOwner) foreach (Row row in Rows) row?.ResetPulse();
            // Skips the wipe when not forgetting, or when identity is already cleared; that state
            // is only reached after a previous wipe.
            if (!forgetOwner || _owner == null && _character == 0 && _world == 0) return;
            _owner = null; _character = _world = 0L; _pollAt = 0f;
            for (int i = 0; i < Rows.Length; i++)
            {
                Rows[i]?.Forget(); Slots[i] = 0;
            }
        }

        // Releases every Unity object the view owns; later calls are harmless.
        private static void DisposeView()
        {
            try { Hide(forgetOwner: true); } catch (Exception error) { Warn(error); }
            // Identity is cleared again here because a Hide that threw part-way may have left it
            // set.
            _owner = null; _character = _world = 0L; _pollAt = 0f;
            GameObject root = _root;
            // Fields are nulled before the deferred Destroy, so the root's later OnDestroy finds a
            // different or null _lifetime and ViewportDestroyed ignores it.
            _root = null; _canvas = null; _stack = null; _lifetime = null;
            try { if (root != null) root.SetActive(false); } catch (Exception error) { Warn(error); }
            DestroyOwned(root);
            for (int i = 0; i < Rows.Length; i++) { Rows[i] = null; Slots[i] = 0; }
            // The ring texture and sprite are not children of the root, so they are destroyed
            // explicitly; nulled rows make Build recreate them.
            DestroyOwned(_ringSprite); DestroyOwned(_ringTexture);
            _ringSprite = null; _ringTexture = null;
        }

        private static void DestroyOwned(UnityEngine.Object asset)
        {
            try { if (asset != null) UnityEngine.Object.Destroy(asset); }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Called from the root's OnDestroy. The identity check keeps a stale root from tearing
        /// down a newer view.
        /// </summary>
        internal static void ViewportDestroyed(ProphecyHudLifetime lifetime)
        {
            // Only the current anchored viewport may trigger the one-way release.
            if (!ReferenceEquals(_lifetime, lifetime)) return;
            _root = null; // prevent a fault in Unity's synchronous destroy callback
            DisposeView();
        }

        /// <summary>
        /// Logs only the first failure for the process lifetime, since nothing ever resets _warned,
        /// so a recurring fault cannot flood the log every two seconds.
        /// </summary>
        private static void Warn(Exception error)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("Beyond optional prophecy HUD hidden: " +
                error.GetBaseException().Message);
        }

        internal static void Dispose()
        {
            // Unlike the failure path, this also clears _retryAt so a later Tick may rebuild
            // immediately.
            DisposeView(); _pollAt = _retryAt = 0f;
        }

        /// <summary>
        /// One 82×44 row: glow, track, progress ring, icon and count text, drawn in child-creation
        /// order. It caches the icon id and charge count to skip redundant sprite and text updates.
        /// </summary>
        private sealed class Row
        {
            private readonly GameObject _root;
            private readonly RectTransform _rect;
            private readonly Image _progress, _icon, _glow;
            private readonly Text _count;
            private readonly ProphecyChargePulse _pulse = new();
            private string _iconId = "";
            /// <summary>
            /// -1 lies outside Count's 0–99 range, so the first Paint always writes the text.
            /// </summary>
            private int _charges = -1;

            internal Row(int index, Transform parent, Sprite ring)
            {
                _root = new GameObject("Prophecy HUD row " + (index + 1),
                    typeof(RectTransform)) { layer = 5 };
                _root.transform.SetParent(parent, false);
                _rect = (RectTransform)_root.transform;
                // The 50 px glow sits 3 px outside the 44 px ring on every side, since (50−44)/2 =
                // 3. It starts fully transparent until a pulse raises its alpha.
                _glow = Image(_root.transform, "New ready charge glow", ring, new Color(1f, .79f, .28f, 0f));
                Place(_glow.rectTransform, -3f, -3f, 50f, 50f);
                Image track = Image(_root.transform, "Next charge track", ring, new Color(.24f,.28f,.33f,.78f));
                _progress = Image(_root.transform, "Next charge progress", ring, Gold);
                _progress.type = UnityEngine.UI.Image.Type.Filled;
                _progress.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
                _progress.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
                _progress.fillClockwise = true;
                _progress.fillAmount = 0f;
                _icon = Image(_root.transform, "Selected reward", null, Color.white);
                _icon.preserveAspect = true;
                Place(track.rectTransform, 0f, 0f, 44f, 44f);
                Place(_progress.rectTransform, 0f, 0f, 44f, 44f);
                // (44−32)/2 = 6, which centres the 32 px icon inside the ring.
                const float iconInset = (44f - 32f) / 2f;
                Place(_icon.rectTransform, iconInset, iconInset, 32f, 32f);
                GameObject count = new("Ready charges",
                    typeof(RectTransform), typeof(Text)) { layer = 5 };
                count.transform.SetParent(_root.transform, false);
                _count = count.GetComponent<Text>();
                _count.font = GUIManager.Instance.AveriaSerifBold;
                _count.fontSize = 18;
                _count.alignment = TextAnchor.LowerRight;
                _count.color = Cyan; _count.supportRichText = false;
                _count.raycastTarget = false; _count.maskable = false;
                _count.resizeTextForBestFit = false;
                _count.horizontalOverflow = HorizontalWrapMode.Overflow;
                _count.verticalOverflow = VerticalWrapMode.Overflow;
                Shadow shadow = count.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, .85f);
                shadow.effectDistance = new Vector2(1f, -1f);
                // The count occupies x 48–82, just right of the ring, ending at the layout's 82 px
                // width.
                Place(_count.rectTransform, 48f, 24f, 34f, 20f);
                _root.SetActive(false);
            }

            /// <summary>
            /// Positions the row at its stack offset, swaps the sprite only when the icon id
            /// changes, and sets the ring fill. Count throws above 99 charges, which Tick catches.
            /// </summary>
            internal void Paint(float y, string iconId, ProphecyRecipe recipe)
            {
                Place(_rect, 0, y, 82f, 44f);
                if (_iconId != iconId)
                {
                    _icon.sprite = Icons.Get(iconId);
                    _iconId = iconId;
                }
                _progress.fillAmount = Mathf.Clamp01(ProphecyHudRules.Fraction(recipe));
                if (_charges != recipe.Charges)
                {
                    _count.text = ProphecyHudRules.Count(recipe.Charges);
                    _charges = recipe.Charges;
                }
                // The pulse sees the recipe id and charge count each poll; Animate then applies
                // the resulting strength right away.
                _pulse.Observe(recipe.Id, recipe.Charges, Time.unscaledTimeAsDouble);
                Animate(Time.unscaledTimeAsDouble);
                _root.SetActive(true);
            }

            /// <summary>
            /// Maps pulse strength to glow alpha (×0.65), a ring tint toward pale gold (×0.70), and
            /// a cyan-to-gold count colour. Color.Lerp clamps its factor to 0–1.
            /// </summary>
            internal void Animate(double now)
            {
                float strength = _pulse.Strength(now);
                if (_glow != null) _glow.color = new Color(1f, .79f, .28f,
                    strength * .65f);
                if (_progress != null) _progress.color = Color.Lerp(Gold,
                    new Color(1f, .93f, .66f), strength * .70f);
                if (_count != null) _count.color = Color.Lerp(Cyan, Gold, strength);
            }

            internal void ResetPulse() { _pulse.Reset(); Animate(Time.unscaledTimeAsDouble); }
            internal void Hide() { ResetPulse(); if (_root != null) _root.SetActive(false); }
            /// <summary>
            /// Besides hiding, resets the caches to their sentinels so the next Paint rewrites the
            /// icon, fill and count unconditionally.
            /// </summary>
            internal void Forget()
            {
                Hide(); _iconId = ""; _charges = -1;
                if (_icon != null) _icon.sprite = null;
                if (_progress != null) _progress.fillAmount = 0f;
                if (_count != null) _count.text = "";
            }
        }

}

/// <summary>
/// Sits on the HUD root so its destruction, from any cause, reaches ProphecyHud.ViewportDestroyed.
/// </summary>
internal sealed class ProphecyHudLifetime : MonoBehaviour
{
    private void OnDestroy() => ProphecyHud.ViewportDestroyed(this);
}

// Returns the bottom edge of the visible map panel in pixels from screen top.
internal static class ProphecyHudContext
{
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Returns false whenever the overlay should stay hidden: no player or network, death,
    /// teleport, cutscene, trial preparation, a map HUD that may not show, or an unusable map rect.
    /// </summary>
    internal static bool TryGet(out float mapBottomFromTopPixels)
    {
        mapBottomFromTopPixels = 0f;
        Player player = Player.m_localPlayer;
        BeyondPlugin plugin = BeyondPlugin.Instance;
        TrialRuntime runtime = plugin?.Runtime;
        RiftWalkService riftWalk = plugin?.RiftWalk;
        if (player == null || ZNet.instance == null || ZNetScene.instance == null ||
            player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
            (runtime?.Client?.Preparing ?? false) ||
            !RiftMapHud.CanShow(runtime?.Client?.MenuOwnsInput ?? false))
        {
            return false;
        }
        // While a rift walk is busy or inside, its map is used; otherwise the trial map.
        RectTransform mapRect;
        if (riftWalk?.BusyLocal == true || riftWalk?.Inside == true)
        {
            if (!riftWalk.TryProphecyHudMap(out mapRect)) return false;
        }
        else if (runtime == null || !runtime.TryProphecyHudMap(out mapRect))
        {
            return false;
        }
        if (mapRect == null || !mapRect.gameObject.activeInHierarchy) return false;

        Canvas mapCanvas = mapRect.GetComponentInParent<Canvas>();
        // Overlay canvases map world space straight to screen pixels, which WorldToScreenPoint
        // expresses with a null camera; other modes need the canvas camera.
        Camera mapCamera = mapCanvas == null || mapCanvas.renderMode ==
            RenderMode.ScreenSpaceOverlay ? null : mapCanvas.worldCamera;
        mapRect.GetWorldCorners(Corners);
        float mapTop = float.MaxValue;
        // Screen y grows upward from the bottom, so the smallest corner y is the map's lower edge
        // despite the variable's name.
        foreach (Vector3 corner in Corners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(mapCamera, corner);
            if (!float.IsFinite(screen.y)) return false;
            mapTop = Mathf.Min(mapTop, screen.y);
        }
        // Example: Screen.height 1080 and lowest corner y 780 give 300 px from the top.
        mapBottomFromTopPixels = Screen.height - mapTop;
        return float.IsFinite(mapBottomFromTopPixels) && mapBottomFromTopPixels >= 0f
            && mapBottomFromTopPixels < Screen.height;
    }
}

/// <summary>
/// Pure layout math in reference pixels; the constants match the sizes Row hard-codes.
/// </summary>
internal readonly struct ProphecyHudLayout
{
    internal const float Gap = 12f;
    internal const float RingSide = 44f;
    internal const float IconSide = 32f;
    internal const float RowPitch = 54f;
    internal const float RightMargin = 12f;
    internal const float CountFont = 18f;
    internal const float CountWidth = 34f;
    internal const float Width = 82f;
    internal const float BottomReserve = 100f;

    internal readonly float Scale, TopFromScreenTop, Height;
    internal readonly bool Fits;

    internal ProphecyHudLayout(float pixelWidth, float pixelHeight,
        float mapBottomFromTopPixels, int count)
    {
        if (!float.IsFinite(pixelWidth) || pixelWidth <= 0 || !float.IsFinite(pixelHeight) ||
            pixelHeight <= 0 || !float.IsFinite(mapBottomFromTopPixels) ||
            mapBottomFromTopPixels < 0 || count < 0 ||
            count > 4) throw new ArgumentOutOfRangeException();
        // Scale follows screen height relative to 1080, clamped to 0.75–2; e.g. 720 px gives 0.75
        // and 2160 px gives 2.
        Scale = Math.Max(.75f, Math.Min(2f, pixelHeight / 1080f));
        // The map edge arrives in physical pixels, so dividing by Scale converts it to canvas
        // units before adding the 12-unit gap.
        TopFromScreenTop = mapBottomFromTopPixels / Scale + Gap;
        // Rows are 54 apart and the last adds only its 44-unit ring, so 4 rows need 3×54+44 = 206.
        Height = count == 0 ? 0f : (count - 1) * RowPitch + RingSide;
        // Both the width with its right margin and the column plus a 100-unit bottom reserve must
        // fit once scaled back to pixels; zero rows never fit.
        Fits = count > 0 && (Width + RightMargin) * Scale <= pixelWidth &&
            (TopFromScreenTop + Height + BottomReserve) * Scale <= pixelHeight;
    }

    internal float RowY(int index)
    {
        if (index < 0 || index >= 4)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // Row offsets from the stack top: 0, 54, 108, 162.
        return index * RowPitch;
    }
}

internal static class ProphecyHudRules
{
    internal static bool Eligible(ProphecyProgress state, int slot)
    {
        if (!state.IsSlotUnlocked(slot)) return false;
        // A slot qualifies only when it is unlocked and holds a non-empty reward id.
        return state.Slots[slot].RewardId.Length > 0;
    }

    // Same charge percentage as the prophecy panel's progress bar.
    internal static float Fraction(ProphecyRecipe recipe)
    {
        // ChargePercentage yields a decimal percentage; dividing by 100 turns it into the 0–1 fill
        // amount, which Paint also clamps.
        return (float)(ProphecyPanelLayout.ChargePercentage(recipe.ProgressUnits,
            recipe.Remainder, 10000,
            ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId)) / 100m);
    }

    internal static string Count(int charges)
    {
        if (charges < 0 || charges > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(charges));
        }
        // Invariant culture keeps digits stable across locales; e.g. 7 charges gives "7x".
        return charges.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x";
    }
}

internal sealed class ProphecyIcons : IDisposable
{
    /// <summary>
    /// One process-wide instance caches sprites across HUD rebuilds; DisposeView never releases it.
    /// </summary>
    internal static readonly ProphecyIcons Shared = new();
    private static readonly string[] Keys =
    {
        "runes", "staves", "blades", "bows", "armour", "jewels",
        "clear", "swift", "deep", "kindred", "keen", "favor"
    };

    private static readonly string[] EquipmentKeys =
    {
        "one_handed", "two_handed", "paired", "axes",
        "clubs", "polearms", "spears", "fist_weapons",
        "crossbows", "elemental_staves", "blood_staves", "sceptres",
        "pickaxes", "bombs", "traps", "torches",
        "shields", "helmets", "chest_armour", "leg_armour",
        "capes", "trinkets", "rings", "belts",
        "quivers", "utility", "knives", "swords",
        "tools", "weapons"
    };

    private static readonly string[] ProgressionKeys =
    {
        "arming_swords", "greatswords", "daggers", "dual_knives",
        "hand_axes", "battleaxes", "dual_axes", "dual_swords",
        "hand_clubs", "sledgehammers", "bucklers", "round_shields",
        "tower_shields", "sigils", "echo", "ardent",
        "focused", "prismatic", "abundance", "radiance",
        "destiny", "waypoint", "locked", "claimed"
    };

    private static readonly string[] LensKeys =
    {
        "lens_clear", "lens_swift", "lens_deep", "lens_kindred",
        "lens_keen", "lens_echo", "lens_ardent", "lens_focused",
        "lens_prismatic", "lens_abundance", "lens_radiance", "lens_convergence",
        "lens_destiny", "lens_spare_1", "lens_spare_2", "lens_spare_3"
    };

    private static readonly string[] Pov6CraftingKeys =
    {
        "alloys", "glyphs", "uncut_gems", "awakening_chisels",
        "enchantment_scrolls"
    };

    private static readonly string[] UniqueClassKeys =
    {
        "unique_weapons", "unique_armour", "unique_accessories"
    };

    private readonly Dictionary<string, Sprite> _sprites =
        new(StringComparer.Ordinal);
    /// <summary>
    /// An empty texture list doubles as "not loaded", which triggers Load on the next Get.
    /// </summary>
    private readonly List<Texture2D> _textures = new();

    // Maps reuse the native treasure-map item icon.
    internal Sprite Get(string id)
    {
        if (id == "maps")
        {
            return ObjectDB.instance?.GetItemPrefab("PoV_TreasureMap_Meadows")
                       ?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() ??
                throw new InvalidDataException("Native treasure-map icon is unavailable.");
        }
        // If loading fails, Dispose empties both collections, so the next Get retries the whole
        // load.
        if (_textures.Count == 0) Load();
        if (!_sprites.TryGetValue(id, out Sprite sprite))
        {
            throw new ArgumentException("Unknown prophecy icon: " + id);
        }
        return sprite;
    }

    private void Load()
    {
        try
        {
            // Arguments: embedded resource, keys in row-major order from the top-left, grid
            // columns and rows, and minimum cell size in pixels.
            LoadAtlas("Beyond.Prophecies.Atlas.png", Keys, 4, 3, 256);
            LoadAtlas("Beyond.Prophecies.Equipment.png", EquipmentKeys, 6, 5, 128);
            LoadAtlas("Beyond.Prophecies.Progression.png", ProgressionKeys, 6, 4, 128);
            LoadAtlas("Beyond.Prophecies.Lenses.png", LensKeys, 4, 4, 256);
            LoadAtlas("Beyond.Prophecies.Uniques.png", new[] { "unique_gear", "unique_jewels" }, 2, 1, 256);
            LoadAtlas("Beyond.Prophecies.Pov6Crafting.png", Pov6CraftingKeys, 5, 1, 256);
            LoadAtlas("Beyond.Prophecies.UniqueClasses.png", UniqueClassKeys, 3, 1, 256);
        }
        catch
        {
            // Partial success is undone so a retry never collides with already-added keys in
            // Dictionary.Add.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Decodes one embedded PNG, checks its grid and adds one sprite per key. The texture is
    /// destroyed on failure and kept in _textures on success.
    /// </summary>
    private void LoadAtlas(string resource, string[] keys, int columns, int rows,
        int minimumCell)
    {
        using Stream stream = typeof(ProphecyIcons).Assembly.GetManifestResourceStream(resource) ??
            throw new InvalidDataException("Original prophecy artwork is missing: " + resource);
        using MemoryStream memory = new();
        stream.CopyTo(memory);

        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
        {
            name = "Beyond original prophecy symbols"
        };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        try
        {
            // The image must divide into square cells of 512 px or less, at least minimumCell,
            // with exactly one key per cell.
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), false) ||
                texture.width % columns != 0 || texture.height % rows != 0 ||
                texture.width / columns != texture.height / rows ||
                texture.width / columns < minimumCell || texture.width / columns > 512 ||
                keys.Length != columns * rows)
            {
                throw new InvalidDataException("The original prophecy icon atlas has invalid cells.");
            }

            int cell = texture.width / columns;
            for (int index = 0; index < keys.Length; index++)
            {
                // Unity texture rows start at the bottom, so key rows are flipped. Example: the
                // 4×3 atlas with 256 px cells puts index 5 at column 1, top row 1, giving rect
                // (256, 256).
                Rect bounds = new(index % columns * cell,
                    (rows - 1 - index / columns) * cell, cell, cell);
                Sprite sprite = Sprite.Create(texture, bounds,
                    new Vector2(.5f, .5f), pixelsPerUnit: 100f);
                sprite.name = "Beyond prophecy " + keys[index];
                _sprites.Add(keys[index], sprite);
            }
            // Sprites reference the texture, so it is finalised and its CPU copy dropped only
            // after every sprite exists.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _textures.Add(texture);
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Destroys every sprite and texture made so far and empties both collections; a later Get then
    /// loads them again.
    /// </summary>
    public void Dispose()
    {
        foreach (Sprite sprite in _sprites.Values)
        {
            if (sprite != null) UnityEngine.Object.Destroy(sprite);
        }
        _sprites.Clear();
        foreach (Texture2D texture in _textures)
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
        }
        _textures.Clear();
    }
}
