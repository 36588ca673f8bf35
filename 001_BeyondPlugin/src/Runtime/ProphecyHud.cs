/*
 * Draws a passive HUD column of up to four rows under the compact map, one per eligible prophecy
 * slot, each showing the selected reward's icon, a radial ring of progress toward the next charge,
 * and a ready-charge count. ProphecyHud.Tick is called from outside this file. It uses
 * ProphecyHudContext to find the map's bottom edge, rereads prophecy state every 0.2 seconds,
 * builds the overlay canvas on first need, paints rows, and positions the stack through
 * ProphecyHudLayout and CompactMapHudLayout. All view state is static and is reset when the
 * player, character ID or world changes. Any exception logs one warning, tears the view down and
 * waits two seconds before rebuilding. ProphecyIcons slices embedded atlases into sprites on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Hosts a ProphecyGiftEffect on a MonoBehaviour so it gets per-frame Tick calls; with no Owner
    /// both callbacks do nothing, and OnDestroy passes this host so the owner can tell which host
    /// went away.
    /// </summary>
    internal sealed class ProphecyGiftMotion : MonoBehaviour
    {
        internal ProphecyGiftEffect Owner;
        private void Update() => Owner?.Tick();
        private void OnDestroy() => Owner?.HostDestroyed(this);
    }

    internal static class ProphecyHud
    {
        private static GameObject _root;
        private static Canvas _canvas;
        private static RectTransform _stack;
        /// <summary>
        /// Component on _root whose OnDestroy reports back through ViewportDestroyed; it is
        /// compared by reference to ignore callbacks from roots already torn down.
        /// </summary>
        private static ProphecyHudLifetime _lifetime;
        private static Texture2D _ringTexture;
        private static Sprite _ringSprite;
        /// <summary>
        /// The player, character ID and world the cached rows were painted for; any change forces a
        /// full Hide(true) before reuse.
        /// </summary>
        private static Player _owner;
        private static long _character;
        private static long _world;
        /// <summary>
        /// Unscaled time of the next state read; between reads Tick only animates and repositions.
        /// </summary>
        private static float _pollAt;
        /// <summary>
        /// Unscaled time before which Tick does nothing after a failure.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Static and never cleared in this file, so only the first failure in the process is
        /// logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Number of rows painted at the last state read, reused by LayoutCached between reads; 0
        /// makes LayoutCached do nothing.
        /// </summary>
        private static int _visibleCount;
        private static readonly ProphecyIcons Icons = ProphecyIcons.Shared;
        /// <summary>
        /// Four Row views built once per canvas and reused; they are null until Build and again
        /// after DisposeView.
        /// </summary>
        private static readonly Row[] Rows = new Row[4];
        /// <summary>
        /// Packs eligible slot indices to the front: if only slots 1 and 3 are eligible, Slots
        /// starts [1, 3] and rows 0 and 1 show them.
        /// </summary>
        private static readonly int[] Slots = new int[4];
        private static readonly Color Gold = new Color(.94f, .79f, .43f, .96f);
        private static readonly Color Cyan = new Color(.66f, .91f, .96f);

        /// <summary>
        /// Null unless the root is active in the hierarchy and the canvas is enabled; a missing
        /// canvas makes the comparison false rather than throwing.
        /// </summary>
        internal static RectTransform VisibleRect => _root != null && _root.activeInHierarchy && _canvas?.enabled == true
            ? _stack : null;
        internal static void Tick()
        {
            try
            {
                // Without a usable map anchor, a ready XP bridge, or with the prophecy view open,
                // the HUD hides and forgets its owner, so its next appearance starts from a fresh
                // read.
                if (!ProphecyHudContext.TryGet(out var mapBottom) || !ProphecyXpBridge.Ready || ProphecyView.IsOpen)
                {
                    Hide(true);
                    return;
                }
                var player = Player.m_localPlayer;
                var net = ZNet.instance;
                if (player == null || net == null) { Hide(true); return; }
                var character = player.GetPlayerID();
                var world = net.GetWorldUID();
                // A zero player ID or world UID counts as no session, like a missing player.
                if (character == 0L || world == 0L) { Hide(true); return; }
                // Switching player, character or world wipes every row's cached icon and count and
                // zeroes _pollAt, so the new session is read on this same call.
                if (_owner != player || _character != character || _world != world)
                {
                    Hide(true);
                    _owner = player;
                    _character = character;
                    _world = world;
                }
                var now = Time.unscaledTime;
                // Pulse animation runs on every call, not only on reads, so the glow fades
                // smoothly between the 0.2-second polls.
                if (_canvas != null && _canvas.enabled)
                    foreach (var row in Rows) row?.Animate(now);
                if (now < _retryAt) return;
                // Between reads the stack is still repositioned from the cached row count, so it
                // follows the map and the screen size every call.
                if (now < _pollAt) { LayoutCached(mapBottom); return; }
                _pollAt = now + 0.2f;

                var state = ProphecyService.Get(player);
                int visible = 0;
                for (int slot = 0; slot < 4; slot++)
                    if (ProphecyHudRules.Eligible(state, slot)) Slots[visible++] = slot;
                _visibleCount = visible;
                // Hide(false) keeps the owner and row caches, so unchanged icons and counts need
                // not be reassigned when rows become eligible again.
                if (visible == 0) { Hide(false); return; }
                float pixelWidth = Screen.width, pixelHeight = Screen.height;
                if (pixelWidth <= 0 || pixelHeight <= 0) { Hide(false); return; }
                var layout = new ProphecyHudLayout(pixelWidth, pixelHeight, mapBottom, visible);
                // Build returns false while Jotunn's GUI or font is not ready; _pollAt has already
                // advanced, so the build is retried on the next read.
                if (_canvas == null && !Build()) return;
                for (int row = 0; row < Rows.Length; row++)
                {
                    var target = Rows[row];
                    if (row >= visible) { target.Hide(); continue; }
                    var slot = Slots[row];
                    // A slot that passed Eligible but has no selected recipe throws, which the
                    // catch below turns into teardown and a delayed retry.
                    var recipe = state.SelectedRecipe(slot) ?? throw new InvalidOperationException("Selected prophecy recipe is missing.");
                    target.Paint(layout.RowY(row), ProphecyCatalogue.Reward(recipe.RewardId).IconId, recipe);
                }
                LayoutCached(mapBottom);
            }
            catch (Exception exception)
            {
                Warn(exception);
                DisposeView();
                _retryAt = Time.unscaledTime + 2f;
            }
        }

        /// <summary>
        /// Scales the canvas to the screen and asks CompactMapHudLayout for a pixel frame of the
        /// scaled stack size; without a frame the HUD hides but keeps its caches. This is the only
        /// place that enables the root and canvas.
        /// </summary>
        private static void LayoutCached(float mapBottom)
        {
            if (_canvas == null || _stack == null || _visibleCount == 0) return;
            float pixelWidth = Screen.width, pixelHeight = Screen.height;
            if (pixelWidth <= 0 || pixelHeight <= 0) { Hide(false); return; }
            var layout = new ProphecyHudLayout(pixelWidth, pixelHeight, mapBottom, _visibleCount);
            if (!CompactMapHudLayout.TryProphecy(ProphecyHudLayout.Width * layout.Scale,
                    layout.Height * layout.Scale, out var frame)) { Hide(false); return; }
            _canvas.scaleFactor = layout.Scale;
            // The stack is anchored and pivoted at the canvas's top-right corner, so the pixel
            // frame is turned into offsets from that corner in canvas units: at 1920x1080 (scale
            // 1) a frame with Right 1900 and Top 300 gives anchoredPosition (-20, -300).
            _stack.anchorMin = _stack.anchorMax = _stack.pivot = Vector2.one;
            _stack.anchoredPosition = new Vector2((frame.Right - pixelWidth) / layout.Scale,
                -frame.Top / layout.Scale);
            _stack.sizeDelta = new Vector2(ProphecyHudLayout.Width, layout.Height);
            _root.SetActive(true);
            _canvas.enabled = true;
        }

        private static bool Build()
        {
            // Both Jotunn's front GUI and its font must exist; the font is assigned to every row's
            // count text.
            if (GUIManager.CustomGUIFront == null || GUIManager.Instance.AveriaSerifBold == null) return false;
            _root = new GameObject("Beyond passive prophecy HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            // Layer 5 is Unity's built-in UI layer; every object created here uses it.
            _root.layer = 5;
            _root.SetActive(false);
            _lifetime = _root.AddComponent<ProphecyHudLifetime>();
            _canvas = _root.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 1001;
            _canvas.referencePixelsPerUnit = 100f;
            // The root starts inactive with the canvas disabled; LayoutCached turns both on only
            // after a frame has been found.
            _canvas.enabled = false;
            var group = _root.GetComponent<CanvasGroup>();
            // The HUD never takes clicks or blocks raycasts to UI beneath it.
            group.interactable = false;
            group.blocksRaycasts = false;
            _stack = new GameObject("Selected prophecies", typeof(RectTransform)) { layer = 5 }.transform as RectTransform;
            _stack.SetParent(_root.transform, false);
            // The ring sprite must exist before the rows, which all share it.
            MakeRing();
            for (int i = 0; i < Rows.Length; i++) Rows[i] = new Row(i, _stack, _ringSprite);
            return true;
        }

        /// <summary>
        /// Creates a child Image that ignores raycasts and masks; a null sprite is allowed and used
        /// for the icon until Paint assigns one.
        /// </summary>
        private static Image Image(Transform parent, string name, Sprite sprite, Color color)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 }
                .GetComponent<Image>();
            image.transform.SetParent(parent, false);
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            image.maskable = false;
            return image;
        }

        /// <summary>
        /// Builds a 64x64 anti-aliased white ring. Alpha is clamp(31 - d) × clamp(d - 27) for each
        /// pixel centre's distance d from the middle: opaque from 28 to 30, fading over one pixel
        /// on each side, and clear elsewhere. For example, d = 27.5 gives 1 × 0.5, about half
        /// alpha.
        /// </summary>
        private static void MakeRing()
        {
            _ringTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { name = "Beyond owned prophecy progress ring", filterMode = FilterMode.Bilinear,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var pixels = new Color32[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float dx = x + 0.5f - 32f, dy = y + 0.5f - 32f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float coverage = Mathf.Clamp01(31f - distance) * Mathf.Clamp01(distance - 27f);
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
            }
            _ringTexture.SetPixels32(pixels);
            // Uploads the pixels and drops the CPU-side copy; the texture cannot be read or edited
            // afterwards.
            _ringTexture.Apply(false, true);
            _ringSprite = Sprite.Create(_ringTexture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
            _ringSprite.name = "Beyond owned prophecy progress ring";
            _ringSprite.hideFlags = HideFlags.DontSave;
        }

        /// <summary>
        /// Places a rect by its top-left corner with y measured downward, so a positive y moves it
        /// down inside the parent.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Always disables the canvas. With forgetOwner it also zeroes the visible count, and if
        /// any owner, character or world was recorded it clears them, zeroes _pollAt and forgets
        /// every row's cached icon and count. Without it only the pulses are reset, and only if the
        /// canvas had been showing.
        /// </summary>
        private static void Hide(bool forgetOwner)
        {
            if (forgetOwner) _visibleCount = 0;
            var wasShown = _canvas != null && _canvas.enabled;
            if (_canvas != null) _canvas.enabled = false;
            if (wasShown && !forgetOwner)
                foreach (var row in Rows) row?.ResetPulse();
            if (forgetOwner && (_owner != null || _character != 0L || _world != 0L))
            {
                _owner = null;
                _character = _world = 0L;
                _pollAt = 0;
                for (int i = 0; i < Rows.Length; i++)
                {
                    Rows[i]?.Forget();
                    Slots[i] = 0;
                }
            }
        }

        /// <summary>
        /// Tears down the whole view so the next read calls Build again. The statics are cleared
        /// before the root is destroyed, so the root's ProphecyHudLifetime.OnDestroy no longer
        /// matches _lifetime and does nothing. Row objects are children of the root and go with it;
        /// _retryAt is left as it is.
        /// </summary>
        private static void DisposeView()
        {
            // Hide can touch already-destroyed Unity objects, so its failure is only logged and
            // teardown continues.
            try { Hide(true); } catch (Exception exception) { Warn(exception); }
            _owner = null;
            _character = _world = 0L;
            _pollAt = 0f;

            var root = _root;
            _root = null;
            _canvas = null;
            _stack = null;
            _lifetime = null;
            try { if (root != null) root.SetActive(false); }
            catch (Exception exception) { Warn(exception); }
            DestroyOwned(root);

            for (int i = 0; i < Rows.Length; i++)
            {
                Rows[i] = null;
                Slots[i] = 0;
            }

            DestroyOwned(_ringSprite);
            DestroyOwned(_ringTexture);
            _ringSprite = null;
            _ringTexture = null;
        }

        /// <summary>
        /// Unity's overloaded null check skips assets that are already destroyed; any other failure
        /// is only logged.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object asset)
        {
            try { if (asset != null) UnityEngine.Object.Destroy(asset); }
            catch (Exception exception) { Warn(exception); }
        }

        /// <summary>
        /// Runs when the HUD root is destroyed from outside. Callbacks from earlier roots are
        /// ignored, and _root is cleared first so DisposeView does not try to deactivate or destroy
        /// the dead object.
        /// </summary>
        internal static void ViewportDestroyed(ProphecyHudLifetime lifetime)
        {
            if (!ReferenceEquals(_lifetime, lifetime)) return;
            _root = null;
            DisposeView();
        }
        private static void Warn(Exception error)
        {
            if (_warned) return;
            _warned = true;
            // Logs only the innermost exception's message.
            UnityEngine.Debug.LogWarning("Beyond optional prophecy HUD hidden: " + error.GetBaseException().Message);
        }
        /// <summary>
        /// Full teardown that also clears the retry delay, so the next Tick can rebuild at once;
        /// the shared icon cache is not disposed here.
        /// </summary>
        internal static void Dispose()
        {
            DisposeView();
            _pollAt = _retryAt = 0f;
        }

        /// <summary>
        /// One HUD row. It caches the last icon ID and charge count so the sprite and text are
        /// reassigned only on change; "" and -1 mean nothing painted yet.
        /// </summary>
        private sealed class Row
        {
            private readonly GameObject _root;
            private readonly RectTransform _rect;
            private readonly Image _progress;
            private readonly Image _icon;
            private readonly Image _glow;
            private readonly Text _count;
            private readonly ProphecyChargePulse _pulse = new ProphecyChargePulse();
            private string _iconId = "";
            private int _charges = -1;

            /// <summary>
            /// Children are added in draw order (glow, track, progress, icon, count), so each later
            /// sibling renders above the earlier ones.
            /// </summary>
            internal Row(int index, Transform parent, Sprite ring)
            {
                _root = new GameObject("Prophecy HUD row " + (index + 1), typeof(RectTransform)) { layer = 5 };
                _root.transform.SetParent(parent, false);
                _rect = (RectTransform)_root.transform;
                _glow = Image(_root.transform, "New ready charge glow", ring, new Color(1f, .79f, .28f, 0f));
                // The glow is 6 units larger than the 44-unit ring and offset by 3, so it extends
                // evenly around it and starts fully transparent.
                Place(_glow.rectTransform, -3f, -3f, 50f, 50f);
                var track = Image(_root.transform, "Next charge track", ring, new Color(.24f, .28f, .33f, .78f));
                _progress = Image(_root.transform, "Next charge progress", ring, Gold);
                // A radial fill from the top, clockwise, so fillAmount 0.25 covers the ring's
                // upper-right quarter.
                _progress.type = UnityEngine.UI.Image.Type.Filled;
                _progress.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
                _progress.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
                _progress.fillClockwise = true;
                _progress.fillAmount = 0f;
                _icon = Image(_root.transform, "Selected reward", null, Color.white);
                _icon.preserveAspect = true;
                Place(track.rectTransform, 0f, 0f, ProphecyHudLayout.RingSide, ProphecyHudLayout.RingSide);
                Place(_progress.rectTransform, 0f, 0f, ProphecyHudLayout.RingSide, ProphecyHudLayout.RingSide);
                // Centres the 32-unit icon in the 44-unit ring: (44 - 32) / 2 = 6 on each side.
                float inset = (ProphecyHudLayout.RingSide - ProphecyHudLayout.IconSide) / 2f;
                Place(_icon.rectTransform, inset, inset, ProphecyHudLayout.IconSide, ProphecyHudLayout.IconSide);

                var countObject = new GameObject("Ready charges", typeof(RectTransform), typeof(Text)) { layer = 5 };
                countObject.transform.SetParent(_root.transform, false);
                _count = countObject.GetComponent<Text>();
                _count.font = GUIManager.Instance.AveriaSerifBold;
                _count.fontSize = 18;
                _count.alignment = TextAnchor.LowerRight;
                _count.color = Cyan;
                _count.supportRichText = false;
                _count.raycastTarget = false;
                _count.maskable = false;
                _count.resizeTextForBestFit = false;
                _count.horizontalOverflow = HorizontalWrapMode.Overflow;
                _count.verticalOverflow = VerticalWrapMode.Overflow;
                var shadow = countObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, .85f);
                shadow.effectDistance = new Vector2(1f, -1f);
                // Starts just right of the ring at x 48 and spans 34 units, ending at the row's
                // 82-unit width; y 24 plus height 20 puts its bottom level with the ring's bottom
                // edge.
                Place(_count.rectTransform, 48f, 24f, ProphecyHudLayout.CountWidth, 20f);
                // Rows stay inactive until their first Paint.
                _root.SetActive(false);
            }

            /// <summary>
            /// Lays the row at its vertical offset and updates it from the recipe. Icons.Get and
            /// ProphecyHudRules.Count may throw for an unknown icon or a count outside 0..99, which
            /// Tick's catch handles. The pulse is fed the recipe ID and charge count, then the
            /// colours are applied immediately.
            /// </summary>
            internal void Paint(float y, string iconId, ProphecyRecipe recipe)
            {
                Place(_rect, 0f, y, ProphecyHudLayout.Width, ProphecyHudLayout.RingSide);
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
                _pulse.Observe(recipe.Id, recipe.Charges, Time.unscaledTimeAsDouble);
                Animate(Time.unscaledTimeAsDouble);
                _root.SetActive(true);
            }

            /// <summary>
            /// Maps the pulse strength onto colours: at 0 the glow is transparent and the ring and
            /// count return to gold and cyan. At 1 the glow reaches alpha 0.65, the ring is 70% of
            /// the way to pale gold, and the count is fully gold.
            /// </summary>
            internal void Animate(double now)
            {
                float strength = _pulse.Strength(now);
                if (_glow != null) _glow.color = new Color(1f, .79f, .28f, strength * .65f);
                if (_progress != null) _progress.color = Color.Lerp(Gold, new Color(1f, .93f, .66f), strength * .7f);
                if (_count != null) _count.color = Color.Lerp(Cyan, Gold, strength);
            }

            internal void ResetPulse()
            {
                _pulse.Reset();
                Animate(Time.unscaledTimeAsDouble);
            }

            /// <summary>
            /// Resetting the pulse first means a reused row never reappears still glowing.
            /// </summary>
            internal void Hide()
            {
                ResetPulse();
                if (_root != null) _root.SetActive(false);
            }

            /// <summary>
            /// Clears the caches as well as the visuals, so the next Paint reassigns the sprite and
            /// count text even when they match the old values.
            /// </summary>
            internal void Forget()
            {
                Hide();
                _iconId = "";
                _charges = -1;
                if (_icon != null) _icon.sprite = null;
                if (_progress != null) _progress.fillAmount = 0f;
                if (_count != null) _count.text = "";
            }
        }
    }

    /// <summary>
    /// Added to the HUD root so that its destruction from outside drops the static references
    /// through ViewportDestroyed.
    /// </summary>
    internal sealed class ProphecyHudLifetime : MonoBehaviour
    {
        private void OnDestroy() => ProphecyHud.ViewportDestroyed(this);
    }

    internal static class ProphecyHudContext
    {
        /// <summary>
        /// Fails, with the output at 0, when there is no local player, network or scene, the player
        /// is dead, teleporting or in a cutscene, the client is preparing, or RiftMapHud refuses.
        /// It then takes the Rift walk's map or the runtime's and requires it to be active, to have
        /// bounds, and to have a finite bottom edge within [0, Screen.height).
        /// </summary>
        internal static bool TryGet(out float mapBottomFromTopPixels)
        {
            mapBottomFromTopPixels = 0f;
            var player = Player.m_localPlayer;
            var runtime = BeyondPlugin.Instance?.Runtime;
            var riftWalk = BeyondPlugin.Instance?.RiftWalk;
            if (player == null || ZNet.instance == null || ZNetScene.instance == null || player.IsDead()
                || player.IsTeleporting() || player.InCutscene() || runtime?.Client?.Preparing == true
                || !RiftMapHud.CanShow(runtime?.Client?.MenuOwnsInput == true)) return false;
            // While a Rift walk is busy or inside, anchor beneath the Rift's compact map.
            RectTransform map;
            if (riftWalk?.BusyLocal == true || riftWalk?.Inside == true)
            {
                if (!riftWalk.TryProphecyHudMap(out map)) return false;
            }
            else if (runtime == null || !runtime.TryProphecyHudMap(out map)) return false;
            if (map == null || !map.gameObject.activeInHierarchy) return false;
            if (!CompactMapHudLayout.TryBounds(map, out var mapFrame)) return false;
            mapBottomFromTopPixels = mapFrame.Bottom;
            return float.IsFinite(mapBottomFromTopPixels) && mapBottomFromTopPixels >= 0f
                && mapBottomFromTopPixels < Screen.height;
        }
    }

    /// <summary>
    /// Layout in canvas units. Scale is the screen height over 1080, clamped to 0.75..2: 1440 px
    /// gives 1.333, 720 px gives 0.75. Stack height is the rows plus the gaps between them: three
    /// rows are 2 × 54 + 44 = 152. The constructor throws for non-finite or non-positive screen
    /// sizes, a negative or non-finite map edge, or a count outside 0..4.
    /// </summary>
    internal readonly struct ProphecyHudLayout
    {
        internal const float RingSide = 44f;
        internal const float IconSide = 32f;
        internal const float RowPitch = 54f;
        internal const float CountWidth = 34f;
        internal const float CountFont = 18f;
        internal const float RightMargin = 12f;
        internal const float Gap = 12f;
        internal const float Width = 82f;
        internal const float BottomReserve = 100f;
        internal readonly float Scale, TopFromScreenTop, Height;
        internal readonly bool Fits;
        internal ProphecyHudLayout(float pixelWidth, float pixelHeight, float mapBottomFromTopPixels, int count)
        {
            if (!float.IsFinite(pixelWidth) || pixelWidth <= 0f || !float.IsFinite(pixelHeight)
                || pixelHeight <= 0f || !float.IsFinite(mapBottomFromTopPixels)
                || mapBottomFromTopPixels < 0f || count < 0 || count > 4) throw new ArgumentOutOfRangeException();
            Scale = Math.Max(.75f, Math.Min(2f, pixelHeight / 1080f));
            // Converts the map's pixel bottom into canvas units and adds 12 below it: at scale 1
            // with the map ending at 300 px, the top is 312.
            TopFromScreenTop = mapBottomFromTopPixels / Scale + 12f;
            Height = count == 0 ? 0f : (count - 1) * RowPitch + RingSide;
            // At 1080p with the map ending at 300 px and four rows: 312 + 206 + 100 = 618 ≤ 1080,
            // and 94 ≤ 1920, so it fits.
            Fits = count > 0 && (Width + RightMargin) * Scale <= pixelWidth
                && (TopFromScreenTop + Height + BottomReserve) * Scale <= pixelHeight;
        }
        /// <summary>
        /// Rows are 54 units apart from the stack top: 0, 54, 108 and 162.
        /// </summary>
        internal float RowY(int index)
        {
            if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index));
            return index * RowPitch;
        }
    }

    internal static class ProphecyHudRules
    {
        /// <summary>
        /// A slot shows only when it is unlocked and has a non-empty reward ID.
        /// </summary>
        internal static bool Eligible(ProphecyProgress state, int slot)
        { return state.IsSlotUnlocked(slot) && state.Slots[slot].RewardId.Length > 0; }
        /// <summary>
        /// The decimal result from ChargePercentage is divided by 100 to get the ring's fill, e.g.
        /// 37.5 becomes 0.375; Paint still clamps it to 0..1.
        /// </summary>
        internal static float Fraction(ProphecyRecipe recipe)
        {
            return (float)(ProphecyPanelLayout.ChargePercentage(recipe.ProgressUnits, recipe.Remainder,
                10000, ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId)) / 100m);
        }
        internal static string Count(int charges)
        {
            // Accepts 0..99 and formats with the invariant culture, so 3 becomes "3x"; other
            // values throw.
            if (charges < 0 || charges > 99) throw new ArgumentOutOfRangeException(nameof(charges));
            return charges.ToString(CultureInfo.InvariantCulture) + "x";
        }
    }

    /// <summary>
    /// Sprites for reward icons, sliced from embedded PNG atlases the first time a non-map icon is
    /// requested. Every sprite and texture is owned by the instance and destroyed by Dispose.
    /// </summary>
    internal sealed class ProphecyIcons : IDisposable
    {
        /// <summary>
        /// Single instance used by every HUD row.
        /// </summary>
        internal static readonly ProphecyIcons Shared = new ProphecyIcons();
        /// <summary>
        /// Each key array names its atlas cells in row-major order from the top-left, and its
        /// length must equal the atlas's columns × rows or LoadAtlas throws.
        /// </summary>
        private static readonly string[] Keys = { "runes", "staves", "blades", "bows", "armour", "jewels",
            "clear", "swift", "deep", "kindred", "keen", "favor" };
        private static readonly string[] EquipmentKeys = { "one_handed", "two_handed", "paired", "axes", "clubs",
            "polearms", "spears", "fist_weapons", "crossbows", "elemental_staves", "blood_staves", "sceptres", "pickaxes",
            "bombs", "traps", "torches", "shields", "helmets", "chest_armour", "leg_armour", "capes",
            "trinkets", "rings", "belts", "quivers", "utility", "knives", "swords", "tools", "weapons" };
        private static readonly string[] ProgressionKeys = { "arming_swords", "greatswords", "daggers", "dual_knives",
            "hand_axes", "battleaxes", "dual_axes", "dual_swords", "hand_clubs", "sledgehammers", "bucklers", "round_shields", "tower_shields", "sigils",
            "echo", "ardent", "focused", "prismatic", "abundance", "radiance", "destiny", "waypoint", "locked", "claimed" };
        private static readonly string[] LensKeys = { "lens_clear", "lens_swift", "lens_deep", "lens_kindred",
            "lens_keen", "lens_echo", "lens_ardent", "lens_focused", "lens_prismatic", "lens_abundance",
            "lens_radiance", "lens_convergence", "lens_destiny", "lens_spare_1", "lens_spare_2", "lens_spare_3" };
        private static readonly string[] Pov6CraftingKeys = { "alloys", "glyphs", "uncut_gems",
            "awakening_chisels", "enchantment_scrolls" };
        private static readonly string[] UniqueClassKeys = { "unique_weapons", "unique_armour", "unique_accessories" };
        /// <summary>
        /// Keys must be unique across all atlases; Dictionary.Add throws on a repeat, which aborts
        /// the whole load.
        /// </summary>
        private readonly Dictionary<string, Sprite> _sprites = new(StringComparer.Ordinal);
        /// <summary>
        /// Owned textures; an empty list also means the atlases still need loading.
        /// </summary>
        private readonly List<Texture2D> _textures = new();
        /// <summary>
        /// "maps" is looked up on each call from the game's treasure-map item icon and throws if
        /// unavailable. Any other ID loads the atlases on first use and throws for an unknown key.
        /// </summary>
        internal Sprite Get(string id)
        {
            if (id == "maps")
            {
                var drop = ObjectDB.instance?.GetItemPrefab("PoV_TreasureMap_Meadows")
                    ?.GetComponent<ItemDrop>();
                return drop?.m_itemData?.GetIcon()
                    ?? throw new InvalidDataException("Native treasure-map icon is unavailable.");
            }
            if (_textures.Count == 0) Load();
            return _sprites.TryGetValue(id, out var value) ? value
                : throw new ArgumentException("Unknown prophecy icon: " + id);
        }

        /// <summary>
        /// Loads all atlases in turn. On any failure everything already loaded is destroyed and
        /// cleared before the exception is rethrown, so the next Get starts the load again from
        /// scratch.
        /// </summary>
        private void Load()
        {
            try
            {
                LoadAtlas("Beyond.Prophecies.Atlas.png", Keys, 4, 3, 256);
                LoadAtlas("Beyond.Prophecies.Equipment.png", EquipmentKeys, 6, 5, 128);
                LoadAtlas("Beyond.Prophecies.Progression.png", ProgressionKeys, 6, 4, 128);
                LoadAtlas("Beyond.Prophecies.Lenses.png", LensKeys, 4, 4, 256);
                LoadAtlas("Beyond.Prophecies.Uniques.png", new[] { "unique_gear", "unique_jewels" }, 2, 1, 256);
                LoadAtlas("Beyond.Prophecies.Pov6Crafting.png", Pov6CraftingKeys, 5, 1, 256);
                LoadAtlas("Beyond.Prophecies.UniqueClasses.png", UniqueClassKeys, 3, 1, 256);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Decodes one embedded PNG and checks that it splits into square cells of whole pixels, at
        /// least minimumCell and at most 512 wide, one per key. Texture rows start at the bottom,
        /// so cell rows are flipped: in the 4x3, 256-pixel atlas, key 5 sits at x 256, y (3 - 1 -
        /// 1) × 256 = 256.
        /// </summary>
        private void LoadAtlas(string resource, string[] keys, int columns, int rows, int minimumCell)
        {
            using var stream = typeof(ProphecyIcons).Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidDataException("Original prophecy artwork is missing: " + resource);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The 2x2 size is replaced by the image's own size when LoadImage succeeds.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            { name = "Beyond original prophecy symbols", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            try
            {
                if (!texture.LoadImage(memory.ToArray(), false) || texture.width % columns != 0
                    || texture.height % rows != 0 || texture.width / columns != texture.height / rows
                    || texture.width / columns < minimumCell || texture.width / columns > 512
                    || keys.Length != columns * rows) throw new InvalidDataException("The original prophecy icon atlas has invalid cells.");
                int side = texture.width / columns;
                for (int i = 0; i < keys.Length; i++)
                {
                    var rect = new Rect((i % columns) * side, (rows - 1 - i / columns) * side, side, side);
                    var sprite = Sprite.Create(texture, rect, new Vector2(.5f, .5f), 100f);
                    sprite.name = "Beyond prophecy " + keys[i];
                    _sprites.Add(keys[i], sprite);
                }
                // Made non-readable only after the sprites have been cut from it.
                texture.Apply(false, true);
                _textures.Add(texture);
            }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }

        /// <summary>
        /// Destroys every sprite and texture and clears both collections, so a later Get loads the
        /// atlases again.
        /// </summary>
        public void Dispose()
        {
            foreach (var sprite in _sprites.Values) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            _sprites.Clear();
            foreach (var texture in _textures) if (texture != null) UnityEngine.Object.Destroy(texture);
            _textures.Clear();
        }
    }
}
