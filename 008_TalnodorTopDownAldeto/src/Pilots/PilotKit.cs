/*
 * Describes class skill kits for an automated pilot and fills its view with what the player can
 * act on. TryDescribe builds a kit from a class definition in game data. Read builds one from the
 * live player's loadout, pairing each slot with the skill system's cast readout, and adds energy,
 * airborne and plunge state and an escape step. Build is the shared translator from skill ids to
 * PilotSkill entries. CombatEscape looks for threats and asks DodgeHazard for a walkable point
 * outside each threat's circle.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Skills;
using CombatCore.Attacks;

namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// HotbarSlot is the entry's position in the source hotbar sequence, counting ids that Build
/// skipped, so it still lines up with the loadout and its readouts.
/// </summary>
public readonly record struct PilotSkill(
    int SkillId,
    int HotbarSlot,
    PilotTargetMode TargetMode,
    PilotSkillRole Role,
    float RangeMeters,
    float RadiusMeters,
    int CooldownTicks,
    int CastTicks,
    float PoolCost,
    bool RequiresRangedWeapon = false
)
{
    public bool DealsDamage => Role == PilotSkillRole.Damage;
}

public sealed record PilotKit
{
    public const float MeleeReachMeters = 1.5f;
    /// <summary>
    /// Damage skills reaching 6 m or less are not treated as ranged when choosing a preferred
    /// range.
    /// </summary>
    public const float RangedThresholdMeters = 6f;

    public string ClassId { get; init; } = string.Empty;
    public IReadOnlyList<PilotSkill> Skills { get; init; } = Array.Empty<PilotSkill>();
    public float MaxEnergy { get; init; } = 100f;
    public float EnergyRegenPerSecond { get; init; } = 5f;

    public float PreferredRangeMeters
    {
        get
        {
            // This keeps the shortest range among damage skills longer than 6 m.
            // For example, ranges 8 and 12 give 8 * 0.7 = 5.6 m. With no such skill the kit falls
            // back to melee reach.
            var shortest = float.MaxValue;
            foreach (var skill in Skills)
                if (skill.DealsDamage && skill.RangeMeters > RangedThresholdMeters)
                    shortest = MathF.Min(shortest, skill.RangeMeters);
            // float.MaxValue marks that no ranged damage skill was seen.
            return shortest == float.MaxValue
                ? MeleeReachMeters
                : shortest * 0.7f;
        }
    }

    /// <summary>
    /// Any qualifying range exceeds 6 m, so the scaled range exceeds 4.2 m; IsMelee is true only
    /// when the kit falls back to melee reach.
    /// </summary>
    public bool IsMelee => PreferredRangeMeters <= MeleeReachMeters;
}

public static class PilotKitCatalog
{
    /// <summary>
    /// Matches the class id ignoring case and takes the first match, keeping the definition's own
    /// spelling; only the first five starting skills are used, with energy 100 and regen 5 when the
    /// stats are absent. An unknown class yields an empty kit and false.
    /// </summary>
    public static bool TryDescribe(GameDataCatalog data, string classId, out PilotKit kit)
    {
        var definition = data.Classes.Values.FirstOrDefault(c =>
            c.Id.Equals(classId, StringComparison.OrdinalIgnoreCase));
        kit = definition is null
            ? new PilotKit()
            : Build(data, definition.Id,
                definition.StartingSkills.Take(5),
                definition.BaseStats.GetValueOrDefault("MaxEnergy", 100f),
                definition.ResourceRegen.GetValueOrDefault("EnergyRegen", 5f));
        return definition != null;
    }

    /// <summary>
    /// Mirror the HUD's skill readouts onto the automation surface, so a
    /// pilot reads what the player reads.
    /// </summary>
    public static PilotView Read(
        HeadlessSimulationCore core,
        int playerId,
        PilotView view
    )
    {
        var player = core.Context.GetPlayerIfExists(playerId);
        // With no such player the incoming view is returned unchanged.
        if (player is null)
            return view;

        // One readout per loadout slot, indexed by slot, so Build can pair each skill with the
        // readout for its position.
        var actions = new SkillActionReadout[player.SkillLoadout.Slots.Length];
        for (var slot = 0; slot < actions.Length; slot++)
            actions[slot] = core.Systems.Skill.EvaluateCast(player, slot, core.CurrentTick);

        // Regeneration is passed as 0, so kits built here report no energy regen; readout range,
        // cooldown and cost override the data values.
        var kit = Build(core.Context.GameData, player.Progression.ClassId,
            player.SkillLoadout.Slots, player.Resources.MaxEnergy, 0f, actions);
        var enriched = view with
        {
            Energy = player.Resources.Energy,
            CurrentKit = kit,
            Actions = actions,
            IsAirborne = player.IsAirborne,
        };
        enriched = enriched with { PlungeArmed = player.SeismicCharge.IsArmed(core.CurrentTick) };
        enriched = enriched with { PlungeWeaponEligible = core.Systems.Attack.PlungeWeaponEligible(player) };
        // An escape destination already set on the view is kept; one is computed only when it is
        // null.
        enriched = enriched with { EscapeDestination = view.EscapeDestination ?? CombatEscape(core, player, view) };
        return enriched;
    }

    /// <summary>Returns a walkable step out of the first threat aimed at the
    /// player, or null when nothing needs to be dodged.</summary>
    private static (float X, float Z)? CombatEscape(
        HeadlessSimulationCore core,
        PlayerState player,
        PilotView view)
    {
        // Enemies are checked in view order and the first usable step wins; occluded enemies and
        // ids with no live agent are skipped.
        foreach(var enemyView in view.Enemies)
        {
            if (view.OccludedEnemies.Contains(enemyView.Id))
                continue;
            if (core.Context.GetAgentIfExists(enemyView.Id) is not { } enemy)
                continue;
            var attack = enemy.AttackPhase;
            var activeSkill = enemy.EnemySkills?.Pending;

            // Read the attack/skill released against this actual player rather
            // than the enemy's sticky lock: another player's earlier strike must
            // not make the automation step on top of a nearby area hazard.
            if (activeSkill is { Executed: false })
            {
                if (activeSkill.EffectType == SkillEffectType.DeploySentry)
                {
                    // Projects the player onto the sentry's travel line and clamps to the segment.
                    // With origin (0,0), direction (1,0), travel 10 and player (12,1), along is 10
                    // and the hazard point is (10,0).
                    var along = Math.Clamp((player.X - activeSkill.Origin.X) * activeSkill.Direction.X +
                                           (player.Y - activeSkill.Origin.Y) * activeSkill.Direction.Y,
                                           0f, activeSkill.TravelDistance);
                    var hazardX = activeSkill.Origin.X + activeSkill.Direction.X * along;
                    var hazardZ = activeSkill.Origin.Y + activeSkill.Direction.Y * along;
                    // The perpendicular of the travel direction is the fallback push when the
                    // player sits exactly on the hazard point.
                    var lateral = DodgeHazard(core, player, hazardX, hazardZ,
                        activeSkill.Tuning.Radius + player.Radius,
                        -activeSkill.Direction.Y, activeSkill.Direction.X);
                    if (lateral is not null) return lateral;
                }
                else if (activeSkill.EffectType is SkillEffectType.Cast or SkillEffectType.RingTelegraph)
                {
                    var safeStep = DodgeHazard(core, player,
                        activeSkill.Target.X, activeSkill.Target.Y, activeSkill.Tuning.Radius + player.Radius);
                    if (safeStep is not null) return safeStep;
                }
            }

            // A seismic plunge is treated as a fixed 4 m circle around the enemy's viewed position
            // during windup or hit.
            if (enemy.PendingAbility == SpecialAbilityId.SeismicPlunge &&
                attack.CurrentPhase is AttackPhase.Windup or AttackPhase.Hit)
            {
                var safeStep = DodgeHazard(core, player, enemyView.X, enemyView.Z,
                    4f + player.Radius);
                if (safeStep is not null)
                    return safeStep;
            }

            // Bow users are excluded, and only an attack locked onto this player counts.
            if (enemy.EquippedWeaponType != WeaponType.Bow && attack.LockedTargetId == player.PlayerId &&
                attack.CurrentPhase is AttackPhase.Windup or AttackPhase.Hit)
            {
                // In ranged stance, hold the spot through a long windup and
                // only step out during its last 12 ticks or once it hits.
                if (!view.RangedStance || attack.CurrentPhase != AttackPhase.Windup ||
                    attack.PhaseStartTick + attack.WindupTicks - core.CurrentTick <= 12)
                {
                var dx = player.X - enemyView.X;
                var dz = player.Y - enemyView.Z;
                var distance = MathF.Sqrt(dx * dx + dz * dz);
                var reach = MeleeGeometry.ResolveAIMeleeReach(enemy.EquippedWeaponType, enemy.Agent.AttackRange, player.Radius);
                // A 0.2 m margin beyond the weapon's reach also triggers the 1.5 m step straight
                // away from the enemy.
                if (distance <= reach + 0.2f)
                {
                    if (distance < 0.01f) { dx = 1f; dz = 0f; distance = 1f; }
                    var destX = player.X + dx / distance * 1.5f;
                    var destZ = player.Y + dz / distance * 1.5f;
                    // A missing grid counts as walkable; an unwalkable step falls through to the
                    // next enemy.
                    if (core.Context.GetGridForArena(player.ArenaIndex)?.IsWalkable(destX, destZ) != false)
                        return (destX, destZ);
                }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The slot counter advances for every id, including unknown or non-active skills that are
    /// skipped, so slots stay aligned with readouts.
    /// </summary>
    private static PilotKit Build(
        GameDataCatalog data,
        string classId,
        IEnumerable<int> hotbar,
        float maxEnergy,
        float regeneration,
        IReadOnlyList<SkillActionReadout>? actions = null)
    {
        var skills = new List<PilotSkill>();
        var slot = 0;
        foreach (var id in hotbar)
        {
            var currentSlot = slot++;
            if (!data.TryGetSkill(id, out var geometry) ||
                geometry.Kind != SkillKind.Active)
                continue;
            var readout = actions is not null && currentSlot < actions.Count ? actions[currentSlot] : null;

            // Arms are tried in order, so a self-targeted plunge is PlungeEmpower even if it has
            // damage; Damage needs positive damage and a non-self target.
            var role = geometry.EffectType switch
            {
                SkillEffectType.SeismicPlunge when geometry.TargetMode == SkillTargetMode.Self => PilotSkillRole.PlungeEmpower,
                SkillEffectType.StatModifier when geometry.TargetMode == SkillTargetMode.Self => PilotSkillRole.SelfBuff,
                SkillEffectType.WeaponSwap => PilotSkillRole.WeaponSwap,
                SkillEffectType.Taunt => PilotSkillRole.Taunt,
                _ when geometry.Damage > 0 && geometry.TargetMode != SkillTargetMode.Self => PilotSkillRole.Damage,
                _ => PilotSkillRole.Unused,
            };
            skills.Add(new PilotSkill(
                geometry.Id,
                currentSlot,
                (PilotTargetMode)geometry.TargetMode,
                role,
                readout?.Range ?? geometry.Range,
                geometry.Radius,
                readout?.CooldownDurationTicks ?? Math.Max(1, (int)(geometry.CooldownSeconds * AldetoSession.TickRate)),
                Math.Max(0, (int)(geometry.CastTimeSeconds * AldetoSession.TickRate)),
                readout?.ResourceCost ?? (geometry.EnergyCost > 0f ? maxEnergy * geometry.EnergyCost / 100f : geometry.ManaCost),
                geometry.WeaponRequirement == SkillWeaponRequirement.Ranged));
        }
        return new PilotKit
        {
            ClassId = classId,
            Skills = skills,
            MaxEnergy = maxEnergy,
            EnergyRegenPerSecond = regeneration,
        };
    }

    /// <summary>
    /// Returns null when the player is farther than radius + 0.25 from the centre; otherwise the
    /// point on the ray from the centre through the player at radius + 0.8. Hazard (0,0), radius 2
    /// and player (1,0) give (2.8,0).
    /// </summary>
    private static (float X, float Z)? DodgeHazard(
        HeadlessSimulationCore core,
        PlayerState player,
        float hazardX,
        float hazardZ,
        float radius,
        float fallbackX = 1f,
        float fallbackZ = 0f)
    {
        var dx = player.X - hazardX;
        var dz = player.Y - hazardZ;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        if (distance > radius + 0.25f)
            return null;
        // A player on the centre has no direction, so the fallback direction is used with unit
        // length.
        if (distance < 0.01f)
        {
            dx = fallbackX;
            dz = fallbackZ;
            distance = 1f;
        }
        var step = (hazardX + dx / distance * (radius + 0.8f),
                    hazardZ + dz / distance * (radius + 0.8f));
        // A missing grid accepts the step; an unwalkable one gives null.
        return core.Context.GetGridForArena(player.ArenaIndex)?.IsWalkable(step.Item1, step.Item2) != false
            ? step : null;
    }
}
