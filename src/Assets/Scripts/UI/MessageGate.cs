using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>The friends-only message gate. A player may message a name they have an accepted friendship with;
    /// messaging anyone else must become a message request. One place for the rule.</summary>
    public static class MessageGate
    {
        public const string Hint = "You can message friends. Send a friend request first.";

        /// <summary>True when the player may message this user directly. NPC ids always pass.</summary>
        public static bool CanMessage(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            if (userId.StartsWith("npc-")) return true;
            var f = FriendsManager.Instance;
            if (f == null || !f.FriendshipsLoaded) return true; // not signed in, or the list has not loaded yet
            // Accepted is the only message-eligible state; an accepted request also counts.
            return CanMessageStatus(f.GetFriendshipStatus(userId)) || f.HasAcceptedRequest(userId);
        }

        public static bool CanMessageStatus(string status)
        {
            return status == "accepted";
        }

        /// <summary>The server says no: a 403, or postgres refusing the insert by policy.</summary>
        public static bool IsFriendsOnlyError(string err)
        {
            if (string.IsNullOrEmpty(err)) return false;
            return err.Contains("403") || err.Contains("row-level security") || err.Contains("42501");
        }

        /// <summary>The one message entry point. True when the player may message them now. Otherwise it opens the flow that gets them there.</summary>
        public static bool Check(string userId, string name = null)
        {
            if (CanMessage(userId)) return true;
            Refuse(userId, name);
            return false;
        }

        /// <summary>Steers a player toward a request instead of a send. Used when a send comes back refused.</summary>
        public static void Refuse(string userId, string name = null)
        {
            var friends = FriendsManager.Instance;
            if (friends == null || !friends.MessageRequestsAvailable) { ShowHint(); return; }
            var incoming = friends.PendingFrom(userId);
            if (incoming != null) { Handle(userId, incoming.from_name, new MessageRequestReply { ok = false, reason = "they_asked" }); return; }
            var outgoing = friends.PendingTo(userId);
            if (outgoing != null) { Handle(userId, outgoing.to_name, new MessageRequestReply { ok = false, reason = "pending" }); return; }
            OpenRequestDialog(userId, name);
        }

        /// <summary>A small dialog that asks for permission rather than sending a message. The whole point is the hard stop.</summary>
        public static void OpenRequestDialog(string userId, string name = null)
        {
            if (string.IsNullOrEmpty(userId)) return;
            if (GuestGate.Block("send message requests")) return;
            if (!string.IsNullOrWhiteSpace(name)) { BuildDialog(userId, name); return; }
            var client = SupabaseClient.Instance;
            if (client == null) { BuildDialog(userId, null); return; }
            client.GetProfile(userId, p => BuildDialog(userId, p != null ? p.display_name : null), _ => BuildDialog(userId, null));
        }

        private static void BuildDialog(string userId, string name)
        {
            string who = string.IsNullOrWhiteSpace(name) ? "this player" : name;
            var spec = new MiniDialog.Spec
            {
                title = "Send a message request to " + who,
                body = "They see it under Requests and can accept it.",
                inputPlaceholder = "Write your message",
                inputMax = 500,
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Cancel" });
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Send",
                primary = true,
                onClick = (text, _) =>
                {
                    text = (text ?? "").Trim();
                    if (text.Length == 0) { MiniDialog.ShowError("Write a message first."); return true; }
                    if (Chat.WordFilter.IsBlocked(text)) { MiniDialog.ShowError("That message was not sent. Please keep it friendly."); return true; }
                    Send(userId, name, text);
                    return false;
                },
            });
            MiniDialog.Show(spec);
        }

        /// <summary>Sends the request; a refusal from the server falls back to the friends-only hint.</summary>
        private static void Send(string userId, string name, string text)
        {
            var friends = FriendsManager.Instance;
            if (friends == null) return;
            friends.SendMessageRequest(userId, text, reply => Handle(userId, name, reply), err =>
            {
                if (IsFriendsOnlyError(err) || (err != null && err.Contains("404"))) ShowHint();
                else Toast("!", "Not sent", "Could not send the request. Please try again.", false);
            });
        }

        private static void Handle(string userId, string name, MessageRequestReply reply)
        {
            var o = MessageRequests.OutcomeFor(reply.reason, name);
            if (o.openChat) { Object.FindFirstObjectByType<FriendsUI>()?.OpenDMThread(userId); return; }
            if (o.openRequests) Object.FindFirstObjectByType<FriendsUI>()?.OpenMessageRequests();
            Toast(reply.ok ? "users" : "!", o.title, o.text, reply.ok);
        }

        /// <summary>The player-facing result line.</summary>
        private static void Toast(string icon, string title, string text, bool good = false)
        {
            var toast = Object.FindFirstObjectByType<ToastNotificationUI>();
            Color accent = good ? CafeUI.Latte : new Color(0.85f, 0.65f, 0.2f);
            if (toast != null) toast.ShowToast(icon, title, text, accent);
            else Debug.Log("[MessageGate] " + title + ": " + text);
        }

        public static void ShowHint()
        {
            var toast = Object.FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null) toast.ShowToast("!", "Friends only", Hint, new Color(0.85f, 0.65f, 0.2f));
            else Debug.Log("[MessageGate] " + Hint);
        }
    }
}
