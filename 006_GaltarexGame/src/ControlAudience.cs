namespace Galtarex.Game;

/// <summary>The surfaces a control is presented on; an entry names every surface it belongs to.</summary>
[Flags]
public enum ControlAudience
{
    None = 0,
    Master = 1,
    Challenger = 2,
    Battlefield = 4,
    /// <summary>The room list (public rooms and LAN rooms).</summary>
    Harbor = 8,
    /// <summary>The solo setup before a local match.</summary>
    LocalPrepare = 16,
    /// <summary>Picking a class before a match.</summary>
    MasterPrepare = 32,
    /// <summary>The one-shot sign-in code surface.</summary>
    One = 64,
}
