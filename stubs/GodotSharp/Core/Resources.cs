// Stand-in for Godot's ResourceLoader, ResourceSaver, PackedScene, ConfigFile, FileAccess, Json and ProjectSettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot.Collections;

namespace Godot;

public static partial class ProjectSettings
{
    private static string _resPath;

    /// <summary>
    /// The folder is always named Game and follows the XDG layout on every platform, unlike Godot,
    /// which names it after the project and uses each platform's own data folder.
    /// </summary>
    public static string UserPath { get; set; } = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
        ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "godot", "app_userdata", "Game");

    public static string ResPath
    {
        get => _resPath ??= Find(Directory.GetCurrentDirectory()) ?? Find(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
        set => _resPath = value;
    }

    private static string Find(string dir)
    {
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
        {
            if (File.Exists(Path.Combine(d.FullName, "project.godot")))
                return d.FullName;
        }
        return null;
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://"))
            return Path.Combine(ResPath, path[6..]);
        if (!path.StartsWith("user://"))
            return path;
        Directory.CreateDirectory(UserPath);
        return Path.Combine(UserPath, path[7..]);
    }
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    internal static readonly System.Collections.Generic.Dictionary<string, Func<Node>> Registry = new();
    private readonly Func<Node> _build;

    public PackedScene() { }

    public PackedScene(Func<Node> build)
    {
        _build = build;
    }

    public static void Register(string path, Func<Node> build) => Registry[path] = build;
    public Node Instantiate(GenEditState editState = 0) => _build?.Invoke();
    public T Instantiate<T>() where T : class => (T)(object)Instantiate();
}

public static partial class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly System.Collections.Generic.Dictionary<string, Resource> _cache = new();

    internal static void ClearCache() => _cache.Clear();

    public static bool Exists(string path, string typeHint = "") =>
        _cache.ContainsKey(path) || PackedScene.Registry.ContainsKey(path) || File.Exists(ProjectSettings.GlobalizePath(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        (T)(object)Load(path, typeHint, cacheMode);

    public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
    {
        if (cacheMode == CacheMode.Reuse && _cache.TryGetValue(path, out var cached))
            return cached;
        Resource res = null;
        // Only registered scenes and .tres text files can load; any other file, such as a .tscn,
        // image or sound, gives an error and null even when it exists, unlike Godot. The typeHint
        // is used only in the error text.
        if (PackedScene.Registry.TryGetValue(path, out var build))
            res = new PackedScene(build);
        else if (File.Exists(ProjectSettings.GlobalizePath(path)) && path.EndsWith(".tres"))
        {
            try
            {
                res = LoadTres(path, File.ReadAllText(ProjectSettings.GlobalizePath(path)));
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidCastException)
            {
                GD.PushError($"Failed loading resource {path}: {e.Message}");
                return null;
            }
        }
        if (res == null)
        {
            GD.PushError($"Resource file not found: {path} (expected type: {typeHint})");
            return null;
        }
        res.ResourcePath = path;
        if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep)
            _cache[path] = res;
        return res;
    }

    internal static Type FindClass(string name) =>
        typeof(GodotObject).Assembly.GetType("Godot." + name) ?? AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(Types).FirstOrDefault(t => t.Name == name && typeof(GodotObject).IsAssignableFrom(t));

    private static Type[] Types(Assembly a)
    {
        try
        {
            return a.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    private sealed class Script
    {
        internal Type Type;
    }

    private static Resource LoadTres(string path, string text)
    {
        var ext = new System.Collections.Generic.Dictionary<string, object>();
        var sub = new System.Collections.Generic.Dictionary<string, object>();
        var reader = new TextReader(text) { Resolve = (kind, id) => (kind == "ExtResource" ? ext : sub).GetValueOrDefault(id) };
        Resource main = null;
        while (reader.NextSection(out string tag, out var attrs))
        {
            string type = attrs.TryGetValue("type", out var tv) ? tv.AsString() : "Resource";
            if (tag == "ext_resource")
            {
                string p = attrs["path"].AsString();
                // A Script reference is resolved to a loaded class named after the script's file,
                // not by loading the file at that path as Godot does.
                ext[attrs["id"].AsString()] = type == "Script" ? new Script { Type = FindClass(Path.GetFileNameWithoutExtension(p)) } : Load(p, type);
                continue;
            }
            var entries = new List<(string Key, Variant Value)>();
            while (reader.NextEntry(out string key, out var value))
                entries.Add((key, value));
            if (tag != "sub_resource" && tag != "resource")
                continue;
            var script = entries.Find(e => e.Key == "script").Value.Obj as Script;
            var res = (Resource)Activator.CreateInstance(script?.Type ?? FindClass(type) ?? typeof(Resource));
            foreach (var (key, value) in entries)
            {
                if (key != "script")
                    res.Set(key, value);
            }
            if (tag == "sub_resource")
                sub[attrs["id"].AsString()] = res;
            else
                main = res;
        }
        return main;
    }
}

public static partial class ResourceSaver
{
    [Flags]
    public enum SaverFlags { None = 0 }

    internal static IEnumerable<MemberInfo> ExportedMembers(Type type)
    {
        var chain = new List<Type>();
        for (var t = type; t != null && t != typeof(Resource); t = t.BaseType)
            chain.Insert(0, t);
        foreach (var t in chain)
        {
            var props = t.GetProperties(GodotObject.All).Where(p => p.IsDefined(typeof(ExportAttribute))).ToList();
            foreach (var f in t.GetFields(GodotObject.All).OrderBy(f => f.MetadataToken))
            {
                var auto = props.Find(p => f.Name == $"<{p.Name}>k__BackingField");
                if (auto != null)
                {
                    props.Remove(auto);
                    yield return auto;
                }
                else if (f.IsDefined(typeof(ExportAttribute)))
                    yield return f;
            }
            foreach (var p in props)
                yield return p;
        }
    }

    public static Error Save(Resource resource, string path = "", SaverFlags flags = SaverFlags.None)
    {
        path = path == "" ? resource.ResourcePath : path;
        var ext = new StringBuilder();
        var body = new StringBuilder("[resource]\n");
        int id = 1;
        var type = resource.GetType();
        bool scripted = type.Assembly != typeof(Resource).Assembly;
        if (scripted)
        {
            ext.Append($"[ext_resource type=\"Script\" path=\"res://src/{type.Name}.cs\" id=\"{id}\"]\n");
            body.Append($"script = ExtResource(\"{id++}\")\n");
        }
        foreach (var m in ExportedMembers(type))
        {
            var value = GodotObject.GetMember(resource, m);
            string text;
            if (value is Resource r && r.ResourcePath != "")
            {
                ext.Append($"[ext_resource type=\"{(r is PackedScene ? "PackedScene" : "Resource")}\" path=\"{r.ResourcePath}\" id=\"{id}\"]\n");
                text = $"ExtResource(\"{id++}\")";
            }
            else
                text = value is Resource ? "null" : TextWriter.Write(new Variant(value));
            body.Append($"{m.Name} = {text}\n");
        }
        // An unscripted built-in resource type is still labelled Resource here, unlike Godot,
        // which writes its class name.
        string header = $"[gd_resource type=\"Resource\"{(scripted ? $" script_class=\"{type.Name}\"" : "")} load_steps={id} format=3]\n\n";
        string file = ProjectSettings.GlobalizePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        // File errors throw rather than returning an Error code as Godot's ResourceSaver does, and
        // the flags are ignored.
        File.WriteAllText(file, header + (ext.Length > 0 ? ext + "\n" : "") + body);
        return Error.Ok;
    }
}

public partial class ConfigFile : RefCounted
{
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, Variant>> _data = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (value.Obj == null)
        {
            // Removing the last key leaves an empty section behind, unlike Godot, which erases the
            // section too.
            _data.GetValueOrDefault(section)?.Remove(key);
            return;
        }
        if (!_data.TryGetValue(section, out var keys))
            _data[section] = keys = new();
        keys[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_data.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var v))
            return v;
        if (@default.Obj == null)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSection(string section) => _data.ContainsKey(section);
    public string[] GetSections() => _data.Keys.ToArray();
    public string[] GetSectionKeys(string section) => _data.TryGetValue(section, out var keys) ? keys.Keys.ToArray() : System.Array.Empty<string>();

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (section, keys) in _data)
        {
            sb.Append(sb.Length > 0 ? "\n" : "").Append(section == "" ? "" : $"[{section}]\n\n");
            foreach (var (key, value) in keys)
                sb.Append($"{key}={TextWriter.Write(value)}\n");
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString());
            return Error.Ok;
        }
        catch (IOException)
        {
            return Error.FileCantOpen;
        }
    }

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
            return Error.FileNotFound;
        _data.Clear();
        try
        {
            var reader = new TextReader(File.ReadAllText(file));
            string section = "";
            do
            {
                while (reader.NextEntry(out string key, out var value))
                    SetValue(section, key, value);
            }
            while (reader.NextSection(out section, out _));
            return Error.Ok;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
        {
            GD.PushError($"ConfigFile parse error in {path}: {e.Message}");
            return Error.ParseError;
        }
    }
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private FileStream _stream;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            var mode = flags == ModeFlags.Read || flags == ModeFlags.ReadWrite ? FileMode.Open : FileMode.Create;
            var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            return new FileAccess { _stream = new FileStream(ProjectSettings.GlobalizePath(path), mode, access) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void StoreString(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        _stream.Write(bytes, 0, bytes.Length);
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing) => Close();
}

public partial class Json : RefCounted
{
    /// <summary>
    /// fullPrecision is ignored, so floats are written the same way whichever value is passed,
    /// unlike Godot.
    /// </summary>
    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false) =>
        Write(data, indent, sortKeys, "");

    private static string Write(Variant v, string indent, bool sort, string cur)
    {
        string nl = indent == "" ? "" : "\n", next = cur + indent;
        switch (v.Obj)
        {
            case null:
                return "null";
            case bool b:
                return b ? "true" : "false";
            case IVariantList list:
                var items = list.Items().Select(i => next + Write(i, indent, sort, next)).ToList();
                return items.Count == 0 ? "[]" : "[" + nl + string.Join("," + nl, items) + nl + cur + "]";
            case IVariantDict dict:
                var pairs = dict.Pairs().Select(p => (Key: p.Key.ToString(), p.Value)).ToList();
                if (sort)
                    pairs.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                var lines = pairs.Select(p => next + TextWriter.Quote(p.Key) + (indent == "" ? ":" : ": ") + Write(p.Value, indent, sort, next)).ToList();
                return lines.Count == 0 ? "{}" : "{" + nl + string.Join("," + nl, lines) + nl + cur + "}";
            default:
                return Variant.IsNumber(v.Obj) ? TextWriter.Number(v.Obj, true) : TextWriter.Quote(v.ToString());
        }
    }
}
