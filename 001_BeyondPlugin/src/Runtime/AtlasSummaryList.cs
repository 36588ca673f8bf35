/*
 * Lays out a top-to-bottom summary inside a content RectTransform: a difficulty heading and its
 * entries, a 20-unit gap, then a benefits heading and its entries, and finally sets the content
 * height to the total. Entries are blank-line-separated paragraphs, and each is shown in a pooled
 * Row that is reused across calls; rows not needed are hidden, not destroyed. Show skips all
 * layout when the language revision, the width (within 0.1) and both texts are unchanged. Each Row
 * splits its entry at the first colon into a wrapping label and a right-aligned bold value.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Pooled selected-node copy laid out strictly from top to bottom. Rows with visible
/// modifier and immediate effect are aligned in two columns so value text cannot overlap.</summary>
internal sealed class AtlasSummaryList
{
    /// <summary>
    /// Used while the content rect has not been laid out yet, meaning its width is 1 or less.
    /// </summary>
    private const float FallbackWidth = 418f;
    private const float BulletWidth = 14f;
    private const float ValueGap = 12f;
    /// <summary>
    /// The gap after the last row of a section is taken back out in Section.
    /// </summary>
    private const float RowGap = 8f;

    private readonly RectTransform _content;
    private readonly TextMeshProUGUI _difficulty;
    private readonly TextMeshProUGUI _benefits;
    private readonly List<Row> _rows = new();
    /// <summary>
    /// The last inputs that Show laid out; each call compares against them to skip redundant
    /// layout.
    /// </summary>
    private string _lastDifficulty, _lastBenefits;
    private int _lastLanguage = -1;
    private float _lastWidth;

    internal AtlasSummaryList(RectTransform content)
    {
        _content = content;
        _difficulty = Heading("DifficultyTitle", PassiveTree.UI.UiKit.Danger);
        _benefits = Heading("BenefitsTitle", new Color(.73f, .83f, .58f));
    }

    private TextMeshProUGUI Heading(string name, Color color)
    {
        TextMeshProUGUI text = PovAtlasBridge.Label(_content, name, "", 17f, color, true);
        Prepare(text);
        return text;
    }

    /// <summary>
    /// Nulling the cached texts makes the next Show with real text lay everything out again, even
    /// at the same width and language.
    /// </summary>
    internal void Clear()
    {
        _difficulty.gameObject.SetActive(false);
        _benefits.gameObject.SetActive(false);
        foreach (Row row in _rows) row.Root.gameObject.SetActive(false);
        _content.sizeDelta = Vector2.zero;
        _lastDifficulty = _lastBenefits = null;
    }

    internal void Show(string difficulty, string benefits)
    {
        float width = _content.rect.width > 1f ? _content.rect.width : FallbackWidth;
        // Early exit only when all four inputs match the previous layout; a language change alone
        // relayouts even with identical strings.
        if (_lastLanguage == L.Revision && Math.Abs(_lastWidth - width) < .1f && _lastDifficulty == difficulty
            && _lastBenefits == benefits) return;
        _lastLanguage = L.Revision; _lastWidth = width; _lastDifficulty = difficulty; _lastBenefits = benefits;
        // used counts rows consumed across both sections, so benefits rows continue in the pool
        // after the difficulty rows.
        int used = 0; float y = 0f;
        Section(_difficulty, L.Text("Difficulty"), difficulty, width, ref y, ref used);
        y += 20f;
        Section(_benefits, L.Text("Benefits"), benefits, width, ref y, ref used);
        // Hides pooled rows left over from a longer previous summary.
        for (int i = used; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
        // Adds 6 units of bottom padding below the last element.
        _content.sizeDelta = new Vector2(0f, y + 6f);
    }

    private void Section(TextMeshProUGUI heading, string title, string text, float width, ref float y, ref int used)
    {
        heading.gameObject.SetActive(true);
        heading.text = title;
        // Heading height is its wrapped text height plus 2, with a minimum of 25.
        float headingHeight = Mathf.Max(25f, heading.GetPreferredValues(title, width, 0f).y + 2f);
        AtlasTreeView.Place(heading.rectTransform, new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(width, headingHeight), new Vector2(0f, 1f));
        y += headingHeight + 9f;
        int first = used;
        // Splits only on blank lines after CRLF is normalized; single newlines stay inside one
        // entry. For example, "A: 1\n\nB: 2" gives two rows.
        string[] lines = text.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // The pool grows lazily, and the row's index goes into its object name.
            if (used == _rows.Count) _rows.Add(new Row(_content, used));
            y += _rows[used++].Show(line, width, y) + RowGap;
        }
        // Removes the trailing row gap; a section with no rows keeps only the heading spacing.
        if (used > first) y -= RowGap;
    }

    /// <summary>
    /// Splits at the first ASCII or full-width colon after stripping a leading bullet; for example,
    /// "• Damage: +10%" gives ("Damage", "+10%"), and "Time: 12:30" gives ("Time", "12:30").
    /// </summary>
    internal static (string Label, string Value) SplitRow(string localized)
    {
        string line = localized.Trim();
        if (line.StartsWith("•", StringComparison.Ordinal)) line = line.Substring(1).TrimStart();
        int separator = line.IndexOfAny(new[] { ':', '：' });
        // A missing colon (-1), a leading colon or a trailing colon keeps the whole line as the
        // label.
        if (separator <= 0 || separator == line.Length - 1) return (line, "");
        string label = line.Substring(0, separator).TrimEnd();
        string value = line.Substring(separator + 1).Trim();
        // Angle brackets before the colon mean rich-text markup, so the line is not split.
        if (label.IndexOfAny(new[] { '<', '>' }) >= 0) return (line, "");
        return label.Length > 0 && value.Length > 0 ? (label, value) : (line, "");
    }

    /// <summary>
    /// Fixed font size and zero spacing keep GetPreferredValues measurements equal to the rendered
    /// height.
    /// </summary>
    private static void Prepare(TextMeshProUGUI text)
    {
        text.raycastTarget = false; text.enableAutoSizing = false;
        text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Overflow;
        text.lineSpacing = 0f; text.paragraphSpacing = 0f;
    }

    private sealed class Row
    {
        internal readonly RectTransform Root;
        private readonly TextMeshProUGUI _bullet, _label, _value;
        internal Row(RectTransform content, int index)
        {
            Root = AtlasTreeView.Rect(content, "EffectRow" + index);
            _bullet = PovAtlasBridge.Label(Root, "Bullet", "•", 15f, PovAtlasBridge.Dim, false);
            _label = PovAtlasBridge.Label(Root, "Modifier", "", 15f, PovAtlasBridge.Ink, false);
            _value = PovAtlasBridge.Label(Root, "Value", "", 15f, PovAtlasBridge.Ink, false);
            AtlasSummaryList.Prepare(_bullet); AtlasSummaryList.Prepare(_label); AtlasSummaryList.Prepare(_value);
            _value.alignment = TextAlignmentOptions.MidlineRight; _value.fontStyle = FontStyles.Bold;
        }

        internal float Show(string entry, float width, float top)
        {
            (string label, string value) = AtlasSummaryList.SplitRow(entry);
            Root.gameObject.SetActive(true);
            _label.text = label; _value.text = value;
            bool aligned = value.Length > 0;
            _value.gameObject.SetActive(aligned);
            // The value column uses its single-line width plus 2, at least 64 and at most 47
            // percent of the row; at width 418 the cap is about 196.5.
            float valueWidth = aligned
                ? Mathf.Min(width * .47f, Mathf.Max(64f, _value.GetPreferredValues(value, 10000f, 0f).x + 2f)) : 0f;
            // The label gets the rest; at width 418 with a capped value this is 418 - 14 - 196.5 -
            // 12 ≈ 195.5.
            float labelWidth = width - BulletWidth - (aligned ? valueWidth + ValueGap : 0f);
            float height = Mathf.Max(22f, _label.GetPreferredValues(label, labelWidth, 0f).y + 2f);
            // The row takes the taller of the wrapped label and the wrapped value, with a minimum
            // of 22.
            if (aligned) height = Mathf.Max(height, _value.GetPreferredValues(value, valueWidth, 0f).y + 2f);
            AtlasTreeView.Place(Root, new Vector2(0f, 1f), new Vector2(0f, -top), new Vector2(width, height), new Vector2(0f, 1f));
            AtlasTreeView.Place(_bullet.rectTransform, new Vector2(0f, 1f), Vector2.zero, new Vector2(BulletWidth, height), new Vector2(0f, 1f));
            AtlasTreeView.Place(_label.rectTransform, new Vector2(0f, 1f), new Vector2(BulletWidth, 0f), new Vector2(labelWidth, height), new Vector2(0f, 1f));
            // Anchored and pivoted to the top-right, so the value column hugs the right edge
            // whatever the label width.
            AtlasTreeView.Place(_value.rectTransform, new Vector2(1f, 1f), Vector2.zero, new Vector2(valueWidth, height), new Vector2(1f, 1f));
            return height;
        }
    }
}
