// Stand-in for Unity's rendering and physics side (UnityEngine, UnityEngine.Rendering): meshes, materials,
// textures, sprites, renderers, colliders, cameras and lights. Plain value holders: the camera draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }

    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>A real device by default; Null stands for a dedicated server.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324,
    }

    public static class Input
    {
        /// <summary>The keys the player holds down (the host's part).</summary>
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
    }

    public static class LayerMask
    {
        private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        public static string LayerToName(int layer) => layer >= 0 && layer < BuiltIn.Length ? BuiltIn[layer] : string.Empty;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, whereas Unity returns null when no shader of that
        /// name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (KeyValuePair<int, object> p in source._properties) _properties[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public static int PropertyToID(string name) => name.GetHashCode();
        /// <summary>
        /// True only for ids set through this material, while Unity's HasProperty asks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(int id) => _properties.ContainsKey(id);
        public void SetFloat(int id, float value) => _properties[id] = value;
        public void SetFloat(string name, float value) => SetFloat(PropertyToID(name), value);
        public void SetColor(int id, Color value) => _properties[id] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void Apply() { }

        /// <summary>Reads the active render target: whatever the camera drew, which is nothing here.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (RenderTexture.active == null) throw new InvalidOperationException("ReadPixels without an active render target");
            // Copies from the start of the active target and ignores the source rect and
            // destination offsets, which Unity uses to choose the region read and where it lands.
            Array.Copy(RenderTexture.active.m_pixels, _pixels, Math.Min(_pixels.Length, RenderTexture.active.m_pixels.Length));
        }

        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class RenderTexture : Texture
    {
        internal readonly Color[] m_pixels;
        public int antiAliasing = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_pixels = new Color[width * height]; }

        public static RenderTexture active { get; set; }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Bounds bounds { get; private set; }

        /// <summary>
        /// The pivot is ignored and the bounds are always centred on the origin, which in Unity
        /// holds only for a centre pivot of (0.5, 0.5).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            bounds = new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)),
        };
    }

    public class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();

        public IndexFormat indexFormat;
        public Color32[] colors32;
        public Bounds bounds;

        public void SetVertices(List<Vector3> vertices) { _vertices.Clear(); _vertices.AddRange(vertices); }
        /// <summary>
        /// Normals, UVs, triangles and tangents are dropped, unlike in Unity's Mesh, which stores
        /// them; only the vertices are kept, and here they feed only RecalculateBounds.
        /// </summary>
        public void SetNormals(List<Vector3> normals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default; return; }
            Vector3 low = _vertices.Aggregate(Vector3.Min), high = _vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((low + high) * 0.5f, high - low);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public int sortingOrder;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world box of the mesh on this object.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Matrix4x4 world = transform.localToWorldMatrix;
                var box = new Bounds(world.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                if (mesh == null) return box;
                box = new Bounds(world.MultiplyPoint3x4(mesh.bounds.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    box.Encapsulate(new Bounds(world.MultiplyPoint3x4(corner), Vector3.zero));
                }
                return box;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;

        /// <summary>The stand-in renderer draws nothing: the target keeps its cleared pixels.</summary>
        public void Render() { }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type;
        public float intensity = 1f;
        public int cullingMask = -1;
    }
}
