/*
 * Stand-in for the Unity engine's immediate-mode GUI, screen, keys, scenes and device info. GUI
 * draws nothing; Button answers a left press inside its rect, and Event.current gives the mouse in
 * GUI coordinates, through the inverse of GUI.matrix.
 */
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum CursorLockMode { None, Locked, Confined }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public sealed class Font : Object { }

    public sealed class Event
    {
        internal readonly Vector2 screenPosition;
        internal Event(EventType type, int button, Vector2 screenPosition) { this.type = type; this.button = button; this.screenPosition = screenPosition; }

        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        public int button { get; }
        public Vector2 mousePosition => GUI.matrix.inverse.MultiplyPoint3x4(screenPosition);
        public void Use() { type = EventType.Used; }
    }

    public sealed class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; font = other.font; wordWrap = other.wordWrap; alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public GUIStyleState onActive { get; private set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; private set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 14 };
        public GUIStyle button { get; } = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Both draw nothing and ignore every argument, unlike Unity, which renders the texture or
        /// the text with the style.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { }

        /// <summary>
        /// True for a left press inside the rect, which uses the event.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var e = Event.current;
            // This returns true on the press itself and ignores text and style, while Unity's
            // GUI.Button returns true only when the left button is released over the rect after it
            // was pressed there.
            if (e == null || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Engine.Step sets this to zero before each behaviour's OnGUI, so ids start at 1.
        /// GetControlID ignores its hint, focus and rect, unlike Unity, whose ids also depend on
        /// the hint.
        /// </summary>
        internal static int lastControlId;
        public static int hotControl { get; set; }

        /// <summary>
        /// Ids count up in call order within each OnGUI, so a control keeps its id from event to event.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) { return ++lastControlId; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 by 1080, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The host sets Null for a run with no graphics device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "main" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() { return active; }

        /// <summary>
        /// Makes a new scene active; the objects stay.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // The change takes effect at once, every object is kept, and each load raises the
            // handle by one. Unity's LoadScene takes effect in the next frame and destroys the old
            // scene's objects unless DontDestroyOnLoad kept them.
            var previous = active;
            active = new Scene { handle = previous.handle + 1, name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
