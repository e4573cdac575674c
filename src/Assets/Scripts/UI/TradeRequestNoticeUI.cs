/*
 * Shows a top-centred card when the trade manager raises a trade request. It hides the card on the
 * manager's ended or opened events, or when the per-frame check finds that the current trade is no
 * longer the same pending request. Update polls until TradeManager.Instance exists, then
 * subscribes to its three events once; OnDestroy removes those handlers again. requestId is the
 * state shared between these paths: it is non-null only while a request is on screen.
 */
using NorsaVia.Furniture;
using NorsaVia.Network;
using TMPro;
using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>
    /// The notice of an incoming trade request from <see cref="TradeManager"/>: who asks,
    /// with Accept and Decline. It goes away when the request is answered, times out or
    /// the trade ends any other way.
    /// </summary>
    public class TradeRequestNoticeUI : MonoBehaviour
    {
        private TradeManager watched;
        private GameObject card;
        private TextMeshProUGUI line;
        /// <summary>
        /// Null whenever no request is shown; Update compares it with the manager's current trade
        /// id.
        /// </summary>
        private string requestId;

        private void Start()
        {
            BuildUI();
        }

        private void OnDestroy()
        {
            Unwatch();
        }

        private void Update()
        {
            // The trade manager may come up after this notice: listen once it is there.
            if (watched == null && TradeManager.Instance != null)
            {
                // Watched becomes non-null here, so the subscription happens once per manager.
                watched = TradeManager.Instance;
                watched.TradeRequestReceived += Show;
                watched.TradeEnded += Hide;
                watched.TradeOpened += Hide;
            }
            // The request was taken back or ran out without an event: drop the notice.
            if (requestId != null && (watched == null || watched.CurrentTrade == null
                || watched.CurrentTrade.id != requestId || watched.CurrentTrade.status != "pending"))
                Hide();
        }

        private void Unwatch()
        {
            if (watched == null) return;
            watched.TradeRequestReceived -= Show;
            watched.TradeEnded -= Hide;
            watched.TradeOpened -= Hide;
            // Clearing watched lets Update subscribe again if a manager is later found.
            watched = null;
        }

        private void Show(SupabaseClient.TradeSessionData session)
        {
            // A null session is ignored, and so is a request that arrives before the card is
            // built.
            if (card == null || session == null) return;
            requestId = session.id;
            string who = string.IsNullOrEmpty(session.initiator_name) ? "Someone" : session.initiator_name;
            line.text = who + " wants to trade with you.";
            card.SetActive(true);
            // Moving to the last sibling draws the notice above the other canvas children.
            transform.SetAsLastSibling();
        }

        private void Hide()
        {
            requestId = null;
            if (card != null) card.SetActive(false);
        }

        private void Accept()
        {
            watched?.AcceptRequest();
            // The card hides at once, without waiting for an event; with no manager the buttons
            // only hide it.
            Hide();
        }

        private void Decline()
        {
            watched?.DeclineRequest();
            Hide();
        }

        private void BuildUI()
        {
            // The object needs a RectTransform. It is pinned top-centre, 64 units below the top,
            // and sized 320 by 112.
            var rt = GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -64f);
            rt.sizeDelta = new Vector2(320f, 112f);

            var (panel, _, panelRt) = GlassKit.Panel(transform, "TradeNotice", 320, 112);
            card = panel;
            // The panel stretches over the root, so the root's size set above decides the card's
            // size.
            CafeCanvasUI.StretchFill(panelRt);
            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.offsetMin = new Vector2(14, 12);
            bodyRt.offsetMax = new Vector2(-14, -12);
            CafeCanvasUI.AddVerticalLayout(body, 0, padding: 0, spacing: 10);
            line = GlassKit.Label(body.transform, "", 13.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            line.name = "TradeNoticeLine";
            line.textWrappingMode = TextWrappingModes.Normal;
            var buttons = new GameObject("Buttons", typeof(RectTransform));
            buttons.transform.SetParent(body.transform, false);
            CafeCanvasUI.AddHorizontalLayout(buttons, 8f, true, true);
            GlassKit.Btn(buttons.transform, "Accept", Accept, 'p').Item1.name = "TradeAccept";
            GlassKit.Btn(buttons.transform, "Decline", Decline, 'c').Item1.name = "TradeDecline";
            // Only the card is deactivated; the root stays active so Update keeps polling.
            card.SetActive(false);
        }
    }
}
