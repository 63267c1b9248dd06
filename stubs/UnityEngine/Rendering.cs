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

        public int vertexCount => vertices.Count;
        public void Clear() { vertices.Clear(); colors.Clear(); uv.Clear(); triangles.Clear(); }
        public void Clear(bool keepVertexLayout) => Clear();
        public void SetVertices(List<Vector3> inVertices) { vertices.Clear(); vertices.AddRange(inVertices); }
        public void SetColors(List<Color32> inColors) { colors.Clear(); colors.AddRange(inColors); }
        public void SetColors(List<Color> inColors) { colors.Clear(); foreach (var c in inColors) colors.Add(c); }
        public void SetUVs(int channel, List<Vector4> uvs) { if (channel == 0) { uv.Clear(); uv.AddRange(uvs); } }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { uv.Clear(); foreach (var u in uvs) uv.Add(u); } }
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetTangents(List<Vector4> inTangents) { }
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
            if (!s_Shaders.TryGetValue(name, out var s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        [NonSerialized] Dictionary<string, object> m_Props = new Dictionary<string, object>();
        [NonSerialized] HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            m_Props = new Dictionary<string, object>(source.m_Props); m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get { var a = new string[m_Keywords.Count]; m_Keywords.CopyTo(a); return a; } set => m_Keywords = new HashSet<string>(value); }

        // A property exists once set (the stand-in has no shader sources to list them).
        public bool HasProperty(string name) => m_Props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_Props[name] = (float)value;
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public Vector4 GetVector(string name) => m_Props.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat) { m_Props = new Dictionary<string, object>(mat.m_Props); m_Keywords = new HashSet<string>(mat.m_Keywords); }
    }
}
