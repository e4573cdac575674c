namespace NorsaVia.Rendering
{
    /// <summary>
    /// The blur behind the glass panels, a renderer feature of the pipeline asset.
    /// BlurEnabled turns it off for a baseline measurement (GlassPerfProbe, ?noblur=1).
    /// </summary>
    public class MidnightGlassBlurFeature
    {
        public static bool BlurEnabled = true;
    }
}
