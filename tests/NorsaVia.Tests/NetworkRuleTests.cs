/*
 * Pins down the rules of the network, chat and social code by calling them directly with fixed
 * inputs and clocks, without a running game. Times go in as plain seconds or as the fixed May2Noon
 * instant. Random jitter is pinned by passing 0.5 or out-of-range values, so every expected number
 * can be worked by hand. RoomSlots, ReportChatBuffer, MuteList and WordFilter keep static state,
 * so the tests use fresh Guid ids and undo subscriptions or word lists in finally blocks, and
 * within one method each assert depends on the calls before it. The Engine scene collection keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The rules behind the network, chat and social parts: retries and back-off, the chat
    /// outbox, sign-in checks, filters, parses of bad input and the date windows.</summary>
    [Collection("Engine scene")]
    public class NetworkRuleTests
    {
        /// <summary>
        /// The fixed "now" for every date rule below, so window and week checks do not depend on
        /// the real clock.
        /// </summary>
        private static readonly DateTime May2Noon = new DateTime(2024, 5, 2, 12, 0, 0, DateTimeKind.Utc);

        // ---------- retries and back-off ----------

        [Fact]
        public void WaitFor_ClampsTheAttemptToTheScheduleAndJittersAQuarter()
        {
            // Three retry delays indexed by attempt number; the expected values show 0.5 as the
            // jitter input that leaves a delay unchanged.
            float[] schedule = { 1f, 2f, 4f };
            // Attempt 10 is past the end, so the last entry (4 s) is used; with jitter 0.5 it is
            // returned as is.
            Assert.Equal(4f, NetPolicy.WaitFor(schedule, 10, 0.5f));
            // A negative attempt clamps to the first entry, 1 s.
            Assert.Equal(1f, NetPolicy.WaitFor(schedule, -3, 0.5f));
            // Attempt 1 gives 2 s, and jitter input 0 takes a quarter off: 2 × 0.75 = 1.5.
            Assert.Equal(1.5f, NetPolicy.WaitFor(schedule, 1, 0f));
            // An out-of-range jitter input of 7 acts like the top of the range, adding a quarter:
            // 2 × 1.25 = 2.5.
            Assert.Equal(2.5f, NetPolicy.WaitFor(schedule, 1, 7f));
            // With no schedule the delay falls back to 1 s.
            Assert.Equal(1f, NetPolicy.WaitFor(null, 2, 0.5f));
        }

        [Fact]
        public void PollInterval_DoublesPerFailureUpToTheCapButNeverBelowNormal()
        {
            // With no failures the normal interval, 5 s, is used.
            Assert.Equal(5f, NetPolicy.PollInterval(5f, 0, 60f));
            // Three failures double it three times: 5 × 2 × 2 × 2 = 40.
            Assert.Equal(40f, NetPolicy.PollInterval(5f, 3, 60f));
            // Twenty failures would far exceed the cap, so the result stops at 60.
            Assert.Equal(60f, NetPolicy.PollInterval(5f, 20, 60f));
            // A cap below the normal interval does not shorten it: the result stays at 5.
            Assert.Equal(5f, NetPolicy.PollInterval(5f, 2, 1f));
        }

        [Fact]
        public void OnlyReadsAndTransientFailuresAreRepeated()
        {
            // Reads may be repeated, and the method name is matched regardless of case.
            Assert.True(NetPolicy.MayRepeat("get", false));
            Assert.False(NetPolicy.MayRepeat("POST", false));
            // A POST is repeated only when the second argument is true.
            Assert.True(NetPolicy.MayRepeat("POST", true));
            // A call under /rpc/ to a function treated as a read counts as a read.
            Assert.True(NetPolicy.IsReadRpc("https://x.supabase.co/rest/v1/rpc/room_by_id?p=1"));
            Assert.False(NetPolicy.IsReadRpc("https://x.supabase.co/rest/v1/rpc/post_chat_message"));
            // The same name in a table path's query string does not make the request a read RPC.
            Assert.False(NetPolicy.IsReadRpc("https://x.supabase.co/rest/v1/rooms?select=room_by_id"));
            Assert.False(NetPolicy.IsReadRpc(null));
            // Status 0, 429 and 503 are retried; 404 and 501 are not.
            Assert.True(NetPolicy.IsTransientStatus(0));
            Assert.True(NetPolicy.IsTransientStatus(429));
            Assert.True(NetPolicy.IsTransientStatus(503));
            Assert.False(NetPolicy.IsTransientStatus(404));
            Assert.False(NetPolicy.IsTransientStatus(501));
        }

        [Fact]
        public void NetHealth_FailsOnlyAfterPersistingAndGoesStaleAndOkResetsTheBurst()
        {
            // Failures count as a problem only after they persist, and they stop counting once
            // they go stale.
            var state = new NetHealthState();
            state.Fail(10f);
            // One second after the first failure is too soon to report failing.
            Assert.False(state.Failing(11f));
            // Three seconds after the first failure the state reports failing.
            Assert.True(state.Failing(13f));
            // Thirty-one seconds after that failure it counts as stale and is no longer reported.
            Assert.False(state.Failing(41f));
            // Ok clears the burst, so the next failure starts a fresh clock: at 60 + 2 s not
            // failing, at 60 + 3 s failing.
            state.Ok(50f);
            state.Fail(60f);
            Assert.False(state.Failing(62f));
            Assert.True(state.Failing(63f));
        }

        // ---------- the chat outbox ----------

        [Fact]
        public void Outbox_SendsInOrderBacksOffOnFailureAndGivesUpAfterTwoMinutes()
        {
            // The jitter source always returns 0.5, so retry delays come out as exact whole
            // seconds.
            var queue = new ChatOutboxQueue(() => 0.5f);
            var a = new OutboxItem { Message = "first" };
            var b = new OutboxItem { Message = "second" };
            queue.Enqueue(a, 0f);
            queue.Enqueue(b, 0f);

            // Lines go out in the order they were queued, so a is due first.
            Assert.Same(a, queue.NextDue(0f));
            a.InFlight = true;
            // While a is in flight nothing is due, not even b: the head of the queue holds back
            // the lines behind it.
            Assert.Null(queue.NextDue(0f));

            // True means the line will be retried; it goes back to Queued with its next attempt
            // one second later, at 2 s.
            Assert.True(queue.Failed(a, true, 1f));
            Assert.Equal(ChatDelivery.Queued, a.State);
            Assert.Null(queue.NextDue(1.9f));
            Assert.Same(a, queue.NextDue(2f));
            // The second failure waits two seconds, so the next attempt is set at 2 + 2 = 4.
            Assert.True(queue.Failed(a, false, 2f));
            Assert.Equal(4f, a.NextAttemptAt);

            // Failing at the give-up time returns false and marks the line GaveUp, which lets b
            // through.
            Assert.False(queue.Failed(a, false, NetPolicy.OutboxGiveUpSeconds));
            Assert.Equal(ChatDelivery.GaveUp, a.State);
            Assert.Same(b, queue.NextDue(NetPolicy.OutboxGiveUpSeconds));
        }

        [Fact]
        public void Outbox_RetryOfAGivenUpLineQueuesItLastWithAFreshClock()
        {
            var queue = new ChatOutboxQueue(() => 0.5f);
            var a = new OutboxItem { Message = "lost" };
            var b = new OutboxItem { Message = "later" };
            queue.Enqueue(a, 0f);
            // b is queued later so that only a's give-up clock has run out at 130 s.
            queue.Enqueue(b, 100f);
            // a was queued at 0, so a failure at 130 s is past give-up and a is marked GaveUp.
            Assert.False(queue.Failed(a, false, 130f));

            // Retry moves the line to the back of the queue, resets its attempt count and restarts
            // its clock at 130 s.
            queue.Retry(a, 130f);
            Assert.Equal(new[] { b, a }, queue.Items.ToArray());
            Assert.Equal(0, a.Attempts);
            Assert.Equal(ChatDelivery.Queued, a.State);
            queue.Delivered(b);
            Assert.Same(a, queue.NextDue(130f));
            // With the fresh clock a failure at 131 s is retried again rather than given up.
            Assert.True(queue.Failed(a, false, 131f));
        }

        [Fact]
        public void Outbox_ShowsSendingAfterTwoSecondsUntilDeliveredAndOnlyLinesCount()
        {
            var item = new OutboxItem();
            // The item is queued at 10 s.
            new ChatOutboxQueue(() => 0.5f).Enqueue(item, 10f);
            // Sending is shown only once two seconds have passed: not at 11.9, but at 12.
            Assert.False(ChatOutboxQueue.ShowSending(item, 11.9f));
            Assert.True(ChatOutboxQueue.ShowSending(item, 12f));
            // Once delivered, the Sending mark is not shown again, however late the check.
            item.State = ChatDelivery.Delivered;
            Assert.False(ChatOutboxQueue.ShowSending(item, 20f));

            // Plain text and story-tagged lines count as chat lines; an emote tag or empty text
            // does not.
            Assert.True(ChatOutboxQueue.IsLine("hello"));
            Assert.True(ChatOutboxQueue.IsLine("[story:abcd1234] look"));
            Assert.False(ChatOutboxQueue.IsLine("[emote:wave]"));
            Assert.False(ChatOutboxQueue.IsLine(""));
        }

        [Fact]
        public void ByeGrace_HeardCancelsAByeAndDueByesComeOutOnceAfterTheGrace()
        {
            // Each leave notice waits four seconds before it is reported, and a sighting cancels
            // it.
            var grace = new ByeGrace();
            grace.Said("a", 0f);
            grace.Said("b", 1f);
            // b is seen again, so its leave notice is cancelled.
            grace.Heard("b");
            Assert.Empty(grace.TakeDue(3.9f));
            // a was said at 0, so with the 4 s grace it comes out exactly at 4.
            Assert.Equal(new[] { "a" }, grace.TakeDue(4f));
            // A due leave notice is returned only once.
            Assert.Empty(grace.TakeDue(10f));

            grace.Said("c", 10f);
            // A second notice for c at 13 restarts its grace: it is not due at 15 (10 + 4 has
            // passed) but is due at 17 (13 + 4), and only once.
            grace.Said("c", 13f);
            Assert.Empty(grace.TakeDue(15f));
            Assert.Equal(new[] { "c" }, grace.TakeDue(17f));
        }

        // ---------- sign-in ----------

        [Fact]
        public void CheckStamp_IgnoresCaseAndSlashesAndTellsBlankFromMismatch()
        {
            // Letter case, a trailing slash and leading spaces are ignored when the two addresses
            // are compared.
            Assert.Equal(SessionRules.StampMatch.Match,
                SessionRules.CheckStamp("https://ABC.supabase.co/", " https://abc.supabase.co"));
            Assert.Equal(SessionRules.StampMatch.Mismatch,
                SessionRules.CheckStamp("https://abc.supabase.co", "http://127.0.0.1:54321"));
            // A null or blank stamp gives Unknown rather than Mismatch.
            Assert.Equal(SessionRules.StampMatch.Unknown, SessionRules.CheckStamp(null, "http://127.0.0.1:54321"));
            Assert.Equal(SessionRules.StampMatch.Unknown, SessionRules.CheckStamp("http://127.0.0.1:54321", "  "));
        }

        [Fact]
        public void RefreshIsRejectedOnlyForAClientStatusWithARefusalBody()
        {
            // A refusal needs both a 400 or 401 status and a body that reads as a refusal, such as
            // invalid_grant or an invalid refresh token.
            Assert.True(SessionRules.IsRefreshRejected(400, "{\"error\":\"invalid_grant\"}"));
            Assert.True(SessionRules.IsRefreshRejected(401, "Invalid Refresh Token: Already Used"));
            // Server errors and rate limits are not refusals, even with a refusal body.
            Assert.False(SessionRules.IsRefreshRejected(500, "{\"error\":\"invalid_grant\"}"));
            Assert.False(SessionRules.IsRefreshRejected(429, "{\"error\":\"invalid_grant\"}"));
            // A 401 whose body is not a refusal, or whose body is empty, is not treated as a
            // rejected refresh.
            Assert.False(SessionRules.IsRefreshRejected(401, "rate limited"));
            Assert.False(SessionRules.IsRefreshRejected(401, ""));
        }

        [Fact]
        public void FriendlyLoadError_TellsSignInAgainFromUnreachableFromOtherFailures()
        {
            // An error with a 401 or a token signature failure asks the player to sign in again.
            Assert.Equal(SessionRules.SignInAgainMessage, SupabaseClient.FriendlyLoadError("401 JWSError JWSInvalidSignature"));
            Assert.Equal("Could not reach the server. Please try again.",
                SupabaseClient.FriendlyLoadError("Cannot connect to destination host"));
            // Any other failure gets the general profile message.
            Assert.Equal("Your profile could not be loaded. Please try again.", SupabaseClient.FriendlyLoadError("HTTP 404"));
            // A null error still gets a plain message.
            Assert.Equal("Could not load the list. Please try again.", SessionRules.PlainLoadError(null));
        }

        // ---------- JSON by hand ----------

        [Fact]
        public void EscapeJson_RoundTripsThroughExtractJsonValue()
        {
            // The text mixes quotes, a backslash, a newline, a tab, a control character and
            // non-ASCII, so each escape is round-tripped.
            string text = "say \"hi\"\\ \n\t\u0001 ☕";
            // The "event: " prefix and a nested object before the key check that extraction copes
            // with text around the JSON and with nested values.
            string json = "event: {\"a\":{\"b\":1},\"msg\":\"" + SupabaseClient.EscapeJson(text) + "\",\"n\": 42}";
            Assert.Equal(text, SupabaseClient.ExtractJsonValue(json, "msg"));
            // A number comes back as its text.
            Assert.Equal("42", SupabaseClient.ExtractJsonValue(json, "n"));
            // Object values and JSON null give null, as does a missing key.
            Assert.Null(SupabaseClient.ExtractJsonValue(json, "a"));
            Assert.Null(SupabaseClient.ExtractJsonValue("{\"x\":null}", "x"));
            Assert.Null(SupabaseClient.ExtractJsonValue(json, "missing"));
            // Escaping null gives an empty string.
            Assert.Equal("", SupabaseClient.EscapeJson(null));
        }

        // ---------- launch days ----------

        [Fact]
        public void LaunchDates_NormalizeAndKeepToTheirWindows()
        {
            // Spaces are trimmed and one-digit month and day are padded, so " 2024-5-9 " becomes
            // 2024-05-09.
            Assert.True(SupabaseClient.TryNormalizeLaunchDate(" 2024-5-9 ", out string day));
            Assert.Equal("2024-05-09", day);
            // An empty date is accepted as no date and gives null.
            Assert.True(SupabaseClient.TryNormalizeLaunchDate("", out day));
            Assert.Null(day);
            // The slash-separated form is refused.
            Assert.False(SupabaseClient.TryNormalizeLaunchDate("05/09/2024", out day));

            // On 2 May at noon the window runs from 2 May through 1 July, so 1 May and 2 July fall
            // outside it.
            Assert.False(SupabaseClient.LaunchDateInWindow("2024-05-01", May2Noon));
            Assert.True(SupabaseClient.LaunchDateInWindow("2024-05-02", May2Noon));
            Assert.True(SupabaseClient.LaunchDateInWindow("2024-07-01", May2Noon));
            Assert.False(SupabaseClient.LaunchDateInWindow("2024-07-02", May2Noon));
            // Text that is not a date is never in the window.
            Assert.False(SupabaseClient.LaunchDateInWindow("soon", May2Noon));

            // A full timestamp counts as today when its UTC day matches.
            Assert.True(SupabaseClient.IsLaunchDateTodayUtc("2024-05-02T00:00:00+00:00", May2Noon));
            // This week means the six days before today, 26 April to 1 May; today itself and 25
            // April are outside it.
            Assert.False(SupabaseClient.IsLaunchedThisWeekUtc("2024-05-02", May2Noon));
            Assert.True(SupabaseClient.IsLaunchedThisWeekUtc("2024-05-01", May2Noon));
            Assert.True(SupabaseClient.IsLaunchedThisWeekUtc("2024-04-26", May2Noon));
            Assert.False(SupabaseClient.IsLaunchedThisWeekUtc("2024-04-25", May2Noon));
        }

        // ---------- open to, walk-ups, since last visit ----------

        [Fact]
        public void OpenTo_NormalizesToTheClosedOrderAndKeepsNullApart()
        {
            // Unknown values and duplicates are dropped, and the rest are put in a fixed order,
            // with mentoring before chat whatever the input order.
            Assert.Equal(new[] { "mentoring", "chat" }, OpenTo.Normalize(new[] { "chat", "bogus", "mentoring", "chat" }));
            // Null stays null rather than becoming empty.
            Assert.Null(OpenTo.Normalize(null));
            Assert.Equal("[\"mentoring\",\"collab\"]", OpenTo.Json(new[] { "collab", "mentoring" }));
            // Null is written as an empty JSON array.
            Assert.Equal("[]", OpenTo.Json(null));
            Assert.Equal("Mentoring others, Just chatting", OpenTo.Summary(new[] { "chat", "mentoring" }));
        }

        [Fact]
        public void WalkUps_ShowOnlyFreshBeaconsOpenThisUtcDayNewestFirst()
        {
            // Builds a user who opened at the given time and was last seen the given number of
            // seconds before May2Noon.
            OpenForWorkUser User(string id, string opened, int seenSecondsAgo) => new OpenForWorkUser
            {
                user_id = id,
                open_for_work = opened,
                last_seen_at = May2Noon.AddSeconds(-seenSecondsAgo).ToString("o"),
            };
            // The "west" time, 23:30 at −02:00, is 01:30 UTC on 2 May and so counts as today;
            // "yesterday" is 1 May in UTC.
            var users = new[]
            {
                User("early", "2024-05-02T09:00:00Z", 10),
                User("late", "2024-05-02T11:00:00Z", 5),
                User("west", "2024-05-01T23:30:00-02:00", 20),
                User("yesterday", "2024-05-01T22:00:00Z", 0),
                User("gone", "2024-05-02T10:00:00Z", 31),
                User("ahead", "2024-05-02T10:00:00Z", -5),
                null,
            };
            // "gone", seen 31 s ago, is too stale; "ahead", seen in the future, and the null entry
            // are skipped. The rest come newest first: 11:00, 09:00, 01:30.
            Assert.Equal(new[] { "late", "early", "west" }, OpenForWorkUsers.Filter(users, May2Noon).Select(u => u.user_id));
            // A null list gives an empty result.
            Assert.Empty(OpenForWorkUsers.Filter(null, May2Noon));
        }

        [Fact]
        public void SinceVisit_NamesThreeFriendsAndCountsTheRestAndSurvivesBadJson()
        {
            // Zero launches add no line.
            var lines = SinceVisit.Parse(
                "{\"feedback\":1,\"visitors\":3,\"friends\":[\"Ana\",\"Bo\",\"Cy\",\"Di\",\"Ed\"],\"launches\":0}").Lines();
            // One feedback uses the singular wording; of five friends the first three are named
            // and the other two are counted.
            Assert.Equal(new[]
            {
                "1 new piece of feedback on your project",
                "3 people visited your room",
                "Ana, Bo, Cy and 2 more are online now",
            }, lines);
            // A single friend is named alone.
            Assert.Equal(new[] { "Ana is online now" }, SinceVisit.Parse("{\"friends\":[\"Ana\"]}").Lines());
            // A reply that is not JSON gives no lines instead of an error.
            Assert.Empty(SinceVisit.Parse("<html>502</html>").Lines());
        }

        // ---------- room slots ----------

        [Fact]
        public void RoomSlots_IgnoresBadRepliesAndAsksToBuyOnlyWhenFull()
        {
            // RoomSlots is static, so each Parse below acts on what the earlier calls left.
            RoomSlots.Parse("{\"owned\":2,\"allowed\":2,\"price\":0,\"exempt\":false}");
            Assert.True(RoomSlots.NeedsPurchase);
            // A price of 0 falls back to DefaultPrice.
            Assert.Equal(RoomSlots.DefaultPrice, RoomSlots.Price);

            // Non-JSON text and a reply allowing 0 slots are both ignored, so Allowed keeps the
            // earlier 2.
            RoomSlots.Parse("not json");
            RoomSlots.Parse("{\"owned\":0,\"allowed\":0}");
            Assert.Equal(2, RoomSlots.Allowed);

            // A purchase clears the need to buy until the next reply.
            RoomSlots.NoteBought();
            Assert.False(RoomSlots.NeedsPurchase);

            // An exempt account never needs to buy, even when it owns more rooms than allowed; a
            // non-zero price is taken as given.
            RoomSlots.Parse("{\"owned\":5,\"allowed\":2,\"price\":450,\"exempt\":true}");
            Assert.False(RoomSlots.NeedsPurchase);
            Assert.Equal(450, RoomSlots.Price);
        }

        // ---------- who may be reported, muted, messaged ----------

        [Fact]
        public void ReportBuffer_KeepsPlayersLastTenPlainLinesCutToLength()
        {
            // The buffer is static, so a fresh id keeps lines from other tests out.
            string id = "u-" + Guid.NewGuid().ToString("N");
            // Twelve lines are recorded, then an emote.
            for (int i = 0; i < 12; i++) ReportChatBuffer.Record(id, "Ana", "line " + i);
            ReportChatBuffer.Record(id, "Ana", "[emote:wave]");
            List<ReportChatBuffer.Line> lines = ReportChatBuffer.Get(id);
            Assert.Equal(ReportChatBuffer.MaxLines, lines.Count);
            Assert.Equal("line 2", lines[0].message);

            // Lines from npc- and room-keeper- ids are not recorded.
            ReportChatBuffer.Record("npc-barista", "Bot", "hello");
            ReportChatBuffer.Record("room-keeper-1", "Keeper", "hello");
            Assert.Equal(0, ReportChatBuffer.Count("npc-barista") + ReportChatBuffer.Count("room-keeper-1"));

            string other = "u-" + Guid.NewGuid().ToString("N");
            // A 400-character line is cut to 300.
            ReportChatBuffer.Record(other, "Bo \"B\"", new string('x', 400));
            Assert.Equal(300, ReportChatBuffer.Get(other)[0].message.Length);
            // The speaker's name goes under the key "n", with its quotes escaped.
            Assert.Contains("\"n\":\"Bo \\\"B\\\"\"", ReportChatBuffer.ToJson(other));
        }

        [Fact]
        public void MuteList_NeverMutesBotsAndAnnouncesOnlyRealChanges()
        {
            // Bot ids and an empty id can never be muted.
            Assert.False(MuteList.CanMute("npc-barista"));
            Assert.False(MuteList.CanMute("room-keeper-7"));
            Assert.False(MuteList.CanMute(""));

            // Counts Changed events; the handler is removed in finally because the event is static
            // and outlives this test.
            int changes = 0;
            Action count = () => changes++;
            MuteList.Changed += count;
            try
            {
                // Muting a bot does nothing and raises no event.
                MuteList.Mute("npc-barista");
                Assert.False(MuteList.IsMuted("npc-barista"));
                string id = "u-" + Guid.NewGuid().ToString("N");
                // Muting twice raises one event; unmuting twice raises only one more, so the count
                // ends at 2.
                MuteList.Mute(id);
                MuteList.Mute(id);
                Assert.True(MuteList.IsMuted(id));
                Assert.Equal(1, changes);
                MuteList.Unmute(id);
                MuteList.Unmute(id);
                Assert.False(MuteList.IsMuted(id));
                Assert.Equal(2, changes);
            }
            finally
            {
                MuteList.Changed -= count;
            }
        }

        [Fact]
        public void MessageGate_OnlyAcceptedFriendsPassAndPolicyRefusalsAreFriendsOnly()
        {
            // Only an accepted friendship allows a message; a pending one does not, and neither
            // does an empty id.
            Assert.True(MessageGate.CanMessageStatus("accepted"));
            Assert.False(MessageGate.CanMessageStatus("pending"));
            Assert.False(MessageGate.CanMessage(""));
            // A 403 or a row-level security refusal reads as friends-only; a 500 or null does not.
            Assert.True(MessageGate.IsFriendsOnlyError("HTTP/1.1 403 Forbidden"));
            Assert.True(MessageGate.IsFriendsOnlyError("new row violates row-level security policy"));
            Assert.False(MessageGate.IsFriendsOnlyError("HTTP/1.1 500 Internal Server Error"));
            Assert.False(MessageGate.IsFriendsOnlyError(null));
        }

        // ---------- surveys ----------

        private static Surveys.Draft Question(string kind, string prompt, params string[] options)
        {
            // Builds one draft question with the given kind, prompt and options.
            return new Surveys.Draft { kind = kind, prompt = prompt, options = new List<string>(options) };
        }

        [Fact]
        public void SurveyValidate_SkipsTextOptionsAndRefusesRepeatsAndOptionCounts()
        {
            // " Tea " is accepted, and a text question's empty options are ignored because text
            // questions take no options.
            var ok = new List<Surveys.Draft> { Question(Surveys.Single, "Drink?", " Tea ", "Coffee"), Question(Surveys.Text, "Why?", "", "") };
            // A null description is allowed; null means no error.
            Assert.Null(Surveys.Validate("Poll", null, ok));
            // A blank title is refused first.
            Assert.Equal("Give the survey a title.", Surveys.Validate("  ", "", ok));
            // "Tea" and " tea " count as a repeat, since case and spaces are ignored; questions
            // are numbered from 1 in messages.
            Assert.Equal("Question 1 repeats an option.",
                Surveys.Validate("Poll", "", new List<Surveys.Draft> { Question(Surveys.Multiple, "Drink?", "Tea", " tea ") }));
            // One option is too few: each choice question needs 2 to 8.
            Assert.Equal("Question 2 needs 2 to 8 options.",
                Surveys.Validate("Poll", "", new List<Surveys.Draft> { ok[0], Question(Surveys.Single, "One?", "only") }));
            // An option made only of spaces counts as empty.
            Assert.Equal("Question 1 has an empty option.",
                Surveys.Validate("Poll", "", new List<Surveys.Draft> { Question(Surveys.Single, "Drink?", "Tea", " ") }));
        }

        [Fact]
        public void SurveyAnswers_SendOnlyGivenAnswersAndFindTheFirstMissingRequiredOne()
        {
            // Questions 11 and 13 are required; 12 is an optional text question.
            var survey = new Surveys.Survey
            {
                questions = new[]
                {
                    new Surveys.Question { id = 11, kind = Surveys.Multiple, required = true },
                    new Surveys.Question { id = 12, kind = Surveys.Text },
                    new Surveys.Question { id = 13, kind = Surveys.Text, required = true },
                },
            };
            // Answers line up with the questions by position.
            var answers = new List<Surveys.Answer>
            {
                new Surveys.Answer { choices = new List<int> { 0, 2 } },
                new Surveys.Answer { text = "   " },
                new Surveys.Answer { text = " fine \"ok\" " },
            };
            // −1 means no required answer is missing.
            Assert.Equal(-1, Surveys.FirstMissing(survey, answers));
            // The blank answer to 12 is left out, and 13's text is trimmed and escaped; choices
            // are sent as option indexes.
            Assert.Equal("[{\"q\":11,\"c\":[0,2]},{\"q\":13,\"t\":\"fine \\\"ok\\\"\"}]", Surveys.AnswersJson(survey, answers));
            // With only two answers, required question 13 at index 2 is the first missing one.
            Assert.Equal(2, Surveys.FirstMissing(survey, answers.GetRange(0, 2)));
            // An empty choice list counts as no answer, so index 0 is reported.
            answers[0].choices.Clear();
            Assert.Equal(0, Surveys.FirstMissing(survey, answers));
        }

        [Fact]
        public void SurveyCsv_DefusesFormulasAndDoublesQuotes()
        {
            // A cell starting with = or @ gets an apostrophe in front, and every cell is wrapped
            // in quotes.
            Assert.Equal("\"'=SUM(A1)\"", Surveys.Cell("=SUM(A1)"));
            Assert.Equal("\"'@cmd\"", Surveys.Cell("@cmd"));
            // Inner quotes are doubled.
            Assert.Equal("\"say \"\"hi\"\"\"", Surveys.Cell("say \"hi\""));
            // Null becomes an empty quoted cell.
            Assert.Equal("\"\"", Surveys.Cell(null));
        }

        [Fact]
        public void SurveyFriendlyError_PassesRaisedMessagesAndHidesDatabaseWording()
        {
            // A message raised with code P0001 is passed to the player as is.
            Assert.Equal("This survey is closed.",
                Surveys.FriendlyError("HTTP 400: {\"code\":\"P0001\",\"message\":\"This survey is closed.\"}"));
            // Database wording such as a missing function is hidden behind the general message, as
            // is a timeout.
            Assert.Equal("Surveys are unavailable right now. Please try again.",
                Surveys.FriendlyError("{\"message\":\"function survey_open() does not exist\"}"));
            Assert.Equal("Surveys are unavailable right now. Please try again.", Surveys.FriendlyError("Request timeout"));
        }

        // ---------- bots ----------

        [Fact]
        public void Bots_AnswerOnlyWhenAddressedByTheirWholeName()
        {
            // The name must follow an @; letter case and the name's inner space do not matter, so
            // "@CoffeBot" matches "Coffe Bot".
            Assert.True(BotLines.IsAddressed("@CoffeBot hi", "Coffe Bot"));
            Assert.True(BotLines.IsAddressed("hey @coffe bot, a latte?", "Coffe Bot"));
            // A longer word starting with the name does not match, and neither does the name
            // without an @.
            Assert.False(BotLines.IsAddressed("@coffebotion hi", "Coffe Bot"));
            Assert.False(BotLines.IsAddressed("CoffeBot hi", "Coffe Bot"));

            // The keeper answers to @Roomkeeper, including a name that ends in Roomkeeper;
            // "@keepers" does not count.
            Assert.True(BotLines.IsKeeperAddressed("@Roomkeeper Hello"));
            Assert.True(BotLines.IsKeeperAddressed("@Pixel Forge Roomkeeper, what is this?"));
            Assert.False(BotLines.IsKeeperAddressed("the keeper is nice"));
            Assert.False(BotLines.IsKeeperAddressed("@keepers hi"));
        }

        // ---------- filters and emoji ----------

        [Fact]
        public void WordFilter_MatchesWholeWordsThroughLeetspeakAndSuffixes()
        {
            // WordFilter is static; the list is reset in finally so other tests see no words.
            WordFilter.SetWords("[\"crap\",\"Bad1\"]");
            try
            {
                // The match ignores letter case and reads @ as a letter.
                Assert.True(WordFilter.IsBlocked("what a CR@P day"));
                // A plural s still matches, as do letters split by dots and words followed by
                // punctuation.
                Assert.True(WordFilter.IsBlocked("that craps out"));
                Assert.True(WordFilter.IsBlocked("c.r.a.p? no: crap!"));
                // The word inside a longer word, or with other endings such as -py, does not
                // match.
                Assert.False(WordFilter.IsBlocked("scrap metal"));
                Assert.False(WordFilter.IsBlocked("crappy"));
                // "bad" is not blocked by the listed "Bad1".
                Assert.False(WordFilter.IsBlocked("bad"));
            }
            finally
            {
                WordFilter.SetWords("[]");
            }
            // An empty list leaves the filter unloaded, and nothing is blocked.
            Assert.False(WordFilter.Loaded);
            Assert.False(WordFilter.IsBlocked("crap"));
        }

        [Fact]
        public void CafeEmoji_ConvertsWholeShortcodesAndStripsBackToAscii()
        {
            // Only whole shortcodes are converted: "ok" becomes a tag, but the "ok" inside "book"
            // does not.
            string shown = CafeEmoji.ConvertChatText("ok book <3 \\o/");
            Assert.Equal(CafeEmoji.ToDisplayTag("ok") + " book " + CafeEmoji.ToDisplayTag("<3") + " "
                + CafeEmoji.ToDisplayTag("\\o/"), shown);
            // Stripping the tags gives back the exact text that was typed.
            Assert.Equal("ok book <3 \\o/", CafeEmoji.StripDisplayTags(shown));
            // With the caret at the end of "book" nothing is converted.
            Assert.False(CafeEmoji.TryConvertAtCaret("book", 4, out _, out _));
            // Each shortcode maps to a TextMeshPro sprite tag.
            Assert.Equal("<sprite name=\"2764\">", CafeEmoji.ToDisplayTag("<3"));
        }

        [Fact]
        public void EmojiInput_ConvertsAsTypedAndBackspaceGivesTheAsciiBack()
        {
            try
            {
                // A real GameObject with an input field is built; EngineLoop is reset in finally
                // so it does not linger.
                var go = new GameObject("Chat input");
                var field = go.AddComponent<TMP_InputField>();
                var converter = go.AddComponent<EmojiInputConverter>();
                converter.Attach(field);

                // Typing ":)" with the caret after it turns it into its tag.
                converter.SimulateKeystroke("hi :)", 5);
                Assert.Equal("hi " + CafeEmoji.ToDisplayTag(":)"), field.text);

                // A backspace that removes the tag puts the ASCII back and sets the caret after
                // it, at 5.
                converter.SimulateKeystroke("hi ", 3);
                Assert.Equal("hi :)", field.text);
                Assert.Equal(5, field.stringPosition);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }
    }
}
