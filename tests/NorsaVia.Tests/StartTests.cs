using NorsaVia.Network;
using NorsaVia.Room;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The start as the player makes it: SceneBootstrap's scene, the sign-in card, the room the player lands in.</summary>
    public class StartTests
    {
        [Fact]
        public void TheGameStartsSignsInAndLandsInThePlaza()
        {
            using (var run = new GameRun())
            {
                Assert.Empty(run.Errors);
                Assert.Equal("The Plaza", run.Game.CurrentRoomData.name);
                Assert.True(SupabaseClient.Instance.IsAuthenticated);
            }
        }
    }
}
