/*
 * Forwards an arm's attack and per-frame update calls to its weapon. When no weapon is set, both
 * calls do nothing.
 */
using Godot;

public class ArmController
{
    public IArmWeapon CurrentWeapon {get; set;}
    public bool IsLeft {get; set;}

    public void Attack()
    {
        CurrentWeapon?.Attack();
    }

    public void Update(double delta)
    {
        CurrentWeapon?.Update(delta);
    }    

}
