/*
 * Kinds of robot parts, from body to sphere; Body is zero and the default.
 */
using Godot;

public enum RobotPartType
{
	Body,
	Head,
	Arm,
	Bottom,
	Battarie,
	Sphere
};
