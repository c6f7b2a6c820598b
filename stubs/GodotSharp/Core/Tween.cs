// Stand-in for Godot's Tween, PropertyTweener and CallbackTweener.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }

    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node _node;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallelNext;
    private bool _killed;
    private bool _finished;
    private TransitionType _trans;
    private EaseType _ease;
    internal long StartFrame;

    internal Tween(Node node, SceneTree tree)
    {
        _node = node;
        if (tree != null)
        {
            StartFrame = tree.TweenStartFrame;
            tree.AddTween(this);
        }
    }

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallelNext && _steps.Count > 0)
            _steps[^1].Add(tweener);
        else
            _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject obj, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(obj, property.ToString(), finalVal, duration) { Trans = _trans, Ease = _ease });

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    public Tween SetTrans(TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    public Tween SetEase(EaseType ease)
    {
        _ease = ease;
        return this;
    }

    public void Kill() => _killed = true;
    public bool IsValid() => !_killed && !_finished && (_node == null || IsInstanceValid(_node));
    internal bool CanStep() => _node == null || _node.CanProcess();

    internal void Step(double delta)
    {
        while (_steps.Count > 0 && IsValid())
        {
            double left = double.MaxValue;
            bool done = true;
            foreach (var t in _steps[0].ToArray())
            {
                if (!t.Done)
                {
                    double rest = t.Step(delta);
                    t.Done = rest >= 0;
                    done &= t.Done;
                    left = Math.Min(left, t.Done ? rest : left);
                }
            }
            if (!done)
                return;
            _steps.RemoveAt(0);
            delta = left;
        }
        _finished = true;
    }
}

public abstract partial class Tweener : RefCounted
{
    protected double Delay;
    protected double Elapsed;
    internal bool Done;

    internal abstract double Step(double delta);
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _obj;
    private readonly string _property;
    private readonly string _component;
    private readonly Variant _final;
    private readonly double _duration;
    private object _from;
    private bool _started;
    internal Tween.TransitionType Trans;
    internal Tween.EaseType Ease;

    internal PropertyTweener(GodotObject obj, string path, Variant finalVal, double duration)
    {
        _obj = obj;
        int colon = path.IndexOf(':');
        _property = colon < 0 ? path : path[..colon];
        _component = colon < 0 ? null : path[(colon + 1)..].ToUpperInvariant();
        _final = finalVal;
        _duration = duration;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        Ease = ease;
        return this;
    }

    public PropertyTweener SetDelay(double delay)
    {
        Delay = delay;
        return this;
    }

    private object Read()
    {
        var value = _obj.Get(_property).Obj;
        return _component == null ? value : GodotObject.GetMember(value, GodotObject.FindMember(value.GetType(), _component));
    }

    private void Write(object v)
    {
        if (_component == null)
        {
            _obj.Set(_property, new Variant(v));
            return;
        }
        var boxed = _obj.Get(_property).Obj;
        GodotObject.SetMember(boxed, GodotObject.FindMember(boxed.GetType(), _component), new Variant(v));
        _obj.Set(_property, new Variant(boxed));
    }

    /// <summary>
    /// Interpolation is always linear here: the Trans and Ease set on the tweener are stored but
    /// never consulted, whereas Godot shapes the weight with the chosen transition and easing.
    /// </summary>
    private static object Lerp(object a, object b, float t) => a switch
    {
        float f => f + ((float)b - f) * t,
        double d => d + ((double)b - d) * t,
        Vector2 v => v.Lerp((Vector2)b, t),
        Vector3 v => v.Lerp((Vector3)b, t),
        Color c => c.Lerp((Color)b, t),
        _ => t < 1 ? a : b,
    };

    internal override double Step(double delta)
    {
        Elapsed += delta;
        if (!GodotObject.IsInstanceValid(_obj))
            return 0;
        double time = Elapsed - Delay;
        if (time < 0)
            return -1;
        if (!_started)
        {
            _started = true;
            _from = Read();
        }
        var to = _final.ToObject(_from?.GetType() ?? typeof(object));
        float w = _duration <= 0 ? 1 : (float)Math.Min(1, time / _duration);
        Write(Lerp(_from, to, w));
        return time >= _duration ? time - _duration : -1;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback)
    {
        _callback = callback;
    }

    internal override double Step(double delta)
    {
        Elapsed += delta;
        if (Elapsed < Delay)
            return -1;
        _callback.Call();
        return Elapsed - Delay;
    }
}
