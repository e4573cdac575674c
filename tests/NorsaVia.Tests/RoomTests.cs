/*
 * Each test builds a RoomManager on a new "Room" object, loads a layout by id, and checks the
 * tiles, walls, walkability, heights and door placement against that layout's shape. xUnit makes a
 * new instance for each test, so Dispose destroys that object each time. The Engine scene
 * collection keeps these tests from running beside any other test that uses the one scene.
 */
using System.Collections.Generic;
using NorsaVia.Room;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>Tests that build objects in the engine's one scene: none runs beside another test,
    /// since starting the player resets that scene.</summary>
    [CollectionDefinition("Engine scene", DisableParallelization = true)]
    public class EngineSceneCollection
    {
    }

    /// <summary>The room as GameManager enters it: RoomManager.LoadRoom on the scene's Room object.</summary>
    [Collection("Engine scene")]
    public class RoomTests : System.IDisposable
    {
        /// <summary>
        /// Set by Enter and destroyed in Dispose, so no room is left behind for the next test.
        /// </summary>
        private GameObject go;

        public void Dispose()
        {
            Object.DestroyImmediate(go);
        }

        private RoomManager Enter(string layoutId)
        {
            go = new GameObject("Room");
            var room = go.AddComponent<RoomManager>();
            go.AddComponent<TileSpriteGenerator>();
            room.LoadRoom(new RoomData { id = "room-1", name = "Test room", layout_id = layoutId });
            return room;
        }

        private static int Children(RoomManager room, string name)
        {
            // Tiles and walls are built as children of the Floor and Walls objects, so their child
            // counts are the numbers built; if the name is missing, Find returns null.
            return room.transform.Find(name).childCount;
        }

        [Fact]
        public void AnLShapedRoomHasItsTilesWallsAndAWalkAroundTheCorner()
        {
            RoomManager room = Enter("l_shape");

            // 10x6 plus the 5x5 wing: one tile per cell, none outside.
            Assert.Equal(85, Children(room, "Floor"));
            // x 4, row 10 is the far corner of the wing, which spans x 0-4; x 5, row 6 is one cell
            // past its right edge.
            Assert.True(room.IsValidCell(4, 10));
            Assert.False(room.IsValidCell(5, 6));
            // Front walls along row 0 (10), right walls at x 9 for rows 0-5 (6) and x 4 for rows 6-10 (5).
            Assert.Equal(21, Children(room, "Walls"));
            // x 4 is the wing's right edge, so the wall is on that side and not on the side facing
            // the room.
            Assert.True(room.HasWall(4, 8, RoomManager.WallSide.Right));
            Assert.False(room.HasWall(4, 8, RoomManager.WallSide.Left));

            var from = new Vector2Int(9, 0);
            var to = new Vector2Int(0, 10);
            // The wing covers only x 0-4, so a walk from (9,0) to (0,10) has to go along the main
            // room before it turns the corner.
            List<Vector2Int> path = CellPathfinder.FindPath(from, to, c => room.IsValidCell(c.x, c.y), room.CanStep);
            Assert.NotNull(path);
            Assert.Equal(to, path[path.Count - 1]);
            foreach (Vector2Int c in path) Assert.True(room.IsValidCell(c.x, c.y), c.ToString());
            // Cell (x, y) maps to world (x·CellSize, 0, y·CellSize), so (0,10) lies at z =
            // 10·CellSize on the ground.
            Assert.Equal(new Vector3(0f, 0f, 10 * room.CellSize), room.GridToWorld(to.x, to.y));
            Assert.Equal(to, room.WorldToGrid(room.GridToWorld(to.x, to.y)));
        }

        [Fact]
        public void TheRaisedFloorIsReachedOnlyUpTheStairs()
        {
            RoomManager room = Enter("mezzanine");

            // The ground (6,1) meets the raised side room (7,1) at a cliff, not a step.
            Assert.False(room.CanStep(new Vector2Int(6, 1), new Vector2Int(7, 1)));
            // The drop on the right side of (6,1) is one full LevelHeight, compared to three
            // decimal places.
            Assert.Equal(RoomLayout.LevelHeight, room.CliffHeight(6, 1, RoomManager.WallSide.Right), 3);

            List<Vector2Int> path = CellPathfinder.FindPath(new Vector2Int(0, 7), new Vector2Int(9, 3),
                c => room.IsValidCell(c.x, c.y), room.CanStep);
            Assert.NotNull(path);
            int up = path.IndexOf(new Vector2Int(1, 0));
            Assert.True(up >= 0, "the walk climbs the stair");
            // Two cells after the stair cell (1,0), the walk is at (3,0) and then at (4,0), so it
            // goes along row 0 from the stair.
            Assert.Equal(new Vector2Int(3, 0), path[up + 2]);
            Assert.Equal(new Vector2Int(4, 0), path[up + 3]);
            Vector3 top = room.GridToWorld(9, 3);
            // The goal cell stands on the raised level, so the height there is LevelHeight.
            Assert.Equal(RoomLayout.LevelHeight, room.HeightAt(top), 3);
        }

        [Fact]
        public void TheDoorMovesOffAFurnishedCell()
        {
            RoomManager room = Enter("square_small");
            Vector2Int first = room.DoorCell;
            Assert.Equal(RoomManager.WallSide.Right, room.DoorSide);
            Assert.Equal(5, first.x);

            // The first predicate marks only the starting door cell as furnished, and the second
            // returns false for every cell and side, so only the furnishing forces the door to
            // move.
            room.FinalizeDoor(c => c == first, (c, side) => false);

            Assert.NotEqual(first, room.DoorCell);
            Assert.True(room.HasWall(room.DoorCell.x, room.DoorCell.y, room.DoorSide));
            Assert.NotNull(room.transform.Find("RoomDoor"));
            // With null and a predicate that blocks no cell, the spawn point is the door cell
            // itself.
            Assert.Equal(room.DoorCell, room.GetDoorSpawn(null, c => false));
        }
    }
}
