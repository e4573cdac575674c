// Stand-in for Unity's SystemInfo and Cursor: a player without a graphics device.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>The graphics API in use; the stand-in has none (as a -nographics player).</summary>
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}

namespace UnityEngine
{
    /// <summary>The machine: no graphics device, textures up to 16384 pixels.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return GraphicsDeviceType.Null; }
        }

        public static int maxTextureSize
        {
            get { return 16384; }
        }
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    /// <summary>The mouse cursor: keeps its visibility and image.</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        internal static Texture2D texture { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
        }
    }
}
