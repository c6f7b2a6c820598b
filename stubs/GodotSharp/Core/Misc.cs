// Stand-in for Godot's GD, OS, Engine and RandomNumberGenerator.
using System;
using System.Globalization;
using System.Text;

namespace Godot;

public static partial class GD
{
    private static readonly RandomNumberGenerator _rng = new();

    private static string Join(object[] what)
    {
        var sb = new StringBuilder();
        foreach (var o in what ?? new object[] { null })
            sb.Append(o is Variant v ? v.ToString() : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "<null>");
        return sb.ToString();
    }

    public static void Print(params object[] what) => Console.WriteLine(Join(what));
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(Join(what));
    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + Join(what));
    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + Join(what));
    public static double RandRange(double from, double to) => from + _rng.Randf() * (to - from);
    public static int RandRange(int from, int to) => _rng.RandiRange(from, to);
    public static float Randf() => _rng.Randf();
    public static uint Randi() => _rng.Randi();
}

public static partial class OS
{
    /// <summary>
    /// This can be set here. In Godot it is fixed by the kind of build and is read-only.
    /// </summary>
    public static bool DebugBuild { get; set; } = true;
    public static bool IsDebugBuild() => DebugBuild;
}

public static partial class Engine
{
    /// <summary>
    /// This is always false here, while Godot returns true when the code runs inside the editor.
    /// </summary>
    public static bool IsEditorHint() => false;
}

public partial class RandomNumberGenerator : RefCounted
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong Increment = 1442695040888963407UL;
    private ulong _seed;
    private ulong _state;

    public RandomNumberGenerator()
    {
        Randomize();
    }

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            Randi();
            _state += value;
            Randi();
        }
    }

    public void Randomize() => Seed = (ulong)Random.Shared.NextInt64();

    public uint Randi()
    {
        ulong old = _state;
        _state = old * Multiplier + Increment;
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rot = (int)(old >> 59);
        return (xorShifted >> rot) | (xorShifted << (-rot & 31));
    }

    public float Randf() => (float)(Randi() / 4294967296.0);
    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    public int RandiRange(int from, int to)
    {
        if (from > to)
            (from, to) = (to, from);
        ulong bound = (ulong)((long)to - from + 1);
        if (bound > uint.MaxValue)
            return (int)(from + Randi());
        uint b = (uint)bound;
        uint threshold = unchecked(0u - b) % b;
        uint r;
        do
            r = Randi();
        while (r < threshold);
        return (int)(from + r % b);
    }
}
