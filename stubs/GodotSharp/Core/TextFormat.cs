// Stand-in for Godot's text value syntax shared by .tres files, project.godot and ConfigFile.
using System;
using Array = Godot.Collections.Array;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot.Collections;

namespace Godot;

internal sealed class TextReader
{
    private readonly string _s;
    private int _i;
    /// <summary>
    /// By default every ExtResource and SubResource reference resolves to null until a caller
    /// assigns this, whereas Godot's resource loader replaces such references with the resources
    /// they name.
    /// </summary>
    internal Func<string, string, object> Resolve = (kind, id) => null;

    internal TextReader(string text)
    {
        _s = text;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private void Skip()
    {
        while (_i < _s.Length)
        {
            if (char.IsWhiteSpace(_s[_i]))
                _i++;
            else if (_s[_i] == ';' || _s[_i] == '#')
            {
                while (_i < _s.Length && _s[_i] != '\n')
                    _i++;
            }
            else
                break;
        }
    }

    private char Peek()
    {
        Skip();
        return _i < _s.Length ? _s[_i] : '\0';
    }

    private void Expect(char c)
    {
        if (Peek() != c)
            throw new FormatException($"Expected '{c}' at {_i} in text value");
        _i++;
    }

    private string Word()
    {
        Skip();
        int start = _i;
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || "_/.-+".IndexOf(_s[_i]) >= 0))
            _i++;
        return _s[start.._i];
    }

    internal bool NextSection(out string tag, out System.Collections.Generic.Dictionary<string, Variant> attrs)
    {
        attrs = new();
        tag = null;
        while (Peek() != '\0' && Peek() != '[')
            NextEntry(out _, out _);
        if (Peek() == '\0')
            return false;
        _i++;
        tag = Word();
        while (Peek() != ']')
        {
            string key = Word();
            Expect('=');
            attrs[key] = ReadValue();
        }
        _i++;
        return true;
    }

    internal bool NextEntry(out string key, out Variant value)
    {
        key = null;
        value = default;
        if (Peek() == '[' || Peek() == '\0')
            return false;
        int start = _i;
        while (_i < _s.Length && _s[_i] != '=' && _s[_i] != '\n')
            _i++;
        key = _s[start.._i].Trim();
        if (key.StartsWith('"'))
            key = key.Trim('"');
        Expect('=');
        value = ReadValue();
        return true;
    }

    private string ReadString()
    {
        Expect('"');
        var sb = new StringBuilder();
        while (_s[_i] != '"')
        {
            char c = _s[_i++];
            if (c == '\\')
            {
                c = _s[_i++];
                c = c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 'u' => (char)Convert.ToInt32(_s.Substring((_i += 4) - 4, 4), 16), _ => c };
            }
            sb.Append(c);
        }
        _i++;
        return sb.ToString();
    }

    private List<Variant> ReadList(char close)
    {
        var list = new List<Variant>();
        while (Peek() != close)
        {
            list.Add(ReadValue());
            if (Peek() == ':' || Peek() == ',')
                _i++;
        }
        _i++;
        return list;
    }

    internal Variant ReadValue()
    {
        char c = Peek();
        if (c == '"')
            return ReadString();
        _i += c == '&' || c == '[' || c == '{' ? 1 : 0;
        if (c == '&')
            return new StringName(ReadString());
        if (c == '[')
            return ToArray(ReadList(']'));
        if (c == '{')
        {
            var dict = new Dictionary();
            var items = ReadList('}');
            for (int k = 0; k + 1 < items.Count; k += 2)
                dict[items[k]] = items[k + 1];
            return dict;
        }
        string word = Word();
        if (word.Length > 0 && (char.IsDigit(word[0]) || word[0] == '-' || word[0] == '+' || word[0] == '.'))
        {
            if (word.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(word, NumberStyles.Integer, Inv, out long l))
                return l >= int.MinValue && l <= int.MaxValue ? (int)l : l;
            return word switch { "-inf" => double.NegativeInfinity, _ => double.Parse(word, Inv) };
        }
        if (word == "Object")
            return ReadObject();
        // The bracketed element type is skipped, so Array[int]([1, 2]) comes back as an untyped
        // collection, while Godot's parser keeps the typed Array or Dictionary.
        if (word is "Array" or "Dictionary")
        {
            if (Peek() == '[')
                _i = _s.IndexOf(']', _i) + 1;
            Expect('(');
            var inner = ReadValue();
            Expect(')');
            return inner;
        }
        if (word is "true" or "false" or "null" or "inf" or "nan")
            return word switch { "true" => true, "false" => false, "null" => new Variant(null), "inf" => double.PositiveInfinity, _ => double.NaN };
        Expect('(');
        return Make(word, ReadList(')'));
    }

    private static Variant ToArray(List<Variant> items)
    {
        var arr = new Array();
        items.ForEach(arr.Add);
        return arr;
    }

    /// <summary>
    /// Only Vector2, Vector3, Color and the two resource references are built here; any other
    /// constructor, such as Transform3D or Quaternion, comes back as a plain Array of its
    /// arguments, unlike Godot's parser, which builds the typed value.
    /// </summary>
    private Variant Make(string word, List<Variant> a)
    {
        float F(int k) => a[k].As<float>();
        return word switch
        {
            "Vector2" => new Vector2(F(0), F(1)),
            "Vector3" => new Vector3(F(0), F(1), F(2)),
            "Color" => new Color(F(0), F(1), F(2), a.Count > 3 ? F(3) : 1),
            "ExtResource" or "SubResource" => new Variant(Resolve(word, a[0].AsString())),
            _ => ToArray(a),
        };
    }

    private Variant ReadObject()
    {
        Expect('(');
        string type = Word();
        var obj = (GodotObject)Activator.CreateInstance(ResourceLoader.FindClass(type)
            ?? throw new FormatException("Unknown class " + type));
        while (Peek() == ',')
        {
            _i++;
            string key = ReadString();
            Expect(':');
            obj.Set(key, ReadValue());
        }
        Expect(')');
        return obj;
    }
}

internal static class TextWriter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Number(object n, bool forceDot)
    {
        if (n is float or double)
        {
            double d = Convert.ToDouble(n);
            string s = n is float f ? f.ToString("R", Inv) : d.ToString("R", Inv);
            s = s.Replace("E", "e");
            return forceDot && Math.Floor(d) == d && !s.Contains('e') && !double.IsInfinity(d) ? s + ".0" : s;
        }
        return Convert.ToString(n, Inv);
    }

    internal static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s)
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\t' => "\\t", '\r' => "\\r", _ => c.ToString() });
        return sb.Append('"').ToString();
    }

    internal static string Write(Variant v)
    {
        object o = v.Obj;
        switch (o)
        {
            case null:
                return "null";
            case bool b:
                return b ? "true" : "false";
            case string s:
                return Quote(s);
            case StringName sn:
                return "&" + Quote(sn);
            case Vector2 v2:
                return $"Vector2({Number(v2.X, false)}, {Number(v2.Y, false)})";
            case Vector3 v3:
                return $"Vector3({Number(v3.X, false)}, {Number(v3.Y, false)}, {Number(v3.Z, false)})";
            case Color c:
                return $"Color({Number(c.R, false)}, {Number(c.G, false)}, {Number(c.B, false)}, {Number(c.A, false)})";
            case IVariantList list:
                return "[" + string.Join(", ", EnumerateWrite(list.Items())) + "]";
            case IVariantDict dict:
                var parts = new List<string>();
                foreach (var pair in dict.Pairs())
                    parts.Add(Write(pair.Key) + ": " + Write(pair.Value));
                return parts.Count == 0 ? "{}" : "{\n" + string.Join(",\n", parts) + "\n}";
            case GodotObject obj:
                var sb = new StringBuilder("Object(" + obj.GetType().Name);
                var types = new List<Type>();
                for (var t = obj.GetType(); t != typeof(Resource) && t != typeof(GodotObject); t = t.BaseType)
                    types.Insert(0, t);
                foreach (var t in types)
                {
                    foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (p.CanWrite && p.GetIndexParameters().Length == 0)
                            sb.Append($",{Quote(GodotObject.ToSnake(p.Name))}:{Write(new Variant(p.GetValue(obj)))}");
                    }
                }
                return sb.Append(')').ToString();
            default:
                return Variant.IsNumber(o) ? Number(o, true) : Quote(o.ToString());
        }
    }

    private static IEnumerable<string> EnumerateWrite(IEnumerable<Variant> items)
    {
        foreach (var item in items)
            yield return Write(item);
    }
}
