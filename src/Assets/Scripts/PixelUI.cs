using UnityEngine;

namespace QuataZo
{
    /// <summary>The game's pixel charset lives in TWO fonts:
    /// VT323 for running text, Press Start 2P for titles and keyword accents.</summary>
    public static class PixelUI
    {
        static Font _body, _title;
        /// <summary>A 30×30 pixel frame built in code and 9-sliced around panels.</summary>
        static Texture2D _frame, _px;   // _px = a shared 1×1 white pixel, for clean flat fills
        static bool _loaded;

        public static Font Body
        {
            get { Ensure(); return _body; }
        }

        public static Font Title
        {
            get { Ensure(); return _title; }
        }

        static void Ensure()
        {
            if (_loaded) return;
            // Set before loading, so a missing font is never retried and Body or Title can stay
            // null.
            _loaded = true;
            _body = Resources.Load<Font>("Fonts/VT323");
            _title = Resources.Load<Font>("Fonts/PressStart2P");
            _px = new Texture2D(1, 1);
            _px.SetPixel(0, 0, Color.white);
            _px.Apply();

            _frame = new Texture2D(30, 30, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var clear = new Color(0, 0, 0, 0);
            var outline = new Color(0.06f, 0.05f, 0.04f, 1f);
            var trim    = new Color(1f, 1f, 1f, 1f);

            void Rivet(int cx, int cy)
            {
                for (int yy = 0; yy < 4; yy++) for (int xx = 0; xx < 4; xx++)
                {
                    bool rim = xx == 0 || yy == 0 || xx == 3 || yy == 3;
                    _frame.SetPixel(cx + xx, cy + yy, rim ? outline : trim);
                }
            }

            var panel = new Color(0.62f, 0.62f, 0.62f, 1f);   // neutral tint — recoloured per use
            for (int y = 0; y < 30; y++)
            {
                for (int x = 0; x < 30; x++)
                {
                    // r is the distance to the nearest edge. Rings 0–3 form the border and
                    // everything inside is transparent, so the separate fill shows through.
                    // Example: (2, 10) gives r = 2, the panel ring.
                    int r = Mathf.Min(Mathf.Min(x, y), Mathf.Min(29 - x, 29 - y));
                    Color c;
                    if (r == 0) c = outline;
                    else if (r == 1) c = trim;
                    else if (r == 2) c = panel;
                    else if (r == 3) c = outline;
                    else c = clear;
                    _frame.SetPixel(x, y, c);
                }
            }
            // corner rivets
            Rivet(1, 1);
            Rivet(25, 1);
            Rivet(1, 25);
            Rivet(25, 25);
            _frame.Apply();
        }

        /// <summary>Pixel-bevelled panel: a flat fill with a top sheen and bottom shadow line,
        /// then the 9-slice frame drawn over it, tinted with the border colour.</summary>
        public static void DrawPanel(Rect r, Color bg, Color border)
        {
            Ensure();
            var prev = GUI.color;
            // The fill is inset 2 px so its edges sit under the frame's opaque rings.
            GUI.color = bg; GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), _px);
            GUI.color = new Color(1f, 1f, 1f, 0.05f); // cheap top sheen
            GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, 1f), _px);
            GUI.color = new Color(0f, 0f, 0f, 0.25f);
            GUI.DrawTexture(new Rect(r.x + 4f, r.yMax - 5f, r.width - 8f, 1f), _px);
            GUI.color = prev;
            // Frame, drawn on top: a tint template recoloured by the border colour.
            GUI.DrawTexture(r, _frame, ScaleMode.StretchToFill, true, 0f, border,
                            new Vector4(9f, 9f, 9f, 9f), 0f);
        }

        /// <summary>Called from OnGUI scopes once: swaps the default skin font.</summary>
        public static void ApplyFont()
        {
            Ensure();
            // Guarded so the skin font and label clipping are only reassigned when the body font
            // loaded and is not already set.
            if (_body != null && GUI.skin.font != _body)
            {
                GUI.skin.font = _body;
                GUI.skin.label.clipping = TextClipping.Overflow;
            }
        }
    }
}
