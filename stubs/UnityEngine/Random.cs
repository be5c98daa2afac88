// Stand-in for the Unity engine: Random, backed by System.Random (InitState makes it repeatable).
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        private static System.Random generator = new System.Random();

        /// <summary>
        /// The same seed gives a different sequence here than in Unity, since this stub wraps
        /// System.Random.
        /// </summary>
        public static void InitState(int seed) => generator = new System.Random(seed);

        // Float range: both ends included. Integer range: the maximum is excluded.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;

        /// <summary>
        /// Never returns 1, since NextDouble stays below 1; Unity's value can return 1.
        /// </summary>
        public static float value => (float)generator.NextDouble();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = generator.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(generator.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        private static Vector3 OnUnitSphere
        {
            get
            {
                double z = generator.NextDouble() * 2.0 - 1.0;
                double angle = generator.NextDouble() * 2.0 * Math.PI;
                double r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
            }
        }

        public static Vector3 insideUnitSphere => OnUnitSphere * (float)Math.Pow(generator.NextDouble(), 1.0 / 3.0);

        public static Quaternion rotation
        {
            get
            {
                // Uniform random unit quaternion.
                double u1 = generator.NextDouble(), u2 = generator.NextDouble() * 2.0 * Math.PI, u3 = generator.NextDouble() * 2.0 * Math.PI;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }
}
