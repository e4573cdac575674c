using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The card that pops up when you click a piece of furniture: its name, who placed it, and what you
    /// can do with it. It is built in code on start, fades in and out, and closes on Escape.
    /// </summary>
    public class FurnitureInfoPanelUI : MonoBehaviour
    {
        static Sprite cardPicSprite;
        static Sprite CardPicSprite
        {
            get
            {
                // Built once and cached statically, so every instance shares one sprite. The
                // 12-unit border keeps the rounded corners unstretched when sliced.
                return cardPicSprite ?? (cardPicSprite = CafeCanvasUI.GetOrCreateSprite("kit.cardpic",
                    CafeUI.RoundedRectWithBorder("kit.cardpic", CafeUI.SR(96), CafeUI.SR(96), CafeUI.SR(12),
                        GlassKit.FromHex(34, 48, 94), GlassKit.FromHex(20, 27, 58), Color.clear, 0, 1f),
                    new Vector4(CafeUI.SR(12), CafeUI.SR(12), CafeUI.SR(12), CafeUI.SR(12))));
            }
        }

        bool isOpen;
        FurnitureObject target;
        CanvasGroup canvasGroup;
        GameObject root;
        RectTransform contentContainer;
        GameObject actionRowGo;
        GameObject priceRowGo;
        GameObject beanIconGo;
        TextMeshProUGUI ownerLabel;
        TextMeshProUGUI descLabel;
        TextMeshProUGUI priceLabel;
        Image pictureImage;
        TextMeshProUGUI nameLabel;
        GameObject linkSectionGo;
        TMP_InputField urlInput;
        TextMeshProUGUI linkErrorLabel;
        Button saveButton;
        TextMeshProUGUI saveLabel;

        public bool IsOpen => isOpen;

        RectTransform panelRt;            // the card itself

        /// <summary>The link as it stood when the card opened; null when there's no link field.</summary>
        string linkBaseline;

        // Sections of the card body, shown or hidden each time it opens.
        GameObject bodyGo;
        GameObject colourGapGo;
        GameObject colourSectionGo;
        ColourCircleRow colourRow;
        GameObject linkGapGo;
        GameObject descGapGo;
        GameObject priceGapGo;
        LayoutElement picLe;

        private void Start()
        {
            BuildUI();

            // Start hidden. Mutually exclusive: opening this closes the inventory/shop, and vice versa.
            canvasGroup.alpha = 0f;
            // Interactable and raycasts follow isOpen, so the invisible card never swallows clicks
            // meant for the world.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            // The manager is given the open state and Close, so it can shut this card when another
            // menu opens.
            UIMenuManager.Register("furniture-info", () => isOpen, Close, transform as RectTransform);

            // A half-typed game link shouldn't quietly vanish with the panel.
            DiscardGuard.Register("furniture-info", () => LinkDirty);
        }

        /// <summary>True when the link box holds something other than what it opened with.</summary>
        bool LinkDirty => isOpen && urlInput != null && linkSectionGo != null && linkSectionGo.activeSelf
                          && linkBaseline != null && DiscardGuard.Differs(linkBaseline, urlInput.text);

        void RequestClose(bool fromEscape = false)
        {
            // Whether the link is dirty is handed to the guard, which decides if Close runs
            // straight away or after asking.
            DiscardGuard.Ask(LinkDirty, Close, null, fromEscape);
        }

        void Fade(float target)
        {
            if (canvasGroup == null) return;
            // Outside play mode no coroutine runs, so alpha is set directly.
            if (!Application.isPlaying) { canvasGroup.alpha = target; return; } // editor: no coroutines
            // The 0.5 threshold only picks the direction: 1 fades in over 0.12 s, 0 fades out over
            // 0.10 s.
            StartCoroutine(target > 0.5f ? CafeCanvasUI.FadeIn(canvasGroup, 0.12f)
                                         : CafeCanvasUI.FadeOut(canvasGroup, 0.10f));
        }

        public void ShowFor(FurnitureObject furniture)
        {
            // Every later step reads Data, so a piece without it is ignored rather than
            // half-shown.
            if (furniture == null || furniture.Data == null) return;

            // Switching to another piece with an unsaved link? Ask first.
            if (isOpen && target != furniture && LinkDirty)
            {
                // Clearing the baseline first makes LinkDirty false, so the re-entered ShowFor
                // passes the guard above instead of asking again in a loop.
                DiscardGuard.Ask(true, () => { linkBaseline = null; ShowFor(furniture); }, null);
                return;
            }
            // Other menus are closed before this one claims to be open.
            UIMenuManager.CloseOthers("furniture-info");
            target = furniture;
            isOpen = true;

            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;

            Populate();
            Fade(1f);
        }

        /// <summary>Pick a circle by name, for tests.</summary>
        public bool TestPickColour(string name)
        {
            return colourSectionGo != null && colourSectionGo.activeSelf && colourRow != null && colourRow.PickByName(name);
        }

        public string TestState()
        {
            return $"open={isOpen} piece={(target != null && target.Data != null ? target.Data.id : "-")} " +
                   $"circles={colourSectionGo != null && colourSectionGo.activeSelf} colour={(target != null ? target.Colour ?? "natural" : "-")}";
        }

        public void Close()
        {
            isOpen = false;
            target = null;

            // Close can run before Start has built the card. The state is still reset, but the
            // canvas group does not exist yet.
            if (canvasGroup == null) return;

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        private void Update()
        {
            // Escape goes through the same discard check as the header's close button, flagged as
            // coming from Escape.
            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
                RequestClose(true);
        }

        #region Build

        void BuildUI()
        {
            root = gameObject;
            RectTransform rootRt = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rootRt);
            // BuildUI runs once from Start and adds the canvas group unconditionally.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Liquid-glass card: drag header, scrolling body, pinned action dock.
            var panel = GlassKit.Panel(transform, "FurnitureInfoPanel", 272, 321, 44f);
            GameObject panelGo = panel.go;
            RectTransform panelRt = panel.rect;
            CafeCanvasUI.DockBottomRight(panelRt, 272, 321);
            this.panelRt = panelRt;

            var hdr = GlassKit.Header(panelGo, "Furniture", () => RequestClose());
            // The drag position is stored under its own key, so the card reopens where it was
            // dragged.
            CafeCanvasUI.MakeDraggable(hdr.row, panelRt, "ui_pos_furniture_info");

            // Body above, action row in the footer.
            var bf = GlassKit.CardBodyAndFooter(panelGo);
            GameObject body = bf.body, actionRow = bf.footer;
            bodyGo = body;
            actionRowGo = actionRow;

            // Big picture box at the top. The box keeps its height; the icon inside is 60×50 and keeps
            // its aspect.
            GameObject iconCard = CafeCanvasUI.CreatePanel(bodyGo.transform, "CardPic", 0f, 96f, CardPicSprite).go;
            // Min equals preferred so the layout cannot squash the picture box.
            picLe = iconCard.AddComponent<LayoutElement>(); picLe.preferredHeight = 96f; picLe.minHeight = 96f;
            var icon = CafeCanvasUI.CreatePanel(iconCard.transform, "Icon", 0f, 0f, GlassKit.ClearSprite);
            pictureImage = icon.image;
            RectTransform iconRt = icon.rect;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.sizeDelta = new Vector2(60f, 50f);
            iconRt.anchoredPosition = Vector2.zero;
            pictureImage.type = Image.Type.Simple;
            pictureImage.preserveAspect = true;
            pictureImage.raycastTarget = false;

            GlassKit.Spacer(bodyGo.transform, 12f);
            nameLabel = GlassKit.Label(bodyGo.transform, "", 17f, GlassKit.Text, GlassKit.Weight.Bold);
            nameLabel.textWrappingMode = TextWrappingModes.Normal;

            GlassKit.Spacer(bodyGo.transform, 2f);
            ownerLabel = GlassKit.Label(bodyGo.transform, "", 12.5f, GlassKit.Muted, GlassKit.Weight.Regular);
            ownerLabel.textWrappingMode = TextWrappingModes.NoWrap;
            ownerLabel.overflowMode = TextOverflowModes.Ellipsis;

            // Description section — hidden when there is no description.
            descGapGo = GlassKit.Spacer(bodyGo.transform, 8f);
            descLabel = GlassKit.Label(bodyGo.transform, "", 13.5f, GlassKit.Bio, GlassKit.Weight.Regular);
            descLabel.textWrappingMode = TextWrappingModes.Normal;
            descLabel.lineSpacing = 24f;
            descLabel.margin = PlayerInfoCardUI.BioMargin;

            // Colour row — polka-dot circles, one per offered pick. Its gap goes in first so the chooser
            // sits between the blurb and the link box; the section is only filled (and shown) once the
            // piece is known to be editable
            colourGapGo = GlassKit.Spacer(bodyGo.transform, 10f);
            // The gap and the section start hidden; Populate shows them only for an editable piece
            // that supports colours.
            colourGapGo.SetActive(false);
            colourSectionGo = new GameObject("ColourSection", typeof(RectTransform));
            colourSectionGo.transform.SetParent(bodyGo.transform, false);
            LayoutElement colourSectionLe = colourSectionGo.AddComponent<LayoutElement>();
            colourSectionLe.preferredHeight = 26f; colourSectionLe.minHeight = 26f;
            var colourLabel = GlassStyle.Text(colourSectionGo.transform, "Colour", GlassStyle.Role.Small);
            colourLabel.textWrappingMode = TextWrappingModes.NoWrap;
            // The label fills the section's height, so it sits level with the circles
            colourLabel.alignment = TextAlignmentOptions.Left;
            RectTransform colourLabelRt = colourLabel.rectTransform;
            colourLabelRt.anchorMin = new Vector2(0f, 0f); colourLabelRt.anchorMax = new Vector2(0f, 1f);
            colourLabelRt.pivot = new Vector2(0f, 0.5f);
            // The label spans the section's full height at the left edge, 60 wide. The circles
            // start at 64, leaving a 4-unit gap.
            colourLabelRt.offsetMin = new Vector2(0f, 0f); colourLabelRt.offsetMax = new Vector2(60f, 0f);
            colourRow = ColourCircleRow.Create(colourSectionGo.transform, "ColourRow");
            RectTransform colourRowRt = (RectTransform)colourRow.transform;
            colourRowRt.anchorMin = colourRowRt.anchorMax = new Vector2(0f, 0.5f);
            colourRowRt.pivot = new Vector2(0f, 0.5f);
            colourRowRt.anchoredPosition = new Vector2(64f, 0f);
            colourSectionGo.SetActive(false);

            // Badge row — hidden until the target is known to need a badge in the shop
            priceGapGo = GlassKit.Spacer(bodyGo.transform, 8f);
            priceRowGo = new GameObject("PriceRow", typeof(RectTransform));
            priceRowGo.transform.SetParent(bodyGo.transform, false);
            LayoutElement priceRowLE = priceRowGo.AddComponent<LayoutElement>();
            priceRowLE.preferredHeight = 24f;
            priceRowLE.minHeight = 24f;

            CafeCanvasUI.AddHorizontalLayout(priceRowGo, spacing: 6f, forceWidth: false);

            var beanIconRow = UIIcons.Create(priceRowGo.transform, "bean", 16f, GlassKit.Amber);
            beanIconGo = beanIconRow.go;
            LayoutElement beanIconLE = beanIconGo.AddComponent<LayoutElement>();
            beanIconLE.preferredWidth = 16f;
            beanIconLE.preferredHeight = 16f;

            priceLabel = GlassKit.Label(priceRowGo.transform, "", 13.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
            priceLabel.alignment = TextAlignmentOptions.Left;

            var priceLabelLE = priceLabel.gameObject.AddComponent<LayoutElement>();
            priceLabelLE.flexibleWidth = 1f;

            // Link section (cabinets and teleporters) — hidden until one is selected
            linkGapGo = GlassKit.Spacer(bodyGo.transform, 12f);
            // Hidden until Populate finds a cabinet or a pad.
            linkGapGo.SetActive(false);
            linkSectionGo = new GameObject("LinkSection", typeof(RectTransform));
            linkSectionGo.transform.SetParent(bodyGo.transform, false);
            CafeCanvasUI.AddVerticalLayout(linkSectionGo, 0f, 0f, 0f, 0f, 6f);
            linkSectionGo.SetActive(false);

            GameObject linkRow = new GameObject("LinkRow", typeof(RectTransform));
            linkRow.transform.SetParent(linkSectionGo.transform, false);
            LayoutElement linkRowLE = linkRow.AddComponent<LayoutElement>();
            linkRowLE.preferredHeight = 36f;
            linkRowLE.minHeight = 36f;

            CafeCanvasUI.AddHorizontalLayout(linkRow, spacing: 8f, forceWidth: false);

            var urlField = GlassKit.InputField(linkRow.transform, "https://itch.io/embed-upload/…");
            GameObject urlInputGo = urlField.go;
            TMP_InputField urlInputField = urlField.input;
            LayoutElement urlLE = urlInputGo.AddComponent<LayoutElement>();
            urlLE.flexibleWidth = 1f;
            urlLE.preferredHeight = 36f;

            urlInput = urlInputField;

            // Save link is an inline secondary button with the chip look
            var save = GlassKit.SecondaryButton(linkRow.transform, "Save link", OnSaveUrl);
            GameObject saveBtnGo = save.go;
            Button saveBtn = save.btn;
            TextMeshProUGUI saveLabelText = save.label;
            Image saveBtnImage = saveBtnGo.GetComponent<Image>();
            if (saveBtnImage != null) { saveBtnImage.sprite = GlassKit.ChipSprite; saveBtnImage.type = Image.Type.Sliced; }
            LayoutElement saveLE = saveBtnGo.GetOrAdd<LayoutElement>();
            // Width is the label's measured text plus 28 of padding. For example, a 52.3-wide
            // label gives ceil(52.3) + 28 = 81. Min and preferred are equal so the row cannot
            // squeeze it.
            float bw = Mathf.Ceil(saveLabelText.GetPreferredValues("Save link").x) + 28f; saveLE.preferredWidth = bw; saveLE.minWidth = bw;

            saveButton = saveBtn;
            saveLabel = saveLabelText;

            // Return in the link box presses Save — the obvious keyboard expectation
            urlInputField.onSubmit.AddListener(_ => { if (saveBtn.interactable) OnSaveUrl(); });

            linkErrorLabel = GlassKit.Label(linkSectionGo.transform, "", 12f, GlassKit.ErrorText, GlassKit.Weight.Regular);
            linkErrorLabel.textWrappingMode = TextWrappingModes.Normal;
        }

        #endregion

        #region Populate

        void Populate()
        {
            if (target == null || target.Data == null) return;

            FurnitureData data = target.Data;

            // Name
            if (nameLabel != null) nameLabel.text = data.displayName;

            // Icon, if the piece made one
            if (pictureImage != null)
            {
                Sprite icon = FurnitureIconStore.GetIcon(data);
                pictureImage.sprite = icon;
                // With no icon the empty box is tinted like the chip sheet instead of showing
                // white.
                pictureImage.color = icon != null ? Color.white : GlassKit.Chip;   // no icon → same sunken sheet as the shop / inventory
            }

            // Owner: resolve nicer name asynchronously if possible
            SupabaseClient supa = SupabaseClient.Instance;
            // With no client the id is empty. An empty PlacedBy shows "unknown" first, so an empty
            // id never matches and never reads as "you".
            string myId = supa != null ? supa.UserId : "";

            if (ownerLabel != null)
            {
                string ownerText = string.IsNullOrEmpty(target.PlacedBy) ? "unknown" :
                    (target.PlacedBy == myId ? "you" : "another guest");
                ownerLabel.text = $"Placed by {ownerText}";

                // Only other people's pieces need a lookup. If it fails or the name is empty, the
                // "another guest" text stays.
                if (supa != null && supa.IsConfigured && !string.IsNullOrEmpty(target.PlacedBy) && target.PlacedBy != myId)
                {
                    string placedById = target.PlacedBy;
                    supa.GetProfile(placedById, profile =>
                    {
                        // Bail if the panel switched targets or the owner changed while we were waiting.
                        if (target == null || target.PlacedBy != placedById || ownerLabel == null) return;
                        if (!string.IsNullOrEmpty(profile?.display_name))
                            ownerLabel.text = $"Placed by {profile.display_name}";
                    });
                }
            }

            // Description: a short line from the piece's kind
            if (descLabel != null)
            {
                descLabel.text = Describe(data);
            }

            // Teleporter pads describe their own link; cookies, the coffee cart and the vending machine
            // each get their own verb below
            bool tele = data.id == "cafe_teleporter";
            bool cookies = data.id == "cafe_fortune_cookies";
            bool coffeeCart = data.id == "cafe_espresso_cart";
            bool snackMachine = data.id == "cafe_vending_machine";
            TeleporterPad pad = tele ? target.GetComponent<TeleporterPad>() : null;
            // Pads and cookies replace the generic Describe line; the cookie text wins because it
            // is written last.
            if (tele && descLabel != null) descLabel.text = DescribePad(pad);

            if (cookies && descLabel != null)
                descLabel.text = "One cookie per visitor each day, with a fortune inside. Guests find a few beans in theirs, and the host gets a bean for every guest.";

            // Badge row (shown only when the shop item needs a badge)
            ShopItem shopItem = BeanShopData.GetByFurnitureId(data.id);
            // "Price" here means a badge requirement, not beans. The row shows the badge name, and
            // Buy buttons drop the bean count while it is shown.
            bool showPrice = shopItem != null && !string.IsNullOrEmpty(shopItem.requiredBadge);

            if (priceRowGo != null)
            {
                priceRowGo.SetActive(showPrice);
                if (showPrice && priceLabel != null)
                {
                    var badge = BadgeDefinitions.Get(shopItem.requiredBadge);
                    // A badge id with no definition still gets a generic label rather than an
                    // empty row.
                    priceLabel.text = badge != null ? badge.displayName : "Badge item";
                }
            }

            // Link section — cabinets take a game link, teleporters a room.
            bool isCabinet = data.isGameCabinet;
            if (linkSectionGo != null)
            {
                linkSectionGo.SetActive(isCabinet || tele);
                if (linkGapGo != null) linkGapGo.SetActive(isCabinet || tele);

                if (isCabinet || tele)
                {
                    if (urlInput != null)
                    {
                        // A teleporter's box always opens empty; only a cabinet shows its current
                        // link.
                        urlInput.text = isCabinet ? (target.GameUrl ?? "") : "";
                        // Teleporters link to a room name or room link, not an embed URL
                        var ph = urlInput.placeholder as TextMeshProUGUI;
                        if (ph != null) ph.text = tele ? "Room name or link" : "https://itch.io/embed-upload/…";
                    }
                    if (saveLabel != null)
                    {
                        // Naming a pad links it; naming it again moves it — hence two words for one box
                        saveLabel.text = tele ? (pad != null && pad.Linked ? "Change" : "Connect") : "Save link";
                        LayoutElement saveLE = saveButton != null ? saveButton.GetComponent<LayoutElement>() : null;
                        // The label changes between "Save link", "Connect" and "Change", so the
                        // width is measured again on every open with the same +28 rule.
                        if (saveLE != null) saveLE.minWidth = saveLE.preferredWidth = Mathf.Ceil(saveLabel.GetPreferredValues(saveLabel.text).x) + 28f;
                    }
                    if (linkErrorLabel != null) linkErrorLabel.text = "";
                    // Taken after the box is filled, so opening the card is never counted as an
                    // edit. It is left alone for other pieces; LinkDirty ignores it while the
                    // section is hidden.
                    linkBaseline = urlInput != null ? urlInput.text : null; // what the box opened with
                }
            }

            // Rebuild action row: Buy/Sit + Move + Rotate + Pick up
            // Destroy existing children (except nothing is permanent now; all buttons are runtime)
            for (int i = actionRowGo.transform.childCount - 1; i >= 0; i--)
            {
                // The action row is rebuilt on every Populate, including after a rotate or colour
                // pick, so old buttons must go first.
                Transform child = actionRowGo.transform.GetChild(i);
                // Keep the top divider
                if (child.name == "Line") continue;
                // Destroy only takes effect at the end of the frame, so each old button is
                // detached first. That keeps it out of this frame's layout and out of the FitCard
                // pass at the bottom of Populate.
                child.SetParent(null);
                Destroy(child.gameObject);
            }

            // Decide whether Move / Rotate / Pick up are offered for this piece:
            //   • the host can edit their own room, OR
            //   • the piece is theirs and they're visiting someone else's cafe.
            bool canAct = false;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            if (placement != null)
                canAct = placement.CanEditRoom || (!string.IsNullOrEmpty(myId) && target.PlacedBy == myId);
            // Only someone who can act on a teleporter may relink it
            string lockReason = canAct ? null : "Placed by someone else";
            // The baseline above is already set, but LinkDirty also needs the section active, so a
            // hidden section never prompts.
            if (tele && !canAct && linkSectionGo != null) { linkSectionGo.SetActive(false); if (linkGapGo != null) linkGapGo.SetActive(false); }
            // The Save button persists across opens and a cabinet locked earlier may have greyed
            // it, so it is restored for anyone who can act. Locked cabinets are greyed again
            // below.
            if ((tele || isCabinet) && canAct && saveButton != null) { saveButton.interactable = true; if (saveLabel != null) saveLabel.color = GlassKit.Text; }

            if (isCabinet)
            {
                // Cabinet integration: Play launches the linked game in an overlay, and Buy covers
                // picking up a preset one in the shop
                if (saveButton != null) { GrayIfLocked(saveButton, saveLabel, canAct); if (!canAct) UITooltip.Attach(saveButton.gameObject, lockReason, false, false); }
                var pb = GlassKit.PrimaryButton(actionRowGo.transform, "Play", OnPlay); GameObject playGo = pb.go; TextMeshProUGUI playLabelTMP = pb.label;
                LayoutElement playLE = playGo.AddComponent<LayoutElement>();
                playLE.flexibleWidth = 1f; playLE.preferredHeight = 36f;
                playLE.minWidth = Mathf.Ceil(playLabelTMP.GetPreferredValues("Play").x) + 28f;

                if (shopItem != null)
                    GlassKit.SquareButton(actionRowGo.transform, "kit-cart",
                        OnBuy, showPrice ? "Buy" : $"Buy · {shopItem.beanPrice}", true);
            }
            else if (tele || cookies || coffeeCart || snackMachine) // pad: travel / cookies / espresso cart / vending machine
            {
                bool linked = pad != null && pad.Linked;
                // The single button dispatches on the same flags, so the verb and the handler it
                // runs always match.
                string verb = tele ? "Travel" : (coffeeCart ? "Get a coffee" : (snackMachine ? "Get a snack" : "Take a cookie"));
                // Say why it can't be pressed yet — a greyed button with no words reads as broken
                string unpressable = tele && !linked ? (canAct ? "Connect it to a room first" : "Not connected to a room yet") : null;
                var pb = GlassKit.PrimaryButton(actionRowGo.transform, verb, () => { if (tele) OnTravel(); else if (coffeeCart) OnGetCoffee(); else if (snackMachine) OnGetSnack(); else OnTakeCookie(); }, unpressable);
                GameObject goBtn = pb.go; TextMeshProUGUI goLabel = pb.label;
                LayoutElement goLE = goBtn.AddComponent<LayoutElement>();
                goLE.flexibleWidth = 1f; goLE.preferredHeight = 36f;
                goLE.minWidth = Mathf.Ceil(goLabel.GetPreferredValues(verb).x) + 28f;

                if (shopItem != null)
                    GlassKit.SquareButton(actionRowGo.transform, "kit-cart",
                        OnBuy, $"Buy · {shopItem.beanPrice}", true);
            }
            else if (data.canSitOn)
            {
                // Sit is a primary verb; a shop-owned piece still needs a way to be bought
                var pb = GlassKit.PrimaryButton(actionRowGo.transform, "Sit", OnSit); GameObject sitGo = pb.go; TextMeshProUGUI sitLabel = pb.label;
                LayoutElement sitLE = sitGo.AddComponent<LayoutElement>();
                sitLE.flexibleWidth = 1f; sitLE.preferredHeight = 36f;
                sitLE.minWidth = Mathf.Ceil(sitLabel.GetPreferredValues("Sit").x) + 28f;

                if (shopItem != null)
                    GlassKit.SquareButton(actionRowGo.transform, "kit-cart",
                        OnBuy, showPrice ? "Buy" : $"Buy · {shopItem.beanPrice}", true);
                else
                    GlassKit.SquareButton(actionRowGo.transform, "kit-cart", OnOpenShop, "Open shop", true);
            }
            else
            {
                // Ordinary furniture: secondary Buy when the shop has it, Inventory otherwise
                if (shopItem != null)
                {
                    string buyText = showPrice ? "Buy" : $"Buy · {shopItem.beanPrice}";
                    var sb = GlassKit.SecondaryButton(actionRowGo.transform, buyText, OnBuy); GameObject buyGo = sb.go; TextMeshProUGUI buyLabelTMP = sb.label;
                    Image buyImg = buyGo.GetComponent<Image>();
                    if (buyImg != null) { buyImg.sprite = GlassKit.ChipSprite; buyImg.type = Image.Type.Sliced; }
                    LayoutElement buyLE = buyGo.GetOrAdd<LayoutElement>();
                    buyLE.flexibleWidth = 1f; buyLE.preferredHeight = 36f;
                    GlassKit.ButtonIcon(buyGo, buyLabelTMP, "kit-cart", GlassKit.Text);
                }
                else
                // No shop price: Inventory inline button instead of a cart
                {
                    var ib = GlassKit.SecondaryButton(actionRowGo.transform, "Inventory", OnOpenInventory); GameObject invGo = ib.go; TextMeshProUGUI invLabelTMP = ib.label;
                    Image invImg = invGo.GetComponent<Image>();
                    if (invImg != null) { invImg.sprite = GlassKit.ChipSprite; invImg.type = Image.Type.Sliced; }
                    LayoutElement invLE = invGo.GetOrAdd<LayoutElement>();
                    invLE.flexibleWidth = 1f; invLE.preferredHeight = 36f;
                    GlassKit.ButtonIcon(invGo, invLabelTMP, "kit-sofa", GlassKit.Text);
                }
            }

            // Move / Rotate / Pick up — always shown, greyed out with a reason when the piece can't be edited
            GlassKit.SquareButton(actionRowGo.transform, "kit-move", OnMove, canAct ? "Move" : lockReason, canAct);
            GlassKit.SquareButton(actionRowGo.transform, "kit-rotate", OnRotate, canAct ? "Rotate" : lockReason, canAct);
            GlassKit.SquareButton(actionRowGo.transform, "kit-pickup", OnPickUp, canAct ? "Pick up" : lockReason, canAct);

            // The piece's special action from the context menu gets its own button too
            string special = canAct ? FurnitureContextMenu.SpecialAction(target, FindFirstObjectByType<FurniturePlacement>()) : null;
            if (special != null)
            {
                // An action name not listed below keeps the gear glyph and the plain "Edit" tip.
                string glyph = "kit-gear"; string tip = "Edit";
                switch (special)
                {
                    case "Project": tip = "Edit project"; break;
                    case "Q&A": glyph = "kit-qa"; tip = "Questions and answers"; break;
                    case "Music": glyph = "kit-music"; tip = "Choose the music"; break;
                    case "Radio": glyph = "kit-music"; tip = "Choose the station"; break;
                    case "Edit bot": tip = "Edit the bot"; break;
                    case "Lock": glyph = "kit-lock"; tip = "Lock the door"; break;
                    case "Unlock": glyph = "kit-lock"; tip = "Unlock the door"; break;
                    case "Edit ad": glyph = "kit-img"; tip = "Choose the picture"; break;
                }
                GameObject btn = GlassKit.SolidIconButton(actionRowGo.transform, glyph, () => OnSpecial(special), 36f, tip).go;
                btn.name = "SpecialAction";
                LayoutElement ble = btn.GetOrAdd<LayoutElement>();
                ble.preferredWidth = 36f; ble.minWidth = 36f; ble.preferredHeight = 36f;
            }

            // The picture box shrinks when the piece can't be acted on
            if (picLe != null) picLe.minHeight = picLe.preferredHeight = canAct ? 96 : 80;

            // Show the description to someone who can act on the piece, or for a pad or the cookies,
            // and only when there's text.
            bool showBio = (canAct || tele || cookies) && descLabel != null && !string.IsNullOrEmpty(descLabel.text);
            if (descLabel != null) descLabel.gameObject.SetActive(showBio);
            if (descGapGo != null) descGapGo.SetActive(showBio);

            // The price gap only travels with the price row it introduces
            if (priceGapGo != null) priceGapGo.SetActive(priceRowGo != null && priceRowGo.activeSelf);

            // Colour row — offered to whoever can edit, for pieces that support colours. A pick goes
            // through the placement.
            bool showColour = canAct && placement != null && FurnitureColours.Supports(data);
            if (colourSectionGo != null) colourSectionGo.SetActive(showColour);
            if (colourGapGo != null) colourGapGo.SetActive(showColour);
            if (showColour && colourRow != null)
            {
                // Captured so a pick applies to the piece the row was built for, even if target
                // changes or is nulled by Close before the pick arrives.
                FurnitureObject colourTarget = target;
                // The row is rebuilt after each pick, so its selection reflects the colour the
                // placement now reports.
                colourRow.Set(data, target.Colour, pick => { placement.SetColour(colourTarget, pick); Populate(); });
            }

            // Refit the card once the new content is in place.
            if (panelRt != null) GlassKit.FitCard(panelRt, bodyGo);
        }

        /// <summary>A button you can see but not use greys out instead of vanishing.</summary>
        static void GrayIfLocked(Button btn, TextMeshProUGUI label, bool enabled)
        {
            if (enabled) return;
            if (btn != null) btn.interactable = false;
            // The label dims to 45% of the muted colour so the button stays visible but reads as
            // disabled.
            if (label != null) label.color = new Color(GlassKit.Muted.r, GlassKit.Muted.g, GlassKit.Muted.b, 0.45f);
        }

        static string Describe(FurnitureData data)
        {
            // The checks run in order: seating wins over surface, and both win over category.
            if (data.canSitOn) return "Seating — sit down and stay a while";
            if (data.isPlacementSurface) return "Surface — place smaller items on top";

            switch (data.category)
            {
                case FurnitureCategory.Lighting: return "Lighting — sets the mood";
                case FurnitureCategory.Plants: return "Plant — a touch of green";
                default: return "Room decor";
            }
        }

        #endregion

        #region Actions

        void OnBuy()
        {
            // Close nulls target, so the id is read first. The same order holds in every action
            // below that closes the card.
            string furnitureId = (target != null && target.Data != null) ? target.Data.id : null;
            Close();

            BeanShopUI shop = FindFirstObjectByType<BeanShopUI>();
            if (shop != null && furnitureId != null) shop.OpenAndReveal(furnitureId);
        }

        void OnOpenInventory()
        {
            string itemName = (target != null && target.Data != null) ? target.Data.displayName : "";
            Close();

            InventoryUI inv = FindFirstObjectByType<InventoryUI>();
            if (inv != null) inv.OpenWithSearch(itemName);
        }

        void OnOpenShop()
        {
            string itemName = (target != null && target.Data != null) ? target.Data.displayName : "";
            Close();

            BeanShopUI shop = FindFirstObjectByType<BeanShopUI>();
            if (shop != null) shop.OpenWithSearch(itemName);
        }

        void OnSit()
        {
            // Copied before Close for the same reason: Close clears target.
            FurnitureObject f = target;
            Close();

            PlayerController player = FindFirstObjectByType<PlayerController>();
            if (f != null && player != null)
                player.WalkToAndSit(f);
        }
        
        void OnMove()
        {
            FurnitureObject f = target;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            Close();

            if (f != null && placement != null)
                placement.BeginMove(f);
        }

        void OnRotate()
        {
            FurnitureObject f = target;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();

            if (f != null && placement != null)
            {
                placement.RotateInPlace(f);
                // Rotate keeps the card open and refreshes it in place, unlike Move and Pick up,
                // which close it.
                Populate();
            }
        }

        void OnSpecial(string action)
        {
            FurnitureObject f = target;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            Close();
            FurnitureContextMenu.RunSpecial(action, f, placement);
        }

        void OnPickUp()
        {
            FurnitureObject f = target;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            Close();

            if (f != null && placement != null)
                placement.Remove(f);
        }

        void OnPlay()
        {
            FurnitureObject furniture = target;
            if (furniture == null) return;
            string url = furniture.GameUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowLinkError("No game linked yet");
                return;
            }
            // The link is checked against the room's own project page before the overlay opens;
            // without a connection or a room it is checked on its own
            SupabaseClient supa = SupabaseClient.Instance;
            GameManager game = FindFirstObjectByType<GameManager>();
            string roomId = game != null && game.CurrentRoomData != null ? game.CurrentRoomData.id : null;
            // With no client or no current room, the link is checked with no project page to
            // compare against.
            if (supa == null || string.IsNullOrEmpty(roomId))
            {
                string offline = ArcadeLink.Validate(url, null);
                if (offline != null) { ShowLinkError(offline); return; }
                // The overlay opens before the card closes; Close would clear target, but
                // furniture is already held locally.
                ArcadeGameOverlayUI.Open(furniture, url); Close(); return;
            }
            supa.GetProject(roomId, project =>
            {
                // Same guard as on save: a late project reply must not open the overlay or write
                // an error for a piece the card no longer shows.
                if (target == null || furniture != target) return;
                string err = ArcadeLink.Validate(url, project?.link_website);
                if (err != null) { ShowLinkError(err); return; }
                ArcadeGameOverlayUI.Open(furniture, url); Close();
            }, null);
        }

        void OnSaveUrl()
        {
            FurnitureObject furniture = target;
            if (furniture == null) return;

            if (furniture.Data != null && furniture.Data.id == "cafe_teleporter")
            {
                OnConnectPad(furniture);
                return;
            }

            // The cabinet needs a database row to hold the link
            if (string.IsNullOrEmpty(furniture.DbId))
            {
                ShowLinkError("Place the cabinet first, then link the game");
                return;
            }

            // The saved link is trimmed; an empty box is still sent, checked and saved as an empty
            // link.
            string url = urlInput != null ? (urlInput.text ?? "").Trim() : "";

            SupabaseClient supa = SupabaseClient.Instance;
            GameManager manager = FindFirstObjectByType<GameManager>();
            string roomId = manager != null && manager.CurrentRoomData != null ? manager.CurrentRoomData.id : null;

            if (supa == null || !supa.IsConfigured || string.IsNullOrEmpty(roomId))
            {
                ShowLinkError("Not connected — try again in a moment");
                return;
            }

            // Check the link against the room's own project page before saving it
            supa.GetProject(roomId, project =>
            {
                // The project check is asynchronous. If the card closed or switched pieces
                // meanwhile, the result is dropped rather than saved against or shown on another
                // piece.
                if (target == null || furniture != target) return; // they moved on while the check was out
                string err = ArcadeLink.Validate(url, project?.link_website);
                if (err != null) { ShowLinkError(err); return; }

                supa.UpdateArcadeGameUrl(furniture.DbId, url, () =>
                {
                    if (furniture != null) furniture.GameUrl = url;
                    // The baseline moves only while this cabinet is still the one shown; otherwise
                    // another piece's baseline would be overwritten with this cabinet's link.
                    if (furniture == target) linkBaseline = url; // saved - don't prompt to keep what's now kept
                    ShowLinkError(null);
                    FindFirstObjectByType<ToastNotificationUI>()?
                        .ShowToast("plus-circle", "Game link saved",
                                   "Guests can play it from this cabinet", GlassKit.Amber);
                },
                e => ShowLinkError("Saving failed — try again"));
            }, null);
        }

        /// <summary>How the info card words a pad's link.</summary>
        static string DescribePad(TeleporterPad pad)
        {
            if (pad == null || !pad.Linked)
                return "Not connected yet. Point it at any room; whoever steps on it travels there. If that room has a teleporter pointing back, people arrive on it.";
            // The owner suffix is left out entirely when unknown rather than showing empty
            // brackets.
            string by = string.IsNullOrEmpty(pad.TargetOwner) ? "" : $" (by {pad.TargetOwner})";
            return $"Leads to {pad.TargetName}{by}. Step on it to travel.";
        }

        /// <summary>Link the pad to the room typed (a name or a room link), or unlink it.</summary>
        void OnConnectPad(FurnitureObject f)
        {
            TeleporterPad pad = f.GetComponent<TeleporterPad>();
            // Surrounding spaces are trimmed, so a box holding only spaces counts as empty.
            string spec = urlInput != null ? (urlInput.text ?? "").Trim() : "";

            // Empty is fine when the pad is already linked: that is how it gets switched off
            if (spec.Length == 0 && (pad == null || !pad.Linked)) { ShowLinkError("Type a room name or paste a room link"); return; }

            // An empty spec reaches here only for a linked pad, and is passed on as the unlink
            // request.
            ShowLinkError(null);
            TeleporterManager.Connect(pad, spec, error =>
            {
                // The room lookup is asynchronous. Only the card still showing this pad may show
                // the error or refresh.
                if (target == null || f != target) return; // left the room, or clicked away, while it thought
                if (error != null) { ShowLinkError(error); return; }
                // The refresh is what swaps the button between "Connect" and "Change" and rewrites
                // the pad description to its new target.
                Populate();
                ToastNotificationUI toast = FindFirstObjectByType<ToastNotificationUI>();
                if (pad != null && pad.Linked) toast?.ShowToast("plus-circle", "Teleporter connected", $"It now leads to {pad.TargetName}", GlassKit.Amber);
                else toast?.ShowToast("plus-circle", "Teleporter disconnected", "It leads nowhere now", GlassKit.Amber);
            });
        }

        void OnTravel()
        {
            // The pad is looked up before Close, which clears target.
            TeleporterPad pad = target != null ? target.GetComponent<TeleporterPad>() : null;
            Close();
            if (pad != null) TeleporterManager.WalkAndTravel(pad);
        }

        void OnGetCoffee()
        {
            FurnitureObject f = target;
            Close();
            CoffeeCart.Order(f);
        }

        void OnGetSnack()
        {
            FurnitureObject f = target;
            Close();
            VendingMachine.Use(f);
        }

        void OnTakeCookie()
        {
            FurnitureObject f = target;
            Close();
            FortuneBowl.Take(f);
        }

        void ShowLinkError(string msg)
        {
            // Null clears the error.
            if (linkErrorLabel != null) linkErrorLabel.text = msg ?? "";
        }

        #endregion
    }
}
