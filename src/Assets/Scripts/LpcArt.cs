using System.Collections.Generic;
using UnityEngine;

namespace QuataZo
{
    /// <summary>
    /// Loads Universal-LPC character sheets from Resources and pulls out walk-cycle frames.
    ///
    /// LPC sheet geometry: 64×64 cells, 13 columns × 54 rows. Columns are animation frames
    /// (0 = stand, 1–8 = walk), so 9 frames per row are sliced for the walk cycle.
    ///
    /// Row layout for the universal/male base body:
    ///   8 = walkup         9 = walkleft       10 = walkdown       11 = walkright
    ///
    /// See LoadFrame / LoadRow / LoadFrames for single-frame and arbitrary-row/column slicing.
    /// </summary>
    public static class LpcArt
    {
        // 9 frames per row in the walkcycle block, per the LPC spec.
        // Everything below assumes this constant — do not change it.
        private const int WalkFramesPerRow = 9;

        /// <summary>Default sheet dimensions for the base/body sheets: 64px cells, 13 cols × 54 rows.</summary>
        public const int DefaultCols = 13;
        public const int DefaultRows = 54;

        /// <summary>Hero sheets are a LARGER TIER: 26 cols × 78 rows (same rows/layout).</summary>
        public const int HeroCols = 26;
        public const int HeroRows = 78;

        /// <summary>Load + slice the walk frames from a 13×54 sheet at the given Resources path,
        /// with the default cell size (64px) and no padding.</summary>
        public static bool TryLoadWalk(
            string resourcePath,
            out Sprite[] up, out Sprite[] left, out Sprite[] down, out Sprite[] right,
            int cols = DefaultCols, int rows = DefaultRows)
        {
            // All four outputs are null whenever this returns false.
            up = left = down = right = null;

            var tex = LoadTexture(resourcePath);
            if (tex == null) return false;

            // Cell size comes from the actual texture, so the same code serves both tiers and half
            // resolution. Example: a 832-px-wide sheet over 13 cols gives 64, and at HalfRes
            // 416/13 gives 32.
            float fw = tex.width  / (float)cols;
            float fh = tex.height / (float)rows;

            up    = Row(tex, 8,  fw, fh);
            left  = Row(tex, 9,  fw, fh);
            down  = Row(tex, 10, fw, fh);
            right = Row(tex, 11, fw, fh);
            return true;
        }

        /// <summary>Slice a single frame at (row, col) on a sheet with the given cols/rows layout.</summary>
        public static Sprite LoadFrame(string resourcePath, int row, int col, int cols = DefaultCols, int rows = DefaultRows)
        {
            // The key holds only path, row and col. A later call for the same cell with a
            // different cols/rows layout, or after HalfRes changes, gets the sprite sliced first.
            string key = resourcePath + ":" + row + ":" + col;
            if (_frameCache.TryGetValue(key, out var cached)) return cached;

            var tex = LoadTexture(resourcePath);
            if (tex == null) return null;

            float fw = tex.width  / (float)cols;
            float fh = tex.height / (float)rows;
            // Texture y runs bottom-up while sheet rows count from the top. Example: height 3456,
            // fh 64, row 10 gives y = 3456 − 704 = 2752.
            float y  = tex.height - (row + 1) * fh;

            // Pixels-per-unit equals the cell height, so every frame is one world unit tall
            // whatever the sheet tier.
            var s = Sprite.Create(tex, new Rect(col * fw, y, fw, fh), new Vector2(0.5f, 0.5f), fh, 0, SpriteMeshType.FullRect);
            _frameCache[key] = s;
            return s;
        }

        /// <summary>Slice a full row of <paramref name="cols"/> frames at grid row <paramref name="row"/>
        /// on a sheet with the given dimensions.</summary>
        public static Sprite[] LoadRow(string resourcePath, int row, int cols, int rows)
        {
            var frames = new Sprite[cols];
            for (int c = 0; c < cols; c++) frames[c] = LoadFrame(resourcePath, row, c, cols, rows);
            // Null only when the first frame fails, which happens when the texture cannot load.
            return frames[0] != null ? frames : null;
        }

        /// <summary>Slice a contiguous run of <paramref name="count"/> frames starting at
        /// column <paramref name="startCol"/> on row <paramref name="row"/> — a segment of a row
        /// without ever reading the surrounding cells.</summary>
        public static Sprite[] LoadFrames(string resourcePath, int row, int startCol, int count, int cols = DefaultCols, int rows = DefaultRows)
        {
            var frames = new Sprite[count];
            for (int c = 0; c < count; c++) frames[c] = LoadFrame(resourcePath, row, startCol + c, cols, rows);
            return frames[0] != null ? frames : null;
        }

        // ── cache + helpers ──────────────────────────────────────────────────
        static readonly Dictionary<string, Sprite> _frameCache = new Dictionary<string, Sprite>();

        /// <summary>Set true = sprites load at HALF resolution: every sheet is 2×2 AVERAGED into
        /// a new texture before frames are sliced from it.</summary>
        public static bool HalfRes = false;

        static readonly Dictionary<string, Texture2D> _halfCache = new Dictionary<string, Texture2D>();

        static Texture2D LoadTexture(string resourcePath)
        {
            var full = LoadRawTexture(resourcePath);
            // HalfRes is checked per load, but sprites already in _frameCache keep the resolution
            // they were cut at.
            if (full == null || !HalfRes) return full;
            return GetHalfRes(resourcePath, full);
        }

        static Texture2D LoadRawTexture(string resourcePath)
        {
            // Plain-PNG import is the norm: Resources.Load resolves it directly as a Texture2D.
            // The loader also tolerates a Sprite-mode import AND a Multiple-mode SPRITE SHEET —
            // Resources.LoadAll returns every embedded asset at the path, so pick the first
            // Texture2D or a Sprite's backing texture.
            var tex = Resources.Load<Texture2D>(resourcePath);
            if (tex != null) return tex;
            foreach (var a in Resources.LoadAll(resourcePath))
            {
                if (a is Texture2D t) return t;
                if (a is Sprite s && s.texture != null) return s.texture;
            }
            return null;
        }

        /// <summary>Downscale once per sheet: 2×2 average — each output pixel is the mean of a
        /// clean 2×2 block.</summary>
        static Texture2D GetHalfRes(string key, Texture2D src)
        {
            if (_halfCache.TryGetValue(key, out var cached)) return cached;
            Color32[] p;
            // GetPixels32 throws on a texture that is not Read/Write enabled. Caching the full-res
            // texture means the warning is logged once per sheet.
            try { p = src.GetPixels32(); }
            catch
            {
                Debug.LogWarning("LpcArt: '" + key + "' is not Read/Write Enabled — can't downscale; using full-res (will look soft at 32 PPU).");
                _halfCache[key] = src;
                return src;
            }
            // Odd widths or heights drop the last column or row. The Min clamps keep every read
            // inside the source bounds.
            int W = src.width, H = src.height, w2 = W / 2, h2 = H / 2;
            var o = new Color32[w2 * h2];
            for (int y = 0; y < h2; y++)
                for (int x = 0; x < w2; x++)
                {
                    int x0 = x * 2, y0 = y * 2;
                    int x1 = Mathf.Min(x0 + 1, W - 1), y1 = Mathf.Min(y0 + 1, H - 1);
                    Color32 a = p[y0 * W + x0], b = p[y0 * W + x1], c = p[y1 * W + x0], d = p[y1 * W + x1];
                    // The four channel values are summed as ints, at most 1020, so dividing by 4
                    // always fits a byte. The division truncates.
                    o[y * w2 + x] = new Color32((byte)((a.r + b.r + c.r + d.r) / 4), (byte)((a.g + b.g + c.g + d.g) / 4),
                        (byte)((a.b + b.b + c.b + d.b) / 4), (byte)((a.a + b.a + c.a + d.a) / 4));
                }
            // Point filtering keeps the averaged pixels hard-edged when scaled.
            var tex = new Texture2D(w2, h2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels32(o);
            tex.Apply();
            _halfCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Unlike LoadFrame, this bypasses the frame cache and creates new sprites on every call.
        /// </summary>
        static Sprite[] Row(Texture2D tex, int row, float fw, float fh)
        {
            var frames = new Sprite[WalkFramesPerRow];
            float y = tex.height - (row + 1) * fh;
            for (int c = 0; c < WalkFramesPerRow; c++)
            {
                var rect = new Rect(c * fw, y, fw, fh);
                frames[c] = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), fh, 0, SpriteMeshType.FullRect);
            }
            return frames;
        }
    }
}
