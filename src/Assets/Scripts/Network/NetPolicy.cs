/*
 * Networking policy and bookkeeping for the client. NetPolicy holds timeouts, retry schedules and
 * pure predicates that decide whether a request may be repeated, names a read-only RPC, or got a
 * transient status. NetHealthState and the static NetHealth track runs of request failures on the
 * real-time clock to drive a reconnecting banner, and keep the server clock offset learned from
 * Date headers. ChatOutboxQueue keeps outgoing chat lines in order and hands out only the head
 * item once its wait has passed. On failure it reschedules that item with jittered OutboxWaits
 * until OutboxGiveUpSeconds have passed since it was enqueued. InFlight is only ever cleared here,
 * never set, so whoever sends the head item sets it, and NextDue then holds the queue until
 * Delivered, Rejected or Failed is reported.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace NorsaVia.Network
{
    public static class NetPolicy
    {
        // A jittered +-25% version of each schedule, so a crowd that lost its wifi
        // together does not retry together. The random value is a parameter.
        public static float Jittered(float seconds, float random01) =>
            seconds * (0.75f + 0.5f * UnityEngine.Mathf.Clamp01(random01));

        /// <summary>
        /// Picks the wait for a zero-based attempt and jitters it. Attempts past the end reuse the
        /// last entry, so with RetryWaits attempt 0 gives 0.8 s and attempt 5 gives 4 s. That 4 s
        /// stays 4 s with random01 0.5, becomes 3 s with 0, and 5 s with 1.
        /// </summary>
        public static float WaitFor(float[] schedule, int attempt, float random01)
        {
            // A missing or empty schedule falls back to a flat 1 s wait, with no jitter applied.
            if (schedule == null || schedule.Length == 0) return 1f;
            // Negative attempts clamp to the first entry.
            var i = UnityEngine.Mathf.Clamp(attempt, 0, schedule.Length - 1);
            return Jittered(schedule[i], random01);
        }

        public const float DefaultTimeoutSeconds = 15f;
        public const float MediaTimeoutSeconds = 45f;
        public const float AudioTimeoutSeconds = 120f;
        public const float UploadTimeoutSeconds = 60f;
        /// <summary>
        /// Retry schedules are indexed by attempt number through WaitFor, and the last entry
        /// repeats for every later attempt.
        /// </summary>
        public static readonly float[] RetryWaits = { 0.8f, 2f, 4f };
        public static readonly float[] OutboxWaits = { 1f, 2f, 4f, 8f };
        /// <summary>
        /// Give-up is measured from EnqueuedAt, not from the attempt count. With OutboxWaits an
        /// item retries at roughly 1, 2, 4, 8, 8 ... s until 120 s have passed since it was queued
        /// or requeued by Retry.
        /// </summary>
        public const float OutboxGiveUpSeconds = 120f;
        /// <summary>
        /// ShowSending uses this delay, so a send that settles within 2 s never shows a sending
        /// state.
        /// </summary>
        public const float SendingShownAfterSeconds = 2f;


        /// <summary>
        /// Only a connection-level error counts; protocol and data-processing errors return false,
        /// leaving status-based decisions to IsTransientStatus.
        /// </summary>
        public static bool IsNetworkFailure(UnityWebRequest.Result result) =>
            result == UnityWebRequest.Result.ConnectionError;


        /// <summary>
        /// GET and HEAD, in any letter case, may always be repeated; any other method only when the
        /// caller passes safeToRepeat. A null method falls through to safeToRepeat because
        /// string.Equals with null is false.
        /// </summary>
        public static bool MayRepeat(string method, bool safeToRepeat)
        {
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase)) return true;
            return safeToRepeat;
        }


        /// <summary>
        /// RPC names treated as reads; matching is exact and case-sensitive, using the default
        /// HashSet comparer.
        /// </summary>
        private static readonly HashSet<string> ReadRpcs = new HashSet<string>
        {
            "room_by_id", "room_by_slug", "open_room_rankings", "founding_status",
            "landing_room", "get_blocked_words", "room_door", "cafe_board_rooms",
            "my_message_requests", "feedback_hints", "room_people_now",
            "launches_today", "chat_message_bean_result",
        };

        /// <summary>
        /// Takes the text after the first "/rest/v1/rpc/" and cuts it at the first '?' or '/'. So
        /// ".../rest/v1/rpc/room_by_id?x=1" yields "room_by_id" and returns true. A null, empty or
        /// marker-less URL returns false.
        /// </summary>
        public static bool IsReadRpc(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            const string marker = "/rest/v1/rpc/";
            var index = url.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0) return false;
            var name = url.Substring(index + marker.Length);
            var cut = name.IndexOfAny(new[] { '?', '/' });
            if (cut >= 0) name = name.Substring(0, cut);
            return ReadRpcs.Contains(name);
        }

        /// <summary>
        /// 408 timeout, 425 too early, 429 too many requests, and the 500, 502, 503 and 504 server
        /// and gateway errors count as transient. Every other code, including 501 and all unlisted
        /// 4xx, does not.
        /// </summary>
        public static bool IsTransientStatus(long status) =>
            status == 0                      // no response at all (DNS, timeout, offline)
            || status == 408 || status == 425 || status == 429
            || status == 500 || status == 502 || status == 503 || status == 504;

        /// <summary>
        /// Zero failures keeps the normal interval; otherwise it doubles per failure, with the
        /// exponent capped at 8, then is bounded above by capSeconds but never below normalSeconds.
        /// With normal 5 s and cap 60 s, 1 failure gives 10 s and 3 give 40 s, while 4 give 80 s,
        /// capped to 60 s. A cap below normal leaves normal.
        /// </summary>
        public static float PollInterval(float normalSeconds, int failuresInARow, float capSeconds)
        {
            if (failuresInARow <= 0) return normalSeconds;
            var backoff = normalSeconds * UnityEngine.Mathf.Pow(2f, UnityEngine.Mathf.Min(failuresInARow, 8));
            return UnityEngine.Mathf.Max(normalSeconds, UnityEngine.Mathf.Min(capSeconds, backoff));
        }
    }

    /// <summary>
    /// Counts consecutive failures and remembers when the current run began and when it last
    /// failed, so Failing can ignore both short blips and runs that stopped a while ago. -1 marks
    /// no time recorded.
    /// </summary>
    public sealed class NetHealthState
    {
        public int Failures { get; private set; }
        public float LastOkAt { get; private set; } = -1f;

        private float firstFailAt = -1f;
        private float lastFailAt = -1f;

        // Called by the request plumbing with a monotonically increasing clock.
        public void Ok(float now)
        {
            Failures = 0;
            firstFailAt = lastFailAt = -1f;
            LastOkAt = now;
        }

        public void Fail(float now)
        {
            // Only the first failure of a run sets its start; later ones only extend it.
            if (Failures == 0) firstFailAt = now;
            Failures++;
            lastFailAt = now;
        }

        // True once failures have persisted for `afterSeconds` and the last one is no older
        // than `staleSeconds` (a lone failure during a burst shows nothing).
        public bool Failing(float now, float afterSeconds = 3f, float staleSeconds = 30f) =>
            Failures > 0 && now - firstFailAt >= afterSeconds && now - lastFailAt <= staleSeconds;
    }

    /// <summary>
    /// Process-wide wrapper that feeds the shared NetHealthState with Unity's realtimeSinceStartup,
    /// a clock unaffected by Time.timeScale.
    /// </summary>
    public static class NetHealth
    {
        public static readonly NetHealthState State = new NetHealthState();

        private static float Now => UnityEngine.Time.realtimeSinceStartup;

        public static void RequestOk() { State.Ok(Now); }
        public static void RequestFailed() { State.Fail(Now); }
        public static int Failures => State.Failures;

        // What the banner shows: HTTP failing, or the live socket has been down this long.
        public static bool IsReconnecting(bool httpFailing, float socketDownSeconds, float afterSeconds = 3f) =>
            httpFailing || socketDownSeconds >= afterSeconds;

        /// <summary>
        /// The banner shows when HTTP has failed for at least 3 s with a failure in the last 30 s.
        /// It also shows when the larger of RealtimeRoom.DownSeconds and the OS-reported offline
        /// time reaches 3 s.
        /// </summary>
        public static bool Reconnecting =>
            IsReconnecting(State.Failing(Now, 3f, 30f),
                           UnityEngine.Mathf.Max(RealtimeRoom.DownSeconds, OfflineSeconds), 3f);

        /// <summary>
        /// -1 while the OS reports some reachability; set on the first read that sees NotReachable.
        /// </summary>
        private static float offlineSince = -1f;

        // No reconnect budget can outwait a dead OS, so go quiet the moment
        // the OS agrees there is no network. Seconds spent offline, 0 online.
        public static float OfflineSeconds
        {
            get
            {
                if (UnityEngine.Application.internetReachability != UnityEngine.NetworkReachability.NotReachable)
                {
                    offlineSince = -1f;
                    return 0f;
                }
                // The offline clock starts on the first read that sees no reachability, not when
                // the network dropped, so the count depends on this property being read regularly;
                // Reconnecting reads it.
                if (offlineSince < 0f) offlineSince = Now;
                return Now - offlineSince;
            }
        }

        // The server's clock, as an offset from ours and learned from the
        // response Date header.
        public static double ServerClockOffset { get; private set; }

        /// <summary>
        /// Parses an HTTP Date header as UTC and stores server minus local UTC in seconds, so a
        /// server 3 s ahead gives +3. An empty or unparsable header leaves the previous offset,
        /// which starts at 0.
        /// </summary>
        public static void NoteServerDate(string dateHeader)
        {
            if (string.IsNullOrEmpty(dateHeader)) return;
            if (DateTime.TryParse(dateHeader, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AssumeUniversal
                                  | System.Globalization.DateTimeStyles.AdjustToUniversal,
                                  out var server))
                ServerClockOffset = (server - DateTime.UtcNow).TotalSeconds;
        }

        /// <summary>
        /// Local UTC shifted by the last learned offset; until a Date header is noted this is just
        /// the local clock.
        /// </summary>
        public static DateTime ServerNowUtc => DateTime.UtcNow.AddSeconds(ServerClockOffset);
    }

    /// <summary>
    /// One queued chat line plus its delivery bookkeeping. ChatOutboxQueue writes EnqueuedAt,
    /// NextAttemptAt, Attempts, Ambiguous and State and clears InFlight; it does not touch the
    /// other fields.
    /// </summary>
    public sealed class OutboxItem
    {
        public string RoomId;
        public string UserId;
        public string UserName;
        public string Message;
        public float X, Y;
        public float EnqueuedAt;
        public float NextAttemptAt;
        public int Attempts;
        /// <summary>
        /// Taken from the ambiguous argument of the most recent Failed call, overwritten each time.
        /// </summary>
        public bool Ambiguous;
        public System.DateTime FirstTryUtc;
        public bool HasFirstTry;
        public bool LiveSent;
        public ChatDelivery State;
        public bool InFlight;
        public object Handle;
    }

    public sealed class ChatOutboxQueue
    {
        private readonly List<OutboxItem> items = new List<OutboxItem>();
        /// <summary>
        /// Source of the jitter value, injectable so wait times can be made deterministic; defaults
        /// to UnityEngine.Random.value in [0,1].
        /// </summary>
        private readonly Func<float> random;

        public ChatOutboxQueue(Func<float> random = null)
        {
            this.random = random ?? (() => UnityEngine.Random.value);
        }

        public int Count => items.Count;
        public IReadOnlyList<OutboxItem> Items => items;

        /// <summary>
        /// NextAttemptAt equals now, so if the item is at the head NextDue returns it at once.
        /// </summary>
        public void Enqueue(OutboxItem item, float now)
        {
            item.EnqueuedAt = now;
            item.NextAttemptAt = now;
            item.State = ChatDelivery.Queued;
            items.Add(item);
        }

        /// <summary>
        /// Looks only at the head, so a later item that is already due still waits behind an
        /// earlier one that is backing off, keeping lines in send order. Returns null on an empty
        /// queue, while the head is in flight, or before its NextAttemptAt.
        /// </summary>
        public OutboxItem NextDue(float now)
        {
            if (items.Count == 0) return null;
            var first = items[0];
            if (first.InFlight) return null;     // wait for that one; never jump ahead
            return now >= first.NextAttemptAt ? first : null;
        }

        public void Delivered(OutboxItem item)
        {
            item.InFlight = false;
            item.State = ChatDelivery.Delivered;
            // OutboxItem does not override Equals, so Remove matches by reference, and removing an
            // item no longer present does nothing.
            items.Remove(item);
        }

        public void Rejected(OutboxItem item)
        {
            item.InFlight = false;
            item.State = ChatDelivery.Rejected;
            items.Remove(item);
        }

        // Returns true if it stays queued for another go
        public bool Failed(OutboxItem item, bool ambiguous, float now)
        {
            item.InFlight = false;
            item.Attempts++;
            item.Ambiguous = ambiguous;
            // Give-up is checked before rescheduling and uses total time since enqueue, so an
            // attempt that starts just under 120 s and fails after it ends the item.
            if (now - item.EnqueuedAt >= NetPolicy.OutboxGiveUpSeconds)
            {
                item.State = ChatDelivery.GaveUp;
                items.Remove(item);
                return false;
            }
            item.State = ChatDelivery.Queued;
            // Attempts has just been incremented, so the first failure uses index 0. With random
            // 0.5 the waits run 1, 2, 4, 8, 8 ... s; random 0 makes the first one 0.75 s.
            item.NextAttemptAt = now + NetPolicy.WaitFor(NetPolicy.OutboxWaits, item.Attempts - 1, random());
            return true;
        }

        /// <summary>
        /// Resets the attempt count and restarts the give-up clock by enqueueing again at the tail,
        /// behind anything queued meanwhile. It works the same on items that already gave up or
        /// were rejected.
        /// </summary>
        public void Retry(OutboxItem item, float now)
        {
            items.Remove(item);
            item.Attempts = 0;
            item.InFlight = false;
            Enqueue(item, now);
        }

        /// <summary>
        /// True for any item not marked Delivered that is at least 2 s past its enqueue time,
        /// including GaveUp and Rejected ones.
        /// </summary>
        public static bool ShowSending(OutboxItem item, float now) =>
            item.State != ChatDelivery.Delivered &&
            now - item.EnqueuedAt >= NetPolicy.SendingShownAfterSeconds;

        // An ordinary line: anything not starting with '[', or a "[story:" line
        public static bool IsLine(string message)
        {
            // Null or empty is not a line; "[story:" is matched case-sensitively, so "[Story:..."
            // is not a line.
            if (string.IsNullOrEmpty(message)) return false;
            return message[0] != '[' || message.StartsWith("[story:", StringComparison.Ordinal);
        }
    }
}
