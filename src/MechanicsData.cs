using Godot;

[GlobalClass]
public partial class MechanicsData : Resource
{
	public enum EType
	{
		kHeavy,
		kBounce,
		kSieve
	}

	[Export] public EType Type;

	/// <summary>
	/// Param is the heavy mechanic's extra damage, Param1 its knockback force and Param2 its beam
	/// width; MaxStack is the number of bounces.
	/// </summary>
	[Export] public float Param;
	[Export] public float Param1;
	[Export] public float Param2;
	[Export] public int MaxStack;

	[Export] public PackedScene Model;

	[Export] public Color BouncePathColor = new(1, 1, 1, 0.8f);
	[Export] public float BouncePathWidth = 0.02f;
	[Export] public float BouncePathFade = 0.3f;

	/// <summary>
	/// The name of the anchor node inside the barrel model that holds the mechanic's model.
	/// </summary>
	public static string GetJointName(EType type)
	{
		return type switch
		{
			EType.kHeavy  => "Heavy",
			EType.kBounce => "Bounce",
			EType.kSieve  => "Sieve",
			_             => type.ToString()
		};
	}
}
