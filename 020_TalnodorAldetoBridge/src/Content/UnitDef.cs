using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Unit archetype from modding. Presentation (mesh, material, effects, icons, stats)
/// references a creature profile - <see cref="CreatureSpecId"/> and/or an inline
/// <see cref="CreatureSpec"/> - so the base combat archetype stays behavior-light while the
/// creature profile supplies body, side, mesh source, material, effect sets, aura/region
/// parameters, and locomotion hints.
/// </summary>
/// <param name="Id">Stable unit/building archetype id, e.g. <c>training</c>.</param>
/// <param name="MaxHealth">Maximum health the unit spawns with.</param>
/// <param name="AttackDamage">Damage per attack.</param>
/// <param name="AttackRange">Weapon range in world units.</param>
/// <param name="MoveSpeed">Locomotion speed in world units per tick.</param>
/// <param name="DamageType">Damage type id, e.g. <c>physical</c> / <c>edged</c> / <c>piercing</c> / <c>chop</c>.</param>
/// <param name="WeaponType">Weapon archetype, e.g. <c>sword</c>.</param>
public sealed record UnitDef(
    string Id,
    float MaxHealth,
    float AttackDamage,
    float AttackRange,
    float MoveSpeed,
    string? DamageType = null,
    string? WeaponType = null)
{
    /// <summary>Reference to a creature profile <c>spec_id</c> (e.g. <c>fighter</c>).</summary>
    public string? CreatureSpecId { get; init; }

    /// <summary>Inline creature profile payload when no catalog ref is supplied.</summary>
    public JsonElement? CreatureSpec { get; init; }

    /// <summary>
    /// Forward-compatible bag for presentation, abilities (012 EARS-075..077), factions
    /// (002 EARS-723), ranges (003 EARS-123/131), autocast (005 EARS-048/049), and
    /// unlimited-spell flags (007 EARS-085).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; } = new();
}
