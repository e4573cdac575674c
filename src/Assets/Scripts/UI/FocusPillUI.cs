/*
 * Shows a pill banner at the top of the screen for a shared focus timer in the current multiplayer
 * room, with four modes: hidden, a running countdown, a post-session prompt and a personal break
 * countdown. Each frame, Update moves the event handlers to whatever MultiplayerManager is
 * present, clears the session when the room changes, advances the mode on timers, then redraws.
 * Join, Leave and Stop apply a FocusMsg to the local FocusSession first and then broadcast the
 * same message as JSON. Refresh picks the label and buttons for the mode, and Relayout sizes the
 * pill to fit them.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Audio;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    public class FocusPillUI : MonoBehaviour
    {
        /// <summary>
        /// Hidden keeps the pill inactive; Done is shown only to members when their session ends;
        /// Break counts down to breakEndMs.
        /// </summary>
        private enum Mode
        {
            Hidden = 0,
            Running = 1,
            Done = 2,
            Break = 3,
        }

        /// <summary>
        /// StartBreak turns this into milliseconds: 300 * 1000L = 300000 ms after now.
        /// </summary>
        public const int BreakSeconds = 300;
        public const bool Enabled = false;

        private Mode mode;
        /// <summary>
        /// Wall-clock Unix milliseconds, while doneUntil below is in Time.unscaledTime seconds, so
        /// each must only be compared on its own scale.
        /// </summary>
        private long breakEndMs;
        private float doneUntil;
        private string lastRoom;
        /// <summary>
        /// The manager whose events are currently subscribed; Update compares it with Mp so
        /// handlers follow a replaced manager.
        /// </summary>
        private MultiplayerManager hooked;
        /// <summary>
        /// SyncSoon clears this before its delay and skips its broadcast if it is true once the
        /// delay ends.
        /// </summary>
        private bool syncHeard;
        private RectTransform pillRt;
        private GameObject pillGo;
        private RectTransform rowRt;
        private TextMeshProUGUI label;
        private GameObject iconGo;
        private GameObject primaryGo;
        private GameObject secondaryGo;
        private TextMeshProUGUI primaryLbl;
        private TextMeshProUGUI secondaryLbl;
        private Button primaryBtn;
        private Button secondaryBtn;
        /// <summary>
        /// shownText and shownButtons hold what Refresh last applied, so per-frame calls return
        /// early when nothing changed.
        /// </summary>
        private string shownText;
        private string shownButtons;
        private MultiplayerManager mpCache;
        private readonly FocusSession session = new FocusSession();

        /// <summary>
        /// Found once and cached; Unity's overloaded null check makes a destroyed cached manager
        /// compare equal to null, so a new search runs.
        /// </summary>
        private MultiplayerManager Mp
        {
            get
            {
                if (mpCache == null)
                {
                    mpCache = FindFirstObjectByType<MultiplayerManager>();
                }
                return mpCache;
            }
        }

        /// <summary>
        /// UTC Unix milliseconds, the same scale as the session's StartMs and the break end time.
        /// </summary>
        private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Null when there is no client instance, which makes IsMember and IsHost false.
        /// </summary>
        private static string Me => SupabaseClient.Instance != null ? SupabaseClient.Instance.UserId : null;

        private static string MyName => SupabaseClient.Instance != null ? SupabaseClient.Instance.UserName : "Someone";

        public bool SessionActive => session.Active;

        public bool IsMember => session.Active && Me != null && session.Members.Contains(Me);

        public bool IsHost => session.Active && Me != null && session.HostId == Me;

        public bool IsLive => Mp != null && Mp.IsLive;

        public string Mode_ => mode.ToString();

        /// <summary>
        /// Builds a JSON status string by hand; double quotes in the label become apostrophes so
        /// they cannot end the string, and "left" uses invariant culture, so 12.345 seconds is
        /// written as 12.3 on every locale.
        /// </summary>
        public string Describe()
        {
            long now = NowMs;
            return "{\"mode\":\"" + mode.ToString()
                + "\",\"active\":" + (session.Active ? "true" : "false")
                + ",\"left\":" + (session.Active ? session.RemainingSec(now).ToString("0.0", CultureInfo.InvariantCulture) : "0")
                + ",\"members\":" + session.MemberCount.ToString()
                + ",\"host\":\"" + session.HostName
                + "\",\"member\":" + (IsMember ? "true" : "false")
                + ",\"text\":\"" + (label != null ? label.text.Replace("\"", "'") : "")
                + "\",\"live\":" + (IsLive ? "true" : "false") + "}";
        }

        /// <summary>
        /// Screen offset below the pill: PopupTop + 8 when hidden, plus the pill height and another
        /// 8 when visible, e.g. 40 + 8 + 40 + 8 = 96.
        /// </summary>
        public float BottomEdge => PhoneLayout.PopupTop + 8f + (pillGo != null && pillGo.activeSelf ? pillRt.sizeDelta.y + 8f : 0f);

        public bool StartSession(int seconds)
        {
            return false;
        }

        /// <summary>
        /// Needs an active session and a signed-in user; the message carries the session's StartMs,
        /// and Refresh(true) redraws since membership changes the buttons.
        /// </summary>
        public void Join()
        {
            if (!session.Active || Me == null) return;
            FocusMsg msg = new FocusMsg { a = "join", u = Me, s = session.StartMs };
            session.Apply(msg, NowMs);
            Mp?.BroadcastFocus(JsonUtility.ToJson(msg));
            Refresh(true);
        }

        public void Leave()
        {
            if (!session.Active || Me == null) return;
            FocusMsg msg = new FocusMsg { a = "leave", u = Me, s = session.StartMs };
            session.Apply(msg, NowMs);
            Mp?.BroadcastFocus(JsonUtility.ToJson(msg));
            Refresh(true);
        }

        /// <summary>
        /// Only the host may stop; the pill is hidden directly rather than refreshed.
        /// </summary>
        public void Stop()
        {
            if (!IsHost) return;
            FocusMsg msg = new FocusMsg { a = "stop", u = Me, s = session.StartMs };
            session.Apply(msg, NowMs);
            Mp?.BroadcastFocus(JsonUtility.ToJson(msg));
            SetMode(Mode.Hidden);
        }

        private void StartBreak()
        {
            breakEndMs = NowMs + BreakSeconds * 1000L;
            SetMode(Mode.Break);
        }

        private void OnFocusMessage(string json)
        {
        }

        /// <summary>
        /// Redraws only when the session reports that removing this player changed it.
        /// </summary>
        private void OnPlayerGone(string userId)
        {
            if (session.PlayerGone(userId))
            {
                Refresh(true);
            }
        }

        /// <summary>
        /// Only members of an active session react, and not to their own arrival, by scheduling a
        /// sync broadcast.
        /// </summary>
        private void OnPlayerHere(string userId)
        {
            if (!session.Active || !IsMember || userId == Me) return;
            StartCoroutine(SyncSoon());
        }

        /// <summary>
        /// Waits a random 0.15–0.9 s, then sends the whole session state in one message, with
        /// members joined by commas, e.g. "a,b".
        /// </summary>
        private IEnumerator SyncSoon()
        {
            syncHeard = false;
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.15f, 0.9f));
            if (syncHeard || !session.Active) yield break;

            StringBuilder members = new StringBuilder();
            foreach (string member in session.Members)
            {
                if (members.Length > 0) members.Append(',');
                members.Append(member);
            }
            FocusMsg msg = new FocusMsg
            {
                a = "sync",
                u = Me,
                s = session.StartMs,
                l = session.LengthSec,
                h = session.HostId,
                hn = session.HostName,
                m = members.ToString()
            };
            Mp?.BroadcastFocus(JsonUtility.ToJson(msg));
        }

        /// <summary>
        /// Order matters: handlers are rehooked first, then a room change clears the session, then
        /// timers advance the mode, then the countdown is redrawn.
        /// </summary>
        private void Update()
        {
            MultiplayerManager mp = Mp;
            if (mp != hooked)
            {
                if (hooked != null)
                {
                    hooked.FocusMessage -= OnFocusMessage;
                    hooked.PlayerHere -= OnPlayerHere;
                    hooked.PlayerGone -= OnPlayerGone;
                }
                hooked = mp;
                if (hooked != null)
                {
                    hooked.FocusMessage += OnFocusMessage;
                    hooked.PlayerHere += OnPlayerHere;
                    hooked.PlayerGone += OnPlayerGone;
                }
            }

            string room = mp != null ? mp.CurrentRoomId : null;
            // A room change drops the shared session, but a running break is kept because it
            // belongs only to this player.
            if (room != lastRoom)
            {
                lastRoom = room;
                session.Clear();
                if (mode != Mode.Break)
                {
                    SetMode(Mode.Hidden);
                }
            }

            long now = NowMs;
            if (mode == Mode.Running && session.IsOver(now))
            {
                // Membership is read before Clear, since clearing makes IsMember false.
                bool wasMember = IsMember;
                session.Clear();
                if (wasMember)
                {
                    UISoundManager.Play(UISound.FocusDone);
                    // Unscaled time keeps the 90-second prompt independent of Time.timeScale.
                    doneUntil = Time.unscaledTime + 90f;
                    SetMode(Mode.Done);
                }
                else
                {
                    SetMode(Mode.Hidden);
                }
            }
            else if (mode == Mode.Done && Time.unscaledTime > doneUntil)
            {
                SetMode(Mode.Hidden);
            }
            else if (mode == Mode.Break && now >= breakEndMs)
            {
                UISoundManager.Play(UISound.FocusDone);
                SetMode(Mode.Hidden);
            }

            if (mode != Mode.Hidden)
            {
                // Called every frame so the countdown text ticks; the cached comparison in Refresh
                // keeps unchanged frames cheap.
                Refresh(false);
            }
        }

        /// <summary>
        /// Unsubscribes so a surviving manager does not keep calling into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (hooked != null)
            {
                hooked.FocusMessage -= OnFocusMessage;
                hooked.PlayerHere -= OnPlayerHere;
                hooked.PlayerGone -= OnPlayerGone;
            }
        }

        /// <summary>
        /// The pill is built lazily on the first mode change; for Hidden, Refresh returns at once
        /// after the pill is deactivated.
        /// </summary>
        private void SetMode(Mode m)
        {
            mode = m;
            if (pillGo == null) Build();
            pillGo.SetActive(m != Mode.Hidden);
            Refresh(true);
        }

        /// <summary>
        /// Anchors the pill at the top centre, offset down by PopupTop + 8 (the same offset
        /// Relayout reapplies), and leaves it inactive until SetMode shows it.
        /// </summary>
        private void Build()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            var panel = GlassKit.Panel(transform, "FocusPill", 360f, 40f, 24f, 0.3f, 20, false);
            GameObject pill = panel.Item1;
            RectTransform rt = panel.Item3;
            pillGo = pill;
            pillRt = rt;
            Vector2 topCenter = new Vector2(0.5f, 1f);
            rt.anchorMin = topCenter;
            rt.anchorMax = topCenter;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -(PhoneLayout.PopupTop + 8f));

            GameObject row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(pill.transform, false);
            rowRt = (RectTransform)row.transform;
            CafeCanvasUI.StretchFill(rowRt);
            // The layout sizes its children without stretching them; the label's flexibleWidth of
            // 1 lets it take the leftover width.
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(14, 8, 4, 4);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            GameObject icon = UIIcons.Create(row.transform, "kit-target", 16f, GlassKit.Amber).Item1;
            iconGo = icon;
            LayoutElement iconLe = icon.AddComponent<LayoutElement>();
            iconLe.minWidth = 16f;
            iconLe.preferredWidth = 16f;
            iconLe.preferredHeight = 16f;

            label = GlassKit.Label(row.transform, "", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // The secondary button is created before the primary, so it sits to the left of it in
            // the row.
            var btn = GlassKit.Btn(row.transform, "Not now", null, 'c', null, 28f, false, null);
            secondaryGo = btn.Item1;
            secondaryBtn = btn.Item2;
            secondaryLbl = btn.Item3;
            btn = GlassKit.Btn(row.transform, "Join", null, 'p', null, 28f, false, null);
            primaryGo = btn.Item1;
            primaryBtn = btn.Item2;
            primaryLbl = btn.Item3;
            primaryGo.name = "FocusPrimary";
            secondaryGo.name = "FocusSecondary";
            pillGo.SetActive(false);
        }

        private void Refresh(bool force)
        {
            if (pillGo == null || mode == Mode.Hidden) return;

            long now = NowMs;
            string text;
            string primaryText = null;
            string secondaryText = null;
            UnityAction primaryAct = null;
            UnityAction secondaryAct = null;

            // Hidden never reaches here because of the early return, so the default case handles
            // Break.
            switch (mode)
            {
                case Mode.Running:
                    text = session.Line(now);
                    if (!IsMember)
                    {
                        primaryText = "Join";
                        primaryAct = Join;
                    }
                    else if (IsHost)
                    {
                        primaryText = "Stop";
                        primaryAct = Stop;
                    }
                    else
                    {
                        primaryText = "Leave";
                        primaryAct = Leave;
                    }
                    break;
                case Mode.Done:
                    text = "Nice work. Break for 5 minutes?";
                    primaryText = "Take a break";
                    primaryAct = StartBreak;
                    secondaryText = "Not now";
                    secondaryAct = () => SetMode(Mode.Hidden);
                    break;
                default:
                    // Remaining milliseconds become seconds for Clock, e.g. 125000 ms gives 125.0.
                    text = "Break · " + FocusSession.Clock((breakEndMs - now) / 1000d) + " left";
                    primaryText = "End break";
                    primaryAct = () => SetMode(Mode.Hidden);
                    break;
            }

            // Signature of the button set, e.g. "Running|Join||False|False" for a non-member;
            // listeners are rebound only when it changes.
            string buttons = mode.ToString() + "|" + primaryText + "|" + secondaryText + "|" + IsMember.ToString() + "|" + IsHost.ToString();
            bool buttonsChanged = buttons != shownButtons;
            if (!force && text == shownText && !buttonsChanged) return;

            shownText = text;
            shownButtons = buttons;
            label.text = text;
            if (buttonsChanged)
            {
                Rebind(primaryBtn, primaryLbl, primaryGo, primaryText, primaryAct);
                Rebind(secondaryBtn, secondaryLbl, secondaryGo, secondaryText, secondaryAct);
            }
            Relayout();
        }

        /// <summary>
        /// Listeners are removed before adding, so repeated rebinds never stack handlers; a null
        /// text hides the button and leaves it with no listener.
        /// </summary>
        private static void Rebind(Button btn, TextMeshProUGUI lbl, GameObject go, string text, UnityAction act)
        {
            go.SetActive(text != null);
            btn.onClick.RemoveAllListeners();
            if (text == null) return;
            GlassKit.SetBtnText(lbl, text);
            btn.onClick.AddListener(act);
        }

        /// <summary>
        /// Sizes the pill from the unwrapped text width and the visible buttons. Example: text 200
        /// and one 80-wide button give buttonsSpan 88, width min(500, 46 + 200 + 2 + 88) = 336 and
        /// labelWidth 336 - 22 - 16 - 8 - 88 = 202.
        /// </summary>
        private void Relayout()
        {
            RectTransform parent = transform.parent != null ? transform.parent as RectTransform : null;
            // Falls back to 800 when there is no parent or its width of 10 or less suggests it is
            // not laid out yet.
            float parentWidth = parent != null && parent.rect.width > 10f ? parent.rect.width : 800f;
            float maxWidth = Mathf.Min(parentWidth - 24f, 500f);

            float buttonsWidth = 0f;
            int buttonCount = 0;
            foreach (GameObject go in new[] { primaryGo, secondaryGo })
            {
                if (go.activeSelf)
                {
                    buttonsWidth += LayoutUtility.GetPreferredWidth((RectTransform)go.transform);
                    buttonCount++;
                }
            }

            float buttonsSpan = buttonCount > 0 ? 8f + buttonsWidth + (buttonCount - 1) * 8f : 0f;
            // A 10000-wide limit measures the text on one line.
            float textWidth = label.GetPreferredValues(label.text, 10000f, 0f).x;
            float width = Mathf.Min(maxWidth, 46f + textWidth + 2f + buttonsSpan);
            float labelWidth = width - 22f - 16f - 8f - buttonsSpan;
            // Measures again, wrapped at the label width (at least 40), to get the height; the
            // pill is at least 40 tall, with 16 added for padding.
            float textHeight = Mathf.Ceil(label.GetPreferredValues(label.text, Mathf.Max(40f, labelWidth), 0f).y);
            pillRt.sizeDelta = new Vector2(Mathf.Ceil(width), Mathf.Max(40f, textHeight + 16f));
            pillRt.anchoredPosition = new Vector2(0f, -(PhoneLayout.PopupTop + 8f));
        }

        /// <summary>
        /// Does nothing if no toast UI is found; warnings use an orange tint instead of amber.
        /// </summary>
        private static void Toast(string title, string body, bool warn)
        {
            FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", title, body, warn ? new Color(0.85f, 0.65f, 0.2f) : GlassKit.Amber);
        }
    }
}
