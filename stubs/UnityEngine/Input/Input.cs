// Stand-in for Unity's Input (devices set by tests, edges per frame), Touch, KeyCode, Screen, Resolution, Display and TextMesh.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, PageUp = 280, PageDown = 281, F11 = 292, F12 = 293 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Keys, mouse, axes and touches are set by a test (Set*); buttons and keys read as they stood at the frame's start.</summary>
    public static class Input
    {
        static readonly string[] axisNames = { "Horizontal", "Vertical", "Fire1", "Fire2", "Fire3", "Jump", "Mouse X", "Mouse Y", "Mouse ScrollWheel", "Submit", "Cancel" };
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly bool[] buttonsSet = new bool[3], buttonsNow = new bool[3], buttonsPrev = new bool[3];
        static readonly HashSet<KeyCode> keysSet = new HashSet<KeyCode>(), keysNow = new HashSet<KeyCode>(), keysPrev = new HashSet<KeyCode>();
        static Touch[] touchList = new Touch[0];

        /// <summary>x, y in pixels of the display whose index is z.</summary>
        public static Vector3 mousePosition { get; private set; }
        public static Touch[] touches => (Touch[])touchList.Clone();
        public static int touchCount => touchList.Length;
        public static float GetAxis(string axisName)
        {
            if (Array.IndexOf(axisNames, axisName) < 0) throw new ArgumentException($"Input Axis {axisName} is not setup.");
            return axes.TryGetValue(axisName, out var v) ? v : 0f;
        }
        public static bool GetMouseButton(int button) => buttonsNow[button];
        public static bool GetMouseButtonDown(int button) => buttonsNow[button] && !buttonsPrev[button];
        public static bool GetMouseButtonUp(int button) => !buttonsNow[button] && buttonsPrev[button];
        public static bool GetKeyUp(KeyCode key) => !keysNow.Contains(key) && keysPrev.Contains(key);

        // ---- set by tests and the example; buttons and keys take effect at the next frame ----
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetMouseButton(int button, bool pressed) => buttonsSet[button] = pressed;
        public static void SetKey(KeyCode key, bool pressed) { if (pressed) keysSet.Add(key); else keysSet.Remove(key); }
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
        public static void SetTouches(params Touch[] touches) => touchList = (Touch[])(touches ?? new Touch[0]).Clone();

        internal static void BeginFrame()
        {
            for (int i = 0; i < buttonsNow.Length; i++) { buttonsPrev[i] = buttonsNow[i]; buttonsNow[i] = buttonsSet[i]; }
            keysPrev.Clear(); keysPrev.UnionWith(keysNow);
            keysNow.Clear(); keysNow.UnionWith(keysSet);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>A monitor; tests replace Display.displays with the sizes they want (default: one 1920x1080).</summary>
    public class Display
    {
        public static Display[] displays = { new Display(1920, 1080) };
        public static Display main => displays[0];
        internal int renderingWidth, renderingHeight;
        bool activated;
        public Display(int width, int height) { systemWidth = renderingWidth = width; systemHeight = renderingHeight = height; }
        public int systemWidth { get; }
        public int systemHeight { get; }
        public bool active => activated || this == main;
        public void Activate() => activated = true;
        /// <summary>Size of the display's window: the main one follows Screen.</summary>
        internal static Vector2 SizeOf(int index)
        {
            var d = index >= 0 && index < displays.Length ? displays[index] : main;
            return new Vector2(d.renderingWidth, d.renderingHeight);
        }
    }

    /// <summary>The main display's window (settable); currentResolution is the main monitor's.</summary>
    public static class Screen
    {
        public static int width { get => Display.main.renderingWidth; set => Display.main.renderingWidth = value; }
        public static int height { get => Display.main.renderingHeight; set => Display.main.renderingHeight = value; }
        public static Resolution currentResolution => new Resolution { width = Display.main.systemWidth, height = Display.main.systemHeight };
    }

    public sealed class TextMesh : Component
    {
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
