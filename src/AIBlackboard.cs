/*
 * Bundles an agent's start position, player, configuration and move target into one value.
 */
using Godot;

public struct AIBlackboard
{
    public Vector3 startedAgentPos;
    public Player player;
    public EEnemyConfigure enemyConfigure;
    public Vector3 pointToMove;
}
