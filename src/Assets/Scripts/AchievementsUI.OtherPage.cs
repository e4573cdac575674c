/*
 * Shows another player's achievements as a page inside a host panel. Create builds the header, the
 * count label, a four-column scroll grid, a status line and a hidden detail overlay, and leaves
 * the page inactive. Show records the user, subscribes Rebuild to AchievementStore.Changed, asks
 * AchievementStore.Of for that user's earned list and rebuilds right away. Each Rebuild clears the
 * grid and lays out earned tiles first, then the remaining catalogue entries as locked tiles.
 * Tapping a tile opens the overlay through ShowDetail. Hide unsubscribes and forgets the user, so
 * a late reply is dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Progression;

namespace NorsaVia.UI
{
    // Another player's achievement catalogue, shown as a page inside a host
    // panel. Titles, order and descriptions come from the local
    // AchievementStore copy; only earned state and dates come from
    // AchievementStore.Of.
    public partial class AchievementsUI : MonoBehaviour
    {
        public class OtherPage : MonoBehaviour
        {
            private TextMeshProUGUI countLabel;
            private TextMeshProUGUI emptyLabel;
            private RectTransform content;
            private ScrollRect scroll;
            /// <summary>
            /// The user whose page is up. It is null while the page is hidden, and the Of callback
            /// compares it to the id it asked for so that stale replies are dropped.
            /// </summary>
            private string userId;
            /// <summary>
            /// Null until the Of reply arrives. Rebuild draws tiles only once this is set.
            /// </summary>
            private AchievementStore.OtherResult result;
            /// <summary>
            /// True when the Of reply was null. Rebuild then shows the error text instead of
            /// "Loading…".
            /// </summary>
            private bool failed;

            public const float PageHeight = 440f;

            // The page's own detail overlay for a tapped tile.
            private RectTransform listRoot;
            /// <summary>
            /// Built inactive by BuildDetail and switched on by ShowDetail. OnDetail reads its
            /// active state.
            /// </summary>
            private RectTransform detailRoot;
            private RectTransform detailBody;
            /// <summary>
            /// Set by ShowDetail and cleared by HideDetail.
            /// </summary>
            private string detailId;

            /// <summary>
            /// False both before BuildDetail has run and while the overlay is hidden.
            /// </summary>
            public bool OnDetail { get { return detailRoot != null && detailRoot.gameObject.activeSelf; } }

            /// <summary>
            /// Builds the whole page hidden, so callers must call Show to fill it. onBack may be
            /// null because the back button invokes it with ?.Invoke.
            /// </summary>
            public static OtherPage Create(Transform panel, Action onBack)
            {
                var page = KitMain.Rect(panel, "AchievementsPage");
                KitMain.PinBand(page, 44f, 0f, 0f, 0f);
                var p = page.gameObject.AddComponent<OtherPage>();

                // Back button in the top-left corner.
                var backBtn = GlassKit.SquareButton(page, "kit-back",
                    () => onBack?.Invoke(), "Back to the profile", true);
                KitMain.PinTopLeft((RectTransform)backBtn.Item1.transform, 12f, 6f, 36f, 36f);

                var title = GlassStyle.Text(page, "Achievements", GlassStyle.Role.H2);
                title.alignment = TextAlignmentOptions.MidlineLeft;
                title.textWrappingMode = TextWrappingModes.NoWrap;
                KitMain.PinTopLeft(title.rectTransform, 58f, 6f, 130f, 36f);

                p.countLabel = GlassStyle.Text(page, "", GlassStyle.Role.H3, GlassKit.Muted);
                p.countLabel.alignment = TextAlignmentOptions.MidlineRight;
                p.countLabel.textWrappingMode = TextWrappingModes.NoWrap;
                var cRt = p.countLabel.rectTransform;
                cRt.anchorMax = new Vector2(1f, 1f); cRt.anchorMin = new Vector2(1f, 1f);
                cRt.pivot = new Vector2(1f, 1f);
                // Pins the label to the top-right corner, 16 in from the right edge and 6 down, in
                // a 90 x 36 box, facing the title on the left.
                cRt.anchoredPosition = new Vector2(-16f, -6f);
                cRt.sizeDelta = new Vector2(90f, 36f);

                // Item1 is the ScrollRect, which is kept to reset the scroll after each rebuild.
                // Item3 is the content rect that receives the tiles.
                var scrollBody = KitMain.ScrollBody(page, "AchPageScroll", 48f, 6f);
                p.scroll = scrollBody.Item1;
                p.content = scrollBody.Item3;

                // Four across, 74 x 100 cells.
                float tile = Mathf.Floor(74f);
                var grid = KitMain.Grid3(p.content, 100f, 4, 12);
                grid.cellSize = new Vector2(tile, 100f);

                p.emptyLabel = KitMain.EmptyLine(page, "Loading…");
                // The top offset of 48 + 22 = 70 places the message just under the scroll body's
                // top edge of 48.
                KitMain.PinTop(p.emptyLabel.rectTransform, 16f, 48f + 22f, 16f, 40f);

                // The overlay is a child of the page and sits above the grid. ShowDetail also
                // moves it to the last sibling so it draws on top.
                p.BuildDetail(page);

                page.gameObject.SetActive(false);
                return p;
            }

            // Full-page overlay with the picked achievement's picture, title,
            // earned line, description and reward.
            private void BuildDetail(RectTransform root)
            {
                listRoot = root;
                detailRoot = KitMain.Rect(root, "AchievementDetail");
                // The overlay covers the whole page. Its opaque background is a raycast target, so
                // taps do not reach the tiles underneath.
                CafeCanvasUI.StretchFill(detailRoot);
                var bg = detailRoot.gameObject.AddComponent<Image>();
                bg.color = new Color(0.07f, 0.08f, 0.12f, 1f);
                bg.raycastTarget = true;

                var backBtn = GlassKit.SquareButton(detailRoot, "kit-back",
                    () => HideDetail(), "Back to the list", true);
                KitMain.PinTopLeft((RectTransform)backBtn.Item1.transform, 12f, 6f, 36f, 36f);

                var dTitle = GlassStyle.Text(detailRoot, "Achievement", GlassStyle.Role.H2);
                dTitle.alignment = TextAlignmentOptions.MidlineLeft;
                dTitle.textWrappingMode = TextWrappingModes.NoWrap;
                KitMain.PinTopLeft(dTitle.rectTransform, 58f, 6f, 190f, 36f);

                detailBody = KitMain.Rect(detailRoot, "Body");
                detailBody.anchorMin = Vector2.zero;
                detailBody.anchorMax = Vector2.one;
                detailBody.offsetMin = new Vector2(18f, 12f);
                // The top inset of 54 clears the back button and title row, which span 6 to 42
                // from the top. The body keeps 18 on each side and 12 at the bottom.
                detailBody.offsetMax = new Vector2(-18f, -54f);
                var col = CafeCanvasUI.AddVerticalLayout(detailBody.gameObject, 0f, 0f, 0f, 0f, 10f);
                col.childAlignment = TextAnchor.UpperCenter;

                detailRoot.gameObject.SetActive(false);
            }

            /// <summary>
            /// Looks the entry up in the local catalogue, not in the player's result. For an id the
            /// local store does not know, the method returns and the overlay stays as it was.
            /// </summary>
            private void ShowDetail(string id, bool earned, string earnedIso)
            {
                var cat = AchievementStore.Get(id);
                if (cat == null || detailBody == null) return;
                detailId = id;

                // Walks backwards so that removal does not shift the remaining indices. Each child
                // is detached before Destroy, because Destroy only takes effect at the end of the
                // frame and the old rows would otherwise still sit in the layout rebuilt below.
                for (int i = detailBody.childCount - 1; i >= 0; i--)
                {
                    var ch = detailBody.GetChild(i);
                    ch.SetParent(null);
                    UnityEngine.Object.Destroy(ch.gameObject);
                }

                var picGo = new GameObject("Picture", typeof(RectTransform));
                picGo.transform.SetParent(detailBody, false);
                var pic = picGo.AddComponent<Image>();
                pic.sprite = AchievementStore.Icon(id);
                pic.preserveAspect = true;
                pic.raycastTarget = false;
                // An unearned badge gets the same locked tint the grid uses.
                if (!earned) pic.color = AchievementStore.LockedTint;
                var picLe = picGo.AddComponent<LayoutElement>();
                picLe.preferredHeight = picLe.minHeight = 110f;

                var title = GlassStyle.Text(detailBody, cat.title, GlassStyle.Role.H1);
                title.alignment = TextAlignmentOptions.Center;
                title.textWrappingMode = TextWrappingModes.Normal;

                string when = earned ? AchievementStore.DateTextFull(earnedIso) : "";
                // Examples: earned with a non-empty date gives "Earned on " plus that date; earned
                // with an empty date string gives "Earned"; not earned gives "Not earned yet".
                string subText = !earned ? "Not earned yet"
                    : (when.Length > 0 ? "Earned on " + when : "Earned");
                var sub = GlassStyle.Text(detailBody, subText, GlassStyle.Role.Small,
                    earned ? GlassKit.AmberHover : GlassKit.Muted);
                sub.alignment = TextAlignmentOptions.Center;
                sub.name = "EarnedLine";

                var desc = GlassStyle.Text(detailBody,
                    string.IsNullOrEmpty(cat.description) ? "" : cat.description,
                    GlassStyle.Role.Body, GlassKit.Bio);
                desc.alignment = TextAlignmentOptions.Center;
                desc.textWrappingMode = TextWrappingModes.Normal;
                desc.name = "Description";

                // The reward row is added only for a positive bean count. Zero or less adds no
                // row.
                if (cat.beans > 0)
                {
                    var rewardGo = new GameObject("Reward", typeof(RectTransform));
                    rewardGo.transform.SetParent(detailBody, false);
                    var rh = CafeCanvasUI.AddHorizontalLayout(rewardGo, 6f, false, false);
                    rh.childAlignment = TextAnchor.MiddleCenter;
                    // Child size control is turned off so the explicit sizes hold: 16 x 16 for the
                    // bean and 150 x 24 for the text.
                    rh.childControlWidth = false;
                    rh.childControlHeight = false;
                    rewardGo.AddComponent<LayoutElement>().preferredHeight = 24f;

                    var beanGo = new GameObject("Bean", typeof(RectTransform));
                    beanGo.transform.SetParent(rewardGo.transform, false);
                    ((RectTransform)beanGo.transform).sizeDelta = new Vector2(16f, 16f);
                    var bean = beanGo.AddComponent<Image>();
                    bean.sprite = RoomHudUI.BeanSprite;
                    bean.raycastTarget = false;

                    var rewardText = GlassStyle.Text(rewardGo.transform,
                        "Reward: " + cat.beans + " beans", GlassStyle.Role.H3);
                    rewardText.textWrappingMode = TextWrappingModes.NoWrap;
                    rewardText.rectTransform.sizeDelta = new Vector2(150f, 24f);
                }

                detailRoot.gameObject.SetActive(true);
                detailRoot.SetAsLastSibling();
                // Forces the vertical layout in this frame so the new rows are placed before the
                // overlay is first drawn.
                LayoutRebuilder.ForceRebuildLayoutImmediate(detailBody);
            }

            public void HideDetail()
            {
                // Clears the id even when the overlay was never built.
                detailId = null;
                if (detailRoot != null) detailRoot.gameObject.SetActive(false);
            }

            /// <summary>
            /// Joins every TextMeshPro text under the body, inactive ones included, in hierarchy
            /// order: title, earned line, description, then the reward text if present. Parts are
            /// separated by " | ". Returns an empty string while the overlay is hidden.
            /// </summary>
            public string DetailText()
            {
                if (!OnDetail) return "";
                var texts = detailBody.GetComponentsInChildren<TextMeshProUGUI>(true);
                var parts = new List<string>();
                foreach (var t in texts) parts.Add(t.text);
                return string.Join(" | ", parts);
            }

            // Test hook: taps one tile's button without a real pointer.
            public bool TapForTest(string id)
            {
                // Tiles are named "Ach_" + id. Find looks only at direct children of the content
                // rect. The method returns false when no such tile exists or the tile has no
                // Button, as happens with locked secret tiles after Inert.
                var tileTf = content != null ? content.Find("Ach_" + id) : null;
                var btn = tileTf != null ? tileTf.GetComponent<Button>() : null;
                if (btn == null) return false;
                btn.onClick.Invoke();
                return true;
            }

            private void OnDestroy()
            {
                // Covers the page being destroyed while it is shown, when Hide never ran.
                AchievementStore.Changed -= Rebuild;
            }

            public void Hide()
            {
                AchievementStore.Changed -= Rebuild;
                // With userId null, any Of reply still in flight fails the userId != asked check
                // and is ignored.
                userId = null;
                HideDetail();
                gameObject.SetActive(false);
            }

            public void Show(string forUserId)
            {
                userId = forUserId;
                result = null;
                // Resetting the result and the failure flag makes the first Rebuild show
                // "Loading…" instead of the previous player's grid or error.
                failed = false;
                HideDetail();
                gameObject.SetActive(true);
                // Rebuild is subscribed only while this page is up, and
                // unsubscribed on Hide.
                AchievementStore.Changed -= Rebuild;
                // Removing the handler before adding it keeps repeated Show calls from subscribing
                // Rebuild twice.
                AchievementStore.Changed += Rebuild;

                // The catalogue comes from the local store; fetch it if it
                // isn't there yet.
                if (!AchievementStore.HasData) AchievementStore.Sync();

                // A local copy of the id for the callback to compare against userId when the reply
                // lands.
                string asked = forUserId;
                AchievementStore.Of(asked, res =>
                {
                    if (this == null || userId != asked) return; // closed or re-opened on someone else
                    result = res;
                    // A null reply counts as a failure. The user then sees the error text and no
                    // grid.
                    failed = res == null;
                    Rebuild();
                });
                // Runs before the reply. It clears any old tiles and sets the empty label to
                // "Loading…".
                Rebuild();
            }

            private void Rebuild()
            {
                if (content == null) return;
                for (int i = content.childCount - 1; i >= 0; i--)
                {
                    var ch = content.GetChild(i);
                    ch.SetParent(null);
                    UnityEngine.Object.Destroy(ch.gameObject);
                }

                // Tiles need both the player's result and the local catalogue. Example: if the
                // reply arrives before Sync has filled the store, the page stays on "Loading…"
                // until Changed fires Rebuild.
                bool have = result != null && AchievementStore.HasData;
                if (emptyLabel != null)
                {
                    emptyLabel.gameObject.SetActive(!have);
                    emptyLabel.text = failed ? "Could not load their achievements. Try again in a moment." : "Loading…";
                }
                if (countLabel != null)
                    countLabel.text = result != null ? result.unlocked + " / " + result.total : "";
                if (!have) return;

                // Earned ones first, in the order the result lists them, then
                // the rest in catalogue order as locked placeholders. Locked
                // secrets stay hidden and can't be opened.
                var earnedIds = new HashSet<string>();
                if (result.items != null)
                    foreach (var it in result.items)
                    {
                        // Collected so that the second pass leaves out the ids already shown as
                        // earned.
                        earnedIds.Add(it.id);
                        var cat = AchievementStore.Get(it.id);
                        string date = AchievementStore.DateText(it.unlocked_at);
                        // When the date text is empty, a single space is passed as the tile's
                        // subtitle instead of the date.
                        var tile = KitMain.ItemTile(content, "Ach_" + it.id, it.title,
                            AchievementStore.Icon(it.id), new Color(0.36f, 0.29f, 0.24f, 1f),
                            48f, date.Length > 0 ? date : " ", false, null, new Vector2(40f, 40f));
                        // The tooltip comes from the local catalogue's description. It is null for
                        // ids missing locally, and ShowDetail also returns early for those ids.
                        Tappable(tile, it.id, true, it.unlocked_at, cat != null ? cat.description : null);
                    }

                var rest = new List<AchievementStore.Item>();
                foreach (var it in AchievementStore.Items)
                    if (!earnedIds.Contains(it.id)) rest.Add(it);
                // Ascending by the catalogue's sort value. List.Sort is not stable, so entries
                // with equal sort values may come out in any order.
                rest.Sort((a, b) => a.sort.CompareTo(b.sort));
                foreach (var it in rest)
                {
                    var tile = KitMain.ItemTile(content, "Ach_" + it.id,
                        it.secret ? "Secret" : it.title,
                        AchievementStore.Icon(it.id), new Color(0.36f, 0.29f, 0.24f, 1f),
                        48f, " ", false, null, new Vector2(40f, 40f));
                    if (tile.Picture != null)
                    {
                        if (it.secret)
                        {
                            // Makes the picture fully transparent and shows the "?" mark in its
                            // place, so the badge art stays hidden.
                            tile.Picture.color = new Color(1f, 1f, 1f, 0f);
                            SecretMark(tile.Picture.transform.parent, 24f).gameObject.SetActive(true);
                        }
                        else tile.Picture.color = AchievementStore.LockedTint;
                    }
                    if (tile.Name != null) tile.Name.color = GlassKit.Muted;
                    // Locked secrets lose their button and get no tooltip, because the tip passed
                    // is null.
                    if (it.secret) Inert(tile, null);
                    else Tappable(tile, it.id, false, null, it.description);
                }

                Canvas.ForceUpdateCanvases();
                // Lays out first so the content size is current, then scrolls to the top. Every
                // rebuild does this, including ones started by Changed.
                if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            }

            // Opens the detail overlay on tap; the description doubles as a
            // hover tooltip.
            private void Tappable(KitMain.Tile tile, string id, bool earned, string earnedIso, string tip)
            {
                // Tiles without a button get neither the tap handler nor the tooltip.
                if (tile.Button == null) return;
                // The lambda captures the earned state and date as they were at build time. This
                // holds because each Rebuild replaces every tile.
                tile.Button.onClick.AddListener(() => ShowDetail(id, earned, earnedIso));
                if (!string.IsNullOrEmpty(tip)) UITooltip.Attach(tile.Go, tip);
            }

            private static void Inert(KitMain.Tile tile, string tip)
            {
                // Removing the Button component leaves the tile visible but not tappable.
                if (tile.Button != null) Destroy(tile.Button);
                if (!string.IsNullOrEmpty(tip)) UITooltip.Attach(tile.Go, tip);
            }
        }
    }
}
