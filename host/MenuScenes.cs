// Example host scenes: the menu level and the UI part of the start level, built in code as the engine's .tscn would.
using System.Globalization;
using Godot;

/// <summary>
/// Builds the two UI level scenes in code. Panels are added hidden, and UIController later shows
/// one at a time.
/// </summary>
public static class MenuScenes
{
    /// <summary>
    /// Each entry is Row/Control followed by optional comma-separated arguments: min, max and step
    /// for a slider, item labels for an option, and nothing for a check. Example: FOVRow/FOVSlider
    /// 60,120,1 makes a slider from 60 to 120 in steps of 1.
    /// </summary>
    private static readonly string[] SettingsRows =
    {
        "MasterVolumeRow/MasterVolumeSlider 0,1,0.01", "MusicVolumeRow/MusicVolumeSlider 0,1,0.01",
        "SFXVolumeRow/SFXVolumeSlider 0,1,0.01", "AmbientVolumeRow/AmbientVolumeSlider 0,1,0.01",
        "MuteAllRow/MuteAllCheck", "FullscreenRow/FullscreenCheck", "VSyncRow/VSyncCheck",
        "MaxFPSRow/MaxFPSSlider 30,360,1", "FOVRow/FOVSlider 60,120,1",
        "ShadowRow/ShadowQualityOption Low,Medium,High,Ultra", "AARow/AntiAliasingOption Disabled,FXAA,TAA",
        "RenderScaleRow/RenderScaleSlider 0.5,2,0.1", "MouseSensRow/MouseSensSlider 0.01,1,0.01",
        "ControllerSensRow/ControllerSensSlider 0.01,1,0.01", "InvertYRow/InvertYCheck",
        "ShowFPSRow/ShowFPSCheck", "HitMarkersRow/ShowHitMarkersCheck", "LanguageRow/LanguageOption en,ru"
    };

    public static void Register()
    {
        PackedScene.Register("res://levels/MainMenu.tscn", BuildMenu);
        PackedScene.Register("res://levels/Level.tscn", BuildLevel);
    }

    private static Node BuildMenu()
    {
        var root = new Control { Name = "MainMenu" };
        var ui = Add(root, new UIController { Name = "UI", StartState = UIController.UIState.kMainMenu });
        var menu = Panel(ui, new UIMainMenu { Name = "MainMenu" });
        foreach (string name in new[] { "StartButton", "SettingsButton", "ExitButton" })
            menu.Set(name, Add(menu, new Button { Name = name, Text = name[..^6] }));
        ui.MainMenu = menu;
        ui.SettingsMenu = BuildSettings(ui);
        return root;
    }

    public static Node BuildLevel()
    {
        var root = new GameLogic { Name = "Level" };
        // StartState kHUD means UIController's _Ready makes no Init call here.
        var ui = Add(root, new UIController { Name = "UI", StartState = UIController.UIState.kHUD });
        ui.HUD = Panel(ui, new Control { Name = "HUD" });
        var pause = Panel(ui, new UIPauseMenu { Name = "PauseMenu" });
        pause.Continue = Add(pause, new Button { Name = "Continue", Text = "Continue" });
        pause.Settings = Add(pause, new Button { Name = "Settings", Text = "Settings" });
        pause.MainMenu = Add(pause, new Button { Name = "MainMenu", Text = "Main Menu" });
        ui.PauseMenu = pause;
        ui.SettingsMenu = BuildSettings(ui);
        var weapon = Panel(ui, new UIWeaponPanel { Name = "WeaponPanel" });
        // Path creates the missing WeaponCard and WeaponInfo containers on the way down.
        var info = Path(weapon, "WeaponCard/WeaponInfo");
        Add(info, new Label { Name = "WeaponTitle" });
        Add(info, new Label { Name = "WeaponDesc2" });
        var stat = Add(info, new Control { Name = "WeaponStat" });
        // Label5 through Label10, six labels in all.
        for (int i = 5; i <= 10; i++)
            Add(stat, new Label { Name = $"Label{i}" });
        Add(weapon, new Control { Name = "WeaponPreview" });
        ui.WeaponPanel = weapon;
        var game = Add(root, new GameController { Name = "GameController" });
        game.Set("_UIController", ui);
        // The 3D content goes under the same GameLogic root, after the UI.
        LevelScenes.AddContent(root);
        return root;
    }

    /// <summary>
    /// Builds the same settings tree for both levels: a back button in the header row, an Apply
    /// button, and one control per SettingsRows entry under the scroll container.
    /// </summary>
    private static UISettingsMenu BuildSettings(UIController ui)
    {
        var menu = Panel(ui, new UISettingsMenu { Name = "SettingsMenu" });
        var box = Path(menu, "SettingsPanel/PanelVBox");
        Add(Path(box, "HeaderRow"), new Button { Name = "BackButton", Text = "Back" });
        Add(box, new Button { Name = "ApplyButton", Text = "Apply" });
        var content = Path(box, "Scroll/ContentVBox");
        foreach (string spec in SettingsRows)
        {
            string[] parts = spec.Split(' ');
            string[] names = parts[0].Split('/');
            // A row container is created by Path the first time its name appears.
            var row = Path(content, names[0]);
            string[] args = parts.Length > 1 ? parts[1].Split(',') : null;
            // The name's suffix decides the control. Check gives a CheckButton, Option an
            // OptionButton filled with the arguments, and anything else an HSlider, which needs
            // three numeric arguments.
            if (names[1].EndsWith("Check"))
                Add(row, new CheckButton { Name = names[1] });
            else if (names[1].EndsWith("Option"))
            {
                var option = Add(row, new OptionButton { Name = names[1] });
                foreach (string item in args)
                    option.AddItem(item);
            }
            else
                Add(row, new HSlider
                {
                    Name = names[1], MinValue = Num(args[0]), MaxValue = Num(args[1]), Step = Num(args[2])
                });
        }
        return menu;
    }

    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Hides the panel before adding it, so no panel shows until UIController opens one.
    /// </summary>
    private static T Panel<T>(Node parent, T panel) where T : Control
    {
        panel.Visible = false;
        return Add(parent, panel);
    }

    /// <summary>
    /// Walks the path one name at a time, reusing a child of that name or adding a new Control, and
    /// returns the last node, cast to Control.
    /// </summary>
    private static Control Path(Node parent, string path)
    {
        foreach (string name in path.Split('/'))
            parent = parent.GetNodeOrNull(name) ?? Add(parent, new Control { Name = name });
        return (Control)parent;
    }

    /// <summary>
    /// Adds and returns the child typed; unlike LevelScenes.Add it sets no name or position, so
    /// callers name nodes in their initializers.
    /// </summary>
    private static T Add<T>(Node parent, T child) where T : Node
    {
        parent.AddChild(child);
        return child;
    }
}
