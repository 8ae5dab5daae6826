// Stand-in for TextMesh Pro (TMPro): texts keep their strings and settings; input fields keep their text,
// take the keyboard when clicked and raise their events; sizes are estimated from the characters, nothing is drawn.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514,
        BottomLeft = 1025, Bottom = 1026,
        BaselineLeft = 2049,
        MidlineLeft = 4097, MidlineRight = 4100
    }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public string text { get => m_text; set => m_text = value; }
        public void SetText(string sourceText) => m_text = sourceText;

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        // Estimated: half an em per character plus the spacing, 1.2 em per line (no font metrics here).
        public Vector2 GetPreferredValues(string text)
        {
            string shown = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            string[] lines = shown.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Mathf.Max(longest, line.Length);
            float em = fontSize;
            float width = longest * em * (0.5f + characterSpacing / 100f) + margin.x + margin.z;
            float height = lines.Length * em * (1.2f + lineSpacing / 100f) + margin.y + margin.w;
            return new Vector2(width, height);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, DecimalNumber }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // A click (the pointer has selected the field) gives it the keyboard.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || isFocused) return;
            isFocused = true;
            onSelect.Invoke(m_Text);
        }

        // The edit ends on Return, when something else is selected and when the field goes.
        internal override void OnDeselect()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        private void OnDisable() => OnDeselect();

        // Backspace takes the last character out, then the characters typed this frame go in one at a time
        // (a number field takes digits, point and minus only); Return ends the edit.
        private void LateUpdate()
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Backspace) && m_Text.Length > 0) text = m_Text.Substring(0, m_Text.Length - 1);
            foreach (char c in Input.inputString)
                if (contentType == ContentType.Standard || char.IsDigit(c) || c == '.' || c == '-') text = m_Text + c;
            if (Input.GetKeyDown(KeyCode.Return)) OnDeselect();
        }

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (placeholder) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(value);
        }
    }
}
