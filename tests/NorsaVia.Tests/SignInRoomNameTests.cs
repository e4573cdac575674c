/*
 * Each test builds its own game in a GameRun inside a using block, which disposes it when the test
 * ends. The guest test passes the sign-in card's guest label; the rename test uses the default
 * start. Both check the room name in the game's room data and in what the room pill shows, and the
 * rename test also checks the server's rooms row.
 */
using NorsaVia.Network;
using NorsaVia.UI;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>The sign-in card's guest choice, and a room renamed in Room settings as its pill shows it.</summary>
    public class SignInRoomNameTests
    {
        [Fact]
        public void TheCardsGuestChoiceLandsAGuestInThePlaza()
        {
            // The guest choice on the sign-in card is given to GameRun by its label.
            using (var run = new GameRun("Continue as a guest"))
            {
                Assert.False(DesktopSignIn.Showing);
                Assert.True(SupabaseClient.Instance.IsAuthenticated);
                Assert.True(GuestGate.IsGuest);
                Assert.Equal("The Plaza", run.Game.CurrentRoomData.name);
                Assert.Contains("Label text=\"The Plaza\"", run.Run("dump RoomPill"));
            }
        }

        [Fact]
        public void RenamingTheCurrentRoomInRoomSettingsShowsTheNewNameOnThePill()
        {
            using (var run = new GameRun())
            {
                Find<NavigatorUI>().Open(); // as the first quests' "Visit" step opens it
                run.Run("click NavigatorFooter/CreateRoomButton");
                run.Run("click Just a hangout room");
                run.Run("click WizardFooter/NextHolder");
                run.Run("type \"My Cozy Room\" Bean Corner");
                run.Run("click WizardFooter/NextHolder");
                // The test waits for the new name, the finished join and the rail's room settings
                // entry before clicking that entry.
                run.WaitFor(() => run.Game.CurrentRoomData.name == "Bean Corner" && run.Game.RoomJoinFinished
                    && run.Run("dump RoomRail").Contains("RoomRail_roomsettings"), 15f);

                run.Run("click RoomRail_roomsettings");
                run.Run("click \"Field_Room name/My Cozy Room\"");
                // The field still holds "Bean Corner", 11 characters, so 11 Backspaces empty it
                // before the new name is typed.
                for (int i = 0; i < "Bean Corner".Length; i++) run.Run("key Backspace");
                run.Run("type \"Field_Room name/My Cozy Room\" The Bean Nook");
                run.Run("click ButtonRowFooter/Save");
                run.WaitFor(() => Find<NavigatorUI>().EditDialogRoot == null); // saved and closed

                // The rename must reach the server's rooms row, not only the local room data.
                Assert.Contains("\"name\":\"The Bean Nook\"", Rest.Send(run, "GET", "rooms?id=eq." + run.Game.CurrentRoomData.id));
                Assert.Contains("Label text=\"The Bean Nook\"", run.Run("dump RoomPill"));
            }
        }
    }
}
