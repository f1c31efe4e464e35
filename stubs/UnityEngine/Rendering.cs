// Stand-in for Unity's rendering types (Least Count runs without Unity): cameras, canvases, fonts, materials, textures, sprites and text generation, all inert.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Camera : Behaviour
    {
        public static Camera[] allCameras => PlayerLoopHost.Live<Camera>().Where(c => c.enabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public struct CharacterInfo { public int minY, maxY, minX, maxX, advance; }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize => 16;
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        /// <summary>
        /// Here the call always returns false and leaves info at its default, and
        /// RequestCharactersInTexture does nothing; Unity returns true and fills in the glyph
        /// metrics for characters already requested into the font texture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style) { info = default; return false; }
    }

    /// <summary>
    /// Here Find always returns a new shader carrying the given name, whereas Unity returns null
    /// when no shader of that name exists.
    /// </summary>
    public class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Copies only the shader, so the color starts at white; Unity's copy constructor copies
        /// every property of the source material.
        /// </summary>
        public Material(Material source) { shader = source?.shader; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// The setters here discard their values, unlike Unity, which stores them on the material
        /// for its shader.
        /// </summary>
        public void SetFloat(string name, float value) { }
        public void SetTexture(string name, Texture value) { }
        public void SetColor(string name, Color value) { }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Pixel writes and Apply are discarded here, so the texture holds no image data; Unity
        /// stores the pixels and uploads them on Apply.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Only the texture and rect are kept; pivot, pixels per unit and, in the longer overload,
        /// extrude, mesh type and border are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    /// <summary>The game's art is not in this repository: Load gives a blank placeholder of the type asked for, as do built-in resources.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => GetBuiltinResource<T>(path);
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            return o;
        }
    }

    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new() { color = new Color32(255, 255, 255, 255) };
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize, resizeTextMinSize, resizeTextMaxSize;
        public float lineSpacing, scaleFactor;
        public bool richText, resizeTextForBestFit, updateBounds, generateOutOfBounds, alignByGeometry;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents, pivot;
    }

    /// <summary>Measures text roughly (half the font size per character); generates no vertices.</summary>
    public sealed class TextGenerator
    {
        public IList<UIVertex> verts { get; } = new List<UIVertex>();
        public int vertexCount => 0;
        public bool Populate(string str, TextGenerationSettings settings) => true;
        public float GetPreferredWidth(string str, TextGenerationSettings settings) => (str?.Length ?? 0) * settings.fontSize * 0.5f;
        public float GetPreferredHeight(string str, TextGenerationSettings settings) => settings.fontSize * 1.2f * (1 + (str?.Count(c => c == '\n') ?? 0));
    }
}
