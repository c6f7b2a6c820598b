/*
 * Godot resource that bundles a projectile's scene, lifetime, mechanics list and flight values.
 */
using Godot;
using System;

[GlobalClass]
public partial class ProjectileData : Resource
{
	
	public Godot.Collections.Array<MechanicsData> Mechanics { get; set; } = new();
	[Export] public float Lifetime = 3;
	[Export] public PackedScene Projectile;


	/// <summary>
	/// These fields are not exported, so only code sets them.
	/// </summary>
	public float Velocity = 100, Damage = 1, ScaleMul = 1;
	

}
