/*
 * Scene node that holds stat resources for each robot configuration and each arm weapon type, plus
 * one damage multiplier per body part. RobotBuilder reads the stat sets when it finishes a robot.
 * The setters are private, so these values are set only through exported scene or inspector data.
 * All multipliers start at 1.
 */
using Godot;

public partial class RobotDataManager : Node
{
    [Export]
    public RobotStats SawRightLaserLeftStats {get; private set;}

    [Export]
    public RobotStats BothSawStats {get; private set;}

    [Export]
    public RobotStats BothLaserStats {get; private set;}

	[Export]
	public RobotArmStats ArmLaserStats {get; private set;}

    [Export]
	public RobotArmStats ArmSawStats {get; private set;}
  
	[Export]
	public float BodyDamageMultiplier {get; private set;} = 1.0f;
    [Export]
	public float HeadDamageMultiplier {get; private set;} = 1.0f;
    [Export]
	public float ArmDamageMultiplier {get; private set;} = 1.0f;
    [Export]
	public float BottomDamageMultiplier {get; private set;} = 1.0f;
    [Export]
	public float BattarieDamageMultiplier {get; private set;} = 1.0f;
    [Export]
	public float SphereDamageMultiplier {get; private set;} = 1.0f;


}
