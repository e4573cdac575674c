// Stand-in for Unity's UnityEngine.Object: identity, destroyed-equals-null, Destroy, Instantiate and the Find family.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Whether the Find family also returns objects on inactive GameObjects.</summary>
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>Order of the results of FindObjectsByType.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    /// <summary>Base of everything the engine owns; a destroyed object compares equal to null.</summary>
    public class Object
    {
        static int s_NextId;

        int m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextId);
        string m_Name = "";
        internal bool m_Destroyed;

        public HideFlags hideFlags { get; set; }

        internal void ResetIdentity()
        {
            m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextId);
            m_Destroyed = false;
        }

        /// <summary>The object's name (a component shares its GameObject's name).</summary>
        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public int GetInstanceID()
        {
            return m_InstanceId;
        }

        public override int GetHashCode()
        {
            return m_InstanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null)
            {
                return false;
            }
            return Compare(this, o);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        internal static bool IsAlive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_Destroyed;
        }

        static bool Compare(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null);
            bool bNull = ReferenceEquals(b, null);
            if (aNull && bNull)
            {
                return true;
            }
            if (aNull)
            {
                return b.m_Destroyed;
            }
            if (bNull)
            {
                return a.m_Destroyed;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b)
        {
            return Compare(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !Compare(a, b);
        }

        public static implicit operator bool(Object o)
        {
            return IsAlive(o);
        }

        // ---------------------------------------------------------------- destruction

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Destroys the object after t seconds of game time (at the end of that frame).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        /// <summary>
        /// The allowDestroyingAssets argument is ignored and the object is destroyed either way.
        /// Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                c.DestroyComponent();
            }
            else
            {
                obj.m_Destroyed = true;
            }
        }

        /// <summary>Keeps the object across scene loads: the game loads no scene after the first, so every object stays.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // ---------------------------------------------------------------- instantiate

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)CloneObject(original, parent, instantiateInWorldSpace, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, true, Tuple.Create(position, rotation));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, true, Tuple.Create(position, rotation));
        }

        public static Object Instantiate(Object original)
        {
            return CloneObject(original, null, false, null);
        }

        static Object CloneObject(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> pose)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject;
            if (srcGo == null && original is Component comp)
            {
                srcGo = comp.gameObject;
            }
            if (srcGo == null)
            {
                // This is a plain memberwise copy, so lists, arrays and other reference-type
                // fields are shared with the original. Unity's Instantiate copies the serialized
                // data, which gives the clone its own collections.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextId);
                copy.m_Name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = srcGo.CloneHierarchy(map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Value is Component)
                {
                    RemapFields(pair.Value, map);
                }
            }
            if (pose != null)
            {
                root.transform.SetParent(parent, false);
                root.transform.position = pose.Item1;
                root.transform.rotation = pose.Item2;
            }
            else if (parent != null)
            {
                Transform st = srcGo.transform;
                Vector3 wp = st.position;
                Quaternion wr = st.rotation;
                root.transform.SetParent(parent, false);
                if (worldStays)
                {
                    root.transform.position = wp;
                    root.transform.rotation = wr;
                }
            }
            // Unity instantiates the whole clone inactive, then wakes it up as one.
            root.WakeHierarchy();
            if (original is GameObject)
            {
                return root;
            }
            return map[original];
        }

        static void RemapFields(Object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)
                    {
                        continue;
                    }
                    object v = f.GetValue(target);
                    object nv = CopyValue(v, map, 0);
                    if (!ReferenceEquals(v, nv))
                    {
                        f.SetValue(target, nv);
                    }
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 8)
            {
                return v;
            }
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : v;
            }
            Type t = v.GetType();
            if (t.IsArray)
            {
                Array src = (Array)v;
                Array dst = (Array)src.Clone();
                for (int i = 0; i < dst.Length; i++)
                {
                    dst.SetValue(CopyValue(src.GetValue(i), map, depth + 1), i);
                }
                return dst;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList dst = (IList)Activator.CreateInstance(t);
                foreach (object e in src)
                {
                    dst.Add(CopyValue(e, map, depth + 1));
                }
                return dst;
            }
            // The fresh event also has none of the listeners set in the Inspector, which Unity's
            // Instantiate keeps on the copy.
            if (IsUnityEvent(t))
            {
                // Listeners added from code are not copied by Instantiate.
                return Activator.CreateInstance(t);
            }
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t))
            {
                object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                {
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.FieldType.IsEnum)
                        {
                            continue;
                        }
                        f.SetValue(copy, CopyValue(f.GetValue(copy), map, depth + 1));
                    }
                }
                return copy;
            }
            return v;
        }

        static bool IsUnityEvent(Type t)
        {
            for (Type b = t; b != null; b = b.BaseType)
            {
                if (b.Name == "UnityEventBase" && b.Namespace == "UnityEngine.Events")
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- find

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindAll<T>(false).FirstOrDefault();
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindAll<T>(false).FirstOrDefault();
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return FindAll<T>(includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Sorted(FindAll<T>(false), sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Sorted(FindAll<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        }

        static T[] Sorted<T>(IEnumerable<T> found, FindObjectsSortMode sortMode) where T : Object
        {
            T[] arr = found.ToArray();
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                Array.Sort(arr, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return arr;
        }

        static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in GameObject.AllLive())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T asT)
                {
                    yield return asT;
                    continue;
                }
                foreach (Component c in go.ComponentList)
                {
                    if (c is T ct && !c.m_Destroyed)
                    {
                        yield return ct;
                    }
                }
            }
        }
    }
}
