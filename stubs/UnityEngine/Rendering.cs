// Stand-in for UnityEngine's rendering surface and IMGUI (CoreModule, IMGUIModule): renderers,
// materials, cameras, fog, the screen, and GUI calls. Nothing is drawn: each GUI call's rect and
// text are recorded for the frame, and a button clicked by the host returns true once.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Camera : Behaviour { }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material(string name, params (string Name, float Value)[] floats)
        {
            this.name = name;
            foreach (var f in floats) _floats[f.Name] = f.Value;
        }
        public bool HasProperty(string name) => _floats.ContainsKey(name);
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
    }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080. Unity reports the actual window or display
        /// resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// This texture stores no pixels: the constructor, SetPixel and Apply all do nothing,
        /// unlike Unity.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; padding = other.padding;
        }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    /// <summary>One recorded GUI call: its kind, rect and text.</summary>
    public sealed class GuiCall
    {
        public string Kind;
        public Rect Rect;
        public string Text;
    }

    public static class GUI
    {
        private static List<GuiCall> _frame = new List<GuiCall>();
        private static readonly List<string> Clicks = new List<string>();
        private static readonly List<string> ClicksNow = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The calls made during the last frame's OnGUI pass, in call order.</summary>
        public static IReadOnlyList<GuiCall> LastFrame { get; private set; } = new List<GuiCall>();

        /// <summary>Clicks the button with this text during the next frame.</summary>
        public static void Click(string text) => Clicks.Add(text);

        internal static void BeginFrame()
        {
            _frame = new List<GuiCall>();
            ClicksNow.Clear();
            ClicksNow.AddRange(Clicks);
            Clicks.Clear();
        }

        internal static void EndFrame() => LastFrame = _frame;

        private static void Record(string kind, Rect rect, string text) => _frame.Add(new GuiCall { Kind = kind, Rect = rect, Text = text });

        /// <summary>
        /// Styles and colours are ignored; only the kind, rect and text are recorded. Nothing is
        /// laid out or drawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, "");
        public static void Box(Rect position, string text) => Record("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static bool Button(Rect position, string text)
        {
            Record("Button", position, text);
            return ClicksNow.Remove(text);
        }
    }
}
