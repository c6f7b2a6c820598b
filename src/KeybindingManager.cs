/*
 * Saves every input action not named with a ui_ prefix to a user config file, one section per
 * action with one key per event index, and reloads those events in place of the current ones.
 */
using Godot;

public static class KeybindingManager
{
    private const string SavePath = "user://keybindings.cfg";

    public static void Save()
    {
        ConfigFile config = new ConfigFile();

        foreach (StringName action in InputMap.GetActions())
        {
            if (action.ToString().StartsWith("ui_")) continue;

            var events = InputMap.ActionGetEvents(action);
            for (int i = 0; i < events.Count; i++)
            {
                config.SetValue(action, i.ToString(), events[i]);
            }
        }

        config.Save(SavePath);
    }

    public static void Load()
    {
        ConfigFile config = new ConfigFile();
        // A missing or unreadable file leaves the current bindings unchanged.
        if (config.Load(SavePath) != Error.Ok) return;

        foreach (string action in config.GetSections())
        {
            if (!InputMap.HasAction(action)) continue;

            // Clearing first makes the saved events replace the current bindings instead of adding
            // duplicates.
            InputMap.ActionEraseEvents(action);
            foreach (string key in config.GetSectionKeys(action))
            {
                var ev = config.GetValue(action, key).As<InputEvent>();
                InputMap.ActionAddEvent(action, ev);
            }
        }
    }
}
