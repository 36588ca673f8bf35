/*
 * Holds the JSON-backed state of a per-character chest and a few UI helpers that show it. Read
 * checks the raw JSON shape token by token before it builds a PrivateRunicChestState, then runs
 * Validate. Write runs Validate again and enforces the size limit, and Copy makes a checked deep
 * copy by passing Write's output back through Read. Batches are summed per id into a book, and a
 * single receipt records whether a private action is done or still pending. The tooltip relay and
 * PrivateRunicNativeStyle build and tint the violet panels and buttons, and remember which buttons
 * they created.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Newtonsoft.Json;
using UnityEngine.EventSystems;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Carries the values for one entry and has no behavior of its own. Strings start empty rather
    /// than null, so readers can format them directly.
    /// </summary>
    internal sealed class RunicChestMaterialQuote
    {
        internal Sprite Icon;
        internal string Item = "", Name = "", Status = "";
        internal int PacketQuantity, PacketPrice, MaximumSets, Bank, Carried;
        internal long Stored;
        internal bool Available;
    }

    /// <summary>
    /// Passes pointer events on to a UITooltip. Enter is dropped while the purchase modal is open,
    /// so a tooltip cannot appear over it.
    /// </summary>
    internal sealed class PrivateRunicChestTooltipRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal UITooltip Source;
        public void OnPointerEnter(PointerEventData data) { if (Source != null && Source.isActiveAndEnabled && !PrivateRunicChestPurchaseView.IsModalOpen) Source.OnPointerEnter(data); }
        public void OnPointerExit(PointerEventData data) { if (Source != null) Source.OnPointerExit(data); }
        /// <summary>
        /// Sends a null exit so the tooltip hides when this relay is disabled mid-hover.
        /// </summary>
        private void OnDisable() { if (Source != null) Source.OnPointerExit(null); }
    }
    internal sealed class PrivateRunicChestState
    {
        /// <summary>
        /// These limits are checked in Read, Write and Validate. MaximumReceipts of 1 matches
        /// Receipt, which clears the dictionary before it adds an entry.
        /// </summary>
        internal const int MaximumBytes = 2097152, MaximumItemBytes = 262144, MaximumBatches = 1024, MaximumReceipts = 1, ReceiptReserve = 2048;
        public int schema = 1;
        public string stash = "", target = "", slots = "";
        public List<Batch> batches = new List<Batch>();
        public Dictionary<string, string> receipts = new Dictionary<string, string>(StringComparer.Ordinal);
        public long character, revision;
        /// <summary>
        /// Keeps unknown JSON properties, so they survive a Read followed by a Write.
        /// </summary>
        [JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> extra;
        /// <summary>
        /// Throws InvalidDataException on any problem and never returns partial state. Each check
        /// runs on the raw JObject before ToObject, so ToObject never gets a chance to coerce a
        /// wrong token type, such as the string "5", into a number.
        /// </summary>
        internal static PrivateRunicChestState Read(string raw, long owner)
        {
            if (owner == 0) throw new InvalidDataException("Personal runic chest has no character owner.");
            if (raw.Length == 0) throw new InvalidDataException("Personal runic chest character property is empty; original retained.");
            if (System.Text.Encoding.UTF8.GetByteCount(raw) > MaximumBytes) throw new InvalidDataException("Personal runic chest property exceeds its supported bound; original retained.");
            using (StringReader text = new StringReader(raw))
            using (JsonTextReader reader = new JsonTextReader(text) { MaxDepth = 24, DateParseHandling = DateParseHandling.None })
            {
                // A repeated property name throws here instead of letting the later value silently
                // win.
                Newtonsoft.Json.Linq.JObject document = Newtonsoft.Json.Linq.JObject.Load(reader, new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
                // A second root value after the object, as in "{...}{...}", counts as trailing
                // data.
                if (reader.Read()) throw new InvalidDataException("Personal runic chest property has trailing data; original retained.");
                // An explicit JSON null counts as missing, just as an absent property does.
                foreach (string name in new[] { "schema", "stash", "character", "revision", "target", "slots", "batches", "receipts" })
                    if (document[name] == null || document[name].Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        throw new InvalidDataException("Personal runic chest property is incomplete; original retained.");
                foreach (string name in new[] { "schema", "character", "revision" })
                    if (document[name].Type != Newtonsoft.Json.Linq.JTokenType.Integer) throw new InvalidDataException("Personal runic chest number is invalid; original retained.");
                foreach (string name in new[] { "stash", "target", "slots" })
                    if (document[name].Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Personal runic chest identity is invalid; original retained.");
                if (document["batches"].Type != Newtonsoft.Json.Linq.JTokenType.Array || document["receipts"].Type != Newtonsoft.Json.Linq.JTokenType.Object)
                    throw new InvalidDataException("Personal runic chest collections are invalid; original retained.");
                // Each batch needs a string id, a string item and an integer count. Extra
                // properties are allowed and land in Batch.extra.
                foreach (Newtonsoft.Json.Linq.JToken value in (Newtonsoft.Json.Linq.JArray)document["batches"])
                {
                    Newtonsoft.Json.Linq.JObject batch = value as Newtonsoft.Json.Linq.JObject;
                    if (batch == null || batch["id"]?.Type != Newtonsoft.Json.Linq.JTokenType.String || batch["item"]?.Type != Newtonsoft.Json.Linq.JTokenType.String || batch["count"]?.Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                        throw new InvalidDataException("Personal runic chest material batch fields are invalid; original retained.");
                }
                foreach (Newtonsoft.Json.Linq.JProperty receipt in ((Newtonsoft.Json.Linq.JObject)document["receipts"]).Properties())
                    if (receipt.Value.Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Personal runic chest receipt is invalid; original retained.");

                // Type names and metadata properties are ignored, so the JSON cannot choose which
                // .NET types get created.
                PrivateRunicChestState state = document.ToObject<PrivateRunicChestState>(JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 24 }));
                if (state == null) throw new InvalidDataException("Personal runic chest property is empty.");
                state.Validate(owner);
                return state;
            }
        }
        /// <summary>
        /// Validates before it serializes, so invalid state is never written. The size check
        /// repeats Read's 2 MiB limit, so anything Write returns can be read back.
        /// </summary>
        internal string Write() { Validate(character); string raw = JsonConvert.SerializeObject(this, Formatting.None); if (System.Text.Encoding.UTF8.GetByteCount(raw)>MaximumBytes) throw new InvalidDataException("Personal runic chest storage is full; withdraw stored property before adding more."); return raw; }
        /// <summary>
        /// Rejects the whole state if any rule fails. The rules are: schema 1; a non-empty GUID
        /// stash in "N" form; character equal to a non-zero owner; revision from 0 up to but not
        /// including long.MaxValue; an empty slots string; and counts within the limits.
        /// </summary>
        internal void Validate(long owner)
        {
            if (schema != 1 || !Guid.TryParseExact(stash, "N", out Guid instance) || instance == Guid.Empty || owner == 0 || character != owner || revision < 0 || revision == long.MaxValue || target == null ||
                slots == null || slots.Length > 0 || batches == null || batches.Count > MaximumBatches || receipts == null || receipts.Count > MaximumReceipts)
                throw new InvalidDataException("Personal runic chest property is unsupported; original retained.");
            // An empty target is allowed. A non-empty one must be Base64 within the item size
            // limit.
            if (target.Length > 0) Payload(target);
            Dictionary<string, long> owned = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (Batch batch in batches)
            {
                // RawBook joins entries with ';' and '=', so ids that contain those characters are
                // rejected here.
                if (batch == null || string.IsNullOrEmpty(batch.id) || batch.id.Length > 128 || batch.id.IndexOfAny(new[] { ';', '=', ',', '\0' }) >= 0 ||
                    string.IsNullOrEmpty(batch.item) || batch.count <= 0)
                    throw new InvalidDataException("Personal runic chest material batch is unsupported; original retained.");
                Payload(batch.item);
                // Counts for a repeated id add up. A total past long.MaxValue is turned into
                // InvalidDataException, so callers only ever see that one exception type.
                owned.TryGetValue(batch.id, out long amount);
                try { owned[batch.id] = checked(amount + batch.count); } catch (OverflowException error) { throw new InvalidDataException("Personal runic chest material count exceeds its bound.", error); }
            }
            // The key must be a non-empty GUID in "N" form. The value must be "done:" or
            // "pending:" followed by exactly 64 hex digits, for example "pending:" plus 64
            // characters from 0-9 and a-f.
            foreach (KeyValuePair<string, string> receipt in receipts)
                if (!Guid.TryParseExact(receipt.Key, "N", out Guid id) || id == Guid.Empty || receipt.Value == null || !(receipt.Value.StartsWith("done:", StringComparison.Ordinal) || receipt.Value.StartsWith("pending:", StringComparison.Ordinal)) || receipt.Value.Substring(receipt.Value.IndexOf(':') + 1).Length != 64 || receipt.Value.Skip(receipt.Value.IndexOf(':') + 1).Any(value => !Uri.IsHexDigit(value)))
                    throw new InvalidDataException("Personal runic chest receipt is unsupported; original retained.");
        }
        /// <summary>
        /// Adds up batch counts per id. Duplicate ids merge, so batches (a,3) and (a,4) give a=7.
        /// </summary>
        internal Dictionary<string, long> Book()
        {
            Dictionary<string, long> book = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (Batch batch in batches) { book.TryGetValue(batch.id, out long amount); book[batch.id] = checked(amount + batch.count); }
            return book;
        }
        /// <summary>
        /// Sorts ids ordinally so the same book always gives the same text, for example "a=7;b=2".
        /// </summary>
        internal string RawBook() => string.Join(";", Book().OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        /// <summary>
        /// Returns an independent object, because the copy shares no references with this instance.
        /// It also re-checks every rule that Read applies.
        /// </summary>
        internal PrivateRunicChestState Copy() => Read(Write(), character);
        /// <summary>
        /// Gives a fresh random stash id. The other fields keep their defaults, which already pass
        /// Validate for a non-zero owner.
        /// </summary>
        internal static PrivateRunicChestState New(long owner) => new PrivateRunicChestState { character = owner, stash = Guid.NewGuid().ToString("N") };
        internal bool PendingReceipt => receipts.Values.Any(value => value.StartsWith("pending:", StringComparison.Ordinal));
        /// <summary>
        /// Keeps at most one receipt. Replacing a pending receipt is allowed only when it has the
        /// same id; a different id throws and leaves the dictionary unchanged.
        /// </summary>
        internal void Receipt(string id, string value)
        {
            if (receipts.Any(pair => pair.Key != id && pair.Value.StartsWith("pending:", StringComparison.Ordinal))) throw new InvalidDataException("A pending private action cannot be replaced.");
            receipts.Clear(); receipts.Add(id, value);
        }
        /// <summary>
        /// True only for this chest's owner and stash, with nothing pending, and a completed
        /// revision in [0, revision). For example, with revision 5, the values 0 through 4 qualify.
        /// </summary>
        internal bool OlderCompletedProof(long owner, string instance, long completedRevision) =>
            owner == character && instance == stash && !PendingReceipt && completedRevision >= 0 && completedRevision < revision;
        /// <summary>
        /// 349528 is the Base64 length of MaximumItemBytes: ceil(262144 / 3) × 4. The length check
        /// throws before any decoding starts.
        /// </summary>
        private static void Payload(string value)
        {
            if (value.Length > 349528) throw new InvalidDataException("Personal runic chest native item payload exceeds its supported bound.");
            // The decoded length is still checked because padding and whitespace make the string
            // length only an estimate.
            try { if (Convert.FromBase64String(value).Length > MaximumItemBytes) throw new InvalidDataException("Personal runic chest native item payload exceeds its supported bound."); }
            catch (FormatException error) { throw new InvalidDataException("Personal runic chest native item payload is corrupt; original retained.", error); }
        }
        /// <summary>
        /// One stored stack. Its count is always positive once Validate has run.
        /// </summary>
        internal sealed class Batch { public string id = "", item = ""; public long count; [JsonExtensionData] public IDictionary<string, Newtonsoft.Json.Linq.JToken> extra; }
    }
    internal static class PrivateRunicNativeStyle
    {
        private static readonly Color Violet = new Color(0.55f, 0.32f, 0.76f, 1f), TextColor = new Color(0.96f, 0.84f, 0.6f, 1f);
        /// <summary>
        /// A weak table, so it does not keep destroyed buttons alive. It records which buttons
        /// Button created and whether each one is purple.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, ButtonStyle> OwnedButtons = new ConditionalWeakTable<Button, ButtonStyle>();
        private sealed class ButtonStyle { internal readonly bool Purple; internal ButtonStyle(bool purple) { Purple = purple; } }
        /// <summary>
        /// Applies purple colors for a while and undoes them on Dispose.
        /// </summary>
        internal sealed class ButtonTints : IDisposable
        {
            private readonly List<(Button Button, ColorBlock Original, ColorBlock Purple)> _buttons = new List<(Button, ColorBlock, ColorBlock)>();
            internal void Add(Button button)
            {
                // Skips null buttons, buttons Button did not create, non-purple ones and buttons
                // already added.
                if (button == null || !OwnedButtons.TryGetValue(button, out ButtonStyle style) || !style.Purple || _buttons.Exists(value => value.Button == button)) return;
                ColorBlock original = button.colors, purple = original;
                purple.normalColor = Violet; purple.highlightedColor = new Color(0.78f, 0.57f, 1f, 1f); purple.selectedColor = purple.highlightedColor;
                purple.pressedColor = new Color(0.4f, 0.22f, 0.6f, 1f); purple.disabledColor = new Color(0.35f, 0.28f, 0.43f, 0.8f); button.colors = purple;
                _buttons.Add((button, original, purple));
            }
            public void Dispose()
            {
                // A button is restored only if its colors are still the purple block, so later
                // color changes made elsewhere are left alone.
                foreach ((Button button, ColorBlock original, ColorBlock purple) in _buttons)
                    if (button != null && button.colors.Equals(purple)) button.colors = original;
                _buttons.Clear();
            }
        }
        /// <summary>
        /// Builds a wood panel anchored at the top-left of its parent. The caller sizes it later.
        /// The raycast flag decides whether its images block clicks, and copying the parent's layer
        /// keeps it rendering with the parent.
        /// </summary>
        internal static RectTransform Panel(string name, Transform parent, bool raycast)
        {
            GameObject panel = GUIManager.Instance.CreateWoodpanel(parent, Vector2.up, Vector2.up, Vector2.zero, 1f, 1f); panel.name = "Beyond " + name; panel.layer = parent.gameObject.layer;
            foreach (Image image in panel.GetComponentsInChildren<Image>(true)) { image.color = Violet; image.raycastTarget = raycast; }
            return panel.GetComponent<RectTransform>();
        }
        /// <summary>
        /// Creates a 100×32 button anchored at the top-left and records whether it is purple, so
        /// ButtonTints only touches buttons made here.
        /// </summary>
        internal static Button Button(string name, Transform parent, Action click, int size = 17, bool purple = true)
        {
            GameObject gameObject = GUIManager.Instance.CreateButton(name, parent, Vector2.up, Vector2.up, Vector2.zero, 100f, 32f); gameObject.name = "Beyond " + name; gameObject.layer = parent.gameObject.layer;
            Button button = gameObject.GetComponent<Button>(); OwnedButtons.Add(button, new ButtonStyle(purple));
            if (purple)
            {
                ColorBlock colors = button.colors;
                colors.normalColor = Violet; colors.highlightedColor = new Color(0.78f, 0.57f, 1f, 1f);
                colors.pressedColor = new Color(0.4f, 0.22f, 0.6f, 1f); colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.35f, 0.28f, 0.43f, 0.8f);
                button.colors = colors;
            }
            // Rich text is off, and the label wraps across and truncates downward within the
            // button, with 4 px of padding on each side.
            Text text = gameObject.GetComponentInChildren<Text>(); text.fontSize = size; text.color = TextColor; text.supportRichText = false; text.raycastTarget = false; text.resizeTextForBestFit = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            L.Bind(text, name); text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one; text.rectTransform.offsetMin = new Vector2(4, 0); text.rectTransform.offsetMax = new Vector2(-4, 0);
            // The lambda reads click only when the button is pressed.
            button.onClick.AddListener(() => click());
            return button;
        }
        /// <summary>
        /// Makes the rect fill its parent exactly, with zero offsets.
        /// </summary>
        internal static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
    }
}
