using System;
using System.Collections;
using System.Globalization;
using NorsaVia.Furniture;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    // Opens when someone clicks a display table. It shows the shared picture or video, a title,
    // one line, an owner credit and an "Open link" button. The room owner sees an "Edit ad"
    // button in the same panel; everyone else sees "Report".
    public class DisplayCardUI : MonoBehaviour
    {
        private bool isOpen;
        private CanvasGroup canvasGroup;
        private GameObject cardPanel;
        private GameObject editPanel;
        private RawImage mediaRaw;
        private TextMeshProUGUI titleLabel, taglineLabel, ownerLabel;
        private GameObject openLinkBtnGo;
        private TMP_InputField[] editFields;
        private Button editSaveButton;

        private SupabaseClient.DisplayMediaData current;
        private FurnitureObject target;
        private Texture2D loadedMedia;
        private string loadedMediaUrl;
        private int mediaLoadToken;
        private bool editorRequested;

        private const float CardW = 420f;
        private const float CardH = 520f;
        private string editBaseline;
        private bool viewerRequested;
        private GameObject editBtnGo;
        private GameObject reportBtnGo;
        private GameObject viewBtnGo;
        private TextMeshProUGUI viewBtnLabel;
        private RawImage ytRaw;
        private AspectRatioFitter ytFit;
        private int ytShowToken;
        private TextMeshProUGUI editLimitsHint;
        private TextMeshProUGUI editMediaCaption;
        private TextMeshProUGUI editPickLabel;
        private RectTransform editPanelRt;
        private bool editDocked;
        private RawImage editPreviewRaw;
        private AspectRatioFitter editPreviewFit;
        private TextMeshProUGUI editPreviewHint;
        private Texture2D pickedPreview;
        private GameObject ytSectionGo;
        private TMP_InputField ytInput;
        private TextMeshProUGUI ytMsg;
        private Button ytUseBtn;
        private GameObject ytRemoveGo;
        private int ytEditToken;
#if UNITY_WEBGL && !UNITY_EDITOR
        // In-page viewer overlay for an image or a video.
        [System.Runtime.InteropServices.DllImport("__Internal")]
        private static extern void WebMediaViewerOpen(string url, int isVideo, string title);
#endif
        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            UIMenuManager.Register("displaycard", () => isOpen, Close, transform as RectTransform);
            DiscardGuard.Register("displaycard", () => EditorDirty, null);
        }

        // A display ad is saved on its own, and a picked picture or video is uploaded when you
        // save, so an unsaved change here is always an edit left on screen.
        private bool EditorDirty =>
            isOpen && editPanel != null && editPanel.activeSelf && editBaseline != null
            && (DiscardGuard.Differs(editBaseline, EditorSnapshot()) || DisplayMediaUpload.Pending != null);

        private string EditorSnapshot() =>
            editFields != null ? editFields[0].text + "\x1F" + editFields[1].text + "\x1F" + editFields[2].text : "";

        private void RequestClose(bool fromEscape = false) => DiscardGuard.Ask(EditorDirty, Close, null, fromEscape);

        private void RequestBackToCard() => DiscardGuard.Ask(EditorDirty, () =>
        {
            editPanel.SetActive(false);
            cardPanel.SetActive(true);
            ShowCard(current);
        }, null, false);

        public void Close()
        {
            isOpen = false;
            target = null;
            editPanel.SetActive(false);
            cardPanel.SetActive(true);
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) RequestClose(fromEscape: true);
            // A click that follows shortly after the card was opened counts as a second click on
            // the display and opens the player. The press that opened the card arrives in the
            // same frame and is skipped.
            bool sameFrame = Time.frameCount == lastShowFrame;
            if (isOpen && Input.GetMouseButtonDown(0)
                && !sameFrame && (Time.unscaledTime - lastShowTime) < 0.45f)
            {
                lastShowTime = -10f;
                if (current != null) OpenViewer();
                else viewerRequested = true;
            }
            // A video's image comes from the display screen's own render target, every frame the
            // card is open. The editor preview reuses it too, unless a new file has been picked.
            if (isOpen && current != null && current.media_type == "video" && target != null)
            {
                DisplayScreen ds = target.GetComponentInChildren<DisplayScreen>();
                Texture liveTex = ds != null ? ds.VideoTexture : null;
                if (liveTex != null)
                {
                    if (mediaRaw != null && mediaRaw.texture != liveTex)
                    {
                        mediaRaw.texture = liveTex;
                        mediaRaw.color = Color.white;
                    }
                    if (editPreviewRaw != null && editPanel != null && editPanel.activeSelf
                        && DisplayMediaUpload.Pending == null && editPreviewRaw.texture != liveTex)
                        SetEditPreview(liveTex, null);
                }
            }
        }

        private void OpenViewer()
        {
            // YouTube videos play in the in-page player; any other media opens through the
            // outbound link.
            viewerRequested = false;
            if (current != null && current.media_type == "youtube")
            {
                YouTubePlayer.Open(current.youtube_id, current.youtube_start,
                    string.IsNullOrWhiteSpace(current.title) ? "YouTube video" : current.title);
                return;
            }
            if (current == null || string.IsNullOrWhiteSpace(current.media_url)) return;
            OutLink.Open(current.media_url, "display");
        }

        // Clicking another display while an edit is unsaved asks first, so the changes stay on
        // the ad they were typed for. True = a question went up; the card moves to the new
        // display only if the reader chooses so.
        private bool AskBeforeSwitching(FurnitureObject next, Action proceed)
        {
            if (!isOpen || target == next || !EditorDirty) return false;
            DiscardGuard.Ask(true, () =>
            {
                editPanel.SetActive(false);
                cardPanel.SetActive(true);
                proceed();
            }, null, false);
            return true;
        }

        public void ShowFor(FurnitureObject furniture)
        {
            if (canvasGroup == null) BuildUI();
            if (furniture == null) return;

            // The newspaper opens the news list instead of a card.
            if (NewsScreen.IsNews(furniture)) { NewsListUI.TryOpen(); return; }

            // A gallery has no ad; it opens its own card.
            GalleryScreen gallery = furniture.GetComponent<GalleryScreen>();
            if (gallery != null) { GalleryCardUI.TryOpen(gallery.Chamber); return; }

            // Clicking the display again while its card is showing opens its media.
            bool second = isOpen && target == furniture
                          && (Time.unscaledTime - lastShowTime) < 0.45f;
            lastShowTime = Time.unscaledTime;
            lastShowFrame = Time.frameCount;
            if (second)
            {
                if (current != null) OpenViewer();
                else viewerRequested = true;
                return;
            }

            if (AskBeforeSwitching(furniture, () => ShowFor(furniture))) return;
            target = furniture;
            current = null;
            editorRequested = false;
            UIMenuManager.CloseOthers("displaycard");
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.15f));
            StartCoroutine(FetchAndShow());
        }

        // Editing is the card's edit mode: open the card for this display, and once the fetch
        // lands switch into the editor.
        public void ShowEditor(FurnitureObject furniture)
        {
            if (furniture != null && AskBeforeSwitching(furniture, () => ShowEditor(furniture))) return;
            ShowFor(furniture);
            editorRequested = true;
            if (current != null) ShowEditorPanel();
        }

        private IEnumerator FetchAndShow()
        {
            if (target == null) yield break;
            // Wait up to eight seconds for a newly placed display to get its database id.
            float wait = 8f;
            while (target != null && string.IsNullOrEmpty(target.DbId) && wait > 0f)
            {
                wait -= Time.unscaledDeltaTime;
                yield return null;
            }
            SupabaseClient client = SupabaseClient.Instance;
            if (client == null || target == null || string.IsNullOrEmpty(target.DbId)) yield break;

            string dbId = target.DbId;
            bool done = false;
            SupabaseClient.DisplayMediaData row = null;
            bool failed = false;
            client.GetDisplayMedia(dbId, (r) => { row = r; done = true; }, (e) => { failed = true; done = true; });
            while (!done) yield return null;

            if (isOpen && target != null && target.DbId == dbId)
            {
                if (failed)
                {
                    Toast("Could not load this display. Try again.", new Color(.9f, .4f, .3f));
                    Close();
                    yield break;
                }
                current = row;
                if (editorRequested) ShowEditorPanel();
                else ShowCard(row);
            }
        }

        private void ShowCard(SupabaseClient.DisplayMediaData row)
        {
            editPanel.SetActive(false);
            cardPanel.SetActive(true);
            EnsurePanelOnScreen();

            current = row;
            GameManager gm = FindFirstObjectByType<GameManager>();
            bool isOwner = gm != null && gm.IsCurrentRoomOwner();

            bool hasRow = row != null;
            bool isYouTube = hasRow && row.media_type == "youtube";
            bool hasAd = (hasRow && !string.IsNullOrEmpty(row.media_url)) || isYouTube;
            titleLabel.text = (hasRow && !string.IsNullOrEmpty(row.title)) ? row.title
                : (hasAd ? "" : "This display is empty");
            taglineLabel.text = (hasRow && !string.IsNullOrEmpty(row.tagline)) ? row.tagline
                : (hasAd ? ""
                    : (isOwner
                        ? ((target != null && target.Data != null && DisplayScreen.PicturesOnly(target.Data.id))
                            ? "Add a picture, and a link if you like."
                            : "Add a picture or a video, and a link if you like.")
                        : "The host has not put anything here yet."));
            // The credit names the room's owner.
            ownerLabel.text = (gm != null && gm.CurrentRoomData != null)
                ? ("by " + gm.CurrentRoomData.owner_name)
                : "";

            string url = hasRow ? row.media_url : null;
            mediaLoadToken++;
            ShowYouTubePicture(isYouTube ? row.youtube_id : null);
            if (isYouTube)
            {
                // The picture comes from YouTube, not from the file behind the link. Without this
                // the last uploaded file's image stays on the card.
                SetMedia(null);
            }
            else if (hasRow && row.media_type == "video")
                // Video displays show their own live player; this just needs a still picture.
                LoadCardMedia(!string.IsNullOrWhiteSpace(row.poster_url) ? row.poster_url : null);
            else
                LoadCardMedia(url);

            if (viewBtnGo != null)
            {
                bool hasAnyMedia = (hasRow && !string.IsNullOrWhiteSpace(row.media_url)) || isYouTube;
                viewBtnGo.SetActive(hasAnyMedia);
                if (hasAnyMedia)
                {
                    if (viewBtnLabel != null)
                        viewBtnLabel.text = isYouTube
                            ? "Play video"
                            : (hasRow && row.media_type == "video" ? "Play with sound" : "View full size");
                }
            }
            if (viewerRequested) OpenViewer();

            bool hasLink = hasRow && !string.IsNullOrWhiteSpace(row.link_url);
            if (openLinkBtnGo != null)
            {
                openLinkBtnGo.SetActive(hasLink);
                if (hasLink && openLinkBtnGo.TryGetComponent<Button>(out var linkBtn)) linkBtn.interactable = true;
            }
            if (editBtnGo != null) editBtnGo.SetActive(isOwner);
            if (reportBtnGo != null) reportBtnGo.SetActive(!isOwner);
        }

        private void LoadCardMedia(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) { SetMedia(null); return; }
            StartCoroutine(LoadMediaRoutine(url));
        }

        private IEnumerator LoadMediaRoutine(string url)
        {
            int token = mediaLoadToken;
            if (url == loadedMediaUrl && loadedMedia != null) { SetMedia(loadedMedia); yield break; }
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                Texture2D t = DownloadHandlerTexture.GetContent(req);
                int max = Mathf.Max(1, Mathf.Min(SystemInfo.maxTextureSize, 8192));
                if (t == null || t.width <= 0 || t.height <= 0 || t.width > max || t.height > max)
                {
                    Debug.LogError($"[DisplayCardUI] Rejected display media texture ({(t != null ? t.width : 0)}x{(t != null ? t.height : 0)}); maximum supported size is {max}px.");
                    if (t != null) Destroy(t);
                    yield break;
                }
                if (token != mediaLoadToken) { Destroy(t); yield break; }
                if (loadedMedia != null && loadedMedia != t) Destroy(loadedMedia);
                loadedMedia = t;
                loadedMediaUrl = url;
                SetMedia(loadedMedia);
            }
        }

        // The play overlay shows YouTube's own thumbnail. Cached per id, and a slow answer never
        // lands on a card that has moved on.
        private void ShowYouTubePicture(string id)
        {
            if (ytRaw == null) return;
            int token = ++ytShowToken;
            if (string.IsNullOrEmpty(id)) { ytRaw.color = new Color(1, 1, 1, 0); return; }
            // Checked before hiding the current picture, so a repeat with the same id keeps
            // showing it instead of flickering blank.
            if (YouTubePreview.TryGetCached(id, out Texture2D cached))
            {
                ApplyYouTubePicture(cached);
                return;
            }
            ytRaw.color = new Color(1, 1, 1, 0);
            StartCoroutine(YouTubePreview.Load(id, (tex) =>
            {
                if (token != ytShowToken) return;
                ApplyYouTubePicture(tex);
            }));
        }

        private void ApplyYouTubePicture(Texture2D tex)
        {
            if (ytRaw == null || tex == null) return;
            ytRaw.texture = tex;
            ytRaw.color = Color.white;
            if (ytFit != null) ytFit.aspectRatio = (float)tex.width / Mathf.Max(1, tex.height);
        }

        private void SetMedia(Texture2D tex)
        {
            if (mediaRaw == null) return;
            mediaRaw.texture = tex;
            mediaRaw.color = tex != null ? Color.white : new Color(1, 1, 1, 0);
        }

        // Saved positions are usually fine, but a window size change can leave the card half
        // off screen with no way to reach its buttons. Pull it fully back on when it is open.
        private void EnsurePanelOnScreen()
        {
            if (cardPanel == null || !cardPanel.activeInHierarchy) return;
            RectTransform rt = (RectTransform)cardPanel.transform;
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) return;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = parent.InverseTransformPoint(corners[i]);
                if (p.x < -1f || p.y < -1f || p.x > parent.rect.width + 1f || p.y > parent.rect.height + 1f)
                {
                    CafeCanvasUI.DockToSide(rt, CardW, CardH, right: true);
                    return;
                }
            }
        }

        // Edit mode replaces the card rather than opening a second window.
        private void ShowEditorPanel()
        {
            cardPanel.SetActive(false);
            editPanel.SetActive(true);
            DisplayMediaUpload.TakePending();
            if (!editDocked && editPanelRt != null)
            {
                editDocked = true;
                Canvas.ForceUpdateCanvases();
                CafeCanvasUI.DockToSide(editPanelRt, CardW, 560f, right: true);
            }
            for (int i = 0; i < editFields.Length; i++) editFields[i].text = "";
            if (current != null)
            {
                editFields[0].text = current.title ?? "";
                editFields[1].text = current.tagline ?? "";
                editFields[2].text = current.link_url ?? "";
            }
            // The state the editor opens with, so closing untouched stays quiet and any typed
            // letter or picked file counts as a discardable change from then on.
            editBaseline = EditorSnapshot();
            RefreshEditPreview();
            RefreshYouTubeSection();
            // A display that shows pictures only offers pictures only.
            string editFurn = (target != null && target.Data != null) ? target.Data.id : null;
            bool editPicturesOnly = DisplayScreen.PicturesOnly(editFurn);
            // Posters and the wall TV take on the shape of the picture put on them.
            bool shapesToPicture = editFurn != null && (editFurn.StartsWith("display_poster") || editFurn == "display_tv_wall");
            if (editMediaCaption != null)
                editMediaCaption.text = editPicturesOnly ? "Picture" : "Picture or video";
            if (editPickLabel != null)
                editPickLabel.text = editPicturesOnly ? "Choose picture" : "Choose picture or video";
            if (editLimitsHint != null) editLimitsHint.text = editPicturesOnly
                ? "PNG, JPG or GIF, up to 5 MB."
                  + (shapesToPicture ? " The frame takes the shape of your picture." : "")
                : "PNG, JPG, GIF, or MP4 video up to 60 seconds and 12 MB"
                  + " (pictures up to 5 MB). The frame takes the shape of what you upload.";
        }

        // Checks the fields, uploads a newly picked file if there is one, then saves the ad.
        private void SaveEdits()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || supa == null || target == null) return;
            string roomId = gm.CurrentRoomData.id;
            var furnitureId = target.DbId;
            if (string.IsNullOrEmpty(furnitureId))
            {
                Toast("Still saving the display — try again in a moment", new Color(.9f, .4f, .3f)); return;
            }
            string title = editFields[0].text.Trim();
            string tagline = editFields[1].text.Trim();
            string link = NullIfEmpty(editFields[2].text.Trim());
            if (title.Length > 60) { Toast("Title must be 60 characters or less", new Color(.9f, .4f, .3f)); return; }
            if (tagline.Length > 120) { Toast("One line must be 120 characters or less", new Color(.9f, .4f, .3f)); return; }
            if (link != null && !link.StartsWith("http://") && !link.StartsWith("https://"))
            { Toast("Link must start with http:// or https://", new Color(.9f, .4f, .3f)); return; }
            if (editSaveButton != null) editSaveButton.interactable = false;

            DisplayMediaUpload.PickedFile picked = DisplayMediaUpload.Pending;
            if (picked != null)
            {
                string mediaType = picked.IsVideo ? "video" : "image";
                supa.UploadDisplayMedia(roomId, furnitureId, picked.Data, picked.Ext,
                    (url) => SaveAd(url, mediaType),
                    (err) =>
                    {
                        if (editSaveButton != null) editSaveButton.interactable = true;
                        Debug.LogWarning("[DisplayCard] upload failed: " + err);
                        Toast("Upload failed. " + (string.IsNullOrEmpty(err) ? "Try a smaller file." :
                            (err.Length > 70 ? err.Substring(0, 70) : err)), new Color(.9f, .4f, .3f));
                    });
                return;
            }
            if (current != null) SaveAd(current.media_url, current.media_type, current.poster_url);
            else
            {
                if (editSaveButton != null) editSaveButton.interactable = true;
                Toast("Add an image or video first", new Color(.9f, .4f, .3f));
            }

            void SaveAd(string mediaUrl, string mediaType, string posterUrl = null)
            {
                SupabaseClient.DisplayMediaData row = new SupabaseClient.DisplayMediaData
                {
                    furniture_id = furnitureId, room_id = roomId,
                    media_type = mediaType, media_url = mediaUrl, poster_url = posterUrl,
                    title = title, tagline = tagline, link_url = link,
                    // Saving the ad must never drop a YouTube video that was set earlier.
                    youtube_id = (mediaType == "youtube" && current != null) ? current.youtube_id : null,
                    youtube_start = (mediaType == "youtube" && current != null) ? current.youtube_start : 0
                };
                supa.SaveDisplayMedia(row,
                    () =>
                    {
                        if (editSaveButton != null) editSaveButton.interactable = true;
                        Toast("Display saved", new Color(.4f, .8f, .45f));
                        DisplayMediaUpload.TakePending();
                        // Refresh live displays in the room
                        foreach (var ds in FindObjectsByType<DisplayScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                            ds.Refresh();
                        current = row;
                        ShowCard(row);
                    },
                    // Reported, not swallowed: a refused write would otherwise look as if it had
                    // saved.
                    (err) =>
                    {
                        if (editSaveButton != null) editSaveButton.interactable = true;
                        Toast(ShortError(err), new Color(.9f, .4f, .3f));
                    });
            }
        }

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        private static string ShortError(string err)
        {
            if (string.IsNullOrEmpty(err)) return "Could not save the ad";
            err = err.Length > 60 ? err.Substring(0, 60) : err;
            return "Save failed: " + err;
        }

        private void Toast(string subtitle, Color accent)
        {
            ToastNotificationUI t = FindFirstObjectByType<ToastNotificationUI>();
            if (t != null) t.ShowToast("bean", "Display", subtitle, accent);
        }

        // ── UI construction ────────────────────────────────────────────────────

        private void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            BuildCardPanel();
            BuildEditPanel();
        }

        private void BuildCardPanel()
        {
            var (panel, _, panelRT) = GlassKit.Panel(transform, "DisplayCardPanel", CardW, CardH);
            CafeCanvasUI.DockToSide(panelRT, CardW, CardH, right: true);
            cardPanel = panel;
            GameObject headerGo = GlassKit.Header(panel, "Display", () => RequestClose(), 48f).Item1;
            CafeCanvasUI.MakeDraggable(headerGo, panelRT, "ui_pos_displaycard");

            var (sv, _, content) = CafeCanvasUI.CreateScrollView(panel.transform, "BodyScroll");
            RectTransform svRT = sv.GetComponent<RectTransform>();
            svRT.offsetMin = new Vector2(12f, 50f); // above the footer
            svRT.offsetMax = new Vector2(-12f, -48f);
            CafeCanvasUI.AddVerticalLayout(content.gameObject, 0f, 0f, 0f, 0f, spacing: 8f);

            GameObject mediaWrap = new GameObject("MediaArea", typeof(RectTransform));
            mediaWrap.transform.SetParent(content, false);
            LayoutElement wrapLE = mediaWrap.AddComponent<LayoutElement>();
            wrapLE.preferredHeight = 180f;
            wrapLE.flexibleWidth = 1f;
            Image wrapBg = mediaWrap.AddComponent<Image>();
            wrapBg.sprite = GlassKit.InputSprite;
            wrapBg.type = Image.Type.Sliced;

            GameObject mediaGO = new GameObject("Media", typeof(RectTransform));
            mediaGO.transform.SetParent(mediaWrap.transform, false);
            CafeCanvasUI.StretchFill(mediaGO.GetComponent<RectTransform>());
            mediaRaw = mediaGO.AddComponent<RawImage>();
            mediaRaw.color = new Color(1, 1, 1, 0);

            // YouTube picture on top of the file picture, in a RawImage of its own, so a video
            // display and a YouTube display never fight over one picture.
            GameObject ytGO = new GameObject("YouTubeMedia", typeof(RectTransform));
            ytGO.transform.SetParent(mediaWrap.transform, false);
            CafeCanvasUI.StretchFill(ytGO.GetComponent<RectTransform>());
            ytRaw = ytGO.AddComponent<RawImage>();
            ytRaw.raycastTarget = false;
            ytRaw.color = new Color(1, 1, 1, 0);
            ytFit = ytGO.AddComponent<AspectRatioFitter>();
            ytFit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;

            titleLabel = GlassStyle.Text(content, "", GlassStyle.Role.H2);
            titleLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            taglineLabel = GlassStyle.Text(content, "", GlassStyle.Role.Body);
            taglineLabel.textWrappingMode = TextWrappingModes.Normal;
            taglineLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            ownerLabel = GlassStyle.Text(content, "", GlassStyle.Role.Small);
            ownerLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            GlassStyle.Gap(content, 8);
            var (viewGo, _, viewLabel) = GlassKit.Btn(content, "Play with sound",
                () => OpenViewer(), 'c', null, 34f);
            viewBtnGo = viewGo;
            viewBtnLabel = viewLabel;
            viewGo.SetActive(false);

            // Footer row
            GameObject footer = new GameObject("Footer", typeof(RectTransform));
            footer.transform.SetParent(panel.transform, false);
            RectTransform footerRT = footer.GetComponent<RectTransform>();
            footerRT.anchorMin = new Vector2(0f, 0f);
            footerRT.anchorMax = new Vector2(1f, 0f);
            footerRT.offsetMin = new Vector2(12f, 8f);
            footerRT.offsetMax = new Vector2(-12f, 42f);
            footer.AddComponent<LayoutElement>().ignoreLayout = true;
            CafeCanvasUI.AddHorizontalLayout(footer, spacing: 6f);

            GameObject reportGO = GlassKit.SecondaryButton(footer.transform, "Report", () =>
            {
                GameManager gm = FindFirstObjectByType<GameManager>();
                SupabaseClient supa = SupabaseClient.Instance;
                if (gm == null || gm.CurrentRoomData == null || supa == null || target == null) return;
                string furnitureId = target.DbId;
                string roomId = gm.CurrentRoomData.id;
                if (string.IsNullOrEmpty(furnitureId)) return;
                ReportDialogUI.OpenDisplay(furnitureId, roomId, current != null ? current.title : null);
            }, null, 32f).Item1;
            reportBtnGo = reportGO;
            LayoutElement reportLE = reportGO.AddComponent<LayoutElement>();
            reportLE.preferredWidth = 88;
            reportLE.preferredHeight = 32;

            GameObject openBtn = GlassKit.PrimaryButton(footer.transform, "Open link", () =>
            {
                if (current == null || string.IsNullOrWhiteSpace(current.link_url)) return;
                SupabaseClient supa = SupabaseClient.Instance;
                if (supa != null && target != null) supa.IncrementDisplayClicks(target.DbId);
                OutLink.Open(current.link_url, "display");
            }, null, 32f).Item1;
            openLinkBtnGo = openBtn;
            LayoutElement openLE = openBtn.AddComponent<LayoutElement>();
            openLE.flexibleWidth = 1f;
            openLE.preferredHeight = 32;

            GameObject editBtn = GlassKit.PrimaryButton(footer.transform, "Edit ad", () =>
            {
                GameManager gm = FindFirstObjectByType<GameManager>();
                if (gm != null && gm.IsCurrentRoomOwner()) ShowEditorPanel();
            }, null, 32f).Item1;
            editBtnGo = editBtn;
            LayoutElement editLE = editBtn.AddComponent<LayoutElement>();
            editLE.flexibleWidth = 1f;
            editLE.preferredHeight = 32;
        }

        private void BuildEditPanel()
        {
            GameObject overlay = new GameObject("DisplayEditModal", typeof(RectTransform));
            overlay.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill(overlay.GetComponent<RectTransform>());
            // Dims the room behind the panel and catches clicks outside it.
            Image ovImg = overlay.AddComponent<Image>();
            ovImg.sprite = CafeCanvasUI.OverlaySprite;
            ovImg.color = new Color(0f, 0f, 0f, 0.45f);

            var (panel, _, panelRT) = GlassKit.Panel(overlay.transform, "DisplayEditPanel", CardW, 560f);
            CafeCanvasUI.DockToSide(panelRT, CardW, 560f, right: true);
            overlay.SetActive(false);
            editPanel = overlay;
            editPanelRt = panelRT;
            GameObject headerGo = GlassKit.Header(panel, "Edit display",
                RequestBackToCard, 48f).Item1; // back to the card
            CafeCanvasUI.MakeDraggable(headerGo, panelRT, "ui_pos_displayedit");

            var (sv, _, content) = CafeCanvasUI.CreateScrollView(panel.transform, "Scroll");
            RectTransform svRT = sv.GetComponent<RectTransform>();
            svRT.anchorMin = Vector2.zero;
            svRT.anchorMax = Vector2.one;
            svRT.offsetMin = new Vector2(12f, 56f); // leave footer space
            svRT.offsetMax = new Vector2(-12f, -48f);
            CafeCanvasUI.AddVerticalLayout(content.gameObject, 16f, 16f, 16f, 24f, spacing: 12f);

            editMediaCaption = GlassStyle.Overline(content, "Picture or video");
            GameObject prevGo = CafeCanvasUI.CreatePanel(content, "MediaPreview", 0f, 150f, GlassKit.ChipSprite).Item1;
            LayoutElement previewLE = prevGo.AddComponent<LayoutElement>();
            previewLE.minHeight = previewLE.preferredHeight = 130f;
            previewLE.flexibleWidth = 1f;
            GameObject previewRawGo = new GameObject("Raw", typeof(RectTransform));
            previewRawGo.transform.SetParent(prevGo.transform, false);
            RectTransform previewRawRT = previewRawGo.GetComponent<RectTransform>();
            previewRawRT.anchorMin = Vector2.zero;
            previewRawRT.anchorMax = Vector2.one;
            previewRawRT.offsetMin = new Vector2(6f, 6f);
            previewRawRT.offsetMax = new Vector2(-6f, -6f);
            editPreviewRaw = previewRawGo.AddComponent<RawImage>();
            editPreviewRaw.raycastTarget = false;
            editPreviewRaw.color = new Color(1, 1, 1, 0);
            editPreviewFit = previewRawGo.AddComponent<AspectRatioFitter>();
            editPreviewFit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            editPreviewHint = GlassStyle.Text(prevGo.transform, "No picture yet", GlassStyle.Role.Small);
            editPreviewHint.alignment = TextAlignmentOptions.Center;
            editPreviewHint.textWrappingMode = TextWrappingModes.Normal;
            CafeCanvasUI.StretchFill(editPreviewHint.rectTransform);

            // Where no file picker is available, say so instead of leaving the spot blank.
            if (!DisplayMediaUpload.PickerAvailable)
                (GlassStyle.Text(content, "Uploading works in the browser version.", GlassStyle.Role.Small))
                    .gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            else
            {
                editPickLabel = GlassKit.Btn(content, "Choose picture or video",
                    () => DisplayMediaUpload.Pick((f) =>
                    {
                        if (f == null)
                        {
                            if (!string.IsNullOrEmpty(DisplayMediaUpload.LastRejection))
                                Toast(DisplayMediaUpload.LastRejection, new Color(.9f, .4f, .3f));
                            return; // cancelled
                        }
                        // A pictures-only display turns a video away.
                        if (f.IsVideo && target != null && target.Data != null
                            && DisplayScreen.PicturesOnly(target.Data.id))
                        {
                            DisplayMediaUpload.TakePending();
                            Toast("This one shows pictures only. Videos need the Video Display.",
                                new Color(.9f, .4f, .3f));
                            return;
                        }
                        ShowPickedPreview(f);
                    }), 'c', "kit-img", 36f).Item3;
                editLimitsHint = GlassStyle.Text(content, "", GlassStyle.Role.Small);
                editLimitsHint.textWrappingMode = TextWrappingModes.Normal;
                editLimitsHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
            }

            // YouTube: the owner pastes a link, and the server checks and saves it.
            BuildYouTubeSection(content);

            GlassStyle.Gap(content, 8);
            editFields = new TMP_InputField[3];
            editFields[0] = AddEditField(content, "Title", "My SaaS launch", 60);
            editFields[1] = AddEditField(content, "Short line under the title", "Ship faster with...", 120);
            editFields[2] = AddEditField(content, "Link (opens when someone clicks the display)", "https://...", 300);

            var (saveGo, saveBtn, _) = GlassKit.PrimaryButton(panel.transform, "Save", SaveEdits, null, 38f);
            editSaveButton = saveBtn;
            RectTransform saveRT = saveGo.GetComponent<RectTransform>();
            saveRT.anchorMin = new Vector2(0f, 0f);
            saveRT.anchorMax = new Vector2(1f, 0f);
            saveRT.pivot = new Vector2(0.5f, 0f);
            saveRT.offsetMin = new Vector2(12f, 12f);
            saveRT.offsetMax = new Vector2(-12f, 50f);
        }

        private void SetEditPreview(Texture tex, string hint)
        {
            if (editPreviewRaw == null) return;
            editPreviewRaw.texture = tex;
            editPreviewRaw.color = tex != null ? Color.white : new Color(1, 1, 1, 0);
            if (tex != null && editPreviewFit != null)
                editPreviewFit.aspectRatio = (float)tex.width / Mathf.Max(1, tex.height);
            if (editPreviewHint != null) editPreviewHint.text = tex != null ? "" : hint;
        }

        // Shown from the file bytes before upload, so the owner sees what they picked without
        // waiting on the upload.
        private void ShowPickedPreview(DisplayMediaUpload.PickedFile f)
        {
            if (pickedPreview != null) { Destroy(pickedPreview); pickedPreview = null; }
            string sizeText = f.Data.Length < 1048576
                ? Mathf.Max(1, f.Data.Length / 1024) + " KB"
                : (f.Data.Length / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (f.Ext == "png" || f.Ext == "jpg")
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(f.Data))
                {
                    pickedPreview = tex;
                    SetEditPreview(tex, null);
                    return;
                }
                Destroy(tex);
            }
            SetEditPreview(null, (f.IsVideo ? "Video" : "GIF") + " chosen (" + sizeText + ").\nIt shows on the display after you save.");
        }

        // A preview that only reuses a texture held elsewhere (the card's picture, a cached
        // YouTube thumbnail) must never release it.
        private void RefreshEditPreview()
        {
            if (DisplayMediaUpload.Pending != null) return; // the file the owner just picked is up
            if (current != null && current.media_type == "youtube")
            {
                string id = current.youtube_id;
                int token = ++ytEditToken;
                SetEditPreview(null, "Loading the video picture...");
                StartCoroutine(YouTubePreview.Load(id, (tex) =>
                {
                    if (token != ytEditToken || current == null || current.media_type != "youtube" || current.youtube_id != id) return;
                    SetEditPreview(tex, null); // reused from the cache: never destroyed
                }));
                return;
            }
            if (current != null && current.media_type == "video")
            {
                SetEditPreview(null, "This display plays a video.\nChoose a new file to replace it.");
                return;
            }
            SetEditPreview(current != null && !string.IsNullOrEmpty(current.media_url) && current.media_url == loadedMediaUrl
                ? loadedMedia : null, "No picture yet");
        }

        private void BuildYouTubeSection(RectTransform scrollContent)
        {
            RectTransform sec = GlassStyle.Section(scrollContent, "YouTube link", true);
            ytSectionGo = sec.parent.gameObject;
            var (ytInputGo, ytInputInner) = GlassKit.InputField(sec, "https://www.youtube.com/watch?v=...", 300, fontSize: 13);
            LayoutElement ytInputLE = ytInputGo.GetOrAdd<LayoutElement>();
            ytInputLE.preferredHeight = 36;
            ytInputLE.flexibleWidth = 1f;
            ytInput = ytInputInner;

            GameObject btns = new GameObject("YouTubeButtons", typeof(RectTransform));
            btns.transform.SetParent(sec, false);
            CafeCanvasUI.AddHorizontalLayout(btns, spacing: 8f, childForceW: true);
            btns.AddComponent<LayoutElement>().preferredHeight = 36;

            var (useGo, useBtn, _) = GlassKit.PrimaryButton(btns.transform, "Use this video", UseYouTubeVideo, height: 36);
            ytUseBtn = useBtn;
            LayoutElement useLE = useGo.AddComponent<LayoutElement>();
            useLE.minWidth = 140f;
            useLE.preferredWidth = 160f;

            GameObject removeGo = GlassKit.SecondaryButton(btns.transform, "Remove video", RemoveYouTubeVideo, null, 36f).Item1;
            ytRemoveGo = removeGo;
            LayoutElement removeLE = removeGo.AddComponent<LayoutElement>();
            removeLE.minWidth = 110f;
            removeLE.preferredWidth = 130f;

            ytMsg = GlassStyle.Text(sec, "", GlassStyle.Role.Small);
            ytMsg.textWrappingMode = TextWrappingModes.Normal;
            ytMsg.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            TextMeshProUGUI ytHelp = GlassStyle.Text(sec,
                "Visitors see the video's picture on the display and press play. Only link videos you may share.",
                GlassStyle.Role.Small);
            ytHelp.textWrappingMode = TextWrappingModes.Normal;
            ytHelp.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            ytSectionGo.SetActive(false);
        }

        private void SetYouTubeMessage(string text, bool problem)
        {
            if (ytMsg == null) return;
            ytMsg.text = text ?? "";
            ytMsg.color = problem ? new Color(.95f, .5f, .4f) : GlassKit.Muted;
        }

        // Plain words for why the server said no. The server holds the real rules; this only has
        // to be honest about the common ones instead of a generic failure.
        private static string YouTubeReasonText(string reason) => reason switch
        {
            "guest" => "YouTube videos need a free account. Sign up first.",
            "not_owner" => "Only the room owner can change this display.",
            "not_supported" => "This display cannot show a video. Use a Picture Display or the Video Display.",
            "bad_id" or "bad_start" => "That does not look like a YouTube link.",
            "not_signed_in" => "Please sign in first.",
            _ => "Could not save the video. Try again."
        };

        private void RefreshYouTubeSection()
        {
            if (ytSectionGo == null) return;
            string furnitureId = (target != null && target.Data != null) ? target.Data.id : null;
            ytSectionGo.SetActive(DisplayScreen.TakesYouTube(furnitureId));
            if (ytRemoveGo != null) ytRemoveGo.SetActive(current != null && current.media_type == "youtube");
            if (ytInput != null) ytInput.text = "";
            SetYouTubeMessage(current != null && current.media_type == "youtube"
                ? "This display shows a YouTube video." : "", false);
        }

        private void UseYouTubeVideo()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || supa == null || target == null) return;
            if (!YouTubeLink.TryParse(ytInput != null ? ytInput.text : "", out string id, out int start))
            {
                SetYouTubeMessage("That does not look like a YouTube link.", true);
                return;
            }
            string furnitureId = target.DbId;
            if (string.IsNullOrEmpty(furnitureId))
            {
                SetYouTubeMessage("Still saving the display. Try again in a moment.", true);
                return;
            }
            string roomId = gm.CurrentRoomData.id;
            if (ytUseBtn != null) ytUseBtn.interactable = false;
            supa.SetDisplayYouTube(furnitureId, id, start,
                (reply) =>
                {
                    if (ytUseBtn != null) ytUseBtn.interactable = true;
                    if (reply == null || !reply.ok)
                    {
                        SetYouTubeMessage(YouTubeReasonText(reply != null ? reply.reason : null), true);
                        return;
                    }
                    // A file picked earlier must not be saved on top of the video just set.
                    DisplayMediaUpload.TakePending();
                    SupabaseClient.DisplayMediaData row = new SupabaseClient.DisplayMediaData
                    {
                        furniture_id = furnitureId, room_id = roomId,
                        media_type = "youtube", media_url = "",
                        youtube_id = id, youtube_start = start,
                        title = current != null ? current.title : editFields[0].text.Trim(),
                        tagline = current != null ? current.tagline : editFields[1].text.Trim(),
                        link_url = current != null ? current.link_url : null
                    };
                    current = row;
                    if (ytInput != null) ytInput.text = "";
                    if (ytRemoveGo != null) ytRemoveGo.SetActive(true);
                    SetYouTubeMessage("Video set. Visitors see its picture and can play it.", false);
                    Toast("Video set", new Color(.4f, .8f, .45f));
                    RefreshEditPreview();
                    RefreshDisplaysInRoom();
                },
                (err) =>
                {
                    if (ytUseBtn != null) ytUseBtn.interactable = true;
                    SetYouTubeMessage("Could not save the video. Try again.", true);
                    Debug.LogWarning("[DisplayCard] youtube save failed: " + err);
                });
        }

        private void RemoveYouTubeVideo()
        {
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || target == null || string.IsNullOrEmpty(target.DbId)) return;
            if (current == null || current.media_type != "youtube") return;
            supa.ClearDisplayYouTube(target.DbId,
                (reply) =>
                {
                    if (reply == null || !reply.ok)
                    {
                        SetYouTubeMessage(YouTubeReasonText(reply != null ? reply.reason : null), true);
                        return;
                    }
                    // Cleared so that a later save cannot write the removed video back.
                    current = null;
                    if (ytRemoveGo != null) ytRemoveGo.SetActive(false);
                    SetYouTubeMessage("Video removed.", false);
                    SetEditPreview(null, "No picture yet");
                    ShowYouTubePicture(null);
                    RefreshDisplaysInRoom();
                },
                (err) => SetYouTubeMessage("Could not remove the video. Try again.", true));
        }

        private static void RefreshDisplaysInRoom()
        {
            foreach (var ds in FindObjectsByType<DisplayScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None)) ds.Refresh();
        }

        private TMP_InputField AddEditField(RectTransform parent, string label, string placeholder, int maxChars)
        {
            GlassStyle.Overline(parent, label);
            var (inGo, tmp) = GlassKit.InputField(parent, placeholder, maxChars, fontSize: 13);
            LayoutElement le = inGo.GetOrAdd<LayoutElement>();
            le.preferredHeight = 36;
            le.flexibleWidth = 1f;
            return tmp;
        }

        // Test surface for automated browser checks
        public string TestStateText()
        {
            string row = current == null ? "row=none"
                : $"row={current.media_type} youtube={current.youtube_id} start={current.youtube_start} title=\"{current.title}\"";
            return $"open={isOpen} editor={(editPanel != null && editPanel.activeSelf)} {row} " +
                   (viewBtnGo != null && viewBtnGo.activeSelf ? $"playBtn={viewBtnLabel.text}" : "playBtn=hidden") + " " +
                   $"ytSection={(ytSectionGo != null && ytSectionGo.activeSelf)} " +
                   $"remove={(ytRemoveGo != null && ytRemoveGo.activeSelf)} " +
                   $"msg=\"{(ytMsg != null ? ytMsg.text : "")}\" cardPicture={(ytRaw != null && ytRaw.color.a > 0.5f)}";
        }

        public void TestUseYouTube(string link)
        {
            if (ytInput == null) return;
            ytInput.text = link ?? "";
            UseYouTubeVideo();
        }

        public void TestSetYouTube(FurnitureObject furniture, string link)
        {
            ShowEditor(furniture);
            StartCoroutine(SetWhenReady(link));
        }

        private IEnumerator SetWhenReady(string link)
        {
            float wait = 12f;
            while (wait > 0f && (editPanel == null || !editPanel.activeSelf)) { wait -= Time.unscaledDeltaTime; yield return null; }
            TestUseYouTube(link);
        }

        public void TestRemoveYouTube()
        {
            RemoveYouTubeVideo();
        }

        public void TestPlay()
        {
            OpenViewer();
        }
        public void TestReport(string reason, string text)
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || supa == null || target == null) return;
            ReportDialogUI.OpenDisplay(target.DbId, gm.CurrentRoomData.id, current != null ? current.title : null);
        }

        // Test hook: show the card with a given record and media
        public void ShowForTest(SupabaseClient.DisplayMediaData row, Texture2D media)
        {
            if (canvasGroup == null) BuildUI();
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.alpha = 1f;
            ShowCard(row);
            if (media != null) SetMedia(media);
        }

        // Time and frame of the last click on a display, for the second-click-to-open rule above.
        private float lastShowTime = -10f;
        private int lastShowFrame = -1;
    }
}
