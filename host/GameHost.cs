// Example host doing the engine's part: starts the tree like the engine, runs frames and executes text commands.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;

/// <summary>
/// Owns one SceneTree and drives it the way the engine would. Start builds the tree and enters the
/// main scene, Frames advances it with a fixed step, and Run turns one text command into changes to
/// the tree and returns the text it and the game printed.
/// </summary>
public class GameHost
{
    /// <summary>
    /// Parsing and formatting use the invariant culture, so "0.5" reads as one half and printed
    /// numbers look the same under any machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Set only by the quit command; Finished also becomes true when the game asks the tree to
    /// quit.
    /// </summary>
    private bool _quit;

    public SceneTree Tree { get; private set; }

    public bool Finished => _quit || Tree.QuitRequested;

    /// <summary>
    /// release set to true turns OS.DebugBuild off. Both scene registries are filled before
    /// project.godot is read, because the main scene is then loaded through ResourceLoader.
    /// Autoloads are added to the root in file order, before the main scene, and one frame runs
    /// before the host is returned.
    /// </summary>
    public static GameHost Start(bool release = false)
    {
        var host = new GameHost { Tree = new SceneTree() };
        OS.DebugBuild = !release;
        MenuScenes.Register();
        LevelScenes.Register();
        // section holds the name of the last [header] seen; mainScene stays null when no
        // application/run/main_scene key is found.
        string section = "", mainScene = null;
        foreach (string raw in File.ReadAllLines(ProjectSettings.GlobalizePath("res://project.godot")))
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
            {
                section = line.Trim('[', ']');
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0)
                continue;
            string key = line[..eq], value = line[(eq + 1)..].Trim('"');
            if (section == "application" && key == "run/main_scene")
                mainScene = value;
            else if (section == "autoload" && value.StartsWith("*res://src/"))
            {
                var type = typeof(GameHost).Assembly.GetType(Path.GetFileNameWithoutExtension(value));
                var node = (Node)Activator.CreateInstance(type);
                // The node takes the autoload key as its name, so it is reachable at /root/<key>.
                node.Name = key;
                host.Tree.Root.AddChild(node);
            }
        }
        // The scene becomes CurrentScene before it is added, so relative paths given to Find
        // resolve against it.
        var scene = ResourceLoader.Load<PackedScene>(mainScene).Instantiate();
        host.Tree.CurrentScene = scene;
        host.Tree.Root.AddChild(scene);
        host.Frames(1);
        return host;
    }

    /// <summary>
    /// Steps the tree n times with a fixed delta of 1/60 s and stops early once the game asks to
    /// quit; n of zero or less does nothing.
    /// </summary>
    public void Frames(int n)
    {
        for (int i = 0; i < n && !Tree.QuitRequested; i++)
            Tree.Step(1.0 / 60.0);
    }

    /// <summary>
    /// A path starting with / is resolved from the root only. Any other path is tried against the
    /// current scene and then the root. A bare name with no slash then falls back to a recursive
    /// search of the whole tree by name. An empty path, or a node that is not a T, gives null.
    /// </summary>
    public T Find<T>(string path) where T : class
    {
        if (string.IsNullOrEmpty(path))
            return null;
        if (path.StartsWith('/'))
            return Tree.Root.GetNodeOrNull(path) as T;
        var node = Tree.CurrentScene?.GetNodeOrNull(path) ?? Tree.Root.GetNodeOrNull(path);
        if (node == null && !path.Contains('/'))
            node = Tree.Root.FindChild(path, true, false);
        return node as T;
    }

    /// <summary>
    /// Console output is redirected into a buffer for the whole command, so anything the game
    /// prints during the command's frames comes back with the command's own messages. The old
    /// writer is restored even when the command throws. Any exception becomes one error line; a
    /// TargetInvocationException is reported by its inner exception's message.
    /// </summary>
    public string Run(string commandLine)
    {
        var old = Console.Out;
        var sw = new StringWriter(Inv);
        Console.SetOut(sw);
        try
        {
            Execute(commandLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries), sw);
        }
        catch (Exception e)
        {
            sw.WriteLine($"error: {commandLine.Trim()}: {(e is TargetInvocationException t ? t.InnerException : e).Message}");
        }
        finally
        {
            Console.SetOut(old);
        }
        return sw.ToString();
    }

    /// <summary>
    /// Words are split on spaces. Empty input and lines starting with # do nothing. click, set and
    /// show need a node as their first argument and stop with an error when Find cannot resolve it.
    /// press, release, mouse, click and set break out of the switch to run one frame, so the game
    /// processes the change; the other commands return without stepping.
    /// </summary>
    private void Execute(string[] a, TextWriter o)
    {
        if (a.Length == 0 || a[0].StartsWith('#'))
            return;
        string cmd = a[0], arg = a.Length > 1 ? a[1] : "";
        Node node = null;
        if (cmd is "click" or "set" or "show")
        {
            node = Find<Node>(arg);
            if (node == null)
            {
                o.WriteLine($"error: no node {arg}");
                return;
            }
        }
        switch (cmd)
        {
            case "wait":
                // wait with no count runs one frame; a count that is not an integer throws, and
                // Run reports the error.
                Frames(a.Length > 1 ? int.Parse(arg, Inv) : 1);
                return;
            case "press":
            case "release":
                if (!InputMap.HasAction(arg))
                {
                    o.WriteLine($"error: no action {arg}");
                    return;
                }
                Input.ParseInputEvent(new InputEventAction { Action = arg, Pressed = cmd == "press" });
                break;
            // mouse takes dx and dy as a relative motion. With any other argument count the guard
            // fails and the command falls to the unknown-command branch; set with anything but
            // four words does the same.
            case "mouse" when a.Length == 3:
                Input.ParseInputEvent(new InputEventMouseMotion
                {
                    Relative = new Vector2(float.Parse(a[1], Inv), float.Parse(a[2], Inv))
                });
                break;
            case "click":
                // Only a BaseButton that is enabled and visible through all its ancestors can be
                // clicked. The click emits Pressed directly and sends no pointer input.
                if (node is not BaseButton button || button.Disabled || !button.IsVisibleInTree())
                {
                    o.WriteLine($"error: {arg} is not a visible, enabled button");
                    return;
                }
                button.EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case "set" when a.Length == 4:
                // The member's declared C# type decides how the text value is parsed before
                // Godot's Set stores it.
                var type = MemberType(node.GetType(), a[2]);
                if (type == null)
                {
                    o.WriteLine($"error: {node.Name} has no {a[2]}");
                    return;
                }
                node.Set(a[2], ParseValue(type, a[3]));
                break;
            case "tree":
                o.WriteLine($"paused: {Tree.Paused}, mouse: {Input.MouseMode}");
                PrintTree(Tree.Root, 0, o);
                return;
            case "show":
                Show(node, o);
                return;
            case "quit":
                // quit only marks the host as finished; the tree itself is not stopped.
                _quit = true;
                return;
            default:
                o.WriteLine($"error: unknown command {string.Join(' ', a)}");
                return;
        }
        Frames(1);
    }

    /// <summary>
    /// Walks from the node's class up through its base classes. At each level it checks declared
    /// properties before fields, public or not, so the most derived declaration wins. null means
    /// that no level declares the name.
    /// </summary>
    private static Type MemberType(Type t, string name)
    {
        const BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        for (; t != null; t = t.BaseType)
        {
            var p = t.GetProperty(name, f | BindingFlags.DeclaredOnly);
            if (p != null)
                return p.PropertyType;
            var fi = t.GetField(name, f | BindingFlags.DeclaredOnly);
            if (fi != null)
                return fi.FieldType;
        }
        return null;
    }

    /// <summary>
    /// bool uses bool.Parse; int, long, uint and enums become a 64-bit integer; float and double
    /// become a double; any other type stays as the raw string. Example: a float member given 0.5
    /// receives the double 0.5.
    /// </summary>
    private static Variant ParseValue(Type t, string s)
    {
        if (t == typeof(bool))
            return bool.Parse(s);
        if (t == typeof(int) || t == typeof(long) || t == typeof(uint) || t.IsEnum)
            return long.Parse(s, Inv);
        if (t == typeof(float) || t == typeof(double))
            return double.Parse(s, Inv);
        return s;
    }

    /// <summary>
    /// Prints one line per node, depth first, indented two spaces per level. Each line holds the
    /// name, the class name, a Node3D's global position to two decimals, and "hidden" when the
    /// node's own Visible is false; a hidden ancestor does not mark its children.
    /// </summary>
    private static void PrintTree(Node node, int depth, TextWriter o)
    {
        var line = new StringBuilder().Append(' ', depth * 2).Append(node.Name).Append(" (").Append(node.GetType().Name).Append(')');
        if (node is Node3D n3)
            line.Append(' ').Append(n3.GlobalPosition.ToString("F2", Inv));
        if ((node is CanvasItem c && !c.Visible) || (node is Node3D d && !d.Visible))
            line.Append(" hidden");
        o.WriteLine(line);
        foreach (var child in node.GetChildren())
            PrintTree(child, depth + 1, o);
    }

    /// <summary>
    /// Lists the public instance properties, skipping indexers, then the public fields. Each value
    /// is read only when its line is written, and a member whose read or formatting throws is left
    /// out without a message.
    /// </summary>
    private static void Show(Node node, TextWriter o)
    {
        o.WriteLine($"{node.GetPath()} ({node.GetType().Name})");
        const BindingFlags f = BindingFlags.Public | BindingFlags.Instance;
        var members = node.GetType().GetProperties(f).Where(p => p.GetIndexParameters().Length == 0)
            .Select(p => (p.Name, (Func<object>)(() => p.GetValue(node))))
            .Concat(node.GetType().GetFields(f).Select(fi => (fi.Name, (Func<object>)(() => fi.GetValue(node)))));
        foreach (var (name, get) in members)
        {
            try
            {
                o.WriteLine($"  {name} = {Format(get())}");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Cases are tested in order. Strings come before IEnumerable, so they are not listed as
    /// characters. Node and Resource come before the general GodotObject case. IFormattable comes
    /// before IEnumerable, so numbers and vectors get invariant text. Collections format their
    /// items recursively, giving for example [1, 2].
    /// </summary>
    private static string Format(object v) => v switch
    {
        null => "null",
        string s => s,
        Node n => $"{n.Name} ({n.GetType().Name})",
        Resource r => $"{r.GetType().Name} {r.ResourcePath}".TrimEnd(),
        GodotObject g => g.GetType().Name,
        IFormattable f => f.ToString(null, Inv),
        IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Format)) + "]",
        _ => v.ToString()
    };
}
