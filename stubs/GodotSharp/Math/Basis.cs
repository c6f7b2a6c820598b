// Stands in for Godot's math types: Basis (3x3 matrix whose columns X, Y, Z are the local axes).
using System;

namespace Godot;

public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

public partial record struct Basis
{
    public Vector3 X, Y, Z;

    public Basis(Vector3 x, Vector3 y, Vector3 z) => (X, Y, Z) = (x, y, z);

    public Basis(Vector3 axis, float angle)
    {
        X = Rot(Vector3.Right, axis, angle);
        Y = Rot(Vector3.Up, axis, angle);
        Z = Rot(Vector3.Back, axis, angle);
    }

    public Basis(Quaternion q)
    {
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        X = new(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
        Y = new(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
        Z = new(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
    }

    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    // Element at row r, column c.
    internal float this[int r, int c] => c == 0 ? X[r] : c == 1 ? Y[r] : Z[r];

    private static Vector3 Rot(Vector3 v, Vector3 k, float a) =>
        v * MathF.Cos(a) + k.Cross(v) * MathF.Sin(a) + k * (k.Dot(v) * (1 - MathF.Cos(a)));

    public float Determinant() => X.Dot(Y.Cross(Z));
    public Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

    public Basis Inverse()
    {
        float d = Determinant();
        return new Basis(Y.Cross(Z) / d, Z.Cross(X) / d, X.Cross(Y) / d).Transposed();
    }

    public Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        return new(x, y, (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized());
    }

    public Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public Vector3 GetScale() => new Vector3(X.Length(), Y.Length(), Z.Length()) * (Determinant() < 0 ? -1 : 1);

    public Quaternion GetRotationQuaternion()
    {
        Basis m = Orthonormalized();
        return new Quaternion(m.Determinant() < 0 ? new Basis(-m.X, -m.Y, -m.Z) : m);
    }

    public Basis Slerp(Basis to, float weight)
    {
        var b = new Basis(GetRotationQuaternion().Slerp(to.GetRotationQuaternion(), weight));
        Vector3 s = GetScale().Lerp(to.GetScale(), weight);
        return new(b.X * s.X, b.Y * s.Y, b.Z * s.Z);
    }

    // Order "ABC" composes R = RA * RB * RC (Yxz: Ry * Rx * Rz).
    private static (int, int, int) Axes(EulerOrder o) => o switch
    {
        EulerOrder.Xyz => (0, 1, 2), EulerOrder.Xzy => (0, 2, 1), EulerOrder.Yxz => (1, 0, 2),
        EulerOrder.Yzx => (1, 2, 0), EulerOrder.Zxy => (2, 0, 1), _ => (2, 1, 0),
    };

    private static Vector3 Unit(int i) => i == 0 ? Vector3.Right : i == 1 ? Vector3.Up : Vector3.Back;

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        var (i, j, k) = Axes(order);
        return new Basis(Unit(i), euler[i]) * new Basis(Unit(j), euler[j]) * new Basis(Unit(k), euler[k]);
    }

    public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        var (i, j, k) = Axes(order);
        float s = (j - i + 3) % 3 == 1 ? 1 : -1;
        float sb = Math.Clamp(s * this[i, k], -1f, 1f);
        var e = new Vector3();
        e[j] = MathF.Asin(sb);
        if (MathF.Abs(sb) < 1 - 1e-6f)
        {
            e[i] = MathF.Atan2(-s * this[j, k], this[k, k]);
            e[k] = MathF.Atan2(-s * this[i, j], this[i, i]);
        }
        else
        {
            e[i] = MathF.Atan2(s * this[k, j], this[j, j]);
        }
        return e;
    }

    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = useModelFront ? target.Normalized() : -target.Normalized();
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        return new(x, z.Cross(x), z);
    }

    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
}
