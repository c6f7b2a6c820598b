/*
 * Checks gameplay rules frame by frame: weapon fire intervals and modes, shotgun pellets, ray
 * mechanics and knockback, ground and air movement, robot part damage, laser lead aiming, AI
 * substates and the UI back stack. Tests step the host one frame at a time and compare velocities
 * and counts with values worked out from Dt. Input is injected as actions, private substates are
 * read by reflection, and bodies built with Add let hits be recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EvsaVik.code.Structure.DataTypes;
using Godot;
using Xunit;

public class PlayRuleTests : TestGame
{
    /// <summary>
    /// Each host frame is taken as this step in the expected velocities below.
    /// </summary>
    private const float Dt = 1f / 60;

    private static void Send(string action, bool pressed) => Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

    // Presses and releases shoot without running a frame, so the shot's beams and hits can be read at once.
    private static void Fire()
    {
        Send("shoot", true);
        Send("shoot", false);
    }

    /// <summary>
    /// Returns the ToString of a private instance field, used here to read enum substates by name
    /// such as kAim. A wrong name makes GetField return null, and the read then throws.
    /// </summary>
    private static string Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o).ToString();

    private void Land()
    {
        // Stops after 120 frames without failing, so a player that never landed is caught by a
        // later assertion.
        for (int i = 0; i < 120 && !Player.IsOnFloor(); i++)
            Host.Frames(1);
    }

    private T Add<T>(T body, Vector3 position, Vector3 size) where T : StaticBody3D
    {
        // The shape is added before the body joins the scene; the scene's direct children are what
        // Scene<T> lists.
        body.Position = position;
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        Host.Tree.CurrentScene.AddChild(body);
        return body;
    }

    private List<T> Scene<T>() => Host.Tree.CurrentScene.GetChildren().OfType<T>().ToList();

    [Fact]
    public void FireIntervalAndModes()
    {
        StartLevel();
        var auto = Node<Weapon>("AutoGun");
        Logic.PickupWeapon(auto);
        // A FireRate of 4 makes the interval 15 frames at Dt: the first shot leaves on press, no
        // second one by frame 11, and the second by frame 19.
        auto.Set("FireRate", 4f);
        int Mag() => Logic.Ammo.GetMag(WeaponData.ECoreType.kMachineGun);
        int full = Mag();

        Run("press shoot", "wait 11");
        Assert.Equal(full - 1, Mag());
        Run("wait 8");
        Assert.Equal(full - 2, Mag());

        Run("release shoot", "wait 30");
        // In single-shot mode, holding fires only once, while a fresh press after the interval
        // fires again.
        auto.Data.FireType = WeaponData.EFireType.kSingleShot;
        Run("press shoot", "wait 40");
        Assert.Equal(full - 3, Mag());
        Run("release shoot", "press shoot", "release shoot");
        Assert.Equal(full - 4, Mag());
    }

    [Fact]
    public void ShotgunPellets()
    {
        StartLevel();
        Land();
        Press("cheat_add_shotgun");
        var gun = Logic.ActiveWeapon;
        // With no mechanics, each pellet carries an equal share of the projectile damage into the
        // wall 6 m ahead.
        gun.ComputedProjectile.Mechanics.Clear();
        var hits = new List<float>();
        Add(new DamageAccumulator(), new Vector3(0, 1.5f, -6), new Vector3(20, 10, 1)).Damage += hits.Add;

        // Projectile mode spawns one Projectile per pellet at once, and their hits arrive within
        // 10 frames.
        gun.UseRaycast = false;
        Fire();
        Assert.Equal(gun.PelletsCount, Scene<Projectile>().Count);
        Run("wait 10");
        float share = gun.ComputedProjectile.Damage / gun.PelletsCount;
        Assert.Equal(Enumerable.Repeat(share, gun.PelletsCount), hits);

        hits.Clear();
        // After 60 frames, raycast mode records every pellet's hit within the same call and leaves
        // no projectiles.
        gun.UseRaycast = true;
        Run("wait 60");
        Fire();
        Assert.Empty(Scene<Projectile>());
        Assert.Equal(gun.PelletsCount, hits.Count);
    }

    [Fact]
    public void RayMechanics()
    {
        StartLevel();
        Land();
        Press("cheat_add_sniper");
        var gun = Logic.ActiveWeapon;
        gun.Set("FireRate", 30f);
        var mechanics = gun.ComputedProjectile.Mechanics;
        var hits = new List<string>();
        foreach (var (name, z) in new[] { ("A", -4f), ("B", -5f), ("C", -6f), ("Back", 4f) })
            Add(new DamageAccumulator { Name = name }, new Vector3(0, 1.5f, z), new Vector3(6, 6, 0.2f)).Damage += _ => hits.Add(name);
        var kicks = new List<(Vector3 dir, float force)>();
        Logic.PlayerKnockback += (dir, force) => kicks.Add((dir, force));
        // Swaps in only the given mechanics and returns just the beams this shot created, because
        // earlier beams may still be in the scene.
        List<BeamEffect> Shot(params MechanicsData[] list)
        {
            mechanics.Clear();
            foreach (var m in list)
                mechanics.Add(m);
            hits.Clear();
            var old = Scene<BeamEffect>();
            Fire();
            return Scene<BeamEffect>().Except(old).ToList();
        }

        var plain = Shot();
        // A plain ray stops at the nearest plate, and its mesh is as wide as BeamWidth.
        Assert.Equal(new[] { "A" }, hits);
        Assert.Equal(plain.Single().BeamWidth, ((BoxMesh)plain.Single().Mesh).Size.X);
        Run("wait 30");
        Shot(new MechanicsData { Type = MechanicsData.EType.kSieve });
        Assert.Equal(new[] { "A", "B", "C" }, hits);
        Run("wait 30");
        // Bounce with MaxStack 2 reflects twice: A, then Back behind the player, then A again.
        // None of these shots kicks the player.
        Shot(new MechanicsData { Type = MechanicsData.EType.kBounce, MaxStack = 2 });
        Assert.Equal(new[] { "A", "Back", "A" }, hits);
        Assert.Empty(kicks);

        Run("wait 30");
        // Heavy narrows the beam to Param2's 0.06 and kicks the player once with force 6 along the
        // gun's +Z, opposite its aim.
        var heavy = Shot(new MechanicsData { Type = MechanicsData.EType.kHeavy, Param = 15, Param1 = 6, Param2 = 0.06f });
        Assert.Equal(new[] { "A" }, hits);
        Assert.Equal(0.06f, ((BoxMesh)heavy.Single().Mesh).Size.X);
        var back = gun.GlobalBasis.Z;
        Assert.Equal(6f, kicks.Single().force);
        Assert.True(kicks.Single().dir.IsEqualApprox(back));
        // One frame later the player's horizontal velocity equals that kick; back.Z above 0.9
        // confirms that the kick points mostly along +Z.
        Host.Frames(1);
        Assert.True(back.Z > 0.9f);
        Assert.Equal(6 * back.Z, Player.Velocity.Z, 3);
        Assert.Equal(6 * back.X, Player.Velocity.X, 3);
    }

    [Fact]
    public void PlayerMovementRules()
    {
        StartLevel();
        Land();
        Player.Velocity = new Vector3(3, 0, 0);
        Host.Frames(1);
        // Grounded with no input, 3 m/s decays to 3 × (1 − 4/60) = 2.8 in one frame.
        Assert.Equal(3 * (1 - 4 * Dt), Player.Velocity.X, 4);

        Player.Velocity = Vector3.Zero;
        Send("move_forward", true);
        Host.Frames(1);
        // From rest, forward (−Z) gains 10 × Dt ≈ 0.167 m/s in one frame, and a speed of 8.5 is
        // cut to 8.
        Assert.Equal(-10 * Dt, Player.Velocity.Z, 4);
        Player.Velocity = new Vector3(0, 0, -8.5f);
        Host.Frames(1);
        Assert.Equal(-8, Player.Velocity.Z, 4);
        Send("move_forward", false);

        // Puts the player 20 m up for one frame so it is airborne, then sets the velocity and runs
        // the frame being measured.
        void AirTick(Vector3 velocity)
        {
            Player.Position = new Vector3(0, 20, 0);
            Host.Frames(1);
            Player.Velocity = velocity;
            Host.Frames(1);
            Assert.False(Player.IsOnFloor());
        }
        Send("move_right", true);
        AirTick(Vector3.Zero);
        // Air strafing adds 0.7 × Dt sideways from rest and stops at 0.7 from 0.695, leaving the
        // forward −10 untouched. With strafe type 1 it gains 0.7 × 0.7 × Dt ≈ 0.0082 instead, but
        // keeps the same 0.7 cap.
        Assert.Equal(0.7f * Dt, Player.Velocity.X, 5);
        AirTick(new Vector3(0.695f, 0, -10));
        Assert.Equal(0.7f, Player.Velocity.X, 5);
        Assert.Equal(-10, Player.Velocity.Z, 5);
        Player.Set("_airStrafeType", 1);
        AirTick(Vector3.Zero);
        Assert.Equal(0.7f * 0.7f * Dt, Player.Velocity.X, 5);
        AirTick(new Vector3(0.695f, 0, 0));
        Assert.Equal(0.7f, Player.Velocity.X, 5);
        Send("move_right", false);

        Player.Position = new Vector3(0, 0.05f, 0);
        Host.Frames(1);
        Land();
        // Knockback pushes opposite ContactDir; since Forward is −Z, the push goes to +Z. Damage 5
        // alone gives 2, an override force of 40 gives 6, and 1000 gives 100.
        foreach (var (damage, force, knock) in new[] { (5f, 0f, 2f), (1f, 40f, 6f), (1f, 1000f, 100f) })
        {
            Player.Velocity = Vector3.Zero;
            Player.TakeDamage(new DamageInfo { Damage = damage, OverrideKnockbackForce = force, ContactDir = Vector3.Forward });
            Host.Frames(1);
            Assert.Equal(knock, Player.Velocity.Z, 3);
            Assert.Equal(0, Player.Velocity.X, 3);
        }
        Host.Frames(1);
        // One further grounded frame decays the 100 to 100 × (1 − 4/60) ≈ 93.33.
        Assert.Equal(100 * (1 - 4 * Dt), Player.Velocity.Z, 2);
    }

    [Fact]
    public void RobotDamageAndShooting()
    {
        StartLevel();
        var saws = Node<RobotNPC>("RobotBothSaws");
        var data = saws.dataManager;
        foreach (var (part, mul) in new[] { (saws.headStaticBody, data.HeadDamageMultiplier), (saws.bodyStaticBody, data.BodyDamageMultiplier),
            (saws.battarieStaticBody, data.BattarieDamageMultiplier), (saws.bottomStaticBody, data.BottomDamageMultiplier),
            (saws.sphereStaticBody, data.SphereDamageMultiplier), (saws.leftArmStaticBody, data.ArmDamageMultiplier),
            (saws.rightArmStaticBody, data.ArmDamageMultiplier) })
        {
            // Each part multiplies incoming damage by its own factor, and both arms share
            // ArmDamageMultiplier: 4 damage lowers health by 4 × the multiplier.
            float health = saws.RobotHealth;
            part.TakeDamage(new DamageInfo { Damage = 4 });
            Assert.Equal(health - 4 * mul, saws.RobotHealth, 4);
        }
        saws.bodyStaticBody.TakeDamage(new DamageInfo { Damage = 1000 });
        float dead = saws.RobotHealth;
        // Once the robot is dead, further hits leave health unchanged, and one frame later a
        // single explosion is in the scene.
        saws.headStaticBody.TakeDamage(new DamageInfo { Damage = 10 });
        Assert.Equal(dead, saws.RobotHealth);
        Run("wait 1");
        Assert.Single(Scene<UsualRobotExplosion>());

        // The laser robot stands still facing +Z; the player waits 10 m ahead, outside its AI area.
        var lasers = Node<RobotNPC>("RobotBothLasers");
        Node<AIModule>("RobotBothLasers/AIModule").ProcessMode = Godot.Node.ProcessModeEnum.Disabled;
        lasers.GlobalTransform = new Transform3D(Basis.Identity, lasers.startedPos);
        Player.Position = lasers.startedPos + new Vector3(0, 0.05f, 10);
        Run("wait 5");

        // Speeds of 60 exceed the 50 that the lead formula below uses as shot speed, and no shot
        // is expected; a wall 5 m ahead blocks the shot as well.
        Player.Velocity = new Vector3(60, 0, 0);
        Assert.False(lasers.DoShootTo(Player));
        Player.Velocity = new Vector3(0, 0, 60);
        Assert.False(lasers.DoShootTo(Player));
        Player.Velocity = Vector3.Zero;
        var wall = Add(new StaticBody3D(), lasers.startedPos + new Vector3(0, 1, 5), new Vector3(4, 4, 0.5f));
        Assert.False(lasers.DoShootTo(Player));
        wall.QueueFree();
        Run("wait 1");

        Player.Velocity = new Vector3(5, 0, 0);
        // With the target moving sideways at 5 m/s, the shot needs about 10 m ÷ √(50² − 5²) ≈ 0.2
        // s, so the aim point shifts about 1 m along +X.
        var toTarget = Player.GlobalPosition + Vector3.Up - (lasers.GlobalPosition + Vector3.Up * 1.5f);
        float t = toTarget.Length() / Mathf.Sqrt(50 * 50 - 5 * 5);
        var aim = Player.GlobalPosition + Vector3.Up + Player.Velocity * t;
        // The shot prints its debug line to standard output, captured here so the regex can read
        // the line's end point.
        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.True(lasers.DoShootTo(Player));
            Assert.False(lasers.DoShootTo(Player));
        }
        finally
        {
            Console.SetOut(stdout);
        }
        var end = Regex.Match(output.ToString(), @"line \([^)]*\) -> \(([^)]*)\)").Groups[1].Value.Split(", ")
            .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        Assert.True(new Vector3(end[0], end[1], end[2]).DistanceTo(aim) < 0.01f);

        // The second call straight after the shot was refused. After 100 idle frames it is still
        // refused, and after 200 it is allowed.
        Player.Velocity = Vector3.Zero;
        Run("wait 100");
        Assert.False(lasers.DoShootTo(Player));
        Run("wait 100");
        Assert.True(lasers.DoShootTo(Player));
    }

    [Fact]
    public void RobotStateMachine()
    {
        StartLevel();
        var sniper = Node<AIStateMachine>("RobotBothLasers/AIModule/AIStateMachine");
        // A target entering the laser robot's AI area starts its sniper state in kAim; clearing
        // the blackboard player resets it to kInit and ends in success.
        Node<AIModule>("RobotBothLasers/AIModule").ProcessEnteredTarget(Player);
        Host.Frames(1);
        Assert.Equal("kAim", Field(sniper, "sniperSubstate"));
        Assert.Equal("kRunning", Field(sniper, "_currentStateSuccess"));
        sniper.blackboard.player = null;
        Host.Frames(1);
        Assert.Equal("kInit", Field(sniper, "sniperSubstate"));
        Assert.Equal("kSuccess", Field(sniper, "_currentStateSuccess"));

        var saws = Node<RobotNPC>("RobotBothSaws");
        var brain = Node<AIStateMachine>("RobotBothSaws/AIModule/AIStateMachine");
        // Leaving and re-entering idle restarts its cycle from kInit, so the whole cycle is seen.
        brain.SetState(EEnemyState.kSniper);
        brain.SetState(EEnemyState.kIdle);
        var idle = new List<string> { Field(brain, "idleSubstate") };
        int breakFrames = 0;
        // Records each change of idle substate for up to 900 frames and counts the frames spent in
        // kBreak. It stops once kFinish has been seen and the next cycle has reached
        // kFindPointInRadius.
        for (int i = 0; i < 900 && !(idle.Contains("kFinish") && idle[^1] == "kFindPointInRadius"); i++)
        {
            Host.Frames(1);
            string state = Field(brain, "idleSubstate");
            breakFrames += state == "kBreak" ? 1 : 0;
            if (idle[^1] != state)
                idle.Add(state);
        }
        Assert.Equal(new[] { "kInit", "kFindPointInRadius", "kRotateToPath", "kUpdate", "kBreak", "kFinish", "kInit", "kFindPointInRadius" }, idle);
        Assert.InRange(breakFrames, 115, 301);
        Assert.Equal("kSuccess", Field(brain, "_currentStateSuccess"));

        // The strike's height check fails at a gap of exactly 2 and passes just under it.
        var strike = new AIGoal { Type = AIGoal.EType.kMeleeAttack };
        strike.Initialize(saws, saws.GetNode<NavigationAgent3D>("NavigationAgent3D"), brain);
        brain.blackboard.player = Player;
        // Only Y is set on the robot, so the gap is measured from ground height; the third update,
        // straight after a success, fails.
        saws.Position = saws.Position with { Y = 0 };
        Player.Position = new Vector3(0, 2, 0);
        Assert.Equal(EResult.kFailure, strike.Update(Dt));
        Player.Position = new Vector3(0, 1.9f, 0);
        Assert.Equal(EResult.kSuccess, strike.Update(Dt));
        Assert.Equal(EResult.kFailure, strike.Update(Dt));

        // While that swing's cooldown runs, the melee state strikes, fails, closes in again and retries.
        Run("wait 50");
        // The player stands 1.3 m along the robot's +Z at ground level, and substate changes are
        // compared from the first kGoToTarget.
        Player.Position = (saws.GlobalPosition + saws.GlobalBasis.Z * 1.3f) with { Y = 0.05f };
        var melee = new List<string>();
        for (int i = 0; i < 200 && !melee.Contains("kFinish"); i++)
        {
            Host.Frames(1);
            string state = Field(brain, "meleeSubstate");
            if (melee.Count == 0 || melee[^1] != state)
                melee.Add(state);
        }
        Assert.Equal(new[] { "kGoToTarget", "kAttack", "kGoToTarget", "kAttack" }, melee.SkipWhile(s => s != "kGoToTarget").Take(4));
        Assert.Equal("kFinish", melee[^1]);
    }

    [Fact]
    public void UIBackHistory()
    {
        StartLevel();
        Press("back");
        Run("click Settings");
        Assert.Equal(UIController.UIState.kSettingsMenu, UI.State);

        // Back walks the opened history: from settings to pause, then from pause to HUD, which
        // unpauses and recaptures the mouse. At the HUD it changes nothing.
        UI.Back();
        Assert.Equal(UIController.UIState.kPauseMenu, UI.State);
        Assert.True(UI.PauseMenu.Visible);
        Assert.False(UI.SettingsMenu.Visible);
        Assert.True(Host.Tree.Paused);

        UI.Back();
        Assert.Equal(UIController.UIState.kHUD, UI.State);
        Assert.True(UI.HUD.Visible);
        Assert.False(UI.PauseMenu.Visible);
        Assert.False(Host.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);

        UI.Back();
        Assert.Equal(UIController.UIState.kHUD, UI.State);
        Assert.False(Host.Tree.Paused);
    }
}
