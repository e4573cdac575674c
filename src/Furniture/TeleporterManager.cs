using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Audio;
using NorsaVia.Player;
using NorsaVia.Progression;
using NorsaVia.Room;
using NorsaVia.UI;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Furniture
{
    // One of these exists per session. It remembers where each pad in the current room leads,
    // notices when the player steps onto one, and does the actual travel to the linked room.
    public class TeleporterManager : MonoBehaviour
    {
        static TeleporterManager instance;

        // Set when a teleporter is placed or changed, or another player reports a change;
        // the next Update reloads the links.
        static bool refreshWanted;

        GameManager game;
        PlayerController player;
        FurniturePlacement placement;
        RoomManager room;
        RealtimeRoom hooked;

        string roomId;
        string linksLoadedFor;
        bool loading;
        float nextRefresh;

        bool wasOffPad;
        bool busy;

        // Joining another room rebuilds everything, so the destination and the room the player
        // came from are remembered here. Once the new room's links have loaded, the player is
        // placed on the pad leading back, or on any pad, until the deadline passes.
        string arriveRoomId;
        string arriveFromRoomId;
        float arriveDeadline;

        public static void Ensure()
        {
            if (instance != null || !Application.isPlaying) return;
            var go = new GameObject("TeleporterManager");
            instance = go.AddComponent<TeleporterManager>();
        }

        public static void RequestRefresh()
        {
            refreshWanted = true;
        }

        void Update()
        {
            if (game == null) game = FindFirstObjectByType<GameManager>();
            if (game == null) return;
            if (player == null) player = FindFirstObjectByType<PlayerController>();
            if (placement == null) placement = FindFirstObjectByType<FurniturePlacement>();
            if (room == null) room = FindFirstObjectByType<RoomManager>();

            var now = RealtimeRoom.Instance;
            if (now != null && now != hooked)
            {
                hooked = now;
                now.OnBroadcast += (ev, payload) => { if (ev == "tp") refreshWanted = true; };
            }

            string current = game.CurrentRoomData != null ? game.CurrentRoomData.id : null;
            if (current != roomId)
            {
                roomId = current;
                linksLoadedFor = null;
                wasOffPad = false;
                refreshWanted = true;
            }

            // Nothing to do until the room's furniture has loaded.
            if (string.IsNullOrEmpty(roomId) || placement == null || !placement.RoomFurnitureLoaded) return;

            // On every room change, when asked, and every 45 seconds after that, because another
            // player may have rewired a pad in the meantime.
            if ((refreshWanted || Time.unscaledTime > nextRefresh) && !loading)
                StartCoroutine(LoadLinks(roomId));

            if (arriveRoomId != null)
            {
                if (Time.unscaledTime > arriveDeadline) arriveRoomId = null;
                else if (arriveRoomId == roomId && linksLoadedFor == roomId) Arrive();
            }

            WatchPlayer();
        }

        IEnumerator LoadLinks(string forRoom)
        {
            loading = true;
            refreshWanted = false;
            nextRefresh = Time.unscaledTime + 45f;

            // Give the room's pads a moment to register before deciding there are none.
            yield return new WaitForSecondsRealtime(0.25f);

            var sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured || TeleporterPad.All.Count == 0)
            {
                if (forRoom == roomId) linksLoadedFor = forRoom;
                loading = false;
                yield break;
            }

            bool done = false;
            sb.PostJson(sb.SupabaseUrl + "/rest/v1/rpc/room_teleporters", "{\"p_room\":\"" + forRoom + "\"}",
                json =>
                {
                    done = true;
                    if (forRoom != roomId) return;
                    LinkList parsed = null;
                    try { parsed = JsonUtility.FromJson<LinkList>("{\"items\":" + (string.IsNullOrEmpty(json) ? "[]" : json) + "}"); }
                    catch (Exception) { }

                    var byFurniture = new Dictionary<string, LinkRow>();
                    if (parsed != null && parsed.items != null)
                        foreach (var item in parsed.items)
                            if (item != null && !string.IsNullOrEmpty(item.furniture_id)) byFurniture[item.furniture_id] = item;

                    foreach (var pad in TeleporterPad.All)
                    {
                        if (pad == null || pad.Furniture == null) continue;
                        if (!string.IsNullOrEmpty(pad.Furniture.DbId) && byFurniture.TryGetValue(pad.Furniture.DbId, out var link))
                            pad.SetLink(link.target_room_id, link.name, link.owner_name);
                        else
                            pad.SetLink(null, null, null);
                    }
                    linksLoadedFor = forRoom;
                },
                err => { done = true; if (forRoom == roomId) linksLoadedFor = forRoom; });

            float give = Time.unscaledTime + 8f;
            while (!done && Time.unscaledTime < give) yield return null;
            loading = false;
        }

        TeleporterPad PadAt(Vector2Int cell)
        {
            foreach (var pad in TeleporterPad.All)
            {
                if (pad == null || pad.Furniture == null) continue;
                if (!string.IsNullOrEmpty(pad.Furniture.DbId) && pad.Furniture.GridPosition == cell) return pad;
            }
            return null;
        }

        void WatchPlayer()
        {
            if (player == null || room == null || busy) return;

            var pad = PadAt(room.WorldToGrid(player.transform.position));
            if (pad == null) { wasOffPad = true; return; }

            // Arrival puts you straight on a pad, so you have to step off one first. Nothing
            // happens while still moving, or while furniture is being placed or edited.
            if (!wasOffPad || player.IsMoving || !pad.Linked) return;
            if (placement != null && (placement.HasGhost || placement.IsEditMode)) return;

            Travel(pad);
        }

        // Walks the player to the pad. If the player is already on it, or the walk cannot be
        // started, travel happens right away from where the player stands.
        public static void WalkAndTravel(TeleporterPad pad)
        {
            Ensure();
            if (instance == null || pad == null || !pad.Linked || instance.busy) return;

            var p = instance.player != null ? instance.player : UnityEngine.Object.FindFirstObjectByType<PlayerController>();
            var r = instance.room != null ? instance.room : UnityEngine.Object.FindFirstObjectByType<RoomManager>();

            bool onThePad = p != null && r != null && pad.Furniture != null && r.WorldToGrid(p.transform.position) == pad.Furniture.GridPosition;
            if (p == null || onThePad || !p.TryWalkTo(pad.transform.position))
            {
                Travel(pad);
                return;
            }
            // The walk was accepted; counting the player as off the pad lets reaching it set
            // off the travel.
            instance.wasOffPad = true;
        }

        public static void Travel(TeleporterPad pad)
        {
            Ensure();
            if (instance != null && pad != null) instance.StartCoroutine(instance.TravelRoutine(pad));
        }

        IEnumerator TravelRoutine(TeleporterPad pad)
        {
            if (busy || !pad.Linked) yield break;
            busy = true;
            wasOffPad = false;

            string target = pad.TargetRoomId;
            string from = roomId;
            string targetName = pad.TargetName;

            AchievementStore.Event("teleport");
            pad.Flash();
            UISoundManager.Play(UISound.FurniturePlace);

            // Let the spark be seen before the room is left.
            yield return new WaitForSeconds(0.45f);

            var sb = SupabaseClient.Instance;
            if (sb == null || game == null) { busy = false; yield break; }

            bool done = false;
            sb.GetRoomById(target, data =>
            {
                done = true;
                if (data == null || string.IsNullOrEmpty(data.id)) { Refuse(targetName); return; }

                Analytics.Track("teleport_used");
                arriveRoomId = data.id;
                arriveFromRoomId = from;
                arriveDeadline = Time.unscaledTime + 180f;
                game.JoinRoom(data);
            }, err => { done = true; Refuse(targetName); });

            float give = Time.unscaledTime + 10f;
            while (!done && Time.unscaledTime < give) yield return null;
            busy = false;
        }

        static void Refuse(string targetName)
        {
            UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                "!", "Teleporter", (string.IsNullOrEmpty(targetName) ? "That room" : targetName) + " is closed right now.",
                new Color(0.95f, 0.45f, 0.4f));
        }

        // Called once the new room's links have loaded. Places the player on the pad leading
        // back to the room they came from, or else on the first placed pad.
        void Arrive()
        {
            TeleporterPad pad = null;
            foreach (var candidate in TeleporterPad.All)
            {
                if (candidate == null || candidate.Furniture == null || string.IsNullOrEmpty(candidate.Furniture.DbId)) continue;
                if (candidate.TargetRoomId == arriveFromRoomId) { pad = candidate; break; }
                if (pad == null) pad = candidate;
            }

            arriveRoomId = null;
            if (pad == null || player == null || room == null) return;
            var cell = pad.Furniture.GridPosition;
            player.transform.position = room.GridToWorld(cell.x, cell.y);
            wasOffPad = false;
            pad.Flash();
        }

        // Sets the room a pad leads to, or clears it when the text is empty. The result is
        // null on success, otherwise a message to show.
        public static void Connect(TeleporterPad pad, string text, Action<string> onResult)
        {
            var sb = SupabaseClient.Instance;
            if (pad == null || pad.Furniture == null || string.IsNullOrEmpty(pad.Furniture.DbId) || sb == null)
            { onResult?.Invoke("Place the teleporter first."); return; }

            string furnitureId = pad.Furniture.DbId;

            if (string.IsNullOrWhiteSpace(text))
            {
                sb.PostJson(sb.SupabaseUrl + "/rest/v1/rpc/teleporter_clear",
                    "{\"p_furniture\":\"" + furnitureId + "\"}",
                    json => { if (pad != null) pad.SetLink(null, null, null); RealtimeRoom.Instance?.Broadcast("tp", "{}"); onResult?.Invoke(null); },
                    err => onResult?.Invoke("That did not work. Try again."));
                return;
            }

            string body = "{\"p_furniture\":\"" + furnitureId + "\",\"p_target\":\"" + SupabaseClient.EscapeJson(text.Trim()) + "\"}";
            sb.PostJson(sb.SupabaseUrl + "/rest/v1/rpc/teleporter_set", body,
                json =>
                {
                    SetResult result = null;
                    try { result = JsonUtility.FromJson<SetResult>(json); } catch (Exception) { }
                    if (result == null || !result.ok) { onResult?.Invoke(result != null && !string.IsNullOrEmpty(result.error) ? result.error : "That did not work. Try again."); return; }

                    if (pad != null) pad.SetLink(result.room_id, result.name, result.owner_name);
                    AchievementStore.Poke();
                    RealtimeRoom.Instance?.Broadcast("tp", "{}");
                    onResult?.Invoke(null);
                }, err => onResult?.Invoke("That did not work. Try again."));
        }

        [Serializable] class LinkRow { public string furniture_id; public string target_room_id; public string slug; public string name; public string owner_name; }
        [Serializable] class LinkList { public LinkRow[] items; }
        [Serializable] class SetResult { public bool ok; public string error; public string room_id; public string slug; public string name; public string owner_name; }
    }
}
