using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Room
{
    public static class RoomLayouts
    {
        private static Dictionary<string, RoomLayout> layouts;

        // Achievements needed to unlock a room shape (default 0 = available from the start).
        private static readonly Dictionary<string, int> locks = new Dictionary<string, int>
        {
            {"l_shape", 10}, {"l_shape_left", 10}, {"t_shape", 30}, {"u_shape", 30},
            {"corner", 60}, {"plus", 60}, {"octagon", 10}, {"stairs", 10},
            {"z_shape", 30}, {"alcove_gallery", 30}, {"h_shape", 60}, {"wide_cross", 60},
            {"loft", 10}, {"mezzanine", 30}, {"twin_rooms", 10}, {"three_islands", 30}
        };

        public static Dictionary<string, RoomLayout> All {
            get {
                if (layouts == null) BuildLayouts();
                return layouts;
            }
        }

        public static RoomLayout Get(string id) {
            RoomLayout l;
            return All.TryGetValue(id, out l) ? l : All["square_medium"];
        }

        public static int MinAchievements(string id) {
            if (id != null) { int v; if (locks.TryGetValue(id, out v)) return v; }
            return 0;
        }

        public static bool IsUnlocked(string id, int achievements) {
            return achievements >= MinAchievements(id);
        }

        public static List<RoomLayout> GetAll() {
            var list = new List<RoomLayout>();
            foreach (var kv in All) if (!kv.Value.officialOnly) list.Add(kv.Value);
            return list;
        }

        private static void BuildLayouts() {
            layouts = new Dictionary<string, RoomLayout>();

            // Squares
            layouts["square_small"] = new RoomLayout("square_small", "Small Square", "Cozy 6x6 room", 6, 6, MakeRect(0,0,6,6));
            layouts["square_medium"] = new RoomLayout("square_medium", "Medium Square", "Standard 10x10 room", 10, 10, MakeRect(0,0,10,10));
            layouts["square_large"] = new RoomLayout("square_large", "Large Square", "Spacious 14x14 room", 14, 14, MakeRect(0,0,14,14));

            // L-Shape (grid 10x11; height extends beyond 10)
            var l = MakeRect(0,0,10,6);
            l.UnionWith(MakeRect(0,6,5,5));
            layouts["l_shape"] = new RoomLayout("l_shape", "L-Shape", "L-shaped corner room", 10, 11, l);

            // L-Shape Left (mirrored: grid 10x11; the extension sits on the other half)
            var lL = MakeRect(0,0,10,6);
            lL.UnionWith(MakeRect(5,6,5,5));
            layouts["l_shape_left"] = new RoomLayout("l_shape_left", "L-Shape Left", "Mirrored L-shaped room", 10, 11, lL);

            // T-Shape (grid: 12x10; height: 5+5=10; width: 12)
            // Top bar: (0,0) to (12,5), extends y from 0 to 5
            // Bottom block: (3,5) to (9,10), extends y from 5 to 10
            var t = MakeRect(0,0,12,5);
            t.UnionWith(MakeRect(3,5,6,5));
            layouts["t_shape"] = new RoomLayout("t_shape", "T-Shape", "T-shaped open room", 12, 10, t);

            // Corner (grid: 12x12; bounding 12x12)
            // Left wing: (0,0) to (6,12). Right wing: (6,0) to (12,6)
            var cor = MakeRect(0,0,6,12);
            cor.UnionWith(MakeRect(6,0,6,6));
            layouts["corner"] = new RoomLayout("corner", "Corner", "Wraps around the corner", 12, 12, cor);

            // Plaza — the public lobby everyone spawns into. Kept out of the room picker (officialOnly).
            layouts["plaza"] = new RoomLayout("plaza", "The Plaza", "The public lobby everyone lands in", 14, 12, MakeRect(0,0,14,12)){ officialOnly = true };

            // Hallway
            layouts["hallway"] = new RoomLayout("hallway", "Hallway", "Narrow 4x14 corridor", 4, 14, MakeRect(0,0,4,14));

            // U-Shape (grid: 12x10)
            // Bottom bar: (0,0) to (12,4). Rows 0-3.
            // Left arm: (0,0) to (4,10). Right arm: (8,0) to (12,10). Open middle between x=4 and x=8.
            var u = MakeRect(0,0,12,4);
            u.UnionWith(MakeRect(0,0,4,10));
            u.UnionWith(MakeRect(8,0,4,10));
            layouts["u_shape"] = new RoomLayout("u_shape", "U-Shape", "Open U-shaped room", 12, 10, u);

            AddMoreLayouts();
            AddShapes1015();
            AddLevelRooms();
            AddIslandRooms();

            // Apply the achievement requirement to each shape with one.
            foreach (var kv in locks) { RoomLayout rl; if (layouts.TryGetValue(kv.Key, out rl)) rl.minAchievements = kv.Value; }
        }

        /// <summary>Extra layouts added on top of the originals.</summary>
        private static void AddMoreLayouts() {
            layouts["square_xl"] = new RoomLayout("square_xl", "Extra Large Square", "Room for a crowd, 16x16", 16, 16, MakeRect(0,0,16,16));
            layouts["wide_hall"] = new RoomLayout("wide_hall", "Wide Hall", "Broad 16x10 hall", 16, 10, MakeRect(0,0,16,10));
            layouts["long_room"] = new RoomLayout("long_room", "Long Room", "Long 18x6 room", 18, 6, MakeRect(0,0,18,6));
            layouts["gallery"] = new RoomLayout("gallery", "Gallery", "Very long 24x4 walk", 24, 4, MakeRect(0,0,24,4));
            // Plus: a 5-wide vertical bar and 5-tall horizontal bar sharing a centre.
            var plus = MakeRect(5,0,5,15);
            plus.UnionWith(MakeRect(0,5,15,5));
            layouts["plus"] = new RoomLayout("plus", "Plus", "Four wings around a centre", 15, 15, plus);

            // The cafe rooms — official, big shapes, with no achievement requirement.
            layouts["grand_hall"] = new RoomLayout("grand_hall", "Grand Hall", "The cafe's big hall", 20, 16, MakeRect(0,0,20,16)){ officialOnly = true };
            layouts["long_bar"] = new RoomLayout("long_bar", "Long Bar", "The cafe's long bar", 24, 8, MakeRect(0,0,24,8)){ officialOnly = true };
            layouts["garden"] = new RoomLayout("garden", "Garden Lounge", "The cafe's garden lounge", 18, 14, MakeRect(0,0,18,14)){ officialOnly = true };
        }

        /// <summary>A big batch of extra shapes, each in a 10–15 unit range.</summary>
        private static void AddShapes1015() {
            // ---- Squares / small ----
            layouts["studio"] = new RoomLayout("studio", "Studio", "Tiny 6x4 room for two", 6, 4, MakeRect(0,0,6,4));

            // Octagon: a 12x12 square with the four corners cut away diagonally.
            var oct = MakeRect(0,0,12,12);
            for (int cx=0; cx<3; cx++) for (int cy=0; cy< 3-cx; cy++) {
                oct.Remove(new Vector2Int(cx, cy)); oct.Remove(new Vector2Int(11-cx, cy));
                oct.Remove(new Vector2Int(cx, 11-cy)); oct.Remove(new Vector2Int(11-cx, 11-cy));
            }
            layouts["octagon"] = new RoomLayout("octagon", "Octagon", "Round-ish room with cut corners", 12, 12, oct);

            // Staircase: rows of decreasing width, each level set back from the last.
            var stair = new HashSet<Vector2Int>();
            for (int r=0; r<4; r++) stair.UnionWith(MakeRect(0, r*3, 12 - r*3, 3));
            layouts["stairs"] = new RoomLayout("stairs", "Staircase", "A zigzag edge that steps back", 12, 12, stair);

            // Z-Shape: a top wing and a bottom wing, offset, joined by a bend.
            var z = MakeRect(4,0,8,4); z.UnionWith(MakeRect(4,4,4,4)); z.UnionWith(MakeRect(0,8,8,4));
            layouts["z_shape"] = new RoomLayout("z_shape", "Z-Shape", "Two wings joined by a bend", 12, 12, z);

            // Alcove gallery: a long passage with three alcoves along one side.
            var alc = MakeRect(0,0,20,4); alc.UnionWith(MakeRect(2,4,4,3)); alc.UnionWith(MakeRect(8,4,4,4)); alc.UnionWith(MakeRect(14,4,4,3));
            layouts["alcove_gallery"] = new RoomLayout("alcove_gallery", "Alcove Gallery", "Long walk with three alcoves", 20, 8, alc);

            // H-Shape: two long wings joined by a horizontal bridge in the middle.
            var h = MakeRect(0,0,4,12); h.UnionWith(MakeRect(10,0,4,12)); h.UnionWith(MakeRect(4,4,6,4));
            layouts["h_shape"] = new RoomLayout("h_shape", "H-Shape", "Two wings with a bridge", 14, 12, h);

            // Wide cross: a cross; the middle is the wide part.
            var wcross = MakeRect(4,0,4,12); wcross.UnionWith(MakeRect(0,3,12,6));
            layouts["wide_cross"] = new RoomLayout("wide_cross", "Wide Cross", "A cross with a roomy middle", 12, 12, wcross);
        }

        /// <summary>Rooms with part of the floor on a raised level, reached by a stair or a teleporter pad.</summary>
        private static void AddLevelRooms() {
            // Mezzanine: a hall with a raised side part (level 1), reached by one stair from the hall.
            var mz = MakeRect(0,0,10,8); mz.UnionWith(MakeRect(10,0,2,5));
            var mezz = new RoomLayout("mezzanine", "Mezzanine", "A hall with a stairway up to a raised side room", 12, 8, mz);
            mezz.levels = new Dictionary<Vector2Int,int>();
            // The raised landing:
            foreach (var c in MakeRect(4,0,3,1)) mezz.levels[c] = 1;
            // The raised side room:
            foreach (var c in MakeRect(7,0,5,5)) mezz.levels[c] = 1;
            mezz.stairs = new List<RoomLayout.Stair> {
                new RoomLayout.Stair { bottom = new Vector2Int(1,0), dir = Vector2Int.right }
            };
            layouts["mezzanine"] = mezz;

            // Loft: a ground room whose right part (cols 10-15) is raised to level 1; two teleporter pads
            // join the ground and the loft.
            var cl = MakeRect(0,0,16,7); // 16 wide, 7 deep
            var loft = new RoomLayout("loft", "Loft", "A ground room and a raised loft joined by a teleporter", 16, 7, cl);
            loft.levels = new Dictionary<Vector2Int,int>();
            foreach (var c in MakeRect(10,0,6,7)) loft.levels[c] = 1;
            loft.teleporters = new Vector2Int[] { new Vector2Int(6,3), new Vector2Int(13,3) };
            layouts["loft"] = loft;
        }

        /// <summary>Separate rooms with empty space between them, joined by teleporter pads
        /// (walk onto a pad to be moved to the other).</summary>
        private static void AddIslandRooms() {
            // Twin rooms: two 7x7 squares (cols 0-6 and 10-16) with a gap between, one pad in each.
            var tw = MakeRect(0,0,7,7); tw.UnionWith(MakeRect(10,0,7,7));
            var twin = new RoomLayout("twin_rooms", "Twin Rooms", "Two separate rooms joined by a teleporter", 17, 7, tw);
            twin.teleporters = new Vector2Int[] { new Vector2Int(5,3), new Vector2Int(11,3) };
            layouts["twin_rooms"] = twin;

            // Three islands: two ground squares at the bottom and a raised level-1 room (x5-11, y0-3) above them.
            var grey = MakeRect(0,6,7,7);          // left ground room
            grey.UnionWith(MakeRect(10,6,7,7));    // right ground room
            var plateau = MakeRect(5,0,7,4);       // raised room
            grey.UnionWith(plateau);
            var ti = new RoomLayout("three_islands", "Three Islands", "Three separate rooms, one raised, joined by teleporters", 17, 13, grey);
            ti.levels = new Dictionary<Vector2Int,int>();
            foreach (var c in plateau) ti.levels[c] = 1;
            ti.teleporters = new Vector2Int[] { new Vector2Int(5,9), new Vector2Int(11,9), new Vector2Int(13,7), new Vector2Int(8,2) };
            layouts["three_islands"] = ti;

            // Launch gallery: an entrance hall and six showrooms, each showroom joined to the hall by a pad pair.
            var f = MakeRect(0,7,8,8);                       // entrance hall
            foreach (int cx in new[]{12,22}) foreach (int cy in new[]{0,9,18}) f.UnionWith(MakeRect(cx,cy,6,5));
            var gg = new RoomLayout("launch_gallery", "Launch Gallery", "An entrance hall and six showrooms joined by teleporters", 28, 23, f){ officialOnly = true };
            gg.teleporters = new Vector2Int[] {
                new Vector2Int(5,9), new Vector2Int(16,2),
                new Vector2Int(6,9), new Vector2Int(16,11),
                new Vector2Int(5,11), new Vector2Int(16,20),
                new Vector2Int(6,11), new Vector2Int(26,2),
                new Vector2Int(5,13), new Vector2Int(26,11),
                new Vector2Int(6,13), new Vector2Int(26,20)
            };
            layouts["launch_gallery"] = gg;
        }

        private static HashSet<Vector2Int> MakeRect(int startX, int startY, int width, int height) {
            var rect = new HashSet<Vector2Int>();
            for (int x = startX; x < startX + width; x++) {
                for (int y = startY; y < startY + height; y++) {
                    rect.Add(new Vector2Int(x, y));
                }
            }
            return rect;
        }
    }
}
