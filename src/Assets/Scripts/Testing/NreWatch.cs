/*
 * Hooks the Unity log once after the first scene loads, then re-logs as an error, tagged with Tag,
 * every logged exception whose message mentions NullReferenceException.
 */
using UnityEngine;

namespace NorsaVia.Testing
{
    /// <summary>
    /// DIAGNOSTIC: Logs every NullReferenceException again as an error, tagged with the current Tag.
    /// </summary>
    public static class NreWatch
    {
        public static string Tag = "none";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            Application.logMessageReceived += (condition, stack, type) =>
            {
                if (type != LogType.Exception) return;
                if (!condition.Contains("NullReferenceException")) return;
                // The re-logged entry has type Error, so the Exception check above keeps it from
                // re-triggering this handler.
                Debug.LogError($"[NRE-WATCH] tag={Tag} cond={condition.Split('\n')[0]} stack={Truncate(stack)}");
            };
        }

        static string Truncate(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\n", " | ");
            // Newlines become " | " and the stack is cut to 400 characters.
            return s.Length > 400 ? s.Substring(0, 400) : s;
        }
    }
}
