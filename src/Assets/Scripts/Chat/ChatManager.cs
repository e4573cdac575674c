using UnityEngine;
using System.Collections.Generic;
using NorsaVia.Network;
using NorsaVia.Furniture;
using NorsaVia.Player;
using NorsaVia.UI;

namespace NorsaVia.Chat
{
    public class ChatManager : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float bubbleSpawnHeight = 1.2f;
        [SerializeField] private float driftPixelsPerCycle = 10f;
        [SerializeField] private float driftInterval = 2.6f;
        [SerializeField] private float removeAbovePixels = 2500f;
        [SerializeField] private int maxActiveBubbles = 100;

        public const int KeepRecentBubbles = 30;
        private const float DragSettleRate = 9f;
        private const float BackToLiveRate = 7f;

        private readonly List<ChatBubble> activeBubbles = new List<ChatBubble>();
        private float driftTimer;
        private AudioSource audioSource;
        private AudioClip popClip;
        private FurniturePlacement placement;

        // Message history (max 10)
        private readonly List<ChatEntry> messageHistory = new List<ChatEntry>();
        private const int MAX_HISTORY = 10;
        public struct ChatEntry
        {
            public string sender;
            public string message;
        }
        public List<ChatEntry> MessageHistory => messageHistory;

        public event System.Action<string, string> MessageLogged;
        void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.volume = 0.3f;
            popClip = GeneratePopSound();
        }

        private AudioClip GeneratePopSound()
        {
            int sampleRate = 44100;
            int length = sampleRate / 8;
            float[] data = new float[length];
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / sampleRate;
                float envelope = Mathf.Exp(-t * 40f);
                float freq = 800f - t * 2000f;
                data[i] = Mathf.Sin(2f * Mathf.PI * freq * t) * envelope * 0.5f;
            }
            AudioClip clip = AudioClip.Create("PopSound", length, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        void Update()
        {
            CleanupNulls();
            if (activeBubbles.Count == 0)
            {
                ResetStack(true);
                return;
            }

            UpdateStackInput();

            driftTimer -= Time.unscaledDeltaTime;
            if (driftTimer <= 0f)
            {
                driftTimer = driftInterval;
                foreach (ChatBubble b in activeBubbles)
                    if (b != null && !b.HoldsPosition)
                        b.SetTargetOffset(b.TargetPixelOffset + driftPixelsPerCycle);
            }

            // “Hold more than 30”: only the oldest beyond the newest 30 can drift
            // off; the newest 30 stay put until a gesture advances them.
            for (int i = activeBubbles.Count - 1 - KeepRecentBubbles; i >= 0; i--)
            {
                ChatBubble b = activeBubbles[i];
                if (b != null && b.TargetPixelOffset > removeAbovePixels)
                {
                    activeBubbles.RemoveAt(i);
                    Destroy(b.gameObject);
                }
            }
        }

        /// <summary>
        /// Create a chat bubble above a character.
        /// </summary>
        public ChatBubble CreateBubble(string sender, string message, Vector3 characterPosition, bool playSound = false, bool isKeeper = false, string senderId = null)
        {
            if (playSound && popClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(popClip);
            }
            CleanupNulls();
            while (activeBubbles.Count >= maxActiveBubbles)
            {
                if (activeBubbles[0] != null)
                    Destroy(activeBubbles[0].gameObject);
                activeBubbles.RemoveAt(0);
            }
            Vector3 spawnPos = characterPosition + Vector3.up * bubbleSpawnHeight;

            string displayName = isKeeper ? "[BOT] " + sender : sender;
            // mirror the body here so the history keeps the actual words.
            messageHistory.Add(new ChatEntry { sender = displayName, message = message });
            if (messageHistory.Count > MAX_HISTORY) messageHistory.RemoveAt(0);

            UpdateSharedAnchor(spawnPos);

            GameObject bubbleObj = new GameObject("ChatBubble_" + sender);
            ChatBubble bubble = bubbleObj.AddComponent<ChatBubble>();
            bubble.Owner = this;
            bubble.Initialize(sender, message, spawnPos, isKeeper, senderId);
            activeBubbles.Add(bubble);
            if (activeBubbles.Count == 1) driftTimer = driftInterval;

            MessageLogged?.Invoke(displayName, message);
            ResolveOverlaps();

            // A message that arrives while the user is holding the list must not
            // change the hold's meaning under their finger. Bump the target, not
            // the applied value, so the list holds still and the animation runs.
            if (!stackDragging && stackShiftTarget < 0f)
            {
                GetStackLimits(out float lo, out float hi);
                stackShiftTarget = Mathf.Max(stackShiftTarget, lo);
            }

            return bubble;
        }
        
        /// <summary>Amount the workspace bubble stack is currently scrolled by drag/wheel.</summary>
        public float StackShift => stackShift;
        private const float StackGap = 8f;

        public bool StackOffsetActive => Mathf.Abs(stackShiftTarget) > StackGap || Mathf.Abs(stackShift) > StackGap;

        public bool StackDragging => stackDragging;
        public ChatBubble HoveredBubble => hoveredBubble;
        public float StackShiftTarget => stackShiftTarget;
        public static bool PressedOnBubble { get; private set; }
        public static bool StackDragActive { get; private set; }
        public void ResetStack(bool hard = false) { stackShiftTarget = 0f; stackRate = BackToLiveRate; if (hard) stackShift = 0f; }
        // the shift moves the whole stack, so both ends are limited: down to where the newest bubble
        // meets the chat bar, up to where it meets the top. Those are the same for the oldest (the
        // stack is packed end to end), so one bubble answers for all of them.
        public void GetStackLimits(out float lo, out float hi)
        {
            lo = hi = 0f;
            Camera cam = Camera.main;
            ChatBubble newest = null;
            for (int i = activeBubbles.Count - 1; i >= 0 && newest == null; i--) newest = activeBubbles[i];
            if (cam == null || newest == null || !hasSharedAnchor) return;

            float sy = cam.WorldToScreenPoint(sharedAnchor).y + 33f + newest.TargetPixelOffset
                       - newest.BubbleHeightPixels * 0.5f;            // the newest bubble's bottom edge
            ChatStackDrag.Limits(sy, ChatInputUI.StackFloorScreenY, Screen.height, 0f, out lo, out hi);
        }

        /// <summary>Whether a press at this point should act on the stack at all:
        /// no GUI window open, no click over a window or the touch controls.</summary>
        private bool CanInteractAt(Vector2 mouse)
        {
            if (PlayerController.guiBlocksInput) return false;
            if (WindowInputGate.IsPointerOverAnyWindow(mouse)) return false;
            if (TouchInput.OverUI(mouse)) return false;
            return true;
        }

        /// <summary>The bubble under the pointer, if any.</summary>
        private ChatBubble BubbleAt(Vector2 mouse)
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                ChatBubble b = activeBubbles[i];
                if (b != null && b.HitTest(cam, mouse)) return b;
            }
            return null;
        }

        // The stack scrolls as a block. A press that never leaves the dead zone
        // stays a click.
        private void UpdateStackInput()
        {
            Vector2 mouse = Input.mousePosition;
            bool touching = TouchInput.Active;

            if (Input.GetMouseButtonDown(0))
            {
                EndPress();
                if (CanInteractAt(mouse))
                {
                    // with a furniture ghost live the click belongs to it, whatever is under it
                    if (placement == null) placement = FindFirstObjectByType<FurniturePlacement>();
                    ChatBubble hit = placement != null && placement.HasGhost ? null : BubbleAt(mouse);
                    if (hit != null)
                    {
                        stackPressing = true;
                        PressedOnBubble = true;
                        pressedBubble = hit;
                        pressPos = mouse;
                        pressTime = Time.unscaledTime;
                    }
                }
            }

            if (stackPressing)
            {
                if (Input.GetMouseButton(0))
                {
                    if (!stackDragging)
                    {
                        if (ChatStackDrag.IsDrag(pressPos, mouse, ChatStackDrag.Threshold(touching, PhoneLayout.PixelRatio)))
                        {
                            stackDragging = true;
                            StackDragActive = true;
                            dragStartPointerY = mouse.y;
                            dragStartShift = stackShiftTarget;
                        }
                        else if (touching && Time.unscaledTime - pressTime >= 0.5f)
                        {
                            // a resting finger is not a parked gesture, so it gives the world back
                            EndPress();
                        }
                    }
                    if (stackDragging)
                    {
                        GetStackLimits(out float lo, out float hi);
                        stackShiftTarget = dragStartShift + (mouse.y - dragStartPointerY);
                        stackShift = ChatStackDrag.Rubber(stackShiftTarget, lo, hi);
                    }
                }
                else EndPress();
            }

            if (!stackDragging)
                stackShift = Mathf.Abs(stackShiftTarget - stackShift) < 0.05f
                    ? stackShiftTarget
                    : Mathf.Lerp(stackShift, stackShiftTarget, 1f - Mathf.Exp(-stackRate * Time.unscaledDeltaTime));

            ChatBubble over = null;
            if (!touching)
            {
                if (stackPressing) over = pressedBubble;
                else if (!Input.GetMouseButton(0) && CanInteractAt(mouse)) over = BubbleAt(mouse);
            }
            if (over != hoveredBubble)
            {
                if (hoveredBubble != null) hoveredBubble.SetHover(false);
                if (over != null) over.SetHover(true);
                hoveredBubble = over;
            }
        }

        float stackRate = DragSettleRate;
        int suppressClickFrame = -1;
        void EndPress()
        {
            if (stackDragging)
            {
                GetStackLimits(out float lo, out float hi);
                stackShiftTarget = ChatStackDrag.Clamp(stackShiftTarget, lo, hi);
                stackRate = DragSettleRate;   // walk to the limit at a steady pace, then the completion check lands it exactly
                suppressClickFrame = Time.frameCount;   // a completed drag must not also read as a tap
            }
            stackDragging = false;
            stackPressing = false;
            StackDragActive = false;
            PressedOnBubble = false;
            pressedBubble = null;
        }

        void OnDestroy() { PressedOnBubble = false; StackDragActive = false; }

        private const float RebaseAfterPixels = 250f;
        void ResolveOverlaps()
        {
            float aboveBottom = float.NegativeInfinity;
            for (int i = activeBubbles.Count - 1; i >= 0; i--)   // newest -> oldest
            {
                ChatBubble b = activeBubbles[i];
                if (b == null) continue;
                float half = b.BubbleHeightPixels * 0.5f;
                float off = b.TargetPixelOffset;

                if (off - half < aboveBottom + StackGap)
                    b.SetTargetOffset(off = aboveBottom + StackGap + half);

                aboveBottom = off + half;
            }
        }

        void UpdateSharedAnchor(Vector3 bubblePos)
        {
            ChatBubble newest = null;
            for (int i = activeBubbles.Count - 1; i >= 0 && newest == null; i--)
                newest = activeBubbles[i];
            if (hasSharedAnchor && newest != null && newest.TargetPixelOffset <= RebaseAfterPixels)
                return;

            Camera cam = Camera.main;
            if (hasSharedAnchor && cam != null)
            {
                float delta = cam.WorldToScreenPoint(sharedAnchor).y
                              - cam.WorldToScreenPoint(bubblePos).y;
                foreach (var b in activeBubbles)
                    if (b != null) b.ShiftOffset(delta);
            }
            sharedAnchor = bubblePos;
            hasSharedAnchor = true;
        }
        Vector3 sharedAnchor;
        public Vector3 SharedAnchor => sharedAnchor;
        bool hasSharedAnchor;

        bool stackPressing, stackDragging;
        ChatBubble pressedBubble;
        ChatBubble hoveredBubble;
        Vector2 pressPos;
        float pressTime;
        float dragStartPointerY, dragStartShift;
        float stackShiftTarget, stackShift;

        /// <summary>
        /// Check if a click hits any chat bubble. Returns true if handled.
        /// </summary>
        public bool HandleClick(Vector2 mouse)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;

            // starting a stack gesture moves bubbles out from under the pointer,
            // so the first click after the gesture's MouseUp must not land on
            // whatever bubble slides there.
            if (stackDragging || suppressClickFrame == Time.frameCount) return true;

            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                ChatBubble b = activeBubbles[i];
                if (b != null && b.HitTest(cam, mouse))
                {
                    // a bubble that did not get through by itself is one tap away
                    // from trying again, whoever sent it
                    if (b.DeliveryFailed) { b.TapRetry(); return true; }

                    // a news post opens its story instead of marking anyone
                    if (b.StoryPrefix != null && b.ChipHitTest(cam, mouse)
                        && UI.NewsListUI.TryOpenStory(b.StoryPrefix)) return true;

                    // the click is this bubble's: mark its author.
                    ClickBubble(b);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Click a bubble: mark its author. Returns the command cursor should run, if any.</summary>
        public string ClickBubble(ChatBubble b) => SpeakerHighlight.Mark(b.SenderId, b.SenderName, b.IsKeeper);

        /// <summary>
        /// Find an active bubble whose sender matches, or whose message contains, the given text (case-insensitive).
        /// </summary>
        public ChatBubble FindBubble(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                ChatBubble b = activeBubbles[i];
                if (b != null && string.Equals(b.SenderName, value, System.StringComparison.OrdinalIgnoreCase))
                    return b;
            }
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                ChatBubble b = activeBubbles[i];
                // RawMessage, not the stored text - the latter carries the highlight marks
                if (b != null && b.RawMessage != null && b.RawMessage.IndexOf(value, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return b;
            }
            return null;
        }

        public void RemoveBubble(ChatBubble bubble)
        {
            activeBubbles.Remove(bubble);
        }

        /// <summary>
        /// Remove all active chat bubbles from a specific sender.
        /// </summary>
        public void RemoveBubblesFrom(string senderName)
        {
            if (string.IsNullOrEmpty(senderName))
            {
                return;
            }

            for (int index = activeBubbles.Count - 1; index >= 0; index--)
            {
                ChatBubble bubble = activeBubbles[index];
                if (bubble == null)
                {
                    activeBubbles.RemoveAt(index);
                    continue;
                }

                // match on name only
                if (bubble.SenderName != senderName)
                {
                    continue;
                }

                activeBubbles.RemoveAt(index);
                Destroy(bubble.gameObject);
            }
        }

        public event System.Action Cleared;

        /// <summary>
        /// Called on session reset - remove all bubbles.
        /// </summary>
        public void ClearAllBubbles()
        {
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                if (activeBubbles[i] != null)
                    Destroy(activeBubbles[i].gameObject);
            }
            activeBubbles.Clear();
            hasSharedAnchor = false;
            EndPress();
            ResetStack(true);
            messageHistory.Clear();
            Cleared?.Invoke();
        }

        private void CleanupNulls()
        {
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                if (activeBubbles[i] == null)
                    activeBubbles.RemoveAt(i);
            }
        }
    }
}
