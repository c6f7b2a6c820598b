using Godot;

public partial class Target : StaticBody3D, IDamageable
{
	[Signal] public delegate void HitEventHandler();

	public float Health { get; private set; } = 1f;

	/// <summary>
	/// Any hit destroys the target; several hits in one frame count once, so the Spawner replaces it
	/// only once.
	/// </summary>
	public void TakeDamage(DamageInfo info)
	{
		if (IsQueuedForDeletion()) return;

		Health = 0;
		EmitSignal(SignalName.Hit);
		QueueFree();
	}
}
