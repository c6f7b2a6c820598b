// Stands in for Godot's math types: Vector2.
using System;

namespace Godot;

public partial record struct Vector2
{
    public float X, Y;

    public Vector2(float x, float y) => (X, Y) = (x, y);

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public float LengthSquared() => X * X + Y * Y;
    public float Length() => MathF.Sqrt(LengthSquared());
    public float Dot(Vector2 b) => X * b.X + Y * b.Y;
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;

    public Vector2 Normalized()
    {
        float l = Length();
        return l == 0 ? this : this / l;
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => a * s;
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
}
