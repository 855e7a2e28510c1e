// Stand-in for the Unity engine's maths (UnityEngine.Random), written from the scripts' calls.
// One seedable generator for the whole process.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static int s_seed = Environment.TickCount;
        static System.Random s_rng = new System.Random(s_seed);

        public static void InitState(int seed) { s_seed = seed; s_rng = new System.Random(seed); }
        public static int seed { get => s_seed; set => InitState(value); }

        // 0..1, both ends included.
        public static float value => s_rng.Next(0, (1 << 24) + 1) / (float)(1 << 24);

        // max excluded; min == max gives min; min > max gives a number in (max, min], as Unity.
        public static int Range(int min, int max)
        {
            if (min < max) return s_rng.Next(min, max);
            if (min > max) return (int)(min - s_rng.NextInt64((long)min - max));
            return min;
        }

        // Both ends included.
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = s_rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(s_rng.NextDouble());
                return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = s_rng.NextDouble() * 2.0 - 1.0, a = s_rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)), (float)z);
            }
        }

    }
}
