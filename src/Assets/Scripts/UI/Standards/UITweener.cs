/*
 * Runs coroutines for static code that has no MonoBehaviour of its own, on one hidden host object
 * made on first use and kept across scene loads in play mode.
 */
using System.Collections;
using UnityEngine;

namespace NorsaVia.UI
{
    public static class UITweener
    {
        static MonoBehaviour host;

        public static void Run(IEnumerator routine)
        {
            if (host == null)
            {
                var go = new GameObject("UITweener");
                if (Application.isPlaying) Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideInHierarchy;
                host = go.AddComponent<TweenerHost>();
            }
            host.StartCoroutine(routine);
        }

        class TweenerHost : MonoBehaviour {}
    }
}
