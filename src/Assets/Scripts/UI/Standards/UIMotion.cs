using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// Staggered fade-in for list rows on focus change: each row eases in
    /// slightly after the one above it, with a hard ceiling so long lists
    /// settle quickly. View-only polish: rows are CanvasGroup-faded, not destroyed.
    public static class UIListMotion
    {
        public static void FadeInStaggered(Transform rows, float stepSeconds = 0.025f,
                                           float duration = 0.15f, float totalCap = 0.50f)
        {
            if (rows == null || !Application.isPlaying) return;
            int i = 0;
            foreach (Transform row in rows)
            {
                var cg = row.GetComponent<CanvasGroup>();
                if (cg == null) cg = row.gameObject.AddComponent<CanvasGroup>();
                // Cap the stagger so later rows end by ~totalCap seconds.
                float delay = Mathf.Min(i * stepSeconds, Mathf.Max(0f, totalCap - duration));
                UITweener.Run(FadeRow(cg, delay, duration));
                i++;
            }
        }

        static IEnumerator FadeRow(CanvasGroup cg, float delay, float duration)
        {
            if (cg == null) yield break;
            cg.alpha = 0f;
            float t = -delay; // negative elapsed = waiting out the delay
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float a = Mathf.Clamp01(t / duration);
                if (cg == null) yield break;
                cg.alpha = a;
                yield return null;
            }
            if (cg != null) cg.alpha = 1f;
        }
    }
}
