/*
 * Launches a rigid body and frees it once its animation finishes.
 */
using Godot;

public partial class Shell : RigidBody3D
{
	[Export] private AnimationPlayer Player;

	public void Init(Vector3 direction, float force)
	{
		GD.Print("INIT");

		// Negated, so the body travels opposite to the given direction.
		ApplyCentralImpulse(force * -direction);

		Player.AnimationFinished += OnAnimFinish;

		Player.Play("heat");
	}

	public void OnAnimFinish(StringName animName)
	{
		QueueFree();
	}

	public override void _Ready()
	{
	}

	public override void _Process(double delta)
	{
	}
}
