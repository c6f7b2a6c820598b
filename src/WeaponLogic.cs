using Godot;

public partial class WeaponLogic : Node3D
{
	[Signal] public delegate void WeaponChangedEventHandler(Weapon weapon);
	[Signal] public delegate void PlayerKnockbackEventHandler(Vector3 direction, float force);

	[Export] public WeaponFactory Factory;
	[Export] public CameraEffects CameraEffects;

	/// <summary>
	/// Rounds in reserve that a weapon's core type gets when the weapon is picked up.
	/// </summary>
	[Export] public int ReserveAmmo = 90;

	public const int SlotsCount = 4;

	public Weapon[] Slots { get; } = new Weapon[SlotsCount];
	public Weapon ActiveWeapon { get; private set; }
	public AmmunitionLogic Ammo { get; } = new();

	private bool _fireHeld = false;

	public override void _Process(double delta)
	{
		// Automatic weapons keep firing while the trigger is held; the weapon's own fire interval
		// spaces the shots.
		if (_fireHeld && ActiveWeapon?.Data.FireType == WeaponData.EFireType.kAuto)
			Fire();
	}

	public void StartFire()
	{
		_fireHeld = true;
		Fire();
	}

	public void StopFire()
	{
		_fireHeld = false;
	}

	/// <summary>
	/// Each shot the weapon really fires takes one round from the magazine of its core type.
	/// </summary>
	private void Fire()
	{
		var weapon = ActiveWeapon;
		if (weapon == null || !Ammo.HasAmmoInMag(weapon.Data.CoreType)) return;
		if (!weapon._Shot()) return;

		Ammo.ConsumeFromMag(weapon.Data.CoreType);
		CameraEffects?.OnShot(weapon.RecoilKickDuration, weapon.RecoilReturnDuration);
	}

	public void Reload()
	{
		var weapon = ActiveWeapon;
		if (weapon == null) return;

		var type = weapon.Data.CoreType;
		if (Ammo.GetMag(type) >= weapon.MagSize || Ammo.GetReserve(type) <= 0) return;

		weapon.StartReload(() => Ammo.Reload(type, (int)weapon.MagSize));
	}

	public void SelectSlot(int index)
	{
		if (index < 0 || index >= SlotsCount || Slots[index] == null) return;
		SetActive(Slots[index]);
	}

	/// <summary>
	/// Takes the first free slot; with all four slots full the weapon is left where it is.
	/// </summary>
	public void PickupWeapon(Weapon weapon)
	{
		int slot = System.Array.IndexOf(Slots, null);
		if (slot < 0 || System.Array.IndexOf(Slots, weapon) >= 0) return;

		Slots[slot] = weapon;
		weapon.Reparent(this, false);
		weapon.Transform = Transform3D.Identity;
		weapon.DisablePickup();
		weapon.KnockbackApplied += OnKnockbackApplied;
		weapon._OnPick(false);

		Ammo.InitWeapon(weapon.Data.CoreType, (int)weapon.MagSize, ReserveAmmo);
		SetActive(weapon);
	}

	public void DropActiveWeapon(Node3D parent, Transform3D transform)
	{
		var weapon = ActiveWeapon;
		if (weapon == null) return;

		Slots[System.Array.IndexOf(Slots, weapon)] = null;
		weapon.KnockbackApplied -= OnKnockbackApplied;
		weapon.Reparent(parent, false);
		weapon.GlobalTransform = transform;
		weapon.Visible = true;
		weapon._OnPick(true);
		weapon.EnablePickupDelayed();

		SetActive(System.Array.Find(Slots, w => w != null));
	}

	private void SetActive(Weapon weapon)
	{
		ActiveWeapon = weapon;
		foreach (var held in Slots)
		{
			if (held != null)
				held.Visible = held == weapon;
		}

		EmitSignal(SignalName.WeaponChanged, weapon);
	}

	private void OnKnockbackApplied(Vector3 direction, float force)
	{
		EmitSignal(SignalName.PlayerKnockback, direction, force);
	}

	public void CHEAT_SpawnAutoGun() => CHEAT_Spawn(Factory.GetAutoGunData());
	public void CHEAT_SpawnShotGun() => CHEAT_Spawn(Factory.GetShotGunData());
	public void CHEAT_SpawnSniper() => CHEAT_Spawn(Factory.GetSniperData());
	public void CHEAT_SpawnRandomGun() => CHEAT_Spawn(Factory.GetRandomGunData());
	public void CHEAT_SpawnCrossowerGun() => CHEAT_Spawn(Factory.Crossover(Factory.GetRandomGunData(), Factory.GetRandomGunData()));

	/// <summary>
	/// The gun is made at the player's position in the level, so with every slot full it stays
	/// there to be picked up later.
	/// </summary>
	private void CHEAT_Spawn(WeaponData data)
	{
		PickupWeapon(Factory.Create(data, GetTree().CurrentScene, GlobalTransform));
	}
}
