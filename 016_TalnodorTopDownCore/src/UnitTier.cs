/*
 * Three tiers with implicit values Normal 0, Elite 1 and Boss 2, so default(UnitTier) is Normal.
 */
namespace Talnodor.TopDown.Core;

public enum UnitTier
{
    Normal,
    Elite,
    Boss
}
