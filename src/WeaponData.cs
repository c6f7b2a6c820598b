/*
 * Describes a weapon as a resource made of a fire type, a core type, a base modifier, a base
 * projectile and a list of parts. CalculateModifier adds each part's modifier onto the base
 * modifier. CalculateProjectileData calls it, applies the damage and velocity totals to a new copy
 * of the base projectile, then merges in the parts' mechanics. GetShotAnimByCoreType maps the core
 * type to an animation name.
 */
using Godot;
using Godot.Collections;

public partial class WeaponData : Resource
{
	public enum ECoreType
	{
		kShotGun,
		kMachineGun,
		kSniper
	}

	public enum EFireType
	{
		kSingleShot,
		kAuto
	}

	[Export] public Array<WeaponPartData> Parts { get; set; } = new ();

	[Export] public EFireType FireType;
	[Export] public ECoreType CoreType;
	[Export] public ModifierData ModifierData;
	[Export] public ProjectileData ProjectileData;

	// Animation
	public static string GetShotAnimByCoreType(ECoreType coreType)
	{
		// Any value outside the three cases yields an empty string.
		return coreType switch
		{
			ECoreType.kShotGun     => "shot_shotgun",
			ECoreType.kMachineGun => "shot_auto",
			ECoreType.kSniper    => "shot_sniper",
			_ => ""
		};
	}

	public ModifierData CalculateModifier()
	{
		// Without a base modifier every stat starts at zero except PelletsCount, which starts at
		// 1; a base Damage of 5 with parts adding 2 and 3 totals 10.
		var aggregatedMod = new ModifierData
		{
			Damage      = ModifierData?.Damage ?? 0,
			ProjectileVelocity = ModifierData?.ProjectileVelocity ?? 0,
			ReloadSpeed  = ModifierData?.ReloadSpeed ?? 0,
			FireRate    = ModifierData?.FireRate ?? 0,
			MagSize     = ModifierData?.MagSize ?? 0,
			Spread      = ModifierData?.Spread ?? 0,
			PelletsCount = ModifierData?.PelletsCount ?? 1
		};

		foreach (var part in Parts)
		{
			// Null parts and parts without a modifier are skipped.
			if (part?.Modifier == null)
				continue;

			aggregatedMod.Damage      += part.Modifier.Damage;
			aggregatedMod.ProjectileVelocity += part.Modifier.ProjectileVelocity;
			aggregatedMod.ReloadSpeed  += part.Modifier.ReloadSpeed;
			aggregatedMod.FireRate    += part.Modifier.FireRate;
			aggregatedMod.MagSize     += part.Modifier.MagSize;
			aggregatedMod.Spread      += part.Modifier.Spread;
			aggregatedMod.PelletsCount += part.Modifier.PelletsCount;
		}

		return aggregatedMod;
	}

	public ProjectileData CalculateProjectileData()
	{
		// With no base projectile this returns null without computing modifiers.
		if (ProjectileData == null)
			return null;

		var aggregatedMod = CalculateModifier();

		var projData = new ProjectileData
		{
			Projectile   = ProjectileData.Projectile,
			Damage       = ProjectileData.Damage   + aggregatedMod.Damage,
			Velocity     = ProjectileData.Velocity + aggregatedMod.ProjectileVelocity,
			Lifetime     = ProjectileData.Lifetime,
			ScaleMul     = ProjectileData.ScaleMul 
		};

		// Apply die effects
		foreach (var part in Parts)
		{
			if (part?.Mechanics == null)
				continue;

			foreach (var die in part.Mechanics)
			{
				// A mechanic already in the list is not added again, yet the heavy bonus below
				// still applies per occurrence: one kHeavy die with Param 4 on two parts is listed
				// once and adds 8 damage.
				if (!projData.Mechanics.Contains(die))
					projData.Mechanics.Add(die);

				if (die.Type == MechanicsData.EType.kHeavy)
					projData.Damage += die.Param;
			}
		}

		return projData;
	}

	public float OverrideDamage = 0;
}
