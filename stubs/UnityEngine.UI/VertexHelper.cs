// Stand-in of Unity's UIVertex and UI VertexHelper: the vertex and index lists a Graphic fills in OnPopulateMesh, that
// mesh effects read and rewrite, and that FillMesh copies into a Mesh (vertices, colors, uv, triangles).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0s = new List<Vector4>(), m_Uv1s = new List<Vector4>(), m_Uv2s = new List<Vector4>(), m_Uv3s = new List<Vector4>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<Vector4> m_Tangents = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();
        static readonly Vector4 s_DefaultTangent = new Vector4(1f, 0f, 0f, -1f);
        static readonly Vector3 s_DefaultNormal = Vector3.back;

        public VertexHelper() { }
        /// <summary>
        /// Only positions, colours, the first uv channel and the triangles are read from the mesh
        /// here. Normals and tangents take the defaults and the other uv channels are zero, whereas
        /// Unity copies those channels from the mesh as well.
        /// </summary>
        public VertexHelper(Mesh m)
        {
            for (int i = 0; i < m.vertices.Count; i++)
                AddVert(m.vertices[i], i < m.colors.Count ? m.colors[i] : new Color32(255, 255, 255, 255), i < m.uv.Count ? m.uv[i] : Vector4.zero);
            m_Indices.AddRange(m.triangles);
        }

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0s.Clear(); m_Uv1s.Clear(); m_Uv2s.Clear(); m_Uv3s.Clear();
            m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }
        public void Dispose() => Clear();
        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i]; vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0s[i]; vertex.uv1 = m_Uv1s[i]; vertex.uv2 = m_Uv2s[i]; vertex.uv3 = m_Uv3s[i];
            vertex.normal = m_Normals[i]; vertex.tangent = m_Tangents[i];
        }
        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Positions[i] = vertex.position; m_Colors[i] = vertex.color;
            m_Uv0s[i] = vertex.uv0; m_Uv1s[i] = vertex.uv1; m_Uv2s[i] = vertex.uv2; m_Uv3s[i] = vertex.uv3;
            m_Normals[i] = vertex.normal; m_Tangents[i] = vertex.tangent;
        }

        /// <summary>
        /// Only uv channels 0 and 1 reach the mesh in this stub; the uv2 and uv3 lists are never
        /// written, though Unity's FillMesh sets those channels too.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            if (m_Positions.Count >= 65000) throw new ArgumentException("Mesh can not have more than 65000 vertices");
            mesh.SetVertices(m_Positions);
            mesh.SetColors(m_Colors);
            mesh.SetUVs(0, m_Uv0s);
            mesh.SetUVs(1, m_Uv1s);
            mesh.SetNormals(m_Normals);
            mesh.SetTangents(m_Tangents);
            mesh.SetTriangles(m_Indices, 0);
            mesh.RecalculateBounds();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position); m_Colors.Add(color);
            m_Uv0s.Add(uv0); m_Uv1s.Add(uv1); m_Uv2s.Add(uv2); m_Uv3s.Add(uv3);
            m_Normals.Add(normal); m_Tangents.Add(tangent);
        }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => AddVert(position, color, uv0, Vector4.zero, s_DefaultNormal, s_DefaultTangent);
        public void AddVert(UIVertex v) => AddVert(v.position, v.color, v.uv0, v.uv1, v.uv2, v.uv3, v.normal, v.tangent);

        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int start = currentVertCount;
            foreach (var v in verts) AddVert(v);
            if (indices != null) foreach (var i in indices) m_Indices.Add(start + i);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            foreach (var v in verts) AddVert(v);
            for (int i = 0; i + 2 < verts.Count; i += 3) AddTriangle(start + i, start + i + 1, start + i + 2);
        }
        // The triangles as a flat vertex list, three a triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            var v = new UIVertex();
            foreach (var i in m_Indices) { PopulateUIVertex(ref v, i); stream.Add(v); }
        }
    }
}
