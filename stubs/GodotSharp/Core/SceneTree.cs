// Stand-in for Godot's SceneTree main loop, SceneTreeTimer, Viewport and Window.
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

public partial class SceneTree : GodotObject
{
    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName ChangeSceneToPacked = "change_scene_to_packed";
    }

    private static readonly Queue<Action> _deferred = new();
    private static readonly List<Node> _deleteQueue = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private PackedScene _pendingScene;
    private bool _inStep;

    internal static SceneTree Current { get; private set; }
    internal double PhysicsDelta { get; private set; }
    internal double ProcessDelta { get; private set; }

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }
    public long FrameCount { get; private set; }

    public SceneTree()
    {
        Current = this;
        _deferred.Clear();
        _deleteQueue.Clear();
        ResourceLoader.ClearCache();
        InputMap.Load();
        Input.Reset();
        Root = new Window { Name = "root" };
        Root.PropagateEnter(this);
        Root.PropagateReady();
    }

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            GD.PushError(e.ToString());
        }
    }

    internal static void Defer(Action action) => _deferred.Enqueue(action);
    internal static void QueueDelete(Node node) => _deleteQueue.Add(node);
    internal void AddTween(Tween tween) => _tweens.Add(tween);
    internal long TweenStartFrame => _inStep ? FrameCount + 1 : FrameCount;

    internal static void CollectNodes(Node node, List<Node> list)
    {
        list.Add(node);
        foreach (var c in node.Children)
            CollectNodes(c, list);
    }

    private List<Node> Snapshot()
    {
        var list = new List<Node>();
        CollectNodes(Root, list);
        return list;
    }

    /// <summary>
    /// Each call runs one physics tick and one process frame with the same delta, whereas Godot
    /// steps physics at its own fixed rate, so the two can run a different number of times per
    /// frame.
    /// </summary>
    public void Step(double delta)
    {
        _inStep = true;
        PhysicsDelta = ProcessDelta = delta;
        foreach (var n in Snapshot())
        {
            if (n.CanProcess())
                Guard(() => n._PhysicsProcess(delta));
        }
        Guard(() => PhysicsStepper.Step(this, delta));
        StepTimers(delta, true);
        foreach (var n in Snapshot())
        {
            if (n.CanProcess())
                Guard(() => n._Process(delta));
        }
        StepTimers(delta, false);
        foreach (var t in _tweens.ToArray())
        {
            if (!t.IsValid())
                _tweens.Remove(t);
            else if (t.StartFrame <= FrameCount && t.CanStep())
                t.Step(delta);
        }
        Flush();
        FrameCount++;
        _inStep = false;
    }

    private void StepTimers(double delta, bool physics)
    {
        foreach (var t in _timers.ToArray())
        {
            if (t.InPhysics != physics || Paused && !t.ProcessAlways)
                continue;
            t.TimeLeft -= delta;
            if (t.TimeLeft <= 0)
            {
                t.TimeLeft = 0;
                _timers.Remove(t);
                t.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
        }
    }

    private void Flush()
    {
        while (_deferred.Count > 0 || _deleteQueue.Count > 0 || _pendingScene != null)
        {
            while (_deferred.Count > 0)
                Guard(_deferred.Dequeue());
            foreach (var n in _deleteQueue.ToArray())
            {
                _deleteQueue.Remove(n);
                n.Free();
            }
            if (_pendingScene != null)
            {
                var scene = _pendingScene;
                _pendingScene = null;
                CurrentScene?.Free();
                var node = scene.Instantiate();
                if (node != null)
                {
                    Root.AddChild(node);
                    CurrentScene = node;
                }
            }
        }
    }

    public Error ChangeSceneToPacked(PackedScene scene)
    {
        if (scene == null)
            return Error.InvalidParameter;
        _pendingScene = scene;
        return Error.Ok;
    }

    /// <summary>
    /// ignoreTimeScale is ignored; Godot uses it to keep the timer on real time when the engine
    /// time scale changes.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, InPhysics = processInPhysics };
        _timers.Add(timer);
        return timer;
    }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    public Node GetFirstNodeInGroup(StringName group) => Snapshot().Find(n => n.IsInGroup(group));
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    internal bool ProcessAlways;
    internal bool InPhysics;

    public event Action Timeout;
    public double TimeLeft { get; set; }

    protected override bool RaiseSignal(StringName signal, Variant[] args)
    {
        if (signal == SignalName.Timeout)
        {
            Timeout?.Invoke();
            return true;
        }
        return base.RaiseSignal(signal, args);
    }
}

public partial class Viewport : Node
{
    private bool _handled;

    public void SetInputAsHandled() => _handled = true;

    private void Collect(Node node, List<Node> list)
    {
        list.Add(node);
        foreach (var c in node.Children)
        {
            if (c is not Viewport)
                Collect(c, list);
        }
    }

    public void PushInput(InputEvent ev)
    {
        _handled = false;
        var list = new List<Node>();
        Collect(this, list);
        list.Reverse();
        // Only _Input and then _UnhandledInput are dispatched; Godot also calls _ShortcutInput and
        // _UnhandledKeyInput between them.
        foreach (var unhandled in new[] { false, true })
        {
            foreach (var n in list)
            {
                if (_handled)
                    return;
                if (n.CanProcess() && !n.Freed)
                {
                    SceneTree.Guard(() =>
                    {
                        if (unhandled)
                            n._UnhandledInput(ev);
                        else
                            n._Input(ev);
                    });
                }
            }
        }
    }
}

public partial class Window : Viewport { }
