/*
 * Shared palette and sprite helpers for dark-magic visuals: three colors, a lazily built
 * soft-edged disk sprite, a factory for child SpriteRenderers on the "effect" sorting layer using
 * the freeze ray's default sprite material, and a helper that scales a renderer to a size in world
 * units.
 */
using UnityEngine;
using FreezeRayArt = MiraVia.Abilities.FreezeRay.IceArt;

namespace MiraVia.Abilities.Possession
{
    internal static class DarkMagicEffects
    {
        public static readonly Color Violet = new Color(0.50f, 0.16f, 0.95f);
        public static readonly Color Light = new Color(0.92f, 0.55f, 1.00f);
        public static readonly Color Ink = new Color(0.035f, 0.012f, 0.065f);

        private static Sprite disk;

        public static Sprite Disk
        {
            get
            {
                // The disk texture is generated on first access and then reused from this field.
                if (disk != null) return disk;
                const int n = 96;
                var texture = new Texture2D(n, n, TextureFormat.RGBA32, false);
                var pixels = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float d = new Vector2(x + .5f - n * .5f, y + .5f - n * .5f).magnitude;
                        // Alpha is 47 - d clamped to 0..1 (n = 96): opaque within 46 pixels of the
                        // center and fading to zero over one pixel, which gives an antialiased
                        // edge.
                        pixels[y * n + x] = new Color(1, 1, 1, Mathf.Clamp01(n * .5f - 1f - d));
                    }
                texture.SetPixels(pixels);
                texture.Apply();
                texture.filterMode = FilterMode.Bilinear;
                // Using n pixels per unit makes the disk exactly one world unit across, with a
                // centered pivot.
                disk = UnityEngine.Sprite.Create(texture, new Rect(0, 0, n, n), Vector2.one * .5f, n);
                return disk;
            }
        }

        public static SpriteRenderer Sprite(Transform parent, Sprite sprite, int order, Color color)
        {
            var renderer = new GameObject("MitarelMod_DarkEffect").AddComponent<SpriteRenderer>();
            // Passing false keeps the default local transform, so the renderer sits at the
            // parent's origin.
            renderer.transform.SetParent(parent, false);
            renderer.sprite = sprite;
            renderer.sharedMaterial = FreezeRayArt.DefaultSpriteMaterial;
            renderer.sortingLayerID = SortingLayer.NameToID("effect");
            renderer.sortingOrder = order;
            renderer.color = color;
            return renderer;
        }

        public static void Size(SpriteRenderer renderer, float width, float height)
        {
            // Dividing by the sprite's bounds turns width and height into world sizes; the
            // one-unit disk asked for 1.65 gets scale 1.65.
            renderer.transform.localScale = new Vector3(
                width / renderer.sprite.bounds.size.x,
                height / renderer.sprite.bounds.size.y, 1f);
        }
    }
}
