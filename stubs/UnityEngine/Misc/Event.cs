// Stand-in for Unity's IMGUI Event: the keyboard events of the frame, queued from the player's key presses and typing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        KeyUp = 5,
        Used = 12
    }

    [System.Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    /// <summary>A GUI event; Event.PopEvent hands out the frame's keyboard events in order.</summary>
    public sealed class Event
    {
        static readonly Queue<Event> s_Queue = new Queue<Event>();

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        public Event()
        {
        }

        public Event(Event other)
        {
            type = other.type;
            keyCode = other.keyCode;
            character = other.character;
            modifiers = other.modifiers;
        }

        /// <summary>Copies the next queued event of this frame into outEvent; false when none is left.</summary>
        public static bool PopEvent(Event outEvent)
        {
            if (s_Queue.Count == 0)
            {
                return false;
            }
            Event e = s_Queue.Dequeue();
            outEvent.type = e.type;
            outEvent.keyCode = e.keyCode;
            outEvent.character = e.character;
            outEvent.modifiers = e.modifiers;
            return true;
        }

        internal static void Enqueue(EventType type, KeyCode keyCode, char character)
        {
            var e = new Event { type = type, keyCode = keyCode, character = character };
            // Only Shift, Control, Alt and Command are set, each from whether its left or right
            // key is held when the event is queued. Unity can also flag CapsLock, Numeric and
            // FunctionKey, which this stub never sets.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                e.modifiers |= EventModifiers.Shift;
            }
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                e.modifiers |= EventModifiers.Control;
            }
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                e.modifiers |= EventModifiers.Alt;
            }
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
            {
                e.modifiers |= EventModifiers.Command;
            }
            s_Queue.Enqueue(e);
        }

        internal static void ClearQueue()
        {
            s_Queue.Clear();
        }
    }
}
