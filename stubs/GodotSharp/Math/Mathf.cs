// Stands in for Godot's math types: Mathf.
using System;
using System.Numerics;

namespace Godot;

public static partial class Mathf
{
    public const float Pi = MathF.PI, Tau = 2 * MathF.PI, Epsilon = 1e-6f, Inf = float.PositiveInfinity;

    public static float DegToRad(float deg) => deg * Pi / 180f;
    public static double DegToRad(double deg) => deg * Math.PI / 180.0;
    public static float RadToDeg(float rad) => rad * 180f / Pi;
    public static double RadToDeg(double rad) => rad * 180.0 / Math.PI;
    public static T Clamp<T>(T v, T min, T max) where T : INumber<T> => v < min ? min : v > max ? max : v;
    public static T Min<T>(T a, T b) where T : INumber<T> => a < b ? a : b;
    public static T Max<T>(T a, T b) where T : INumber<T> => a > b ? a : b;
    public static T Abs<T>(T s) where T : INumber<T> => T.Abs(s);
    public static float Sign(float s) => s > 0 ? 1 : s < 0 ? -1 : 0;
    public static int Sign(int s) => Math.Sign(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static float Acos(float s) => MathF.Acos(Clamp(s, -1f, 1f));
    public static float Asin(float s) => MathF.Asin(Clamp(s, -1f, 1f));
    public static float Atan(float s) => MathF.Atan(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static T Lerp<T>(T from, T to, T weight) where T : INumber<T> => from + (to - from) * weight;
    public static float MoveToward(float from, float to, float delta) =>
        Abs(to - from) <= delta ? to : from + Sign(to - from) * delta;
    public static float Wrap(float v, float min, float max) =>
        IsZeroApprox(max - min) ? min : min + PosMod(v - min, max - min);
    public static int Wrap(int v, int min, int max) => max == min ? min : min + PosMod(v - min, max - min);
    public static float PosMod(float a, float b) => a - b * MathF.Floor(a / b);
    public static int PosMod(int a, int b) => (a % b + b) % b;
    public static float AngleDifference(float from, float to) => PosMod(to - from + Pi, Tau) - Pi;
    public static bool IsZeroApprox(float s) => Abs(s) < Epsilon;
    public static bool IsEqualApprox(float a, float b) => a == b || Abs(a - b) < Max(Epsilon, Epsilon * Abs(a));
}
