// Stand-in for Godot's Input, InputMap, input events and the Key and MouseButton enums.
using System;
using Array = Godot.Collections.Array;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

/// <summary>
/// Only these few keys are defined; Godot's Key has many more.
/// </summary>
public enum Key : long
{
    None = 0,
    Space = 32,
    Comma = 44,
    Period = 46,
    Slash = 47,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Escape = 4194305,
    Tab = 4194306,
    Enter = 4194309,
    KpEnter = 4194310,
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3 }

public partial class InputEvent : Resource
{
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;
    internal virtual bool Matches(InputEvent actionEvent) => false;
    /// <summary>
    /// exactMatch is ignored, and no modifier keys are stored on events here. Matching therefore
    /// never looks at Shift, Ctrl or Alt, as Godot can.
    /// </summary>
    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventMatches(this, action);
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => IsAction(action) && IsPressed() && (allowEcho || !IsEcho());
    public bool IsActionReleased(StringName action, bool exactMatch = false) => IsAction(action) && !IsPressed();
}

public partial class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }

    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;

    internal override bool Matches(InputEvent e) => e is InputEventKey k
        && (k.Keycode != 0 && (k.Keycode == Keycode || k.Keycode == PhysicalKeycode)
            || k.PhysicalKeycode != 0 && (k.PhysicalKeycode == PhysicalKeycode || k.PhysicalKeycode == Keycode));
}

public partial class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;
    internal override bool Matches(InputEvent e) => e is InputEventMouseButton m && m.ButtonIndex == ButtonIndex;
}

public partial class InputEventMouseMotion : InputEvent
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }

    public override bool IsPressed() => Pressed;
}

public static partial class InputMap
{
    private sealed class ActionData
    {
        internal float Deadzone;
        internal List<InputEvent> Events = new();
    }

    private static readonly System.Collections.Generic.Dictionary<string, ActionData> _actions = new();

    public static Array<StringName> GetActions()
    {
        var list = new Array<StringName>();
        foreach (var name in _actions.Keys)
            list.Add(name);
        return list;
    }

    public static bool HasAction(StringName action) => _actions.ContainsKey(action);
    public static void AddAction(StringName action, float deadzone = 0.5f) => _actions[action] = new ActionData { Deadzone = deadzone };

    private static ActionData Get(StringName action) =>
        _actions.GetValueOrDefault(action) ?? throw new InvalidOperationException($"The InputMap action \"{action}\" doesn't exist.");

    public static Array<InputEvent> ActionGetEvents(StringName action) => new(Get(action).Events);
    public static void ActionEraseEvents(StringName action) => Get(action).Events.Clear();
    public static void ActionAddEvent(StringName action, InputEvent ev) => Get(action).Events.Add(ev);
    internal static float Deadzone(StringName action) => Get(action).Deadzone;

    internal static bool EventMatches(InputEvent ev, StringName action) => ev is InputEventAction a
        ? a.Action == action
        : _actions.TryGetValue(action, out var data) && data.Events.Exists(ev.Matches);

    public static void Load()
    {
        _actions.Clear();
        // Only ui_accept and ui_cancel are built in here, and ui_accept lacks KpEnter. Godot
        // defines many more ui_ actions by default.
        AddAction("ui_accept");
        ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter });
        ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.Space, PhysicalKeycode = Key.Space });
        AddAction("ui_cancel");
        ActionAddEvent("ui_cancel", new InputEventKey { Keycode = Key.Escape, PhysicalKeycode = Key.Escape });
        var project = new ConfigFile();
        if (project.Load("res://project.godot") != Error.Ok || !project.HasSection("input"))
            return;
        foreach (var name in project.GetSectionKeys("input"))
        {
            var def = project.GetValue("input", name).As<Dictionary>();
            AddAction(name, def.TryGetValue("deadzone", out var dz) ? dz.AsSingle() : 0.5f);
            if (def.TryGetValue("events", out var events))
            {
                foreach (var ev in events.As<Array>())
                    ActionAddEvent(name, ev.As<InputEvent>());
            }
        }
    }
}

public static partial class Input
{
    public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }

    private static readonly System.Collections.Generic.Dictionary<string, bool> _pressed = new();

    /// <summary>
    /// The mouse mode is only stored. No cursor is shown, hidden or captured.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }

    internal static void Reset()
    {
        _pressed.Clear();
        MouseMode = MouseModeEnum.Visible;
    }

    private static bool Known(StringName action)
    {
        if (InputMap.HasAction(action))
            return true;
        GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
        return false;
    }

    private static void SetState(StringName action, bool pressed)
    {
        if (Known(action))
            _pressed[action] = pressed;
    }

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => Known(action) && _pressed.GetValueOrDefault(action);
    /// <summary>
    /// Strength is only ever 0 or 1 here, because no joypad axis events exist. Godot reports analog
    /// values between them.
    /// </summary>
    public static float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action) ? 1 : 0;

    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        if (deadzone < 0)
            deadzone = (InputMap.Deadzone(negativeX) + InputMap.Deadzone(positiveX) + InputMap.Deadzone(negativeY) + InputMap.Deadzone(positiveY)) / 4;
        float x = GetActionStrength(positiveX) - GetActionStrength(negativeX);
        float y = GetActionStrength(positiveY) - GetActionStrength(negativeY);
        float length = MathF.Sqrt(x * x + y * y);
        if (length <= deadzone)
            return new Vector2(0, 0);
        float scale = length > 1 ? 1 / length : (length - deadzone) / (1 - deadzone) / length;
        return new Vector2(x * scale, y * scale);
    }

    public static void ParseInputEvent(InputEvent ev)
    {
        if (!ev.IsEcho())
        {
            foreach (var action in InputMap.GetActions())
            {
                if (ev.IsAction(action))
                    SetState(action, ev.IsPressed());
            }
        }
        SceneTree.Current?.Root.PushInput(ev);
    }
}
