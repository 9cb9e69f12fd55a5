// Stand-in for Unity's textures: Texture2D keeps its pixels; ImageConversion decodes PNG/JPG with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip-chain arguments are ignored in this stub: pixels are always held
            // as Color32, while Unity stores the texture in the requested format.
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("Texture2D size must be positive");
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // Row 0 is the bottom row.
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32 needs exactly width * height colours");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        // Nothing to upload: there is no GPU here.
        public void Apply() { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    white.SetPixels32(px);
                }
                return white;
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var d = img.Data;
            var px = new Color32[w * h];
            // Decoded rows run top down; the texture's run bottom up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            tex.Resize(w, h);
            tex.SetPixels32(px);
            return true;
        }
    }
}
