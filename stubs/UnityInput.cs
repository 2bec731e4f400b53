// Stand-in for the Unity engine: Input and KeyCode. Whoever plays the user sets keys, mouse buttons and
// the mouse position through the extra setters; key and button changes take effect at the start of
// the next frame, so GetKeyDown holds during that one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool pressed)> queued = new List<(KeyCode, bool)>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; private set; }

        /// <summary>Extra: presses (true) or releases (false) a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool pressed) => queued.Add((key, pressed));

        /// <summary>Extra: presses or releases mouse button 0 (left), 1 (right) or 2 (middle) from the next frame on.</summary>
        public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);

        /// <summary>Extra: moves the mouse, at once.</summary>
        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var (key, pressed) in queued)
            {
                if (pressed && held.Add(key)) down.Add(key);
                if (!pressed) held.Remove(key);
            }
            queued.Clear();
        }

        internal static void Clear()
        {
            held.Clear();
            down.Clear();
            queued.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public enum KeyCode
    {
        Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, C = 99,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        LeftShift = 304,
        LeftCommand = 310,
        Mouse0 = 323,
    }
}
