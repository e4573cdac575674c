using System.Linq;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Room;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The bag (InventoryUI) as SceneBootstrap joins it to FurniturePlacement.</summary>
    public class InventoryTests
    {
        /// <summary>In a room of their own, the player opens the bag from the room rail, picks the Founder's Lamp
        /// (the founding gift) and clicks a free floor cell: the lamp stands in the room and leaves the bag.</summary>
        [Fact]
        public void ABagItemClickedOntoTheFloorStandsInTheRoom()
        {
            // A game of its own, not a shared fixture: a fresh account holds the founding gift,
            // and this test takes it out of the bag.
            using (var run = new GameRun())
            {
                var inv = InventoryManager.Instance;
                // Up to 40 waits of a quarter second for the gift to arrive.
                for (int i = 0; i < 40 && inv.GetCount("founder_lamp") == 0; i++) run.Run("wait 0.25");
                Assert.Equal(1, inv.GetCount("founder_lamp"));

                string me = SupabaseClient.Instance.UserId;
                string row = Rest.Send(run, "POST", "rooms", "{\"name\":\"My corner\",\"owner_id\":\"" + me + "\",\"layout_id\":\"square_small\",\"access\":\"open\"}");
                run.Game.JoinRoom(JsonUtility.FromJson<RoomData>(row.Trim('[', ']')));
                for (int i = 0; i < 40 && !(run.Game.CurrentRoomData.name == "My corner" && run.Game.RoomJoinFinished
                    && run.Run("dump LoadingScreen/Cover").StartsWith("not found")); i++) run.Run("wait 0.25");

                run.Run("click RoomRail_build");
                Assert.Contains("Founder's Lamp ×1", run.Run("dump InventoryPanel"));
                run.Run("click Item_founder_lamp");
                var placement = Object.FindFirstObjectByType<FurniturePlacement>();
                Assert.Equal("founder_lamp", placement.SelectedItem?.id);

                var room = Object.FindFirstObjectByType<RoomManager>();
                // Tries the 16 cells from (1,1) to (4,4) and takes the first free one. First
                // throws if none is free.
                Vector2Int cell = Enumerable.Range(1, 4).SelectMany(x => Enumerable.Range(1, 4).Select(y => new Vector2Int(x, y)))
                    .First(c => placement.CanPlace(placement.SelectedItem, c, placement.GhostRotationForTest));
                // Clicked on screen, as a player would, at the cell's world position.
                Vector3 screen = Camera.main.WorldToScreenPoint(room.GridToWorld(cell.x, cell.y));
                run.Run("clickat " + (int)screen.x + " " + (int)screen.y);

                Assert.Contains(placement.PlacedFurniture, f => f != null && f.Data.id == "founder_lamp" && f.GridPosition == cell);
                Assert.Equal(0, inv.GetCount("founder_lamp"));
            }
        }
    }
}
