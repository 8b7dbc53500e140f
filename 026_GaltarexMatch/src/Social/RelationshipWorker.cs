/*
 * Tracks spawned entities by team, turns damage and death reports into relationship-engine
 * signals, and on each pump converts engine hints into morale commands for non-player entities. A
 * spawn defines two-way ally or neutral relationships with every tracked entity. Damage remembers
 * each victim's latest attacker. Pump advances the engine, then visits entities in ascending id
 * order so commands are published deterministically.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.Input;
using RelationshipEngine.Core;
using RelationshipEngine.Social;

namespace Galtarex.Match.Social;

/// <summary>
/// Adapts <see cref="SocialRelationshipEngine"/> to Galtarex's deterministic
/// world. Damage and death observations are recorded as signals, and the worker
/// emits morale commands for non-player entities based on the engine's hints.
/// </summary>
public sealed class RelationshipWorker : IDisposable
{
    /// <summary>
    /// Each Pump advances the engine by this fixed step, whatever the tick length.
    /// </summary>
    static readonly TimeSpan AdvanceStep = TimeSpan.FromMilliseconds(100);
    readonly Action<ICommand> _publish;
    readonly Func<int> _nextCommandId;
    readonly int _commandLeadTicks;
    readonly int _moraleTtlTicks;
    readonly SocialRelationshipEngine _engine = new(SocialRelationshipEnginePresets.CreateServerWave());
    readonly Dictionary<int, int> _teams = [];
    /// <summary>
    /// Maps a victim id to its most recent attacker. Pump emits a command for an entity only when
    /// it has an entry here.
    /// </summary>
    readonly Dictionary<int, int> _lastAttacker = [];
    readonly HashSet<int> _players = [];
    /// <summary>
    /// Reused by Pump on every call so sorting ids needs no new list.
    /// </summary>
    readonly List<int> _emitScratch = new(64);

    public RelationshipWorker(Action<ICommand> publish, Func<int> nextCommandId,
        int commandLeadTicks = 2, int moraleTtlTicks = 25)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _nextCommandId = nextCommandId ?? throw new ArgumentNullException(nameof(nextCommandId));
        // Clamped to at least 1 tick of lead and 2 ticks of lifetime.
        _commandLeadTicks = Math.Max(1, commandLeadTicks);
        _moraleTtlTicks = Math.Max(2, moraleTtlTicks);
    }

    public int PublishedCommandCount { get; private set; }
    public int TrackedEntityCount => _teams.Count;

    public void ObserveSpawn(int entityId, int teamId, bool isPlayer = false)
    {
        // A repeated spawn of a tracked id is ignored and its team is not changed.
        if (!_teams.TryAdd(entityId, teamId)) return;
        if (isPlayer) _players.Add(entityId);
        foreach (var (otherId, otherTeam) in _teams)
        {
            if (otherId == entityId) continue;
            RelationshipStateType relation = otherTeam == teamId
                ? RelationshipStateType.Ally : RelationshipStateType.Neutral;
            // Both directions are set: Ally for the same team, Neutral otherwise.
            _engine.DefineRelationship((ulong)entityId, (ulong)otherId, relation);
            _engine.DefineRelationship((ulong)otherId, (ulong)entityId, relation);
        }
    }

    public void ObserveDespawn(int entityId)
    {
        if (!_teams.Remove(entityId)) return;
        _players.Remove(entityId);
        _lastAttacker.Remove(entityId);
        _engine.RemoveEntity((ulong)entityId);
    }

    public bool TryGetHint(int selfId, int otherId, out RelationshipBehaviorHint hint)
    {
        hint = default;
        return _teams.ContainsKey(selfId) && _teams.ContainsKey(otherId)
            && _engine.TryCalculateHint((ulong)selfId, (ulong)otherId, null, out hint);
    }

    public void ObserveDamage(int attackerId, int victimId, float amount, float victimMaxHealth)
    {
        if (!_teams.ContainsKey(attackerId) || !_teams.ContainsKey(victimId) || attackerId == victimId)
            return;
        // Damage becomes a percentage of max health, so 25 against 200 gives 12.5. A non-positive
        // max health passes the raw amount instead.
        float relative = victimMaxHealth > 0f ? amount / victimMaxHealth * 100f : amount;
        _engine.RecordSignal(new AttackSignal((ulong)attackerId, (ulong)victimId,
            relative, "melee"));
        _lastAttacker[victimId] = attackerId;
    }

    public void ObserveDeath(int killerId, int victimId)
    {
        if (!_teams.ContainsKey(victimId)) return;
        // A killer id of 0 or an untracked killer records no death signal, but the victim is still
        // removed below.
        if (killerId != 0 && _teams.ContainsKey(killerId))
            _engine.RecordSignal(new DeathSignal((ulong)killerId, (ulong)victimId, "combat"));
        _engine.UpdateEntityStatus((ulong)victimId, StatusTag.Dead);
        _teams.Remove(victimId);
        _players.Remove(victimId);
        _lastAttacker.Remove(victimId);
        _engine.RemoveEntity((ulong)victimId);
    }

    public void Pump(int currentTick)
    {
        if (_teams.Count == 0) return;
        _engine.Advance(AdvanceStep);
        _emitScratch.Clear();
        _emitScratch.AddRange(_teams.Keys);
        // Sorting makes the emission order independent of dictionary order.
        _emitScratch.Sort();
        int target = currentTick + _commandLeadTicks;
        foreach (int id in _emitScratch)
        {
            // Skips players, entities with no attacker, attackers that are gone, and pairs with no
            // hint.
            if (_players.Contains(id) || !_lastAttacker.TryGetValue(id, out int otherId)
                || !_teams.ContainsKey(otherId)
                || !_engine.TryCalculateHint((ulong)id, (ulong)otherId, null, out var hint))
                continue;
            // Confidence 0.8 and Avoidance 0.2 give 1.3, which becomes round(332.8) = 333. A
            // pacing of 1.0 maps to 256, and the clamps give 128 to 384.
            float pacing = Math.Clamp(1f + 0.5f * (hint.Confidence - hint.Avoidance), 0.5f, 1.5f);
            ushort multiplier = (ushort)Math.Clamp(
                (int)MathF.Round(pacing * 256f), 128, 384);
            // The attacker becomes the target only if the hint passes the 0.55 attack threshold
            // and the attacker is not a player; otherwise the target is 0.
            int target_id = hint.ShouldAttack(0.55f) && !_players.Contains(otherId)
                ? otherId : 0;
            // The command applies at the lead tick and expires _moraleTtlTicks later.
            _publish(new SetAgentMoraleCommand(target, id, multiplier, target_id,
                target + _moraleTtlTicks, _nextCommandId()));
            PublishedCommandCount++;
        }
    }

    public void Dispose() => _engine.Dispose();
}
