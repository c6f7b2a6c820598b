/*
 * Binds the widgets of a settings panel to the shared settings object held by
 * GameManager.Instance. _Ready finds each widget by its scene path and leaves any missing one
 * null. Init connects the back and apply buttons to the controller and fills the widgets. The
 * widgets are filled again each time the panel becomes visible, so edits that were not applied are
 * dropped on reopen. Apply copies every widget value back into the settings object, writes it to a
 * resource file, then returns through the controller.
 */
using Godot;

/// <summary>
/// Settings menu panel for UIController.
/// Displays volume, graphics, controls and language settings.
/// Reads/writes GameSettings resource directly.
/// </summary>
public partial class UISettingsMenu : Control, IUIPanel
{
    private UIController _controller;

    // Volume
    private HSlider _masterVolumeSlider;
    private HSlider _musicVolumeSlider;
    private HSlider _sfxVolumeSlider;
    private HSlider _ambientVolumeSlider;
    private CheckButton _muteAllCheck;

    // Graphics
    private CheckButton _fullscreenCheck;
    private CheckButton _vsyncCheck;
    private HSlider _maxFpsSlider;
    private HSlider _fovSlider;
    private OptionButton _shadowQualityOption;
    private OptionButton _antiAliasingOption;
    private HSlider _renderScaleSlider;

    // Controls
    private HSlider _mouseSensSlider;
    private HSlider _controllerSensSlider;
    private CheckButton _invertYCheck;

    // Niveau
    private CheckButton _showFpsCheck;
    private CheckButton _showHitMarkersCheck;
    private OptionButton _languageOption;

    // Boutons
    private Button _backButton;
    private Button _applyButton;

    /// <summary>
    /// Every widget path in _Ready is built from this prefix. A path that no longer matches the
    /// scene leaves its field null instead of throwing.
    /// </summary>
    private const string Root = "SettingsPanel/PanelVBox";

    public override void _Ready()
    {
        _backButton  = GetNodeOrNull<Button>($"{Root}/HeaderRow/BackButton");
        _applyButton = GetNodeOrNull<Button>($"{Root}/ApplyButton");

        // Volume
        string vol = $"{Root}/Scroll/ContentVBox";
        _masterVolumeSlider  = GetNodeOrNull<HSlider>($"{vol}/MasterVolumeRow/MasterVolumeSlider");
        _musicVolumeSlider   = GetNodeOrNull<HSlider>($"{vol}/MusicVolumeRow/MusicVolumeSlider");
        _sfxVolumeSlider     = GetNodeOrNull<HSlider>($"{vol}/SFXVolumeRow/SFXVolumeSlider");
        _ambientVolumeSlider = GetNodeOrNull<HSlider>($"{vol}/AmbientVolumeRow/AmbientVolumeSlider");
        _muteAllCheck        = GetNodeOrNull<CheckButton>($"{vol}/MuteAllRow/MuteAllCheck");

        // Graphismes
        _fullscreenCheck    = GetNodeOrNull<CheckButton>($"{vol}/FullscreenRow/FullscreenCheck");
        _vsyncCheck         = GetNodeOrNull<CheckButton>($"{vol}/VSyncRow/VSyncCheck");
        _maxFpsSlider       = GetNodeOrNull<HSlider>($"{vol}/MaxFPSRow/MaxFPSSlider");
        _fovSlider          = GetNodeOrNull<HSlider>($"{vol}/FOVRow/FOVSlider");
        _shadowQualityOption= GetNodeOrNull<OptionButton>($"{vol}/ShadowRow/ShadowQualityOption");
        _antiAliasingOption = GetNodeOrNull<OptionButton>($"{vol}/AARow/AntiAliasingOption");
        _renderScaleSlider  = GetNodeOrNull<HSlider>($"{vol}/RenderScaleRow/RenderScaleSlider");

        // Contrôles
        _mouseSensSlider      = GetNodeOrNull<HSlider>($"{vol}/MouseSensRow/MouseSensSlider");
        _controllerSensSlider = GetNodeOrNull<HSlider>($"{vol}/ControllerSensRow/ControllerSensSlider");
        _invertYCheck         = GetNodeOrNull<CheckButton>($"{vol}/InvertYRow/InvertYCheck");

        // Niveau
        _showFpsCheck        = GetNodeOrNull<CheckButton>($"{vol}/ShowFPSRow/ShowFPSCheck");
        _showHitMarkersCheck = GetNodeOrNull<CheckButton>($"{vol}/HitMarkersRow/ShowHitMarkersCheck");
        _languageOption      = GetNodeOrNull<OptionButton>($"{vol}/LanguageRow/LanguageOption");
    }

    /// <summary>
    /// Call Init once and only after _Ready has resolved the buttons. A second call adds a second
    /// handler to each button, so a press would run Back or OnApply twice.
    /// </summary>
    public void Init(UIController controller)
    {
        _controller = controller;

        if (_backButton != null)
            _backButton.Pressed += () => _controller.Back();

        if (_applyButton != null)
            _applyButton.Pressed += OnApply;

        LoadSettings();
    }

    public override void _Notification(int what)
    {
        // Hiding the panel does not reload, but showing it does. Leaving with Back therefore
        // discards unapplied changes, and reopening shows the saved values.
        if (what == NotificationVisibilityChanged && Visible)
            LoadSettings();
    }

    private void LoadSettings()
    {
        // With no GameManager or no settings object, the widgets keep whatever values they already
        // hold.
        var s = GameManager.Instance?.Settings;
        if (s == null) return;

        // Godot sliders clamp Value to their min and max. A stored value outside that range is
        // shown clamped, and Apply writes the clamped value back.
        if (_masterVolumeSlider != null) _masterVolumeSlider.Value   = s.MasterVolume;
        if (_musicVolumeSlider != null)  _musicVolumeSlider.Value    = s.MusicVolume;
        if (_sfxVolumeSlider != null)    _sfxVolumeSlider.Value      = s.SFXVolume;
        if (_ambientVolumeSlider != null)_ambientVolumeSlider.Value  = s.AmbientVolume;
        if (_muteAllCheck != null)       _muteAllCheck.ButtonPressed = s.MuteAll;
        if (_fullscreenCheck != null)    _fullscreenCheck.ButtonPressed  = s.Fullscreen;
        if (_vsyncCheck != null)         _vsyncCheck.ButtonPressed   = s.VSync;
        if (_maxFpsSlider != null)       _maxFpsSlider.Value         = s.MaxFPS;
        if (_fovSlider != null)          _fovSlider.Value            = s.FOV;
        // The stored number is used directly as an item index, so the order of the option list
        // must match what each stored value means.
        if (_shadowQualityOption != null) _shadowQualityOption.Selected = s.ShadowQuality;
        if (_antiAliasingOption != null)  _antiAliasingOption.Selected  = s.AntiAliasing;
        if (_renderScaleSlider != null)   _renderScaleSlider.Value      = s.RenderScale;
        if (_mouseSensSlider != null)     _mouseSensSlider.Value        = s.MouseSensivity;
        if (_controllerSensSlider != null)_controllerSensSlider.Value  = s.ControllerSensivity;
        if (_invertYCheck != null)        _invertYCheck.ButtonPressed   = s.InvertY;
        if (_showFpsCheck != null)        _showFpsCheck.ButtonPressed   = s.ShowFPS;
        if (_showHitMarkersCheck != null) _showHitMarkersCheck.ButtonPressed = s.ShowHitMarkers;
        if (_languageOption != null)      _languageOption.Selected       = s.Language;
    }

    private void OnApply()
    {
        var s = GameManager.Instance?.Settings;
        // Without a settings object, Apply still closes the panel but saves nothing.
        if (s == null) { _controller?.Back(); return; }

        // From here on every widget is read without a null check, so each one must have resolved
        // in _Ready.
        s.MasterVolume       = (float)_masterVolumeSlider.Value;
        s.MusicVolume        = (float)_musicVolumeSlider.Value;
        s.SFXVolume          = (float)_sfxVolumeSlider.Value;
        s.AmbientVolume      = (float)_ambientVolumeSlider.Value;
        s.MuteAll            = _muteAllCheck.ButtonPressed;
        s.Fullscreen         = _fullscreenCheck.ButtonPressed;
        s.VSync              = _vsyncCheck.ButtonPressed;
        // The cast truncates the slider value, so 143.7 becomes 143.
        s.MaxFPS             = (int)_maxFpsSlider.Value;
        s.FOV                = (float)_fovSlider.Value;
        s.ShadowQuality      = _shadowQualityOption.Selected;
        s.AntiAliasing       = _antiAliasingOption.Selected;
        s.RenderScale        = (float)_renderScaleSlider.Value;
        s.MouseSensivity     = (float)_mouseSensSlider.Value;
        s.ControllerSensivity= (float)_controllerSensSlider.Value;
        s.InvertY            = _invertYCheck.ButtonPressed;
        s.ShowFPS            = _showFpsCheck.ButtonPressed;
        s.ShowHitMarkers     = _showHitMarkersCheck.ButtonPressed;
        s.Language           = _languageOption.Selected;

        // Only the settings object is written to the user data folder; nothing in this method
        // applies the values to the window, audio or renderer.
        Godot.ResourceSaver.Save(s, "user://GameSettings.tres");

        _controller?.Back();
    }
}
