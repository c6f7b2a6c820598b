/*
 * Describes one attachable weapon part: its model scene, mechanics, stat modifier and the joint it
 * mounts on. GetJointName turns a joint into its name, falling back to the enum's own text.
 */
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class WeaponPartData : Resource
{
	public enum EWeaponPartJoint
	{
		EButt,
		EScope,
		EMag,
		EBarrel
	}

	[Export] public PackedScene Model;

	[Export] public Array<MechanicsData> Mechanics { get; set; } = new ();

	[Export] public EWeaponPartJoint Joint = EWeaponPartJoint.EBarrel;

	[Export] public ModifierData Modifier;

	public static string GetJointName(EWeaponPartJoint joint)
	{
		return joint switch
		{
			EWeaponPartJoint.EButt   => "Butt",
			EWeaponPartJoint.EScope  => "Scope",
			EWeaponPartJoint.EMag    => "Mag",
			EWeaponPartJoint.EBarrel => "Barrel",
			_                        => joint.ToString()
		};
	}
}
