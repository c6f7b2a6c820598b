/*
 * Displays the player's active weapon stats and goes back on the back action. _Ready finds the
 * labels and adds a preview TextureRect; Init and each time the panel becomes visible link it to
 * the player's WeaponLogic, whose WeaponChanged events rewrite the title, fire mode, preview and
 * stat texts.
 */
using Godot;

public partial class UIWeaponPanel : Control, IUIPanel
{
    // Ссылки на ноды
    private UIController _controller;
    private WeaponLogic _weaponLogic;

    /// <summary>
    /// Node paths relative to this panel; the stat labels are picked by their numbered names under
    /// WeaponStat.
    /// </summary>
    private static readonly string Root = "WeaponCard/WeaponInfo";
    private static readonly string Stat = "WeaponCard/WeaponInfo/WeaponStat";

    // Текстовые поля характеристик (правая колонка)
    private Label _title;
    private Label _desc;
    private Label _valDamage;
    private Label _valFireRate;
    private Label _valReload;
    private Label _valMagSize;
    private Label _valVelocity;
    private Label _valSpread;

    // Превью модели (левая колонка)
    private TextureRect _previewRect;

    public Weapon ActiveWeapon => _weaponLogic?.ActiveWeapon;

    public override void _Ready()
    {
        // GetNodeOrNull leaves a field null when its node is absent, which is why every later
        // write checks for null.
        _title = GetNodeOrNull<Label>(Root + "/WeaponTitle");
        _desc = GetNodeOrNull<Label>(Root + "/WeaponDesc2");

        _valDamage = GetNodeOrNull<Label>(Stat + "/Label7");
        _valFireRate = GetNodeOrNull<Label>(Stat + "/Label5");
        _valReload = GetNodeOrNull<Label>(Stat + "/Label6");
        _valMagSize = GetNodeOrNull<Label>(Stat + "/Label9");
        _valVelocity = GetNodeOrNull<Label>(Stat + "/Label10");
        _valSpread = GetNodeOrNull<Label>(Stat + "/Label8");

        // Создаём TextureRect внутри WeaponPreview
        var preview = GetNodeOrNull<Control>("WeaponPreview");
        if (preview != null)
        {
            _previewRect = new TextureRect
            {
                LayoutMode = 1,
                AnchorRight = 1.0f,
                AnchorBottom = 1.0f,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional
            };
            preview.AddChild(_previewRect);
        }
    }

    public void Init(UIController controller)
    {
        _controller = controller;
        FetchPlayer();
    }

    public override void _Notification(int what)
    {
        // Re-linking on each show picks up the current player, which may differ from the one found
        // at Init.
        if (what == NotificationVisibilityChanged && Visible)
            FetchPlayer();
    }

    private void FetchPlayer()
    {
        // Unsubscribing the previous WeaponLogic first keeps repeated fetches from stacking
        // duplicate handlers.
        if (GodotObject.IsInstanceValid(_weaponLogic))
            _weaponLogic.WeaponChanged -= OnWeaponChanged;

        var player = GetTree().GetFirstNodeInGroup("player") as Player;
        _weaponLogic = player?.WeaponLogic;

        if (GodotObject.IsInstanceValid(_weaponLogic))
        {
            _weaponLogic.WeaponChanged += OnWeaponChanged;
            // Called once directly so the panel fills in without waiting for the next weapon
            // change.
            OnWeaponChanged(_weaponLogic.ActiveWeapon);
        }
    }

    private void OnWeaponChanged(Weapon weapon)
    {
        // With no weapon data only the title is reset to a dash; the other labels keep their
        // previous values.
        if (weapon?.Data == null)
        {
            if (_title != null) _title.Text = "—";
            return;
        }

        var data = weapon.Data;
        // Stat values below come from the computed modifier rather than straight from the data.
        var mod  = data.CalculateModifier();

        // Название
        if (_title != null)
            _title.Text = data.CoreType switch
            {
                WeaponData.ECoreType.kMachineGun => "АВТОМАТ",
                WeaponData.ECoreType.kShotGun    => "ДРОБОВИК",
                WeaponData.ECoreType.kSniper     => "СНАЙПЕР",
                _ => data.CoreType.ToString()
            };

        // Описание режима огня
        if (_desc != null)
            _desc.Text = data.FireType == WeaponData.EFireType.kAuto
                ? "Автоматический режим огня"
                : "Одиночный режим огня";

        // Превью модели
        if (_previewRect != null)
            _previewRect.Texture = weapon.GetPreviewTexture();

        // F1 rounds to one decimal, so 12.345 shows as 12.3; the other stats use two, zero or
        // three places.
        if (_valDamage != null)    _valDamage.Text    = $"{mod.Damage:F1}";
        if (_valFireRate != null)  _valFireRate.Text  = $"{mod.FireRate:F2}";
        if (_valReload != null)    _valReload.Text    = $"{mod.ReloadSpeed:F2}s";
        if (_valMagSize != null)   _valMagSize.Text   = $"{mod.MagSize}";
        if (_valVelocity != null)  _valVelocity.Text  = $"{mod.ProjectileVelocity:F0}";
        if (_valSpread != null)    _valSpread.Text    = $"{mod.Spread:F3}";
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // A hidden panel ignores input, leaving back presses to whatever is visible.
        if (!Visible) return;

        if (@event.IsActionPressed("back"))
        {
            _controller.Back();
            // Marking the event handled stops the same back press from reaching other nodes.
            GetViewport().SetInputAsHandled();
        }
    }
}
