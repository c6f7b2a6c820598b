/*
 * Static physics body for one robot part. It passes any damage it receives to its parent robot,
 * tagged with its part type.
 */
using Godot;

public partial class RobotFragment : StaticBody3D, IDamageable
{
    [Export]
    public RobotPartType PartType;

    public RobotNPC robotParent {get; set;}

    public void TakeDamage(DamageInfo info)
    {        
        // If no parent robot has been assigned, the damage is dropped.
        robotParent?.TakeDamageToPart(PartType, info);
    }


    public float Health { get; } = 100.0f; //로봇 프래그먼트는 체력이 곧 로봇의 체력이다



}
