/*
 * Sends a short glowing box from a start point to an end point at a fixed speed, then fades it out
 * and deletes it, and can also spawn a particle trail at the start. _Ready must run before Init,
 * because Init uses the material that _Ready prepares. Init drives the rest: it builds the mesh,
 * aims it, chains the tweens and calls SpawnTrail.
 */
using Godot;

public partial class BeamEffect : MeshInstance3D
{
    [Export] public float BeamWidth = 0.015f;
    [Export] public float FadeDuration = 0.02f;
    [Export] public float TravelSpeed = 400;
    [Export] public Color FallbackColor = new(1, 0.85f, 0.3f, 0.9f);
    [Export] private PackedScene _trailEffect;

    private StandardMaterial3D _mat;

    public override void _Ready()
    {
        // The material is copied so that fading one beam leaves other beams that share the scene's
        // material unchanged.
        if (GetSurfaceOverrideMaterial(0) is StandardMaterial3D existing)
            _mat = existing.Duplicate() as StandardMaterial3D;
        else
            _mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = FallbackColor
            };
    }

    public void Init(Vector3 from, Vector3 to, float widthOverride = -1)
    {
        float  dist = from.DistanceTo(to);
        Vector3 dir  = (to - from).Normalized();
        // Basis.LookingAt cannot build a basis when the direction is parallel to up, so nearly
        // vertical shots use Right as up instead.
        Vector3 up   = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
        // Beam length is a quarter of the distance, capped at 3: a distance of 8 gives 2, and a
        // distance of 20 gives 3.
        float  len   = Mathf.Min(dist * 0.25f, 3);
        float  w     = widthOverride > 0 ? widthOverride : BeamWidth;

        Mesh = new BoxMesh { Size = new Vector3(w, w, len) };
        SetSurfaceOverrideMaterial(0, _mat);

        GlobalPosition = from;
        GlobalBasis    = Basis.LookingAt(dir, up);

        // For example, a distance of 40 at speed 400 travels in 0.1 seconds.
        float travelTime   = dist / TravelSpeed;
        Tween tween = CreateTween();

        tween.TweenProperty(this, "global_position", to, travelTime);

        // Tween steps run one after another, so the fade starts only on arrival and the node is
        // freed after the fade.
        if (_mat.EmissionEnabled)
            tween.TweenProperty(_mat, "emission_energy_multiplier", 0, FadeDuration);
        else
            tween.TweenProperty(_mat, "albedo_color:a", 0, FadeDuration);

        tween.TweenCallback(Callable.From(QueueFree));
        SpawnTrail(from, dir);
    }

    private void SpawnTrail(Vector3 from, Vector3 dir)
    {
        if (_trailEffect == null) return;

        var trail = _trailEffect.Instantiate<GpuParticles3D>();
        GetTree().CurrentScene.AddChild(trail);

        trail.GlobalPosition = from;
        Vector3 up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
        trail.GlobalBasis    = Basis.LookingAt(dir, up);
        trail.Emitting       = true;

        // The timer frees the trail once one particle lifetime has passed after emission starts.
        trail.GetTree().CreateTimer(trail.Lifetime).Timeout += trail.QueueFree;
    }
}
