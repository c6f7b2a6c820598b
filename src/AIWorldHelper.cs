/*
 * Forwards entry and exit of Player bodies as typed signals and answers queries about the bodies
 * currently inside the area.
 */
using Godot;

public partial class AIWorldHelper : Area3D
{
	[Signal]
	public delegate void PlayerEnteredEventHandler(Player body);
	[Signal]
	public delegate void PlayerExitedEventHandler(Player body);

	public override void _Ready()
	{
		BodyEntered += OnBodyEntered;
		BodyExited += OnBodyExited;
	}

	public override void _PhysicsProcess(double delta)
	{
		// Only calls the base method, so this adds no behaviour to each physics step.
		base._PhysicsProcess(delta);
	}

	private void OnBodyEntered(Node3D body)
	{
		// Other bodies pass through silently and raise no signal.
		if (body is Player player)
		{
			EmitSignal(SignalName.PlayerEntered, body);
			ProcessEnteredTarget(player);
		}
	}
	
	private void OnBodyExited(Node3D body)
	{
		if (body is Player player)
		{
			EmitSignal(SignalName.PlayerExited, body);
			ProcessExitedTarget(player);
		}
	}
	
	private void ProcessEnteredTarget(CharacterBody3D target)
	{

	}

	private void ProcessExitedTarget(CharacterBody3D target)
	{

	}
	
	public bool HasTargets()
	{
		var bodies = GetOverlappingBodies();
		// Any overlapping body counts, including bodies that are not a Player.
		return bodies.Count > 0;
	}
	
	public bool HasPlayer()
	{
		var bodies = GetOverlappingBodies();
		foreach (var body in bodies)
		{
			if (body is Player)
			{
				return true;
			}
		}
		return false;
	}
	
	public Godot.Collections.Array<Node3D> GetTargets()
	{
		return GetOverlappingBodies();
	}

	public Player GetPlayer()
	{
		var bodies = GetOverlappingBodies();
		foreach (var body in bodies)
		{
			if (body is Player)
			{
				// With several players inside, the overlap order decides which one is returned.
				return body as Player;
			}
		}
		return null;
	}
}
