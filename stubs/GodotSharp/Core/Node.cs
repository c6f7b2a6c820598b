// Stand-in for Godot's Node: names, children, paths, groups, lifecycle and freeing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    private static int _nameCounter = 1;
    private StringName _name = "";
    private Node _parent;
    private List<Node> _children = new();
    private HashSet<string> _groups = new();
    private SceneTree _tree;
    private bool _ready;
    private bool _queued;

    public ProcessModeEnum ProcessMode { get; set; }

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? "";
            _parent?.MakeUniqueName(this, true);
        }
    }

    public virtual void _EnterTree() { }

    public virtual void _Ready() { }

    public virtual void _ExitTree() { }

    public virtual void _Process(double delta) { }

    public virtual void _PhysicsProcess(double delta) { }

    public virtual void _Input(InputEvent @event) { }

    public virtual void _UnhandledInput(InputEvent @event) { }

    internal virtual void OnEnterTreeInternal() { }

    internal virtual void OnExitTreeInternal() { }

    internal virtual object GetGlobalState() => null;

    internal virtual void SetGlobalState(object state) { }

    internal List<Node> Children => _children;

    private void MakeUniqueName(Node child, bool readable)
    {
        string name = child._name;
        bool Taken(string n) => _children.Exists(c => c != child && c._name == n);
        if (name == "")
            name = $"@{child.GetType().Name}@{_nameCounter++}";
        else if (Taken(name) && !readable)
            name = $"@{name}@{_nameCounter++}";
        else if (Taken(name))
        {
            var m = Regex.Match(name, @"^(.*?)(\d*)$");
            int n = m.Groups[2].Value == "" ? 1 : int.Parse(m.Groups[2].Value);
            do
                name = m.Groups[1].Value + ++n;
            while (Taken(name));
        }
        child._name = name;
    }

    public void AddChild(Node node, bool forceReadableName = false)
    {
        if (node._parent != null || node == this)
        {
            GD.PushError($"Can't add child '{node._name}' to '{_name}', already has a parent.");
            return;
        }
        node._parent = this;
        _children.Add(node);
        MakeUniqueName(node, forceReadableName);
        if (_tree != null)
        {
            node.PropagateEnter(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node._name}': not a child of '{_name}'.");
            return;
        }
        if (_tree != null)
            node.PropagateExit();
        _children.Remove(node);
        node._parent = null;
    }

    internal void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        SceneTree.Guard(OnEnterTreeInternal);
        SceneTree.Guard(_EnterTree);
        foreach (var c in _children.ToArray())
        {
            if (c._parent == this)
                c.PropagateEnter(tree);
        }
    }

    internal void PropagateReady()
    {
        foreach (var c in _children.ToArray())
        {
            if (c._parent == this && c._tree != null)
                c.PropagateReady();
        }
        if (!_ready && _tree != null)
        {
            _ready = true;
            SceneTree.Guard(_Ready);
        }
    }

    private void PropagateExit()
    {
        foreach (var c in _children.ToArray())
            c.PropagateExit();
        SceneTree.Guard(_ExitTree);
        SceneTree.Guard(OnExitTreeInternal);
        if (_tree != null && _tree.CurrentScene == this)
            _tree.CurrentScene = null;
        _tree = null;
    }

    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;
    public Array<Node> GetChildren() => new(_children);
    public int GetChildCount() => _children.Count;
    public Node GetChild(int idx) => _children[idx < 0 ? idx + _children.Count : idx];
    public T GetChild<T>(int idx) where T : class => (T)(object)GetChild(idx);

    public Node GetNodeOrNull(NodePath path)
    {
        string p = path.ToString();
        Node node = this;
        if (p.StartsWith('/'))
        {
            node = _tree?.Root;
            var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (node == null || parts.Length == 0 || parts[0] != node._name)
                return null;
            p = string.Join('/', parts, 1, parts.Length - 1);
        }
        foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only plain names, "." and ".." are understood. Godot's %UniqueName parts and
            // :property suffixes are not.
            node = part == "." ? node : part == ".." ? node._parent : node._children.Find(c => c._name == part);
            if (node == null)
                return null;
        }
        return node;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    public Node GetNode(NodePath path) => GetNodeOrNull(path)
        ?? throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{_name}\").");

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    private static bool Match(string name, string pattern) =>
        Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");

    private static bool IsType(Node n, string type)
    {
        for (var t = n.GetType(); t != null; t = t.BaseType)
        {
            if (t.Name == type)
                return true;
        }
        return false;
    }

    /// <summary>
    /// owned is ignored here, as it is in FindChildren. Godot, when owned is true, skips nodes that
    /// have no owner.
    /// </summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        var hit = _children.Find(c => Match(c._name, pattern));
        for (int i = 0; hit == null && recursive && i < _children.Count; i++)
            hit = _children[i].FindChild(pattern, true, owned);
        return hit;
    }

    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var result = new Array<Node>();
        foreach (var c in _children)
        {
            if (Match(c._name, pattern) && (type == "" || IsType(c, type)))
                result.Add(c);
            if (recursive)
            {
                foreach (var n in c.FindChildren(pattern, type, true, owned))
                    result.Add(n);
            }
        }
        return result;
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        var state = keepGlobalTransform ? GetGlobalState() : null;
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (keepGlobalTransform)
            SetGlobalState(state);
    }

    public void QueueFree()
    {
        if (!_queued && !Freed)
        {
            _queued = true;
            SceneTree.QueueDelete(this);
        }
    }

    public bool IsQueuedForDeletion() => _queued;

    internal override void OnFree()
    {
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToArray())
        {
            c._parent = null;
            c.Free();
        }
        _children.Clear();
    }

    public bool IsInsideTree() => _tree != null;
    public SceneTree GetTree() => _tree;

    public Viewport GetViewport()
    {
        var n = this;
        while (n != null && n is not Viewport)
            n = n._parent;
        return (Viewport)n;
    }

    public NodePath GetPath() => _parent == null ? "/" + _name : _parent.GetPath() + "/" + _name;

    /// <summary>
    /// Groups are kept only on the node itself, and persistent is ignored.
    /// </summary>
    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
    public bool IsInGroup(StringName group) => _groups.Contains(group);

    /// <summary>
    /// flags are ignored, so groups are always copied. All other fields are copied shallowly by
    /// MemberwiseClone, which means reference-type fields stay shared with the source node.
    /// </summary>
    public Node Duplicate(int flags = 15)
    {
        var copy = (Node)MemberwiseClone();
        copy.ResetIdentity();
        copy._parent = null;
        copy._tree = null;
        copy._ready = false;
        copy._queued = false;
        copy._children = new();
        copy._groups = new(_groups);
        foreach (var c in _children)
        {
            var dup = c.Duplicate(flags);
            dup._parent = copy;
            copy._children.Add(dup);
        }
        return copy;
    }

    public Tween CreateTween() => new Tween(this, _tree ?? SceneTree.Current);
    public double GetPhysicsProcessDeltaTime() => _tree?.PhysicsDelta ?? 0;

    public bool CanProcess()
    {
        if (_tree == null)
            return false;
        var n = this;
        while (n.ProcessMode == ProcessModeEnum.Inherit && n._parent != null)
            n = n._parent;
        return n.ProcessMode switch
        {
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => _tree.Paused,
            ProcessModeEnum.Disabled => false,
            _ => !_tree.Paused,
        };
    }

    public override string ToString() => $"{_name}:{base.ToString()}";
}
