using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>
    /// Copy text to the system clipboard.
    /// </summary>
    public static class ClipboardUtil
    {
        public static void Copy(string text)
        {
            if (text == null) return;
            GUIUtility.systemCopyBuffer = text;
        }
    }
}
