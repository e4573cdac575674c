using System;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>The player's news topic: parsing the stored topic list and
    /// writing one topic back as a JSON array.</summary>
    public static class NewsTopics
    {
        // First known topic in the answer's first row; "" when the answer
        // carries none (empty, not an array, or unparseable).
        public static string ParseFirst(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') { return ""; }
            RowList list;
            try { list = JsonUtility.FromJson<RowList>("{\"items\":" + json + "}"); }
            catch (Exception) { return ""; }
            if (list?.items == null || list.items.Length == 0 ||
                list.items[0]?.news_topics == null) { return ""; }
            foreach (var topic in list.items[0].news_topics)
            {
                if (IsKnown(topic)) { return topic; }
            }
            return "";
        }

        // EXACTLY these four, or none.
        public static bool IsKnown(string t) =>
            t == "world" || t == "tech" || t == "launches" || t == "gamedev";

        // A known topic → [topic]; anything else → [].
        public static string ToJson(string topic) =>
            IsKnown(topic) ? "[\"" + topic + "\"]" : "[]";

        [Serializable] class Row { public string[] news_topics; }
        [Serializable] class RowList { public Row[] items; }
    }
}
