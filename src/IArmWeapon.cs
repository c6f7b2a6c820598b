/*
 * Contract for an arm weapon: type name, stats, primary and alternate attacks, delta-timed update,
 * animation state and fragment.
 */
using Godot;
using Vector3 = Godot.Vector3;

public interface IArmWeapon {
    public string weaponType { get; }
    public RobotArmStats armStats { get; set; }

    public void Attack();
    public void AltAttack();
    public string GetAnimationState();
    public void Update(double delta);
    public RobotFragment GetRobotFragment();
}
