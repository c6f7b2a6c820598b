// Stand-in for Godot's CanvasItem, Control, the widgets the menus use, and textures.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class CanvasItem : Node
{
    public const int NotificationVisibilityChanged = 43;
    private bool _visible = true;

    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible != value)
            {
                _visible = value;
                if (IsInsideTree())
                    NotifyVisibility();
            }
        }
    }

    private void NotifyVisibility()
    {
        SceneTree.Guard(() => _Notification(NotificationVisibilityChanged));
        foreach (var c in Children.ToArray())
        {
            if (c is CanvasItem ci && ci._visible)
                ci.NotifyVisibility();
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        Node n = this;
        while (n is CanvasItem ci)
        {
            if (!ci._visible)
                return false;
            n = n.GetParent();
        }
        return IsInsideTree();
    }
}

public partial class Control : CanvasItem
{
    /// <summary>
    /// These anchors are only stored. Unlike Godot's Control, no position or size is ever computed
    /// from them.
    /// </summary>
    public int LayoutMode { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    /// <summary>
    /// Pressed fires only when code emits the pressed signal. No mouse or key input presses this
    /// button, unlike Godot.
    /// </summary>
    public event Action Pressed;
    public bool ButtonPressed { get; set; }
    public bool Disabled { get; set; }

    protected override bool RaiseSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.Pressed)
        {
            Pressed?.Invoke();
            return true;
        }
        return base.RaiseSignal(signal, args);
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public partial class CheckButton : Button { }

public partial class OptionButton : Button
{
    private readonly List<(string Label, int Id)> _items = new();
    private int _selected = -1;

    public int Selected
    {
        get => _selected;
        set
        {
            if (value < -1 || value >= _items.Count)
            {
                GD.PushError($"Index p_idx = {value} is out of bounds (item count = {_items.Count}).");
                return;
            }
            _selected = value;
            Text = value < 0 ? "" : _items[value].Label;
        }
    }

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (_selected < 0)
            Selected = _items.Count - 1;
    }
}

public partial class Range : Control
{
    private double _value;
    private double _min;
    private double _max = 100;
    private double _step = 1;

    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; Value = _value; } }
    public double Step { get => _step; set { _step = value; Value = _value; } }

    public double Value
    {
        get => _value;
        set
        {
            if (_step > 0)
                value = Math.Round((value - _min) / _step) * _step + _min;
            _value = Math.Max(_min, Math.Min(_max, value));
        }
    }
}

public partial class Slider : Range { }

public partial class HSlider : Slider { }

public partial class Label : Control
{
    public string Text { get; set; } = "";
}

public partial class TextureRect : Control
{
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }

    public Texture2D Texture { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture { }

public partial class ViewportTexture : Texture2D
{
    /// <summary>
    /// Godot's ViewportTexture finds its viewport through ViewportPath. Here the viewport is held
    /// directly in this field, and no image is ever produced.
    /// </summary>
    public Viewport Viewport;
}
