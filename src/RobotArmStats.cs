/*
 * Godot resource holding arm damage and a Vector2 delay pair, which defaults to 2.5 and 3.5.
 */
using Godot;

[GlobalClass]
public partial class RobotArmStats : Resource
{
	[Export] public float Damage = 0;

	[Export] public Vector2 DelayBeforeAttackRange = new(2.5f, 3.5f);

}
