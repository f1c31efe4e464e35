using UnityEngine;
using UnityEngine.InputSystem;

namespace LeastCount.View;

/// <summary>The pointer, read through the Input System.</summary>
public static class PointerInput
{
    /// <summary>The pointer's screen position; zero without a mouse.</summary>
    public static Vector2 Position => Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
}
