/*
 * Temporarily highlights the character who sent a chat bubble: a breathing two-layer ring is drawn
 * at their feet and their name tag is recoloured, fading in and out over a fixed three-second
 * window. Mark resolves a sender id or name to the local player or a remote player, creates the
 * single shared component on first use, and calls Begin. Begin restores any earlier highlight
 * before it captures the new tag's colours. Update reapplies the effect each frame on unscaled
 * time and, once the window ends or the target is gone, restores the saved colours and disables
 * itself. Handle is a JSON hook that fakes chat activity and reports highlight and bubble-stack
 * state.
 */
using TMPro;
using UnityEngine;
using NorsaVia.Player;

namespace NorsaVia.Chat
{
    /// <summary>
    /// When a bubble is opened, its speaker visibly answers for it
    /// for a few seconds: an amber ring at their feet, their name tag and the little
    /// score chip swap pill for ink, and their character opens the inspect pane.
    /// Then they settle quietly.
    /// One highlight at a time — tapping another bubble just moves the spotlight.
    /// </summary>
    public class SpeakerHighlight : MonoBehaviour
    {
        /// <summary>
        /// Seconds from Begin to expiry; FadeIn and FadeOut are ramps inside this window, not added
        /// to it.
        /// </summary>
        const float Duration = 3f;
        const float FadeIn = 0.15f;
        const float FadeOut = 0.5f;
        static readonly Color Amber = new Color32(242, 166, 90, 255);
        static readonly Color Ink = new Color32(29, 18, 6, 255);

        /// <summary>
        /// The single shared highlighter, created by Mark on first use and cleared in OnDestroy;
        /// the static properties read through it.
        /// </summary>
        static SpeakerHighlight instance;

        /// <summary>
        /// Set on each successful Mark and never cleared by Restore, so they still name the last
        /// speaker after the highlight has expired.
        /// </summary>
        public static string MarkedId { get; private set; }
        public static string MarkedName { get; private set; }
        /// <summary>
        /// Becomes false once Update disables the component at expiry or once the target is lost.
        /// </summary>
        public static bool Active => instance != null && instance.enabled && instance.target != null;
        public static float SecondsLeft => Active ? Mathf.Max(0f, instance.until - Time.unscaledTime) : 0f;
        public static string TargetObjectName => Active ? instance.target.name : "";

        Transform target;
        float startedAt;
        float until;
        LineRenderer ringCore;
        LineRenderer ringGlow;
        Material ringMaterial;
        NameTagLayout tag;
        TextMeshPro tagText;
        /// <summary>
        /// Colours captured in Begin so Restore can write them back; each is meaningful only while
        /// its matching renderer reference is non-null.
        /// </summary>
        Color pillOriginal;
        Color textOriginal;
        Color chipOriginal;
        Color chipTextOriginal;
        SpriteRenderer chipSprite;
        TextMeshPro chipText;

        /// <summary>Called by ChatManager when a bubble is opened. Returns where to go.</summary>
        public static string Mark(string senderId, string senderName, bool isKeeper)
        {
            // A null result means the speaker is not present as the live local player or as a
            // non-fading remote player.
            Transform target = Resolve(senderId, senderName);
            if (target == null)
            {
                // The room is the story: someone who has walked off still left their mark.
                if (isKeeper || string.IsNullOrEmpty(senderId)) return "unknown";
                // Keeper lines and lines without an id get no toast and report "unknown"; any
                // other missing speaker gets a toast and reports "left".
                var toast = UnityEngine.Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", (string.IsNullOrEmpty(senderName) ? "Someone" : senderName) + " has left the room.", "",
                        NorsaVia.UI.GlassKit.Amber);
                return "left";
            }
            // Created lazily as a standalone GameObject, so the highlighter only exists after the
            // first successful Mark.
            if (instance == null)
            {
                var go = new GameObject("SpeakerHighlight");
                instance = go.AddComponent<SpeakerHighlight>();
            }
            instance.Begin(target);
            // The profile pane opens only on success, because the "unknown" and "left" paths have
            // already returned.
            PlayerController.OpenProfileOf(target);
            MarkedId = senderId;
            MarkedName = senderName;
            return "marked";
        }

        static Transform Resolve(string id, string name)
        {
            // Match by stable character id — display names repeat once a second
            // instance of the same character joins. The remote (non-fading) copy is
            // the person; the local avatar answers when you clicked your own line.
            bool byId = !string.IsNullOrEmpty(id);
            // The local avatar is checked first. With an id it must equal the client's UserId;
            // without one, the name must be non-empty and equal the client's UserName. With no
            // client, this check never matches.
            var client = NorsaVia.Network.SupabaseClient.Instance;
            var local = UnityEngine.Object.FindFirstObjectByType<PlayerController>();
            if (local != null && ((byId && client != null && id == client.UserId)
                                 || (!byId && client != null && !string.IsNullOrEmpty(name) && name == client.UserName)))
                return local.transform;

            foreach (var p in UnityEngine.Object.FindObjectsByType<NorsaVia.Network.RemotePlayer>(FindObjectsSortMode.None))
            {
                // Fading copies are skipped, so the first live RemotePlayer with the same id, or
                // without an id the same non-empty display name, is returned.
                if (p == null || p.IsFading) continue;
                if (byId ? p.UserId == id : (!string.IsNullOrEmpty(name) && p.DisplayName == name)) return p.transform;
            }
            return null;
        }

        void Begin(Transform who)
        {
            // Restoring first puts the previous speaker's tag back before its references are
            // overwritten, which is how a second Mark moves the highlight instead of stacking it.
            Restore();
            target = who;
            startedAt = Time.unscaledTime;
            // Unscaled time keeps the three-second window running even when Time.timeScale is
            // changed or set to zero.
            until = startedAt + Duration;

            // The material and both rings are built once and reused by every later Begin;
            // OnDestroy frees the material.
            if (ringCore == null)
            {
                var sprites = Shader.Find("Sprites/Default");   // universal: renders in every RP/build
                ringMaterial = new Material(sprites);
                ringCore = MakeRing("Core", 0.045f);
                ringGlow = MakeRing("Glow", 0.20f);
            }
            // The name tag is searched for under the target; when there is none, only the ring is
            // shown.
            tag = who.GetComponentInChildren<NameTagLayout>();
            if (tag != null)
            {
                tagText = tag.GetComponent<TextMeshPro>();
                if (tagText != null) textOriginal = tagText.color;
                if (tag.pill != null) pillOriginal = tag.pill.color;
                if (tag.chip != null)
                {
                    chipSprite = tag.chip.GetComponent<SpriteRenderer>();
                    if (chipSprite != null) chipOriginal = chipSprite.color;
                }
                if (tag.chipText != null)
                {
                    chipText = tag.chipText.GetComponent<TextMeshPro>();
                    if (chipText != null) chipTextOriginal = chipText.color;
                }
            }
            // Re-enabling the component restarts Update, and Apply runs now so the ring sits on
            // the target within this same frame.
            ringCore.enabled = ringGlow.enabled = true;
            enabled = true;
            Apply();
        }

        LineRenderer MakeRing(string ringName, float width)
        {
            var go = new GameObject("SpeakerRing_" + ringName);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // World-space points make the ring ignore its parent, the highlighter object, so Apply
            // can place it directly around the target.
            lr.useWorldSpace = true;
            lr.loop = true;
            // 48 points, matching the loop in Apply; loop joins the last point back to the first.
            lr.positionCount = 48;
            lr.startWidth = lr.endWidth = width;
            lr.material = ringMaterial;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        void Update()
        {
            // The target becomes null either through Restore or because its GameObject was
            // destroyed, which Unity's overloaded null check reports as null.
            if (target == null || Time.unscaledTime >= until)
            {
                Restore();
                enabled = false;
                return;
            }
            Apply();
        }

        void Apply()
        {
            float now = Time.unscaledTime;
            // Life is the smaller of the fade-in and fade-out ramps. For example, 0.075 s after
            // Begin it is min(0.5, 1) = 0.5; 2.75 s after Begin it is min(1, 0.25 / 0.5) = 0.5; it
            // reaches 0 at expiry.
            float life = Mathf.Min(Mathf.Clamp01((now - startedAt) / FadeIn), Mathf.Clamp01((until - now) / FadeOut));
            // A gentle breath (about 1 Hz) so the eye is drawn to the speaker.
            float breath = 0.5f + 0.5f * Mathf.Sin((now - startedAt) * 6f);

            // Ring: hugs the feet with a whisper of breath; glow layer carries the width.
            Vector3 center = target.position + new Vector3(0f, 0.03f, 0f);
            // Breath runs from 0 to 1, so the radius swings between 0.5 and 0.57 units.
            float radius = 0.5f + 0.07f * breath;
            for (int i = 0; i < 48; i++)
            {
                // Point i sits at i/48 of a full turn in the x-z plane; both rings share these
                // points and differ only in width and alpha.
                float t = i / 48f * Mathf.PI * 2f;
                var p = center + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * radius;
                ringCore.SetPosition(i, p);
                ringGlow.SetPosition(i, p);
            }
            // Core alpha varies from 0.75 to 1.0 and glow alpha from 0.14 to 0.24, both scaled by
            // life so they fade with the window.
            var core = Amber; core.a = (0.75f + 0.25f * breath) * life;
            var glow = Amber; glow.a = (0.14f + 0.10f * breath) * life;
            ringCore.startColor = ringCore.endColor = core;
            ringGlow.startColor = ringGlow.endColor = glow;

            // Name tag: pill goes amber with ink letters; the score chip follows so
            // the whole tag (owner line and any reaction line) reads as the same thing.
            if (tag != null)
            {
                // Each colour is lerped from its saved original by life, so at life 0 the tag
                // shows its untouched colours, the same values Restore writes back.
                if (tag.pill != null) tag.pill.color = Color.Lerp(pillOriginal, Amber, life);
                if (tagText != null) tagText.color = Color.Lerp(textOriginal, Ink, life);
                if (chipSprite != null) chipSprite.color = Color.Lerp(chipOriginal, Ink, life);
                if (chipText != null) chipText.color = Color.Lerp(chipTextOriginal, Amber, life);
            }
        }

        /// <summary>Put everything back exactly as it was.</summary>
        void Restore()
        {
            if (ringCore != null) ringCore.enabled = false;
            if (ringGlow != null) ringGlow.enabled = false;
            if (tag != null)
            {
                if (tag.pill != null) tag.pill.color = pillOriginal;
                if (tagText != null) tagText.color = textOriginal;
                if (chipSprite != null) chipSprite.color = chipOriginal;
                if (chipText != null) chipText.color = chipTextOriginal;
            }
            // Clearing the references means a repeated Restore writes nothing further to the old
            // tag.
            tag = null; tagText = null; chipSprite = null; chipText = null;
            target = null;
        }

        void OnDestroy()
        {
            // The material was created with new Material, so it is destroyed explicitly; clearing
            // the static lets a later Mark build a fresh instance.
            if (ringMaterial != null) Destroy(ringMaterial);
            if (instance == this) instance = null;
        }

        // ------------------------------------------------------------------
        // Automation surface — driven by test hooks, never a real pointer.
        // ------------------------------------------------------------------

        [System.Serializable]
        class HookResult
        {
            /// <summary>
            /// Serialized with JsonUtility, so each command fills only the fields it reports and
            /// the rest go out with default values.
            /// </summary>
            public bool ok;
            public string error;
            public string result;
            public string sender, senderId, text;
            public string markedName, markedId;
            public bool active;
            public float secondsLeft;
            public float screenX, screenY;
            public bool ringVisible, tagAmber;
            public float stackShift, stackTarget, limitLow, limitHigh, hoverAmount;
            public float bubbleScreenX, bubbleScreenY;
            public bool dragging, pillVisible;
            public string hovered;
        }

        /// <summary>
        /// Hook entry. Commands: "say" Name|text · "remove" Name · "click" bubble · "stack" reset or bubble · "state".
        /// </summary>
        public static string Handle(string command, string value)
        {
            var chat = UnityEngine.Object.FindFirstObjectByType<ChatManager>();
            var r = new HookResult();
            if (chat == null) { r.error = "no chat"; return JsonUtility.ToJson(r); }
            switch (command)
            {
                case "say":
                {
                    // The value splits at the first '|': "Ann|hi there" gives speaker Ann and text
                    // "hi there". With no '|', the whole value is the name and the text is
                    // "Hello".
                    int sep = (value ?? "").IndexOf('|');
                    string who = sep >= 0 ? value.Substring(0, sep) : value;
                    string text = sep >= 0 ? value.Substring(sep + 1) : "Hello";
                    // A named remote speaker lends their id and position;
                    // otherwise the local avatar speaks.
                    var client = NorsaVia.Network.SupabaseClient.Instance;
                    string speakerId = null;
                    // A matching remote player supplies the position, id and display name;
                    // otherwise the local avatar speaks with the client's id and name.
                    var remote = FindPlayer(who);
                    Vector3 at;
                    if (remote != null)
                    {
                        at = remote.transform.position;
                        speakerId = remote.UserId;
                        who = remote.DisplayName;
                    }
                    else
                    {
                        var local = UnityEngine.Object.FindFirstObjectByType<PlayerController>();
                        if (local == null) { r.error = "no such character"; break; }
                        at = local.transform.position;
                        // The local avatar speaks with the client's own id.
                        speakerId = client != null ? client.UserId : null;
                        if (client != null && !string.IsNullOrEmpty(client.UserName)) who = client.UserName;
                    }
                    chat.CreateBubble(who, text, at, false, false, speakerId);
                    r.ok = true; r.sender = who; r.senderId = speakerId; r.text = text; break;
                }
                case "remove":
                {
                    var target = FindPlayer(value);
                    if (target == null) { r.error = "no such player"; break; }
                    // Destroys the remote player's object, after which Resolve and FindPlayer no
                    // longer find it.
                    Object.Destroy(target.gameObject);
                    r.ok = true; r.sender = value; break;
                }
                case "click":
                {
                    var bubble = chat.FindBubble(value);
                    if (bubble == null) { r.error = "no such bubble"; break; }
                    // The result is whatever ClickBubble returns; Fill then adds the highlight
                    // state to the report.
                    r.result = chat.ClickBubble(bubble);
                    r.ok = true; r.sender = bubble.SenderName; r.senderId = bubble.SenderId; r.text = bubble.RawMessage;
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        // Report the bubble's center in top-left screen coordinates.
                        var c = bubble.ScreenCenter(cam);
                        // Screen y is flipped to a top-left origin; on a 1080-pixel-high screen, a
                        // center at y 1000 reports 80.
                        r.screenX = c.x; r.screenY = Screen.height - c.y;
                    }
                    Fill(r);
                    break;
                }
                case "stack":
                {
                    // The value is cleared after a reset so the word "reset" is not used as a
                    // bubble lookup below.
                    if (value == "reset") { chat.ResetStack(false); value = null; }
                    r.ok = true;
                    r.stackShift = chat.StackShift;
                    r.stackTarget = chat.StackShiftTarget;
                    r.dragging = chat.StackDragging;
                    chat.GetStackLimits(out r.limitLow, out r.limitHigh);
                    var hb = chat.HoveredBubble;
                    r.hovered = hb != null ? hb.SenderName + ": " + hb.RawMessage : "";
                    r.hoverAmount = hb != null ? hb.HoverAmount : 0f;
                    r.pillVisible = ChatInputUI.BackPillVisible;
                    var m = chat.FindBubble(value);
                    var mcam = Camera.main;
                    if (m != null && mcam != null)
                    {
                        var c = m.ScreenCenter(mcam);
                        r.bubbleScreenX = c.x;
                        r.bubbleScreenY = Screen.height - c.y;
                        r.text = m.RawMessage;
                    }
                    break;
                }
                case "state":
                    r.ok = true; Fill(r); break;
                default: r.error = "unknown bubble hook"; break;
            }
            return JsonUtility.ToJson(r);
        }

        /// <summary>
        /// Copies the static highlight state into a result; the ring and tag flags are false
        /// whenever no highlight is active.
        /// </summary>
        static void Fill(HookResult r)
        {
            r.active = Active;
            r.secondsLeft = SecondsLeft;
            r.markedName = MarkedName;
            r.markedId = MarkedId;
            r.ringVisible = Active && instance.ringCore != null && instance.ringCore.enabled;
            // Threshold test for an amber-like pill colour; Amber itself is roughly (0.95, 0.65,
            // 0.35) and passes.
            r.tagAmber = Active && instance.tag != null && instance.tag.pill != null &&
                         instance.tag.pill.color.r > 0.6f && instance.tag.pill.color.g > 0.4f && instance.tag.pill.color.b < 0.5f;
        }

        /// <summary>
        /// Matches a display name, or a "crowdN" name against an object named "Crowd_N" (for
        /// example "crowd3" finds Crowd_3); the first match wins.
        /// </summary>
        static NorsaVia.Network.RemotePlayer FindPlayer(string name)
        {
            foreach (var p in UnityEngine.Object.FindObjectsByType<NorsaVia.Network.RemotePlayer>(FindObjectsSortMode.None))
                if (p != null && (p.DisplayName == name || (name != null && name.StartsWith("crowd") &&
                        p.name == "Crowd_" + name.Substring(5)))) return p;
            return null;
        }
    }
}
