namespace NorsaVia.Furniture
{
    /// <summary>
    /// How an avatar sits on a seat: picks the sit animation and the slide into it.
    /// None is a piece nobody sits on.
    /// </summary>
    public enum SitType
    {
        None,
        Chair,
        Sofa,
        Floor,
        BarStool
    }
}
