/*
 * Grants and reports founding-member spots through three server RPCs: founding_status for the
 * remaining-spot count and the caller's own number, founding_number_of for any user's number, and
 * founding_claim at login. Status answers are cached for 60 seconds and per-user numbers for the
 * whole session, and both are shared through static fields. Ensure must be called once to create a
 * persistent Runner. After authentication, the Runner claims once for non-guest users, refreshes
 * the local bean, inventory and room mirrors when the gift is new, and shows a toast as soon as a
 * toast UI exists.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Progression
{
    /// <summary>
    /// First-come founding-member spots, granted once at a user's first
    /// successful login (server-authoritative: founding_claim): a welcome
    /// gift of beans + Founder's Lamp + one room slot, and a public
    /// Founding Member badge.
    /// </summary>
    public static class FoundingMembers
    {
        public static readonly Color Gold = new Color(1f, 0.82f, 0.36f);
        public const string ToastBody = "Thanks for being early! +300 beans, an extra room and the Founder's Lamp.";

        [Serializable] public class Status { public int taken; public int total; public int left; public int number; }
        [Serializable] private class Claim { public int number; public bool is_new; }

        private static Status cachedStatus;
        /// <summary>
        /// Starts far in the past so the age check in FetchStatus cannot pass before a status has
        /// been stored.
        /// </summary>
        private static float statusAt = -999f;
        /// <summary>
        /// Session-long cache of member numbers by user id, filled by NumberOf and by the login
        /// claim; a stored 0 means the user is not a member.
        /// </summary>
        private static readonly Dictionary<string, int> numbers = new Dictionary<string, int>();

        // ---- Pure logic -----------------------------------------------------

        /// <summary>Line for the progression panel; null when not offered.</summary>
        public static string SpotsLine(int left, int total)
        {
            // Returns null when no spots are left, no total is known, or the answer is
            // inconsistent; left 12 and total 100 gives "Founding spots left: 12 of 100".
            return left <= 0 || total <= 0 || left > total
                ? null : "Founding spots left: " + left + " of " + total;
        }

        /// <summary>Badge text for a number; null when not a member.</summary>
        public static string BadgeText(int number)
        {
            return number <= 0 ? null : "Founding Member";
        }

        public static string ToastTitle(int number)
        {
            return "You are a Founding Member";
        }

        /// <summary>Parses the founding_status RPC answer.</summary>
        public static Status Parse(string json)
        {
            // Only a body starting with '{' is treated as JSON; empty, plain or malformed answers,
            // and parse exceptions, all give null.
            if (string.IsNullOrEmpty(json) || json[0] != '{') return null;
            try { return JsonUtility.FromJson<Status>(json); }
            catch (Exception) { return null; }
        }

        // ---- Remote state ---------------------------------------------------

        /// <summary>Remaining spots, cached briefly.</summary>
        public static void FetchStatus(Action<Status> done)
        {
            // Serves the cached status for 60 unscaled seconds; done may be null when the caller
            // only wants the cache warmed.
            if (cachedStatus != null && Time.unscaledTime - statusAt < 60f) { done?.Invoke(cachedStatus); return; }
            SupabaseClient sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured) { done?.Invoke(null); return; }
            sb.CallBeanRpc("founding_status", "{}",
                json =>
                {
                    Status status = Parse(json);
                    // Only successful parses are cached, so a failed or unreadable answer sends a
                    // new request on the next call.
                    if (status != null) { cachedStatus = status; statusAt = Time.unscaledTime; }
                    done?.Invoke(status);
                }, _ => done?.Invoke(null));
        }

        /// <summary>The signed-in user's member number, live from the server.</summary>
        public static void FetchMine(Action<int> done)
        {
            SupabaseClient sb = SupabaseClient.Instance;
            // Always asks the server and never reads or writes the status cache; anonymous,
            // unconfigured or failed calls report 0.
            if (sb == null || !sb.IsConfigured || !sb.IsAuthenticated) { done?.Invoke(0); return; }
            sb.CallBeanRpc("founding_status", "{}",
                json =>
                {
                    Status status = Parse(json);
                    done?.Invoke(status != null && status.number > 0 ? status.number : 0);
                }, _ => done?.Invoke(0));
        }

        /// <summary>"Founding member #12 · +300 beans" once claimed, else null.</summary>
        public static string WelcomeLine(int number)
        {
            return number <= 0 ? null : "Founding member #" + number + " · +300 beans";
        }

        /// <summary>The cached spots line for the progression panel; may be
        /// null until the status is fetched.</summary>
        public static string CachedSpotsLine()
        {
            Status status = cachedStatus;
            // Starts a background refresh after the current cache is read, so this call returns
            // the older value, or null, and a later call shows the refreshed line.
            FetchStatus(null);
            return status != null ? SpotsLine(status.left, status.total) : null;
        }

        /// <summary>A user's member number, for the social card (0 if none).</summary>
        public static void NumberOf(string userId, Action<int> done)
        {
            if (string.IsNullOrEmpty(userId)) { done?.Invoke(0); return; }
            // A cached 0 is also returned here, so a non-member is only looked up once per
            // session.
            if (numbers.TryGetValue(userId, out int cached)) { done?.Invoke(cached); return; }
            SupabaseClient sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured) { done?.Invoke(0); return; }
            sb.CallBeanRpc("founding_number_of",
                "{\"p_user\":\"" + SupabaseClient.EscapeJson(userId) + "\"}",
                json =>
                {
                    // An answer that is not a plain integer leaves number at 0, which is cached as
                    // "not a member"; a failed call is not cached.
                    int.TryParse(json, out int number);
                    numbers[userId] = number;
                    done?.Invoke(number);
                }, _ => done?.Invoke(0));
        }

        // ---- Login-time claim runner ----------------------------------------

        public static void Ensure()
        {
            // Repeated calls do nothing once the runner exists, and nothing is created outside
            // play mode.
            if (runner != null || !Application.isPlaying) return;
            GameObject go = new GameObject("FoundingMembers");
            // Keeps the runner alive across scene loads, so the claim and a pending toast survive
            // scene changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        private static Runner runner;

        private class Runner : MonoBehaviour
        {
            private bool started;
            private int tries;
            private float nextTry;
            private int pendingToast;

            private void Update()
            {
                // The toast is checked before the started gate so it can still appear after the
                // claim has finished, once a ToastNotificationUI is in the scene.
                if (pendingToast > 0)
                {
                    UI.ToastNotificationUI toast = UnityEngine.Object.FindFirstObjectByType<UI.ToastNotificationUI>();
                    if (toast != null)
                    {
                        toast.ShowToast("kit-trophy", ToastTitle(pendingToast), ToastBody, Gold);
                        pendingToast = 0;
                    }
                }
                if (started || Time.unscaledTime < nextTry) return;
                SupabaseClient sb = SupabaseClient.Instance;
                if (sb == null || !sb.IsConfigured || !sb.IsAuthenticated) return;
                // Guests never claim.
                if (UI.GuestGate.IsGuest)
                {
                    if (cachedStatus == null && Time.unscaledTime >= nextTry)
                    {
                        nextTry = Time.unscaledTime + 30f;
                        // Guests only warm the spot count, at most once every 30 seconds while
                        // nothing is cached.
                        FetchStatus(null);
                    }
                    return;
                }
                // Set before the RPC so Update does not send a second claim while the first is in
                // flight.
                started = true;
                string me = sb.UserId;
                sb.CallBeanRpc("founding_claim", "{}",
                    json =>
                    {
                        Claim claim = null;
                        try { if (!string.IsNullOrEmpty(json) && json[0] == '{') claim = JsonUtility.FromJson<Claim>(json); }
                        catch (Exception) { }
                        // An unreadable answer or a number of 0 or less leaves started true, so no
                        // further claim is made this session.
                        if (claim == null || claim.number <= 0) return;
                        numbers[me] = claim.number;
                        // A returning member is only cached; the toast and refreshes happen only
                        // on the first grant.
                        if (!claim.is_new) return;
                        pendingToast = claim.number;
                        // The gift landed server side: refresh the local mirrors.
                        ProgressionManager.Instance?.RefreshFromServer();
                        Furniture.TradeManager.Instance?.ResyncInventory();
                        RoomSlots.Refresh(null);
                    },
                    // Transient failure: retry a little later, capped so a
                    // permanent error cannot hammer the server all session.
                    _ => { started = false; if (++tries >= 3) started = true; nextTry = Time.unscaledTime + 20f; });
            }
        }
    }
}
