/*
 * Main-menu panel whose buttons are hooked up in Init: Settings switches the shared UIController
 * to the settings state, Exit quits with code 0, and Start loads the configured start level.
 */
using Godot;

public partial class UIMainMenu : Control, IUIPanel
{
	[Export] private Button StartButton;
	[Export] private Button SettingsButton;
	[Export] private Button ExitButton;

	private UIController _controller;

	public void Init(UIController controller)
	{
		_controller = controller;

		if (StartButton != null) StartButton.Pressed += OnStartButton;
		if (SettingsButton != null) SettingsButton.Pressed += () => _controller.GoTo(UIController.UIState.kSettingsMenu);
		if (ExitButton != null) ExitButton.Pressed += () => _controller.GetTree().Quit(0);
	}

	private void OnStartButton()
	{
		PackedScene start_level = GameManager.Instance.Settings.StartLevel;
		if (start_level == null)
		{
			GD.PrintErr("UIMainMenu::OnStartButton No start level");
			return;
		}

		// Deferred so the scene change runs after the button's signal callback has returned.
		GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToPacked, start_level);
	}
}
