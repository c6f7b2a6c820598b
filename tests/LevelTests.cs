/*
 * Plays a level through the TestGame helpers, which press input actions, run scripts of press,
 * release, wait and mouse steps, and advance Host by whole frames, then checks the resulting game
 * state. The tests cover the weapon panel, walking, jumping and looking, camera tilt, landing kick
 * and recoil, and picking up, switching and dropping weapons. They also cover shooting and
 * reloading with their ammunition counts, cheats that only act when not started in release mode,
 * seeded factory output and player damage signals. Several steps rely on frame counts, such as
 * walking forward for 90 frames to reach the AutoGun, so changing movement speed or the level
 * layout can break them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using EvsaVik.code.Structure.DataTypes;
using Godot;
using Xunit;

public class LevelTests : TestGame
{
    /// <summary>
    /// Horizontal speed only, so falling or landing does not count: (3, -9, 4) gives 5.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector3(v.X, 0, v.Z).Length();

    /// <summary>
    /// Steps at most 120 frames and gives up silently, leaving the next assertion to fail if the
    /// player never lands.
    /// </summary>
    private void UntilOnFloor()
    {
        for (int i = 0; i < 120 && !Player.IsOnFloor(); i++)
            Host.Frames(1);
    }

    [Fact]
    public void WeaponPanelShowsTheActiveWeapon()
    {
        StartLevel();
        Press("cheat_add_auto");
        Press("weapon_panel");
        // Opening the panel pauses the tree. Damage is shown with one decimal and the magazine
        // size as a whole number, both from the active weapon's computed modifier.
        Assert.Equal(UIController.UIState.kWeaponPanel, UI.State);
        Assert.True(Host.Tree.Paused);
        var mod = Logic.ActiveWeapon.Data.CalculateModifier();
        Assert.Equal("АВТОМАТ", Node<Label>("WeaponTitle").Text);
        Assert.Equal("Автоматический режим огня", Node<Label>("WeaponDesc2").Text);
        Assert.Equal($"{mod.Damage:F1}", Node<Label>("Label7").Text);
        Assert.Equal($"{mod.MagSize}", Node<Label>("Label9").Text);

        Press("back");
        Assert.Equal(UIController.UIState.kHUD, UI.State);
    }

    [Fact]
    public void PlayerWalksStopsJumpsLandsAndLooksAround()
    {
        StartLevel();
        UntilOnFloor();
        // Forward movement lowers Z, and 90 frames after release the horizontal speed must have
        // fallen below 0.05.
        Run("press move_forward", "wait 60");
        Assert.True(Player.Position.Z < -0.5f);
        Run("release move_forward", "wait 90");
        Assert.True(Flat(Player.Velocity) < 0.05f);

        // Five frames of jump must lift the player off the floor and above 0.2, and 60 more frames
        // must bring it back down.
        Run("press jump", "wait 5", "release jump");
        Assert.False(Player.IsOnFloor());
        Assert.True(Player.Position.Y > 0.2f);
        Run("wait 60");
        Assert.True(Player.IsOnFloor());

        // 100 pixels of horizontal mouse turn the body by -1 degree, which is -0.01 degrees per
        // pixel. A huge vertical move must stop the pitch at -90 degrees.
        Run("mouse 100 0", "wait 1");
        Assert.Equal(-1, Mathf.RadToDeg(Player.Rotation.Y), 3);
        Run("mouse 0 100000", "wait 1");
        Assert.Equal(-90, Mathf.RadToDeg(Player.CameraPitch), 3);
    }

    [Fact]
    public void CameraTiltsKicksOnLandingSwaysAndRecoils()
    {
        StartLevel();
        var camera = Node<Camera3D>("Player/Body/Camera3D");
        var rest = Logic.Position;
        UntilOnFloor();
        Run("press move_right", "wait 30");
        // Strafing right rolls the camera to a negative Z angle and moves Logic away from where it
        // started.
        Assert.True(camera.Rotation.Z < 0);
        Assert.NotEqual(rest, Logic.Position);
        Run("release move_right", "wait 120");

        Run("press jump", "wait 3", "release jump");
        UntilOnFloor();
        // One frame after landing, the camera's local Y must be below zero, which is a downward
        // kick.
        Host.Frames(1);
        Assert.True(camera.Position.Y < 0);

        Run("wait 60");
        Press("cheat_add_sniper");
        Run("press shoot");
        // A single sniper shot must raise the camera's X rotation above the player's pitch.
        Assert.True(camera.Rotation.X > Player.CameraPitch);
    }

    [Fact]
    public void WeaponsArePickedUpSwitchedDroppedAndPickedUpAgain()
    {
        StartLevel();
        var auto = Node<Weapon>("AutoGun");
        // Walking forward for 90 frames must reach the AutoGun and pick it up, moving it under
        // Logic with a full magazine and ReserveAmmo in reserve.
        Run("press move_forward", "wait 90", "release move_forward");
        Assert.Same(auto, Logic.ActiveWeapon);
        Assert.Same(Logic, auto.GetParent());
        Assert.Equal((int)auto.MagSize, Logic.Ammo.GetMag(WeaponData.ECoreType.kMachineGun));
        Assert.Equal(Logic.ReserveAmmo, Logic.Ammo.GetReserve(WeaponData.ECoreType.kMachineGun));

        Press("cheat_add_shotgun");
        Assert.Equal(WeaponData.ECoreType.kShotGun, Logic.ActiveWeapon.Data.CoreType);
        Assert.False(auto.Visible);
        Press("weapon_1");
        Assert.Same(auto, Logic.ActiveWeapon);
        Assert.True(auto.Visible);

        // Dropping empties slot 0, returns the gun to the current scene and falls back to the
        // shotgun. Walking forward again puts it back in slot 0.
        Press("drop_weapon");
        Assert.Null(Logic.Slots[0]);
        Assert.Same(Host.Tree.CurrentScene, auto.GetParent());
        Assert.Equal(WeaponData.ECoreType.kShotGun, Logic.ActiveWeapon.Data.CoreType);
        Run("press move_forward", "wait 60", "release move_forward");
        Assert.Same(auto, Logic.Slots[0]);

        // With four slots filled, the extra auto becomes active, and a second machine gun, not the
        // original, is left as a child of the scene.
        Press("cheat_add_sniper");
        Press("cheat_add_auto");
        Press("cheat_add_auto");
        Assert.Equal(4, Logic.Slots.Count(w => w != null));
        Assert.Equal(WeaponData.ECoreType.kMachineGun, Logic.ActiveWeapon.Data.CoreType);
        Assert.Contains(Host.Tree.CurrentScene.GetChildren(), n => n is Weapon w && w.Data.CoreType == WeaponData.ECoreType.kMachineGun && w != auto);
    }

    [Fact]
    public void ShootingFiresAProjectileThatDamagesTheDummyAndEmptiesTheMagazine()
    {
        StartLevel();
        var auto = Node<Weapon>("AutoGun");
        Logic.PickupWeapon(auto);
        var hits = new List<float>();
        Node<DamageAccumulator>("Dummy/Body").Damage += hits.Add;
        int mag = Logic.Ammo.GetMag(WeaponData.ECoreType.kMachineGun);

        // One press and release fires one round, leaving a Shell in the scene and a MuzzleFlash
        // under the weapon. Within 20 frames the dummy takes exactly one hit of the computed
        // projectile damage.
        Run("press shoot", "release shoot");
        Assert.Equal(mag - 1, Logic.Ammo.GetMag(WeaponData.ECoreType.kMachineGun));
        Assert.Contains(Host.Tree.CurrentScene.GetChildren(), n => n is Shell);
        Assert.NotNull(auto.FindChild("MuzzleFlash", true, false));
        Run("wait 20");
        Assert.Equal(new[] { auto.ComputedProjectile.Damage }, hits);

        // Consuming 1000 only empties the magazine, so the next press fires nothing and the hit
        // count stays at one.
        Logic.Ammo.ConsumeFromMag(WeaponData.ECoreType.kMachineGun, 1000);
        Run("wait 30", "press shoot", "release shoot", "wait 20");
        Assert.Single(hits);
    }

    [Fact]
    public void ReloadTakesTheReloadTimeThenRefillsFromTheReserve()
    {
        StartLevel();
        Press("cheat_add_sniper");
        var sniper = Logic.ActiveWeapon;
        var type = WeaponData.ECoreType.kSniper;
        Run("press shoot", "release shoot", "press reload", "release reload");
        Assert.Equal((int)sniper.MagSize - 1, Logic.Ammo.GetMag(type));
        Assert.True(sniper.IsReloading);

        // Reload time is counted as ReloadSpeed × 60 frames, checked 3 frames before the end and 2
        // after it; for example, ReloadSpeed 1.5 gives 90 frames. Only the one spent round is
        // taken from the reserve.
        Host.Frames((int)(sniper.ReloadSpeed * 60) - 3);
        Assert.Equal((int)sniper.MagSize - 1, Logic.Ammo.GetMag(type));
        Run("wait 5");
        Assert.Equal((int)sniper.MagSize, Logic.Ammo.GetMag(type));
        Assert.Equal(Logic.ReserveAmmo - 1, Logic.Ammo.GetReserve(type));
    }

    [Fact]
    public void CheatsAddGunsAndDamageInDebugRunsOnly()
    {
        StartLevel();
        var cores = new List<WeaponData.ECoreType>();
        foreach (string cheat in new[] { "auto", "shotgun", "sniper", "random_base" })
        {
            Press("cheat_add_" + cheat);
            cores.Add(Logic.ActiveWeapon.Data.CoreType);
        }
        // Only the first three cores are fixed; random_base may give any core.
        Assert.Equal(new[] { WeaponData.ECoreType.kMachineGun, WeaponData.ECoreType.kShotGun, WeaponData.ECoreType.kSniper }, cores.Take(3));
        Press("drop_weapon");
        Press("cheat_add_gen");
        // Four adds less one drop leave three guns, so cheat_add_gen must fill the fourth slot.
        // cheat_damage_self then takes health from 100 to 80.
        Assert.Equal(4, Logic.Slots.Count(w => w != null));
        Press("cheat_damage_self");
        Assert.Equal(80, Player.Health);

        // Started in release mode, neither cheat does anything: the player has no weapon and full
        // health.
        StartLevel(release: true);
        Press("cheat_add_auto");
        Press("cheat_damage_self");
        Assert.Null(Logic.ActiveWeapon);
        Assert.Equal(100, Player.Health);
    }

    [Fact]
    public void FactoryMakesSeededGunsCrossesThemAndExportsJson()
    {
        Start();
        var factory = ResourceLoader.Load<WeaponFactory>("res://resources/WeaponFactory.tres");
        // With a fixed seed, two calls return the same core and damage, so the seed applies to
        // each call.
        factory.UseSeed = true;
        factory.Seed = 7;
        var a = factory.GetRandomWeaponData();
        var b = factory.GetRandomWeaponData();
        Assert.Equal(a.CalculateModifier().Damage, b.CalculateModifier().Damage);
        Assert.Equal(a.CoreType, b.CoreType);
        var child = factory.Crossover(factory.GetAutoGunData(), factory.GetSniperData());
        Assert.Equal(4, child.Parts.Count);

        var models = typeof(WeaponFactory).GetField("PartsModels", BindingFlags.NonPublic | BindingFlags.Instance);
        // Removing every scope model through reflection leaves crossover children without a scope
        // part.
        var noScope = ((Godot.Collections.Array<WeaponPartData>)models.GetValue(factory)).Where(m => m.Joint != WeaponPartData.EWeaponPartJoint.EScope);
        models.SetValue(factory, new Godot.Collections.Array<WeaponPartData>(noScope));
        var scopeless = factory.Crossover(factory.GetRandomGunData(), factory.GetRandomWeaponData());
        Assert.Equal("EButt EMag EBarrel", string.Join(" ", scopeless.Parts.Select(p => p?.Joint)));

        string path = Path.Combine(UserDir, "samples.json");
        factory.CHEAT_ExportSamples(3, path);
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal(3, json.RootElement.GetArrayLength());
        // The first exported sample has the same core type as a, since seed 7 is still set.
        Assert.Equal(a.CoreType.ToString(), json.RootElement[0].GetProperty("core_type").GetString());
    }

    [Fact]
    public void PlayerTakesDamageSignalsHealthAndDeathAndIsKnockedBack()
    {
        StartLevel();
        UntilOnFloor();
        var health = new List<float>();
        int deaths = 0;
        Player.HealthChanged += health.Add;
        Player.Death += () => deaths++;

        // A forward contact pushes the player toward positive Z, and one HealthChanged event
        // reports 70.
        Player.TakeDamage(new DamageInfo { Damage = 30, ContactDir = Vector3.Forward });
        Run("wait 1");
        Assert.Equal(new[] { 70f }, health);
        Assert.True(Player.Velocity.Z > 0);

        // A hit of 70 brings health to exactly 0 and fires Death once.
        Player.TakeDamage(new DamageInfo { Damage = 70, ContactDir = Vector3.Right });
        Assert.Equal(1, deaths);
        Assert.Equal(0, Player.Health);
    }
}
