using Godot;

/// <summary>
/// Stat offsets of a weapon or of one of its parts; WeaponData.CalculateModifier adds them up.
/// </summary>
[GlobalClass]
public partial class ModifierData : Resource
{
	[Export] public float Damage;
	[Export] public float ProjectileVelocity;
	[Export] public float ReloadSpeed;
	[Export] public float FireRate;
	[Export] public float Spread;
	[Export] public uint MagSize;
	[Export] public int PelletsCount;
}
