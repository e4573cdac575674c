// Stand-in for TextMesh Pro's TMP_InputField.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// An editable text. It keeps its text and caret, shows the text (masked for passwords) in textComponent, and
    /// shows the placeholder while empty. It is focused when selected or clicked; while focused it reads the frame's
    /// key events. A change of text fires onValueChanged (SetTextWithoutNotify doesn't); Enter on a single-line or
    /// submitting field fires onSubmit, and losing focus fires onEndEdit.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public enum ContentType
        {
            Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5,
            EmailAddress = 6, Password = 7, Pin = 8, Custom = 9
        }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = "";
        private int m_StringPosition;
        private bool m_AllowInput;
        private int m_ActivatedFrame = -1;
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        private Event m_ProcessingEvent = new Event();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        /// <summary>A copy starts with its own key state (its events are fresh, as for every copied UnityEvent).</summary>
        internal override Component CloneFor(GameObject owner)
        {
            TMP_InputField c = (TMP_InputField)base.CloneFor(owner);
            c.m_ProcessingEvent = new Event();
            c.m_AllowInput = false;
            return c;
        }

        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public ContentType contentType { get; set; } = ContentType.Standard;
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }

        private float m_GlobalPointSize = 14f;

        /// <summary>The font size of the text and of a text placeholder.</summary>
        public float pointSize
        {
            get { return m_GlobalPointSize; }
            set
            {
                m_GlobalPointSize = Mathf.Max(0f, value);
                if (m_TextComponent != null) m_TextComponent.fontSize = m_GlobalPointSize;
                TMP_Text ph = m_Placeholder as TMP_Text;
                if (ph != null) ph.fontSize = m_GlobalPointSize;
            }
        }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; UpdateLabel(); }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public bool isFocused
        {
            get { return m_AllowInput; }
        }

        public int stringPosition
        {
            get { return m_StringPosition; }
            set { m_StringPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int caretPosition
        {
            get { return stringPosition; }
            set { stringPosition = value; }
        }

        public int selectionAnchorPosition
        {
            get { return stringPosition; }
            set { stringPosition = value; }
        }

        public int selectionFocusPosition
        {
            get { return stringPosition; }
            set { stringPosition = value; }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            if (value == null) value = "";
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            m_StringPosition = Mathf.Min(m_StringPosition, m_Text.Length);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        /// <summary>Shows the text (or stars for a password) and the placeholder while the text is empty.</summary>
        private void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                    ? new string('*', m_Text.Length) : m_Text;
            }
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>Focuses the field (and selects it in the event system) with the caret at the end.</summary>
        public void ActivateInputField()
        {
            if (m_AllowInput || !IsActive() || !IsInteractable()) return;
            m_AllowInput = true;
            m_ActivatedFrame = Time.frameCount;
            m_StringPosition = m_Text.Length;
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Ends editing: fires onEndEdit.</summary>
        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            UpdateLabel();
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift)
        {
            m_StringPosition = m_Text.Length;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        /// <summary>The submit action of the event system: Unity's field only focuses on it.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused) ActivateInputField();
        }

        /// <summary>While focused, handles the frame's key-down events; Unity focuses a field at its LateUpdate,
        /// so the keys of the frame it was activated in (the Enter that opened it) aren't its.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused || Time.frameCount == m_ActivatedFrame) return;
            while (Event.PopEvent(m_ProcessingEvent))
            {
                if (m_ProcessingEvent.type == EventType.KeyDown) ProcessEvent(m_ProcessingEvent);
                if (!isFocused) break;
            }
            eventData.Use();
        }

        /// <summary>Applies one key event: editing keys, Enter (submit or newline), Escape, or a typed character.</summary>
        public void ProcessEvent(Event e)
        {
            if (!isFocused || e.type != EventType.KeyDown) return;
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (!readOnly && m_StringPosition > 0)
                    {
                        int at = m_StringPosition - 1;
                        string t = m_Text.Remove(at, 1);
                        m_StringPosition = at;
                        SetText(t, true);
                    }
                    return;
                case KeyCode.Delete:
                    if (!readOnly && m_StringPosition < m_Text.Length) SetText(m_Text.Remove(m_StringPosition, 1), true);
                    return;
                case KeyCode.LeftArrow:
                    stringPosition = m_StringPosition - 1;
                    return;
                case KeyCode.RightArrow:
                    stringPosition = m_StringPosition + 1;
                    return;
                case KeyCode.Home:
                    m_StringPosition = 0;
                    return;
                case KeyCode.End:
                    m_StringPosition = m_Text.Length;
                    return;
                case KeyCode.Escape:
                    DeactivateInputField();
                    return;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (lineType != LineType.MultiLineNewline)
                    {
                        Submit();
                        return;
                    }
                    Append('\n');
                    return;
            }
            if (e.character != '\0' && e.character != '\n' && e.character != '\r') Append(e.character);
        }

        /// <summary>Enter: onSubmit, then the field loses focus (onEndEdit).</summary>
        internal void Submit()
        {
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        /// <summary>Types one character at the caret, if the content type allows it there.</summary>
        internal void Append(char c)
        {
            if (readOnly || !Valid(c)) return;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            int at = Mathf.Clamp(m_StringPosition, 0, m_Text.Length);
            string t = m_Text.Insert(at, c.ToString());
            m_StringPosition = at + 1;
            SetText(t, true);
        }

        private bool Valid(char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || (c == '-' && m_StringPosition == 0 && !m_Text.Contains("-"));
                case ContentType.DecimalNumber:
                    return char.IsDigit(c) || (c == '-' && m_StringPosition == 0 && !m_Text.Contains("-"))
                        || (c == '.' && !m_Text.Contains("."));
                case ContentType.Pin:
                    return char.IsDigit(c);
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c);
                case ContentType.EmailAddress:
                    return !char.IsWhiteSpace(c);
                default:
                    return lineType != LineType.SingleLine || (c != '\n' && c != '\t');
            }
        }
    }
}
