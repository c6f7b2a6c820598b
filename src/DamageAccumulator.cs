using Godot;

public partial class DamageAccumulator : StaticBody3D, IDamageable
{
	[Signal] public delegate void DamageEventHandler(float value);

	/// <summary>
	/// Never reduced; each hit is only reported through the Damage signal.
	/// </summary>
	public float Health { get; } = 100f;

	public void TakeDamage(DamageInfo info)
	{
		EmitSignal(SignalName.Damage, info.Damage);
	}
}
