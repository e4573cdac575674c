// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin): nothing is drawn; GUI.Button and
// GUI.HorizontalSlider answer the player's mouse at their rectangles; GUILayout lays nothing out, so its controls
// are never hit by the mouse. A button is also pressed by the player's click on its text (StandInClick).
namespace UnityEngine
{
    /// <summary>Colours and background of one state of a GUIStyle.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    /// <summary>How an IMGUI control looks.</summary>
    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        static GUIStyleState Copy(GUIStyleState s)
        {
            return new GUIStyleState { textColor = s.textColor, background = s.background };
        }
    }

    /// <summary>The default styles of the controls.</summary>
    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle textField { get; } = new GUIStyle();
    }

    /// <summary>A width or height given to a GUILayout control.</summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    /// <summary>Fixed-rectangle IMGUI controls, run from OnGUI once a frame.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>The mouse in GUI coordinates (y down from the top of the screen).</summary>
        static Vector2 GuiMouse
        {
            get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }
        }

        static string s_ClickText;

        /// <summary>True once a button of an OnGUI pass took the click given by StandInClick.</summary>
        public static bool StandInClickTaken { get; private set; }

        /// <summary>The player clicks the button showing text: the next OnGUI pass's first Button with that text returns true.</summary>
        public static void StandInClick(string text)
        {
            s_ClickText = text;
            StandInClickTaken = false;
        }

        /// <summary>Whether the button showing text takes the player's click of this frame.</summary>
        internal static bool TakeClick(string text)
        {
            if (s_ClickText == null || text == null || text.Trim() != s_ClickText) return false;
            s_ClickText = null;
            StandInClickTaken = true;
            return true;
        }

        /// <summary>A click no button took ends with the frame's OnGUI pass.</summary>
        internal static void EndFrame()
        {
            s_ClickText = null;
        }

        /// <summary>True in the frame the left button is released over the button's rectangle, or the button is clicked by its text.</summary>
        public static bool Button(Rect position, string text)
        {
            return TakeClick(text) || (Input.GetMouseButtonUp(0) && position.Contains(GuiMouse));
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, text);
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>While the left button is held over the slider, the value follows the mouse along it.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (Input.GetMouseButton(0) && position.Contains(GuiMouse) && position.width > 0f)
            {
                return Mathf.Lerp(leftValue, rightValue, (GuiMouse.x - position.x) / position.width);
            }
            return value;
        }
    }

    /// <summary>Auto-laid-out IMGUI controls: the stand-in lays nothing out, so the mouse never hits one; a button is clicked by its text.</summary>
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.TakeClick(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TakeClick(text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return value;
        }
    }
}
