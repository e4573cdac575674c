/*
 * Shows a report window for a player, room or display. It sends the chosen reason, the optional
 * details and, for players, buffered chat lines through SupabaseClient.FileReport. At most one
 * window exists: Open closes the previous one, the static current points at the live instance, and
 * OnDestroy clears it. OnSendClicked checks that a reason is picked, disables Send and hands off
 * to the static Submit. Submit's callback closes the window on success, or re-enables Send and
 * shows a mapped error. LastResult, State and SendOpen expose the flow as plain text for a test
 * driver.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Report window: why, optional details, send. One window serves players,
    /// rooms and displays; <see cref="Submit"/> is the single submit-and-refresh
    /// path.
    /// </summary>
    public class ReportDialogUI : MonoBehaviour
    {
        /// <summary>
        /// ReasonCodes and ReasonLabels are parallel arrays: chip i shows label i and sends code i,
        /// so both must keep the same length and order.
        /// </summary>
        public static readonly string[] ReasonCodes = { "harassment", "sexual", "spam", "illegal", "other" };
        public static readonly string[] ReasonLabels = { "Harassment or hate", "Sexual content", "Spam or scam",
                                                         "Illegal content", "Something else" };

        static ReportDialogUI current;
        public static bool IsOpen => current != null;

        /// <summary>
        /// Set to "" on open, then "sending", "sent", "already" or "error: &lt;reason&gt;" as a
        /// submit progresses.
        /// </summary>
        public static string LastResult = "";

        string kind;
        string targetName;
        string targetUserId;
        string roomId;
        string furnitureId;

        /// <summary>
        /// -1 means no reason has been chosen yet, and OnSendClicked refuses to send in that state.
        /// </summary>
        int reasonIndex = -1;
        /// <summary>
        /// Chips are added in ReasonLabels order, so list index i is reason i for PaintChips.
        /// </summary>
        readonly List<(Image img, TextMeshProUGUI label)> chips = new List<(Image, TextMeshProUGUI)>();
        /// <summary>
        /// This blocks a second submit until the first callback re-enables sending or closes the
        /// window.
        /// </summary>
        bool sending;

        TMP_InputField input;
        TextMeshProUGUI errorLabel;
        Button sendBtn;

        public static void CloseCurrent()
        {
            // Destroy takes effect later, so current is cleared here at once. OnDestroy then
            // clears it only if it still points at that window.
            if (current != null) Destroy(current.gameObject);
            current = null;
        }

        public static string State()
        {
            if (current == null) return "closed";
            // The result reads like "open kind=room target=this reason=none".
            return "open kind=" + current.kind + " target=" + current.targetName + " reason="
                   + (current.reasonIndex >= 0 ? ReasonCodes[current.reasonIndex] : "none");
        }

        /// <summary>Opens the window on a player.</summary>
        public static void OpenPlayer(string userId, string displayName, string roomId)
            => Open("player", displayName, userId, roomId, null);

        public static void OpenBoardPost(string userId, string author, string roomId, long postId, string body)
        {
            // Board posts are filed as player reports, with the details prefilled from the post
            // number and body; the reporter can still edit them.
            OpenPlayer(userId, author, roomId);
            if (current != null && current.input != null)
                current.input.text = "Café board post #" + postId + ": " + body;
        }

        public static void OpenRoom(string roomId, string roomName)
            => Open("room", roomName, null, roomId, null);

        public static void OpenDisplay(string furnitureId, string roomId, string title)
            => Open("display", string.IsNullOrWhiteSpace(title) ? "this picture" : title, null, roomId, furnitureId);

        static void Open(string kind, string name, string userId, string roomId, string furnitureId)
        {
            // Opening a new report always replaces any window already open.
            CloseCurrent();

            // Parent to the furniture info panel's layer so the window lands above
            // the furniture and player info panels (child order decides drawing).
            FurnitureInfoPanelUI info = FindFirstObjectByType<FurnitureInfoPanelUI>();
            Transform parent = info != null ? info.transform.parent : null;
            if (parent == null)
            {
                Canvas canvas = FindFirstObjectByType<Canvas>();
                // With neither an info panel nor any canvas, no window opens and LastResult is
                // left unchanged.
                if (canvas == null) return;
                parent = canvas.transform;
            }

            GameObject go = new GameObject("ReportDialog", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Being the last sibling makes the window draw above the other panels under the same
            // parent.
            go.transform.SetAsLastSibling();
            CafeCanvasUI.StretchFill((RectTransform)go.transform);
            current = go.AddComponent<ReportDialogUI>();
            current.kind = kind;
            // A blank name becomes "this player" for players and "this" for other kinds.
            current.targetName = string.IsNullOrWhiteSpace(name) ? (kind == "player" ? "this player" : "this") : name;
            current.targetUserId = userId;
            current.roomId = roomId;
            current.furnitureId = furnitureId;
            LastResult = "";
            current.Build();
        }

        void Build()
        {
            RectTransform host = (RectTransform)transform.parent;
            // The width follows the host minus 24 but stays within 260–360. A 300 host gives 276,
            // a 600 host gives 360 and a 200 host gives 260.
            float w = Mathf.Clamp(host.rect.width - 24f, 260f, 360f);
            // A 30-character name becomes its first 27 characters plus "...", which is 30 again.
            // Names of up to 28 characters are kept whole.
            string title = targetName.Length > 28 ? targetName.Substring(0, 27) + "..." : targetName;
            string heading = kind == "player" ? "Report " + title :
                             kind == "room" ? "Report room " + title : "Report this picture";

            // FitCard at the end of Build resizes the card height to its content while keeping
            // this width.
            var (root, _, rt) = GlassKit.Panel(transform, "ReportPanel", w, 200f, 44f, 0.5f, 16, true);
            CafeCanvasUI.CenterAnchored(rt, w, 200f);
            GlassKit.Header(root, heading, CloseCurrent);
            var (body, footer) = GlassKit.CardBodyAndFooter(root, true);

            GlassStyle.H3(body.transform, "What is the problem?");
            GlassStyle.Gap(body.transform, 8f);

            for (int i = 0; i < ReasonLabels.Length; i++)
            {
                // The loop variable is copied so each chip's lambda selects its own reason rather
                // than the final loop value.
                int idx = i;
                var (go, b, text) = GlassKit.Btn(body.transform, ReasonLabels[i], () => SelectReason(idx),
                                                 'c', null, 36, true);
                // With the hover/press transition off, PaintChips' sprite swap is the only
                // selection cue.
                b.transition = Selectable.Transition.None;
                LayoutElement le = go.GetOrAdd<LayoutElement>();
                le.preferredHeight = le.minHeight = 36f;
                le.flexibleWidth = 1f;
                chips.Add((go.GetComponent<Image>(), text));
                GlassStyle.Gap(body.transform, 4f);
            }
            PaintChips();

            GlassStyle.Gap(body.transform, 8f);
            var (inputGo, tmp) = GlassKit.InputField(body.transform, "Add details (optional)", 500, 14, 40);
            LayoutElement ile = inputGo.GetComponent<LayoutElement>();
            if (ile == null) ile = inputGo.AddComponent<LayoutElement>();
            ile.minHeight = ile.preferredHeight = 40f;
            tmp.characterLimit = 500;
            input = tmp;

            // The note appears only when the buffer holds lines for this user, but Submit attaches
            // the buffer's JSON for every player report.
            if (kind == "player" && NorsaVia.Network.ReportChatBuffer.Count(targetUserId) > 0)
            {
                GlassStyle.Gap(body.transform, 8f);
                GlassStyle.Small(body.transform, "The last chat lines from this player are attached.")
                    .richText = false;
            }

            errorLabel = GlassStyle.Text(body.transform, "", GlassStyle.Role.Small, GlassKit.ErrorText);
            // The error line stays hidden until ShowError gets a non-empty message.
            errorLabel.gameObject.SetActive(false);

            // Stock buttons give themselves enormous layout minimums; the
            // footer is a shared horizontal row, so both buttons are pinned
            // to one height and Cancel keeps to the short end.
            var (cancelGo, _, cancelLabel) = GlassKit.SecondaryButton(footer.transform, "Cancel",
                                                                      CloseCurrent, height: 36f);
            Image cancelImg = cancelGo.GetComponent<Image>();
            if (cancelImg != null) { cancelImg.sprite = GlassKit.ChipSprite; cancelImg.type = Image.Type.Sliced; }
            LayoutElement cle = cancelGo.GetOrAdd<LayoutElement>();
            cle.preferredHeight = 36f;
            // The minimum width is the label's preferred width rounded up plus 28. A 45.3-wide
            // "Cancel" gives 46 + 28 = 74.
            cle.minWidth = Mathf.Ceil(cancelLabel.GetPreferredValues("Cancel").x) + 28f;

            var (sendGo, b2, sendLabel) = GlassKit.PrimaryButton(footer.transform, "Send report", OnSendClicked, height: 36f);
            sendBtn = b2;
            LayoutElement sle = sendGo.GetOrAdd<LayoutElement>();
            sle.preferredHeight = 36f;
            sle.flexibleWidth = 1f;
            sle.minWidth = Mathf.Ceil(sendLabel.GetPreferredValues("Send report").x) + 28f;

            GlassKit.FitCard(rt, body, keepWidth: true);
        }

        /// <summary>Test seam: drive the dialog the way a player would.</summary>
        public static string SendOpen(string reasonCode, string text)
        {
            // A test driver reads these strings back directly.
            if (current == null) return "no report window open";
            int idx = Array.IndexOf(ReasonCodes, reasonCode);
            if (idx < 0) return "unknown reason; use one of: " + string.Join(", ", ReasonCodes);
            current.SelectReason(idx);
            if (current.input != null) current.input.text = text ?? "";
            // LastResult later becomes the outcome set by Submit. If a send is already in flight,
            // OnSendClicked returns early and it stays "sending".
            LastResult = "sending";
            current.OnSendClicked();
            return "sending";
        }

        void SelectReason(int idx)
        {
            reasonIndex = idx;
            PaintChips();
            // Picking a reason clears any "Please pick a reason." message.
            ShowError(null);
        }

        void PaintChips()
        {
            for (int i = 0; i < chips.Count; i++)
            {
                bool selected = i == reasonIndex;
                // The selected chip uses the primary sprite and ink text; all others revert to the
                // plain chip look.
                if (chips[i].img != null) chips[i].img.sprite = selected ? GlassKit.PrimarySprite : GlassKit.ChipSprite;
                if (chips[i].label != null) chips[i].label.color = selected ? GlassKit.Ink : GlassKit.Text;
            }
        }

        void ShowError(string message)
        {
            if (errorLabel == null) return;
            errorLabel.text = message ?? "";
            errorLabel.gameObject.SetActive(!string.IsNullOrEmpty(message));
            // The card is taken to be the RectTransform three levels above the label's parent. It
            // is refitted so the card grows or shrinks as the error line appears or hides.
            RectTransform rt = errorLabel.transform.parent != null
                ? errorLabel.transform.parent.parent?.parent as RectTransform
                : null;
            if (rt != null) GlassKit.FitCard(rt, errorLabel.transform.parent.gameObject, keepWidth: true);
        }

        void OnSendClicked()
        {
            if (sending) return;
            if (reasonIndex < 0) { ShowError("Please pick a reason."); return; }
            sending = true;
            if (sendBtn != null) sendBtn.interactable = false;
            // The details are trimmed, and a missing input field counts as empty text.
            string text = input != null ? (input.text ?? "").Trim() : "";
            // Unity's overloaded == makes a destroyed component equal null, so a callback that
            // arrives after the window closed is ignored.
            ReportDialogUI self = this;
            Submit(kind, targetUserId, roomId, furnitureId, ReasonCodes[reasonIndex], text, (ok, keepOpen, message) =>
            {
                // The window may have been closed by another path meanwhile.
                if (self == null) return;
                // keepOpen is false after a sent or already-reported outcome, so the window
                // closes; errors keep it open for a retry.
                if (!keepOpen) { CloseCurrent(); return; }
                sending = false;
                if (sendBtn != null) sendBtn.interactable = true;
                ShowError(message);
            });
        }

        /// <summary>
        /// The single submit-and-refresh path shared by every report surface.
        /// Done receives (sent, keepOpen, errorMessageForUi).
        /// </summary>
        public static void Submit(string kind, string targetUserId, string roomId, string furnitureId,
                                  string reasonCode, string text, Action<bool, bool, string> onDone)
        {
            SupabaseClient client = SupabaseClient.Instance;
            // Without a client the caller gets a retryable error straight away and nothing is
            // sent.
            if (client == null) { LastResult = "error: no client"; onDone?.Invoke(false, true, "Could not send the report. Please try again."); return; }

            // Only player reports carry chat lines; every other kind sends an empty JSON array.
            string chatJson = kind == "player" ? NorsaVia.Network.ReportChatBuffer.ToJson(targetUserId) : "[]";
            client.FileReport(kind, targetUserId, roomId, furnitureId, reasonCode, text, chatJson,
                reply =>
                {
                    if (reply != null && reply.ok)
                    {
                        LastResult = "sent";
                        Toast("Report sent", "A person will read it.", GlassKit.Amber);
                        onDone?.Invoke(true, false, null);
                    }
                    else if (reply != null && reply.reason == "already_reported")
                    {
                        // A duplicate report counts as sent: the reporter sees a toast and the
                        // window closes.
                        LastResult = "already";
                        Toast("Already reported", "You already reported this. We have it.", GlassKit.Amber);
                        onDone?.Invoke(true, false, null);
                    }
                    else
                    {
                        // A null reply is recorded as "unknown", which maps to the generic
                        // message.
                        string reason = reply != null ? reply.reason : "unknown";
                        LastResult = "error: " + reason;
                        onDone?.Invoke(false, true, ErrorText(reason));
                    }
                },
                err =>
                {
                    // A transport failure keeps the window open with a connection message, while
                    // LastResult records the raw error.
                    LastResult = "error: " + err;
                    onDone?.Invoke(false, true, "Could not send the report. Please check your connection and try again.");
                });
        }

        /// <summary>
        /// Known server reason codes get specific wording; any other code gets the generic retry
        /// text.
        /// </summary>
        static string ErrorText(string reason)
        {
            switch (reason)
            {
                case "too_many": return "You have sent many reports today. Please try again tomorrow.";
                case "self_report": return "You cannot report yourself or your own room.";
                case "target_missing": return "This is not there any more, so it cannot be reported.";
                case "text_too_long": return "Please keep the details under 500 characters.";
                default: return "Could not send the report. Please try again.";
            }
        }

        static void Toast(string title, string subtitle, Color accent)
        {
            // With no ToastNotificationUI in the scene, no toast is shown.
            FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", title, subtitle, accent);
        }

        void Update()
        {
            // Escape closes the current window, which is the only one that exists.
            if (Input.GetKeyDown(KeyCode.Escape)) CloseCurrent();
        }

        void OnDestroy()
        {
            // This guards against a later window having already replaced current before this one's
            // destruction runs.
            if (current == this) current = null;
        }
    }
}
