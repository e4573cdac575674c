/*
 * Draws a full-screen sign-in overlay in uGUI and keeps it in step with the owner's state. The
 * owner switches the overlay on or off through SetVisible and calls Sync every frame. Sync asks
 * the owner for a signature string and tears down and rebuilds the card's page only when that
 * string changes; between rebuilds it rewrites just the countdown label. Each page is built from
 * small helpers (Block, Gap, Txt, Btn, TextButton) inside a vertical layout that sizes the card to
 * its content. Controls call back into owner methods, and the owner's next signature decides what
 * is drawn after that.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    // The desktop sign-in drawn in plain uGUI: anchored glows, the glass card with a
    // hugging shadow, in-card compositions and buttons with an icon cell and a label cell.
    internal sealed class DesktopSignInView
    {
        /// <summary>
        /// Every piece of page content, label text and click target comes from this object, and
        /// every control calls back into it.
        /// </summary>
        private readonly DesktopSignIn owner;
        /// <summary>
        /// Created once by EnsureCanvas and never destroyed here; hiding only deactivates it.
        /// </summary>
        private GameObject canvasGo;       // persistent shell: glows + card layer
        /// <summary>
        /// Destroyed and replaced on every Rebuild, while the canvas, backdrop and glows stay.
        /// </summary>
        private GameObject content;        // the active page, rebuilt on demand
        /// <summary>
        /// Reassigned to the new card on every Rebuild, so a reference held across a rebuild points
        /// at a destroyed card.
        /// </summary>
        private RectTransform cardRt;      // animated by the owner
        /// <summary>
        /// Null means no page has been built for the current opening, so the next Sync always
        /// rebuilds.
        /// </summary>
        private string signature;          // app state the page was built for
        /// <summary>
        /// Set only by BuildWaiting and cleared by Rebuild, so it is non-null only while the
        /// waiting page is shown.
        /// </summary>
        private TextMeshProUGUI countdown; // patched in place each frame

        private static readonly Color FaintText = GlassKit.FromHex(241, 243, 250, 0.55f);
        private const float CardWidth = 380f;
        private const float Pad = 22f;     // in-card padding
        private const float Radius = 18f;  // card corners
        private const float ButtonRadius = 11f; // controls match inputs and sit slightly tighter

        public DesktopSignInView(DesktopSignIn owner) => this.owner = owner;

        /// <summary>
        /// True once EnsureCanvas has run, even while the canvas is hidden.
        /// </summary>
        public bool Exists => canvasGo != null;

        // Create the shell the first time; afterwards only flip visibility.
        public void SetVisible(bool visible)
        {
            if (visible)
            {
                EnsureCanvas();
                canvasGo.SetActive(true);
            }
            else if (canvasGo != null)
            {
                canvasGo.SetActive(false);
                // Reopening then skips the signature comparison, so the page is rebuilt with the
                // owner's current state rather than a page left over from before it was hidden.
                signature = null; // force a rebuild the first frame open again
            }
        }

        // Rebuild the page only when the app state really changed; otherwise just
        // patch the live countdown. Cheap enough to call every frame.
        public void Sync()
        {
            // A hidden or never-created canvas does no work and does not query the owner at all.
            if (canvasGo == null || !canvasGo.activeSelf)
                return;

            string sig = owner.ViewSignature();
            // Any difference in the string counts as a state change, so every state the page
            // depends on must be part of the owner's signature.
            if (sig != signature)
            {
                signature = sig;
                Rebuild();
            }

            // Only the waiting page has a countdown; on other pages this step is skipped.
            if (countdown != null)
            {
                int left = owner.ViewSecondsLeft();
                // The label is rewritten only when the whole-second value changes, so text is
                // updated about once a second rather than every frame.
                if (left != shownSeconds)
                {
                    shownSeconds = left;
                    countdown.text = CountdownText(left);
                }
            }
        }
        /// <summary>
        /// Cached value last written into the countdown label. Rebuild resets it to -1, which is
        /// never a clamped display value, so the first Sync after a rebuild always writes the label
        /// again.
        /// </summary>
        private int shownSeconds = -1;

        /// <summary>
        /// Formats minutes and zero-padded seconds, for example 125 gives "2:05" and 59 gives
        /// "0:59". Negative input is clamped, so an expired code reads "0:00".
        /// </summary>
        public static string CountdownText(int left)
        {
            if (left < 0) left = 0;
            return "Waiting for you... the code works for "
                + (left / 60) + ":" + (left % 60).ToString("00") + " more.";
        }

        /// <summary>
        /// Builds the persistent shell, which is the canvas, an event system if none exists, the
        /// backdrop and two glows. Only the first call does anything.
        /// </summary>
        private void EnsureCanvas()
        {
            if (canvasGo != null)
                return;

            canvasGo = new GameObject("DesktopSignInCanvas", typeof(RectTransform));
            // The canvas survives scene loads, so the sign-in overlay stays on screen across a
            // scene change.
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);

            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space overlay canvases that use
            // a lower order.
            canvas.sortingOrder = 5000;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout values throughout this file are in units of this reference size. Matching at
            // 0.5 weighs width and height equally when the window's aspect ratio differs.
            scaler.referenceResolution = new Vector2(1080f, 675f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            // A raycaster without an EventSystem would never click anything.
            if (EventSystem.current == null && UnityEngine.Object.FindFirstObjectByType<EventSystem>() == null)
            {
                // The new event system is also kept across scene loads, so its lifetime matches
                // the canvas that relies on it.
                var es = new GameObject("EventSystem");
                UnityEngine.Object.DontDestroyOnLoad(es);
                es.AddComponent<EventSystem>();
                // Looks up the Input System's UI module by its assembly-qualified name.
                // Type.GetType returns null when that assembly is not present, and the legacy
                // StandaloneInputModule is used instead.
                var inputModuleType = Type.GetType("UnityEngine.InputSystem.UI.InputSystemUIInputModule, Unity.InputSystem");
                if (inputModuleType != null)
                    es.AddComponent(inputModuleType);
                else
                    es.AddComponent<StandaloneInputModule>();
            }

            // Opaque backdrop; raycastTarget keeps stray clicks away from the app.
            var bg = Img(canvasGo.transform, "Background", FlatSprite("su.bg", new Color32(10, 15, 36, 255)), Color.white);
            // The backdrop covers the whole canvas, and with raycasts on it catches clicks on
            // empty screen space.
            Fill(bg.rectTransform);
            bg.raycastTarget = true;

            // Two anchored wells behind the card.
            var glowLow = Img(canvasGo.transform, "GlowLow", GlowSprite(new Color32(242, 166, 90, 255), "su.glowAmber"), new Color(1f, 1f, 1f, 0.02f));
            // Anchor uses a pivot at the bottom for this glow. Its bottom edge sits 80 units below
            // the screen's bottom centre, and it reaches 700 units upward, so only its upper part
            // is visible.
            Anchor(glowLow.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, -80f), new Vector2(1500f, 700f));

            // This glow is the mirror case with a pivot at the top. Its top edge sits 120 units
            // above the screen's top centre, and it hangs 700 units down.
            var glowHigh = Img(canvasGo.transform, "GlowHigh", GlowSprite(new Color32(74, 108, 217, 255), "su.glowBlue"), new Color(1f, 1f, 1f, 0.05f));
            Anchor(glowHigh.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 120f), new Vector2(1600f, 700f));

            // Glows are decoration and must not catch clicks.
            glowLow.raycastTarget = glowHigh.raycastTarget = false;
        }

        // Rebuild the active page inside the card: tear the old page down and lay out
        // only what this state needs.
        private void Rebuild()
        {
            // Unity's Destroy is deferred to the end of the frame, so the old page and the new
            // page briefly exist side by side.
            if (content != null) UnityEngine.Object.Destroy(content);
            countdown = null;
            // Cleared before building, because only BuildWaiting sets a new countdown label.
            shownSeconds = -1;

            content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(canvasGo.transform, false);
            Fill((RectTransform)content.transform);

            // The card hugs its own layout; the owner animates its scale on open.
            var cardGo = new GameObject("Card", typeof(RectTransform));
            cardGo.transform.SetParent(content.transform, false);
            cardRt = (RectTransform)cardGo.transform;
            // The card is centred on the screen with a centre pivot, so changes in height and
            // scale grow it evenly about the middle.
            cardRt.anchorMin = cardRt.anchorMax = cardRt.pivot = new Vector2(0.5f, 0.5f);
            // The starting height is a placeholder. The ContentSizeFitter added below replaces it
            // with the layout's preferred height.
            cardRt.sizeDelta = new Vector2(CardWidth, 100f);

            // The shadow uses a sliced sprite that reaches 44 units past the card on every side.
            var shadow = Img(cardGo.transform, "Shadow", GlassKit.ShadowPanelSprite, new Color(1f, 1f, 1f, 0.9f), sliced: true);
            shadow.rectTransform.anchorMin = Vector2.zero;
            shadow.rectTransform.anchorMax = Vector2.one;
            shadow.rectTransform.offsetMin = new Vector2(-44f, -44f);
            shadow.rectTransform.offsetMax = new Vector2(44f, 44f);
            // ignoreLayout keeps the vertical layout group from placing this image in the column;
            // it keeps its own stretched anchors instead.
            shadow.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            shadow.raycastTarget = false;

            // Exact-size glass fill; stretching the full shadow bitmap gives non-uniform corners.
            var fill = Img(cardGo.transform, "Fill", CardSprite(), Color.white, sliced: true);
            // The fill image stretches to exactly the card's rect.
            Fill(fill.rectTransform);
            fill.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Catches clicks that land on the card between its controls.
            fill.raycastTarget = true;

            // The card's children are stacked top to bottom with no spacing, so the Gap blocks set
            // all vertical spacing. Children take the full inner width.
            var root = cardGo.AddComponent<VerticalLayoutGroup>();
            root.padding = new RectOffset(22, 22, 22, 22);
            root.spacing = 0f;
            root.childAlignment = TextAnchor.UpperCenter;
            root.childControlWidth = root.childControlHeight = true;
            root.childForceExpandWidth = true;
            root.childForceExpandHeight = false;
            // Only the vertical fit is set, so the width stays at CardWidth while the height
            // follows the content.
            cardGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Any page kind other than Waiting and Password falls through to the choices page.
            switch (owner.ViewPage())
            {
                case DesktopSignIn.ViewPageKind.Waiting: BuildWaiting(cardGo.transform, root); break;
                case DesktopSignIn.ViewPageKind.Password: BuildPassword(cardGo.transform); break;
                default: BuildChoices(cardGo.transform, root); break;
            }
        }

        // --------------------------------------------------------------------
        // Pages
        // --------------------------------------------------------------------

        private void BuildChoices(Transform p, VerticalLayoutGroup v)
        {
            // Replaces the default top padding of 22 for this page only, because each Rebuild
            // creates a fresh layout group.
            v.padding.top = 10; // keep the art close to the top frame

            // The crowd cell stands alone: it is not a tappable control. Its own
            // amber well supplies the presence behind the art.
            var crowd = Block(p, "Crowd", 150f);
            // The glow and the picture are anchored inside a fixed 150-unit cell rather than laid
            // out, so they keep their hand-placed positions.
            var crowdGlow = Img(crowd.transform, "Glow", GlowSprite(new Color32(240, 162, 82, 255), "su.glowAmber"), new Color(1f, 1f, 1f, 0.3f));
            Anchor(crowdGlow.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(360f, 120f));
            crowdGlow.raycastTarget = false;
            // When the sprite resource is missing, the cell still takes its 150 units and shows
            // only the glow.
            var crowdSprite = Resources.Load<Sprite>("DesktopSignIn/crowd");
            if (crowdSprite != null)
            {
                // Placed by hand: anchored to the bottom of its cell.
                var crowdPic = Img(crowd.transform, "CrowdPicture", crowdSprite, Color.white);
                crowdPic.preserveAspect = true;
                crowdPic.raycastTarget = false;
                Anchor(crowdPic.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(300f, 150f));
            }

            Gap(p, 6f); // just above the notice

            // Glass plate under the notice. Its own cell sized to the text lets the
            // plate grow for longer notices instead of letting the text leak out of
            // its border.
            string note = owner.ViewNote();
            // Without a note, the plate and the 12-unit gap after it are both left out.
            if (!string.IsNullOrEmpty(note))
            {
                var chip = Block(p, "Note", 0f);
                var chipImg = chip.AddComponent<Image>();
                chipImg.sprite = ChipSprite();
                chipImg.type = Image.Type.Sliced;
                chipImg.raycastTarget = false;
                var chipV = chip.AddComponent<VerticalLayoutGroup>();
                // Side padding of 12 keeps the small text comfortably inside the
                // plate's rounded ends.
                chipV.padding      = new RectOffset(12, 12, 9, 9);
                // The plate's vertical layout measures its text child, which lets the plate report
                // a preferred height.
                chipV.childControlWidth  = chipV.childControlHeight = true;
                chipV.childForceExpandWidth = true;
                chipV.childForceExpandHeight = false;
                // A negative preferred height tells LayoutElement to leave the value unset. The
                // card's layout then uses the height the plate's own layout group reports, instead
                // of the 0 that Block assigned.
                chip.GetComponent<LayoutElement>().preferredHeight = -1f;
                Txt(chip.transform, note, 13f, GlassKit.Text, GlassKit.Weight.Medium);
                Gap(p, 12f);
            }

            // While a link is starting, the whole button column is dimmed and made non-interactive
            // by the CanvasGroup below.
            bool busy = owner.ViewStarting();
            var buttons = Block(p, "Buttons", 0f);
            // This has the same effect as the note plate's setting: the column's height comes from
            // its stacked buttons.
            buttons.GetComponent<LayoutElement>().preferredHeight = -1f;
            var col = buttons.AddComponent<VerticalLayoutGroup>();
            col.spacing = 10f;
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;

            var cg = buttons.AddComponent<CanvasGroup>();
            cg.interactable = !busy;
            cg.alpha = busy ? 0.6f : 1f;

            // The label depends on ViewStarting. The guest button label below depends on ViewBusy
            // instead.
            Btn(buttons.transform, busy ? "One moment..." : "Continue with Google", () => owner.ViewStartLink("google"),
                BtnSprites.White, new Color32(31, 31, 31, 255), 50f, 16f,
                Resources.Load<Sprite>("DesktopSignIn/logo_google"), Radius);

            // The second provider button is added only when the owner enables it.
            if (owner.ViewGithubOn())
                Btn(buttons.transform, "Continue with GitHub", () => owner.ViewStartLink("github"),
                    BtnSprites.Dark, Color.white, 50f, 16f,
                    Resources.Load<Sprite>("DesktopSignIn/logo_github"), 19f);

            Btn(buttons.transform, "Continue with email", () => owner.ViewStartLink("email"),
                BtnSprites.Ghost, GlassKit.Text, 46f, 15f);

            Btn(buttons.transform, owner.ViewBusy() ? "One moment..." : "Continue as a guest", () => owner.ViewGuest(),
                BtnSprites.Ghost, GlassKit.Text, 46f, 15f);

            Gap(p, 12f);
            Txt(p, "Your browser opens signin.example to sign you in.", 12.5f, FaintText, GlassKit.Weight.Regular);

            string msg = owner.ViewMessage();
            if (!string.IsNullOrEmpty(msg))
            {
                Gap(p, 10f);
                Txt(p, msg, 13f, GlassKit.ErrorText, GlassKit.Weight.Medium);
            }

            Gap(p, 14f);
            Divider(p);
            Gap(p, 12f);

            // The two link tags carry the ids "terms" and "privacy". LinkClick passes those ids to
            // the owner with a leading slash.
            var terms = Txt(p, "By continuing you confirm that you are 16 or older and accept the " +
                "<color=#C9CFE6><u><link=\"terms\">Terms</link></u></color> and the " +
                "<color=#C9CFE6><u><link=\"privacy\">Privacy Policy</link></u></color>.", 12f, FaintText);
            terms.richText = true;
            // Raycasts have to be on for the text to receive the clicks that LinkClick handles.
            terms.raycastTarget = true;
            terms.gameObject.AddComponent<LinkClick>().Init(terms, id => owner.ViewOpenSitePage("/" + id));

            // The trouble link appears only when the owner reports a fallback and leads to the
            // password page through ViewTrouble.
            if (owner.ViewFallback())
            {
                Gap(p, 8f);
                TextButton(p, "Having trouble? Sign in with email and password", () => owner.ViewTrouble(),
                    GlassKit.Amber, 12.5f);
            }
        }

        private void BuildWaiting(Transform p, VerticalLayoutGroup v)
        {
            // Gives this page more top and bottom padding than the default 22, because it starts
            // with a heading and has no artwork.
            v.padding.top = 26;
            v.padding.bottom = 24;

            Txt(p, "Check your browser", 24f, GlassKit.Text, GlassKit.Weight.Bold);
            Gap(p, 8f);
            Txt(p, "Your browser opened signin.example. Sign in there and confirm this code.",
                13.5f, GlassKit.Muted);

            Gap(p, 14f);
            var code = Txt(p, owner.ViewCode(), 46f, GlassKit.Amber, GlassKit.Weight.Bold);
            // With wide letter spacing and no wrapping, the code always stays on a single line.
            code.characterSpacing = 14f;
            code.textWrappingMode = TextWrappingModes.NoWrap;

            Gap(p, 14f);
            // Keeps this label so Sync can rewrite it each second; the initial text is written
            // here.
            countdown = Txt(p, CountdownText(owner.ViewSecondsLeft()), 12.5f, GlassKit.Muted);

            Gap(p, 4f);
            Txt(p, "Only confirm it if you started this just now on this computer.", 12.5f, FaintText);

            // Reuses the card's corner radius value (18) as the height of the gap.
            Gap(p, Radius);
            var row = Block(p, "Row", 44f);
            // Force-expanding width splits the row evenly, so the two buttons share the width
            // minus the 10-unit spacing.
            var h = row.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 10f;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = true;
            h.childForceExpandHeight = true;
            Btn(row.transform, "Open browser again", () => owner.ViewOpenBrowser(),
                BtnSprites.Ghost, GlassKit.Text, 44f, 14f);
            // The label reflects the copied state only when the page is built, so the owner's
            // signature has to include that state for "Copied" to appear.
            Btn(row.transform, owner.ViewCopied() ? "Copied" : "Copy link", () => owner.ViewCopyLink(),
                BtnSprites.Ghost, GlassKit.Text, 44f, 14f);

            Gap(p, 10f);
            TextButton(p, "Cancel", () => owner.ViewCancel(), GlassKit.Muted, 14f);
        }

        private void BuildPassword(Transform p)
        {
            Txt(p, "NorsaVia", 26f, GlassKit.Text, GlassKit.Weight.Bold);
            Gap(p, 6f);
            Txt(p, "Sign in with email and password", 13.5f, GlassKit.Muted);

            Gap(p, 16f);
            // While busy, the CanvasGroup below locks and dims the input fields, and the submit
            // button is disabled on its own because it sits outside that group.
            bool busy = owner.ViewBusy();
            var fields = Block(p, "Fields", 0f);
            fields.GetComponent<LayoutElement>().preferredHeight = -1f;
            var col = fields.AddComponent<VerticalLayoutGroup>();
            col.spacing = 10f;
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            var cg = fields.AddComponent<CanvasGroup>();
            cg.interactable = !busy;
            cg.alpha = busy ? 0.6f : 1f;

            // Inputs match the email button's height.
            var (emailGo, emailField) = GlassKit.InputField(fields.transform, "Email", 120, 15, 46f, false);
            // The field gets a fixed height of 46 through its LayoutElement.
            emailGo.AddComponent<LayoutElement>().preferredHeight = 46f;
            emailField.contentType = TMP_InputField.ContentType.EmailAddress;
            // Each field is filled from the owner, so typed values survive a rebuild.
            emailField.text = owner.email;
            // Every keystroke is written back to the owner, so the owner always holds the current
            // text without reading the field.
            emailField.onValueChanged.AddListener(s => owner.email = s);
            // Pressing Enter in either field submits, the same as the Sign in button.
            emailField.onSubmit.AddListener(_ => owner.ViewSubmit());

            var (passGo, passField) = GlassKit.InputField(fields.transform, "Password", 120, 15, 46f, false);
            passGo.AddComponent<LayoutElement>().preferredHeight = 46f;
            passField.contentType = TMP_InputField.ContentType.Password;
            passField.text = owner.password;
            passField.onValueChanged.AddListener(s => owner.password = s);
            passField.onSubmit.AddListener(_ => owner.ViewSubmit());

            Gap(p, 14f);
            var submit = Btn(p, busy ? "One moment..." : "Sign in", () => owner.ViewSubmit(),
                BtnSprites.Amber, GlassKit.Ink, 48f, 15f);
            // Shown as a normal button while busy, because the disabled sprite is the same as the
            // normal one. Only the label and the lost clicks change.
            submit.interactable = !busy;

            string msg = owner.ViewMessage();
            if (!string.IsNullOrEmpty(msg))
            {
                Gap(p, 10f);
                Txt(p, msg, 13f, GlassKit.ErrorText, GlassKit.Weight.Medium);
            }

            Gap(p, 10f);
            TextButton(p, "Back", () => owner.ViewBack(), GlassKit.Muted, 13.5f);

            // Start on the email box; much quicker than clicking it. Skipped once
            // busy so a stray Enter in the first frames can't retarget.
            if (!busy && string.IsNullOrEmpty(owner.email))
                emailField.Select();
        }

        // --------------------------------------------------------------------
        // Buttons and helpers
        // --------------------------------------------------------------------

        private enum BtnSprites { White, Dark, Ghost, Amber }

        /// <summary>
        /// Builds a button that fills a cell of the given height. Its sprite swaps between normal,
        /// hover and pressed states, and it shows an optional fixed-size icon followed by a label,
        /// centred together in one row.
        /// </summary>
        private Button Btn(Transform parent, string text, Action click, BtnSprites look,
            Color textColor, float height, float size, Sprite icon = null, float iconSize = 0f)
        {
            // The object name includes the label text, so two buttons with the same label get the
            // same name.
            var go = new GameObject("Btn_" + text, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().preferredHeight = height;

            var bg = go.AddComponent<Image>();
            bg.type = Image.Type.Sliced;
            Sprite normal, hot, down;
            // Each look picks three sprites keyed by name. The ghost look is the default case and
            // is drawn as a translucent fill with a faint border over a clear base.
            switch (look)
            {
                case BtnSprites.White:
                    normal = ButtonSprite("su.white", new Color32(255, 255, 255, 255), default, false);
                    hot = ButtonSprite("su.whiteHot", new Color32(240, 240, 240, 255), default, false);
                    down = ButtonSprite("su.whiteDown", new Color32(226, 226, 226, 255), default, false);
                    break;
                case BtnSprites.Dark:
                    normal = ButtonSprite("su.dark", new Color32(36, 41, 47, 255), new Color(1f, 1f, 1f, 0.05f), true);
                    hot = ButtonSprite("su.darkHot", new Color32(48, 54, 61, 255), new Color(1f, 1f, 1f, 0.08f), true);
                    down = ButtonSprite("su.darkDown", new Color32(27, 31, 36, 255), new Color(1f, 1f, 1f, 0.05f), true);
                    break;
                // The amber look uses the hover sprite for both the highlighted and the pressed
                // states.
                case BtnSprites.Amber:
                    // Reuse the launcher's cached amber gradient.
                    normal = GlassKit.PrimarySprite;
                    hot = GlassKit.PrimaryHoverSprite;
                    down = GlassKit.PrimaryHoverSprite;
                    break;
                default:
                    normal = ButtonSprite("su.ghost", Color.clear, default, true,
                        GlassKit.FromHex(255, 255, 255, 0.09f), new Color(1f, 1f, 1f, 0.035f));
                    hot = ButtonSprite("su.ghostHot", Color.clear, default, true,
                        GlassKit.FromHex(255, 255, 255, 0.15f), new Color(1f, 1f, 1f, 0.06f));
                    down = ButtonSprite("su.ghostDown", Color.clear, default, true,
                        GlassKit.FromHex(255, 255, 255, 0.07f), new Color(1f, 1f, 1f, 0.05f));
                    break;
            }
            // The sprite is set directly because a sprite-swap transition only replaces the sprite
            // for non-normal states.
            bg.sprite = normal;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.SpriteSwap;
            // Selected and disabled reuse the normal sprite. A button that keeps focus after a
            // click therefore does not stay highlighted, and a disabled button looks unchanged.
            btn.spriteState = new SpriteState
            {
                highlightedSprite = hot,
                pressedSprite = down,
                selectedSprite = normal,
                disabledSprite = normal,
            };
            GlassKit.ClearStaleButtonTintFor(bg);
            // The action is wrapped so a null action leaves onClick empty.
            if (click != null) btn.onClick.AddListener(() => click());

            // Icon then label, centred in one row.
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(go.transform, false);
            // The content row stretches over the whole button, and its 12-unit side padding keeps
            // the icon and label off the rounded ends.
            Fill((RectTransform)row.transform);
            var h = row.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 10f;
            h.childAlignment = TextAnchor.MiddleCenter;
            h.childControlWidth = h.childControlHeight = true;
            // With expansion off, the icon and label keep their preferred widths and sit together
            // as one group in the middle.
            h.childForceExpandWidth = h.childForceExpandHeight = false;
            h.padding = new RectOffset(12, 12, 0, 0);

            // Without an icon, iconSize is never used and the label is centred alone.
            if (icon != null)
            {
                var ic = Img(row.transform, "Icon", icon, Color.white);
                ic.preserveAspect = true;
                ic.raycastTarget = false;
                var ice = ic.gameObject.AddComponent<LayoutElement>();
                ice.preferredWidth = iconSize;
                ice.preferredHeight = iconSize;
            }

            var label = GlassKit.Label(row.transform, text, size, textColor, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // No wrapping with overflow allowed means a long label spills past the button rather
            // than wrapping or shrinking.
            label.overflowMode = TextOverflowModes.Overflow;
            return btn;
        }

        /// <summary>
        /// Builds a borderless text link with a fixed height of 30 and a hover colour.
        /// </summary>
        private Button TextButton(Transform parent, string text, Action click, Color color, float size)
        {
            var go = new GameObject("Link_" + text, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().preferredHeight = 30f;

            var img = go.AddComponent<Image>();
            // The image is fully transparent but still receives raycasts, so the whole 30-unit
            // cell is clickable, not just the glyphs.
            img.color = new Color(1f, 1f, 1f, 0f);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            // No transition is used because the colour change comes from HoverTint below instead.
            btn.transition = Selectable.Transition.None;
            if (click != null) btn.onClick.AddListener(() => click());

            var label = GlassKit.Label(go.transform, text, size, color, GlassKit.Weight.Medium);
            label.alignment = TextAlignmentOptions.Center;
            Fill(label.rectTransform);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;

            // The label is tinted to GlassKit.Text while the pointer is over the link, and returns
            // to the given colour when it leaves.
            go.AddComponent<HoverTint>().Init(label, color, GlassKit.Text);
            return btn;
        }

        /// <summary>
        /// Swaps a label between two colours on pointer enter and exit. The null checks cover a
        /// label that has already been destroyed.
        /// </summary>
        private sealed class HoverTint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private TextMeshProUGUI label;
            private Color normal, hover;
            public void Init(TextMeshProUGUI l, Color n, Color h) { label = l; normal = n; hover = h; }
            public void OnPointerEnter(PointerEventData e) { if (label != null) label.color = hover; }
            public void OnPointerExit(PointerEventData e) { if (label != null) label.color = normal; }
        }

        /// <summary>
        /// Turns clicks on TextMeshPro link tags into callbacks with each link's id.
        /// </summary>
        private sealed class LinkClick : MonoBehaviour, IPointerClickHandler
        {
            private TMP_Text text;
            private Action<string> onLink;
            public void Init(TMP_Text t, Action<string> a) { text = t; onLink = a; }
            public void OnPointerClick(PointerEventData e)
            {
                // A null camera is the correct argument for a screen-space overlay canvas. The
                // call returns -1 when the click hits no link.
                int i = TMP_TextUtilities.FindIntersectingLink(text, e.position, null);
                if (i >= 0) onLink?.Invoke(text.textInfo.linkInfo[i].GetLinkID());
            }
        }

        /// <summary>
        /// Creates a wrapping, top-aligned label with no margins. The card layout reads its
        /// preferred height, so longer text makes the card taller.
        /// </summary>
        private static TextMeshProUGUI Txt(Transform parent, string text, float size, Color color, GlassKit.Weight weight = GlassKit.Weight.Regular)
        {
            var t = GlassKit.Label(parent, text, size, color, weight);
            t.alignment = TextAlignmentOptions.Top;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.lineSpacing = 0f;
            t.margin = Vector4.zero;
            return t;
        }

        /// <summary>
        /// Creates an empty layout cell with a preferred height; some callers later set it to -1 so
        /// the cell's own layout decides the height.
        /// </summary>
        private static GameObject Block(Transform parent, string name, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().preferredHeight = height;
            return go;
        }

        private static void Gap(Transform parent, float h)
        {
            var g = Block(parent, "Gap", h);
            // Setting the minimum to the same value keeps the gap from shrinking below its height
            // when space is tight.
            g.GetComponent<LayoutElement>().minHeight = h;
        }

        private static void Divider(Transform parent)
        {
            var go = Block(parent, "Divider", 1f);
            var img = go.AddComponent<Image>();
            img.sprite = CafeCanvasUI.WhiteSprite;
            img.color = GlassKit.FromHex(255, 255, 255, 0.10f);
            img.raycastTarget = false;
            go.GetComponent<LayoutElement>().minHeight = 1f;
        }

        /// <summary>
        /// Creates a child Image with a sprite and tint colour. With sliced set, it uses nine-slice
        /// drawing so corners keep their size when stretched.
        /// </summary>
        private static Image Img(Transform parent, string name, Sprite sprite, Color color, bool sliced = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            if (sliced) img.type = Image.Type.Sliced;
            return img;
        }

        // Stretch-fill a rect inside a host.
        private static void Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // Anchor a rect to a point on its host; pos is relative to that point.
        private static void Anchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 pos, Vector2 size)
        {
            // The anchored position is measured from the anchor point to the pivot.
            rt.anchorMin = min;
            rt.anchorMax = max;
            // The pivot's y follows the anchor's y. A rect anchored at the bottom therefore grows
            // upward from pos, and one anchored at the top grows downward.
            rt.pivot = new Vector2(0.5f, min.y);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        // Rounded panels are cached; no images on disk.
        private static Sprite CardSprite()
        {
            // This fill is nearly opaque with alpha 235, so the backdrop shows through the card
            // only slightly.
            var fill = new Color32(18, 25, 54, 235);
            // The card texture has a thin, faint edge ring drawn inside its rounded outline.
            var tex = RoundedTex("su.card", CafeUI.SR(64), CafeUI.SR(18), fill, new Color(1f, 1f, 1f, 0.035f), CafeUI.SR(1));
            // The slice border is wider than the corner radius, so the rounded corners and the
            // antialiased edge stay inside the corner slices.
            return CafeCanvasUI.GetOrCreateSprite("su.card", tex, new Vector4(CafeUI.SR(20), CafeUI.SR(20), CafeUI.SR(20), CafeUI.SR(20)));
        }

        private static Sprite ChipSprite()
        {
            // The chip is a plain rounded rectangle with no border ring.
            var tex = CafeUI.RoundedRect("su.chip", CafeUI.SR(48), CafeUI.SR(32), CafeUI.SR(10),
                GlassKit.FromHex(255, 255, 255, 0.07f));
            return CafeCanvasUI.GetOrCreateSprite("su.chip", tex, new Vector4(CafeUI.SR(11), CafeUI.SR(11), CafeUI.SR(11), CafeUI.SR(11)));
        }

        /// <summary>
        /// Builds a rounded button sprite. The optional overrides replace the fill and border
        /// colours, which the ghost looks use to get a translucent fill over a clear base.
        /// </summary>
        private static Sprite ButtonSprite(string key, Color solid, Color border, bool withBorder,
            Color? fillOverride = null, Color? borderOverride = null)
        {
            var fill = fillOverride ?? solid;
            var edge = borderOverride ?? border;
            // The slice border below is one unit larger than this radius, so the curve never
            // reaches the stretched middle slices.
            int radius = 11;
            // Without a border, the edge colour equals the fill and the edge width is 0, which
            // makes inner always 1 in RoundedTex and draws a solid shape.
            var tex = RoundedTex(key, CafeUI.SR(48), CafeUI.SR(radius), fill, withBorder ? edge : fill, withBorder ? CafeUI.SR(1) : 0);
            return CafeCanvasUI.GetOrCreateSprite(key, tex, new Vector4(CafeUI.SR(radius + 1), CafeUI.SR(radius + 1), CafeUI.SR(radius + 1), CafeUI.SR(radius + 1)));
        }

        /// <summary>
        /// Rasterises a rounded square using a signed distance d from each pixel centre to the
        /// rounded outline, where d is negative inside the shape. The distance gives a one-pixel
        /// antialiased outer edge and an optional inner ring of the edge colour.
        /// </summary>
        private static Texture2D RoundedTex(string key, int size, int radius, Color fill, Color edge, int edgeWidth)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = key;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pix = new Color32[size * size];
            // With size 64 and radius 18, the corner circles are centred 14 units from the texture
            // centre on each axis (c - radius = 32 - 18).
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel lies beyond the flat inner box along
                    // each axis. They are positive only in the corner or side bands.
                    float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                    float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                    // Traced examples: for the centre pixel (31,31) with size 64 and radius 18, dx
                    // = dy = -13.5 and d = -13.5 - 18 = -31.5, which is deep inside. For the
                    // corner pixel (0,0), dx = dy = 17.5, the length is about 24.75 and d is about
                    // 6.75, which is outside.
                    float d = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                        + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // outer is 1 for d at or below -0.5 and 0 for d at or above 0.5, so the
                    // outline fades over about one pixel. The (0,0) corner pixel is fully
                    // transparent.
                    float outer = Mathf.Clamp01(0.5f - d);
                    // inner goes from 0 to 1 over 1.5 units past edgeWidth inside the outline.
                    // With edge width 1, the centre pixel gets (31.5 - 1) / 1.5 + 0.5, which
                    // clamps to 1 and shows pure fill.
                    float inner = edgeWidth > 0 ? Mathf.Clamp01((-d - edgeWidth) / 1.5f + 0.5f) : 1f;
                    Color blend = Color.Lerp(edge, fill, inner);
                    // Alpha is blended separately from the colour and then scaled by outer, so the
                    // edge ring's own alpha holds in the band while the outer rim still fades out.
                    float alpha = Mathf.Lerp(edge.a, fill.a, inner) * outer;
                    pix[y * size + x] = new Color(blend.r, blend.g, blend.b, alpha);
                }
            tex.SetPixels32(pix);
            tex.Apply();
            return tex;
        }

        // Flat fill for the backdrop.
        private static Sprite FlatSprite(string key, Color32 c)
        {
            // A 4x4 single-colour texture is enough, because the image stretches it over the whole
            // screen.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            tex.name = key;
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = c;
            tex.SetPixels32(px);
            tex.Apply();
            return CafeCanvasUI.GetOrCreateSprite(key, tex, Vector4.zero);
        }

        // Soft radial glow.
        private static Sprite GlowSprite(Color32 c, string key)
        {
            // Draws a radial glow whose alpha falls from full at the centre to zero at the
            // inscribed circle's edge. Corners outside that circle are transparent.
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = key;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres to the range -1 to 1, so (0,0) is the texture centre.
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    // r is 1 at the centre and 0 at radius 1 and beyond.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    // This is the smootherstep curve 6r^5 - 15r^4 + 10r^3. At r = 0.5 it gives 0.5
                    // and at r = 1 it gives 1, and its slope is zero at both ends, so the glow has
                    // no visible rim.
                    float a = r * r * r * (r * (r * 6f - 15f) + 10f);
                    // The glow's colour is the same everywhere; only alpha varies, so the Image's
                    // tint colour sets the overall strength.
                    px[y * size + x] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            return CafeCanvasUI.GetOrCreateSprite(key, tex, Vector4.zero);
        }
    }
}
