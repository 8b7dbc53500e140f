using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;
using BrileTec.Simulation.World;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Client cadence state for one replicated arena door. The pure model receives
/// elapsed server ticks, so frame rate selects only samples.
/// </summary>
public class DoorPresentation(DoorDefinition definition)
{
    int? _lastTick;
    public DoorDefinition Definition { get; } = definition;
    public ArenaGateState State { get; private set; }

    public void Update(int tick, IReadOnlyList<Vector2> probes)
    {
        // The first update advances one tick. After that the gap is clamped to 0..10: a repeated
        // or earlier tick advances nothing, and a jump from 100 to 125 advances only 10.
        int elapsed = _lastTick is { } last ? Math.Clamp(tick - last, 0, 10) : 1;
        _lastTick = tick;
        var door = Definition;
        State = ArenaGateRuntime.Advance(State, in door, probes, elapsed, AldetoSession.TickRate);
    }

    /// <summary>Left/right hinge center, panel size, and render-left-handed yaw.</summary>
    public (float X, float Z, float Width, float Angle) Leaf(bool right)
    {
        // The panel span along whichever axis the door runs.
        float span = Definition.SpansX ? Definition.Size.X : Definition.Size.Z;
        float sign = right ? 1f : -1f;
        var state = State;
        float panelAngle = ArenaGateRuntime.ResolveLeafAngle(in state) * 180f / MathF.PI;
        // Hinges sit half a span either side of the center. Each leaf is half the span less 0.06,
        // but never under 0.2; a span of 4 gives 1.94. Doors along Z turn 90 degrees, and the
        // right leaf mirrors the left's angle as 180 minus it.
        return (
            Definition.Center.X + (Definition.SpansX ? sign * span * 0.5f : 0f),
            Definition.Center.Z + (Definition.SpansX ? 0f : sign * span * 0.5f),
            MathF.Max(0.2f, span * 0.5f - 0.06f),
            (Definition.SpansX ? 0f : 90f) + (right ? 180f - panelAngle : panelAngle));
    }
}
