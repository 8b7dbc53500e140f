/*
 * Wraps a SocialRelationshipEngine behind int entity ids, which are cast unchecked to ulong, so -1
 * becomes ulong.MaxValue. Calls that touch the engine go through Execute or TryGetHint. These
 * catch any exception, report only the first one and then latch a faulted flag, so later engine
 * calls return false without touching the engine. Personalities are kept locally by int id, fed
 * into hint calculation and dropped when an entity is removed. Signals are recorded one at a time
 * through a reused one-element list.
 */
using RelationshipEngine.Core;
using RelationshipEngine.Social;

using RelationshipEngineSignal = RelationshipEngine.Signal;

namespace BrileTec.Social;

internal interface IRelationshipEngineFacade : IDisposable
{
    bool DefineRelationship(int sourceId, int targetId, bool allied);

    bool RemoveEntity(int entityId);

    bool RecordAttack(int attackerId, int victimId, float scaledDamage);

    bool RecordDeath(int killerId, int victimId);

    bool MarkDeadAndRemove(int entityId);

    bool Advance(TimeSpan step);

    bool TryGetHint(int sourceId, int targetId, out SocialRelationshipHint hint);

    /// <summary>
    /// These defaults return true and do nothing, so implementers without courage or fear support
    /// still report success.
    /// </summary>
    bool SetCourage(int entityId, float courage) => true;
    bool ScaleFear(int sourceId, int targetId, float factor) => true;
}

internal readonly record struct SocialRelationshipHint(
    float Confidence,
    float Avoidance,
    float Cooperation,
    float Aggression,
    bool ShouldAttack);

internal sealed class RelationshipEngineFacade : IRelationshipEngineFacade
{
    private readonly SocialRelationshipEngine _engine;
    private readonly Action<Exception> _reportFault;
    /// <summary>
    /// Reused for every signal so that recording does not allocate a list each time; it is cleared
    /// first, so each RecordSignal call passes exactly one signal.
    /// </summary>
    private readonly List<RelationshipEngineSignal> _signalBatch = new(1);
    private readonly Dictionary<int, Personality> _personalities = new();
    /// <summary>
    /// Set on the first caught exception and never reset.
    /// </summary>
    private bool _faulted;

    public RelationshipEngineFacade(Action<Exception> reportFault)
    {
        _reportFault = reportFault
            ?? throw new ArgumentNullException(nameof(reportFault));
        _engine = new SocialRelationshipEngine(
            SocialRelationshipEnginePresets.CreateServerWave());
    }

    public bool DefineRelationship(
        int sourceId,
        int targetId,
        bool allied) =>
        Execute(() => _engine.DefineRelationship(
            unchecked((ulong)sourceId),
            unchecked((ulong)targetId),
            allied
                ? RelationshipStateType.Ally
                : RelationshipStateType.Hostile));

    public bool RemoveEntity(int entityId)
    {
        // The local personality is dropped even when the facade is faulted or the engine call
        // fails.
        _personalities.Remove(entityId);
        return Execute(() =>
            _engine.RemoveEntity(unchecked((ulong)entityId)));
    }

    public bool RecordAttack(
        int attackerId,
        int victimId,
        float scaledDamage) =>
        RecordSignal(() => new AttackSignal(
            unchecked((ulong)attackerId),
            unchecked((ulong)victimId),
            scaledDamage,
            "melee",
            false,
            false));

    public bool RecordDeath(int killerId, int victimId) =>
        RecordSignal(() => new DeathSignal(
            unchecked((ulong)killerId),
            unchecked((ulong)victimId),
            "combat",
            false,
            false));

    public bool MarkDeadAndRemove(int entityId)
    {
        _personalities.Remove(entityId);
        return Execute(() =>
        {
            // Both steps run in one Execute, so if the status update throws, the removal is
            // skipped and the facade faults.
            ulong id = unchecked((ulong)entityId);
            _engine.UpdateEntityStatus(id, StatusTag.Dead);
            _engine.RemoveEntity(id);
        });
    }

    public bool Advance(TimeSpan step) =>
        Execute(() => _engine.Advance(step));

    public bool TryGetHint(
        int sourceId,
        int targetId,
        out SocialRelationshipHint hint)
    {
        // Callers get the default hint on every false return.
        hint = default;
        if (_faulted)
        {
            return false;
        }

        try
        {
            // An entity without a stored personality is passed the type's default value.
            if (!_engine.TryCalculateHint(
                    unchecked((ulong)sourceId),
                    unchecked((ulong)targetId),
                    _personalities.GetValueOrDefault(sourceId),
                    out RelationshipBehaviorHint raw))
            {
                return false;
            }

            hint = new SocialRelationshipHint(
                raw.Confidence,
                raw.Avoidance,
                raw.Cooperation,
                raw.Aggression,
                raw.ShouldAttack(0.55f));
            return true;
        }
        catch (Exception exception)
        {
            Fault(exception);
            return false;
        }
    }

    public bool SetCourage(int entityId, float courage)
    {
        // Map courage to personality: higher courage lowers neuroticism
        // and raises the courage trait.
        if (!float.IsFinite(courage))
        {
            return false;
        }

        // Courage 1 gives neuroticism 0.5 and a courage trait of 0.5. Courage 2 gives 0.1 and 1.0.
        // Courage 0 gives 0.9 and 0. Courage 3 gives -0.3, clamped to 0.1, and 1.5, clamped to 1.
        var neuroticism = Math.Clamp(0.5f - (0.4f * (courage - 1f)), 0.1f, 0.9f);
        _personalities[entityId] = new Personality
        {
            Neuroticism = neuroticism,
            CustomTraits = new Dictionary<string, float>
            {
                ["courage"] = Math.Clamp(courage * 0.5f, 0f, 1f)
            }
        };
        return true;
    }

    public bool ScaleFear(int sourceId, int targetId, float factor)
    {
        return Execute(() =>
        {
            // Read current metrics, scale fear, set back
            if (!_engine.TryGetRelationship(unchecked((ulong)sourceId), unchecked((ulong)targetId), out var rel) || rel == null)
            {
                return;
            }
            var current = rel.Metrics;
            var updated = current;
            // Clamping means fear can only shrink or stay the same: a factor of 1.5 leaves it
            // unchanged, and -2 sets it to zero.
            updated.Fear = current.Fear * Math.Clamp(factor, 0f, 1f);
            _engine.SetRelationshipMetrics(
                unchecked((ulong)sourceId),
                unchecked((ulong)targetId),
                updated,
                "courage muster");
        });
    }

    public void Dispose()
    {
        // Exceptions from disposal are swallowed without being reported, and the engine is
        // disposed even after a fault.
        try
        {
            _engine.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The signal is built inside Execute, so an exception while creating it also faults the
    /// facade. When the facade is already faulted, the signal is never created.
    /// </summary>
    private bool RecordSignal(Func<RelationshipEngineSignal> createSignal) =>
        Execute(() =>
        {
            _signalBatch.Clear();
            _signalBatch.Add(createSignal());
            _engine.RecordSignals(_signalBatch);
        });

    private bool Execute(Action operation)
    {
        if (_faulted)
        {
            return false;
        }

        try
        {
            operation();
            return true;
        }
        catch (Exception exception)
        {
            Fault(exception);
            return false;
        }
    }

    /// <summary>
    /// Guards the report callback so that only the first exception is reported.
    /// </summary>
    private void Fault(Exception exception)
    {
        if (_faulted)
        {
            return;
        }

        _faulted = true;
        _reportFault(exception);
    }
}
