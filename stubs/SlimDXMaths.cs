// Stand-in for SlimDX's maths types (Matrix, Vector3, Color4, Result): real maths, Direct3D's
// row-vector convention (a point times the matrix), only the members that Tabotron calls.
using System;
using System.Drawing;

namespace SlimDX
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 UnitY { get { return new Vector3(0, 1, 0); } }

        internal static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(Dot(v, v));
            return new Vector3(v.X / length, v.Y / length, v.Z / length);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }

    public struct Matrix
    {
        /// <summary>
        /// Row-major: m[row * 4 + column].
        /// </summary>
        private float[] m;

        private static Matrix rows(params float[] values)
        {
            return new Matrix() { m = values };
        }

        public static Matrix Translation(float x, float y, float z)
        {
            return rows(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1);
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            return rows(x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1);
        }

        public static Matrix RotationX(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return rows(1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1);
        }

        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            return rows(c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1);
        }

        public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(new Vector3(target.X - eye.X, target.Y - eye.Y, target.Z - eye.Z));
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            Vector3 y = Vector3.Cross(z, x);
            return rows(x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
                -Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1);
        }

        public static Matrix PerspectiveFovLH(float fov, float aspect, float znear, float zfar)
        {
            float yScale = (float)(1 / Math.Tan(fov / 2)), depth = zfar / (zfar - znear);
            return rows(yScale / aspect, 0, 0, 0, 0, yScale, 0, 0, 0, 0, depth, 1, 0, 0, -znear * depth, 0);
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] product = new float[16];
            for (int i = 0; i < 16; i++)
            {
                for (int k = 0; k < 4; k++)
                {
                    product[i] += a.m[i / 4 * 4 + k] * b.m[k * 4 + i % 4];
                }
            }
            return rows(product);
        }

        /// <summary>
        /// Where the origin lands under this matrix, after the divide by w.
        /// </summary>
        internal PointF projectOrigin(out float w)
        {
            w = m[15];
            return new PointF(m[12] / w, m[13] / w);
        }
    }

    public struct Color4
    {
        public float Red, Green, Blue;

        public Color4(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public static implicit operator Color4(Color color)
        {
            return new Color4(color.R / 255f, color.G / 255f, color.B / 255f);
        }

        internal Color toColor()
        {
            return Color.FromArgb((int)(Red * 255), (int)(Green * 255), (int)(Blue * 255));
        }
    }

    public struct Result
    {
        private int m_code;

        internal Result(int code)
        {
            m_code = code;
        }

        public bool IsFailure { get { return m_code < 0; } }

        /// <summary>
        /// The stand-ins never fail but for a lost device, so the last result is a success.
        /// </summary>
        public static Result Last { get { return new Result(0); } }

        public static bool operator ==(Result a, Result b) { return a.m_code == b.m_code; }
        public static bool operator !=(Result a, Result b) { return a.m_code != b.m_code; }
        public override bool Equals(object obj) { return obj is Result && (Result)obj == this; }
        public override int GetHashCode() { return m_code; }
    }
}
