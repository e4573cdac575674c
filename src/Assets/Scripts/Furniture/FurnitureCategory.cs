namespace NorsaVia.Furniture
{
    /// <summary>
    /// Shop and inventory category of a piece of furniture. The catalogue
    /// (FurnitureCatalog, BeanShopData) sets it on each FurnitureData; tabs list
    /// the categories in this order.
    /// </summary>
    public enum FurnitureCategory
    {
        Seating,
        Tables,
        Kitchen,
        Lighting,
        Decoration,
        Plants,
        WallArt,
        Shelving,
        Electronics,
        Rare
    }
}
