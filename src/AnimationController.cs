/*
 * Drives a robot's Godot AnimationTree by writing blend positions and boolean transition
 * conditions. Walking and stopping set their two conditions as opposite pairs, so only one of them
 * is true at a time. The melee condition stays true until StopPlayMeleeAttack clears it.
 */
using Godot;

public class AnimationController
{
    private AnimationTree animationTree {get; set;}
    private AnimationPlayer animationPlayer {get; set;}

    private RobotNPC robotOwner {get; set;}

    public AnimationController(RobotNPC InRobotOwner, AnimationTree InAnimationTree, AnimationPlayer InAnimationPlayer ) 
    {
        robotOwner = InRobotOwner;
        animationTree = InAnimationTree;
        animationPlayer = InAnimationPlayer;


    }

    public void SetMovingValue(float normalized)
    {
        // Keeps the blend position within 0 to 1. For example, 1.4 becomes 1 and -0.2 becomes 0.
        normalized = Mathf.Clamp(normalized, 0f, 1f); // 안전하게
        animationTree.Set("parameters/moving/blend_position", normalized);
        // The stop blend space gets the same value as the moving one, so the stopping animation
        // matches the speed that was last reached.
        animationTree.Set("parameters/stop/blend_position", normalized);
    }

    public void PlayWalking()
    {
        animationTree.Set("parameters/conditions/is_stop_walking", false);
        animationTree.Set("parameters/conditions/is_moving", true);
    }

    public void StopWalking()
    {
        animationTree.Set("parameters/conditions/is_stop_walking", true);
        animationTree.Set("parameters/conditions/is_moving", false);
    }

    public void PlayRandomMeleeAttack()
    {
        animationTree.Set("parameters/conditions/is_melee_attack", true);

        // The state machine's playback object is fetched from the tree on each call and cast, then
        // asked to travel to the melee_1 state.
        var playback = (AnimationNodeStateMachinePlayback)animationTree.Get("parameters/playback");
        playback.Travel("melee_1", true);

    }
    public void StopPlayMeleeAttack()
    {
        animationTree.Set("parameters/conditions/is_melee_attack", false);
    }



}
