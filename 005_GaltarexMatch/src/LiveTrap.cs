namespace Galtarex.Match;

/// <summary>A placed trap (design/aldeto.md §10.5): armed from <see cref="ArmedAtTick"/>,
/// expiring at <see cref="ExpiresAtTick"/>, dealing its damage within its radius.
/// <see cref="Telegraph"/> marks a trap that is shown.</summary>
public readonly record struct LiveTrap(
    int Id,
    string Kind,
    float X,
    float Z,
    int ArmedAtTick,
    int ExpiresAtTick,
    float Damage,
    float RadiusMeters,
    bool Telegraph)
{
    /// <summary>
    /// Armed from ArmedAtTick inclusive. Expiry is not checked here.
    /// </summary>
    public bool IsArmed(int tick) => tick >= ArmedAtTick;
}
