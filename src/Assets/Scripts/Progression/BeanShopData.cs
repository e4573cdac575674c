/*
 * Keeps the bean shop's price list as two lazily built static lists and registers a set of
 * furniture definitions in FurnitureCatalog. Reading either list property calls Build if its
 * backing list is null. Build fills both lists in one pass, so the first read of either property
 * prepares both. GetByFurnitureId looks through the shop list and then the achievement list.
 * RegisterShopFurniture is separate from Build: it adds catalog entries only for ids the catalog
 * lacks, and it adjusts the mug entry on every call.
 */
using System.Collections.Generic;
using NorsaVia.Furniture;
using UnityEngine;

namespace NorsaVia.Progression
{
    public static class BeanShopData
    {
        /// <summary>
        /// Null until the first read of either property, when Build assigns a new list here and to
        /// achievementItems.
        /// </summary>
        private static List<ShopItem> shopItems;
        private static List<ShopItem> achievementItems;

        /// <summary>
        /// The null check sends the first read through Build; later reads return the same list
        /// instance.
        /// </summary>
        public static List<ShopItem> ShopItems
        {
            get
            {
                if (shopItems == null) Build();
                return shopItems;
            }
        }

        /// <summary>
        /// Build assigns this list in the same call as shopItems, so reading this property first
        /// also prepares ShopItems.
        /// </summary>
        public static List<ShopItem> AchievementItems
        {
            get
            {
                if (achievementItems == null) Build();
                return achievementItems;
            }
        }

        /// <summary>
        /// A linear search that returns the first match, so an id in both lists resolves to the
        /// shop entry. Reading ShopItems first triggers the lazy build, so the second loop never
        /// sees a null list. An id with no match in either list yields null.
        /// </summary>
        public static ShopItem GetByFurnitureId(string furnitureId)
        {
            foreach (var item in ShopItems)
                if (item.furnitureId == furnitureId) return item;
            foreach (var item in AchievementItems)
                if (item.furnitureId == furnitureId) return item;
            return null;
        }

        /// <summary>
        /// Assigns fresh lists to both fields and then appends in source order, so list order is
        /// insertion order, not price order (for example "counter_straight" at 55 follows
        /// "ccc_cake_display_large" at 200). Calling Build again would discard the existing lists.
        /// </summary>
        private static void Build()
        {
            shopItems = new List<ShopItem>();
            achievementItems = new List<ShopItem>();

            // Each entry is built with ShopItem(id, price, tier) and has no season set; seasonal
            // entries are added later through AddSeason.
            shopItems.Add(new ShopItem("shop_mug", 10, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_plant_small", 15, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_cupcake_pink", 15, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_bar_chair_plain", 20, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_plant_cactus", 20, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_cushion_red", 25, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_carpet_red", 30, ShopTier.Common));
            shopItems.Add(new ShopItem("ccc_table_short", 40, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_blackboard_small", 40, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_carpet_large", 45, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_plant_bush", 45, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_shelf_cascade", 50, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_cat_bed_orange", 55, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_sofa_blue", 80, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_cat_climber_cream", 120, ShopTier.Rare));
            shopItems.Add(new ShopItem("ccc_cake_display", 125, ShopTier.Rare));
            shopItems.Add(new ShopItem("ccc_coffee_machine", 175, ShopTier.Rare));
            shopItems.Add(new ShopItem("ccc_cake_display_large", 200, ShopTier.Rare));

            // Counter pieces are appended after the first furniture group and sit mostly in
            // Uncommon; the display and register pieces are Rare at 110.
            shopItems.Add(new ShopItem("counter_straight", 55, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_straight_sink", 60, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_straight_shelf", 60, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_end_flat", 35, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_end_round", 35, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_corner_outer", 40, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_corner_inner", 40, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_flap", 70, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("counter_display", 110, ShopTier.Rare));
            shopItems.Add(new ShopItem("counter_register", 110, ShopTier.Rare));

            shopItems.Add(new ShopItem("cafe_chair", 25, ShopTier.Common));
            shopItems.Add(new ShopItem("cafe_monstera", 45, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_table_round", 55, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_armchair", 60, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_floor_lamp", 65, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_floor_lamp_tripod", 75, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_floor_lamp_arc", 85, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_table_lamp_classic", 30, ShopTier.Common));
            shopItems.Add(new ShopItem("cafe_table_lamp_banker", 35, ShopTier.Common));
            shopItems.Add(new ShopItem("cafe_table_lamp_globe", 40, ShopTier.Common));
            shopItems.Add(new ShopItem("cafe_booth_bench", 70, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_cat_tree", 75, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_record_player", 130, ShopTier.Rare));
            shopItems.Add(new ShopItem("cafe_vending_machine", 150, ShopTier.Rare));
            shopItems.Add(new ShopItem("cafe_radio", 90, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_espresso_cart", 220, ShopTier.Rare));
            shopItems.Add(new ShopItem("bot_barista_station", 400, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_dog", 250, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_cat", 250, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_hedgehog", 300, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_snake", 300, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_owl", 300, ShopTier.Rare));
            shopItems.Add(new ShopItem("pet_capybara", 300, ShopTier.Rare));
            // The three note pads share one Common tier at 15, 25 and 40, so each bigger pack
            // costs fewer beans per note than five-pack multiples would.
            shopItems.Add(new ShopItem("note_pad_5", 15, ShopTier.Common));
            shopItems.Add(new ShopItem("note_pad_10", 25, ShopTier.Common));
            shopItems.Add(new ShopItem("note_pad_20", 40, ShopTier.Common));
            shopItems.Add(new ShopItem("room_slot", 300, ShopTier.Rare));
            shopItems.Add(new ShopItem("cafe_fortune_cookies", 60, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("cafe_teleporter", 120, ShopTier.Rare));
            shopItems.Add(new ShopItem("project_stand", 150, ShopTier.Rare));
            shopItems.Add(new ShopItem("qa_board", 100, ShopTier.Rare));
            shopItems.Add(new ShopItem("display_poster_m", 35, ShopTier.Common));
            shopItems.Add(new ShopItem("display_ad_stand", 90, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("display_tv_wall", 120, ShopTier.Rare));
            shopItems.Add(new ShopItem("ccc_shelf_plank", 50, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_blackboard_vert", 55, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_shelf_b_rect", 55, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_hanging_shelf", 60, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_blackboard_large", 70, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_shelf_b_cascade", 70, ShopTier.Uncommon));
            shopItems.Add(new ShopItem("ccc_shelf_b_stack", 85, ShopTier.Uncommon));

            // Seasonal entries come after every non-seasonal item. One season and tier can span
            // several calls (Common Halloween items are added here and again below), and each call
            // appends its items right after those already in the list.
            AddSeason("halloween", ShopTier.Common,
                ("hw_candle", 20), ("hw_candle_melted", 20), ("hw_bone_A", 20),
                ("hw_pumpkin_orange_small", 25), ("hw_candle_triple", 30), ("hw_skull", 30),
                ("hw_skull_candle", 40));
            AddSeason("halloween", ShopTier.Uncommon,
                ("hw_pumpkin_orange", 60), ("hw_pumpkin_yellow", 60), ("hw_lantern_standing", 70),
                ("hw_gravestone", 80), ("hw_pumpkin_orange_jackolantern", 90), ("hw_pumpkin_yellow_jackolantern", 90),
                ("hw_shrine_candles", 100), ("hw_post_lantern", 120), ("hw_bench_decorated", 120));
            AddSeason("halloween", ShopTier.Rare,
                ("hw_tree_dead_small", 150), ("hw_coffin", 180), ("hw_coffin_decorated", 220),
                ("hw_arch_gate", 250), ("hw_tree_dead_medium", 180), ("hw_tree_dead_large", 240),
                ("hw_tree_dead_large_decorated", 300), ("hw_tree_pine_orange_small", 160), ("hw_tree_pine_yellow_small", 160),
                ("hw_tree_pine_orange_medium", 220), ("hw_tree_pine_yellow_medium", 220));
            AddSeason("halloween", ShopTier.Common,
                ("hw_candle_thin", 20), ("hw_bone_B", 20), ("hw_bone_C", 25),
                ("hw_pumpkin_yellow_small", 25), ("hw_fence_pillar_broken", 25), ("hw_fence_pillar", 30),
                ("hw_ribcage", 40));
            AddSeason("halloween", ShopTier.Uncommon,
                ("hw_fence_broken", 45), ("hw_fence", 50), ("hw_gravemarker_A", 50),
                ("hw_gravemarker_B", 50), ("hw_fence_gate", 70), ("hw_lantern_hanging", 70),
                ("hw_post", 80), ("hw_bench", 90), ("hw_plaque_candles", 90),
                ("hw_grave_A", 100), ("hw_grave_B", 100), ("hw_post_skull", 110));
        }

        /// <summary>
        /// Builds a ShopItem for each (id, price) pair with the given tier, sets its season, and
        /// appends it to shopItems. It relies on Build having assigned shopItems first. For
        /// example, ("hw_candle", 20) under Common becomes ShopItem("hw_candle", 20,
        /// ShopTier.Common) with season "halloween". An empty list adds nothing.
        /// </summary>
        private static void AddSeason(string season, ShopTier tier, params (string id, int price)[] list)
        {
            foreach (var (id, price) in list)
            {
                var item = new ShopItem(id, price, tier);
                item.season = season;
                shopItems.Add(item);
            }
        }

        /// <summary>
        /// Safe to call more than once for the registrations, since RegisterIfMissing skips any id
        /// already in the catalog. It neither reads nor fills the shop lists.
        /// </summary>
        public static void RegisterShopFurniture()
        {
            var catalog = FurnitureCatalog.All;

            // If the catalog already had "shop_mug", this registers nothing and keeps the existing
            // definition.
            RegisterIfMissing("shop_mug", "Coffee Mug", FurnitureCategory.Kitchen, 1, 1, 0.12f, new Color(0.55f, 0.35f, 0.2f));
            {
                // Runs whether or not the mug was just registered, so it overrides the hidden flag
                // that RegisterIfMissing sets on new entries. It also replaces the model path and
                // child node on any existing mug entry. The indexer lookup needs the mug to be in
                // the catalog by this point.
                var mug = catalog["shop_mug"];
                mug.hiddenInShop = false;
                mug.modelPath = "Furniture3D/CozyCatCafe/Food_and_Deco";
                mug.modelChildNode = "CupCoffee_White";
            }
            RegisterIfMissing("shop_small_plant", "Tiny Succulent", FurnitureCategory.Plants, 1, 1, 0.18f, new Color(0.35f, 0.55f, 0.25f));
            // canSit: true also gives this entry the default sit offset set in RegisterIfMissing.
            RegisterIfMissing("shop_basic_chair", "Basic Chair", FurnitureCategory.Seating, 1, 1, 0.42f, new Color(0.5f, 0.32f, 0.18f), canSit: true);
            RegisterIfMissing("shop_candle_holder", "Candle Holder", FurnitureCategory.Lighting, 1, 1, 0.2f, new Color(0.85f, 0.75f, 0.45f));
            RegisterIfMissing("shop_cushion", "Floor Cushion", FurnitureCategory.Seating, 1, 1, 0.15f, new Color(0.65f, 0.3f, 0.35f), canSit: true);
            RegisterIfMissing("shop_bookshelf_tall", "Tall Bookshelf", FurnitureCategory.Shelving, 1, 1, 0.8f, new Color(0.42f, 0.28f, 0.14f));
            // The two 2s are the w and h arguments, passed to FurnitureData unchanged; walkable:
            // true passes the walkable flag through.
            RegisterIfMissing("shop_patterned_rug", "Patterned Rug", FurnitureCategory.Decoration, 2, 2, 0.02f, new Color(0.55f, 0.25f, 0.3f), walkable: true);
            RegisterIfMissing("shop_desk_lamp", "Desk Lamp", FurnitureCategory.Lighting, 1, 1, 0.28f, new Color(0.9f, 0.82f, 0.5f));
            RegisterIfMissing("shop_vinyl_player", "Vinyl Player", FurnitureCategory.Electronics, 1, 1, 0.25f, new Color(0.35f, 0.22f, 0.15f));
            RegisterIfMissing("shop_cat_bed", "Cat Bed", FurnitureCategory.Decoration, 1, 1, 0.15f, new Color(0.65f, 0.5f, 0.35f));
            RegisterIfMissing("shop_arcade_cabinet", "Retro Arcade", FurnitureCategory.Electronics, 1, 1, 0.78f, new Color(0.2f, 0.35f, 0.6f));
            RegisterIfMissing("shop_dj_booth", "DJ Booth", FurnitureCategory.Electronics, 2, 1, 0.55f, new Color(0.25f, 0.2f, 0.3f));
            RegisterIfMissing("shop_aquarium", "Aquarium", FurnitureCategory.Decoration, 2, 1, 0.5f, new Color(0.2f, 0.5f, 0.7f));
            RegisterIfMissing("shop_pinball_machine", "Pinball Machine", FurnitureCategory.Electronics, 1, 1, 0.7f, new Color(0.6f, 0.25f, 0.3f));
            RegisterIfMissing("shop_grand_piano", "Grand Piano", FurnitureCategory.Electronics, 3, 2, 0.65f, new Color(0.1f, 0.1f, 0.12f));
            RegisterIfMissing("shop_fireplace_grand", "Grand Fireplace", FurnitureCategory.Decoration, 3, 1, 0.7f, new Color(0.5f, 0.28f, 0.14f));
            RegisterIfMissing("shop_chandelier", "Crystal Chandelier", FurnitureCategory.Lighting, 1, 1, 0.35f, new Color(0.85f, 0.85f, 0.9f), walkable: true);
            RegisterIfMissing("shop_rooftop_garden", "Rooftop Garden", FurnitureCategory.Plants, 2, 2, 0.45f, new Color(0.25f, 0.5f, 0.2f));
            RegisterIfMissing("achievement_golden_coffee_machine", "Golden Coffee Machine", FurnitureCategory.Kitchen, 1, 1, 0.45f, new Color(0.9f, 0.75f, 0.2f));
            RegisterIfMissing("achievement_neon_open_sign", "Neon \"Open\" Sign", FurnitureCategory.Decoration, 2, 1, 0.25f, new Color(1f, 0.35f, 0.55f), walkable: true);
            RegisterIfMissing("achievement_trophy_shelf", "Trophy Shelf", FurnitureCategory.Shelving, 2, 1, 0.55f, new Color(0.85f, 0.7f, 0.2f));
            RegisterIfMissing("achievement_ambassador_couch", "Ambassador Couch", FurnitureCategory.Seating, 3, 1, 0.42f, new Color(0.55f, 0.2f, 0.25f), canSit: true);
            RegisterIfMissing("achievement_night_owl_lamp", "Night Owl Lamp", FurnitureCategory.Lighting, 1, 1, 0.5f, new Color(0.3f, 0.2f, 0.55f));
        }

        /// <summary>
        /// Skips any id that FurnitureCatalog.Get already returns, leaving that entry and its flags
        /// as they are. A new entry is created with hiddenInShop set to true, and any seatable
        /// entry gets a sit offset 0.15 units up. All other arguments pass to the FurnitureData
        /// constructor in order.
        /// </summary>
        private static void RegisterIfMissing(string id, string name, FurnitureCategory cat, int w, int h, float height, Color color, bool canSit = false, bool walkable = false)
        {
            if (FurnitureCatalog.Get(id) != null) return;
            var data = new FurnitureData(id, name, cat, w, h, height, color, canSit, walkable);
            data.hiddenInShop = true;
            if (canSit) data.sitOffset = new Vector3(0f, 0.15f, 0f);
            FurnitureCatalog.Register(data);
        }
    }
}
