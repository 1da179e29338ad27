// Stand-in for the Unity engine's meshes, materials, shaders, renderers, textures, sprites,
// fonts and cameras (UnityEngine.dll): they keep what is set into them; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// Only channel 0 (uv) is kept.
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the list replaces every triangle, whereas Unity
        /// keeps a separate index list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void MarkDynamic() { }
        public void Clear()
        {
            vertices = new Vector3[0]; normals = new Vector3[0]; colors = new Color[0];
            triangles = new int[0]; uv = new Vector2[0]; bounds = default;
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        /// Every shader name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name makes and keeps a shader here, whereas Unity's Shader.Find gives
            // null for a shader it does not have.
            if (!Known.TryGetValue(name, out Shader s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Color> _colors = new();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// The main colour, and every property set on this material.
        public bool HasProperty(string name) => name == "_Color" || _floats.ContainsKey(name) || _colors.ContainsKey(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        [System.NonSerialized] private bool _own;

        /// The renderer's own copy of its material, made on first use, as the engine does.
        public Material material
        {
            get
            {
                if (!_own && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    _own = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _own = true; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Reading mesh hands back the shared mesh itself, whereas Unity copies it on first read
        /// into an instance owned by the filter, the way Renderer.material does here.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// The first active, enabled camera tagged MainCamera.
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange = 5f;
        public ParticleSystemForceFieldShape shape;
    }

    public static class ScreenCapture
    {
        /// Nothing is rendered, so no picture is written.
        public static void CaptureScreenshot(string filename) { }
    }
}
