/*
 * Captures the mouse when ready; unhandled input is currently ignored.
 */
using Godot;
using Godot.Collections;

public partial class GameLogic : Node3D
{
	public override void _Ready()
	{
		Input.MouseMode = Input.MouseModeEnum.Captured;
	}
	public override void _UnhandledInput(InputEvent @event)
	{
	}
}
