/*
 * Takes an in-game photo with a caption strip showing the room's name, its creator and a link. It
 * then offers to copy the link, keep the photo as wall furniture, or save it as a PNG. Take starts
 * the Capture coroutine on a host object it creates when needed. Capture renders a copy of the
 * main camera into an off-screen texture, with a world-space caption canvas placed in front of the
 * camera. It stores the result in the shared lastPhoto and opens the preview dialog. The dialog's
 * buttons read lastPhoto later, so each new capture destroys and replaces the previous texture.
 */
using System;
using System.Collections;
using NorsaVia.Audio;
using NorsaVia.Network;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace NorsaVia.UI
{
    /// <summary>
    /// Screenshot that knows where it was taken. The room's name, owner and link are printed on a
    /// caption strip, so a shared picture carries the room with it.
    /// </summary>
    public class PhotoBooth : MonoBehaviour
    {
        /// <summary>
        /// Layer that the photo camera adds to its culling mask; every caption object is moved onto
        /// it so the shot includes the strip.
        /// </summary>
        const int CaptionLayer = 30;
        /// <summary>
        /// Host for the coroutines, since static methods cannot start coroutines; Take and
        /// KeepForWall create it when it is missing.
        /// </summary>
        static PhotoBooth instance;
        static Texture2D lastPhoto;
        /// <summary>
        /// True for the length of a capture, so Take calls made while one is running are ignored.
        /// </summary>
        bool busy;

        public static Vector2Int LastSize { get; private set; }

        public static void Take()
        {
            if (instance == null)
            {
                var go = new GameObject("PhotoBooth");
                instance = go.AddComponent<PhotoBooth>();
            }
            if (!instance.busy) instance.StartCoroutine(instance.Capture());
        }

        static string RoomLink(Room.RoomData room)
        {
            // Fallback host, kept when the configured address has an empty host, points at the
            // local machine, or fails to parse as a URI (the empty catch leaves the fallback in
            // place).
            string host = "rooms.example";
            try
            {
                var u = new Uri(Platform.DesktopPlatform.Absolute);
                if (!string.IsNullOrEmpty(u.Host) && u.Host != "localhost" && u.Host != "127.0.0.1") host = u.Host;
            }
            catch (Exception) { }
            return room == null || string.IsNullOrEmpty(room.slug) ? host : host + "/?r=" + room.slug;
        }

        IEnumerator Capture()
        {
            busy = true;
            var cam = Camera.main;
            var gm = FindFirstObjectByType<GameManager>();
            Room.RoomData room = gm != null ? gm.CurrentRoomData : null;
            if (cam == null) { busy = false; yield break; }

            int w = Mathf.Clamp(Screen.width, 640, 1600);
            // Width is the screen width clamped to 640..1600, and height follows the screen's
            // aspect ratio with a floor of 360. A 1920x1080 screen gives 1600x900, and an 800x600
            // screen stays 800x600. Max(1, ...) keeps a zero screen width from dividing by zero.
            int h = Mathf.Max(360, Mathf.RoundToInt(w * (float)Screen.height / Mathf.Max(1, Screen.width)));

            // The caption is a world-space canvas on its own layer, rendered by this camera, so the picture carries its own ID card.
            var camGo = new GameObject("PhotoCamera");
            var shot = camGo.AddComponent<Camera>();
            shot.CopyFrom(cam);
            // The copy is disabled so it renders only on the explicit request below, and its
            // aspect ratio is set from the output size rather than the screen.
            shot.enabled = false;
            shot.aspect = (float)w / h;
            shot.cullingMask = cam.cullingMask | (1 << CaptionLayer);

            var caption = BuildCaption(shot, room, w, h);
            // Builds the canvas and text geometry now, because the render happens in this same
            // frame with no yield before it.
            Canvas.ForceUpdateCanvases();

            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            var previousActive = RenderTexture.active;
            bool taken = false;
            try
            {
                var req = new RenderPipeline.StandardRequest();
                req.destination = rt;
                RenderPipeline.SubmitRenderRequest(shot, req);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply(false, false);
                taken = true;
            }
            finally
            {
                // Runs even if rendering throws: it restores the previous active render texture
                // and destroys the render target, caption and camera made for this shot.
                RenderTexture.active = previousActive;
                shot.targetTexture = null;
                rt.Release();
                Destroy(rt);
                Destroy(caption);
                Destroy(camGo);
            }
            if (!taken) { Destroy(tex); busy = false; yield break; }
            if (lastPhoto != null) Destroy(lastPhoto);
            lastPhoto = tex;
            LastSize = new Vector2Int(w, h);
            UISoundManager.Play(UISound.ButtonClick);
            Analytics.Track("photo_taken");
            Progression.AchievementStore.Event("photo");
            ShowPreview(room);
            busy = false;
        }

        static GameObject BuildCaption(Camera cam, Room.RoomData room, int w, int h)
        {
            // The caption canvas is always 1280 units wide and as tall as the photo's aspect ratio
            // requires, e.g. 720 units for 1600x900. This keeps the 104-unit strip at the share of
            // the picture that MakeWallJpg assumes.
            float height = 1280f * h / w;
            var root = new GameObject("PhotoCaption", typeof(RectTransform));
            root.layer = CaptionLayer;
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.worldCamera = cam;
            var rt = (RectTransform)root.transform;
            rt.sizeDelta = new Vector2(1280f, height);
            // The scale maps 1280 units onto the visible width. For an orthographic camera that
            // width is orthographicSize*2*aspect world units; for any other camera it is a fixed 2
            // units.
            float world = cam.orthographic ? cam.orthographicSize * 2f * cam.aspect : 2f;
            rt.localScale = Vector3.one * (world / 1280f);
            rt.SetPositionAndRotation(cam.transform.position + cam.transform.forward * (cam.nearClipPlane + 0.6f),
                cam.transform.rotation);

            var strip = new GameObject("Strip", typeof(RectTransform)) { layer = CaptionLayer };
            strip.transform.SetParent(root.transform, false);
            var stripRt = (RectTransform)strip.transform;
            stripRt.anchorMin = new Vector2(0, 0);
            stripRt.anchorMax = new Vector2(1, 0);
            stripRt.pivot = new Vector2(0.5f, 0);
            stripRt.sizeDelta = new Vector2(0, 104);
            stripRt.anchoredPosition = Vector2.zero;
            var bg = strip.AddComponent<Image>();
            bg.sprite = CafeCanvasUI.WhiteSprite;
            bg.color = new Color(0.06f, 0.08f, 0.14f, 0.82f);

            string roomName = room != null && !string.IsNullOrEmpty(room.name) ? room.name : "NorsaVia";
            // The owner is credited unless the owner id starts with the official prefix. A null
            // owner id still allows the credit, while a missing room or an empty owner name shows
            // the product name instead.
            string credit = room != null && !string.IsNullOrEmpty(room.owner_name) &&
                            (room.owner_id == null || !room.owner_id.StartsWith("norsavia-official"))
                ? $"a room by {room.owner_name}" : "NorsaVia";
            AddText(strip.transform, roomName, 36, GlassKit.Text, GlassKit.Weight.Bold, new Vector2(32, 14),
                TextAlignmentOptions.TopLeft, 720);
            AddText(strip.transform, credit, 21, GlassKit.Muted, GlassKit.Weight.Regular, new Vector2(32, 62),
                TextAlignmentOptions.TopLeft, 720);
            AddText(strip.transform, RoomLink(room), 28, GlassKit.Amber, GlassKit.Weight.SemiBold,
                new Vector2(-32, 34), TextAlignmentOptions.TopRight, 500, right: true);
            return root;
        }

        /// <summary>
        /// Places a single-line label in the strip, anchored at its top-left corner, or its
        /// top-right corner when right is set. offset.y counts down from the top, hence the
        /// negation, and the right-aligned link passes a negative x to step in from the right edge.
        /// Height is the font size plus 10, and text that is too long is cut with an ellipsis.
        /// </summary>
        static void AddText(Transform parent, string text, float size, Color colour, GlassKit.Weight weight,
            Vector2 offset, TextAlignmentOptions align, float width, bool right = false)
        {
            var t = GlassKit.Label(parent, text, size, colour, weight);
            t.gameObject.layer = CaptionLayer;
            t.richText = false; // labels with underscores must not turn into tags
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(right ? 1 : 0, 1);
            rt.sizeDelta = new Vector2(width, size + 10);
            rt.anchoredPosition = new Vector2(offset.x, -offset.y);
        }

        static void ShowPreview(Room.RoomData room)
        {
            string link = "https://" + RoomLink(room);
            var spec = new MiniDialog.Spec
            {
                title = "Photo",
                picture = lastPhoto,
                footnote = "The room's name and link are on the picture. Post it wherever you like.",
                width = 540,
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Copy room link", onClick = (_, __) =>
            {
                ClipboardUtil.Copy(link);
                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("link", "Link copied", link, GlassKit.Amber);
                return true;
            }});
            spec.buttons.Add(new MiniDialog.Button { label = "Keep for my wall", onClick = (_, __) => { KeepForWall(room); return true; } });
            spec.buttons.Add(new MiniDialog.Button { label = "Download", primary = true, onClick = (_, __) => { Download(room); return true; } });
            MiniDialog.Show(spec);
        }

        static void Say(string title, string text)
            => FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("kit-img", title, text, GlassKit.Amber);

        // A credited picture you can hang on a wall of your room.
        static bool keeping;
        /// <summary>
        /// Does nothing while a keep is already running or when there is no photo; an unconfigured
        /// client or a guest account gets a toast instead. The JPEG is encoded before keeping is
        /// set, so a failed encode leaves the guard clear.
        /// </summary>
        static void KeepForWall(Room.RoomData room)
        {
            if (keeping || lastPhoto == null) return;
            var sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured) { Say("Photo", "The photo could not be saved."); return; }
            if (sb.IsGuestAccount) { Say("Photo", "Keeping photos needs a free account. Register on the start page."); return; }
            if (instance == null) instance = new GameObject("PhotoBooth").AddComponent<PhotoBooth>();
            byte[] jpg = MakeWallJpg(lastPhoto);
            if (jpg == null) { Say("Photo", "The photo could not be saved."); return; }
            keeping = true;
            string caption = room != null && !string.IsNullOrEmpty(room.name) ? room.name : "NorsaVia";
            instance.StartCoroutine(instance.UploadAndKeep(jpg, caption));
        }

        /// <summary>
        /// Crops the part of the photo outside the caption strip to the largest centred 4:3 region
        /// and scales it to a 480x360 JPEG at quality 80. The strip is 104 of the canvas's 1280*h/w
        /// units, so its pixel share is 104*w/(1280*h). For 1600x900 that gives stripFrac ≈ 0.144,
        /// srcH = 130 and capH = 770. A full-width 4:3 crop would need 1200 rows, so the crop
        /// becomes 1026.7x770, with ox ≈ 286.7 and oy = 130.
        /// </summary>
        static byte[] MakeWallJpg(Texture2D src)
        {
            int w = src.width, h = src.height;
            float stripFrac = 104f * w / (1280f * h);        // share of the picture taken by the caption strip
            float srcH = h * stripFrac;
            float capH = h - srcH;
            float cropW = w, cropH = w * 0.75f;              // wall photos are 4:3, so send 4:3
            if (cropH > capH) { cropH = capH; cropW = cropH * 4f / 3f; }
            float ox = (w - cropW) * 0.5f, oy = srcH + (capH - cropH) * 0.5f; // centre of the picture part
            var rt = RenderTexture.GetTemporary(480, 360, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                Graphics.Blit(src, rt, new Vector2(cropW / w, cropH / h), new Vector2(ox / w, oy / h));
                RenderTexture.active = rt;
                tex = new Texture2D(480, 360, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 480, 360), 0, 0);
                tex.Apply(false, false);
                return tex.EncodeToJPG(80);
            }
            catch (Exception ex) { Debug.LogWarning($"[Photo] {ex.Message}"); return null; }
            finally
            {
                // Runs on success and on failure; a caught exception returns null, which
                // KeepForWall reports as a failed save.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (tex != null) Destroy(tex);
            }
        }

        [Serializable] class KeepResult { public bool ok; public string error; }

        IEnumerator UploadAndKeep(byte[] jpg, string caption)
        {
            var sb = SupabaseClient.Instance;
            // The user's id serves as the folder and a fresh GUID as the file name, so repeated
            // keeps don't collide; the same path later forms the public URL.
            string path = sb.UserId + "/" + Guid.NewGuid() + ".jpg";
            bool ok;
            using (var req = new UnityWebRequest(sb.SupabaseUrl + "/storage/v1/object/wall-photos/" + path, "POST"))
            {
                req.timeout = 60;
                req.uploadHandler = new UploadHandlerRaw(jpg);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("apikey", sb.AnonKey);
                req.SetRequestHeader("Authorization", "Bearer " + sb.AuthToken);
                req.SetRequestHeader("Content-Type", "image/jpeg");
                yield return req.SendWebRequest();
                ok = req.result == UnityWebRequest.Result.Success;
                if (!ok) Debug.LogWarning($"[Photo] upload failed: {req.responseCode} {req.downloadHandler.text}");
            }
            if (!ok) { keeping = false; Say("Photo", "The photo could not be saved."); yield break; }
            // After a successful upload, the public URL and the room-name caption go to the
            // photo_keep procedure as hand-built JSON, with both values escaped.
            string url = sb.SupabaseUrl + "/storage/v1/object/public/wall-photos/" + path;
            sb.PostJson(sb.SupabaseUrl + "/rest/v1/rpc/photo_keep",
                "{\"p_url\":\"" + SupabaseClient.EscapeJson(url) + "\",\"p_caption\":\"" + SupabaseClient.EscapeJson(caption) + "\"}",
                json =>
                {
                    // The success and error callbacks both clear keeping first, so another keep
                    // can start whatever the outcome. A response that cannot be parsed leaves r
                    // null and gives the generic message.
                    keeping = false;
                    KeepResult r = null;
                    try { r = JsonUtility.FromJson<KeepResult>(json); } catch (Exception) { }
                    if (r != null && r.ok)
                    {
                        Say("Photo kept", "It is in your inventory. Hang it on a wall of your room.");
                        Furniture.TradeManager.Instance?.ResyncInventory();
                        Analytics.Track("photo_kept");
                    }
                    else Say("Photo", r != null && !string.IsNullOrEmpty(r.error) ? r.error : "The photo could not be saved.");
                },
                _ => { keeping = false; Say("Photo", "The photo could not be saved."); });
        }

        /// <summary>
        /// Saves the full captioned photo as a PNG named after the room slug, or norsavia-room.png
        /// without one. It reveals the file when a path comes back and shows the saved toast in
        /// either case.
        /// </summary>
        static void Download(Room.RoomData room)
        {
            if (lastPhoto == null) return;
            Analytics.Track("photo_downloaded");
            byte[] png = lastPhoto.EncodeToPNG();
            string slugFile = room != null && !string.IsNullOrEmpty(room.slug) ? room.slug : "room";
            string where = Platform.DesktopPlatform.SaveDownload("norsavia-" + slugFile + ".png", png);
            Debug.Log($"[Photo] saved {where}");
            if (where != null) Platform.DesktopPlatform.Reveal(where);
            FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("kit-img", "Photo saved", "Look in your downloads folder.", GlassKit.Amber);
        }
    }
}
