// Stand-in for Unity's renderers, meshes, materials, shaders, sprites and lights: they keep their values; bounds are computed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    internal static class RenderMath
    {
        /// <summary>The world axis-aligned box holding a local box moved by m.</summary>
        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var ext = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                                  Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                                  Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(b.center), ext * 2f);
        }
    }

    /// <summary>Vertices, uv and indices kept as given (getters return copies, as Unity); bounds follow the vertices.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        int[] m_Indices = new int[0];
        MeshTopology m_Topology;
        /// <summary>
        /// Only RecalculateBounds and the vertices setter change this. Unity's Mesh.bounds can also
        /// be assigned directly.
        /// </summary>
        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set
            {
                if (value.Length != 0 && value.Length != m_Vertices.Length) { Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return; }
                m_Uv = (Vector2[])value.Clone();
            }
        }
        public int[] triangles { get => m_Topology == MeshTopology.Triangles ? (int[])m_Indices.Clone() : new int[0]; set => SetIndices(value, MeshTopology.Triangles, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (indices.Any(i => i < 0 || i >= m_Vertices.Length) || (topology == MeshTopology.Triangles && indices.Length % 3 != 0))
            { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            m_Indices = (int[])indices.Clone(); m_Topology = topology;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        Mesh instance;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>This filter's own copy of the shared mesh, made on first use (a new mesh if there is none), as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) m_Mesh = instance = new Mesh();
                else if (m_Mesh != instance) { var src = m_Mesh; m_Mesh = instance = (Mesh)Instantiate(src); instance.name = src.name + " Instance"; }
                return m_Mesh;
            }
            set => m_Mesh = value;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, string> known = new Dictionary<string, string>
        {
            ["Standard"] = "_Color _MainTex _Cutoff _Glossiness _Metallic _MetallicGlossMap _BumpMap _OcclusionMap _EmissionColor _EmissionMap",
            ["Unlit/Texture"] = "_MainTex", ["Unlit/Color"] = "_Color", ["Unlit/Transparent"] = "_MainTex",
            ["Sprites/Default"] = "_MainTex _Color", ["UI/Default"] = "_MainTex _Color",
            ["Universal Render Pipeline/Lit"] = "_BaseMap _BaseColor _MainTex _Color _Cutoff _Smoothness _Metallic _BumpMap _OcclusionMap _EmissionColor _EmissionMap",
            ["Universal Render Pipeline/Unlit"] = "_BaseMap _BaseColor _MainTex _Color _Cutoff",
            ["Universal Render Pipeline/2D/Sprite-Lit-Default"] = "_MainTex _MaskTex _NormalMap _Color",
            ["Universal Render Pipeline/2D/Sprite-Unlit-Default"] = "_MainTex _Color",
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal HashSet<string> properties;
        internal string mainTex => properties.Contains("_BaseMap") ? "_BaseMap" : "_MainTex";
        internal string mainColor => properties.Contains("_BaseColor") ? "_BaseColor" : "_Color";

        /// <summary>The built-in and URP shaders by name with their properties; null for any other name, as Unity gives for a missing shader.</summary>
        public static Shader Find(string name)
        {
            lock (found)
            {
                if (found.TryGetValue(name, out var s)) return s;
                // Only the names in the table above are found, each with its listed properties.
                // Unity also finds any other shader included in the build, so such a name gives
                // null here but a shader there.
                if (!known.TryGetValue(name, out var props)) return null;
                return found[name] = new Shader { name = name, properties = new HashSet<string>(props.Split(' ')) };
            }
        }
    }

    /// <summary>Property values by name; colours default to white, textures to none.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }

        public Color color { get => values.TryGetValue(shader.mainColor, out var v) ? (Color)v : Color.white; set => values[shader.mainColor] = value; }
        public Texture mainTexture { get => GetTexture(shader.mainTex); set => SetTexture(shader.mainTex, value); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] Material[] m_Materials;
        Material instance;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        /// <summary>This renderer's own copy of its first material, made on first use, as Unity does.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && m != instance) m_Materials[0] = m = instance = new Material(m) { name = m.name + " (Instance)" };
                return m;
            }
            set => sharedMaterial = value;
        }
        /// <summary>World box of the mesh (MeshRenderer with a MeshFilter), else an empty box at the position.</summary>
        public Bounds bounds
        {
            get
            {
                // Only a MeshRenderer with a MeshFilter gets a real box. A LineRenderer or
                // TrailRenderer gets a zero-size box at the transform's position, whereas in Unity
                // their bounds cover the drawn line or trail.
                var mesh = this is MeshRenderer ? GetComponent<MeshFilter>()?.sharedMesh : null;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : RenderMath.ToWorld(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, Vector3.forward };
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public class TrailRenderer : Renderer
    {
        public float startWidth = 1f, endWidth = 1f, time = 5f;
        public Color endColor = Color.white;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>A sprite over rect of the texture; pivot is normalized (0..1) as Unity takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            { Debug.LogError("Could not create sprite: the rect lies outside the texture."); return null; }
            return new Sprite { name = texture.name, texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }
}
