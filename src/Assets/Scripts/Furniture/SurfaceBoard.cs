namespace NorsaVia.Furniture
{
    /// <summary>
    /// One flat board of a piece that other furniture can stand on (a shelf, a table top),
    /// in the piece's local space: y is the board's top, (cx, cz) its centre and
    /// (hx, hz) its half extents. Built by FurnitureSurfaces.BuildBoards from SurfaceTable.
    /// A value type: FurnitureSurfaces.Rotate returns a turned copy.
    /// </summary>
    public struct SurfaceBoard
    {
        public float y;
        public float cx;
        public float cz;
        public float hx;
        public float hz;
    }
}
