// Stand-in of Unity's Mesh, Material and Shader: the mesh keeps its geometry in lists (vertices, colors, uv, triangles)
// so tests can read what a Graphic built; materials keep their shader, colours, floats, textures and keywords.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public List<Vector3> vertices = new List<Vector3>();
        public List<Color32> colors = new List<Color32>();
        public List<Vector4> uv = new List<Vector4>();
        public List<int> triangles = new List<int>();

        public void Clear() { vertices.Clear(); colors.Clear(); uv.Clear(); triangles.Clear(); }
        public void SetVertices(List<Vector3> inVertices) { vertices.Clear(); vertices.AddRange(inVertices); }
        public void SetColors(List<Color32> inColors) { colors.Clear(); colors.AddRange(inColors); }
        public void SetColors(List<Color> inColors) { colors.Clear(); foreach (var c in inColors) colors.Add(c); }
        /// <summary>
        /// Only channel 0 is kept, and calls for any other channel are dropped; Unity stores up to
        /// eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector4> uvs) { if (channel == 0) { uv.Clear(); uv.AddRange(uvs); } }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { uv.Clear(); foreach (var u in uvs) uv.Add(u); } }
        /// <summary>
        /// Normals and tangents are thrown away here, unlike Unity, which stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetTangents(List<Vector4> inTangents) { }
        /// <summary>
        /// The submesh index is ignored, so every call replaces the single triangle list; Unity
        /// keeps a separate list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles.Clear(); triangles.AddRange(inTriangles); }
        public void SetTriangles(int[] inTriangles, int submesh) { triangles.Clear(); triangles.AddRange(inTriangles); }
        public void RecalculateBounds() { }
        public Bounds bounds
        {
            get
            {
                if (vertices.Count == 0) return default;
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }

        internal Mesh Copy() => new Mesh { vertices = new List<Vector3>(vertices), colors = new List<Color32>(colors), uv = new List<Vector4>(uv), triangles = new List<int>(triangles) };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader here, made on first request and shared afterwards; Unity
            // returns null for a shader it cannot find.
            if (!s_Shaders.TryGetValue(name, out var s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }

        // Stand-in hook: a shader with the properties its source would declare (what Material.HasProperty answers from).
        [NonSerialized] internal readonly HashSet<string> m_Properties = new HashSet<string>();
        public static Shader Create(string name, params string[] properties)
        {
            var s = Find(name);
            s.m_Properties.UnionWith(properties);
            return s;
        }
    }

    public class Material : Object
    {
        [NonSerialized] Dictionary<string, object> m_Props = new Dictionary<string, object>();
        [NonSerialized] HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props); m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Also true here for a name that was only set through Set*; Unity answers from the
        /// shader's declared properties alone.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || shader != null && shader.m_Properties.Contains(name);
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}

namespace UnityEngine.Rendering
{
    // The mod imports this namespace (BuildInfo.cs) without using a type from it; the stencil comparison UI masks use.
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
