// Stand-in for Unity's Screen, GUIUtility and CursorMode: a 1920x1080 screen.
namespace UnityEngine
{
    /// <summary>The stand-in's screen: 1920x1080 at 96 dpi.</summary>
    public static class Screen
    {
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }

        public static float dpi
        {
            get { return 96f; }
        }

        public static Rect safeArea
        {
            get { return new Rect(0f, 0f, width, height); }
        }
    }

    /// <summary>Immediate-mode GUI state: the clipboard and the focused control.</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";

        public static int keyboardControl { get; set; }
    }
}
