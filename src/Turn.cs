/*
 * Quaternion rotations in a small float struct, built from an axis and angle, from three angles,
 * or as the turn between two directions; * composes two turns or rotates a vector.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// A minimal quaternion held as a plain float struct.
/// </summary>
internal struct Turn
{
    public float X, Y, Z, W;

    public static Turn Axis(Vector3 axis, float degrees)
    {
        // Uses the half-angle. The axis is used as given, so only a unit axis yields a unit
        // quaternion.
        float a = degrees * Mathf.Deg2Rad * 0.5f;
        float s = Mathf.Sin(a);
        return new Turn { X = axis.x * s, Y = axis.y * s, Z = axis.z * s, W = Mathf.Cos(a) };
    }

    public static Turn Euler(float x, float y, float z)
    {
        // On a vector the rightmost factor acts first: z, then x, then y.
        return Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
    }

    public static Turn operator *(Turn a, Turn b)
    {
        return new Turn
        {
            X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            Y = a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
            Z = a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
            W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z
        };
    }

    public static Vector3 operator *(Turn q, Vector3 v)
    {
        Vector3 u = new Vector3(q.X, q.Y, q.Z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        // Computes v + 2w(u×v) + u×2(u×v), which holds for unit quaternions.
        return v + t * q.W + Vector3.Cross(u, t);
    }

    /// <summary>
    /// The conjugate, which equals the inverse only at unit length.
    /// </summary>
    public Turn Inverse => new Turn { X = -X, Y = -Y, Z = -Z, W = W };

    public static Turn FromTo(Vector3 from, Vector3 to)
    {
        from = from.normalized;
        to = to.normalized;

        var axis = Vector3.Cross(from, to);
        float dot = Vector3.Dot(from, to);
        if (dot < -0.9999f)
        {
            // 180 degrees: rotate about any axis perpendicular
            var perp = Vector3.Cross(from, Mathf.Abs(from.y) < Mathf.Abs(from.x) ? Vector3.up : Vector3.right);
            return Axis(perp.normalized, 180f);
        }

        // (from×to, 1 + dot), normalised, turns by the angle between. For example, x to y gives
        // (0, 0, 0.707, 0.707), 90° about z. This vanishes for opposite vectors, hence the branch
        // above.
        float w = 1f + dot;
        float n = Mathf.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z + w * w);
        return new Turn { X = axis.x / n, Y = axis.y / n, Z = axis.z / n, W = w / n };
    }

    public static readonly Turn None = new Turn { W = 1f };
}
