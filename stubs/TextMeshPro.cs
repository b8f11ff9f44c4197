// Stand-in for the TextMesh Pro text package (TMPro).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, Converted = 65535
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        string m_Text = "";
        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public Color caretColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool customCaretColor { get; set; }
        // One field has the keyboard at a time; it takes the typed characters at its caret.
        static TMP_InputField s_Focused;
        bool m_SelectAll;
        public bool isFocused => (object)s_Focused == this;
        public int stringPosition { get; set; }
        public int caretPosition { get => stringPosition; set => stringPosition = value; }
        /// <summary>
        /// Takes the keyboard at once, where TMP_InputField activates on its next update. Typed
        /// characters come from the Input System's Keyboard.current.onTextInput, so a keyboard must
        /// exist.
        /// </summary>
        public void ActivateInputField()
        {
            if (isFocused || !isActiveAndEnabled) return;
            if ((object)s_Focused != null) s_Focused.DeactivateInputField();
            s_Focused = this;
            m_SelectAll = onFocusSelectAll;
            stringPosition = m_Text.Length;
            UnityEngine.InputSystem.Keyboard.current.onTextInput += OnText;
        }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            s_Focused = null;
            UnityEngine.InputSystem.Keyboard.current.onTextInput -= OnText;
            onEndEdit.Invoke(m_Text);
        }
        void OnDisable() => DeactivateInputField();
        public void MoveTextEnd(bool shift) { stringPosition = m_Text.Length; m_SelectAll = false; }
        /// <summary>
        /// Backspace is handled only as the '\b' character from text input. Arrow keys, delete,
        /// clipboard and mouse selection are not handled here, unlike TMP_InputField.
        /// </summary>
        void OnText(char c)
        {
            if (m_SelectAll && c != '\n' && c != '\r') { m_SelectAll = false; SetText(""); }
            if (c == '\n' || c == '\r')
            {
                if (lineType != LineType.MultiLineNewline) { onSubmit.Invoke(m_Text); DeactivateInputField(); return; }
            }
            if (c == '\b')
            {
                if (stringPosition > 0) { int at = Mathf.Min(stringPosition, m_Text.Length) - 1; stringPosition = at; SetText(m_Text.Remove(at, 1)); }
                return;
            }
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            int pos = Mathf.Clamp(stringPosition, 0, m_Text.Length);
            stringPosition = pos + 1;
            SetText(m_Text.Insert(pos, c.ToString()));
        }
        void SetText(string v) { if (v == m_Text) return; text = v; }
    }
}

