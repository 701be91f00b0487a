// Stands in for Unity's Matrix4x4: a 4x4 float matrix (mRowColumn fields) acting on column vectors.
namespace UnityEngine;

public struct Matrix4x4
{
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public float this[int row, int column]
    {
        get => this[row + column * 4];
        set => this[row + column * 4] = value;
    }

    // Column-major index, as Unity counts.
    public float this[int index]
    {
        // Any index outside 0..15 reads m33 here, and the setter writes m33, where Unity throws
        // IndexOutOfRangeException instead.
        get => index switch
        {
            0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
            8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, _ => m33
        };
        set
        {
            switch (index)
            {
                case 0: m00 = value; break;
                case 1: m10 = value; break;
                case 2: m20 = value; break;
                case 3: m30 = value; break;
                case 4: m01 = value; break;
                case 5: m11 = value; break;
                case 6: m21 = value; break;
                case 7: m31 = value; break;
                case 8: m02 = value; break;
                case 9: m12 = value; break;
                case 10: m22 = value; break;
                case 11: m32 = value; break;
                case 12: m03 = value; break;
                case 13: m13 = value; break;
                case 14: m23 = value; break;
                default: m33 = value; break;
            }
        }
    }

    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public static Matrix4x4 Translate(Vector3 v)
    {
        Matrix4x4 m = identity;
        m.m03 = v.x;
        m.m13 = v.y;
        m.m23 = v.z;
        return m;
    }

    public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };

    public static Matrix4x4 Rotate(Quaternion q)
    {
        Vector3 r = q * Vector3.right, u = q * Vector3.up, f = q * Vector3.forward;
        return new Matrix4x4
        {
            m00 = r.x, m10 = r.y, m20 = r.z,
            m01 = u.x, m11 = u.y, m21 = u.z,
            m02 = f.x, m12 = f.y, m22 = f.z,
            m33 = 1f
        };
    }

    // Scale, then rotate, then translate.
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

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        Matrix4x4 m = default;
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            }
        }
        return m;
    }

    public Vector3 MultiplyPoint(Vector3 p)
    {
        float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
        return MultiplyPoint3x4(p) / w;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);

    public Vector3 MultiplyVector(Vector3 v) => new Vector3(
        m00 * v.x + m01 * v.y + m02 * v.z,
        m10 * v.x + m11 * v.y + m12 * v.z,
        m20 * v.x + m21 * v.y + m22 * v.z);

    // General inverse by cofactors; zero when the matrix is singular.
    public Matrix4x4 inverse
    {
        get
        {
            var a = new float[16];
            for (int i = 0; i < 16; i++) a[i] = this[i];
            var inv = new float[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Cofactor of (r, c), placed at (c, r).
                    float minor = Minor3(a, r, c);
                    inv[c + r * 4] = ((r + c) & 1) == 0 ? minor : -minor;
                }
            }
            float det = a[0] * inv[0] + a[4] * inv[1] + a[8] * inv[2] + a[12] * inv[3];
            Matrix4x4 m = default;
            if (det == 0f) return m;
            for (int i = 0; i < 16; i++) m[i] = inv[i] / det;
            return m;
        }
    }

    // Determinant of the 3x3 left when row and column are struck out (a is column-major).
    private static float Minor3(float[] a, int row, int col)
    {
        var s = new float[9];
        int k = 0;
        for (int c = 0; c < 4; c++)
        {
            if (c == col) continue;
            for (int r = 0; r < 4; r++)
            {
                if (r == row) continue;
                s[k++] = a[r + c * 4];
            }
        }
        // s is column-major 3x3.
        return s[0] * (s[4] * s[8] - s[7] * s[5]) - s[3] * (s[1] * s[8] - s[7] * s[2]) + s[6] * (s[1] * s[5] - s[4] * s[2]);
    }
}
