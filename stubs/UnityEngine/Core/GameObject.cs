// Stand-in for Unity's GameObject: components, hierarchy activation and the lookups the game calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform plus the components added to it.</summary>
    public sealed partial class GameObject : Object
    {
        static readonly List<GameObject> s_All = new List<GameObject>();

        [ThreadStatic] internal static GameObject s_Constructing;

        readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        bool m_ActiveSelf = true;
        internal bool m_Sleeping;

        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here, including one that is not a defined tag. Unity's tag setter
        /// throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_All.Add(this);
            Type transformType = typeof(Transform);
            foreach (Type t in components)
            {
                if (typeof(Transform).IsAssignableFrom(t))
                {
                    transformType = t;
                }
            }
            m_Transform = (Transform)CreateComponent(transformType);
            m_Components.Add(m_Transform);
            Transform.s_Roots.Add(m_Transform);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal List<Component> ComponentList
        {
            get { return m_Components; }
        }

        internal static List<GameObject> AllLive()
        {
            return s_All;
        }

        internal static void ResetAll()
        {
            s_All.Clear();
            Transform.s_Roots.Clear();
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Sleeping)
                {
                    return false;
                }
                Transform p = m_Transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Activates or deactivates the object; OnEnable/OnDisable (and a first Awake) run down the hierarchy.</summary>
        public void SetActive(bool value)
        {
            // On a destroyed object this stub returns quietly. Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                ActivationChanged(now);
            }
        }

        /// <summary>Runs Awake/OnEnable or OnDisable on this subtree after its activeInHierarchy changed.</summary>
        internal void ActivationChanged(bool nowActive)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    if (nowActive)
                    {
                        mb.Activate();
                    }
                    else
                    {
                        mb.Deactivate();
                    }
                }
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                GameObject child = m_Transform.GetChild(i).gameObject;
                if (child.m_ActiveSelf)
                {
                    child.ActivationChanged(nowActive);
                }
            }
        }

        // ---------------------------------------------------------------- components

        internal Component CreateComponent(Type t)
        {
            GameObject prev = s_Constructing;
            s_Constructing = this;
            try
            {
                return (Component)Activator.CreateInstance(t, true);
            }
            finally
            {
                s_Constructing = prev;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component; a MonoBehaviour gets Awake and OnEnable at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform))
                {
                    return null;
                }
                Transform replacement = (Transform)CreateComponent(componentType);
                replacement.TakeOver(m_Transform);
                m_Transform.m_Destroyed = true;
                m_Components[0] = replacement;
                m_Transform = replacement;
                return replacement;
            }
            // Only the first type named by each RequireComponent is added here. Unity also adds
            // the second and third types the attribute can name.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null && !req.m_Type0.IsAbstract)
                {
                    AddComponent(req.m_Type0);
                }
            }
            Component c = CreateComponent(componentType);
            m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                if (activeInHierarchy)
                {
                    mb.Activate();
                }
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            m_Components.Remove(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            return m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    results.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return CollectInChildren<T>(includeInactive, true).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return CollectInChildren<T>(includeInactive, false).ToArray();
        }

        IEnumerable<T> CollectInChildren<T>(bool includeInactive, bool first)
        {
            var result = new List<T>();
            Walk(this, includeInactive, result, first);
            return result;
        }

        static bool Walk<T>(GameObject go, bool includeInactive, List<T> result, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    result.Add(t);
                    if (first)
                    {
                        return true;
                    }
                }
            }
            Transform tr = go.m_Transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                if (Walk(tr.GetChild(i).gameObject, includeInactive, result, first))
                {
                    return true;
                }
            }
            return false;
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        }

        T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is T tc && !c.m_Destroyed)
                    {
                        result.Add(tc);
                    }
                }
            }
            return result.ToArray();
        }

        public bool CompareTag(string tag)
        {
            // This stub only compares strings. Unity reports an error when the tag passed in is
            // not a defined tag.
            return this.tag == tag;
        }

        // ---------------------------------------------------------------- lookups

        /// <summary>Finds an active GameObject by name, or by path when the name holds '/'.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in s_All)
            {
                if (!go.activeInHierarchy || go.m_Destroyed)
                {
                    continue;
                }
                Transform t = go.m_Transform;
                bool match = true;
                for (int i = parts.Length - 1; i >= (rooted ? 1 : 0); i--)
                {
                    if (t == null || t.gameObject.name != parts[i])
                    {
                        match = false;
                        break;
                    }
                    t = t.parent;
                }
                if (match && (!rooted || t == null))
                {
                    return go;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- clone and destroy

        /// <summary>Copies this subtree (asleep: no messages) and records original-to-copy pairs.</summary>
        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, new Type[0]);
            copy.m_Sleeping = true;
            copy.m_ActiveSelf = m_ActiveSelf;
            copy.layer = layer;
            copy.tag = tag;
            copy.hideFlags = hideFlags;
            map[this] = copy;
            if (m_Transform.GetType() != typeof(Transform))
            {
                copy.AddComponent(m_Transform.GetType());
            }
            copy.m_Transform.CopyValuesFrom(m_Transform);
            map[m_Transform] = copy.m_Transform;
            foreach (Component c in m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                Component cc = c.CloneFor(copy);
                copy.m_Components.Add(cc);
                if (cc is MonoBehaviour mb)
                {
                    EngineLoop.Register(mb);
                }
                map[c] = cc;
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                GameObject child = m_Transform.GetChild(i).gameObject.CloneHierarchy(map);
                child.m_Transform.SetParent(copy.m_Transform, false);
                child.m_Sleeping = false;
            }
            return copy;
        }

        /// <summary>Ends the sleep of a fresh clone: Awake/OnEnable where it is active.</summary>
        internal void WakeHierarchy()
        {
            m_Sleeping = false;
            if (activeInHierarchy)
            {
                ActivationChanged(true);
            }
        }

        internal void DestroyHierarchy()
        {
            var all = new List<GameObject>();
            CollectSubtree(all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        mb.Deactivate();
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        mb.CallDestroy();
                    }
                }
            }
            m_Transform.SetParent(null, false);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                }
                go.m_Destroyed = true;
                s_All.Remove(go);
            }
            Transform.s_Roots.Remove(m_Transform);
        }

        void CollectSubtree(List<GameObject> into)
        {
            into.Add(this);
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                m_Transform.GetChild(i).gameObject.CollectSubtree(into);
            }
        }
    }
}
