/*
 * Supplies the engine's light list each frame and runs a spark particle pool alongside it. Gather
 * is installed as the light provider. It reads the timeline's presented frame sample when one
 * exists, and otherwise the snapshot callback. It adds a warm light for each living, on-screen
 * player, a themed light for each visible skill cast, and one spark burst per cast ID once its
 * impact window is reached. Loop advances the sparks and, on its first call, installs the bloom
 * and hooks the room-change and close events, all of which Dispose undoes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;
using TalvoVia;
using GolgedarVector = System.Numerics.Vector2;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Color = SFML.Graphics.Color;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Per-frame scene lighting: a radial glow around each living player and around
/// each visible skill cast, plus a one-off spark burst at each cast's impact tick.
/// </summary>
public sealed class AldetoSceneLighting : LightingLayer, IDisposable
{
	private readonly Func<WorldStateSnapshot?> _snapshot;
	private readonly Func<FloatRect> _bounds;
	private readonly WorldProjection _projection = new(32f);
	private readonly ParticlePool _particles = new(256, 17);
	private readonly Vertex[] _vertices = new Vertex[1024];
	/// <summary>
	/// IDs of casts that have already burst sparks. Gather prunes it to _active, so IDs of casts
	/// that stop being listed drop out.
	/// </summary>
	private readonly HashSet<int> _impacts = new();
	private readonly HashSet<int> _active = new();
	private readonly SnapshotTimeline? _timeline;
	/// <summary>
	/// A negative value means no previous frame time, so the first timeline frame only records its
	/// time and does not tick.
	/// </summary>
	private float _lastFrameSeconds = -1f;
	private readonly SceneBloom _bloom = new()
	{
		Threshold = 0.78f,
		Strength = 0.14f,
		Spread = 1.1f
	};
	private Game? _game;
	private long _epoch = -1;
	private bool _disposed;

	/// <summary>Live one-shot sparks.</summary>
	public int ActiveParticles => _particles.AliveCount;

	/// <summary>Turn off for screens that drive their own impact FX.</summary>
	public bool ImpactSparks { get; set; } = true;

	public AldetoSceneLighting(Func<WorldStateSnapshot?> snapshot, Func<FloatRect> bounds,
		SnapshotTimeline? timeline = null)
		: base(1f, 1f)
	{
		_snapshot = snapshot;
		_bounds = bounds;
		_timeline = timeline;
		LightProvider = Gather;
		Depth = -60;
	}

	public override void Loop()
	{
		if (_disposed) return;
		// The first loop binds the layer to its game: the scene bloom goes in as the post-process, and
		// leaving the room or closing the game releases it.
		if (_game is null)
		{
			_game = Engine;
			Engine.RoomChanged += Leave;
			Engine.Closed += Dispose;
			Engine.PostProcess = _bloom;
		}
		if (_timeline == null)
			_particles.Tick(Math.Clamp(Engine.DeltaSeconds, 0f, 0.1f));
		else
		{
			// With a timeline, sparks follow its presented frames; a new history starts their clock afresh.
			if (_timeline.Epoch != _epoch) { _epoch = _timeline.Epoch; _lastFrameSeconds = -1f; _impacts.Clear(); }
			float now = _timeline.FrameSeconds;
			// The step is capped at 0.1 s, and a rewind gives 0. For example, last 5.0 and now 5.3
			// ticks 0.1.
			if (_lastFrameSeconds >= 0f) _particles.Tick(Math.Clamp(now - _lastFrameSeconds, 0f, 0.1f));
			_lastFrameSeconds = now;
		}
	}

	private void Gather(List<Light> lights)
	{
		var sample = _timeline?.FrameSample;
		WorldStateSnapshot? state = sample?.State ?? _snapshot();
		if (state == null) return;
		float tick = sample?.Tick ?? state.Tick;
		var view = Engine.Camera.WorldView;
		foreach (PlayerSnapshot player in state.Players)
		{
			// Prefers the sample's position for the player and falls back to the snapshot's X and
			// Y.
			var position = sample?.PlayerPosition(player.PlayerId) ?? (player.X, player.Y);
			Vector2f p = _projection.ToScreen(position.Item1, position.Item2);
			// The cap of 8 counts every light already in the list, not only player lights.
			if (player.IsAlive && Visible(p, 220f) && lights.Count < 8)
				lights.Add(new Light(p, 220f, new Color(247, 236, 215), 0.70f, 0.35f));
		}
		_active.Clear();
		foreach (SkillCastStateEntrySnapshot cast in
			(_timeline?.Skills.Visible(tick) ?? state.SkillCastState.Casts))
		{
			_active.Add(cast.CastId);
			// The cast was already added to _active, so its impact record survives even though it
			// gets no light.
			if (SkillVisualProfiles.Family(cast.SkillId) == SkillVisualFamily.None) continue;
			Vector2f p = _projection.ToScreen(cast.TargetX, cast.TargetZ);
			// Self-targeted casts glow at the caster. The sample's position replaces the snapshot
			// origin and is looked up as a player or an agent, depending on whether the caster ID
			// matches a player.
			if (cast.TargetMode == SkillTargetMode.Self)
			{
				GolgedarVector? origin = SkillCastOrigin.Find(state, cast);
				if (origin is { } source)
				{
					p = _projection.ToScreen(source.X, source.Y);
					if (sample != null)
					{
						var position = state.Players.Any(owner => owner.PlayerId == cast.CasterEntityId)
							? sample.PlayerPosition(cast.CasterEntityId)
							: sample.AgentPosition(cast.CasterEntityId);
						p = _projection.ToScreen(position.Item1, position.Item2);
					}
				}
			}
			// For example, with 32 pixels per metre, radius 2 gives 64, and radius 10 gives 320,
			// which is clamped to 220.
			float reach = Math.Clamp(cast.Radius * _projection.PixelsPerMetre, 36f, 220f);
			if (!Visible(p, reach)) continue;
			var (r, g, b) = SkillVisualProfiles.Color(cast.Theme);
			Color color = new(r, g, b);
			if (lights.Count < (ActiveProfile?.MaxLights ?? 32))
				lights.Add(new Light(p, reach, color, 0.65f, 0.20f, 7f));
			// Fires only while the tick is in [HitTick, EndTick). _impacts.Add returns false for
			// repeats, so each cast ID bursts once.
			if (ImpactSparks && tick >= cast.HitTick && tick < cast.EndTick
				&& _impacts.Add(cast.CastId))
				_particles.Burst(p, 8, color, 48f, 0.30f, 2f);
		}
		_impacts.IntersectWith(_active);

		// True when the light circle's bounding box overlaps the camera view rectangle.
		bool Visible(Vector2f point, float radius) =>
			point.X + radius >= view.Left && point.X - radius <= view.Left + view.Width
			&& point.Y + radius >= view.Top && point.Y - radius <= view.Top + view.Height;
	}

	/// <summary>
	/// Every room change disposes the layer, whatever the room name.
	/// </summary>
	private void Leave(string room) => Dispose();

	public void Dispose()
	{
		// Dispose can be reached from Closed, from RoomChanged, and directly, so a second call
		// returns here.
		if (_disposed) return;
		_disposed = true;
		if (_game is { } game)
		{
			game.RoomChanged -= Leave;
			game.Closed -= Dispose;
			// Clears the post-process only if the bloom is still the installed one.
			if (game.PostProcess == _bloom) game.PostProcess = null;
		}
		_bloom.Dispose();
		_impacts.Clear();
		_active.Clear();
	}

	private sealed class SceneBloom : Bloom
	{
		private readonly SFML.Graphics.View _outputView = new();

		public override void Apply(RenderTarget output, Texture scene)
		{
			// Fit the composite pass to the scene texture's size.
			_outputView.Size = new Vector2f(scene.Size.X, scene.Size.Y);
			// Centring at half the size maps texture pixels one to one from the origin. For
			// example, 1280×720 gives a centre of 640,360.
			_outputView.Center = _outputView.Size * 0.5f;
			output.SetView(_outputView);
			base.Apply(output, scene);
		}

		/// <summary>
		/// Hides the base Dispose. It runs here because the outer class calls it through a
		/// SceneBloom-typed field, and it releases the view as well.
		/// </summary>
		public new void Dispose()
		{
			_outputView.Dispose();
			base.Dispose();
		}
	}
}
