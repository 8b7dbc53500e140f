// A stand-in for the BrileTec simulation engine's game-data definitions, written from the callers in this repository.
using System.Text.Json.Serialization;
using CombatCore.Attacks;

namespace BrileTec.Shared.GameData;

/// <summary>A creature template from creatures.json.</summary>
public sealed class CreatureDefinition
{
    [JsonInclude] internal int Id { get; init; }
    [JsonInclude] internal string Name { get; init; } = string.Empty;
    public float MaxHealth { get; init; }
    public float AttackDamage { get; init; }
    public float MoveSpeed { get; init; }
    [JsonInclude] internal float AttackRange { get; init; }
    [JsonInclude] internal float AttackCooldownSeconds { get; init; }
    [JsonInclude] internal WeaponType Weapon { get; init; }
}

/// <summary>A playable class from classes.json.</summary>
public sealed class ClassDefinition
{
    public string Id { get; init; } = string.Empty;
    public Dictionary<string, float> BaseStats { get; init; } = new();
    public Dictionary<string, float> ResourceRegen { get; init; } = new();
    public List<int> StartingSkills { get; init; } = new();
    [JsonInclude] internal WeaponType Weapon { get; init; } = WeaponType.Sword;
}

public sealed class SkillPresentation
{
    public SkillPoseKind Pose { get; init; }
    public SkillPresentationFamily Family { get; init; }
    public bool HoldAtImpact { get; init; }
}

public sealed class SkillBasicForm
{
    public SkillBasicBehavior Behavior { get; init; }
}

/// <summary>A skill from the skills list of classes.json.</summary>
public sealed class SkillDefinition
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public SkillKind Kind { get; init; }
    public SkillEffectType EffectType { get; init; }
    public SkillTargetMode TargetMode { get; init; }
    public SkillWeaponRequirement WeaponRequirement { get; init; }
    public int Damage { get; init; }
    public float Range { get; init; }
    public float Radius { get; init; }
    public float CooldownSeconds { get; init; }
    public float CastTimeSeconds { get; init; }
    public float DurationSeconds { get; init; }
    public float EnergyCost { get; init; }
    public float ManaCost { get; init; }
    [JsonInclude] public SkillPresentation Presentation { get; internal set; } = null!;
    public SkillBasicForm? BasicForm { get; init; }
}

public static class SkillClassification
{
    /// <summary>Self-targeted skills are Self; a radius makes a skill Area, or Hybrid when it also travels as a projectile.</summary>
    public static SkillCategory Classify(SkillDefinition skill)
    {
        if (skill.TargetMode == SkillTargetMode.Self)
        {
            return SkillCategory.Self;
        }

        if (skill.Radius > 0f)
        {
            return skill.EffectType == SkillEffectType.Projectile ? SkillCategory.Hybrid : SkillCategory.Area;
        }

        return SkillCategory.Single;
    }
}
