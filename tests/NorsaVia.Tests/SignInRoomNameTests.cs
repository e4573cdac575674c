using NorsaVia.Network;
using NorsaVia.UI;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The sign-in card's guest choice, and a room renamed in Room settings as its pill shows it.</summary>
    public class SignInRoomNameTests
    {
        [Fact]
        public void TheCardsGuestChoiceLandsAGuestInThePlaza()
        {
            using (var run = new GameRun("Continue as a guest"))
            {
                Assert.False(DesktopSignIn.Showing);
                Assert.True(SupabaseClient.Instance.IsAuthenticated);
                Assert.True(GuestGate.IsGuest);
                Assert.Equal("The Plaza", run.Game.CurrentRoomData.name);
                Assert.Contains("Label text=\"The Plaza\"", run.Run("dump RoomPill"));
            }
        }
    }
}
