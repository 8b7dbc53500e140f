using TalvoVia;
using Talnodor.TopDown.Core;
using BrileTec.Simulation.AI;
using SFML.Graphics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Init-only properties, so a theme overrides single values with a with-expression. Record equality
/// compares the delegate properties by reference, so two themes built with separate lambdas never
/// compare equal.
/// </summary>
public sealed record UnitIndicatorTheme
{
	public Color HealthBack { get; init; } = new Color(18, 20, 26, 200);
	public Color HealthFull { get; init; } = new Color(120, 220, 130);
	public Color HealthMid { get; init; } = new Color(238, 184, 82);
	public Color HealthLow { get; init; } = new Color(244, 88, 94);
	public Color? HostileHealth { get; init; } = null;     // null = same as friendly
	public float MidBelow { get; init; } = 0.6f;
	public float LowBelow { get; init; } = 0.3f;
	public float WidthOfRadius { get; init; } = 2.4f;   // ~2.4 battlefield radii
	public float HeightOfRadius { get; init; } = 0.22f;
	public float MinimumHeight { get; init; } = 4f;
	public float Gap { get; init; } = 8f;
	public Color? Frame { get; init; } = null;
	// Damage-lag ("ghost") bar: a second bar in a dimmer, desaturated red that
	// snaps DOWN at the instant damage is applied and HOLDS there for a moment
	// before it drains to meet the real bar.
	public Color? DamageLag { get; init; } = null;
	/// <summary>
	/// With the defaults the ghost bar meets the real bar 0.85 s after a hit: it holds for 0.25 s,
	/// then drains for 0.6 s.
	/// </summary>
	public float DamageLagHoldSeconds { get; init; } = 0.25f;
	public float DamageLagDrainSeconds { get; init; } = 0.6f;

	// Which tier a given agent falls in.
	public Func<AIAgentSnapshot, SnapshotScene, UnitTier>? Tier { get; init; } = null;
	public float EliteScale { get; init; } = 1.0f;
	public float BossScale { get; init; } = 1.0f;
	public Color? EliteFrame { get; init; } = null;
	public Color? BossFrame { get; init; } = null;

	/// The agent's display name under `(agent, scene)`.
	public Func<AIAgentSnapshot, SnapshotScene, UnitTier, string?>? Name { get; init; } = null;
	public FontAsset? NameFont { get; init; } = null;
	public uint NameSize { get; init; } = 12;
	public bool NameOnScreen { get; init; } = false;
	public Color NameColor { get; init; } = new Color(241, 238, 223);

	public Color? Hover { get; init; } = null;
	public Color? Selection { get; init; } = null;
	public Color? TargetMark { get; init; } = null;
	public Color? AttackCue { get; init; } = null;
	public float AttackCueStrength { get; init; } = 1f;
	public float MeleeReachMetres { get; init; } = 2.4f;
	public float MeleeArcDegrees { get; init; } = 80f;
	public float RangedReachMetres { get; init; } = 9f;
	public float RangedArcDegrees { get; init; } = 7f;
}
