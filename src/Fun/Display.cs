using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using NorsaVia.UI;
using NorsaVia.Network;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Attaches to a placed advertising display. Fetches the media booked for
    /// this display in display_media and paints it onto the
    /// "Display_Screen" material. Images and YouTube thumbnails are shown as
    /// textures; videos play into a RenderTexture on the same screen. When
    /// nothing is booked the screen goes dark, and the room owner sees an
    /// "+ Add your ad" prompt above it.
    /// </summary>
    public class DisplayScreen : MonoBehaviour
    {
        private readonly List<Renderer> screenRenderers = new List<Renderer>();
        private Material screenMaterial;
        private Material[] screenMaterials;
        private TextMeshPro titleText;    // title of the booked media, shown above the display
        private TextMeshPro hintText;     // "+ Add your ad" overlay, shown to the owner when the screen is empty
        private float itemHeight = 1f;
        private VideoPlayer videoPlayer;
        private RenderTexture videoTexture;
        // Each display (furniture id) has its own row.
        private SupabaseClient.DisplayMediaData media;
        // Each display's media is counted once per player per session
        // (by furniture id).
        private static readonly HashSet<string> countedViews = new HashSet<string>();
        private int refreshAttempts;
        private Transform reshapeRoot; // body + screen contents, scaled to the media's aspect
        private bool screenApplied;

        /// <summary>Every display except the wall TV shows pictures only.</summary>
        public static bool PicturesOnly(string itemId) => itemId != null && itemId != "display_tv_wall";

        // Posters and the wall TV can show YouTube media.
        public static bool TakesYouTube(string itemId) =>
            itemId != null && (itemId.StartsWith("display_poster") || itemId == "display_tv_wall");

        private Vector3 restSize;
        private int widthAxis;           // which local box axis is the display's width

        /// <summary>
        /// Wraps the model in a Reshape child and records the authored box.
        /// The box is measured through the model's renderers, corners included, so a tilted
        /// or off-centre model still yields the right size.
        /// </summary>
        private void PrepareReshape()
        {
            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            bool first = true; Bounds b = default;
            foreach (var r in renderers)
            {
                Bounds rb = r.bounds;
                // Each renderer's world-space bounds has eight corners, one per sign combination
                // of the extents. Bit 1 picks the x sign, bit 2 the y sign and bit 4 the z sign,
                // so i = 5 gives (+x, -y, +z). Mapping all eight into local space gives a local
                // box that still covers a rotated model.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 w = rb.center + Vector3.Scale(rb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = transform.InverseTransformPoint(w);
                    if (first) { b = new Bounds(local, Vector3.zero); first = false; }
                    else b.Encapsulate(local);
                }
            }
            restSize = b.size;
            // The wider of the local x and z sides is taken as the width, and a tie goes to x. For
            // example, a size of (2, 1, 0.1) gives axis 0.
            widthAxis = b.size.x >= b.size.z ? 0 : 2;
            var wrap = new GameObject("Reshape");
            wrap.transform.SetParent(transform, false);
            wrap.transform.localPosition = b.center;   // children stay in place; the wrapper scales about the asset's middle
            var kids = new List<Transform>();
            // Children are collected first because reparenting while iterating the transform would
            // change the list being walked. The new wrapper is itself a child, so it is skipped.
            foreach (Transform c in transform)
                if (c != wrap.transform) kids.Add(c);
            // Passing true keeps each child's world position, so the model does not move when it
            // is wrapped.
            foreach (var c in kids) c.SetParent(wrap.transform, true);
            reshapeRoot = wrap.transform;
        }

        /// <summary>
        /// Stretches the body to the displayed media's aspect rather than cropping it.
        /// Width and height are scaled separately, so the proportion changes with the
        /// media. The width never exceeds the authored width, and the height may grow
        /// up to one and a half times the authored height.
        /// </summary>
        private void Reshape(float mediaWidth, float mediaHeight)
        {
            // Sizes under one pixel are ignored, which also keeps the aspect division away from
            // zero.
            if (reshapeRoot == null || mediaWidth < 1f || mediaHeight < 1f) return;
            // Extreme aspects are clamped so the board never shrinks to a sliver.
            float aspect = Mathf.Clamp(mediaWidth / mediaHeight, 0.45f, 2.60f);
            // Size from the authored box.
            float wallW = restSize[widthAxis];
            float wallH = restSize.y * 1.50f;
            // With an authored box 2 wide and 1 high, wallH is 1.5. A 1920x1080 image (aspect
            // 1.78) gives w = min(2, 2.67) = 2 and h = 1.125. A 1080x1920 image (aspect 0.56)
            // gives w = 0.84 and h = 1.5.
            float w = Mathf.Min(wallW, wallH * aspect);
            float h = w / aspect;

            // Local scale per axis, so elongated images change proportion rather
            // than just size.
            Vector3 sc = Vector3.one;
            // The 0.01 floor avoids dividing by zero when the authored box is flat on that axis.
            sc[widthAxis] = w / Mathf.Max(0.01f, restSize[widthAxis]);
            sc.y = h / Mathf.Max(0.01f, restSize.y);
            reshapeRoot.localScale = sc;
        }

        private void OnDestroy() { StopVideo(); }

        private void StopVideo()
        {
            // The render texture is released before it is destroyed.
            if (videoPlayer != null) { videoPlayer.Stop(); Destroy(videoPlayer); videoPlayer = null; }
            if (videoTexture != null) { videoTexture.Release(); Destroy(videoTexture); videoTexture = null; }
        }

        private void Start()
        {
            var fo = GetComponent<FurnitureObject>();
            // When there is no furniture data, itemHeight stays 1.
            if (fo?.Data != null) itemHeight = fo.Data.spriteHeight;
            FindScreenMaterial();
            // Some displays have their own content and never show ads:
            // the news screen and the gallery screen.
            if (NewsScreen.Wanted(GetComponent<FurnitureObject>()))
            {
                gameObject.AddComponent<NewsScreen>();
                return;
            }
            if (GalleryScreen.Wanted(GetComponent<FurnitureObject>()))
            {
                gameObject.AddComponent<GalleryScreen>();
                return;
            }
            // Only the posters and the wall TV are reshaped to their media.
            if (fo?.Data != null && (fo.Data.id.StartsWith("display_poster") || fo.Data.id == "display_tv_wall"))
                PrepareReshape();
            BuildTitleBillboard();
            BuildHintBillboard(); // built inactive; shown to the owner when the display is empty
            Refresh();
        }

        private void Update()
        {
            if (Camera.main == null) return;
            if (titleText != null && titleText.gameObject.activeSelf)
                titleText.transform.rotation = Camera.main.transform.rotation;
            if (hintText != null && hintText.gameObject.activeSelf)
            {
                hintText.transform.rotation = Camera.main.transform.rotation;
                // Alpha pulses between 0.3 and 1.0, with a period of about 2.6 s.
                hintText.alpha = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 2.4f);
            }
            CountViewIfVisible();
        }

        private void BuildHintBillboard()
        {
            var go = new GameObject("AddAdHint", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(3.4f, 0.5f);
            // The hint sits at the same spot as the title. SetTitle hides the hint whenever a
            // title shows so the two never overlap.
            go.transform.localPosition = new Vector3(0f, itemHeight + 0.42f, 0f);
            hintText = go.AddComponent<TextMeshPro>();
            hintText.text = "+ Add your ad";
            hintText.fontSize = 0.9f;
            hintText.color = GlassKit.Amber;
            hintText.alignment = TextAlignmentOptions.Center;
            hintText.fontStyle = FontStyles.Bold;
            hintText.sortingOrder = 10;
            hintText.gameObject.SetActive(false);
        }

        private void BuildTitleBillboard()
        {
            var go = new GameObject("DisplayTitle", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(3f, 0.6f);
            go.transform.localPosition = new Vector3(0f, itemHeight + 0.42f, 0f);
            titleText = go.AddComponent<TextMeshPro>();
            titleText.text = "";
            titleText.fontSize = 1f;
            titleText.color = GlassKit.Text;
            titleText.alignment = TextAlignmentOptions.Center;
            titleText.fontStyle = FontStyles.Bold;
            titleText.sortingOrder = 10;
            titleText.gameObject.SetActive(false);
        }

        private void FindScreenMaterial()
        {
            var found = new List<Material>();
            screenRenderers.Clear();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                bool hasScreen = false;
                foreach (var m in r.materials)
                {
                    // Instanced materials carry a suffix after their asset name, hence the prefix
                    // match. Reading r.materials gives this renderer its own copies, so edits do
                    // not reach other displays.
                    if (m != null && m.name.StartsWith("Display_Screen"))
                    {
                        found.Add(m);
                        hasScreen = true;
                    }
                }
                if (hasScreen) screenRenderers.Add(r);
            }
            if (found.Count > 0)
            {
                screenMaterials = found.ToArray();
                screenMaterial = screenMaterials[0];
            }
        }

        /// <summary>The playing video's texture, or null when no video plays.</summary>
        public Texture VideoTexture => videoPlayer != null && videoPlayer.isPlaying ? videoTexture : null;

        public void Refresh()
        {
            var supa = SupabaseClient.Instance;
            // Without a client nothing is fetched and no attempt is counted.
            if (supa == null) return;
            refreshAttempts++;
            StartCoroutine(FetchWhenReady(supa));
        }

        private IEnumerator FetchWhenReady(SupabaseClient supa)
        {
            var fo = GetComponent<FurnitureObject>();
            // A freshly placed display may get its database id a little later.
            float wait = 8f;
            // Waits up to 8 s of unscaled time, checking every frame.
            while (fo != null && string.IsNullOrEmpty(fo.DbId) && wait > 0f)
            {
                wait -= Time.unscaledDeltaTime;
                yield return null;
            }
            string id = fo != null ? fo.DbId : null;
            // If no id has arrived, the current screen is left as it is.
            if (string.IsNullOrEmpty(id)) yield break;

            string err = null;
            SupabaseClient.DisplayMediaData row = null;
            bool done = false;
            supa.GetDisplayMedia(id, r => { row = r; done = true; }, e => { err = e; done = true; });
            while (!done) yield return null;

            // If there is no row and no error, the fetch is retried once after 2.5 s.
            // refreshAttempts is never reset, so at most one such retry happens in this
            // component's lifetime. An error goes straight to the empty state.
            if (row == null && err == null && refreshAttempts < 2)
            {
                yield return new WaitForSeconds(2.5f);
                Refresh();
                yield break;
            }
            if (row == null)
            {
                media = null;
                StopVideo();
                ClearScreen();
                SetTitle("");
                ShowEmptyState();
                yield break;
            }

            // media is set before any load starts. Loads that finish later compare against it and
            // drop their result if a newer refresh has replaced the row.
            media = row;
            // Any video from earlier media is torn down before the new media is shown.
            StopVideo();
            if (hintText != null) hintText.gameObject.SetActive(false);
            SetTitle(row.title);
            if (row.media_type == "youtube")
            {
                yield return YouTubePreview.Load(row.youtube_id, tex =>
                {
                    if (tex != null && media == row) ApplyTexture(tex);
                });
            }
            else if (row.media_type == "video")
            {
                StartCoroutine(PlayVideo(row));
            }
            else if (!string.IsNullOrWhiteSpace(row.media_url))
            {
                StartCoroutine(LoadImage(row.media_url));
            }
        }

        private void SetTitle(string title)
        {
            if (titleText == null) return;
            bool show = !string.IsNullOrWhiteSpace(title);
            titleText.text = show ? title : "";
            titleText.gameObject.SetActive(show);
            if (show && hintText != null) hintText.gameObject.SetActive(false);
        }

        private void ShowEmptyState()
        {
            var gm = FindFirstObjectByType<GameManager>();
            if (hintText != null && gm != null && gm.IsCurrentRoomOwner())
                hintText.gameObject.SetActive(true);
        }

        private void CountViewIfVisible()
        {
            var gm = FindFirstObjectByType<GameManager>();
            var supa = SupabaseClient.Instance;
            // Views are counted only for signed-in visitors, never for the room owner.
            if (gm == null || supa == null || !supa.IsAuthenticated || media == null) return;
            if (gm.IsCurrentRoomOwner()) return;
            if (countedViews.Contains(media.furniture_id)) return;
            // Only the first screen renderer's visibility is checked.
            if (screenRenderers.Count == 0 || !screenRenderers[0].isVisible) return;
            // The id is marked before the increment is sent, so a failed increment is not retried.
            countedViews.Add(media.furniture_id);
            supa.IncrementDisplayViews(media.furniture_id);
        }

        private IEnumerator LoadImage(string url)
        {
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[DisplayScreen] image load failed: " + req.error);
                    yield break;
                }
                // On failure the screen keeps whatever it already showed.
                ApplyTexture(DownloadHandlerTexture.GetContent(req));
            }
        }

        private IEnumerator PlayVideo(SupabaseClient.DisplayMediaData row)
        {
            // The poster stays on screen until the video is ready, or if it fails.
            if (!string.IsNullOrWhiteSpace(row.poster_url))
                yield return LoadImage(row.poster_url);
            // A newer refresh may have replaced the media while the poster was loading.
            if (media != row) yield break;

            videoPlayer = gameObject.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.isLooping = true;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            videoPlayer.waitForFirstFrame = false;
            videoPlayer.skipOnDrop = true;
            // APIOnly is used while preparing because the video's size is known only after
            // Prepare. The RenderTexture is sized from that and then attached.
            videoPlayer.renderMode = VideoRenderMode.APIOnly;
            videoPlayer.source = VideoSource.Url;
            videoPlayer.url = row.media_url;
            bool failed = false;
            videoPlayer.errorReceived += (vp, msg) =>
            {
                failed = true;
                Debug.LogWarning("[DisplayScreen] video error: " + msg);
            };
            videoPlayer.Prepare();
            float timeout = 20f;
            // The wait ends when the video is prepared, on an error, after 20 s of unscaled time,
            // when the media changes, or when StopVideo destroys the player.
            while (media == row && videoPlayer != null && !videoPlayer.isPrepared && !failed && timeout > 0f)
            {
                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }
            if (media != row || videoPlayer == null) yield break;
            if (!videoPlayer.isPrepared || failed)
            {
                Debug.LogWarning("[DisplayScreen] video did not start; keeping poster");
                yield break;
            }

            // Render at most 960 px on the longer side.
            int vw = Mathf.Max(16, (int)videoPlayer.width);
            int vh = Mathf.Max(16, (int)videoPlayer.height);
            // For example, 1920x1080 gives a scale of 0.5 and a 960x540 texture. 640x360 stays at
            // scale 1. Each side is at least 16 px.
            float scale = Mathf.Min(1f, 960f / Mathf.Max(vw, vh));
            videoTexture = new RenderTexture(Mathf.Max(16, Mathf.RoundToInt(vw * scale)),
                Mathf.Max(16, Mathf.RoundToInt(vh * scale)), 0, RenderTextureFormat.ARGB32);
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.targetTexture = videoTexture;
            videoPlayer.Play();
            // Reshape then follows the render texture's size, which keeps the video's aspect apart
            // from rounding.
            ApplyTexture(videoTexture);
            Debug.Log("[DisplayScreen] video playing " + videoPlayer.width + "x" + videoPlayer.height);
        }

        private void ApplyTexture(Texture tex)
        {
            // The model may not have had its screen material when Start ran, so it is looked up
            // again here.
            if (screenMaterial == null) FindScreenMaterial();
            if (screenMaterial == null || tex == null)
            {
                if (screenMaterial == null)
                    Debug.LogWarning("[DisplayScreen] no Display_Screen material found on display");
                return;
            }
            // This marks the screen as painted so ClearScreen knows it has something to undo.
            screenApplied = true;
            Reshape(tex.width, tex.height);
            // If the unlit shader is not found, the existing shader is kept and the textures are
            // still set.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            foreach (var m in screenMaterials)
            {
                if (m == null) continue;
                if (unlit != null) m.shader = unlit;
                m.SetTexture("_BaseMap", tex);
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", tex);
                m.SetColor("_EmissionColor", new Color(0.9f, 0.9f, 0.95f));
            }
            // The property block overrides per-renderer values. A white _BaseColor keeps the
            // texture untinted.
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", Color.white);
            block.SetTexture("_BaseMap", tex);
            foreach (var r in screenRenderers)
                if (r != null) r.SetPropertyBlock(block);
        }

        private void ClearScreen()
        {
            // A display that was never painted keeps its authored look when it is empty.
            if (!screenApplied) return;
            screenApplied = false;
            // The body returns to its authored size.
            if (reshapeRoot != null) reshapeRoot.localScale = Vector3.one;
            if (screenMaterials != null)
            {
                foreach (var m in screenMaterials)
                {
                    if (m == null) continue;
                    m.SetTexture("_BaseMap", Texture2D.blackTexture);
                    m.SetTexture("_EmissionMap", Texture2D.blackTexture);
                    m.SetColor("_EmissionColor", Color.black);
                }
            }
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", new Color(0.055f, 0.065f, 0.085f));
            block.SetTexture("_BaseMap", Texture2D.blackTexture);
            foreach (var r in screenRenderers)
                if (r != null) r.SetPropertyBlock(block);
        }

        public string TestState()
        {
            return string.Format("media={0} youtube={1} applied={2}",
                media == null ? "none" : media.media_type,
                media != null ? media.youtube_id : "",
                screenApplied);
        }

        public void ApplyTestTexture(Texture2D tex)
        {
            FindScreenMaterial();
            ApplyTexture(tex);
        }
    }
}
