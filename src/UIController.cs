using Godot;
using System.Collections.Generic;

public partial class UIController : Control
{
	public enum UIState
	{
		kHUD,
		kMainMenu,
		kPauseMenu,
		kSettingsMenu,
		kWeaponPanel
	}

	/// <summary>
	/// Levels open the HUD through GameController; a scene without one, such as the menu level,
	/// sets another start state and the controller opens it on ready.
	/// </summary>
	[Export] public UIState StartState = UIState.kHUD;

	[Export] public Control HUD;
	[Export] public Control MainMenu;
	[Export] public Control PauseMenu;
	[Export] public Control SettingsMenu;
	[Export] public Control WeaponPanel;

	public UIState State { get; private set; } = UIState.kHUD;

	private readonly Stack<UIState> _history = new();
	private bool _panelsInitialized = false;

	public override void _Ready()
	{
		// The UI keeps working while it pauses the rest of the game.
		ProcessMode = ProcessModeEnum.Always;

		if (StartState != UIState.kHUD)
			Init(StartState);
	}

	public void Init(UIState state)
	{
		if (!_panelsInitialized)
		{
			_panelsInitialized = true;
			foreach (var panel in new[] { HUD, MainMenu, PauseMenu, SettingsMenu, WeaponPanel })
				(panel as IUIPanel)?.Init(this);
		}

		_history.Clear();
		Open(state);
	}

	/// <summary>
	/// Every history starts in the HUD, so going back to the HUD ends it.
	/// </summary>
	public void GoTo(UIState state)
	{
		if (state == UIState.kHUD)
			_history.Clear();
		else
			_history.Push(State);
		Open(state);
	}

	/// <summary>
	/// Returns to the state the last GoTo came from; with no history it stays where it is.
	/// </summary>
	public void Back()
	{
		if (_history.Count > 0)
			Open(_history.Pop());
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (State != UIState.kHUD) return;

		if (@event.IsActionPressed("back"))
		{
			GoTo(UIState.kPauseMenu);
			GetViewport().SetInputAsHandled();
		}
		else if (@event.IsActionPressed("weapon_panel"))
		{
			GoTo(UIState.kWeaponPanel);
			GetViewport().SetInputAsHandled();
		}
	}

	private Control GetPanel(UIState state)
	{
		return state switch
		{
			UIState.kHUD          => HUD,
			UIState.kMainMenu     => MainMenu,
			UIState.kPauseMenu    => PauseMenu,
			UIState.kSettingsMenu => SettingsMenu,
			UIState.kWeaponPanel  => WeaponPanel,
			_                     => null
		};
	}

	/// <summary>
	/// Only the state's panel stays visible. The cursor is captured and the game runs in the HUD
	/// alone; every other state shows the cursor and pauses the tree.
	/// </summary>
	private void Open(UIState state)
	{
		State = state;

		foreach (UIState each in System.Enum.GetValues<UIState>())
		{
			var panel = GetPanel(each);
			if (panel != null)
				panel.Visible = each == state;
		}

		bool inHud = state == UIState.kHUD;
		Input.MouseMode = inHud ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
		GetTree().Paused = !inHud;
	}
}
