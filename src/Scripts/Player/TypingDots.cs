/*
 * Shows a pulsing "..." label above a character until a deadline passes. Show and Hide only move
 * that deadline. LateUpdate compares it with unscaled time each frame, builds the label child the
 * first time it is needed, and after that only toggles it.
 */
using UnityEngine;
using TMPro;

namespace NorsaVia.Player
{
    /// <summary>
    /// Transient "..." indicator floating above a character while they're typing a
    /// chat message. Built on demand so any avatar can show one via TypingDots.Show;
    /// no effort when idle.
    /// </summary>
    public class TypingDots : MonoBehaviour
    {
        TextMeshPro text;
        float until;

        public static void Show(GameObject character, float seconds = 5f)
        {
            if (character == null) return;
            var d = character.GetComponent<TypingDots>();
            if (d == null) d = character.AddComponent<TypingDots>();
            // Unscaled time keeps the countdown running while the game is paused. Calling Show
            // again replaces the deadline instead of adding to it.
            d.until = Time.unscaledTime + seconds;
        }

        public static void Hide(GameObject character)
        {
            if (character == null) return;
            var d = character.GetComponent<TypingDots>();
            if (d != null) d.until = 0f;
        }

        void Build()
        {
            var go = new GameObject("TypingDots");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.42f, 0f);
            text = go.AddComponent<TextMeshPro>();
            text.fontSize = 4.2f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1f, 1f, 1f, 0.9f);
            text.fontStyle = FontStyles.Bold;
            text.sortingOrder = 12;
            text.rectTransform.sizeDelta = new Vector2(2f, 0.5f);
        }

        void LateUpdate()
        {
            bool on = Time.unscaledTime < until;
            if (on && text == null) Build();
            if (text == null) return;
            // The label is deactivated rather than destroyed, so a later Show reuses it.
            if (text.gameObject.activeSelf != on) text.gameObject.SetActive(on);
            if (!on) return;
            if (Camera.main != null) text.transform.rotation = Camera.main.transform.rotation;
            text.text = "...";
            // Alpha pulses between 0.55 and 1.0 and repeats about every 1.05 seconds, since
            // |sin(3t)| has a period of π/3.
            text.alpha = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
        }
    }
}
