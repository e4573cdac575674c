using NorsaVia.Network;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The plaza's signs to the cafe's other rooms: one sign per official room on
    /// the plaza's front wall, each a <see cref="PlazaLink"/> that opens the room's
    /// card. Also the way a link joins a room by its slug.
    /// </summary>
    public static class PlazaRoomSetup
    {
        private const float SignHeight = 1.7f;

        private static GameManager game;
        private static GameObject signs;

        /// <summary>Called on every room entry: clears the last plaza's signs and, in
        /// the plaza, puts up signs for the cafe's other rooms.</summary>
        public static void Setup(RoomData room, GameManager manager, RoomManager roomManager)
        {
            game = manager;
            if (signs != null) Object.Destroy(signs);
            signs = null;
            if (room == null || roomManager == null || !IsPlaza(room)) return;

            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) return;
            string plazaId = room.id;
            supa.GetPublicRooms(rooms =>
            {
                // A late answer for a plaza already left puts nothing up.
                if (game == null || game.CurrentRoomData == null || game.CurrentRoomData.id != plazaId) return;
                PutUpSigns(rooms, roomManager, plazaId);
            }, err => Debug.LogWarning("[PlazaRoomSetup] Room list unavailable: " + err));
        }

        /// <summary>Shows a room's card; its Go button enters the room.</summary>
        public static void OpenCard(RoomData info)
        {
            PlazaRoomCardUI.Show(info, Join);
        }

        /// <summary>Looks a room up by its slug and enters it.</summary>
        public static void JoinBySlug(string slug)
        {
            var supa = SupabaseClient.Instance;
            if (string.IsNullOrEmpty(slug) || supa == null || !supa.IsConfigured) return;
            supa.GetRoomBySlug(slug, Join, err => Debug.LogWarning("[PlazaRoomSetup] No room for " + slug + ": " + err));
        }

        private static bool IsPlaza(RoomData room)
        {
            return room.layout_id == "plaza"
                || (room.name != null && room.name.ToLowerInvariant().Contains("plaza"));
        }

        private static void Join(RoomData room)
        {
            if (room == null) return;
            if (game == null) game = Object.FindFirstObjectByType<GameManager>();
            if (game != null) game.JoinRoom(room);
        }

        /// <summary>One sign per official room but the plaza, left to right along
        /// the front wall, every other cell.</summary>
        private static void PutUpSigns(RoomData[] rooms, RoomManager roomManager, string plazaId)
        {
            if (rooms == null || roomManager == null) return;
            signs = new GameObject("PlazaSigns");
            signs.transform.SetParent(roomManager.transform, false);
            float cell = roomManager.CellSize;
            int x = 1;
            foreach (RoomData r in rooms)
            {
                if (r == null || r.id == plazaId || r.owner_id == null || !r.owner_id.StartsWith("norsavia-official-"))
                    continue;
                while (x <= roomManager.FloorMax.x / cell && !roomManager.HasWall(x, 0, RoomManager.WallSide.Front)) x++;
                if (x > roomManager.FloorMax.x / cell) break;

                var sign = GameObject.CreatePrimitive(PrimitiveType.Cube);
                sign.name = "PlazaSign_" + (r.slug ?? r.id);
                sign.transform.SetParent(signs.transform, false);
                Vector3 floor = roomManager.GridToWorld(x, 0);
                sign.transform.position = new Vector3(floor.x, floor.y + SignHeight, floor.z - cell * 0.5f + 0.04f);
                sign.transform.localScale = new Vector3(cell * 0.8f, 0.45f, 0.04f);
                var link = sign.AddComponent<PlazaLink>();
                link.slug = r.slug;
                link.opensCard = true;
                link.info = r;
                x += 2;
            }
        }
    }
}
