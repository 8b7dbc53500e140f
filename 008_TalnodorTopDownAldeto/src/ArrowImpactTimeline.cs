using System.Collections.Generic;
using BrileTec.Simulation.Snapshot;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Projectile impacts from received snapshots, handed to the renderer when the presented tick
/// reaches them. Taking does not drain: every pass within the impact's tick sees it, and an
/// impact ages out once the presented tick is a whole tick past it.
/// </summary>
public sealed class ArrowImpactTimeline
{
    private readonly List<ProjectileImpactSnapshot> _pending = [];
    private readonly HashSet<int> _known = [];

    /// <summary>Adds the snapshot's impacts; one a snapshot repeats is kept once.</summary>
    public void Register(IReadOnlyList<ProjectileImpactSnapshot>? impacts, int snapshotTick)
    {
        if (impacts is null) return;
        foreach (var impact in impacts)
        {
            // An impact reported ahead of its own snapshot cannot happen; such a record is ignored.
            if (impact.Tick > snapshotTick || !_known.Add(impact.ProjectileId)) continue;
            _pending.Add(impact);
        }
    }

    /// <summary>The impacts due at <paramref name="tick"/>, oldest first.</summary>
    public IReadOnlyList<ProjectileImpactSnapshot> TakeDue(float tick)
    {
        _pending.RemoveAll(impact => tick >= impact.Tick + 1f);
        var due = new List<ProjectileImpactSnapshot>();
        foreach (var impact in _pending)
            if (impact.Tick <= tick) due.Add(impact);
        return due;
    }

    public void Clear()
    {
        _pending.Clear();
        _known.Clear();
    }
}
