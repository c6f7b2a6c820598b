/*
 * Loads the game settings at startup and exposes this node through a static instance. The project
 * resource gives the defaults, and a user resource, if one exists, replaces them. If neither
 * loads, it logs an error and stops before any scene change or keybinding load.
 */
using Godot;

public partial class GameManager : Node
{
	[Export]
	public GameSettings Settings {get;private set;}

	public static GameManager Instance {get;private set;}

	private const string ProjectSavePath = "res://GameSettings.tres";

	private const string UserSavePath = "user://GameSettings.tres";

	public override void _Ready()
	{
		Instance = this;

		// Set defaults
		if (ResourceLoader.Exists(ProjectSavePath)) Settings = ResourceLoader.Load<GameSettings>(ProjectSavePath, cacheMode: ResourceLoader.CacheMode.Reuse);
		// This is loaded second, so a saved user file wins over the project default.
		if (ResourceLoader.Exists(UserSavePath)) Settings = ResourceLoader.Load<GameSettings>(UserSavePath, cacheMode: ResourceLoader.CacheMode.Reuse);

		// Quit if we couldn't load the settings
		if (Settings == null)
		{
			GD.PrintErr("FAILED TO LOAD GAME SETTINGS");
			return;
		}

		// Debug builds stay in the current scene unless Simulate is set. The change is deferred so
		// the tree isn't swapped while nodes are still being readied.
		if(Settings.Simulate || !OS.IsDebugBuild())
			GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToPacked, Settings.MenuLevel);
		
		KeybindingManager.Load();
	}
}
