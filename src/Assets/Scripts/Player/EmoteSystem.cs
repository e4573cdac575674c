using NorsaVia.Chat;
using TMPro;
using UnityEngine;

namespace NorsaVia.Player
{
    /// <summary>
    /// Emote bubbles above the avatar.
    /// - A quick scale pop when an emote appears.
    /// - The bubble floats upward and fades in its last second.
    /// </summary>
    public class EmoteSystem : MonoBehaviour
    {
        private GameObject currentEmote;
        private float emoteTimer;
        private const float EMOTE_DURATION = 3f;
        private const float FLOAT_SPEED = 0.3f;

        /// <summary>Emote shortcuts.</summary>
        public static readonly string[] Emotes = {
            "<3", ":)", "zzZ", "!", "?", "...", "*", "^^", ":D", "~",
            "ok", ":o", "\\o/", "hmm", "yay", "-_-", "_ _", "idk"
        };

        public void ShowEmote(string emote)
        {
            if (currentEmote != null)
            {
                Destroy(currentEmote);
            }

            currentEmote = new GameObject("Emote");
            currentEmote.transform.SetParent(transform);
            currentEmote.transform.localPosition = new Vector3(0, 2.2f, -0.01f);

            TextMeshPro text = currentEmote.AddComponent<TextMeshPro>();
            // Shortcut → artwork inside the bubble; free text shows as itself.
            text.text = CafeEmoji.ToDisplayTag(emote);
            text.fontSize = 5f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.sortingOrder = 310;
            text.rectTransform.sizeDelta = new Vector2(2, 2);

            emoteTimer = EMOTE_DURATION;
        }

        private void Update()
        {
            if (currentEmote == null) return;

            emoteTimer -= Time.deltaTime;
            float age = EMOTE_DURATION - emoteTimer;

            // Float upward.
            currentEmote.transform.localPosition += Vector3.up * FLOAT_SPEED * Time.deltaTime;

            // Pop: grow to 115% over the first ~0.1s, settle to 100% at
            // ~0.2s, then hold.
            float scale;
            if (age < 0.1f)
            {
                scale = Mathf.Lerp(0.3f, 1.15f, age / 0.1f);
            }
            else if (age < 0.2f)
            {
                scale = Mathf.Lerp(1.15f, 1f, (age - 0.1f) / 0.1f);
            }
            else
            {
                scale = 1f;
            }
            currentEmote.transform.localScale = Vector3.one * scale;

            if (emoteTimer < 1f)
            {
                TextMeshPro text = currentEmote.GetComponent<TextMeshPro>();
                if (text != null)
                {
                    text.color = new Color(1f, 1f, 1f, emoteTimer);
                }
            }

            if (emoteTimer <= 0f)
            {
                Destroy(currentEmote);
                currentEmote = null;
            }
        }
    }
}
