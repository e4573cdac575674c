/*
 * Requests one user's friend, visit and like counts from a Supabase RPC endpoint. When the JSON
 * reply arrives, it writes the counts into up to three text fields.
 */
using System;
using UnityEngine;
using TMPro;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    /// <summary>
    /// Fills Friends / Visits / Likes on the player card via RPC player_card_stats.
    /// On failure the existing placeholder texts stay in place.
    /// </summary>
    public static class PlayerCardStats
    {
        /// <summary>
        /// Field names must match the reply's JSON keys, because JsonUtility maps by name; missing
        /// keys leave zero.
        /// </summary>
        [Serializable]
        private class Stats { public int friends, visits, likes; }

        public static void Fill(string userId, TextMeshProUGUI friends, TextMeshProUGUI visits, TextMeshProUGUI likes)
        {
            SupabaseClient db = SupabaseClient.Instance;
            if (db == null || !db.IsConfigured || string.IsNullOrEmpty(userId)) return;
            // Quotes and backslashes are stripped so the id cannot end the JSON string early; for
            // example, a"b is sent as ab.
            string body = "{\"p_user\":\"" + userId.Replace("\"", "").Replace("\\", "") + "\"}";
            db.PostJson(db.SupabaseUrl + "/rest/v1/rpc/player_card_stats", body,
                (json) =>
                {
                    Stats s = null;
                    try { s = JsonUtility.FromJson<Stats>(json); } catch (Exception) { }
                    if (s == null) return;
                    if (friends != null) friends.text = s.friends.ToString();
                    if (visits != null) visits.text = s.visits.ToString();
                    if (likes != null) likes.text = s.likes.ToString();
                },
                (err) => { /* keep placeholders */ });
        }
    }
}
