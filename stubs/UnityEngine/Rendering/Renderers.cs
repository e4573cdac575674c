// Stand-in for Unity's renderers: they draw nothing but keep materials, sorting and settings, and report world bounds.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine
{
    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1
    }

    /// <summary>Base of the renderers.</summary>
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_OwnsMaterials;
        readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        /// <summary>Whether it is shown: the stand-in has no culling, so enabled on an active object.</summary>
        public bool isVisible
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
                m_OwnsMaterials = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set
            {
                m_Materials = (Material[])value.Clone();
                m_OwnsMaterials = false;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                OwnMaterials();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_OwnsMaterials = true;
            }
        }

        public Material[] materials
        {
            get
            {
                OwnMaterials();
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = (Material[])value.Clone();
                m_OwnsMaterials = true;
            }
        }

        void OwnMaterials()
        {
            if (m_OwnsMaterials)
            {
                return;
            }
            for (int i = 0; i < m_Materials.Length; i++)
            {
                if (m_Materials[i] != null)
                {
                    m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                }
            }
            m_OwnsMaterials = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            SetPropertyBlock(properties, -1);
        }

        /// <summary>Keeps a copy of the block's values for the material index.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            foreach (var kv in properties.m_Values)
            {
                copy.m_Values[kv.Key] = kv.Value;
            }
            m_Blocks[materialIndex] = copy;
        }

        /// <summary>Fills the block with the values last set for the material index.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.m_Values.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out MaterialPropertyBlock kept))
            {
                foreach (var kv in kept.m_Values)
                {
                    properties.m_Values[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>The world-space box around what the renderer shows.</summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out Bounds local))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return ToWorld(local);
            }
        }

        /// <summary>Bounds in the object's local space; false when there is nothing to show.</summary>
        internal virtual bool LocalBounds(out Bounds local)
        {
            local = default(Bounds);
            return false;
        }

        Bounds ToWorld(Bounds local)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Vector3 wMin = Vector3.one * float.PositiveInfinity;
            Vector3 wMax = Vector3.one * float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 w = transform.TransformPoint(corner);
                wMin = Vector3.Min(wMin, w);
                wMax = Vector3.Max(wMax, w);
            }
            return new Bounds((wMin + wMax) * 0.5f, wMax - wMin);
        }
    }

    /// <summary>Shows the mesh of the MeshFilter beside it.</summary>
    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default(Bounds);
            return mf != null && mf.sharedMesh != null;
        }
    }

    /// <summary>A mesh deformed by bones; the stand-in shows (and bakes) the bind pose.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool forceMatrixRecalculationPerRender { get; set; }

        /// <summary>Copies the current pose into the mesh: the bind pose here, as nothing animates.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null)
            {
                return;
            }
            Mesh src = sharedMesh;
            mesh.vertices = src.vertices;
            mesh.triangles = src.triangles;
            mesh.uv = src.uv;
            mesh.colors = src.colors;
        }

        internal override bool LocalBounds(out Bounds local)
        {
            local = sharedMesh != null ? sharedMesh.bounds : default(Bounds);
            return sharedMesh != null;
        }
    }

    /// <summary>Shows a sprite; sliced mode stretches it to size.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }

        internal override bool LocalBounds(out Bounds local)
        {
            local = default(Bounds);
            if (sprite == null)
            {
                return false;
            }
            local = sprite.bounds;
            if (drawMode == SpriteDrawMode.Sliced)
            {
                local = new Bounds(local.center, new Vector3(size.x, size.y, 0f));
            }
            return true;
        }
    }

    /// <summary>A line through points, kept as set.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { System.Array.Resize(ref m_Positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_Positions[index] = position;
        }
    }

    /// <summary>Draws a particle system's particles; draws nothing here.</summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>A trail behind a moving object; draws nothing.</summary>
    public class TrailRenderer : Renderer
    {
    }
}
