/*
 * Godot resource that holds editor-exported minimum and maximum bounds for each weapon stat, so
 * one set of limits can be saved as an asset.
 */
using Godot;

[GlobalClass]
public partial class ModLimits : Resource
{
    [Export] public float DamageMin = 0;
    [Export] public float DamageMax = 0;

    [Export] public float ProjectileVelocityMin = 0;
    [Export] public float ProjectileVelocityMax = 0;

    /// <summary>
    /// Unlike the other pairs, both scale bounds default to 1 rather than 0.
    /// </summary>
    [Export] public float ScaleMulMin = 1;
    [Export] public float ScaleMulMax = 1;

    [Export] public float FireRateMin = 0;
    [Export] public float FireRateMax = 0;

    [Export] public float ReloadSpeedMin = 0;
    [Export] public float ReloadSpeedMax = 0;

    /// <summary>
    /// Magazine bounds are unsigned, so they cannot go below zero, unlike the signed pellet bounds.
    /// </summary>
    [Export] public uint MagSizeMin = 0;
    [Export] public uint MagSizeMax = 0;

    [Export] public float SpreadMin = 0;
    [Export] public float SpreadMax = 0;

    [Export] public int PelletsCountMin = 0;
    [Export] public int PelletsCountMax = 0;
}
