/*
 * Editor-exported Godot resource with a robot's health, speed, bullet count and turning speed.
 */
using Godot;

[GlobalClass]
public partial class RobotStats : Resource
{
    [Export] public float Health = 100f, Speed = 12f;
    [Export] public int Bullets = 10;
    [Export] public float TurningSpeed = 1.5f;
}
