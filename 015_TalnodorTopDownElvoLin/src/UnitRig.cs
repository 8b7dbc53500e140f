/*
 * Holds a unit's equipment loadout, built for the player from template ids or for an agent from a
 * weapon type, and the drawing data that pairs it with screen position, facing and optional swing
 * or bow samples.
 */
using CombatCore.Attacks;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

public readonly record struct UnitRigLoadout(
    bool IsPlayer,
    WeaponType AgentWeaponType,
    int WeaponTemplateId,
    int OffhandTemplateId,
    int ArmorTemplateId,
    int HelmetTemplateId)
{
    /// <summary>
    /// Slots left out default to template id 0, and AgentWeaponType stays at its default.
    /// </summary>
    public static UnitRigLoadout Player(
        int weapon, int offhand = 0,
        int armor = 0, int helmet = 0)
        => new(IsPlayer: true,
            AgentWeaponType: default,
            WeaponTemplateId: weapon,
            OffhandTemplateId: offhand,
            ArmorTemplateId: armor,
            HelmetTemplateId: helmet);

    /// <summary>
    /// Agents carry only the weapon type, with every template id set to 0.
    /// </summary>
    public static UnitRigLoadout Agent(WeaponType weaponType)
        => new(IsPlayer: false,
            AgentWeaponType: weaponType,
            WeaponTemplateId: 0,
            OffhandTemplateId: 0,
            ArmorTemplateId: 0,
            HelmetTemplateId: 0);
}

public readonly record struct RigPaint(
    SFML.System.Vector2f Screen,
    float RadiusPixels,
    SFML.Graphics.Color Color,
    float FacingDegrees,
    UnitRigLoadout Loadout,
    float Breath = 1f,
    float Recoil = 0f,
    byte Alpha = 255,
    bool Fallen = false,
    string Clip = "",
    SwingSample? Swing = null,
    BowPresentationSample? Bow = null);
