using System;
using System.Collections.Generic;
using NorsaVia.Room;

namespace NorsaVia.Network
{
    /// <summary>Rooms: the lists, one room, its settings and looks, saves and likes, counts,
    /// growth and stats, events, its keeper and its moderators.</summary>
    public partial class SupabaseClient
    {
        /// <summary>The open rooms, ranked, with how many are in each now.</summary>
        public void GetPublicRooms(Action<RoomData[]> onSuccess, Action<string> onError)
        {
            RpcRows("open_room_rankings", "{}", onSuccess, onError);
        }

        public void GetMyRooms(Action<RoomData[]> onSuccess, Action<string> onError)
        {
            GetRows("rooms?owner_id=" + Eq(UserId) + "&select=*&order=created_at.asc", onSuccess, onError);
        }

        public void GetSavedRooms(Action<RoomData[]> onSuccess, Action<string> onError)
        {
            RpcRows("my_saved_rooms", "{}", onSuccess, onError);
        }

        /// <summary>A room as a visitor may see it; null when it is gone or closed to them.</summary>
        public void GetRoomById(string roomId, Action<RoomData> onSuccess, Action<string> onError = null)
        {
            RpcOne("room_by_id", Obj("p_id", roomId), onSuccess, onError);
        }

        /// <summary>The room a link names; a link that opens no room is an error.</summary>
        public void GetRoomBySlug(string slug, Action<RoomData> onSuccess, Action<string> onError)
        {
            RpcOne<RoomData>("room_by_slug", Obj("p_slug", slug), room =>
            {
                if (room == null) onError?.Invoke("No room for this link | HTTP 404: ");
                else onSuccess?.Invoke(room);
            }, onError);
        }

        /// <summary>The owner's whole room row, for its settings.</summary>
        public void GetRoomFull(string roomId, Action<RoomData> onSuccess, Action<string> onError)
        {
            GetFirst<RoomData>("rooms?id=" + Eq(roomId) + "&select=*", room =>
            {
                if (room == null) onError?.Invoke("Room not found | HTTP 404: ");
                else onSuccess?.Invoke(room);
            }, onError);
        }

        public void GetRoomSlug(string roomId, Action<string> onSuccess, Action<string> onError = null)
        {
            GetFirst<RoomData>("rooms?id=" + Eq(roomId) + "&select=slug", room =>
            {
                if (room != null && !string.IsNullOrEmpty(room.slug)) onSuccess?.Invoke(room.slug);
                else onError?.Invoke("The room has no link | HTTP 404: ");
            }, onError);
        }

        /// <summary>The room's saved lighting level, -1 when none is set.</summary>
        public void GetRoomDarkness(string roomId, Action<int> onSuccess, Action<string> onError)
        {
            GetFirst<RoomData>("rooms?id=" + Eq(roomId) + "&select=darkness",
                room => onSuccess?.Invoke(room != null ? room.darkness : -1), onError);
        }

        /// <summary>The room's walls, floor and backdrop (null = ordinary).</summary>
        public void GetRoomLooks(string roomId, Action<string, string, string> onSuccess, Action<string> onError)
        {
            GetFirst<RoomData>("rooms?id=" + Eq(roomId) + "&select=wall_colour,floor_style,backdrop", room =>
            {
                if (room != null) onSuccess?.Invoke(room.wall_colour, room.floor_style, room.backdrop);
                else onSuccess?.Invoke(null, null, null);
            }, onError);
        }

        /// <summary>Darkness (-1 = none), walls, floor and backdrop in one read.</summary>
        public void GetRoomAppearance(string roomId, Action<int, string, string, string> onSuccess, Action<string> onError)
        {
            GetFirst<RoomData>("rooms?id=" + Eq(roomId) + "&select=darkness,wall_colour,floor_style,backdrop", room =>
            {
                if (room != null) onSuccess?.Invoke(room.darkness, room.wall_colour, room.floor_style, room.backdrop);
                else onSuccess?.Invoke(-1, null, null, null);
            }, onError);
        }

        /// <summary>The settings a room's owner writes. Looks and lighting that are not set are
        /// left as they are.</summary>
        private static string RoomJson(RoomData room, params object[] more)
        {
            var pairs = new List<object>
            {
                "name", room.name, "description", room.description, "tags", room.tags ?? new string[0],
                "is_public", room.is_public, "access", room.EffectiveAccess, "max_players", room.max_players,
                "music_id", room.music_id, "?layout_id", room.layout_id,
                "?darkness", room.darkness >= 0 ? (object)room.darkness : null,
                "?wall_colour", room.wall_colour, "?floor_style", room.floor_style, "?backdrop", room.backdrop,
            };
            pairs.AddRange(more);
            return Obj(pairs.ToArray());
        }

        /// <summary>Creates the room, then gives it its password when one was chosen.
        /// onSuccess gets the room as stored.</summary>
        public void CreateRoom(RoomData room, string password, Action<RoomData> onSuccess, Action<string> onError)
        {
            Insert("rooms", RoomJson(room, "owner_id", UserId, "owner_name", UserName), json =>
            {
                RoomData inserted = One<RoomData>(json);
                if (inserted == null) { onError?.Invoke("The room was not saved | HTTP 200: " + json); return; }
                if (string.IsNullOrEmpty(password)) { onSuccess?.Invoke(inserted); return; }
                SetRoomPassword(inserted.id, password, () =>
                {
                    inserted.has_password = true;
                    onSuccess?.Invoke(inserted);
                }, onError);
            }, onError);
        }

        public void UpdateRoom(string roomId, RoomData room, Action onSuccess, Action<string> onError)
        {
            Patch("rooms?id=" + Eq(roomId), RoomJson(room), onSuccess, onError);
        }

        public void DeleteRoom(string roomId, Action onSuccess, Action<string> onError)
        {
            Delete("rooms?id=" + Eq(roomId), onSuccess, onError);
        }

        /// <summary>Sets the room's password; an empty one removes it. Only its hash is kept.</summary>
        public void SetRoomPassword(string roomId, string password, Action onSuccess, Action<string> onError)
        {
            Rpc("set_room_password", Obj("p_room", roomId, "p_password", password), _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Saves (follows) or unsaves the room for the player.</summary>
        public void SaveRoom(string roomId, bool save, Action onSuccess, Action<string> onError)
        {
            if (save) Upsert("saved_rooms", "user_id,room_id", Obj("user_id", UserId, "room_id", roomId), _ => onSuccess?.Invoke(), onError);
            else Delete("saved_rooms?user_id=" + Eq(UserId) + "&room_id=" + Eq(roomId), onSuccess, onError);
        }

        public void IsFollowingRoom(string roomId, Action<bool> onSuccess, Action<string> onError = null)
        {
            GetRows<AnyRow>("saved_rooms?user_id=" + Eq(UserId) + "&room_id=" + Eq(roomId) + "&select=room_id",
                rows => onSuccess?.Invoke(rows.Length > 0), onError);
        }

        public void LikeRoom(string roomId, Action onSuccess, Action<string> onError)
        {
            Upsert("room_likes", "user_id,room_id", Obj("user_id", UserId, "room_id", roomId), _ => onSuccess?.Invoke(), onError);
        }

        public void UnlikeRoom(string roomId, Action onSuccess, Action<string> onError)
        {
            Delete("room_likes?user_id=" + Eq(UserId) + "&room_id=" + Eq(roomId), onSuccess, onError);
        }

        /// <summary>How many people are in each room now, by room id.</summary>
        public void GetRoomPeople(Action<Dictionary<string, int>> onSuccess, Action<string> onError)
        {
            RpcRows<RoomCount>("room_people_now", "{}", rows =>
            {
                var map = new Dictionary<string, int>();
                foreach (RoomCount row in rows)
                    if (row != null && !string.IsNullOrEmpty(row.room_id)) map[row.room_id] = row.people;
                onSuccess?.Invoke(map);
            }, onError);
        }

        public void IncrementPlayerCount(string roomId, Action<string> onError)
        {
            Rpc("increment_player_count", Obj("p_room", roomId), null, onError);
        }

        public void DecrementPlayerCount(string roomId, Action<string> onError)
        {
            Rpc("decrement_player_count", Obj("p_room", roomId), null, onError);
        }

        public void IncrementVisitCount(string roomId)
        {
            Rpc("increment_visit_count", Obj("p_room", roomId), null, null);
        }

        /// <summary>Notes a visit by someone other than the owner, once per visitor and room.</summary>
        public void RecordRoomVisitor(string roomId, string visitorId, Action onSuccess, Action<string> onError)
        {
            Send("POST", Rest("room_visitors?on_conflict=room_id,visitor_id"), Obj("room_id", roomId, "visitor_id", visitorId),
                "resolution=ignore-duplicates", _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>How many different visitors the owner's rooms have had.</summary>
        public void GetRoomVisitorCount(string ownerId, Action<int> onSuccess, Action<string> onError = null)
        {
            Rpc("room_visitor_count", Obj("p_owner", ownerId), reply =>
            {
                int.TryParse((reply ?? "").Trim(), out int count);
                onSuccess?.Invoke(count);
            }, onError);
        }

        /// <summary>Counts the arrival through a room's shared link (for the owner's growth numbers).</summary>
        public void RecordRoomLinkArrival(string slug, Action<string> onSuccess, Action<string> onError)
        {
            Rpc("record_room_link_arrival", Obj("p_slug", slug), onSuccess, onError);
        }

        /// <summary>Credits the player who invited this one with the invite link's code.</summary>
        public void BindInviteCode(string code, Action<string> onSuccess, Action<string> onError)
        {
            Rpc("bind_invite_code", Obj("p_code", code), onSuccess, onError);
        }

        /// <summary>The player's own invite code, made on first ask.</summary>
        public void GetInviteCode(Action<string> onSuccess, Action<string> onError)
        {
            Rpc("my_invite_code", "{}", reply => onSuccess?.Invoke((reply ?? "").Trim().Trim('"')), onError);
        }

        /// <summary>People the room's link brought in, and people the room sent on to the cafe.</summary>
        public void GetRoomGrowthAttribution(string roomId, Action<long, long> onSuccess, Action<string> onError)
        {
            RpcOne<Growth>("room_growth_attribution", Obj("p_room", roomId), g =>
            {
                if (g != null) onSuccess?.Invoke(g.brought, g.sent);
                else onSuccess?.Invoke(0L, 0L);
            }, onError);
        }

        public void GetRoomRegulars(string roomId, Action<RoomRegularData[]> onSuccess, Action<string> onError)
        {
            RpcRows("room_regulars", Obj("p_room", roomId), onSuccess, onError);
        }

        /// <summary>The rooms a player has become a regular of.</summary>
        public void GetUserRegularRooms(string userId, Action<RegularRoomData[]> onSuccess, Action<string> onError = null)
        {
            RpcRows("user_regular_rooms", Obj("p_user", userId), onSuccess, onError);
        }

        /// <summary>The owner's numbers for each of the room's last seven days.</summary>
        public void GetRoomStats7d(string roomId, Action<RoomStatsDay[]> onSuccess, Action<string> onError)
        {
            RpcRows("room_stats_7d", Obj("p_room", roomId), onSuccess, onError);
        }

        /// <summary>The room keeper bot's settings; null when the owner never set them.</summary>
        public void GetRoomKeeperSettings(string roomId, Action<KeeperSettings> onSuccess, Action<string> onError)
        {
            GetFirst("room_keepers?room_id=" + Eq(roomId) + "&select=*", onSuccess, onError);
        }

        public void SaveRoomKeeperSettings(string roomId, bool enabled, string faq, Action onSuccess, Action<string> onError)
        {
            Upsert("room_keepers", "room_id", Obj("room_id", roomId, "enabled", enabled, "faq", faq),
                _ => onSuccess?.Invoke(), onError);
        }

        public void CreateRoomEvent(string roomId, string title, DateTime startsAtUtc, Action onSuccess, Action<string> onError)
        {
            Insert("room_events", Obj("room_id", roomId, "title", title, "starts_at", Iso(startsAtUtc), "created_by", UserId),
                _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Events still to come, soonest first.</summary>
        public void GetUpcomingRoomEvents(Action<RoomEventRow[]> onSuccess, Action<string> onError)
        {
            GetRows("room_events?starts_at=gt." + Uri.EscapeDataString(Iso(DateTime.UtcNow)) + "&select=*&order=starts_at.asc&limit=20",
                onSuccess, onError);
        }

        public void IsRoomModerator(string roomId, string userId, Action<bool> onSuccess, Action<string> onError = null)
        {
            GetRows<RoomModeratorData>("room_moderators?room_id=" + Eq(roomId) + "&user_id=" + Eq(userId) + "&select=id",
                rows => onSuccess?.Invoke(rows.Length > 0), onError);
        }
    }
}
