// Stand-in for UnityEngine.Random: the engine's shared random source (float ranges include both ends,
// int ranges exclude the maximum).
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _source = new System.Random();

        public static float value => (float)_source.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _source.Next(minInclusive, maxExclusive);
        }
    }
}
