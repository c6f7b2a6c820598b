// Stands in for Godot's math types: Vector3.
using System;
using System.Globalization;

namespace Godot;

public partial record struct Vector3 : IFormattable
{
    public float X, Y, Z;

    public Vector3(float x, float y, float z) => (X, Y, Z) = (x, y, z);

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    public float this[int axis]
    {
        // Any index other than 0 or 1 reads Z, and the setter writes Z. Godot throws
        // ArgumentOutOfRangeException for such an index.
        get => axis == 0 ? X : axis == 1 ? Y : Z;
        set
        {
            if (axis == 0) X = value;
            else if (axis == 1) Y = value;
            else Z = value;
        }
    }

    public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public float LengthSquared() => Dot(this);
    public float Length() => MathF.Sqrt(LengthSquared());
    public float DistanceTo(Vector3 b) => (b - this).Length();
    public float DistanceSquaredTo(Vector3 b) => (b - this).LengthSquared();
    public float AngleTo(Vector3 b) => MathF.Atan2(Cross(b).Length(), Dot(b));
    /// <summary>
    /// n is not checked here, nor in Bounce or Slide; Godot throws in debug builds unless n is
    /// normalized.
    /// </summary>
    public Vector3 Reflect(Vector3 n) => 2 * n * Dot(n) - this;
    public Vector3 Bounce(Vector3 n) => -Reflect(n);
    public Vector3 Slide(Vector3 n) => this - n * Dot(n);
    public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
    public Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
    public Vector3 Sign() => new(Mathf.Sign(X), Mathf.Sign(Y), Mathf.Sign(Z));
    public Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);

    public bool IsEqualApprox(Vector3 b) =>
        Mathf.IsEqualApprox(X, b.X) && Mathf.IsEqualApprox(Y, b.Y) && Mathf.IsEqualApprox(Z, b.Z);

    public Vector3 Normalized()
    {
        float l = Length();
        return l == 0 ? this : this / l;
    }

    public Vector3 LimitLength(float length = 1)
    {
        float l = Length();
        return l > 0 && l > length ? this * (length / l) : this;
    }

    public Vector3 MoveToward(Vector3 to, float delta)
    {
        Vector3 d = to - this;
        float l = d.Length();
        return l <= delta || l < Mathf.Epsilon ? to : this + d / l * delta;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => a * s;
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public override string ToString() => ToString(null);

    public string ToString(string format, IFormatProvider provider = null)
    {
        var c = CultureInfo.InvariantCulture;
        return $"({X.ToString(format, c)}, {Y.ToString(format, c)}, {Z.ToString(format, c)})";
    }
}
