/*
 * Builds and runs a dockable panel that shows one gallery slot: a picture, title, pitch and source
 * line, a link button and, for projects, buttons to join the maker's room or send a daily support.
 * TryOpen or Open picks a slot, bumps serial and calls Fill. Fill sets the labels and what is
 * visible, starts the picture download and asks the backend whether the project was already
 * supported today. Every async path captures serial and drops its result if the card was reopened
 * or closed in the meantime. Start must have run BuildUI first, because Open does nothing while
 * canvasGroup is null.
 */
using System.Collections;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public class GalleryCardUI : MonoBehaviour
    {
        bool isOpen;
        CanvasGroup canvasGroup;
        RawImage pictureRaw;
        GameObject pictureBox;
        GameObject makerRow;
        TextMeshProUGUI titleLabel;
        TextMeshProUGUI pitchLabel;
        TextMeshProUGUI sourceLabel;
        TextMeshProUGUI supportBtnLabel;
        Button visitBtn;
        Button supportBtn;
        Button makerBtn;
        GameObject visitGo;
        GalleryFeed.Slot slot;
        Texture2D picture;
        /// <summary>
        /// URL of the texture held in picture, so reopening the same slot reuses it instead of
        /// downloading again.
        /// </summary>
        string pictureUrl;
        /// <summary>
        /// True while a SupportProject request is in flight; it blocks a second request and keeps
        /// the button disabled.
        /// </summary>
        bool supportBusy;
        bool supportedToday;
        /// <summary>
        /// Incremented on every Open and Close; callbacks compare their captured copy with it so a
        /// stale download or reply never touches a card that now shows something else.
        /// </summary>
        int serial;

        public bool IsOpen { get { return isOpen; } }
        public GalleryFeed.Slot Current { get { return slot; } }

        /// <summary>
        /// Returns false without opening when no card exists in the scene, the feed is not
        /// available, or the chamber has no slot.
        /// </summary>
        public static bool TryOpen(int chamber)
        {
            var card = FindFirstObjectByType<GalleryCardUI>();
            var s = GalleryFeed.SlotFor(chamber);
            if (card == null || !GalleryFeed.Available || s == null) return false;
            card.Open(s);
            return true;
        }

        void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // Lets the menu manager ask whether the card is open and close it through Close.
            UIMenuManager.Register("gallerycard", () => isOpen, Close, transform as RectTransform);
        }

        public void Open(GalleryFeed.Slot s)
        {
            // Before Start has run BuildUI there is nothing to fill, so the call is ignored.
            if (canvasGroup == null) return;
            // Opening a card closes whatever else is up.
            UIMenuManager.CloseOthers("gallerycard");
            slot = s;
            // Bumped even when the same slot is reopened, so a picture load or launch-info reply
            // from the previous fill is discarded.
            serial++;
            Fill();
            // Opening while already open only refills the content; the fade and input flags change
            // only on the closed-to-open step.
            if (!isOpen)
            {
                isOpen = true;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.15f));
            }
        }

        public void Close()
        {
            isOpen = false;
            // Set before the null check so pending loads and replies are dropped even if the UI
            // was never built.
            serial++;
            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // The panel is 420 by 520 and docked at 440 by 540; the header is the drag handle, and
            // its position is stored under the given key.
            var (panelGo, _, panelRect) = GlassKit.Panel(transform, "GalleryCardPanel", 420, 520);
            CafeCanvasUI.DockToSide(panelRect, 440f, 540f);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panelGo, "Launch Gallery", Close).Item1,
                panelRect, "ui_pos_gallerycard");

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(panelGo.transform, false);
            var br = body.GetComponent<RectTransform>();
            br.anchorMin = Vector2.zero;
            br.anchorMax = Vector2.one;
            br.offsetMin = new Vector2(0, 8);
            // Insets the body 52 units from the top for the header and 8 from the bottom.
            br.offsetMax = new Vector2(0, -52);
            CafeCanvasUI.AddVerticalLayout(body, 16, 16, 6, 8);

            // Picture. Hidden until there is one to show.
            pictureBox = new GameObject("PictureBox", typeof(RectTransform));
            pictureBox.transform.SetParent(body.transform, false);
            var pbImage = pictureBox.AddComponent<Image>();
            pbImage.sprite = GlassKit.MaskSprite(12);
            pbImage.type = Image.Type.Sliced;
            pbImage.color = new Color(0.07f, 0.09f, 0.16f);
            pbImage.raycastTarget = false;
            pictureBox.AddComponent<Mask>().showMaskGraphic = true;
            var pbLayout = pictureBox.AddComponent<LayoutElement>();
            // The frame height is fixed at 170; ShowPicture's crop assumes exactly this height.
            pbLayout.preferredHeight = 170;
            pbLayout.minHeight = 170;

            var picGo = new GameObject("Picture", typeof(RectTransform));
            picGo.transform.SetParent(pictureBox.transform, false);
            CafeCanvasUI.StretchFill(picGo.GetComponent<RectTransform>());
            pictureRaw = picGo.AddComponent<RawImage>();
            // Fully transparent until a texture arrives, so the dark frame shows instead of a
            // blank white rectangle.
            pictureRaw.color = new Color(1f, 1f, 1f, 0f);
            pictureRaw.raycastTarget = false;

            titleLabel = GlassKit.Label(body.transform, "", 19, GlassKit.Text, GlassKit.Weight.Bold);
            titleLabel.textWrappingMode = TextWrappingModes.Normal;
            titleLabel.overflowMode = TextOverflowModes.Overflow;
            titleLabel.gameObject.AddComponent<LayoutElement>().minHeight = 26;

            pitchLabel = GlassKit.Label(body.transform, "", 13, GlassKit.Muted, GlassKit.Weight.Regular);
            pitchLabel.textWrappingMode = TextWrappingModes.Normal;
            pitchLabel.overflowMode = TextOverflowModes.Overflow;
            pitchLabel.gameObject.AddComponent<LayoutElement>().minHeight = 18;

            sourceLabel = GlassKit.Label(body.transform, "", 12, GlassKit.Amber, GlassKit.Weight.SemiBold);
            sourceLabel.textWrappingMode = TextWrappingModes.Normal;
            sourceLabel.gameObject.AddComponent<LayoutElement>().minHeight = 16;

            GlassKit.Spacer(body.transform, 4);

            var (visitWrap, visitButton, _) = GlassKit.Btn(body.transform,
                "Visit", OnVisit, 'p', null, 38f, true);
            visitWrap.name = "VisitButton";
            visitGo = visitWrap;
            visitBtn = visitButton;

            // The two project buttons sit side by side.
            makerRow = new GameObject("MakerRow", typeof(RectTransform));
            makerRow.transform.SetParent(body.transform, false);
            var row = makerRow.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            makerRow.AddComponent<LayoutElement>().preferredHeight = 36;

            var (mbWrap, mb, _) = GlassKit.Btn(makerRow.transform,
                "Go to the maker's room", OnMaker, 'c', null, 36f, false);
            mbWrap.name = "MakerButton";
            makerBtn = mb;

            var (sbWrap, sb, sbLf) = GlassKit.Btn(makerRow.transform,
                "Support", OnSupport, 'c', "kit-heart", 36f, false);
            sbWrap.name = "SupportButton";
            supportBtn = sb;
            supportBtnLabel = sbLf;
            UITooltip.Attach(sbWrap, "Support this project. You can do it once a day.");

            // Where the link goes.
            var hint = GlassKit.Label(panelGo.transform, "Opens in a new tab.",
                11, GlassKit.Faint, GlassKit.Weight.Regular);
            hint.alignment = TextAlignmentOptions.Center;
            var hr = hint.rectTransform;
            hr.anchorMin = new Vector2(0, 0);
            hr.anchorMax = new Vector2(1, 0);
            hr.pivot = new Vector2(0.5f, 0);
            hr.offsetMin = new Vector2(12, 6);
            hr.offsetMax = new Vector2(-12, 24);
        }

        void Fill()
        {
            // Returns early if no slot has been set or BuildUI has not run yet.
            if (slot == null || titleLabel == null) return;
            titleLabel.text = slot.title ?? "";
            pitchLabel.text = slot.pitch ?? "";
            // A blank pitch hides its label, so it takes no layout space.
            pitchLabel.gameObject.SetActive(!string.IsNullOrWhiteSpace(slot.pitch));
            sourceLabel.text = GalleryFeed.SourceLine(slot);

            bool hasVisit = GalleryFeed.IsOpenable(slot.url);
            visitGo.SetActive(hasVisit);

            // The row appears only for projects with an id; the maker button also needs a room id.
            bool project = slot.IsProject && !string.IsNullOrEmpty(slot.project_id);
            makerRow.SetActive(project);
            makerBtn.gameObject.SetActive(project && !string.IsNullOrEmpty(slot.room_id));

            // Assumes not supported until the launch-info reply for this serial says otherwise.
            supportedToday = false;
            ApplySupportButton();

            bool hasPicture = GalleryFeed.IsOpenable(slot.image_url);
            pictureBox.SetActive(hasPicture);
            // Hides the previous picture while the new one loads.
            pictureRaw.color = new Color(1f, 1f, 1f, 0f);
            if (hasPicture) StartCoroutine(LoadPicture(slot.image_url, serial));

            if (project)
            {
                var client = SupabaseClient.Instance;
                // Captured so the reply is ignored if the card has been refilled or closed before
                // it returns.
                int mine = serial;
                string pid = slot.project_id;
                if (client != null)
                {
                    client.GetProjectLaunchInfo(pid, info =>
                    {
                        // Errors are swallowed, leaving the button in its default state.
                        if (mine != serial || info == null) return;
                        supportedToday = info.supported_today;
                        ApplySupportButton();
                    }, _ => { });
                }
            }
        }

        void ApplySupportButton()
        {
            if (supportBtn == null) return;
            GlassKit.SetBtnText(supportBtnLabel, supportedToday ? "Supported" : "Support");
            // Clickable only when not yet supported today and no request is in flight.
            supportBtn.interactable = !supportedToday && !supportBusy;
        }

        IEnumerator LoadPicture(string url, int mine)
        {
            // Same URL with the texture still held: it is shown at once without a request.
            if (url == pictureUrl && picture != null)
            {
                ShowPicture(picture);
                yield break;
            }
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                // The card was refilled or closed during the download, so the result is thrown
                // away.
                if (mine != serial) yield break;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // A broken image leaves the card without one rather than inside a frame.
                    pictureBox.SetActive(false);
                    yield break;
                }
                // A Texture2D is a Unity object that the garbage collector does not free, so the
                // old one is destroyed before it is replaced.
                if (picture != null) Destroy(picture);
                picture = DownloadHandlerTexture.GetContent(req);
                pictureUrl = url;
                ShowPicture(picture);
            }
        }

        // Fills the frame without stretching. The image is cut rather than skewed.
        void ShowPicture(Texture2D tex)
        {
            // Mathf.Max keeps a zero-height texture from dividing by zero.
            float srcAspect = tex.width / (float)Mathf.Max(1, tex.height);
            pictureRaw.texture = tex;
            pictureRaw.color = Color.white;
            // The frame is 388 by 170.
            const float frameAspect = 388f / 170f;
            // frameAspect is about 2.28. A 3000 by 1000 image (3.0) gives w about 0.76, so about
            // 12% is cut from each side. A 1920 by 1080 image (1.78) gives h about 0.78 and uvRect
            // (0, 0.11, 1, 0.78), so the top and bottom are trimmed.
            if (srcAspect > frameAspect)
            {
                float w = frameAspect / srcAspect;
                pictureRaw.uvRect = new Rect((1f - w) / 2f, 0f, w, 1f);
            }
            else
            {
                float h = srcAspect / frameAspect;
                pictureRaw.uvRect = new Rect(0f, (1f - h) / 2f, 1f, h);
            }
        }

        void OnVisit()
        {
            // The URL is checked again at click time rather than relying on the button's
            // visibility.
            if (slot != null && GalleryFeed.IsOpenable(slot.url)) OutLink.Open(slot.url, "launch_gallery");
        }

        void OnMaker()
        {
            var client = SupabaseClient.Instance;
            var gm = FindFirstObjectByType<GameManager>();
            // Returns silently when there is no room id, client or game manager.
            if (slot == null || string.IsNullOrEmpty(slot.room_id) || client == null || gm == null) return;
            client.GetRoomById(slot.room_id, (RoomData room) =>
            {
                if (room == null)
                {
                    Toast("That room is not available right now.", new Color(0.9f, 0.4f, 0.3f));
                    return;
                }
                // The card is closed before the join so it is not left up over the new room.
                Close();
                gm.JoinRoom(room);
            }, _ => Toast("That room is not available right now.", new Color(0.9f, 0.4f, 0.3f)));
        }

        void OnSupport()
        {
            if (GuestGate.Block("support projects")) return;
            var client = SupabaseClient.Instance;
            // supportBusy stops a double click from sending two requests.
            if (client == null || slot == null || !slot.IsProject || supportBusy) return;
            supportBusy = true;
            ApplySupportButton();
            string pid = slot.project_id;
            client.SupportProject(pid, reply =>
            {
                // Cleared before the slot check so the flag cannot stay set once the card has
                // moved to another project.
                supportBusy = false;
                // The card may have been redrawn for another project while this ran.
                if (slot == null || slot.project_id != pid) return;
                if (reply != null && reply.ok)
                {
                    supportedToday = true;
                    slot.supports_today = reply.supports_today;
                    sourceLabel.text = GalleryFeed.SourceLine(slot);
                    // A reply marked already still counts as supported, but no thank-you is shown.
                    if (!reply.already) Toast("Thanks for the support!", GlassKit.Amber);
                }
                else
                {
                    Toast(SupportRefusal(reply != null ? reply.reason : null), new Color(0.9f, 0.4f, 0.3f));
                }
                ApplySupportButton();
            }, _ =>
            {
                supportBusy = false;
                ApplySupportButton();
                Toast("Could not send your support", new Color(0.9f, 0.4f, 0.3f));
            });
        }

        /// <summary>
        /// Maps a refusal code to user text; guest and sign_in share one message, and null or
        /// unknown codes get the generic one.
        /// </summary>
        static string SupportRefusal(string reason)
        {
            switch (reason)
            {
                case "owner": return "You can't support your own project";
                case "limit": return "That's plenty of support for today. Come back tomorrow.";
                case "guest":
                case "sign_in": return "Register for free to support projects";
                default: return "Could not send your support";
            }
        }

        /// <summary>
        /// Does nothing if no ToastNotificationUI is in the scene.
        /// </summary>
        static void Toast(string text, Color color)
        {
            var t = FindFirstObjectByType<ToastNotificationUI>();
            if (t != null) t.ShowToast("bean", "Launch Gallery", text, color);
        }

        /// <summary>
        /// Replaces the feed with this single slot before opening; Open still needs Start to have
        /// run.
        /// </summary>
        public void ShowForTest(GalleryFeed.Slot s)
        {
            GalleryFeed.SetForTest(new[] { s });
            Open(s);
        }
    }
}
