// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Math.Vector3.
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        static readonly System.Random random = new System.Random();
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float DistanceTo(Vector3 position) { return (this - position).Length(); }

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

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "X:{0:0.###} Y:{1:0.###} Z:{2:0.###}", X, Y, Z); }
    }
}
