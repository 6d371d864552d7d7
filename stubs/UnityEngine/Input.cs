// Stand-in for the Unity engine: Input fed by the host, KeyCode, Screen and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public static class Input
    {
        private static HashSet<KeyCode> _pending = new(), _held = new(), _down = new(), _up = new();
        private static Vector2 _pendingScroll;

        // Host side: these keys are held and "down" during the next frame, and "up" in the frame after.
        public static void PressForFrame(params KeyCode[] keys) => _pending.UnionWith(keys);
        public static void SetMousePosition(Vector3 p) => mousePosition = p;
        public static void ScrollForFrame(float delta) => _pendingScroll.y += delta;

        internal static void BeginFrame()
        {
            _up = _held;
            _up.ExceptWith(_pending);
            _held = _pending;
            _down = new HashSet<KeyCode>(_pending);
            _pending = new HashSet<KeyCode>();
            mouseScrollDelta = _pendingScroll;
            _pendingScroll = Vector2.zero;
        }

        public static Vector3 mousePosition { get; private set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }


    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[exception] " + exception);
    }

}
