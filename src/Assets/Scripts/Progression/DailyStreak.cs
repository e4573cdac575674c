/*
 * Computes streak rewards from a seven-step percentage table, builds reward and status text, and
 * calls two backend RPCs to claim today's reward or read the streak state. Claim and Refresh both
 * parse the JSON reply into Answer and store it in Last, which StateText reads. Claim shows toasts
 * only when beans were paid. Preview shows the same toasts from locally computed amounts, with no
 * network call.
 */
using System;
using NorsaVia.Network;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Progression
{
    public static class DailyStreak
    {
        /// <summary>
        /// Percent per streak day: index 0 is day 1, and index 6 covers day 7 and later.
        /// </summary>
        private static readonly int[] Percent = { 100, 110, 130, 140, 160, 180, 200 };
        public const string ForgivenTitle = "You missed a day.";
        public const string ForgivenSub = "Your streak is safe this once.";

        public static int AmountForDay(int day, int baseAmount = 10)
        {
            // Days below 1 count as day 1 and days above 7 as day 7. Adding 50 before dividing
            // rounds to the nearest bean, so day 2 with base 5 gives (550+50)/100 = 6.
            int pct = Percent[Mathf.Clamp(day, 1, 7) - 1];
            return (baseAmount * pct + 50) / 100;
        }

        public static (string title, string sub) RewardMessage(int day, int amount, int tomorrow)
        {
            string title = "Day " + day + " in a row: +" + amount + " beans";
            // Day 7 and later get the top-reward line, and day 1 or below gets the longer
            // invitation.
            string sub = day >= 7 ? "That is the top reward, keep it going."
                : day <= 1 ? "Come back tomorrow for +" + tomorrow + "."
                : "Tomorrow: +" + tomorrow + ".";
            return (title, sub);
        }

        public static string StatusLine(Answer a)
        {
            if (a == null || a.day <= 0) return "Come back every day to earn more.";
            // Any one of claimed_today, a positive paid or already marks today as claimed.
            if (a.claimed_today || a.paid > 0 || a.already)
                return "Day " + a.day + " in a row. Tomorrow: +" + a.tomorrow + " beans.";
            return "Today you get +" + a.today_amount + " beans.";
        }

        public static string StateText()
        {
            var a = Last;
            if (a == null) return "streak: not loaded yet";
            // Once today is claimed, the paid amount is shown if it is positive, otherwise the
            // advertised today_amount.
            int amt = a.claimed_today || a.already || a.paid > 0 ? (a.amount > 0 ? a.amount : a.today_amount) : a.today_amount;
            return "day=" + a.day + " today=" + amt + " tomorrow=" + a.tomorrow
                + " forgiven=" + (a.forgiven ? "yes" : "no")
                + " reset=" + (a.reset ? "yes" : "no")
                + " claimed_today=" + ((a.claimed_today || a.already || a.paid > 0) ? "yes" : "no")
                + " | " + StatusLine(a);
        }

        public static string Preview(int day, bool forgiven)
        {
            // Clamping to 1 keeps the title from showing day 0. From day 6 on, the tomorrow figure
            // stays at the top amount because AmountForDay clamps to day 7.
            day = Mathf.Max(1, day);
            var msg = RewardMessage(day, AmountForDay(day), AmountForDay(day + 1));
            ShowToast(msg.title, msg.sub);
            if (forgiven) ShowToast(ForgivenTitle, ForgivenSub);
            return msg.title + " | " + msg.sub + (forgiven ? " | " + ForgivenTitle + " " + ForgivenSub : "");
        }

        private static void ShowToast(string title, string sub)
        {
            // Without a ToastNotificationUI in the scene, the message is dropped.
            var t = UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>();
            if (t != null) t.ShowToast("bean", title, sub, CafeUI.Latte);
        }

        /// <summary>
        /// JsonUtility fills these fields by name, and keys absent from the reply stay 0 or false.
        /// </summary>
        [Serializable]
        public class Answer
        {
            public int paid;
            public int day;
            public int amount;
            public int today_amount;
            public int tomorrow;
            public bool top;
            public bool forgiven;
            public bool reset;
            public bool already;
            public bool claimed_today;
        }
        
        public static Answer Last { get; private set; }

        public static void Claim(Action<int> onPaid)
        {
            var sb = SupabaseClient.Instance;
            // Guests and a missing client return without calling onPaid.
            if (sb == null || GuestGate.IsGuest) return;
            sb.CallBeanRpc("claim_daily_streak", "{}", json =>
            {
                Answer a = null;
                // Parse errors are swallowed. An unreadable reply logs, leaves Last unchanged and
                // skips onPaid, and an RPC error also skips onPaid.
                try { a = JsonUtility.FromJson<Answer>(json); } catch (Exception) { }
                if (a == null) { Debug.LogWarning("[Streak] unreadable answer: " + json); return; }
                Last = a;
                if (a.paid > 0)
                {
                    var msg = RewardMessage(a.day, a.paid, a.tomorrow);
                    ShowToast(msg.title, msg.sub);
                    if (a.forgiven) ShowToast(ForgivenTitle, ForgivenSub);
                }
                // Called with 0 when nothing was paid.
                onPaid?.Invoke(a.paid);
            }, err => Debug.LogWarning("[Streak] claim failed: " + err));
        }

        public static void Refresh(Action done = null)
        {
            var sb = SupabaseClient.Instance;
            if (sb == null) return;
            sb.CallBeanRpc("daily_streak_state", "{}", json =>
            {
                Answer a = null;
                try { a = JsonUtility.FromJson<Answer>(json); } catch (Exception) { }
                // A bad reply keeps the previous Last but done still runs. An RPC error or a
                // missing client never calls done.
                if (a != null) Last = a;
                done?.Invoke();
            }, err => Debug.LogWarning("[Streak] state failed: " + err));
        }
    }
}
