using System.Collections;
using NorsaVia.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Room
{
    /// <summary>
    /// The room's picture in the navigator: the main camera's view of the player's
    /// own room, rendered under the icon ambient, sent to storage and set as the
    /// room's thumbnail_url. At most one picture per room every few minutes unless
    /// forced.
    /// </summary>
    public static class RoomThumbnailCapture
    {
        private const int Width = 480;
        private const int Height = 300;
        private const float MinSecondsBetween = 300f;

        private static string lastRoomId;
        private static float lastAt = -9999f;
        private static bool busy;

        /// <summary>
        /// Takes the current room's picture if it is the player's own room.
        /// <paramref name="force"/> skips the wait between pictures;
        /// <paramref name="afterRedress"/> waits a moment so a just-changed look shows.
        /// </summary>
        public static void CaptureCurrentRoom(bool force = false, bool afterRedress = false)
        {
            var game = Object.FindFirstObjectByType<GameManager>();
            RoomData room = game != null ? game.CurrentRoomData : null;
            var supa = SupabaseClient.Instance;
            if (busy || room == null || string.IsNullOrEmpty(room.id) || supa == null || !supa.IsConfigured
                || supa.IsGuestAccount || room.owner_id != supa.UserId) return;
            if (!force && room.id == lastRoomId && Time.realtimeSinceStartup - lastAt < MinSecondsBetween) return;
            busy = true;
            lastRoomId = room.id;
            lastAt = Time.realtimeSinceStartup;
            supa.StartCoroutine(Capture(supa, room, afterRedress));
        }

        /// <summary>On entering a room: a room without a picture gets one now, others
        /// a fresh one when the last is old.</summary>
        public static void CaptureOnEnter(RoomData room)
        {
            if (room == null) return;
            CaptureCurrentRoom(string.IsNullOrEmpty(room.thumbnail_url));
        }

        private static IEnumerator Capture(SupabaseClient supa, RoomData room, bool afterRedress)
        {
            if (afterRedress) yield return new WaitForSecondsRealtime(0.5f);
            byte[] jpg = Render();
            if (jpg == null) { busy = false; yield break; }

            string path = room.id + ".jpg";
            bool ok;
            using (var req = new UnityWebRequest(supa.SupabaseUrl + "/storage/v1/object/room-thumbnails/" + path, "POST"))
            {
                req.timeout = 60;
                req.uploadHandler = new UploadHandlerRaw(jpg);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("apikey", supa.AnonKey);
                req.SetRequestHeader("Authorization", "Bearer " + supa.AuthToken);
                req.SetRequestHeader("Content-Type", "image/jpeg");
                req.SetRequestHeader("x-upsert", "true");
                yield return req.SendWebRequest();
                ok = req.result == UnityWebRequest.Result.Success;
                if (!ok) Debug.LogWarning($"[RoomThumbnail] upload failed: {req.responseCode} {req.downloadHandler.text}");
            }
            if (!ok) { busy = false; yield break; }

            // The query keeps a cached older picture from standing in for the new one.
            string url = supa.SupabaseUrl + "/storage/v1/object/public/room-thumbnails/" + path
                + "?v=" + System.DateTime.UtcNow.Ticks;
            supa.RawRpc("set_room_thumbnail",
                "{\"p_room\":\"" + SupabaseClient.EscapeJson(room.id) + "\",\"p_url\":\"" + SupabaseClient.EscapeJson(url) + "\"}",
                _ => { room.thumbnail_url = url; busy = false; },
                err => { Debug.LogWarning("[RoomThumbnail] not saved: " + err); busy = false; });
        }

        /// <summary>The main camera's view as a JPEG, or null without a camera.</summary>
        private static byte[] Render()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            var rt = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32);
            var previousTarget = cam.targetTexture;
            var previousActive = RenderTexture.active;
            var tex = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            try
            {
                cam.targetTexture = rt;
                RoomLighting.RenderIcon(cam);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                tex.Apply(false, false);
                return tex.EncodeToJPG(80);
            }
            finally
            {
                cam.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(tex);
            }
        }
    }
}
