/*
 * Contract for objects that take damage described by a DamageInfo and expose their health.
 */
using Godot;

public interface IDamageable
{
	public void TakeDamage(DamageInfo info);
	public float Health { get; }
}
