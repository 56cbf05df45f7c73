/*
 * Builds the possession ability's sprites on the CPU and caches each one in a static field, so
 * only the first request pays for the drawing. Each property or method fills a float coverage
 * buffer or a Color buffer pixel by pixel, and most turn it into a texture-backed sprite through
 * FromAlpha and Make. Shapes are drawn in a normalized space where both axes run from -1 to 1
 * across the image and +y points up, because Unity's SetPixels fills rows from the bottom. The
 * stroke helpers Line, Ring and SoftLine merge by taking the maximum with what is already there,
 * so overlaps never exceed full coverage. Warmup reads every sprite so all of them can be built
 * before first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    // Procedurally drawn art for the possession ability: an occult rune circle, glyphs, a star,
    // particle textures, a floor crack, screen vignettes and sigils. Everything is drawn on the
    // CPU with plain geometry (no SVG dependency) so it can be tuned freely, then cached.
    internal static class PossessionArt
    {
        /// <summary>
        /// Lazily filled caches: a getter builds its sprite only while the field is null.
        /// UnityEngine.Object overrides ==, so a sprite that has been destroyed compares equal to
        /// null and is rebuilt on the next access.
        /// </summary>
        private static Sprite runeCircle;
        private static Sprite star;
        private static Sprite swirl;
        private static Sprite crack;
        private static Sprite veinVignette;
        private static Sprite ghostVignette;
        private static Sprite ghostTail;
        private static Sprite hand;
        private static Sprite softRing;
        private static Sprite blackRing;
        private static Sprite question;
        private static Sprite bubble;
        private static Sprite flame;
        private static Sprite thorn;
        /// <summary>
        /// Allocated with four slots on the first Sigil call and filled one index at a time.
        /// </summary>
        private static Sprite[] sigils;
        /// <summary>
        /// All six glyph sprites are built together on the first Glyph(int) call.
        /// </summary>
        private static Sprite[] glyphs;

        /// <summary>
        /// Wraps a buffer laid out row by row from the bottom-left into a sprite without mipmaps.
        /// Pixels per unit equals the longer side, so that side measures one world unit: a 256×128
        /// buffer gives a 1×0.5 sprite. DontUnloadUnusedAsset on both the texture and the sprite
        /// keeps Resources.UnloadUnusedAssets from freeing them while they are cached.
        /// </summary>
        private static Sprite Make(Color[] px, int w, int h, Vector2 pivot, bool clamp = true)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), pivot, Mathf.Max(w, h), 0u, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// Tints a coverage buffer with one colour. Each value is clamped to 0..1 before it is
        /// scaled by the tint's alpha, so no stray value can go past full or below zero. Every
        /// caller passes white, so the output varies only in alpha.
        /// </summary>
        private static Color[] FromAlpha(float[] a, Color c)
        {
            var px = new Color[a.Length];
            for (int i = 0; i < a.Length; i++) px[i] = new Color(c.r, c.g, c.b, Mathf.Clamp01(a[i]) * c.a);
            return px;
        }

        /// <summary>
        /// t is p's projection onto the segment, clamped to 0..1, so points beyond either end
        /// measure to the nearer endpoint. A segment whose squared length is under 1e-6 is treated
        /// as the single point a. That is how zero-length Line calls draw round dots.
        /// </summary>
        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float ex = bx - ax, ey = by - ay;
            float d = ex * ex + ey * ey;
            float t = d > 1e-6f ? Mathf.Clamp01(((px - ax) * ex + (py - ay) * ey) / d) : 0f;
            float dx = ax + ex * t - px, dy = ay + ey * t - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // Writes an SDF-style stroke (value 1 on the line fading to 0 over ~1px, plus an optional
        // soft glow radius that only writes dim values) restricted to the shape's bounding box.
        private static void Line(float[] a, int w, int h, float x0, float y0, float x1, float y1,
                                 float width, float glow = 0f)
        {
            float minX = Mathf.Min(x0, x1) - width - glow, maxX = Mathf.Max(x0, x1) + width + glow;
            float minY = Mathf.Min(y0, y1) - width - glow, maxY = Mathf.Max(y0, y1) + width + glow;
            // Normalized bounds map to columns by (x + 1) / 2 · w, widened by one pixel on each
            // side to cover truncation and then clamped. Example: w = 256 with x from -0.1 to 0.1
            // scans columns 114 through 141.
            int ix0 = Mathf.Max(0, (int)((minX + 1f) * 0.5f * w) - 1);
            int ix1 = Mathf.Min(w - 1, (int)((maxX + 1f) * 0.5f * w) + 1);
            int iy0 = Mathf.Max(0, (int)((minY + 1f) * 0.5f * h) - 1);
            int iy1 = Mathf.Min(h - 1, (int)((maxY + 1f) * 0.5f * h) + 1);
            // One pixel of the longer side in normalized units, about 0.0052 at 384, is the width
            // of the anti-aliased edge.
            float eps = 2f / Mathf.Max(w, h);
            for (int yy = iy0; yy <= iy1; yy++)
            {
                for (int xx = ix0; xx <= ix1; xx++)
                {
                    float x = (xx + 0.5f) / w * 2f - 1f, y = (yy + 0.5f) / h * 2f - 1f;
                    float d = SegDist(x, y, x0, y0, x1, y1);
                    // core is 1 within width of the segment and falls to 0 one eps further out.
                    // halo starts at 0.35 at the stroke edge and drops to 0 glow beyond it.
                    // Squaring the halo caps the glow at 0.1225 and softens its falloff.
                    float core = 1f - Mathf.Clamp01((d - width) / eps);
                    float halo = glow > 0f ? Mathf.Clamp01(1f - (d - width) / glow) * 0.35f : 0f;
                    int idx = yy * w + xx;
                    // Taking the maximum instead of adding keeps crossings and a stroke over its
                    // own glow from brightening.
                    a[idx] = Mathf.Max(a[idx], Mathf.Max(core, halo * halo));
                }
            }
        }

        /// <summary>
        /// Draws a circle of radius r about the centre with the same edge rule as Line, with a halo
        /// peak of 0.4 (0.16 once squared). It scans every pixel, with no bounding box.
        /// </summary>
        private static void Ring(float[] a, int w, int h, float r, float width, float glow = 0f)
        {
            float eps = 2f / Mathf.Max(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float px = (x + 0.5f) / w * 2f - 1f, py = (y + 0.5f) / h * 2f - 1f;
                    // Distance is measured to the circle itself, so width extends on both sides: r
                    // = 0.95 with width 0.02 is fully covered from 0.93 to 0.97.
                    float d = Mathf.Abs(Mathf.Sqrt(px * px + py * py) - r);
                    float core = 1f - Mathf.Clamp01((d - width) / eps);
                    float halo = glow > 0f ? Mathf.Clamp01(1f - (d - width) / glow) * 0.4f : 0f;
                    int idx = y * w + x;
                    a[idx] = Mathf.Max(a[idx], Mathf.Max(core, halo * halo));
                }
        }

        /// <summary>
        /// Integer hash to a float in (0, 1]: the masked value spans 0..2^31−1, dividing by 2^30
        /// and halving gives 0 to just under 1, and that is subtracted from 1. The multiplications
        /// wrap on overflow under C#'s default unchecked arithmetic. The same seed yields the same
        /// value every run.
        /// </summary>
        private static float Hash(int n)
        {
            n = (n << 13) ^ n;
            return 1f - ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f * 0.5f;
        }

        // A tiny deterministic "rune" glyph centered at (cx, cy), built from segments on a coarse grid.
        private static void Glyph(float[] a, int w, int h, float cx, float cy, float s, float angle, int seed, float width)
        {
            // Glyph-space points, roughly -1..1, are rotated by angle, scaled by s and moved to
            // (cx, cy), so s = 0.05 gives a mark about 0.1 across in image coordinates.
            float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
            void L(float x0, float y0, float x1, float y1)
            {
                float rx0 = cx + (x0 * ca - y0 * sa) * s, ry0 = cy + (x0 * sa + y0 * ca) * s;
                float rx1 = cx + (x1 * ca - y1 * sa) * s, ry1 = cy + (x1 * sa + y1 * ca) * s;
                Line(a, w, h, rx0, ry0, rx1, ry1, width, 0f);
            }
            // Every glyph starts with the stem along its local y axis, and the seed's hash then
            // picks one of six stroke sets.
            L(0f, -1f, 0f, 1f);
            // Hash returns at most 1, so the product reaches 6 only at exactly 1, and % 6 folds
            // that back to 0, keeping the case in 0..5.
            switch ((int)(Mathf.Abs(Hash(seed)) * 6f) % 6)
            {
                case 0: L(0f, 1f, 0.6f, 0.4f); L(0f, 0f, 0.6f, -0.5f); break;
                case 1: L(-0.6f, 0.6f, 0.6f, 0.6f); L(0f, -0.2f, -0.6f, -0.8f); break;
                case 2: L(0f, 0.3f, 0.6f, 0.8f); L(0f, 0.3f, -0.6f, 0.8f); L(-0.5f, -0.6f, 0.5f, -0.6f); break;
                case 3: L(0f, 1f, 0.6f, 0.3f); L(0.6f, 0.3f, 0f, -0.4f); break;
                case 4: L(-0.6f, 0f, 0.6f, 0f); L(0.6f, 0f, 0.6f, -0.8f); break;
                default: L(0f, -0.3f, 0.6f, 0.3f); L(0f, -0.3f, -0.6f, 0.3f); L(-0.6f, 1f, 0.6f, 1f); break;
            }
        }

        // The occult rune circle: rings, 18 glyph-like marks and some straight strokes.
        public static Sprite RuneCircle
        {
            get
            {
                if (runeCircle != null) return runeCircle;
                const int S = 384;
                var a = new float[S * S];
                // Four rings, outermost first. The glyphs at radius 0.875 sit between the 0.80 and
                // 0.95 rings, and the spokes run from 0.14 to 0.40, between the two inner rings.
                Ring(a, S, S, 0.95f, 0.020f, 0.05f);
                Ring(a, S, S, 0.80f, 0.013f, 0.04f);
                Ring(a, S, S, 0.42f, 0.012f, 0.03f);
                Ring(a, S, S, 0.12f, 0.014f, 0.04f);
                for (int i = 0; i < 18; i++)
                {
                    // Eighteen glyphs 20 degrees apart, each rotated by its own angle so its stem
                    // runs along the circle. The seeds i·7+3 give each position its own stroke
                    // set.
                    float ang = i * Mathf.PI * 2f / 18f;
                    Glyph(a, S, S, Mathf.Cos(ang) * 0.875f, Mathf.Sin(ang) * 0.875f, 0.05f, ang, i * 7 + 3, 0.011f);
                }
                // Two interlocking triangles inscribed just inside the second ring.
                for (int tri = 0; tri < 2; tri++)
                {
                    for (int s = 0; s < 3; s++)
                    {
                        // Vertices are 120 degrees apart, starting from the top; the second
                        // triangle is offset by 60 degrees, which gives a six-pointed star with
                        // its tips at radius 0.78.
                        float ang = tri * Mathf.PI / 3f + s * Mathf.PI * 2f / 3f + Mathf.PI / 2f;
                        float ang2 = ang + Mathf.PI * 2f / 3f;
                        Line(a, S, S, Mathf.Cos(ang) * 0.78f, Mathf.Sin(ang) * 0.78f,
                            Mathf.Cos(ang2) * 0.78f, Mathf.Sin(ang2) * 0.78f, 0.011f, 0.03f);
                    }
                }
                // Straight radial marks around the heart.
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * Mathf.PI * 2f / 12f;
                    // Twelve spokes 30 degrees apart, with width 0.004 and no glow, the thinnest
                    // strokes in the circle.
                    Line(a, S, S, Mathf.Cos(ang) * 0.14f, Mathf.Sin(ang) * 0.14f,
                        Mathf.Cos(ang) * 0.4f, Mathf.Sin(ang) * 0.4f, 0.004f, 0f);
                }
                return runeCircle = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite Glyph(int index)
        {
            if (glyphs == null)
            {
                const int G = 64;
                glyphs = new Sprite[6];
                for (int g = 0; g < glyphs.Length; g++)
                {
                    var a = new float[G * G];
                    // Seeds g·13+5 pick the six stroke sets. Scale 0.62 keeps each glyph inside
                    // the 64×64 texture.
                    Glyph(a, G, G, 0f, 0f, 0.62f, 0f, g * 13 + 5, 0.07f);
                    // thicken slightly so it reads at UI size
                    var src = (float[])a.Clone();
                    for (int yy = 1; yy < G - 1; yy++)
                        for (int xx = 1; xx < G - 1; xx++)
                        {
                            float m = 0f;
                            for (int oy = -1; oy <= 1; oy++)
                                for (int ox = -1; ox <= 1; ox++)
                                    m = Mathf.Max(m, src[(yy + oy) * G + (xx + ox)]);
                            // Each pixel keeps the larger of its own value and 35% of its
                            // brightest 3×3 neighbour, which adds a dim one-pixel fringe. The
                            // border rows and columns are skipped, so neighbour reads stay in
                            // bounds.
                            a[yy * G + xx] = Mathf.Max(src[yy * G + xx], m * 0.35f);
                        }
                    glyphs[g] = Make(FromAlpha(a, Color.white), G, G, new Vector2(0.5f, 0.5f));
                }
            }
            // The index wraps by absolute value modulo 6, so 7 and -7 both return sprite 1.
            return glyphs[Mathf.Abs(index) % glyphs.Length];
        }

        public static Sprite Crack
        {
            get
            {
                if (crack != null) return crack;
                const int S = 256;
                var a = new float[S * S];
                // The fixed seed 17 gives the same crack every run. The order and number of random
                // draws are part of the shape: adding or moving one draw changes every stroke
                // after it.
                var rnd = new System.Random(17);
                // A tree of jagged strokes radiating from the center plus a few floor fractures.
                for (int trunk = 0; trunk < 9; trunk++)
                {
                    // Nine trunks about 40 degrees apart, each jittered by up to 0.4 rad. Each
                    // runs for up to nine segments 0.07 to 0.12 long and turns by up to ±0.45 rad
                    // per step.
                    float ang = trunk * Mathf.PI * 2f / 9f + (float)rnd.NextDouble() * 0.4f;
                    float px = 0f, py = 0f, w = 0.018f;
                    for (int seg = 0; seg < 9; seg++)
                    {
                        float len = 0.07f + (float)rnd.NextDouble() * 0.05f;
                        ang += ((float)rnd.NextDouble() - 0.5f) * 0.9f;
                        float x = px + Mathf.Cos(ang) * len, y = py + Mathf.Sin(ang) * len;
                        Line(a, S, S, px, py, x, y, w, 0.02f);
                        // Each segment has a 35% chance of a fork 0.8 rad to either side, at 80%
                        // of its length and 60% of its width, with no glow.
                        if (rnd.NextDouble() < 0.35)
                        {
                            float fork = ang + (rnd.NextDouble() < 0.5 ? 0.8f : -0.8f);
                            Line(a, S, S, x, y, x + Mathf.Cos(fork) * len * 0.8f, y + Mathf.Sin(fork) * len * 0.8f,
                                w * 0.6f, 0f);
                        }
                        // The width shrinks by 15% per segment, so 0.018 falls to about 0.0042
                        // after nine.
                        px = x; py = y; w *= 0.85f;
                        // A trunk stops once its tip passes radius √0.9 ≈ 0.95.
                        if (px * px + py * py > 0.9f) break;
                    }
                }
                return crack = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite Star
        {
            get
            {
                if (star != null) return star;
                const int S = 64;
                var px = new Color[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float dx = (x + 0.5f) / S * 2f - 1f, dy = (y + 0.5f) / S * 2f - 1f;
                        float ang = Mathf.Atan2(dy, dx) + Mathf.PI / 2f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // k is 0 midway between notches and 1 at them, so the edge radius swings
                        // from 0.95 at a tip to 0.45 at a notch. The π/2 shift puts one tip
                        // straight up.
                        float k = Mathf.Abs(Mathf.Repeat(ang / (Mathf.PI * 2f / 5f), 1f) - 0.5f) * 2f;
                        float edge = Mathf.Lerp(0.95f, 0.45f, k);
                        float d = r - edge;
                        if (d > 0.04f) { px[y * S + x] = Color.clear; continue; }
                        // fill is 1 anywhere inside the edge and falls to 0 across the 0.04
                        // outside it, anti-aliasing the outline.
                        float fill = 1f - Mathf.Clamp01(d / 0.04f);
                        // A band from 0.10 inside the edge to 0.04 outside it becomes a dark brown
                        // outline. Further in, the colour shades from pale yellow at the centre
                        // toward gold at the edge, at full alpha.
                        px[y * S + x] = d > -0.10f
                            ? new Color(0.35f, 0.22f, 0.02f, fill)
                            : Color.Lerp(new Color(1f, 0.97f, 0.60f, 1f), new Color(1f, 0.78f, 0.15f, 1f), r / edge);
                    }
                return star = Make(px, S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite Question
        {
            get
            {
                if (question != null) return question;
                const int S = 64;
                Color[] px;
                // Draws the whole question mark with stroke width w, so it can be drawn once wide
                // and once narrow.
                void Q(float[] buf, float w)
                {
                    // Hook: a 240-degree arc.
                    const int seg = 12;
                    for (int i = 0; i < seg; i++)
                    {
                        // Twelve 20-degree chords trace an arc from 200 down to -40 degrees on a
                        // circle of radius 0.42 centred at (0, 0.38).
                        float t0 = (200f - i * 20f) * Mathf.Deg2Rad, t1 = (200f - (i + 1) * 20f) * Mathf.Deg2Rad;
                        Line(buf, S, S, Mathf.Cos(t0) * 0.42f, 0.38f + Mathf.Sin(t0) * 0.42f,
                            Mathf.Cos(t1) * 0.42f, 0.38f + Mathf.Sin(t1) * 0.42f, w, 0f);
                    }
                    // From the arc's end the stroke drops to (0, -0.25) and the stem continues to
                    // -0.40. The final 0.02-long segment at 1.3 times the width forms the dot.
                    Line(buf, S, S, Mathf.Cos(-40f * Mathf.Deg2Rad) * 0.42f, 0.38f + Mathf.Sin(-40f * Mathf.Deg2Rad) * 0.42f, 0f, -0.25f, w, 0f);
                    Line(buf, S, S, 0f, -0.25f, 0f, -0.40f, w, 0f);
                    Line(buf, S, S, 0f, -0.72f, 0f, -0.74f, w * 1.3f, 0f);
                }
                float[] a = new float[S * S], outline = new float[S * S];
                // The outline pass is 0.07 wider on each side than the fill pass, and that margin
                // shows as the dark border.
                Q(outline, 0.16f);
                Q(a, 0.09f);
                px = new Color[a.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    // Where only the outline covers, the colour is dark violet, and fill coverage
                    // moves it toward white. Alpha is then overwritten with the larger of the two
                    // coverages.
                    Color c = Color.Lerp(new Color(0.10f, 0.05f, 0.20f, outline[i]), new Color(1f, 1f, 1f, 1f), a[i]);
                    c.a = Mathf.Max(outline[i], a[i]);
                    px[i] = c;
                }
                return question = Make(px, S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite Swirl
        {
            get
            {
                if (swirl != null) return swirl;
                const int S = 128;
                var a = new float[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float px = (x + 0.5f) / S * 2f - 1f, py = (y + 0.5f) / S * 2f - 1f;
                        float r = Mathf.Sqrt(px * px + py * py);
                        // Pixels beyond radius 0.95 are skipped and stay 0.
                        if (r > 0.95f) continue;
                        float ang = Mathf.Atan2(py, px);
                        // A pinwheel: radius maps to twist.
                        float t = Mathf.Repeat(r * 3.2f - ang / (Mathf.PI * 2f), 1f);
                        // band is 1 at t = 0.5 and 0 once |t − 0.5| reaches 0.14, so the arm
                        // covers 28% of each turn.
                        float band = 1f - Mathf.Clamp01(Mathf.Abs(t - 0.5f) / 0.14f);
                        // The arm fades out over the last 0.125 of radius before 0.95 and fades in
                        // over the first 1/6 from the centre, where angle changes fastest.
                        a[y * S + x] = band * Mathf.Clamp01((0.95f - r) * 8f) * Mathf.Clamp01(r * 6f);
                    }
                return swirl = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite SoftRing
        {
            get
            {
                if (softRing != null) return softRing;
                const int S = 256;
                var a = new float[S * S];
                // One thin ring at radius 0.93 with a wide 0.06 glow.
                Ring(a, S, S, 0.93f, 0.012f, 0.06f);
                return softRing = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite Bubble
        {
            get
            {
                if (bubble != null) return bubble;
                const int S = 256;
                var a = new float[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float px = (x + 0.5f) / S * 2f - 1f, py = (y + 0.5f) / S * 2f - 1f;
                        float r = Mathf.Sqrt(px * px + py * py);
                        // fill is 1 inside radius 0.95 and drops to 0 over the next 0.025.
                        float fill = Mathf.Clamp01((0.95f - r) * 40f);
                        // rim shading, a crisp outer rim and a highlight at the upper left
                        float rim = Mathf.Pow(Mathf.Clamp01((r - 0.45f) / 0.5f), 3f) * fill;
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.93f) / 0.03f);
                        float specX = (px + 0.42f), specY = (py - 0.45f);
                        // The x and y terms are weighted 1.6 and 4, so the highlight ellipse
                        // centred at (-0.42, 0.45) has half-axes of about 0.17 across and 0.11 up.
                        float highlight = Mathf.Clamp01(1f - Mathf.Sqrt(specX * specX * 1.6f + specY * specY * 4f) / 0.22f);
                        // The layers merge by maximum: a faint 0.10 body, the rim at up to 0.7,
                        // the outer ring at 1 and the highlight at up to 0.9.
                        a[y * S + x] = Mathf.Max(Mathf.Max(0.10f * fill, rim * 0.7f), Mathf.Max(ring, highlight * highlight * 0.9f));
                    }
                return bubble = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        public static Sprite BlackRing
        {
            get
            {
                if (blackRing != null) return blackRing;
                const int S = 256;
                var a = new float[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float px = (x + 0.5f) / S * 2f - 1f, py = (y + 0.5f) / S * 2f - 1f;
                        float r = Mathf.Sqrt(px * px + py * py);
                        // A tent profile peaks at radius 0.80 and reaches 0 at 0.63 and 0.97,
                        // times a cutoff that reaches 0 at 0.98. Like the other buffers it is
                        // tinted white.
                        a[y * S + x] = Mathf.Clamp01(1f - Mathf.Abs(r - 0.80f) / 0.17f) * Mathf.Clamp01((0.98f - r) * 20f);
                    }
                return blackRing = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        // A long wispy tail trailing downward, anchored at its top.
        public static Sprite GhostTail
        {
            get
            {
                if (ghostTail != null) return ghostTail;
                const int W = 96, H = 128;
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        float u = (x + 0.5f) / W * 2f - 1f;
                        float v = (y + 0.5f) / H; // 0 at the bottom tip, 1 at the top
                        // The tail tapers to a point and wanders slightly.
                        float halfWidth = Mathf.Lerp(0.15f, 0.95f, Mathf.Pow(v, 0.7f));
                        // Sideways wobble of up to 0.08, strongest at the tip and zero at the top.
                        float wander = Mathf.Sin(v * 9f + u * 2f) * 0.08f * (1f - v);
                        float du = Mathf.Abs(u + wander) - halfWidth;
                        // The bottom cutoff varies between 0.08 and 0.14 with x, giving the tip a
                        // ragged edge.
                        float edge = 0.08f + 0.06f * Mathf.Abs(Mathf.Sin(u * 7f));
                        if (du > 0.03f || v < edge) { px[y * W + x] = Color.clear; continue; }
                        // Alpha multiplies a 0.03-wide fade at the sides, a fade-in over 1/6 above
                        // the cutoff, and a ramp from 0.25 at the bottom to 1 at the top.
                        float k = (1f - Mathf.Clamp01(du / 0.03f)) * Mathf.Clamp01((v - edge) * 6f) * Mathf.Lerp(0.25f, 1f, v);
                        px[y * W + x] = new Color(1f, 1f, 1f, k);
                    }
                // The pivot (0.5, 1) puts the sprite's origin at its top centre.
                return ghostTail = Make(px, W, H, new Vector2(0.5f, 1f));
            }
        }

        // A reaching hand: four fingers and a thumb over an elliptical palm and a wrist.
        public static Sprite Hand
        {
            get
            {
                if (hand != null) return hand;
                const int S = 128;
                var a = new float[S * S];
                // Each finger's base sits at 80% of its tip's x, so the fingers splay outward, and
                // the middle two are the longest.
                float[] fingerX = { -0.42f, -0.14f, 0.14f, 0.40f };
                float[] fingerH = { 0.55f, 0.75f, 0.72f, 0.50f };
                for (int i = 0; i < 4; i++)
                    Line(a, S, S, fingerX[i] * 0.8f, -0.10f, fingerX[i], -0.10f + fingerH[i], 0.09f, 0.12f);
                Line(a, S, S, -0.55f, -0.35f, -0.85f, 0.05f, 0.09f, 0.12f); // thumb reaching out
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                        // Elliptical distance to a palm centred at (0, -0.35) with half-axes √0.30
                        // ≈ 0.55 across and √0.12 ≈ 0.35 up; palmR equals 1 on its rim.
                        float palmR = Mathf.Sqrt((u * u) / 0.30f + (v + 0.35f) * (v + 0.35f) / 0.12f);
                        // The palm is opaque inside the ellipse and fades to 0 at palmR = 1.25.
                        float palm = 1f - Mathf.Clamp01((palmR - 1f) * 4f);
                        // The wrist is a strip where |u| < 0.3 below v = -0.4, with a 0.1-wide
                        // soft side edge. It fades between v = -0.5 and the bottom edge.
                        float wrist = v < -0.4f ? Mathf.Clamp01(1f - (Mathf.Abs(u) - 0.3f) * 10f) * Mathf.Clamp01((v + 1f) * 2f) : 0f;
                        int idx = y * S + x;
                        a[idx] = Mathf.Max(a[idx], Mathf.Max(palm, wrist));
                    }
                return hand = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
            }
        }

        // 0 away from the frame, rising to 1 at its edges; the vertical distance is scaled
        // to the 16:9 aspect.
        private static float EdgeFactor(float u, float v, float start)
        {
            // Horizontal distance to the frame, with 0 at the left or right edge.
            float toSideEdge = 1f - Mathf.Abs(u);
            // In a 16:9 frame, vertical half-height units are 9/16 of a half-width, so both
            // distances end up in one unit. Example with start 0.26: u = 0.9, v = 0 gives 0.1 and
            // 0.5625; the nearer is 0.1, so the result is 1 − 0.1/0.26 ≈ 0.62.
            float toTopBottomEdge = (1f - Mathf.Abs(v)) * (9f / 16f);
            float g = Mathf.Min(toSideEdge, toTopBottomEdge);
            // Any point farther than start from every edge gets 0.
            return Mathf.Clamp01(1f - g / start);
        }

        /// <summary>
        /// Tapered stroke for non-square buffers: the radius goes from r0 at the start to r1 at the
        /// end. Vertical offsets are scaled by h/w so the stroke is round in pixels. Coverage falls
        /// off quadratically to 0 at the radius and merges by maximum.
        /// </summary>
        private static void SoftLine(float[] a, int w, int h, float x0, float y0, float x1, float y1, float r0, float r1)
        {
            float maxR = Mathf.Max(r0, r1);
            // The same radius in vertical normalized units. With 512×288 it is 1.78 times larger,
            // so the scanned box is taller to match.
            float maxV = maxR * w / h;
            int ix0 = Mathf.Max(0, (int)((Mathf.Min(x0, x1) - maxR + 1f) * 0.5f * w) - 1);
            int ix1 = Mathf.Min(w - 1, (int)((Mathf.Max(x0, x1) + maxR + 1f) * 0.5f * w) + 1);
            int iy0 = Mathf.Max(0, (int)((Mathf.Min(y0, y1) - maxV + 1f) * 0.5f * h) - 1);
            int iy1 = Mathf.Min(h - 1, (int)((Mathf.Max(y0, y1) + maxV + 1f) * 0.5f * h) + 1);
            // The squared length is floored at 1e-6, so a zero-length segment gives t = 0 instead
            // of dividing by zero.
            float ex = x1 - x0, ey = y1 - y0, d = Mathf.Max(1e-6f, ex * ex + ey * ey);
            for (int yy = iy0; yy <= iy1; yy++)
                for (int xx = ix0; xx <= ix1; xx++)
                {
                    float x = (xx + 0.5f) / w * 2f - 1f, y = (yy + 0.5f) / h * 2f - 1f;
                    float t = Mathf.Clamp01(((x - x0) * ex + (y - y0) * ey) / d);
                    float dx = x0 + ex * t - x;
                    float dy = (y0 + ey * t - y) * h / w;
                    float rr = Mathf.Lerp(r0, r1, t);
                    float v = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / rr);
                    int idx = yy * w + xx;
                    a[idx] = Mathf.Max(a[idx], v * v);
                }
        }

        /// <summary>
        /// One 3×3 box-blur pass written into a new array; the input is left untouched.
        /// </summary>
        private static float[] Blur(float[] a, int w, int h)
        {
            var o = new float[a.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float s = 0f; int n = 0;
                    for (int oy = -1; oy <= 1; oy++)
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int xx = x + ox, yy = y + oy;
                            // Neighbours outside the image are skipped and n counts only those
                            // used, so corners average 4 pixels and edges 6 rather than darkening.
                            if (xx < 0 || yy < 0 || xx >= w || yy >= h) continue;
                            s += a[yy * w + xx]; n++;
                        }
                    o[y * w + x] = s / n;
                }
            return o;
        }

        // Crimson veins creeping inward from the edges of the screen over a pale glow that
        // fades to nothing toward the middle. Drawn in 16:9 screen space, +x right, +y up,
        // stretched to the overlay.
        public static Sprite VeinVignette
        {
            get
            {
                if (veinVignette != null) return veinVignette;
                const int W = 512, H = 288;
                var a = new float[W * H];
                // The fixed seed 23 repeats the veins every run, and as with the crack, the
                // sequence of random draws defines the pattern.
                var rnd = new System.Random(23);
                for (int n = 0; n < 34; n++)
                {
                    // Sides 0 and 1 start a vein just past the left or right edge at a random
                    // height, and sides 2 and 3 start one just past the bottom or top at a random
                    // x.
                    int side = rnd.Next(4);
                    float ox = side == 0 ? -1.02f : side == 1 ? 1.02f : (float)rnd.NextDouble() * 2f - 1f;
                    float oy = side == 2 ? -1.02f : side == 3 ? 1.02f : (float)rnd.NextDouble() * 2f - 1f;
                    // Each vein is aimed at the centre, with up to ±0.45 rad of spread.
                    float ang = Mathf.Atan2(-oy, -ox) + ((float)rnd.NextDouble() - 0.5f) * 0.9f;
                    float w = 0.010f + (float)rnd.NextDouble() * 0.005f;
                    // Next(5) returns 0 to 4, so a vein has 4 to 8 segments.
                    int segs = 4 + rnd.Next(5);
                    for (int s = 0; s < segs; s++)
                    {
                        float len = 0.04f + (float)rnd.NextDouble() * 0.04f;
                        ang += ((float)rnd.NextDouble() - 0.5f) * 0.8f;
                        // Vertical steps are stretched by 1.7, close to 16/9, so segments cover
                        // similar pixel lengths across and up on the 512×288 buffer.
                        float x = ox + Mathf.Cos(ang) * len, y = oy + Mathf.Sin(ang) * len * 1.7f;
                        SoftLine(a, W, H, ox, oy, x, y, w, w * 0.8f);
                        if (rnd.NextDouble() < 0.35)
                        {
                            float fork = ang + (rnd.NextDouble() < 0.5 ? 0.9f : -0.9f);
                            SoftLine(a, W, H, x, y, x + Mathf.Cos(fork) * len * 0.7f, y + Mathf.Sin(fork) * len * 1.2f, w * 0.6f, w * 0.2f);
                        }
                        // Each vein starts 0.010 to 0.015 wide and narrows by 20% per segment.
                        ox = x; oy = y; w *= 0.8f;
                    }
                }
                a = Blur(a, W, H);
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        float u = (x + 0.5f) / W * 2f - 1f, v = (y + 0.5f) / H * 2f - 1f;
                        // g reaches 0 at 0.26 from the nearest edge, so the overlay leaves the
                        // middle of the screen untouched.
                        float g = EdgeFactor(u, v, 0.26f);
                        float glow = g * g * g;
                        // The veins are gated by the edge factor. Scaling it by 1.4 keeps them at
                        // full strength within about 0.074 of an edge.
                        float mask = a[y * W + x] * Mathf.Clamp01(g * 1.4f);
                        // The colour runs from pale pink in the glow to crimson where the veins
                        // are strong, reaching crimson at mask 2/3.
                        Color c = Color.Lerp(new Color(1f, 0.9f, 0.92f, 1f), new Color(0.8f, 0.12f, 0.18f, 1f), Mathf.Clamp01(mask * 1.5f));
                        // Alpha is the larger of the glow, up to 0.32, and the veins, up to 0.42.
                        c.a = Mathf.Max(glow * 0.32f, mask * 0.42f);
                        px[y * W + x] = c;
                    }
                return veinVignette = Make(px, W, H, new Vector2(0.5f, 0.5f));
            }
        }

        // A wavy violet-dark haze creeping in from the edges, drawn in 16:9 screen space.
        public static Sprite GhostVignette
        {
            get
            {
                if (ghostVignette != null) return ghostVignette;
                const int W = 384, H = 216;
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        float u = (x + 0.5f) / W * 2f - 1f, v = (y + 0.5f) / H * 2f - 1f;
                        // wob stays within 0..1, so the reach of the haze from the edge varies
                        // between 0.34 and 0.42.
                        float wob = 0.5f + 0.25f * Mathf.Sin(u * 9f + Mathf.Sin(v * 7f) * 2f) + 0.25f * Mathf.Sin(v * 13f - u * 5f);
                        float g = EdgeFactor(u, v, 0.34f + 0.08f * wob);
                        // Alpha rises cubically toward the edges and peaks at 0.6.
                        float a = Mathf.Clamp01(g * g * g) * 0.6f;
                        // Both colours carry the same alpha, so the lerp changes only the hue,
                        // from violet further in to near-black at the edge.
                        px[y * W + x] = Color.Lerp(new Color(0.35f, 0.10f, 0.55f, a), new Color(0.05f, 0f, 0.08f, a), g);
                    }
                return ghostVignette = Make(px, W, H, new Vector2(0.5f, 0.5f));
            }
        }

        // A ball of flame with a wavy tail tapering off to the left, dimmer toward the tail's
        // end; white, anchored at the centre of the ball.
        public static Sprite Flame
        {
            get
            {
                if (flame != null) return flame;
                const int W = 256, H = 128;
                var a = new float[W * H];
                // Geometry here is in pixels: the ball has radius 40 and is centred at (184, 64)
                // in the 256×128 buffer.
                const float cx = 184f, cy = 64f, r = 40f;
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                        // Signed distance to the ball: negative inside it and 0 on its rim.
                        float ball = Mathf.Sqrt(dx * dx + dy * dy) - r;
                        // The tail: a strip from the ball to the left edge, swaying and narrowing.
                        float tongue = 999f;
                        if (x >= 6 && x <= cx)
                        {
                            // f goes from 0 at column 6 to 1 at the ball's centre column. The
                            // tail's half-height grows as f^0.85 up to the ball's radius, and its
                            // sway of up to 6 pixels dies out at the ball.
                            float f = (x - 6f) / (cx - 6f);
                            float rr = r * Mathf.Pow(f, 0.85f);
                            float sway = 6f * Mathf.Sin(x * 0.075f) * (1f - f);
                            tongue = Mathf.Abs(y + 0.5f - cy - sway) - rr;
                        }
                        // The smaller of the two distances gives the union of ball and tail.
                        float dist = Mathf.Min(ball, tongue);
                        // Brightness goes from 0.45 at the tail's end to 1 at the ball's centre,
                        // and stays at 1 to the right of it.
                        float burn = 0.45f + 0.55f * Mathf.Clamp01((x - 6f) / (cx - 6f));
                        // This is a 3-pixel anti-aliased edge: alpha is 1 from 1.5 pixels inside
                        // the shape, 0.5 on its boundary and 0 from 1.5 pixels outside.
                        a[y * W + x] = Mathf.Clamp01(0.5f - dist / 3f) * burn;
                    }
                // The pivot is the ball's centre, (184/256, 64/128) = (0.71875, 0.5).
                return flame = Make(FromAlpha(a, Color.white), W, H, new Vector2(cx / W, cy / H));
            }
        }

        // One curved thorn anchored at its base: near-black along the spine, violet toward
        // its edges and pink toward the point, bending to one side as it tapers.
        public static Sprite Thorn
        {
            get
            {
                if (thorn != null) return thorn;
                const int W = 48, H = 128;
                var px = new Color[W * H];
                var black = new Color(0.05f, 0.01f, 0.08f, 1f);
                var gleam = new Color(0.62f, 0.25f, 0.95f, 1f);
                var tip = new Color(0.95f, 0.45f, 1f, 1f);
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // t runs 0 at the base to 1 at the point; the spine bends gently.
                        float t = (y + 0.5f) / H;
                        // The spine drifts 7 pixels right by the point, following t². The
                        // half-width starts near 22 pixels (0.46 of 48) and narrows to 0 at t = 1.
                        float cx = W / 2f + 7f * t * t;
                        float half = (W * 0.46f) * Mathf.Pow(1f - t, 1.15f);
                        float d = Mathf.Abs(x + 0.5f - cx) - half;
                        // Coverage ramps over 1.2 pixels and is exactly 0.5 on the edge.
                        float cover = Mathf.Clamp01(0.5f - d / 1.2f);
                        if (cover <= 0f) { px[y * W + x] = new Color(0, 0, 0, 0); continue; }
                        // A violet gleam growing toward the edges.
                        float across = half > 0.5f ? Mathf.Clamp01(Mathf.Abs(x + 0.5f - cx) / half) : 1f;
                        Color c = Color.Lerp(black, gleam, Mathf.Pow(across, 3f) * 0.85f);
                        // The pink tip colour blends in from t = 0.72 and reaches 80% at the
                        // point.
                        c = Color.Lerp(c, tip, Mathf.Clamp01((t - 0.72f) / 0.28f) * 0.8f);
                        c.a = cover;
                        px[y * W + x] = c;
                    }
                // The pivot (0.5, 0) sits at the base's centre.
                return thorn = Make(px, W, H, new Vector2(W / 2f / W, 0f));
            }
        }

        // Geometric magic symbols, one of four designs.
        public static Sprite Sigil(int index)
        {
            if (sigils == null) sigils = new Sprite[4];
            // Out-of-range indices clamp, where Glyph(int) wraps: 7 gives design 3 and -1 gives
            // design 0.
            index = Mathf.Clamp(index, 0, 3);
            if (sigils[index] != null) return sigils[index];
            const int S = 256;
            var a = new float[S * S];
            // The frame is shared by all four designs: a heavy glowing outer ring and a thinner
            // inner ring. Six glyphs sit at radius 0.8 between them, turned so their stems point
            // at the centre. Their seeds include the index, so each design gets different marks.
            Ring(a, S, S, 0.92f, 0.055f, 0.06f);
            Ring(a, S, S, 0.68f, 0.035f, 0f);
            for (int i = 0; i < 6; i++)
            {
                float ang = i * Mathf.PI * 2f / 6f + 0.2f;
                Glyph(a, S, S, Mathf.Cos(ang) * 0.8f, Mathf.Sin(ang) * 0.8f, 0.075f, ang + Mathf.PI / 2f, 40 + i + index * 9, 0.025f);
            }
            float lw = 0.055f;
            // Strokes a polyline at the shared width lw. With closed set, the modulo index adds a
            // segment from the last point back to the first.
            void Poly(Vector2[] pts, bool closed)
            {
                for (int i = 0; i < pts.Length - (closed ? 0 : 1); i++)
                {
                    var p = pts[i]; var q = pts[(i + 1) % pts.Length];
                    Line(a, S, S, p.x, p.y, q.x, q.y, lw, 0.04f);
                }
            }
            switch (index)
            {
                case 0: // triangle + lobed curve
                    // An upward-pointing triangle with its vertices about 0.62 from the centre.
                    Poly(new[] { new Vector2(0f, 0.62f), new Vector2(0.54f, -0.31f), new Vector2(-0.54f, -0.31f) }, true);
                    // A three-lobed curve, stretched upward above its middle.
                    var hp = new List<Vector2>();
                    for (int i = 0; i <= 24; i++)
                    {
                        float t = i / 24f;
                        float ang = t * Mathf.PI * 2f;
                        // The radius swings between 0.14 and 0.26 over three lobes. The trace
                        // starts at the bottom, is squashed vertically to 0.8 and is lowered by
                        // 0.05.
                        float rr = 0.20f + 0.06f * Mathf.Cos(ang * 3f);
                        float x = Mathf.Sin(ang) * rr, y = -Mathf.Cos(ang) * rr * 0.8f - 0.05f;
                        // Above y = 0.02 the excess is multiplied by 2.6, so y = 0.12 becomes
                        // 0.28.
                        if (y > 0.02f) y += (y - 0.02f) * 1.6f;
                        hp.Add(new Vector2(x, y));
                    }
                    // Point 24 coincides with point 0, so the curve ends where it began.
                    Poly(hp.ToArray(), true);
                    break;
                case 1: // star with a void core
                    // Sixteen points alternate between radius 0.62 and 0.20, which makes an
                    // eight-pointed star with one tip at the top.
                    var pts = new Vector2[16];
                    for (int i = 0; i < 16; i++)
                    {
                        float ang = i * Mathf.PI * 2f / 16f + Mathf.PI / 2f;
                        float r = (i % 2 == 0) ? 0.62f : 0.20f;
                        pts[i] = new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r);
                    }
                    Poly(pts, true);
                    // A radius 0.09 ring with no glow, well inside the star's 0.20 inner radius.
                    Ring(a, S, S, 0.09f, 0.020f, 0f);
                    break;
                case 2: // two eyes
                    for (int e = 0; e < 2; e++)
                    {
                        // The left eye is scaled to 85% and raised 0.06, and the right one is full
                        // size and lowered 0.04.
                        float cx = e == 0 ? -0.17f : 0.17f, sx = e == 0 ? 0.85f : 1.0f, oy = e == 0 ? 0.06f : -0.04f;
                        var ep = new List<Vector2>();
                        for (int i = 0; i < 28; i++)
                        {
                            float t = i * Mathf.PI * 2f / 28f;
                            // t = 0 is the top of the outline at y = 0.36. Below the middle the
                            // width narrows linearly to 25% at the bottom, which gives a teardrop.
                            float y = Mathf.Cos(t) * 0.36f;
                            float x = Mathf.Sin(t) * 0.24f * (y < 0 ? (1f + y / 0.36f * 0.75f) : 1f);
                            ep.Add(new Vector2(cx + x * sx, oy + y * sx));
                        }
                        Poly(ep.ToArray(), true);
                        // Zero-length lines leave round dots of radius 0.045 near the top of each
                        // eye.
                        Line(a, S, S, cx - 0.07f * sx, oy + 0.10f * sx, cx - 0.07f * sx, oy + 0.10f * sx, 0.045f, 0f);
                        Line(a, S, S, cx + 0.07f * sx, oy + 0.10f * sx, cx + 0.07f * sx, oy + 0.10f * sx, 0.045f, 0f);
                    }
                    break;
                default: // teeth
                    var tp = new List<Vector2>();
                    // A half circle of radius 0.36 centred at (0, 0.10), traced from right to
                    // left.
                    for (int i = 0; i <= 16; i++) { float ang = Mathf.PI * i / 16f; tp.Add(new Vector2(Mathf.Cos(ang) * 0.36f, 0.10f + Mathf.Sin(ang) * 0.36f)); }
                    for (int i = 0; i <= 12; i++)
                    {
                        // Thirteen points across the bottom, alternating between y = -0.45 and
                        // -0.35, form the zigzag. The last added point climbs back to the dome's
                        // start, so an open polyline already closes the outline.
                        float x = -0.36f + 0.72f * i / 12f;
                        tp.Add(new Vector2(x, -0.45f + (i % 2 == 0 ? 0f : 0.10f)));
                    }
                    tp.Add(new Vector2(0.36f, 0.10f));
                    Poly(tp.ToArray(), false);
                    // Two round dots at (±0.13, 0.14).
                    Line(a, S, S, -0.13f, 0.14f, -0.13f, 0.14f, 0.055f, 0f);
                    Line(a, S, S, 0.13f, 0.14f, 0.13f, 0.14f, 0.055f, 0f);
                    break;
            }
            return sigils[index] = Make(FromAlpha(a, Color.white), S, S, new Vector2(0.5f, 0.5f));
        }

        // Builds every cached sprite up front.
        public static void Warmup()
        {
            // Touch each lazily built texture so the first use does not pay for it.
            _ = RuneCircle; _ = Glyph(0);
            _ = Crack; _ = Star; _ = Swirl; _ = SoftRing; _ = BlackRing;
            _ = GhostTail; _ = Hand;
            _ = Question;
            _ = Bubble; _ = Flame; _ = Thorn;
            // Sigil caches per index, so all four are requested. Glyph(0) needs no loop, because
            // one call fills all six glyph slots.
            for (int s = 0; s < 4; s++) _ = Sigil(s);
            // These calls create Texture2D and Sprite objects, which Unity allows only on the main
            // thread, so Warmup must run there.
            _ = VeinVignette; _ = GhostVignette;
        }
    }
}
