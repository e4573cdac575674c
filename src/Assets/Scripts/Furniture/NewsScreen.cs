/*
 * Shows a live news list on the wall TV prop while the player is in the news feed room. Wanted
 * decides whether a piece of furniture qualifies. Start records the current room id, builds a text
 * label over the screen area, subscribes Redraw to NewsFeed.Changed and draws once. Update then
 * asks NewsFeed to refresh that room every five seconds, and each Changed event rebuilds the text
 * from NewsFeed.Items. OnDestroy unsubscribes so the static event no longer calls a destroyed
 * screen.
 */
using System;
using System.Text;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Furniture
{
    // Turns the wall TV into a live news ticker. Feed logic is NewsFeed; this is just display.
    public class NewsScreen : MonoBehaviour
    {
        TMPro.TextMeshPro text;
        /// <summary>
        /// Stays null when no room is loaded, and Update then never asks for a refresh.
        /// </summary>
        string roomId;
        /// <summary>
        /// Starts at zero, so the first Update with a room id refreshes at once.
        /// </summary>
        float nextCheck;

        /// <summary>
        /// True only for the wall TV prop in a room whose name NewsFeed accepts; a null furniture,
        /// data, manager or room gives false.
        /// </summary>
        public static bool Wanted(FurnitureObject f)
        {
            if (f == null || f.Data == null || f.Data.id != "display_tv_wall") return false;
            // Only in the news feed room.
            GameManager gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            return gm != null && gm.CurrentRoomData != null && NewsFeed.IsFeedRoomName(gm.CurrentRoomData.name);
        }

        // True when this furniture already carries a news screen.
        public static bool IsNews(FurnitureObject f)
        {
            return f != null && f.GetComponent<NewsScreen>() != null;
        }

        void Start()
        {
            GameManager gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            roomId = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;
            Build();
            NewsFeed.Changed += Redraw;
            Redraw();
        }

        void OnDestroy()
        {
            NewsFeed.Changed -= Redraw;
        }

        void Update()
        {
            // Ask the feed for fresh items every five seconds.
            if (Time.unscaledTime < nextCheck || string.IsNullOrEmpty(roomId)) return;
            nextCheck = Time.unscaledTime + 5f;
            NewsFeed.Refresh(roomId, false);
        }

        void Build()
        {
            // Put the text over the renderers that use a Display_Screen_* material,
            // or over the whole prop when there are none.
            var screens = new System.Collections.Generic.List<Renderer>();
            // The break after a match adds each renderer at most once, even if several of its
            // materials match.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.name.StartsWith("Display_Screen"))
                    {
                        screens.Add(r);
                        break;
                    }
                }
            }
            if (screens.Count == 0)
                screens.AddRange(GetComponentsInChildren<Renderer>());
            if (screens.Count == 0) return;

            Bounds b = screens[0].bounds;
            foreach (Renderer r in screens) b.Encapsulate(r.bounds);

            Vector3 center = b.center;
            Vector3 sz = b.size;
            // The thinner horizontal side is taken as the depth, e.g. a size of (0.1, 1, 2) gives
            // thinX, front = right and a width of 2.
            bool onThinX = sz.x < sz.z;
            Vector3 front = onThinX ? Vector3.right : Vector3.forward;
            // Flips front toward the main camera's side so the text lands on the face being looked
            // at.
            if (Camera.main != null &&
                Vector3.Dot(front, Camera.main.transform.position - center) < 0f)
                front = -front;
            float w = onThinX ? sz.z : sz.x;
            float h = sz.y;
            Debug.Log($"[News] screen bounds size={sz} thinX={onThinX} front={front} renderers={screens.Count}");

            var go = new GameObject("NewsText", typeof(RectTransform));
            go.transform.SetParent(transform, true);
            // Sits 0.035 units in front of the bounds centre so the text is not hidden inside the
            // screen surface.
            go.transform.position = center + front * 0.035f;
            go.transform.rotation = Quaternion.LookRotation(-front, Vector3.up);

            text = go.AddComponent<TMPro.TextMeshPro>();
            text.richText = true;
            text.alignment = TMPro.TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = false;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            text.enableAutoSizing = true;
            text.fontSizeMin = 0.2f;
            text.fontSizeMax = 1.4f;
            text.fontSize = 0.8f;
            text.lineSpacing = 6f;
            text.color = new Color(0.93f, 0.95f, 1f, 1f);
            text.sortingOrder = 12;
            // Leaves a margin of 12% of the width and 14% of the height; auto-sizing then picks a
            // font between 0.2 and 1.4 that fits.
            text.rectTransform.sizeDelta = new Vector2(w * 0.88f, h * 0.86f);
        }

        void Redraw()
        {
            if (text == null) return;
            if (!NewsFeed.Available)
            {
                // An unavailable feed leaves the screen blank rather than showing old items.
                text.text = ""; // off the air
                return;
            }

            var sb = new StringBuilder();
            sb.Append("<color=#F2A65A><b>LIVE NEWS</b></color>\n");
            NewsFeed.Item[] items = NewsFeed.Items;
            if (items.Length == 0)
                sb.Append("<color=#9AA3C2>Waiting for the first story...</color>");

            // Draws at most the first five items.
            for (int i = 0; i < items.Length && i < 5; i++)
            {
                NewsFeed.Item it = items[i];
                string source = string.IsNullOrWhiteSpace(it.source) ? "" : it.source.Trim();
                if (source.Length > 10) source = source.Substring(0, 10).TrimEnd();
                string title = it.title.Trim();
                // A longer source leaves less room for the title, e.g. a 10-character source gives
                // 24 characters, and a longer title becomes its first 23 plus "...".
                int max = Mathf.Max(10, 34 - source.Length);
                if (title.Length > max) title = title.Substring(0, max - 1).TrimEnd() + "...";
                string prefix = source.Length == 0 ? "" : "<color=#F2A65A>" + Escape(source) + "</color> ";
                sb.Append(prefix).Append(Escape(title)).Append('\n');
            }
            text.text = sb.ToString();
        }

        static string Escape(string s)
        {
            // Rich text is on, so angle brackets in feed text are swapped for look-alike
            // characters to keep them from opening tags.
            return s.Replace("<", "‹").Replace(">", "›");
        }
    }
}
