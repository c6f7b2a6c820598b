/*
 * Laser arm weapon node that reports a fixed idle animation state name and exposes its hit-box
 * fragment. Its attack and update bodies are empty.
 */
using Godot;


public partial class LaserWeapon :  Node3D, IArmWeapon
{
    public string weaponType => "laser";

    public RobotArmStats armStats {get; set;}

    public void Attack()
    {
       
    }    

    public void AltAttack()
    {
        
    }


    public void Update(double delta)
    {

    }

    public string GetAnimationState()
    {
        return "laser_idle";
    }

    public RobotFragment GetRobotFragment()
    {
        // The fragment is the child node named ArmLaserStaticBody3D, looked up on each call.
        return GetNode<RobotFragment>("ArmLaserStaticBody3D"); ;
    }

}
