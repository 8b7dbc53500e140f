using System.Numerics;

namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// Turns a posted move destination into a unit direction, detouring along
/// a planned path when the straight line to it is blocked.
/// </summary>
public sealed class PilotNavigation
{
    /// <summary>
    /// Starting at -100 forces a plan on the first blocked call from tick 0 onward.
    /// </summary>
    private int _plannedAt = -100;
    private List<Vector3> _path = new();
    private int _waypoint;
    private Vector2 _goal;

    public PilotIntent Steer(
        int tick,
        PilotUnit self,
        PilotIntent intent,
        Func<float, float, bool> walkable,
        Func<Vector3, Vector3, List<Vector3>> findPath)
    {
        // Intents without a destination or with zero movement pass through unchanged.
        if (intent.MoveDestination is not { } destination ||
            (intent.MoveX == 0 && intent.MoveZ == 0))
            return intent;
        var toGoal = new Vector2(destination.X - self.X, destination.Z - self.Z);
        var distance = toGoal.Length();
        if (distance < 0.01f)
            return intent;
        var direction = toGoal / distance;
        // Plan only around a blocker directly between the avatar and the
        // posted goal. Nearby uncertainty should not take over a clear path.
        var hasDirectObstruction = false;
        // Samples every 0.25 m along the straight line, up to the goal distance.
        for (var travel = 0.25f;
             travel <= distance;
             travel += 0.25f)
        {
            hasDirectObstruction |= !walkable(
                self.X + direction.X * travel,
                self.Z + direction.Y * travel);
        }
        if (!hasDirectObstruction)
        {
            // A clear direct route is authoritative. Do not let a detour from
            // an older transient blocker persist after the player has moved.
            _path.Clear();
            _plannedAt = -100;
            return intent;
        }
        var goal = new Vector2(destination.X, destination.Z);
        // The path is replanned after 100 ticks, or when the goal has moved more than 3 m
        // (compared squared, as 9).
        if (tick - _plannedAt >= 100 ||
            Vector2.DistanceSquared(goal, _goal) > 3f * 3f)
        {
            _path = findPath(new Vector3(self.X, 0f, self.Z),
                new Vector3(destination.X, 0f, destination.Z));
            _waypoint = 0;
            _goal = goal;
            _plannedAt = tick;
        }
        while (_waypoint < _path.Count)
        {
            var waypoint = _path[_waypoint];
            var toWaypoint = new Vector2(waypoint.X - self.X, waypoint.Z - self.Z);
            // A waypoint counts as reached within 0.4 m (0.16 squared). Reached waypoints are
            // skipped in the same call.
            if (toWaypoint.LengthSquared() > 0.16f)
            {
                toWaypoint = Vector2.Normalize(toWaypoint);
                return intent with { MoveX = toWaypoint.X, MoveZ = toWaypoint.Y };
            }
            _waypoint++;
        }
        // An exhausted path is a no-progress condition, not cue to keep
        // stepping into the blocked segment it was meant to route around.
        return intent with { MoveX = 0f, MoveZ = 0f, Run = false };
    }
}
