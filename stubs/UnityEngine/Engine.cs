// Stand-in for the engine's player loop, Time, Screen, Input and KeyCode. The host runs each
// frame with Engine.RunFrame and presses keys through Input.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Runs one frame: advances Time, sends Update, LateUpdate and OnGUI to every active,
        /// enabled behaviour, then clears the frame's key presses.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Send("Update");
            Send("LateUpdate");
            GUI.Labels.Clear();
            Send("OnGUI");
            Input.Pressed.Clear();
        }

        private static void Send(string message)
        {
            foreach (Component component in Object.Live.ToArray())
                if (component is MonoBehaviour behaviour && behaviour != null && behaviour.isActiveAndEnabled)
                    behaviour.SendMessage(message);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        /// <summary>The key goes down on the next frame and is held for it.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Hold(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Pressed.Contains(key);
    }

    public enum KeyCode
    {
        None,
        A,
        F,
        L,
        R,
        S,
        Equals,
        Minus,
        Alpha6,
        Alpha9,
        Keypad6,
        Keypad9,
        KeypadPlus,
        KeypadMinus,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt
    }
}
