namespace NorsaVia.Furniture
{
    /// <summary>Where a piece stands: on the floor, or hung on a wall at FurnitureData.wallMountHeight.</summary>
    public enum FurnitureMountType
    {
        Floor,
        Wall
    }
}
