/*
 * Caches each room's project title and pitch, indexed by room id and fetched in one request of up
 * to 1000 rows, and builds a one-line label from them. Refresh runs at most once a minute unless
 * forced and is skipped while a request is in flight. Loaded fires after each successful parse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Network
{
    public static class RoomProjects
    {
        [Serializable]
        public class Row
        {
            public string room_id;
            public string title;
            public string pitch;
        }

        [Serializable]
        class RowList
        {
            public Row[] items;
        }

        static readonly Dictionary<string, Row> byRoom = new Dictionary<string, Row>();
        /// <summary>
        /// Starts far in the past so the first Refresh is never held back by the throttle.
        /// </summary>
        static float loadedAt = -1000f;
        static bool loading;

        public static event Action Loaded;

        public static Row Get(string roomId)
        {
            Row row;
            return roomId != null && byRoom.TryGetValue(roomId, out row) ? row : null;
        }

        public static string Line(string roomId, string roomName)
        {
            Row row = Get(roomId);
            if (row == null) return null;
            string title = (row.title ?? "").Trim();
            string pitch = (row.pitch ?? "").Trim();
            bool titleIsRoom = string.Equals(title, (roomName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            // Empty parts are dropped, and so is a title that matches the room name ignoring case:
            // title Cafe with pitch Fresh beans in room Cafe gives just the pitch, otherwise the
            // result is title · pitch.
            if (title.Length == 0) return pitch.Length > 0 ? pitch : null;
            if (pitch.Length == 0) return titleIsRoom ? null : title;
            return titleIsRoom ? pitch : title + " · " + pitch;
        }

        public static void Refresh(bool force = false)
        {
            SupabaseClient c = SupabaseClient.Instance;
            if (c == null || !c.IsConfigured || loading) return;
            if (!force && Time.unscaledTime - loadedAt < 60f) return;
            loading = true;
            c.RawGet("projects?select=room_id,title,pitch&limit=1000",
                (json) =>
                {
                    loading = false;
                    // The throttle stamp is set on failure as well, so a failing request is
                    // retried at most once a minute unless forced.
                    loadedAt = Time.unscaledTime;
                    try
                    {
                        RowList list = JsonUtility.FromJson<RowList>("{\"items\":" + json + "}");
                        // Clearing comes after parsing, so a reply that fails to parse keeps the
                        // old cache.
                        byRoom.Clear();
                        if (list != null && list.items != null)
                        {
                            foreach (Row row in list.items)
                            {
                                if (row != null && !string.IsNullOrEmpty(row.room_id))
                                    byRoom[row.room_id] = row;
                            }
                        }
                        if (Loaded != null) Loaded();
                    }
                    catch (Exception e) { Debug.LogWarning("[RoomProjects] " + e.Message); }
                },
                (err) => { loading = false; loadedAt = Time.unscaledTime; });
        }
    }
}
