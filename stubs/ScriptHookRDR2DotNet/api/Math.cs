// Stand-in for ScriptHookRDR2DotNet (RDR2 script host API): RDR2.Math.Vector3.
using System;

namespace RDR2.Math
{
    public struct Vector3
    {
        static readonly Random random = new Random();

        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.X * k, a.Y * k, a.Z * k);

        /// <summary>A random point at that distance, on the same level.</summary>
        public Vector3 Around(float distance)
        {
            double a = random.NextDouble() * 2 * System.Math.PI;
            return this + new Vector3((float)System.Math.Cos(a) * distance, (float)System.Math.Sin(a) * distance, 0f);
        }
    }
}
