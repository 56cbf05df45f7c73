/*
 * Builds a sprite for an ability icon, either from a PNG or JPG under the plugin's icons folder or
 * as a solid-colour texture. Size, pivot and pixels per unit default to 128x128, centre and 100.
 * When a reference sprite is given, these values are taken from it instead. A loaded file's pixels
 * per unit is scaled so the icon covers the same world size as the reference, whatever its
 * resolution. Textures and sprites are flagged so that unused-asset cleanup does not unload them.
 */
using System.IO;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Yetenek ikonlarini mod klasorundeki "icons" dizininden okur; dosya yoksa duz renkli
    /// bir yer tutucu olusturur. Boyut ve pivot, varsa referans ikondan alinir.
    /// </summary>
    internal static class IconLoader
    {
        /// <param name="reference">Boyut, pivot ve piksel/birim degerlerinin alinacagi ikon</param>
        /// <param name="placeholderColor">Dosya okunamazsa kullanilacak yer tutucu renk</param>
        public static Sprite LoadOrPlaceholder(string fileName, Color placeholderColor, Sprite reference)
        {
            int width = 128;
            int height = 128;
            float pixelsPerUnit = 100f;
            Vector2 pivot = new Vector2(0.5f, 0.5f);

            if (reference != null)
            {
                // Mathf.Max keeps a zero-sized reference rect from producing an empty texture.
                width = Mathf.Max(1, (int)reference.rect.width);
                height = Mathf.Max(1, (int)reference.rect.height);
                pixelsPerUnit = reference.pixelsPerUnit;
                // Sprite.pivot is in pixels, but Sprite.Create takes a 0..1 pivot; a pivot of (64,
                // 64) on a 128x128 rect becomes (0.5, 0.5).
                pivot = new Vector2(reference.pivot.x / reference.rect.width,
                                    reference.pivot.y / reference.rect.height);
            }

            Texture2D texture = null;
            string iconPath = string.IsNullOrEmpty(fileName) ? null : Path.Combine(Plugin.PluginDir, "icons", fileName);
            if (iconPath != null && File.Exists(iconPath))
            {
                try
                {
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // image's own dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(File.ReadAllBytes(iconPath)))
                        texture = null;
                    else
                        pixelsPerUnit *= texture.width / (float)width;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Ikon okunamadi ({iconPath}): {e.Message}");
                    texture = null;
                }
            }

            // Used when there is no file name, no file, a failed decode or a read exception.
            if (texture == null)
                texture = SolidTexture(width, height, placeholderColor);

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Keeps Resources.UnloadUnusedAssets from unloading an icon that is only referenced
            // from script.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Rect rect = new Rect(0, 0, texture.width, texture.height);
            Sprite sprite = Sprite.Create(texture, rect, pivot, pixelsPerUnit);
            // A null file name gives the sprite the name "icon".
            sprite.name = Path.GetFileNameWithoutExtension(fileName ?? "icon");
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        private static Texture2D SolidTexture(int width, int height, Color color)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[width * height];
            Color32 color32 = color;
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = color32;
            texture.SetPixels32(pixels);
            // Apply uploads the filled pixels to the GPU; without it the texture would not show
            // the colour.
            texture.Apply();
            return texture;
        }
    }
}
