/*
 * Starts the whole game once in a GameRun and checks the result in a single pass. Startup must
 * record no exceptions, and every manager SceneBootstrap creates must be found in the scene. Each
 * named panel must appear in the UI canvas dump. The player must be signed in and in The Plaza,
 * and must stand on a grid cell the room accepts.
 */
using NorsaVia.Audio;
using NorsaVia.Chat;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Progression;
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
                // Startup must have raised nothing that the run recorded.
                Assert.Empty(run.Exceptions);

                // The managers SceneBootstrap builds.
                Assert.NotNull(Object.FindFirstObjectByType<RoomManager>());
                Assert.NotNull(Object.FindFirstObjectByType<ChatManager>());
                Assert.NotNull(Object.FindFirstObjectByType<MusicManager>());
                Assert.NotNull(Object.FindFirstObjectByType<OpenAIClient>());
                Assert.NotNull(Object.FindFirstObjectByType<MultiplayerManager>());
                Assert.NotNull(Object.FindFirstObjectByType<FriendsManager>());
                Assert.NotNull(Object.FindFirstObjectByType<InventoryManager>());
                Assert.NotNull(Object.FindFirstObjectByType<TradeManager>());
                Assert.NotNull(Object.FindFirstObjectByType<ProgressionManager>());
                Assert.NotNull(Object.FindFirstObjectByType<JukeboxManager>());

                // Its panels, as the player sees them on the canvas.
                string canvas = run.Run("dump UICanvas");
                foreach (string panel in new[] { "ChatUI", "NavigatorUI", "InventoryUI", "FriendsUI", "SettingsUI",
                    "BeanShopUI", "RoomHudUI", "RoomMenuUI", "JukeboxUI", "AchievementsUI", "ToastNotificationUI" })
                {
                    // A newline followed by a two-space indent matches each panel name only where
                    // it starts a line at that depth of the dump.
                    Assert.Contains("\n  " + panel, canvas);
                }

                // Signed in, in the plaza, with the player standing in it.
                Assert.True(SupabaseClient.Instance.IsAuthenticated);
                Assert.Equal("The Plaza", run.Game.CurrentRoomData.name);
                Assert.Contains("Label text=\"The Plaza\"", run.Run("dump RoomPill"));
                PlayerController player = PlayerController.Local;
                Assert.NotNull(player);
                RoomManager room = Object.FindFirstObjectByType<RoomManager>();
                // The player's world position is mapped to a grid cell, and that cell must lie
                // within the room's grid.
                Vector2Int cell = room.WorldToGrid(player.transform.position);
                Assert.True(room.IsValidCell(cell.x, cell.y));
            }
        }
    }
}
