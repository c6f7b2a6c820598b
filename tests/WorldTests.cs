/*
 * Runs the started level for hundreds of frames and checks world behaviour: robot wandering, saw
 * and laser attacks with their debug lines, part damage and explosion cleanup, the target spawner,
 * the damage dummy's labels, and the trigger area's player events. Teleport places the player at
 * rest, and scene objects are found by name through the host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvsaVik.code.Structure.DataTypes;
using Godot;
using Xunit;

public class WorldTests : TestGame
{
    private void Teleport(Vector3 position)
    {
        Player.Position = position;
        Player.Velocity = Vector3.Zero;
    }

    [Fact]
    public void RobotsWanderChaseSwingShootStopAndExplode()
    {
        StartLevel();
        var saws = Node<RobotNPC>("RobotBothSaws");
        var lasers = Node<RobotNPC>("RobotBothLasers");
        Assert.Equal(saws.dataManager.BothSawStats.Health, saws.RobotHealth);
        Assert.IsType<SawWeapon>(saws.RightArm.CurrentWeapon);
        Assert.IsType<LaserWeapon>(Node<RobotNPC>("RobotSawLaser").LeftArm.CurrentWeapon);
        var holder = new Node3D();
        // BuildRobot is private, so it is invoked by reflection to build an unarmed robot at (−18,
        // 0, 18) inside a holder. Adding the holder must print no errors and leave the robot
        // without a left arm body.
        typeof(LevelScenes).GetMethod("BuildRobot", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { holder, "RobotUnarmed", EEnemyConfigure.None, new Vector3(-18, 0, 18) });
        Assert.Empty(ErrorsOf(() => Host.Tree.CurrentScene.AddChild(holder)));
        Assert.Null(Node<RobotNPC>("RobotUnarmed").leftArmStaticBody);
        holder.QueueFree();
        Run("wait 400");
        Assert.NotEqual(saws.startedPos, saws.Position);
        // Wandering stays within WalkingRadius, with 0.5 of slack.
        Assert.True(saws.Position.DistanceTo(saws.startedPos) <= saws.WalkingRadius + 0.5f);

        Teleport(new Vector3(0, 0.05f, 13));
        Run("wait 300");
        Assert.True(Player.Health < 100);

        Teleport(new Vector3(13, 0.05f, 0));
        // At (13, 0, 0) a laser shot shows as a DebugDraw3D line in the run output. Two frames are
        // spent after moving away, so a line drawn during the move is not counted.
        Assert.Contains("[DebugDraw3D] line", Run("wait 300"));
        Teleport(new Vector3(-5, 0.05f, -5));
        Run("wait 2");
        Assert.DoesNotContain("[DebugDraw3D] line", Run("wait 300"));

        float health = lasers.RobotHealth;
        lasers.headStaticBody.TakeDamage(new DamageInfo { Damage = 10 });
        Assert.Equal(health - 10 * lasers.dataManager.HeadDamageMultiplier, lasers.RobotHealth);
        lasers.bodyStaticBody.TakeDamage(new DamageInfo { Damage = 1000 });
        // One frame later the robot is freed and an explosion is a direct child of the scene; 200
        // more frames remove it.
        Run("wait 1");
        Assert.False(GodotObject.IsInstanceValid(lasers));
        Assert.Contains(Host.Tree.CurrentScene.GetChildren(), n => n is UsualRobotExplosion);
        Run("wait 200");
        Assert.DoesNotContain(Host.Tree.CurrentScene.GetChildren(), n => n is UsualRobotExplosion);
    }

    [Fact]
    public void SpawnerKeepsItsTargetsInItsBoxAndReplacesAHitOne()
    {
        StartLevel();
        var spawner = Node<Spawner>("Spawner");
        // Targets queued for deletion are excluded, so a destroyed target drops out before it is
        // freed.
        List<Target> Targets() => spawner.GetChildren().OfType<Target>().Where(t => !t.IsQueuedForDeletion()).ToList();
        Aabb Box() => new Aabb(spawner.Position + spawner.SpawnerAabb.Position, spawner.SpawnerAabb.Size);
        Assert.Equal(5, Targets().Count);
        Assert.All(Targets(), t => Assert.True(Box().HasPoint(t.GlobalPosition)));

        // The spawner is moved before the hit, so the replacement must be placed in the box at its
        // new position.
        spawner.Position = new Vector3(20, 0, 0);
        var hit = Targets()[0];
        hit.TakeDamage(new DamageInfo { Damage = 1 });
        hit.TakeDamage(new DamageInfo { Damage = 1 });
        Run("wait 1");
        Assert.Equal(5, Targets().Count);
        Assert.DoesNotContain(hit, Targets());
        Assert.True(Box().HasPoint(Targets().Last().GlobalPosition));
    }

    [Fact]
    public void DummyAddsUpHitsThenShowsARisingFadingNumber()
    {
        StartLevel();
        List<Label3D> Labels() => Host.Tree.CurrentScene.GetChildren().OfType<Label3D>().ToList();
        Node<DamageAccumulator>("Dummy/Body").TakeDamage(new DamageInfo { Damage = 5 });
        Run("wait 2");
        // This 7.5 on the body, two frames after the 5, adds up to 12.5, kept apart from the
        // head's 30.
        Node<DamageAccumulator>("Dummy/Body").TakeDamage(new DamageInfo { Damage = 7.5f });
        Node<DamageAccumulator>("Dummy/Head").TakeDamage(new DamageInfo { Damage = 30 });
        Run("wait 3");
        // No label shows five frames after the last hit; both labels appear by frame eight.
        Assert.Empty(Labels());
        Run("wait 3");
        var labels = Labels();
        // Sorting by length puts −12.5 before −30. The body total is red and the head's is gold,
        // and alpha is ignored because the labels fade.
        Assert.Equal(new[] { $"-{12.5f:0.#}", "-30" }, labels.Select(l => l.Text).OrderBy(t => t.Length).Reverse());
        Assert.Equal(Colors.Red, labels.Single(l => l.Text == "-30" == false).Modulate with { A = 1 });
        Assert.Equal(Colors.Gold, labels.Single(l => l.Text == "-30").Modulate with { A = 1 });

        float anchor = Node<Node3D>("Dummy/TextAnchor").GlobalPosition.Y;
        Run("wait 40");
        // After 40 frames the label has risen more than 1 above the anchor and partly faded; by 80
        // frames it is gone.
        Assert.True(labels[0].GlobalPosition.Y > anchor + 1);
        Assert.True(labels[0].Modulate.A < 1);
        Run("wait 40");
        Assert.Empty(Labels());
    }

    [Fact]
    public void AITriggerAreaTellsWhenOnlyThePlayerEntersAndLeaves()
    {
        StartLevel();
        var area = Node<AITriggerArea>("AITriggerArea");
        var events = new List<string>();
        area.PlayerEntered += p => events.Add("in " + p.Name);
        area.PlayerExited += p => events.Add("out " + p.Name);
        var crate = new StaticBody3D { Name = "Crate", Position = area.Position + new Vector3(1.5f, 0, 0) };
        crate.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Vector3.One } });
        // A crate inside the area counts as a target but fires no player event.
        Host.Tree.CurrentScene.AddChild(crate);
        Run("wait 2");
        Assert.Empty(events);
        Assert.True(area.HasTargets());
        Assert.False(area.HasPlayer());

        Run("press move_backward", "wait 60");
        Assert.Equal(new[] { "in Player" }, events);
        Assert.Same(Player, area.GetPlayer());
        // 180 more frames of backing away carry the player out, giving exactly one exit after the
        // entry.
        Run("wait 180", "release move_backward");
        Assert.Equal(new[] { "in Player", "out Player" }, events);
    }
}
