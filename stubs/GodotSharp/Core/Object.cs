// Stand-in for Godot's Object, RefCounted, Resource, SignalAwaiter, script attributes and core enums.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using Godot.Collections;

namespace Godot;

public partial class GodotObject : IDisposable
{
    private static ulong _nextId = 1;
    private ulong _id = _nextId++;
    private List<(StringName Signal, SignalAwaiter Awaiter)> _awaiters;
    internal bool Freed;

    public class SignalName { }

    public class MethodName { }

    internal const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public ulong GetInstanceId() => _id;
    public static bool IsInstanceValid(GodotObject o) => o != null && !o.Freed;
    public virtual void _Notification(int what) { }

    public virtual void _ValidateProperty(Dictionary property) { }

    protected virtual bool RaiseSignal(StringName signal, Variant[] args) => false;

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        SceneTree.Guard(() => RaiseSignal(signal, args));
        if (_awaiters != null)
        {
            var due = _awaiters.FindAll(a => a.Signal == signal);
            _awaiters.RemoveAll(a => a.Signal == signal);
            foreach (var a in due)
                a.Awaiter.Complete(args);
        }
        // Ok comes back whether or not the signal exists or has any listener, unlike Godot, which
        // reports an error for a signal the object does not declare.
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        (source._awaiters ??= new()).Add((signal, awaiter));
        return awaiter;
    }

    internal static string ToPascal(string name)
    {
        var sb = new StringBuilder();
        foreach (var part in name.Split('_', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(char.ToUpperInvariant(part[0])).Append(part, 1, part.Length - 1);
        return sb.ToString();
    }

    internal static string ToSnake(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0 && (char.IsLower(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1])))
                sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    internal static MemberInfo FindMember(Type type, string name)
    {
        foreach (var n in new[] { name, ToPascal(name) })
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(n, All);
                if (f != null)
                    return f;
                var p = t.GetProperty(n, All);
                if (p != null && p.GetIndexParameters().Length == 0)
                    return p.CanWrite ? p : (MemberInfo)t.GetField($"<{n}>k__BackingField", All) ?? p;
            }
        }
        return null;
    }

    internal static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
    internal static object GetMember(object o, MemberInfo m) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);

    internal static void SetMember(object o, MemberInfo m, Variant value)
    {
        var v = value.ToObject(MemberType(m));
        if (m is FieldInfo f)
            f.SetValue(o, v);
        else
            ((PropertyInfo)m).SetValue(o, v);
    }

    internal virtual bool SetCustom(string name, Variant value) => false;

    internal virtual bool GetCustom(string name, out Variant value)
    {
        value = default;
        return false;
    }

    public void Set(StringName property, Variant value)
    {
        if (!SetCustom(property, value) && FindMember(GetType(), property) is MemberInfo m)
            SetMember(this, m, value);
    }

    public Variant Get(StringName property)
    {
        if (GetCustom(property, out var custom))
            return custom;
        var m = FindMember(GetType(), property);
        return m == null ? default : new Variant(GetMember(this, m));
    }

    public Variant Call(StringName method, params Variant[] args)
    {
        foreach (var n in new[] { (string)method, ToPascal(method) })
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(All))
                {
                    var ps = mi.GetParameters();
                    if (mi.Name != n || mi.IsGenericMethod || ps.Length < args.Length || System.Array.FindAll(ps, p => !p.IsOptional).Length > args.Length)
                        continue;
                    var values = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                        values[i] = i < args.Length ? args[i].ToObject(ps[i].ParameterType) : ps[i].DefaultValue;
                    try
                    {
                        return new Variant(mi.Invoke(this, values));
                    }
                    catch (TargetInvocationException e)
                    {
                        // An exception thrown by the called method is rethrown to the caller with
                        // its original stack, unlike Godot, which catches exceptions from a C#
                        // method reached through Call and logs them.
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                }
            }
        }
        GD.PushError($"Method '{method}' not found on {GetType().Name}");
        return default;
    }

    public void CallDeferred(StringName method, params Variant[] args) => SceneTree.Defer(() => Call(method, args));
    public void SetDeferred(StringName property, Variant value) => SceneTree.Defer(() => Set(property, value));

    public void Free()
    {
        if (!Freed)
        {
            OnFree();
            Freed = true;
        }
    }

    internal virtual void OnFree() { }

    internal void ResetIdentity()
    {
        _id = _nextId++;
        _awaiters = null;
        Freed = false;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    public override string ToString() => $"<{GetType().Name}#{_id}>";
}

public partial class SignalAwaiter : INotifyCompletion
{
    private Action _continuation;
    private Variant[] _result;

    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;

    public void OnCompleted(Action continuation)
    {
        if (IsCompleted)
            continuation();
        else
            _continuation += continuation;
    }

    internal void Complete(Variant[] args)
    {
        IsCompleted = true;
        _result = args;
        var c = _continuation;
        _continuation = null;
        c?.Invoke();
    }
}

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";

    /// <summary>
    /// The subresources flag is ignored: MemberwiseClone copies fields shallowly, so nested
    /// resources stay shared even when it is true, unlike Godot, which duplicates them then.
    /// </summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.ResetIdentity();
        copy.ResourcePath = "";
        return copy;
    }
}

#pragma warning disable CS9113
public sealed class ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") : Attribute;

public sealed class ExportCategoryAttribute(string name) : Attribute;

public sealed class ExportGroupAttribute(string name, string prefix = "") : Attribute;

public sealed class ExportSubgroupAttribute(string name, string prefix = "") : Attribute;

public sealed class GlobalClassAttribute : Attribute;

public sealed class ToolAttribute : Attribute;

public sealed class SignalAttribute : Attribute;

public enum PropertyHint { None = 0, Range = 1, Enum = 2, Flags = 6 }

[Flags]
public enum PropertyUsageFlags { None = 0, Storage = 2, Editor = 4, Default = 6, NoEditor = 2 }

public enum Error
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
    CantOpen = 19,
    InvalidData = 30,
    InvalidParameter = 31,
    DoesNotExist = 33,
    ParseError = 43,
}
