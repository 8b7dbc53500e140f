/*
 * Buffers simulator snapshots and turns them into interpolated presentation samples on a render
 * clock that trails the newest tick by a fixed delay, at 50 ticks per second. Publish accepts only
 * rising ticks, keeps the last 32 and resets everything when one gap exceeds 0.25 s. Sample
 * advances the render tick by elapsed time and speeds up while lagging. When it overruns the
 * newest tick it freezes and refills. CaptureFrame pins one sample per frame so position, alpha
 * and speed queries agree; before any sample exists, those queries fall back to lerping from
 * Previous.
 */
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Snapshot;
using System.Collections.Generic;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Aldeto;

public sealed class SnapshotTimeline
{
    // Presentation interpolation guard only: one snapshot gap below 3 m is smoothed;
    // larger simulator movement is an authoritative visual change.
    public const float TeleportCutoffMetres = 3f; public const int HistoryCapacity = 32; readonly List<WorldStateSnapshot> _history = new(32); readonly float _delay; float _interval = 0.02f, _clockSeconds, _renderTick, _clockRate = 1f, _lastDiagnostic = float.NegativeInfinity; bool _refilling, _catchingUp, _started; PresentationSample _sample; float _sampleSeconds; long _received, _underruns; bool _wasStalled;
    public CommittedSkillIndex Skills { get; } = new(); public ArrowImpactTimeline ArrowImpacts { get; } = new();
    public string LastResetReason { get; private set; } = "startup";
    /// <summary>
    /// The buffer must be finite and between 0 and 0.25 s inclusive.
    /// </summary>
    public SnapshotTimeline(float bufferSeconds = .02f) { if (!float.IsFinite(bufferSeconds) || bufferSeconds is < 0 or > .25f) throw new System.ArgumentOutOfRangeException(nameof(bufferSeconds)); _delay = bufferSeconds; }
    /// <summary>
    /// History is ordered oldest first.
    /// </summary>
    public long Epoch { get; private set; } public WorldStateSnapshot? Current { get; private set; } public WorldStateSnapshot? Previous { get; private set; } public IReadOnlyList<WorldStateSnapshot> History => _history;
    public PresentationSample FrameSample { get; private set; } public float FrameSeconds { get; private set; } public long FrameId { get; private set; }
    /// <summary>
    /// Once set, FrameSample is only cleared by Clear, so later queries keep using the last
    /// captured frame.
    /// </summary>
    public PresentationSample CaptureFrame(float nowSeconds) { if (!float.IsFinite(nowSeconds)) throw new System.ArgumentOutOfRangeException(nameof(nowSeconds)); FrameSeconds = nowSeconds; FrameId++; return FrameSample = Sample(nowSeconds); }
    public PresentationSample? Presented(float nowSeconds) => FrameSample ?? Sample(nowSeconds);
    public float BufferSeconds => _delay;
    /// <summary>
    /// Resetting _started makes the next Publish re-seed the render clock, and Epoch counts resets.
    /// </summary>
    public void Clear(string reason = "reconnect") { Epoch++; Current = Previous = null; _history.Clear(); _sample = null; FrameSample = null; Skills.Reset(); ArrowImpacts.Clear(); _started = _wasStalled = _refilling = _catchingUp = false; _clockRate = 1; LastResetReason = reason; }
    /// <summary>
    /// Does nothing before the first snapshot; it swaps the newest history entry for the
    /// UI-augmented copy and drops the cached sample.
    /// </summary>
    internal void AttachPlayerUi(BrileTec.Shared.Networking.PlayerUiStateSnapshot state) { if (Current is null) return; Current = LocalPresentationSnapshot.WithPlayerUi(Current, state); _history[^1] = Current; _sample = null; }
    public void Publish(WorldStateSnapshot snapshot, float nowSeconds) {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        // Duplicate or older ticks and non-finite times are ignored silently.
        if (!float.IsFinite(nowSeconds) || Current is not null && snapshot.Tick <= Current.Tick) return;
        // Gap in seconds at 50 ticks per second: tick 100 to 113 gives 0.26, which clears the
        // timeline instead of interpolating across it.
        if (Current is not null) { _interval = (snapshot.Tick - Current.Tick) / 50f; if (_interval > .25f) Clear("snapshot-gap"); else Previous = Current; }
        // Seeding the clock at now + delay holds the render tick still for that delay, because
        // elapsed stays zero until now passes it.
        if (!_started) { _clockSeconds = nowSeconds + _delay; _renderTick = snapshot.Tick; _started = true; }
        Current = snapshot; _received++; _sample = null; Skills.Synchronize(snapshot); ArrowImpacts.Register(snapshot.ProjectileImpacts, snapshot.Tick);
        _history.Add(snapshot); if (_history.Count > HistoryCapacity) _history.RemoveAt(0);
    }
    public PresentationSample? Sample(float nowSeconds) {
        // A repeated timestamp returns the cached sample; Publish and AttachPlayerUi null the
        // cache.
        if (Current is null) return null; if (_sample is not null && nowSeconds == _sampleSeconds) return _sample;
        var elapsed = float.IsFinite(nowSeconds) ? System.Math.Max(0, nowSeconds - _clockSeconds) : 0f; if (float.IsFinite(nowSeconds)) _clockSeconds = System.Math.Max(_clockSeconds, nowSeconds);
        // Refilling ends once the newest tick leads by the delay in ticks, at least 1. For
        // example, a 0.02 s delay gives 1 tick, and elapsed is discarded on that call.
        var wasRefilling = _refilling; if (_refilling && Current.Tick - _renderTick >= System.Math.Max(1, _delay * 50f)) { _refilling = false; elapsed = 0; }
        // Hysteresis: with a 0.02 s delay, catch-up starts above a 5-tick lag and stops at 2 ticks
        // or less.
        var lag = Current.Tick - _renderTick; if (lag > _delay * 50f + 4f) _catchingUp = true; if (lag <= _delay * 50f + 1f) _catchingUp = false;
        // The rate moves toward 1.08 or 1 by at most 0.4 per second of elapsed time, so going from
        // 1 to 1.08 takes 0.2 s.
        var target = _catchingUp && !wasRefilling ? 1.08f : 1f; _clockRate += System.MathF.Sign(target - _clockRate) * System.Math.Min(System.MathF.Abs(target - _clockRate), elapsed * .4f);
        // Advances 50 × rate ticks per second, or not at all on a refill-ending call. Values
        // within 0.0001 of a whole tick snap to it.
        var next = _renderTick + (wasRefilling ? 0 : elapsed * 50f * _clockRate); var rounded = System.MathF.Round(next); if (System.MathF.Abs(next - rounded) < .0001f) next = rounded;
        // Running past the newest tick counts as a stall: the render tick is clamped into the
        // history range and refill mode restarts at rate 1.
        var stalled = _refilling || next > Current.Tick + .001f; _renderTick = System.Math.Clamp(next, (float)_history[0].Tick, Current.Tick); if (stalled) { _refilling = true; _clockRate = 1; _catchingUp = false; }
        // 'to' is the first snapshot at or after the render tick and 'from' is its predecessor; at
        // index 0 both are the same snapshot.
        var index = _history.FindIndex(x => x.Tick >= _renderTick); if (index < 0) index = _history.Count - 1; var to = _history[index]; var from = _history[System.Math.Max(0, index - 1)];
        // With from 100, to 102 and a render tick of 101.5, alpha is 0.75. Underruns count only
        // when a stall begins.
        var alpha = to.Tick == from.Tick ? 1 : System.Math.Clamp((_renderTick - from.Tick) / (to.Tick - from.Tick), 0, 1); if (stalled && !_wasStalled) _underruns++; _wasStalled = stalled;
        Skills.Prune(_renderTick);
        _sample = new PresentationSample(from, to, alpha, _renderTick, stalled); _sampleSeconds = nowSeconds;
        // Logs at most every 5 s; delay is converted at 20 ms per tick.
        if (float.IsFinite(nowSeconds) && nowSeconds - _lastDiagnostic >= 5f) { _lastDiagnostic = nowSeconds; FrameworkDiagnostics.Info($"PRESENTATION sdk={FrameworkDiagnostics.PackageIdentity(typeof(SnapshotTimeline))} sourceTick={Current.Tick} renderTick={_renderTick:F2} delayMs={(Current.Tick - _renderTick) * 20f:F1} clockRate={_clockRate:F3} spacingMs={_interval * 1e3f:F1} received={_received} underruns={_underruns} history={_history.Count}/{HistoryCapacity} reset={LastResetReason}"); }
        return _sample;
    }
    /// <summary>
    /// With no sample, alpha defaults to 1 and the timeline reports stalled.
    /// </summary>
    public float Alpha(float nowSeconds) => Presented(nowSeconds)?.Alpha ?? 1; public bool IsStalled(float nowSeconds) => Presented(nowSeconds)?.Stalled ?? true;
    /// <summary>
    /// Without a sample, it lerps from the agent's previous position to the given one, but only if
    /// the agent was alive in Previous.
    /// </summary>
    public (float X, float Z) AgentPosition(int id, float x, float z, float alpha)
    { var sample = FrameSample ?? _sample; if (sample is not null) return sample.AgentPosition(id); var p = Previous; return p is not null && SnapshotLookup.For(p).Agents.TryGetValue(id, out var a) && a.IsAlive ? Lerp(a.X, a.Z, x, z, alpha) : (x, z); }
    /// <summary>
    /// Players hold their ground-plane depth in Y.
    /// </summary>
    public (float X, float Z) PlayerPosition(int id, float x, float z, float alpha)
    { var sample = FrameSample ?? _sample; if (sample is not null) return sample.PlayerPosition(id); var p = Previous; return p is not null && SnapshotLookup.For(p).Players.TryGetValue(id, out var a) && a.IsAlive ? Lerp(a.X, a.Y, x, z, alpha) : (x, z); }
    /// <summary>
    /// Projectiles have no alive check.
    /// </summary>
    public (float X, float Z) ProjectilePosition(int id, float x, float z, float alpha)
    { var sample = FrameSample ?? _sample; if (sample is not null) return sample.ProjectilePosition(id); var p = Previous; return p is not null && SnapshotLookup.For(p).Projectiles.TryGetValue(id, out var a) ? Lerp(a.Position.X, a.Position.Z, x, z, alpha) : (x, z); }
    // Visual retargeting speed from the latest interpolation pair.
    public bool TryAgentSpeed(int id, float x, float z, out float speed)
    { speed = 0f; var a = (FrameSample ?? _sample)?.From ?? Previous; var b = (FrameSample ?? _sample)?.To ?? Current; return a is not null && b is not null && SnapshotLookup.For(a).Agents.TryGetValue(id, out var fa) && SnapshotLookup.For(b).Agents.TryGetValue(id, out var fb) && Speed(fa.IsAlive, fa.X, fa.Z, fb.X, fb.Z, a.Tick, b.Tick, out speed); }
    /// <summary>
    /// Uses the sample's from/to pair, or Previous/Current, and needs the entity present in both.
    /// </summary>
    public bool TryPlayerSpeed(int id, float x, float z, out float speed)
    { speed = 0f; var a = (FrameSample ?? _sample)?.From ?? Previous; var b = (FrameSample ?? _sample)?.To ?? Current; return a is not null && b is not null && SnapshotLookup.For(a).Players.TryGetValue(id, out var fa) && SnapshotLookup.For(b).Players.TryGetValue(id, out var fb) && Speed(fa.IsAlive, fa.X, fa.Y, fb.X, fb.Y, a.Tick, b.Tick, out speed); }
    /// <summary>
    /// Example: 0.1 m over 1 tick is 5 m/s. It fails for entities dead at 'from', non-advancing
    /// ticks or jumps over 3 m.
    /// </summary>
    static bool Speed(bool alive,float ax,float az,float bx,float bz,int? from,int? to,out float speed){speed=0;var d=System.MathF.Sqrt((bx-ax)*(bx-ax)+(bz-az)*(bz-az));if(!alive||from is null||to<=from||!float.IsFinite(d)||d>TeleportCutoffMetres)return false;speed=d*50f/(to.Value-from.Value);return true;}
    /// <summary>
    /// Moves over 3 m are not blended: the start is held until alpha reaches 1. Non-finite alpha
    /// counts as 0.
    /// </summary>
    internal static (float X, float Z) Lerp(float ax, float az, float bx, float bz, float alpha)
    { if ((bx-ax)*(bx-ax)+(bz-az)*(bz-az)>TeleportCutoffMetres*TeleportCutoffMetres) return alpha>=1?(bx,bz):(ax,az); alpha = System.Math.Clamp(float.IsFinite(alpha) ? alpha : 0, 0f, 1f); return (ax + (bx - ax) * alpha, az + (bz - az) * alpha); }
}
