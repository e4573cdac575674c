/*
 * Holds two static lookup tables keyed by string ids, filled once when the class is first used;
 * there are no methods, so callers read the dictionaries directly. Boards maps an id to one or
 * more flat surfaces, and ItemSizes maps an id to three floats. Several ids share identical
 * numbers; for example, the ccc_shelf_b_ entries repeat the ccc_shelf_ values. Both tables use
 * collection initializers, so a repeated key would throw while the type initializes and make the
 * whole class unusable.
 */
using System.Collections.Generic;

namespace NorsaVia.Furniture
{
    // Surface boards (object-local space: x=right, y=height, z=forward-of-object).
    public static class SurfaceTable
    {
        /// <summary>
        /// Each value is an array of boards of five floats each. In every row the first value is
        /// positive, and the other four alternate negative and positive, forming two low/high
        /// bounds around the object's origin. Multi-board ids list their boards in ascending order
        /// of the first value, as in ccc_shelf_cascade at 0.2362, 0.6962 and 1.1508. Bounds need
        /// not be symmetric: ccc_bar_end_flat spans -0.0555 to 0.0814 on its first pair but -0.3355
        /// to 0.3355 on its second. Reading an id that is not listed through the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false instead.
        /// </summary>
        public static readonly Dictionary<string, float[][]> Boards =
            new Dictionary<string, float[][]>
        {
            { "ccc_bar_chair",            new[] { new[]{ 0.5873f, -0.1831f, 0.1807f, -0.1351f, 0.1947f } } },
            { "ccc_bar_chair_plain",      new[] { new[]{ 0.5873f, -0.1820f, 0.1820f, -0.1347f, 0.1942f } } },
            { "ccc_table_short",          new[] { new[]{ 0.3800f, -0.3736f, 0.3736f, -0.3736f, 0.3736f } } },
            { "ccc_table_tall",           new[] { new[]{ 0.7786f, -0.2923f, 0.2923f, -0.2953f, 0.2953f } } },
            { "ccc_table_kitchen",        new[] { new[]{ 0.7207f, -0.8886f, 0.8886f, -0.2666f, 0.2666f } } },
            { "ccc_bar_straight",         new[] { new[]{ 0.7800f, -0.3157f, 0.3552f, -0.3500f, 0.3500f } } },
            { "ccc_bar_round",            new[] { new[]{ 0.7800f, -0.3493f, 0.3233f, -0.3493f, 0.3233f } } },
            { "ccc_bar_sink",             new[] { new[]{ 0.8005f, -0.3004f, 0.3006f, -0.2471f, 0.2366f } } },
            { "ccc_shelf_cascade", new[]
                {
                    new[]{ 0.2362f, -0.9179f, 0.2193f, -0.1436f, 0.1436f },
                    new[]{ 0.6962f, -0.9179f, 0.2193f, -0.1436f, 0.1436f },
                    new[]{ 1.1508f, -0.9179f, 0.9179f, -0.1436f, 0.1436f }
                } },
            { "ccc_shelf_plank", new[] { new[]{ 0.0493f, -0.9179f, 0.9179f, -0.1436f, 0.1436f } } },
            { "ccc_hanging_shelf", new[]
                {
                    new[]{ 0.0493f, -0.4567f, 0.4567f, -0.1424f, 0.1447f },
                    new[]{ 0.5506f, -0.4567f, 0.4567f, -0.1424f, 0.1447f },
                    new[]{ 0.9829f, -0.4567f, 0.4567f, -0.1424f, 0.1447f }
                } },
            { "ccc_shelf_box", new[]
                {
                    new[]{ 0.0313f, -0.2138f, 0.2138f, -0.1448f, 0.1448f },
                    new[]{ 0.4899f, -0.2447f, 0.2447f, -0.1448f, 0.1448f }
                } },
            { "ccc_shelf_c_stack", new[]
                {
                    new[]{ 0.0313f, -0.4173f, 0.4173f, -0.1448f, 0.1448f },
                    new[]{ 0.5222f, -0.4164f, 0.4183f, -0.1448f, 0.1434f },
                    new[]{ 1.0157f, -0.4164f, 0.4183f, -0.1448f, 0.1434f },
                    new[]{ 1.4914f, -0.4482f, 0.4482f, -0.1448f, 0.1448f }
                } },
            { "ccc_shelf_c_rect", new[]
                {
                    new[]{ 0.0313f, -0.7289f, 0.7289f, -0.1448f, 0.1448f },
                    new[]{ 0.4899f, -0.7598f, 0.7598f, -0.1448f, 0.1448f }
                } },
            { "ccc_bar_end_flat",    new[] { new[]{ 0.7800f, -0.0555f, 0.0814f, -0.3355f, 0.3355f } } },
            { "ccc_bar_single",      new[] { new[]{ 0.7800f, -0.3500f, 0.3500f, -0.3094f, 0.3616f } } },

            { "bar_kit_straight",         new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_straight_sink",    new[] { new[]{ 0.7798f, -0.379f, 0.379f, -0.379f, 0.379f }, new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_end_flat",         new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_end_round",        new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_corner_outer",     new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_corner_inner",     new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "bar_kit_single",           new[] { new[]{ 0.78f, -0.379f, 0.379f, -0.379f, 0.379f } } },

            { "counter_straight",         new[] { new[]{ 0.78f, -0.3825f, 0.3825f, -0.3689f, 0.3689f } } },
            { "counter_straight_shelf",   new[] { new[]{ 0.78f, -0.3825f, 0.3825f, -0.3689f, 0.3689f } } },
            { "counter_end_flat",         new[] { new[]{ 0.78f, -0.3825f, 0.3689f, -0.3689f, 0.3689f } } },
            { "counter_end_round",        new[] { new[]{ 0.78f, -0.3825f, 0.3689f, -0.3689f, 0.3689f } } },
            { "counter_corner_outer",     new[] { new[]{ 0.78f, -0.3825f, 0.3689f, -0.3825f, 0.3689f } } },
            { "counter_corner_inner",     new[] { new[]{ 0.78f, -0.3825f, 0.3689f, -0.3825f, 0.3689f } } },

            { "cafe_espresso",            new[] { new[]{ 1.045f, -0.2015f, 0.2015f, -0.1615f, 0.2215f } } },
            { "cafe_pastry",              new[] { new[]{ 1.12f, -0.300f, 0.300f, -0.250f, 0.250f }, new[]{ 1.132f, -0.300f, 0.300f, -0.250f, 0.250f } } },
            { "cafe_table_round",         new[] { new[]{ 0.50f, -0.379f, 0.379f, -0.379f, 0.379f } } },
            { "ccc_cake_display",         new[] { new[]{ 0.4139f, -0.4559f, 0.416f, -0.2816f, 0.2316f } } },
            { "ccc_cake_display_large",   new[] { new[]{ 0.4139f, -0.7059f, 0.666f, -0.2816f, 0.2316f } } },
            { "ccc_shelf_b_cascade",      new[] { new[]{ 0.2362f, -0.9179f, 0.2193f, -0.1436f, 0.1436f }, new[]{ 0.6962f, -0.9179f, 0.2193f, -0.1436f, 0.1436f }, new[]{ 1.1508f, -0.9179f, 0.9179f, -0.1436f, 0.1436f } } },
            { "ccc_shelf_b_rect",         new[] { new[]{ 0.0313f, -0.7289f, 0.7289f, -0.1448f, 0.1448f }, new[]{ 0.4899f, -0.7598f, 0.7598f, -0.1448f, 0.1448f } } },
            { "ccc_shelf_b_stack",        new[] { new[]{ 0.0313f, -0.4173f, 0.4173f, -0.1448f, 0.1448f }, new[]{ 0.5222f, -0.4164f, 0.4183f, -0.1448f, 0.1434f }, new[]{ 1.0157f, -0.4164f, 0.4183f, -0.1448f, 0.1434f }, new[]{ 1.4914f, -0.4482f, 0.4482f, -0.1448f, 0.1448f } } }
        };

        // Baked half-extents + origin height for items whose meter-scale
        // visual sits away from the mesh pivot. Keyed by item CatalogId.
        public static readonly Dictionary<string, float[]> ItemSizes =
            new Dictionary<string, float[]>
        {
            { "ccc_plant_cactus",    new[]{ 0.1785f, 0.3331f, 0.1785f } },
            { "ccc_plant_small",     new[]{ 0.2555f, 0.1906f, 0.2555f } },
            { "ccc_cupcake_pink",    new[]{ 0.2139f, 0.2954f, 0.2139f } },
            { "ccc_cupcake_choco",   new[]{ 0.2139f, 0.2954f, 0.2139f } },
            { "ccc_cupcake_matcha",  new[]{ 0.2139f, 0.2954f, 0.2139f } },
            { "ccc_cupcake_red",     new[]{ 0.2139f, 0.2954f, 0.2139f } },
            { "ccc_cupcake_stand",   new[]{ 0.5906f, 0.1369f, 0.5906f } },
            { "ccc_coffee_blue",     new[]{ 0.2409f, 0.1412f, 0.2912f } },
            { "ccc_coffee_orange",   new[]{ 0.2409f, 0.1412f, 0.2912f } },
            { "shop_mug",            new[]{ 0.2409f, 0.1412f, 0.2912f } },
            { "ccc_milkshake",       new[]{ 0.2694f, 0.5975f, 0.2554f } },
            { "ccc_coffee_pack",     new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_tray",            new[]{ 0.4326f, 0.0464f, 0.3220f } },
            { "ccc_cashier",         new[]{ 0.5929f, 0.4898f, 0.1921f } },
            { "ccc_cashier_blue",    new[]{ 0.5929f, 0.4898f, 0.1921f } },
            { "ccc_coffee_pack_cream", new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_coffee_pack_espresso", new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_coffee_pack_strawberry", new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_paper_cups", new[]{ 0.2098f, 0.4054f, 0.2078f } },
            { "ccc_cups_trio", new[]{ 0.2559f, 0.3009f, 0.3378f } },
            { "ccc_cake_stand_lid",  new[]{ 0.7146f, 0.5318f, 0.7146f } },
            { "cafe_table_lamp_classic",   new[]{ 0.276f, 0.400f, 0.276f } },
            { "cafe_table_lamp_banker",    new[]{ 0.308f, 0.304f, 0.138f } },
            { "cafe_table_lamp_globe",     new[]{ 0.254f, 0.300f, 0.254f } },
            { "cafe_radio",                new[]{ 0.460f, 0.585f, 0.243f } },
            { "cafe_fortune_cookies",      new[]{ 0.765f, 0.631f, 0.765f } },
            { "ccc_carpet_green",    new[]{ 1.1318f, 0.0373f, 0.6236f } },
            { "ccc_carpet_red",      new[]{ 1.1318f, 0.0373f, 0.6236f } },
            { "ccc_cat_bed_cream",   new[]{ 1.0275f, 0.2477f, 0.5787f } },
            { "ccc_cat_bed_green",   new[]{ 1.0275f, 0.2477f, 0.5787f } },
            { "ccc_cat_bed_pink",    new[]{ 1.0275f, 0.2477f, 0.5787f } },
            { "ccc_cat_bed_blue",    new[]{ 0.8221f, 0.2496f, 0.8221f } },
            { "ccc_cat_bed_orange",  new[]{ 0.8221f, 0.2496f, 0.8221f } },
            { "ccc_cat_bed_c_pink",  new[]{ 0.7984f, 0.5802f, 1.0672f } },
            { "ccc_coffee_machine",  new[]{ 0.7380f, 0.4823f, 0.4965f } },
            { "ccc_milkshake_choco", new[]{ 0.2694f, 0.5975f, 0.2554f } },
            { "ccc_milkshake_matcha",new[]{ 0.2694f, 0.5975f, 0.2554f } },
            { "ccc_coffee_white",    new[]{ 0.2409f, 0.1412f, 0.2912f } },
            { "ccc_coffee_pack_cap",   new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_coffee_pack_matcha", new[]{ 0.2339f, 0.3935f, 0.1401f } },
            { "ccc_wooden_tray",     new[]{ 0.6398f, 0.0464f, 0.2288f } },
            { "ccc_plant_cactus2",   new[]{ 0.2216f, 0.3405f, 0.1785f } },
            { "ccc_plant_cactus3",   new[]{ 0.1785f, 0.3354f, 0.1785f } },
            { "hw_pumpkin_orange_small", new[]{ 0.6f, 0.55f, 0.6f } },
            { "hw_candle",              new[]{ 0.3009f, 0.7857f, 0.2964f } },
            { "hw_candle_melted",       new[]{ 0.3009f, 0.6314f, 0.2964f } },
            { "hw_candle_triple",       new[]{ 0.4511f, 0.7857f, 0.3509f } },
            { "hw_skull",               new[]{ 0.9176f, 0.8982f, 0.9072f } },
            { "hw_skull_candle",        new[]{ 0.9176f, 1.1873f, 0.9361f } },
            { "hw_bone_A",              new[]{ 0.7070f, 0.2761f, 0.2007f } },
            { "hw_candle_thin",         new[]{ 0.17f, 0.79f, 0.17f } },
            { "hw_bone_B",              new[]{ 0.61f, 0.17f, 0.29f } },
            { "hw_bone_C",              new[]{ 1.11f, 0.28f, 0.20f } },
            { "hw_ribcage",             new[]{ 0.85f, 0.86f, 0.75f } },
            { "hw_pumpkin_yellow_small", new[]{ 0.6f, 0.55f, 0.6f } }
        };
    }
}
