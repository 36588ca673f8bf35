// Plain stand-in for TextMesh Pro (shipped with the Unity engine), written from this project's calls.
// Text components hold their values; text is measured roughly, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates the TextMesh Pro text, input-field and dropdown classes as plain property holders,
    /// with a dropdown that clamps its chosen index and copies that option's text into its caption.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow = 0 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;

        // Width and height the text would take when wrapped at the given width (0 or infinity = no wrapping).
        public Vector2 GetPreferredValues(string text, float width, float height)
            => TextGenerator.Measure(text, Mathf.RoundToInt(fontSize), 1f + lineSpacing / 100f,
                textWrappingMode == TextWrappingModes.NoWrap ? 0f : width);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public bool isFocused { get; set; }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public RectTransform template { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(m_Value);
            }
        }

        /// <summary>
        /// This stub only appends the options, unlike TMP_Dropdown, which then calls
        /// RefreshShownValue, so here the caption keeps its old text until the value is set or
        /// refreshed.
        /// </summary>
        public void AddOptions(List<string> options)
        {
            foreach (string o in options) this.options.Add(new OptionData(o));
        }
        public void SetValueWithoutNotify(int input)
        {
            m_Value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
        }
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < options.Count ? options[m_Value].text : "";
        }
    }
}
