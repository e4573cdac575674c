/*
 * Keeps the signed-in player's mute set in memory and mirrors it to the server's player_mutes
 * table. Load fetches the rows once per user id. Mute and Unmute change the local set first, raise
 * Changed, then send an insert or delete whose outcome is ignored. The set is static and shared by
 * every caller, and Changed fires whenever its contents may have changed, including after a load
 * completes.
 */
using System;
using System.Collections.Generic;

namespace NorsaVia.Network
{
    public static class MuteList
    {
        private static readonly HashSet<string> muted = new HashSet<string>();
        private static string loadedFor;
        public static event Action Changed;

        public static bool CanMute(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            // npc- and room-keeper ids and the player's own id cannot be muted; with no client
            // instance, any other non-empty id can.
            if (userId.StartsWith("npc-") || userId.StartsWith("room-keeper")) return false;
            var client = SupabaseClient.Instance;
            return client == null || client.UserId != userId;
        }

        public static bool IsMuted(string userId) =>
            !string.IsNullOrEmpty(userId) && muted.Contains(userId);

        public static void Load()
        {
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsAuthenticated || string.IsNullOrEmpty(client.UserId)) return;
            var me = client.UserId;
            // Skips the request when this user is already loaded or loading. A new user clears the
            // previous user's set first, so their mutes are not applied.
            if (loadedFor == me) return;
            loadedFor = me;
            if (muted.Count > 0) { muted.Clear(); Changed?.Invoke(); }
            var url = client.SupabaseUrl + "/rest/v1/player_mutes?user_id=eq." +
                      Uri.EscapeDataString(me) + "&select=muted_id";
            // On error loadedFor is reset, so the next Load call fetches again.
            client.GetRaw(url, json =>
            {
                // Drops a response that arrives after the signed-in user has changed.
                if (loadedFor != me) return;
                MuteRowList list = null;
                // The response is a bare JSON array, which JsonUtility cannot read at top level,
                // so it is wrapped as {"items": ...} to fit MuteRowList. Unparsable input adds
                // nothing but still raises Changed.
                try { list = UnityEngine.JsonUtility.FromJson<MuteRowList>("{\"items\":" + json + "}"); }
                catch (Exception) { }
                if (list?.items != null)
                    foreach (var row in list.items)
                        if (row != null && !string.IsNullOrEmpty(row.muted_id))
                            muted.Add(row.muted_id);
                Changed?.Invoke();
            }, _ => { loadedFor = null; });
        }

        public static void Mute(string userId)
        {
            if (!CanMute(userId)) return;
            // Add returns false when the id is already muted, so there is no event and no second
            // insert.
            if (!muted.Add(userId)) return;
            Changed?.Invoke();
            var client = SupabaseClient.Instance;
            if (client == null) return;
            var body = "{\"user_id\":\"" + client.UserId + "\",\"muted_id\":\"" + userId.Replace("\"", "") + "\"}";
            client.PostJson(client.SupabaseUrl + "/rest/v1/player_mutes", body, _ => { }, _ => { });
        }

        public static void Unmute(string userId)
        {
            // Nothing happens unless the id was actually in the set.
            if (string.IsNullOrEmpty(userId) || !muted.Remove(userId)) return;
            Changed?.Invoke();
            var client = SupabaseClient.Instance;
            if (client == null) return;
            var url = client.SupabaseUrl + "/rest/v1/player_mutes?user_id=eq." +
                      Uri.EscapeDataString(client.UserId) + "&muted_id=eq." + Uri.EscapeDataString(userId);
            client.DeleteRaw(url);
        }

        [Serializable] private class MuteRow { public string muted_id; }
        [Serializable] private class MuteRowList { public MuteRow[] items; }
    }
}
