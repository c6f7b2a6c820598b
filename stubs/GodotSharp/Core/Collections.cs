// Stand-in for Godot's Godot.Collections Array, Array<T>, Dictionary and Dictionary<TKey, TValue>.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>
/// Godot has no such interface. It lets code read or fill any of these collections as Variants
/// without knowing the element type.
/// </summary>
internal interface IVariantList
{
    IEnumerable<Variant> Items();
    void AddItem(Variant v);
}

internal interface IVariantDict
{
    IEnumerable<KeyValuePair<Variant, Variant>> Pairs();
    void Put(Variant key, Variant value);
}

public partial class Array : IEnumerable<Variant>, IVariantList
{
    /// <summary>
    /// Items live in a managed List inside this object rather than in engine memory, as they do in
    /// Godot's Array.
    /// </summary>
    private readonly List<Variant> _items = new();

    public int Count => _items.Count;
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(Variant item) => _items.Add(item);
    public bool Contains(Variant item) => _items.Contains(item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void Clear() => _items.Clear();
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    IEnumerable<Variant> IVariantList.Items() => _items;
    void IVariantList.AddItem(Variant v) => _items.Add(v);
    public static implicit operator Variant(Array a) => new(a);
}

public partial class Array<T> : IList<T>, IVariantList
{
    private readonly List<T> _items;

    public Array()
    {
        _items = new List<T>();
    }

    public Array(IEnumerable<T> items)
    {
        _items = new List<T>(items);
    }

    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public int IndexOf(T item) => _items.IndexOf(item);
    public bool Contains(T item) => _items.Contains(item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void Clear() => _items.Clear();
    public void CopyTo(T[] array, int index) => _items.CopyTo(array, index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    IEnumerable<Variant> IVariantList.Items()
    {
        foreach (var item in _items)
            yield return Variant.From(item);
    }

    void IVariantList.AddItem(Variant v) => _items.Add(v.As<T>());
    public static implicit operator Variant(Array<T> a) => new(a);
}

public partial class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>, IVariantDict
{
    /// <summary>
    /// The map is a System.Collections.Generic.Dictionary, and that class does not promise any
    /// enumeration order. Godot's Dictionary keeps insertion order.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();

    public int Count => _map.Count;
    public Variant this[Variant key] { get => _map[key]; set => _map[key] = value; }
    public ICollection<Variant> Keys => _map.Keys;
    public ICollection<Variant> Values => _map.Values;
    public void Add(Variant key, Variant value) => _map.Add(key, value);
    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);
    public bool Remove(Variant key) => _map.Remove(key);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    IEnumerable<KeyValuePair<Variant, Variant>> IVariantDict.Pairs() => _map;
    void IVariantDict.Put(Variant key, Variant value) => _map[key] = value;
    public static implicit operator Variant(Dictionary d) => new(d);
}

public partial class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IVariantDict
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _map = new();

    public int Count => _map.Count;
    public bool IsReadOnly => false;
    public TValue this[TKey key] { get => _map[key]; set => _map[key] = value; }
    public ICollection<TKey> Keys => _map.Keys;
    public ICollection<TValue> Values => _map.Values;
    public void Add(TKey key, TValue value) => _map.Add(key, value);
    public bool ContainsKey(TKey key) => _map.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);
    public bool Remove(TKey key) => _map.Remove(key);
    public void Clear() => _map.Clear();
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => _map.Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_map).Contains(item);
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)_map).CopyTo(array, index);
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_map).Remove(item);
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    IEnumerable<KeyValuePair<Variant, Variant>> IVariantDict.Pairs()
    {
        foreach (var pair in _map)
            yield return new(Variant.From(pair.Key), Variant.From(pair.Value));
    }

    void IVariantDict.Put(Variant key, Variant value) => _map[key.As<TKey>()] = value.As<TValue>();
    public static implicit operator Variant(Dictionary<TKey, TValue> d) => new(d);
}
