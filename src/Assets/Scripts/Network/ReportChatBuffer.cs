/*
 * Keeps, in memory and per user id, the most recent chat lines each sender wrote, and turns one
 * sender's lines into a compact JSON array with the short keys n, m and t. Record is the only
 * writer, while Get, Count and ToJson read through a copy of the stored list. The file also holds
 * plain serializable row classes for room moderators and invites, with list wrappers that carry an
 * items field, the shape JsonUtility needs because it cannot read a top-level array.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

namespace NorsaVia.Network
{
    public static class ReportChatBuffer
    {
        public const int MaxLines = 10;
        const int MaxSenders = 300;
        const int MaxLineChars = 300;

        public class Line
        {
            public string name;
            public string message;
            public string time;
        }

        /// <summary>
        /// Shared by all callers and never pruned per sender; it is only wiped whole once 300
        /// distinct senders are tracked.
        /// </summary>
        static readonly Dictionary<string, List<Line>> bySender = new Dictionary<string, List<Line>>();

        public static void Record(string userId, string userName, string message)
        {
            // Besides empty ids and blank text, any message starting with '[' is dropped, so
            // bracket-prefixed lines never enter the history.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrWhiteSpace(message) || message.StartsWith("["))
                return;
            if (userId.StartsWith("npc-") || userId.StartsWith("room-keeper-"))
                return;
            List<Line> list;
            if (!bySender.TryGetValue(userId, out list))
            {
                // Hitting the sender cap clears every sender's history, not just the oldest one,
                // before the new sender is added.
                if (bySender.Count >= MaxSenders)
                    bySender.Clear();
                list = new List<Line>();
                bySender[userId] = list;
            }
            if (message.Length > MaxLineChars)
                message = message.Substring(0, MaxLineChars);
            list.Add(new Line
            {
                name = userName ?? "",
                message = message,
                time = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            });
            // Adding first and then removing index 0 keeps each list at MaxLines: an eleventh line
            // pushes out the oldest, leaving ten.
            if (list.Count > MaxLines)
                list.RemoveAt(0);
        }

        public static List<Line> Get(string userId)
        {
            List<Line> list;
            if (!string.IsNullOrEmpty(userId) && bySender.TryGetValue(userId, out list))
                return new List<Line>(list);
            return new List<Line>();
        }

        public static int Count(string userId)
        {
            return Get(userId).Count;
        }

        public static string ToJson(string userId)
        {
            List<Line> lines = Get(userId);
            var sb = new StringBuilder("[");
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"n\":\"").Append(SupabaseClient.EscapeJson(lines[i].name))
                  .Append("\",\"m\":\"").Append(SupabaseClient.EscapeJson(lines[i].message))
                  .Append("\",\"t\":\"").Append(lines[i].time).Append("\"}");
            }
            return sb.Append(']').ToString();
        }
    }

    [System.Serializable]
    public class RoomModeratorData
    {
        public string id;
        public string room_id;
        public string user_id;
        public string role;
        public string granted_by;
        public string created_at;
    }

    [System.Serializable]
    public class RoomModeratorDataList
    {
        public RoomModeratorData[] items;
    }

    [System.Serializable]
    public class RoomInviteData
    {
        public string id;
        public string room_id;
        public string invited_user_id;
        public string invited_by;
        public string status;
        public string created_at;
    }

    [System.Serializable]
    public class RoomInviteDataList
    {
        public RoomInviteData[] items;
    }
}
