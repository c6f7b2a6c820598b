/*
 * Enemy arm loadouts: none, saw with laser, two saws, or two lasers.
 */
using Godot;

public enum EEnemyConfigure {
    None,
    SawRightLaserLeft,
    BothSaws,
    BothLasers,
}
