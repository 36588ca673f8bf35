/*
 * Renders a market offer as the passive tree's own item tooltip card under a given UI parent, and
 * provides a cached text-width measurer built from the same native label factory.
 * MarketplacePovHoverText checks and escapes the offer text first. MarketplacePovHover binds the
 * tooltip's private types by reflection into a Contract, fills a tooltip model with literal rows,
 * lets the native Show lay it out, and reports the laid-out height. A MarketplacePovHoverLifetime
 * component on the parent owns the card and the measurement label, and remembers the last input so
 * repeated calls reuse the card or wait out a failed paint. All entry points do nothing off the
 * Unity main thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Validated and escaped offer text, built only through TryRead, so every instance already meets
/// the width, font, length, character and rarity rules.
/// </summary>
internal sealed class MarketplacePovHoverText
{
    /// <summary>
    /// Caps on the description: at most 6000 characters and at most 128 rows after splitting on
    /// '\n'.
    /// </summary>
    internal const int MaximumCharacters = 6000, MaximumLines = 128;
    internal readonly string Title, Description;
    internal readonly string[] Lines;
    internal readonly int Rarity;
    internal readonly bool HasRarity;

    private MarketplacePovHoverText(string title, string description, string[] lines, int rarity, bool hasRarity)
    {
        Title = title;
        Description = description;
        Lines = lines;
        Rarity = rarity;
        HasRarity = hasRarity;
    }

    /// <summary>
    /// True only when both heights are finite and at least 1, the available height is at most 4096,
    /// and the rendered height fits inside it.
    /// </summary>
    internal static bool Fits(float renderedHeight, float availableHeight) =>
        float.IsFinite(renderedHeight) && float.IsFinite(availableHeight) &&
        renderedHeight >= 1f && availableHeight >= 1f && availableHeight <= 4096f &&
        renderedHeight <= availableHeight;

    /// <summary>
    /// Returns false with a null result on any rule failure instead of throwing: width 240–960,
    /// font size 12–28, a single-line title of 1–160 characters, and a description of at most
    /// MaximumCharacters that may hold '\n'.
    /// </summary>
    internal static bool TryRead(
        string title,
        string description,
        string rarity,
        float width,
        float fontSize,
        out MarketplacePovHoverText result)
    {
        result = null;
        if (!float.IsFinite(width) || !float.IsFinite(fontSize) || width < 240f ||
            width > 960f || fontSize < 12f || fontSize > 28f ||
            !Literal(title, 160, false, out var safeTitle) || safeTitle.Length == 0 ||
            !Literal(description, MaximumCharacters, true, out var safeDescription))
        {
            return false;
        }
        // A null rarity matches no case and falls to -1. An empty string counts as common but is
        // kept apart by HasRarity below.
        var rarityIndex = rarity switch
        {
            "common" or "" => 0,
            "magic" => 1,
            "rare" => 2,
            "unique" => 3,
            "legendary" => 4,
            _ => -1,
        };
        if (rarityIndex < 0)
        {
            return false;
        }
        // Splitting keeps empty rows, so "a\n\nb" gives three rows, and a trailing '\n' adds an
        // empty last row.
        var rows = safeDescription.Split('\n');
        if (rows.Length > MaximumLines)
        {
            return false;
        }
        // The index 0–4 is cast later to the tooltip's rarity enum. HasRarity is false only for
        // the empty string, which the model then marks as having no rarity.
        result = new MarketplacePovHoverText(safeTitle, safeDescription, rows, rarityIndex, rarity.Length != 0);
        return true;
    }

    /// <summary>
    /// Accepts text only up to the maximum length and rejects surrogates, Unicode format characters
    /// and control characters; '\n' is allowed only when multiline. On failure the result is the
    /// empty string.
    /// </summary>
    internal static bool Literal(string value, int maximum, bool multiline, out string result)
    {
        result = "";
        if (value == null || value.Length > maximum)
        {
            return false;
        }
        foreach (var character in value)
        {
            if (char.IsSurrogate(character) ||
                char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.Format ||
                (char.IsControl(character) && (!multiline || character != '\n')))
            {
                return false;
            }
        }
        // Angle brackets become their fullwidth forms so no markup survives, e.g. "a<b>" becomes
        // "a＜b＞"; the length is unchanged because each replacement is one UTF-16 unit.
        result = value.Replace('<', '＜').Replace('>', '＞');
        return true;
    }
}

/// <summary>
/// Reuses the installed passive tree's native item tooltip presentation for market offers.
///
/// The tooltip's private model, affix, sheet and core types are bound by reflection and filled
/// with literal offer text; layout, fonts and measurement come from the installed package.
/// Text stays TextMeshPro data with rich text disabled.
/// </summary>
internal static class MarketplacePovHover
{
    /// <summary>
    /// The assembly whose binding last failed; Resolve returns null for it from then on instead of
    /// retrying reflection.
    /// </summary>
    private static Assembly _failedAssembly;
    /// <summary>
    /// The bound members for the current tooltip assembly, reused while that assembly stays the
    /// same.
    /// </summary>
    private static Contract _contract;
    /// <summary>
    /// Set while a card is being built, so a nested Render call during native Show returns false
    /// instead of painting again.
    /// </summary>
    private static bool _painting;

    /// <summary>
    /// The font of the parent's cached measurement label, or null when no lifetime component or
    /// measurement label exists yet.
    /// </summary>
    internal static object MeasurementFontKey(Transform parent) =>
        parent == null ? null : parent.GetComponent<MarketplacePovHoverLifetime>()?.Measurement?.font;

    /// <summary>
    /// Gives a width function and the usable row width for a card of this width and font size. The
    /// measurement label is kept on the parent's lifetime component and rebuilt only when it is
    /// missing or when the font size or L.Revision changes.
    /// </summary>
    internal static bool TryMeasurement(
        Transform parent,
        float width,
        float fontSize,
        out Func<string, float> measure,
        out float rowWidth)
    {
        measure = null;
        rowWidth = 0f;
        GameObject discard = null;
        try
        {
            if (!GameThread() || parent == null || !float.IsFinite(width) || width is < 240f or > 960f ||
                !float.IsFinite(fontSize) || fontSize is < 12f or > 28f)
            {
                return false;
            }
            var contract = Resolve();
            if (contract == null)
            {
                return false;
            }
            var owner = parent.GetComponent<MarketplacePovHoverLifetime>() ??
                        parent.gameObject.AddComponent<MarketplacePovHoverLifetime>();
            // A label built for another font size or L.Revision value would measure with stale
            // metrics, so it is dropped and rebuilt.
            if (owner.Measurement == null || owner.MeasurementFont != fontSize ||
                owner.MeasurementLanguage != L.Revision)
            {
                owner.ReleaseMeasurement();
                // The holder is inactive so the hidden label never draws. It is parented under the
                // card's parent to share its layer and canvas.
                discard = new GameObject("Beyond market measurement owner", typeof(RectTransform))
                {
                    layer = parent.gameObject.layer,
                };
                discard.transform.SetParent(parent, false);
                discard.SetActive(false);
                var label = (TextMeshProUGUI)contract.MeasureText.Invoke(null, new object[]
                {
                    discard.transform,
                    "Beyond market literal measure",
                    "",
                    fontSize * 0.95f,
                    Color.white,
                    TextAlignmentOptions.Center,
                    false,
                });
                label.gameObject.layer = parent.gameObject.layer;
                label.raycastTarget = false;
                label.richText = false;
                label.gameObject.SetActive(false);
                owner.MeasurementRoot = discard;
                owner.Measurement = label;
                owner.MeasurementFont = fontSize;
                owner.MeasurementLanguage = L.Revision;
                // The measurer rejects text over 1024 characters or with disallowed characters by
                // throwing, and measures the escaped form on one unbounded line.
                owner.MeasureWidth = value =>
                {
                    if (!MarketplacePovHoverText.Literal(value, 1024, false, out var safe))
                    {
                        throw new ArgumentException("Unsupported literal measurement.");
                    }
                    return label.GetPreferredValues(safe, float.PositiveInfinity, 0f).x;
                };
                // Once the lifetime component owns the holder, clearing the local keeps the catch
                // block from destroying it.
                discard = null;
            }
            // Row width subtracts both card insets and both text margins. For width 400 and font
            // 20: 400 − 2·12.4 − 2·21 = 333.2.
            rowWidth = width - 2f * (fontSize * 0.42f + 4f) - 2f * (fontSize * 1.05f);
            measure = owner.MeasureWidth;
            return rowWidth > 0f;
        }
        catch
        {
            // Only a holder not yet handed to the lifetime component is destroyed here.
            if (discard != null)
            {
                discard.SetActive(false);
                UnityEngine.Object.Destroy(discard);
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps Render so no exception reaches the caller. On failure it drops the parent's card and
    /// measurement and reports height 0.
    /// </summary>
    internal static bool TryRender(
        Transform parent,
        string title,
        string description,
        Sprite icon,
        string rarity,
        float width,
        float fontSize,
        out float height,
        MarketplaceDamageProjection.Result damage = null)
    {
        height = 0f;
        try
        {
            return Render(parent, title, description, icon, rarity, width, fontSize, out height, damage);
        }
        catch
        {
            try
            {
                Clear(parent);
            }
            catch
            {
                // Clearing is best effort; the offer keeps working without the hover.
            }
            height = 0f;
            return false;
        }
    }

    /// <summary>
    /// Builds or reuses the card. A matching input with a live card returns its stored height; a
    /// matching input that failed earlier returns false until RetryAt. Otherwise it validates,
    /// rebuilds and stores the result.
    /// </summary>
    private static bool Render(
        Transform parent,
        string title,
        string description,
        Sprite icon,
        string rarity,
        float width,
        float fontSize,
        out float height,
        MarketplaceDamageProjection.Result damage)
    {
        height = 0f;
        if (!GameThread() || parent == null || _painting)
        {
            return false;
        }
        var lifetime = parent.GetComponent<MarketplacePovHoverLifetime>();
        // The match compares the original description, before any damage prefix is removed,
        // because Store also records the original.
        if (lifetime != null && lifetime.MatchesInput(title, description, rarity, icon, width, fontSize, L.Revision, damage))
        {
            if (lifetime.Card != null)
            {
                height = lifetime.Height;
                return true;
            }
            if (Time.unscaledTime < lifetime.RetryAt)
            {
                // A failed paint waits for its retry time instead of rebuilding every frame.
                return false;
            }
        }
        var contract = Resolve();
        if (contract == null)
        {
            Clear(parent);
            return false;
        }
        // A leading damage block is shown as native damage rows instead of affix lines.
        var body = description;
        var baseDamage = false;
        if (damage != null)
        {
            // The prefix is the formatted damage rows joined by '\n'. It must match the whole body
            // or be followed by '\n', so a row that only starts the same way is not taken.
            var prefix = string.Join("\n", MarketplaceItems.FormatDamage(damage));
            baseDamage = body == prefix ||
                body.StartsWith(prefix + "\n", StringComparison.Ordinal);
            if (baseDamage)
            {
                // Leading blank rows after the damage block are dropped so the affix list does not
                // begin with empty rows.
                body = body.Substring(prefix.Length).TrimStart('\n');
            }
        }
        if (!MarketplacePovHoverText.TryRead(
                title,
                body,
                rarity,
                width,
                fontSize,
                out var safe))
        {
            Clear(parent);
            return false;
        }
        // Created only now, so input that fails validation never adds a component. ReleaseCard
        // then destroys any previous card before the new one is built.
        lifetime ??= parent.gameObject.AddComponent<MarketplacePovHoverLifetime>();
        lifetime.ReleaseCard();
        GameObject card = null;
        _painting = true;
        try
        {
            // For font size 20 the inset is 12.4 and the top margin is 10. The sheet is 24.8
            // narrower than the card width, and the reported height adds 20 to the laid-out
            // height.
            var inset = fontSize * 0.42f + 4f;
            var top = fontSize * 0.3f + 4f;
            var sheetWidth = width - 2f * inset;
            card = new GameObject("Beyond market PoV card", typeof(RectTransform), typeof(CanvasGroup))
            {
                layer = parent.gameObject.layer,
            };
            var rect = (RectTransform)card.transform;
            rect.SetParent(parent, false);
            // Pivot and anchors at the top-left so the card hangs down from the parent's top edge,
            // offset by the inset and top margin.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(inset, -top);
            var group = card.GetComponent<CanvasGroup>();
            // The card takes no input and blocks no raycasts, so the offer underneath still
            // receives clicks.
            group.interactable = false;
            group.blocksRaycasts = false;

            var model = contract.ModelConstructor.Invoke(Array.Empty<object>());
            contract.Name.SetValue(model, safe.Title);
            contract.Rare.SetValue(model, (PassiveTree.ItemRarity)safe.Rarity);
            contract.NoRarity.SetValue(model, !safe.HasRarity);
            // An empty type word keeps the native header from showing an item type line.
            contract.TypeWord.SetValue(model, "");
            if (baseDamage)
            {
                SetDamageModel(contract, model, damage);
            }
            // The affix list is the model's readonly list; rows are appended to it in place.
            var affixes = (System.Collections.IList)contract.Affixes.GetValue(model);
            foreach (var source in safe.Lines)
            {
                // Each non-empty source row becomes one plain affix line.
                if (source.Length != 0)
                {
                    var literal = contract.AffixConstructor.Invoke(Array.Empty<object>());
                    contract.AffixName.SetValue(literal, source);
                    contract.AffixEffect.SetValue(literal, "");
                    contract.PlainEffect.SetValue(literal, true);
                    affixes.Add(literal);
                }
            }
            // The sheet lays out under the card's rect at the sheet width and font size. Its Y
            // field is read after Show as the laid-out height.
            var sheet = contract.SheetConstructor.Invoke(new object[] { rect, sheetWidth, fontSize });
            var linked = (System.Collections.IList)contract.Linked.GetValue(null);
            var glyphs = (System.Collections.IList)contract.Glyphs.GetValue(null);
            // Show registers into the tooltip's static tracking lists; restore them afterwards.
            var linkedSnapshot = Snapshot(linked);
            var glyphSnapshot = Snapshot(glyphs);
            try
            {
                // Lists are emptied before Show so it sees no entries from other tooltips. The
                // finally block puts the original entries back even when Show or the glyph call
                // throws.
                linked.Clear();
                glyphs.Clear();
                contract.Show.Invoke(null, new object[] { sheet, model });
                if (icon != null)
                {
                    contract.Glyph.Invoke(sheet, new object[]
                    {
                        icon,
                        0f,
                        fontSize * 0.13f,
                        fontSize,
                        Color.white,
                    });
                }
                // The base-value note is added whenever damage data is given, even when the damage
                // prefix was not found in the body.
                if (damage != null)
                {
                    AppendBaseNote(contract, sheet, rect, sheetWidth, fontSize);
                }
                // Background is drawn last, after all rows and the note have advanced the sheet's
                // Y.
                contract.Background.Invoke(sheet, Array.Empty<object>());
            }
            finally
            {
                Restore(linked, linkedSnapshot);
                Restore(glyphs, glyphSnapshot);
            }
            var innerHeight = contract.Y.GetValue(sheet);
            // Anything other than a finite float of at least 1 whose card height, margins
            // included, stays within 4096 is treated as a failed paint.
            if (!(innerHeight is float laidOutHeight) || !float.IsFinite(laidOutHeight) ||
                laidOutHeight < 1f || laidOutHeight + 2f * top > 4096f)
            {
                throw new InvalidOperationException("The native hover height exceeds its presentation bound.");
            }
            rect.sizeDelta = new Vector2(sheetWidth, laidOutHeight);
            // Every graphic, including inactive ones, moves to the parent's layer and stops taking
            // raycasts, overriding whatever the native builder set.
            foreach (var graphic in card.GetComponentsInChildren<Graphic>(true))
            {
                graphic.gameObject.layer = parent.gameObject.layer;
                graphic.raycastTarget = false;
            }
            height = laidOutHeight + 2f * top;
            lifetime.Store(title, description, rarity, icon, width, fontSize, L.Revision, card, height, 0f, damage);
            // Once stored, the card belongs to the lifetime component; clearing the local keeps
            // the catch block from destroying it.
            card = null;
            return true;
        }
        catch (Exception)
        {
            if (card != null)
            {
                card.SetActive(false);
                UnityEngine.Object.Destroy(card);
            }
            // Remember the failure and wait two seconds before painting this input again.
            lifetime.Store(title, description, rarity, icon, width, fontSize, L.Revision, null, 0f, Time.unscaledTime + 2f, damage);
            height = 0f;
            return false;
        }
        finally
        {
            // Reset in finally so a failed paint does not block every later render.
            _painting = false;
        }
    }

    /// <summary>
    /// Fills the model's damage rows and total from the projection. The token array is indexed in
    /// step with the damage indexer, 0 through 10.
    /// </summary>
    private static void SetDamageModel(Contract contract, object model, MarketplaceDamageProjection.Result damage)
    {
        var types = (System.Collections.IList)contract.Types.GetValue(model);
        // Empty tokens mark damage slots that get no row.
        var tokens = new[]
        {
            "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
            "", "", "$inventory_fire", "$inventory_frost", "$inventory_lightning",
            "$inventory_poison", "$inventory_spirit",
        };
        for (var index = 0; index < tokens.Length; index++)
        {
            // Slots with an empty token (indices 4 and 5) or a zero or negative value get no row.
            if (tokens[index].Length == 0 || damage[index] <= 0f)
            {
                continue;
            }
            var row = contract.CoreConstructor.Invoke(Array.Empty<object>());
            contract.CoreToken.SetValue(row, tokens[index]);
            // The label is the localized token, falling back to the raw token when no localization
            // instance exists.
            contract.CoreLabel.SetValue(row, MarketplaceItemsLocalPreview.Plain(Localization.instance?.Localize(tokens[index]) ?? tokens[index], 96, false));
            // Values are rounded half to even and printed with no decimals in invariant culture,
            // so 12.5 gives "12" and 13.5 gives "14".
            contract.CoreValue.SetValue(row, Math.Round(damage[index], MidpointRounding.ToEven).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            types.Add(row);
        }
        contract.Total.SetValue(model, Math.Round(damage.Total, MidpointRounding.ToEven).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Places an italic note below the current sheet content and moves the sheet's Y past it, so
    /// Background later covers it too.
    /// </summary>
    private static void AppendBaseNote(
        Contract contract,
        object sheet,
        RectTransform root,
        float width,
        float fontSize)
    {
        var yField = contract.Y.GetValue(sheet);
        // Y must be a finite float from 0 to 4096. Any other value throws, and Render's catch
        // turns that into a failed paint.
        if (!(yField is float sheetY) || !float.IsFinite(sheetY) || sheetY < 0f || sheetY > 4096f)
        {
            throw new InvalidOperationException();
        }
        var note = MarketplaceItemsLocalPreview.Plain(L.Text("[Item values only; character effects are not included.]"), 192, false);
        float textSize = 16;
        // The note is inset by the font size on each side. For font size 20 on a sheet 375.2 wide
        // it gets 335.2.
        var innerWidth = width - 2f * fontSize;
        var text = (TextMeshProUGUI)contract.MeasureText.Invoke(null, new object[]
        {
            root,
            "Beyond market base-value note",
            note,
            textSize,
            new Color(0.67f, 0.65f, 0.68f, 1f),
            TextAlignmentOptions.Center,
            false,
        });
        text.richText = false;
        text.raycastTarget = false;
        text.fontStyle = FontStyles.Italic;
        // The note's height comes from wrapping at the inner width. Heights outside 1–160 abort
        // the paint.
        var height = text.GetPreferredValues(note, innerWidth, 0f).y;
        if (!float.IsFinite(height) || height < 1f || height > 160f)
        {
            throw new InvalidOperationException();
        }
        var rect = text.rectTransform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        // For font size 20 the note sits 7 below the current Y, and Y then advances by the note
        // height plus 14.
        rect.anchoredPosition = new Vector2(fontSize, -sheetY - fontSize * 0.35f);
        rect.sizeDelta = new Vector2(innerWidth, height);
        contract.Y.SetValue(sheet, sheetY + height + fontSize * 0.7f);
    }

    /// <summary>
    /// Destroys the card and measurement label held by the parent's lifetime component, if any. Off
    /// the main thread it does nothing.
    /// </summary>
    internal static void Clear(Transform parent)
    {
        if (GameThread() && parent != null)
        {
            parent.GetComponent<MarketplacePovHoverLifetime>()?.Release();
        }
    }

    internal static void SetVisible(Transform parent, bool visible)
    {
        if (!GameThread() || parent == null)
        {
            return;
        }
        // Only toggle the existing card; clearing would destroy it.
        var card = parent.GetComponent<MarketplacePovHoverLifetime>()?.Card;
        if (card != null && card.activeSelf != visible)
        {
            card.SetActive(visible);
        }
    }

    /// <summary>
    /// Main-thread check: the current synchronization context must be Unity's own and the
    /// application must be playing.
    /// </summary>
    private static bool GameThread() =>
        SynchronizationContext.Current?.GetType().FullName == "UnityEngine.UnitySynchronizationContext" &&
        Application.isPlaying;

    /// <summary>
    /// Copies a tracking list before it is cleared. More than 4096 entries aborts the paint.
    /// </summary>
    private static object[] Snapshot(System.Collections.IList values)
    {
        if (values.Count > 4096)
        {
            throw new InvalidOperationException("Native tooltip UI tracking exceeds its presentation bound.");
        }
        var copy = new object[values.Count];
        values.CopyTo(copy, 0);
        return copy;
    }

    /// <summary>
    /// Puts back exactly the snapshot, dropping any entries that Show added during the paint.
    /// </summary>
    private static void Restore(System.Collections.IList values, object[] original)
    {
        values.Clear();
        foreach (var value in original)
        {
            values.Add(value);
        }
    }

    /// <summary>
    /// Returns the contract for the loaded tooltip assembly, binding it on first use. Any failure,
    /// including RequirePresentationBinary, marks that assembly as failed for the rest of the
    /// session.
    /// </summary>
    private static Contract Resolve()
    {
        Assembly candidate = null;
        try
        {
            candidate = typeof(ItemTooltip).Assembly;
            if (ReferenceEquals(candidate, _failedAssembly))
            {
                return null;
            }
            RequirePresentationBinary(candidate);
            if (_contract != null && ReferenceEquals(_contract.Assembly, candidate))
            {
                return _contract;
            }
            _contract = new Contract(candidate);
            return _contract;
        }
        catch (Exception)
        {
            _contract = null;
            _failedAssembly = candidate;
            return null;
        }
    }

    /// <summary>
    /// Both checks must pass before binding. The assembly holding ItemTooltip must also be the one
    /// holding Valheiman.Api.Items.
    /// </summary>
    private static void RequirePresentationBinary(Assembly assembly)
    {
        MarketplacePovPresentationBinding.Require(
            "Marketplace item presentation",
            new[] { "items.details", "affixes.catalog" });

        if (assembly != typeof(Valheiman.Api.Items).Assembly)
        {
            throw new InvalidOperationException("Unsupported marketplace presentation assembly.");
        }
    }

    /// <summary>
    /// Reflection handles for the tooltip's private types and members. Each lookup checks the exact
    /// type, static-ness and return type, so a mismatch throws while the contract is built rather
    /// than while drawing.
    /// </summary>
    private sealed class Contract
    {
        internal readonly Assembly Assembly;
        internal readonly ConstructorInfo ModelConstructor, AffixConstructor, SheetConstructor,
                                          CoreConstructor;
        internal readonly MethodInfo Show, Background, Glyph, MeasureText;
        internal readonly FieldInfo Name, Rare, NoRarity, TypeWord, Affixes, AffixName,
                                    AffixEffect, PlainEffect, Y, Linked, Glyphs,
                                    Types, Total, CoreToken, CoreLabel, CoreValue;

        internal Contract(Assembly assembly)
        {
            Assembly = assembly;
            var item = typeof(ItemTooltip);
            var ui = assembly.GetType("PassiveTree.UI.UiKit", true);
            MeasureText = Method(ui, "Text", true, typeof(TextMeshProUGUI),
                typeof(Transform), typeof(string), typeof(string), typeof(float), typeof(Color),
                typeof(TextAlignmentOptions), typeof(bool));
            var model = Nested(item, "Model");
            var affix = Nested(item, "Affix");
            var sheet = Nested(item, "Sheet");
            var core = Nested(item, "Core");
            ModelConstructor = Constructor(model, Type.EmptyTypes);
            AffixConstructor = Constructor(affix, Type.EmptyTypes);
            SheetConstructor = Constructor(sheet, new[] { typeof(Transform), typeof(float), typeof(float) });
            CoreConstructor = Constructor(core, Type.EmptyTypes);
            Types = Field(model, "Types", typeof(List<>).MakeGenericType(core), false);
            // The list fields must be readonly, so the list instance read through GetValue is the
            // one the tooltip keeps; it cannot swap in another list.
            if (!Types.IsInitOnly)
            {
                throw new MissingFieldException();
            }
            Total = Field(model, "Total", typeof(string), false);
            CoreToken = Field(core, "Token", typeof(string), false);
            CoreLabel = Field(core, "Label", typeof(string), false);
            CoreValue = Field(core, "Value", typeof(string), false);
            // Show is the static entry that lays a model onto a sheet; Background and Glyph are
            // instance methods on the sheet.
            Show = Method(item, "Show", true, typeof(void), sheet, model);
            Background = Method(sheet, "Background", false, typeof(void));
            Glyph = Method(sheet, "Glyph", false, typeof(Image),
                typeof(Sprite), typeof(float), typeof(float), typeof(float), typeof(Color));
            Name = Field(model, "Name", typeof(string), false);
            Rare = Field(model, "Rare", typeof(PassiveTree.ItemRarity), false);
            NoRarity = Field(model, "NoRarity", typeof(bool), false);
            TypeWord = Field(model, "TypeWord", typeof(string), false);
            Affixes = Field(model, "Affixes", typeof(List<>).MakeGenericType(affix), false);
            if (!Affixes.IsInitOnly)
            {
                throw new MissingFieldException();
            }
            AffixName = Field(affix, "Name", typeof(string), false);
            AffixEffect = Field(affix, "Effect", typeof(string), false);
            PlainEffect = Field(affix, "PlainEffect", typeof(bool), false);
            Y = Field(sheet, "Y", typeof(float), false);
            // Linked and Glyphs are static lists shared by every tooltip. They are the lists
            // Render snapshots and restores around Show.
            Linked = Field(item, "linked", typeof(List<TextMeshProUGUI>), true);
            Glyphs = Field(item, "glyphs", typeof(List<KeyValuePair<Image, string>>), true);
            if (!Linked.IsInitOnly || !Glyphs.IsInitOnly)
            {
                throw new MissingFieldException();
            }
        }

        private static Type Nested(Type owner, string name)
        {
            // Only a private, sealed type declared directly on the owner is accepted.
            var type = owner.GetNestedType(name, BindingFlags.NonPublic);
            if (type == null || !type.IsNestedPrivate || !type.IsSealed || type.DeclaringType != owner)
            {
                throw new TypeLoadException();
            }
            return type;
        }

        private static ConstructorInfo Constructor(Type owner, Type[] parameters) =>
            owner.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, parameters, null) ?? throw new MissingMethodException();

        private static MethodInfo Method(Type owner, string name, bool isStatic, Type result, params Type[] parameters)
        {
            // DeclaredOnly and exact parameter types mean inherited members and overloads with
            // other signatures are never picked.
            var value = owner.GetMethod(name,
                BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance),
                null, parameters, null);
            if (value == null || value.IsStatic != isStatic || value.ReturnType != result || value.ContainsGenericParameters)
            {
                throw new MissingMethodException();
            }
            return value;
        }

        private static FieldInfo Field(Type owner, string name, Type type, bool isStatic = false)
        {
            var value = owner.GetField(name,
                BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
            if (value == null || value.FieldType != type || value.IsStatic != isStatic)
            {
                throw new MissingFieldException();
            }
            return value;
        }
    }
}

/// <summary>
/// Per-parent owner of the card, the hidden measurement label and the last rendered input.
/// Disabling or destroying the parent releases both objects.
/// </summary>
internal sealed class MarketplacePovHoverLifetime : MonoBehaviour
{
    internal GameObject Card, MeasurementRoot;
    internal TextMeshProUGUI Measurement;
    internal Func<string, float> MeasureWidth;
    internal float MeasurementFont;
    internal int MeasurementLanguage;
    internal float Height;
    internal float RetryAt;
    private string _title, _description, _rarity;
    private Sprite _icon;
    private float _width, _font;
    private int _language;
    private MarketplaceDamageProjection.Result _damage;

    /// <summary>
    /// A null stored title means nothing is cached, so even a null title never matches. Icon and
    /// damage match by reference only, so an equal but new damage object forces a repaint.
    /// </summary>
    internal bool MatchesInput(string title, string description, string rarity, Sprite icon, float width, float font, int language, MarketplaceDamageProjection.Result damage) =>
        _title != null && _title == title && _description == description && _rarity == rarity && ReferenceEquals(_icon, icon) && ReferenceEquals(_damage, damage) &&
        _width == width && _font == font && _language == language;

    /// <summary>
    /// Records an input with either a built card and its height, or a null card and the time before
    /// which it must not be retried.
    /// </summary>
    internal void Store(string title, string description, string rarity, Sprite icon, float width, float font, int language, GameObject card, float height, float retry, MarketplaceDamageProjection.Result damage)
    {
        _title = title;
        _description = description;
        _rarity = rarity;
        _icon = icon;
        _damage = damage;
        _width = width;
        _font = font;
        _language = language;
        Card = card;
        Height = height;
        RetryAt = retry;
    }

    internal void ReleaseCard()
    {
        var card = Card;
        Card = null;
        // Clearing the title is enough to stop MatchesInput from matching. Width, font and
        // language keep their old values.
        _rarity = _title = _description = null;
        _icon = null;
        _damage = null;
        Height = RetryAt = 0f;
        if (card != null)
        {
            card.SetActive(false);
            UnityEngine.Object.Destroy(card);
        }
    }

    internal void ReleaseMeasurement()
    {
        var discard = MeasurementRoot;
        var label = Measurement;
        MeasurementRoot = null;
        Measurement = null;
        MeasureWidth = null;
        // The label lives under the holder, so destroying the holder removes both. The label is
        // destroyed on its own only when no holder is recorded.
        if (discard != null)
        {
            discard.SetActive(false);
            UnityEngine.Object.Destroy(discard);
        }
        else if (label != null)
        {
            label.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(label.gameObject);
        }
    }

    internal void Release()
    {
        ReleaseCard();
        ReleaseMeasurement();
    }

    /// <summary>
    /// A disabled parent drops its card and label; the next render or measurement builds them
    /// again.
    /// </summary>
    private void OnDisable() => Release();

    private void OnDestroy() => Release();
}
