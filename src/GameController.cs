/*
 * Initialises the exported UI controller in HUD state once the node is ready.
 */
using Godot;

public partial class GameController : Node3D
{
	[Export]
	private UIController _UIController;

	public override void _Ready()
	{
		_UIController.Init(UIController.UIState.kHUD);
	}
}
