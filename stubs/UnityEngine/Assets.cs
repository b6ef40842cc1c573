// A plain stand-in for Unity: Resources, textures with real pixels, render textures, sprites and audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>Loads from the Resources folder beside the program: "path" is "path.png" for a texture,
    /// any file of that name for a font or an audio clip.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();
        static string Base => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path, full = Path.Combine(Base, path);
            if (_cache.TryGetValue(key, out var hit) && hit != null) return (T)hit;
            Object o = null;
            // Only textures are decoded; a Font or AudioClip whose file exists comes back as an
            // empty object with none of its data, unlike Unity, which loads the asset.
            if (typeof(T).IsAssignableFrom(typeof(Texture2D)))
            {
                if (File.Exists(full + ".png")) o = Texture2D.FromPng(full + ".png");
            }
            else if ((typeof(T) == typeof(Font) || typeof(T) == typeof(AudioClip)) && Directory.Exists(Path.GetDirectoryName(full))
                     && Directory.GetFiles(Path.GetDirectoryName(full), Path.GetFileName(full) + ".*").Length > 0)
                o = (Object)Activator.CreateInstance(typeof(T));
            if (o == null) return null;
            o.name = Path.GetFileName(path);
            _cache[key] = o;
            return (T)o;
        }

        /// <summary>The textures in a folder, or the texture a path names.</summary>
        public static Object[] LoadAll(string path)
        {
            string full = Path.Combine(Base, path);
            if (File.Exists(full + ".png")) return new Object[] { Load<Texture2D>(path) };
            if (!Directory.Exists(full)) return new Object[0];
            return Directory.GetFiles(full, "*.png").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (Object)Load<Texture2D>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)))).ToArray();
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Pixels in rows from the bottom up, as Unity keeps them.</summary>
    public class Texture : Object
    {
        internal int _w, _h;
        internal Color32[] _px;
        public int width => _w;
        public int height => _h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal Texture(int w, int h) { _w = w; _h = h; _px = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format and mip-chain arguments are ignored; every texture here keeps plain Color32
        /// pixels and has no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4); _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return _white;
            }
        }

        /// <summary>Decodes a PNG and flips it so row 0 is the bottom.</summary>
        internal static Texture2D FromPng(string file)
        {
            var img = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha);
            var t = new Texture2D(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    t._px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return t;
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < _px.Length; i++) _px[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _px, _px.Length);
        public Color[] GetPixels() => _px.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])_px.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > _w || y + blockHeight > _h)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var c = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) c[j * blockWidth + i] = _px[(y + j) * _w + x + i];
            return c;
        }

        /// <summary>
        /// Does nothing here, since pixel writes land in the stored array at once; Unity's Apply
        /// uploads them to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies a block of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = destX + i, y = destY + j, u = sx + i, v = sy + j;
                    if (x < _w && y < _h && u < src._w && v < src._h) _px[y * _w + x] = src._px[v * src._w + u];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int w, int h) : base(w, h) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Depth and format are ignored and each call makes a new texture, unlike Unity, which
        /// hands textures out from a pool; releasing does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the pixels, scaled to the nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest._h; y++)
                for (int x = 0; x < dest._w; x++)
                    dest._px[y * dest._w + x] = source._px[y * source._h / dest._h * source._w + x * source._w / dest._w];
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Pivot and pixelsPerUnit are dropped, so these sprites carry only texture and rect,
        /// unlike Unity's, which keep both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class AudioClip : Object { }

    /// <summary>Plays nothing; keeps what it was told.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
