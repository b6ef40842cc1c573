/*
 * Draws small pixel sprites and portraits in code by filling blank RGBA textures with boxes, discs
 * and single pixels, then wrapping them as sprites with a pivot and a pixels-per-unit scale. Each
 * public getter first looks in a static dictionary, so a picture is drawn once and the same Sprite
 * or Texture2D object comes back on later calls. Blank, Box and Disc only write pixels; Make, or
 * the explicit Apply in GetTexture, uploads them, so every shape must be drawn before that call.
 * Names GetSprite or GetTexture don't know return null and are not cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuataZo
{
    /// <summary>
    /// The game's code art: small pixel sprites and portraits drawn from a few coloured
    /// shapes, used wherever the LPC sheets are absent. Each is drawn once and cached.
    /// Props stand on their base (32 px a unit); the hero is centred, a unit tall.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Sprites by name; buildings are stored as "building_" + kind so they never collide with
        /// "tree", "rock" or the hero keys.
        /// </summary>
        static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Portrait textures, kept apart from sprites because GetTexture returns a Texture2D, not a
        /// Sprite.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        static readonly Color Bark = new Color(0.42f, 0.27f, 0.14f), Leaf = new Color(0.16f, 0.42f, 0.18f);
        static readonly Color Skin = new Color(0.96f, 0.78f, 0.6f), Hair = new Color(0.85f, 0.7f, 0.3f);
        static readonly Color Tunic = new Color(0.22f, 0.38f, 0.72f), Boots = new Color(0.3f, 0.2f, 0.14f);

        /// <summary>One repeating 32 px grass tile, for a tiled ground.</summary>
        public static Sprite GetGrassSprite()
        {
            if (_sprites.TryGetValue("grass", out var s)) return s;
            var t = Blank(32, 32);
            // Repeat wrap lets the texture tile when UV coordinates run past 0..1.
            t.wrapMode = TextureWrapMode.Repeat;
            Box(t, 0, 0, 32, 32, new Color(0.33f, 0.58f, 0.27f));
            // A fixed seed gives the same speckle pattern on every run.
            var rng = new System.Random(32);
            // 70 random pixels alternating dark and light green; a pixel may be hit twice, so
            // fewer than 70 may differ.
            for (int i = 0; i < 70; i++)
                t.SetPixel(rng.Next(32), rng.Next(32), i % 2 == 0 ? new Color(0.26f, 0.48f, 0.22f) : new Color(0.42f, 0.68f, 0.33f));
            // Centre pivot at 32 px a unit makes the tile exactly one unit square.
            return _sprites["grass"] = Make(t, new Vector2(0.5f, 0.5f), 32f);
        }

        /// <summary>"tree", "rock", or the hero facing "hero_down" / "hero_up" / "hero_side" (right).</summary>
        public static Sprite GetSprite(string name)
        {
            if (_sprites.TryGetValue(name, out var s)) return s;
            Texture2D t;
            switch (name)
            {
                case "tree":
                    // 32×48 at 32 px a unit is one unit wide and 1.5 tall, standing on its
                    // bottom-centre pivot.
                    t = Blank(32, 48);
                    // Trunk spans x 13..18 and y 0..17; the canopy disc (centre 16,30, radius 14)
                    // reaches down to y 16 and covers its top.
                    Box(t, 13, 0, 6, 18, Bark);
                    Disc(t, 16, 30, 14, Leaf);
                    Disc(t, 13, 33, 9, new Color(0.22f, 0.55f, 0.22f));
                    Disc(t, 11, 36, 4, new Color(0.35f, 0.68f, 0.3f));
                    return _sprites[name] = Make(t, new Vector2(0.5f, 0f), 32f);
                case "rock":
                    t = Blank(24, 18);
                    // Radius 8 around (12,8) fills x 4..20 and y 0..16, inside the 24×18 texture.
                    Disc(t, 12, 8, 8, new Color(0.45f, 0.45f, 0.48f));
                    Disc(t, 10, 10, 5, new Color(0.62f, 0.62f, 0.65f));
                    return _sprites[name] = Make(t, new Vector2(0.5f, 0f), 32f);
                case "hero_down": case "hero_up": case "hero_side":
                    // 16×24 at 24 px a unit makes the hero one unit tall and two thirds of a unit
                    // wide.
                    t = Blank(16, 24);
                    Box(t, 5, 0, 2, 5, Boots); Box(t, 9, 0, 2, 5, Boots);
                    Box(t, 4, 5, 8, 9, Tunic);
                    Disc(t, 8, 18, 5, Skin);
                    // Facing up, a hair disc of the same centre and radius covers the whole face,
                    // showing the back of the head.
                    if (name == "hero_up") Disc(t, 8, 18, 5, Hair);
                    else Box(t, 3, 21, 10, 3, Hair);
                    if (name == "hero_down") { t.SetPixel(6, 18, Color.black); t.SetPixel(10, 18, Color.black); }
                    // Side view: hair on the left edge and a single eye at x 11, so the hero faces
                    // right.
                    if (name == "hero_side") { Box(t, 3, 15, 3, 6, Hair); t.SetPixel(11, 18, Color.black); }
                    return _sprites[name] = Make(t, new Vector2(0.5f, 0.5f), 24f);
            }
            // An unknown name falls through to null without caching, so each such call runs the
            // switch again.
            return null;
        }

        /// <summary>A town building: "shop" (red roof), "inn" (blue roof) or "house", 3 units wide.</summary>
        public static Sprite GetBuilding(string kind)
        {
            string key = "building_" + kind;
            if (_sprites.TryGetValue(key, out var s)) return s;
            // Any kind other than "shop" or "inn", unknown ones included, gets the brown "house"
            // roof.
            Color roof = kind == "shop" ? new Color(0.7f, 0.2f, 0.16f)
                       : kind == "inn" ? new Color(0.2f, 0.3f, 0.62f) : new Color(0.48f, 0.3f, 0.18f);
            // 96×96 at 32 px a unit is three units square.
            var t = Blank(96, 96);
            Box(t, 8, 0, 80, 54, new Color(0.86f, 0.78f, 0.6f));
            // The roof steps in one pixel a side per row: row 0 starts at x 2 and is 92 wide, row
            // 39 starts at x 41 and is 14 wide, forming a triangle from y 54 to y 93.
            for (int y = 0; y < 40; y++) Box(t, 2 + y, 54 + y, 92 - 2 * y, 1, roof);
            Box(t, 40, 0, 16, 30, Bark);
            Box(t, 16, 26, 14, 12, new Color(0.6f, 0.8f, 0.95f));
            Box(t, 66, 26, 14, 12, new Color(0.6f, 0.8f, 0.95f));
            return _sprites[key] = Make(t, new Vector2(0.5f, 0f), 32f);
        }

        /// <summary>A battle portrait: "hero", or the "goblin" / "troll" / "dragon" the fight falls back on; null for anything else.</summary>
        public static Texture2D GetTexture(string name)
        {
            if (_textures.TryGetValue(name, out var t)) return t;
            // The hero portrait reuses the hero_down sprite's texture object (16×24), now cached
            // under "hero" too.
            if (name == "hero") return _textures[name] = GetSprite("hero_down").texture;
            Color body;
            switch (name)
            {
                case "goblin": body = new Color(0.36f, 0.62f, 0.26f); break;
                case "troll": body = new Color(0.45f, 0.52f, 0.42f); break;
                case "dragon": body = new Color(0.78f, 0.2f, 0.15f); break;
                default: return null;
            }
            t = Blank(32, 32);
            // Wings are the body colour moved 30% towards black.
            var wing = Color.Lerp(body, Color.black, 0.3f);
            if (name == "dragon")
                for (int y = 0; y < 14; y++) { Box(t, 1 + y / 2, 12 + y, 7 - y / 2, 1, wing); Box(t, 24, 12 + y, 7 - y / 2, 1, wing); }
            // The troll's body disc has radius 10 instead of 8; at centre (16,10) it still spans y
            // 0..20.
            Disc(t, 16, 10, name == "troll" ? 10 : 8, body);
            Disc(t, 16, 23, 7, body);
            Box(t, 12, 23, 3, 3, Color.white); Box(t, 18, 23, 3, 3, Color.white);
            t.SetPixel(13, 24, Color.black); t.SetPixel(19, 24, Color.black);
            // Portraits don't go through Make, so the pixels are uploaded here.
            t.Apply();
            return _textures[name] = t;
        }

        // ---- drawing helpers (every shape stays inside its texture) ----

        static Texture2D Blank(int w, int h)
        {
            // Point filtering keeps the pixels hard-edged when scaled; no mipmaps are made.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            // A fresh Color32 array is all transparent black, so any pixel no shape touches stays
            // clear.
            t.SetPixels32(new Color32[w * h]);
            return t;
        }

        /// <summary>
        /// Fills columns x..x+w-1 and rows y..y+h-1, with no clipping.
        /// </summary>
        static void Box(Texture2D t, int x, int y, int w, int h, Color c)
        {
            for (int i = x; i < x + w; i++)
                for (int j = y; j < y + h; j++) t.SetPixel(i, j, c);
        }

        /// <summary>
        /// Fills every integer offset with i²+j² ≤ r², so a disc of radius r spans 2r+1 pixels
        /// across.
        /// </summary>
        static void Disc(Texture2D t, int cx, int cy, int r, Color c)
        {
            for (int i = -r; i <= r; i++)
                for (int j = -r; j <= r; j++)
                    if (i * i + j * j <= r * r) t.SetPixel(cx + i, cy + j, c);
        }

        /// <summary>
        /// Uploads the pixels, then makes a sprite over the whole texture; the pivot is in 0..1
        /// texture fractions.
        /// </summary>
        static Sprite Make(Texture2D t, Vector2 pivot, float pixelsPerUnit)
        {
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, pixelsPerUnit);
        }
    }
}
