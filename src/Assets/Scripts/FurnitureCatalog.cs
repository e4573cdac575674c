/*
 * Keeps an in-memory catalog of placeable furniture that is built lazily the first time any public
 * accessor or Register runs, and indexes every entry both by id and by category. Build creates
 * both indexes, then passes each item through Add, which derives surface and on-surface placement
 * fields from category, id, mount type and grid size before storing it. Once every item exists,
 * Build attaches light settings and then descriptions by id, so those passes only reach items
 * already added. Register adds further items later through the same Add path. The lookups hand
 * back the stored FurnitureData objects themselves, so a change made through one caller is seen by
 * all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Every member is static, so there is one catalog per process. Both dictionaries stay null
    /// until the first accessor calls Build.
    /// </summary>
    public static class FurnitureCatalog
    {
        /// <summary>
        /// Returns the id index itself, not a copy. A caller that adds or removes keys here goes
        /// around Add, so byCategory and the derived placement fields are not updated for that
        /// change.
        /// </summary>
        public static Dictionary<string, FurnitureData> All
        {
            get
            {
                // This null check is the whole lazy-load guard. Build assigns items as its first
                // step, so later reads skip straight to the return.
                if (items == null) Build();
                return items;
            }
        }

        public static FurnitureData Get(string id)
        {
            // TryGetValue turns an unknown id into null rather than an exception, so callers must
            // check the result. A null id still throws ArgumentNullException from Dictionary.
            // Going through All also starts the lazy build on first use.
            return All.TryGetValue(id, out var data) ? data : null;
        }

        /// <summary>
        /// Lists are kept in the order items were added, so the result follows the order of the Add
        /// calls in Build, followed by anything registered later.
        /// </summary>
        public static List<FurnitureData> GetByCategory(FurnitureCategory cat)
        {
            // This reads the byCategory field directly rather than going through All, so it needs
            // its own lazy-build check. Without it, the first call could reach a null dictionary.
            if (items == null) Build();
            // A category with no items gets a fresh empty list that is never stored, so adding to
            // it does not change the catalog. A known category returns the catalog's own list,
            // which later Register calls keep appending to.
            return byCategory.TryGetValue(cat, out var list) ? list : new List<FurnitureData>();
        }

        /// <summary>
        /// Categories come from byCategory's keys, so this reflects what was actually added, not
        /// every value the enum declares.
        /// </summary>
        public static List<FurnitureCategory> GetCategories()
        {
            if (items == null) Build();
            // Only categories that received at least one item are keys, so an enum value with no
            // furniture is never returned. Copying the keys first leaves the dictionary unchanged
            // when the list is sorted.
            var cats = new List<FurnitureCategory>(byCategory.Keys);
            // Sort on a list of enum values uses the default comparer, which orders by underlying
            // numeric value, not by name.
            cats.Sort();
            return cats;
        }

        /// <summary>
        /// HwBench uses it to place the pelvis on the plank. With a seat top of 0.40, the vertical
        /// sit offset is 0.40 + 0.12 - 0.51 = 0.01.
        /// </summary>
        const float HardSeatPelvisAboveTop = 0.12f; // pelvis height above the top of a hard seat

        /// <summary>
        /// The id index, null until Build runs. Add writes through the indexer, so a repeated id
        /// replaces the earlier entry here instead of throwing.
        /// </summary>
        static Dictionary<string, FurnitureData> items;
        /// <summary>
        /// Per-category lists in insertion order. Add appends without looking for an existing id,
        /// so a repeated id leaves both the old and the new object in its list, while items holds
        /// only the new one.
        /// </summary>
        static Dictionary<FurnitureCategory, List<FurnitureData>> byCategory;

        // Small objects that can stand on surfaces, with the share of their tile
        // that their model covers.
        static readonly Dictionary<string, float> OnTopCoverage = new Dictionary<string, float>
        {
            { "ccc_coffee_machine", 0.7f },
            { "cafe_fortune_cookies", 0.6f },
            { "cafe_radio", 0.62f },
            { "shop_mug", 0.42f },
            // Table lamps can stand on a table, a counter or a shelf.
            { "cafe_table_lamp_classic", 0.3608f },
            { "cafe_table_lamp_banker", 0.4026f },
            { "cafe_table_lamp_globe", 0.332f },
            { "hw_pumpkin_orange_small", 0.33f },
            { "hw_candle", 0.2f },
            { "hw_candle_melted", 0.2f },
            { "hw_candle_triple", 0.3f },
            { "hw_skull", 0.36f },
            { "hw_skull_candle", 0.37f },
            { "hw_bone_A", 0.37f },
            { "hw_candle_thin", 0.113f },
            { "hw_bone_B", 0.32f },
            { "hw_bone_C", 0.58f },
            { "hw_ribcage", 0.44f },
            { "hw_pumpkin_yellow_small", 0.33f },
        };

        /// <summary>
        /// Both indexes are created afresh here, so a second run would drop everything added before
        /// it; the callers run it only while items is null. Every entry goes through Add, either
        /// directly or through a helper, and the three passes at the end look items up by id, so
        /// they must follow all the Add calls.
        /// </summary>
        static void Build()
        {
            // Both dictionaries must exist before the first Add, which writes to them without
            // checking.
            items = new Dictionary<string, FurnitureData>();
            byCategory = new Dictionary<FurnitureCategory, List<FurnitureData>>();

            // Seating
            // Bar Chair: 1x1
            Add(new FurnitureData("ccc_bar_chair", "Bar Chair", FurnitureCategory.Seating, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Chair_Bar_A", 1f, isSeat: true)
            { sitType = SitType.BarStool, sitOffset = new Vector3(0f, 0.2f, 0f), sitSeatTopHeight = 0.587f, footprintCoverage = 0.6f });
            // Bar Chair Plain variant
            Add(new FurnitureData("ccc_bar_chair_plain", "Bar Chair Plain", FurnitureCategory.Seating, 1, 1, 0.5f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Chair_Bar_Plain_A", 1f, isSeat: true)
            { sitType = SitType.BarStool, sitOffset = new Vector3(0f, 0.2f, 0f), sitSeatTopHeight = 0.587f, footprintCoverage = 0.6f });

            // 5 single-seat cozy armchair colors
            AddCozySofa("ccc_sofa_blue", "Armchair Blue", "Sofa_Single_Blue", new Color(0.3f, 0.45f, 0.65f));
            // The five armchairs differ only in id, name, child node and colour. AddCozySofa gives
            // each one the same footprint, seat height and sit offset.
            AddCozySofa("ccc_sofa_cream", "Armchair Cream", "Sofa_Single_Cream", new Color(0.9f, 0.85f, 0.75f));
            AddCozySofa("ccc_sofa_olive", "Armchair Olive", "Sofa_Single_Olive", new Color(0.5f, 0.55f, 0.35f));
            AddCozySofa("ccc_sofa_red", "Armchair Red", "Sofa_Single_Red", new Color(0.7f, 0.25f, 0.25f));
            AddCozySofa("ccc_sofa_yellow", "Armchair Yellow", "Sofa_Single_Yellow", new Color(0.9f, 0.75f, 0.3f));
            // 5 double-seat sofa colors
            AddCozySofaDouble("ccc_sofa2_blue", "Sofa Blue", "Sofa_Double_Blue", new Color(0.3f, 0.45f, 0.65f));
            // Each double sofa gets two sit points from AddCozySofaDouble, so changing seat
            // spacing there changes all five colours at once.
            AddCozySofaDouble("ccc_sofa2_cream", "Sofa Cream", "Sofa_Double_Cream", new Color(0.9f, 0.85f, 0.75f));
            AddCozySofaDouble("ccc_sofa2_olive", "Sofa Olive", "Sofa_Double_Olive", new Color(0.5f, 0.55f, 0.35f));
            AddCozySofaDouble("ccc_sofa2_red", "Sofa Red", "Sofa_Double_Red", new Color(0.7f, 0.25f, 0.25f));
            AddCozySofaDouble("ccc_sofa2_yellow", "Sofa Yellow", "Sofa_Double_Yellow", new Color(0.9f, 0.75f, 0.3f));
            // Cushions (floor seating, 5 colors)
            AddCozyCushion("ccc_cushion_blue", "Cushion Blue", "Cushion_Blue", new Color(0.3f, 0.45f, 0.65f));
            // These cushions and the folded set added later share AddCozyCushion, so all ten sit
            // at the same floor height.
            AddCozyCushion("ccc_cushion_green", "Cushion Green", "Cushion_Green", new Color(0.35f, 0.55f, 0.35f));
            AddCozyCushion("ccc_cushion_orange", "Cushion Orange", "Cushion_Orange", new Color(0.85f, 0.55f, 0.25f));
            AddCozyCushion("ccc_cushion_red", "Cushion Red", "Cushion_Red", new Color(0.7f, 0.25f, 0.25f));
            AddCozyCushion("ccc_cushion_yellow", "Cushion Yellow", "Cushion_Yellow", new Color(0.9f, 0.75f, 0.3f));

            // The Tables category sends this item into Add's first branch. Add picks its surface
            // top of 0.38 by matching this exact id.
            Add(new FurnitureData("ccc_table_short", "Cafe Table", FurnitureCategory.Tables, 1, 1, 0.35f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Table_Short", 1f, isSeat: false));
            // Add matches this id to a surface top of 0.77. The footprintCoverage set here is not
            // replaced, because Add only rewrites coverage for items that can stand on a surface.
            Add(new FurnitureData("ccc_table_tall", "Tall Table", FurnitureCategory.Tables, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Table_Tall", 1f, isSeat: false)
            { footprintCoverage = 0.8f });
            // Add gives this id a 0.72 surface top. Renaming any of the three table ids would drop
            // that table to the 0.5 fallback.
            Add(new FurnitureData("ccc_table_kitchen", "Kitchen Table", FurnitureCategory.Tables, 2, 1, 0.4f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Table_Kitchen_A", 1f, isSeat: false));
            // These bar pieces are hiddenInShop, but they still match Add's ccc_bar_ prefix test
            // and get a bar-height surface of 0.76.
            Add(new FurnitureData("ccc_bar_straight", "Bar Counter", FurnitureCategory.Kitchen, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Bar_Straight_2", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("ccc_bar_round", "Bar Round End", FurnitureCategory.Kitchen, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Bar_Round", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("ccc_bar_sink", "Bar with Sink", FurnitureCategory.Kitchen, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Bar_Straight_3_Sink", 1f, isSeat: false) { hiddenInShop = true });

            // Shelving
            Add(new FurnitureData("ccc_shelf_cascade", "Cascade Shelf", FurnitureCategory.Shelving, 3, 1, 0.6f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_A_Cascade", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.4f });
            // Wall-mounted shelving becomes a surface in Add at wallMountHeight + 0.08. This plank
            // shelf therefore tops out at 1.68, and the cascade shelf above it at 1.48.
            Add(new FurnitureData("ccc_shelf_plank", "Plank Shelf", FurnitureCategory.Shelving, 3, 1, 0.4f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_A_Plank", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.6f });
            // With a wall mount height of 1.7, Add sets this shelf's surface top to 1.78.
            Add(new FurnitureData("ccc_hanging_shelf", "Hanging Shelf", FurnitureCategory.Shelving, 2, 1, 0.5f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Hanging_Shelf_A", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.7f });

            // Plants
            Add(new FurnitureData("ccc_plant_cactus", "Cactus", FurnitureCategory.Plants, 1, 1, 0.25f, new Color(0.35f, 0.55f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Plant_Cactus_A_1", 1f, isSeat: false));
            // Add leaves this id out of its small-plant rule by name, so it never counts as a
            // small plant even though its category is Plants.
            Add(new FurnitureData("ccc_plant_hanging", "Hanging Plant", FurnitureCategory.Plants, 1, 1, 0.3f, new Color(0.3f, 0.5f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Plant_Hanging", 1f, isSeat: false));
            // This counts as a small plant in Add. If it is a one-tile floor item, it may stand on
            // surfaces, and its footprintCoverage is set to 0.42.
            Add(new FurnitureData("ccc_plant_small", "Small Plant", FurnitureCategory.Plants, 1, 1, 0.2f, new Color(0.35f, 0.55f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Plant_SmallPot_A", 1f, isSeat: false));
            // Add leaves this id out of the small-plant rule by name, like the hanging plant and
            // the monstera.
            Add(new FurnitureData("ccc_plant_bush", "Plant Bush", FurnitureCategory.Plants, 1, 1, 0.35f, new Color(0.3f, 0.5f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Plant_Bush_Square", 1f, isSeat: false));

            // Decoration
            Add(new FurnitureData("ccc_cupcake_pink", "Cupcake Pink", FurnitureCategory.Decoration, 1, 1, 0.08f, new Color(0.9f, 0.6f, 0.7f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Cupcake_Bubblegum", 1f, isSeat: false));
            // Decoration items fall under Add's short-decoration rule when their spriteHeight is
            // at most 0.25. Those that also pass the floor and one-tile checks can stand on
            // surfaces, with coverage 0.42.
            Add(new FurnitureData("ccc_cupcake_choco", "Cupcake Chocolate", FurnitureCategory.Decoration, 1, 1, 0.08f, new Color(0.5f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Cupcake_ChocolateOrange", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cupcake_matcha", "Cupcake Matcha", FurnitureCategory.Decoration, 1, 1, 0.08f, new Color(0.65f, 0.75f, 0.45f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Cupcake_LemonMatcha", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cupcake_red", "Cupcake Red Velvet", FurnitureCategory.Decoration, 1, 1, 0.08f, new Color(0.7f, 0.25f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Cupcake_RedVelvet", 1f, isSeat: false));
            // The short-decoration test uses <=, so a spriteHeight of exactly 0.25 still
            // qualifies.
            Add(new FurnitureData("ccc_cupcake_stand", "Cupcake Stand", FurnitureCategory.Decoration, 1, 1, 0.25f, new Color(0.85f, 0.8f, 0.75f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "CupcakeStand", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_blue", "Coffee Cup Blue", FurnitureCategory.Decoration, 1, 1, 0.1f, new Color(0.3f, 0.45f, 0.65f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "CupCoffee_Blue", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_orange", "Coffee Cup Orange", FurnitureCategory.Decoration, 1, 1, 0.1f, new Color(0.85f, 0.55f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "CupCoffee_Orange", 1f, isSeat: false));
            Add(new FurnitureData("ccc_milkshake", "Milkshake", FurnitureCategory.Decoration, 1, 1, 0.15f, new Color(0.85f, 0.6f, 0.7f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Food_Milkshake_Strawberry", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack", "Coffee Pack", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.35f, 0.25f, 0.2f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Black", 1f, isSeat: false));
            Add(new FurnitureData("ccc_tray", "Serving Tray", FurnitureCategory.Decoration, 1, 1, 0.1f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Food_Tray_A", 1f, isSeat: false));
            // Bins are Decoration as well, so whether they can stand on a surface depends only on
            // spriteHeight and the floor and one-tile checks in Add.
            Add(new FurnitureData("ccc_bin_wood", "Wooden Bin", FurnitureCategory.Decoration, 1, 1, 0.4f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Wooden_A", 1f, isSeat: false));
            Add(new FurnitureData("ccc_bin_can", "Trash Can", FurnitureCategory.Decoration, 1, 1, 0.35f, new Color(0.4f, 0.4f, 0.45f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Can_A", 1f, isSeat: false));
            Add(new FurnitureData("ccc_bin_wood_orange", "Bin Cupboard Orange", FurnitureCategory.Decoration, 1, 1, 0.4f, new Color(0.85f, 0.55f, 0.2f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Wooden_B", 1f, isSeat: false));
            Add(new FurnitureData("ccc_bin_wood_teal", "Bin Cupboard Teal", FurnitureCategory.Decoration, 1, 1, 0.4f, new Color(0.25f, 0.55f, 0.55f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Wooden_C", 1f, isSeat: false));
            Add(new FurnitureData("ccc_bin_can_orange", "Trash Can Orange", FurnitureCategory.Decoration, 1, 1, 0.35f, new Color(0.85f, 0.55f, 0.2f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Can_B", 1f, isSeat: false));
            Add(new FurnitureData("ccc_bin_can_teal", "Trash Can Teal", FurnitureCategory.Decoration, 1, 1, 0.35f, new Color(0.25f, 0.55f, 0.55f),
                "Furniture3D/CozyCatCafe/Furniture", "Bin_Can_C", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cashier", "Cash Register", FurnitureCategory.Decoration, 1, 1, 0.25f, new Color(0.8f, 0.25f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "ComputerCashier_A", 1f, isSeat: false));
            // This colour variant and the one above are separate ids, each with its own
            // category-list entry.
            Add(new FurnitureData("ccc_cashier_blue", "Cash Register Blue", FurnitureCategory.Decoration, 1, 1, 0.25f, new Color(0.25f, 0.45f, 0.75f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "ComputerCashier_B", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack_cream", "Coffee Pack Cream", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.9f, 0.82f, 0.7f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Cream", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack_espresso", "Coffee Pack Espresso", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.35f, 0.22f, 0.15f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Espresso", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack_strawberry", "Coffee Pack Strawberry", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.9f, 0.45f, 0.5f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Strawberry", 1f, isSeat: false));
            Add(new FurnitureData("ccc_paper_cups", "Paper Cup Stack", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.92f, 0.9f, 0.85f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "PaperCup_Stack_A", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cups_trio", "Stack of Cups", FurnitureCategory.Decoration, 1, 1, 0.1f, new Color(0.6f, 0.75f, 0.85f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_Cups_1", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cake_stand_lid", "Cake Dome", FurnitureCategory.Decoration, 1, 1, 0.2f, new Color(0.9f, 0.9f, 0.95f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CupcakeStand_Lid", 1f, isSeat: false));
            // This planter is not one of the three ids Add excludes by name. Whether it can stand
            // on a surface therefore depends only on Add's floor-mount and one-tile checks.
            Add(new FurnitureData("ccc_plant_bush_long", "Long Planter", FurnitureCategory.Plants, 2, 1, 0.35f, new Color(0.3f, 0.5f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Plant_Bush_Long", 1f, isSeat: false));
            // With a wall mount height of 1.5, Add sets this shelf's surface top to 1.58.
            Add(new FurnitureData("ccc_shelf_box", "Wall Box Shelf", FurnitureCategory.Shelving, 1, 1, 0.3f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_B_Square", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.5f });
            // With a wall mount height of 1.3, Add sets this shelf's surface top to 1.38.
            Add(new FurnitureData("ccc_shelf_c_stack", "Shelf C Stack", FurnitureCategory.Shelving, 2, 1, 0.6f, new Color(0.45f, 0.3f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_C_Stack", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.3f });
            // With a wall mount height of 1.4, Add sets this shelf's surface top to 1.48.
            Add(new FurnitureData("ccc_shelf_c_rect", "Shelf C Rectangle", FurnitureCategory.Shelving, 2, 1, 0.5f, new Color(0.45f, 0.3f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_C_Rectangle", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.4f });
            // This id starts with ccc_bar_, so Add gives it the 0.76 bar surface like the other
            // hidden bar pieces.
            Add(new FurnitureData("ccc_bar_end_flat", "Bar End Flat", FurnitureCategory.Kitchen, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Bar_End_Flat", 1f, isSeat: false) { hiddenInShop = true });
            // This id already matches the ccc_bar_ prefix. It gets a 0.76 surface top.
            Add(new FurnitureData("ccc_bar_single", "Bar Single", FurnitureCategory.Kitchen, 1, 1, 0.5f, new Color(0.45f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Bar_Straight_1", 1f, isSeat: false) { hiddenInShop = true });

            // Modular bar kit.
            Add(new FurnitureData("bar_kit_straight", "Bar Kit Straight", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_straight", 1f, isSeat: false) { hiddenInShop = true });
            // Every id starting with bar_kit_ shares one prefix test in Add and gets a 0.76
            // surface top, whatever its model.
            Add(new FurnitureData("bar_kit_straight_sink", "Bar Kit Straight with Sink", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_straight_sink", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("bar_kit_end_flat", "Bar Kit End (Flat)", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_end_flat", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("bar_kit_end_round", "Bar Kit End (Rounded)", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_end_round", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("bar_kit_corner_outer", "Bar Kit Corner (Outer L)", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_corner_outer", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("bar_kit_corner_inner", "Bar Kit Corner (Inner)", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_corner_inner", 1f, isSeat: false) { hiddenInShop = true });
            Add(new FurnitureData("bar_kit_single", "Bar Kit Single", FurnitureCategory.Kitchen, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "BarKit/bar_kit_single", 1f, isSeat: false) { hiddenInShop = true });

            // Counter package.
            // 0.78 tall counters.
            Add(new FurnitureData("counter_straight", "Counter", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_straight", 1f, isSeat: false));
            // Add's counter rule lists counter_straight and counter_straight_shelf by id, plus the
            // counter_end_ and counter_corner_ prefixes. This sink piece matches none of them, and
            // the same goes for the display, register and flap pieces, so Add gives none of the
            // four a surface.
            Add(new FurnitureData("counter_straight_sink", "Counter with Sink", FurnitureCategory.Kitchen, 1, 1, 0.99f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_straight_sink", 1f, isSeat: false));
            // This is listed by id in Add, so it gets the 0.78 counter surface top.
            Add(new FurnitureData("counter_straight_shelf", "Counter with Shelf", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_straight_shelf", 1f, isSeat: false));
            // The counter_end_ prefix test in Add covers both the flat and the rounded end.
            Add(new FurnitureData("counter_end_flat", "Counter End (Flat)", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_end_flat", 1f, isSeat: false));
            Add(new FurnitureData("counter_end_round", "Counter End (Rounded)", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_end_round", 1f, isSeat: false));
            // The counter_corner_ prefix test in Add covers both the outer and the inner corner.
            Add(new FurnitureData("counter_corner_outer", "Counter Corner (Outer)", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_corner_outer", 1f, isSeat: false));
            Add(new FurnitureData("counter_corner_inner", "Counter Corner (Inner)", FurnitureCategory.Kitchen, 1, 1, 0.78f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_corner_inner", 1f, isSeat: false));
            Add(new FurnitureData("counter_display", "Counter with Glass Display", FurnitureCategory.Kitchen, 1, 1, 1.114f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_display", 1f, isSeat: false));
            Add(new FurnitureData("counter_register", "Counter with Cash Register", FurnitureCategory.Kitchen, 1, 1, 1.11f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_register", 1f, isSeat: false));
            // This is the only counter given isWalkThrough. Because its id is not in Add's counter
            // rule, it does not act as a surface.
            Add(new FurnitureData("counter_flap", "Counter Door", FurnitureCategory.Kitchen, 1, 1, 0.7945f,
                new Color(0.52f, 0.44f, 0.18f), "Counter/counter_flap", 1f, isSeat: false, isWalkThrough: true));
        
            // Cafe package.
            Add(new FurnitureData("cafe_espresso", "Espresso Machine Counter", FurnitureCategory.Kitchen, 1, 1, 1.085f,
                new Color(0.69f, 0.59f, 0.44f), "CafeItems/cafe_espresso", 1f, isSeat: false) { hiddenInShop = true });
            // Anchor for the barista who greets guests.
            // The barista stands on its tile, which people can walk over.
            Add(new FurnitureData("bot_barista_station", "Barista", FurnitureCategory.Kitchen, 1, 1, 0.025f,
                new Color(0.8f, 0.6f, 0.22f), "CafeItems/barista_marker", 1f) { canWalkOver = true, footprintCoverage = 0.6f });
            // A coffee cart: guests walk up and take free coffee.
            Add(new FurnitureData("cafe_espresso_cart", "Coffee Cart", FurnitureCategory.Kitchen, 1, 1, 1.0f,
                new Color(0.8f, 0.45f, 0.22f), "CafeItems/cafe_espresso_cart", 1f, isSeat: false) { footprintCoverage = 0.9f });
            // For ids starting with cafe_, Add copies spriteHeight into surfaceTopHeight instead
            // of using the 0.76 bar default. The work surface therefore follows this item's own
            // height value.
            Add(new FurnitureData("cafe_pastry", "Pastry Display Counter", FurnitureCategory.Kitchen, 1, 1, 1.132f,
                new Color(0.69f, 0.59f, 0.44f), "CafeItems/cafe_pastry", 1f, isSeat: false) { hiddenInShop = true });
            // This table is in the Tables category but is not matched by id in Add, so it falls to
            // the 0.5 default surface top.
            Add(new FurnitureData("cafe_table_round", "Round Cafe Table", FurnitureCategory.Tables, 1, 1, 0.5f,
                new Color(0.69f, 0.59f, 0.44f), "CafeItems/cafe_table_round", 1f, isSeat: false));
            // A chair sits a visitor upright. Its pelvis offset lifts
            // them onto the chair shell.
            Add(new FurnitureData("cafe_chair", "Cafe Chair", FurnitureCategory.Seating, 1, 1, 0.78f,
                new Color(0.88f, 0.82f, 0.72f), "CafeItems/cafe_chair", 1f, isSeat: true) {
                sitType = SitType.Sofa, sitOffset = new Vector3(0f, 0.050000012f, 0f), sitSeatTopHeight = 0.44f });
            // The cafe chair and this armchair both use SitType.Sofa, with seat tops of 0.44 and
            // 0.35. Their vertical sit offsets have opposite signs: +0.05 for the chair and -0.16
            // here.
            Add(new FurnitureData("cafe_armchair", "Cozy Armchair", FurnitureCategory.Seating, 1, 1, 0.62f,
                new Color(0.66f, 0.32f, 0.24f), "CafeItems/cafe_armchair", 1f, isSeat: true) {
                sitType = SitType.Sofa, sitOffset = new Vector3(0f, -0.16f, 0f), sitSeatTopHeight = 0.35f });
            // The bench is built into a variable first so that its extra seat can be set before
            // Add stores it. The 0.9 extra offset is twice the -0.45 first-seat x, the same ratio
            // as the double sofa's 0.72 and -0.36.
            var booth = new FurnitureData("cafe_booth_bench", "Booth Bench", FurnitureCategory.Seating, 2, 1, 0.88f,
                new Color(0.66f, 0.32f, 0.24f), "CafeItems/cafe_booth_bench", 1f, isSeat: true) {
                sitType = SitType.Sofa, sitOffset = new Vector3(-0.45f, -0.0499999821f, 0f), sitSeatTopHeight = 0.34f };
            booth.additionalSeatOffsets = new Vector3[] { new Vector3(0.9f, 0f, 0f) };
            Add(booth);
            // Add leaves this id out of the small-plant rule by name, so this plant never stands
            // on a surface.
            Add(new FurnitureData("cafe_monstera", "Big Monstera", FurnitureCategory.Plants, 1, 1, 1.3f,
                new Color(0.23f, 0.42f, 0.21f), "CafeItems/cafe_monstera", 1f, isSeat: false));

            // Lighting
            Add(new FurnitureData("cafe_floor_lamp", "Warm Floor Lamp", FurnitureCategory.Lighting, 1, 1, 1.55f,
                new Color(0.98f, 0.87f, 0.66f), "CafeItems/cafe_floor_lamp", 1f, isSeat: false)
            { footprintCoverage = 0.5725f });
            // This lamp reuses the floor-lamp model path with its own colour. SetLightSources adds
            // shadeTint and dayTint to its light. Its description is set here, and SetDescriptions
            // never writes to this id.
            Add(new FurnitureData("founder_lamp", "Founder's Lamp", FurnitureCategory.Lighting, 1, 1, 1.55f,
                new Color(1f, 0.8f, 0.3f), "CafeItems/cafe_floor_lamp", 1f, isSeat: false)
            { footprintCoverage = 0.5725f,
              description = "A gold floor lamp for the first 500 players of NorsaVia. It cannot be traded." });
            // A measured footprint coverage is set here. Add keeps it, because a Lighting item not
            // listed in OnTopCoverage never qualifies to stand on a surface.
            Add(new FurnitureData("cafe_floor_lamp_tripod", "Tripod Floor Lamp", FurnitureCategory.Lighting, 1, 1, 1.44f,
                new Color(0.94f, 0.88f, 0.74f), "CafeItems/cafe_floor_lamp_tripod", 1f, isSeat: false)
            { footprintCoverage = 0.7085f });
            Add(new FurnitureData("cafe_floor_lamp_arc", "Arc Floor Lamp", FurnitureCategory.Lighting, 1, 1, 1.53f,
                new Color(0.8f, 0.77f, 0.71f), "CafeItems/cafe_floor_lamp_arc", 1f, isSeat: false)
            { footprintCoverage = 0.9059f });
            // This id is listed in OnTopCoverage, so Add lets this Lighting item stand on a
            // surface with coverage 0.3608. Neither the small-plant nor the short-decoration rule
            // covers the Lighting category.
            Add(new FurnitureData("cafe_table_lamp_classic", "Table Lamp", FurnitureCategory.Lighting, 1, 1, 0.4f,
                new Color(0.24f, 0.43f, 0.42f), "CafeItems/cafe_table_lamp_classic", 1f, isSeat: false));
            // The banker lamp is listed in OnTopCoverage at 0.4026. The globe lamp below is listed
            // at 0.332.
            Add(new FurnitureData("cafe_table_lamp_banker", "Banker's Lamp", FurnitureCategory.Lighting, 1, 1, 0.3f,
                new Color(0.2f, 0.62f, 0.36f), "CafeItems/cafe_table_lamp_banker", 1f, isSeat: false));
            Add(new FurnitureData("cafe_table_lamp_globe", "Mushroom Lamp", FurnitureCategory.Lighting, 1, 1, 0.3f,
                new Color(0.96f, 0.93f, 0.85f), "CafeItems/cafe_table_lamp_globe", 1f, isSeat: false));
            // Cat Tree: a still decoration.
            Add(new FurnitureData("cafe_cat_tree", "Cat Tree", FurnitureCategory.Decoration, 1, 1, 1.365f,
                new Color(0.88f, 0.82f, 0.72f), "CafeItems/cafe_cat_tree", 1f, isSeat: false));
            // Record Player: the model is stretched to fit its tile.
            Add(new FurnitureData("cafe_record_player", "Record Player", FurnitureCategory.Electronics, 1, 1, 0.5f,
                new Color(0.93f, 0.86f, 0.7f), "CafeItems/cafe_record_player", 1f, isSeat: false)
            { modelStretch = new Vector3(1f, 1.37f, 1.3f) });
            // The jukebox is hiddenInShop but is still indexed, so Get and GetByCategory return
            // it.
            Add(new FurnitureData("cafe_jukebox", "Room Jukebox", FurnitureCategory.Electronics, 1, 1, 1.42f,
                new Color(0.45f, 0.3f, 0.17f), "CafeItems/cafe_jukebox", 1f, isSeat: false) { hiddenInShop = true });
            // Radio: a small receiver for internet radio stations.
            Add(new FurnitureData("cafe_radio", "Radio", FurnitureCategory.Electronics, 1, 1, 0.585f,
                new Color(0.45f, 0.3f, 0.17f), "CafeItems/cafe_radio2", 1f, isSeat: false));
            // Teleporter: the player picks the room it takes people to.
            Add(new FurnitureData("cafe_teleporter", "Teleporter", FurnitureCategory.Electronics, 1, 1, 0.075f,
                new Color(0.3f, 0.8f, 0.9f), "CafeItems/cafe_teleporter", 1f, isSeat: false)
            { canWalkOver = true });
            // Fortune Cookies: each visitor can take one a day.
            Add(new FurnitureData("cafe_fortune_cookies", "Fortune Cookies", FurnitureCategory.Decoration, 1, 1, 0.26f,
                new Color(0.93f, 0.71f, 0.36f), "CafeItems/cafe_fortune_cookies", 1f, isSeat: false));
            // This is the only entry here that sets group. SetDescriptions gives it text later.
            Add(new FurnitureData("cafe_vending_machine", "Snack Machine", FurnitureCategory.Decoration, 1, 1, 1.3f,
                new Color(0.51f, 0.79f, 0.85f), "CafeItems/cafe_vending_machine", 1f, isSeat: false) { group = "Special" });

            // Project pieces: a stand for a player's project and a board for questions.
            Add(new FurnitureData("project_stand", "Project Stand", FurnitureCategory.Decoration, 1, 1, 1.345f,
                new Color(0.69f, 0.59f, 0.44f), "Showcase/project_stand", 1f, isSeat: false));
            // This board is wall-mounted but is WallArt, not Shelving. Add's wall-shelf surface
            // rule therefore does not apply to it.
            Add(new FurnitureData("qa_board", "Q&A Board", FurnitureCategory.WallArt, 1, 1, 0.56f,
                new Color(0.69f, 0.59f, 0.44f), "Showcase/qa_board", 1f, isSeat: false) { mountType = FurnitureMountType.Wall, wallMountHeight = 0.95f });

            // Arcade cabinet, kept out of the shop catalogue.
            Add(new FurnitureData("shop_arcade_cabinet", "Retro Arcade", FurnitureCategory.Electronics, 1, 1, 1.55f,
                new Color(0.2f, 0.35f, 0.6f), "Showcase/arcade_cabinet", 1f, isSeat: false)
            { isGameCabinet = true, hiddenInShop = true });

            // Picture and video displays
            Add(new FurnitureData("display_poster_s", "Picture Display (small)", FurnitureCategory.WallArt, 1, 1, 0.46f,
                new Color(0.69f, 0.59f, 0.44f), "Display/display_poster_s", 1f, isSeat: false) { mountType = FurnitureMountType.Wall, wallMountHeight = 1.05f });
            // The three picture displays share one description in SetDescriptions and differ in
            // width and wall mount height.
            Add(new FurnitureData("display_poster_m", "Picture Display", FurnitureCategory.WallArt, 2, 1, 0.62f,
                new Color(0.69f, 0.59f, 0.44f), "Display/display_poster_m", 1f, isSeat: false) { mountType = FurnitureMountType.Wall, wallMountHeight = 0.98f });
            Add(new FurnitureData("display_poster_l", "Picture Display (large)", FurnitureCategory.WallArt, 3, 1, 0.78f,
                new Color(0.69f, 0.59f, 0.44f), "Display/display_poster_l", 1f, isSeat: false) { mountType = FurnitureMountType.Wall, wallMountHeight = 0.90f });
            Add(new FurnitureData("display_tv_wall", "Video Display", FurnitureCategory.WallArt, 2, 1, 0.72f,
                new Color(0.30f, 0.31f, 0.34f), "Display/display_tv_wall", 1f, isSeat: false) { mountType = FurnitureMountType.Wall, wallMountHeight = 0.95f });
            Add(new FurnitureData("display_ad_stand", "Picture Stand", FurnitureCategory.Decoration, 1, 1, 1.345f,
                new Color(0.69f, 0.59f, 0.44f), "Display/display_ad_stand", 1f, isSeat: false));
            // This banner is hiddenInShop, yet SetDescriptions still gives it a description.
            Add(new FurnitureData("display_banner", "Standing Banner", FurnitureCategory.Decoration, 1, 1, 1.58f,
                new Color(0.30f, 0.34f, 0.40f), "Display/display_banner", 1f, isSeat: false) { hiddenInShop = true });
            // New batch
            Add(new FurnitureData("ccc_blackboard_large", "Blackboard Large", FurnitureCategory.WallArt, 3, 1, 0.6f, new Color(0.15f, 0.15f, 0.15f),
                "Furniture3D/CozyCatCafe/Furniture", "Blackboard_Large", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 0.9f });
            // The large and vertical blackboards share wallMountHeight 0.9. They are WallArt, so
            // neither becomes a surface.
            Add(new FurnitureData("ccc_blackboard_vert", "Blackboard Vertical", FurnitureCategory.WallArt, 2, 1, 0.7f, new Color(0.15f, 0.15f, 0.15f),
                "Furniture3D/CozyCatCafe/Furniture", "Blackboard_Large_Vertical", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 0.9f });
            Add(new FurnitureData("ccc_blackboard_small", "Blackboard Small", FurnitureCategory.WallArt, 1, 1, 0.98f, new Color(0.15f, 0.15f, 0.15f),
                "Furniture3D/CozyCatCafe/Furniture", "Blackboard_Small", 1f, isSeat: false));
            // This id matches Add's ccc_cake_display prefix, as does the large variant, so both
            // get a 0.76 surface top.
            Add(new FurnitureData("ccc_cake_display", "Cake Display", FurnitureCategory.Kitchen, 2, 1, 0.35f, new Color(0.85f, 0.8f, 0.75f),
                "Furniture3D/CozyCatCafe/Furniture", "Cake_Display_A", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cake_display_large", "Cake Display Large", FurnitureCategory.Kitchen, 2, 1, 0.4f, new Color(0.85f, 0.8f, 0.75f),
                "Furniture3D/CozyCatCafe/Furniture", "Cake_Display_Large_A", 1f, isSeat: false));
            // The carpets set canWalkOver, like the barista marker and the teleporter.
            Add(new FurnitureData("ccc_carpet_large", "Carpet Large", FurnitureCategory.Decoration, 3, 3, 0.02f, new Color(0.5f, 0.35f, 0.55f),
                "Furniture3D/CozyCatCafe/Furniture", "Carpet_Large_Purple", 1f, isSeat: false) { canWalkOver = true });
            Add(new FurnitureData("ccc_carpet_rect", "Carpet Rectangle", FurnitureCategory.Decoration, 2, 1, 0.02f, new Color(0.85f, 0.75f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Carpet_Rectangle_Yellow", 1f, isSeat: false) { canWalkOver = true });
            Add(new FurnitureData("ccc_carpet_cream", "Carpet Small Cream", FurnitureCategory.Decoration, 2, 1, 0.02f, new Color(0.9f, 0.85f, 0.75f),
                "Furniture3D/CozyCatCafe/Furniture", "Carpet_Small_Cream", 1f, isSeat: false) { canWalkOver = true });
            Add(new FurnitureData("ccc_carpet_green", "Carpet Small Green", FurnitureCategory.Decoration, 1, 1, 0.02f, new Color(0.35f, 0.55f, 0.35f),
                "Furniture3D/CozyCatCafe/Furniture", "Carpet_Small_Green", 1f, isSeat: false) { canWalkOver = true });
            Add(new FurnitureData("ccc_carpet_red", "Carpet Small Red", FurnitureCategory.Decoration, 1, 1, 0.02f, new Color(0.7f, 0.25f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Carpet_Small_Red", 1f, isSeat: false) { canWalkOver = true });
            // Cat beds
            Add(new FurnitureData("ccc_cat_bed_cream", "Cat Bed Cream", FurnitureCategory.Decoration, 1, 1, 0.2f, new Color(0.9f, 0.85f, 0.75f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_A_Cream", 1f, isSeat: true)
            { sitType = SitType.Floor, sitOffset = new Vector3(0f, 0.15f, 0f) });
            // The cat beds in this group set isSeat with SitType.Floor and a 0.15 vertical sit
            // offset.
            Add(new FurnitureData("ccc_cat_bed_green", "Cat Bed Green", FurnitureCategory.Decoration, 1, 1, 0.2f, new Color(0.35f, 0.55f, 0.35f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_A_Green", 1f, isSeat: true)
            { sitType = SitType.Floor, sitOffset = new Vector3(0f, 0.15f, 0f) });
            Add(new FurnitureData("ccc_cat_bed_pink", "Cat Bed Pink", FurnitureCategory.Decoration, 1, 1, 0.2f, new Color(0.85f, 0.6f, 0.65f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_A_Pink", 1f, isSeat: true)
            { sitType = SitType.Floor, sitOffset = new Vector3(0f, 0.15f, 0f) });
            Add(new FurnitureData("ccc_cat_bed_blue", "Cat Bed Blue", FurnitureCategory.Decoration, 1, 1, 0.25f, new Color(0.3f, 0.45f, 0.65f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_B_Blue", 1f, isSeat: false) { sitOffset = new Vector3(0f, 0.15f, 0f) });
            // The pets, notes, photo and room slot use the constructor form without a model path.
            // SetDescriptions gives the pets, the note pads and the room slot their text.
            Add(new FurnitureData("pet_dog", "Dog", FurnitureCategory.Decoration, 1, 1, 0.5f, new Color(0.85f, 0.6f, 0.3f), isSeat: false));
            Add(new FurnitureData("pet_cat", "Cat", FurnitureCategory.Decoration, 1, 1, 0.5f, new Color(0.95f, 0.9f, 0.8f), isSeat: false));
            Add(new FurnitureData("pet_hedgehog", "Hedgehog", FurnitureCategory.Decoration, 1, 1, 0.4f, new Color(0.5f, 0.35f, 0.25f), isSeat: false));
            Add(new FurnitureData("pet_snake", "Snake", FurnitureCategory.Decoration, 1, 1, 0.5f, new Color(0.52f, 0.57f, 0.12f), isSeat: false));
            Add(new FurnitureData("pet_owl", "Owl", FurnitureCategory.Decoration, 1, 1, 0.5f, new Color(0.55f, 0.40f, 0.27f), isSeat: false));
            Add(new FurnitureData("pet_capybara", "Capybara", FurnitureCategory.Decoration, 1, 1, 0.5f, new Color(0.8f, 0.58f, 0.36f), isSeat: false));
            // The sticky note, the photo and the note pads are WallArt without an explicit
            // mountType, so Add's rules decide their surface behaviour from whatever mount type
            // the constructor leaves.
            Add(new FurnitureData("sticky_note", "Sticky Note", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.98f, 0.89f, 0.47f), isSeat: false));
            Add(new FurnitureData("wall_photo", "Photo", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.95f, 0.95f, 0.93f), isSeat: false));
            Add(new FurnitureData("note_pad_5", "5 Sticky Notes", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.98f, 0.89f, 0.47f), isSeat: false));
            Add(new FurnitureData("note_pad_10", "10 Sticky Notes", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.98f, 0.89f, 0.47f), isSeat: false));
            Add(new FurnitureData("note_pad_20", "20 Sticky Notes", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.98f, 0.89f, 0.47f), isSeat: false));
            // The extra room slot is catalogued like furniture, so Get and GetByCategory return it
            // alongside real pieces.
            Add(new FurnitureData("room_slot", "Extra room", FurnitureCategory.WallArt, 1, 1, 0.1f, new Color(0.8f, 0.58f, 0.36f), isSeat: false));
            // Orange and Pink beds (B and C).
            Add(new FurnitureData("ccc_cat_bed_orange", "Cat Bed Orange", FurnitureCategory.Decoration, 1, 1, 0.25f, new Color(0.85f, 0.55f, 0.25f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_B_Orange", 1f, isSeat: false) { sitOffset = new Vector3(0f, 0.15f, 0f) });
            Add(new FurnitureData("ccc_cat_bed_c_pink", "Cat Bed Round Pink", FurnitureCategory.Decoration, 1, 1, 0.2f, new Color(0.85f, 0.6f, 0.65f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Bed_C_Pink", 1f, isSeat: false) { sitOffset = new Vector3(0f, 0.15f, 0f) });
            // The two cat climbers differ only in id, name, colour and model node.
            Add(new FurnitureData("ccc_cat_climber_blue", "Cat Climber Blue", FurnitureCategory.Decoration, 2, 2, 0.8f, new Color(0.3f, 0.45f, 0.65f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Climber_A_Blue", 1f, isSeat: false));
            Add(new FurnitureData("ccc_cat_climber_cream", "Cat Climber Cream", FurnitureCategory.Decoration, 2, 2, 0.8f, new Color(0.9f, 0.85f, 0.75f),
                "Furniture3D/CozyCatCafe/Furniture", "Cat_Climber_A_Cream", 1f, isSeat: false));
            // Folded versions of all 5 cushion colours.
            AddCozyCushion("ccc_cushion_f_blue", "Folded Cushion Blue", "Cushion_Folded_Blue", new Color(0.3f, 0.45f, 0.65f));
            // The folded cushions reuse AddCozyCushion, so they sit exactly like the flat ones.
            AddCozyCushion("ccc_cushion_f_green", "Folded Cushion Green", "Cushion_Folded_Green", new Color(0.35f, 0.55f, 0.35f));
            AddCozyCushion("ccc_cushion_f_orange", "Folded Cushion Orange", "Cushion_Folded_Orange", new Color(0.85f, 0.55f, 0.25f));
            AddCozyCushion("ccc_cushion_f_red", "Folded Cushion Red", "Cushion_Folded_Red", new Color(0.7f, 0.25f, 0.25f));
            AddCozyCushion("ccc_cushion_f_yellow", "Folded Cushion Yellow", "Cushion_Folded_Yellow", new Color(0.9f, 0.75f, 0.3f));
            // Shelf B patterns, wall-mounted
            Add(new FurnitureData("ccc_shelf_b_cascade", "Shelf B Cascade", FurnitureCategory.Shelving, 3, 1, 0.6f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_B_Cascade", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.4f });
            // With a wall mount height of 1.4, Add sets this shelf's surface top to 1.48.
            Add(new FurnitureData("ccc_shelf_b_rect", "Shelf B Rectangle", FurnitureCategory.Shelving, 2, 1, 0.5f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_B_Rectangle", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.4f });
            // With a wall mount height of 1.5, Add sets this shelf's surface top to 1.58.
            Add(new FurnitureData("ccc_shelf_b_stack", "Shelf B Stack", FurnitureCategory.Shelving, 2, 1, 0.6f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Furniture", "Shelf_B_Stack", 1f, isSeat: false)
            { mountType = FurnitureMountType.Wall, wallMountHeight = 1.5f });


            // New standalone additions
            Add(new FurnitureData("ccc_coffee_machine", "Coffee Machine", FurnitureCategory.Kitchen, 1, 1, 0.35f, new Color(0.2f, 0.2f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Coffe_Machine", 1f, isSeat: false));
            // The milkshake variants are Decoration, so Add's short-decoration test applies to
            // each of them.
            Add(new FurnitureData("ccc_milkshake_choco", "Milkshake Chocolate", FurnitureCategory.Decoration, 1, 1, 0.15f, new Color(0.5f, 0.35f, 0.25f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Food_Milkshake_Chocolate", 1f, isSeat: false));
            Add(new FurnitureData("ccc_milkshake_matcha", "Milkshake Matcha", FurnitureCategory.Decoration, 1, 1, 0.15f, new Color(0.65f, 0.75f, 0.45f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Food_Milkshake_Matcha", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_white", "Coffee Cup White", FurnitureCategory.Decoration, 1, 1, 0.1f, new Color(0.95f, 0.95f, 0.9f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "CupCoffee_White", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack_cap", "Coffee Pack Cappuccino", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.6f, 0.45f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Cappuccino", 1f, isSeat: false));
            Add(new FurnitureData("ccc_coffee_pack_matcha", "Coffee Pack Matcha", FurnitureCategory.Decoration, 1, 1, HardSeatPelvisAboveTop, new Color(0.65f, 0.75f, 0.45f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_CoffeePack_Matcha", 1f, isSeat: false));
            Add(new FurnitureData("ccc_wooden_tray", "Wooden Tray", FurnitureCategory.Decoration, 1, 1, 0.08f, new Color(0.5f, 0.4f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Deco_Wooden_Tray_A", 1f, isSeat: false));
            // The cactus variants are small plants in Add's terms, so they get coverage 0.42 when
            // they can stand on a surface.
            Add(new FurnitureData("ccc_plant_cactus2", "Cactus 2", FurnitureCategory.Plants, 1, 1, 0.25f, new Color(0.35f, 0.55f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Plant_Cactus_A_2", 1f, isSeat: false));
            Add(new FurnitureData("ccc_plant_cactus3", "Cactus 3", FurnitureCategory.Plants, 1, 1, 0.25f, new Color(0.35f, 0.55f, 0.3f),
                "Furniture3D/CozyCatCafe/Food_and_Deco", "Plant_Cactus_A_3", 1f, isSeat: false));

            // This must run before the two passes below. Many light entries and the hw_
            // description loop look up ids that only this call adds.
            AddHalloween();
            // This must run before SetDescriptions, because that pass picks the longer Halloween
            // text only for items whose lightSource is already set.
            SetLightSources();
            // This runs last, so its text covers every item added above. Items added through
            // Register after the build are not covered.
            SetDescriptions();
        }

        /// <summary>
        /// Attaches a LightSource to lamps, candles and lanterns by id. Table lamps get about a
        /// quarter of the floor lamps' intensity (0.5 to 0.55 against 2.0 to 2.24) and a shorter
        /// range (1.9 to 2.1 against 3.4 to 3.6). Only the Halloween pieces set flicker.
        /// </summary>
        static void SetLightSources()
        {
            // An id that is not in items is skipped silently, so renaming an item without changing
            // it here leaves that item with no light. The stored object is changed in place, and
            // no entry is added.
            void Light(string id, LightSource source) { if (items.TryGetValue(id, out var d)) d.lightSource = source; }

            // A shared palette: warm for electric lamps and the lanterns, flame for the candles,
            // and lantern for the orange jack-o'-lantern.
            var warm = new Color(1f, 0.78f, 0.45f);
            var flame = new Color(1f, 0.62f, 0.28f);
            var lantern = new Color(1f, 0.5f, 0.16f);

            // Floor lamps light a wide area with warm light.
            Light("cafe_floor_lamp", new LightSource { color = warm, rangeTiles = 3.6f, intensity = 2.24f, bulbHeight = 0.88f, poolTiles = 2.2f, poolStrength = 0.55f, glowTiles = 1.0f, glowStrength = 0.75f, shadeGlow = 2.5f });
            // This uses the same range, intensity, pool, glow and shade-glow numbers as
            // cafe_floor_lamp and adds a shadeTint and a dayTint of its own.
            Light("founder_lamp", new LightSource { color = new Color(1f, 0.80f, 0.36f), rangeTiles = 3.6f, intensity = 2.24f, bulbHeight = 0.88f, poolTiles = 2.2f, poolStrength = 0.55f, glowTiles = 1.0f, glowStrength = 0.75f, shadeGlow = 2.5f, shadeTint = new Color(1f, 0.82f, 0.45f), dayTint = new Color(1f, 0.78f, 0.38f) });
            // The tripod lamp has a slightly smaller range and intensity than the plain floor lamp
            // (3.4 and 2.0 against 3.6 and 2.24) and a stronger shadeGlow of 3.0.
            Light("cafe_floor_lamp_tripod", new LightSource { color = new Color(1f, 0.8f, 0.5f), rangeTiles = 3.4f, intensity = 2.0f, bulbHeight = 0.88f, poolTiles = 2.1f, poolStrength = 0.55f, glowTiles = 0.95f, glowStrength = 0.70f, shadeGlow = 3.0f });
            Light("cafe_floor_lamp_arc", new LightSource { color = new Color(1f, 0.83f, 0.55f), rangeTiles = 3.6f, intensity = 2.2f, bulbHeight = 0.81f, poolTiles = 2.2f, poolStrength = 0.55f, glowTiles = 0.90f, glowStrength = 0.75f, shadeGlow = 2.5f });
            // Table lamps give a smaller, softer light.
            Light("cafe_table_lamp_classic", new LightSource { color = warm, rangeTiles = 2.1f, intensity = 0.55f, bulbHeight = 0.80f, poolTiles = 1.3f, poolStrength = 0.35f, glowTiles = 0.4f, glowStrength = 0.4f, shadeGlow = 2.8f });
            // The banker lamp adds a shadeTint with green as the strongest channel. Its other
            // values stay close to the classic table lamp.
            Light("cafe_table_lamp_banker", new LightSource { color = new Color(1f, 0.86f, 0.52f), rangeTiles = 1.9f, intensity = 0.5f, bulbHeight = 0.80f, poolTiles = 1.2f, poolStrength = 0.35f, glowTiles = 0.4f, glowStrength = 0.4f, shadeGlow = 2.6f, shadeTint = new Color(0.55f, 1.0f, 0.6f) });
            Light("cafe_table_lamp_globe", new LightSource { color = new Color(1f, 0.85f, 0.58f), rangeTiles = 2.0f, intensity = 0.55f, bulbHeight = 0.66f, poolTiles = 1.3f, poolStrength = 0.35f, glowTiles = 0.4f, glowStrength = 0.4f, shadeGlow = 3.2f });

            // A flame's light is a small pool that flickers, so these all stay small.
            Light("hw_candle", new LightSource { color = flame, rangeTiles = 1.8f, intensity = 0.56f, bulbHeight = 0.92f, flicker = 0.10f, poolTiles = 1.1f, poolStrength = 0.45f, glowTiles = 0.45f, glowStrength = 0.8f });
            // The melted candle copies hw_candle's numbers exactly, so the two give the same
            // light.
            Light("hw_candle_melted", new LightSource { color = flame, rangeTiles = 1.8f, intensity = 0.56f, bulbHeight = 0.92f, flicker = 0.10f, poolTiles = 1.1f, poolStrength = 0.45f, glowTiles = 0.45f, glowStrength = 0.8f });
            // The three-candle piece has a wider range and a higher intensity than a single candle
            // (2.2 and 0.77 against 1.8 and 0.56).
            Light("hw_candle_triple", new LightSource { color = flame, rangeTiles = 2.2f, intensity = 0.77f, bulbHeight = 0.92f, flicker = 0.10f, poolTiles = 1.4f, poolStrength = 0.50f, glowTiles = 0.6f, glowStrength = 0.85f });
            Light("hw_skull_candle", new LightSource { color = flame, rangeTiles = 1.8f, intensity = 0.56f, bulbHeight = 0.90f, flicker = 0.10f, poolTiles = 1.1f, poolStrength = 0.45f, glowTiles = 0.45f, glowStrength = 0.8f });
            // The shrine gives the strongest candle light here, with range 2.8 and intensity 1.12.
            // Its flicker is a little lower, at 0.08.
            Light("hw_shrine_candles", new LightSource { color = flame, rangeTiles = 2.8f, intensity = 1.12f, bulbHeight = 0.8f, flicker = 0.08f, poolTiles = 1.8f, poolStrength = 0.5f, glowTiles = 0.9f, glowStrength = 0.85f });
            // The lanterns use the warm colour and a flicker of 0.03, much lower than the 0.10
            // most candles use.
            Light("hw_lantern_hanging", new LightSource { color = warm, rangeTiles = 2.0f, intensity = 0.7f, bulbHeight = 0.4f, flicker = 0.03f, poolTiles = 1.2f, poolStrength = 0.4f, glowTiles = 0.5f, glowStrength = 0.8f });
            Light("hw_candle_thin", new LightSource { color = flame, rangeTiles = 1.6f, intensity = 0.45f, bulbHeight = 0.92f, flicker = 0.10f, poolTiles = 1.0f, poolStrength = 0.4f, glowTiles = 0.4f, glowStrength = 0.8f });
            Light("hw_plaque_candles", new LightSource { color = flame, rangeTiles = 2.0f, intensity = 0.7f, bulbHeight = 0.8f, flicker = 0.08f, poolTiles = 1.3f, poolStrength = 0.45f, glowTiles = 0.55f, glowStrength = 0.8f });
            Light("hw_lantern_standing", new LightSource { color = warm, rangeTiles = 2.6f, intensity = 1.12f, bulbHeight = 0.5f, flicker = 0.03f, poolTiles = 1.6f, poolStrength = 0.5f, glowTiles = 0.6f, glowStrength = 0.8f });
            // The post lantern's range of 3.4 and intensity of 1.96 come close to the floor lamps,
            // making it the brightest Halloween light.
            Light("hw_post_lantern", new LightSource { color = warm, rangeTiles = 3.4f, intensity = 1.96f, bulbHeight = 0.8f, flicker = 0.03f, poolTiles = 2.1f, poolStrength = 0.55f, glowTiles = 0.9f, glowStrength = 0.8f });
            Light("hw_pumpkin_orange_jackolantern", new LightSource { color = lantern, rangeTiles = 2.2f, intensity = 0.84f, bulbHeight = 0.45f, flicker = 0.10f, poolTiles = 1.4f, poolStrength = 0.50f, glowTiles = 0.7f, glowStrength = 0.7f });
            // The yellow jack-o'-lantern uses its own colour but copies every other number from
            // the orange one.
            Light("hw_pumpkin_yellow_jackolantern", new LightSource { color = new Color(1f, 0.64f, 0.20f), rangeTiles = 2.2f, intensity = 0.84f, bulbHeight = 0.45f, flicker = 0.10f, poolTiles = 1.4f, poolStrength = 0.50f, glowTiles = 0.7f, glowStrength = 0.7f });
        }
        /// <summary>
        /// Writes shop text by id. Any id that is not in items is skipped. Order matters: the hw_
        /// loop runs before the named calls, so a named Describe for an hw_ id would replace the
        /// loop's text. The loop only changes a property of each value and does not add or remove
        /// keys, so enumerating items.Values while it runs is allowed.
        /// </summary>
        static void SetDescriptions()
        {
            // Three plain sentences: what it is, how to use it, when it helps.
            Describe("cafe_teleporter", "Step on it to travel to another room. You choose where it leads. If that room has a teleporter pointing back, people arrive on it.");
            // These two entries are outside the hw_ prefix, so the loop below never changes them.
            Describe("cafe_fortune_cookies", "Each visitor can take one cookie a day: a fortune, and a few beans in other people's rooms. You get a bean for every guest who takes one.");
            foreach (var item in items.Values)
            {
                // The prefix is the only test, so every Halloween piece gets one of the two texts,
                // including any without a model of its own.
                if (item.id.StartsWith("hw_"))
                {
                    // Which text an item gets depends on whether SetLightSources gave it a
                    // LightSource. Adding a light entry for another hw_ id moves that item to the
                    // longer text.
                    Describe(item.id, item.lightSource != null
                        ? "Halloween piece, on sale from 17 October to 2 November. Once you own it, it is yours all year. It gives off warm light. Best in a room set to Evening."
                        : "Halloween piece, on sale from 17 October to 2 November. Once you own it, it is yours all year.");
                }
            }
            // The three floor lamps each get their own sentence. The founder lamp keeps the text
            // set in Build.
            Describe("cafe_floor_lamp", "Gives warm light. Best in a room set to Evening.");
            Describe("cafe_floor_lamp_tripod", "A wooden tripod with a linen shade. Gives warm light. Best in a room set to Evening.");
            Describe("cafe_floor_lamp_arc", "A tall lamp that bows over, with a dome shade. Gives warm light. Best in a room set to Evening.");
            Describe("cafe_table_lamp_classic", "A small lamp with a fabric shade. Stands on a table, a counter or a shelf, or on the floor. Gives a soft warm light.");
            Describe("cafe_table_lamp_banker", "A brass desk lamp with a green glass shade. Stands on a table, a counter or a shelf, or on the floor. Gives a soft warm light.");
            Describe("cafe_table_lamp_globe", "A small mushroom lamp in milk glass. Stands on a table, a counter or a shelf, or on the floor. Gives a soft warm light.");
            Describe("note_pad_5", "5 sticky notes for your walls. Write on them, and decide for each one whether visitors may write on it too.");
            Describe("note_pad_10", "10 sticky notes for your walls. Write on them, and decide for each one whether visitors may write on it too.");
            // The slot item reuses the furniture description field.
            Describe("room_slot", "Lets you create one more room.");
            Describe("note_pad_20", "20 sticky notes for your walls. Write on them, and decide for each one whether visitors may write on it too.");
            Describe("project_stand", "An easel for your project: it shows your picture, and visitors click it to read your pitch and open your links.");
            Describe("qa_board", "Visitors leave questions for you here. You answer them when you are back.");
            Describe("display_poster_s", "Hangs on the wall and shows a picture you upload. Uploading needs a free account.");
            Describe("display_poster_m", "Hangs on the wall and shows a picture you upload. Uploading needs a free account.");
            Describe("display_poster_l", "Hangs on the wall and shows a picture you upload. Uploading needs a free account.");
            Describe("display_tv_wall", "Hangs on the wall and plays a short video or shows a picture you upload. Uploading needs a free account.");
            Describe("display_ad_stand", "Stands in the room and shows a picture you upload. Uploading needs a free account.");
            Describe("display_banner", "Stands in the room and shows a picture you upload. Uploading needs a free account.");
            Describe("bot_barista_station", "A barista who greets your guests. Place it where it should stand. Click it to set its name and what it says.");
            // All six pets get the same text, so changing one line here does not change the
            // others.
            Describe("pet_dog", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            Describe("pet_cat", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            Describe("pet_hedgehog", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            Describe("pet_snake", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            Describe("pet_owl", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            Describe("pet_capybara", "A pet that follows you or explores the room. It can stay in your room while you are away. You can name it and pick its colour.");
            // This text is for the record player only. The jukebox and the radio have separate
            // ids.
            Describe("cafe_record_player", "Plays your records for everyone in the room. Put discs on it and it plays them one after the other.");
            Describe("cafe_espresso_cart", "A small coffee cart. Any guest in the room can walk up and get a coffee, espresso, cappuccino or hot chocolate. It is free, and you hold the cup for a few minutes.");
            Describe("cafe_vending_machine", "A snack machine. Any guest can walk up, press the buttons and get a snack. Now and then it gets stuck and needs a thump. Free.");
            Describe("cafe_radio", "A small radio that plays live internet radio stations for everyone in the room. You pick the station.");
            // This text matches the isWalkThrough flag set on this counter piece.
            Describe("counter_flap", "A counter piece you can walk through. Lock it and only you get behind the counter.");
        }

        /// <summary>
        /// A missing id is ignored rather than added, so Describe never creates a catalog entry.
        /// </summary>
        static void Describe(string id, string text)
        {
            if (items.TryGetValue(id, out var item)) item.description = text;
        }

        /// <summary>
        /// All five single armchairs share these seat numbers, and only the child node and colour
        /// vary. Each is Seating, so none of Add's surface rules apply.
        /// </summary>
        static void AddCozySofa(string id, string name, string childNode, Color color)
        {
            // The seat top of the single armchair is at 0.507m; sitOffset places
            // the pelvis just above it.
            Add(new FurnitureData(id, name, FurnitureCategory.Seating, 1, 1, 0.45f, color,
                "Furniture3D/CozyCatCafe/Furniture", childNode, 1f, isSeat: true)
            { sitType = SitType.Sofa, sitOffset = new Vector3(0f, 0.03f, 0f), sitSeatTopHeight = 0.507f });
        }

        /// <summary>
        /// Shared by the five double sofas. The first seat is at x -0.36 on the wider footprint,
        /// and the extra entry of 0.72 is twice that distance.
        /// </summary>
        static void AddCozySofaDouble(string id, string name, string childNode, Color color)
        {
            // Two cushions side by side; sitOffset puts the first seat on the
            // left cushion, the extra seat sits 0.72m to its right.
            var data = new FurnitureData(id, name, FurnitureCategory.Seating, 2, 1, 0.45f, color,
                "Furniture3D/CozyCatCafe/Furniture", childNode, 1f, isSeat: true)
            { sitType = SitType.Sofa, sitOffset = new Vector3(-0.36f, 0.18f, 0.05f), sitSeatTopHeight = 0.371f };
            // Both cushions are real sit points, so a double sofa holds two people.
            data.additionalSeatOffsets = new Vector3[] { new Vector3(0.72f, 0f, 0f) };
            // Add stores the same object that received additionalSeatOffsets, so both sit points
            // reach the index.
            Add(data);
        }

        /// <summary>
        /// Floor seating with a seat top of 0.05 and a pelvis offset of 0.10. It is used both for
        /// the plain cushions and for the folded ones.
        /// </summary>
        static void AddCozyCushion(string id, string name, string childNode, Color color)
        {
            Add(new FurnitureData(id, name, FurnitureCategory.Seating, 1, 1, 0.15f, color,
                "Furniture3D/CozyCatCafe/Furniture", childNode, 1f, isSeat: true)
            { sitType = SitType.Floor, sitOffset = new Vector3(0f, 0.10f, 0f), sitSeatTopHeight = 0.05f });
        }

        // Halloween pieces.
        static void AddHalloween()
        {
            // The same name builds both the id (hw_ plus name) and the model path (Halloween/ plus
            // name), so one string must match both. Every piece made here is Decoration and not a
            // seat. Add may still replace the coverage given here with 0.42 or with the value
            // listed in OnTopCoverage.
            void Hw(string name, string title, int w, int i, float height, Color color, float coverage)
            {
                Add(new FurnitureData("hw_" + name, title, FurnitureCategory.Decoration, w, i, height, color,
                    "Halloween/" + name, 1f, isSeat: false) { footprintCoverage = coverage });
            }
            // A two-seat bench you can sit on.
            void HwBench(string name, string title, float height, Color color, float coverage, float seatTop)
            {
                // A two-wide Decoration that is still a seat. It uses Sofa sitting, unlike the
                // non-seat pieces Hw makes.
                var bench = new FurnitureData("hw_" + name, title, FurnitureCategory.Decoration, 2, 1, height, color,
                    "Halloween/" + name, 1f, isSeat: true) { footprintCoverage = coverage };
                bench.sitType = SitType.Sofa;
                // The avatar pivot sits at the feet; the offset drops the
                // pelvis onto the plank top.
                bench.sitOffset = new Vector3(-0.36f, seatTop + HardSeatPelvisAboveTop - 0.51f, 0f);
                bench.sitSeatTopHeight = seatTop;
                // The extra seat is 0.72 across, the same spacing as the double sofas, so each
                // bench has two sit points.
                bench.additionalSeatOffsets = new Vector3[] { new Vector3(0.72f, 0f, 0f) };
                Add(bench);
            }

            // Shared colours for the Halloween pieces. Color is a value type, so each item gets
            // its own copy.
            var pumpkin = new Color(0.9f, 0.45f, 0.12f);
            var squash = new Color(0.93f, 0.72f, 0.2f);
            var bone = new Color(0.9f, 0.86f, 0.74f);
            var stone = new Color(0.55f, 0.57f, 0.62f);
            var wood = new Color(0.4f, 0.3f, 0.22f);

            // Pumpkins.
            Hw("pumpkin_orange_small", "Small Pumpkin", 1, 1, 0.18f, pumpkin, 0.33f);
            // The full-size pumpkins are not listed in OnTopCoverage, so their 0.55 coverage can
            // only be replaced if they pass the short-decoration test.
            Hw("pumpkin_orange", "Pumpkin", 1, 1, 0.30f, pumpkin, 0.55f);
            Hw("pumpkin_yellow", "Yellow Pumpkin", 1, 1, 0.30f, squash, 0.55f);
            // The two jack-o'-lanterns are the only pumpkins that SetLightSources gives a light.
            Hw("pumpkin_orange_jackolantern", "Jack-o'-lantern", 1, 1, 0.55f, pumpkin, 0.82f);
            Hw("pumpkin_yellow_jackolantern", "Yellow Jack-o'-lantern", 1, 1, 0.55f, squash, 0.82f);

            // Candles and bones: small, so they stack on a shelf.
            Hw("candle", "Candle", 1, 1, 0.39f, bone, 0.2f);
            // The candles are listed in OnTopCoverage with 0.2, 0.2 and 0.30, so they can stand on
            // surfaces even when their height fails the short-decoration test.
            Hw("candle_melted", "Melted Candle", 1, 1, 0.32f, bone, 0.2f);
            Hw("candle_triple", "Three Candles", 1, 1, 0.39f, bone, 0.30f);
            Hw("skull", "Skull", 1, 1, 0.27f, bone, 0.36f);
            Hw("skull_candle", "Skull Candle", 1, 1, 0.36f, bone, 0.37f);
            // This id is in OnTopCoverage with 0.37. Add writes that value after the 0.42
            // short-decoration value, so 0.37 is the result.
            Hw("bone_A", "Bone", 1, 1, 0.06f, bone, 0.37f);
            Hw("lantern_standing", "Lantern", 1, 1, 0.46f, new Color(0.3f, 0.28f, 0.28f), 0.42f);

            // Shrine with lit candles.
            Hw("shrine_candles", "Candle Shrine", 1, 1, 0.8f, stone, 0.65f);

            // Larger pieces.
            Hw("gravestone", "Gravestone", 1, 1, 0.70f, stone, 0.80f);
            // This piece gets one of the strongest lights in SetLightSources, so it receives the
            // longer Halloween description.
            Hw("post_lantern", "Lantern Post", 1, 1, 1.16f, wood, 0.72f);
            Hw("tree_dead_small", "Dead Tree", 1, 1, 1.28f, wood, 0.80f);
            // The decorated bench has a sprite height of 0.88 but a seat top of 0.40, so people
            // sit well below its top.
            HwBench("bench_decorated", "Spooky Bench", 0.88f, wood, 0.70f, 0.40f);
            // Here w is 1 and i is 2, the reverse of the 2-by-1 pieces such as the benches and the
            // fences.
            Hw("coffin", "Coffin", 1, 2, 0.5f, wood, 1f);
            Hw("coffin_decorated", "Open Coffin", 1, 2, 0.34f, wood, 1f);
            Hw("arch_gate", "Arch Gate", 2, 1, 1.6f, stone, 1f);

            // Batch two.
            var iron = new Color(0.3f, 0.3f, 0.33f);
            // Extra colours for the second group of pieces.
            var frond = new Color(0.82f, 0.38f, 0.14f);
            var spray = new Color(0.9f, 0.68f, 0.22f);
            Hw("fence", "Iron Fence", 2, 1, 0.84f, iron, 1f);
            Hw("fence_broken", "Broken Iron Fence", 2, 1, 0.84f, iron, 1f);
            Hw("fence_gate", "Iron Fence Gate", 2, 1, 0.84f, iron, 1f);
            Hw("fence_pillar", "Fence Pillar", 1, 1, 0.84f, stone, 0.25f);
            Hw("fence_pillar_broken", "Broken Pillar", 1, 1, 0.57f, stone, 0.25f);
            Hw("tree_dead_medium", "Bare Tree", 1, 1, 1.77f, wood, 1f);
            // The large trees and pines take w and i of 2 and 2, so they are not one-tile items.
            Hw("tree_dead_large", "Large Dead Tree", 2, 2, 2.43f, wood, 0.72f);
            Hw("tree_dead_large_decorated", "Haunted Tree", 2, 2, 2.52f, wood, 0.70f);
            Hw("tree_pine_orange_small", "Autumn Pine Orange", 2, 2, 1.85f, frond, 0.72f);
            Hw("tree_pine_yellow_small", "Autumn Pine Yellow", 2, 2, 1.85f, spray, 0.72f);
            Hw("tree_pine_orange_medium", "Tall Autumn Pine Orange", 2, 2, 2.43f, frond, 0.90f);
            Hw("tree_pine_yellow_medium", "Tall Autumn Pine Yellow", 2, 2, 2.43f, spray, 0.90f);
            // This is not built with Hw, because it needs a wall mount. As a wall-mounted
            // Decoration rather than Shelving, it is not a surface, and Add's floor-mount check
            // keeps it from standing on one.
            Add(new FurnitureData("hw_lantern_hanging", "Hanging Lantern", FurnitureCategory.Decoration, 1, 1, 0.51f, iron,
                "Halloween/lantern_hanging", 1f, isSeat: false) { footprintCoverage = 0.30f, mountType = FurnitureMountType.Wall, wallMountHeight = 1.3f });
            // The 0.113 coverage passed here is the same as its OnTopCoverage entry, so Add leaves
            // it unchanged.
            Hw("candle_thin", "Thin Candle", 1, 1, 0.40f, bone, 0.113f);
            Hw("plaque_candles", "Memorial Candles", 1, 1, 0.32f, stone, 0.75f);
            Hw("bone_B", "Small Bone", 1, 1, 0.07f, bone, 0.32f);
            Hw("bone_C", "Long Bone", 1, 1, 0.11f, bone, 0.58f);
            Hw("ribcage", "Ribcage", 1, 1, 0.34f, bone, 0.44f);
            Hw("pumpkin_yellow_small", "Mini Pumpkin", 1, 1, 0.23f, squash, 0.33f);
            // A seat top of 0.36 gives a vertical sit offset of 0.36 + 0.12 - 0.51 = -0.03.
            HwBench("bench", "Plain Bench", 0.36f, wood, 0.95f, 0.36f);
            Hw("grave_A", "Grave with Cross", 1, 1, 0.81f, stone, 1f);
            Hw("grave_B", "Grave with Skull", 1, 1, 0.84f, stone, 1f);
            Hw("gravemarker_A", "Wooden Cross", 1, 1, 0.48f, wood, 0.42f);
            Hw("gravemarker_B", "Wooden Marker", 1, 1, 0.47f, wood, 0.42f);
            Hw("post", "Gallows Post", 1, 1, 1.16f, wood, 0.72f);
            Hw("post_skull", "Skull Post", 1, 1, 1.16f, wood, 0.72f);
        }

        /// <summary>
        /// Adds an item from outside Build through the same Add rules, so registered items get the
        /// same surface and coverage treatment. The lazy build comes first.
        /// </summary>
        public static void Register(FurnitureData item)
        {
            // Without this, Add would reach null dictionaries. Running Build first also keeps a
            // later lazy Build from replacing the dictionaries and dropping this item.
            if (items == null) Build();
            Add(item);
        }

        /// <summary>
        /// Fills in the placement fields, then indexes the item. The first if/else chain makes an
        /// item a surface through at most one branch: tables, wall shelving, counters, then bar
        /// pieces. The later checks decide whether the item can stand on a surface and what tile
        /// share it covers. Values set by a caller's initializer can be replaced here.
        /// </summary>
        static void Add(FurnitureData item)
        {
            // Tables and wall shelves can hold small items.
            if (item.category == FurnitureCategory.Tables)
            {
                item.isPlacementSurface = true;
                // The three tables are matched by exact id, and any other Tables entry gets 0.5.
                // For example, cafe_table_round gets 0.5 and ccc_table_kitchen gets 0.72.
                item.surfaceTopHeight = item.id == "ccc_table_short" ? 0.38f
                    : item.id == "ccc_table_tall" ? 0.77f
                    : item.id == "ccc_table_kitchen" ? 0.72f : 0.5f;
            }
            else if (item.category == FurnitureCategory.Shelving &&
                     item.mountType == FurnitureMountType.Wall)
            {
                item.isPlacementSurface = true;
                // The top sits 0.08 above the mount height. For example, a shelf at 1.4 gives
                // 1.48.
                item.surfaceTopHeight = item.wallMountHeight + 0.08f;
            }
            else if (item.id == "counter_straight" || item.id == "counter_straight_shelf"
                     || item.id.StartsWith("counter_end_") || item.id.StartsWith("counter_corner_"))
            {
                // Counter tops are at 0.78.
                item.isPlacementSurface = true;
                // Every counter that reaches this branch gets the same 0.78 top, whatever
                // spriteHeight it was given.
                item.surfaceTopHeight = 0.78f;
            }
            else if (item.id.StartsWith("bar_kit_") || item.id.StartsWith("ccc_bar_")
                     || item.id == "ccc_bar_single" || item.id == "cafe_espresso"
                     || item.id == "cafe_pastry" || item.id.StartsWith("ccc_cake_display"))
            {
                // Bar-height work surfaces. The cafe pieces use their
                // spriteHeight as the work-surface height.
                item.isPlacementSurface = true;
                // Only the cafe_ ids in this branch copy spriteHeight. All the others, such as
                // bar_kit_ pieces and cake displays, get 0.76.
                item.surfaceTopHeight = item.id.StartsWith("cafe_") ? item.spriteHeight : 0.76f;
            }
            // Small floor items can stand on surfaces: short decorations, small potted plants and anything listed in OnTopCoverage.
            var smallPlant = item.category == FurnitureCategory.Plants
                && item.id != "ccc_plant_hanging" && item.id != "ccc_plant_bush"
                && item.id != "cafe_monstera";
            // Only the Decoration category qualifies, with 0.25 as an inclusive limit, so an item
            // at 0.3 fails.
            var shortDeco = item.category == FurnitureCategory.Decoration && item.spriteHeight <= 0.25f;
            // Holds whether the id is listed in OnTopCoverage. It is checked when the item is
            // added, so editing that table affects only items added afterwards.
            bool seated = OnTopCoverage.ContainsKey(item.id);
            // All three conditions must hold: a floor mount, a one-tile grid and one of the three
            // reasons. Coverage is then set in two steps. Short decorations and small plants first
            // get 0.42, then a listed id replaces it with its measured value, so hw_bone_A ends at
            // 0.37 even if it is also short.
            item.canStandOnSurface = item.mountType == FurnitureMountType.Floor
                && item.gridSize == Vector2Int.one && (smallPlant || shortDeco || seated);
            // Short decorations and small plants cover 42% of their tile.
            if (item.canStandOnSurface && (shortDeco || smallPlant)) item.footprintCoverage = 0.42f;
            // Listed objects use their measured coverage.
            if (seated && item.canStandOnSurface) item.footprintCoverage = OnTopCoverage[item.id];
            // The indexer overwrites an existing key instead of throwing, so the last item added
            // for an id is the one Get returns.
            items[item.id] = item;
            // The first item in a category creates that category's list, which is why
            // GetCategories only ever sees categories that are in use.
            if (!byCategory.ContainsKey(item.category))
                byCategory[item.category] = new List<FurnitureData>();
            // Appended without checking for duplicates, so list order is the order of the Add
            // calls.
            byCategory[item.category].Add(item);
        }
    }
}
