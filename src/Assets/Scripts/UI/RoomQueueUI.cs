using System;
using System.Collections;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The room queue: a room at its seat limit lets a newcomer wait for a free place
    /// instead of turning them away. The queue screen shows while they wait, checks the
    /// room's headcount every few seconds and enters as soon as a place is free. The room's
    /// owner and admins always get in; people already inside stay.
    /// </summary>
    public class RoomQueueUI : MonoBehaviour
    {
        /// <summary>Seconds between headcount checks while waiting.</summary>
        private const float CheckEverySeconds = 5f;

        private static RoomQueueUI instance;

        private RoomData room;
        private Action enter;
        private bool waiting;
        private int request;
        private TextMeshProUGUI line;
        private GameObject screen;

        /// <summary>True while the player waits in a room's queue.</summary>
        public static bool IsWaiting => instance != null && instance.waiting;

        /// <summary>Enters <paramref name="roomData"/> through <paramref name="enterRoom"/> now when
        /// it has a free place, else after waiting in its queue.</summary>
        public static void Ask(RoomData roomData, Action enterRoom)
        {
            SupabaseClient client = SupabaseClient.Instance;
            if (roomData == null || roomData.max_players <= 0 || client == null
                || client.IsAdmin || (!string.IsNullOrEmpty(roomData.owner_id) && roomData.owner_id == client.UserId))
            {
                enterRoom();
                return;
            }
            if (instance == null)
            {
                var canvas = FindFirstObjectByType<Canvas>();
                if (canvas == null) { enterRoom(); return; }
                var go = new GameObject("RoomQueueUI", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                instance = go.AddComponent<RoomQueueUI>();
                instance.Build();
            }
            instance.Begin(roomData, enterRoom);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Begin(RoomData roomData, Action enterRoom)
        {
            StopAllCoroutines();
            room = roomData;
            enter = enterRoom;
            request++;
            StartCoroutine(Watch(request));
        }

        private IEnumerator Watch(int id)
        {
            while (id == request)
            {
                bool answered = false;
                int people = 0;
                bool failed = false;
                SupabaseClient.Instance.GetRoomPeople(map =>
                {
                    answered = true;
                    if (map != null) map.TryGetValue(room.id, out people);
                }, err =>
                {
                    answered = true;
                    failed = true;
                    Debug.LogWarning("[RoomQueue] Headcount failed: " + err);
                });
                yield return new WaitUntil(() => answered);
                if (id != request) yield break;
                // No headcount to go by: let them in rather than hold them at the door.
                if (failed || people < room.max_players)
                {
                    Finish();
                    yield break;
                }
                Show(people);
                yield return new WaitForSecondsRealtime(CheckEverySeconds);
            }
        }

        private void Show(int people)
        {
            waiting = true;
            line.text = "“" + room.name + "” is full (" + people + "/" + room.max_players
                      + "). You go in as soon as a place is free.";
            screen.SetActive(true);
            transform.SetAsLastSibling();
        }

        private void Finish()
        {
            Action go = enter;
            Hide();
            go?.Invoke();
        }

        /// <summary>Leaves the queue without entering.</summary>
        private void Leave()
        {
            request++;
            StopAllCoroutines();
            Hide();
        }

        private void Hide()
        {
            waiting = false;
            enter = null;
            screen.SetActive(false);
        }

        private void Build()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            // The root stays active so its checks keep running; the screen comes and goes.
            screen = new GameObject("QueueScreen", typeof(RectTransform));
            screen.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill((RectTransform)screen.transform);
            var dim = screen.AddComponent<Image>();
            dim.sprite = CafeCanvasUI.WhiteSprite;
            dim.color = new Color(0f, 0f, 0f, 0.55f);

            var (panel, _, panelRt) = GlassKit.Panel(screen.transform, "QueuePanel", 340, 190);
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.anchoredPosition = Vector2.zero;
            GlassKit.Header(panel, "Waiting for a place", Leave);
            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.offsetMin = new Vector2(16, 14);
            bodyRt.offsetMax = new Vector2(-16, -54);
            CafeCanvasUI.AddVerticalLayout(body, 0, padding: 0, spacing: 10);
            line = GlassKit.Label(body.transform, "", 13f, GlassKit.Text);
            line.name = "QueueLine";
            line.textWrappingMode = TextWrappingModes.Normal;
            line.gameObject.AddComponent<LayoutElement>().preferredHeight = 54f;
            var (leaveGo, _, _) = GlassKit.Btn(body.transform, "Leave the queue", Leave, 'c');
            leaveGo.name = "LeaveQueue";
            screen.SetActive(false);
        }
    }
}

// Imported by the game manager; holds nothing of its own.
namespace NorsaVia.Feed { }
