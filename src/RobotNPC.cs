/*
 * Drives one Godot enemy robot. On ready it finds its child nodes and builds weapon arms from the
 * exported configuration through RobotBuilder. It also links the world helper's player events to
 * the AI module and tags each hit fragment with this robot as parent. Ranged (DoShootTo) and melee
 * (MeleeAttack) attacks share one cooldown flag, which _PhysicsProcess clears once the random
 * ShotDelay has passed. Damage arrives per body part at TakeDamageToPart, which scales it by a
 * multiplier for that part; at zero health the robot spawns an explosion and frees itself.
 */
using Godot;
using System;

public partial class RobotNPC : CharacterBody3D
{
    private AIModule aiModule = null;

    [Export] public EEnemyConfigure enemyConfigure { get; private set; } = EEnemyConfigure.None;
	[Export(PropertyHint.Range, "0.5,20")] public float WalkingRadius = 5f;
	public Vector3 startedPos;
	/// <summary>
	/// Seconds the cooldown lasts, drawn again after every attack. For SawRightLaserLeft and None,
	/// CalculateNextDelay never sets it, so it stays 0 and the cooldown ends on the first physics
	/// frame with a positive delta.
	/// </summary>
	private double ShotDelay = 0;
	private double CurrentDelayTime = 0;
	/// <summary>
	/// Shared cooldown flag. DoShootTo and MeleeAttack both refuse to act while it is true, and
	/// both set it when they attack.
	/// </summary>
	private bool IsDidShot = false;
	public RobotDataManager dataManager { get; private set; }
	public RobotStats robotStats { get; set; }
	public AnimationController animationController { get; private set; }
	public ArmController LeftArm { get; private set; }
	public ArmController RightArm { get; private set; }
	[Export] public PackedScene ArmSawScene = null;
	[Export] public PackedScene ArmLaserScene = null;
	[Export] public Node3D BoneRight = null;
	[Export] public Node3D BoneLeft = null;
	[Export] private AIWorldHelper aiWorldHeler { get; set; } = null;

	public RobotFragment bodyStaticBody { get; set; } = null;
	public RobotFragment headStaticBody { get; set; } = null;
	public RobotFragment bottomStaticBody { get; set; } = null;
	public RobotFragment sphereStaticBody { get; set; } = null;
	public RobotFragment leftArmStaticBody { get; set; } = null;
	public RobotFragment rightArmStaticBody { get; set; } = null;
	public RobotFragment battarieStaticBody { get; set; } = null;
	public AnimationTree animationTree;
	public RandomNumberGenerator _rng = new RandomNumberGenerator();
	[Export] private PackedScene explosionScene = null;
	public float RobotHealth = 100;

	public override void _Ready()
	{
		dataManager = GetNode<RobotDataManager>("RobotDataManager");
		aiModule = GetNode<AIModule>("AIModule");
		this.animationTree = GetNode<AnimationTree>("AnimationTree");
		var animationPlayer = GetNode<AnimationPlayer>("AnimationPlayer");
		this.animationController = new AnimationController(this, animationTree, animationPlayer);

		// The local position, captured once, is the centre that
		// GetRandomPointInRadiusFromStartedPoint measures wander points around.
		startedPos = this.Position;

		// Both arm controllers must exist before InitializeArmsByEnemyConfigure, because
		// ConfigureArms writes their CurrentWeapon.
		LeftArm = new ArmController() { IsLeft = true };
		RightArm = new ArmController() { IsLeft = false };
		InitializeArmsByEnemyConfigure();

		aiWorldHeler.PlayerEntered += aiModule.ProcessEnteredTarget;
		aiWorldHeler.PlayerExited += aiModule.ProcessExitedTarget;
		// Must run after the arms are built, since the two-weapon cases read
		// LeftArm.CurrentWeapon.armStats.
		CalculateNextDelay();

		aiModule.Initialize(this);

		// These fragments are set up after the arms are built, because the arm fragments come from
		// CurrentWeapon; a robot with no arms (None) has none.
		bodyStaticBody = GetNode<RobotFragment>("Bottom/Body/BodyStaticBody3D");
		bodyStaticBody.robotParent = this;

		headStaticBody = GetNode<RobotFragment>("Bottom/Body/Head/HeadStaticBody3D");
		headStaticBody.robotParent = this;

		battarieStaticBody = GetNode<RobotFragment>("Bottom/Body/Battarie/BattarieStaticBody3D");
		battarieStaticBody.robotParent = this;

		bottomStaticBody = GetNode<RobotFragment>("Bottom/BottomStaticBody3D");
		bottomStaticBody.robotParent = this;

		sphereStaticBody = GetNode<RobotFragment>("SphereStaticBody3D");
		sphereStaticBody.robotParent = this;

		// An arm can have no weapon, for example with the None configuration or when
		// CreateArmWeapon returns null, so its fragment may be null and is only tagged when
		// present.
		leftArmStaticBody = LeftArm.CurrentWeapon?.GetRobotFragment();
		if (leftArmStaticBody != null) leftArmStaticBody.robotParent = this;

		rightArmStaticBody = RightArm.CurrentWeapon?.GetRobotFragment();
		if (rightArmStaticBody != null) rightArmStaticBody.robotParent = this;


	}

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		if (IsDidShot)
		{
			// Example: with ShotDelay 1.2 at 60 frames per second, the flag clears after about 73
			// frames, because the test is a strict greater-than.
			CurrentDelayTime += delta;
			if (CurrentDelayTime > ShotDelay)
			{
				CurrentDelayTime = 0;
				IsDidShot = false;
			}
		}
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// Unsubscribes the AI module's handlers so the helper no longer calls into this robot
		// after it leaves the tree.
		RemoveAIWorldHelper();
	}

	private void CalculateNextDelay()
	{
		// Only the left arm's DelayBeforeAttackRange is read. X is the minimum and Y the maximum,
		// in seconds.
		switch (enemyConfigure)
		{
			case EEnemyConfigure.SawRightLaserLeft:
				break;
			case EEnemyConfigure.BothLasers:
				float minLSecDelay = LeftArm.CurrentWeapon.armStats.DelayBeforeAttackRange.X;
				float maxLSecDelay = LeftArm.CurrentWeapon.armStats.DelayBeforeAttackRange.Y;
				ShotDelay = _rng.RandfRange(minLSecDelay, maxLSecDelay);
				break;
			case EEnemyConfigure.BothSaws:
				float minSecDelay = LeftArm.CurrentWeapon.armStats.DelayBeforeAttackRange.X;
				float maxSecDelay = LeftArm.CurrentWeapon.armStats.DelayBeforeAttackRange.Y;
				ShotDelay = _rng.RandfRange(minSecDelay, maxSecDelay);
				break;
			default:
				break;
		}
	}

	private void RemoveAIWorldHelper()
	{
		if (aiWorldHeler != null)
		{
			aiWorldHeler.PlayerEntered -= aiModule.ProcessEnteredTarget;
			aiWorldHeler.PlayerExited -= aiModule.ProcessExitedTarget;
		}
	}

	private void InitializeArmsByEnemyConfigure()
	{
		// Removes only the arm weapons placed in the scene. QueueFree defers the deletion, so
		// those nodes stay under the bones until the end of the frame.
		DeleteStartedArms();

		switch (enemyConfigure)
		{
			case EEnemyConfigure.SawRightLaserLeft:
				new RobotBuilder(this)
				.SawRightLaserLeft()
				.Build();
				break;
			case EEnemyConfigure.BothLasers:
				new RobotBuilder(this)
				.BothLasers()
				.Build();
				break;
			case EEnemyConfigure.BothSaws:
				new RobotBuilder(this)
				.BothSaws()
				.Build();
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Replaces each arm's weapon with a new instance on the matching bone. An unknown weapon type
	/// leaves that arm with a null weapon.
	/// </summary>
	public void ConfigureArms(EEnemyWeaponType leftWeapon, EEnemyWeaponType rightWeapon)
	{
		// Устанавливаем оружие для руки через CurrentWeapon
		LeftArm.CurrentWeapon = CreateArmWeapon(leftWeapon, true);
		RightArm.CurrentWeapon = CreateArmWeapon(rightWeapon, false);
	}

	private void DeleteStartedArms()
	{
		// Children that are not IArmWeapon, such as other attachments on the bone, are kept.
		foreach (var child in BoneLeft.GetChildren())
		{
			if (child is IArmWeapon)
				child.QueueFree();
		}

		foreach (var child in BoneRight.GetChildren())
		{
			if (child is IArmWeapon)
				child.QueueFree();
		}
	}

	private IArmWeapon CreateArmWeapon(EEnemyWeaponType type, bool isLeft)
	{
		if (type == EEnemyWeaponType.Saw)
		{
			var sawWeapon = ArmSawScene.Instantiate() as SawWeapon;
			if (isLeft)
			{
				// A left saw is turned 180 degrees about Y, but a left laser is not. For lasers it
				// is the right-hand one that gets turned.
				sawWeapon.RotateY((float)Math.PI);
				BoneLeft.AddChild(sawWeapon);
			}
			else
			{
				BoneRight.AddChild(sawWeapon);
			}
			return sawWeapon;
		}
		else if (type == EEnemyWeaponType.Laser)
		{
			var laserWeapon = ArmLaserScene.Instantiate() as LaserWeapon;
			if (isLeft)
			{
				BoneLeft.AddChild(laserWeapon);
			}
			else
			{
				laserWeapon.RotateY((float)Math.PI);
				BoneRight.AddChild(laserWeapon);
			}

			return laserWeapon;
		}
		else return null;
	}

	/// <summary>
	/// Leads a moving target by solving |toTarget + v·t| = s·t for t, with s = 50. Example: for a
	/// stationary target 10 m away, a = -2500, b = 0 and c = 100, giving a discriminant of
	/// 1,000,000 and roots 0.2 and -0.2, so the impact comes after 0.2 s.
	/// </summary>
	public bool DoShootTo(CharacterBody3D characterTarget)
	{
		if (IsDidShot) return false;

		var target = characterTarget;

		// The shot starts 1.5 units above this robot's origin and aims 1 unit above the target's
		// origin.
		Vector3 shooterPos = GlobalPosition + Vector3.Up * 1.5f;
		Vector3 targetPos = target.GlobalPosition + Vector3.Up * 1f;

		float projectileSpeed = 50f;

		Vector3 toTarget = targetPos - shooterPos;
		Vector3 targetVelocity = target.Velocity;

		float a = targetVelocity.Dot(targetVelocity) - projectileSpeed * projectileSpeed;
		float b = 2 * targetVelocity.Dot(toTarget);
		float c = toTarget.Dot(toTarget);

		float discriminant = b * b - 4 * a * c;
		// While the target is slower than the projectile, a is negative and c is non-negative, so
		// the discriminant cannot be negative. It only goes negative when the target is faster and
		// cannot be caught.
		if (discriminant < 0)
		{
			return false;
		}

		float sqrtD = Mathf.Sqrt(discriminant);
		float t1 = (-b - sqrtD) / (2 * a);
		float t2 = (-b + sqrtD) / (2 * a);

		float tImpact = float.MaxValue;
		// Picks the smallest root above 0.01 s. Negative or near-zero times are rejected, and if
		// both are rejected the shot is refused.
		if (t1 > 0.01f) tImpact = t1;
		if (t2 > 0.01f && t2 < tImpact) tImpact = t2;

		if (tImpact == float.MaxValue)
		{
			return false;
		}

		Vector3 predictedPos = targetPos + target.Velocity * tImpact;

		// The cooldown starts only when the predicted point is visible. A blocked shot returns
		// false without using it up.
		if (HasLineOfSightToPredictedPosition(predictedPos, target))
		{
			ShootAtPosition(predictedPos);
			IsDidShot = true;
			CalculateNextDelay();
			return true;
		}
		return false;
	}

	private bool HasLineOfSightToPredictedPosition(Vector3 predictedPos, CharacterBody3D characterTarget)
	{
		var shooterPos = GlobalPosition + Vector3.Up * 1.5f;
		var targetPos = predictedPos;

		var spaceState = GetWorld3D().DirectSpaceState;
		// The ray checks collision layer 1 only and excludes this robot's own body, so it cannot
		// hit itself.
		var query = PhysicsRayQueryParameters3D.Create(shooterPos, targetPos, (uint)1); //1 - Layers mask
		query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };

		var result = spaceState.IntersectRay(query);

		// An empty result means nothing blocks the path to the predicted point. Otherwise the
		// first thing hit must be the target itself.
		if (result.Count == 0) return true;

		var hitNode = result["collider"].As<Node3D>();
		return hitNode == characterTarget;
	}

	private void ShootAtPosition(Vector3 targetPos)
	{
		var shooterPos = GlobalPosition + Vector3.Up * 1.5f;

		// Draws a red line from the muzzle and a yellow sphere at the aim point, each lasting 1
		// second, but only when a DebugDraw3D config is available.
		using (var config = DebugDraw3D.GetConfig())
		{
			if (config != null)
			{
				DebugDraw3D.DrawLine(shooterPos, targetPos, Colors.Red, 1);

				DebugDraw3D.DrawSphere(targetPos, 0.2f, Colors.Yellow, 1);
			}
		}
	}

	/// <summary>
	/// Makes up to 20 tries. Each picks a random angle and a distance from 0.5 to WalkingRadius,
	/// snaps that point to the closest spot on the agent's navigation map, and keeps it only if it
	/// is still within WalkingRadius of the start. If every try fails, it returns startedPos.
	/// </summary>
	public Vector3 GetRandomPointInRadiusFromStartedPoint()
	{
		var map = aiModule.Agent.GetNavigationMap();

		for (int i = 0; i < 20; i++)
		{
			float angle = _rng.RandfRange(0, Mathf.Tau);
			float distance = _rng.RandfRange(0.5f, WalkingRadius);

			Vector3 randomOffset = new Vector3(
				Mathf.Cos(angle) * distance,
				0,
				Mathf.Sin(angle) * distance
			);

			Vector3 candidate = startedPos + randomOffset;

			var closest = NavigationServer3D.MapGetClosestPoint(map, candidate);

			if (closest.DistanceTo(startedPos) <= WalkingRadius)
			{
				return closest;
			}
		}

		return startedPos;
	}

	/// <summary>
	/// Never uses characterTarget. It plays a random melee animation and starts the same cooldown
	/// as shooting.
	/// </summary>
	public bool MeleeAttack(CharacterBody3D characterTarget)
	{
		if (IsDidShot) return false;

		animationController.PlayRandomMeleeAttack();

		IsDidShot = true;
		CalculateNextDelay();

		return true;
	}

	public void EnableRightMeleeWeaponArea()
	{
		foreach (var child in BoneRight.GetChildren())
		{
			// Only saws on the right bone get their hitbox toggled; a saw on the left bone is
			// never enabled here.
			if (child is SawWeapon saw)
				saw.EnableHitbox();
		}
	}

	public void DisableRightMeleeWeaponArea()
	{
		foreach (var child in BoneRight.GetChildren())
		{
			if (child is SawWeapon saw)
				saw.DisableHitbox();
		}
		// Ending the right hitbox also stops melee animation playback.
		animationController.StopPlayMeleeAttack();
	}

	public void StartMeleeAttack()
	{
		// Sets a boolean transition condition in the AnimationTree. It stays true until
		// FinishMeleeAttack clears it.
		animationTree.Set("parameters/conditions/melee_attack", true);
	}

	public void FinishMeleeAttack()
	{
		animationTree.Set("parameters/conditions/melee_attack", false);
	}

	public void TakeDamageToPart(RobotPartType part, DamageInfo info)
	{
		// Hits after death are ignored, so a second explosion cannot spawn while the QueueFree is
		// still pending.
		if (RobotHealth <= 0) return;

		switch (part)
		{
			case RobotPartType.Head:
				// Example: a hit of 20 with a head multiplier of 2 takes 40 of the starting 100
				// health. An unknown part type leaves health unchanged.
				RobotHealth -= info.Damage * dataManager.HeadDamageMultiplier;
				break;
			case RobotPartType.Body:
				RobotHealth -= info.Damage * dataManager.BodyDamageMultiplier;
				break;
			case RobotPartType.Arm:
				RobotHealth -= info.Damage * dataManager.ArmDamageMultiplier;
				break;
			case RobotPartType.Battarie:
				RobotHealth -= info.Damage * dataManager.BattarieDamageMultiplier;
				break;
			case RobotPartType.Sphere:
				RobotHealth -= info.Damage * dataManager.SphereDamageMultiplier;
				break;
			case RobotPartType.Bottom:
				RobotHealth -= info.Damage * dataManager.BottomDamageMultiplier;
				break;
			default:
				break;
		}

		if (RobotHealth <= 0)
		{
			GD.Print("I'm dead!");

			var explosion = explosionScene.Instantiate<UsualRobotExplosion>();
			// The explosion goes into the current scene rather than under this robot, so it
			// survives the robot's QueueFree. It copies the robot's rotation and sits 1.7 units
			// higher.
			GetTree().CurrentScene.AddChild(explosion);
			var newTransform = GlobalTransform;
			newTransform.Origin = new Vector3(GlobalTransform.Origin.X, GlobalTransform.Origin.Y + 1.7f, GlobalTransform.Origin.Z);
			explosion.GlobalTransform = newTransform;
			explosion.Play();

			QueueFree();

		}
	}
}
