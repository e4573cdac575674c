// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the mouse, read from the fed Input state.
namespace UnityEngine.InputSystem
{
    /// <summary>A control holding a 2D value.</summary>
    public sealed class Vector2Control
    {
        public Vector2 ReadValue()
        {
            return Input.mousePosition;
        }
    }

    /// <summary>The mouse: the player stand-in always has one, at Input.mousePosition.</summary>
    public sealed class Mouse
    {
        static readonly Mouse s_Current = new Mouse();

        public static Mouse current
        {
            get { return s_Current; }
        }

        public Vector2Control position { get; } = new Vector2Control();
    }
}
