namespace LeastCount.View;

/// <summary>String hashes that are the same on every run, unlike <see cref="string.GetHashCode()"/>.</summary>
public static class Hash
{
    /// <summary>A non-negative FNV-1a hash of <paramref name="s"/>.</summary>
    public static int Stable(string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            // Null hashes the same as the empty string.
            foreach (char c in s ?? "") h = (h ^ c) * 16777619;
            // Clearing the sign bit keeps the result non-negative.
            return h & int.MaxValue;
        }
    }
}
