// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: they keep the values they are given.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader known by name; draws nothing.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        static readonly string[] s_UrpProperties = { "_BaseColor", "_BaseMap", "_BaseMap_ST", "_Surface", "_Smoothness", "_EmissionColor", "_EmissionMap", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly string[] s_BuiltInProperties = { "_Color", "_MainTex", "_MainTex_ST" };

        Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Every shader is there in the stand-in: returns a shader with that name.</summary>
        public static Shader Find(string name)
        {
            return new Shader(name);
        }

        public bool isSupported
        {
            // Always true in this stub, whereas Unity reports whether the shader can run on the
            // current graphics hardware.
            get { return true; }
        }

        /// <summary>The same id for the same name, as in Unity.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        /// <summary>URP shaders name their main colour and texture _BaseColor/_BaseMap; the others _Color/_MainTex.</summary>
        internal bool IsUrp
        {
            get { return name.StartsWith("Universal Render Pipeline/"); }
        }

        internal bool Declares(string property)
        {
            // Only these two fixed name lists count, chosen by the shader's name alone, whereas
            // Unity answers from the properties the shader actually declares.
            return System.Array.IndexOf(IsUrp ? s_UrpProperties : s_BuiltInProperties, property) >= 0;
        }
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void SetColor(string name, Color value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }

        public void SetColor(int nameID, Color value)
        {
            m_Values[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }
    }

    /// <summary>A shader and its property values.</summary>
    public class Material : Object
    {
        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of another material: shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<int, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get; set; }

        T Get<T>(int id, T fallback)
        {
            return m_Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        }

        public void SetColor(string name, Color value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }

        public void SetColor(int nameID, Color value)
        {
            m_Values[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }

        string MainColorName
        {
            get { return shader != null && shader.IsUrp ? "_BaseColor" : "_Color"; }
        }

        string MainTextureName
        {
            get { return shader != null && shader.IsUrp ? "_BaseMap" : "_MainTex"; }
        }

        public Color color
        {
            get { return GetColor(MainColorName); }
            set { SetColor(MainColorName, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTextureName); }
            set { SetTexture(MainTextureName, value); }
        }

        /// <summary>The queue set, else the shader's (geometry, 2000).</summary>
        public int renderQueue
        {
            // The fallback is 2000 for every shader, whereas Unity falls back to the shader's own
            // queue, such as 3000 for a transparent shader.
            get { return m_RenderQueue >= 0 ? m_RenderQueue : 2000; }
            set { m_RenderQueue = value; }
        }

        /// <summary>True when the shader declares the property or a value was set for it.</summary>
        public bool HasProperty(string name)
        {
            return m_Values.ContainsKey(Shader.PropertyToID(name)) || (shader != null && shader.Declares(name));
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        public Color GetColor(int nameID)
        {
            return Get(nameID, Color.white);
        }

        public void SetFloat(string name, float value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }

        public float GetFloat(string name)
        {
            return Get(Shader.PropertyToID(name), 0f);
        }

        /// <summary>Unity keeps integers as floats.</summary>
        public void SetInt(string name, int value)
        {
            SetFloat(name, value);
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public Texture GetTexture(string name)
        {
            return Get<Texture>(Shader.PropertyToID(name), null);
        }

        public void SetVector(string name, Vector4 value)
        {
            m_Values[Shader.PropertyToID(name)] = value;
        }

        /// <summary>Scale and offset live in the texture's _ST vector (scale xy, offset zw), as in Unity.</summary>
        Vector4 TextureST(string name)
        {
            return Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f));
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = TextureST(name);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = TextureST(name);
            return new Vector2(st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = TextureST(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public void EnableKeyword(string keyword)
        {
            m_Keywords.Add(keyword);
        }
    }
}
