// Stand-in for the Unity engine: the Input System's Mouse (only what the plugin uses); the host sets the scroll value.
namespace UnityEngine.InputSystem;

public class Vector2Control
{
    // Stand-in-only: the host sets this (e.g. the wheel delta of this frame) and resets it.
    public Vector2 value;
    public void Set(Vector2 v) { value = v; }
    public Vector2 ReadValue() => value;
}

public class Mouse
{
    public static Mouse current { get; set; } = new();
    public readonly Vector2Control scroll = new();
    public readonly Vector2Control position = new();
}
