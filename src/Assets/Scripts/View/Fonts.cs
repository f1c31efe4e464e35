using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View;

/// <summary>
/// The game's type: a display face with a worn-print shader for titles, a body face for
/// running text, and the built-in font as the fallback.
/// </summary>
public static class Fonts
{
    static Font display, plain;
    static Material worn;

    /// <summary>Point size below which a display title grows more and takes the lighter wear.</summary>
    const int SmallSize = 20;

    /// <summary>The default plain face.</summary>
    public static Font Plain => plain != null ? plain : (plain = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));

    /// <summary>The display face.</summary>
    public static Font Display => display != null ? display : (display = Load("Fonts/Chomsky"));
    /// <summary>The default run of type: the display face.</summary>
    public static Font Body => Display;

    static Font Load(string path)
    {
        var f = Resources.Load<Font>(path);
        if (f == null) { Debug.LogWarning("[LeastCount] Missing font " + path); return Plain; }
        return f;
    }

    /// <summary>Whether a run is set in the display face; every size and style is.</summary>
    public static bool IsDisplay(int size, FontStyle style) => true;

    /// <summary>
    /// Sets a text in the display face with its wear, or in the body face. Keeps a slant and
    /// drops the weight.
    /// </summary>
    public static void Apply(Text t, bool display)
    {
        // Bold is dropped and only the slant survives, so BoldAndItalic becomes Italic.
        bool italic = t.fontStyle == FontStyle.Italic || t.fontStyle == FontStyle.BoldAndItalic;
        t.fontStyle = italic ? FontStyle.Italic : FontStyle.Normal;

        if (display)
        {
            // small titles grow more and take the lighter wear.
            bool small = t.fontSize < SmallSize;
            // The size is scaled in place, so applying twice grows it twice: 30 becomes 36, then
            // 43.
            t.fontSize = Mathf.RoundToInt(t.fontSize * (small ? 1.35f : 1.2f));
            t.font = Display;
            t.material = small ? WornLight : Worn;
            if (t.GetComponent<WornText>() == null) t.gameObject.AddComponent<WornText>();
        }
        else
        {
            t.font = Body;
        }
    }

    static Font bodyFace;

    /// <summary>How much smaller the body face is set than the display face at the same nominal size.</summary>
    const float BodyScale = 0.88f;

    /// <summary>The body face.</summary>
    public static Font BodyFace => bodyFace != null ? bodyFace : (bodyFace = Load("Fonts/Bastard"));

    /// <summary>The face for a run: the display face for display type, else the body face.</summary>
    public static Font Face(bool display, bool italic) =>
        !display ? BodyFace : Display;

    /// <summary>Point size a run lands on for a nominal size.</summary>
    public static int FaceSize(bool display, int size)
    {
        // Same thresholds as Apply. Body 16 lands on 16 × 1.35 × 0.88 ≈ 19, and display 24 lands
        // on 29.
        float grow = size < SmallSize ? 1.35f : 1.2f;
        return Mathf.RoundToInt(size * grow * (display ? 1f : BodyScale));
    }

    /// <summary>Sets a text's size, face and slant, and the wear for display type.</summary>
    public static void ApplyFace(Text t, bool display, bool italic, int size)
    {
        t.fontSize = FaceSize(display, size);
        t.font = Face(display, italic);
        t.fontStyle = italic ? FontStyle.Italic : FontStyle.Normal;
        if (display)
        {
            // Wear is chosen from the nominal size, matching the threshold FaceSize used.
            t.material = size < SmallSize ? WornLight : Worn;
            if (t.GetComponent<WornText>() == null) t.gameObject.AddComponent<WornText>();
        }
        else
        {
            t.material = null;
        }
    }

    /// <summary>Returns a text to the built-in font without wear.</summary>
    public static void ApplyPlain(Text t)
    {
        t.font = Plain;
        t.material = null;
        var w = t.GetComponent<WornText>();
        if (w != null) UnityEngine.Object.Destroy(w);
    }

    /// <summary>The deep wear: larger display titles.</summary>
    static Material Worn => worn != null ? worn : (worn = MakeWorn("WornText", wear: 0.4f, thin: 0.18f));

    static Material wornLight;

    /// <summary>The light wear: small display titles.</summary>
    static Material WornLight => wornLight != null ? wornLight : (wornLight = MakeWorn("WornTextLight", wear: 0.22f, thin: 0f));

    static Texture2D wearTex;

    static Material MakeWorn(string name, float wear, float thin)
    {
        var shader = Resources.Load<Shader>("Shaders/WornText");
        // Without the shader the material is null and texts keep the default material. The getter
        // then retries and warns on every access.
        if (shader == null) { Debug.LogWarning("[LeastCount] Missing WornText shader"); return null; }
        // One baked map is shared by both wear materials.
        if (wearTex == null) wearTex = WearTexture();
        var m = new Material(shader) { name = name };
        m.SetTexture("_WearTex", wearTex);
        m.SetFloat("_Wear", wear);
        m.SetFloat("_Thin", thin);
        return m;
    }

    /// <summary>Bakes the wear map: three tiers of value noise thresholded into a pale field, then
    /// 1400 small gouges and 26 curved scratches darkened into it. The fixed seed keeps the wear
    /// the same on every run.</summary>
    static Texture2D WearTexture()
    {
        const int N = 256;
        // The map depends on the order of draws from this one generator: lattices, then gouges,
        // then scratches. Reordering any of them changes the wear.
        var rng = new System.Random(1996);
        float[] Lattice(int cells)
        {
            var ht = new float[cells * cells];
            for (int i = 0; i < ht.Length; i++) ht[i] = (float)rng.NextDouble();
            return ht;
        }
        var a = new float[N * N];
        var tiers = new List<(int cells, float amp, float[] ht)> { (6, 0.5f, null), (14, 0.3f, null), (40, 0.2f, null) };
        // The tier amplitudes sum to 1, so v stays in [0, 1).
        for (int k = 0; k < tiers.Count; k++) tiers[k] = (tiers[k].cells, tiers[k].amp, Lattice(tiers[k].cells));
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float v = 0;
                foreach (var (cells, amp, ht) in tiers)
                {
                    float gx = x * cells / (float)N, gy = y * cells / (float)N;
                    int ix = (int)gx, iy = (int)gy;
                    float fx = gx - ix, fy = gy - iy;
                    // A smoothstep on the fraction removes visible creases at cell borders.
                    float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
                    // Wrapping the far corner to cell 0 makes the noise tile, matching the Repeat
                    // wrap mode.
                    int x1 = (ix + 1) % cells, y1 = (iy + 1) % cells;
                    float h00 = ht[iy * cells + ix], h10 = ht[iy * cells + x1], h01 = ht[y1 * cells + ix], h11 = ht[y1 * cells + x1];
                    v += amp * Mathf.Lerp(Mathf.Lerp(h00, h10, sx), Mathf.Lerp(h01, h11, sx), sy);
                }
                // Below 0.64 stays fully pale and above 0.74 drops to 0.05. For example, v = 0.69
                // gives t = 0.5, so the value is 0.525.
                float t = Mathf.InverseLerp(0.64f, 0.74f, v);
                a[y * N + x] = 1 - t * 0.95f;
            }
        // gouges: small discs darkened at random centres
        for (int g = 0; g < 1400; g++)
        {
            int x = rng.Next(N), y = rng.Next(N);
            float r = 0.6f + (float)rng.NextDouble() * 1.6f;
            Stamp(a, N, x, y, r, 0.85f);
        }
        // scratches: discs stamped along a heading
        for (int s = 0; s < 26; s++)
        {
            // Headings fall in three bands: 20–38°, 75–93° and 130–148°.
            float th = (rng.Next(3) * 55 + 20 + (float)rng.NextDouble() * 18) * Mathf.Deg2Rad;
            float len = 18 + (float)rng.NextDouble() * 70;
            float x = rng.Next(N), y = rng.Next(N);
            float amt = 0.55f + (float)rng.NextDouble() * 0.4f;
            for (float t = 0; t < len; t += 0.5f)
            {
                // The sine tapers both ends. At mid-length the stamp has radius 1.1 and full
                // strength.
                float fall = Mathf.Sin(t / len * Mathf.PI);
                Stamp(a, N, x + Mathf.Cos(th) * t, y + Mathf.Sin(th) * t, 0.5f + fall * 0.6f, amt * fall);
            }
        }
        // write as an opaque grey map
        var px = new Color32[N * N];
        for (int i = 0; i < px.Length; i++)
        {
            // Clamp before the byte cast so out-of-range values can't wrap.
            byte c = (byte)(Mathf.Clamp01(a[i]) * 255);
            px[i] = new Color32(c, c, c, 255);
        }
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "Wear", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>Darkens a soft-edged disc of radius r at (cx,cy), wrapping at the map's edges;
    /// `amount` scales the strength.</summary>
    static void Stamp(float[] a, int n, float cx, float cy, float r, float amount)
    {
        // The box reaches one pixel past r, since the soft edge lasts until d reaches r + 0.5.
        int b = Mathf.CeilToInt(r + 1);
        for (int dy = -b; dy <= b; dy++)
            for (int dx = -b; dx <= b; dx++)
            {
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // With r = 1 and d = 1.2, k is 0.3 × amount.
                float k = Mathf.Clamp01(r + 0.5f - d) * amount;
                if (k <= 0) continue;
                // C#'s % keeps the sign, so -1 % 256 is -1. Adding n and taking the modulus again
                // gives 255.
                int x = ((Mathf.RoundToInt(cx) + dx) % n + n) % n, y = ((Mathf.RoundToInt(cy) + dy) % n + n) % n;
                // Stamps multiply, so overlaps compound, and with amount at most 0.95 a value
                // never turns negative.
                a[y * n + x] *= 1 - k;
            }
    }
}

/// <summary>
/// Gives each vertex of a text a second UV set: its position shifted by a random
/// per-instance offset, so the wear lands differently on each run of type.
/// </summary>
[DisallowMultipleComponent]
public sealed class WornText : BaseMeshEffect
{
    Vector2 offset;

    protected override void Awake()
    {
        base.Awake();
        // The offset is drawn once per component, so a text keeps the same wear while its mesh
        // rebuilds.
        offset = new Vector2(UnityEngine.Random.Range(0f, 4000f), UnityEngine.Random.Range(0f, 4000f));
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        // An inactive effect leaves the mesh's second UV set as it was.
        if (!IsActive()) return;
        var v = new UIVertex();
        for (int i = 0; i < vh.currentVertCount; i++)
        {
            vh.PopulateUIVertex(ref v, i);
            v.uv1 = new Vector4(v.position.x + offset.x, v.position.y + offset.y, 0, 0);
            vh.SetUIVertex(v, i);
        }
    }
}
