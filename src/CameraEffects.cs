/*
 * Each frame this applies view effects on top of the player's camera pitch. Fall and shot
 * countdown timers, along with velocity tilt, add up to a pitch and roll offset and a vertical
 * drop for the camera. The weapon root then eases toward a sway offset built from camera-local
 * velocity and the change in look angles. OnLanded and OnShot start the timed effects. Rest
 * positions are read in _Ready.
 */
using Godot;

public partial class CameraEffects : Node
{
	[Export] private Player MainPlayer;
	[Export] private Camera3D Camera;
	[Export] private Node3D WeaponRoot;
	
	[ExportCategory("Effects")]
	[Export] private bool EnableTilt = true;
	[Export] private bool EnableFallKick = true;
	
	[ExportCategory("Kick & Recoil Settings")]
	[Export] private float RunPitch = 0.1f;
	[Export] private float RunRoll = 0.25f;
	[Export] private float MaxPitch = 1f;
	[Export] private float MaxRoll = 2.5f;

	[ExportCategory("Fall Kick")]
	[Export] private float FallTime = 0.3f;
	[Export] private float FallKickScale = 0.3f;
	private float _fallValue = 0f;
	private float _fallTimer = 0f;

	[ExportCategory("Weapon Sway")]
	[Export] private bool EnableWeaponSway = true;
	[Export] private float SwayAmount = 0.04f; 
	[Export] private float SwaySpeed = 8f;    
	[Export] private float SwayMaxOffset = 0.06f;

	[Export] private float LookSwayAmount = 0.002f; 
	[Export] private float LookSwayMax = 0.05f;
	
	private Vector3 _baseWeaponPos;
	private Vector3 _currentSway = Vector3.Zero;
	private float _prevYaw = 0f;
	private float _prevPitch = 0f;

	[ExportCategory("Shot Recoil")]
	[Export] private bool EnableShotRecoil = true;
	[Export] private float ShotRecoilPitch = 0.04f;
	private float _shotKickTimer = 0f;
	private float _shotKickDuration = 0f;
	private float _shotReturnTimer = 0f;
	private float _shotReturnDuration = 0f;

	private Vector3 _basePosition;

	public override void _Ready()
	{
		// Offsets are added to these stored rest positions each frame rather than to the current
		// position, so they never accumulate.
		if (Camera != null) _basePosition = Camera.Position;
		if (WeaponRoot != null) _baseWeaponPos = WeaponRoot.Position;
	}

	public override void _Process(double delta)
	{
		if (MainPlayer == null || Camera == null) return;

		CalculateViewOffset(delta);
	}

	private void CalculateViewOffset(double delta)
	{
		// The timers keep falling below zero, and each effect tests for a positive value or clamps
		// with Max.
		_fallTimer -= (float)delta;
		_shotKickTimer -= (float)delta;
		_shotReturnTimer -= (float)delta;

		Vector3 velocity = MainPlayer.Velocity;
		Vector3 rotationOffset = Vector3.Zero;
		Vector3 positionOffset = Vector3.Zero;

		if (EnableTilt)
		{
			Vector3 forward = MainPlayer.GlobalTransform.Basis.Z;
			Vector3 right = MainPlayer.GlobalTransform.Basis.X;

			float forwardTilt = velocity.Dot(forward);
			// With RunPitch 0.1, a speed of 5 along basis Z gives 0.5 degrees of pitch, while 15
			// is clamped to the 1 degree MaxPitch.
			float pitchAngle = Mathf.Clamp(forwardTilt * Mathf.DegToRad(RunPitch), 
					Mathf.DegToRad(-MaxPitch), Mathf.DegToRad(MaxPitch));
			rotationOffset.X += pitchAngle;

			float lateralTilt = velocity.Dot(right);
			float rollAngle = Mathf.Clamp(lateralTilt * Mathf.DegToRad(RunRoll), 
					Mathf.DegToRad(-MaxRoll), Mathf.DegToRad(MaxRoll));
			rotationOffset.Z -= rollAngle;
		}

		if (EnableFallKick)
		{
			// The factor drops linearly from 1 at landing to 0 after FallTime, so halfway through
			// a 0.3 s window the kick is half of _fallValue.
			float factor = Mathf.Max(0f, _fallTimer / FallTime);
			float kick = factor * _fallValue;
			rotationOffset.X -= kick;
			positionOffset.Y -= kick;
		}

		if (EnableShotRecoil)
		{
			// Pitch holds fully for the kick phase and then fades linearly, because the return
			// timer was set to the kick and return durations combined.
			if (_shotKickTimer > 0f)
			{
				rotationOffset.X += ShotRecoilPitch;
			}
			else if (_shotReturnTimer > 0f)
			{
				float factor = _shotReturnTimer / _shotReturnDuration;
				rotationOffset.X += ShotRecoilPitch * factor;
			}

		}
		
		Camera.Position = _basePosition + positionOffset;
		Camera.Rotation = new Vector3(MainPlayer.CameraPitch + rotationOffset.X, 0, rotationOffset.Z);

		if (EnableWeaponSway && WeaponRoot != null)
		{
			Vector3 localVelocity = Camera.GlobalTransform.Basis.Inverse() * velocity;
			Vector3 targetOffset = new Vector3(-localVelocity.X, -localVelocity.Y, 0) * SwayAmount;
			
			float currentYaw = MainPlayer.Rotation.Y;
			float currentPitch = MainPlayer.CameraPitch;

			// Angles are compared with the previous frame's, so the first frame measures from
			// zero.
			float deltaYaw = Mathf.AngleDifference(_prevYaw, currentYaw);
			float deltaPitch = Mathf.AngleDifference(_prevPitch, currentPitch);

			_prevYaw = currentYaw;
			_prevPitch = currentPitch;

			targetOffset.X -= deltaYaw * LookSwayAmount * 100f;
			targetOffset.Y -= deltaPitch * LookSwayAmount * 100f;
		
			targetOffset = targetOffset.LimitLength(SwayMaxOffset + LookSwayMax);

			// At SwaySpeed 8 and 60 fps the weight is about 0.13, so each frame closes roughly
			// that fraction of the remaining gap.
			_currentSway = _currentSway.Lerp(targetOffset, SwaySpeed * (float)delta);

			WeaponRoot.Position = _baseWeaponPos + _currentSway;
		}

	}

	public void OnLanded(float fallSpeed)
	{
		// fallSpeed 10 at scale 0.3 gives a 3 degree kick, which is stored in radians.
		_fallValue = Mathf.DegToRad(fallSpeed * FallKickScale);
		_fallTimer = FallTime;
	}

	public void OnShot(float kickDuration, float returnDuration)
	{
		_shotKickTimer = kickDuration;
		_shotKickDuration = kickDuration;
		// The return timer reaches returnDuration exactly when the kick phase ends, which makes
		// the fade factor start at 1.
		_shotReturnTimer = kickDuration + returnDuration;
		_shotReturnDuration = returnDuration;
	}
}
