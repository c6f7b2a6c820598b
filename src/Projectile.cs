/*
 * Moves in a straight line at a fixed velocity each physics frame and is freed when its lifetime
 * timer ends. When its Area3D touches any body other than its instigator, it damages that body if
 * the body is damageable, then frees itself.
 */
using Godot;

public partial class Projectile : Node3D
{
    private float _damage;
    private Vector3 _velocity;
    private Godot.Collections.Array<MechanicsData> _mechanics = [];
    private CollisionObject3D _instigator;

    public void Init(ProjectileData data, Vector3 direction, float overrideDelimeter = 1, CollisionObject3D instigator = null)
    {
        _instigator = instigator;
        // The damage is divided by the given value: 30 damage with 3 gives 10, and the default of
        // 1 keeps full damage.
        _damage = data.Damage / overrideDelimeter;
        _velocity = direction.Normalized() * data.Velocity;
        _mechanics = data.Mechanics;
        Scale     = Vector3.One * data.ScaleMul;
        GetTree().CreateTimer(data.Lifetime).Timeout += QueueFree;
    }

    public override void _Ready()
    {
        var area = GetNodeOrNull<Area3D>("MeshInstance3D/Area3D");
        if (area != null)
            area.BodyEntered += _OnBodyEntered;
        else
            GD.PrintErr("Projectile::_Ready: Area3D not found");
    }

    public override void _PhysicsProcess(double delta)
    {
        GlobalPosition += _velocity * (float)delta;
    }

    private void _OnBodyEntered(Node3D body)
    {
        // This stops the projectile from hitting the body that fired it.
        if (body == _instigator)
            return;

        var damageInfo = new DamageInfo { Damage = _damage };
        if (body is IDamageable damageable)
            damageable.TakeDamage(damageInfo);
        // The projectile is freed on any non-instigator hit, even if the body takes no damage.
        QueueFree();
    }
}
