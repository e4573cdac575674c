/*
 * Handles a click on the fortune-cookie bowl by asking the server for a fortune and any beans,
 * then showing the result in a dialog. The furniture's database id decides the request: a GUID id
 * calls a per-furniture RPC, and any other id falls back to a per-room RPC, but only inside
 * official rooms. The JSON reply drives analytics, achievement pokes, the bean popup and a
 * progression refresh. A static busy flag allows one request at a time. When there is no server,
 * no usable id or no qualifying room, a random local fortune is shown with no beans.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.UI;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The fortune-cookie bowl (<c>cafe_fortune_cookies</c>). Taking a cookie
    /// asks the server for a fortune and any beans it carries.
    /// </summary>
    public class FortuneBowl : MonoBehaviour
    {
        public const string ItemId = "cafe_fortune_cookies";

        /// <summary>
        /// Shared by every bowl in the client. It is set just before the POST and cleared in both
        /// callbacks. The local-fortune paths return before it is checked or set, so they are never
        /// throttled.
        /// </summary>
        private static bool busy;

        // Encouraging, slightly tongue-in-cheek, never mean.
        public static readonly string[] Fortunes =
        {
            "Start small. Small things get finished.",
            "Someone will enjoy what you made more than you expect.",
            "A good idea will come to you in the shower.",
            "The task you keep putting off takes twenty minutes.",
            "Rest is part of the work.",
            "You are closer to done than it feels.",
            "Say hello to someone in this room. It leads somewhere.",
            "Show your work before it feels ready.",
            "A cup of coffee and a fresh look fix most things.",
            "Your favourite project wants one hour this week.",
            "Somebody here is stuck on something you figured out last year.",
            "Ask the question. Everyone else is wondering too.",
            "You will laugh about today's problem by Friday.",
            "Finish it. Then make the next one better.",
            "A kind word is on its way to you.",
            "Tonight's small step counts.",
            "Do someone a favour this week. It comes back.",
            "Your to-do list is longer than your weekend. Pick one thing.",
            "Trying it once teaches more than thinking about it twice.",
            "The idea you almost dropped will be someone's favourite.",
            "Listen more than you talk today. You will hear something useful.",
            "Every big thing started as a small, messy one.",
            "Luck visits rooms with the lights on.",
            "An old friend is thinking of you. Send a message.",
            "Drink some water. Then carry on.",
            "Good news travels slower than bad news, but it arrives.",
            "The simple answer is usually the right one.",
            "Write the idea down now. You won't remember it later.",
            "Someone in this cafe would love to hear what you are working on.",
            "You don't need permission to start.",
            "Mistakes are just the first draft.",
            "A short walk will solve what an hour of staring could not.",
            "Be patient with yourself. You are still learning.",
            "Someone will thank you for something you have already forgotten.",
            "Tidy one corner. The rest gets easier.",
            "Curiosity will take you further than cleverness.",
            "The night is young, and so is your idea.",
            "Leave a nice note for someone. It will make their day.",
            "Half the fun is in the trying.",
            "Your next good idea is hiding in an old notebook.",
            "The cat approves of your progress.",
            "The dog thinks you are doing great.",
        };

        /// <summary>
        /// JsonUtility fills these fields by matching their names to the reply's keys. A key that
        /// is missing leaves the field at false or zero.
        /// </summary>
        [Serializable]
        private class TakeResult
        {
            public bool ok;
            public bool already;
            public int fortune;
            public int beans;
            public int balance;
        }

        /// <summary>
        /// Bowl click. Guests are asked to sign in first; without a server or
        /// a usable id a random fortune is shown without beans.
        /// </summary>
        public static void Take(FurnitureObject bowl)
        {
            // A true result means the guest was blocked and has already been prompted, so nothing
            // else happens.
            if (NorsaVia.UI.GuestGate.Block("open fortune cookies")) { return; }

            var supa = SupabaseClient.Instance;
            // This check comes before the busy test, so an offline or unsaved bowl answers at once
            // even while another request is pending.
            if (bowl == null || supa == null || !supa.IsConfigured ||
                string.IsNullOrEmpty(bowl.DbId))
            {
                Show(UnityEngine.Random.Range(0, Fortunes.Length), 0, false, false); return;
            }

            // Clicks made while a request is in flight are dropped without any message.
            if (busy) { return; }
            // Furniture without a database id only works in official rooms,
            // where the cookie is taken through the room instead.
            string rpc = "take_fortune_cookie";
            string body = "{\"p_furniture\":\"" + bowl.DbId + "\"}";
            // A non-GUID id takes the room route, which needs the current room's id to be a GUID.
            if (!Guid.TryParse(bowl.DbId, out _))
            {
                var cur = UnityEngine.Object.FindFirstObjectByType<GameManager>()?.CurrentRoomData;
                // Only an official room qualifies, meaning one whose owner_id starts with the
                // official prefix. Any missing or malformed piece falls back to a local fortune.
                if (cur == null || string.IsNullOrEmpty(cur.id) || string.IsNullOrEmpty(cur.owner_id)
                    || !cur.owner_id.StartsWith("norsavia-official")
                    || !Guid.TryParse(cur.id, out _))
                {
                    Show(UnityEngine.Random.Range(0, Fortunes.Length), 0, false, false); return;
                }
                rpc = "take_room_fortune_cookie";
                body = "{\"p_room\":\"" + cur.id + "\"}";
            }
            busy = true;
            supa.PostJson(supa.SupabaseUrl + "/rest/v1/rpc/" + rpc, body,
                json =>
                {
                    busy = false;
                    TakeResult r = null;
                    // A parse exception leaves r null. That case gets the same empty-bowl toast as
                    // a reply with ok false.
                    try { r = JsonUtility.FromJson<TakeResult>(json); } catch (Exception) { }
                    if (r == null || !r.ok)
                    {
                        UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                            "!", "Fortune cookies", "The bowl is empty right now. Try again later.",
                            new Color(0.95f, 0.45f, 0.40f));
                        return;
                    }
                    // Analytics counts only a first take. A repeat of today's cookie still goes on
                    // to poke achievements and show the dialog.
                    if (!r.already)
                    {
                        Network.Analytics.Track("cookie_taken", "beans", r.beans);
                    }
                    AchievementStore.Poke();   // even a repeat cookie might finish a quest
                    // The HUD popup and the server refresh run only when beans were granted, so
                    // the shown balance follows the server's.
                    if (r.beans > 0)
                    {
                        RoomHudUI.PopBeans(r.beans);
                        ProgressionManager.Instance?.RefreshFromServer();
                    }
                    var fp = UnityEngine.Object.FindFirstObjectByType<FurniturePlacement>();
                    // This ownership flag only changes the footnote for a cookie with no beans.
                    bool own = fp != null && fp.IsRoomOwner;
                    Show(r.fortune, r.beans, r.already, own);
                },
                _ =>
                {
                    // Clearing busy on a transport failure lets the player click the bowl again.
                    busy = false;
                    UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                        "!", "Fortune cookies", "That did not work. Try again in a moment.",
                        new Color(0.95f, 0.45f, 0.40f));
                });
        }

        private static void Show(int fortune, int beans, bool already, bool ownRoom)
        {
            // The double modulo maps any integer, including a negative one, onto the array. With
            // 42 fortunes, an index of -1 gives (-1 % 42 + 42) % 42 = 41, the last entry. An index
            // of 45 gives (3 + 42) % 42 = 3.
            string text = Fortunes[(fortune % Fortunes.Length + Fortunes.Length) % Fortunes.Length];
            // The footnotes are checked in order: a repeat cookie first, then a gain of beans,
            // then the player's own room, and finally the daily-limit message.
            string note = already ? "This is today's cookie from this room. A new one is waiting tomorrow."
                        : beans > 0 ? "+" + beans + " beans. One cookie per room each day, so go and visit other rooms."
                        : ownRoom ? "Your own cookies carry no beans. You get one bean for every guest who takes one."
                        : "No beans in this one: you have had today's five cookies with beans. A new fortune here tomorrow.";
            // The fortune can be read out in chat.
            var spec = new MiniDialog.Spec
            {
                title = "Your fortune",
                body = "\u201c" + text + "\u201d",
                footnote = note,
            };
            // This button records the fortune_read event before trying to chat. The chat is sent
            // at the player's current position only when both a multiplayer manager and a player
            // controller are found. Otherwise the event is still recorded but no message is sent.
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Read it out",
                onClick = (_, __) =>
                {
                    NorsaVia.Progression.AchievementStore.Event("fortune_read");
                    var mp = UnityEngine.Object.FindFirstObjectByType<Network.MultiplayerManager>();
                    var pc = UnityEngine.Object.FindFirstObjectByType<Player.PlayerController>();
                    if (mp != null && pc != null)
                    {
                        mp.SendChatMessage("My fortune: " + text, pc.CurrentPosition, null);
                    }
                    return false;
                },
            });
            // The primary button has no handler of its own.
            spec.buttons.Add(new MiniDialog.Button { label = "Nice", primary = true });
            MiniDialog.Show(spec);
        }
    }
}
