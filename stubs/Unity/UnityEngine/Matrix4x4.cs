// Stand-in for Unity's UnityEngine.Matrix4x4 (Unity is not on this machine). Fields are mRowColumn.
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        /// <summary>
        /// These fields are internal in this stub, while Unity's m00 to m33 fields are public.
        /// </summary>
        internal float m00, m01, m02, m03;
        internal float m10, m11, m12, m13;
        internal float m20, m21, m22, m23;
        internal float m30, m31, m32, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        // Fields are laid out row by row.
        private unsafe float this[int row, int col]
        {
            get
            {
                fixed (float* p = &m00)
                {
                    // Unity's public indexer maps [row, column] to row + column * 4 over
                    // column-major fields and throws IndexOutOfRangeException outside 0..3. This
                    // private one reads the row-major fields with no range check.
                    return p[row * 4 + col];
                }
            }
            set
            {
                fixed (float* p = &m00)
                {
                    p[row * 4 + col] = value;
                }
            }
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Vector3 lossyScale => new Vector3(
            new Vector3(m00, m10, m20).magnitude,
            new Vector3(m01, m11, m21).magnitude,
            new Vector3(m02, m12, m22).magnitude);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Matrix4x4 m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = 1f - 2f * (y * y + z * z), m01 = 2f * (x * y - w * z), m02 = 2f * (x * z + w * y),
                m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m12 = 2f * (y * z - w * x),
                m20 = 2f * (x * z - w * y), m21 = 2f * (y * z + w * x), m22 = 1f - 2f * (x * x + y * y),
                m33 = 1f
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
                }
            }
            return r;
        }

        // General inverse by Gauss-Jordan elimination; a singular matrix gives zero, as in Unity.
        internal Matrix4x4 inverse
        {
            // This property is internal in this stub, while Unity's Matrix4x4.inverse is public.
            get
            {
                Matrix4x4 a = this;
                Matrix4x4 inv = identity;
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                    {
                        if (MathF.Abs(a[r, col]) > MathF.Abs(a[pivot, col]))
                        {
                            pivot = r;
                        }
                    }
                    if (MathF.Abs(a[pivot, col]) < 1E-12f)
                    {
                        return new Matrix4x4();
                    }
                    for (int c = 0; c < 4; c++)
                    {
                        (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                        (inv[col, c], inv[pivot, c]) = (inv[pivot, c], inv[col, c]);
                    }
                    float d = a[col, col];
                    for (int c = 0; c < 4; c++)
                    {
                        a[col, c] /= d;
                        inv[col, c] /= d;
                    }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col)
                        {
                            continue;
                        }
                        float f = a[r, col];
                        for (int c = 0; c < 4; c++)
                        {
                            a[r, c] -= f * a[col, c];
                            inv[r, c] -= f * inv[col, c];
                        }
                    }
                }
                return inv;
            }
        }
    }
}
