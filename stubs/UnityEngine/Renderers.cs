// Stand-in for the Unity engine: renderers, text, masks, particles, camera and layers; they only hold their state (only what the plugin and game stand-in use).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum SpriteDrawMode { Simple }
public enum SpriteMaskInteraction { None, VisibleInsideMask }
public enum TextAnchor { MiddleCenter }
public enum TextAlignment { Center }
public enum FontStyle { Normal, Bold }

public class Renderer : Component
{
    Material instanced;
    public bool enabled { get; set; } = true;
    public int sortingOrder;
    public int sortingLayerID;
    public Material sharedMaterial;
    // Like Unity, reading material gives this renderer its own copy of the shared one.
    public Material material
    {
        get
        {
            if (instanced == null || instanced != sharedMaterial)
                instanced = sharedMaterial = sharedMaterial == null ? new Material(Shader.Find("Sprites/Default")) : new Material(sharedMaterial);
            return instanced;
        }
        set { sharedMaterial = instanced = value; }
    }
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

public sealed class SpriteRenderer : Renderer
{
    public Sprite sprite;
    public Color color = Color.white;
    public bool flipX, flipY;
    public SpriteDrawMode drawMode;
    public Vector2 size = Vector2.one;
    public SpriteMaskInteraction maskInteraction;

    public override Bounds bounds
    {
        get
        {
            if (sprite == null) return new(transform.position, Vector3.zero);
            Bounds b = sprite.bounds;
            Vector3 s = transform.lossyScale, sz = drawMode == SpriteDrawMode.Simple ? b.size : (Vector3)size;
            sz = new(Mathf.Abs(sz.x * s.x), Mathf.Abs(sz.y * s.y), sz.z);
            return new(transform.TransformPoint(drawMode == SpriteDrawMode.Simple ? b.center : Vector3.zero), sz);
        }
    }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SpriteMask : Renderer
{
    public Sprite sprite;
    public bool isCustomRangeActive;
    public int frontSortingLayerID, backSortingLayerID, frontSortingOrder, backSortingOrder;
}

public sealed class LineRenderer : Renderer
{
    Vector3[] points = new Vector3[2];
    public bool useWorldSpace = true, loop;
    public float widthMultiplier = 1f, startWidth = 1f, endWidth = 1f;
    public Color startColor = Color.white, endColor = Color.white;
    public int numCapVertices, numCornerVertices;
    public int positionCount
    {
        get => points.Length;
        set => System.Array.Resize(ref points, value);
    }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
}

[RequireComponent(typeof(MeshRenderer))]
public sealed class TextMesh : Component
{
    public string text = "";
    public int fontSize;
    public float characterSize = 1f;
    public TextAnchor anchor;
    public TextAlignment alignment;
    public Font font;
    public FontStyle fontStyle;
    public Color color = Color.white;
}

public sealed class ParticleSystem : Component
{
    bool playing;
    public bool isPlaying => playing;
    /// <summary>
    /// Play and Stop only flip the flag that isPlaying reads, and Clear does nothing, since this
    /// stub keeps no particles, unlike Unity, where these emit, halt and remove particles.
    /// </summary>
    public void Play() { playing = true; }
    public void Stop() { playing = false; }
    public void Clear() { }
}

public sealed class Camera : Behaviour
{
    static readonly List<Camera> cameras = new();
    public bool orthographic = true;
    public float orthographicSize = 5f;
    public float aspect => (float)Screen.width / Screen.height;

    Camera() { cameras.Add(this); }

    // The first enabled, active camera tagged "MainCamera".
    public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
}

public struct LayerMask
{
    // The project's layer names by index (stand-in for the project settings).
    public static readonly string[] names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
        "Player", "wall", "Projectile", "Explosion", "LethalTerrain", "NonLethalTerrain", "orb", "RigidBodyAffector",
        "item", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
    };
    public int value;
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };
}

public static class SortingLayer
{
    // Sorting layers by name; an id is handed out on first use.
    static readonly List<string> layers = new() { "Default" };
    /// <summary>
    /// An unknown name is added as a new layer and given the next index, unlike Unity, whose
    /// sorting layers are fixed in the project settings and never grow at runtime.
    /// </summary>
    public static int NameToID(string name)
    {
        int i = layers.IndexOf(name);
        if (i < 0) { layers.Add(name); i = layers.Count - 1; }
        return i;
    }
}
