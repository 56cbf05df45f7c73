/*
 * Builds recoloured copies of existing sprites: a ghost version painted in a body colour, a flat
 * white mask of the eyes, and a scared-eyes version with red veins. Each public entry point crops
 * the sprite's own region out of its texture's pixels, which Read fetches once per texture through
 * a GPU copy. It then rewrites those pixels and passes them to Make, which wraps them in a new
 * standalone sprite. Results are cached per sprite (and per colour for ghosts), and failures are
 * cached as null, so each copy is attempted only once.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Dark Magic hayaletinin gorselleri: mevcut sprite'lardan renklendirilmis
    // kopyalar uretilir ve onbellekte tutulur.
    internal static class GhostSprites
    {
        /// <summary>
        /// Whole-texture pixel arrays keyed by source texture, shared by Ghost and Eyes so each
        /// texture is read back from the GPU only once.
        /// </summary>
        static readonly Dictionary<Texture2D, Color32[]> pixels = new Dictionary<Texture2D, Color32[]>();
        /// <summary>
        /// Ghost results keyed by sprite instance id mixed with the colour bytes; null results are
        /// stored too, so a failed sprite is not retried.
        /// </summary>
        static readonly Dictionary<long, Sprite> ghosts = new Dictionary<long, Sprite>();

        // Okunamayan (sikistirilmis) resimler icin GPU uzerinden okuma
        static Color32[] Read(Texture2D tex)
        {
            Color32[] cached;
            if (pixels.TryGetValue(tex, out cached))
                return cached;
            // Blitting into a temporary render texture and reading that back works even when the
            // source texture is not CPU-readable.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from RenderTexture.active, so rt must be active before the read;
            // the previous target is restored afterwards so other rendering is not disturbed.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            cached = copy.GetPixels32();
            // Only the Color32 array is kept; the intermediate texture is destroyed at once.
            UnityEngine.Object.Destroy(copy);
            pixels[tex] = cached;
            return cached;
        }

        // Resmin icindeki kare; kirpilmis atlaslarda pivot kendi
        // karesine gore normalize edilir.
        static bool Region(Sprite s, out RectInt r, out Vector2 pivot)
        {
            // These defaults are what callers receive when false is returned: an empty rect and a
            // centred pivot.
            r = new RectInt();
            pivot = new Vector2(0.5f, 0.5f);
            if (s == null || s.texture == null)
                return false;
            Rect rect;
            Vector2 off;
            try
            {
                // The trimmed area inside the atlas is used; if reading it throws, the untrimmed
                // rect with zero offset is used instead.
                rect = s.textureRect;
                off = s.textureRectOffset;
            }
            catch (Exception)
            {
                rect = s.rect;
                off = Vector2.zero;
            }
            // Width and height are kept at least 1, so the pivot division below cannot divide by
            // zero.
            r = new RectInt(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y),
                Mathf.Max(1, Mathf.RoundToInt(rect.width)), Mathf.Max(1, Mathf.RoundToInt(rect.height)));
            // The pixel pivot is shifted by the trim offset and divided by the cropped size, e.g.
            // pivot (32,10), offset (4,2), size 56x60 gives (0.5, 0.133).
            pivot = new Vector2((s.pivot.x - off.x) / r.width, (s.pivot.y - off.y) / r.height);
            return true;
        }

        /// <summary>
        /// px must hold w*h pixels, row by row from the bottom; both texture and sprite are flagged
        /// so unused-asset unloading does not remove them while they sit in the caches.
        /// </summary>
        static Sprite Make(Color32[] px, int w, int h, Vector2 pivot, float ppu)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // Sprite'in govde renginde boyanmis hayalet kopyasi; sprite ve
        // renk basina bir kez uretilir.
        public static Sprite Ghost(Sprite s, Color body)
        {
            if (s == null)
                return null;
            // Shift binds tighter than XOR, so the id moves up 24 bits and red, green and blue
            // bytes fill bits 16, 8 and 0; id 5 with pure red gives 83886080 ^ 16711680 =
            // 100597760. Channels are truncated to whole bytes.
            long key = (((long)s.GetInstanceID()) << 24) ^ (long)(body.r * 255) << 16
                ^ (long)(body.g * 255) << 8 ^ (long)(body.b * 255);
            Sprite cached;
            if (ghosts.TryGetValue(key, out cached))
                return cached;
            Sprite result = null;
            try
            {
                RectInt r;
                Vector2 pivot;
                if (Region(s, out r, out pivot))
                {
                    var src = Read(s.texture);
                    int iw = s.texture.width;
                    var px = new Color32[r.width * r.height];
                    // tint is the body colour moved 45% toward white, shadowTint a darker body
                    // shade; alpha scaled here is overwritten per pixel later.
                    Color tint = Color.Lerp(body, Color.white, 0.45f);
                    Color shadowTint = body * 0.45f;
                    Color whiteTint = body * 0.2f;

                    for (int y = 0; y < r.height; y++)
                    {
                        for (int x = 0; x < r.width; x++)
                        {
                            // Source rows count from the texture bottom, offset by the crop origin
                            // and stepped by the full texture width.
                            var c = src[(r.y + y) * iw + (r.x + x)];
                            // Pixels with alpha below 8 become fully transparent instead of being
                            // recoloured.
                            if (c.a < 8)
                            {
                                px[y * r.width + x] = new Color32(0, 0, 0, 0);
                                continue;
                            }
                            
                            float rf = c.r / 255f;
                            float gf = c.g / 255f;
                            float bf = c.b / 255f;
                            
                            Color ghostPixel;
                            // Green-dominant pixels blend by green brightness, reaching full tint
                            // at 0.88; e.g. (0.2, 0.6, 0.2) blends 0.68 of the way from shadowTint
                            // to tint.
                            if (gf > rf + 0.15f && gf > bf + 0.15f)
                            {
                                // Yesil govde bolgesi -> govde renginin tonlari
                                ghostPixel = Color.Lerp(shadowTint, tint, Mathf.Clamp01(gf / 0.88f));
                            }
                            else if (rf > gf + 0.2f)
                            {
                                // Kirmizi agirlikli bolgeler -> koyu golge
                                ghostPixel = Color.Lerp(Color.black, body * 0.35f, 0.5f);
                            }
                            else
                            {
                                // Diger pikseller parlakliklarina gore acilir
                                ghostPixel = Color.Lerp(whiteTint, Color.white, (rf + gf + bf) / 3f);
                            }
                            
                            // The source alpha is kept, so soft edges stay soft.
                            ghostPixel.a = c.a / 255f;
                            px[y * r.width + x] = ghostPixel;
                        }
                    }
                    result = Make(px, r.width, r.height, pivot, s.pixelsPerUnit);
                }
            }
            catch (Exception e)
            {
                // On any failure result stays null and that null is cached below.
                Plugin.Log.LogDebug("Hayalet resmi yapilamadi: " + e.Message);
            }
            ghosts[key] = result;
            return result;
        }

        /// <summary>
        /// Separate caches for scared eyes and eye masks, keyed by sprite only; null results are
        /// stored as well.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> eyes = new Dictionary<Sprite, Sprite>();
        static readonly Dictionary<Sprite, Sprite> eyeMasks = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// Steps up to reach pixels in direction (dx,dy): true on the first white pixel reached
        /// through dark pixels only; false at the image edge, on any other kind, or when reach runs
        /// out.
        /// </summary>
        static bool Hits(byte[] kind, int w, int h, int x, int y, int dx, int dy, int reach)
        {
            for (int k = 1; k <= reach; k++)
            {
                int sx = x + dx * k, sy = y + dy * k;
                if (sx < 0 || sy < 0 || sx >= w || sy >= h)
                    return false;
                byte t = kind[sy * w + sx];
                if (t == 1)
                    return true;
                if (t != 2)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the smallest distance at which any of the four axis neighbours is outside the
        /// image or not eye, capped at max; a pixel beside a non-eye pixel gets 1.
        /// </summary>
        static int EdgeDistance(bool[] eye, int w, int h, int x, int y, int max)
        {
            for (int r = 1; r <= max; r++)
            {
                if (x - r < 0 || !eye[y * w + x - r] || x + r >= w || !eye[y * w + x + r]
                    || y - r < 0 || !eye[(y - r) * w + x] || y + r >= h || !eye[(y + r) * w + x])
                    return r;
            }
            return max;
        }

        public static Sprite EyeMask(Sprite s) => Eyes(s, false, eyeMasks);

        // Korku hali: gozlerin icini acik bir tonla boyayan ve
        // kirmizi damarlar cizen kopya.
        public static Sprite ScaredEyes(Sprite s) => Eyes(s, true, eyes);

        /// <summary>
        /// Classifies pixels, widens the white eye area with enclosed dark pixels, then paints only
        /// the eye either flat white or with veins.
        /// </summary>
        static Sprite Eyes(Sprite s, bool veins, Dictionary<Sprite, Sprite> cache)
        {
            if (s == null)
                return null;
            Sprite cached;
            if (cache.TryGetValue(s, out cached))
                return cached;
            Sprite result = null;
            try
            {
                RectInt r;
                Vector2 pivot;
                if (Region(s, out r, out pivot))
                {
                    var src = Read(s.texture);
                    int iw = s.texture.width;
                    int w = r.width, h = r.height;
                    var kind = new byte[w * h]; // 0 yok, 1 beyaz (goz), 2 koyu, 3 diger
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var c = src[(r.y + y) * iw + (r.x + x)];
                        int mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                        int mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                        // Alpha below 100 is empty; min channel above 150 with spread under 50 is
                        // white, e.g. (200,190,180); otherwise max below 80 is dark.
                        kind[y * w + x] = c.a < 100 ? (byte)0
                            : (mn > 150 && mx - mn < 50) ? (byte)1 : (mx < 80 ? (byte)2 : (byte)3);
                    }
                    // Beyaz pikseller gozun parcasidir.
                    var eye = new bool[w * h];
                    for (int i = 0; i < eye.Length; i++)
                        eye[i] = kind[i] == 1;
                    // Sagi ve solu ile yukarisi ya da asagisi beyaza ulasan
                    // koyu pikseller de (goz bebegi gibi) goze katilir.
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Only original classes are tested by Hits, so dark pixels added to the
                        // eye do not help later pixels join; the result does not depend on scan
                        // order.
                        if (kind[y * w + x] != 2)
                            continue;
                        bool left = Hits(kind, w, h, x, y, -1, 0, 18);
                        bool right = Hits(kind, w, h, x, y, 1, 0, 18);
                        bool up = Hits(kind, w, h, x, y, 0, 1, 18);
                        bool down = Hits(kind, w, h, x, y, 0, -1, 18);
                        // A dark pixel joins when white lies within 18 pixels on both sides
                        // horizontally and above or below, as with a pupil inside the white of the
                        // eye.
                        if (left && right && (up || down))
                            eye[y * w + x] = true;
                    }
                    var px = new Color32[w * h];
                    // Tracks whether any eye pixel was found; if none is, no sprite is made and
                    // null is cached.
                    bool any = false;
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        if (!eye[i])
                        {
                            px[i] = new Color32(0, 0, 0, 0);
                            continue;
                        }
                        any = true;
                        if (!veins)
                        {
                            // Maske: gozun tamami duz beyaz boyanir.
                            px[i] = new Color32(255, 255, 255, 255);
                            continue;
                        }
                        int edge = EdgeDistance(eye, w, h, x, y, 7);
                        // Damarlar sinus desenleriyle gozun icine cizilir
                        // ve goz kenarina yaklastikca solar.
                        float veinPattern = Mathf.Max(
                            1 - Mathf.Abs(Mathf.Sin(x * 0.55f + Mathf.Sin(y * 0.4f) * 3f)) / 0.16f,
                            1 - Mathf.Abs(Mathf.Sin(y * 0.7f - x * 0.25f + 1.3f)) / 0.1f);
                        // Veins are hidden within 2 pixels of the rim and reach full strength at
                        // 7, e.g. edge 4 gives 0.4.
                        float vein = Mathf.Clamp01(veinPattern) * Mathf.Clamp01((edge - 2) / 5f);
                        // The fill turns pinker toward the rim: edge 1 blends 0.75 toward pink,
                        // edge 4 or more stays near-white.
                        Color fill = Color.Lerp(new Color(1f, 0.97f, 0.97f, 1f), new Color(1f, 0.82f, 0.82f, 1f), Mathf.Clamp01((4 - edge) / 4f));
                        fill = Color.Lerp(fill, new Color(0.85f, 0.05f, 0.08f, 1f), vein);
                        px[i] = fill;
                    }
                    if (any)
                        result = Make(px, w, h, pivot, s.pixelsPerUnit);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Korkmus goz resmi yapilamadi: " + e.Message);
            }
            cache[s] = result;
            return result;
        }
    }
}
