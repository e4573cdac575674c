/*
 * Shows a top-right sound chip that opens a popup with what the jukebox is playing, who chooses
 * it, and mute and volume controls that drive MusicManager. Start builds the chip and popup, then
 * registers with UIMenuManager under "music"; OpenPopup uses that same key to close other menus
 * first. Update polls MusicManager and JukeboxManager every frame to swap the chip glyph, refresh
 * the labels, show a hint when playback waits for a user gesture, and close on Escape. Mute state
 * lives here: isMuted and savedVolume let ToggleMute restore the earlier level, and the slider
 * listener clears the mute when the user drags above zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Audio;

namespace NorsaVia.UI
{
    public class MusicControlUI : MonoBehaviour
    {
        /// <summary>
        /// Found lazily in Update with FindFirstObjectByType, and searched for again only while it
        /// is still null.
        /// </summary>
        private GameManager gmHint;

        private bool isOpen = false;

        private GameObject popupRoot;
        private RectTransform popupPanelRt;
        private CanvasGroup popupCG;

        private TextMeshProUGUI trackLabel;
        private TextMeshProUGUI gestureHint;
        private LayoutElement hintLe;
        private Image muteIcon;
        private Slider volumeSlider;
        /// <summary>
        /// MusicManager only ever sees a volume of 0, so this flag is the sole record that the
        /// silence came from the mute button.
        /// </summary>
        private bool isMuted = false;
        /// <summary>
        /// Level restored on unmute, overwritten at each mute and at each slider change above zero;
        /// if the volume was already 0 when muting, unmuting restores 0.
        /// </summary>
        private float savedVolume = 0.3f;
        private TextMeshProUGUI sourceLabel;
        private TextMeshProUGUI sourceHint;
        /// <summary>
        /// Recomputed every frame in Update and reset to false whenever the jukebox is not playing
        /// a record id.
        /// </summary>
        private bool onRadio;

        private Image topIcon;
        /// <summary>
        /// Mirrors the glyph on the chip so UIIcons.Set runs only when silence changes; IsSilent
        /// exposes it.
        /// </summary>
        private bool slashShown = false;

        /// <summary>
        /// Wording follows PhoneLayout.TouchPhone each time it is read, so hints switch when the
        /// layout mode does.
        /// </summary>
        private static string RightClickWord => PhoneLayout.TouchPhone ? "Press and hold" : "Right-click";
        private static string GestureHintText => PhoneLayout.TouchPhone ? "Tap to start music" : "Click to start music";

        void Start()
        {
            BuildUI();
            UIMenuManager.Register("music", () => isOpen, ClosePopup, transform as RectTransform);
        }

        public bool IsOpen => isOpen;

        public bool IsSilent => slashShown;

        public void Toggle()
        {
            TogglePopup();
        }

        void Update()
        {
            MusicManager mm = MusicManager.Instance;
            // Volumes at or below 0.001 count as silent even when not muted, so a slider dragged
            // to zero shows the crossed glyph; with no MusicManager only the mute flag counts.
            bool silent = isMuted || (mm != null && mm.Volume <= 0.001f);
            if (topIcon != null && silent != slashShown)
            {
                slashShown = silent;
                UIIcons.Set(topIcon, silent ? "volume-x" : "volume-2");
            }
            if (topIcon != null)
            {
                // The colour is assigned only when it differs, amber while the popup is open.
                Color want = isOpen ? GlassKit.AmberHover : GlassKit.Muted;
                if (topIcon.color != want) topIcon.color = want;
            }

            if (trackLabel != null)
            {
                // Record or station currently playing on the jukebox.
                string playing = null;
                JukeboxManager jm = JukeboxManager.Instance;
                if (jm != null && jm.IsPlaying && jm.CurrentRecordId != null)
                {
                    // Names resolve in order: a catalog station, then a plain "Radio" for a radio
                    // id without an entry, then the record title, and finally the raw id.
                    RadioCatalog.Station station = RadioCatalog.Get(jm.CurrentRecordId);
                    onRadio = RadioCatalog.IsRadio(jm.CurrentRecordId);
                    if (station != null) playing = station.name;
                    else if (onRadio) playing = "Radio";
                    else { RecordCatalog.Record c = RecordCatalog.Get(jm.CurrentRecordId); playing = c != null ? c.title : jm.CurrentRecordId; }
                }
                else onRadio = false;
                if (sourceLabel != null) sourceLabel.text = onRadio ? "Radio" : "Record Player";
                if (gmHint == null) gmHint = FindFirstObjectByType<GameManager>();
                // Non-owners are told the room owner chooses; owners get the right-click or hold
                // instruction for the radio or the record player.
                bool owner = gmHint != null && gmHint.IsCurrentRoomOwner();
                if (sourceHint != null)
                    sourceHint.text = !owner
                        ? "Chosen by the room owner"
                        : (onRadio ? $"{RightClickWord} the radio to change the station" : $"{RightClickWord} the record player to queue records");

                // While muted the name gets a suffix, so a playing title "Blue" shows as "Blue
                // (Muted)".
                trackLabel.text = playing != null ? (isMuted ? playing + " (Muted)" : playing) : "Nothing is playing";
            }
            if (gestureHint != null)
            {
                MusicManager mmHint = MusicManager.Instance;
                bool gestureBlocked = mmHint != null && mmHint.NeedsUserGesture;
                gestureHint.text = gestureBlocked ? GestureHintText : "";
                // Height drops to 0 when no gesture is needed, so the vertical layout closes the
                // gap left by the empty hint.
                if (hintLe != null) hintLe.preferredHeight = gestureBlocked ? 20f : 0f;
            }
            // Escape only acts while the popup is open.
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) ClosePopup();
        }

        // ═══════════════════════════════════════════════════════════════════════
        // MIDNIGHT GLASS BINDING
        // ═══════════════════════════════════════════════════════════════════════

        private void BuildUI()
        {
            // Anchor and pivot both sit at the top-right corner, so the anchored position places
            // the 36 by 36 chip 190 pixels left of and 14 below that corner until PhoneLayout
            // repositions it.
            RectTransform rt = GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(36f, 36f);
            rt.anchoredPosition = new Vector2(-190f, -14f);

            // Sound chip: the speaker glyph, crossed out when the room is silent
            Image chip = MidnightGlassUI.GlassFill(rt, 10, false);
            // Clicks on the glass fill toggle the popup; the transition is off so the button adds
            // no tint of its own.
            Button cb = gameObject.AddComponent<Button>();
            cb.targetGraphic = chip;
            cb.transition = Selectable.Transition.None;
            cb.onClick.AddListener(TogglePopup);
            topIcon = UIIcons.AddChild(gameObject, "volume-2", 16f, GlassKit.Muted);
            UITooltip.Attach(gameObject, "Sound", false, false);

            // The callback moves both the chip and the popup; PlacePopup does nothing until
            // BuildPopup has cached the popup rect, which is why BuildPopup also calls it
            // directly.
            PhoneLayout.Watch(gameObject, () => { PhoneLayout.PlaceTopRight(rt, 4); PlacePopup(); });
            BuildPopup();
        }

        private void PlacePopup()
        {
            if (popupRtCache == null) return;
            // X comes from the same slot 4 the chip uses, with the 240-pixel popup width and an
            // 8-pixel margin; Y is the negated PopupTop so the popup hangs below the top edge.
            popupRtCache.anchoredPosition = new Vector2(
                PhoneLayout.DropdownX(4, PhoneLayout.ButtonUnits, PhoneLayout.Compact, 240f, PhoneLayout.CanvasWidth, 8f), -PhoneLayout.PopupTop);
        }
        private RectTransform popupRtCache;

        private void BuildPopup()
        {
            popupRoot = new GameObject("MusicPopup", typeof(RectTransform));
            // The popup is a sibling of the chip under the same parent, not a child of the
            // 36-pixel chip.
            popupRoot.transform.SetParent(transform.parent, false);
            RectTransform prt = popupRoot.GetComponent<RectTransform>();
            prt.anchorMin = new Vector2(1f, 1f);
            prt.anchorMax = new Vector2(1f, 1f);
            prt.pivot = new Vector2(1f, 1f);
            // Width is fixed at 240; height starts at 0 and comes from the panel's
            // ContentSizeFitter.
            prt.sizeDelta = new Vector2(240f, 0f);
            popupRtCache = prt;
            PlacePopup();

            popupCG = popupRoot.AddComponent<CanvasGroup>();
            // The popup starts hidden and ignores input; OpenPopup and ClosePopup flip all three
            // values together.
            popupCG.alpha = 0f;
            popupCG.interactable = false;
            popupCG.blocksRaycasts = false;

            (GameObject panel, Image _, RectTransform ppRt) = CafeCanvasUI.CreatePanel(popupRoot.transform, "MusicPanel", 240f, 0f, null);
            CafeCanvasUI.StretchFill(ppRt);
            popupPanelRt = ppRt;
            // With the pivot on the top edge, growth from the fitter extends the panel downward
            // from its anchor.
            ppRt.pivot = new Vector2(0.5f, 1f);

            ContentSizeFitter popFitter = panel.AddComponent<ContentSizeFitter>();
            popFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            CafeCanvasUI.AddVerticalLayout(panel, 16f, 16f, 16f, 16f, 8f);

            var (headerGo, _, _) = GlassKit.Header(panel, "Sound", ClosePopup, 44f);
            // The header is taken out of the vertical layout, and the spacer below reserves room
            // so the labels start under it.
            headerGo.AddComponent<LayoutElement>().ignoreLayout = true;

            // spacer so the panel stack starts below the header
            var spacer = new GameObject("HeaderSpacer", typeof(RectTransform));
            spacer.transform.SetParent(panel.transform, false);
            var spacerLE = spacer.AddComponent<LayoutElement>();
            spacerLE.preferredHeight = 20f;

            sourceLabel = CafeCanvasUI.CreateLabel(panel.transform, "Record Player", 10,
                new Color(CafeUI.Latte.r, CafeUI.Latte.g, CafeUI.Latte.b, 0.7f), FontStyles.Bold);
            GlassStyle.Apply(sourceLabel, GlassStyle.Role.Small);
            // Bold is set again after GlassStyle.Apply so the source label keeps that style.
            sourceLabel.fontStyle = FontStyles.Bold;
            sourceLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;

            trackLabel = CafeCanvasUI.CreateLabel(panel.transform, "No record playing", 13, CafeUI.Cream, FontStyles.Bold);
            GlassStyle.Apply(trackLabel, GlassStyle.Role.H3, CafeUI.Cream);
            trackLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            // The hint is cloned from sourceLabel to reuse its style and LayoutElement, then moved
            // to sit just after it and before the track label.
            GameObject gestureHintGo = Instantiate(sourceLabel.gameObject, panel.transform, false);
            gestureHintGo.name = "GestureHint";
            gestureHintGo.transform.SetSiblingIndex(sourceLabel.transform.GetSiblingIndex() + 1);
            gestureHint = gestureHintGo.GetComponent<TextMeshProUGUI>();
            gestureHint.fontStyle = FontStyles.Italic;
            gestureHint.text = "";
            hintLe = gestureHintGo.GetComponent<LayoutElement>();
            // The clone normally already carries the LayoutElement added to sourceLabel; one is
            // added only if it is missing.
            if (hintLe == null) hintLe = gestureHintGo.AddComponent<LayoutElement>();
            hintLe.preferredHeight = 20f;
            Button hbtn = gestureHintGo.AddComponent<Button>();
            hbtn.targetGraphic = null;
            // Clicking the hint counts as the user gesture and asks the jukebox to retry playback;
            // nothing happens when there is no jukebox.
            hbtn.onClick.AddListener(() => JukeboxManager.Instance?.RetryAfterGesture());

            // Starting text matches the owner and record-player case; Update overwrites it on the
            // first frame.
            sourceHint = CafeCanvasUI.CreateLabel(panel.transform, $"{RightClickWord} the record player to queue records", 10, CafeUI.Latte, FontStyles.Italic);
            GlassStyle.Apply(sourceHint, GlassStyle.Role.Small, CafeUI.Latte);
            sourceHint.fontStyle = FontStyles.Italic;
            // Normal wrapping with overflow lets a long hint run to several lines instead of being
            // cut.
            sourceHint.textWrappingMode = TextWrappingModes.Normal;
            sourceHint.overflowMode = TextOverflowModes.Overflow;

            GameObject controls = new GameObject("Controls", typeof(RectTransform));
            controls.transform.SetParent(panel.transform, false);
            CafeCanvasUI.AddHorizontalLayout(controls, 6f, false, true);
            controls.AddComponent<LayoutElement>().preferredHeight = 32f;

            var (muteBtn, _, muteLabel) = CafeCanvasUI.CreateButton(controls.transform, "",
                () => ToggleMute(),
                CafeCanvasUI.ButtonSprite, CafeCanvasUI.ButtonHoverSprite, null, 12, CafeUI.Cream, null);
            GameObject muteGo = muteBtn.gameObject;
            // The button's text label is hidden and the speaker icon child stands in for it.
            muteLabel.gameObject.SetActive(false);
            muteIcon = UIIcons.AddChild(muteGo, "volume-2", 18f, CafeUI.Cream);
            muteButtonGo = muteGo;
            UITooltip.Attach(muteGo, "Mute music", false, false);
            // The mute button is fixed at 40 pixels; the slider's flexible width takes the rest of
            // the row.
            muteGo.AddComponent<LayoutElement>().preferredWidth = 40f;

            GameObject sliderGo = CreateVolumeSlider(controls.transform);
            LayoutElement sliderLE = sliderGo.AddComponent<LayoutElement>();
            sliderLE.flexibleWidth = 1f;
            sliderLE.preferredHeight = 20f;
        }

        private GameObject muteButtonGo;

        private void SetMuteIcon(bool muted)
        {
            UIIcons.Set(muteIcon, muted ? "volume-x" : "volume-2");
            // The tooltip is attached again to swap its text between mute and unmute.
            if (muteButtonGo != null) UITooltip.Attach(muteButtonGo, muted ? "Unmute music" : "Mute music", false, false);
        }

        private void ToggleMute()
        {
            MusicManager mm = MusicManager.Instance;
            // Without a MusicManager the click does nothing and isMuted stays as it was.
            if (mm == null) return;
            isMuted = !isMuted;
            if (isMuted)
            {
                // The level is saved before zeroing, and the slider is moved with
                // SetValueWithoutNotify so its listener does not treat the change as a user drag.
                savedVolume = mm.Volume;
                mm.SetVolume(0f);
                SetMuteIcon(true);
                if (volumeSlider != null) volumeSlider.SetValueWithoutNotify(0f);
            }
            else
            {
                // Example: muting at 0.6 saves 0.6 and sets 0; unmuting sets the volume and the
                // slider back to 0.6.
                mm.SetVolume(savedVolume);
                SetMuteIcon(false);
                if (volumeSlider != null) volumeSlider.SetValueWithoutNotify(savedVolume);
            }
        }

        private GameObject CreateVolumeSlider(Transform parent)
        {
            GameObject sliderGo = new GameObject("VolumeSlider", typeof(RectTransform));
            sliderGo.transform.SetParent(parent, false);

            GameObject bg = new GameObject("Background", typeof(RectTransform));
            bg.transform.SetParent(sliderGo.transform, false);
            Image bgImg = bg.AddComponent<Image>();
            bgImg.sprite = CafeCanvasUI.CardSprite;
            bgImg.type = Image.Type.Sliced;
            RectTransform bgRt = bg.GetComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 0.5f);
            bgRt.anchorMax = new Vector2(1f, 0.5f);
            // The track is a 6-pixel strip centred vertically across the full slider width.
            bgRt.sizeDelta = new Vector2(0f, 6f);

            GameObject fillArea = new GameObject("FillArea", typeof(RectTransform));
            fillArea.transform.SetParent(sliderGo.transform, false);
            RectTransform faRt = fillArea.GetComponent<RectTransform>();
            faRt.anchorMin = new Vector2(0f, 0.5f);
            faRt.anchorMax = new Vector2(1f, 0.5f);
            faRt.sizeDelta = new Vector2(0f, 6f);
            // Fill and handle areas are both inset 5 pixels per side, so the fill end and handle
            // travel over the same span.
            faRt.offsetMin = new Vector2(5f, 0f);
            faRt.offsetMax = new Vector2(-5f, 0f);

            GameObject fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(fillArea.transform, false);
            Image fillImg = fill.AddComponent<Image>();
            fillImg.sprite = CafeCanvasUI.ButtonSprite;
            fillImg.type = Image.Type.Sliced;
            RectTransform fillRt = fill.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;

            GameObject handleArea = new GameObject("HandleArea", typeof(RectTransform));
            handleArea.transform.SetParent(sliderGo.transform, false);
            RectTransform haRt = handleArea.GetComponent<RectTransform>();
            haRt.anchorMin = new Vector2(0f, 0.5f);
            haRt.anchorMax = new Vector2(1f, 0.5f);
            haRt.sizeDelta = Vector2.zero;
            haRt.offsetMin = new Vector2(5f, 0f);
            haRt.offsetMax = new Vector2(-5f, 0f);

            GameObject handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(handleArea.transform, false);
            Image hImg = handle.AddComponent<Image>();
            hImg.sprite = CafeCanvasUI.ButtonSprite;
            hImg.type = Image.Type.Sliced;
            hImg.color = CafeUI.Cream;
            RectTransform hRt = handle.GetComponent<RectTransform>();
            hRt.sizeDelta = new Vector2(16f, 16f);

            // The Slider is added after its child rects exist so fillRect and handleRect can be
            // wired at once.
            volumeSlider = sliderGo.AddComponent<Slider>();
            volumeSlider.fillRect = fillRt;
            volumeSlider.handleRect = hRt;
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 1f;
            // Starts at the manager's volume, or 0.3 (the same default as savedVolume) when no
            // MusicManager exists yet.
            volumeSlider.value = MusicManager.Instance != null ? MusicManager.Instance.Volume : 0.3f;
            volumeSlider.onValueChanged.AddListener(val =>
            {
                if (MusicManager.Instance != null)
                {
                    MusicManager.Instance.SetVolume(val);
                    // Dragging above zero while muted ends the mute and adopts the new level;
                    // dragging to zero neither mutes nor changes savedVolume.
                    if (val > 0f && isMuted)
                    {
                        isMuted = false;
                        savedVolume = val;
                        SetMuteIcon(false);
                    }
                    else if (val > 0f) savedVolume = val;
                }
            });

            return sliderGo;
        }

        private void TogglePopup()
        {
            // The chip click, the header close button, Escape and UIMenuManager all end up in
            // OpenPopup or ClosePopup.
            if (isOpen) ClosePopup();
            else OpenPopup();
        }

        private void OpenPopup()
        {
            // Other registered menus close first, so at most one of them is open at a time.
            UIMenuManager.CloseOthers("music");
            isOpen = true;
            popupCG.interactable = true;
            popupCG.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(popupCG, 0.12f));
            // The canvas is forced to update so the fitter has sized the panel before it is
            // clamped inside its parent with an 8-pixel margin.
            Canvas.ForceUpdateCanvases();
            DraggablePanel.ClampPanelToParent(popupPanelRt, 8f);
        }

        private void ClosePopup()
        {
            isOpen = false;
            // Input is cut off at once, so the popup stops catching clicks while the 0.1-second
            // fade still runs on this component.
            popupCG.interactable = false;
            popupCG.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(popupCG, 0.1f));
        }
    }
}
