// Stand-in for the Unity engine: Input, answering from the key, button and scroll state the host sets.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> pressedPending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> releasedPending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();
        private static HashSet<KeyCode> releasedThisFrame = new HashSet<KeyCode>();
        private static Vector2 scrollPending;
        private static Vector2 scrollThisFrame;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => releasedThisFrame.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector2 mouseScrollDelta => scrollThisFrame;

        // A press or release the host made since the last frame shows in the next frame, even a tap in between.
        internal static void Set(KeyCode key, bool down)
        {
            if (down)
            {
                if (held.Add(key)) pressedPending.Add(key);
            }
            else if (held.Remove(key))
            {
                releasedPending.Add(key);
            }
        }

        internal static void SetScroll(Vector2 delta) => scrollPending += delta;

        internal static void BeginFrame()
        {
            pressedThisFrame = pressedPending;
            releasedThisFrame = releasedPending;
            pressedPending = new HashSet<KeyCode>();
            releasedPending = new HashSet<KeyCode>();
            scrollThisFrame = scrollPending;
            scrollPending = Vector2.zero;
        }

        internal static void Reset()
        {
            held.Clear();
            pressedPending.Clear();
            releasedPending.Clear();
            pressedThisFrame.Clear();
            releasedThisFrame.Clear();
            scrollPending = scrollThisFrame = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    // The new input system's keyboard, reading the same key state as Input.
    public partial class Keyboard
    {
        private static readonly Keyboard instance = new Keyboard();

        /// <summary>
        /// Never null here, unlike the Input System, where Keyboard.current is null while no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current => instance;

        public KeyControl spaceKey { get; } = new KeyControl(KeyCode.Space);
        public KeyControl leftCtrlKey { get; } = new KeyControl(KeyCode.LeftControl);
        public KeyControl rightCtrlKey { get; } = new KeyControl(KeyCode.RightControl);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class KeyControl
    {
        private readonly KeyCode key;

        internal KeyControl(KeyCode key) => this.key = key;

        public bool isPressed => Input.GetKey(key);
    }
}
