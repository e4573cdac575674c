/*
 * End-to-end tests drive a running, signed-in game through GameRun. Text commands such as click,
 * type, dump and key act on named UI objects, while Rest.Send reads and writes backend rows
 * directly to set up data and to check what the game saved. Helpers create the player's own room
 * and Mira's room on first use and cache them in static fields shared by every test in the class.
 * They recreate a room when a GET no longer returns it. Each test enters the room it needs through
 * Enter, works the UI, then waits for the backend or a panel dump to show the outcome.
 */
using System;
using System.Linq;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.Room;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>
    /// Jobs a player does in one signed-in game: the café board, surveys, the Q&amp;A board, moving furniture and
    /// another player's pet. The player's own room and Mira's room are rows written over REST once, then entered.
    /// </summary>
    public class JobTestsB : IClassFixture<GameRun>
    {
        /// <summary>
        /// User id of the second player. MirasRoom writes her profile, room, survey and pet, so the
        /// visiting tests act as someone other than the owner.
        /// </summary>
        private const string Mira = "mira-0000-0000-0002";
        private readonly GameRun run;

        public JobTestsB(GameRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// Id of the signed-in player, used as owner_id, placed_by and user filter in the rows
        /// written and queried here.
        /// </summary>
        private static string Me => SupabaseClient.Instance.UserId;

        private static T Row<T>(string json)
        {
            // REST replies come as a JSON array. The brackets are stripped so that Unity's
            // JsonUtility, which cannot read a top-level array, parses the row inside. This
            // expects exactly one row, as each POST here creates one.
            return JsonUtility.FromJson<T>(json.Trim().TrimStart('[').TrimEnd(']'));
        }

        /// <summary>Joins a room as a room card's Enter does and waits until the player stands in it.</summary>
        private void Enter(RoomData room)
        {
            // Joining again is skipped when the player is already there, so cached rooms are
            // reused across tests.
            if (run.Game.CurrentRoomData.id == room.id) return;
            run.Game.JoinRoom(room);
            // Waits for three things together: the room id, the finished flag and the loading
            // cover's absence. A dump answering "not found" is how a missing object shows.
            run.WaitFor(() => run.Game.CurrentRoomData.id == room.id && run.Game.RoomJoinFinished
                && run.Run("dump LoadingScreen/Cover").StartsWith("not found"));
            run.Run("click Intro_Later"); // the room's welcome card, if it comes up
            run.Run("click LookPanel/Header/Close"); // the first visit's look picker, if it is open
        }

        /// <summary>The room rail's "Votes & surveys", unless its window is open already.</summary>
        private void OpenVotes()
        {
            if (!Find<RoomVotesUI>().IsOpen) run.Run("click RoomRail_votes");
            Assert.True(Find<RoomVotesUI>().IsOpen);
        }

        /// <summary>
        /// Static, so the rows outlive the per-test class instances and are written once per run
        /// unless they disappear from the backend.
        /// </summary>
        private static RoomData ownRoom, mirasRoom;

        /// <summary>The player's own room, with a Founder's Lamp standing on cell (1,1).</summary>
        private RoomData OwnRoom()
        {
            // Recreated when nothing is cached yet or the GET filtered by id no longer contains
            // it.
            if (ownRoom == null || !Rest.Send(run, "GET", "rooms?id=eq." + ownRoom.id).Contains(ownRoom.id))
            {
                ownRoom = Row<RoomData>(Rest.Send(run, "POST", "rooms", "{\"name\":\"Jobs corner\",\"owner_id\":\"" + Me
                    + "\",\"layout_id\":\"square_small\",\"access\":\"open\"}"));
                // Stored grid values are four per room cell: grid_x 4, grid_y 4 puts the lamp on
                // cell (1,1), the cell the move test later steps off.
                Rest.Send(run, "POST", "room_furniture", "{\"room_id\":\"" + ownRoom.id + "\",\"item_id\":\"founder_lamp\",\"grid_x\":4,\"grid_y\":4,"
                    + "\"rotation\":0,\"placed_by\":\"" + Me + "\"}");
            }
            return ownRoom;
        }

        /// <summary>Mira's room: an open survey of one question, and her dog Biscuit staying there.</summary>
        private RoomData MirasRoom()
        {
            if (mirasRoom == null || !Rest.Send(run, "GET", "rooms?id=eq." + mirasRoom.id).Contains(mirasRoom.id))
            {
                // The profile is posted before the room that names Mira as owner.
                Rest.Send(run, "POST", "player_profiles", "{\"user_id\":\"" + Mira + "\",\"display_name\":\"Mira\"}");
                mirasRoom = Row<RoomData>(Rest.Send(run, "POST", "rooms", "{\"name\":\"Mira's studio\",\"owner_id\":\"" + Mira
                    + "\",\"layout_id\":\"square_small\",\"access\":\"open\",\"is_public\":true}"));
                // One required single-choice question with options Tea and Coffee, no reward and
                // no slots.
                Rest.Send(run, "POST", "surveys", "{\"owner_id\":\"" + Mira + "\",\"scope\":\"room\",\"room_id\":\"" + mirasRoom.id
                    + "\",\"kind\":\"survey\",\"title\":\"Tea or coffee?\",\"intro\":\"\",\"questions\":[{\"id\":1,\"kind\":\"single\","
                    + "\"prompt\":\"What do you drink?\",\"options\":[\"Tea\",\"Coffee\"],\"required\":true}],\"reward\":0,\"slots\":0,"
                    + "\"paid\":0,\"state\":\"open\",\"seen_answers\":0}");
                // The pet row names Mira as owner, which is how the pet test picks Biscuit out of
                // PetActor.All.
                Rest.Send(run, "POST", "room_pets", "{\"owner_id\":\"" + Mira + "\",\"kind\":\"dog\",\"room_id\":\"" + mirasRoom.id
                    + "\",\"name\":\"Biscuit\",\"colour\":\"golden\",\"home_x\":1.5,\"home_y\":1.5}");
            }
            return mirasRoom;
        }

        [Fact]
        public void AQuickUpdateIsPublishedOnTheCafeBoardAndListed()
        {
            // Ctrl+Enter with no field focused opens the board's quick update.
            Input.StandInPressKey(KeyCode.LeftControl);
            // Control is held only around the Return key, so the chord reads as Ctrl+Enter and the
            // key is not left pressed for later tests.
            run.Run("key Return");
            Input.StandInReleaseKey(KeyCode.LeftControl);
            Assert.True(Find<CafeBoardUI>().IsOpen);
            run.Run("type BoardQuickPost Finished my first table");
            run.Run("click \"Board_Share update\"");
            // Polls the backend until the post appears; the quick update is expected to have
            // closed by then.
            run.WaitFor(() => Rest.Send(run, "GET", "cafe_posts").Contains("Finished my first table"));
            Assert.False(Find<CafeBoardUI>().IsOpen);
            Assert.Contains("\"owner_id\":\"" + Me + "\"", Rest.Send(run, "GET", "cafe_posts"));
            Assert.Contains("\"body\":\"Finished my first table\"", Rest.Send(run, "GET", "cafe_posts"));

            Input.StandInPressKey(KeyCode.LeftControl);
            run.Run("key Return");
            Input.StandInReleaseKey(KeyCode.LeftControl);
            // A second Ctrl+Enter reopens the quick update, and from there the full board is
            // opened to see the post listed.
            run.Run("click \"Board_Open the café board\"");
            run.WaitFor(() => run.Run("dump CafeBoardPanel").Contains("Finished my first table"));
            Assert.Contains("text=\"Finished my first table\"", run.Run("dump CafeBoardPanel"));
            run.Run("key Escape");
        }

        [Fact]
        public void ARoomOwnerPublishesASurveyFromVotesAndSurveys()
        {
            Enter(OwnRoom());
            OpenVotes();
            run.Run("click VotesPanel/Tabs/Manage");
            // The New button is waited for, since it appears only after the Manage tab shows its
            // content.
            run.WaitFor(() => !run.Run("dump Survey_New").StartsWith("not found"));
            run.Run("click Survey_New");
            run.Run("type SurveyTitle Is the door easy to find?");
            run.Run("type SurveyPrompt_1 Did you find the door?");
            run.Run("type SurveyOption_1_1 Yes");
            run.Run("type SurveyOption_1_2 No");
            run.Run("click Survey_Preview");
            Assert.Contains("Is the door easy to find?", run.Run("dump PreviewTitle"));
            run.Run("click Survey_Send");
            // Send opens a confirm dialog, and Publish in its footer is what leads to the survey
            // row being written.
            run.Run("click MiniDialogPanel/Footer/Publish");
            string mine = "surveys?owner_id=eq." + Me;
            run.WaitFor(() => Rest.Send(run, "GET", mine).Contains("Is the door easy to find?"));

            string row = Rest.Send(run, "GET", mine);
            // ownRoom is the static set by OwnRoom above, so the survey must be tied to the room
            // the player stands in.
            Assert.Contains("\"room_id\":\"" + ownRoom.id + "\"", row);
            Assert.Contains("\"prompt\":\"Did you find the door?\"", row);
            run.WaitFor(() => run.Run("dump VotesPanel").Contains("0 answers"));
            // A new survey is listed as open with no answers.
            Assert.Contains("Survey · Open · 0 answers", run.Run("dump VotesPanel"));
            run.Run("click VotesPanel/Header/Close");
        }

        [Fact]
        public void AVisitorAnswersTheRoomsSurveyOnTheSurveyCard()
        {
            Enter(MirasRoom());
            OpenVotes();
            run.WaitFor(() => !run.Run("dump Survey_Answer").StartsWith("not found"));
            run.Run("click Survey_Answer");
            Assert.True(SurveyCardUI.IsOpen);
            // Option 2 of question 1 is Coffee. The saved answer lists choices by zero-based
            // index, so it appears as "c":[1] below.
            run.Run("click SurveyOption_1_2");
            run.Run("click SurveySend");
            run.WaitFor(() => !run.Run("dump SurveyThanks").StartsWith("not found"));

            Assert.Contains("Thanks, that helps.", run.Run("dump SurveyThanks"));
            string answers = Rest.Send(run, "GET", "survey_answers?user_id=eq." + Me);
            Assert.Contains("\"c\":[1]", answers);
            run.Run("click SurveyThanksClose");
            // The votes window is reopened after the thank-you card closes, to see the answered
            // state.
            OpenVotes();
            run.WaitFor(() => run.Run("dump VotesPanel").Contains("You answered this."));
            Assert.Contains("You answered this. Thank you.", run.Run("dump VotesPanel"));
            run.Run("click VotesPanel/Header/Close");
        }

        [Fact]
        public void AVisitorAsksTheMakerOnTheQABoard()
        {
            Enter(MirasRoom());
            run.Run("click RoomRail_about");
            run.Run("click \"Ask the maker\"");
            Assert.True(Find<QABoardUI>().IsOpen);
            run.Run("type \"QABoardPanel/InputBar/Ask the host something\" Is the studio open on Sundays?");
            run.Run("click QABoardPanel/InputBar/Ask");
            string path = "questions?room_id=eq." + mirasRoom.id;
            // Waits on the panel rather than the backend; the REST checks below then confirm the
            // row's author and text.
            run.WaitFor(() => run.Run("dump QABoardPanel").Contains("Sundays"));

            Assert.Contains("\"user_id\":\"" + Me + "\"", Rest.Send(run, "GET", path));
            Assert.Contains("Is the studio open on Sundays?", Rest.Send(run, "GET", path));
            Assert.Contains("text=\"Is the studio open on Sundays?\"", run.Run("dump QABoardPanel"));
            run.Run("click QABoardPanel/Header/Close");
        }

        /// <summary>Feedback the café refuses (on the player's own room) leaves the form open, saying why.</summary>
        [Fact]
        public void FeedbackThatFailsToSendSaysWhyInTheForm()
        {
            Enter(OwnRoom());
            // The form is opened directly for the player's own room, since the refusal is what is
            // tested.
            Find<FeedbackRoomUI>().OpenForm(ownRoom.id);
            run.Run("type Feedback_Noticed The lamp by the door is lovely");
            run.Run("type Feedback_Change A second chair near the lamp would make it cosier");
            run.Run("click Feedback_Send");
            run.WaitFor(() => run.Run("dump FeedbackFormPanel").Contains("own room"));

            Assert.Contains("You can't give feedback on your own room.", run.Run("dump FeedbackFormPanel"));
            // Closed by hand because the refused form stays open.
            Find<FeedbackRoomUI>().CloseForm();
        }

        [Fact]
        public void APlacedLampIsMovedWithTheFurnitureMenuAndTheMoveIsSaved()
        {
            Enter(OwnRoom());
            var placement = Find<FurniturePlacement>();
            FurnitureObject lamp = null;
            // Null entries are skipped. Polling continues until the lamp's object is among the
            // placed furniture.
            run.WaitFor(() => (lamp = placement.PlacedFurniture.FirstOrDefault(f => f != null && f.Data.id == "founder_lamp")) != null);
            Assert.NotNull(lamp);
            string id = lamp.DbId;

            // Aims half a unit above the lamp's position so the click lands on the lamp itself.
            Vector3 at = Camera.main.WorldToScreenPoint(lamp.transform.position + Vector3.up * 0.5f);
            // The trailing 1 sets this click apart from the plain placing click below; here it
            // must open the furniture context menu.
            run.Run("clickat " + (int)at.x + " " + (int)at.y + " 1");
            Assert.True(Find<FurnitureContextMenu>().IsOpen);
            run.Run("wait 0.5");
            run.Run("click Btn_Move");
            Assert.Equal("founder_lamp", placement.SelectedItem?.id);

            var room = Find<RoomManager>();
            // Scans cells (1,1) to (4,4), x in the outer loop. It takes the first cell, other than
            // the lamp's own, where the selected item fits at the ghost's rotation; if (1,2) is
            // free, that is the pick. First throws if no cell fits.
            Vector2Int cell = Enumerable.Range(1, 4).SelectMany(x => Enumerable.Range(1, 4).Select(y => new Vector2Int(x, y)))
                .First(c => c != new Vector2Int(1, 1) && placement.CanPlace(placement.SelectedItem, c, placement.GhostRotationForTest));
            Vector3 to = Camera.main.WorldToScreenPoint(room.GridToWorld(cell.x, cell.y));
            run.Run("clickat " + (int)to.x + " " + (int)to.y);
            // Converts back to stored units, so cell (1,2) must be saved as grid_x 4, grid_y 8.
            string saved = "\"grid_x\":" + cell.x * 4 + ",\"grid_y\":" + cell.y * 4;
            run.WaitFor(() => Rest.Send(run, "GET", "room_furniture?id=eq." + id).Contains(saved));

            // Checks that the scene object, matched by its database id, now reports the same cell.
            Assert.Contains(placement.PlacedFurniture, f => f != null && f.DbId == id && f.GridPosition == cell);
            Assert.Contains(saved, Rest.Send(run, "GET", "room_furniture?id=eq." + id));
        }

        /// <summary>A coffee machine standing on a counter is picked up with Move: the counter still takes its cell.</summary>
        [Fact]
        public void ACoffeeMachinePickedUpOffACounterLeavesTheCounterInTheWay()
        {
            // A fresh room on each run, not cached, so the counter and the machine start in known
            // places.
            RoomData bar = Row<RoomData>(Rest.Send(run, "POST", "rooms", "{\"name\":\"Counter corner\",\"owner_id\":\"" + Me
                + "\",\"layout_id\":\"square_small\",\"access\":\"open\"}"));
            string counter = Row<SupabaseClient.FurniturePlacementData>(Rest.Send(run, "POST", "room_furniture", "{\"room_id\":\"" + bar.id
                + "\",\"item_id\":\"counter_straight\",\"grid_x\":12,\"grid_y\":12,\"rotation\":0,\"placed_by\":\"" + Me + "\"}")).id;
            // support_item_id ties the machine to the counter's row id. Both sit on grid 12,12,
            // which is cell (3,3).
            Rest.Send(run, "POST", "room_furniture", "{\"room_id\":\"" + bar.id + "\",\"item_id\":\"ccc_coffee_machine\",\"grid_x\":12,"
                + "\"grid_y\":12,\"rotation\":0,\"support_item_id\":\"" + counter + "\",\"placed_by\":\"" + Me + "\"}");
            Enter(bar);
            var placement = Find<FurniturePlacement>();
            FurnitureObject machine = null;
            run.WaitFor(() => (machine = placement.PlacedFurniture.FirstOrDefault(f => f != null && f.Data.id == "ccc_coffee_machine")) != null);
            // Before the move, the shared cell is blocked.
            Assert.True(placement.IsCellBlocked(3, 3));

            Vector3 at = Camera.main.WorldToScreenPoint(machine.transform.position + Vector3.up * 0.2f);
            run.Run("clickat " + (int)at.x + " " + (int)at.y + " 1");
            run.Run("wait 0.5");
            run.Run("click Btn_Move");
            Assert.Equal("ccc_coffee_machine", placement.SelectedItem?.id);

            // Still blocked with the machine picked up, because the counter it stood on keeps the
            // cell.
            Assert.True(placement.IsCellBlocked(3, 3));
            // Ends the move so the machine is not left held for later tests.
            placement.CancelMove();
        }

        [Fact]
        public void AnotherPlayersPetStayingInTheirRoomIsThereOnAVisit()
        {
            Enter(MirasRoom());
            PetActor pet = null;
            // Picks the pet by owner, skipping destroyed or null entries, and waits until it has
            // spawned.
            run.WaitFor(() => (pet = PetActor.All.FirstOrDefault(p => p != null && p.OwnerId == Mira)) != null);

            Assert.NotNull(pet);
            Assert.True(pet.Staying);
            // The pet belongs to Mira, not the signed-in player, so it is not marked as the
            // player's own.
            Assert.False(pet.IsMine);
            Assert.Equal("Biscuit", pet.PetName);
            Assert.Equal("dog", pet.Kind);
        }
    }
}
