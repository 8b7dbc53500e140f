using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Wire-level registry of the committed casts the tick snapshots have announced.
/// Pure bookkeeping: it stores each cast's facts and derives the visible tick
/// window solely from the tick.
/// </summary>
public sealed class CommittedSkillIndex
{
    /// <summary>One announced cast plus the tick it was cancelled at (when that precedes <see cref="SkillCastStateEntrySnapshot.EndTick"/>).</summary>
    readonly record struct Cast(SkillCastStateEntrySnapshot Value, int CancelTick);

    /// <summary>
    /// Keyed by CastId, so a cast the snapshots list again updates its one entry instead of adding
    /// another.
    /// </summary>
    readonly Dictionary<int, Cast> _casts = new();

    /// <summary>
    /// Starts below any real tick so that the first snapshot is always accepted.
    /// </summary>
    int _tick = -1;

    public void Reset()
    {
        _casts.Clear();
        _tick = -1;
    }

    public void Synchronize(WorldStateSnapshot snapshot)
    {
        // Stale and repeated ticks are ignored entirely. An out-of-order snapshot can neither roll
        // cast data back nor cancel casts it happens to omit.
        if (snapshot.Tick <= _tick)
        {
            return;
        }

        _tick = snapshot.Tick;
        var authoritative = snapshot.SkillCastState.Casts.Select(c => c.CastId).ToHashSet();

        // A known cast the snapshot no longer lists ends at this tick unless it has already finished.
        foreach (var id in _casts.Keys.ToArray())
        {
            var cast = _casts[id];

            // A cast missing after its EndTick has simply finished, so it is not marked as
            // cancelled.
            if (!authoritative.Contains(id) && snapshot.Tick < cast.Value.EndTick)
            {
                // Min keeps the first tick the cast went missing. Later snapshots that also omit
                // it cannot push the cancel later.
                _casts[id] = cast with { CancelTick = Math.Min(cast.CancelTick, snapshot.Tick) };
            }
        }

        foreach (var cast in snapshot.SkillCastState.Casts)
        {
            if (_casts.TryGetValue(cast.CastId, out var existing))
            {
                // Only the payload is replaced. A cancel tick recorded earlier survives even if
                // the cast is listed again.
                _casts[cast.CastId] = existing with { Value = cast };
            }
            else
            {
                // int.MaxValue means "not cancelled": Min(EndTick, CancelTick) then falls back to
                // EndTick.
                _casts[cast.CastId] = new Cast(cast, int.MaxValue);
            }
        }

        // Keep at most 1024 entries, dropping the ones that started earliest.
        foreach (var id in _casts
                     .OrderBy(c => c.Value.Value.StartTick)
                     .Take(Math.Max(0, _casts.Count - 1024))
                     .Select(c => c.Key)
                     .ToArray())
        {
            _casts.Remove(id);
        }
    }

    /// <summary>
    /// Uses the same exclusive end as Visible, so only casts that can no longer be shown are
    /// dropped. Casts that have not started yet stay.
    /// </summary>
    public void Prune(float renderTick)
    {
        foreach (var id in _casts.Where(c => renderTick >= Math.Min(c.Value.Value.EndTick, c.Value.CancelTick))
                                 .Select(c => c.Key)
                                 .ToArray())
        {
            _casts.Remove(id);
        }
    }

    /// <summary>
    /// The window is half-open. For example, start 10, end 20, cancelled at 15 gives visibility for
    /// 10 &lt;= t &lt; 15.
    /// </summary>
    public IEnumerable<SkillCastStateEntrySnapshot> Visible(float renderTick) => _casts.Values
        .Where(c => renderTick >= c.Value.StartTick && renderTick < Math.Min(c.Value.EndTick, c.CancelTick))
        .Select(c => c.Value);

    /// <summary>
    /// The pose of the entity's newest visible cast that yields one, or
    /// <c>null</c> when there is none.
    /// </summary>
    public CommittedSkillFrame? Sample(int caster, float renderTick)
    {
        // Newest start first, with the higher CastId winning ties. Older casts are tried only when
        // a newer one yields no pose.
        foreach (var cast in Visible(renderTick).Where(c => c.CasterEntityId == caster)
                     .OrderByDescending(c => c.StartTick)
                     .ThenByDescending(c => c.CastId))
        {
            if (SkillPoseTimeline.Sample(cast.SkillId, cast.CastId, cast.StartTick, cast.HitTick, cast.EndTick, renderTick) is { } pose)
            {
                return new CommittedSkillFrame(pose, cast.DirectionX, cast.DirectionZ);
            }
        }

        return null;
    }
}
