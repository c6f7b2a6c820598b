/*
 * Runs one step of a robot NPC's AI. Each AIGoal instance has a Type, and Update, called with the
 * frame time, runs the matching behavior and reports kSuccess, kRunning or kFailure. Initialize
 * must run first, because every behavior reads the body, the navigation agent or the state
 * machine's blackboard player. FindPointInRadius sets the agent's TargetPosition, which
 * RotateToPath and MoveToPoint then follow; the combat goals aim at, close in on, shoot or strike
 * the blackboard player. Speed, animation blend and break timer are fields, so they carry over
 * between frames of the same instance.
 */
using Godot;
using System;

public class AIGoal
{
	public enum EType
	{
		kFindPointInRadius,
		kRotateToPath,
		kMoveToPoint,
		kBreak,
		kDoDamage,
		kComeCloseTo,
		kAim,
		kShoot,
		kMeleeAttack
	}

	public EType Type;

	/// <summary>
	/// ComeCloseTo compares this against a squared distance, so it succeeds within about 1.73 units
	/// (the square root of 3).
	/// </summary>
	private const float MeleeAttackRange = 3.0f;

	private RobotNPC _parentBody { get; set; }
	private NavigationAgent3D _agent { get; set; }
	private AIStateMachine _stateMachine { get; set; }

	private bool bShouldDebug = true;
	/// <summary>
	/// Keeps the ramped speed and animation blend between frames, so movement eases in rather than
	/// jumping to full speed.
	/// </summary>
	private float _currentSpeed = 0f;
	private float _acceleration = 7f;
	private float _animSpeed = 0f;
	/// <summary>
	/// Defaults to 3 seconds until FindPointInRadius on this same instance replaces it with a
	/// random value.
	/// </summary>
	private double BreakTime = 3.0;
	private double CurrentBreakTime = 0.0;
	
	public void Initialize(
		RobotNPC body, 
		NavigationAgent3D agent,
		AIStateMachine stateMachine
	) {
		_parentBody = body;
		_agent = agent;
		_stateMachine = stateMachine;
	}
	
	// Returns EResult.
	public virtual EResult Update(double delta) {
		// Any Type without a case here falls through to kFailure.
		switch(Type) {
			case EType.kFindPointInRadius: return FindPointInRadius(delta);
			case EType.kRotateToPath: return RotateToPath(delta);
			case EType.kMoveToPoint: return MoveToPoint(delta);
			case EType.kBreak: return DoBreak(delta);
			case EType.kAim:  return DoAim(delta);
			case EType.kShoot: return DoShoot(delta);
			case EType.kComeCloseTo: return ComeCloseTo(delta);
			case EType.kMeleeAttack: return MeleeAttack(delta);
		}
		return EResult.kFailure;
	}
	
	private EResult FindPointInRadius(double delta) {
		_agent.TargetPosition = _parentBody.GetRandomPointInRadiusFromStartedPoint();
		
		// Succeeds only when the new point lies more than about 0.316 units away (squared distance
		// 0.1). Otherwise it stays running and picks another point next frame.
		if (_parentBody.Position.DistanceSquaredTo(_agent.TargetPosition) > 0.1) {
			// Sets the pause length in seconds that DoBreak later waits for.
			BreakTime = _parentBody._rng.RandfRange(2.0f, 5.0f);
			return EResult.kSuccess;
		}
		else
			return EResult.kRunning;
	}
	
	private EResult RotateToPath(double delta) {
		Vector3 nextPoint = _agent.GetNextPathPosition();
		Vector3 dirToNext = nextPoint - _parentBody.GlobalPosition;
		// Flattening to the horizontal plane keeps the robot turning only around its vertical
		// axis.
		dirToNext.Y = 0;

		if (dirToNext.Length() < 0.001f)
			return EResult.kSuccess;

		dirToNext = dirToNext.Normalized();

		// Поворот тела
		Vector3 currentForward = _parentBody.GlobalTransform.Basis.Z;
		float angleBetween = currentForward.AngleTo(dirToNext);

		if (angleBetween < Mathf.DegToRad(3.0f)) {
			return EResult.kSuccess;
		}

		// With the last argument true, LookingAt points the model's +Z axis at the target, which
		// matches the Basis.Z forward used above.
		Transform3D targetTransform = _parentBody
			.GlobalTransform.LookingAt(
				_parentBody.GlobalPosition + dirToNext, 
				Vector3.Up,
				true
			);

		Quaternion currentQuat = new Quaternion(_parentBody.GlobalTransform.Basis).Normalized();
		Quaternion targetQuat = new Quaternion(targetTransform.Basis).Normalized();
		
		// Turns a fraction of the way each frame; at delta 0.016 the weight is 0.08. The goal
		// finishes once the remaining angle is under 3 degrees.
		Quaternion interpolatedQuat = currentQuat.Slerp(targetQuat, 5.0f * (float)delta);

		Transform3D bodyTransform = _parentBody.GlobalTransform;
		bodyTransform.Basis = new Basis(interpolatedQuat);
		_parentBody.GlobalTransform = bodyTransform;

		return EResult.kRunning;
	}
	
	private EResult MoveToPoint(double delta) {
		// Проверяем, достигли ли мы цели
		if (_agent.IsNavigationFinished()) {
			_parentBody.animationController.StopWalking();
			_currentSpeed = 0f;
			_animSpeed = 0f;
			return EResult.kSuccess;
		}

		_parentBody.animationController.PlayWalking();

		Vector3 nextPoint = _agent.GetNextPathPosition();
		Vector3 dirToNext = (nextPoint - _parentBody.GlobalPosition).Normalized();

		float targetSpeed = _parentBody.robotStats.Speed;

		// Speed rises by 7 units per second each second; with a Speed of 5 the robot reaches full
		// speed after about 0.71 seconds.
		_currentSpeed = Mathf.MoveToward(_currentSpeed, targetSpeed, _acceleration * (float)delta);

		_parentBody.Velocity = dirToNext * _currentSpeed;

		_parentBody.MoveAndSlide();

		if (dirToNext.Length() > 0.01f)
		{
			var bodyLook = _parentBody.GlobalTransform.LookingAt(_parentBody.GlobalPosition + dirToNext, Vector3.Up, true);
			_parentBody.GlobalTransform = _parentBody.GlobalTransform.InterpolateWith(bodyLook, 6.0f * (float)delta);
		}

		float normalizedSpeed = _currentSpeed / targetSpeed;
		normalizedSpeed = Mathf.Clamp(normalizedSpeed, 0f, 1f);

		// Smoothing the blend value keeps the walk animation from snapping when speed changes.
		_animSpeed = Mathf.Lerp(_animSpeed, normalizedSpeed, 8.0f * (float)delta);
		_parentBody.animationController.SetMovingValue(_animSpeed);

		return EResult.kRunning;
	}

	private EResult DoBreak(double delta) {
		CurrentBreakTime += delta;
		
		if (CurrentBreakTime > BreakTime) {
			// Resetting here lets the next break start counting from zero.
			CurrentBreakTime = 0.0;
			return EResult.kSuccess;
		}
		else
			return EResult.kRunning;
	}

	private EResult DoAim(double delta) {
		if (_stateMachine.blackboard.player == null)
			return EResult.kFailure;

		_parentBody.animationController.StopWalking();

		// Считаем направление до игрока, игнорируя высоту
		Vector3 toPlayer = _stateMachine.blackboard.player.GlobalPosition - _parentBody.GlobalPosition;
		toPlayer.Y = 0;

		if (toPlayer.LengthSquared() > 0.001f)
		{
			Vector3 dirToPlayer = toPlayer.Normalized();

			// Forward в мировых координатах
			Vector3 forward = _parentBody.GlobalTransform.Basis.Z;
			forward.Y = 0;
			forward = forward.Normalized();

			// Угол между forward и направлением на игрока
			float dot = Mathf.Clamp(forward.Dot(dirToPlayer), -1f, 1f);
			float angle = Mathf.Acos(dot);

			// Если угол меньше ~1 градуса, считаем, что смотрим прямо
			float epsilon = Mathf.DegToRad(1.0f);
			if (angle <= epsilon)
			{
				// Проверяем линию огня
				if (HasLineOfSightToPlayer(0.3f, 8))
				{
					return EResult.kSuccess;
				}
				else
				{
					// Цель не видна — ждём
					return EResult.kRunning;
				}
			}

			// Угол поворота
			Vector3 cross = forward.Cross(dirToPlayer);
			// Mathf.Sign gives 0 when the cross product is zero, as it is when the player is
			// directly behind, which would stop all rotation.
			float sign = Mathf.Sign(cross.Y);

			// Специальный случай: развернуться на 180°, чтобы не дохнуть в бесконечном цикле.
			if (Mathf.Abs(angle - Mathf.Pi) < Mathf.DegToRad(1.0f))
			{
				// Если почти полный разворот, считаем, что нужно повернуть направо
				sign = 1f;
			}
			
			float turnSpeed = _parentBody.robotStats.TurningSpeed; 
			// Caps the turn per frame at TurningSpeed times delta, so a large angle takes several
			// frames.
			float maxAngle = turnSpeed * (float)delta;
			float rotateAngle = Mathf.Min(angle, maxAngle);

			_parentBody.RotateY(rotateAngle * sign); // sign может быть ±1, здесь прямо работает

			// Нормализуем угол до [-π, π]
			Vector3 rot = _parentBody.Rotation;
			rot.Y = Mathf.Wrap(rot.Y, -Mathf.Pi, Mathf.Pi);
			_parentBody.Rotation = rot;
		}

		return EResult.kRunning;
	}

	private bool HasLineOfSightToPlayer(float radius = 0.3f, int rays = 8)
	{
		if (_stateMachine.blackboard.player == null)
			return false;

		Vector3 origin = _parentBody.GlobalPosition + Vector3.Up * 1.5f;
		Vector3 target = _stateMachine.blackboard.player.GlobalPosition + Vector3.Up * 1f;

		Vector3 dir = (target - origin).Normalized();

		// Builds two axes at right angles to the aim line, so the rays can be spread on a circle
		// around it.
		Vector3 right = dir.Cross(Vector3.Up).Normalized();
		Vector3 up = right.Cross(dir).Normalized();

		var space = _parentBody.GetWorld3D().DirectSpaceState;

		for (int i = 0; i < rays; i++)
		{
			// With 8 rays the offsets lie 45 degrees apart on a ring of the given radius. Each ray
			// runs parallel to the line from 1.5 units above the robot to 1 unit above the player.
			float angle = i * Mathf.Pi * 2f / rays;
			Vector3 offset = right * Mathf.Cos(angle) * radius + up * Mathf.Sin(angle) * radius;

			var rayParams = new PhysicsRayQueryParameters3D
			{
				From = origin + offset,
				To = target + offset,
				CollisionMask = 1 << 0,
				Exclude = new Godot.Collections.Array<Rid> { _parentBody.GetRid(), _stateMachine.blackboard.player.GetRid() }
			};

			Godot.Collections.Dictionary result = space.IntersectRay(rayParams);
			if (result.Count > 0)
			{
				// Луч ударился о препятствие
				return false;
			}
		}

		return true;
	}

	private EResult DoShoot(double delta) {
		if (_stateMachine.blackboard.player == null)
			return EResult.kFailure;

		// One attempt per call: this returns kFailure whenever DoShootTo reports false.
		if (_parentBody.DoShootTo(_stateMachine.blackboard.player)) {
			return EResult.kSuccess;
		}
		return EResult.kFailure;
	}

	private EResult ComeCloseTo(double delta) {
		if (_stateMachine.blackboard.player == null)
			return EResult.kFailure;

		var distance = _parentBody.Position.DistanceSquaredTo(_stateMachine.blackboard.player.Position);
		
		if (distance <= MeleeAttackRange) {
			return EResult.kSuccess;
		}
		else {
			// Use MoveToPoint for actual movement with navigation
			return MoveToPoint(delta);
		}
	}
	
	private EResult MeleeAttack(double delta) {
		if (_stateMachine.blackboard.player == null)
			return EResult.kFailure;

		// Сначала проверяем высоту
		float heightDifference = Mathf.Abs(_parentBody.Position.Y - _stateMachine.blackboard.player.Position.Y);
		if (heightDifference >= 2.0f) {
			return EResult.kFailure;
		}

		// Останавливаемся перед атакой
		_currentSpeed = 0.0f;
		_animSpeed = 0.0f;
		
		// Пытаемся атаковать
		if (_parentBody.MeleeAttack(_stateMachine.blackboard.player)) {
			return EResult.kSuccess;
		}
		else {
			return EResult.kFailure;
		}
	}
}
