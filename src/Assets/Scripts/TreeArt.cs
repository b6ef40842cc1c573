using System.Collections.Generic;
using UnityEngine;

namespace QuataZo
{
    /// <summary>
    /// Cuts a packed prop sheet (trees, rocks, plants) into its separate props: each island
    /// of touching opaque pixels becomes one sprite standing on its base, 32 px a unit.
    /// </summary>
    public static class TreeArt
    {
        /// <summary>The props of the sheet at a Resources path whose width and height both lie
        /// in minPx..maxPx, or null when the sheet is absent or holds none of that size.</summary>
        public static Sprite[] LoadTrees(string resourcePath, int minPx, int maxPx)
        {
            var tex = Resources.Load<Texture2D>(resourcePath);
            if (tex == null) return null;
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            var seen = new bool[px.Length];
            var stack = new Stack<int>();
            var props = new List<Sprite>();
            for (int start = 0; start < px.Length; start++)
            {
                if (seen[start] || px[start].a == 0) continue;
                // Flood the island (8-connected), keeping its bounding box.
                int x0 = w, y0 = h, x1 = 0, y1 = 0;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), x = i % w, y = i / w;
                    x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                    y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                    for (int ny = y - 1; ny <= y + 1; ny++)
                        for (int nx = x - 1; nx <= x + 1; nx++)
                        {
                            if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                            int n = ny * w + nx;
                            if (seen[n] || px[n].a == 0) continue;
                            seen[n] = true;
                            stack.Push(n);
                        }
                }
                int iw = x1 - x0 + 1, ih = y1 - y0 + 1;
                if (iw < minPx || ih < minPx || iw > maxPx || ih > maxPx) continue;
                props.Add(Sprite.Create(tex, new Rect(x0, y0, iw, ih), new Vector2(0.5f, 0f), 32f));
            }
            return props.Count > 0 ? props.ToArray() : null;
        }
    }
}
