/// <summary>
/// Fluent builder for a robot. Each arm-layout method calls ConfigureArms on the robot and returns
/// the builder so calls can be chained. Build then reads robot.enemyConfigure and copies the
/// matching health, body stats and per-arm stats from the robot's data manager. Build needs both
/// arms to already hold weapons, because it writes each weapon's armStats.
/// </summary>
public class RobotBuilder
{
    RobotNPC robot;

    public RobotBuilder(RobotNPC InRobot)
    {
        robot = InRobot;
    }

    public RobotBuilder SawRightLaserLeft()
    {
        robot.ConfigureArms(EEnemyWeaponType.Laser, EEnemyWeaponType.Saw);
        return this;
    }

    public RobotBuilder BothSaws()
    {
        robot.ConfigureArms(EEnemyWeaponType.Saw, EEnemyWeaponType.Saw);
        return this;
    }

    public RobotBuilder BothLasers()
    {
        robot.ConfigureArms(EEnemyWeaponType.Laser, EEnemyWeaponType.Laser);
        return this;
    }

    public RobotNPC Build()
    {
        var data = robot.dataManager;

        // Sets starting health from the stat set for the current configuration. A configuration
        // with no matching case leaves RobotHealth unchanged.
        switch (robot.enemyConfigure)
        {
            case EEnemyConfigure.SawRightLaserLeft:
                {
                    robot.RobotHealth = robot.dataManager.SawRightLaserLeftStats.Health;

                }
                break;
            case EEnemyConfigure.BothLasers:
                {
                    robot.RobotHealth = robot.dataManager.BothLaserStats.Health;
                }
                break;
            case EEnemyConfigure.BothSaws:
                {
                    robot.RobotHealth = robot.dataManager.BothSawStats.Health;
    
                }
                break;
        }

        // Any configuration other than these three leaves robotStats and both arms' stats as they
        // were.
        if( robot.enemyConfigure == EEnemyConfigure.BothSaws)
        {
            robot.robotStats = data.BothSawStats;
            robot.LeftArm.CurrentWeapon.armStats = data.ArmSawStats;
            robot.RightArm.CurrentWeapon.armStats = data.ArmSawStats;
        }
        else if( robot.enemyConfigure == EEnemyConfigure.BothLasers)
        {
            robot.robotStats = data.BothLaserStats;

            robot.LeftArm.CurrentWeapon.armStats = data.ArmLaserStats;
            robot.RightArm.CurrentWeapon.armStats = data.ArmLaserStats;
        }
        else if( robot.enemyConfigure == EEnemyConfigure.SawRightLaserLeft)
        {
            robot.robotStats = data.SawRightLaserLeftStats;

            // For the mixed layout, the left arm gets the laser stats and the right arm gets the
            // saw stats, matching the configuration's name.
            robot.LeftArm.CurrentWeapon.armStats = data.ArmLaserStats;

            robot.RightArm.CurrentWeapon.armStats = data.ArmSawStats;

        }

            return robot;
        }

    
    
}
