/*
 * Builds a weapon from its data when it enters the tree. It attaches part models to joint nodes
 * under ModelBase and mechanic models inside the barrel model, finds the muzzle and shell anchors,
 * caches the stats derived from the modifiers, and copies the model into a preview SubViewport.
 * Callers fire through _Shot. A shot is blocked by _canFire, which each shot clears and a timer
 * restores unless a reload is running; StartReload holds both flags until its own timer ends. A
 * shot dispatches by core type to raycasts or spawned projectiles, then emits signals, plays
 * recoil, ejects a shell and shows a muzzle flash.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Weapon : Node3D, IPickapable
{
	[Signal]
	public delegate void ShotFiredEventHandler(float damage, float fireRate, int coreType);
	[Signal]
	public delegate void KnockbackAppliedEventHandler(Vector3 direction, float force);
	public List<MechanicsData> Mechanics {get; private set;} = new();

	[Export]
	public WeaponData Data;
	[Export]
	public Godot.Collections.Dictionary<WeaponData.ECoreType, PackedScene> BeamEffects;
	[Export]
	private AnimationPlayer _animPlayer;

	// ---- Fire Mode ----
	[ExportGroup("Fire Mode")]
	[Export] public bool UseRaycast = false;

	// ---- Recoil ----
	[ExportGroup("Recoil")]
	[Export] public float RecoilKickPitchMin  = -0.08f;
	/// <summary>
	/// Both bounds are negative, so the recoil kick around X always tilts the same way; the yaw is
	/// sampled in plus or minus RecoilKickYawRange, and the recoil roll is fixed at zero.
	/// </summary>
	[Export] public float RecoilKickPitchMax  = -0.03f;
	[Export] public float RecoilKickYawRange  =  0.03f;
	[Export] public float RecoilKickZ         =  0.04f;
	/// <summary>
	/// Durations are in seconds: a kick of 0.06 plus a return of 0.18 means one shot's recoil
	/// settles after 0.24 s, unless the next shot kills the tween first.
	/// </summary>
	[Export] public float RecoilKickDuration   = 0.06f;
	[Export] public float RecoilReturnDuration = 0.18f;
	[Export] public Tween.TransitionType RecoilKickTransition   = Tween.TransitionType.Cubic;
	[Export] public Tween.TransitionType RecoilReturnTransition = Tween.TransitionType.Quad;

	// ---- Reload Kick ----
	[ExportGroup("Reload Kick")]
	[Export] public float ReloadKickPitchMin  = -0.30f;
	[Export] public float ReloadKickPitchMax  = -0.10f;
	[Export] public float ReloadKickYawRange  =  0.15f;
	[Export] public float ReloadKickRollRange =  0.10f;
	/// <summary>
	/// Fraction of ReloadSpeed spent rotating into the reload kick; the rest is spent returning.
	/// With ReloadSpeed 2 this gives 0.8 s out and 1.2 s back.
	/// </summary>
	[Export] public float ReloadKickInRatio   =  0.4f;
	[Export] public Tween.TransitionType ReloadKickTransition = Tween.TransitionType.Elastic;

	// ---- Hit Effects ----
	[ExportGroup("Hit Effects")]
	[Export] public PackedScene _hitSparks;

	// ---- Shells ----
	[ExportGroup("Shells")]
	[Export] public PackedScene _autoShell;
	[Export] public PackedScene _shotgunShell;
	[Export] public PackedScene _sniperShell;

	// ---- Muzzles ----
	[ExportGroup("Muzzles")]
	[Export] public PackedScene _autoMuzzle;
	[Export] public PackedScene _sniperMuzzle;
	[Export] public PackedScene _shotGunMuzzle;
	// ---- PreviewCamera ----
	[ExportGroup("PreviewCamera")]
	[Export] public Camera3D previewCamera;
	/// <summary>
	/// Multiplies the full diagonal length of the model's bounding box, not a half-extent.
	/// </summary>
	[Export] private float PreviewCamDistance = 1.2f;
	[Export] private Vector3 PreviewCamDirection = new Vector3(-1f, 0.25f, 0.4f);
	public float ProjectileDamage {get; private set;}
	public float ProjectileVelocity {get; private set;}
	public float ProjectileScaleMul {get; private set;}
	/// <summary>
	/// Used directly as the reload duration in seconds for both the timer and the reload tween.
	/// </summary>
	public float ReloadSpeed {get; private set;}
	public float FireRate {get; private set;}
	public uint MagSize {get; private set;}
	public float Spread {get; private set;}
	/// <summary>
	/// While this or its Projectile scene is null, _Shot refuses to fire, even in raycast mode.
	/// </summary>
	public ProjectileData ComputedProjectile {get; private set;}
	public int PelletsCount {get; private set;}

	public bool IsReloading => _isReloading;

	/// <summary>
	/// Every firing path and the muzzle flash use only the first entry.
	/// </summary>
	private readonly List<Node3D> _muzzles = new();
	private Node3D _shellAnchor;
	/// <summary>
	/// Cleared by each shot and by StartReload; restored by the fire-rate timer only when no reload
	/// is running.
	/// </summary>
	private bool _canFire = true;
	private bool _isReloading = false;
	private Tween _recoilTween;

	/// <summary>
	/// Merges the AABBs of every VisualInstance3D under ModelBase into one box in ModelBase space.
	/// It then places the camera along PreviewCamDirection at diagonal times PreviewCamDistance.
	/// For example, a box sized (0.4, 0.2, 1.0) has a diagonal of about 1.095, which puts the
	/// camera about 1.31 away. It measures the live ModelBase, not the preview copy.
	/// </summary>
	private void AutoPositionPreviewCamera()
	{
		if (previewCamera == null) return;

		var weaponModel = GetNodeOrNull<Node3D>("ModelBase");
		if (weaponModel == null) return;

		Aabb? state = null;

		foreach (var child in weaponModel.FindChildren("*", recursive: true, owned: false))
		{
			if (child is not VisualInstance3D visual) continue;

			// Re-expresses each mesh relative to ModelBase so that all boxes share one space
			// before merging.
			var local = weaponModel.GlobalTransform.Inverse() * visual.GlobalTransform;
			Aabb aabb = local * visual.GetAabb();

			// The first box seeds the bounds and later boxes grow it.
			state = state.HasValue ? state.Value.Merge(aabb) : aabb;
		}

		if (!state.HasValue) return;

		var bounds = state.Value;
		var center = bounds.GetCenter();
		float radius = bounds.Size.Length();

		// Converts the centre from ModelBase-local space into ModelBase's parent space, the same
		// frame as a Position.
		Vector3 target = weaponModel.Position + weaponModel.Basis * center;
		Vector3 dir = PreviewCamDirection.Normalized();

		previewCamera.Position = target + dir * (radius * PreviewCamDistance);
		previewCamera.LookAt(target, Vector3.Up);
	}
	/// <summary>
	/// Switches the viewport to redraw every frame. Returns null when there is no camera or its
	/// viewport is not a SubViewport.
	/// </summary>
	public ViewportTexture GetPreviewTexture()
	{
		if (previewCamera == null) return null;

		var viewport = previewCamera.GetViewport() as SubViewport;
		if (viewport != null)
			viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;

		return viewport?.GetTexture();
	}
	private PackedScene GetShellByCore(WeaponData.ECoreType coreType)
	{
		return coreType switch
		{
			WeaponData.ECoreType.kMachineGun => _autoShell,
			WeaponData.ECoreType.kShotGun => _shotgunShell,
			WeaponData.ECoreType.kSniper => _sniperShell,
			_ => null
		};
	}
	public override void _Ready()
	{
		// With no Data nothing is set up, _muzzles stays empty, and _Shot always returns false.
		if (Data == null) return;

		Node3D barrelModel = null;

		foreach (var part in Data.Parts)
		{
			var joint = WeaponPartData.GetJointName(part.Joint);
			var jointNode = GetNodeOrNull<Node3D>($"ModelBase/{joint}");
			// Parts whose joint node does not exist are skipped silently, and their models are
			// never instantiated.
			if (jointNode == null) continue;

			var modelInst = part.Model.Instantiate<Node3D>();
			jointNode.AddChild(modelInst);
			// If several parts use the barrel joint, the last one becomes the anchor for mechanic
			// models.
			if (part.Joint == WeaponPartData.EWeaponPartJoint.EBarrel)
				barrelModel = modelInst;
		}
		// Mechanic models are attached only when a barrel model exists; each goes under the barrel
		// node named after its mechanic type, or is skipped if that node is absent.
		if (barrelModel != null)
		{
			foreach (var part in Data.Parts)
			{
				foreach (var mechanic in part.Mechanics)
				{
					if (mechanic?.Model == null) continue;

					var mechanicAnchor = barrelModel.FindChild(MechanicsData.GetJointName(mechanic.Type), recursive: true, owned: false) as Node3D;
					if (mechanicAnchor == null)
					{
						continue;
					}

					mechanicAnchor.AddChild(mechanic.Model.Instantiate<Node3D>());
				}
			}
		}
		_muzzles.AddRange(GetMuzzles());
		if (_muzzles.Count == 0)
			GD.Print("Weapon::_Ready: Cant find any Muzzle_ nodes");

		_shellAnchor = GetShellDispencer();
		if (_shellAnchor == null)
			GD.Print("Weapon::_Ready: Cant find ShellDispencer node");
		// Must run before any shot, because _Shot depends on ComputedProjectile and FireRate.
		FillParams();
		var viewport = previewCamera?.GetViewport() as SubViewport;

		if (viewport != null)
		{
			// The copy is taken after parts and mechanics are attached, so the preview shows the
			// assembled weapon.
			var previewModel = GetNodeOrNull<Node3D>("ModelBase")?.Duplicate() as Node3D;
			if (previewModel != null)
			{
				viewport.AddChild(previewModel);
			}
		}
		// Deferred until after this ready pass, so the bounds include every instantiated part.
		CallDeferred(nameof(AutoPositionPreviewCamera));
	}
	/// <summary>
	/// Returns false with no muzzles, no projectile data or scene, or during cooldown or reload;
	/// otherwise it fires and returns true.
	/// </summary>
	public bool _Shot()
	{
		if (_muzzles.Count == 0 || ComputedProjectile == null || ComputedProjectile.Projectile == null) return false;
		if (!_canFire) return false;

		// An unlisted core type fires nothing but still starts the cooldown and emits ShotFired.
		switch (Data.CoreType)
		{
			case WeaponData.ECoreType.kMachineGun:
				ShotSingle();
				break;
			case WeaponData.ECoreType.kShotGun:
				ShotShotgun();
				break;
			case WeaponData.ECoreType.kSniper:
				ShotSniper();
				break;
		}

		_canFire = false;
		// FireRate는 발사 속도 → 발사 간격 = 1/FireRate
		float shotInterval = 1f / FireRate;
		// With FireRate 10 the interval is 0.1 s. If a reload starts meanwhile, this timer leaves
		// _canFire false and StartReload's timer restores it.
		GetTree().CreateTimer(shotInterval).Timeout += () =>
		{
			if (!_isReloading) _canFire = true;
		};

		EmitSignal(SignalName.ShotFired, ComputedProjectile.Damage, FireRate, (int)Data.CoreType);
		
		// Only the first kHeavy mechanic triggers knockback. Param1 is the force, and the
		// direction is +Z, opposite to the -Z used for projectile shots.
		foreach(var mechanic in ComputedProjectile.Mechanics) {
			if (mechanic.Type == MechanicsData.EType.kHeavy)
			{
				EmitSignal(SignalName.KnockbackApplied, GlobalBasis.Z, mechanic.Param1);
				break;
			}
		}

		ApplyRecoil();
		SpawnShell();
		SpawnMuzzleFlash(_muzzles[0]);
		return true;
	}
	/// <summary>
	/// A call made while already reloading returns at once, and its onDone is never invoked. The
	/// out and back tween steps add up to ReloadSpeed, matching the timer.
	/// </summary>
	public void StartReload(Action onDone) {
		if (_isReloading) return;
		_isReloading = true;
		_canFire = false;

		// 장전 애니메이션 + 킥
		_animPlayer?.Play("reload");
		var reloadTween = CreateTween();
		reloadTween.SetTrans(ReloadKickTransition);
		var reloadKick = new Vector3
		{
			X = (float)GD.RandRange(ReloadKickPitchMin, ReloadKickPitchMax),
			Y = (float)GD.RandRange(-ReloadKickYawRange, ReloadKickYawRange),
			Z = (float)GD.RandRange(-ReloadKickRollRange, ReloadKickRollRange)
		};
		reloadTween.TweenProperty(this, "rotation", reloadKick, ReloadSpeed * ReloadKickInRatio);
		reloadTween.TweenProperty(this, "rotation", Vector3.Zero, ReloadSpeed * (1 - ReloadKickInRatio));
		GetTree().CreateTimer(ReloadSpeed).Timeout += () =>
		{
			// The weapon may be freed before the timer fires, so nothing on it is touched in that
			// case.
			if (!IsInstanceValid(this)) return;
			_isReloading = false;
			_canFire = true;
			if (IsInstanceValid(_animPlayer))
				_animPlayer.PlayBackwards("reload");
			onDone?.Invoke();
		};
	}

	public void _OnPick(bool invert)
	{
		if (invert)
			_animPlayer?.PlayBackwards("pick");
		else
			_animPlayer?.Play("pick");
	}

	public void DisablePickup()
	{
		var pickupArea = GetNodeOrNull<Area3D>("PickupArea");
		if (pickupArea == null) return;
		// Deferred so the change applies at idle time instead of inside a physics or signal
		// callback.
		pickupArea.SetDeferred("monitoring", false);
		pickupArea.SetDeferred("monitorable", false);
	}

	public void EnablePickupDelayed(float delay = 0.5f) {
		GetTree().CreateTimer(delay).Timeout += EnablePickup;
	}

	private void FillParams()
	{
		var modifierData = Data.CalculateModifier();
		ReloadSpeed  = modifierData.ReloadSpeed;
		FireRate     = modifierData.FireRate;
		MagSize      = modifierData.MagSize;
		Spread       = modifierData.Spread;
		// A modifier total of 0 or less still fires one pellet.
		PelletsCount = Mathf.Max(1, modifierData.PelletsCount);
		ComputedProjectile = Data.CalculateProjectileData();
	}
	/// <summary>
	/// Collects every Muzzle_* node under ModelBase/Barrel. A single node named Muzzle is used only
	/// when none match.
	/// </summary>
	private List<Node3D> GetMuzzles()
	{
		var result = new List<Node3D>();
		var barrel = GetNodeOrNull<Node3D>("ModelBase/Barrel");
		if (barrel == null) return result;

		foreach (var child in barrel.FindChildren("Muzzle_*", recursive: true, owned: false))
		{
			if (child is Node3D n) result.Add(n);
		}
		if (result.Count == 0)
		{
			var fallback = barrel.FindChild("Muzzle", recursive: true, owned: false) as Node3D;
			if (fallback != null) result.Add(fallback);
		}
		return result;
	}
	private Node3D GetShellDispencer()
	{
		var weaponModel = GetNodeOrNull<Node3D>("ModelBase");
		if (weaponModel == null) return null;
		foreach (var child in weaponModel.FindChildren("ShellDispenser", recursive: true, owned: false))
		{
			if (child is Node3D n) return n;
		}
		return null;
	}

	private void ShotSingle()
	{
		if (UseRaycast)
			ShotRaycast(_muzzles[0], GetCameraDirection());
		else
			SpawnProjectile(_muzzles[0], -GlobalBasis.Z);
	}
	private void ShotSniper()
	{
		if (UseRaycast)
			ShotRaycast(_muzzles[0], GetCameraDirection());
		else
			SpawnProjectile(_muzzles[0], -GlobalBasis.Z);
	}
	/// <summary>
	/// The base direction is computed once; each pellet adds its own random offset and is
	/// normalised.
	/// </summary>
	private void ShotShotgun()
	{
		Vector3 dir = UseRaycast ? GetCameraDirection() : -GlobalBasis.Z;
		for (int i = 0; i < PelletsCount; i++)
		{
			Vector3 pelletDir = (dir + RandomSpread()).Normalized();
			if (UseRaycast)
				ShotRaycast(_muzzles[0], pelletDir);
			else
				SpawnProjectile(_muzzles[0], pelletDir);
		}
	}

	/// <summary>
	/// Rays start at the active camera, not the muzzle, which only sets where the drawn beam
	/// begins. The bounce count is the MaxStack of the last kBounce mechanic. Sieve lets rays pass
	/// through damageable targets.
	/// </summary>
	private void ShotRaycast(Node3D muzzle, Vector3 direction)
	{
		var camera = GetViewport().GetCamera3D();
		if (camera == null) return;

		var spaceState = GetWorld3D().DirectSpaceState;
		var camPos = camera.GlobalPosition;

		int bounceLeft = 0;
		bool isSieve = false;
		foreach (var mechanic in ComputedProjectile.Mechanics)
		{
			if (mechanic.Type == MechanicsData.EType.kBounce) bounceLeft = mechanic.MaxStack;
			if (mechanic.Type == MechanicsData.EType.kSieve)  isSieve = true;
		}

		// Collect hit points for bounce path debug draw & beam
		var bouncePoints = new List<Vector3> { camPos, muzzle.GlobalPosition };

		var rayDir = direction;
		var exclusions = new Godot.Collections.Array<Rid>();

		// Always exclude the weapon owner's body
		var ownerBody = GetOwnerBody();
		if (ownerBody != null) exclusions.Add(ownerBody.GetRid());

		while (true)
		{
			var query = PhysicsRayQueryParameters3D.Create(camPos, camPos + rayDir * 1000f);
			if (exclusions.Count > 0) query.Exclude = exclusions;
			var hit = spaceState.IntersectRay(query);

			// A miss ends the path at the 1000-unit ray end.
			var hitPos = hit.Count > 0 ? (Vector3)hit["position"] : (camPos + rayDir * 1000f);
			bouncePoints.Add(hitPos);

			if (hit.Count == 0) break;

			// Spawn sparks at every hit point
			SpawnHitSparks(hitPos, (Vector3)hit["normal"]);

			var target = hit["collider"].As<Node3D>();

			if (target is IDamageable damageable)
			{
				damageable.TakeDamage(new DamageInfo
				{
					Damage = ComputedProjectile.Damage,
					ContactPoint = hitPos,
					ContactNormal = (Vector3)hit["normal"],
					ContactDir = rayDir,
				});

				// Excludes the damaged collider and nudges the origin 0.01 along the ray so the
				// next cast passes through; this does not use up a bounce. A non-damageable hit
				// falls through to the bounce check.
				if (isSieve)
				{
					exclusions.Add(hit["rid"].As<Rid>());
					camPos = hitPos + rayDir * 0.01f;
					continue;
				}
			}

			if (bounceLeft > 0)
			{
				var normal = (Vector3)hit["normal"];
				rayDir = rayDir.Bounce(normal);
				// The origin is offset along the surface normal so the reflected ray does not hit
				// the same surface again.
				camPos = hitPos + normal * 0.01f;
				bounceLeft--;
				continue;
			}

			break;
		}

		// Debug bounce path
		MechanicsData bounceMechanic = null;
		MechanicsData heavyMechanic = null;
		foreach (var m in ComputedProjectile.Mechanics) {
			if (m.Type == MechanicsData.EType.kBounce) bounceMechanic = m;
			if (m.Type == MechanicsData.EType.kHeavy) heavyMechanic = m;
		}
		// More than three points means at least two drawn segments. For example, MaxStack 2
		// hitting three walls gives camera, muzzle and three hits, which is five points and three
		// path beams.
		if (bounceMechanic != null && bouncePoints.Count > 3) {
			for (int i = 1; i < bouncePoints.Count - 1; i++)
				SpawnBouncePathBeam(bouncePoints[i], bouncePoints[i + 1], bounceMechanic);
		}

		// A width of -1 matches SpawnBeam's default, meaning no override.
		float beamWidth = heavyMechanic != null ? heavyMechanic.Param2 : -1f;

		for (int i = 1; i < bouncePoints.Count - 1; i++)
		{
			SpawnBeam(bouncePoints[i], bouncePoints[i + 1], beamWidth);
		}
	}

	private void SpawnHitSparks(Vector3 position, Vector3 normal)
	{
		if (_hitSparks == null) return;

		var sparks = _hitSparks.Instantiate<GpuParticles3D>();
		GetTree().CurrentScene.AddChild(sparks);

		sparks.GlobalPosition = position;

		// A near-vertical normal would be parallel to Up and make LookingAt degenerate, so Right
		// is used instead.
		var up = Mathf.Abs(normal.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
		sparks.GlobalBasis = Basis.LookingAt(-normal, up);
		sparks.Emitting = true;

		// Each particle instance frees itself after one Lifetime period.
		sparks.GetTree().CreateTimer(sparks.Lifetime).Timeout += sparks.QueueFree;
	}

	/// <summary>
	/// Draws a box of BouncePathWidth square and segment length, centred at the midpoint and aimed
	/// along the segment. Its alpha fades to zero over BouncePathFade, then it is freed; the tween
	/// belongs to the mesh.
	/// </summary>
	private void SpawnBouncePathBeam(Vector3 from, Vector3 to, MechanicsData mechanic)
	{
		var dir = (to - from).Normalized();
		var up  = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
		float dist = from.DistanceTo(to);

		var mat = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			AlbedoColor = mechanic.BouncePathColor
		};

		float w = mechanic.BouncePathWidth;
		var mesh = new MeshInstance3D
		{
			Mesh = new BoxMesh { Size = new Vector3(w, w, dist) }
		};
		mesh.SetSurfaceOverrideMaterial(0, mat);

		GetTree().CurrentScene.AddChild(mesh);
		mesh.GlobalPosition = (from + to) * 0.5f;
		mesh.GlobalBasis = Basis.LookingAt(dir, up);

		// Fade out and delete
		var tween = mesh.CreateTween();
		tween.TweenProperty(mat, "albedo_color:a", 0f, mechanic.BouncePathFade);
		tween.TweenCallback(Callable.From(mesh.QueueFree));
	}
	private void SpawnBeam(Vector3 from, Vector3 to, float widthOverride = -1f)
	{
		if (!BeamEffects.TryGetValue(Data.CoreType, out var beamScene) || beamScene == null) return;
		var beamInstance = beamScene.Instantiate<BeamEffect>();
		GetTree().CurrentScene.AddChild(beamInstance);
		beamInstance.Init(from, to, widthOverride);
	}
	private void SpawnMuzzleFlash(Node3D muzzle)
	{
		var scene = Data.CoreType switch
		{
			WeaponData.ECoreType.kMachineGun => _autoMuzzle,
			WeaponData.ECoreType.kShotGun => _shotGunMuzzle,
			WeaponData.ECoreType.kSniper => _sniperMuzzle,
			_ => null
		};
		if (scene == null) return;
		// Removes any existing child named MuzzleFlash before adding the new one.
		var oldFlash = muzzle.GetNodeOrNull<Node3D>("MuzzleFlash");
		oldFlash?.QueueFree();
		var flash = scene.Instantiate<Node3D>();
		muzzle.AddChild(flash);
		flash.Transform = Transform3D.Identity;
		// GetChild(0) needs the flash scene to have at least one child. Without an AnimationPlayer
		// there, the flash is freed after 0.25 s.
		var flashPlayer = flash.GetChild(0).GetNodeOrNull<AnimationPlayer>("AnimationPlayer");
		if (flashPlayer != null)
			flashPlayer.AnimationFinished += _ => flash.QueueFree();
		else
			GetTree().CreateTimer(0.25).Timeout += flash.QueueFree;
	}

	private void SpawnShell()
	{
		// The shell scene comes from the core type; no shell is spawned without a scene or an
		// anchor.
		if (GetShellByCore(Data.CoreType) == null || _shellAnchor is null) return;

		var shell = GetShellByCore(Data.CoreType).Instantiate<Shell>();
		GetTree().CurrentScene.AddChild(shell);
		shell.GlobalPosition = _shellAnchor.GlobalPosition;
		shell.GlobalRotation = _shellAnchor.GlobalRotation;
		// The per-core number goes to Shell.Init with the anchor's X axis; an unlisted core passes
		// 0.
		var sign = Data.CoreType switch
		{
			WeaponData.ECoreType.kMachineGun => 3f,
			WeaponData.ECoreType.kShotGun => 5f,
			WeaponData.ECoreType.kSniper => 7f,
			_ => 0f
		};
		shell.Init(_shellAnchor.GlobalBasis.X, sign);
		
	}

	private void SpawnProjectile(Node3D muzzle, Vector3 direction)
	{
		var projectile = ComputedProjectile.Projectile.Instantiate<Projectile>();
		GetTree().CurrentScene.AddChild(projectile);
		projectile.GlobalPosition = muzzle.GlobalPosition;
		projectile.LookAt(muzzle.GlobalPosition + direction, Vector3.Up);
		// Shotgun projectiles receive PelletsCount as the third argument and other cores receive
		// 1; the owner body is passed as well.
		projectile.Init(ComputedProjectile, direction, Data.CoreType == WeaponData.ECoreType.kShotGun ? PelletsCount : 1f, GetOwnerBody());
	}

	/// <summary>
	/// Walks up from the parent to the first CollisionObject3D ancestor, or null if there is none.
	/// Raycasts exclude this body.
	/// </summary>
	private CollisionObject3D GetOwnerBody()
	{
		Node node = GetParent();
		while (node != null)
		{
			if (node is CollisionObject3D collision) return collision;
			node = node.GetParent();
		}
		return null;
	}

	private void ApplyRecoil()
	{
		// Stops first so the shot animation restarts even if it is already playing.
		_animPlayer?.Stop();
		_animPlayer?.Play(WeaponData.GetShotAnimByCoreType(Data.CoreType));
		// Replace-kill any in-flight recoil tween so rapid fire stays predictable
		_recoilTween?.Kill();
		_recoilTween = CreateTween();
		_recoilTween.SetTrans(RecoilKickTransition);

		var kick = new Vector3
		{
			X = (float)GD.RandRange(RecoilKickPitchMin, RecoilKickPitchMax),
			Y = (float)GD.RandRange(-RecoilKickYawRange, RecoilKickYawRange),
			Z = 0
		};

		_recoilTween.TweenProperty(this, "rotation", kick, RecoilKickDuration).SetEase(Tween.EaseType.Out);
		// The return step tweens rotation to zero, and so does the reload tween, so the weapon is
		// treated as resting at zero local rotation.
		_recoilTween.TweenProperty(this, "rotation", Vector3.Zero, RecoilReturnDuration)
					.SetTrans(RecoilReturnTransition)
					.SetEase(Tween.EaseType.InOut);
	}

	private Vector3 GetCameraDirection()
	{
		var camera = GetViewport().GetCamera3D();
		// Without a camera this falls back to the weapon's own forward axis.
		return camera != null ? -camera.GlobalBasis.Z : -GlobalBasis.Z;
	}

	/// <summary>
	/// Returns an offset in the camera plane: plus or minus Spread horizontally and plus or minus
	/// Spread/2 vertically. With Spread 0.1, x is within ±0.1 and y within ±0.05, added to a unit
	/// direction. Without a camera every pellet flies straight.
	/// </summary>
	private Vector3 RandomSpread()
	{
		var camera = GetViewport().GetCamera3D();
		if (camera == null) return Vector3.Zero;
		var right = camera.GlobalBasis.X;
		var up = camera.GlobalBasis.Y;
		return right * (float)GD.RandRange(-Spread, Spread)
		     + up    * (float)GD.RandRange(-Spread, Spread) / 2;
	}

	private void EnablePickup()
	{
		var pickupArea = GetNodeOrNull<Area3D>("PickupArea");
		if (pickupArea == null) return;
		// Deferred for the same reason as DisablePickup; EnablePickupDelayed calls this from a
		// timer.
		pickupArea.SetDeferred("monitoring", true);
		pickupArea.SetDeferred("monitorable", true);
	}
}
