/*
 * Shows a panel that lists every way to earn beans. The first call to Toggle builds it once, under
 * the same parent as the bean shop. Later calls show or hide that single instance. When the panel
 * appears, it moves to the front, resets the invite button text and refreshes the daily streak
 * line. Escape hides it. The footer button asks the backend for an invite code and copies a link
 * built from the platform's absolute URL.
 */
using System;
using NorsaVia.Network;
using NorsaVia.Platform;
using NorsaVia.Progression;
using NorsaVia.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// "How to earn beans": every way to get beans, in one glass panel.
    /// </summary>
    public class BeansInfoUI : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance. It stays null until a BeanShopUI is found, and Toggle uses it
        /// to tell the first call from later ones.
        /// </summary>
        static BeansInfoUI instance;
        GameObject panelGo;
        TextMeshProUGUI copyLabel;
        TextMeshProUGUI streakLabel;

        /// <summary>
        /// Display strings only, drawn in this order by Build as one block each: title and reward
        /// in a header row, and the detail text below. Nothing in this class reads these values as
        /// numbers.
        /// </summary>
        static readonly (string title, string reward, string detail)[] Ways =
        {
            ("Achievements",
                "5 to 2,500 each",
                "There are 144 achievements, about 31,000 beans in total. The big ones are for long-time players. The trophy button on the left shows the full list and what to do for each."),
            ("First steps",
                "10 to 30 each",
                "The first things you do, such as saying something, sitting down, placing furniture, creating a room and taking a fortune cookie. About 160 beans together."),
            ("Come back every day",
                "10 to 20 a day",
                "Day 1 gives 10 beans. Every day in a row gives a bit more, up to 20 beans from day 7 on. If you miss one day, your streak is safe once a week. Achievements for 3, 7, 14 and 30 days in a row give 15, 40, 75 and 150 beans."),
            ("Chat",
                "1 per message",
                "You get 1 bean for each message you write in a room, up to 30 beans a day."),
            ("Fortune cookies",
                "2 to 5 each",
                "In other people's rooms, take one cookie per room per day. Each cookie gives 2 to 5 beans, for the first five cookies of the day."),
            ("People come into your room",
                "3 each",
                "Every new visitor gives you 3 beans. Achievements at 1, 5, 25 and 100 visitors give 20, 40, 100 and 250 beans."),
            ("Guests while you are away",
                "1 per 10 min",
                "Guests who hang out in your room while you are away give you 1 bean for every 10 minutes they stay."),
            ("Invite a new player",
                "100 each",
                "You get 100 beans and a special couch once the person has played for 10 minutes and created a room of their own. Sending the link alone gives nothing. Achievements at 1, 3 and 10 such players give 50, 100 and 250 beans."),
        };

        public static void Toggle()
        {
            // The first call builds the panel and returns without flipping it, so the panel is not
            // shown and then hidden in the same call.
            if (instance == null)
            {
                var shop = FindFirstObjectByType<BeanShopUI>();
                // Without a shop there is no parent to attach to, so the call does nothing and the
                // next call tries again.
                if (shop == null) return;
                var go = new GameObject("BeansInfoUI", typeof(RectTransform));
                // Passing false keeps local layout values instead of world position, so
                // StretchFill can then size the object to fill its parent.
                go.transform.SetParent(shop.transform.parent, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<BeansInfoUI>();
                instance.Build();
                return;
            }
            instance.panelGo.SetActive(!instance.panelGo.activeSelf);
            if (instance.panelGo.activeSelf)
            {
                // Drawing it last among its siblings puts it above other panels under the same
                // parent. The label reset clears an earlier "copied" or error message.
                instance.transform.SetAsLastSibling();
                if (instance.copyLabel != null) instance.copyLabel.text = "Copy my invite link";
                instance.ShowStreak();
            }
        }

        void Update()
        {
            // Escape only hides the panel. The instance stays, so the next Toggle shows it again
            // without rebuilding.
            if (panelGo != null && panelGo.activeSelf && Input.GetKeyDown(KeyCode.Escape))
                panelGo.SetActive(false);
        }

        void Build()
        {
            var p = GlassKit.Panel(transform, "BeansInfoPanel", 340f, 462f, 44f, 0.50f);
            panelGo = p.go;
            // Anchor and pivot both sit at the top-left corner, so the offset places the panel 80
            // units right of and 68 units below that corner.
            p.rt.anchorMin = p.rt.anchorMax = new Vector2(0f, 1f);
            p.rt.pivot = new Vector2(0f, 1f);
            p.rt.anchoredPosition = new Vector2(80f, -68f);

            var hdrGo = GlassKit.Header(p.go, "How to earn beans",
                () => panelGo.SetActive(false), 44f).Item1;
            CafeCanvasUI.MakeDraggable(hdrGo, p.rt, "ui_pos_beansinfo");

            var scrollRt = KitMain.ScrollBody(p.go.transform, "Scroll", 45f, 62f).Item3;
            var list = CafeCanvasUI.AddVerticalLayout(scrollRt.gameObject, 16f, 16f, 16f, 24f, 16f);
            // Rows are sized by their own preferred heights rather than stretched, so long wrapped
            // detail text makes its block taller and the list grows.
            list.childControlHeight = true;
            list.childForceExpandHeight = false;

            GlassStyle.Body(scrollRt, "Beans buy furniture, displays and records in the shop.");
            streakLabel = GlassStyle.Text(scrollRt, "", GlassStyle.Role.H3, GlassKit.Amber);
            // This must come after streakLabel is assigned, because ShowStreak returns early while
            // the label is null.
            ShowStreak();

            foreach (var (title, reward, detail) in Ways)
            {
                var block = KitMain.Rect(scrollRt, "Way");
                var blockLayout = CafeCanvasUI.AddVerticalLayout(block.gameObject, 0f, 0f, 0f, 0f, 4f);
                blockLayout.childControlHeight = true;
                blockLayout.childForceExpandHeight = false;

                var head = KitMain.Rect(block, "Head");
                CafeCanvasUI.AddHorizontalLayout(head.gameObject, 8f, false, true);
                var titleTxt = GlassStyle.H3(head, title);
                titleTxt.alignment = TextAlignmentOptions.Left;
                // A flexible width of 1 lets the title take all spare width, which pushes the bean
                // icon and reward to the right edge.
                titleTxt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var beanGo = new GameObject("Bean", typeof(RectTransform));
                beanGo.transform.SetParent(head, false);
                var beanImg = beanGo.AddComponent<Image>();
                beanImg.sprite = RoomHudUI.BeanSprite;
                beanImg.preserveAspect = true;
                // The icon ignores raycasts, so it never blocks clicks meant for elements beneath
                // it.
                beanImg.raycastTarget = false;
                var beanLe = beanGo.AddComponent<LayoutElement>();
                beanLe.preferredWidth = 16f;
                beanLe.preferredHeight = 16f;
                var rewardTxt = GlassStyle.Text(head, reward, GlassStyle.Role.H3, GlassKit.Amber);
                rewardTxt.alignment = TextAlignmentOptions.Right;
                // No wrapping keeps rewards such as "1 per 10 min" on one line next to the icon.
                rewardTxt.textWrappingMode = TextWrappingModes.NoWrap;
                head.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                GlassStyle.Small(block, detail);
            }

            var footer = KitMain.Footer(p.go.transform, 69f, "Footer");
            var copyBtn = GlassKit.Btn(KitMain.FooterRow(footer, 16f, 17f, 36f),
                "Copy my invite link", CopyInvite, 'p', null, 36f, true, null);
            CafeCanvasUI.StretchFill((RectTransform)copyBtn.Item1.transform);
            // The button's text is kept so Toggle and CopyInvite can rewrite it later.
            copyLabel = copyBtn.Item3;
        }

        void ShowStreak()
        {
            if (streakLabel == null) return;
            // The cached DailyStreak.Last value is shown at once, and Refresh's callback replaces
            // it later. The callback checks the label again because the label may be gone by the
            // time it runs.
            streakLabel.text = DailyStreak.StatusLine(DailyStreak.Last);
            DailyStreak.Refresh(() =>
            {
                if (streakLabel != null) streakLabel.text = DailyStreak.StatusLine(DailyStreak.Last);
            });
        }

        void CopyInvite()
        {
            var backend = SupabaseClient.Instance;
            if (backend == null) return;
            backend.GetInviteCode(code =>
            {
                try
                {
                    var u = new Uri(DesktopPlatform.Absolute);
                    ClipboardUtil.Copy(u.GetLeftPart(UriPartial.Authority) + "/?i=" + Uri.EscapeDataString(code));
                    copyLabel.text = "Invite link copied";
                }
                catch (Exception) { copyLabel.text = "Could not copy the link"; }
            }, null);
        }
    }
}
