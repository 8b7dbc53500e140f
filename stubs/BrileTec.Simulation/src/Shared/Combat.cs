// A stand-in for the BrileTec simulation engine's shared combat types, written from the callers in this repository.
namespace BrileTec.Shared.Combat;

/// <summary>Who dealt damage or loosed a projectile: a seated player or an agent.</summary>
public enum DamageSourceKind
{
    Player,
    Agent,
}
