// Stand-in for Godot's Variant, StringName, NodePath and Callable.
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot.Collections;

namespace Godot;

public sealed partial class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName(string value)
    {
        _value = value ?? "";
    }

    public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
    public static implicit operator string(StringName s) => s?._value;
    public static bool operator ==(StringName a, StringName b) => a?._value == b?._value;
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public sealed partial class NodePath
{
    private readonly string _path;

    public NodePath(string path)
    {
        _path = path ?? "";
    }

    public static implicit operator NodePath(string s) => new NodePath(s);
    public override string ToString() => _path;
}

public readonly partial struct Callable
{
    private readonly Func<Variant[], Variant> _call;

    private Callable(Func<Variant[], Variant> call)
    {
        _call = call;
    }

    public static Callable From(Action action) => new(_ => { action(); return default; });
    public static Callable From<T>(Action<T> action) => new(a => { action(a[0].As<T>()); return default; });
    public Variant Call(params Variant[] args) => _call == null ? default : _call(args);
}

public readonly partial struct Variant : IEquatable<Variant>
{
    public readonly object Obj;

    internal Variant(object o)
    {
        // Apart from enums, which become long, the CLR type is kept as given, so an int stays int
        // and a float stays float; Godot's Variant stores every integer as a 64-bit int and every
        // floating-point value as a double.
        Obj = o is Variant v ? v.Obj : o is Enum ? Convert.ToInt64(o) : o;
    }

    public static Variant From<T>(T value) => new(value);
    public T As<T>() => (T)ToObject(typeof(T));
    public string AsString() => As<string>();
    public float AsSingle() => As<float>();

    internal static bool IsNumber(object o) => o is int or long or uint or ulong or short or ushort or byte or sbyte or float or double;

    internal object ToObject(Type t)
    {
        if (t == typeof(Variant))
            return this;
        if (Obj == null)
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(Obj))
            return Obj;
        var inv = CultureInfo.InvariantCulture;
        if (t.IsEnum)
            return Enum.ToObject(t, Convert.ToInt64(Obj, inv));
        if (t == typeof(string))
            return Obj.ToString();
        if (t == typeof(StringName))
            return new StringName(Obj.ToString());
        if (t == typeof(NodePath))
            return new NodePath(Obj.ToString());
        if (t.IsPrimitive && (IsNumber(Obj) || Obj is bool))
            return Convert.ChangeType(Obj, t, inv);
        if (Obj is IVariantList list)
        {
            if (t.IsArray)
            {
                var items = new List<Variant>(list.Items());
                var arr = System.Array.CreateInstance(t.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                    arr.SetValue(items[i].ToObject(t.GetElementType()), i);
                return arr;
            }
            if (typeof(IVariantList).IsAssignableFrom(t))
            {
                var dst = (IVariantList)Activator.CreateInstance(t);
                foreach (var item in list.Items())
                    dst.AddItem(item);
                return dst;
            }
        }
        if (Obj is IVariantDict dict && typeof(IVariantDict).IsAssignableFrom(t))
        {
            var dst = (IVariantDict)Activator.CreateInstance(t);
            foreach (var pair in dict.Pairs())
                dst.Put(pair.Key, pair.Value);
            return dst;
        }
        throw new InvalidCastException($"Cannot convert {Obj.GetType().Name} to {t.Name}");
    }

    public bool Equals(Variant other)
    {
        if (Obj == null || other.Obj == null)
            return Obj == other.Obj;
        if (IsNumber(Obj) && IsNumber(other.Obj))
            return Convert.ToDouble(Obj) == Convert.ToDouble(other.Obj);
        if (Obj is string or StringName && other.Obj is string or StringName)
            return Obj.ToString() == other.Obj.ToString();
        return Obj.Equals(other.Obj);
    }

    public override bool Equals(object obj) => obj is Variant v && Equals(v);

    public override int GetHashCode() => Obj == null ? 0 : IsNumber(Obj) ? Convert.ToDouble(Obj).GetHashCode()
        : Obj is StringName ? Obj.ToString().GetHashCode() : Obj.GetHashCode();

    public override string ToString() => Obj == null ? "<null>" : Obj is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Obj.ToString();

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new(v);
    public static implicit operator Variant(uint v) => new(v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(ulong v) => new(v);
    public static implicit operator Variant(float v) => new(v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(StringName v) => new(v);
    public static implicit operator Variant(NodePath v) => new(v);
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(Vector3 v) => new(v);
    public static implicit operator Variant(Color v) => new(v);
    public static implicit operator Variant(Rid v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
    public static explicit operator bool(Variant v) => v.As<bool>();
    public static explicit operator int(Variant v) => v.As<int>();
    public static explicit operator uint(Variant v) => v.As<uint>();
    public static explicit operator long(Variant v) => v.As<long>();
    public static explicit operator ulong(Variant v) => v.As<ulong>();
    public static explicit operator float(Variant v) => v.As<float>();
    public static explicit operator double(Variant v) => v.As<double>();
    public static explicit operator string(Variant v) => v.As<string>();
    public static explicit operator Vector2(Variant v) => v.As<Vector2>();
    public static explicit operator Vector3(Variant v) => v.As<Vector3>();
    public static explicit operator Color(Variant v) => v.As<Color>();
    public static explicit operator Rid(Variant v) => v.As<Rid>();
    public static explicit operator GodotObject(Variant v) => v.As<GodotObject>();
}
