using Godot;

public partial class AIModule : Node
{
	[Export] public NavigationAgent3D Agent;

	private AIStateMachine _stateMachine;

	/// <summary>
	/// Called from RobotNPC._Ready, after the state machine child is ready.
	/// </summary>
	public void Initialize(RobotNPC robot)
	{
		_stateMachine = GetNode<AIStateMachine>("AIStateMachine");
		_stateMachine.Initialize(robot, Agent, this);
		_stateMachine.blackboard.startedAgentPos = robot.startedPos;
		_stateMachine.blackboard.enemyConfigure = robot.enemyConfigure;
	}

	/// <summary>
	/// The arm configuration picks the behaviour: two lasers snipe, and any saw, which is always on
	/// the right arm, goes in for melee.
	/// </summary>
	public void ProcessEnteredTarget(Player player)
	{
		_stateMachine.blackboard.player = player;
		_stateMachine.SetState(_stateMachine.blackboard.enemyConfigure switch
		{
			EEnemyConfigure.BothLasers        => EEnemyState.kSniper,
			EEnemyConfigure.BothSaws          => EEnemyState.kMeleeAttack,
			EEnemyConfigure.SawRightLaserLeft => EEnemyState.kMeleeAttack,
			_                                 => EEnemyState.kIdle
		});
	}

	public void ProcessExitedTarget(Player player)
	{
		_stateMachine.blackboard.player = null;
		_stateMachine.SetState(EEnemyState.kIdle);
	}

	public override void _PhysicsProcess(double delta)
	{
		_stateMachine?.UpdateState(delta);
	}
}
