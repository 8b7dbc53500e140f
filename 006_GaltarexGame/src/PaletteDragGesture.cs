namespace Galtarex.Game;

/// <summary>
/// A battle-palette press-and-drag gesture: a press becomes a drag once
/// the cursor leaves the press of origin, and a drag releasing over the battlefield
/// names that character and tool for a plant. A press that stays put is a click and
/// yields no drop.
/// </summary>
public sealed class PaletteDragGesture
{
    /// <summary>The travel, in game pixels, that turns a press into a drag.</summary>
    public const float Threshold = 4f;

    /// <summary>The pressed cell's charge index; <c>-1</c> idle.</summary>
    public int Index { get; private set; } = -1;

    /// <summary>The tool the press chose — a drag is a plant in that tool.</summary>
    public MasterTool Tool { get; private set; }

    /// <summary>True between press and release.</summary>
    public bool Active { get; private set; }

    /// <summary>True once the cursor left the press of origin — a would-be drop.</summary>
    public bool Dragging { get; private set; }

    /// <summary>Begins a gesture at a press over a palette character slot.</summary>
    public void Begin(int index, MasterTool tool, float x, float y)
    {
        // Begin overwrites any gesture already in progress.
        Active = true;
        Dragging = false;
        Index = index;
        Tool = tool;
        _originX = x;
        _originY = y;
    }

    /// <summary>
    /// Feeds a moving cursor; <c>true</c> once it has left the press of origin — the
    /// drag is real.
    /// </summary>
    public bool Move(float x, float y)
    {
        // Once dragging, the gesture stays a drag even if the cursor returns to the origin; while
        // idle, Move returns false.
        if (!Active || Dragging)
        {
            return Dragging;
        }

        float dx = x - _originX;
        float dy = y - _originY;
        // Squared distances avoid a square root. It must strictly exceed 4 px: dx 3, dy 3 gives 18
        // > 16, a drag.
        Dragging = ((dx * dx) + (dy * dy)) > (Threshold * Threshold);
        return Dragging;
    }

    /// <summary>
    /// Releases the gesture: the drop a real drag over the battlefield names, else
    /// <c>null</c> (a press that never went anywhere is the click, a drop off the
    /// arena changes nothing). The gesture always ends.
    /// </summary>
    public PaletteDrop? Release(bool overWorld)
    {
        // Index and Tool are read before Cancel resets Index to -1.
        PaletteDrop? drop = Active && Dragging && overWorld
            ? new PaletteDrop(Index, Tool)
            : null;
        Cancel();
        return drop;
    }

    /// <summary>Abandons the gesture.</summary>
    public void Cancel()
    {
        // Tool keeps its last value; read it only while Active.
        Active = false;
        Dragging = false;
        Index = -1;
    }

    private float _originX;
    private float _originY;
}

/// <summary>
/// A resolved palette drop: the dragged cell's charge index and the master
/// tool it was pressed for.
/// </summary>
public readonly record struct PaletteDrop(int Index, MasterTool Tool);
