using System.Collections.Generic;
using NorsaVia.Progression;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The tabs the shop and the bag sort furniture into, and which pieces play music.
    /// Membership comes from each piece's FurnitureCategory in FurnitureCatalog; the
    /// Featured tab is the shop's rare tier from BeanShopData, in its order there.
    /// </summary>
    public static class FurnitureGroups
    {
        public const int Seating = 0, Tables = 1, Music = 2, Lighting = 3, Decor = 4, Kitchen = 5, All = 6, Featured = 7;

        /// <summary>Tab titles, indexed by the tab constants above.</summary>
        public static readonly string[] Names = { "Seating", "Tables", "Music", "Lighting", "Decor", "Kitchen", "All", "Featured" };

        /// <summary>True for the pieces that play records (and open the jukebox).</summary>
        public static bool IsRecordPlayer(string id)
        {
            return id == "cafe_record_player" || id == "cafe_jukebox" || id == "shop_vinyl_player";
        }

        private static bool IsMusic(string id) => IsRecordPlayer(id) || id == "cafe_radio";

        /// <summary>True when the piece is listed under the tab.</summary>
        public static bool InTab(FurnitureData f, int tab)
        {
            if (f == null) return false;
            switch (tab)
            {
                case Seating: return f.category == FurnitureCategory.Seating;
                case Tables: return f.category == FurnitureCategory.Tables;
                case Music: return IsMusic(f.id);
                case Lighting: return f.category == FurnitureCategory.Lighting;
                case Kitchen: return f.category == FurnitureCategory.Kitchen;
                case Decor:
                    return !IsMusic(f.id) && f.category != FurnitureCategory.Seating && f.category != FurnitureCategory.Tables
                        && f.category != FurnitureCategory.Lighting && f.category != FurnitureCategory.Kitchen;
                case All: return true;
                case Featured: return FeaturedIds().Contains(f.id);
                default: return false;
            }
        }

        /// <summary>The first of the kind tabs (Seating to Kitchen) that lists the piece.</summary>
        public static int TabOf(FurnitureData f)
        {
            for (int tab = Seating; tab <= Kitchen; tab++)
                if (InTab(f, tab)) return tab;
            return All;
        }

        /// <summary>True for a tab whose pieces keep the tab's own order.</summary>
        public static bool HasFixedOrder(int tab) => tab == Featured;

        /// <summary>Place of the piece in a fixed-order tab; pieces outside it come last.</summary>
        public static int RankIn(int tab, string furnitureId)
        {
            if (tab != Featured) return 0;
            int i = FeaturedIds().IndexOf(furnitureId);
            return i < 0 ? int.MaxValue : i;
        }

        /// <summary>Order inside the Music tab: record players, then the radio, then the rest.</summary>
        public static int MusicRank(string furnitureId)
        {
            if (IsRecordPlayer(furnitureId)) return 0;
            if (furnitureId == "cafe_radio") return 1;
            return 2;
        }

        private static List<string> featured;

        private static List<string> FeaturedIds()
        {
            if (featured != null) return featured;
            featured = new List<string>();
            foreach (ShopItem item in BeanShopData.ShopItems)
                if (item.tier == ShopTier.Rare && item.season == null && !featured.Contains(item.furnitureId))
                    featured.Add(item.furnitureId);
            return featured;
        }
    }
}
