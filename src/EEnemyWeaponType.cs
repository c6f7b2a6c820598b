/*
 * Enemy weapon kinds; None is value zero, so it is the default.
 */
using Godot;

public enum EEnemyWeaponType
{
	None,
	Saw,
	Laser
}
