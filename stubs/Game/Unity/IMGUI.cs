// Stand-in for the Unity IMGUI subset the overlay calls (GUI, GUILayout, GUIStyle, Event, Rect, Color, Texture2D), recording what is drawn as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum TextAnchor { MiddleCenter = 4 }

    public class Texture2D : Object
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f);
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public enum EventType { MouseUp = 1, Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Cell(text, style, false, position);

        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Cell(text, style, false, null);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Cell(text, style, true, null);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiRecorder.BeginRow();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.BeginRow();
        public static void EndHorizontal() => GuiRecorder.EndRow();

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        /// <summary>Runs the window function in place; the rect comes back as given (no auto-sizing in the stand-in).</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style,
            params GUILayoutOption[] options)
        {
            GuiRecorder.Window(id, content?.text, () => func(id));
            return screenRect;
        }
    }

    /// <summary>
    /// Stand-in only: runs the OnGUI passes each frame and keeps a text dump of what the last Repaint drew, one block per
    /// window or free label, one line per row, cells joined by " | ", a cell's colour named in front of it when it is
    /// not plain light text ("[red]text"), buttons as "&lt;text&gt;".
    /// </summary>
    public static class GuiRecorder
    {
        private sealed class Area
        {
            public string Title;
            public readonly List<string> Rows = new List<string>();
        }

        private static List<Area> _frame;
        private static Area _area;
        private static List<string> _row;
        private static int _depth;
        private static readonly List<string> _buttons = new List<string>();
        private static List<string> _lastButtons = new List<string>();
        private static string _click;

        /// <summary>What the last Repaint pass drew; empty when nothing was drawn.</summary>
        public static string LastFrame { get; private set; } = "";

        // Runs when the Game assembly loads, so the engine's frame loop always has its GUI passes.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Hook() => Engine.GuiPass = RunGuiPass;
#pragma warning restore CA2255

        /// <summary>
        /// Presses the button of the last frame whose text equals buttonText (else the first that contains it, ignoring
        /// case): it returns true in the next frame's input pass. False when the last frame drew no such button.
        /// </summary>
        public static bool Click(string buttonText)
        {
            _click = _lastButtons.FirstOrDefault(b => b == buttonText)
                ?? _lastButtons.FirstOrDefault(b => b.IndexOf(buttonText, StringComparison.OrdinalIgnoreCase) >= 0);
            return _click != null;
        }

        /// <summary>One GUI event cycle: with a pending click Layout and MouseUp first, then Layout and Repaint (recorded).</summary>
        public static void RunGuiPass(List<MonoBehaviour> behaviours)
        {
            if (_click != null)
            {
                Pass(behaviours, EventType.Layout);
                Pass(behaviours, EventType.MouseUp);
                _click = null;
            }
            Pass(behaviours, EventType.Layout);
            _frame = new List<Area>();
            _buttons.Clear();
            Pass(behaviours, EventType.Repaint);
            var text = new StringBuilder();
            foreach (var area in _frame.Where(a => a.Rows.Count > 0))
            {
                text.Append("== ").Append(area.Title).Append(" ==\n");
                foreach (var row in area.Rows) text.Append(row).Append('\n');
            }
            LastFrame = text.ToString();
            _lastButtons = _buttons.ToList();
            _frame = null;
        }

        private static void Pass(List<MonoBehaviour> behaviours, EventType type)
        {
            Event.current = new Event { type = type };
            _area = null;
            _row = null;
            _depth = 0;
            foreach (var b in behaviours)
                if (b && b.enabled && b.gameObject.activeInHierarchy) Engine.Send(b, "OnGUI");
            Event.current = null;
        }

        internal static void Window(int id, string title, Action draw)
        {
            var (area, row, depth) = (_area, _row, _depth);
            _area = new Area { Title = "window " + id + (string.IsNullOrEmpty(title) ? "" : " " + title) };
            _row = null;
            _depth = 0;
            _frame?.Add(_area);
            try
            {
                draw();
            }
            finally
            {
                (_area, _row, _depth) = (area, row, depth);
            }
        }

        internal static void BeginRow()
        {
            if (_depth++ == 0) _row = new List<string>();
        }

        internal static void EndRow()
        {
            if (_depth == 0 || --_depth > 0) return;
            if (_row.Count > 0) CurrentArea().Rows.Add(string.Join(" | ", _row));
            _row = null;
        }

        /// <summary>Records a label or button cell; a button returns true in the input pass after Click named it.</summary>
        internal static bool Cell(string text, GUIStyle style, bool button, Rect? freePosition)
        {
            bool pressed = button && _click != null && text == _click && Event.current?.type == EventType.MouseUp;
            if (pressed) _click = null;
            if (_frame == null) return pressed;
            string colour = ColourName(style.normal.textColor);
            string cell = (colour == null ? "" : "[" + colour + "]") + (button ? "<" + text + ">" : text);
            if (button) _buttons.Add(text);
            if (freePosition is Rect r && _area == null)
            {
                var free = new Area { Title = "label at " + (int)r.x + "," + (int)r.y };
                free.Rows.Add(cell);
                _frame.Add(free);
            }
            else if (_depth > 0) _row.Add(cell);
            else CurrentArea().Rows.Add(cell);
            return pressed;
        }

        private static Area CurrentArea()
        {
            if (_area == null)
            {
                _area = new Area { Title = "screen" };
                _frame?.Add(_area);
            }
            return _area;
        }

        /// <summary>Null for near-neutral light text (the default), otherwise a plain name from the colour's hue.</summary>
        internal static string ColourName(Color c)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            if (max <= 0f || d / max < 0.15f) return max >= 0.8f ? null : max >= 0.35f ? "gray" : "black";
            float hue = max == c.r ? 60f * (((c.g - c.b) / d + 6f) % 6f) : max == c.g ? 60f * ((c.b - c.r) / d + 2f) : 60f * ((c.r - c.g) / d + 4f);
            return hue < 15f || hue >= 330f ? "red" : hue < 40f ? "orange" : hue < 70f ? "gold" : hue < 170f ? "green"
                : hue < 200f ? "cyan" : hue < 260f ? "blue" : "purple";
        }
    }
}
