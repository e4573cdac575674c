/*
 * Checks the rules behind rooms, picking, furniture, pets, focus sessions and progression, mostly
 * by calling static helpers on literal data and comparing exact values. That makes each assert a
 * worked example of its rule. Placement, bag and pet-ownership tests build GameObjects inside try
 * blocks and call EngineLoop.Reset in finally. They also remove the static event handler and
 * delete the PlayerPrefs keys they touch, before and after. The class belongs to the "Engine
 * scene" xUnit collection, so it never runs at the same time as other classes in that collection.
 */
using System.Collections.Generic;
using System.Linq;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.Picking;
using NorsaVia.Progression;
using NorsaVia.Room;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The rules the room, furniture, pets and progression rest on: unlocks, islands, stairs,
    /// picking, footprints, surfaces, placement, the bag, pets, focus sessions, streaks and sections.</summary>
    [Collection("Engine scene")]
    public class GameRuleTests
    {
        // ------------------------------------------------------------ rooms

        [Fact]
        public void ThePickerOffersShapesUnlockedAtTheStatusLevelsThatNameThem()
        {
            // l_shape locks below 10 achievements: 9 is refused and 10 accepted. A null id needs
            // 0, and an unknown id falls back to the square_medium layout.
            Assert.False(RoomLayouts.IsUnlocked("l_shape", 9));
            Assert.True(RoomLayouts.IsUnlocked("l_shape", 10));
            Assert.True(RoomLayouts.IsUnlocked("square_small", 0));
            Assert.Equal(0, RoomLayouts.MinAchievements(null));
            Assert.Equal(30, RoomLayouts.Get("t_shape").minAchievements);
            Assert.Equal("square_medium", RoomLayouts.Get("no_such_shape").id);

            // Every lock sits on a rung of the status ladder, as the player card explains it.
            foreach (RoomLayout l in RoomLayouts.All.Values.Where(l => l.minAchievements > 0))
                Assert.Contains(PlayerStatus.Ladder, level => level.needed == l.minAchievements);
            // NameForNeeded maps a threshold back to its ladder rung, so each locked shape is
            // named by the status that unlocks it.
            Assert.Equal("Night Owl", PlayerStatus.NameForNeeded(RoomLayouts.MinAchievements("l_shape_left")));
            Assert.Equal("Barista", PlayerStatus.NameForNeeded(RoomLayouts.MinAchievements("u_shape")));
            Assert.Equal("Cafe Legend", PlayerStatus.NameForNeeded(RoomLayouts.MinAchievements("plus")));

            // The picker offers no official room.
            List<RoomLayout> offered = RoomLayouts.GetAll();
            // GetAll is the picker's list: it must hold a starter shape and none of the three
            // official room ids.
            Assert.Contains(offered, l => l.id == "square_small");
            Assert.DoesNotContain(offered, l => l.id == "plaza" || l.id == "grand_hall" || l.id == "launch_gallery");
        }

        [Fact]
        public void IslandsAreSplitByGapsNotJoinedByPads()
        {
            // twin_rooms has two islands and its two pads lie on different ones, so a pad does not
            // merge islands. (0,0) and (6,6) share one, and (8,3), off the floor, gives island -1.
            RoomLayout twin = RoomLayouts.Get("twin_rooms");
            Assert.Equal(2, twin.IslandCount);
            Assert.False(twin.SameIsland(twin.teleporters[0], twin.teleporters[1]));
            Assert.True(twin.SameIsland(new Vector2Int(0, 0), new Vector2Int(6, 6)));
            Assert.Equal(-1, twin.IslandOf(new Vector2Int(8, 3)));
            Assert.Equal(3, RoomLayouts.Get("three_islands").IslandCount);
            Assert.Equal(1, RoomLayouts.Get("u_shape").IslandCount);
        }

        [Fact]
        public void AStairIsTakenOnlyStraightAtItsEnds()
        {
            RoomLayout mz = RoomLayouts.Get("mezzanine"); // stair (1,0)-(3,0) climbing right to the landing (4,0)
            // CanStep(from, to) allows a stair only along its line, one cell at a time, entering
            // or leaving at an end. Side, diagonal, two-cell and deck-edge moves are refused.
            Assert.True(mz.CanStep(new Vector2Int(4, 0), new Vector2Int(3, 0)), "down from the top landing");
            Assert.True(mz.CanStep(new Vector2Int(1, 0), new Vector2Int(0, 0)), "off the bottom onto the ground");
            Assert.False(mz.CanStep(new Vector2Int(1, 1), new Vector2Int(1, 0)), "onto a stair from the side");
            Assert.False(mz.CanStep(new Vector2Int(0, 1), new Vector2Int(1, 0)), "onto a stair diagonally");
            Assert.False(mz.CanStep(new Vector2Int(1, 0), new Vector2Int(3, 0)), "skipping a step");
            Assert.False(mz.CanStep(new Vector2Int(2, 0), new Vector2Int(2, 1)), "off a stair from the side");
            Assert.False(mz.CanStep(new Vector2Int(6, 0), new Vector2Int(6, 1)), "off the deck without a stair");

            // The steps rise from the ground to the deck and no further.
            float h0 = mz.CellHeight(new Vector2Int(1, 0)), h1 = mz.CellHeight(new Vector2Int(2, 0)), h2 = mz.CellHeight(new Vector2Int(3, 0));
            // The three step heights must rise strictly, and the top one equals LevelHeight to
            // three places; StairHeight(10f) also comes out at LevelHeight.
            Assert.True(0f < h0 && h0 < h1 && h1 < h2, h0 + " " + h1 + " " + h2);
            Assert.Equal(RoomLayout.LevelHeight, h2, 3);
            Assert.Equal(RoomLayout.LevelHeight, RoomLayout.StairHeight(10f), 3);
            // Stair cells are reserved so nothing is placed on them; the landing at (4,0) is not.
            Assert.True(mz.IsReserved(new Vector2Int(2, 0)));
            Assert.True(RoomLayouts.Get("loft").IsReserved(new Vector2Int(13, 3)));
            Assert.False(mz.IsReserved(new Vector2Int(4, 0)));
        }

        // ------------------------------------------------------------ picking

        private static int[] Grid(params (int x, int y, int id)[] marks)
        {
            // Builds a 5 by 5 pick buffer in row-major order (index y*5+x), all Clear except the
            // given marks; for example, (3,2,1) writes id 1 at index 13.
            int[] cells = Enumerable.Repeat(ClickPickMath.Clear, 25).ToArray();
            foreach (var m in marks) cells[m.y * 5 + m.x] = m.id;
            return cells;
        }

        [Fact]
        public void APickReachesEachKindOnlyWithinItsOwnTolerance()
        {
            // kinds is indexed by owner id: id 0 has no kind, 1 is furniture, 2 a character.
            int[] kinds = { 0, (int)PickKind.Furniture, (int)PickKind.Character };
            // With the cursor at (2,2), chair id 1 at (3,2) is one cell away, character id 2 at
            // (2,4) is two away, and an occluder sits at (1,1).
            int[] cells = Grid((3, 2, 1), (2, 4, 2), (1, 1, ClickPickMath.Occluder));
            float d;

            // A mouse gives furniture no slack: the character two pixels off wins over the chair one off.
            Assert.Equal(2, ClickPickMath.Resolve(cells, 5, 5, 2, 2, kinds,
                ClickPickMath.Tolerance(PickKind.Character, false), ClickPickMath.Tolerance(PickKind.Furniture, false), out d));
            // The distance reported is the 2 cells to the character, not the chair's 1.
            Assert.Equal(2f, d, 3);
            // A finger reaches the nearer chair.
            Assert.Equal(1, ClickPickMath.Resolve(cells, 5, 5, 2, 2, kinds,
                ClickPickMath.Tolerance(PickKind.Character, true), ClickPickMath.Tolerance(PickKind.Furniture, true), out d));
            // Directly under the cursor: that owner, at distance 0.
            Assert.Equal(2, ClickPickMath.Resolve(cells, 5, 5, 2, 4, kinds, 0f, 0f, out d));
            Assert.Equal(0f, d);
            // A wall (occluder) is never an owner, and a cursor off the buffer picks nothing.
            Assert.Equal(0, ClickPickMath.Resolve(Grid((1, 1, ClickPickMath.Occluder)), 5, 5, 2, 2, kinds, 10f, 10f, out d));
            // A wall under the cursor hides what stands beside it.
            Assert.Equal(0, ClickPickMath.Resolve(Grid((2, 2, ClickPickMath.Occluder), (2, 3, 2)), 5, 5, 2, 2, kinds, 10f, 10f, out d));
            // x = 5 is the first column past a buffer 5 wide.
            Assert.Equal(0, ClickPickMath.Resolve(cells, 5, 5, 5, 2, kinds, 10f, 10f, out d));
        }

        [Fact]
        public void AnEvenPickPrefersAPersonThenTheLowerId()
        {
            // Here ids 1, 2 and 3 are furniture, a character and a pet.
            int[] kinds = { 0, (int)PickKind.Furniture, (int)PickKind.Character, (int)PickKind.Pet };
            float d;
            // The chair is met first in the scan; the pet as far away still wins.
            Assert.Equal(3, ClickPickMath.Resolve(Grid((1, 2, 1), (3, 2, 3)), 5, 5, 2, 2, kinds, 10f, 10f, out d));
            // Two people as far away: the lower id, whichever comes first.
            Assert.Equal(2, ClickPickMath.Resolve(Grid((2, 1, 3), (2, 3, 2)), 5, 5, 2, 2, kinds, 10f, 10f, out d));
        }

        // ------------------------------------------------------------ furniture shapes

        [Fact]
        public void AFootprintTurnsAboutItsAnchorAndStaysOnTheGrid()
        {
            var bench = new FurnitureData("t_bench", "Bench", FurnitureCategory.Seating, 2, 1, 0.4f, Color.white);
            // The 2 by 1 bench turned once runs along y. A turn of -2 runs along x again, at (0,0)
            // and (1,0), so a half turn keeps the cells anchored at the origin.
            Assert.Equal(new[] { new Vector2Int(0, 0), new Vector2Int(0, 1) }, bench.GetCells(1));
            Assert.Equal(new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) }, bench.GetCells(-2));

            // customCells makes an L of three cells inside a 2 by 2 box. One turn must map it to
            // {(0,0),(0,1),(1,1)}, and -3 turns must give the same set. Sets are compared because
            // cell order is not part of the rule.
            var corner = new FurnitureData("t_corner", "Corner", FurnitureCategory.Kitchen, 2, 2, 0.9f, Color.white)
            {
                customCells = new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1) }
            };
            var turned = new HashSet<Vector2Int>(corner.GetCells(1));
            Assert.Equal(new HashSet<Vector2Int> { new Vector2Int(0, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) }, turned);
            Assert.Equal(new HashSet<Vector2Int>(corner.GetCells(-3)), turned);
        }

        [Fact]
        public void TurningCyclesThroughTheDirectionsAPieceHas()
        {
            // Next(turn, directions) steps and wraps: with two directions 0 goes to 1 and 1 back
            // to 0, -1 with four goes to 0, and zero directions give 0.
            Assert.Equal(1, FurnitureTurn.Next(0, 2));
            Assert.Equal(0, FurnitureTurn.Next(1, 2));
            Assert.Equal(0, FurnitureTurn.Next(-1, 4));
            Assert.Equal(0, FurnitureTurn.Next(2, 0));

            var flat = new FurnitureData("t_flat", "Flat", FurnitureCategory.Decoration, 1, 1, 0.1f, Color.white);
            var cat = new FurnitureData("pet_cat", "Cat", FurnitureCategory.Decoration, 1, 1, 0.3f, Color.white, "Pets/cat");
            var chair = new FurnitureData("t_chair", "Chair", FurnitureCategory.Seating, 1, 1, 0.4f, Color.white, "Furniture3D/chair");
            // Neither the piece without a model path nor the cat may turn, while the chair can;
            // the cat has exactly 1 direction.
            Assert.False(FurnitureTurn.CanEverTurn(flat));
            Assert.False(FurnitureTurn.CanEverTurn(cat));
            Assert.True(FurnitureTurn.CanEverTurn(chair));
            Assert.Equal(1, FurnitureTurn.Directions(cat));
        }

        [Fact]
        public void ASmallThingRestsOnTheNearestTopOnlyIfItFits()
        {
            // Each board is a top at height y with centre (cx, cz) and half sizes (hx, hz).
            var boards = new List<SurfaceBoard>
            {
                new SurfaceBoard { y = 0.4f, cx = 0f, cz = 0f, hx = 0.5f, hz = 0.5f },
                new SurfaceBoard { y = 0.8f, cx = 2f, cz = 0f, hx = 0.3f, hz = 0.3f },
            };
            var half = new Vector2(0.2f, 0.2f);
            Vector3 pos;
            // At x 0.1 with half size 0.2 the item spans -0.1 to 0.3, inside the first board's
            // -0.5 to 0.5, so it rests at 0.4. At x 0.45 it would reach 0.65 and hang over the
            // edge.
            Assert.True(FurnitureSurfaces.Resolve(boards, false, new Vector2(0.1f, 0f), half, 0.2f, out pos));
            Assert.Equal(0.4f, pos.y);
            Assert.False(FurnitureSurfaces.Resolve(boards, false, new Vector2(0.45f, 0f), half, 0.2f, out pos), "hangs over the edge");
            // At x 2 it is over the second board, whose ±0.3 holds the item's ±0.2, so it sits at
            // 0.8. An empty board list places nothing.
            Assert.True(FurnitureSurfaces.Resolve(boards, false, new Vector2(2f, 0f), half, 0.2f, out pos));
            Assert.Equal(0.8f, pos.y);
            Assert.False(FurnitureSurfaces.Resolve(new List<SurfaceBoard>(), false, Vector2.zero, half, 0.2f, out pos));

            // A quarter turn swaps the board's half sizes and moves its centre clockwise; four turns are none.
            var b = new SurfaceBoard { y = 1f, cx = 1f, cz = 0f, hx = 0.5f, hz = 0.2f };
            // A quarter turn takes centre (1,0) to (0,-1) and swaps 0.5 and 0.2. -3 turns match
            // +1, and 4 turns give back the original.
            SurfaceBoard r = FurnitureSurfaces.Rotate(b, 1);
            Assert.Equal((0f, -1f, 0.2f, 0.5f), (r.cx, r.cz, r.hx, r.hz));
            Assert.Equal(r.cz, FurnitureSurfaces.Rotate(b, -3).cz);
            Assert.Equal((b.cx, b.hx), (FurnitureSurfaces.Rotate(b, 4).cx, FurnitureSurfaces.Rotate(b, 4).hx));
        }

        [Fact]
        public void OnAShelfAThingGoesToTheFirstBoardWithHeadroom()
        {
            // Two boards over the same area at 1.0 and 1.2. With the true flag, an item 0.1 tall
            // fits the 0.2 gap and lands on the lower board, even though the upper one is listed
            // first.
            var shelf = new List<SurfaceBoard>
            {
                new SurfaceBoard { y = 1.2f, cx = 0f, cz = 0f, hx = 0.5f, hz = 0.1f },
                new SurfaceBoard { y = 1.0f, cx = 0f, cz = 0f, hx = 0.5f, hz = 0.1f },
            };
            var half = new Vector2(0.1f, 0.05f);
            Vector3 pos;
            Assert.True(FurnitureSurfaces.Resolve(shelf, true, new Vector2(0f, 0f), half, 0.1f, out pos));
            Assert.Equal(1.0f, pos.y);
            // Too tall for the gap under the upper board: it goes on top.
            Assert.True(FurnitureSurfaces.Resolve(shelf, true, new Vector2(0f, 0f), half, 0.3f, out pos));
            // The gap is 1.2 - 1.0 = 0.2, less than the item's 0.3.
            Assert.Equal(1.2f, pos.y);
            // Near the end it slides in a little, to the end of the board.
            Assert.True(FurnitureSurfaces.Resolve(shelf, true, new Vector2(0.45f, 0f), half, 0.1f, out pos));
            // At x 0.45 the half width 0.1 would reach 0.55, past the board's end at 0.5, so x is
            // pulled back to 0.5 - 0.1 = 0.4.
            Assert.Equal(0.4f, pos.x, 3);
            // Under a low ceiling, or wider than the boards, it does not fit.
            Assert.False(FurnitureSurfaces.Resolve(shelf, true, Vector2.zero, half, 0.3f, out pos, true, 1.3f));
            // A half width of 0.6 exceeds the boards' 0.5, so no position fits.
            Assert.False(FurnitureSurfaces.Resolve(shelf, true, Vector2.zero, new Vector2(0.6f, 0.05f), 0.1f, out pos));
        }

        // ------------------------------------------------------------ placement (in the scene)

        private static (RoomManager room, FurniturePlacement placement) Furnish(string layoutId)
        {
            // Loads the given layout into a RoomManager with a TileSpriteGenerator on the same
            // object, then ties a new FurniturePlacement to that room. Callers reset the engine
            // loop afterwards.
            var go = new GameObject("Room");
            var room = go.AddComponent<RoomManager>();
            go.AddComponent<TileSpriteGenerator>();
            room.LoadRoom(new RoomData { id = "room-1", name = "Test room", layout_id = layoutId });
            var placement = new GameObject("FurniturePlacement").AddComponent<FurniturePlacement>();
            placement.SetRoomManager(room);
            return (room, placement);
        }

        [Fact]
        public void FloorPiecesKeepToOneLevelOfTheRoomAndOffTheWay()
        {
            try
            {
                var (room, placement) = Furnish("mezzanine");
                var box = new FurnitureData("t_box", "Box", FurnitureCategory.Decoration, 1, 1, 0.5f, Color.white);
                var bench = new FurnitureData("t_bench", "Bench", FurnitureCategory.Seating, 2, 1, 0.4f, Color.white);

                // PlacementError returns null when a spot is allowed, otherwise the message for
                // the player.
                Assert.Null(placement.PlacementError(box, new Vector2Int(5, 5), 0));
                Assert.Equal("No room here", placement.PlacementError(box, new Vector2Int(11, 6), 0));
                Assert.Equal("Keep the stairs and pads free", placement.PlacementError(box, new Vector2Int(2, 0), 0));
                // Unturned, the bench's two cells at (6,1) and (7,1) lie at different heights;
                // turned once, both cells fit on one level.
                Assert.Equal("Does not fit across two levels", placement.PlacementError(bench, new Vector2Int(6, 1), 0));
                Assert.Null(placement.PlacementError(bench, new Vector2Int(6, 1), 1));
                Assert.Equal("Keep the door free", placement.PlacementError(box, room.DoorCell, 0));

                // Place takes four times the cell coordinates, (20,20) for cell (5,5), while
                // PlacementError and CanPlace take cells.
                placement.Place(box, new Vector2Int(5 * 4, 5 * 4), 0, "piece-1");
                // With the box on (5,5), the bench at (4,5) would cover (4,5) and (5,5) and
                // collide; at (3,5) it covers (3,5) and (4,5) and fits.
                Assert.Equal("No room here", placement.PlacementError(bench, new Vector2Int(4, 5), 0));
                Assert.True(placement.CanPlace(bench, new Vector2Int(3, 5), 0));
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void WallPiecesHangOnlyOnAFreeVisibleWall()
        {
            try
            {
                var (room, placement) = Furnish("square_small");
                var frame = new FurnitureData("t_frame", "Frame", FurnitureCategory.Decoration, 1, 1, 0.3f, Color.white)
                {
                    mountType = FurnitureMountType.Wall
                };
                // For wall pieces the last argument is the wall side, cast from
                // RoomManager.WallSide.
                int front = (int)RoomManager.WallSide.Front, right = (int)RoomManager.WallSide.Right;
                Assert.True(placement.CanPlace(frame, new Vector2Int(2, 0), front));
                Assert.False(placement.CanPlace(frame, new Vector2Int(2, 3), front), "no wall inside the room");
                Assert.False(placement.CanPlace(frame, new Vector2Int(2, 5), (int)RoomManager.WallSide.Back), "back walls are not drawn");
                Assert.False(placement.CanPlace(frame, room.DoorCell, (int)room.DoorSide), "the door is there");
                // Chooses a right-wall cell at the end away from the door: y 0 when the door's y
                // is above 0, else y 5.
                Vector2Int other = room.DoorCell.y > 0 ? new Vector2Int(5, 0) : new Vector2Int(5, 5);
                Assert.True(placement.CanPlace(frame, other, right));

                placement.Place(frame, new Vector2Int(2 * 4, 0), front, "frame-1");
                // Placed at (8,0), which is four times cell (2,0), the frame now fills that
                // front-wall slot.
                Assert.False(placement.CanPlace(frame, new Vector2Int(2, 0), front), "the slot is taken");
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        // ------------------------------------------------------------ the bag and pets

        [Fact]
        public void TheBagCountsUpAndDownAndForgetsWhatIsUsedUp()
        {
            // changes counts InventoryChanged events. The handler is removed in finally because
            // the event is static and would outlive this test.
            int changes = 0;
            System.Action counted = () => changes++;
            try
            {
                var inv = new GameObject("Inventory").AddComponent<InventoryManager>();
                InventoryManager.InventoryChanged += counted;
                // A new inventory starts with 2 cafe_chair and 1 cafe_teleporter.
                Assert.Equal(2, inv.GetCount("cafe_chair"));
                Assert.Equal(1, inv.GetCount("cafe_teleporter"));

                Assert.True(inv.UseItem("cafe_chair"));
                Assert.True(inv.UseItem("cafe_chair"));
                // The third use fails at zero and drops the id from the owned list. Two uses plus
                // one return make 3 events, so the failed use raises none.
                Assert.False(inv.UseItem("cafe_chair"));
                Assert.DoesNotContain("cafe_chair", inv.GetOwnedItemIds());
                inv.ReturnItem("cafe_chair");
                Assert.Equal(1, inv.GetCount("cafe_chair"));
                Assert.Equal(3, changes);

                // AdoptCounts replaces the whole bag: cafe_chair falls to 0 and pet_cat is the
                // only item owned.
                inv.AdoptCounts(new Dictionary<string, int> { { "pet_cat", 2 } });
                Assert.True(inv.FromServer);
                Assert.Equal(0, inv.GetCount("cafe_chair"));
                Assert.Equal(new[] { "pet_cat" }, inv.GetOwnedItemIds());
            }
            finally
            {
                InventoryManager.InventoryChanged -= counted;
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void PetIdsTellTheKindAndTheNumberApart()
        {
            // An id is a kind plus an optional number: hedgehog2 is of kind hedgehog, snake2 is
            // number 2, and a bare snake counts as 1.
            Assert.Equal("hedgehog", PetState.KindOfId("hedgehog2"));
            Assert.Equal(2, PetState.NumberOfId("snake2"));
            Assert.Equal(1, PetState.NumberOfId("snake"));
            Assert.True(PetState.IsKnownId("capybara3"));
            // An unknown kind like dragon2 is not an id either. Among item ids, pet_owl is a pet
            // and pet_bed is not.
            Assert.False(PetState.IsKnownId("dog1"), "the first dog is just dog");
            Assert.False(PetState.IsKnownId("dragon2"));
            Assert.True(PetState.IsPetItem("pet_owl"));
            Assert.False(PetState.IsPetItem("pet_bed"));
        }

        [Fact]
        public void APetFieldCarriesItsSettingsAndRefusesStrangers()
        {
            // FieldOf packs id, colour, follow flag, home x and z, and name into one field. The |
            // and ; characters are dropped from the name, so Pi|co; reads back as Pico.
            string field = PetState.FieldOf("hedgehog2", "rose", false, 1.5f, -2f, "Pi|co;");
            Assert.True(PetState.TryParse(field, out PetState.Info info));
            Assert.Equal(("hedgehog2", "hedgehog", "rose", false, "Pico"), (info.id, info.kind, info.colour, info.follow, info.name));
            // The home comes back with y at 0 from the given x 1.5 and z -2.
            Assert.Equal(new Vector3(1.5f, 0f, -2f), info.home);

            // An unknown kind fails to parse, and so does a field with too few parts.
            Assert.False(PetState.TryParse("dragon|red|follow|0|0|Smaug", out info));
            Assert.False(PetState.TryParse("dog|golden|follow", out info));
        }

        [Fact]
        public void EachOwnedPetIsItsOwnAndASecondOneLooksDifferent()
        {
            // These are the PlayerPrefs entries the test can write. They are deleted before and
            // after so settings from other runs can't leak in.
            string[] keys = { "pet_colour_cat", "pet_colour_cat2", "pet_name_cat2", "pet_stay_cat2" };
            try
            {
                foreach (string k in keys) PlayerPrefs.DeleteKey(k);
                var inv = new GameObject("Inventory").AddComponent<InventoryManager>();
                // Owning two pet_cat items gives the ids cat and cat2, and the second cat's colour
                // must differ from the first's.
                inv.AdoptCounts(new Dictionary<string, int> { { "pet_cat", 2 } });

                Assert.Equal(new[] { "cat", "cat2" }, PetState.Ids());
                Assert.True(PetState.Owns("cat2"));
                Assert.False(PetState.Owns("cat3"));
                Assert.False(PetState.Owns("dog"));
                Assert.NotEqual(PetState.ColourOf("cat"), PetState.ColourOf("cat2"));

                // A blank name falls back to Mimi 2. A long name loses | and ; and is cut to 16
                // characters: "SirFluffington t".
                PetState.SetName("cat2", "   ");
                Assert.Equal("Mimi 2", PetState.NameOf("cat2"));
                PetState.SetName("cat2", "Sir|Fluff;ington the Third");
                Assert.Equal("SirFluffington t", PetState.NameOf("cat2"));
            }
            finally
            {
                foreach (string k in keys) PlayerPrefs.DeleteKey(k);
                EngineLoop.Reset();
            }
        }

        // ------------------------------------------------------------ focus sessions

        private const long Now = 1_000_000_000L;

        /// <summary>
        /// Builds a message with action a, user u (also used as name n), start s in milliseconds
        /// and length l in seconds; the default length is 600.
        /// </summary>
        private static FocusMsg Msg(string a, string u, long s, int l = 600)
        {
            return new FocusMsg { a = a, u = u, n = u, s = s, l = l };
        }

        [Fact]
        public void OnlyTheHostStopsAFocusSessionAndJoinsMustMatchIt()
        {
            // Apply returns true only when it accepts the message.
            var f = new FocusSession();
            long start = Now - 1000;
            Assert.True(f.Apply(Msg("start", "ana", start), Now));
            // A join must carry the session's exact start; one 1 ms off is refused.
            Assert.False(f.Apply(Msg("join", "bob", start + 1), Now), "another session's join");
            Assert.True(f.Apply(Msg("join", "bob", start), Now));
            Assert.Equal(2, f.MemberCount);
            // Only the host's stop ends the session; a member's stop is refused, and so is a leave
            // after the end.
            Assert.False(f.Apply(Msg("stop", "bob", start), Now));
            Assert.True(f.Active);
            Assert.True(f.Apply(Msg("stop", "ana", start), Now));
            Assert.False(f.Active);
            Assert.False(f.Apply(Msg("leave", "bob", start), Now));
        }

        [Fact]
        public void RivalFocusSessionsSettleOnTheEarliestThenTheLowerHost()
        {
            var f = new FocusSession();
            long start = Now - 1000;
            f.Apply(Msg("start", "mia", start), Now);
            // Rival starts compare by start time, then by host id. A later start loses, an equal
            // start goes to the lower id, and an earlier start wins whatever the id.
            Assert.False(f.Apply(Msg("start", "zed", start + 500), Now), "a later start");
            Assert.False(f.Apply(Msg("start", "zed", start), Now), "same start, higher host");
            Assert.True(f.Apply(Msg("start", "bea", start), Now));
            Assert.Equal("bea", f.HostId);
            Assert.True(f.Apply(Msg("start", "zed", start - 500), Now));
            Assert.Equal("zed", f.HostId);

            // A snapshot of the running session only adds its members.
            var sync = new FocusMsg { a = "sync", u = "kim", h = "zed", s = start - 500, l = 600, m = "kim,lou" };
            // The sync has the current host and start, so it is the running session. Its member
            // list m adds kim and lou, and the members become the host plus those two.
            Assert.True(f.Apply(sync, Now));
            Assert.Equal(new HashSet<string> { "zed", "kim", "lou" }, f.Members);
        }

        [Fact]
        public void AFocusSessionThatCannotBeRealIsNeverAdopted()
        {
            var f = new FocusSession();
            // Lengths outside MinSeconds to MaxSeconds are refused, as is a start 31 s ahead. So
            // is a 600 s session started 600 000 ms back, which ends exactly at Now and already
            // counts as over.
            Assert.False(f.Apply(Msg("start", "ana", Now, FocusSession.MinSeconds - 1), Now));
            Assert.False(f.Apply(Msg("start", "ana", Now, FocusSession.MaxSeconds + 1), Now));
            Assert.False(f.Apply(Msg("start", "ana", Now + 31_000), Now), "too far ahead");
            Assert.False(f.Apply(Msg("start", "ana", Now - 600_000, 600), Now), "already over");
            // An empty user and an unknown action such as pause are refused too, and nothing
            // became active.
            Assert.False(f.Apply(Msg("start", "", Now), Now));
            Assert.False(f.Apply(Msg("pause", "ana", Now), Now));
            Assert.False(f.Active);

            Assert.True(f.Apply(Msg("start", "ana", Now, 60), Now));
            // After 19.5 s of a 60 s session 40.5 s remain, shown as 0:41, so the clock rounds up.
            Assert.Equal("Focus session · 0:41 left · 1 person focusing", f.Line(Now + 19_500));
            Assert.False(f.IsOver(Now + 59_999));
            // IsOver turns true exactly at start + 60 000 ms.
            Assert.True(f.IsOver(Now + 60_000));
            // Past the end the clock shows 0:00, not a negative time.
            Assert.Equal("0:00", FocusSession.Clock(f.RemainingSec(Now + 90_000)));
            // The host leaving is reported as a change, yet the line at the same moment reads as
            // before.
            Assert.True(f.PlayerGone("ana"));
            Assert.Equal("Focus session · 0:41 left · 1 person focusing", f.Line(Now + 19_500));
        }

        // ------------------------------------------------------------ progression

        [Fact]
        public void TheDailyBeansGrowForAWeekThenHold()
        {
            // Day 0 and day 1 give 10, and day 7 and any later day give 20. Day 2 with a second
            // argument of 15 gives 16.5.
            Assert.Equal(10, DailyStreak.AmountForDay(1));
            Assert.Equal(10, DailyStreak.AmountForDay(0));
            Assert.Equal(20, DailyStreak.AmountForDay(7));
            Assert.Equal(20, DailyStreak.AmountForDay(30));
            Assert.Equal(17, DailyStreak.AmountForDay(2, 15)); // 16.5 rounds up

            // RewardMessage(day, today, tomorrow).sub names tomorrow's amount, worded one way on
            // day 1 and another from day 3. With 20 on both days at day 7 it gives the top-reward
            // line.
            Assert.Equal("Come back tomorrow for +11.", DailyStreak.RewardMessage(1, 10, 11).sub);
            Assert.Equal("Tomorrow: +14.", DailyStreak.RewardMessage(3, 13, 14).sub);
            Assert.Equal("That is the top reward, keep it going.", DailyStreak.RewardMessage(7, 20, 20).sub);

            // No answer gives the invite line. A claimed day shows the streak and tomorrow's
            // beans, and an unclaimed one shows today's amount.
            Assert.Equal("Come back every day to earn more.", DailyStreak.StatusLine(null));
            Assert.Equal("Day 3 in a row. Tomorrow: +14 beans.",
                DailyStreak.StatusLine(new DailyStreak.Answer { day = 3, already = true, tomorrow = 14 }));
            Assert.Equal("Today you get +13 beans.", DailyStreak.StatusLine(new DailyStreak.Answer { day = 3, today_amount = 13 }));
        }

        [Fact]
        public void TheStatusLadderNamesTheLevelAndWhatIsMissing()
        {
            // Night Owl starts at 10, so 9 is still Regular; 500 reaches Cafe Legend, and a guest
            // is Guest at any count.
            Assert.Equal("Regular", PlayerStatus.For(9).name);
            Assert.Equal("Night Owl", PlayerStatus.For(10).name);
            Assert.Equal("Cafe Legend", PlayerStatus.For(500).name);
            Assert.Equal("Guest", PlayerStatus.For(500, true).name);

            // The progress line counts to the next rung in singular or plural: 29 is 1 short of
            // Barista. 60 reads as the top level, and a guest is asked to register.
            Assert.Equal("10 more achievements to Night Owl", PlayerStatus.ProgressLine(0, false));
            Assert.Equal("1 more achievement to Barista", PlayerStatus.ProgressLine(29, false));
            Assert.Equal("Top level", PlayerStatus.ProgressLine(60, false));
            Assert.Equal("Register to earn levels", PlayerStatus.ProgressLine(0, true));
        }

        [Fact]
        public void FoundingSpotsShowOnlyWhileSomeAreLeft()
        {
            // The line shows only while 1 ≤ left ≤ total with total above 0; 0 left, more left
            // than total, or a zero total each give null.
            Assert.Equal("Founding spots left: 5 of 100", FoundingMembers.SpotsLine(5, 100));
            Assert.Null(FoundingMembers.SpotsLine(0, 100));
            Assert.Null(FoundingMembers.SpotsLine(101, 100));
            Assert.Null(FoundingMembers.SpotsLine(5, 0));

            // Parse reads left from the JSON counts and gives null for text that is not that JSON.
            Assert.Equal(97, FoundingMembers.Parse("{\"taken\":3,\"total\":100,\"left\":97,\"number\":0}").left);
            Assert.Null(FoundingMembers.Parse("permission denied"));
            // Member number 0 gives no welcome; number 12 reads with its bean bonus.
            Assert.Null(FoundingMembers.WelcomeLine(0));
            Assert.Equal("Founding member #12 · +300 beans", FoundingMembers.WelcomeLine(12));
        }

        [Fact]
        public void EveryMilestoneBadgeExistsAndEachLadderClimbs()
        {
            // Every badge a milestone names must exist, and milestone ids must be unique. Each
            // type's thresholds must already be strictly ascending, because the list has to equal
            // its sorted distinct copy in order.
            foreach (MilestoneDefinition m in MilestoneDefinitions.All.Where(m => m.badgeId != null))
                Assert.True(BadgeDefinitions.Get(m.badgeId) != null, m.id + " gives the unknown badge " + m.badgeId);
            Assert.Equal(MilestoneDefinitions.All.Count, MilestoneDefinitions.All.Select(m => m.id).Distinct().Count());
            foreach (MilestoneType type in System.Enum.GetValues(typeof(MilestoneType)))
            {
                List<int> steps = MilestoneDefinitions.GetByType(type).Select(m => m.threshold).ToList();
                Assert.Equal(steps.OrderBy(t => t).Distinct(), steps);
            }
        }

        // ------------------------------------------------------------ shop tabs and room sections

        [Fact]
        public void ShopTabsSortPiecesByKindMusicAndTheRareTier()
        {
            var chair = new FurnitureData("t_chair", "Chair", FurnitureCategory.Seating, 1, 1, 0.4f, Color.white);
            var radio = new FurnitureData("cafe_radio", "Radio", FurnitureCategory.Electronics, 1, 1, 0.3f, Color.white);
            var plant = new FurnitureData("t_plant", "Plant", FurnitureCategory.Plants, 1, 1, 0.3f, Color.white);
            // Tabs follow category, except that the Electronics radio lands in Music and is not in
            // Decor; plants count as Decor.
            Assert.Equal(FurnitureGroups.Seating, FurnitureGroups.TabOf(chair));
            Assert.Equal(FurnitureGroups.Music, FurnitureGroups.TabOf(radio));
            Assert.False(FurnitureGroups.InTab(radio, FurnitureGroups.Decor));
            Assert.Equal(FurnitureGroups.Decor, FurnitureGroups.TabOf(plant));
            // A null piece is in no tab, not even All.
            Assert.False(FurnitureGroups.InTab(null, FurnitureGroups.All));
            // MusicRank orders music pieces, the jukebox before the radio.
            Assert.True(FurnitureGroups.MusicRank("cafe_jukebox") < FurnitureGroups.MusicRank("cafe_radio"));

            // Featured: the rare, year-round pieces in the shop's order; seasonal ones are not.
            string firstRare = BeanShopData.ShopItems.First(i => i.tier == ShopTier.Rare && i.season == null).furnitureId;
            // RankIn gives the shop order within Featured, and int.MaxValue for a piece outside
            // the tab.
            Assert.Equal(0, FurnitureGroups.RankIn(FurnitureGroups.Featured, firstRare));
            Assert.Equal(int.MaxValue, FurnitureGroups.RankIn(FurnitureGroups.Featured, "hw_coffin"));
            Assert.False(FurnitureGroups.InTab(new FurnitureData("hw_coffin", "Coffin", FurnitureCategory.Decoration, 1, 2, 0.4f, Color.white),
                FurnitureGroups.Featured));
        }

        [Fact]
        public void EachSectionShowsItsOwnRoomListAndLightsItsMenuItem()
        {
            // Every section except Categories and MyRooms must map to its category number and back
            // to itself.
            foreach (RoomSection s in RoomSections.Order.Concat(RoomSections.CategorySubs))
                if (s != RoomSection.Categories && s != RoomSection.MyRooms)
                    Assert.Equal(s, RoomSections.SectionOf(RoomSections.Category(s)));
            // For Categories the given number passes through unchanged (6 stays 6), and number 3
            // maps back to Categories.
            Assert.Equal(6, RoomSections.Category(RoomSection.Categories, 6));
            Assert.Equal(RoomSection.Categories, RoomSections.SectionOf(3));
            // Launches lights the Categories menu item, while News lights its own.
            Assert.Equal(RoomSection.Categories, RoomSections.MenuItemOf(RoomSection.Launches));
            Assert.Equal(RoomSection.News, RoomSections.MenuItemOf(RoomSection.News));
            // The badge text is empty at 0, shows the count up to 99, and reads 99+ from 100.
            Assert.Equal("", RoomSections.BadgeText(0));
            Assert.Equal("99", RoomSections.BadgeText(99));
            Assert.Equal("99+", RoomSections.BadgeText(100));
        }

        [Fact]
        public void SectionsFilterTheirRoomsAndASearchCrossesThem()
        {
            var busy = new RoomData { id = "a", name = "Quiet corner", present_now = 2 };
            var plaza = new RoomData { id = "b", name = "Plaza", owner_id = "norsavia-official-1" };
            var chill = new RoomData { id = "c", name = "Chill", tags = new[] { "HangOut" } };
            var dev = new RoomData { id = "d", name = "Dev chat", description = "help wanted" };
            RoomData[] rooms = { busy, plaza, null, chill, dev };
            var connect = new HashSet<string> { "d" };

            // Live keeps rooms with people present, Hangout the official-owned and HangOut-tagged
            // rooms, and Connect the ids in the connect set. The null entry is skipped.
            Assert.Equal(new[] { busy }, RoomSections.Filter(RoomSection.Live, rooms, null, null, connect));
            Assert.Equal(new[] { plaza, chill }, RoomSections.Filter(RoomSection.Hangout, rooms, "", null, connect));
            Assert.Equal(new[] { dev }, RoomSections.Filter(RoomSection.Connect, rooms, null, null, connect));
            // A non-empty search ignores the section: QUIET finds the busy room under Connect, and
            // Wanted matches a description, in either letter case.
            Assert.Equal(new[] { busy }, RoomSections.Filter(RoomSection.Connect, rooms, "QUIET", null, connect));
            Assert.Equal(new[] { dev }, RoomSections.Filter(RoomSection.Live, rooms, "Wanted", null, connect));
            // A null room array gives an empty result.
            Assert.Empty(RoomSections.Filter(RoomSection.Live, null, null, null, connect));

            var list = new List<RoomData> { plaza, busy, chill, new RoomData { present_now = 2 } };
            RoomData last = list[3];
            // Sorts in place by present_now, highest first, keeping the earlier order among
            // equals: busy then the unnamed room, both at 2, then plaza and chill.
            RoomSections.SortByPeopleKeepOrder(list);
            Assert.Equal(new[] { busy, last, plaza, chill }, list);
        }
    }
}
