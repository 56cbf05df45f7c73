// Stand-in for the Unity engine: UI Image and RectMask2D; they only hold their state (only what the plugin uses).
namespace UnityEngine.UI;

public class Graphic : Behaviour
{
    public Color color = Color.white;
    public bool raycastTarget = true;
}

public class Image : Graphic
{
    public enum Type { Simple, Sliced }
    public Sprite sprite;
    public Type type;
}

public class RectMask2D : Behaviour
{
    public Vector4 padding;
    public Vector2Int softness;
}
