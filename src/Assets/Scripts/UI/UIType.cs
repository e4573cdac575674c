using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>
    /// The text scale, as a single ladder shared by every panel.
    /// </summary>
    public static class UIType
    {
        // caption / body / label / title / display.
        public const int Caption = 12;
        public const int Body    = 14;
        public const int Label   = 16;
        public const int Title   = 20;
        public const int Display = 26;

        static readonly int[] steps = { Caption, Body, Label, Title, Display };

        public static int Snap(int requested)
        {
            int best = steps[0];
            foreach (int s in steps) if (Mathf.Abs(s - requested) < Mathf.Abs(best - requested)) best = s;
            return Mathf.Max(best, steps[0]);
        }
    }
}
