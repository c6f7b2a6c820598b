global using EvsaVik.code.Structure.DataTypes;
using Godot;

namespace EvsaVik.code.Structure.DataTypes
{
	/// <summary>
	/// What one hit carries to an IDamageable. A positive OverrideKnockbackForce replaces the
	/// knockback the damage alone would give.
	/// </summary>
	public class DamageInfo
	{
		public float Damage;
		public Vector3 ContactPoint;
		public Vector3 ContactDir;
		public Vector3 ContactNormal;
		public float OverrideKnockbackForce;
		public Node3D inflictor;
	}
}
