// Stands in for Godot's 3D visual nodes and resources (meshes, materials, particles, labels): they hold values and draw nothing.
namespace Godot;

public partial class VisualInstance3D : Node3D
{
    public virtual Aabb GetAabb() => new Aabb();
}

public partial class GeometryInstance3D : VisualInstance3D
{
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private Material[] _overrides = new Material[0];

    public Mesh Mesh { get; set; }

    public override Aabb GetAabb() => Mesh?.GetAabb() ?? new Aabb();

    public Material GetSurfaceOverrideMaterial(int surface) =>
        surface >= 0 && surface < _overrides.Length ? _overrides[surface] : null;

    /// <summary>
    /// Any non-negative surface index is accepted and the array grows to fit, with or without a
    /// mesh; Godot reports an error for an index past the mesh's surface count.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        var copy = new Material[System.Math.Max(_overrides.Length, surface + 1)];
        _overrides.CopyTo(copy, 0);
        copy[surface] = material;
        _overrides = copy;
    }
}

public partial class Mesh : Resource
{
    public virtual Aabb GetAabb() => new Aabb();
}

public partial class BoxMesh : Mesh
{
    public Vector3 Size { get; set; } = Vector3.One;

    public override Aabb GetAabb() => new Aabb(-Size / 2, Size);
}

public partial class Material : Resource
{
}

public partial class BaseMaterial3D : Material
{
    public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
    public enum TransparencyEnum { Disabled, Alpha }
    public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }

    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public Color AlbedoColor { get; set; } = new Color(1, 1, 1);
    public bool EmissionEnabled { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D
{
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public bool Emitting { get; set; } = true;
    public double Lifetime { get; set; } = 1;
    public bool OneShot { get; set; }

    public void Restart() => Emitting = true;
}

public partial class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public Color Modulate { get; set; } = new Color(1, 1, 1);
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
}
