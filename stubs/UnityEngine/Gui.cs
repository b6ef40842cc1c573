// A plain stand-in for Unity's IMGUI: nothing is painted; every label, button, field and slider is recorded for Host.Drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Font : Object { }

    public class RectOffset
    {
        internal readonly int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public RectOffset margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        /// <summary>An independent copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping;
            margin = other.margin.Copy(); padding = other.padding.Copy();
        }

        public static GUIStyle none { get; } = new GUIStyle();

        /// <summary>A rough size: characters of about half the font size, lines of 1.25 times it.</summary>
        public Vector2 CalcSize(GUIContent content) => Size(content?.text, 0f);

        internal Vector2 Size(string text, float wrapWidth)
        {
            int fs = fontSize > 0 ? fontSize : 13;
            float cw = fs * 0.55f, lh = (float)Math.Ceiling(fs * 1.25f), inner = wrapWidth - padding.left - padding.right;
            float w = 0f;
            int n = 0;
            foreach (var line in (text ?? "").Split('\n'))
            {
                float lw = line.Length * cw;
                w = Math.Max(w, lw);
                n += wordWrap && wrapWidth > 0f && inner > 0f ? Math.Max(1, (int)Math.Ceiling(lw / inner)) : 1;
            }
            if (wordWrap && wrapWidth > 0f) w = Math.Min(w, Math.Max(0f, inner));
            return new Vector2((float)Math.Ceiling(w) + padding.left + padding.right, n * lh + padding.top + padding.bottom);
        }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label, button, box;
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        /// <summary>Where the mouse is in the current GUI coordinates: at a Host.ClickAt point, else far off screen.</summary>
        public Vector2 mousePosition => GUI.Mouse;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin
        {
            label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } },
            button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } },
            box = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } },
        };

        /// <summary>
        /// The style is ignored: only the text and the rect are recorded, and a label with empty
        /// text is not recorded at all.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position, 0f);
        /// <summary>
        /// Returns true only when a pending Host click names the button by its text or falls inside
        /// its rect, never from real mouse input as in Unity, and the style is not used.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        /// <summary>
        /// The view rect is ignored and nothing is clipped; the scroll position comes back
        /// unchanged, unlike Unity, where scrollbars and the wheel can move it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            PushOffset(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }
        public static void EndScrollView() => PopOffset();

        // ---- recording ----

        internal static List<GuiItem> _items = new List<GuiItem>();
        static readonly Stack<Vector2> _offsets = new Stack<Vector2>();
        static Vector2 _offset, _mouse = new Vector2(-10000f, -10000f);
        static int _fields, _sliders;

        internal static void BeginFrame(Vector2? clickAt)
        {
            _items = new List<GuiItem>();
            _fields = _sliders = 0;
            _mouse = clickAt ?? new Vector2(-10000f, -10000f);
            GUILayout.BeginFrame();
        }

        /// <summary>Each OnGUI call starts from a clean GUI state, as Unity's does.</summary>
        internal static void BeginCall()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
            _offset = Vector2.zero; _offsets.Clear();
            GUILayout.BeginCall();
        }

        internal static void PushOffset(float x, float y) { _offsets.Push(_offset); _offset = new Vector2(_offset.x + x, _offset.y + y); }
        internal static void PopOffset() { if (_offsets.Count > 0) _offset = _offsets.Pop(); }
        internal static Vector2 Mouse => matrix.InversePoint(_mouse) - _offset;

        /// <summary>Records an item with its rect in screen pixels (groups, scroll views and GUI.matrix applied).</summary>
        static GuiItem Record(string kind, string text, Rect r, float value)
        {
            Vector2 a = matrix.MultiplyPoint(new Vector2(r.x + _offset.x, r.y + _offset.y));
            Vector2 b = matrix.MultiplyPoint(new Vector2(r.x + r.width + _offset.x, r.y + r.height + _offset.y));
            var item = new GuiItem { Kind = kind, Text = text ?? "", Value = value,
                                     Rect = new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)) };
            if (kind != "label" || item.Text.Length > 0) _items.Add(item);
            return item;
        }

        /// <summary>A button: true when a pending host click matches it (and the GUI is enabled).</summary>
        internal static bool Press(Rect r, string text)
        {
            var it = Record("button", text, r, enabled ? 1f : 0f);
            if (!enabled) return false;
            bool hit = Host._click != null ? it.Text.Contains(Host._click, StringComparison.Ordinal)
                                           : Host._clickAt is Vector2 p && it.Rect.Contains(p);
            if (hit) { Host._click = null; Host._clickAt = null; }
            return hit;
        }

        internal static string Field(Rect r, string text, int maxLength)
        {
            _fields++;
            if (enabled && Host._type?.n == _fields)
            {
                text = Host._type.Value.text;
                Host._type = null;
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Record("textfield", text, r, 0f);
            return text;
        }

        internal static float Slider(Rect r, float value, float left, float right)
        {
            _sliders++;
            if (enabled && Host._slide?.n == _sliders)
            {
                value = Mathf.Clamp(Host._slide.Value.value, Math.Min(left, right), Math.Max(left, right));
                Host._slide = null;
            }
            Record("slider", null, r, value);
            return value;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly char _kind;
        internal readonly float _value;
        internal GUILayoutOption(char kind, float value) { _kind = kind; _value = value; }
    }

    /// <summary>A simple layout: areas, rows stacked down, horizontal groups split left to right
    /// (by what the same group held last frame), Width/Height/MinHeight/ExpandWidth and Space honoured.</summary>
    public static class GUILayout
    {
        /// <summary>
        /// Items are always spaced by this fixed gap and style margins play no part, unlike Unity's
        /// layout.
        /// </summary>
        const float Gap = 4f;

        sealed class Group
        {
            public Rect r;
            public bool horiz, flex;
            public float? fixedH;
            public float cx, cy, maxH, fixedW, flexW = -1f;
            public int index, n, nFlex;
        }

        static readonly List<Group> _stack = new List<Group>();
        static List<(int flex, float fixedW, int n)> _prev = new List<(int, float, int)>(), _now = new List<(int, float, int)>();
        static readonly GUIStyle _field = new GUIStyle { padding = new RectOffset(3, 3, 2, 2) };
        static readonly GUIStyle _area = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 2, 2) };

        internal static void BeginFrame() { _prev = _now; _now = new List<(int, float, int)>(); }
        internal static void BeginCall() => _stack.Clear();

        static Group Top
        {
            get
            {
                if (_stack.Count == 0) _stack.Add(new Group { r = new Rect(0f, 0f, Screen.width, Screen.height) });
                return _stack[_stack.Count - 1];
            }
        }

        static Group Pop() { var g = Top; _stack.RemoveAt(_stack.Count - 1); return g; }

        internal static float? Opt(GUILayoutOption[] o, char kind)
        {
            if (o != null) foreach (var x in o) if (x != null && x._kind == kind) return x._value;
            return null;
        }

        /// <summary>A child's width: a fixed Width, its content (ExpandWidth(false)), or the row's share.</summary>
        internal static float ChildWidth(GUILayoutOption[] o, float content, out bool flex)
        {
            float? w = Opt(o, 'w');
            flex = w == null && Opt(o, 'x') != 0f;
            var g = Top;
            if (!flex) return w ?? content;
            if (!g.horiz) return g.r.width;
            return g.flexW >= 0f ? g.flexW : Math.Min(content, Math.Max(0f, g.r.width - g.cx));
        }

        internal static Rect Put(float w, float h, bool flex)
        {
            var g = Top;
            if (!g.horiz) { g.cy += h + Gap; return new Rect(g.r.x, g.r.y + g.cy - h - Gap, w, h); }
            var r = new Rect(g.r.x + g.cx, g.r.y, w, h);
            g.cx += w + Gap; g.maxH = Math.Max(g.maxH, h); g.n++;
            if (flex) g.nFlex++; else g.fixedW += w;
            return r;
        }

        static Rect Item(string text, GUIStyle style, GUILayoutOption[] o)
        {
            style = style ?? GUI.skin.label;
            Vector2 size = style.Size(text, 0f);
            float w = ChildWidth(o, size.x, out bool flex);
            float h = Opt(o, 'h') ?? Math.Max(style.wordWrap ? style.Size(text, w).y : size.y, Opt(o, 'm') ?? 0f);
            return Put(w, h, flex);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption('m', minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('x', expand ? 1f : 0f);

        /// <summary>
        /// Sizes come from the rough character-count estimate in GUIStyle.Size, so rects differ
        /// from Unity's font-measured ones.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Item(text, style, options), text, style);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Press(Item(text, style ?? GUI.skin.button, options), text);
        /// <summary>
        /// Keyboard input never reaches the field; only text the Host supplies for its place in
        /// draw order replaces it, cut to maxLength.
        /// </summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(Item(text, _field, options), text, maxLength);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(Item(text, _area, options), text, maxLength);

        /// <summary>
        /// The value changes only through Host, clamped to the range, and the height is 12 px
        /// unless a Height option is given.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float w = ChildWidth(options, 100f, out bool flex);
            return GUI.Slider(Put(w, Opt(options, 'h') ?? 12f, flex), value, leftValue, rightValue);
        }

        public static void Space(float pixels)
        {
            var g = Top;
            if (g.horiz) { g.cx += pixels; g.fixedW += pixels; }
            else g.cy += pixels;
        }

        /// <summary>
        /// Adds nothing in a vertical group, unlike Unity, where it takes up spare height.
        /// </summary>
        public static void FlexibleSpace() { if (Top.horiz) Put(ChildWidth(null, 0f, out _), 0f, true); }

        public static void BeginArea(Rect screenRect)
        {
            GUI.PushOffset(screenRect.x, screenRect.y);
            _stack.Add(new Group { r = new Rect(0f, 0f, screenRect.width, screenRect.height) });
        }

        public static void EndArea() { Pop(); GUI.PopOffset(); }

        static Group Begin(GUILayoutOption[] o, bool horiz)
        {
            var p = Top;
            float w = ChildWidth(o, Math.Max(0f, p.r.width - (p.horiz ? p.cx : 0f)), out bool flex);
            float? fh = Opt(o, 'h');
            var g = new Group
            {
                r = new Rect(p.r.x + (p.horiz ? p.cx : 0f), p.r.y + (p.horiz ? 0f : p.cy), w, fh ?? Math.Max(0f, p.r.height - (p.horiz ? 0f : p.cy))),
                horiz = horiz, flex = flex, fixedH = fh, index = -1,
            };
            if (horiz)
            {
                g.index = _now.Count;
                _now.Add((0, 0f, 0));
                if (g.index < _prev.Count && _prev[g.index].flex > 0)
                {
                    var last = _prev[g.index];
                    g.flexW = Math.Max(0f, (w - last.fixedW - Gap * (last.n - 1)) / last.flex);
                }
            }
            _stack.Add(g);
            return g;
        }

        static void End(Group g, float h)
        {
            if (g.index >= 0) _now[g.index] = (g.nFlex, g.fixedW, g.n);
            Put(g.r.width, h, g.flex);
        }

        static void EndGroup() { var g = Pop(); End(g, g.fixedH ?? (g.horiz ? g.maxH : Math.Max(0f, g.cy - Gap))); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(options, true);
        /// <summary>
        /// The style is ignored, so a styled group gets no padding or background here.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(options, true);
        public static void EndHorizontal() => EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(options, false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(options, false);
        public static void EndVertical() => EndGroup();

        /// <summary>A view as high as its content, up to the room left (or its Height).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var g = Begin(options, false);
            GUI.PushOffset(g.r.x - scrollPosition.x, g.r.y - scrollPosition.y);
            _stack.Add(new Group { r = new Rect(0f, 0f, g.r.width, 100000f) });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            float content = Math.Max(0f, Pop().cy - Gap);
            GUI.PopOffset();
            var g = Pop();
            End(g, g.fixedH ?? (g.r.height > 0f ? Math.Min(content, g.r.height) : content));
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GetRect(width, height, null);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            float w = GUILayout.ChildWidth(options, width, out bool flex);
            return GUILayout.Put(w, GUILayout.Opt(options, 'h') ?? height, flex);
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                       * Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
