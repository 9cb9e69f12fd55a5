/*
 * Builds and caches textures for UI drawing in two ways: shape properties pass a fixed key, size
 * and distance lambda to Make, which rasterises the shape on first use, and Img loads PNG images
 * embedded in the assembly. Later calls return the cached texture. Make rebuilds a shape only if
 * Unity has destroyed its cached texture. Img also caches null for a missing or unreadable image,
 * so a failed name is never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ControllerSupport
{
    // Procedurally drawn vector art.
    //
    // Every shape here is computed from a signed-distance function and
    // rasterised once into a Texture2D. Edge coverage is written into the
    // alpha channel, and the texture is sampled with bilinear filtering.
    internal static class Art
    {
        private delegate float Sdf(float x, float y);

        /// <summary>
        /// Only the key decides a cache hit; the size, function and colours passed with it are not
        /// part of the lookup.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> imgs = new Dictionary<string, Texture2D>();

        private static float Len(float x, float y) { return Mathf.Sqrt(x * x + y * y); }

        // --- 2D signed distance functions --------------------------------
        // Values are negative inside the shape and positive outside.
        //
        //   x, y        a point in texture space
        //   cx, cy      the shape's centre
        //   hx, hy      half-width / half-height of the shape
        //   r           corner radius

        private static float Box(float x, float y, float cx, float cy, float hx, float hy, float r)
        {
            // Shrinking the box by r before rounding keeps its outer extent at hx, hy. For centre
            // 32, hx 17, r 2 and point (49, 32): dx is 2 and dy is -15, so the result is 2 + 0 - 2
            // = 0, exactly on the edge.
            float dx = Mathf.Abs(x - cx) - hx + r;
            float dy = Mathf.Abs(y - cy) - hy + r;
            // The first term is the distance outside the box. The second term is non-positive and
            // applies only inside, where both offsets are negative.
            return Len(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }

        private static float Seg(float x, float y, float ax, float ay, float bx, float by)
        {
            float pax = x - ax, pay = y - ay, bax = bx - ax, bay = by - ay;
            // The projection is clamped to 0..1 so the nearest point stays between the endpoints
            // rather than on the infinite line.
            float t = Mathf.Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay));
            return Len(pax - bax * t, pay - bay * t);
        }

        // --- rasteriser --------------------------------------------------

        private static Texture2D Make(string key, int w, int h, Sdf f,
                                      Color fill, Color rim, float rimWidth)
        {
            Texture2D cached;
            // Unity's overloaded null check treats a destroyed texture as null, so that texture is
            // drawn again.
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode   = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags  = HideFlags.HideAndDontSave;

            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each pixel is sampled at its centre.
                    float d = f(x + 0.5f, y + 0.5f);
                    // This gives a one-pixel soft edge: d of -0.5 or less is fully opaque, d of 0
                    // is half covered, and d of 0.5 or more is transparent.
                    float coverage = Mathf.Clamp01(0.5f - d);
                    // The rim colour ramps in over the last rimWidth pixels inside the edge. Every
                    // property here passes 0, so they use only fill.
                    Color c = rimWidth > 0f ? Color.Lerp(fill, rim, Mathf.Clamp01(d + rimWidth + 0.5f)) : fill;
                    c.a *= coverage;
                    // Rows are flipped because Texture2D row 0 is the bottom, while shape y grows
                    // downward.
                    px[(h - 1 - y) * w + x] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            cache[key] = tex;
            return tex;
        }

        // --- embedded images ---------------------------------------------

        public static Texture2D Img(string name)
        {
            Texture2D tex;
            if (imgs.TryGetValue(name, out tex)) return tex;

            tex = null;
            try
            {
                using (Stream s = typeof(Art).Assembly.GetManifestResourceStream("ControllerSupport." + name + ".png"))
                {
                    if (s != null)
                    {
                        var data = new byte[s.Length];
                        int read = 0;
                        // Read may return fewer bytes than asked for, so the loop continues until
                        // the buffer is full or the stream ends.
                        while (read < data.Length)
                        {
                            int n = s.Read(data, read, data.Length - read);
                            if (n <= 0) break;
                            read += n;
                        }
                        // LoadImage resizes this 2x2 texture to the decoded image. Mipmaps are
                        // requested so trilinear filtering has levels to blend.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        ImageConversion.LoadImage(tex, data);
                        tex.filterMode = FilterMode.Trilinear;
                        tex.wrapMode   = TextureWrapMode.Clamp;
                        tex.hideFlags  = HideFlags.HideAndDontSave;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading or decoding leaves null, and that null is cached like
                // a success.
                tex = null;
            }
            imgs[name] = tex;
            return tex;
        }

        public static Texture2D Banner
        {
            // The half-size 254 by 46 in a 512 by 96 texture leaves a 2 pixel margin so the soft
            // edge is not clipped.
            get { return Make("banner", 512, 96, (x, y) => Box(x, y, 256f, 48f, 254f, 46f, 30f), Color.white, Color.white, 0f); }
        }

        public static Texture2D Disc
        {
            get { return Make("disc", 64, 64, (x, y) => Len(x - 32f, y - 32f) - 30f, Color.white, Color.white, 0f); }
        }

        public static Texture2D Ring
        {
            // Taking the absolute distance to radius 27 and subtracting 3.5 gives a band from 23.5
            // to 30.5 pixels from the centre.
            get { return Make("ring", 64, 64, (x, y) => Mathf.Abs(Len(x - 32f, y - 32f) - 27f) - 3.5f, Color.white, Color.white, 0f); }
        }

        public static Texture2D RoundRect
        {
            get { return Make("rrect", 128, 72, (x, y) => Box(x, y, 64f, 36f, 62f, 34f, 14f), Color.white, Color.white, 0f); }
        }

        public static Texture2D Pill
        {
            get { return Make("pill", 96, 32, (x, y) => Box(x, y, 48f, 16f, 46f, 14f, 14f), Color.white, Color.white, 0f); }
        }

        public static Texture2D GTriangle
        {
            get
            {
                return Make("gtri", 64, 64, (x, y) =>
                {
                    // The union of the three edges, thickened by 4, draws an 8 pixel wide triangle
                    // outline rather than a filled one.
                    return Mathf.Min(Seg(x, y, 32f, 12f, 54f, 50f),
                           Mathf.Min(Seg(x, y, 54f, 50f, 10f, 50f), Seg(x, y, 10f, 50f, 32f, 12f))) - 4f;
                }, Color.white, Color.white, 0f);
            }
        }

        public static Texture2D GCircle
        {
            get { return Make("gcir", 64, 64, (x, y) => Mathf.Abs(Len(x - 32f, y - 32f) - 18f) - 4f, Color.white, Color.white, 0f); }
        }

        public static Texture2D GCross
        {
            get { return Make("gx", 64, 64, (x, y) => Mathf.Min(Seg(x, y, 15f, 15f, 49f, 49f), Seg(x, y, 49f, 15f, 15f, 49f)) - 4f, Color.white, Color.white, 0f); }
        }

        public static Texture2D GSquare
        {
            // Taking the absolute distance turns the filled rounded square into an outline 7
            // pixels wide.
            get { return Make("gsq", 64, 64, (x, y) => Mathf.Abs(Box(x, y, 32f, 32f, 17f, 17f, 2f)) - 3.5f, Color.white, Color.white, 0f); }
        }
    }
}
