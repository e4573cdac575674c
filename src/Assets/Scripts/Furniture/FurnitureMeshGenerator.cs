using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Meshes built in code for catalog pieces that have no 3D model of their own: a plain
    /// box of the piece's footprint (gridSize, one unit a cell) and spriteHeight, standing on
    /// y = 0 and centred on x/z. Built once per id.
    /// </summary>
    public static class FurnitureMeshGenerator
    {
        private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        /// <summary>The piece's box mesh, or null for an unknown id or a piece with a model.</summary>
        public static Mesh Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (cache.TryGetValue(id, out Mesh mesh)) return mesh;
            FurnitureData data = FurnitureCatalog.Get(id);
            if (data == null || data.Is3D) return null;
            mesh = Box(id, data.gridSize.x, Mathf.Max(0.02f, data.spriteHeight), data.gridSize.y);
            cache[id] = mesh;
            return mesh;
        }

        private static Mesh Box(string name, float w, float h, float d)
        {
            float x = w * 0.5f, z = d * 0.5f;
            Vector3[] c =
            {
                new Vector3(-x, 0f, -z), new Vector3(x, 0f, -z), new Vector3(x, 0f, z), new Vector3(-x, 0f, z),
                new Vector3(-x, h, -z), new Vector3(x, h, -z), new Vector3(x, h, z), new Vector3(-x, h, z)
            };
            // Each face has its own four corners so its normals stay flat.
            int[][] faces =
            {
                new[] { 0, 4, 5, 1 }, new[] { 1, 5, 6, 2 }, new[] { 2, 6, 7, 3 },
                new[] { 3, 7, 4, 0 }, new[] { 4, 7, 6, 5 }, new[] { 0, 1, 2, 3 }
            };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (int[] f in faces)
            {
                int start = verts.Count;
                foreach (int i in f) verts.Add(c[i]);
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            Mesh mesh = new Mesh();
            mesh.name = "Box_" + name;
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
