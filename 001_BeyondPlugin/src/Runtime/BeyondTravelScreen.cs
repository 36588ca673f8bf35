/*
 * Overlays Beyond's own travel artwork on the game's native loading plate while the local player
 * travels. Begin records who is travelling and where to. A Harmony postfix on the HUD's
 * black-screen update then calls Update every frame, which lets the shared TravelPresentation
 * scope decide visibility, builds the UI tree lazily under the loading plate and refreshes the
 * picture and captions at most 30 times a second. Ordinary trips show an embedded illustration
 * cropped to the screen, while rift trips show RiftTravelIllustration, a mesh drawn in code. Any
 * exception in Update disables the overlay until Reset, leaving the native plate showing.
 */
using System;
using System.IO;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal static class BeyondTravelScreen
{
    /// <summary>
    /// Begin starts this scope, Update advances it each frame, and Reset or a failure clears it;
    /// its Active and IsRift flags gate all drawing below.
    /// </summary>
    private static readonly TravelPresentation Scope = new();
    private static Player _player;
    private static string _travelKind = "";
    private static GameObject _root;
    private static RawImage _art;
    private static RiftTravelIllustration _riftArt;
    private static Text _destination;
    private static Text _status;
    /// <summary>
    /// The two textures are kept when _root is destroyed and rebuilt, so a new tree reuses them;
    /// only Reset destroys them.
    /// </summary>
    private static Texture2D _texture;
    private static Texture2D _shade;
    /// <summary>
    /// Both are unscaled times, so the refresh throttle and the dot animation keep running when the
    /// game's time scale is changed.
    /// </summary>
    private static float _started, _next;
    private static int _travelFloor;
    /// <summary>
    /// Set by any exception in Update and cleared only by Reset; while it is set, no UI is built or
    /// refreshed.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// Ignores remote players and runs with a null graphics device, so no UI is prepared where
    /// nothing can be drawn. Calling it again restarts the timer and replaces kind and floor.
    /// </summary>
    internal static void Begin(Player player, string kind, int floor = 0)
    {
        if (player == null || player != Player.m_localPlayer
            || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        _player = player;
        Scope.Begin(player.GetInstanceID(), true, kind, floor);
        _travelKind = kind; _travelFloor = floor;
        _started = Time.unscaledTime; _next = 0f;
    }

    internal static void Update(Hud hud, Player player)
    {
        if (!Scope.Active) return;
        try
        {
            // Collects the conditions under which the trip should no longer be presented: a
            // different, dead or sleeping player, no scene, shutdown, or waiting for respawn. The
            // result is handed to Scope.Update rather than acted on here.
            var invalid = player == null || player != _player || player != Player.m_localPlayer
                || ZNetScene.instance == null || player.IsDead() || player.IsSleeping()
                || Game.instance == null || Game.instance.IsShuttingDown()
                || Game.instance.WaitingForRespawn();
            var loading = hud.m_loadingScreen;
            // With no loading plate there is nothing to attach to, so the overlay is hidden but
            // the scope stays active.
            if (loading == null)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }

            // Scope.Update receives the teleport flag and the plate's visibility and alpha. A
            // false result hides the overlay, and if the scope has also ended, the player
            // reference is dropped.
            if (!Scope.Update(player == null ? 0 : player.GetInstanceID(),
                    player != null && player.IsTeleporting(), loading.gameObject.activeInHierarchy,
                    loading.alpha, invalid))
            {
                if (_root != null) _root.SetActive(false);
                if (!Scope.Active) _player = null;
                return;
            }
            // After a failure, a later Begin still drives the scope, but the UI is not rebuilt
            // until Reset.
            if (_failed) return;

            // Rebuilds when the HUD's loading plate has been replaced, so the overlay never stays
            // under a stale parent.
            if (_root == null || _root.transform.parent != loading.transform)
            {
                if (_root != null)
                    UnityEngine.Object.Destroy(_root);
                Create(loading.transform);
            }

            _root.SetActive(true);
            // Kept as the plate's last child so it draws over any other content under the same
            // parent.
            if (_root.transform.GetSiblingIndex() != loading.transform.childCount - 1)
                _root.transform.SetAsLastSibling();
            // Activation and ordering above run every frame, while layout and text refresh at most
            // once every 1/30 s.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f / 30f;
            var age = Time.unscaledTime - _started;
            var bounds = ((RectTransform)_root.transform).rect;
            var rift = Scope.IsRift;
            _art.gameObject.SetActive(!rift);
            _riftArt.gameObject.SetActive(rift);
            if (!rift)
            {
                // Cover-fit crop: box is the screen aspect (at least .1, height floored at 1) and
                // art is the texture aspect. For a 1920x1080 screen (box 1.778) and a 2048x1024
                // image (art 2.0), fitX is .889 and fitY is 1, giving a uvRect at x .056 with
                // width .889. The sides are trimmed equally and the image fills the screen
                // unstretched.
                var box = Mathf.Max(.1f, bounds.width / Mathf.Max(1f, bounds.height));
                var art = (float)_texture.width / _texture.height;
                var fitX = box < art ? box / art : 1f;
                var fitY = box > art ? art / box : 1f;
                _art.uvRect = new Rect((1f - fitX) * .5f, (1f - fitY) * .5f, fitX, fitY);
            }
            _destination.text = Destination(_travelKind, _travelFloor);
            // The cast truncates before the modulo, so the dot count cycles 1, 2, 3, each lasting
            // about 1.43 s. At age 2 s, (int)1.4 is 1, 1 % 3 is 1, and the text shows two dots.
            _status.text = L.Format("{0}{1}", rift
                ? L.Text("Crossing the fracture")
                : L.Text("Crossing the veil"), new string('.', 1 + (int)(age * .7f) % 3));
        }
        catch (Exception exception)
        {
            // The failure is sticky and the scope is cleared, so a broken asset is logged once
            // rather than every frame.
            _failed = true;
            Scope.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            UnityEngine.Debug.LogWarning("Beyond travel artwork unavailable; native loading/travel retained: " + exception.Message);
        }
    }

    /// <summary>
    /// Chooses the caption by kind first and floor second. Quest floors 1 and 2 have their own
    /// titles and every other quest floor shares a third; a rift shows its tier only when
    /// RiftTierProfile accepts it. An unrecognised kind with floor 25 shows FLOOR 20 because of the
    /// cap, and floor 0 or below falls through to the trial title.
    /// </summary>
    private static string Destination(string kind, int floor)
    {
        var title = kind == "quest" && floor == 1 ? L.Text("THE LAST SHIFT"):
            (kind == "quest" && floor == 2 ? L.Text("THE BROKEN SEAL") :
            (kind == "quest" ? L.Text("THE HEART BELOW") :
            (kind == "rift" ? (RiftTierProfile.IsValidTier(floor)
                ? L.Format("ASTRAL RIFT · TIER {0}", floor) : L.Text("ASTRAL RIFT")) :
            (kind is "rift-return" or "return" ? L.Text("RETURNING TO MIDGARD") :
            (kind == "shop" ? L.Text("THE TRADER REFUGE") :
            (kind == "realm" ? L.Text("THE OTHER SIDE") :
            (floor > 0 ? L.Format("FLOOR {0}", Math.Min(20, floor)) :
                L.Text("THE TRIAL"))))))));
        return title;
    }

    /// <summary>
    /// Creates a UI-layer child stretched between the given anchors with zero offsets, so its rect
    /// follows the parent. Passing worldPositionStays false keeps it from carrying a world-space
    /// offset into the canvas.
    /// </summary>
    private static GameObject Node(string name, Transform parent, Vector2 min, Vector2 max)
    {
        GameObject n = new("Beyond " + name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") };
        n.transform.SetParent(parent, false);
        var r = (RectTransform)n.transform;
        r.anchorMin = min; r.anchorMax = max; r.offsetMin = r.offsetMax = Vector2.zero;
        return n;
    }

    private static void Create(Transform parent)
    {
        // The embedded illustration is decoded once and kept across rebuilds. Missing data, or a
        // size outside 1024–4096 wide or over 2048 high, throws, and Update's catch turns that
        // into the sticky failure.
        if (_texture == null)
        {
            using var stream = typeof(BeyondTravelScreen).Assembly
                .GetManifestResourceStream("Beyond.Travel.CosmicPassage.png") ??
                throw new InvalidDataException("Missing Beyond passage art.");
            using MemoryStream bytes = new();
            stream.CopyTo(bytes);
            _texture = new(2, 2, TextureFormat.RGBA32, false) { name = "Beyond gate-travel illustration", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            if (!_texture.LoadImage(bytes.ToArray(), true) || _texture.width < 1024 ||
                _texture.width > 4096 || _texture.height > 2048)
                throw new InvalidDataException("Invalid travel art dimensions.");
        }

        _root = Node("gate journey", parent, Vector2.zero, Vector2.one);
        // Starts hidden so that Update activates it only after the scope approves the frame. The
        // CanvasGroup below stops the overlay from catching input.
        _root.SetActive(false);
        var group = _root.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false; group.interactable = false;
        _art = Node("passage illustration", _root.transform, Vector2.zero, Vector2.one).AddComponent<RawImage>();
        _art.texture = _texture;
        _art.raycastTarget = false;
        _riftArt = Node("fractured vault illustration", _root.transform, Vector2.zero,
            Vector2.one).AddComponent<RiftTravelIllustration>();
        _riftArt.raycastTarget = false;
        // Builds a vertical gradient for the caption backing. Texel row y has alpha (1 - y/63)^1.6
        // * .94, so row 0 at the bottom is .94, row 32 is about .30, and row 63 is fully clear.
        if (_shade == null)
        {
            _shade = new(1, 64, TextureFormat.RGBA32, false) { name = "Beyond travel text shade", wrapMode = TextureWrapMode.Clamp };
            Color[] gradient = new Color[64];
            for (int y = 0; y < 64; y++) gradient[y] = new(.008f, .006f, .025f, Mathf.Pow(1f - y / 63f, 1.6f) * .94f);
            _shade.SetPixels(gradient);
            _shade.Apply(false, true);
        }
        // Covers the lower 40% of the screen, where the three labels sit.
        var quiet = Node("quiet text backing", _root.transform, Vector2.zero, new(1f, .4f))
            .AddComponent<RawImage>();
        quiet.texture = _shade;
        quiet.raycastTarget = false;
        // The labels must be made after _root exists, because Label parents to it.
        Label("Beyond title", .205f, 64, 84f, new(.92f, .9f, 1f)).text = L.Text("B E Y O N D");
        _destination = Label("journey destination", .139f, 26, 42f, new(.79f, .76f, .95f));
        _status = Label("journey activity", .087f, 19, 34f, new(.69f, .69f, .82f));
    }

    /// <summary>
    /// Minimum and maximum anchors share one y, so each label is a strip spanning 4%–96% of the
    /// width, centred at that height, with sizeDelta supplying its pixel height. Best fit may
    /// shrink the text to 16, or to size when size is smaller.
    /// </summary>
    internal static Text Label(string name, float anchor, int size, float height, Color color)
    {
        var text = Node(name, _root.transform, new(.04f, anchor), new(.96f, anchor)).AddComponent<Text>();
        text.font = GUIManager.Instance.NorseBold; text.fontSize = size;
        text.resizeTextForBestFit = true; text.resizeTextMinSize = Mathf.Min(16, size);
        text.resizeTextMaxSize = size;
        text.alignment = TextAnchor.MiddleCenter; text.color = color; text.raycastTarget = false;
        text.rectTransform.sizeDelta = new(0f, height); return text;
    }

    /// <summary>
    /// Tears everything down, including the cached textures, and clears the failure flag so the
    /// next trip tries the artwork again.
    /// </summary>
    internal static void Reset()
    {
        Scope.Clear();
        _player = null;
        _failed = false;
        if (_root != null) UnityEngine.Object.Destroy(_root);
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
        if (_shade != null) UnityEngine.Object.Destroy(_shade);
        _root = null; _shade = null; _texture = null; _art = null; _riftArt = null;
        _status = null; _destination = null;
    }
}

/// <summary>
/// Draws the rift scene as a procedural mesh. Every coordinate is a fraction of the rect, mapped to
/// pixels by Vertex, and layers are added back to front, so later shapes cover earlier ones.
/// </summary>
internal sealed class RiftTravelIllustration : MaskableGraphic
{
    /// <summary>
    /// These are valid only during OnPopulateMesh, which sets them before any helper runs; every
    /// drawing helper reads them.
    /// </summary>
    private Rect _bounds;
    private VertexHelper _mesh;

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        _mesh = mesh;
        _bounds = rectTransform.rect;
        // Draws the background, then ten bands stacked upward from .29 with alpha falling at each
        // step, then two mirrored rows of four pillars that move inward, narrow and shorten bay by
        // bay.
        Quad(0, 0, 1, 1, new(.008f, .009f, .021f), new(.025f, .016f, .052f));
        for (int step = 0; step < 10; ++step)
        {
            var y = .29f + step * .067f;
            Quad(0, y, 1, y + .068f, new(.021f, .018f, .042f, 1f - step * .065f), new(.008f, .008f, .022f, 1f));
        }
        for (int side = 0; side < 2; ++side)
            for (int bay = 0; bay < 4; ++bay)
            {
                var inset = .15f + bay * .075f;
                var width = .048f - bay * .007f;
                var bottom = .29f + bay * .022f;
                var top = .94f - bay * .055f;
                var outer = side == 0 ? inset : 1f - inset - width;
                Quad(outer, bottom, outer + width, top, new(.014f, .016f, .028f), new(.037f, .031f, .06f));
                // Adds a lighter strip on each pillar's left fifth, then base and capital slabs
                // slightly wider than the shaft.
                Quad(outer, bottom, outer + width * .2f, top, new(.045f, .03f, .075f, .72f), new(.014f, .014f, .026f));
                Quad(outer - .008f, bottom - .015f, outer + width + .008f, bottom + .015f, new(.028f, .026f, .047f), new(.012f, .014f, .023f));
                Quad(outer - .006f, top - .012f, outer + width + .012f, top + .012f, new(.03f, .025f, .051f), new(.011f, .013f, .023f));
                for (int rung = 0; rung < 4; ++rung)
                {
                    // Places four rungs at 1/5 to 4/5 of the shaft height.
                    var y = bottom + (top - bottom) * (rung + 1) / 5f;
                    Quad(outer, y, outer + width, y + .002f, new(.007f, .008f, .016f), new(.009f, .009f, .018f));
                }
                // A spire roof whose apex leans toward the centre line, at .46 or .54.
                Triangle(new(outer, top), new(outer + width, top), new(side == 0 ? .46f : .54f, .985f - bay * .038f), new(.016f, .015f, .03f));
            }
        for (int diamond = 0; diamond < 6; ++diamond)
        {
            // The floor is six trapezoids that widen and fade as they descend below y .31.
            var y = .31f - diamond * .047f;
            var spread = .02f + diamond * .071f;
            Band(new(.5f - spread, y), new(.5f + spread, y), new(.5f - spread - .07f, y - .048f), new(.5f + spread + .07f, y - .048f),
                new(.09f, .028f, .15f, .23f - diamond * .027f), new(.014f, .012f, .031f, .05f));
        }
        // Glow layers run from the widest (7) to the core (0), so the narrow bright core lands on
        // top.
        for (int glow = 7; glow >= 0; --glow)
        {
            var spread = glow * .008f;
            var color = glow == 0 ? new Color(.78f, .42f, 1f, .93f) : new Color(.31f, .075f, .73f, .19f / (1f + glow * .2f));
            Seam(spread, glow == 0 ? .0023f : .011f, color);
        }
        // Fills the crack dark between consecutive edge points, then lays a hairline bright seam
        // over it.
        for (int segment = 0; segment < 26; ++segment)
        {
            Vector2 upLeft, upRight, downLeft, downRight;
            Edge(segment, out upLeft, out upRight);
            Edge(segment + 1, out downLeft, out downRight);
            Band(upLeft, upRight, downLeft, downRight, new(.0015f, .001f, .006f), new(.003f, .002f, .009f));
        }
        Seam(0, .0009f, new(.91f, .64f, 1f, .94f));
        for (int branch = 0; branch < 6; ++branch)
        {
            // Branches start at edge points 4, 7, 10, 13, 16 and 19. Even branches leave the right
            // edge heading right and odd ones the left edge heading left, each drawn as two thin
            // triangles.
            var upper = 4 + branch * 3;
            Vector2 left, right;
            Edge(upper, out left, out right);
            var forked = (branch & 1) == 0;
            var origin = forked ? right : left;
            var outward = forked ? 1 : -1;
            var far = origin + new Vector2(outward * (.045f + branch % 3 * .012f), .018f - branch % 2 * .037f);
            var tip = far + new Vector2(outward * .038f, .033f - branch % 3 * .025f);
            Triangle(origin, far + new Vector2(0, .008f), tip, new(.4f, .15f, .77f, .23f));
            Triangle(origin, origin + new Vector2(0, .012f), far, new(.68f, .35f, 1f, .35f));
        }
    }

    /// <summary>
    /// Gives point i, from 0 to 26, along the crack, with y running from .32 to .96. belly =
    /// sin(πt) makes the width zero at both ends. proportion (height over width, clamped to .3–1.5)
    /// scales the horizontal offsets, since x is a fraction of width; on 1920x1080 it is .5625. The
    /// jitter comes from fixed sines of i, so every rebuild gives the same shape.
    /// </summary>
    private void Edge(int i, out Vector2 left, out Vector2 right)
    {
        var t = i / 26f;
        var y = .32f + t * .64f;
        var proportion = Mathf.Clamp(_bounds.height / Mathf.Max(1, _bounds.width), .3f, 1.5f);
        var belly = Mathf.Sin(t * Mathf.PI);
        var irregular = .62f + .38f * Mathf.Abs(Mathf.Sin(i * 2.13f));
        var halfWidth = belly * (.044f + .045f * irregular) * proportion;
        var center = .5f + (Mathf.Sin(i * 1.73f) * .013f + Mathf.Sin(t * 8f) * .016f) * belly * proportion;
        left = new(center - halfWidth * (.75f + .25f * Mathf.Sin(i * 1.11f)), y);
        right = new(center + halfWidth * (.72f + .28f * Mathf.Cos(i * 1.41f)), y);
    }

    /// <summary>
    /// Pushes each crack edge outward by spread, tapered by the same belly, and on both sides draws
    /// a band that fades from bright to transparent away from the crack.
    /// </summary>
    private void Seam(float spread, float thickness, Color bright)
    {
        var proportion = Mathf.Clamp(_bounds.height / Mathf.Max(1, _bounds.width), .3f, 1.5f);
        for (int segment = 0; segment < 26; ++segment)
        {
            Vector2 l0, r0, l1, r1;
            Edge(segment, out l0, out r0);
            Edge(segment + 1, out l1, out r1);
            var belly0 = Mathf.Sin(segment / 26f * Mathf.PI);
            var belly1 = Mathf.Sin((segment + 1) / 26f * Mathf.PI);
            l0.x -= spread * proportion * belly0; l1.x -= spread * proportion * belly1;
            r0.x += spread * proportion * belly0; r1.x += spread * proportion * belly1;
            var transparent = new Color(bright.r, bright.g, bright.b, 0f);
            Band(l0, l1, l0 - new Vector2(thickness * proportion, 0), l1 - new Vector2(thickness * proportion, 0), bright, transparent);
            Band(r0, r1, r0 + new Vector2(thickness * proportion, 0), r1 + new Vector2(thickness * proportion, 0), bright, transparent);
        }
    }

    private void Quad(float left, float bottom, float right, float top, Color low, Color high) => Band(
        new(left, bottom), new(right, bottom), new(left, top), new(right, top), low, high);

    /// <summary>
    /// a and b take the first colour and c and d the second. The triangles (a,c,b) and (b,c,d)
    /// cover the quadrilateral, so Quad gives a vertical gradient from low at the bottom to high at
    /// the top.
    /// </summary>
    private void Band(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color first, Color second)
    {
        int index = _mesh.currentVertCount;
        Vertex(a, first); Vertex(b, first); Vertex(c, second); Vertex(d, second);
        _mesh.AddTriangle(index, index + 2, index + 1); _mesh.AddTriangle(index + 1, index + 2, index + 3);
    }
    private void Triangle(Vector2 a, Vector2 b, Vector2 c, Color shade)
    {
        int index = _mesh.currentVertCount; Vertex(a, shade); Vertex(b, shade); Vertex(c, shade);
        _mesh.AddTriangle(index, index + 1, index + 2);
    }
    /// <summary>
    /// Maps a fraction of the rect to local coordinates; the UVs are left at zero.
    /// </summary>
    private void Vertex(Vector2 point, Color shade) => _mesh.AddVert(new(
        _bounds.xMin + point.x * _bounds.width, _bounds.yMin + point.y * _bounds.height, 0), shade, Vector2.zero);
}

// Applies whenever the native loading plate is already open for travel/respawn;
// the plate remains the fallback if owned replacement artwork cannot be prepared.
[HarmonyPatch(typeof(Hud), "UpdateBlackScreen", typeof(Player), typeof(float))]
internal static class BeyondTravelScreenPatch
{
    /// <summary>
    /// Harmony supplies the patched Hud as __instance. As a postfix it runs after the original
    /// method, so Update sees the plate as that call left it.
    /// </summary>
    private static void Postfix(Hud __instance, Player player) =>
        BeyondTravelScreen.Update(__instance, player);
}
