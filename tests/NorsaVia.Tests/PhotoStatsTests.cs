using System;
using System.Text.RegularExpressions;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Room;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>
    /// The player's own room: photos kept from its photo booth reach the bag and open the album, and its Room stats
    /// count two visitors' stay and a question on the day it was asked.
    /// </summary>
    public class PhotoStatsTests : IClassFixture<GameRun>
    {
        private readonly GameRun run;

        public PhotoStatsTests(GameRun run)
        {
            this.run = run;
        }

        private static string Me => SupabaseClient.Instance.UserId;

        /// <summary>
        /// Static, since xUnit makes a new instance for each test; the room is made once for the
        /// class.
        /// </summary>
        private static RoomData ownRoom;

        /// <summary>The player's own room, made once over REST, and the player standing in it.</summary>
        private RoomData EnterOwnRoom()
        {
            if (ownRoom == null)
                ownRoom = JsonUtility.FromJson<RoomData>(Rest.Send(run, "POST", "rooms", "{\"name\":\"Photo nook\",\"owner_id\":\"" + Me
                    + "\",\"layout_id\":\"square_small\",\"access\":\"public\",\"is_public\":true}").Trim('[', ']'));
            // Joins only when the player is not already in the room.
            if (run.Game.CurrentRoomData.id != ownRoom.id) run.Game.JoinRoom(ownRoom);
            // The loading cover goes after the join finishes; clicks before then would hit it.
            run.WaitFor(() => run.Game.CurrentRoomData.id == ownRoom.id && run.Game.RoomJoinFinished
                && run.Run("dump LoadingScreen/Cover").StartsWith("not found"), 15f);
            run.Run("click Intro_Later"); // the room's welcome card, if it comes up
            run.Run("click LookPanel/Header/Close"); // the first visit's look picker, if it is open
            return ownRoom;
        }

        [Fact]
        public void TwoKeptPhotosAreTwoPhotosInTheBagThatOpenTheAlbum()
        {
            EnterOwnRoom();
            for (int kept = 1; kept <= 2; kept++)
            {
                run.Run("click RoomRail_about");
                run.Run("click \"MenuRow_Photo of this room\"");
                run.WaitFor(() => run.Run("dump MiniDialog").Contains("Keep for my wall"));
                run.Run("click \"Keep for my wall\"");
                // A copy for the lambda, since the for loop's variable is one variable shared by
                // every pass.
                int want = kept;
                // Each keep is counted before the next, so the second adds to the first.
                run.WaitFor(() => InventoryManager.Instance.GetCount("wall_photo") == want, 15f);
            }

            run.Run("click RoomRail_build");
            Assert.Contains("Photo ×2", run.Run("dump Item_wall_photo"));
            run.Run("click Item_wall_photo");
            run.WaitFor(() => run.Run("dump MiniDialog").Contains("Your photos (1 of 2)"), 15f);
            Assert.Contains("Your photos (1 of 2)", run.Run("dump MiniDialog"));

            run.Run("click \"Throw away\"");
            run.WaitFor(() => run.Run("dump MiniDialog").Contains("Your photos (1 of 1)") && InventoryManager.Instance.GetCount("wall_photo") == 1, 15f);
            Assert.Contains("Your photos (1 of 1)", run.Run("dump MiniDialog"));
            Assert.Equal(1, InventoryManager.Instance.GetCount("wall_photo"));
            Assert.Contains("Photo ×1", run.Run("dump Item_wall_photo"));
            run.Run("click MiniDialog/MiniDialogPanel/Header/Close");
            run.Run("click InventoryPanel/Header/Close");
        }

        /// <summary>
        /// Two visitors, signed up on the site, come in and stay as their games do (a visit, then their presence every few
        /// seconds); one asks a question on the Q&amp;A board. The owner's Room stats show today only.
        /// </summary>
        [Fact]
        public void RoomStatsCountTheVisitorsActiveMinutesAndAQuestionOnItsDay()
        {
            RoomData room = EnterOwnRoom();
            for (int v = 0; v < 2; v++)
            {
                // A fresh address each run, so the signup never meets an existing account.
                string email = "visitor-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
                var (id, token) = Rest.SignUp(run, email);
                Rest.Post(run, "/rest/v1/rpc/increment_visit_count", "{\"p_room\":\"" + room.id + "\"}", token);
                // Four presence beats per visitor; with on_conflict=user_id and merge they update
                // one row each.
                for (int beat = 0; beat < 4; beat++)
                    Rest.Post(run, "/rest/v1/player_presence?on_conflict=user_id", "{\"user_id\":\"" + id + "\",\"user_name\":\"Visitor\",\"room_id\":\"" + room.id
                        + "\",\"pos_x\":2,\"pos_y\":2,\"last_seen_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}", token);
                if (v == 0)
                    Rest.Post(run, "/rest/v1/questions", "{\"room_id\":\"" + room.id + "\",\"user_id\":\"" + id + "\",\"user_name\":\"Visitor\",\"question\":\"Where is the lamp from?\"}", token);
            }

            run.Run("click RoomRail_stats");
            run.WaitFor(() => run.Run("dump RoomStatsPanel").Contains("visitors"), 15f);
            string panel = run.Run("dump RoomStatsPanel");
            // Exactly one day row: today only.
            Assert.Single(Regex.Matches(panel, "Day_"));
            Assert.Contains("2 visitors", panel);
            // The beats come quickly, so only a count above zero is certain.
            Assert.True(int.Parse(Regex.Match(panel, @"(\d+) active min").Groups[1].Value) > 0, panel);
            Assert.Contains("1 question", panel);
            // The owner's own time in the room is not counted.
            Assert.Equal("[]", Rest.Send(run, "GET", "room_counters?room_id=eq." + room.id + "&user_id=eq." + Me).Trim()); // the owner aside
            run.Run("click RoomStatsPanel/Header/Close");
        }
    }
}
