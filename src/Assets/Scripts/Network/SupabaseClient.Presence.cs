using System;

namespace NorsaVia.Network
{
    /// <summary>Presence (one row per player: where they are and when they were last seen)
    /// and the rooms' chat.</summary>
    public partial class SupabaseClient
    {
        /// <summary>Writes where the player stands now, with an optional status line, facing
        /// (1-based, 0 = unknown) and pet.</summary>
        public void UpsertPresence(string userId, string userName, string roomId, float x, float y,
                                   Action onSuccess, Action<string> onError,
                                   string statusText = null, int facing = 0, string pet = null)
        {
            Upsert("player_presence", "user_id", Obj("user_id", userId, "user_name", userName, "room_id", roomId,
                    "pos_x", x, "pos_y", y, "last_seen_at", Iso(DateTime.UtcNow),
                    "status_text", statusText, "facing", facing, "pet", pet),
                _ => onSuccess?.Invoke(), onError);
        }

        public void GetPresence(string roomId, Action<PresenceRow[]> onSuccess, Action<string> onError)
        {
            GetRows("player_presence?room_id=" + Eq(roomId) + "&select=*", onSuccess, onError);
        }

        /// <summary>Where one player is; null when they are nowhere.</summary>
        public void GetPresenceOf(string userId, Action<PresenceRow> onSuccess, Action<string> onError)
        {
            GetFirst("player_presence?user_id=" + Eq(userId) + "&select=*", onSuccess, onError);
        }

        /// <summary>Everyone seen in the last two minutes (or away), in any room.</summary>
        public void GetGlobalPresence(Action<PresenceRow[]> onSuccess, Action<string> onError)
        {
            GetRows("player_presence?last_seen_at=gt." + Uri.EscapeDataString(Iso(DateTime.UtcNow.AddMinutes(-2))) + "&select=*",
                onSuccess, onError);
        }

        public void DeletePresence(string userId, string roomId, Action onSuccess, Action<string> onError)
        {
            Delete("player_presence?user_id=" + Eq(userId) + "&room_id=" + Eq(roomId), onSuccess, onError);
        }

        /// <summary>
        /// Stores a chat line. When <paramref name="onBeans"/> is given it then hears what the
        /// line earned ("earned", "daily_cap", ...). Keeper lines are marked as the room keeper's.
        /// </summary>
        public void PostChatMessage(string roomId, string userId, string userName, string message, float x, float y,
                                    Action onSuccess = null, Action<string> onError = null,
                                    Action<string> onBeans = null, bool isKeeper = false)
        {
            Insert("chat_messages", Obj("room_id", roomId, "user_id", userId, "user_name", userName, "message", message,
                    "pos_x", x, "pos_y", y, "is_keeper", isKeeper), json =>
            {
                onSuccess?.Invoke();
                ChatRow row = One<ChatRow>(json);
                if (onBeans != null && row != null)
                    Rpc("chat_message_bean_result", Obj("p_id", row.id),
                        reply => onBeans((reply ?? "").Trim().Trim('"')), null);
            }, onError);
        }

        /// <summary>The room's lines after <paramref name="afterId"/>, oldest first.</summary>
        public void GetChatSince(string roomId, long afterId, Action<ChatRow[]> onSuccess, Action<string> onError)
        {
            GetRows("chat_messages?room_id=" + Eq(roomId) + "&id=gt." + afterId + "&select=*&order=id.asc&limit=50",
                onSuccess, onError);
        }
    }
}
