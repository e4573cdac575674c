// Stand-in for Unity's [RequireComponent] on the UI components: what a UI component requires is added with it.
namespace UnityEngine
{
    internal static class RequiredComponents
    {
        /// <summary>Adds to c's object every component that c's class requires and the object lacks, as Unity's AddComponent does.</summary>
        internal static void AddFor(Component c)
        {
            GameObject go = c.gameObject;
            if (go == null) return;
            foreach (object a in c.GetType().GetCustomAttributes(typeof(RequireComponent), true))
            {
                System.Type t = ((RequireComponent)a).m_Type0;
                if (t == null) continue;
                if (typeof(Transform).IsAssignableFrom(t) ? t.IsInstanceOfType(go.transform) : go.GetComponent(t) != null) continue;
                go.AddComponent(t);
            }
        }
    }
}
