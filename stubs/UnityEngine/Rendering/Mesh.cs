// Stand-in for Unity's Mesh and MeshFilter: they keep vertices, triangles, uvs and colours; bounds are computed.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    /// <summary>Geometry kept in memory; nothing is drawn.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];

        /// <summary>
        /// No vertex limit is enforced here, whereas Unity allows at most 65535 vertices with
        /// UInt16 indices.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        internal Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        /// <summary>Readable meshes are the only kind the stand-in makes.</summary>
        public bool isReadable
        {
            get { return true; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = (Vector3[])value.Clone(); }
        }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set
            {
                m_Triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices.ToArray();
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // The submesh index is ignored and the whole triangle list is replaced, whereas Unity
            // sets only that submesh's triangles.
            triangles = inTriangles.ToArray();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            normals = n;
        }

        /// <summary>A copy of this mesh with its own arrays.</summary>
        internal Mesh Copy()
        {
            var m = new Mesh();
            m.name = name + " Instance";
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Triangles = (int[])m_Triangles.Clone();
            m.uv = (Vector2[])uv.Clone();
            m.uv2 = (Vector2[])uv2.Clone();
            m.colors = (Color[])colors.Clone();
            m.normals = (Vector3[])normals.Clone();
            m.bounds = bounds;
            m.indexFormat = indexFormat;
            return m;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer shows.</summary>
    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_OwnsMesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_OwnsMesh = false;
            }
        }

        /// <summary>This filter's own copy of the mesh, made on first use, as in Unity.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh();
                    m_OwnsMesh = true;
                }
                else if (!m_OwnsMesh)
                {
                    m_Mesh = m_Mesh.Copy();
                    m_OwnsMesh = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_OwnsMesh = true;
            }
        }
    }
}
