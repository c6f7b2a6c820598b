// Stand-in for the Debug Draw 3D addon's C# API: a renderer that draws nothing and prints one line per call.
using System;
using Godot;

public class DebugDraw3DConfig : IDisposable
{
    public void Dispose()
    {
    }
}

public class DebugDraw2DConfig
{
    public enum BlockPosition
    {
        LeftTop,
        RightTop,
        LeftBottom,
        RightBottom
    }

    public BlockPosition TextBlockPosition { get; set; } = BlockPosition.LeftTop;
}

/// <summary>
/// Unlike the Debug Draw 3D addon, nothing is drawn here: each call only prints one console line,
/// and DrawArrow leaves out isAbsoluteSize and duration.
/// </summary>
public static class DebugDraw3D
{
    public static DebugDraw3DConfig GetConfig() => new DebugDraw3DConfig();

    public static void DrawAabb(Aabb aabb, Color? color = null, float duration = 0)
        => GD.Print($"[DebugDraw3D] aabb {aabb.Position} {aabb.Size} {color} {duration}");

    public static void DrawLine(Vector3 a, Vector3 b, Color? color = null, float duration = 0)
        => GD.Print($"[DebugDraw3D] line {a} -> {b} {color} {duration}");

    public static void DrawSphere(Vector3 position, float radius = 0.5f, Color? color = null, float duration = 0)
        => GD.Print($"[DebugDraw3D] sphere {position} r={radius} {color} {duration}");

    public static void DrawArrow(Vector3 a, Vector3 b, Color? color = null, float arrowSize = 0.5f, bool isAbsoluteSize = false, float duration = 0)
        => GD.Print($"[DebugDraw3D] arrow {a} -> {b} {color} {arrowSize}");
}

public static class DebugDraw2D
{
    public static DebugDraw2DConfig Config { get; } = new DebugDraw2DConfig();

    public static void BeginTextGroup(string groupTitle, int groupPriority = 0, Color? groupColor = null)
        => GD.Print($"[DebugDraw2D] {Config.TextBlockPosition} {groupTitle}");

    public static void SetText(string key, string value = null, int priority = 0)
        => GD.Print($"[DebugDraw2D]   {key}: {value}");

    public static void EndTextGroup()
    {
    }
}
