namespace LeastCount.View;

/// <summary>The pace of the game's animations and turns.</summary>
public static class GameSpeed
{
    /// <summary>The speed multiplier: rates are multiplied by it (set by <see cref="Settings.Apply"/>).</summary>
    public static float Value = 1f;

    /// <summary>How long a nominal duration lasts at the current pace.</summary>
    public static float Time(float seconds) => seconds / Value;
}
