// Stand-in for the Unity engine: textures, sprites, materials, shaders, fonts, render textures and Resources (only what the plugin and game stand-in use).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }
public enum RenderTextureFormat { ARGB32 }
public enum RenderTextureReadWrite { sRGB }

public class Texture : Object
{
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
    public FilterMode filterMode = FilterMode.Bilinear;
    public TextureWrapMode wrapMode;
}

public sealed class Texture2D : Texture
{
    Color32[] pixels;
    public TextureFormat format { get; private set; }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height; format = textureFormat;
        pixels = new Color32[width * height];
    }

    protected override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.pixels = (Color32[])pixels.Clone(); return t; }

    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
    /// <summary>
    /// Always clamps out-of-range coordinates here, where Unity clamps or repeats them according to
    /// wrapMode.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
    public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    /// <summary>
    /// Does nothing in this stub, while Unity's Apply uploads the changed pixels to the GPU.
    /// </summary>
    public void Apply() { }

    // Copies from the active render texture into this texture at (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY)
    {
        // With no active render texture this writes black, while Unity reads from the screen.
        var src = RenderTexture.active?.content;
        for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, src != null ? src.GetPixel((int)source.x + i, (int)source.y + j) : Color.black);
    }

    // Plain PNG reader: 8-bit gray, gray+alpha, RGB, RGBA and palette images, not interlaced.
    public bool LoadImage(byte[] data)
    {
        // JPG data gives false here, while Unity's LoadImage also decodes JPG.
        try
        {
            if (data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = 0, h = 0, depth = 0, type = 0, pos = 8;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int at = pos + 8;
                if (kind == "IHDR")
                {
                    w = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    h = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                    depth = data[at + 8]; type = data[at + 9];
                    if (depth != 8 || data[at + 12] != 0) return false;
                }
                else if (kind == "PLTE") palette = data[at..(at + len)];
                else if (kind == "tRNS") trns = data[at..(at + len)];
                else if (kind == "IDAT") idat.Write(data, at, len);
                else if (kind == "IEND") break;
                pos = at + len + 4;
            }
            int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || bpp == 0) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] buf = raw.ToArray();
            int stride = w * bpp;
            var prev = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = buf[y * (stride + 1)];
                var line = buf.AsSpan(y * (stride + 1) + 1, stride).ToArray();
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int pred = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    line[i] = (byte)(line[i] + pred);
                }
                for (int x = 0; x < w; x++)
                {
                    int i = x * bpp;
                    Color32 col = type switch
                    {
                        0 => new(line[i], line[i], line[i], 255),
                        2 => new(line[i], line[i + 1], line[i + 2], 255),
                        3 => new(palette[line[i] * 3], palette[line[i] * 3 + 1], palette[line[i] * 3 + 2], trns != null && line[i] < trns.Length ? trns[line[i]] : (byte)255),
                        4 => new(line[i], line[i], line[i], line[i + 1]),
                        _ => new(line[i], line[i + 1], line[i + 2], line[i + 3]),
                    };
                    px[(h - 1 - y) * w + x] = col; // PNG rows run top-down, Unity's bottom-up
                }
                prev = line;
            }
            width = w; height = h; pixels = px;
            return true;
        }
        catch (Exception) { return false; }
    }

    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}

public sealed class RenderTexture : Texture
{
    internal Texture2D content;
    public static RenderTexture active;
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; content = new Texture2D(width, height); }
    /// <summary>
    /// Allocates a new texture on every call and ReleaseTemporary frees nothing, while Unity reuses
    /// textures from a pool.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new(width, height, depthBuffer);
    public static void ReleaseTemporary(RenderTexture temp) { }
}

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest)
    {
        // Copies only from a Texture2D, pixel for pixel without scaling, and leaves
        // RenderTexture.active alone; Unity's Blit draws any texture scaled into dest and makes
        // dest active.
        if (source is Texture2D t) dest.content.SetPixels32(t.GetPixels32());
    }
}

public static class ScreenCapture
{
    /// <summary>
    /// Gives a blank texture of the screen size here, while Unity captures what was rendered.
    /// </summary>
    public static Texture2D CaptureScreenshotAsTexture() => new(Screen.width, Screen.height, TextureFormat.RGBA32, false);
}

public static class Screen
{
    /// <summary>
    /// Fixed values in this stub; in Unity these follow the window and cannot be set.
    /// </summary>
    public static int width = 1920;
    public static int height = 1080;
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 textureRectOffset => Vector2.zero; // sprites here are never trimmed
    public Vector2 pivot { get; private set; } // in pixels, like Unity
    public float pixelsPerUnit { get; private set; }
    public Vector4 border { get; private set; }
    public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0),
        new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
}

public class Shader : Object
{
    static readonly Dictionary<string, int> ids = new();
    /// <summary>
    /// Never null here, while Unity returns null for a shader name it cannot find.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
    public static int PropertyToID(string name)
    {
        if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
        return id;
    }
    internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key;
}

public class Material : Object
{
    readonly Dictionary<string, object> props = new();
    public Shader shader;
    public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    public Material(Material source) { shader = source.shader; name = source.name; props = new(source.props); }
    protected override Object CloneAsset() => new Material(this);

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    /// <summary>
    /// True only for properties set earlier in this stub, while Unity checks the properties the
    /// shader declares.
    /// </summary>
    public bool HasProperty(string name) => props.ContainsKey(name);
    public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID) ?? "");
    public void SetColor(string name, Color value) => props[name] = value;
    public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
    public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
}

public sealed class Font : Object
{
    public Material material = new(Shader.Find("GUI/Text Shader"));
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true).Cast<T>().Distinct().ToArray();
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.Find(type, true).Distinct().ToArray();
    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        // Builds an empty instance named after the file, where Unity loads the real built-in
        // asset.
        var o = (T)Activator.CreateInstance(typeof(T), true);
        o.name = Path.GetFileNameWithoutExtension(path);
        return o;
    }
}
