/*
 * Plays a one-shot robot explosion from five named child particle emitters. _Ready caches them, so
 * it must run before Play or Stop. Play restarts all five and frees the node after the longest
 * lifetime; Stop only halts emission.
 */
using Godot;
using System;

public partial class UsualRobotExplosion : Node3D
{
    private GpuParticles3D debris;
    private GpuParticles3D smoke;
    private GpuParticles3D fire;
    private GpuParticles3D head;
    private GpuParticles3D saw;

    public override void _Ready()
    {
        base._Ready();

        debris = GetNode<GpuParticles3D>("Debris");
        smoke = GetNode<GpuParticles3D>("Smoke");
        fire = GetNode<GpuParticles3D>("Fire");
        head = GetNode<GpuParticles3D>("Head");
        saw = GetNode<GpuParticles3D>("Saw");
    }

    public async void Play() {
        debris.Restart();
        smoke.Restart();   
        fire.Restart(); 
        head.Restart();     
        saw.Restart(); 

        // With lifetimes of 1, 2.5 and 0.8 this waits 2.5 s, so the last particles fade before the
        // node is freed.
        await ToSignal(GetTree().CreateTimer(GetMaxLifetime()), SceneTreeTimer.SignalName.Timeout);
        QueueFree();
    }

    public void Stop() {
        debris.Emitting = false;
        smoke.Emitting = false;  
        fire.Emitting = false;  
        head.Emitting = false;      
        saw.Emitting = false;       
    }

    /// <summary>
    /// Takes the largest Lifetime over the non-null emitters, starting at zero, so it yields 0 when
    /// none is set.
    /// </summary>
    private double GetMaxLifetime() {
        double maxLifetime = 0;

        if (debris != null) maxLifetime = Mathf.Max(maxLifetime, debris.Lifetime);
        if (smoke != null)  maxLifetime = Mathf.Max(maxLifetime, smoke.Lifetime);
        if (fire != null)   maxLifetime = Mathf.Max(maxLifetime, fire.Lifetime);
        if (head != null)   maxLifetime = Mathf.Max(maxLifetime, head.Lifetime);
        if (saw != null)    maxLifetime = Mathf.Max(maxLifetime, saw.Lifetime);

        return maxLifetime;
    }
}
