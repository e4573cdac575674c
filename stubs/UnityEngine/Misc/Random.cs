// Stand-in for Unity's Random: a seeded generator, reseeded by EngineLoop.Reset so runs repeat.
namespace UnityEngine
{
    /// <summary>Pseudo-random numbers with Unity's ranges (int max exclusive, float max inclusive).</summary>
    public static class Random
    {
        static System.Random s_Rng = new System.Random(0);

        public static void InitState(int seed)
        {
            s_Rng = new System.Random(seed);
        }

        /// <summary>A float in [0, 1].</summary>
        public static float value
        {
            get { return (float)(s_Rng.Next(0, 16777217) / 16777216.0); }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return s_Rng.Next(minInclusive, maxExclusive);
        }
    }
}
