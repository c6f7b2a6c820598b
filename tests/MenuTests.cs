/*
 * Drives start-up, the main, settings and pause menus, and key bindings through the host's click
 * and set commands. It checks the resulting scene, UI state, pause flag, mouse mode and the files
 * in this test's user folder. A second Start within one test reuses that folder, so saved settings
 * and bindings are read back.
 */
using System.IO;
using Godot;
using Xunit;

public class MenuTests : TestGame
{
    private string FakeProject(string mainScene, bool withSettings)
    {
        string res = Directory.CreateTempSubdirectory("game-res-").FullName;
        File.WriteAllText(Path.Combine(res, "project.godot"), File.ReadAllText(ProjectSettings.GlobalizePath("res://project.godot"))
            .Replace("res://levels/MainMenu.tscn", mainScene));
        Directory.CreateSymbolicLink(Path.Combine(res, "resources"), ProjectSettings.GlobalizePath("res://resources"));
        if (withSettings)
            File.Copy(ProjectSettings.GlobalizePath("res://GameSettings.tres"), Path.Combine(res, "GameSettings.tres"));
        return res;
    }

    [Fact]
    public void StartUpLoadsSettingsAndOpensTheMenuLevelInReleaseOrSimulate()
    {
        // A plain start follows the swapped main scene and reads the settings copied into the fake
        // folder.
        ProjectSettings.ResPath = FakeProject("res://levels/Level.tscn", true);
        Start();
        Assert.Equal("Level", Host.Tree.CurrentScene.Name.ToString());
        Assert.Equal(0.1f, GameManager.Instance.Settings.MouseSensivity);

        // A release start opens MainMenu whatever the main scene is.
        Start(release: true);
        Assert.Equal("MainMenu", Host.Tree.CurrentScene.Name.ToString());

        // User settings with Simulate set make a plain start open MainMenu too, and their 0.5
        // replaces the 0.1 from res.
        GameManager.Instance.Settings.Simulate = true;
        GameManager.Instance.Settings.MouseSensivity = 0.5f;
        ResourceSaver.Save(GameManager.Instance.Settings, "user://GameSettings.tres");
        Start();
        Assert.Equal("MainMenu", Host.Tree.CurrentScene.Name.ToString());
        Assert.Equal(0.5f, GameManager.Instance.Settings.MouseSensivity);
    }

    [Fact]
    public void StartUpWithoutSettingsReportsTheFailure()
    {
        ProjectSettings.ResPath = FakeProject("res://levels/MainMenu.tscn", false);
        // Start-up must report the missing settings on standard error without throwing, since
        // ErrorsOf passes exceptions on to the caller.
        Assert.Contains("FAILED TO LOAD GAME SETTINGS", ErrorsOf(() => Start()));
        Assert.Null(GameManager.Instance.Settings);
    }

    [Fact]
    public void MainMenuButtonsOpenSettingsTheLevelAndQuit()
    {
        Start();
        Run("click SettingsButton");
        Assert.Equal(UIController.UIState.kSettingsMenu, UI.State);
        Assert.True(UI.SettingsMenu.Visible);
        Assert.False(UI.MainMenu.Visible);

        // BackButton returns to the main menu, where StartButton loads Level.
        Run("click BackButton", "click StartButton");
        Assert.Equal("Level", Host.Tree.CurrentScene.Name.ToString());

        // A new start is needed because the level has replaced the menu scene.
        Start();
        Run("click ExitButton");
        Assert.True(Host.Finished);
    }

    [Fact]
    public void SettingsApplySavesAndAreShownAgainOnTheNextStart()
    {
        Start();
        Run("click SettingsButton");
        var fov = Node<HSlider>("FOVSlider");
        Assert.Equal(90, fov.Value);

        // Apply commits all three controls, returns to the main menu and writes the settings file
        // into the user folder.
        Run("set FOVSlider Value 100", "set MuteAllCheck ButtonPressed true", "set LanguageOption Selected 0", "click ApplyButton");
        Assert.Equal(UIController.UIState.kMainMenu, UI.State);
        Assert.Equal(100f, GameManager.Instance.Settings.FOV);
        Assert.True(File.Exists(Path.Combine(UserDir, "GameSettings.tres")));

        Start();
        Run("click SettingsButton");
        Assert.Equal(100, Node<HSlider>("FOVSlider").Value);
        Assert.True(Node<CheckButton>("MuteAllCheck").ButtonPressed);
        Assert.Equal(0, Node<OptionButton>("LanguageOption").Selected);

        // Back drops the unapplied slider change, so the live value stays at 100.
        Run("set FOVSlider Value 70", "click BackButton");
        Assert.Equal(100f, GameManager.Instance.Settings.FOV);
    }

    [Fact]
    public void LevelStartsInTheHudAndThePauseMenuPausesIt()
    {
        Start();
        Run("click StartButton");
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
        Assert.Equal(UIController.UIState.kHUD, UI.State);
        Assert.False(Host.Tree.Paused);

        // Back is pressed and released to open the pause menu; Continue then reverses both the
        // pause and the mouse release.
        Run("press back", "release back");
        Assert.Equal(UIController.UIState.kPauseMenu, UI.State);
        Assert.True(Host.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);

        Run("click Continue");
        Assert.False(Host.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);

        Run("press back", "release back", "click Settings");
        Assert.Equal(UIController.UIState.kSettingsMenu, UI.State);
        Run("click BackButton");
        Assert.Equal(UIController.UIState.kPauseMenu, UI.State);

        Run("click MainMenu");
        Assert.Equal("MainMenu", Host.Tree.CurrentScene.Name.ToString());
    }

    [Fact]
    public void KeyBindingsAreSavedAndLoadedBack()
    {
        Start();
        // The fresh user folder has no bindings file, and loading then keeps the single default
        // jump event.
        Assert.Equal(Error.FileNotFound, new ConfigFile().Load("user://keybindings.cfg"));
        KeybindingManager.Load();
        Assert.Single(InputMap.ActionGetEvents("jump"));

        KeybindingManager.Save();
        var saved = new ConfigFile();
        Assert.Equal(Error.Ok, saved.Load("user://keybindings.cfg"));
        Assert.Contains("jump", saved.GetSections());
        // Built-in ui_ actions are left out of the saved file.
        Assert.DoesNotContain(saved.GetSections(), s => s.StartsWith("ui_"));

        // The file still holds the jump binding saved above, so Load must replace these two live
        // keys with it and skip the unknown section.
        InputMap.ActionEraseEvents("jump");
        InputMap.ActionAddEvent("jump", new InputEventKey { PhysicalKeycode = Key.J });
        InputMap.ActionAddEvent("jump", new InputEventKey { PhysicalKeycode = Key.K });
        saved.SetValue("no_such_action", "0", new InputEventKey { PhysicalKeycode = Key.Q });
        saved.Save("user://keybindings.cfg");

        KeybindingManager.Load();
        var jump = InputMap.ActionGetEvents("jump");
        Assert.Single(jump);
        Assert.Equal(Key.Space, ((InputEventKey)jump[0]).PhysicalKeycode);
        Assert.False(InputMap.HasAction("no_such_action"));
    }
}
