namespace Galtarex.Game;

/// <summary>
/// THE MASTER'S LESSON sequence. The order is the lesson: move, then strike, then spite, then their
/// squad - exactly as the story dictates. Advancement is from world state (the director's own
/// statistics), never from key events, so every way of getting there teaches.
/// </summary>
public sealed class LessonTrack
{
    /// <summary>Metres walked before "move" is complete. Part of the dance's floor, not its ceiling.</summary>
    public const float MovedMetres = 2.5f;

    /// <summary>Seconds to live through once their boss is out - the mission's own clock.</summary>
    public const float BossSeconds = 7f;

    // The anchor marks where metres walked are measured from; what the player has done is recorded
    // in the flags, not in the anchor.
    private (float X, float Z)? _start;

    /// <summary>
    /// Each flag only ever turns on; nothing in this class clears one, so a step once met stays
    /// met.
    /// </summary>
    private bool _moved;
    private bool _attacked;
    private bool _cast;
    private bool _bossSeen;
    private float _bossSince = float.NegativeInfinity;

    /// <summary>The current step, or null once they have beaten their own mission.</summary>
    public LessonStep? Current { get; private set; } = LessonStep.Move;

    /// <summary>Record one frame of the master's play, and advance when the step is met.</summary>
    public void Observe(float x, float z, bool attacked, bool cast, bool bossFight, float seconds)
    {
        // The first observed position becomes the anchor and never moves after that.
        var start = _start ??= (x, z);

        // Measured from the spot the moment was first observed. Recorded as a fact rather than
        // recomputed against the current distance, or a careful player steps backwards off the anchor.
        float dx = x - start.X, dz = z - start.Z;
        // Squared distances are compared, so no square root is needed: an offset of (1.5, 2) gives
        // 6.25, which just meets 2.5².
        _moved |= dx * dx + dz * dz >= MovedMetres * MovedMetres;

        // An attack only counts once the move is done, so striking first does not skip the move
        // step.
        if (_moved)
        {
            _attacked |= attacked;
        }

        // In the same way, a cast only counts after the attack step is met.
        if (_attacked)
        {
            _cast |= cast;
        }

        // The boss clock starts on the first boss frame and is not restarted by later ones.
        if (bossFight && !_bossSeen)
        {
            _bossSeen = true;
            _bossSince = seconds;
        }

        // Checks run in lesson order, so the earliest unmet step is the one shown.
        Current = !_moved ? LessonStep.Move
            : !_attacked ? LessonStep.Attack
            : !_cast ? LessonStep.Skill
            : _bossSeen && seconds - _bossSince >= BossSeconds ? null
            : LessonStep.Boss;
    }
}
