// Stands in for Godot's math types: Quaternion.
using System;

namespace Godot;

public partial record struct Quaternion
{
    public float X, Y, Z, W;

    public Quaternion(float x, float y, float z, float w) => (X, Y, Z, W) = (x, y, z, w);

    /// <summary>
    /// The axis is not checked here; Godot throws in debug builds unless the axis is normalized.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle / 2);
        (X, Y, Z, W) = (axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(angle / 2));
    }

    public Quaternion(Basis b)
    {
        // Rows of 4 * q q^T built from the rotation matrix; use the row with the largest diagonal.
        b = b.Orthonormalized();
        float a = b[0, 0], e = b[1, 1], i = b[2, 2];
        float xy = b[0, 1] + b[1, 0], xz = b[0, 2] + b[2, 0], yz = b[1, 2] + b[2, 1];
        float wx = b[2, 1] - b[1, 2], wy = b[0, 2] - b[2, 0], wz = b[1, 0] - b[0, 1];
        float[][] k =
        {
            new[] { 1 + a - e - i, xy, xz, wx }, new[] { xy, 1 - a + e - i, yz, wy },
            new[] { xz, yz, 1 - a - e + i, wz }, new[] { wx, wy, wz, 1 + a + e + i },
        };
        int m = 0;
        for (int n = 1; n < 4; n++)
        {
            if (k[n][n] > k[m][m]) m = n;
        }
        float s = 2 * MathF.Sqrt(k[m][m]);
        (X, Y, Z, W) = (k[m][0] / s, k[m][1] / s, k[m][2] / s, k[m][3] / s);
    }

    public static Quaternion Identity => new(0, 0, 0, 1);

    public float Dot(Quaternion q) => X * q.X + Y * q.Y + Z * q.Z + W * q.W;
    public float Length() => MathF.Sqrt(Dot(this));
    public Quaternion Normalized() => this * (1 / Length());
    /// <summary>
    /// This divides the conjugate by the squared length, so a non-unit quaternion still inverts.
    /// Godot returns the plain conjugate and throws in debug builds unless the quaternion is
    /// normalized.
    /// </summary>
    public Quaternion Inverse() => new Quaternion(-X, -Y, -Z, W) * (1 / Dot(this));

    public Quaternion Slerp(Quaternion to, float weight)
    {
        float d = Dot(to);
        if (d < 0)
        {
            to = to * -1;
            d = -d;
        }
        if (d > 0.9995f)
        {
            return (this * (1 - weight) + to * weight).Normalized();
        }
        float th = MathF.Acos(d), s = MathF.Sin(th);
        return this * (MathF.Sin((1 - weight) * th) / s) + to * (MathF.Sin(weight * th) / s);
    }

    public static Quaternion operator +(Quaternion a, Quaternion b) =>
        new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Quaternion operator *(Quaternion a, float s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z);
        Vector3 t = 2 * u.Cross(v);
        return v + q.W * t + u.Cross(t);
    }
}
