/*
 * Drives the real game's panels the way a player does, through click, type and dump commands and
 * the game's own open calls, then checks both the screen and the backend rows. Each class shares
 * one signed-in game through IClassFixture, so a test sees what earlier tests left, such as Mira's
 * profile rows or an open look picker. Other players exist only as rows written by Rest, which
 * calls the local server's REST API directly with the anon key. The guest test builds its own game
 * with the guest sign-in variable set.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NorsaVia.Character;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>
    /// The panels SceneBootstrap makes, each opened the way the game opens it and used once, in one signed-in game.
    /// Another player, where a panel needs one, is the rows their client would have written to the backend.
    /// </summary>
    public class PanelTests : IClassFixture<GameRun>
    {
        /// <summary>
        /// Mira's user id; her rows are written as her client would write them, and they stay in
        /// the shared game for the other tests.
        /// </summary>
        private const string Mira = "mira-0000-0000-0001";
        private readonly GameRun run;

        public PanelTests(GameRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// The signed-in player's user id.
        /// </summary>
        private static string Me => SupabaseClient.Instance.UserId;

        [Fact]
        public void FindPeopleSendsAFriendRequest()
        {
            // Writes Mira's profile, so the search list has her to show.
            Rest.Send(run, "POST", "player_profiles", "{\"user_id\":\"" + Mira + "\",\"display_name\":\"Mira\",\"open_to\":[\"chat\"]}");
            Find<FriendsUI>().OpenFindPeople(); // the navigator's "Find people" button
            // Rows are named by user id; the wait lets the list load before the click.
            run.WaitFor(() => run.Run("dump FriendsList").Contains("Person_" + Mira));
            run.Run("click Person_" + Mira + "/AddfriendButton");
            // The request is written asynchronously, so the test waits until the friendship row
            // exists.
            string path = "friendships?requester_id=eq." + Me + "&addressee_id=eq." + Mira;
            run.WaitFor(() => Rest.Send(run, "GET", path) != "[]");
            run.Run("click FriendsPanel/Header/Close");

            Assert.Contains("\"status\":\"pending\"", Rest.Send(run, "GET", path));
        }

        /// <summary>A thread longer than the hundred rows one read brings shows its newest message.</summary>
        [Fact]
        public void ALongMessageThreadShowsItsNewestMessage()
        {
            // Builds one JSON array of 101 messages from Mira, notes 1 through 101, posted in a
            // single request.
            var rows = new StringBuilder("[");
            for (int i = 1; i <= 101; i++)
                rows.Append(i > 1 ? "," : "").Append("{\"from_user_id\":\"" + Mira + "\",\"to_user_id\":\"" + Me + "\",\"message\":\"note " + i + "\"}");
            Rest.Send(run, "POST", "direct_messages", rows.Append(']').ToString());
            Find<FriendsUI>().OpenDMThread(Mira); // a profile card's Message button
            // Waits for the thread to load, then expects the 101st note as well.
            run.WaitFor(() => run.Run("dump FriendsPanel").Contains("note 100"));

            // The closing quote matches the end of the line's text, so "note 101" must be the
            // whole note.
            Assert.Contains(": note 101\"", run.Run("dump FriendsPanel"));
            run.Run("click FriendsPanel/Header/Close");
        }

        [Fact]
        public void TheChatBarsEmoteButtonShowsAnEmoteOverTheAvatar()
        {
            // The chat bar's Emotes button opens the picker, and choosing yay closes it.
            run.Run("click ChatUI/Emotes");
            Assert.True(Find<EmotePickerUI>().IsOpen);
            run.Run("click Emote_yay");

            Assert.False(Find<EmotePickerUI>().IsOpen);
            // The emote shows in an Emote child on the player's own avatar.
            Transform emote = Find<PlayerController>().transform.Find("Emote");
            Assert.Equal(CafeEmoji.ToDisplayTag("yay"), emote.GetComponent<TMPro.TextMeshPro>().text);
        }

        [Fact]
        public void ASignedGuestBookNoteIsPostedAndListed()
        {
            Find<GuestBookUI>().Open();
            run.Run("type GuestBookInput lovely room");
            run.Run("click GuestBookSign");
            run.WaitFor(() => run.Run("dump GuestBookPanel").Contains("lovely room"));

            Assert.Contains("lovely room", run.Run("dump GuestBookPanel"));
            // The note is checked in the panel and in the backend row.
            Assert.Contains("lovely room", Rest.Send(run, "GET", "guestbook_entries?room_id=eq." + run.Game.CurrentRoomData.id));
            run.Run("click GuestBookPanel/Header/Close");
        }

        [Fact]
        public void AnIncomingTradeRequestIsShownAndDeclined()
        {
            // The reply is a one-row JSON array; its brackets are trimmed because JsonUtility
            // cannot parse a top-level array.
            string row = Rest.Send(run, "POST", "trade_sessions", "{\"initiator_id\":\"" + Mira + "\",\"initiator_name\":\"Mira\",\"target_id\":\""
                + Me + "\",\"room_id\":\"" + run.Game.CurrentRoomData.id + "\",\"status\":\"pending\"}");
            string id = JsonUtility.FromJson<SupabaseClient.TradeSessionData>(row.Trim('[', ']')).id;
            // The leading slash sends this outside /rest/v1.
            Rest.Send(run, "POST", "/live/poke", "{\"to\":\"" + Me + "\",\"k\":\"trade\"}"); // Mira's client pokes us
            run.WaitFor(() => run.Run("dump TradeRequestNoticeUI").Contains("wants to trade"));
            Assert.Contains("Mira wants to trade with you.", run.Run("dump TradeRequestNoticeUI"));

            run.Run("click TradeDecline");
            // Declining updates the row asynchronously, so the test waits for the status before
            // checking the notice.
            run.WaitFor(() => Rest.Send(run, "GET", "trade_sessions?id=eq." + id).Contains("\"status\":\"declined\""));
            Assert.DoesNotContain("wants to trade", run.Run("dump TradeRequestNoticeUI"));
            Assert.Contains("\"status\":\"declined\"", Rest.Send(run, "GET", "trade_sessions?id=eq." + id));
        }

        [Fact]
        public void TheHudsBeanPillShowsTheBalanceAndOpensTheShop()
        {
            // The balance is checked as the pill's text, 310.
            run.WaitFor(() => run.Run("dump RoomHudUI/BeansPill").Contains("text=\"310\""));
            Assert.Contains("text=\"310\"", run.Run("dump RoomHudUI/BeansPill")); // the founding gift and the day's streak
            run.Run("click RoomHudUI/BeansPill");
            Assert.True(Find<BeanShopUI>().IsOpen);
            run.Run("click ShopPanel/Header/Close");
        }

        /// <summary>Where an avatar standing at <paramref name="feet"/> shows on the screen: its middle, a little above the floor.</summary>
        private static string AvatarOnScreen(Vector3 feet)
        {
            // Half a unit above the feet, turned into screen pixels and truncated to whole numbers
            // for the clickat command.
            Vector3 p = Camera.main.WorldToScreenPoint(feet + Vector3.up * 0.5f);
            return (int)p.x + " " + (int)p.y;
        }

        [Fact]
        public void ClickingAnAvatarOpensItsCardAndYourCardsChangeLookOpensThePicker()
        {
            // Mira is placed 1.5 units along x from the player; the z coordinate goes into pos_y.
            Vector3 me = Find<PlayerController>().transform.position;
            Rest.Send(run, "POST", "player_presence", "{\"user_id\":\"" + Mira + "\",\"user_name\":\"Mira\",\"room_id\":\"" + run.Game.CurrentRoomData.id
                + "\",\"pos_x\":" + (me.x + 1.5f) + ",\"pos_y\":" + me.z + ",\"last_seen_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            RemotePlayer mira = null;
            // The lambda assigns mira as it searches, so the found avatar is ready after the wait.
            run.WaitFor(() => (mira = Array.Find(UnityEngine.Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None), r => r.UserId == Mira)) != null);
            run.Run("clickat " + AvatarOnScreen(mira.transform.position));
            Assert.True(Find<ProfileCardUI>().IsOpen);
            // Mira's presence is removed so she does not stay in the shared room for later tests.
            Rest.Send(run, "DELETE", "player_presence?user_id=eq." + Mira);

            run.Run("clickat " + AvatarOnScreen(me));
            Assert.True(Find<SelfPanelUI>().IsOpen);

            // The close may find nothing, but the picker must be shut before the Change look
            // check.
            run.Run("click LookPanel/Header/Close"); // the first visit's picker, if it is still open
            Assert.False(Find<CharacterCustomizationUI>().IsOpen);
            run.Run("click Self_Changelook");
            Assert.False(Find<SelfPanelUI>().IsOpen);
            Assert.True(Find<CharacterCustomizationUI>().IsOpen);
        }

        /// <summary>Bo's card, seen before, is opened again while Pat's is still loading: it stays Bo's.</summary>
        [Fact]
        public void AProfileCardShowsThePlayerOpenedLastWhileAnotherStillLoads()
        {
            // Bo's card is loaded first, then Pat and Bo are asked for back to back; after a
            // second's wait, a late reply for Pat must not replace Bo's card.
            const string Bo = "bo-0000-0000-0001", Pat = "pat-0000-0000-0001";
            Rest.Send(run, "POST", "player_profiles", "[{\"user_id\":\"" + Bo + "\",\"display_name\":\"Bo Lind\"},"
                + "{\"user_id\":\"" + Pat + "\",\"display_name\":\"Pat Moss\"}]");
            var card = Find<ProfileCardUI>();
            card.ShowProfile(Bo); // an avatar's click
            run.WaitFor(() => run.Run("dump ProfilePanel").Contains("Bo Lind"));
            card.ShowProfile(Pat);
            card.ShowProfile(Bo);
            run.Run("wait 1");

            string shown = run.Run("dump ProfilePanel");
            Assert.Contains("Bo Lind", shown);
            Assert.DoesNotContain("Pat Moss", shown);
            card.Close();
        }

        /// <summary>The game opens the look picker on a first visit (or the self card's Change look did).</summary>
        [Fact]
        public void TheLookPickerSavesTheChosenHair()
        {
            // This relies on the picker still being open in the shared game, from the first visit
            // or from the avatar test's Change look.
            Assert.True(Find<CharacterCustomizationUI>().IsOpen);
            string before = CharacterCustomization.Load().hairStyle;
            run.Run("click Look_Hair/Next");
            run.Run("click LookDone");
            // The outfit field shows up once the save reaches the backend.
            run.WaitFor(() => Rest.Send(run, "GET", "player_profiles?user_id=eq." + Me).Contains("outfit"));

            Assert.False(Find<CharacterCustomizationUI>().IsOpen);
            Assert.Equal(1, PlayerPrefs.GetInt("look_chosen", 0));
            string saved = Rest.Send(run, "GET", "player_profiles?user_id=eq." + Me).Trim('[', ']');
            // The outfit is a JSON string inside the profile row, so it is parsed a second time.
            string hair = JsonUtility.FromJson<CharacterCustomization>(JsonUtility.FromJson<ProfileData>(saved).outfit).hairStyle;
            Assert.NotEqual(before, hair);
            Assert.Equal(CharacterCustomization.Load().hairStyle, hair);
            // With the first window closed the room's welcome card comes up over the middle: "Later" puts it away.
            run.WaitFor(() => !run.Run("click Intro_Later").StartsWith("not found"));
        }

        [Fact]
        public void AFullRoomIsEnteredOnceAPlaceFrees()
        {
            // The room allows one player, and Mira's presence row fills it.
            string row = Rest.Send(run, "POST", "rooms", "{\"name\":\"Tiny room\",\"owner_id\":\"" + Mira
                + "\",\"layout_id\":\"square_small\",\"access\":\"open\",\"is_public\":true,\"max_players\":1}");
            var room = JsonUtility.FromJson<NorsaVia.Room.RoomData>(row.Trim('[', ']'));
            Rest.Send(run, "POST", "player_presence", "{\"user_id\":\"" + Mira + "\",\"room_id\":\"" + room.id
                + "\",\"last_seen_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            run.Game.JoinRoom(room); // a room card's Enter
            // Entering a full room shows the queue screen instead.
            run.WaitFor(() => RoomQueueUI.IsWaiting);
            Assert.True(RoomQueueUI.IsWaiting);
            Assert.Contains("is full (1/1)", run.Run("dump QueueScreen"));

            // Deleting Mira's presence frees the place, and the game enters on its own.
            Rest.Send(run, "DELETE", "player_presence?user_id=eq." + Mira);
            run.WaitFor(() => run.Game.CurrentRoomData.id == room.id && run.Game.RoomJoinFinished);
            Assert.False(RoomQueueUI.IsWaiting);
            Assert.Equal(room.id, run.Game.CurrentRoomData.id);
        }
    }

    /// <summary>GuestGate in a guest's game (the desktop sign-in's guest start, MIDNIGHT_AUTOLOGIN_GUEST).</summary>
    public class GuestPanelTests
    {
        [Fact]
        public void AGuestSigningTheGuestBookIsAskedToRegisterInstead()
        {
            // The variable is set only while the game is built and cleared in finally, so later
            // games are not started as guests.
            Environment.SetEnvironmentVariable("MIDNIGHT_AUTOLOGIN_GUEST", "1");
            // Declared outside the try, so the using below can dispose it.
            GameRun run;
            try
            {
                run = new GameRun();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIDNIGHT_AUTOLOGIN_GUEST", null);
            }
            using (run)
            {
                Assert.True(GuestGate.IsGuest);
                UnityEngine.Object.FindFirstObjectByType<GuestBookUI>().Open();
                run.Run("type GuestBookInput hi");
                run.Run("click GuestBookSign");

                // The guest is shown the register prompt, and no entry is written.
                Assert.Contains("Register for free", run.Run("dump MiniDialog"));
                Assert.Equal("[]", Rest.Send(run, "GET", "guestbook_entries"));
            }
        }
    }

    /// <summary>Rows written and read over the backend's REST, as another player's client would.</summary>
    internal static class Rest
    {
        /// <summary>
        /// Sends one REST call and returns the response body; a failing status fails the test and
        /// shows the body.
        /// </summary>
        public static string Send(GameRun run, string method, string path, string json = null)
        {
            using (var http = new HttpClient())
            {
                // A path starting with / is used as given; any other path goes under /rest/v1/.
                var req = new HttpRequestMessage(new HttpMethod(method), run.Server.Url + (path.StartsWith("/") ? path : "/rest/v1/" + path));
                if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                req.Headers.Add("apikey", "local-anon-key");
                // Asks the server to return the written rows; callers parse ids out of them.
                req.Headers.Add("Prefer", "return=representation");
                // Sends synchronously, and Result blocks until the body is read.
                HttpResponseMessage res = http.Send(req);
                string body = res.Content.ReadAsStringAsync().Result;
                Assert.True(res.IsSuccessStatusCode, method + " " + path + ": " + body);
                return body;
            }
        }

        /// <summary>A POST from another player's client with their token (or the site's, with none); a row that stands is merged.</summary>
        public static string Post(GameRun run, string path, string json, string token)
        {
            using (var http = new HttpClient())
            {
                var req = new HttpRequestMessage(HttpMethod.Post, run.Server.Url + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                req.Headers.Add("apikey", "local-anon-key");
                // A row that already exists is merged instead of refused.
                req.Headers.Add("Prefer", "resolution=merge-duplicates");
                // Without a token only the anon key is sent.
                if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
                HttpResponseMessage res = http.Send(req);
                string body = res.Content.ReadAsStringAsync().Result;
                Assert.True(res.IsSuccessStatusCode, path + ": " + body);
                return body;
            }
        }

        /// <summary>An account made on the site: its user id and access token.</summary>
        public static (string id, string token) SignUp(GameRun run, string email)
        {
            // Signs up with the shared test password and reads the new user's id and access token
            // from the reply.
            string body = Post(run, "/auth/v1/signup", "{\"email\":\"" + email + "\",\"password\":\"" + GameRun.Password + "\"}", null);
            using (JsonDocument doc = JsonDocument.Parse(body))
            {
                return (doc.RootElement.GetProperty("user").GetProperty("id").GetString(), doc.RootElement.GetProperty("access_token").GetString());
            }
        }
    }
}
