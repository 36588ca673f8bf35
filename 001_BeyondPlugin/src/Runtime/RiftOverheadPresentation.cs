/*
 * Supplies the presentation side of rift features: localized names and colours for damage themes,
 * sprites for theme headings, shrine medallions and shrine map markers, a full-screen theme
 * reminder label, a quest objective interactable, and serializable state records carried in rift
 * packets. The sprite providers build Unity textures lazily on first request and cache them per
 * enum index. Each destroys everything it created in Dispose and can then build again. Theme and
 * shrine icons come from embedded PNG resources that must match exact sizes; unusable shrine slots
 * fall back to a procedurally painted disc, while map markers are rasterized from glyph mesh
 * geometry. The state classes hold data plus small validation and conversion helpers.
 */
using Beyond.Core;
using Beyond.Plugin.World;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Maps each damage theme to a localized display name and a UI tint; both switches send any
    /// theme not named to the Spirit entry.
    /// </summary>
    internal static class RiftThemePresentation
    {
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

        /// <summary>
        /// Colours are RGB with alpha left at 1; for example, Fire is (1, 0.48, 0.22), an orange.
        /// </summary>
        internal static Color Colour(RiftDamageTheme theme) => theme switch
        {
            RiftDamageTheme.Blunt => new Color(0.91f, 0.74f, 0.49f),
            RiftDamageTheme.Slash => new Color(0.94f, 0.53f, 0.58f),
            RiftDamageTheme.Pierce => new Color(0.70f, 0.83f, 0.94f),
            RiftDamageTheme.Fire => new Color(1f, 0.48f, 0.22f),
            RiftDamageTheme.Frost => new Color(0.38f, 0.85f, 1f),
            RiftDamageTheme.Lightning => new Color(0.83f, 0.66f, 1f),
            RiftDamageTheme.Poison => new Color(0.57f, 0.90f, 0.35f),
            _ => new Color(0.93f, 0.86f, 0.61f)
        };
    }

    /// <summary>
    /// Caches one heading sprite per theme index 0..7, loaded on first request from an embedded
    /// PNG.
    /// </summary>
    internal sealed class RiftThemeIcons : IDisposable
    {
        private readonly Sprite[] _sprites = new Sprite[8];
        private readonly Texture2D[] _textures = new Texture2D[8];
        /// <summary>
        /// Records that a load was attempted, so a missing or bad resource is reported once and
        /// then yields the cached null until Dispose resets the flag.
        /// </summary>
        private readonly bool[] _tried = new bool[8];

        internal Sprite Get(RiftDamageTheme theme)
        {
            // The enum value is used directly as the slot index; values outside the arrays' range
            // get no icon.
            int index = (int)theme;
            if (index < 0 || index >= _sprites.Length) return null;
            if (_tried[index]) return _sprites[index];
            // Set before loading so an early return or exception still counts as an attempt.
            _tried[index] = true;
            // The resource name is built from the lowercase enum name.
            string name = theme.ToString().ToLowerInvariant();
            Texture2D texture = null;
            try
            {
                using System.IO.Stream stream = typeof(Pov).Assembly.GetManifestResourceStream("PassiveTree.ticon." + name + ".png");
                // Streams that are empty or larger than 64 KiB are rejected before being copied
                // into memory.
                if (stream == null || stream.Length < 1L || stream.Length > 65536L) return null;
                using var png = new System.IO.MemoryStream();
                stream.CopyTo(png);
                // 2x2 is only an initial size; LoadImage replaces it with the decoded dimensions.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false){name = "Beyond theme " + name, hideFlags = HideFlags.DontSave};
                // Decoding with markNonReadable set drops the CPU copy of the pixels; anything but
                // a 128x128 image throws so the catch below destroys the texture.
                if (!ImageConversion.LoadImage(texture, png.ToArray(), true) || texture.width != 128 || texture.height != 128) throw new System.IO.InvalidDataException("Unsupported tooltip icon dimensions.");
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // The rect covers the whole 128-pixel image with a centred pivot at 100 pixels per
                // unit.
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = texture.name; sprite.hideFlags = HideFlags.DontSave;
                // Both objects are kept so Dispose can destroy the texture as well as the sprite.
                _textures[index] = texture; _sprites[index] = sprite;
                return sprite;
            }
            catch (Exception error)
            {
                // A partly built texture is destroyed so a failed load does not keep it alive.
                if (texture != null) UnityEngine.Object.Destroy(texture);
                // The caller receives null and keeps showing the heading text.
                UnityEngine.Debug.LogWarning("Beyond theme icon unavailable; heading text retained: " + error.GetBaseException().Message);
                return null;
            }
        }

        public void Dispose()
        {
            // Destroys every cached asset and clears the attempt flags, so the next Get loads each
            // theme again.
            for (int index = 0; index < _sprites.Length; index++)
            {
                if (_sprites[index] != null) UnityEngine.Object.Destroy(_sprites[index]);
                if (_textures[index] != null) UnityEngine.Object.Destroy(_textures[index]);
                _sprites[index] = null; _textures[index] = null; _tried[index] = false;
            }
        }
    }

    /// <summary>
    /// Provides ten shrine medallion sprites cut from one embedded atlas on first use; any slot the
    /// atlas did not fill is painted by Fallback and cached.
    /// </summary>
    internal sealed class RiftShrineIcons : IDisposable
    {
        private readonly Sprite[] _icons = new Sprite[10];
        /// <summary>
        /// Every texture and sprite created here is registered through Own so Dispose can destroy
        /// them together.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new();
        /// <summary>
        /// Set at the start of Load so a failed atlas load is not retried until Dispose.
        /// </summary>
        private bool _loaded;

        internal Sprite Get(RiftShrineKind kind)
        {
            if (!_loaded) Load();
            // A ref to the array slot lets the fallback be stored in place on first use, so it is
            // generated once per kind.
            ref Sprite current = ref _icons[(int)kind];
            return current ?? (current = Fallback(kind));
        }

        private void Load()
        {
            _loaded = true;
            try
            {
                using System.IO.Stream stream = typeof(RiftShrineIcons).Assembly
                    .GetManifestResourceStream("Beyond.Shrines.Icons.png")
                    ?? throw new System.IO.InvalidDataException("Original shrine icon atlas is missing.");
                using var record = new System.IO.MemoryStream();
                stream.CopyTo(record);
                // Registered before decoding so Dispose destroys the atlas even if validation
                // below fails.
                Texture2D atlas = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Beyond original painted shrine medallions"
                });
                atlas.filterMode = FilterMode.Bilinear;
                atlas.wrapMode = TextureWrapMode.Clamp;
                // LoadImage keeps the texture readable here; the atlas must be exactly 1536x1024,
                // the layout the slice coordinates below assume.
                if (!ImageConversion.LoadImage(atlas, record.ToArray(), false) ||
                    atlas.width != 1536 ||
                    atlas.height != 1024)
                    throw new System.IO.InvalidDataException("Original shrine icon atlas dimensions differ from its reviewed layout.");
                // Horizontal pixel centres of the five medallion columns.
                int[] centres = { 177, 475, 771, 1068, 1368 };
                for (int position = 0; position < 10; position++)
                {
                    // Positions 0..4 use the row centred 326 pixels from the top, positions 5..9
                    // the row at 708.
                    int row = position < 5
                        ? 326
                        : 708;
                    // Each slice is a 300x300 square around its centre; y is flipped because Unity
                    // texture rows count from the bottom. For position 7, centre 771 and row 708
                    // give Rect(621, 166, 300, 300).
                    var sprite = Own(Sprite.Create(atlas, new Rect(centres[position % 5] - 150, 1024 - row - 150, 300, 300), new Vector2(0.5f, 0.5f), 100f));
                    // Position doubles as the shrine kind, so medallion order in the atlas must
                    // match the enum order.
                    sprite.name = "Beyond original " + RiftShrineArt.Name((RiftShrineKind)position) + " icon";
                    _icons[position] = sprite;
                }
                // Uploaded after slicing and then marked non-readable, dropping the CPU pixel
                // copy; the sprites keep referencing the texture.
                atlas.Apply(false, true);
            }
            catch (Exception error)
            {
                // Slots filled before the failure keep their sprites; the rest are produced by
                // Fallback in Get.
                UnityEngine.Debug.LogWarning("Beyond shrine painted icons unavailable; using original inset-rune fallback: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Paints a 96x96 disc: dark grained fill, a brown-to-gold rim and the kind's glyph strokes
        /// lit in the kind's colour.
        /// </summary>
        private Sprite Fallback(RiftShrineKind kind)
        {
            var pixels = new Color[96 * 96];
            RiftShrineSculpt.Stroke[] strokes = RiftShrineSculpt.GlyphStrokes((int)kind);
            Color symbol = RiftShrineArt.ColorFor(kind);
            for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                // Maps the pixel centre to -1..1 on both axes; pixel 0 gives about -0.99 and pixel
                // 95 about 0.99.
                float u = (x + 0.5f - 48f) / 48f, v = (y + 0.5f - 48f) / 48f;
                float radius = Mathf.Sqrt(u * u + v * v);
                // Pixels outside the unit circle stay transparent.
                if (radius > 1f) { pixels[y * 96 + x] = Color.clear; continue; }
                // A sine pattern varies brightness between 0.88 and 1.0 as surface grain.
                float texture = 0.94f + 0.06f * Mathf.Sin(x * 2.1f + y * 3.7f);
                // Alpha ramps from 0 at the edge to 1 within 1/48 of the radius, softening the
                // outline by roughly one pixel.
                Color colour = new Color(0.045f * texture, 0.043f * texture, 0.064f * texture, Mathf.Clamp01((1f - radius) * 48f));
                // Beyond radius 0.83 the rim is gold up to about radius 0.924 and fades to dark
                // brown at 0.98.
                if (radius > 0.83f) colour = Color.Lerp(new Color(0.24f, 0.16f, 0.055f), new Color(0.78f, 0.58f, 0.25f), Mathf.Clamp01((0.98f - radius) * 18f));
                float emitted = 0f;
                foreach (RiftShrineSculpt.Stroke stroke in strokes)
                {
                    // Stroke endpoints are scaled by 0.76 so the glyph sits inside the rim.
                    Vector2 start = new(stroke.Ax * 0.76f, stroke.Ay * 0.76f), end = new(stroke.Bx * 0.76f, stroke.By * 0.76f);
                    Vector2 point = new(u, v), direction = end - start;
                    // Projects the pixel onto the segment, clamped to 0..1 so points beyond the
                    // ends are measured to the nearest endpoint; the Max guards zero-length
                    // strokes.
                    float amount = Mathf.Clamp01(Vector2.Dot(point - start, direction) / Mathf.Max(0.0001f, direction.sqrMagnitude));
                    // core is the lit half-width: a stroke of width 0.1 gives 0.042 + 0.018 =
                    // 0.06.
                    float distance = (point - (start + direction * amount)).magnitude, core = stroke.Width * 0.42f + 0.018f;
                    // Fully lit inside core, fading to 0 over a further 0.035; overlapping strokes
                    // take the brightest value rather than adding.
                    emitted = Mathf.Max(emitted, Mathf.Clamp01((core - distance) / 0.035f));
                }
                // The glyph colour is the kind's colour lightened 34% toward white.
                colour = Color.Lerp(colour, Color.Lerp(symbol, Color.white, 0.34f), emitted);
                pixels[y * 96 + x] = colour;
            }
            Texture2D texture2d = Own(new Texture2D(96, 96, TextureFormat.RGBA32, false)
            {
                name = "Beyond original shrine inset-rune fallback"
            });
            texture2d.filterMode = FilterMode.Bilinear;
            texture2d.wrapMode = TextureWrapMode.Clamp;
            texture2d.SetPixels(pixels);
            // Apply with makeNoLongerReadable frees the pixel copy once uploaded.
            texture2d.Apply(false, true);
            return Own(Sprite.Create(texture2d, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 100f));
        }

        /// <summary>
        /// Returns the asset unchanged so creation and registration fit in one expression.
        /// </summary>
        private T Own<T>(T asset) where T : UnityEngine.Object { _owned.Add(asset); return asset; }

        public void Dispose()
        {
            foreach (UnityEngine.Object asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset);
            // Clearing _loaded and the slots makes the next Get reload the atlas.
            _owned.Clear(); Array.Clear(_icons, 0, _icons.Length); _loaded = false;
        }
    }

    /// <summary>
    /// String fields and arrays in these records start empty instead of null in new instances.
    /// </summary>
    [Serializable] internal sealed class RiftShrineOfferState { public long room; public string id = ""; public int kind; public Vector3 position; public float yaw; public string descriptor = ""; }
    [Serializable] internal sealed class RiftShrineBuffState { public string id = ""; public int kind; public double expires; public long[] recipients = Array.Empty<long>(); }
    /// <summary>
    /// Groups shrine offers and buffs under a revision number; RiftWalkPacket carries it in its
    /// shrines field.
    /// </summary>
    [Serializable] internal sealed class RiftShrineState { public long revision; public RiftShrineOfferState[] offers = Array.Empty<RiftShrineOfferState>(); public RiftShrineBuffState[] buffs = Array.Empty<RiftShrineBuffState>(); }
    [Serializable] internal sealed class QuestJourneyState
    {
        public int next = 1, quest, objectives; public string run = "", attempt = ""; public bool claiming, used; public long revision;
        /// <summary>
        /// True only when quest and objectives are both 3 and the reward has not been marked used.
        /// </summary>
        internal bool RewardReady => quest == 3 && objectives == 3 && !used;
        /// <summary>
        /// A null state passes; otherwise next must be 1..3, quest 0..3, objectives 0..7, revision
        /// non-negative, and run and attempt each empty or a 32-digit GUID in "N" format, so a
        /// hyphenated GUID is rejected.
        /// </summary>
        internal static bool Valid(QuestJourneyState value) => value == null || value.next is >= 1 and <= 3 && value.quest is >= 0 and <= 3 &&
            value.objectives is >= 0 and <= 7 && value.revision >= 0 && value.run != null &&
            (value.run.Length == 0 || Guid.TryParseExact(value.run, "N", out _)) &&
            value.attempt != null && (value.attempt.Length == 0 || Guid.TryParseExact(value.attempt, "N", out _));
    }
    /// <summary>
    /// Serializable message record for rift walks; most string and array fields default to empty,
    /// and streamDrop and streamBoss default to -1.
    /// </summary>
    [Serializable] internal sealed class RiftWalkPacket
    {
        /// <summary>
        /// version starts at 2 in every new packet.
        /// </summary>
        public int version = 2; public string kind = "", run = "", token = "", hash = "", text = ""; public int slot, participant; public long world, character, chapter, dismissedBefore, rewardSequence;
        public int rewardRule, rewardTier; public string tierEvent = "", characterEpoch = ""; public EmpoweredRiftSnapshotData tablet; public long tabletSequence; public string tabletPhase = "";
        public EmpoweredTabletHazardState[] tabletHazards = Array.Empty<EmpoweredTabletHazardState>();
        public Vector3 origin; public float yaw, remaining; public RiftWalkPlanData plan; public int rank, focus, actor, questPreview; public long user, credit;
        public string pointEvent = "", rewardGeneration = ""; public uint serial; public bool paid, blocked;
        public bool endless, lootProof, lootCheated, questNativeDeath, questBalrogShielded, questRescueFreed, questRescueArrived, questBossDefeated, questRecovery, questInteractionUsed, questRescueFinishing, bloodmistDeath;
        public Vector3 lootPosition; public string[] nodes = Array.Empty<string>();
        public long streamGeneration, streamWalkGeneration, streamFirst, streamLast, streamFront, streamBack, streamDrop = -1, streamBoss = -1, streamDropGeneration, streamBossEpoch;
        public string streamHash = ""; public long[] streamParty = Array.Empty<long>(); public RiftBossChoiceState[] streamChoices = Array.Empty<RiftBossChoiceState>();
        public RiftPlayState riftState; public RiftBloodmistState bloodmist; public RiftShrineState shrines;
        public string bloodmistAdmission = "", bloodmistAtlas = "";
        public QuestRetainedState[] questRetained = Array.Empty<QuestRetainedState>(); public string questAttempt = ""; public float[] questMirrorDamage = Array.Empty<float>();
        public string questMirrorNonce = ""; public float[] questMirrorBuild = Array.Empty<float>();
        public RiftStreamTraderState[] streamTraders = Array.Empty<RiftStreamTraderState>();
        public QuestJourneyState questJourney; public QuestGuardMapState questGuards; public int questMirrorWeapon;
        public int questVictoryXp;
        public RiftOptionalRosterData optionalSupport; public bool rewardRecoveryCheckpoint; public int gateProofVersion; public long gateChallenge, gateSequence; public bool gateClear;
    }

    /// <summary>
    /// Valheim hover and interact component for a quest objective; it forwards use to the service
    /// with the values given in Configure.
    /// </summary>
    internal sealed class QuestObjectiveInteraction : MonoBehaviour, Hoverable, Interactable
    {
        private RiftWalkService _service;
        private int _quest, _objective;
        private string _run = "";

        /// <summary>
        /// Must be called before the player can interact, since Interact calls the stored service
        /// directly.
        /// </summary>
        internal void Configure(RiftWalkService service, int quest, int objective, string run)
        {
            _service = service;
            _quest = quest;
            _objective = objective;
            _run = run;
        }

        public string GetHoverName() => RiftWalkService.QuestObjectiveName(_quest, _objective);
        /// <summary>
        /// The $KEY_Use token is left for Localize to resolve along with the rest of the string.
        /// </summary>
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + L.Text("Interact"));
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and users other than the local player are refused, so one press sends
            // one request.
            if (hold || user != Player.m_localPlayer) return false;
            _service.UseQuestObjective(_quest, _objective, _run);
            // Returning true reports the interaction as handled; the outcome is left to the
            // service.
            return true;
        }

        /// <summary>
        /// Items cannot be used on the objective.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    [Serializable] internal sealed class EmpoweredTabletHazardState
    {
        public int id;
        public long room;
        public Vector3 position;
        public double cycleStart;
    }

    [Serializable] internal sealed class QuestGuardMapState
    {
        public long sequence; public string encounter = ""; public int remaining; public QuestGuardMapPoint[] guards = Array.Empty<QuestGuardMapPoint>();
    }

    [Serializable] internal sealed class QuestGuardMapPoint
    {
        public int actor; public Vector3 position;
    }

    [Serializable] internal sealed class RiftBossChoiceState
    {
        public long checkpoint, room, epoch; public bool cleared;
        /// <summary>
        /// Converts to and from the core record field by field, so a round trip keeps all four
        /// values.
        /// </summary>
        internal Core.EndlessBossChoice ToCore() => new(checkpoint, room, epoch, cleared);
        internal static RiftBossChoiceState FromCore(Core.EndlessBossChoice choice) => new()
        { checkpoint = choice.Checkpoint, room = choice.RoomId, epoch = choice.Epoch, cleared = choice.Cleared };
    }

    [Serializable] internal sealed class RiftStreamTraderState
    {
        public long boss, room; public Vector3 position;
    }

    [Serializable] internal sealed class RiftBloodmistState
    {
        public long revision; public bool active; public RiftBloodmistOfferState[] offers = Array.Empty<RiftBloodmistOfferState>();
    }

    [Serializable] internal sealed class RiftBloodmistOfferState
    {
        public long checkpoint, room, epoch; public string id = ""; public Vector3 position; public float yaw;
    }

    /// <summary>
    /// Shows one large centred label over the game UI, built once and reused.
    /// </summary>
    internal sealed class RiftThemeNoticeHud : IDisposable
    {
        private GameObject _root;
        private Text _text;

        internal bool Show(string value, Color colour)
        {
            // Jotunn's front custom GUI; when it does not exist yet, Show returns false and builds
            // nothing, leaving the caller to try again.
            var parent = GUIManager.CustomGUIFront;
            if (parent == null) return false;
            // If the GUI root was replaced, the old label is destroyed and rebuilt under the new
            // one.
            if (_root != null && _root.transform.parent != parent.transform) Dispose();
            if (_root == null)
            {
                _root = new GameObject("Beyond Rift theme reminder",
                    typeof(RectTransform), typeof(CanvasGroup));
                _root.layer = LayerMask.NameToLayer("UI");
                _root.transform.SetParent(parent.transform, false);
                var rect = (RectTransform)_root.transform;
                // Stretches the root over the whole parent.
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                var group = _root.GetComponent<CanvasGroup>();
                // The overlay ignores clicks so it does not block the UI beneath it.
                group.blocksRaycasts = false; group.interactable = false;

                var label = new GameObject("Theme", typeof(RectTransform),
                    typeof(Text), typeof(Outline));
                label.layer = _root.layer;
                label.transform.SetParent(rect, false);
                _text = label.GetComponent<Text>();
                _text.font = GUIManager.Instance.NorseBold;
                _text.fontSize = 38;
                _text.alignment = TextAnchor.MiddleCenter;
                _text.raycastTarget = false;
                // Rich text is off, so markup in the value is shown literally.
                _text.supportRichText = false;
                _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                _text.verticalOverflow = VerticalWrapMode.Truncate;
                // Long values shrink from 38 toward 20 points to fit the label band.
                _text.resizeTextForBestFit = true;
                _text.resizeTextMinSize = 20;
                _text.resizeTextMaxSize = 38;
                var labelRect = _text.rectTransform;
                // Anchors span 10% to 90% of the width at 67% of the height; with the sizeDelta
                // below, the label is a band 78 units tall centred there.
                labelRect.anchorMin = new Vector2(0.1f, 0.67f);
                labelRect.anchorMax = new Vector2(0.9f, 0.67f);
                labelRect.pivot = new Vector2(0.5f, 0.5f);
                labelRect.anchoredPosition = Vector2.zero;
                labelRect.sizeDelta = new Vector2(0f, 78f);
                var shadow = label.GetComponent<Outline>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
                shadow.effectDistance = new Vector2(1.5f, -1.5f);
            }
            // Assigning only on change avoids rebuilding the text layout on every call.
            if (_text.text != value) _text.text = value;
            _text.color = colour;
            _root.SetActive(true);
            return true;
        }

        internal void Hide()
        {
            // Hiding keeps the objects so the next Show reuses them.
            if (_root != null) _root.SetActive(false);
        }

        public void Dispose()
        {
            // Destroying the root removes the label child with it.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _text = null;
        }
    }

    /// <summary>
    /// Per-visit record; new instances start in the "preparing" phase.
    /// </summary>
    internal sealed class RealmVisitRecord
    {
        public string character = "", token = "", preparation = "", phase = "preparing";
        public float x, y, z; public bool deathRecorded, preview, basin;
        public int basinRevision;
        /// <summary>
        /// Newtonsoft places JSON properties with no matching field in extra and writes them back
        /// on serialization, so unknown data survives a load-save round trip.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionDataAttribute]
        public System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken> extra = new();
    }

    /// <summary>
    /// Builds 64x64 map marker sprites for the ten shrine kinds on demand by rasterizing each
    /// kind's glyph mesh.
    /// </summary>
    internal sealed class RiftShrineMapIcons : IDisposable
    {
        private readonly Sprite[] _sprites = new Sprite[10];
        private readonly Texture2D[] _textures = new Texture2D[10];

        internal Sprite Get(RiftShrineKind kind)
            => (int)kind >= 0 && (int)kind < _sprites.Length ? _sprites[(int)kind] : null;

        internal bool Prepare(RiftShrineKind kind)
        {
            int index = (int)kind;
            // Returns false for an out-of-range kind or one already built, and true only when this
            // call created the sprite.
            if (index < 0 || index >= _sprites.Length || _sprites[index] != null) return false;
            const int glyphResolution = 128, resolution = 64;
            var coverage = new bool[glyphResolution * glyphResolution];
            // Vertices and normals are read as three floats per vertex and triangles as index
            // triples, hence the multiplications by 3 below.
            var geometry = RiftShrineSculpt.Glyph(index);
            for (int source = 0; source < geometry.Triangles.Length; source += 3)
            {
                // Only front-facing glyph triangles are rasterized.
                int sourceA = geometry.Triangles[source] * 3, sourceB = geometry.Triangles[source + 1] * 3,
                    sourceC = geometry.Triangles[source + 2] * 3;
                // Front-facing here means a normal whose z component is at least 0.5.
                if (geometry.Normals[sourceA + 2] < 0.5f) continue;
                // Mesh coordinates span -0.1665..0.1665; convert into a 128x128 coverage grid.
                static float Coordinate(float value) => (value / 0.1665f * 0.5f + 0.5f) * 128f;
                // z is ignored and only x and y are projected; coordinate 0 maps to 64, the grid
                // centre, and 0.1665 maps to 128.
                float ax = Coordinate(geometry.Vertices[sourceA]), ay = Coordinate(geometry.Vertices[sourceA + 1]);
                float bx = Coordinate(geometry.Vertices[sourceB]), by = Coordinate(geometry.Vertices[sourceB + 1]);
                float cx = Coordinate(geometry.Vertices[sourceC]), cy = Coordinate(geometry.Vertices[sourceC + 1]);
                // Twice the signed area of triangle u, v, p; its sign tells which side of edge uv
                // the point lies on.
                static float Cross(float ux, float uy, float vx, float vy, float px, float py) => (vx - ux) * (py - uy) - (vy - uy) * (px - ux);
                float area = Cross(ax, ay, bx, by, cx, cy);
                // Near-zero area marks a degenerate triangle, which covers no pixels.
                if (Mathf.Abs(area) < 0.00001f) continue;
                // The bounding box is clamped to the grid so out-of-range vertices cannot index
                // past it.
                int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(ax, Mathf.Min(bx, cx))), 0, 127);
                int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(ax, Mathf.Max(bx, cx))), 0, 127);
                int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(ay, Mathf.Min(by, cy))), 0, 127);
                int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(ay, Mathf.Max(by, cy))), 0, 127);
                for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float ab = Cross(ax, ay, bx, by, px, py);
                    float bc = Cross(bx, by, cx, cy, px, py);
                    float ca = Cross(cx, cy, ax, ay, px, py);
                    // Comparing against the sign of area accepts triangles of either winding;
                    // points exactly on an edge count as inside.
                    bool inside = area > 0f ? ab >= 0f && bc >= 0f && ca >= 0f : ab <= 0f && bc <= 0f && ca <= 0f;
                    if (inside) coverage[y * glyphResolution + x] = true;
                }
            }
            var pixels = new Color32[resolution * resolution];
            Color theme = RiftShrineArt.ColorFor(kind);
            Color face = Color.Lerp(theme, Color.white, 0.38f);
            Color rim = Color.Lerp(theme, Color.white, 0.16f);
            for (int y = 0; y < resolution; y++)
            for (int x = 0; x < resolution; x++)
            {
                // Pixel centres map to -1..1; with 64 pixels, x = 0 gives -0.984.
                float u = ((float)x + 0.5f - resolution * 0.5f) / (resolution * 0.5f);
                float v = ((float)y + 0.5f - resolution * 0.5f) / (resolution * 0.5f);
                float radius = Mathf.Sqrt(u * u + v * v);
                // Dark backing, light rim and a brighter filled glyph.
                float backing = Mathf.Clamp01((0.99f - radius) * resolution * 0.5f);
                // Backing alpha is full inside about radius 0.959 and falls to zero at 0.99,
                // capped at 0.96.
                Color colour = new(0.018f, 0.018f, 0.030f, backing * 0.96f);
                // The rim weight peaks at radius 0.88 and reaches zero 0.035 away on either side.
                float border = Mathf.Clamp01((0.035f - Mathf.Abs(radius - 0.88f)) * resolution * 0.5f);
                colour = Color.Lerp(colour, rim, border);
                // Each output pixel averages a 2x2 block of the 128-pixel coverage mask.
                int glyphX = x * 2, glyphY = y * 2;
                int filled = 0;
                if (coverage[glyphY * glyphResolution + glyphX]) filled++;
                if (coverage[glyphY * glyphResolution + glyphX + 1]) filled++;
                if (coverage[(glyphY + 1) * glyphResolution + glyphX]) filled++;
                if (coverage[(glyphY + 1) * glyphResolution + glyphX + 1]) filled++;
                // Coverage fraction: for example, 3 of 4 filled cells give 0.75 of the face
                // colour.
                float glyph = filled * 0.25f;
                colour = Color.Lerp(colour, face, glyph);
                pixels[y * resolution + x] = colour;
            }
            // HideAndDontSave keeps the texture out of the hierarchy and scene saves; Dispose
            // destroys it.
            var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false) { name = "Beyond original shrine map medallion " + index.ToString(), filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            _textures[index] = texture;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // Pixels per unit equals the resolution, so the sprite is one world unit across.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, resolution, resolution), new Vector2(0.5f, 0.5f), resolution);
            sprite.name = "Beyond original shrine map sign " + index.ToString();
            sprite.hideFlags = HideFlags.HideAndDontSave;
            _sprites[index] = sprite;
            return true;
        }

        public void Dispose()
        {
            // Destroys both assets per kind and clears the slots, so Prepare can build them again.
            for (int index = 0; index < _sprites.Length; index++)
            {
                if (_sprites[index] != null) UnityEngine.Object.Destroy(_sprites[index]);
                _sprites[index] = null;
                if (_textures[index] != null) UnityEngine.Object.Destroy(_textures[index]);
                _textures[index] = null;
            }
        }
    }
}
