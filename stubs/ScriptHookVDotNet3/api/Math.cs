// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Math.Vector3 and Quaternion.
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        static readonly System.Random random = new System.Random();
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(); } }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float DistanceTo(Vector3 position) { return (this - position).Length(); }
        public float DistanceTo2D(Vector3 position) { return new Vector3(X - position.X, Y - position.Y, 0).Length(); }

        /// <summary>Makes this vector one unit long; a zero vector stays zero.</summary>
        public void Normalize()
        {
            float l = Length();
            if (l > 0) { X /= l; Y /= l; Z /= l; }
        }

        public static Vector3 RandomXYZ()
        {
            Vector3 v;
            do v = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1);
            while (v.Length() < 0.01f || v.Length() > 1);
            float l = v.Length();
            return new Vector3(v.X / l, v.Y / l, v.Z / l);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right) { return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z); }
        public static Vector3 operator +(Vector3 left, Vector3 right) { return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z); }
        public static Vector3 operator -(Vector3 value) { return new Vector3(-value.X, -value.Y, -value.Z); }
        public static Vector3 operator *(Vector3 value, float scale) { return new Vector3(value.X * scale, value.Y * scale, value.Z * scale); }
        public static bool operator ==(Vector3 left, Vector3 right) { return left.X == right.X && left.Y == right.Y && left.Z == right.Z; }
        public static bool operator !=(Vector3 left, Vector3 right) { return !(left == right); }
        public override bool Equals(object obj) { return obj is Vector3 v && v == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() << 2 ^ Z.GetHashCode() >> 2; }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "X:{0:0.###} Y:{1:0.###} Z:{2:0.###}", X, Y, Z); }
    }

    /// <summary>A rotation; an entity's orientation is kept as one (World.cs).</summary>
    public struct Quaternion
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>The rotation of an angle in degrees about a unit axis.</summary>
        internal static Quaternion About(Vector3 axis, float degrees)
        {
            // Takes degrees, where ScriptHookVDotNet's Quaternion.RotationAxis takes radians. For
            // 90 degrees about Z, half is π/4, which gives (0, 0, 0.7071, 0.7071).
            double half = degrees * System.Math.PI / 360.0;
            float s = (float)System.Math.Sin(half);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, (float)System.Math.Cos(half));
        }

        /// <summary>Pitch about X, roll about Y and yaw (the heading) about Z, in degrees: yaw applied last.</summary>
        internal static Quaternion FromRotation(float pitch, float roll, float yaw)
        {
            return Times(Times(About(new Vector3(0, 0, 1), yaw), About(new Vector3(1, 0, 0), pitch)), About(new Vector3(0, 1, 0), roll));
        }

        /// <summary>Rotation b, then rotation a.</summary>
        internal static Quaternion Times(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y, a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W, a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        /// <summary>The vector turned by this rotation (the rotation is normalized first).</summary>
        internal Vector3 Rotate(Vector3 v)
        {
            float n = (float)System.Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            Quaternion q = n > 0 ? new Quaternion(X / n, Y / n, Z / n, W / n) : new Quaternion(0, 0, 0, 1);
            Quaternion r = Times(Times(q, new Quaternion(v.X, v.Y, v.Z, 0)), new Quaternion(-q.X, -q.Y, -q.Z, q.W));
            return new Vector3(r.X, r.Y, r.Z);
        }

        /// <summary>The inverse rotation.</summary>
        internal Quaternion Inverse() { return new Quaternion(-X, -Y, -Z, W); }
    }
}
