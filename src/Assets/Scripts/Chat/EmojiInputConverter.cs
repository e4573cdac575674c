using UnityEngine;
using TMPro;

namespace NorsaVia.Chat
{
    /// <summary>
    /// Turns typed ASCII into emoji while the player is typing, by post-replacing
    /// the field's text on every change.
    ///
    /// Deleting a whole emoji with backspace puts back what was there before,
    /// when CafeEmoji recognises the change as such.
    /// </summary>
    public class EmojiInputConverter : MonoBehaviour
    {
        private TMP_InputField field;
        private string prevText = "";
        private bool busy;
        private int prevCaret;

        public void Attach(TMP_InputField inputField)
        {
            field = inputField;
            prevText = field.text ?? "";
            prevCaret = Mathf.Clamp(field.stringPosition, 0, prevText.Length);
            field.onValueChanged.AddListener(OnValueChanged);
        }

        void OnDestroy()
        {
            if (field != null) field.onValueChanged.RemoveListener(OnValueChanged);
        }

        private void OnValueChanged(string text)
        {
            HandleChange(text, field != null ? field.stringPosition : 0);
        }

        /// <summary>Drive the state machine with a synthetic keystroke at a given caret.</summary>
        public void SimulateKeystroke(string text, int caret)
        {
            HandleChange(text, caret);
        }

        private void HandleChange(string text, int caret)
        {
            if (busy || field == null) return;
            if (caret < 0 || caret > text.Length) caret = text.Length;

            if (CafeEmoji.TryRestoreAfterBackspace(prevText, prevCaret, text, caret,
                    out string restored, out int restoredCaret))
            {
                Apply(restored, restoredCaret);
                return;
            }

            if (CafeEmoji.TryConvertAtCaret(text, caret, out string converted, out int convertedCaret))
            {
                Apply(converted, convertedCaret);
                return;
            }

            prevText = text;
            prevCaret = caret;
        }

        /// <summary>
        /// Sets text and caret without re-entering HandleChange.
        /// </summary>
        private void Apply(string text, int caret)
        {
            busy = true;
            field.text = text;
            field.ForceLabelUpdate();   // else rendering lags a frame behind the caret
            field.stringPosition = caret;
            busy = false;

            prevText = text;
            prevCaret = caret;
        }
    }
}
