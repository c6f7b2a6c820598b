/*
 * Runs an enemy NPC's behaviour as a two-level state machine. The top-level state (idle, sniper or
 * melee attack) picks which substate cursor advances, and each substate sets the Type of one
 * shared AIGoal and waits on its Update result. Initialize must run before UpdateState, because it
 * wires the goal to the body, navigation agent and this machine, and stores the module whose agent
 * the melee state retargets. Each UpdateState call advances one substate step at most. When a
 * state's sequence ends, it resets its own substate to kInit and sets _currentStateSuccess to
 * success.
 */
using Godot;
using System;

public partial class AIStateMachine : Node
{
    private EEnemyState _currentState;
    private EResult _currentStateSuccess;
    /// <summary>
    /// One goal object serves every state, so changing behaviour means reassigning its Type rather
    /// than creating a new goal.
    /// </summary>
    private AIGoal _currentGoal = new AIGoal();
    /// <summary>
    /// The melee substates cast and read blackboard.player on every step, so it has to be assigned
    /// before the machine enters kMeleeAttack.
    /// </summary>
    public AIBlackboard blackboard = default;

    /// <summary>
    /// There is one cursor per top-level state, and SetState resets all three together.
    /// </summary>
    private EIdleSubstate idleSubstate = EIdleSubstate.kInit;
    private ESniperSubstate sniperSubstate = ESniperSubstate.kInit;
    private EMeleeAttackSubstate meleeSubstate = EMeleeAttackSubstate.kInit;

    private AIModule _aiModule;
    private RobotNPC _parentBody { get; set; }

    public override void _Ready()
    {
        base._Ready();

        _currentState = EEnemyState.kIdle;
        _currentStateSuccess = EResult.kRunning;
    }

    public void Initialize(RobotNPC body, NavigationAgent3D agent, AIModule aiModule)
    {
        _currentGoal.Initialize(body, agent, this);
        _aiModule = aiModule;
        _parentBody = body;
    }

    public void SetState(EEnemyState newState)
    {
        // Setting the state that is already active is ignored, so the running sequence carries on
        // instead of restarting from kInit.
        if (_currentState == newState)
        {            
            return;
        }
        // All three cursors are reset, not just the new state's, so any state entered later begins
        // from kInit.
        idleSubstate = EIdleSubstate.kInit;
        meleeSubstate = EMeleeAttackSubstate.kInit;
        sniperSubstate = ESniperSubstate.kInit;
        _currentState = newState;
    }

    public void UpdateBrain()
    {
    }

    public void UpdateTransition()
    {
        if (_currentStateSuccess == EResult.kSuccess)
        {
        }
    }

    //explicit call to process machine state
    public void UpdateState(double delta)
    {
        // Any state value other than these three makes this call do nothing.
        switch (_currentState)
        {
            case EEnemyState.kIdle:
                UpdateIdle(delta);
                break;

            case EEnemyState.kSniper:
                UpdateSniper(delta);
                break;

            case EEnemyState.kMeleeAttack:
                UpdateMeleAttack(delta);
                break;
        }
    }
    //idle substates
    public enum EIdleSubstate
    {
        kInit,
        kFindPointInRadius,
        kRotateToPath,
        kUpdate,
        kBreak,
        kFinish,
    }

    public void UpdateIdle(double delta)
    {
        switch (idleSubstate)
        {
            // Init only selects the goal, which first runs on the next call. Every later step
            // likewise sets the next goal's Type before advancing.
            case EIdleSubstate.kInit:
                _currentGoal.Type = AIGoal.EType.kFindPointInRadius;
                idleSubstate = EIdleSubstate.kFindPointInRadius;
                break;
            case EIdleSubstate.kFindPointInRadius:
                if (_currentGoal.Update(delta) == EResult.kSuccess)
                {
                    _currentGoal.Type = AIGoal.EType.kRotateToPath;
                    idleSubstate = EIdleSubstate.kRotateToPath;
                }
                break;
            case EIdleSubstate.kRotateToPath:
                if (_currentGoal.Update(delta) == EResult.kSuccess) {                  
                    _currentGoal.Type = AIGoal.EType.kMoveToPoint;
                    // The substate named kUpdate runs the move-to-point goal.
                    idleSubstate = EIdleSubstate.kUpdate;
                }
                break;

            case EIdleSubstate.kUpdate:
                if (_currentGoal.Update(delta) == EResult.kSuccess)
                {                    
                    _currentGoal.Type = AIGoal.EType.kBreak;
                    idleSubstate = EIdleSubstate.kBreak;
                }
                break;

            case EIdleSubstate.kBreak:
                // No new goal Type is set after the break goal succeeds, because kFinish does not
                // run a goal.
                if (_currentGoal.Update(delta) == EResult.kSuccess)
                {
                    idleSubstate = EIdleSubstate.kFinish;
                }
                break;

            case EIdleSubstate.kFinish:
            {
                // Resetting to kInit makes the next call start a fresh idle loop with a new point
                // search.
                idleSubstate = EIdleSubstate.kInit;
                _currentStateSuccess = EResult.kSuccess;
                break;
            }
                
        }
    }

    //sniper substates
    public enum ESniperSubstate
    {
        kInit,
        kAim,
        kShoot,
        kFinish,
    }
    public void UpdateSniper(double delta)
    {
        switch (sniperSubstate)
        {
            case ESniperSubstate.kInit:
                _currentGoal.Type = AIGoal.EType.kAim;
                sniperSubstate = ESniperSubstate.kAim;
                break;

            case ESniperSubstate.kAim:
                EResult aimResult = _currentGoal.Update(delta);
                if (aimResult == EResult.kSuccess)
                {
                    _currentGoal.Type = AIGoal.EType.kShoot;
                    sniperSubstate = ESniperSubstate.kShoot;
                }
                else if (aimResult == EResult.kFailure)
                {
                    sniperSubstate = ESniperSubstate.kInit;
                    _currentStateSuccess = EResult.kSuccess;
                }
                break;

            case ESniperSubstate.kShoot:
                EResult shootResult = _currentGoal.Update(delta);
                // Shooting returns to aiming whatever its outcome, so the state keeps cycling aim
                // and shoot until an aim fails.
                if (shootResult == EResult.kSuccess || shootResult == EResult.kFailure)
                {
                    _currentGoal.Type = AIGoal.EType.kAim;
                    sniperSubstate = ESniperSubstate.kAim;
                }
                break;
                
            case ESniperSubstate.kFinish:
                {
                    sniperSubstate = ESniperSubstate.kInit;
                    _currentStateSuccess = EResult.kSuccess;
                }
                break;
        }
    }

    //melee attack substates
    public enum EMeleeAttackSubstate
    {
        kInit,
        kGoToTarget,
        kAttack,
        kFinish,
    }
    public void UpdateMeleAttack(double delta)
    {
        switch (meleeSubstate)
        {
            case EMeleeAttackSubstate.kInit:
                // The navigation target is seeded from the player's position before the approach
                // goal starts.
                _aiModule.Agent.TargetPosition = ((Node3D)blackboard.player).Position;
                _currentGoal.Type = AIGoal.EType.kComeCloseTo;
                meleeSubstate = EMeleeAttackSubstate.kGoToTarget;
                break;

            case EMeleeAttackSubstate.kGoToTarget:
                // The target is refreshed on every step because the player may have moved since
                // the last call.
                _aiModule.Agent.TargetPosition = ((Node3D)blackboard.player).Position;

                // The comparison uses the squared distance, so 3.0 is about 1.73 units. For
                // example, a player 1.5 units away gives 2.25, which is within range.
                float distanceSquared = ((Node3D)_parentBody).Position.DistanceSquaredTo(((Node3D)blackboard.player).Position);
                // If a moving player is already in range, the attack starts at once and the break
                // skips this step's goal update.
                if (blackboard.player.Velocity.Length() > 0.1f &&
                    distanceSquared <= 3.0f)
                {
                    _currentGoal.Type = AIGoal.EType.kMeleeAttack;
                    meleeSubstate = EMeleeAttackSubstate.kAttack;
                    break;
                }
                if (_currentGoal.Update(delta) == EResult.kSuccess)
                {
                        _currentGoal.Type = AIGoal.EType.kMeleeAttack;
                        meleeSubstate = EMeleeAttackSubstate.kAttack;
                }
                break;

            case EMeleeAttackSubstate.kAttack:
                // The target is also kept on the player during the attack.
                _aiModule.Agent.TargetPosition = ((Node3D)blackboard.player).Position;
                EResult result = _currentGoal.Update(delta);
                if (result == EResult.kSuccess)
                {
                    
                    meleeSubstate = EMeleeAttackSubstate.kFinish;
                }
                else if(result == EResult.kFailure)
                {
                    // A failed attack sends the enemy back to approaching rather than ending the
                    // state.
                    _currentGoal.Type = AIGoal.EType.kComeCloseTo;
                    meleeSubstate = EMeleeAttackSubstate.kGoToTarget;
                }
                break;

            case EMeleeAttackSubstate.kFinish:
                // The next call after finishing starts again at kInit, which retargets the player.
                meleeSubstate = EMeleeAttackSubstate.kInit;
                _currentStateSuccess = EResult.kSuccess;
                break;
        }
    }
}
