// Stand-in for Unity's UnityEngine basics (Time, Input, KeyCode, Debug, Random, SerializeField): plain, follows StandIn.Engine frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float s_deltaTime, s_unscaledDelta;
        internal static bool inFixed;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime => inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime => s_unscaledDelta;

        internal static void Advance(float dt)
        {
            frameCount++;
            s_unscaledDelta = dt;
            s_deltaTime = dt;
            time += s_deltaTime;
            unscaledTime += dt;
        }
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_now = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_prev = new HashSet<KeyCode>();
        private static string s_pendingText = "";
        private static Vector2 s_pendingMouse, s_mouse;

        internal static void Hold(KeyCode[] keys) => s_pending.UnionWith(keys);

        // A character typed: its key (where the stand-in's KeyCode has it) is held for the next frame, as is the text.
        internal static void Type(char c)
        {
            s_pendingText += c;
            var key = (KeyCode)char.ToLowerInvariant(c);
            if (Enum.IsDefined(typeof(KeyCode), key)) s_pending.Add(key);
        }

        // The mouse moved, taken on the next frame.
        internal static void Move(Vector2 delta) => s_pendingMouse += delta;

        // The characters typed this frame (Unity's Input.inputString).
        internal static string inputString { get; private set; } = "";

        internal static void NextFrame()
        {
            s_prev = s_now;
            s_now = s_pending;
            s_pending = new HashSet<KeyCode>();
            inputString = s_pendingText;
            s_pendingText = "";
            s_mouse = s_pendingMouse;
            s_pendingMouse = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => s_now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_now.Contains(key) && !s_prev.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !s_now.Contains(key) && s_prev.Contains(key);
        public static float GetAxis(string axisName) => axisName == "Mouse X" ? s_mouse.x : axisName == "Mouse Y" ? s_mouse.y : 0f;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Log(message);
        public static void LogWarning(object message, Object context) => Log(message);
        public static void LogError(object message) => Log(message);
        public static void LogError(object message, Object context) => Log(message);
        public static void LogException(Exception exception) => Log(exception);
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random(0);

        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = value * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z) * Mathf.Pow(value, 1f / 3f);
            }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
