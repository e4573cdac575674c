/*
 * Builds and animates a two-page help window on the "UICanvas" canvas: a quick page of icon rows
 * and a scrolling page of titled tips, switched by a footer toggle. Build runs lazily on the first
 * open and leaves the window inactive and hidden, after which a CanvasGroup's alpha, interactable
 * and blocksRaycasts decide visibility. In play mode with a GearButtonUI present, FlyToGear moves
 * the window between its rest spot and the gear's centre (run reversed for opening), and a
 * finished close plays a gear pulse; otherwise GlassKit's open and close calls are used. The
 * shared animId counter lets a newer open, close or test reset abandon a running tween, and
 * folding blocks a second close mid-fold. Two PlayerPrefs flags mark the first run and the first
 * finished fold, both handing off to FirstQuests.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>A play guide for new players, opened on demand from the gear button's
    /// menu. It shrinks back into the gear button when closed, and has a quick
    /// page of short rows plus a full one-page list.</summary>
    public static class TipsPanel
    {
        /// <summary>One general guide line, with optional phone wording.</summary>
        public struct Tip
        {
            public string Title;
            public string Body;
            /// <summary>
            /// Optional; when null or empty, phones fall back to Body.
            /// </summary>
            public string PhoneBody;

            /// <summary>
            /// For example, the "Talk" tip on a phone gives the send-button wording, while "Beans"
            /// has no PhoneBody, so phones get Body.
            /// </summary>
            public string BodyFor(bool phone) =>
                phone && !string.IsNullOrEmpty(PhoneBody) ? PhoneBody : Body;
        }

        /// <summary>A concrete do-it-now action shown on the quick page.</summary>
        public struct Row
        {
            public string Icon;
            public string Text;
            public string PhoneText;

            /// <summary>
            /// Same fallback as Tip.BodyFor: the "kit-map" row has no PhoneText, so phones show
            /// Text.
            /// </summary>
            public string TextFor(bool phone) =>
                phone && !string.IsNullOrEmpty(PhoneText) ? PhoneText : Text;
        }

        /// <summary>The full-guide copy.</summary>
        public static readonly Tip[] Tips =
        {
            new Tip
            {
                // Build turns each entry into one block on the full page, in array order, and
                // reads the array only once, so later edits do not reach a window that is already
                // built.
                Title = "Walk and sit",
                Body = "Click a spot on the floor to walk there. Double-click a chair or sofa to sit down.",
                PhoneBody = "Tap a spot on the floor to walk there. Double-tap a chair or sofa to sit down."
            },
            new Tip { Title = "Talk", Body = "Type in the bar at the bottom and press Enter. Everyone in the room sees it above your head.",
                PhoneBody = "Tap the bar at the bottom, type, and tap the send button. Everyone in the room sees it above your head." },
            new Tip { Title = "Find rooms and people", Body = "The map button on the left lists all rooms and shows where people are right now. Your own rooms are under \"My rooms\"." },
            new Tip { Title = "Furnish your own room",
                Body    = "The bag button opens the shop and your inventory. Pick an item, press Place and click a spot. Press R to turn it first. You can only furnish rooms that are yours.",
                PhoneBody = "The bag button opens the shop and your inventory. Pick an item, tap Place, then tap a spot in the room. Tap the Rotate button at the top to turn it first. You can only furnish rooms that are yours." },
            new Tip { Title = "Beans", Body = "Beans pay for furniture. You earn them by chatting, coming back each day, placing furniture and taking a fortune cookie in other people's rooms." },
            new Tip { Title = "Status", Body = "Achievements raise your status: Regular, Night Owl at 10, Barista at 30, Cafe Legend at 60. Higher levels open special room shapes. Everyone sees your status on your player card." },
            new Tip { Title = "Show what you make", Body = "The \"Displays\" tab in the shop has the project stand for your pitch and links, picture frames for your walls and a Q&A board for visitor questions." },
            new Tip { Title = "Things to try", Body = "A teleporter connects your room with a friend's room. Sticky notes go on the walls. Pets follow you around, and a Barista Bot greets your visitors." },
            new Tip { Title = "Other players",
                Body = "Click a player to see their profile, add them as a friend, trade furniture or mute them.",
                PhoneBody = "Tap a player to see their profile, add them as a friend, trade furniture or mute them. Press and hold a player, a pet or a piece of furniture to open its menu." },
            new Tip { Title = "Bots", Body = "Bots answer when you write @ and their name, for example @CoffeBot hello." },
            new Tip { Title = "Keep your things", Body = "As a guest your room and beans live in this browser only. A free account keeps them on every device and lets you upload pictures." },
        };

        /// <summary>
        /// Passed as the name argument to GlassKit.Panel when the window is built.
        /// </summary>
        public const string ObjectName = "TipsPanel";
        /// <summary>
        /// Upper bound only; Build narrows the window to the canvas width minus 24, but never below
        /// 260.
        /// </summary>
        private const float Width = 340f;
        private const float Height = 392f;
        /// <summary>
        /// PlayerPrefs int that becomes 1 on the first ShowOnceForNewPlayers call with a host.
        /// </summary>
        private const string SeenKey = "midnight_guide_seen";
        /// <summary>
        /// PlayerPrefs int set to 1 when a fold into the gear first finishes, so
        /// FirstQuests.OnGuideFolded fires once.
        /// </summary>
        private const string ClosedKey = "midnight_guide_closed";
        /// <summary>
        /// Offset from the canvas centre where the window rests; it is also the fixed end of the
        /// fly tween.
        /// </summary>
        private static readonly Vector2 RestPos = new Vector2(0f, 16f);
        /// <summary>
        /// Used only as the vertical spacing between tip blocks on the full page.
        /// </summary>
        private const float LiftY = 16f;

        /// <summary>Slow-motion multiplier for the open/close tween — tests tune it.</summary>
        public static float SlowForTest = 1f;

        /// <summary>
        /// All of these stay null until Build succeeds; window != null is the "built" test used
        /// throughout.
        /// </summary>
        private static GameObject window;
        private static CanvasGroup group;
        private static RectTransform windowRt;
        private static GameObject quickPage, allPage;
        private static TextMeshProUGUI pageToggleLabel;
        private static bool showingAll;
        /// <summary>
        /// Every open, close and test reset increments it; a tween captures the value at start and
        /// quits once it differs.
        /// </summary>
        private static int animId;          // cancels a stale fold tween on reopen
        /// <summary>
        /// True from the start of an animated close until the fold finishes; Close ignores calls
        /// while it is set.
        /// </summary>
        private static bool folding;

        /// <summary>First run only: offers the first quests. Once seen, resumes any
        /// active quests instead; a null host does nothing.</summary>
        public static void ShowOnceForNewPlayers(MonoBehaviour host)
        {
            if (host == null) return;
            // After the first run, later calls only resume quests and never offer again.
            if (PlayerPrefs.GetInt(SeenKey, 0) == 1)
            {
                FirstQuests.ResumeIfActive(host);
                return;
            }
            // Set before offering, so a second call in the same session takes the resume branch.
            PlayerPrefs.SetInt(SeenKey, 1);
            FirstQuests.Offer();
            // The coroutine belongs to host, so Unity stops it if host's object is destroyed or
            // deactivated.
            host.StartCoroutine(FirstQuests.OfferWhenNoWelcome());
        }

        // Opens the guide after a short delay.
        private static IEnumerator OpenSoon()
        {
            yield return new WaitForSecondsRealtime(2.5f);
            Open();
        }

        /// <summary>
        /// During an animated close blocksRaycasts is already false, so the guide counts as closed
        /// while it folds.
        /// </summary>
        public static bool IsOpen =>
            window != null && window.activeInHierarchy && group.alpha > 0f && group.blocksRaycasts;

        /// <summary>Open the guide in place, on the quick page.</summary>
        public static void Open() { OpenInternal(false); }

        /// <summary>Open the guide from the gear button — on a real frame it flies out
        /// of the gear button and walks back into it when closed.</summary>
        public static void OpenFromGear() { OpenInternal(true); }

        private static void OpenInternal(bool fromGear)
        {
            // If "UICanvas" is missing, nothing happens and no achievement event fires; the next
            // open tries Build again.
            if (window == null && !Build())
            {
                return;
            }
            // Fires on every successful open, not just the first.
            Progression.AchievementStore.Event("guide");
            // Incrementing stops any running fold or fly-out at its next frame check; the new
            // tween gets startId.
            int startId = ++animId;
            // A close interrupted by this reopen must not leave Close blocked.
            folding = false;
            // Every open starts on the quick page.
            ShowPage(false);
            window.SetActive(true);
            // Undoes any position or scale that an interrupted tween left partway.
            windowRt.localScale = Vector3.one;
            windowRt.anchoredPosition = RestPos;
            // Animated only in play mode with a gear on screen; otherwise GlassKit.OpenPanel shows
            // the window directly.
            if (fromGear && Application.isPlaying && FindGear() != null)
            {
                // Alpha starts at 0 for the tween to fade in, while input is enabled at once, so
                // IsOpen turns true as soon as alpha rises.
                group.alpha = 0f;
                group.interactable = true;
                group.blocksRaycasts = true;
                // reverse: true plays the close timeline backwards, starting at the gear and
                // ending at RestPos.
                UITweener.Run(FlyToGear(startId, reverse: true));
                return;
            }
            GlassKit.OpenPanel(group, windowRt);
        }

        /// <summary>Clears the first-run marks and hides the guide, for tests.</summary>
        public static void ResetForTest()
        {
            PlayerPrefs.DeleteKey(SeenKey);
            PlayerPrefs.DeleteKey(ClosedKey);
            PlayerPrefs.Save();
            animId++;           // invalidates an in-flight fold / reverse tween
            folding = false;
            if (window != null)
            {
                // Hides through the group only; the window object stays active.
                group.alpha = 0f;
                group.interactable = false;
                group.blocksRaycasts = false;
            }
        }

        /// <summary>Page state, the window's rect and the gear button's rect, as JSON.</summary>
        public static string DescribeForTest()
        {
            // Invariant culture keeps '.' as the decimal mark, so an alpha of 0.5 always prints
            // "0.50" and the JSON stays valid on any locale.
            CultureInfo invariant = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"built\":").Append(window != null ? "true" : "false");
            sb.Append(",\"open\":").Append(IsOpen ? "true" : "false");
            sb.Append(",\"folding\":").Append(folding ? "true" : "false");
            sb.Append(",\"all\":").Append(showingAll ? "true" : "false");
            if (window != null)
            {
                sb.Append(",\"alpha\":").Append(group.alpha.ToString("0.00", invariant));
                sb.Append(",\"scale\":").Append(windowRt.localScale.x.ToString("0.00", invariant));
                sb.Append(",\"rect\":").Append(PhoneTestHooks.RectJson("guide", windowRt, true));
            }
            // The gear is reported whenever it exists, even before the window is built.
            RectTransform gear = FindGear();
            if (gear != null)
            {
                sb.Append(",\"gear\":").Append(PhoneTestHooks.RectJson("gear", gear, true));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>Close, with the same unfold played backwards — the guide goes
        /// back into the gear button.</summary>
        public static void Close()
        {
            // Without this guard a second Close would restart the fold from the beginning.
            if (window == null || folding) return;
            // The gear is only looked up in play mode for a visible window; a hidden window closes
            // through GlassKit.ClosePanel without the fold.
            RectTransform gear = Application.isPlaying && window.activeInHierarchy
                && group.alpha > 0f ? FindGear() : null;
            if (gear == null)
            {
                // Stops a running fly-out before GlassKit closes the panel.
                ++animId;
                GlassKit.ClosePanel(group);
                return;
            }
            folding = true;
            // Clicks pass through at once and IsOpen reports closed; interactable stays on until
            // the fold ends.
            group.blocksRaycasts = false;
            UITweener.Run(FlyToGear(++animId, reverse: false));
        }

        private static RectTransform FindGear()
        {
            // Scans the loaded scenes on every call and takes the first GearButtonUI found.
            GearButtonUI gear = UnityEngine.Object.FindFirstObjectByType<GearButtonUI>();
            return gear != null ? gear.GetComponent<RectTransform>() : null;
        }

        // Gear centre in the window parent's own space.
        private static Vector2 GearTarget(RectTransform gear)
        {
            // The parent is the canvas, set by Build.
            RectTransform parent = (RectTransform)windowRt.parent;
            Vector3[] corners = new Vector3[4];
            gear.GetWorldCorners(corners);
            // Corner 0 is bottom-left and corner 2 is top-right, so their midpoint is the gear's
            // world centre.
            Vector3 center = (corners[0] + corners[2]) * 0.5f;
            // Subtracting the parent's rect centre turns the local point into an offset from the
            // parent's centre, matching the window's centre anchors, so it can be used directly as
            // anchoredPosition.
            return (Vector2)parent.InverseTransformPoint(center) - parent.rect.center;
        }

        /// <summary>
        /// Cubic ease-in-out: 0.25 gives 0.0625 and 0.75 gives 0.9375.
        /// </summary>
        private static float EaseInOut(float p) =>
            p < 0.5f ? 4f * p * p * p : 1f - Mathf.Pow(-2f * p + 2f, 3f) / 2f;
        /// <summary>
        /// Cubic ease-out: 0.5 gives 0.875.
        /// </summary>
        private static float EaseOut(float p) => 1f - Mathf.Pow(1f - p, 3f);
        /// <summary>
        /// Smoothstep of x across a..b, clamped to 0..1; Smooth(0.5, 0.95, 0.725) gives 0.5.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            x = Mathf.Clamp01((x - a) / (b - a));
            return x * x * (3f - 2f * x);
        }

        // One tween drives open and close both: position, scale and fade interpolate
        // between the gear button and the window's own resting rect. Opening runs
        // the timeline in reverse.
        private static IEnumerator FlyToGear(int id, bool reverse)
        {
            // The gear is looked up again at start; if it is gone, the tween ends at once and
            // changes nothing.
            RectTransform gear = FindGear();
            if (gear == null) yield break;
            Vector2 target = GearTarget(gear);
            // Shrinks the window to about 36 px across: a 340-wide window gives 36/340 ≈ 0.106,
            // kept within 0.06..0.2.
            float endScale = Mathf.Clamp(36f / Mathf.Max(1f, windowRt.rect.width), 0.06f, 0.2f);
            // Opening takes 0.38 s and closing 0.42 s, each multiplied by SlowForTest.
            float dur = (reverse ? 0.38f : 0.42f) * SlowForTest;
            float t = 0f;
            while (t < dur)
            {
                // Checked every frame, so a newer open, close or reset stops this tween without
                // touching the window.
                if (id != animId || windowRt == null) yield break;
                // Unscaled time keeps the tween running while Time.timeScale is 0.
                t += Time.unscaledDeltaTime;
                float raw = Mathf.Clamp01(t / dur);
                float p, fade;
                float haze = 0f;
                if (reverse)
                {
                    // Opening: p drops quickly from 1 to 0 (at raw 0.5, p = 1 − 0.875 = 0.125),
                    // and the fade reaches full by raw 0.45.
                    p = 1f - EaseOut(raw);
                    fade = Smooth(0f, 0.45f, raw);
                }
                else
                {
                    // A short outward press before the window sinks into the gear.
                    if (raw < 0.12f)
                        haze = 0.03f * Mathf.Sin(raw / 0.12f * Mathf.PI);
                    // Closing: motion holds for the first 6% and then eases over the remaining
                    // 94%; the fade starts at raw 0.5 and is gone by 0.95. The haze peaks at +3%
                    // scale at raw 0.06.
                    p = EaseInOut(Mathf.Clamp01((raw - 0.06f) / 0.94f));
                    fade = 1f - Smooth(0.5f, 0.95f, raw);
                }
                // p = 0 is the rest spot and p = 1 is the gear's centre.
                windowRt.anchoredPosition = Vector2.Lerp(RestPos, target, p);
                float s = Mathf.Lerp(1f, endScale, p) * (1f + haze);
                windowRt.localScale = new Vector3(s, s, 1f);
                group.alpha = fade;
                yield return null;
            }
            // After the last frame the window snaps back to its full-size rest rect, so only alpha
            // decides whether it shows and the next open starts clean.
            if (id != animId || windowRt == null) yield break;
            windowRt.anchoredPosition = RestPos;
            windowRt.localScale = Vector3.one;
            if (reverse)
            {
                // End of opening: fully visible.
                group.alpha = 1f;
                yield break;
            }
            // End of closing: invisible and not interactable; raycasts were already off from
            // Close.
            group.alpha = 0f;
            group.interactable = false;
            folding = false;
            // The pulse is not tied to animId, so reopening during it does not stop it.
            UITweener.Run(GearPulse(gear));
            // Only the first finished fold reaches FirstQuests; later folds skip this.
            if (PlayerPrefs.GetInt(ClosedKey, 0) == 0)
            {
                PlayerPrefs.SetInt(ClosedKey, 1);
                FirstQuests.OnGuideFolded();
            }
        }

        // The gear button pulses while an amber ring spreads out of it.
        private static IEnumerator GearPulse(RectTransform gear)
        {
            if (gear == null) yield break;
            // Saved so the gear returns to its exact scale afterwards.
            Vector3 baseScale = gear.localScale;
            GameObject ringGo = new GameObject("GuideLandRing", typeof(RectTransform));
            // The ring is a child of the gear and stretched over it, so it grows from the gear's
            // own rect.
            ringGo.transform.SetParent(gear, false);
            RectTransform ringRt = (RectTransform)ringGo.transform;
            CafeCanvasUI.StretchFill(ringRt);
            Image ring = ringGo.AddComponent<Image>();
            ring.sprite = GlassKit.AmberSoftSprite;
            ring.type = Image.Type.Sliced;
            ring.raycastTarget = false;
            float t = 0f;
            while (t < 0.5f)
            {
                // A destroyed gear also takes the child ring with it.
                if (gear == null) yield break;   // torn down mid-pulse
                t += Time.unscaledDeltaTime;
                float pt = Mathf.Clamp01(t / 0.5f);
                // A damped sine bump that returns to 1 at the end; at pt 0.5 the scale is 1 + 0.24
                // × 1 × 0.75 = 1.18.
                float s = 1f + 0.24f * Mathf.Sin(pt * Mathf.PI) * (1f - 0.5f * pt);
                gear.localScale = baseScale * s;
                // The ring grows to 1.9× while its alpha falls from 1.6 to 0, dropping below 1
                // only after pt 0.375.
                ringRt.localScale = Vector3.one * (1f + 0.9f * EaseOut(pt));
                ring.color = new Color(1f, 1f, 1f, 1.6f * (1f - pt));
                yield return null;
            }
            if (gear != null) gear.localScale = baseScale;
            UnityEngine.Object.Destroy(ringGo);
        }

        /// <summary>
        /// The null checks let this run before the pages exist.
        /// </summary>
        private static void ShowPage(bool all)
        {
            showingAll = all;
            if (quickPage != null) quickPage.SetActive(!all);
            if (allPage != null) allPage.SetActive(all);
            if (pageToggleLabel != null)
            {
                GlassKit.SetBtnText(pageToggleLabel, all ? "Back" : "All tips");
            }
        }

        /// <summary>The quick page's rows.</summary>
        public static readonly Row[] Rows =
        {
            new Row { Icon = "kit-sit", Text = "Click to walk, double-click to sit.", PhoneText = "Tap to walk, double-tap to sit." },
            new Row { Icon = "kit-msg", Text = "Type below and press Enter to talk.", PhoneText = "Tap the bar below to talk." },
            new Row { Icon = "kit-map", Text = "Map: find rooms and people." },
            new Row { Icon = "kit-bag", Text = "Bag: shop and your furniture." },
            new Row { Icon = "kit-shirt", Text = "Shirt: change your look." },
            new Row { Icon = "bean", Text = "Earn beans: chat, visit, achievements." },
        };

        /// <summary>
        /// Added to the window, so Update runs only while the window is active; Escape closes only
        /// when IsOpen.
        /// </summary>
        private sealed class TipsEscape : MonoBehaviour
        {
            private void Update()
            {
                if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
            }
        }

        private static bool Build()
        {
            // GameObject.Find only finds active objects.
            GameObject canvas = GameObject.Find("UICanvas");
            if (canvas == null) return false;

            // A 300-wide canvas gives max(260, 276) = 276; an 800-wide canvas gives 340.
            float width = Mathf.Min(Width, Mathf.Max(260f, PhoneLayout.CanvasWidth - 24f));
            var p = GlassKit.Panel(canvas.transform, ObjectName, width, Height, 44f, 0.5f);
            GameObject go = p.Item1;
            RectTransform rt = p.Item3;
            // Centre anchors and pivot make anchoredPosition an offset from the canvas centre,
            // which RestPos and GearTarget rely on.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = RestPos;

            window = go; windowRt = rt;
            group = go.AddComponent<CanvasGroup>();
            // Starts hidden; Build also deactivates the window at its end.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            go.AddComponent<TipsEscape>();

            // The header's close button goes through Close and gets the same fold.
            GlassKit.Header(go, "How it works", () => Close());

            // Decided once at build time, so the chosen wording stays for the life of the window.
            bool phone = PhoneLayout.TouchPhone;

            // Quick page (default): the short row list.
            RectTransform qPageRt = KitMain.Rect(rt, "Quick");
            // Both pages use the same 44 and 40 + 25 insets, so they fill the same area and swap
            // in place.
            KitMain.PinBand(qPageRt, 44f, 40f + 25f, 1f, 1f);
            VerticalLayoutGroup qPageVl = qPageRt.gameObject.AddComponent<VerticalLayoutGroup>();
            qPageVl.padding = new RectOffset(16, 16, 16, 8);
            qPageVl.spacing = 8f;
            qPageVl.childControlWidth = true; qPageVl.childControlHeight = true;
            qPageVl.childForceExpandWidth = true; qPageVl.childForceExpandHeight = false;

            foreach (Row r in Rows)
            {
                AddRow(qPageRt, r.Icon, r.TextFor(phone));
            }
            quickPage = qPageRt.gameObject;

            // Item3 is the scroll content; its grandparent is the object ShowPage switches as the
            // full page.
            RectTransform ttRt = KitMain.ScrollBody(rt, "TipsScroll", 44f, 40f + 25f).Item3;
            allPage = ttRt.parent.parent.gameObject;
            VerticalLayoutGroup ttVl = ttRt.gameObject.AddComponent<VerticalLayoutGroup>();
            ttVl.padding = new RectOffset(16, 16, 16, 24);
            ttVl.spacing = LiftY;
            ttVl.childControlWidth = true;
            ttVl.childControlHeight = true;
            ttVl.childForceExpandWidth = true;
            ttVl.childForceExpandHeight = false;

            // A fixed note at the top of the full page, above the tips.
            GlassStyle.Small(ttRt,
                "You can open this guide again any time: gear button (top right), then \"How it works\".");
            foreach (Tip tip in Tips)
            {
                // Each tip becomes a vertical block with 4 spacing: title first, then body.
                GameObject block = new GameObject("Tip", typeof(RectTransform));
                block.transform.SetParent(ttRt, false);
                CafeCanvasUI.AddVerticalLayout(block, 0f, 0f, 0f, 0f, 4f);
                GlassStyle.H3(block.transform, tip.Title);
                GlassStyle.Body(block.transform, tip.BodyFor(phone));
            }

            // Footer: the page toggle and the dismiss button.
            GameObject foot = GlassKit.Footer(go);
            // The label is kept so ShowPage can switch its text between "All tips" and "Back".
            pageToggleLabel = GlassKit.Btn(foot.transform, "All tips", () => ShowPage(!showingAll),
                'c', null, 36f, false, null).Item3;
            GlassKit.Btn(foot.transform, "Got it", () => Close(), 'p', null, 36f, false, null);

            // Build ends on the quick page with the window inactive; OpenInternal activates it.
            ShowPage(false);
            window.SetActive(false);
            return true;
        }

        private static void AddRow(Transform parent, string icon, string text)
        {
            // The row object's name includes the icon key.
            GameObject go = new GameObject("Row_" + icon, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The 36 px minimum height matches the chip.
            go.AddComponent<LayoutElement>().minHeight = 36f;

            HorizontalLayoutGroup hl = go.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 12f;
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true; hl.childControlHeight = true;
            hl.childForceExpandWidth = false; hl.childForceExpandHeight = false;

            // A 36px amber chip holding the icon.
            GameObject chip = new GameObject("Chip", typeof(RectTransform));
            chip.transform.SetParent(go.transform, false);
            LayoutElement chipLe = chip.AddComponent<LayoutElement>();
            chipLe.minWidth = chipLe.preferredWidth = 36f;
            chipLe.minHeight = chipLe.preferredHeight = 36f;
            Image chipImg = chip.AddComponent<Image>();
            chipImg.sprite = GlassKit.AmberSoftSprite;
            chipImg.type = Image.Type.Sliced;
            chipImg.raycastTarget = false;

            // A 20 px icon, centred in the chip by the anchors and pivot below.
            var made = UIIcons.Create(chip.transform, icon, 20f, GlassKit.AmberHover);
            RectTransform iconRt = (RectTransform)made.Item1.transform;
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;

            TextMeshProUGUI label = GlassStyle.Body(go.transform, text);
            label.alignment = TextAlignmentOptions.Left;
            // Overflow lets long text run past its bounds instead of being cut off.
            label.overflowMode = TextOverflowModes.Overflow;
            // Reuses an existing LayoutElement if GlassStyle.Body already added one.
            LayoutElement le = label.gameObject.GetComponent<LayoutElement>()
                ?? label.gameObject.AddComponent<LayoutElement>();
            // flexibleWidth 1 gives the label all the width left over after the chip.
            le.flexibleWidth = 1f; le.minHeight = 36f;
        }
    }
}
