// Stands in for Godot's math types: Aabb (axis-aligned box).
using System;

namespace Godot;

public partial record struct Aabb
{
    public Vector3 Position, Size;

    public Aabb(Vector3 position, Vector3 size) => (Position, Size) = (position, size);

    public Vector3 End
    {
        get => Position + Size;
        set => Size = value - Position;
    }

    public Vector3 GetCenter() => Position + Size / 2;

    public Aabb Abs() => new(Min(Position, End), Size.Abs());
    public bool HasPoint(Vector3 p) => Le(Position, p) && Le(p, End);
    public bool Intersects(Aabb b) => Lt(Position, b.End) && Lt(b.Position, End);

    public Aabb Merge(Aabb b)
    {
        Vector3 min = Min(Position, b.Position);
        return new(min, -Min(-End, -b.End) - min);
    }

    private static Vector3 Min(Vector3 a, Vector3 b) =>
        new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
    private static bool Le(Vector3 a, Vector3 b) => a.X <= b.X && a.Y <= b.Y && a.Z <= b.Z;
    private static bool Lt(Vector3 a, Vector3 b) => a.X < b.X && a.Y < b.Y && a.Z < b.Z;
}
