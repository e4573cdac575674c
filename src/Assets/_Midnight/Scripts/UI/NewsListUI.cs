using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using TMPro;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    public class NewsListUI : MonoBehaviour
    {
        private bool isOpen = false;
        private CanvasGroup canvasGroup;
        private RectTransform listContent;
        private TextMeshProUGUI footerNote;
        private ScrollRect scroll;

        // When set, the sheet shows one story and its chat instead of the list.
        private string detailPrefix;
        private NewsFeed.Comment[] comments;
        private string commentsFor;

        /// <summary>
        /// Per window, unlike the picture cache, because the download coroutines run on this
        /// object.
        /// </summary>
        private readonly HashSet<string> loadingPictures = new HashSet<string>();
        /// <summary>
        /// Static, so fetched pictures outlive the window and are shared by every story with the
        /// same address. A null value means fetched once and not usable.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> pictures =
            new Dictionary<string, Texture2D>();

        // A short, honest line at the foot of the sheet that tells the player what the
        // two buttons will do before they press them.
        private const string ListNote = "Tap a story to read it here.";
        private const string StoryNote = "Only the button above leaves the game.";

        public bool IsOpen => isOpen;

        /// <summary>
        /// False when there is no window in the scene or the feed is not available, so the caller
        /// can fall back to something else.
        /// </summary>
        public static bool TryOpen()
        {
            var ui = FindFirstObjectByType<NewsListUI>();
            if (ui == null || !NewsFeed.Available) return false;
            ui.Open();
            return true;
        }

        private void Start()
        {
            BuildUI();
            // The sheet starts hidden and passes clicks through until Open.
            canvasGroup.alpha = 0f; canvasGroup.interactable = false; canvasGroup.blocksRaycasts = false;
            // The menu manager uses the open flag and Close to shut this sheet when another menu
            // opens.
            UIMenuManager.Register("newslist", () => isOpen, () => Close(), transform as RectTransform);

            // A story the viewer has open gets its comments replaced as the server
            // answers, without throwing away what they are reading.
            NewsFeed.Changed += Rebuild;
        }

        private void OnDestroy()
        {
            // The event is static and would otherwise keep calling Rebuild on a destroyed window.
            NewsFeed.Changed -= Rebuild;
        }

        // ---------------------------------------------------------------
        // A single story and its chat
        // ---------------------------------------------------------------
        public static bool TryOpenStory(string prefix)
        {
            var ui = FindFirstObjectByType<NewsListUI>();
            var it = NewsFeed.Find(prefix);
            if (ui == null || it == null) return false;
            ui.OpenStory(it);
            return true;
        }

        public void OpenStory(NewsFeed.Item it)
        {
            detailPrefix = StoryRef.PrefixOf(it);
            // Cleared so the previous story's rows are never drawn under this one while the new
            // request is out.
            comments = null;
            // When already open, Open is skipped so the sheet does not fade in again, close other
            // menus or refresh the feed. Comments are loaded here directly, and Open loads them
            // itself in the other case.
            if (isOpen) { Rebuild(); LoadComments(it); ScrollTop(); }
            else Open();
        }

        public string DetailPrefix => detailPrefix;

        private void ShowList()
        {
            detailPrefix = null;
            Rebuild();
            ScrollTop();
        }

        // Rebuilding cannot move the scroll position. A rebuild at the bottom can
        // leave the story showing nothing at all until something else forces a
        // layout pass, and switching views has to look certain. So the position
        // is put at the top after a frame, once the new content has been laid out
        // and before the next render.
        private void ScrollTop()
        {
            if (scroll != null) StartCoroutine(ScrollTopNextFrame());
        }

        private IEnumerator ScrollTopNextFrame()
        {
            yield return null; // the layout rebuild runs in update
            yield return null; // and the canvas only lays out before a camera renders
            // In a ScrollRect, 1 is the top of the content and 0 the bottom.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        private void LoadComments(NewsFeed.Item it)
        {
            var prefix = StoryRef.PrefixOf(it);
            if (prefix == null) return;
            NewsFeed.ReadComments(it, rows =>
            {
                // The player may have wandered off, or on to another story, while
                // the request was out. A late answer must not land on the wrong one.
                if (detailPrefix != prefix) return;
                comments = rows;
                // Stored with the rows so BuildStory can tell whose comments these are.
                commentsFor = prefix;
                Rebuild();
            });
        }

        public void Open()
        {
            UIMenuManager.CloseOthers("newslist");
            isOpen = true;
            // Never reopen on a page that is no longer there.
            if (detailPrefix != null && NewsFeed.Find(detailPrefix) == null) detailPrefix = null;
            canvasGroup.interactable = true; canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.15f));
            Rebuild();
            // Rebuild may have cleared detailPrefix when the story was gone, so this runs after
            // it. Find is non-null here for the same reason.
            if (detailPrefix != null) { LoadComments(NewsFeed.Find(detailPrefix)); ScrollTop(); }
            var gm = FindFirstObjectByType<GameManager>();
            // A refresh is asked for only when a room is known.
            if (gm != null && gm.CurrentRoomData != null) NewsFeed.Refresh(gm.CurrentRoomData.id, true);
        }

        public void Close()
        {
            isOpen = false;
            // Dropping the story here means a plain Open later always starts on the list.
            detailPrefix = null;
            canvasGroup.interactable = false; canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            var (panel, _, prt) = GlassKit.Panel(transform, "NewsListPanel", 420f, 400f, 44f);
            CafeCanvasUI.DockToSide(prt, 440f, 460f);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Latest news", () => Close()).root, prt, "ui_pos_newslist");

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(panel.transform, false);
            var body = content.GetComponent<RectTransform>();
            body.anchorMin = Vector2.zero; body.anchorMax = Vector2.one;
            // The bottom inset of 34 clears the footer, which sits between 10 and 30 from the
            // bottom edge.
            body.offsetMin = new Vector2(0, 34f); body.offsetMax = new Vector2(0, -48f);
            var (_, scroll, scrollRoot) = CafeCanvasUI.CreateScrollView(content.transform, "Scroll");
            this.scroll = scroll;
            CafeCanvasUI.AddVerticalLayout(scrollRoot.gameObject, 12f, 12f, 8f, 8f, 6f);
            listContent = scrollRoot;
            footerNote = GlassKit.Label(panel.transform, ListNote, 11f, GlassKit.Faint, GlassKit.Weight.Regular);
            footerNote.alignment = TextAlignmentOptions.Center;
            var fr = footerNote.rectTransform;
            fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(1f, 0f);
            fr.pivot = new Vector2(0.5f, 0f);
            fr.offsetMin = new Vector2(12f, 10f); fr.offsetMax = new Vector2(-12f, 30f);
        }

        private void Rebuild()
        {
            if (listContent == null) return;
            // Destroy only takes effect at the end of the frame, so the old rows are still
            // children while the new ones are added. This is one reason the scroll reset waits for
            // layout.
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            if (detailPrefix != null)
            {
                var story = NewsFeed.Find(detailPrefix);
                if (story != null)
                {
                    BuildStory(story);
                    if (footerNote != null) footerNote.text = StoryNote;
                    return;
                }
                // Falling through draws the list instead, with the list footer.
                detailPrefix = null; // the page has gone, as happens to a stale ticket
            }
            if (footerNote != null) footerNote.text = ListNote;

            var items = NewsFeed.Items;
            if (items == null || items.Length == 0)
            {
                GlassKit.Label(listContent, "No stories yet. The anchor reads them out as they come in.", 12f, GlassKit.Muted, GlassKit.Weight.Regular);
                return;
            }

            foreach (var item in items)
            {
                // The listener keeps this row's own item, not whichever one the loop ends on.
                var captured = item;
                var (row, bg, _) = CafeCanvasUI.CreatePanel(listContent, "Story",
                    0f, 0f, GlassKit.InputSprite);
                var le = row.AddComponent<LayoutElement>();
                le.flexibleWidth = 1f;
                le.minHeight = 52f;
                CafeCanvasUI.AddVerticalLayout(row, 10f, 10f, 8f, 8f, 2f);

                // A blank source shows as "News", here and in the story view.
                string srcName = string.IsNullOrWhiteSpace(item.source) ? "News" : item.source.Trim();

                // --- headline row: site + age on the left, share on the right
                var head = new GameObject("Head", typeof(RectTransform));
                head.transform.SetParent(row.transform, false);
                CafeCanvasUI.AddHorizontalLayout(head, 4f, false, true);

                var srcLabel = GlassKit.Label(head.transform, Escape(srcName), 11f, GlassKit.Amber, GlassKit.Weight.SemiBold);
                srcLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

                string age = NewsFeed.TimeAgo(item.posted_at);
                // An empty age adds no label, and the share button still sits at the right because
                // the site label takes the spare width.
                if (age.Length > 0)
                {
                    var when = GlassKit.Label(head.transform, age, 10.5f, GlassKit.Faint, GlassKit.Weight.Regular);
                    when.alignment = TextAlignmentOptions.Right;
                    when.textWrappingMode = TextWrappingModes.NoWrap;
                    when.overflowMode = TextOverflowModes.Overflow;
                    when.gameObject.AddComponent<LayoutElement>().preferredWidth = 64f;
                }
                AddShareButton(head.transform, item, 26f);

                // --- headline + summary
                var headline = GlassKit.Label(row.transform, Escape(item.title.Trim()), 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
                headline.overflowMode = TextOverflowModes.Overflow;

                // A summary that only repeats the headline is left out.
                if (!string.IsNullOrWhiteSpace(item.summary) && item.summary.Trim() != item.title.Trim())
                {
                    var summary = GlassKit.Label(row.transform, Escape(item.summary.Trim()), 12f, GlassKit.Muted, GlassKit.Weight.Regular);
                    summary.overflowMode = TextOverflowModes.Overflow;
                }

                // Tapping anywhere in the row opens the player's own story view, with the
                // comments. The icon beside it shares the story straight into chat.
                bg.raycastTarget = true;
                var btn = row.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.transition = Selectable.Transition.SpriteSwap;
                var ss = new SpriteState();
                ss.highlightedSprite = GlassKit.ChipHoverSprite;
                ss.pressedSprite = GlassKit.ChipHoverSprite;
                btn.spriteState = ss;
                btn.onClick.AddListener(() => OpenStory(captured));
            }
        }

        /// <summary>
        /// A news story put into regular chat, so anyone nearby can answer it there.
        /// Stories without an id have nothing to point at and get no button.
        /// </summary>
        private void AddShareButton(Transform parent, NewsFeed.Item item, float size)
        {
            // The share and the comment lookup both work by prefix, so an item without one cannot
            // be pointed at.
            if (StoryRef.PrefixOf(item) == null) return; // no id, nothing to point at

            var btn = GlassKit.IconButton(parent, "kit-msg", () => NewsFeed.Share(item), size, "Share in chat", true, null, null, false, 15f);
            var le = btn.root.AddComponent<LayoutElement>();
            le.preferredWidth = size; le.preferredHeight = size;
        }

        // ---------------------------------------------------------------
        // The story as the player read it, with the comments that followed it
        // ---------------------------------------------------------------
        private void BuildStory(NewsFeed.Item it)
        {
            string src = string.IsNullOrWhiteSpace(it.source) ? "News" : it.source.Trim();

            // Back to the list sits above the headline, so it is never hidden with it.
            var top = new GameObject("StoryTop", typeof(RectTransform));
            top.transform.SetParent(listContent, false);
            CafeCanvasUI.AddHorizontalLayout(top, 6f, false, true);
            top.AddComponent<LayoutElement>().minHeight = 30f;

            var back = GlassKit.IconButton(top.transform, "kit-back", ShowList, 30f, "Back to all stories", true, null, null, false, 16f);
            var ble = back.root.AddComponent<LayoutElement>();
            ble.preferredWidth = 30f; ble.preferredHeight = 30f;

            var srcLabel = GlassKit.Label(top.transform, src, 12f, GlassKit.Amber, GlassKit.Weight.SemiBold);
            srcLabel.alignment = TextAlignmentOptions.Left;
            srcLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            AddShareButton(top.transform, it, 30f);

            AddPicture(it);

            var headline = GlassKit.Label(listContent, Escape(it.title.Trim()), 16f, GlassKit.Text, GlassKit.Weight.SemiBold);
            headline.overflowMode = TextOverflowModes.Overflow;

            string age = NewsFeed.TimeAgo(it.posted_at);
            if (age.Length > 0)
                GlassKit.Label(listContent, "Posted " + age, 11f, GlassKit.Faint, GlassKit.Weight.Regular);

            if (!string.IsNullOrWhiteSpace(it.teaser))
            {
                var teaser = GlassKit.Label(listContent, Escape(it.teaser.Trim()), 13f, GlassKit.Muted, GlassKit.Weight.Regular);
                teaser.overflowMode = TextOverflowModes.Overflow;
            }

            // Desks that wrote a real summary get it kept; desks that left only the
            // headline do not get it said twice.
            if (!string.IsNullOrWhiteSpace(it.summary) && it.summary.Trim() != it.title.Trim())
            {
                var sum = GlassKit.Label(listContent, "<b><color=#F2A65A>Newsdesk says:</color></b> " + Escape(it.summary.Trim()),
                    13f, GlassKit.Text, GlassKit.Weight.Regular);
                sum.overflowMode = TextOverflowModes.Overflow;
            }

            // The button is shown only for an address NewsFeed accepts as openable. Otherwise the
            // story has no way out of the game.
            if (NewsFeed.IsOpenable(it.url))
            {
                var read = GlassKit.PrimaryButton(listContent, "Read full article on " + src, () => OutLink.Open(it.url, "news"), null, 38f);
                read.root.AddComponent<LayoutElement>().preferredHeight = 38f;
                read.label.overflowMode = TextOverflowModes.Ellipsis;
            }

            // ---------------- the conversation, right under the story it is about
            var hChat = GlassKit.CapsLabel(listContent, "Chat about this");
            hChat.gameObject.AddComponent<LayoutElement>().minHeight = 22f;

            var prefix = StoryRef.PrefixOf(it);
            // Null means the server has not answered yet. A different commentsFor means the rows
            // belong to an earlier story, so they show as loading rather than under the wrong
            // headline.
            if (comments == null || commentsFor != prefix)
            {
                GlassKit.Label(listContent, "Loading...", 12f, GlassKit.Faint, GlassKit.Weight.Regular);
            }
            else if (comments.Length == 0)
            {
                GlassKit.Label(listContent, "Nobody has talked about this yet. Share it in chat to start.",
                    12f, GlassKit.Muted, GlassKit.Weight.Regular);
            }
            else
            {
                foreach (var c in comments)
                {
                    var body = StoryRef.Strip(c.message);
                    // Once the story reference is stripped, a bare share leaves nothing or only
                    // the default line, so it is shown as a share rather than as an empty message.
                    if (string.IsNullOrWhiteSpace(body) || body == "Check this out:") body = "(shared this story)";
                    var txt = GlassKit.Label(listContent, "<b>" + Escape(c.user_name) + "</b>  " + Escape(body),
                        12.5f, GlassKit.Text, GlassKit.Weight.Regular);
                    txt.overflowMode = TextOverflowModes.Overflow;
                    txt.textWrappingMode = TextWrappingModes.Normal;
                }
            }

            var share = GlassKit.SecondaryButton(listContent, "Share in chat", () => NewsFeed.Share(it), GlassKit.Text, 32f);
            share.root.AddComponent<LayoutElement>().preferredHeight = 32f;
        }

        // The desk writes reports out of values that are not trusted, and this string
        // is pasted straight into a TMP body. An unencoded "<" anywhere in it would be
        // read as a rich-text tag. Names and site names are escaped by the same rule.
        private static string Escape(string v) =>
            (v ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        // ---------------------------------------------------------------
        // Loads the story's own picture and puts it above the headline. A download
        // that fails, times out or is not an image is left as it was: no picture
        // row at all, never a broken one.
        // ---------------------------------------------------------------
        private void AddPicture(NewsFeed.Item it)
        {
            string url = it.image_url;
            if (!NewsFeed.IsOpenable(url)) return; // no absolute web address, nothing to load

            if (!pictures.TryGetValue(url, out var tex))
            {
                // The set guards against a second download of the same address: every
                // NewsFeed.Changed rebuilds the story, and the cache has no entry until the first
                // request ends.
                if (loadingPictures.Add(url))
                    // Tied to the window, so closing it mid-download carries no risk of
                    // leaving an error behind.
                    StartCoroutine(LoadPicture(url, StoryRef.PrefixOf(it)));
                return;
            }
            if (tex == null) return; // fetched before and it was not usable

            var box = new GameObject("Picture", typeof(RectTransform));
            box.transform.SetParent(listContent, false);
            var le = box.AddComponent<LayoutElement>();
            le.preferredHeight = 150f;
            le.minHeight = 150f;
            le.flexibleWidth = 1f;

            // Centred and inset rather than stretched, so a square picture is not
            // blown up to the full width of the dialogue.
            var inner = new GameObject("Raw", typeof(RectTransform));
            inner.transform.SetParent(box.transform, false);
            var raw = inner.AddComponent<RawImage>();
            raw.texture = tex;
            raw.raycastTarget = false;
            var irt = inner.GetComponent<RectTransform>();
            irt.pivot = irt.anchorMax = irt.anchorMin = new Vector2(0.5f, 0.5f);
            var fit = inner.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // A 640×480 picture gives a ratio of about 1.33, so in the 150-high box it is drawn
            // about 200 wide and centred.
            fit.aspectRatio = tex.height > 0 ? (float)tex.width / tex.height : 1.5f;
        }

        private IEnumerator LoadPicture(string url, string forPrefix)
        {
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                // Small thumbnails.
                req.timeout = 10;
                yield return req.SendWebRequest();

                Texture2D tex = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    tex = DownloadHandlerTexture.GetContent(req);
                    // A tiny placeholder is no picture, so it is not pinned to the scroll.
                    if (tex != null && (tex.width < 32 || tex.height < 32)) tex = null;
                }
                pictures[url] = tex; // remembered either way, so a dead url is tried once
            }
            // The cache entry is written before this, so a rebuild never sees the address as
            // neither cached nor loading.
            loadingPictures.Remove(url);

            // Only worth redrawing if that very story is still on screen.
            if (isOpen && detailPrefix == forPrefix && pictures[url] != null) Rebuild();
        }

        // ---------------------------------------------------------------
        // Preview with a given set of stories
        // ---------------------------------------------------------------
        public void ShowForTest(NewsFeed.Item[] items)
        {
            // This replaces the feed's items before opening, so the sheet draws exactly the given
            // stories.
            NewsFeed.SetForTest(items);
            Open();
        }
    }
}
