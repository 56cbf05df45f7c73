using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Procedural white sprites shared by the effects, built on first use and cached; callers tint
    /// them through the renderer colour.
    /// </summary>
    internal static class IceArt
    {
        private static Sprite glow, sparkle, pixel;
        private static Sprite[] chunks;
        private static Material defaultSpriteMaterial;

        // A soft white disc one unit wide, brightest in the middle.
        public static Sprite Glow => glow != null ? glow : glow = Make(64, (x, y) =>
        {
            float r = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
            return r * r;
        });

        // A white four-pointed star one unit wide.
        public static Sprite Sparkle => sparkle != null ? sparkle : sparkle = Make(64, (x, y) =>
        {
            float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
            float arms = Mathf.Clamp01(1f - ax * ay * 40f - (ax + ay) * 0.6f);
            return Mathf.Max(arms, Mathf.Clamp01(0.35f - Mathf.Sqrt(x * x + y * y)) * 2f);
        });

        // One white pixel, one unit wide.
        public static Sprite Pixel => pixel != null ? pixel : pixel = Make(1, (x, y) => 1f);

        // Draws vertex colours with plain alpha blending.
        public static Material DefaultSpriteMaterial => defaultSpriteMaterial != null
            ? defaultSpriteMaterial : defaultSpriteMaterial = new Material(Shader.Find("Sprites/Default"));

        // A small irregular shard, one of a few cached shapes.
        public static Sprite RandomChunk()
        {
            if (chunks == null)
            {
                chunks = new Sprite[4];
                for (int i = 0; i < chunks.Length; i++)
                {
                    // Five corners at random distances make each shard's outline uneven.
                    var corners = new float[5];
                    for (int k = 0; k < corners.Length; k++) corners[k] = VisualRandom.Range(0.45f, 1f);
                    chunks[i] = Make(12, (x, y) =>
                    {
                        float a = (Mathf.Atan2(y, x) / (2f * Mathf.PI) + 1f) % 1f * corners.Length;
                        int k = (int)a;
                        float edge = Mathf.Lerp(corners[k], corners[(k + 1) % corners.Length], a - k);
                        return Mathf.Sqrt(x * x + y * y) <= edge ? 1f : 0f;
                    });
                }
            }
            return chunks[UnityEngine.Random.Range(0, chunks.Length)];
        }

        // Square texture of size pixels from an alpha function over -1..1, one unit wide.
        private static Sprite Make(int size, Func<float, float, float> alpha)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float a = size == 1 ? 1f : alpha((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = size == 1 ? FilterMode.Point : FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size, 0u, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
