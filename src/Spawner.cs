/*
 * Spawns targets at random points inside a box offset by the spawner's position, and spawns one
 * more each time a target reports a hit. As a tool script it also runs in the editor, where it
 * outlines that box every frame.
 */
using Godot;

[Tool]
public partial class Spawner : Node3D
{
    [Export] public Aabb SpawnerAabb
    {
        get => _spawnerAabb;
        set
        {
            _spawnerAabb = value;
        }
    }

    private Aabb _spawnerAabb;
    [Export] private PackedScene _targetScene;
    /// <summary>
    /// Number of targets spawned in _Ready; zero spawns none.
    /// </summary>
    [Export] private uint _targetsCount = 0;

    public override void _Ready()
    {
        for (int i = 0; i < _targetsCount; i++)
        {
            Target target = SpawnTarget();
            target.Hit += OnTargetHit;
        }
    }

    public override void _Process(double delta)
    {
        DebugPass();
    }

    private Target SpawnTarget()
    {
        System.Func<Aabb, Vector3, Vector3> getRandomPos = (aabb, pos) =>
        {
            var randomNumberGenerator = new RandomNumberGenerator();

            // For example, a box at (0,0,0) of size (2,2,2) with the spawner at (5,0,0) gives x
            // between 5 and 7.
            var min = aabb.Position + pos;
            var max = min + aabb.Size;

            return new Vector3(
                x: randomNumberGenerator.RandfRange(min.X, max.X),
                y: randomNumberGenerator.RandfRange(min.Y, max.Y),
                z: randomNumberGenerator.RandfRange(min.Z, max.Z)
            );
        };

        var target = _targetScene.Instantiate<Target>();
        // Added to the tree first, because setting GlobalPosition needs the node to be inside the
        // tree.
        AddChild(target);

        // The box is offset by the spawner's position and placed in the level's space, where
        // DebugPass outlines it.
        target.GlobalPosition = getRandomPos(_spawnerAabb, this.Position);

        return target;
    }

    private void OnTargetHit()
    {
        Target target = SpawnTarget();
        // The new target is subscribed the same way, so hits keep spawning targets.
        target.Hit += OnTargetHit;
    }

    private void DebugPass()
    {
        if (Engine.IsEditorHint())
        {
            using var debugCfg = DebugDraw3D.GetConfig();
            if (debugCfg != null)
            {
                // Uses the same offset as SpawnTarget, so the outline matches the spawn region.
                var aabb = new Aabb(Position + _spawnerAabb.Position, _spawnerAabb.Size);
                DebugDraw3D.DrawAabb(aabb);
            }
        }
    }
}
