// Stands in for Godot's animation: named animations with a length and method keys, libraries, the player and a state-machine tree.
using System.Collections.Generic;

namespace Godot;

public partial class Animation : Resource
{
    public enum TrackType { Value, Position3D, Rotation3D, Scale3D, BlendShape, Method, Bezier, Audio, Animation }
    public enum LoopModeEnum { None, Linear, Pingpong }

    internal readonly List<(TrackType Type, NodePath Path, List<(double Time, Variant Key)> Keys)> Tracks = new();

    public float Length { get; set; } = 1;
    public LoopModeEnum LoopMode { get; set; }

    /// <summary>
    /// atPosition is ignored and the track always goes last; Godot inserts the track at that index
    /// when the index is valid.
    /// </summary>
    public int AddTrack(TrackType type, int atPosition = -1)
    {
        Tracks.Add((type, (NodePath)"", new List<(double, Variant)>()));
        return Tracks.Count - 1;
    }

    public void TrackSetPath(int trackIdx, NodePath path) => Tracks[trackIdx] = Tracks[trackIdx] with { Path = path };

    /// <summary>
    /// transition is ignored, and a key at a time already in use is added after the old key. Godot
    /// replaces the old key instead.
    /// </summary>
    public int TrackInsertKey(int trackIdx, double time, Variant key, float transition = 1)
    {
        var keys = Tracks[trackIdx].Keys;
        int i = keys.FindIndex(k => k.Time > time);
        i = i < 0 ? keys.Count : i;
        keys.Insert(i, (time, key));
        return i;
    }
}

public partial class AnimationLibrary : Resource
{
    internal readonly Dictionary<string, Animation> Animations = new();

    public Error AddAnimation(StringName name, Animation animation)
    {
        Animations[name.ToString()] = animation;
        return Error.Ok;
    }
}

public partial class AnimationMixer : Node
{
    public delegate void AnimationFinishedEventHandler(StringName animName);

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName AnimationFinished = "animation_finished";
    }

    public event AnimationFinishedEventHandler AnimationFinished;

    private Dictionary<string, AnimationLibrary> _libraries = new();

    public NodePath RootNode { get; set; } = "..";
    public bool Active { get; set; } = true;

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        // A library with the same name is replaced here, whereas Godot refuses it with
        // ERR_ALREADY_EXISTS.
        _libraries = new Dictionary<string, AnimationLibrary>(_libraries) { [name.ToString()] = library };
        return Error.Ok;
    }

    internal Animation FindAnimation(string name)
    {
        int slash = name.IndexOf('/');
        string lib = slash < 0 ? "" : name[..slash], anim = name[(slash + 1)..];
        return _libraries.TryGetValue(lib, out var l) && l.Animations.TryGetValue(anim, out var a) ? a : null;
    }

    protected override bool RaiseSignal(StringName signal, Variant[] args)
    {
        if (signal != SignalName.AnimationFinished)
        {
            return base.RaiseSignal(signal, args);
        }
        AnimationFinished?.Invoke((StringName)args[0].AsString());
        return true;
    }
}

public partial class AnimationPlayer : AnimationMixer
{
    private string _current = "";
    private double _position, _speed = 1;
    private bool _playing;
    private int _serial;

    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        string n = name?.ToString() ?? "";
        n = n == "" ? _current : n;
        var anim = FindAnimation(n);
        if (anim == null)
        {
            GD.PushError($"AnimationPlayer: animation not found: {n}");
            return;
        }
        _speed = customSpeed;
        if (_playing && n == _current)
        {
            return;
        }
        _current = n;
        _position = fromEnd ? anim.Length : 0;
        _playing = true;
        _serial++;
    }

    public void PlayBackwards(StringName name = null, double customBlend = -1) => Play(name, customBlend, -1, true);

    /// <summary>
    /// keepState is ignored, so the position always returns to 0; Godot does that only when
    /// keepState is false.
    /// </summary>
    public void Stop(bool keepState = false)
    {
        _playing = false;
        _position = 0;
        _speed = 1;
        _serial++;
    }

    public override void _Process(double delta)
    {
        var anim = _playing ? FindAnimation(_current) : null;
        if (anim == null)
        {
            _playing = false;
            return;
        }
        int serial = _serial;
        double to = _position + delta * _speed, length = anim.Length;
        bool forward = _speed >= 0;
        // Pingpong wraps around like Linear here, rather than reversing direction at each end as
        // in Godot.
        while (anim.LoopMode != Animation.LoopModeEnum.None && length > 0 && (forward ? to >= length : to < 0))
        {
            if (!FireKeys(anim, _position, forward ? length : 0, false, serial))
            {
                return;
            }
            _position = forward ? 0 : length;
            to += forward ? -length : length;
        }
        bool end = forward ? to >= length : to <= 0;
        to = end ? (forward ? length : 0) : to;
        if (!FireKeys(anim, _position, to, end, serial))
        {
            return;
        }
        _position = to;
        if (end)
        {
            _playing = false;
            EmitSignal(SignalName.AnimationFinished, (StringName)_current);
        }
    }

    // Calls the method keys whose time lies in [from, to) (or reversed), including to when last; false when a key
    // started or stopped an animation.
    private bool FireKeys(Animation anim, double from, double to, bool last, int serial)
    {
        var root = GetNodeOrNull(RootNode);
        bool forward = to >= from;
        foreach (var track in anim.Tracks)
        {
            // Only method tracks have any effect. Value, transform, blend-shape and other tracks
            // are stored but never applied to nodes.
            if (track.Type != Animation.TrackType.Method || root == null)
            {
                continue;
            }
            var keys = new List<(double Time, Variant Key)>(track.Keys);
            if (!forward)
            {
                keys.Reverse();
            }
            foreach (var (time, key) in keys)
            {
                bool inside = forward ? time >= from && (time < to || last && time <= to)
                    : time <= from && (time > to || last && time >= to);
                if (!inside || key.Obj is not Collections.Dictionary d)
                {
                    continue;
                }
                var target = root.GetNodeOrNull(track.Path);
                var args = new List<Variant>();
                if (d.ContainsKey("args") && d["args"].Obj is Collections.Array a)
                {
                    for (int i = 0; i < a.Count; i++)
                    {
                        args.Add(a[i]);
                    }
                }
                target?.Call(d["method"].AsString(), args.ToArray());
                if (serial != _serial)
                {
                    return false;
                }
            }
        }
        return true;
    }
}

public partial class AnimationTree : AnimationMixer
{
    private Dictionary<string, Variant> _parameters = new();
    private AnimationNodeStateMachinePlayback _playback;

    public NodePath AnimPlayer { get; set; } = "";

    internal override bool SetCustom(string name, Variant value)
    {
        if (!name.StartsWith("parameters/"))
        {
            return base.SetCustom(name, value);
        }
        Playback();
        _parameters[name] = value;
        return true;
    }

    internal override bool GetCustom(string name, out Variant value)
    {
        if (name == "parameters/playback")
        {
            value = Playback();
            return true;
        }
        if (!name.StartsWith("parameters/"))
        {
            return base.GetCustom(name, out value);
        }
        Playback();
        return _parameters.TryGetValue(name, out value);
    }

    private AnimationNodeStateMachinePlayback Playback()
    {
        if (_playback?.Tree != this)
        {
            _parameters = new Dictionary<string, Variant>(_parameters);
            _playback = new AnimationNodeStateMachinePlayback { Tree = this };
        }
        return _playback;
    }
}

public partial class AnimationNodeStateMachinePlayback : Resource
{
    internal AnimationTree Tree;
    private StringName _current = "";

    /// <summary>
    /// The named animation plays straight away on the AnimPlayer node, with no state graph, path
    /// finding or crossfade as in Godot.
    /// </summary>
    public void Travel(StringName toNode, bool resetOnTeleport = true)
    {
        _current = toNode;
        if (Tree.Active)
        {
            Tree.GetNodeOrNull<AnimationPlayer>(Tree.AnimPlayer)?.Play(toNode);
        }
    }
}
