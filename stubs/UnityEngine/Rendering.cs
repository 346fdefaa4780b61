// Stand-in for Unity's rendering objects, GUI and timing: renderers, sprites, meshes, materials,
// textures and cameras keep what is set on them; textures keep their pixels. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum EventType { Repaint = 7, Layout = 8 }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity's Shader.Find returns null for a name it
        /// has no shader for.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; mainTexture = source.mainTexture; color = source.color; name = source.name; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format; pixels = new Color32[width * height];
        }
        public bool Reinitialize(int width, int height)
        {
            this.width = width; this.height = height; pixels = new Color32[width * height]; return true;
        }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size mismatch");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() { }
        /// <summary>
        /// makeNoLongerReadable is ignored, so GetPixels32 still works afterwards. Unity reports
        /// such a texture as not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        private bool created;
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; }
        public bool Create() { created = true; return true; }
        public bool IsCreated() { return created; }
        public void Release() { created = false; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] vertices { get; private set; }
        public ushort[] triangles { get; private set; }
        /// <summary>Takes pixel positions inside the rect; vertices gives them back in units around the pivot.</summary>
        public void OverrideGeometry(Vector2[] vertices, ushort[] triangles)
        {
            if (vertices.Any(v => v.x < 0 || v.y < 0 || v.x > rect.width || v.y > rect.height))
                throw new ArgumentException("Sprite.OverrideGeometry: a vertex lies outside the sprite rect");
            this.vertices = vertices.Select(v => new Vector2((v.x - pivot.x * rect.width) / pixelsPerUnit, (v.y - pivot.y * rect.height) / pixelsPerUnit)).ToArray();
            this.triangles = triangles;
        }
        public Bounds bounds => new Bounds(new Vector3((0.5f - pivot.x) * rect.width / pixelsPerUnit, (0.5f - pivot.y) * rect.height / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            // meshType and extrude are ignored and no mesh is built, so vertices and triangles
            // stay null until OverrideGeometry is called. Unity's Sprite.Create fills them with a
            // generated mesh.
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Renderer : Component
    {
        private bool enabledValue = true;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, so a change made through it reaches every renderer
        /// that shares it. Unity's getter first replaces the shared material with a copy owned by
        /// this renderer.
        /// </summary>
        public Material material { get => sharedMaterial ?? (sharedMaterial = new Material((Shader)null)); set => sharedMaterial = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        /// <summary>
        /// Gives a zero-size box at the transform's position, whereas Unity's bounds cover the
        /// rendered geometry in world space.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                // The box is centred on the transform's position, ignoring the pivot offset that
                // sprite.bounds carries and any rotation. Unity's box surrounds the drawn sprite,
                // so there a sprite pivoted at its bottom-left corner is centred half its size
                // away from the position.
                Vector3 s = transform.lossyScale, size = sprite.bounds.size;
                return new Bounds(transform.position, new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), 0));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the same object as sharedMesh, whereas Unity's mesh getter makes a copy for each
        /// filter on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        private int[] triangleList = new int[0];
        public int[] triangles
        {
            get => triangleList;
            set
            {
                if (value.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.triangles: an index is out of bounds");
                triangleList = value;
            }
        }
        public Bounds bounds { get; set; }
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangleList = new int[0]; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Camera : Behaviour
    {
        private readonly List<(Rendering.CameraEvent, Rendering.CommandBuffer)> buffers = new List<(Rendering.CameraEvent, Rendering.CommandBuffer)>();
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Always the full screen width, ignoring rect. Unity scales by the camera's viewport: with
        /// a rect width of 0.5 on a 1920-wide screen, Unity gives 960 and this gives 1920.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public bool forceIntoRenderTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) { buffers.Add((evt, buffer)); }
        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) { buffers.Remove((evt, buffer)); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at false, whereas Unity reports true on Direct3D-, Metal- and Vulkan-style
        /// platforms.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
    }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string name) { return Array.IndexOf(names, name); }
    }

    public static class SortingLayer
    {
        private static readonly List<string> names = new List<string> { "Default" };
        public static int NameToID(string name)
        {
            // Any unknown name is added and given the next index. Unity's sorting layers are fixed
            // by the project settings, and their IDs are not indexes into a list.
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }
        internal static string IDToName(int id) { return id >= 0 && id < names.Count ? names[id] : ""; }
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>How many textures were drawn, so a run can see the GUI pass happened.</summary>
        public static int drawn;
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { drawn++; }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { drawn++; }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { drawn++; }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class Resources
    {
        /// <summary>
        /// Lists only game objects and their live components, whereas Unity's version also returns
        /// loaded assets such as textures, materials and meshes.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return StandIn.All().OfType<T>().ToArray(); }
        /// <summary>The assets of a type under a Resources folder path: the stand-in ships none.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance) { return new Object[0]; }
    }

    public class TextAsset : Object { public string text { get; } = ""; }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { Console.WriteLine("Exception: " + e); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterEverything = 22 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public struct RenderTargetIdentifier
    {
        public readonly object Target;
        public RenderTargetIdentifier(object target) { Target = target; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(Texture texture) { return new RenderTargetIdentifier(texture); }
    }

    public class CommandBuffer
    {
        public readonly List<string> Commands = new List<string>();
        public string name { get; set; }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier destination) { Commands.Add("Blit"); }
        public void SetRenderTarget(RenderTargetIdentifier target) { Commands.Add("SetRenderTarget"); }
        public void Clear() { Commands.Clear(); }
        public void Release() { Commands.Clear(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }
}
