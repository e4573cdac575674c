namespace NorsaVia.Progression
{
    /// <summary>Rarity tier of a bean shop item (BeanShopData).</summary>
    public enum ShopTier
    {
        Common,
        Uncommon,
        Rare
    }
}
