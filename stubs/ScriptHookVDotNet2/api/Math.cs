// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): GTA.Math.Vector2 and Vector3.
using System.Globalization;

namespace GTA.Math
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y); }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(); } }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z); }

        public static Vector3 operator +(Vector3 left, Vector3 right) { return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z); }
        public static Vector3 operator -(Vector3 left, Vector3 right) { return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z); }
        public static Vector3 operator *(Vector3 value, float scale) { return new Vector3(value.X * scale, value.Y * scale, value.Z * scale); }
        public static bool operator ==(Vector3 left, Vector3 right) { return left.X == right.X && left.Y == right.Y && left.Z == right.Z; }
        public static bool operator !=(Vector3 left, Vector3 right) { return !(left == right); }

        public override bool Equals(object obj) { return obj is Vector3 v && v == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() << 2 ^ Z.GetHashCode() >> 2; }
        /// <summary>
        /// Rounds each part to at most one decimal in the invariant culture (1.26, 2 and 0 give
        /// "X:1.3 Y:2 Z:0"), unlike ScriptHookVDotNet v2, which prints the full values in the
        /// current culture.
        /// </summary>
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "X:{0:0.#} Y:{1:0.#} Z:{2:0.#}", X, Y, Z); }
    }
}
