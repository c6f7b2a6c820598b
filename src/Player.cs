/*
 * Drives a first-person player body: polled input and physics ticks turn into ground friction and
 * acceleration, jumps, gravity and air strafing, all written into Velocity before a single
 * MoveAndSlide per tick. Mouse motion is buffered from input events and applied once per rendered
 * frame as body yaw plus a clamped CameraPitch value. Weapon input, pickups and drops are
 * forwarded to the WeaponLogic child. Knockback from firing (through the PlayerKnockback event)
 * and from TakeDamage collects in one vector that the next physics tick adds to Velocity and
 * clears.
 */
using Godot;

public partial class Player : CharacterBody3D, IDamageable
{
    /// <summary>
    /// Picks which air-control routine _PhysicsProcess runs while the body is off the floor.
    /// </summary>
    private enum EAirStrafeType
    {
        kQake,
        kSource
    }

    /// <summary>
    /// Lower and upper pitch limits in degrees, used as the clamp range in _OnMouseMotion.
    /// </summary>
    [Export] private Vector2 _pitchContraint = new Vector2(-90, 90);
    [Export] private float _maxShotDistance = 1000;
    [ExportCategory("Movement")]
    [Export] private bool _enableDebugDraw = false;
    [Export] private EAirStrafeType _airStrafeType = EAirStrafeType.kQake;
    [Export] private float _horisontalMaxSpeed = 8f;
    [Export] private float _groundAccel = 10f;
    [Export] private float _groundFriction = 4f;
    [Export] private float _airMaxSpeed = 0.7f;
    [Export] private float _airMaxBoostSpeed = 1f;
    [Export] private float _airAccel = 0.7f;
    [Export] private float _airBoostAccel = 0.7f;
    [Export] private float _jumpImpulse = 6.5f;
    [Export] private float _gravityStrength = 20f;

    [ExportCategory("CameraEffects")] [Export] private CameraEffects _cameraEffects;

  

    [ExportSubgroup("Depricated")]
    [Export] private float _baseFov = 75f;
    [Export] private float _maxFovBySpeed = 103f;
    [Export] private float _fovSpeedThreshold = 8f;
    [Export] private float _fovSpeedMax = 20f;

    
    /// <summary>
    /// Set only on the tick a jump starts, so that tick's ground move skips friction and keeps the
    /// horizontal speed carried into the jump.
    /// </summary>
    private bool _jumped = false;
    private float _lastAirVelocityY = 0f;
    
    
    /// <summary>
    /// Pending push for the next physics tick; weapon knockback adds to it, TakeDamage replaces it.
    /// </summary>
    private Vector3 _knockback = Vector3.Zero;
    public float CameraPitch { get; private set; } = 0f;
    private Vector2 _mouseDelta = new Vector2(0,0);

    private WeaponLogic _weaponLogic;

    private Area3D _pickupTrigger;

    private Camera3D _camera;


    public WeaponLogic WeaponLogic => _weaponLogic;
    public AmmunitionLogic Ammo => _weaponLogic?.Ammo;
    public float Health => _health;


    public override void _Ready()
    {
        // Initial FOV comes from _baseFov.
        _camera = GetNode<Camera3D>("Body/Camera3D");
        if (_camera != null) _camera.Fov = _baseFov;
        
        _weaponLogic = GetNode<WeaponLogic>("Body/Camera3D/WeaponLogic");
        // Recoil is only accumulated here; _PhysicsProcess applies it later in the same order as
        // damage knockback.
        _weaponLogic.PlayerKnockback += (dir, force) => _knockback += dir * force;
        
        _pickupTrigger = GetNode<Area3D>("PickupTrigger");
        _pickupTrigger.AreaEntered += _OnPickupTrigger;
        
        AddToGroup("player");

        // Sends the starting health so listeners connected before _Ready show the initial 100.
        EmitSignal(SignalName.HealthChanged, _health);
    }

    public override void _Process(double delta)
    {
        if (_enableDebugDraw)
            _DebugPass();
        
        // Motion from several input events in one frame is summed and applied as a single rotation
        // step.
        if (_mouseDelta != Vector2.Zero)
        {
            _OnMouseMotion(_mouseDelta);
            _mouseDelta = Vector2.Zero;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;

        // Gravity is skipped on the floor, so vertical speed there only changes through a jump or
        // MoveAndSlide.
        if (!IsOnFloor()) _GravityUpdate();
        _jumped = false;
        // The held state is polled, not the press edge, so holding jump jumps again on the first
        // grounded tick after landing.
        if (Input.IsActionPressed("jump") && IsOnFloor())
        {
            _jumped = true;
            _JumpUpdate();
        }

        Vector2 inputDir = Input.GetVector("move_left", "move_right", "move_forward", "move_backward");
        // Rotates the 2D input into world space by the body's orientation; with no input the
        // vector stays zero, so the accel steps below add nothing.
        Vector3 wishDir = (GlobalBasis * new Vector3(inputDir.X, 0, inputDir.Y)).Normalized();

        if (IsOnFloor())
            _GroundMoveUpdate(wishDir, dt);
        else
        {
            if (_airStrafeType == EAirStrafeType.kQake)
                _AirMoveQuakeUpdate(wishDir, dt);
            else
                _AirMoveSourceUpdate(wishDir, dt);
        }
        
        // Sampled before MoveAndSlide so the check after the move can tell the exact tick the body
        // lands.
        bool wasOnFloor = IsOnFloor();
        if (!wasOnFloor)
            _lastAirVelocityY = Velocity.Y;

        
        Velocity += _knockback;
        _knockback = Vector3.Zero;
        MoveAndSlide();
        
        if (!wasOnFloor && IsOnFloor())
            _cameraEffects?.OnLanded(-_lastAirVelocityY);
    }

    private void _GravityUpdate()
    {
        Velocity = new Vector3(Velocity.X, Velocity.Y - _gravityStrength * (float) GetPhysicsProcessDeltaTime(),
            Velocity.Z);
    }

    private void _JumpUpdate()
    {
        Velocity = new Vector3(Velocity.X, _jumpImpulse, Velocity.Z);
    }
    
    private void _GroundMoveUpdate(Vector3 wishDir, float dt)
    {
        Vector3 v = new Vector3(Velocity.X, 0, Velocity.Z);

        if (!_jumped)
        {
            float speed = v.Length();
            if (speed > 0.01f)
            {
                // Friction removes a share of speed proportional to speed; at speed 8, friction 4
                // and dt 1/60 the drop is about 0.53, so the vector is scaled by 7.47/8.
                float drop = speed * _groundFriction * dt;
                v *= (speed - drop) / speed;
            }
        }

        // Only the component along wishDir is capped, so speed sideways to the input is not
        // limited by _horisontalMaxSpeed.
        float currentSpeed = v.Dot(wishDir);
        float addSpeed = _horisontalMaxSpeed - currentSpeed;

        if (addSpeed > 0)
            v += wishDir * Mathf.Min(_groundAccel * dt, addSpeed);

        Velocity = new Vector3(v.X, Velocity.Y, v.Z);
    }

    private void _AirMoveQuakeUpdate(Vector3 wishDir ,float dt)
    {
        Vector3 v = new Vector3(Velocity.X, 0, Velocity.Z);

        float currentSpeed = v.Dot(wishDir);
        // With the default cap of 0.7, moving sideways to the current velocity keeps the
        // projection near zero, so each tick adds up to _airAccel*dt and total speed can keep
        // growing.
        float addSpeed = _airMaxSpeed - currentSpeed;

        if (addSpeed > 0)
            v += wishDir * Mathf.Min(_airAccel * dt, addSpeed);

        Velocity = new Vector3(v.X, Velocity.Y, v.Z);

    }

    
    private void _AirMoveSourceUpdate(Vector3 wishDir, float dt)
    {
        Vector3 v = new Vector3(Velocity.X, 0, Velocity.Z);

        // With the defaults this is 0.7, since the air cap is below the ground cap.
        float effectiveMax = Mathf.Min(_airMaxSpeed, _horisontalMaxSpeed);


        float projectedSpeed = v.Dot(wishDir);
        float speedGain = effectiveMax - projectedSpeed;

        if (speedGain <= 0)
        {
            Velocity = new Vector3(v.X, Velocity.Y, v.Z);
            return;
        }

        // Acceleration scales with the cap: 0.7*0.7/60 ≈ 0.008 per tick at 60 ticks per second.
        float accelStrength = _airAccel * effectiveMax * dt;
        if (accelStrength > speedGain)
            accelStrength = speedGain;

        v += wishDir * accelStrength;

        Velocity = new Vector3(v.X, Velocity.Y, v.Z);
    }
    

    private void _CameraSpeedFovUpdate()
    {
        float horizontalSpeed = new Vector3(Velocity.X, 0f, Velocity.Z).Length();

        // Maps speed between threshold and max to 0..1; with 8 and 20, a speed of 14 gives 0.5.
        float t = Mathf.Clamp((horizontalSpeed - _fovSpeedThreshold) / (_fovSpeedMax - _fovSpeedThreshold), 0f, 1f);

        float targetFov = Mathf.Lerp(_baseFov, _maxFovBySpeed, t);

        // Moves 10% of the way toward the target each call, smoothing the change.
        _camera.Fov = Mathf.Lerp(_camera.Fov, targetFov, 0.1f);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("shoot"))
            _weaponLogic.StartFire();

        if (@event.IsActionReleased("shoot"))
            _weaponLogic.StopFire();

        if (@event.IsActionPressed("reload"))
            _weaponLogic.Reload();
        
        // Only accumulated here; _Process consumes and resets it.
        if (@event is InputEventMouseMotion mouseMotion)
            _mouseDelta += mouseMotion.Relative;

        if (@event.IsActionPressed("drop_weapon"))
            _DropWeapon();

        // Slot indices are zero-based, so weapon_1 selects slot 0.
        if (@event.IsActionPressed("weapon_1"))
            _weaponLogic?.SelectSlot(0);
        if (@event.IsActionPressed("weapon_2"))
            _weaponLogic?.SelectSlot(1);
        if (@event.IsActionPressed("weapon_3"))
            _weaponLogic?.SelectSlot(2);
        if (@event.IsActionPressed("weapon_4"))
            _weaponLogic?.SelectSlot(3);

        // Cheat bindings respond only in debug builds.
        if (OS.IsDebugBuild())
        {
            if (@event.IsActionPressed("cheat_add_auto"))
                _weaponLogic?.CHEAT_SpawnAutoGun();
            if (@event.IsActionPressed("cheat_add_shotgun"))
                _weaponLogic?.CHEAT_SpawnShotGun();
            if (@event.IsActionPressed("cheat_add_sniper"))
                _weaponLogic?.CHEAT_SpawnSniper();
            if (@event.IsActionPressed("cheat_add_random_base"))
                _weaponLogic?.CHEAT_SpawnRandomGun();
            if (@event.IsActionPressed("cheat_add_gen"))
                _weaponLogic?.CHEAT_SpawnCrossowerGun();
            if (@event.IsActionPressed("cheat_damage_self"))
                CHEAT_TakeDamageRandom();
        }
    }

    private void CHEAT_TakeDamageRandom()
    {
        if (!OS.IsDebugBuild()) return;

        RandomNumberGenerator rng = new RandomNumberGenerator();
        // Each axis is drawn from -1..1 and the result normalized, giving a random push direction
        // for the self-damage test.
        Vector3 randomDir = new Vector3(rng.Randf() * 2 - 1, rng.Randf() * 2 - 1, rng.Randf() * 2 - 1).Normalized();
        TakeDamage(new DamageInfo { Damage = 20f, ContactDir = randomDir, ContactPoint = GlobalPosition });

    }

    private void _OnMouseMotion(Vector2 relative)
    {
        // A setting of 10 gives one degree of turn per pixel of mouse motion.
        float sens = GameManager.Instance.Settings.MouseSensivity / 10f;
        
        // Yaw turns the whole body, so GlobalBasis and therefore wishDir follow the view.
        Rotation = new Vector3(
            Rotation.X, 
            Mathf.DegToRad(Mathf.RadToDeg(Rotation.Y) - (relative.X * sens)), 
            Rotation.Z
        );

        // Pitch is kept in radians but clamped in degrees against _pitchContraint; it is only
        // stored here, not applied to the camera node.
        CameraPitch = Mathf.DegToRad(Mathf.Clamp(
            Mathf.RadToDeg(CameraPitch) - (relative.Y * sens), 
            _pitchContraint.X, 
            _pitchContraint.Y
        ));
    }

    private void _DropWeapon()
    {
        // Places the drop 1.5 units ahead along the camera's forward (-Z) axis, with no rotation,
        // under the player's parent.
        Vector3 dropPos = GlobalPosition + (-_camera.GlobalBasis.Z * 1.5f);
        Transform3D dropTransform = new Transform3D(Basis.Identity, dropPos);
        _weaponLogic?.DropActiveWeapon(GetParent<Node3D>(), dropTransform);
    }

    private void _OnPickupTrigger(Node3D body)
    {
        GD.Print("OnPickupTrigger");
        
        // The entered node's parent must be both IPickapable and a Weapon before it is handed to
        // WeaponLogic.
        if (body.GetParent<Node3D>() is IPickapable weaponNode)
        {
            if (weaponNode is Weapon weapon)
            {
                _weaponLogic?.PickupWeapon(weapon);
            }
        }
    }

    public void TakeDamage(DamageInfo info)
    {
        _health -= info.Damage;

        EmitSignal(SignalName.HealthChanged, _health);
        
        // Death is emitted on every hit that leaves health at or below zero, not just the first.
        if (_health <= 0)
            EmitSignal(SignalName.Death);
        
        Vector3 normal = info.ContactDir;
        // Push points away from ContactDir; force is 15% of damage, or of the override when
        // positive, clamped to 2..100, so 20 damage gives 3 and 10 damage gives 2.
        _knockback = -normal.Normalized() * Mathf.Clamp((info.OverrideKnockbackForce > 0 ? info.OverrideKnockbackForce : info.Damage) * 0.15f, 2f, 100f);
    }

    [Signal] public delegate void HealthChangedEventHandler(float damage);
    [Signal] public delegate void DeathEventHandler();

    private float _health = 100f;
    
    
    
    
    private void _DebugPass()
    {
        using DebugDraw3DConfig conf = DebugDraw3D.GetConfig();

        if (conf == null) return;
        

        Vector3 horizontalVelocity = new Vector3(Velocity.X, 0, Velocity.Z);

        DebugDraw2D.BeginTextGroup("-- Player --", 0, Colors.LimeGreen);
        DebugDraw2D.SetText("Speed (hori)", $"{horizontalVelocity.Length():F2}");
        DebugDraw2D.SetText("Velocity Y", $"{Velocity.Y:F2}", 1);
        DebugDraw2D.SetText("On floor", IsOnFloor().ToString(), 2);
        DebugDraw2D.SetText("Position", $"{GlobalPosition:F1}", 3);
        DebugDraw2D.EndTextGroup();
        
        var debugDraw2DConfig = DebugDraw2D.Config;
        // The cheat block is drawn in the top-right corner, and the position is set back to
        // top-left afterwards so later groups start there again.
        debugDraw2DConfig.TextBlockPosition = DebugDraw2DConfig.BlockPosition.RightTop;
        
        
        DebugDraw2D.BeginTextGroup("-- Cheats --", 1, Colors.Yellow);
        DebugDraw2D.SetText("[N]", "Spawn Auto");
        DebugDraw2D.SetText("[M]", "Spawn Shotgun", 1);
        DebugDraw2D.SetText("[,]", "Spawn Sniper", 2);
        DebugDraw2D.SetText("[.]", "Spawn Random Base", 3);
        DebugDraw2D.SetText("[/]", "Spawn Gen", 4);
        DebugDraw2D.SetText("[L]", "Damage Self", 5);
        DebugDraw2D.EndTextGroup();
        
        debugDraw2DConfig.TextBlockPosition = DebugDraw2DConfig.BlockPosition.LeftTop;

        // The arrow is one unit long and drawn only above 0.1 speed, which avoids normalizing a
        // near-zero vector.
        if (horizontalVelocity.Length() > 0.1f)
        {
            DebugDraw3D.DrawArrow(GlobalPosition, GlobalPosition + horizontalVelocity.Normalized(), Colors.Cyan, 0.15f);
        }
    }
}
