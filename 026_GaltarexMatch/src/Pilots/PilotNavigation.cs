/*
 * Redirects a pilot's movement intent around obstacles. If the straight line to the destination is
 * walkable, the intent passes through unchanged. Otherwise the pilot follows a path from findPath
 * one waypoint at a time. The path is cached on the instance and replanned after 100 ticks or when
 * the goal moves.
 */
using System.Numerics;

namespace Galtarex.Match.Pilots;
public sealed class PilotNavigation
{
    private List<Vector3> _path = [];
    /// <summary>
    /// Starting at -100 makes the first blocked call replan at once for any tick of 0 or more.
    /// </summary>
    private int _waypoint, _plannedAt = -100; private Vector2 _goal;
    public PilotIntent Steer(int tick, PilotUnit self, PilotIntent intent, Func<float, float, bool> walkable, Func<Vector3, Vector3, List<Vector3>> findPath)
    {
        if (intent.MoveDestination is not var (gx, gz) || (intent.MoveX == 0 && intent.MoveZ == 0)) return intent;
        var delta = new Vector2(gx - self.X, gz - self.Z); var distance = delta.Length(); if (distance < .01f) return intent;
        var direction = delta / distance; var blocked = false;
        // The line is sampled every 0.25 units, and one unwalkable sample marks it blocked.
        for (float step = .25f; step <= distance; step += .25f) blocked |= !walkable(self.X + direction.X * step, self.Z + direction.Y * step);
        if (!blocked) { _path.Clear(); _plannedAt = -100; return intent; }
        var goal = new Vector2(gx, gz);
        // A squared distance above 9 means the goal moved more than 3 units.
        if (tick - _plannedAt >= 100 || Vector2.DistanceSquared(goal, _goal) > 9) { _path = findPath(new(self.X, 0, self.Z), new(gx, 0, gz)); _waypoint = 0; _goal = goal; _plannedAt = tick; }
        while (_waypoint < _path.Count)
        {
            var wp = _path[_waypoint]; var d = new Vector2(wp.X - self.X, wp.Z - self.Z);
            // A waypoint within 0.4 units (0.16 squared) counts as reached and is skipped.
            if (d.LengthSquared() <= .16f) { _waypoint++; continue; }
            d = Vector2.Normalize(d); return intent with { MoveX = d.X, MoveZ = d.Y };
        }
        // With an empty or finished path, the pilot stops and stops running.
        return intent with { MoveX = 0, MoveZ = 0, Run = false };
    }
}
