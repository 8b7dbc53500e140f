// A stand-in for the RelationshipEngine.Social library, written from the callers in this repository.
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

/// <summary>
/// An attack of <paramref name="magnitude"/> (percent of the victim's health). An accidental hit
/// counts half; a defensive one (striking back) raises no grudge in the attacker.
/// </summary>
public sealed class AttackSignal(ulong attackerId, ulong victimId, float magnitude, string context, bool accidental = false, bool defensive = false)
    : Signal(attackerId, victimId, context)
{
    internal float Magnitude { get; } = magnitude;
    internal bool Accidental { get; } = accidental;
    internal bool Defensive { get; } = defensive;
}

/// <summary>A kill; a witnessed one shakes the victim's allies more.</summary>
public sealed class DeathSignal(ulong killerId, ulong victimId, string context, bool accidental = false, bool witnessed = false)
    : Signal(killerId, victimId, context)
{
    internal bool Accidental { get; } = accidental;
    internal bool Witnessed { get; } = witnessed;
}

/// <summary>How one entity feels toward another, each 0..1.</summary>
public struct RelationshipMetrics
{
    public float Fear { get; set; }
    internal float Hostility { get; set; }
    internal float Affinity { get; set; }
}

public sealed class Relationship
{
    internal Relationship(RelationshipStateType state) => State = state;

    internal RelationshipStateType State { get; set; }

    public RelationshipMetrics Metrics { get; internal set; }
}

/// <summary>What the engine advises one entity to do about another, each 0..1.</summary>
public readonly struct RelationshipBehaviorHint
{
    internal RelationshipBehaviorHint(float confidence, float avoidance, float cooperation, float aggression)
    {
        Confidence = confidence;
        Avoidance = avoidance;
        Cooperation = cooperation;
        Aggression = aggression;
    }

    public float Confidence { get; }
    public float Avoidance { get; }
    public float Cooperation { get; }
    public float Aggression { get; }

    /// <summary>Attack when aggression, backed by confidence and held back by avoidance, reaches the threshold.</summary>
    public bool ShouldAttack(float threshold) =>
        Aggression * 0.6f + Confidence * 0.4f - Avoidance * 0.3f >= threshold;
}

/// <summary>The rates an engine runs with.</summary>
public sealed class SocialRelationshipEngineOptions
{
    internal float HostilityPerDamage { get; init; }
    internal float FearPerDamage { get; init; }
    internal float AllyOutragePerDamage { get; init; }
    internal float FearDecayPerSecond { get; init; }
    internal float HostilityDecayPerSecond { get; init; }
    internal float HostileBaseline { get; init; }
}

public static class SocialRelationshipEnginePresets
{
    /// <summary>
    /// A wave fight: a hit of 100% health adds 0.8 hostility and 0.5 fear in the victim toward the
    /// attacker, allies of the victim take up a quarter of that hostility; fear fades 10% a second,
    /// hostility 2% a second down to 0.3 between declared enemies.
    /// </summary>
    public static SocialRelationshipEngineOptions CreateServerWave() => new()
    {
        HostilityPerDamage = 0.8f,
        FearPerDamage = 0.5f,
        AllyOutragePerDamage = 0.2f,
        FearDecayPerSecond = 0.1f,
        HostilityDecayPerSecond = 0.02f,
        HostileBaseline = 0.3f,
    };
}

/// <summary>
/// Directed relationships between entities, moved by recorded attack and death signals and fading
/// over time; hints are computed from them and an optional personality.
/// </summary>
public sealed class SocialRelationshipEngine : IDisposable
{
    private readonly SocialRelationshipEngineOptions _options;
    private readonly Dictionary<(ulong Source, ulong Target), Relationship> _relationships = new();
    private readonly HashSet<ulong> _dead = new();
    private bool _disposed;

    public SocialRelationshipEngine(SocialRelationshipEngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>Sets how source stands toward target; a hostile pair starts at the hostile baseline.</summary>
    public void DefineRelationship(ulong sourceId, ulong targetId, RelationshipStateType state)
    {
        ThrowIfDisposed();
        if (!_relationships.TryGetValue((sourceId, targetId), out var relationship))
        {
            relationship = new Relationship(state);
            _relationships[(sourceId, targetId)] = relationship;
        }

        relationship.State = state;
        var metrics = relationship.Metrics;
        if (state == RelationshipStateType.Hostile)
        {
            metrics.Hostility = MathF.Max(metrics.Hostility, _options.HostileBaseline);
        }
        else if (state == RelationshipStateType.Ally)
        {
            metrics.Affinity = MathF.Max(metrics.Affinity, 0.5f);
        }

        relationship.Metrics = metrics;
    }

    public bool TryGetRelationship(ulong sourceId, ulong targetId, out Relationship? relationship) =>
        _relationships.TryGetValue((sourceId, targetId), out relationship);

    public void SetRelationshipMetrics(ulong sourceId, ulong targetId, RelationshipMetrics metrics, string reason)
    {
        ThrowIfDisposed();
        if (_relationships.TryGetValue((sourceId, targetId), out var relationship))
        {
            relationship.Metrics = Clamp(metrics);
        }
    }

    public void RecordSignals(List<Signal> signals)
    {
        foreach (var signal in signals)
        {
            RecordSignal(signal);
        }
    }

    public void RecordSignal(Signal signal)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(signal);
        switch (signal)
        {
            case AttackSignal attack:
                RecordAttack(attack);
                break;
            case DeathSignal death:
                RecordDeath(death);
                break;
        }
    }

    private void RecordAttack(AttackSignal attack)
    {
        float share = Math.Clamp(attack.Magnitude / 100f, 0f, 1f) * (attack.Accidental ? 0.5f : 1f);
        if (share <= 0f || attack.SourceId == attack.TargetId)
        {
            return;
        }

        // The victim resents and fears its attacker.
        Adjust(attack.TargetId, attack.SourceId, hostility: share * _options.HostilityPerDamage, fear: share * _options.FearPerDamage, affinity: -share);
        if (!attack.Defensive)
        {
            // The attacker's own hostility grows with what it dealt.
            Adjust(attack.SourceId, attack.TargetId, hostility: share * _options.HostilityPerDamage * 0.25f, fear: 0f, affinity: 0f);
        }

        // The victim's allies take up part of the grudge and draw closer to the victim.
        foreach (var ally in AlliesOf(attack.TargetId))
        {
            if (ally != attack.SourceId)
            {
                Adjust(ally, attack.SourceId, hostility: share * _options.AllyOutragePerDamage, fear: 0f, affinity: 0f);
                Adjust(ally, attack.TargetId, hostility: 0f, fear: 0f, affinity: share * 0.25f);
            }
        }
    }

    private void RecordDeath(DeathSignal death)
    {
        float weight = (death.Accidental ? 0.5f : 1f) * (death.Witnessed ? 1.5f : 1f);
        foreach (var ally in AlliesOf(death.TargetId))
        {
            if (ally != death.SourceId)
            {
                Adjust(ally, death.SourceId, hostility: 0.3f * weight, fear: 0.2f * weight, affinity: 0f);
            }
        }
    }

    private void Adjust(ulong sourceId, ulong targetId, float hostility, float fear, float affinity)
    {
        if (!_relationships.TryGetValue((sourceId, targetId), out var relationship))
        {
            return;
        }

        var metrics = relationship.Metrics;
        metrics.Hostility += hostility;
        metrics.Fear += fear;
        metrics.Affinity += affinity;
        relationship.Metrics = Clamp(metrics);
    }

    private IEnumerable<ulong> AlliesOf(ulong entityId) =>
        _relationships
            .Where(pair => pair.Key.Target == entityId && pair.Value.State == RelationshipStateType.Ally && !_dead.Contains(pair.Key.Source))
            .Select(pair => pair.Key.Source)
            .OrderBy(id => id)
            .ToArray();

    /// <summary>Fear fades toward zero; hostility fades toward zero, or the baseline between declared enemies.</summary>
    public void Advance(TimeSpan step)
    {
        ThrowIfDisposed();
        float seconds = (float)step.TotalSeconds;
        if (seconds <= 0f)
        {
            return;
        }

        float fearKeep = MathF.Pow(1f - _options.FearDecayPerSecond, seconds);
        float hostilityKeep = MathF.Pow(1f - _options.HostilityDecayPerSecond, seconds);
        foreach (var relationship in _relationships.Values)
        {
            var metrics = relationship.Metrics;
            float floor = relationship.State == RelationshipStateType.Hostile ? _options.HostileBaseline : 0f;
            metrics.Fear *= fearKeep;
            metrics.Hostility = metrics.Hostility > floor ? floor + (metrics.Hostility - floor) * hostilityKeep : metrics.Hostility;
            relationship.Metrics = metrics;
        }
    }

    public void UpdateEntityStatus(ulong entityId, StatusTag status)
    {
        ThrowIfDisposed();
        if (status == StatusTag.Dead)
        {
            _dead.Add(entityId);
        }
        else
        {
            _dead.Remove(entityId);
        }
    }

    public void RemoveEntity(ulong entityId)
    {
        ThrowIfDisposed();
        _dead.Remove(entityId);
        foreach (var key in _relationships.Keys.Where(k => k.Source == entityId || k.Target == entityId).ToArray())
        {
            _relationships.Remove(key);
        }
    }

    /// <summary>
    /// The hint for source toward target, false when there is no relationship or either is dead.
    /// Without a personality, neuroticism and courage are taken as 0.5.
    /// </summary>
    public bool TryCalculateHint(ulong sourceId, ulong targetId, Personality? personality, out RelationshipBehaviorHint hint)
    {
        hint = default;
        if (_disposed || _dead.Contains(sourceId) || _dead.Contains(targetId)
            || !_relationships.TryGetValue((sourceId, targetId), out var relationship))
        {
            return false;
        }

        float neuroticism = Math.Clamp(personality?.Neuroticism ?? 0.5f, 0f, 1f);
        float courage = Math.Clamp(personality?.CustomTraits.GetValueOrDefault("courage", 0.5f) ?? 0.5f, 0f, 1f);
        int allies = AlliesOf(sourceId).Count();
        var metrics = relationship.Metrics;
        float avoidance = Math.Clamp(metrics.Fear * (0.5f + neuroticism) - courage * 0.2f, 0f, 1f);
        float confidence = Math.Clamp(0.3f + courage * 0.4f + MathF.Min(0.25f, allies * 0.05f) - metrics.Fear * neuroticism, 0f, 1f);
        float aggression = relationship.State == RelationshipStateType.Ally ? 0f : Math.Clamp(metrics.Hostility, 0f, 1f);
        float cooperation = Math.Clamp(metrics.Affinity, 0f, 1f);
        hint = new RelationshipBehaviorHint(confidence, avoidance, cooperation, aggression);
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        _relationships.Clear();
        _dead.Clear();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private static RelationshipMetrics Clamp(RelationshipMetrics metrics) => new()
    {
        Fear = Math.Clamp(metrics.Fear, 0f, 1f),
        Hostility = Math.Clamp(metrics.Hostility, 0f, 1f),
        Affinity = Math.Clamp(metrics.Affinity, 0f, 1f),
    };
}
