// Example host scenes: the start level's 3D content and the scenes it and the data resources use, built in code.
using Godot;
using Godot.Collections;

/// <summary>
/// Builds the start level's 3D nodes in code. Register binds scene paths to builder functions.
/// AddContent then fills a level root with the floor, the player, guns, targets and robots, loading
/// the registered scenes by path.
/// </summary>
public static class LevelScenes
{
    /// <summary>
    /// Folder of the .tres data resources: the weapon factory and the robot stats.
    /// </summary>
    private const string Res = "res://resources/";

    public static void Register()
    {
        Reg("weapons/Weapon", BuildWeapon);
        foreach (string joint in new[] { "Butt", "Scope", "Mag" })
            Reg("weapons/parts/" + joint, () => new Node3D { Name = joint + "Model" });
        // The length sets where BuildBarrel places the Muzzle: 0.3 puts it at z -0.3, and the long
        // barrel puts it at -0.6.
        Reg("weapons/parts/Barrel", () => BuildBarrel(0.3f));
        Reg("weapons/parts/BarrelLong", () => BuildBarrel(0.6f));
        foreach (var type in System.Enum.GetValues<MechanicsData.EType>())
            Reg("weapons/mechanics/" + MechanicsData.GetJointName(type), () => new Node3D { Name = MechanicsData.GetJointName(type) + "Model" });
        Reg("weapons/Bullet", () => BuildProjectile(0.1f));
        Reg("weapons/Pellet", () => BuildProjectile(0.06f));
        Reg("effects/Beam", BuildBeam);
        Reg("effects/BeamTrail", () => Particles("BeamTrail", 0.3));
        Reg("effects/HitSparks", () => Particles("HitSparks", 0.4));
        // Each core name gets its own muzzle-flash and shell path, all built by the same two
        // builders; BuildWeapon loads them by these names.
        foreach (string core in new[] { "Auto", "ShotGun", "Sniper" })
        {
            Reg("effects/MuzzleFlash" + core, BuildMuzzleFlash);
            Reg("effects/Shell" + core, BuildShell);
        }
        Reg("robots/ArmSaw", BuildArmSaw);
        Reg("robots/ArmLaser", BuildArmLaser);
        Reg("robots/RobotExplosion", BuildExplosion);
        Reg("Target", BuildTarget);
    }

    /// <summary>
    /// The floor is a 1-unit-thick box centred at y -0.5, so its top face lies at y 0. The factory
    /// loaded from WeaponFactory.tres supplies both the player's WeaponLogic and the floor guns.
    /// </summary>
    public static void AddContent(Node root)
    {
        var floor = Add(root, new StaticBody3D(), "Floor", new Vector3(0, -0.5f, 0));
        Shape(floor, Box(120, 1, 120));
        var factory = ResourceLoader.Load<WeaponFactory>(Res + "WeaponFactory.tres");
        BuildPlayer(root, factory);

        // The gun ahead fires projectiles; the weapon scene, and so every other gun, fires rays.
        var auto = FloorGun(root, factory, factory.GetAutoGunData(), "AutoGun", new Vector3(0, 0.3f, -2.5f));
        auto.UseRaycast = false;
        FloorGun(root, factory, factory.GetShotGunData(), "ShotGun", new Vector3(-2.5f, 0.3f, 0));
        FloorGun(root, factory, factory.GetSniperData(), "SniperGun", new Vector3(2.5f, 0.3f, 0));

        BuildDummy(root, new Vector3(0, 0, -10));
        // Aabb takes a position and a size. Here the box spans x -6 to 6, y 1 to 3.5 and z -16 to
        // -14, beyond the dummy at z -10.
        var spawner = new Spawner { Name = "Spawner", SpawnerAabb = new Aabb(new Vector3(-6, 1, -16), new Vector3(12, 2.5f, 2)) };
        // Private spawner fields are set by name through Godot's Set, before the spawner is added
        // to the tree.
        spawner.Set("_targetScene", Scene("Target"));
        spawner.Set("_targetsCount", 5);
        root.AddChild(spawner);

        // A 4×2×2 box centred 3 units along +Z from the player start; its enter and exit events
        // only print.
        var trigger = Add(root, new AITriggerArea(), "AITriggerArea", new Vector3(0, 1, 3));
        Shape(trigger, Box(4, 2, 2));
        trigger.PlayerEntered += p => GD.Print("AITriggerArea: player entered");
        trigger.PlayerExited += p => GD.Print("AITriggerArea: player exited");

        // One robot per arm configuration, each 18 units from the origin on a different side.
        BuildRobot(root, "RobotSawLaser", EEnemyConfigure.SawRightLaserLeft, new Vector3(-18, 0, 0));
        BuildRobot(root, "RobotBothLasers", EEnemyConfigure.BothLasers, new Vector3(18, 0, 0));
        BuildRobot(root, "RobotBothSaws", EEnemyConfigure.BothSaws, new Vector3(0, 0, 18));
    }

    /// <summary>
    /// The factory creates the weapon under root at pos with no rotation. The name is set
    /// afterwards, so host commands can address the gun, for example as AutoGun.
    /// </summary>
    private static Weapon FloorGun(Node root, WeaponFactory factory, WeaponData data, string name, Vector3 pos)
    {
        var weapon = factory.Create(data, root, new Transform3D(Basis.Identity, pos));
        weapon.Name = name;
        return weapon;
    }

    /// <summary>
    /// The camera sits 1.5 above the player's origin, and WeaponLogic hangs off the camera, so the
    /// held gun follows the view. CameraEffects is wired both ways: it gets the player, the camera
    /// and the weapon root by member name, and WeaponLogic and Player get it back.
    /// </summary>
    private static void BuildPlayer(Node root, WeaponFactory factory)
    {
        var player = Add(root, new Player(), "Player", new Vector3(0, 0.05f, 0));
        // The capsule is raised by half its height, 0.9, so its bottom sits at the player's
        // origin, which starts 0.05 above the floor.
        Shape(player, new CapsuleShape3D { Radius = 0.4f, Height = 1.8f }, new Vector3(0, 0.9f, 0));
        var body = Add(player, new Node3D(), "Body", new Vector3(0, 1.5f, 0));
        var camera = Add(body, new Camera3D { Current = true }, "Camera3D");
        var logic = Add(camera, new WeaponLogic { Factory = factory }, "WeaponLogic", new Vector3(0.25f, -0.25f, -0.45f));
        Shape(Add(player, new Area3D(), "PickupTrigger"), Box(1.2f, 1.8f, 1.2f), new Vector3(0, 0.9f, 0));
        var effects = Add(player, new CameraEffects(), "CameraEffects");
        effects.Set("MainPlayer", player);
        effects.Set("Camera", camera);
        effects.Set("WeaponRoot", logic);
        logic.CameraEffects = effects;
        player.Set("_cameraEffects", effects);
    }

    private static void BuildDummy(Node root, Vector3 pos)
    {
        var dummy = Add(root, new DummyTarget(), "Dummy", pos);
        // Body and Head are separate DamageAccumulator bodies, each with its own Damage signal.
        // TextAnchor at 2.3 sits above the top of the head box, which is at 1.85 + 0.175 = 2.025.
        Shape(Add(dummy, new DamageAccumulator(), "Body", new Vector3(0, 0.9f, 0)), Box(0.6f, 1.4f, 0.4f));
        Shape(Add(dummy, new DamageAccumulator(), "Head", new Vector3(0, 1.85f, 0)), Box(0.35f, 0.35f, 0.35f));
        Add(dummy, new Node3D(), "TextAnchor", new Vector3(0, 2.3f, 0));
    }

    // Robots face +Z; their own collider is a small box inside the sphere part, so shots hit the parts.
    private static void BuildRobot(Node root, string name, EEnemyConfigure config, Vector3 pos)
    {
        // The helper area is a 14×4×14 box lifted by 2, so its bottom lies at the robot's feet. It
        // is a sibling under root, not a child of the robot, and is handed to the robot through
        // the aiWorldHeler member.
        var area = Add(root, new AIWorldHelper(), name + "Area", pos + new Vector3(0, 2, 0));
        Shape(area, Box(14, 4, 14));
        var robot = Add(root, new RobotNPC { ArmSawScene = Scene("robots/ArmSaw"), ArmLaserScene = Scene("robots/ArmLaser") }, name, pos);
        // The enum is stored through Set by its numeric value.
        robot.Set("enemyConfigure", (int)config);
        robot.Set("aiWorldHeler", area);
        robot.Set("explosionScene", Scene("robots/RobotExplosion"));
        Shape(robot, Box(0.4f, 0.4f, 0.4f), new Vector3(0, 0.35f, 0));

        var data = Add(robot, new RobotDataManager(), "RobotDataManager");
        // Each stats member of RobotDataManager gets the .tres file of the same configuration, for
        // example BothSawStats from RobotBothSawsStats.tres.
        foreach (var (member, file) in new[] { ("SawRightLaserLeftStats", "RobotSawLaserStats"),
            ("BothSawStats", "RobotBothSawsStats"), ("BothLaserStats", "RobotBothLasersStats"),
            ("ArmSawStats", "ArmSawStats"), ("ArmLaserStats", "ArmLaserStats") })
            data.Set(member, ResourceLoader.Load(Res + file + ".tres"));
        // Sets members named <part>DamageMultiplier, for example HeadDamageMultiplier to 2 and
        // ArmDamageMultiplier to 0.5.
        foreach (var (part, mul) in new[] { ("Head", 2f), ("Battarie", 3f), ("Arm", 0.5f), ("Bottom", 0.75f), ("Sphere", 1.5f) })
            data.Set(part + "DamageMultiplier", mul);

        var agent = Add(robot, new NavigationAgent3D(), "NavigationAgent3D");
        // The state machine is added as a child of AIModule and named AIStateMachine, the name
        // AIModule.Initialize looks it up by.
        Add(Add(robot, new AIModule { Agent = agent }, "AIModule"), new AIStateMachine(), "AIStateMachine");

        // The swing turns the right saw's hitbox on at 0.2 s and off at 0.6 s.
        var melee = Anim(0.8f);
        // The method track's path "." targets the node the AnimationPlayer resolves from, and its
        // two keys call the enable and disable methods.
        int track = melee.AddTrack(Animation.TrackType.Method);
        melee.TrackSetPath(track, ".");
        melee.TrackInsertKey(track, 0.2, new Dictionary { ["method"] = "EnableRightMeleeWeaponArea", ["args"] = new Array() });
        melee.TrackInsertKey(track, 0.6, new Dictionary { ["method"] = "DisableRightMeleeWeaponArea", ["args"] = new Array() });
        // The animation goes into the player's default library, so it is played as melee_1.
        Add(robot, Anims(("melee_1", melee)), "AnimationPlayer");
        // AnimPlayer is a path relative to the AnimationTree, pointing at its sibling
        // AnimationPlayer.
        Add(robot, new AnimationTree { AnimPlayer = "../AnimationPlayer", Active = true }, "AnimationTree");

        // Parts nest under one another: Bottom at 0.7, Body 0.65 above it, and Head and Battarie
        // under Body. That puts the head at 0.7 + 0.65 + 0.65 = 2.0 above the robot origin, and
        // each part moves with its parent.
        Fragment(robot, "SphereStaticBody3D", RobotPartType.Sphere, new Vector3(0, 0.35f, 0), new SphereShape3D { Radius = 0.35f });
        var bottom = Add(robot, new Node3D(), "Bottom", new Vector3(0, 0.7f, 0));
        Fragment(bottom, "BottomStaticBody3D", RobotPartType.Bottom, Vector3.Zero, Box(0.7f, 0.3f, 0.7f));
        var body = Add(bottom, new Node3D(), "Body", new Vector3(0, 0.65f, 0));
        Fragment(body, "BodyStaticBody3D", RobotPartType.Body, Vector3.Zero, Box(0.9f, 0.9f, 0.6f));
        Fragment(Add(body, new Node3D(), "Head", new Vector3(0, 0.65f, 0)), "HeadStaticBody3D", RobotPartType.Head, Vector3.Zero, Box(0.4f, 0.4f, 0.4f));
        Fragment(Add(body, new Node3D(), "Battarie", new Vector3(0, 0.1f, -0.4f)), "BattarieStaticBody3D", RobotPartType.Battarie, Vector3.Zero, Box(0.4f, 0.4f, 0.2f));
        // BoneLeft is at +X and BoneRight at -X, which fits a robot facing +Z.
        robot.BoneLeft = Add(body, new Node3D(), "BoneLeft", new Vector3(0.6f, 0, 0));
        robot.BoneRight = Add(body, new Node3D(), "BoneRight", new Vector3(-0.6f, 0, 0));
    }

    /// <summary>
    /// The four anchors on ModelBase carry the joint names Butt, Scope, Mag and Barrel used by the
    /// part scenes. Every core type shares one beam scene, and the shell and muzzle scenes are
    /// loaded by the names registered above.
    /// </summary>
    private static Node BuildWeapon()
    {
        var weapon = new Weapon { Name = "Weapon", UseRaycast = true };
        var model = Add(weapon, new Node3D(), "ModelBase");
        Add(model, new Node3D(), "Butt", new Vector3(0, 0, 0.3f));
        Add(model, new Node3D(), "Scope", new Vector3(0, 0.1f, 0));
        Add(model, new Node3D(), "Mag", new Vector3(0, -0.1f, 0));
        Add(model, new Node3D(), "Barrel", new Vector3(0, 0, -0.3f));
        Shape(Add(weapon, new Area3D(), "PickupArea"), Box(0.8f, 0.6f, 1));
        // The AnimationPlayer is added as a child and also handed to the private _animPlayer
        // field. Shot animations last 0.08 s for auto, 0.2 s for the shotgun and 0.3 s for the
        // sniper.
        weapon.Set("_animPlayer", Add(weapon, Anims(("reload", Anim(0.4f)), ("pick", Anim(0.3f)),
            ("shot_auto", Anim(0.08f)), ("shot_shotgun", Anim(0.2f)), ("shot_sniper", Anim(0.3f))), "AnimationPlayer"));
        var beam = Scene("effects/Beam");
        weapon.BeamEffects = new() { [WeaponData.ECoreType.kShotGun] = beam, [WeaponData.ECoreType.kMachineGun] = beam,
            [WeaponData.ECoreType.kSniper] = beam };
        weapon._hitSparks = Scene("effects/HitSparks");
        weapon._autoShell = Scene("effects/ShellAuto");
        weapon._shotgunShell = Scene("effects/ShellShotGun");
        weapon._sniperShell = Scene("effects/ShellSniper");
        weapon._autoMuzzle = Scene("effects/MuzzleFlashAuto");
        weapon._shotGunMuzzle = Scene("effects/MuzzleFlashShotGun");
        weapon._sniperMuzzle = Scene("effects/MuzzleFlashSniper");
        // The preview camera lives in its own SubViewport under the weapon.
        weapon.previewCamera = Add(Add(weapon, new SubViewport(), "PreviewViewport"), new Camera3D(), "PreviewCamera");
        return weapon;
    }

    /// <summary>
    /// The Muzzle sits at the tip, length units along -Z, and each mechanic anchor sits at half
    /// that length. Example: 0.6 puts the muzzle at -0.6 and the anchors at -0.3.
    /// </summary>
    private static Node BuildBarrel(float length)
    {
        var barrel = new Node3D { Name = "BarrelModel" };
        Add(barrel, new Node3D(), "Muzzle", new Vector3(0, 0, -length));
        Add(barrel, new Node3D(), "ShellDispenser", new Vector3(0.05f, 0.05f, 0.1f));
        foreach (var type in System.Enum.GetValues<MechanicsData.EType>())
            Add(barrel, new Node3D(), MechanicsData.GetJointName(type), new Vector3(0, 0.05f, -length / 2));
        return barrel;
    }

    // The hit area is long along the flight axis so a fast projectile cannot step over a thin body.
    private static Node BuildProjectile(float radius)
    {
        var projectile = new Projectile { Name = "Projectile" };
        var mesh = Add(projectile, new MeshInstance3D(), "MeshInstance3D");
        // Example: radius 0.1 gives a 0.2×0.2×1.8 box, on an Area3D placed under the mesh.
        Shape(Add(mesh, new Area3D(), "Area3D"), Box(radius * 2, radius * 2, 1.8f));
        return projectile;
    }

    private static Node BuildBeam()
    {
        var beam = new BeamEffect { Name = "Beam" };
        // The trail scene is set on a private field by name.
        beam.Set("_trailEffect", Scene("effects/BeamTrail"));
        return beam;
    }

    private static Node BuildMuzzleFlash()
    {
        var flash = new Node3D { Name = "MuzzleFlash" };
        // The flash is a single one-shot particle child that starts idle.
        flash.AddChild(Particles("Flash", 0.1));
        return flash;
    }

    // Shells are on no collision layer, so rays and the player pass through them; they land on the floor.
    private static Node BuildShell()
    {
        var shell = new Shell { Name = "Shell", CollisionLayer = 0 };
        Shape(shell, Box(0.03f, 0.03f, 0.08f));
        // The shell's AnimationPlayer is stored in a member named Player; its heat animation lasts
        // 1.5 s.
        shell.Set("Player", Add(shell, Anims(("heat", Anim(1.5f))), "AnimationPlayer"));
        return shell;
    }

    private static Node BuildArmSaw()
    {
        // The damaging Area3D sits on a Saw node 0.8 along +Z, apart from the RobotFragment that
        // takes hits on the arm.
        var arm = new SawWeapon { Name = "ArmSaw" };
        var saw = Add(arm, new Node3D(), "Saw", new Vector3(0, 0, 0.8f));
        Shape(Add(saw, new Area3D(), "Area3D"), Box(1.2f, 1.6f, 1.6f));
        Fragment(arm, "ArmSawStaticBody3D", RobotPartType.Arm, new Vector3(0, 0, 0.3f), Box(0.25f, 0.25f, 0.8f));
        return arm;
    }

    private static Node BuildArmLaser()
    {
        var arm = new LaserWeapon { Name = "ArmLaser" };
        Fragment(arm, "ArmLaserStaticBody3D", RobotPartType.Arm, new Vector3(0, 0, 0.3f), Box(0.25f, 0.25f, 0.8f));
        return arm;
    }

    private static Node BuildExplosion()
    {
        var explosion = new UsualRobotExplosion { Name = "RobotExplosion" };
        // One idle one-shot particle child per name, with its lifetime in seconds.
        foreach (var (name, lifetime) in new[] { ("Debris", 2.0), ("Smoke", 3.0), ("Fire", 1.5), ("Head", 2.5), ("Saw", 2.5) })
            explosion.AddChild(Particles(name, lifetime));
        return explosion;
    }

    private static Node BuildTarget()
    {
        var target = new Target { Name = "Target" };
        Shape(target, Box(0.6f, 0.6f, 0.2f));
        return target;
    }

    private static void Reg(string name, System.Func<Node> build) => PackedScene.Register("res://scenes/" + name + ".tscn", build);

    private static PackedScene Scene(string name) => ResourceLoader.Load<PackedScene>("res://scenes/" + name + ".tscn");

    private static BoxShape3D Box(float x, float y, float z) => new BoxShape3D { Size = new Vector3(x, y, z) };

    /// <summary>
    /// Names the child and sets its local position only when it is a Node3D and a position is
    /// given. It then adds the child under parent and returns it with its own type, so calls can
    /// nest.
    /// </summary>
    private static T Add<T>(Node parent, T child, string name, Vector3? position = null) where T : Node
    {
        child.Name = name;
        if (child is Node3D node3D && position != null)
            node3D.Position = position.Value;
        parent.AddChild(child);
        return child;
    }

    /// <summary>
    /// Each collider is a CollisionShape3D child named CollisionShape3D, placed at the given offset
    /// or at the parent's origin.
    /// </summary>
    private static void Shape(Node parent, Shape3D shape, Vector3? position = null)
    {
        Add(parent, new CollisionShape3D { Shape = shape }, "CollisionShape3D", position);
    }

    /// <summary>
    /// A RobotFragment tagged with its part type, holding its collider at its own origin.
    /// </summary>
    private static void Fragment(Node parent, string name, RobotPartType part, Vector3 position, Shape3D shape)
    {
        Shape(Add(parent, new RobotFragment { PartType = part }, name, position), shape);
    }

    /// <summary>
    /// Particles start idle and fire once; they need Emitting turned on to play.
    /// </summary>
    private static GpuParticles3D Particles(string name, double lifetime)
    {
        return new GpuParticles3D { Name = name, Lifetime = lifetime, OneShot = true, Emitting = false };
    }

    private static Animation Anim(float length) => new Animation { Length = length };

    /// <summary>
    /// All animations go into the library with the empty name, so they play under their bare names.
    /// </summary>
    private static AnimationPlayer Anims(params (string name, Animation animation)[] list)
    {
        var library = new AnimationLibrary();
        foreach (var (name, animation) in list)
            library.AddAnimation(name, animation);
        var player = new AnimationPlayer();
        player.AddAnimationLibrary("", library);
        return player;
    }
}
