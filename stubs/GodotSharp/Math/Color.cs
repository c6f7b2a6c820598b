// Stands in for Godot's math types: Color and the named Colors.

namespace Godot;

public partial record struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1) => (R, G, B, A) = (r, g, b, a);

    public Color Lerp(Color to, float w) =>
        new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
}

public static partial class Colors
{
    public static Color Red => new(1, 0, 0);
    public static Color Yellow => new(1, 1, 0);
    public static Color Cyan => new(0, 1, 1);
    /// <summary>
    /// Godot's Gold has green 0.843137.
    /// </summary>
    public static Color Gold => new(1, 0.84f, 0);
    public static Color LimeGreen => new(0.2f, 0.8f, 0.2f);
}
