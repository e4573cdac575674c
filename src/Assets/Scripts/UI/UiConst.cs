using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>Shared layout constants of the glass chrome.</summary>
    public static class UiConst
    {
        /// <summary>
        /// The curve of the glass chrome's rounded corners, as far as labels sitting in a
        /// corner seat feel it: a label set into a seat starts one spacing step in, lifted by
        /// the micro gap, and pulls a hair left to sit on the curve's optical edge.
        /// </summary>
        public static class ChromeCurve
        {
            /// <summary>Pixels a corner label pulls left to sit on the curve.</summary>
            public const float LabelNudgeL = 1f;

            /// <summary>Where a seat's footer label sits: one spacing step in, the micro gap down.</summary>
            public static Vector2 FooterLabelAt(float micro, float space)
            {
                return new Vector2(-space, -micro);
            }

            /// <summary>How far in from the seat's edge a label starts.</summary>
            public static float LabelStartAt(float micro, float space)
            {
                return space - micro;
            }
        }
    }
}
