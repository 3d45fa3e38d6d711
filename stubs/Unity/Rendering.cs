// Stand-in for the Unity engine's rendering (textures, sprites, materials, shaders, renderers,
// Graphics, GL): plain managed objects, drawing does nothing but list, on the active render
// texture, what was drawn into it since it was last cleared.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1 }

    public enum FilterMode { Bilinear = 1 }

    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        private readonly int w, h;
        private FilterMode filter = FilterMode.Bilinear;
        private TextureWrapMode wrap;

        protected Texture(int width, int height) { w = width; h = height; }

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get => filter; set => filter = value; }
        public TextureWrapMode wrapMode { get => wrap; set => wrap = value; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private byte[] raw;

        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public static Texture2D whiteTexture => white != null ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void LoadRawTextureData(byte[] data) => raw = data;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public static RenderTexture active { get; set; }
        public List<(Texture Texture, Material Material)> Drawn { get; } = new();
    }

    public class Sprite : Object
    {
        private Texture2D tex;
        private Rect area;

        public Texture2D texture => tex;
        public Rect textureRect => area;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { tex = texture, area = rect };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new();

        public static Shader Find(string name)
        {
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || s == null)
                    byName[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        private readonly Shader shaderUsed;
        private Texture main;
        private Color tint = Color.white;
        private readonly Dictionary<string, object> properties = new();

        public Material(Shader shader) => shaderUsed = shader;

        public Texture mainTexture { get => main; set => main = value; }
        public Color color { get => tint; set => tint = value; }
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture) => RenderTexture.active?.Drawn.Add((texture, null));

        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder, Color color, Material mat = null) => RenderTexture.active?.Drawn.Add((texture, mat));
    }

    public static class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => RenderTexture.active?.Drawn.Clear();
    }

    public class Renderer : Component
    {
        private Material material;
        private ShadowCastingMode shadows = ShadowCastingMode.On;

        public Material sharedMaterial { get => material; set => material = value; }
        public ShadowCastingMode shadowCastingMode { get => shadows; set => shadows = value; }

        // World axis-aligned box around the local unit cube (-0.5..0.5).
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var q = t.rotation;
                var s = t.lossyScale;
                var ax = q * Vector3.right * (s.x / 2f);
                var ay = q * Vector3.up * (s.y / 2f);
                var az = q * Vector3.forward * (s.z / 2f);
                var extents = new Vector3(
                    MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x),
                    MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y),
                    MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
                return new Bounds(t.position, extents * 2f);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component { }

    public class Collider : Component { }

    public class MeshCollider : Collider { }
}
