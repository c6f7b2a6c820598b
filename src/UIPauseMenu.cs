/*
 * Pause-menu panel whose buttons are hooked up in Init: Continue returns the UIController to the
 * HUD state, Settings opens settings, and Main Menu loads the configured menu scene.
 */
using Godot;

public partial class UIPauseMenu : Control, IUIPanel
{
	[Export] public Button Continue;
	[Export] public Button Settings;
	[Export] public Button MainMenu;
	private UIController _controller;

	public void Init(UIController controller)
	{
		_controller = controller;
		// All three exported buttons must be assigned before Init, because these lines do not
		// check for null.
		Continue.Pressed += () => _controller.GoTo(UIController.UIState.kHUD);
		Settings.Pressed += () => _controller.GoTo(UIController.UIState.kSettingsMenu);
		MainMenu.Pressed += OnMainMenuPressed;
	}

	private void OnMainMenuPressed()
	{
		var menu_level = GameManager.Instance.Settings.MenuLevel;
		if (menu_level == null)
		{
			GD.PrintErr("UIPauseMenu::OnMainMenuPressed: MainMenu level is null");
			return;
		}
		
		GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToPacked, menu_level);
	}
}
