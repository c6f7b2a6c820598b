/*
 * Deals saw damage only through a child Area3D hitbox, which starts switched off and damages
 * bodies while monitoring is enabled through EnableHitbox and DisableHitbox, since Attack,
 * AltAttack and Update are empty.
 */
using EvsaVik.code.Structure.DataTypes;
using Godot;

public partial class SawWeapon : Node3D, IArmWeapon
{
	public string weaponType => "saw";
	public RobotArmStats armStats { get; set; }

	private Area3D hitbox { get; set; }

	public override void _Ready()
	{
		base._Ready();
		// hitbox stays null until _Ready runs, so enabling or disabling it earlier fails.
		hitbox = GetNode<Area3D>("Saw/Area3D");
		hitbox.BodyEntered += OnBodyEntered;
		hitbox.Monitoring = false;
	}

	public void Attack()
	{
	}

	public void AltAttack()
	{
	}

	public void Update(double delta)
	{
	}

	public string GetAnimationState()
	{
		return "saw_idle";
	}

	public RobotFragment GetRobotFragment()
	{
		return GetNode<RobotFragment>("ArmSawStaticBody3D");
	}

	private void OnBodyEntered(Node body)
	{
		// Avoid self damage (arm hitting itself)
		if (body is RobotFragment) return;

		if (body is IDamageable target && body is Node3D target3D)
		{
			DamageInfo dmgInfo = new DamageInfo();
			dmgInfo.Damage = armStats.Damage;
			Vector3 centerPoint = this.GlobalPosition;
			Vector3 targetPoint = target3D.GlobalPosition;

			// For a saw at (0,0,0) and a target at (2,0,0), this gives (-1,0,0), and the contact
			// normal becomes (1,0,0).
			Vector3 directionToCenter = (centerPoint - targetPoint).Normalized();
			dmgInfo.ContactPoint = targetPoint;
			dmgInfo.ContactDir = directionToCenter;
			dmgInfo.ContactNormal = -directionToCenter;
			dmgInfo.OverrideKnockbackForce = 150f;
			dmgInfo.inflictor = this;

			target.TakeDamage(dmgInfo);
		}
	}

	public void EnableHitbox()
	{
		hitbox.Monitoring = true;
	}

	public void DisableHitbox()
	{
		hitbox.Monitoring = false;
	}
}
