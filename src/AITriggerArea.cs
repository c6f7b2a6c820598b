/*
 * Re-emits the area's body entry and exit events as typed signals, but only for Player bodies, and
 * lets other code poll which bodies overlap it right now.
 */
using Godot;

public partial class AITriggerArea : Area3D
{
	private bool _debug = false;

	[Signal] public delegate void PlayerEnteredEventHandler(Player body);
	[Signal] public delegate void PlayerExitedEventHandler(Player body);
	
	public override void _Ready()
	{
		// Without these subscriptions, the area never emits PlayerEntered or PlayerExited.
		BodyEntered += OnBodyEntered;
		BodyExited += OnBodyExited;
	}
	
	private void OnBodyEntered(Node3D body)
	{
		if (_debug)
			GD.Print($"Объект вошёл: {body.Name}");

		// Bodies that are not a Player are dropped, so listeners only ever receive players.
		if (body is Player player)
		{
			EmitSignal(SignalName.PlayerEntered, body);
			ProcessEnteredTarget(player);
		}
	}
	
	private void OnBodyExited(Node3D body)
	{
		if (_debug)
			GD.Print($"Объект вышел: {body.Name}");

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
		// Counts any overlapping body, Player or not, and returns false when nothing overlaps.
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
				// Returns the first Player in overlap order, or null below when no Player
				// overlaps.
				return body as Player;
			}
		}
		return null;
	}
}
