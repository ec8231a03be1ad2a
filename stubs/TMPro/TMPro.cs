// Stand-in of TextMeshPro's text and input field components (hold their values and run their listeners; no rendering; not TextMeshPro's code).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 8705, Midline = 8706, MidlineRight = 8708,
}
public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
[System.Flags]
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

public partial class TMP_FontAsset : ScriptableObject { }

public partial class TMP_Text : MaskableGraphic
{
    string m_text = "";
    public virtual string text { get => m_text; set => m_text = value ?? ""; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool richText { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
}

public partial class TextMeshProUGUI : TMP_Text { }

public partial class TMP_InputField : Selectable
{
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    public partial class OnChangeEvent : UnityEvent<string> { }

    public OnChangeEvent onValueChanged { get; set; } = new();
    public RectTransform textViewport { get; set; }
    public TMP_Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public LineType lineType { get; set; }
    public int characterLimit { get; set; }
    public bool isFocused { get; private set; }

    string m_text = "";
    public string text
    {
        get => m_text;
        set
        {
            string v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == m_text) return;
            SetTextWithoutNotify(v);
            onValueChanged.Invoke(v);
        }
    }
    public void SetTextWithoutNotify(string input)
    {
        m_text = input ?? "";
        if (textComponent != null) textComponent.text = m_text;
    }
    /// <summary>
    /// Focus is set at once here, whereas TextMeshPro's input field only becomes focused on its
    /// next update after ActivateInputField is called.
    /// </summary>
    public void ActivateInputField() => isFocused = true;
    public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
}
