// Stands in for Godot's math types: Transform3D (basis plus origin).

namespace Godot;

public partial record struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) => (Basis, Origin) = (basis, origin);

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public Transform3D Inverse()
    {
        Basis b = Basis.Transposed();
        return new(b, b * -Origin);
    }

    public Transform3D AffineInverse()
    {
        Basis b = Basis.Inverse();
        return new(b, b * -Origin);
    }

    public Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);

    public Transform3D InterpolateWith(Transform3D to, float weight) =>
        new(Basis.Slerp(to.Basis, weight), Origin.Lerp(to.Origin, weight));

    public Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public Transform3D Rotated(Vector3 axis, float angle) =>
        new Transform3D(new Basis(axis, angle), Vector3.Zero) * this;

    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;

    public static Aabb operator *(Transform3D t, Aabb box)
    {
        var r = new Aabb(t * box.Position, Vector3.Zero);
        for (int i = 1; i < 8; i++)
        {
            Vector3 corner = box.Position + box.Size * new Vector3(i & 1, (i >> 1) & 1, i >> 2);
            r = r.Merge(new Aabb(t * corner, Vector3.Zero));
        }
        return r;
    }
}
