/*
 * Turns damage reported by the Body and Head child nodes into floating combat numbers, merging
 * hits that arrive close together. Each Damage event adds to a pending total and restarts a
 * countdown. _Process runs the countdown down and, when it crosses zero, shows one Label3D holding
 * the sum and clears the total. Body and head keep separate totals and timers, so they batch
 * independently.
 */
using Godot;

public partial class DummyTarget : Node3D
{
	[Export] public float FloatHeight = 1.5f;   // Height rise over lifetime
	[Export] public float FloatDuration = 0.8f; // Lifetime duration
	private DamageAccumulator _body;
	private DamageAccumulator _head;
	private Node3D _textAnchor;

	// Accumulation timers
	private float _pendingBody = 0f;
	private float _pendingHead = 0f;

	private float _bodyTimer = 0f;
	private float _headTimer = 0f;

	private const float AccumulateWindow = 0.07f; // seconds to accumulate before showing text
	
	public override void _Ready()
	{
		_body = GetNode<StaticBody3D>("Body") as DamageAccumulator;
		_head = GetNode<StaticBody3D>("Head") as DamageAccumulator;

		_textAnchor = GetNode<Node3D>("TextAnchor");

		_body.Damage += BodyDamage;
		_head.Damage += HeadDamage;
	}

	private void HeadDamage(float value)
	{
		_pendingHead += value;
		// Resetting the timer rather than adding to it extends the batch; hits of 10 at 0s and 5
		// at 0.05s show a single "-15" about 0.12s in.
		_headTimer = AccumulateWindow;
	}

	private void BodyDamage(float value)
	{
		_pendingBody += value;
		_bodyTimer = AccumulateWindow;
	}

	private void SpawnCombatText(float value, bool head)
	{
		Label3D text = new Label3D();
		// The "0.#" format keeps at most one decimal: 12.34 becomes "-12.3" and 12 becomes "-12".
		text.Text = $"-{value:0.#}";

		// Color
		text.Modulate = head ? Colors.Gold : Colors.Red;

		text.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
		
		// The label goes under the current scene rather than this node, so it does not move with
		// this target.
		GetTree().CurrentScene.AddChild(text);
		text.GlobalPosition = _textAnchor.GlobalPosition;
		
		// Animation: Float upward + fade out
		var tween = text.CreateTween();
		tween.TweenProperty(text, "global_position",
				_textAnchor.GlobalPosition + Vector3.Up * FloatHeight, FloatDuration)
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(Tween.EaseType.Out);

		// Parallel runs the fade alongside the rise; with the default 0.8s duration the fade
		// starts at 0.32s and finishes at 1.12s.
		tween.Parallel().TweenProperty(text, "modulate:a", 0.0f, FloatDuration)
			.SetDelay(FloatDuration * 0.4f);

		// The callback runs after the earlier steps finish, freeing the label once the tween ends.
		tween.TweenCallback(Callable.From(text.QueueFree));
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;

		// Body batch timer
		if (_bodyTimer > 0f)
		{
			_bodyTimer -= dt;
			if (_bodyTimer <= 0f)
			{
				SpawnCombatText(_pendingBody, false);
				_pendingBody = 0f;
			}
		}

		// Head batch timer
		if (_headTimer > 0f)
		{
			_headTimer -= dt;
			if (_headTimer <= 0f)
			{
				SpawnCombatText(_pendingHead, true);
				_pendingHead = 0f;
			}
		}
	}
}
