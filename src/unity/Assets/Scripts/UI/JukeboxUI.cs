using System.Collections.Generic;
using NorsaVia.Audio;
using NorsaVia.Furniture;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The music panel for the record player: a now playing read-out, the transport
    /// buttons, the discs that are on the player and, for the room's owner, the discs
    /// they own underneath to add or take away.
    ///
    /// It follows the room's shared jukebox state and rebuilds whenever that state no
    /// longer matches what is shown. After a change made here it holds off adopting the
    /// room's list for a few seconds so the change has time to come back.
    /// </summary>
    public class JukeboxUI : MonoBehaviour
    {
        bool isOpen;
        CanvasGroup cg;
        RectTransform panelRt;
        TextMeshProUGUI nowTitle;
        TextMeshProUGUI nowSub;
        TextMeshProUGUI hintLabel;
        TextMeshProUGUI leftTitle;
        TextMeshProUGUI rightTitle;
        Image nowSleeve;
        Image progressFill;
        RectTransform leftList;
        RectTransform rightList;
        RectTransform transport;
        GameObject leftColumn;
        RectTransform rightColumn;

        readonly List<string> discs = new List<string>();
        readonly List<KitMain.TabBar> genreTabs = new List<KitMain.TabBar>();
        RectTransform genreVp;
        // The genre filter above "Your discs". Display state only: it is never
        // written to anyone's inventory and never sent anywhere.
        string genreFilter;
        const float ChipRowH = 29f;
        const int MaxDiscs = 10;

        Slider volumeSlider;
        bool isOwner;

        string shownSignature;
        float syncHoldUntil;

        // The disc being previewed locally right now, by id.
        string previewId;

        static Sprite stopSprite;

        // The preview strip and the rows it pushes down.
        RectTransform stripRt;
        RectTransform volRt;
        RectTransform leftRt;
        RectTransform leftScrollRoot;
        Image stripSleeve;
        TextMeshProUGUI stripTitle;
        const float StripH = 62f;
        const float StripGap = 6f;
        const float W = 560f;
        const float H = 440f;
        // The panel grows to carry the strip instead of squeezing the three lists.
        float appliedShift;

        // The preview strip's seek bar, polled from the native preview player.
        Slider seekSlider;
        TextMeshProUGUI seekLabel;
        bool seekPressed;
        float nextSeekPoll;

        static void PV_Play(string url, int seconds) { NorsaVia.Audio.NativePreview.Play(url, seconds); }
        static void PV_Stop() { NorsaVia.Audio.NativePreview.Stop(); }
        static int PV_IsPlaying() { return NorsaVia.Audio.NativePreview.IsPlaying(); }
        static void PV_Seek(double seconds) { NorsaVia.Audio.NativePreview.Seek(seconds); }
        static double PV_Time() { return NorsaVia.Audio.NativePreview.Time_(); }
        static double PV_Duration() { return NorsaVia.Audio.NativePreview.Duration(); }

        // The preview starts from the top; pressing the same disc again stops it.
        void TogglePreview(string recordId)
        {
            // Read before StopPreview, which clears previewId.
            bool wasThis = previewId == recordId;
            StopPreview();
            if (wasThis)
            {
                Rebuild();
                return;
            }
            string url = RecordCatalog.TrackUrl(recordId);
            // With no track url nothing starts, and the preview stopped above stays stopped.
            if (url == null) return;
            previewId = recordId;
            PV_Play(url, 0);
            Rebuild();
        }

        static string FormatTime(double seconds)
        {
            // Negative, zero and NaN times all show as 0:00; 83.7 seconds shows as "1:23".
            int total = seconds > 0 ? (int)System.Math.Floor(seconds) : 0;
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        // Polled ten times a second. While the bar is held down the label follows
        // the dragged position instead of the player's.
        void UpdateSeekBar()
        {
            if (seekSlider == null || seekLabel == null || Time.unscaledTime < nextSeekPoll) return;
            // Unscaled time keeps the polling going when the game's time scale is slowed or set to
            // zero.
            nextSeekPoll = Time.unscaledTime + 0.1f;
            double current = PV_Time();
            double total = PV_Duration();
            // Example: dragging to 0.25 of a 200 second track shows 0:50 until the bar is let go.
            if (seekPressed && total > 0) current = seekSlider.value * total;
            else if (total > 0) seekSlider.SetValueWithoutNotify(Mathf.Clamp01((float)(Mathf.Max(0f, (float)current) / total)));
            seekLabel.text = FormatTime(current) + " / " + (total > 0 ? FormatTime(total) : "--:--");
        }

        static void AddTrigger(UnityEngine.EventSystems.EventTrigger trig,
            UnityEngine.EventSystems.EventTriggerType type, System.Action act)
        {
            var entry = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => act());
            trig.triggers.Add(entry);
        }

        /// <summary>
        /// Stops this panel's preview. Only touches the native engine while this panel's
        /// preview is the one playing: a panel opened over another tab's music must never
        /// cut that music off.
        /// </summary>
        void StopPreview()
        {
            if (previewId == null) return;
            previewId = null;
            PV_Stop();
        }

        /// <summary>
        /// The stop button's picture, drawn once: a plain white square, tinted where
        /// it is used, rather than a borrowed symbol.
        /// </summary>
        static Sprite StopSprite()
        {
            if (stopSprite != null) return stopSprite;
            // Only the middle 16 by 16 pixels (8 to 23 on each axis) are set. The 8 pixel border
            // keeps the transparent black a new array starts with.
            const int size = 32, inset = 8;
            Color32[] px = new Color32[size * size];
            for (int y = inset; y < size - inset; y++)
            for (int x = inset; x < size - inset; x++)
                px[y * size + x] = new Color32(255, 255, 255, 255);
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // makeNoLongerReadable frees the CPU copy of the pixels, so the texture cannot be
            // written again. It is built once and kept in the static field.
            tex.Apply(false, true);
            stopSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), 100f);
            return stopSprite;
        }

        public bool IsOpen { get { return isOpen; } }

        void Start()
        {
            BuildUI();
            // Registered under the same key that Open passes to CloseOthers.
            UIMenuManager.Register("jukebox", () => isOpen, Close, transform as RectTransform);
        }

        public void Toggle()
        {
            if (isOpen) Close();
            else Open();
        }

        void Open()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            // Opening with no current room does nothing: no state change and no fade.
            if (gm == null || gm.CurrentRoomData == null || string.IsNullOrEmpty(gm.CurrentRoomData.id)) return;

            isOwner = gm.IsCurrentRoomOwner();
            // The shelf is re-read from the room on every open, and the genre filter starts at
            // All.
            ReadRoomDiscs();
            genreFilter = null;
            UIMenuManager.CloseOthers("jukebox");
            isOpen = true;
            cg.interactable = true;
            cg.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(cg, 0.12f));
            Rebuild();
            // The panel stays wherever it was last dragged, but never off this tab.
            DraggablePanel.ClampPanelToParent(panelRt, 8f);
        }

        void Close()
        {
            // Close can be asked for before BuildUI has made the canvas group.
            if (cg == null) return;
            // Stopped before hiding, so a preview never goes on playing with its strip out of
            // sight.
            StopPreview();
            isOpen = false;
            cg.interactable = false;
            cg.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(cg, 0.1f));
        }

        static JukeboxState RoomState
        {
            get { return JukeboxManager.Instance != null ? JukeboxManager.Instance.State : null; }
        }

        static string PlayingId()
        {
            JukeboxState s = RoomState;
            // Null when stopped or when the index is out of range, so callers treat both as
            // nothing playing.
            if (s == null || !s.playing || s.playlist == null || s.current_index < 0 || s.current_index >= s.playlist.Length) return null;
            return s.playlist[s.current_index];
        }

        void ReadRoomDiscs()
        {
            discs.Clear();
            JukeboxState s = RoomState;
            if (s == null || s.playlist == null) return;
            // discs never holds radio ids. They are dropped here and in Update the same way, so
            // the two lists compare like for like.
            foreach (string id in s.playlist)
                if (!RadioCatalog.IsRadio(id)) discs.Add(id);
        }

        // The inventory count has to be in the signature: buying a record while this
        // panel is open should make it appear in the left column.
        string Signature()
        {
            InventoryManager inv = InventoryManager.Instance;
            int owned = 0;
            if (inv != null)
                foreach (RecordCatalog.Record r in RecordCatalog.All)
                    if (inv.GetCount(r.id) > 0) owned++;
            // The fields, in order, are: the playing id or "-", how many different records are
            // owned, the owner flag, the previewed id or "-", and the disc ids. Buying another
            // copy of a record already owned leaves the count, and so the signature, unchanged.
            return (PlayingId() ?? "-") + "|" + owned + "|" + isOwner + "|" + (previewId ?? "-") + "|" + string.Join(",", discs);
        }

        void Update()
        {
            if (!isOpen) return;
            // Escape closes the panel and skips the rest of this frame's work.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

            RefreshNowPlaying();

            if (previewId != null)
            {
                // A preview that ran to its end is stopped here, so the strip hides and the row's
                // button turns back to Listen.
                if (PV_IsPlaying() == 0) { StopPreview(); Rebuild(); }
                else UpdateSeekBar();
            }

            // While the hold from a change made here lasts, the room's list is not adopted and the
            // signature cannot trigger a rebuild. This keeps a change still on its way from being
            // overwritten by the old list.
            if (Time.unscaledTime > syncHoldUntil)
            {
                // A different tab may have changed the list, or your own change did not
                // come back the way you expected: either way adopt the room's.
                JukeboxState s = RoomState;
                if (s != null && s.playlist != null)
                {
                    List<string> fromRoom = new List<string>();
                    foreach (string id in s.playlist)
                        if (!RadioCatalog.IsRadio(id)) fromRoom.Add(id);
                    // Replaced only when the lists differ, so an unchanged list does not cause a
                    // rebuild by itself.
                    if (JukeboxState.ListsDiffer(fromRoom.ToArray(), discs.ToArray()))
                    {
                        discs.Clear();
                        discs.AddRange(fromRoom);
                    }
                }
                if (Signature() != shownSignature) Rebuild();
            }
        }

        void RefreshNowPlaying()
        {
            JukeboxManager jb = JukeboxManager.Instance;
            MusicManager mm = MusicManager.Instance;
            string playingId = PlayingId();
            RecordCatalog.Record rec = playingId != null ? RecordCatalog.Get(playingId) : null;
            RadioCatalog.Station station = playingId != null ? RadioCatalog.Get(playingId) : null;

            // A radio station is checked first. Its sleeve sprite is left as it was and only
            // dimmed.
            if (station != null)
            {
                nowTitle.text = "The radio is on: " + station.name;
                nowSub.text = "Press Play here to switch back to the discs.";
                nowSleeve.color = new Color(1f, 1f, 1f, 0.15f);
                progressFill.fillAmount = 0f;
            }
            else if (rec != null)
            {
                nowTitle.text = rec.title;
                nowSub.text = "Now playing · " + rec.genre;
                nowSleeve.sprite = RecordCatalog.GetSleeveIcon(rec);
                nowSleeve.color = Color.white;
                double dur = mm != null ? mm.TrackDuration : 0;
                // A duration of one second or less counts as unknown and leaves the bar empty,
                // which also keeps the division away from zero. Example: 45 s into a 180 s track
                // fills a quarter.
                progressFill.fillAmount = (dur > 1 && jb != null) ? Mathf.Clamp01((float)(jb.EstimatedPosition / dur)) : 0f;
            }
            else
            {
                nowTitle.text = "Nothing is playing";
                nowSub.text = discs.Count == 0
                    ? (isOwner ? "Put a disc on the record player to start." : "The record player is empty.")
                    : (isOwner ? "Press Play to start the music." : "The room owner has not started the music.");
                nowSleeve.color = new Color(1f, 1f, 1f, 0.15f);
                progressFill.fillAmount = 0f;
            }

            // Set without notify, so mirroring the volume every frame never calls SetVolume back.
            if (mm != null && volumeSlider != null) volumeSlider.SetValueWithoutNotify(mm.Volume);
        }

        /// <summary>The whole panel tree is built here: one fullscreen root stretched over the tab, the glass panel inside it.</summary>
        void BuildUI()
        {
            RectTransform root = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(root);

            cg = gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false;

            var panelParts = GlassKit.Panel(transform, "JukeboxPanel", W, H, 44f, 0.5f);
            GameObject panel = panelParts.Item1;
            RectTransform panelTransform = panelParts.Item3;
            panelRt = panelTransform;
            panelTransform.anchorMin = panelTransform.anchorMax = new Vector2(1f, 1f);
            // With the pivot on the top edge, the height ApplyStripLayout adds extends the panel
            // downward while the header stays put.
            panelTransform.pivot = new Vector2(1f, 1f);
            panelTransform.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, -68f);

            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Record Player", Close, 44f).Item1, panelRt, "ui_pos_jukebox");

            // ----- Now playing -----
            RectTransform now = KitMain.Rect(panel.transform, "Now");
            KitMain.PinTop(now, 16f, 56f, 16f, 64f);
            var nowBg = now.gameObject.AddComponent<Image>();
            nowBg.sprite = GlassKit.ChipSprite; nowBg.type = Image.Type.Sliced; nowBg.raycastTarget = false;

            RectTransform sleeve = KitMain.Rect(now, "Sleeve");
            KitMain.PinTopLeft(sleeve, 10f, 10f, 44f, 44f);
            nowSleeve = sleeve.gameObject.AddComponent<Image>();
            nowSleeve.preserveAspect = true; nowSleeve.raycastTarget = false;
            // Needs at least one record in the catalog, since All[0] throws on an empty list. The
            // sprite is replaced once a record is shown.
            nowSleeve.sprite = RecordCatalog.GetSleeveIcon(RecordCatalog.All[0]);

            nowTitle = GlassKit.Label(now, "", 14.5f, GlassKit.Text, GlassKit.Weight.Bold);
            nowTitle.alignment = TextAlignmentOptions.TopLeft;
            nowTitle.textWrappingMode = TextWrappingModes.NoWrap;
            KitMain.MarkEllipsis(nowTitle);
            KitMain.PinTop(nowTitle.rectTransform, 64f, 9f, 220f, 20f);

            nowSub = GlassKit.Label(now, "", 12f, GlassKit.Muted, GlassKit.Weight.Regular);
            nowSub.alignment = TextAlignmentOptions.TopLeft;
            nowSub.textWrappingMode = TextWrappingModes.NoWrap;
            KitMain.MarkEllipsis(nowSub);
            KitMain.PinTop(nowSub.rectTransform, 64f, 30f, 220f, 16f);

            // Progress bar: filled by how far the playing track has come.
            RectTransform progTrack = KitMain.Rect(now, "Progress");
            KitMain.PinTop(progTrack, 64f, 51f, 220f, 4f);
            var progBg = progTrack.gameObject.AddComponent<Image>();
            progBg.color = new Color(1f, 1f, 1f, 0.10f); progBg.raycastTarget = false;

            RectTransform progFillRt = KitMain.Rect(progTrack, "Fill");
            CafeCanvasUI.StretchFill(progFillRt);
            progressFill = progFillRt.gameObject.AddComponent<Image>();
            progressFill.sprite = CafeCanvasUI.WhiteSprite; progressFill.color = GlassKit.Amber;
            progressFill.type = Image.Type.Filled; progressFill.fillMethod = Image.FillMethod.Horizontal;
            progressFill.fillAmount = 0f; progressFill.raycastTarget = false;

            // The transport buttons (Play or Stop, and Next), filled in by Rebuild.
            transport = KitMain.Rect(now, "Transport");
            transport.anchorMin = new Vector2(1f, 0f); transport.anchorMax = new Vector2(1f, 1f);
            transport.pivot = new Vector2(1f, 0.5f);
            transport.offsetMin = new Vector2(-206f, 14f); transport.offsetMax = new Vector2(-10f, -14f);
            var trHl = CafeCanvasUI.AddHorizontalLayout(transport.gameObject, 6f, true, true);
            trHl.childAlignment = TextAnchor.MiddleRight;

            BuildPreviewStrip(panel.transform);

            // ----- Volume -----
            // This player's own volume: it changes only what they hear and is shared
            // with nobody.
            RectTransform volRow = KitMain.Rect(panel.transform, "Volume");
            volRt = volRow;
            KitMain.PinTop(volRow, 16f, 128f, 16f, 22f);
            TextMeshProUGUI volLabel = GlassKit.Label(volRow, "My volume (only for me)", 11.5f,
                GlassKit.Muted, GlassKit.Weight.Regular);
            volLabel.alignment = TextAlignmentOptions.MidlineLeft;
            KitMain.PinTopLeft(volLabel.rectTransform, 0f, 0f, 150f, 22f);

            volumeSlider = BuildSlider(volRow, 156f, 180f);
            // The listener is added after BuildSlider has set the starting value, so building the
            // panel does not call SetVolume.
            volumeSlider.onValueChanged.AddListener(v => MusicManager.Instance?.SetVolume(v));

            // ----- Two columns: your discs on the left, the player's on the right -----
            float ColumnW = 255f;
            RectTransform left = KitMain.Rect(panel.transform, "Left");
            left.anchorMin = new Vector2(0f, 0f); left.anchorMax = new Vector2(0f, 1f);
            left.pivot = new Vector2(0f, 1f);
            // Two 255 wide columns with 17 at each side of the 560 panel span 17 to 272 and 288 to
            // 543, leaving a 16 gap. The top at 158 sits just under the volume row, which ends at
            // 150.
            left.offsetMin = new Vector2(17f, 40f); left.offsetMax = new Vector2(17f + ColumnW, -158f);
            leftColumn = left.gameObject;
            leftRt = left;

            leftTitle = GlassKit.CapsLabel(left, "Your discs");
            KitMain.PinTop(leftTitle.rectTransform, 0f, 0f, 0f, 16f);
            genreVp = KitMain.Rect(left, "Genres");
            KitMain.PinTop(genreVp, 0f, 22f, 0f, 28f);
            // A top of 56 leaves room for the title and one 28 high chip row at 22, plus a 6 gap.
            // A bottom of 40 clears the 32 high shop button.
            leftList = KitMain.ScrollBody(left, "List", top: 56f, bottom: 40f).Item3;
            // Two levels up from the list's content. BuildGenreChips moves this object's top to
            // fit the chip rows.
            leftScrollRoot = leftList.parent.parent as RectTransform;
            ListLayout(leftList);

            // Opens the room shop on its Music tab: the only way to a disc you do
            // not have.
            RectTransform shopBtn = GlassKit.Btn(left, "Get more discs",
                    () => { var bs = FindFirstObjectByType<BeanShopUI>(); if (bs != null) bs.OpenRecords(); }, 'c', "kit-music", 32f, true)
                .Item1.transform as RectTransform;
            shopBtn.anchorMin = new Vector2(0f, 0f); shopBtn.anchorMax = new Vector2(1f, 0f);
            shopBtn.pivot = new Vector2(0.5f, 0f);
            shopBtn.offsetMin = new Vector2(0f, 0f); shopBtn.offsetMax = new Vector2(0f, 32f);

            RectTransform right = KitMain.Rect(panel.transform, "Right");
            rightColumn = right;
            right.anchorMin = new Vector2(1f, 0f); right.anchorMax = new Vector2(1f, 1f);
            right.pivot = new Vector2(1f, 1f);
            right.offsetMin = new Vector2(-17f - ColumnW, 40f); right.offsetMax = new Vector2(-17f, -158f);

            rightTitle = GlassKit.CapsLabel(right, "On the record player");
            KitMain.PinTop(rightTitle.rectTransform, 0f, 0f, 0f, 16f);
            rightList = KitMain.ScrollBody(right, "List", top: 22f).Item3;
            ListLayout(rightList);

            // ----- Footer -----
            hintLabel = GlassKit.Label(panel.transform, "", 11.5f, GlassKit.Muted, GlassKit.Weight.Regular);
            hintLabel.alignment = TextAlignmentOptions.MidlineLeft;
            hintLabel.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform hr = hintLabel.rectTransform;
            hr.anchorMin = new Vector2(0f, 0f); hr.anchorMax = new Vector2(1f, 0f); hr.pivot = new Vector2(0.5f, 0f);
            hr.offsetMin = new Vector2(17f, 10f); hr.offsetMax = new Vector2(-17f, 32f);
        }

        /// <summary>
        /// The preview strip, built once and hidden until a preview starts. It
        /// carries the whole preview - what is playing, how far along, stop - and
        /// while it is shown the panel grows by the strip's height and the rows
        /// below it move down.
        /// </summary>
        void BuildPreviewStrip(Transform panel)
        {
            stripRt = KitMain.Rect(panel, "PreviewStrip");
            KitMain.PinTop(stripRt, 16f, 124f, 16f, StripH);
            var bg = stripRt.gameObject.AddComponent<Image>();
            bg.sprite = GlassKit.ChipSprite; bg.type = Image.Type.Sliced; bg.raycastTarget = true;
            bg.color = new Color(1f, 0.72f, 0.42f, 0.35f);

            RectTransform sleeve = KitMain.Rect(stripRt, "Sleeve");
            KitMain.PinTopLeft(sleeve, 10f, 6f, 34f, 34f);
            stripSleeve = sleeve.gameObject.AddComponent<Image>();
            stripSleeve.preserveAspect = true; stripSleeve.raycastTarget = false;

            stripTitle = GlassKit.Label(stripRt, "", 13f, GlassKit.Text, GlassKit.Weight.Bold);
            stripTitle.alignment = TextAlignmentOptions.TopLeft;
            stripTitle.textWrappingMode = TextWrappingModes.NoWrap;
            KitMain.MarkEllipsis(stripTitle);
            KitMain.PinTop(stripTitle.rectTransform, 52f, 6f, 48f, 18f);

            // A reminder that the preview is local.
            TextMeshProUGUI space = GlassKit.Label(stripRt, "Only you hear this", 10.5f, GlassKit.Muted, GlassKit.Weight.Regular);
            space.alignment = TextAlignmentOptions.TopLeft;
            space.textWrappingMode = TextWrappingModes.NoWrap;
            KitMain.PinTop(space.rectTransform, 52f, 24f, 48f, 14f);

            var (stopBtn, _, stopImg) = GlassKit.IconButton(stripRt, "play", () => { StopPreview(); Rebuild(); },
                28f, "Stop", tint: GlassKit.Amber);
            stopImg.sprite = StopSprite(); stopImg.color = GlassKit.Amber;
            RectTransform stopRt = stopBtn.transform as RectTransform;
            stopRt.anchorMin = new Vector2(1f, 1f); stopRt.anchorMax = new Vector2(1f, 1f);
            stopRt.pivot = new Vector2(1f, 1f);
            stopRt.anchoredPosition = new Vector2(-10f, -6f); stopRt.sizeDelta = new Vector2(28f, 28f);

            // The same slider the panel's own volume uses, so dragging and keys are
            // built as well.
            Slider seek = BuildSlider(stripRt, 0f, 100f);
            RectTransform seekRt = seek.transform as RectTransform;
            // Along the bottom of the strip, on the timecode's row.
            seekRt.anchorMin = new Vector2(0f, 0f); seekRt.anchorMax = new Vector2(1f, 0f);
            seekRt.pivot = new Vector2(0.5f, 0f);
            seekRt.offsetMin = new Vector2(12f, 6f);
            seekRt.offsetMax = new Vector2(-96f, 26f);
            // Clear but hit-testable: a slider only takes presses on a graphic it
            // can hit-test.
            Image seekGrab = seek.gameObject.AddComponent<Image>();
            seekGrab.color = new Color(0f, 0f, 0f, 0f);
            seekGrab.raycastTarget = true;
            // BuildSlider gave this slider the volume's value. It is reset to 0 without notify,
            // before any seek listener exists.
            seek.minValue = 0f; seek.maxValue = 1f; seek.SetValueWithoutNotify(0f);
            UnityEngine.EventSystems.EventTrigger seekTrig = seek.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            AddTrigger(seekTrig, UnityEngine.EventSystems.EventTriggerType.PointerDown, () => seekPressed = true);
            AddTrigger(seekTrig, UnityEngine.EventSystems.EventTriggerType.PointerUp, () => seekPressed = false);
            // Only a user's drag or key press reaches here, because the polling and
            // ApplyStripLayout set the value without notify. Nothing is sought unless a preview is
            // running and its length is known.
            seek.onValueChanged.AddListener(v => {
                double d = PV_Duration();
                if (previewId != null && d > 0) PV_Seek(v * d);
            });

            TextMeshProUGUI time = GlassKit.Label(stripRt, "0:00 / --:--", 11f, GlassKit.Muted, GlassKit.Weight.Regular);
            // Right and middle at once, so the figures end where the seek row ends.
            time.alignment = TextAlignmentOptions.MidlineRight;
            time.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform timeRt = time.rectTransform;
            timeRt.anchorMin = new Vector2(1f, 0f); timeRt.anchorMax = new Vector2(1f, 0f); timeRt.pivot = new Vector2(1f, 0f);
            // Wide enough for the full "1:23 / 2:01" within the strip.
            timeRt.offsetMin = new Vector2(-92f, 6f); timeRt.offsetMax = new Vector2(-10f, 26f);
            seekSlider = seek;
            seekLabel = time;
            stripRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the strip, pushes the lists down by its height when it
        /// opens, and keeps the sleeve and title matching the disc on offer.
        /// </summary>
        void ApplyStripLayout()
        {
            RecordCatalog.Record rec = previewId != null ? RecordCatalog.Get(previewId) : null;
            // The strip shows only when the previewed id is a record the catalog knows.
            if (stripRt.gameObject.activeSelf != (rec != null))
            {
                stripRt.gameObject.SetActive(rec != null);
                seekPressed = false;
                nextSeekPoll = 0f;
                // When the strip appears or hides, the press state is reset and the next poll
                // falls due at once. A newly shown bar starts at zero.
                if (rec != null) seekSlider.SetValueWithoutNotify(0f);
            }
            float shift = rec != null ? StripH + StripGap : 0f;
            if (rec != null)
            {
                stripTitle.text = "Preview: " + rec.title;
                stripSleeve.sprite = RecordCatalog.GetSleeveIcon(rec);
            }
            // The panel grows by the difference from what was applied last, so repeated calls add
            // nothing. Showing the strip adds 68 (62 + 6), and hiding it takes the same 68 back.
            if (!Mathf.Approximately(shift, appliedShift))
            {
                // Grow the panel by the strip's height so the lists below keep
                // their size.
                panelRt.sizeDelta = new Vector2(panelRt.sizeDelta.x, panelRt.sizeDelta.y + shift - appliedShift);
                appliedShift = shift;
            }
            // These are absolute positions worked from the base values, so calling this on every
            // Rebuild never drifts. With the strip shown, the volume row moves from 128 to 196 and
            // the columns' tops from 158 to 226.
            KitMain.PinTop(volRt, 16f, 128f + shift, 16f, 22f);
            leftRt.offsetMax = new Vector2(leftRt.offsetMax.x, -(158f + shift));
            rightColumn.offsetMax = new Vector2(rightColumn.offsetMax.x, -(158f + shift));
        }

        /// <summary>Vertical list with top-to-bottom rows, the pattern every long list in the design uses.</summary>
        static void ListLayout(RectTransform content)
        {
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 8, 0, 6);
            layout.spacing = 4f;
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
        }

        /// <summary>The volume slider: a pill-ish track with an amber fill and handle, wired to a real Slider.</summary>
        static Slider BuildSlider(RectTransform parent, float x, float width)
        {
            RectTransform root = KitMain.Rect(parent, "Slider");
            KitMain.PinTopLeft(root, x, 2f, width, 18f);

            RectTransform track = KitMain.Rect(root, "Bg");
            track.anchorMin = new Vector2(0f, 0.38f); track.anchorMax = new Vector2(1f, 0.62f);
            track.offsetMin = track.offsetMax = Vector2.zero;
            var trackImg = track.gameObject.AddComponent<Image>();
            trackImg.color = new Color(1f, 1f, 1f, 0.12f);

            RectTransform fillArea = KitMain.Rect(root, "FillArea");
            fillArea.anchorMin = new Vector2(0f, 0.38f); fillArea.anchorMax = new Vector2(1f, 0.62f);
            fillArea.offsetMin = new Vector2(0, 0); fillArea.offsetMax = new Vector2(-6, 0);
            RectTransform fill = KitMain.Rect(fillArea, "Fill");
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            var fillImg = fill.gameObject.AddComponent<Image>();
            fillImg.color = GlassKit.Amber;

            RectTransform handleArea = KitMain.Rect(root, "HandleArea");
            CafeCanvasUI.StretchFill(handleArea);
            // Insets of 6, half the 12 wide handle, keep the handle inside the slider at 0 and at
            // 1.
            handleArea.offsetMin = new Vector2(6, 0); handleArea.offsetMax = new Vector2(-6, 0);
            RectTransform handle = KitMain.Rect(handleArea, "Handle");
            handle.sizeDelta = new Vector2(12, 0);
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.sprite = GlassKit.ChipSprite; handleImg.type = Image.Type.Sliced;
            handleImg.color = Color.white;

            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill; slider.handleRect = handle;
            slider.targetGraphic = handleImg;
            slider.minValue = 0f; slider.maxValue = 1f;
            // Falls back to 0.3 when there is no MusicManager yet.
            slider.value = MusicManager.Instance != null ? MusicManager.Instance.Volume : 0.3f;
            return slider;
        }

        static void Clear(Transform t)
        {
            // Runs backwards because each immediate destroy removes a child and shifts the indices
            // above it. Destroying at once, not at frame end, keeps the old rows out of the layout
            // the new ones join in the same pass.
            for (int i = t.childCount - 1; i >= 0; i--) Object.DestroyImmediate(t.GetChild(i).gameObject);
        }

        void Rebuild()
        {
            Clear(leftList); Clear(rightList); Clear(transport);
            JukeboxManager jb = JukeboxManager.Instance;
            InventoryManager inv = InventoryManager.Instance;
            string playingId = PlayingId();
            bool recordPlaying = playingId != null && !RadioCatalog.IsRadio(playingId);

            // ----- Transport -----
            // Play and Stop belong to the room's owner only; a visitor's panel has
            // no button for them at all rather than a lock.
            if (isOwner)
            {
                if (recordPlaying)
                {
                    // Each room change made here starts the hold before it is sent.
                    TransportButton("Stop", () => { Hold(); jb?.Stop(); }, primary: false);
                }
                else if (discs.Count > 0)
                {
                    // Play starts from the top of the player's list.
                    TransportButton("Play", () => { PlayDisc(discs[0]); }, primary: true);
                }
            }
            // Next is not offered while the room state's looping flag is set. Otherwise anyone can
            // skip when more than one disc is on, visitors included.
            bool radioWon = jb != null && jb.State != null && jb.State.looping;
            if (recordPlaying && discs.Count > 1 && !radioWon)
            {
                TransportButton("Next", () => { Hold(); jb?.Skip(); }, primary: false);
            }

            // A visitor's panel has no shelf to show, so the remaining column takes
            // the panel's width instead of sitting against its left edge.
            leftColumn.SetActive(isOwner);
            float ColumnW = 255f;
            // For a visitor the column spans 526, from 17 to 543: the full panel width less the
            // two margins.
            rightColumn.offsetMin = new Vector2(isOwner ? -17f - ColumnW : -(17f + 526f), 40f);
            ApplyStripLayout();

            // ----- Left: your discs -----
            // Discs you do not have are not listed at all, and there is no price
            // link - buying is one place only, the Music tab of the room shop.
            if (isOwner)
            {
                List<RecordCatalog.Record> owned = new List<RecordCatalog.Record>();
                List<string> ownedGroups = new List<string>();
                int ownedCount = 0;
                foreach (RecordCatalog.Record r in RecordCatalog.All)
                {
                    if (inv == null || inv.GetCount(r.id) <= 0) continue;
                    ownedCount++;
                    if (!ownedGroups.Contains(r.Group)) ownedGroups.Add(r.Group);
                    // ownedCount counts every owned record, on the player or not, so the messages
                    // below can tell "no discs" from "all already on the player".
                    if (!discs.Contains(r.id)) owned.Add(r);
                }
                // Fixed order: whatever turn the discs were bought in must not
                // shuffle the tabs.
                ownedGroups.Sort((a, b) =>
                    System.Array.IndexOf(RecordCatalog.Groups, a) - System.Array.IndexOf(RecordCatalog.Groups, b));
                // A filter for a genre no longer owned falls back to All.
                if (genreFilter != null && !ownedGroups.Contains(genreFilter)) genreFilter = null;
                BuildGenreChips(ownedGroups);
                int shown = 0;
                foreach (RecordCatalog.Record r in owned)
                {
                    if (genreFilter != null && r.Group != genreFilter) continue;
                    shown++;
                    string id = r.id;
                    Row(leftList, r, number: null, isPlaying: false, action: "Add", onAction: () => Add(id),
                        null, null, () => TogglePreview(id), previewId == id);
                }
                leftTitle.text = "Your discs";
                if (ownedCount == 0) Line(leftList, "You have no discs yet.");
                else if (shown == 0) Line(leftList, "All your discs are on the record player.");
            }
            else
            {
                // For a visitor the chip rows are torn down, so none are left over from an owner's
                // view.
                genreTabs.Clear();
                Clear(genreVp);
            }

            // ----- Right: what is on the player -----
            rightTitle.text = $"On the record player ({discs.Count}/{MaxDiscs})";
            if (discs.Count == 0)
                Line(rightList, isOwner ? "Empty. Click Add on a disc to put it in." : "The record player is empty.");
            for (int i = 0; i < discs.Count; i++)
            {
                RecordCatalog.Record rec = RecordCatalog.Get(discs[i]);
                // An id the catalog does not know gets no row but keeps its place, so the shown
                // numbers skip it.
                if (rec == null) continue;
                // Copied out because the lambdas below would otherwise share the loop counter i,
                // which ends equal to discs.Count.
                string id = discs[i];
                bool isPlaying = (id == playingId);
                if (isOwner)
                    Row(rightList, rec, number: (i + 1) + ".", isPlaying: isPlaying,
                        action: isPlaying ? null : "Play", onAction: () => { PlayDisc(id); },
                        action2: "Take out", onAction2: () => Remove(id));
                else
                    // No Play button to press: the disc playing is highlighted in
                    // amber, so the visitor still sees what is on.
                    Row(rightList, rec, number: (i + 1) + ".", isPlaying: isPlaying,
                        action: null, onAction: null, null, null);
            }

            hintLabel.text = isOwner
                ? "The discs on the record player play in order, on repeat, for everyone in the room."
                : (radioWon ? "The cafe picks the music in public rooms. Your volume slider is only for you."
                            : "The room owner chooses the discs. Everyone can skip to the next one.");
            // Taken last, after every part has been rebuilt, so Update sees a match until
            // something changes.
            shownSignature = Signature();
        }

        void TransportButton(string text, UnityEngine.Events.UnityAction onClick, bool primary)
        {
            GameObject btn = GlassKit.Btn(transport, text, onClick, primary ? 'p' : 'c', tall: 36f).Item1;
            var le = btn.GetOrAdd<LayoutElement>();
            le.preferredWidth = 92f; le.flexibleWidth = 0f;
        }

        static void Line(Transform parent, string text)
        {
            TextMeshProUGUI t = GlassKit.Label(parent, text, 12f, GlassKit.Muted, GlassKit.Weight.Regular);
            t.alignment = TextAlignmentOptions.TopLeft;
            t.textWrappingMode = TextWrappingModes.Normal;
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 34f;
        }

        static void Row(Transform parent, RecordCatalog.Record r, string number, bool isPlaying,
                        string action, UnityEngine.Events.UnityAction onAction, string action2, UnityEngine.Events.UnityAction onAction2,
                        UnityEngine.Events.UnityAction onPreview = null, bool previewing = false)
        {
            RectTransform row = KitMain.Rect(parent, "Row_" + r.id);
            var bg = row.gameObject.AddComponent<Image>();
            bg.sprite = GlassKit.ChipSprite; bg.type = Image.Type.Sliced;
            bg.color = isPlaying ? new Color(1f, 0.72f, 0.42f, 0.9f) : new Color(1f, 1f, 1f, 0.55f);
            bg.raycastTarget = false;
            var rowHl = CafeCanvasUI.AddHorizontalLayout(row.gameObject, 6f, false, true);
            rowHl.padding = new RectOffset(6, 6, 4, 4);
            rowHl.childAlignment = TextAnchor.MiddleLeft;
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

            if (number != null)
            {
                TextMeshProUGUI n = GlassKit.Label(row, number, 12f, GlassKit.Muted, GlassKit.Weight.Bold);
                n.alignment = TextAlignmentOptions.MidlineRight;
                n.gameObject.AddComponent<LayoutElement>().preferredWidth = 18f;
            }

            RectTransform sl = KitMain.Rect(row, "Sleeve");
            var slImg = sl.gameObject.AddComponent<Image>();
            slImg.sprite = RecordCatalog.GetSleeveIcon(r); slImg.preserveAspect = true; slImg.raycastTarget = false;
            sl.gameObject.AddComponent<LayoutElement>().preferredWidth = 30f;

            RectTransform textCol = KitMain.Rect(row, "Text");
            var textVl = CafeCanvasUI.AddVerticalLayout(textCol.gameObject, 0f, 0f, 2f, 2f, 0f);
            textVl.childControlHeight = true; textVl.childForceExpandHeight = false;
            textVl.childAlignment = TextAnchor.MiddleLeft;
            LayoutElement textLe = textCol.gameObject.AddComponent<LayoutElement>();
            textLe.flexibleWidth = 1f;
            textLe.minWidth = 40f;   // two actions now; the title may ellipsis rather than push them off the shelf

            TextMeshProUGUI title = GlassKit.Label(textCol, r.title, 12.5f, isPlaying ? GlassKit.Amber : GlassKit.Text, GlassKit.Weight.Bold);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;
            TextMeshProUGUI sub = GlassKit.Label(textCol, isPlaying ? "Playing · " + r.genre : r.genre, 11f, GlassKit.Muted, GlassKit.Weight.Regular);
            sub.textWrappingMode = TextWrappingModes.NoWrap;
            sub.overflowMode = TextOverflowModes.Ellipsis;

            // A local preview of the disc: it reads no room state and sends nothing.
            if (onPreview != null)
            {
                var (pb, _, pimg) = GlassKit.IconButton(row, "play", onPreview, 28f,
                    tip: previewing ? "Stop" : "Listen",
                    tint: previewing ? GlassKit.Amber : (Color?)null);
                if (previewing) { pimg.sprite = StopSprite(); pimg.color = GlassKit.Amber; }
                var ple = pb.GetOrAdd<LayoutElement>();
                ple.preferredWidth = 28f; ple.flexibleWidth = 0f;
            }

            if (action != null)
            {
                GameObject b = GlassKit.Btn(row, action, onAction, 'c', tall: 28f).Item1;
                var le = b.GetOrAdd<LayoutElement>();
                le.preferredWidth = 50f; le.flexibleWidth = 0f;
            }
            if (action2 != null)
            {
                // An asset glyph where the word used to stand; the word stays the
                // hover tip so the button is never unlabelled.
                GameObject b = GlassKit.IconButton(row, "kit-x", onAction2, 28f, tip: action2).Item1;
                var le = b.GetOrAdd<LayoutElement>();
                le.preferredWidth = 28f; le.flexibleWidth = 0f;
            }
        }

        /// <summary>Just the genres the player actually owns, in the catalog's
        /// fixed order with "All" first. Wraps onto more rows when the width
        /// wants them.</summary>
        void BuildGenreChips(List<string> groups)
        {
            Clear(genreVp);
            genreTabs.Clear();
            genreVp.gameObject.SetActive(groups.Count > 0);
            if (groups.Count == 0) return;

            List<string> labels = new List<string> { "All" };
            labels.AddRange(groups);
            int selected = genreFilter == null ? 0 : groups.IndexOf(genreFilter) + 1;
            float rowInner = 251f;   // room for chips across the column

            // The width each chip's own label wants, read off one throwaway
            // label, so the chips can be packed into rows.
            TextMeshProUGUI measure = GlassKit.Label(genreVp, "", 11f, GlassKit.Muted, GlassKit.Weight.SemiBold);
            measure.textWrappingMode = TextWrappingModes.NoWrap;
            float[] chipW = new float[labels.Count];
            for (int i = 0; i < labels.Count; i++)
                chipW[i] = Mathf.Ceil(measure.GetPreferredValues(labels[i]).x) + 10f;
            Object.DestroyImmediate(measure.gameObject);

            List<List<int>> rows = new List<List<int>> { new List<int>() };
            float rowUsed = 0f;
            for (int i = 0; i < labels.Count; i++)
            {
                // The 4 is the gap before every chip except the first on a row.
                float need = chipW[i] + (rows[rows.Count - 1].Count > 0 ? 4f : 0f);
                // The first chip of a row is always placed, even if it is wider than the row.
                // Example: chips of 40, 60 and 70 fill 40, 104 and 178; an 80 would need 262, so
                // it opens a second row.
                if (rowUsed + need > rowInner && rows[rows.Count - 1].Count > 0)
                {
                    rows.Add(new List<int>());
                    rowUsed = 0f;
                    need = chipW[i];
                }
                rows[rows.Count - 1].Add(i);
                rowUsed += need;
            }
            for (int r = 0; r < rows.Count; r++)
            {
                List<int> ids = rows[r];
                string[] text = new string[ids.Count];
                for (int j = 0; j < ids.Count; j++) text[j] = labels[ids[j]];
                List<int> captured = ids;
                KitMain.TabBar chips = KitMain.Tabs(genreVp, text, k =>
                {
                    // k is the position within this row. captured maps it back to the index among
                    // all labels, where 0 is All.
                    int i = captured[k];
                    genreFilter = i == 0 ? null : groups[i - 1];
                    Rebuild();
                }, 4f, 11f, 10f);
                RectTransform row = chips.Root;
                row.anchorMin = new Vector2(0f, 1f);
                row.anchorMax = new Vector2(0f, 1f);
                row.pivot = new Vector2(0f, 1f);
                row.anchoredPosition = new Vector2(0f, -r * ChipRowH);
                ContentSizeFitter fit = row.gameObject.AddComponent<ContentSizeFitter>();
                fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                // selected counts over all labels, and IndexOf turns it into this row's position.
                // That is -1 on every row that does not hold it.
                chips.Select(ids.IndexOf(selected));
                genreTabs.Add(chips);
            }
            // Rows are 29 apart, less 1: one row gives 28, the height BuildUI starts with, and two
            // give 57. The list's top then sits at 22 + vpH + 6, which is 56 for one row and 85
            // for two.
            float vpH = rows.Count * ChipRowH - 1f;
            KitMain.PinTop(genreVp, 0f, 22f, 0f, vpH);
            leftScrollRoot.offsetMax = new Vector2(leftScrollRoot.offsetMax.x, -(22f + vpH + 6f));
        }

        void Hold()
        {
            // Four seconds from the latest change made here.
            syncHoldUntil = Time.unscaledTime + 4f;
        }

        void Say(string title, string sub)
        {
            ToastNotificationUI toast = FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null) toast.ShowToast("music", title, sub, GlassKit.Amber);
        }

        void Apply(string playId)
        {
            JukeboxManager jb = JukeboxManager.Instance;
            if (jb == null) return;
            string[] ids = discs.ToArray();
            // Taken before the request so the callback can tell a newly chosen disc from the one
            // the room was already hearing.
            string wasPlaying = PlayingId();
            Hold();
            jb.SetPlaylist(ids, ok =>
            {
                if (!ok) { Say("Could not change the music", "Please try again."); return; }
                // ids is the snapshot that was sent, so the index matches the list the room got
                // even if discs changes before the reply. A disc that was already playing is not
                // restarted.
                int idx = playId != null ? System.Array.IndexOf(ids, playId) : -1;
                if (idx >= 0 && playId != wasPlaying) jb.Play(idx);
            });
            // The new list is shown at once. If the request fails, only a toast says so, and the
            // room's list is adopted again once the hold runs out.
            Rebuild();
        }

        void PlayDisc(string recordId)
        {
            JukeboxManager jb = JukeboxManager.Instance;
            int idx = discs.IndexOf(recordId);
            if (jb == null || idx < 0) return;
            Hold();
            // idx is taken before the request and refers to the list sent with it. There is no
            // Rebuild here: the rows follow once the hold ends and the signature changes.
            jb.SetPlaylist(discs.ToArray(), ok => { if (ok) jb.Play(idx); });
        }

        void Add(string recordId)
        {
            // A disc already on the player is ignored, so this path never adds a duplicate.
            if (discs.Contains(recordId)) return;
            // Adding ends any preview, including a preview of the disc being added.
            StopPreview();
            // Ten discs at most; past that nothing is added and nothing is sent.
            if (discs.Count >= MaxDiscs) { Say("The record player is full", $"It holds {MaxDiscs} discs. Take one out first."); return; }

            string playId = PlayingId();           // keep the room listening to what it was
            // A radio id is never in discs, so it cannot be kept playing through Apply.
            if (RadioCatalog.IsRadio(playId)) playId = null;
            discs.Add(recordId);
            // Keeps the current disc going. If nothing was playing, only the first disc put on an
            // empty player starts by itself; adding a second disc to a silent player starts
            // nothing.
            Apply(playId ?? (discs.Count == 1 ? recordId : null));
        }

        void Remove(string recordId)
        {
            string playId = PlayingId();
            discs.Remove(recordId);
            // Taking out the playing disc moves the room to the first disc left, and taking out
            // the last one plays nothing.
            if (playId == recordId) playId = discs.Count > 0 ? discs[0] : null;
            // Radio ids are never in discs, so Apply could not find one to play; null asks Apply
            // to play nothing.
            if (RadioCatalog.IsRadio(playId)) playId = null;
            Apply(playId);
        }
    }
}
