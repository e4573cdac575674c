using System;
using NorsaVia.Chat;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// Sends the player's own chat lines to the server one at a time, in order, and keeps
    /// retrying a line that failed until it is stored, refused or given up on. The line's
    /// bubble shows "sending" once a line takes a while, and a retry tap once it gave up.
    /// </summary>
    public class ChatOutbox : MonoBehaviour
    {
        private readonly ChatOutboxQueue queue = new ChatOutboxQueue();
        private SupabaseClient supabase;
        private MultiplayerManager owner;

        /// <summary>What one queued line reports back to, kept in its item's handle.</summary>
        private class Callbacks
        {
            public ChatBubble bubble;
            public Action onStored;
            public Action<string> onRefused;
            public Action<string> onBeanResult;
        }

        public void Bind(SupabaseClient client, MultiplayerManager manager)
        {
            supabase = client;
            owner = manager;
        }

        /// <summary>Queue one line. <paramref name="liveSent"/> says whether it already went out
        /// on the live channel, so others saw it even while it waits to be stored.</summary>
        public void Enqueue(string roomId, string userId, string userName, string message, float x, float y,
            bool liveSent, ChatBubble ownBubble, Action onStored, Action<string> onRefused, Action<string> onBeanResult)
        {
            var item = new OutboxItem
            {
                RoomId = roomId,
                UserId = userId,
                UserName = userName,
                Message = message,
                X = x,
                Y = y,
                LiveSent = liveSent,
                Handle = new Callbacks { bubble = ownBubble, onStored = onStored, onRefused = onRefused, onBeanResult = onBeanResult }
            };
            queue.Enqueue(item, Time.time);
            SendDue();
        }

        /// <summary>The connection is back: try the waiting lines now instead of at their next turn.</summary>
        public void KickNow()
        {
            float now = Time.time;
            foreach (OutboxItem item in queue.Items)
                if (!item.InFlight) item.NextAttemptAt = now;
            SendDue();
        }

        private void Update()
        {
            float now = Time.time;
            foreach (OutboxItem item in queue.Items)
            {
                var cb = (Callbacks)item.Handle;
                if (cb.bubble != null && ChatOutboxQueue.ShowSending(item, now) && cb.bubble.Delivery != ChatDelivery.Sending)
                    cb.bubble.SetDelivery(ChatDelivery.Sending);
            }
            SendDue();
        }

        private void SendDue()
        {
            if (supabase == null || owner == null) return;
            OutboxItem item = queue.NextDue(Time.time);
            if (item == null) return;
            item.InFlight = true;
            if (!item.HasFirstTry)
            {
                item.HasFirstTry = true;
                item.FirstTryUtc = DateTime.UtcNow;
            }
            var cb = (Callbacks)item.Handle;
            supabase.PostChatMessage(item.RoomId, item.UserId, item.UserName, item.Message, item.X, item.Y,
                () =>
                {
                    queue.Delivered(item);
                    if (cb.bubble != null) cb.bubble.SetDelivery(ChatDelivery.Delivered);
                    cb.onStored?.Invoke();
                },
                err =>
                {
                    if (err != null && err.Contains("keep it friendly"))
                    {
                        queue.Rejected(item);
                        if (cb.bubble != null) cb.bubble.SetDelivery(ChatDelivery.Rejected);
                        cb.onRefused?.Invoke(err);
                        return;
                    }
                    if (queue.Failed(item, false, Time.time)) return;
                    Debug.LogWarning("[ChatOutbox] Gave up on a chat line: " + err);
                    if (cb.bubble != null)
                        cb.bubble.SetDelivery(ChatDelivery.GaveUp, () => queue.Retry(item, Time.time));
                },
                cb.onBeanResult,
                false);
        }
    }
}
