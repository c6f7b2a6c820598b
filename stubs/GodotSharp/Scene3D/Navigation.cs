// Stands in for Godot's 3D navigation: an agent that walks in a straight line to its target, and a map query that returns the point.
namespace Godot;

public partial class NavigationAgent3D : Node
{
    public Vector3 TargetPosition { get; set; }
    public float TargetDesiredDistance { get; set; } = 1;

    public Vector3 GetNextPathPosition() => TargetPosition;

    public bool IsNavigationFinished() =>
        GetParent() is not Node3D body || body.GlobalPosition.DistanceTo(TargetPosition) <= TargetDesiredDistance;

    public Rid GetNavigationMap() => IsInsideTree() ? GetTree().Root.World.NavigationMap : new Rid();
}

public static partial class NavigationServer3D
{
    public static Vector3 MapGetClosestPoint(Rid map, Vector3 toPoint) => toPoint;
}
