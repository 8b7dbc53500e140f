using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Attacks;

namespace Galtarex.Match.Pilots;

public sealed class BotPilotBrain
{
    // Sprint drain per second.
    private const float RunDrainPerSecond = 18f;

    // An enemy this close to a struggling ally gets peeled off it.
    private const float PeelRadiusMeters = 3f;

    private readonly PilotKit _kit;
    private readonly PilotDifficulty _difficulty;

    // The bot's own model of the skillbar. These numbers must stay in step
    // with what the simulation enforces, or the bot will hammer commands the
    // simulation rejects.
    private int _enemySetSignature;
    private int _reactAtTick;
    private bool _retreating;
    private bool _retreatSpent;
    private int _retreatUntilTick;
    private int _energyTick;
    private bool _wasRunning;
    private int _castReadyAtTick;
    private readonly Dictionary<int, int> _slotReadyAtTick = new();
    private float _energy = float.MinValue;

    public BotPilotBrain(PilotKit kit, PilotDifficulty difficulty)
    {
        _kit = kit ?? throw new ArgumentNullException(nameof(kit));
        _difficulty = difficulty ?? throw new ArgumentNullException(nameof(difficulty));
    }

    public PilotIntent Decide(PilotView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // float.MinValue marks a brain that has never decided. The first call fills the pool and
        // starts the energy clock at that tick, so no time is charged before it.
        if (_energy == float.MinValue)
        {
            // Start the bot with a full pool.
            _energy = _kit.MaxEnergy;
            _energyTick = view.Tick;
        }

        // Ticks are converted to seconds at 50 per second, so 25 elapsed ticks is 0.5 s. A tick
        // that runs backwards counts as zero time rather than refunding or draining energy.
        var elapsedSeconds = Math.Max(0, view.Tick - _energyTick) / 50f;
        _energyTick = view.Tick;
        _energy = Math.Clamp(
            _wasRunning
                ? _energy - RunDrainPerSecond * elapsedSeconds
                : _energy + _kit.EnergyRegenPerSecond * elapsedSeconds,
            0f,
            _kit.MaxEnergy);

        var intent = DecideCore(view);

        // Drain only applies on the next call, and only if this intent both asked to run and
        // actually moved. A run flag with a zero heading costs nothing.
        _wasRunning = intent.Run && (intent.MoveX != 0f || intent.MoveZ != 0f);
        return intent;
    }

    private PilotIntent DecideCore(PilotView view)
    {
        // Any change in the enemy set, whether a spawn, a death or a swap, restarts the reaction
        // delay. The bot then idles until the delay passes, unless no enemies remain.
        var signature = EnemySetSignature(view.Enemies);
        if (signature != _enemySetSignature)
        {
            _enemySetSignature = signature;
            _reactAtTick = view.Tick + _difficulty.ReactionDelayTicks;
        }

        // This check comes after the signature update, so a cleared field still records its new
        // signature. It also comes before any Nearest call, which needs at least one enemy.
        if (view.Enemies.Count == 0)
        {
            // Nothing left to fight: walk back to the rally point.
            return Rally(view);
        }

        if (view.Tick < _reactAtTick)
        {
            return PilotIntent.Idle;
        }

        // A kit whose damage needs a ranged weapon swaps into ranged stance
        // before doing anything else.
        if (!view.RangedStance && _kit.Skills.Any(skill => skill.DealsDamage && skill.RequiresRangedWeapon))
        {
            foreach (var swap in _kit.Skills)
            {
                if (swap.Role != PilotSkillRole.WeaponSwap || !CanCast(swap, view))
                {
                    continue;
                }

                ChargeSlot(swap, view.Tick);
                var intent = PilotIntent.Idle;
                intent.CastSlot = swap.HotbarSlot;
                intent.CastX = view.Self.X;
                intent.CastZ = view.Self.Z;
                return intent;
            }

            return PilotIntent.Idle;
        }

        var health = view.Self.HealthFraction;

        // Climbing back clear re-arms the retreat.
        if (health >= _difficulty.RetreatHealthPercent + 0.1f)
        {
            _retreating = false;
            _retreatSpent = false;
        }
        else if (_retreating && view.Tick >= _retreatUntilTick)
        {
            _retreating = false;
        }
        else if (!_retreatSpent && health < _difficulty.RetreatHealthPercent)
        {
            _retreating = true;
            _retreatSpent = true;
            // Retreat for at most ~3 s (150 ticks at 50 Hz).
            _retreatUntilTick = view.Tick + 150;
        }

        if (_retreating)
        {
            return Retreat(view);
        }

        var target = PickTarget(view);
        return Engage(view, target);
    }

    public bool IsSlotReady(int hotbarSlot, int tick)
    {
        // A slot that has never been charged counts as ready.
        return !_slotReadyAtTick.TryGetValue(hotbarSlot, out var readyAt) || tick >= readyAt;
    }

    private bool CanAfford(PilotSkill skill)
    {
        return _energy >= skill.PoolCost;
    }

    private bool CanCast(PilotSkill skill, PilotView view)
    {
        // A cast needs all four of these to pass: no attack in progress, the global cast lock
        // elapsed, the slot cooldown elapsed, and enough energy.
        return !view.IsAttacking && view.Tick >= _castReadyAtTick && IsSlotReady(skill.HotbarSlot, view.Tick) && CanAfford(skill);
    }

    private void ChargeSlot(PilotSkill skill, int tick)
    {
        // Energy is clamped at zero here, although CanCast already required the full cost.
        _energy = MathF.Max(0f, _energy - skill.PoolCost);
        // The global cast lock is at least one tick, so a zero-length cast still blocks another
        // command in the same tick.
        _castReadyAtTick = tick + Math.Max(1, skill.CastTicks);

        // SkillAggressiveness 1.0 reuses a skill as soon as its cooldown
        // ends; lower values stretch the cooldown up to twice its length.
        var holdFactor = 2f - Math.Clamp(_difficulty.SkillAggressiveness, 0f, 1f);
        // For example, a 100-tick cooldown at SkillAggressiveness 0.5 gives a hold factor of 1.5,
        // so the slot is ready again 150 ticks later. The result is truncated toward zero and
        // never less than 1.
        _slotReadyAtTick[skill.HotbarSlot] = tick + Math.Max(1, (int)(skill.CooldownTicks * holdFactor));
    }

    private PilotIntent Rally(PilotView view)
    {
        // Walk back to the rally point and stop within 2 m of it.
        var toRallyX = view.RallyX - view.Self.X;
        var toRallyZ = view.RallyZ - view.Self.Z;
        if (toRallyX * toRallyX + toRallyZ * toRallyZ <= 2f * 2f)
        {
            return PilotIntent.Idle;
        }

        var (dirX, dirZ) = Normalize(toRallyX, toRallyZ);
        var intent = PilotIntent.Idle;
        intent.MoveX = dirX;
        intent.MoveZ = dirZ;
        return intent;
    }

    private PilotIntent Retreat(PilotView view)
    {
        var threat = Nearest(view.Enemies, view.Self.X, view.Self.Z);
        var awayX = view.Self.X - threat.X;
        var awayZ = view.Self.Z - threat.Z;
        var homeX = view.RallyX - view.Self.X;
        var homeZ = view.RallyZ - view.Self.Z;

        // The away vector is not normalized, so distance from the threat grows its weight against
        // the half-weighted pull toward home. The heading is then bent off walls before it is
        // used.
        var (dirX, dirZ) = DeflectOffWalls(
            view,
            Normalize(awayX + homeX * 0.5f, awayZ + homeZ * 0.5f));

        var intent = PilotIntent.Idle;
        intent.MoveX = dirX;
        intent.MoveZ = dirZ;
        intent.Run = true;

        // While retreating, still fire any damaging skill that reaches the
        // nearest threat.
        var toThreatX = threat.X - view.Self.X;
        var toThreatZ = threat.Z - view.Self.Z;
        var distance = MathF.Sqrt(toThreatX * toThreatX + toThreatZ * toThreatZ);

        foreach (var skill in _kit.Skills)
        {
            // The reach floor of 1.5 m lets skills with tiny or zero range still fire at a body in
            // contact.
            if (!skill.DealsDamage || distance > MathF.Max(skill.RangeMeters, 1.5f) || !CanCast(skill, view))
            {
                continue;
            }

            ChargeSlot(skill, view.Tick);
            intent = intent with { CastSlot = skill.HotbarSlot, CastX = threat.X, CastZ = threat.Z };
            return intent;
        }

        return intent;
    }

    private static int CountWithin(IReadOnlyList<PilotUnit> units, PilotUnit around, float radiusMeters)
    {
        var radiusSq = radiusMeters * radiusMeters;
        var count = 0;
        foreach (var unit in units)
        {
            var dx = unit.X - around.X;
            var dz = unit.Z - around.Z;
            if (dx * dx + dz * dz <= radiusSq)
            {
                count++;
            }
        }

        return count;
    }

    // Among the enemies within the radius of the target, picks the one with
    // the most neighbours within the radius; falls back to the target itself.
    private static (float X, float Z) ClusterCenter(IReadOnlyList<PilotUnit> enemies, PilotUnit target, float radiusMeters)
    {
        var radiusSq = radiusMeters * radiusMeters;
        // Because the best score starts at 0 and a win needs a strictly greater score, ties keep
        // the earliest candidate in list order. Each candidate counts itself, so any candidate in
        // range scores at least 1.
        var bestScore = 0;
        var best = -1;
        for (var index = 0; index < enemies.Count; index++)
        {
            var candidate = enemies[index];
            var dx = target.X - candidate.X;
            var dz = target.Z - candidate.Z;
            if (dx * dx + dz * dz > radiusSq)
            {
                continue;
            }

            var score = 0;
            foreach (var other in enemies)
            {
                var sx = other.X - candidate.X;
                var sz = other.Z - candidate.Z;
                if (sx * sx + sz * sz <= radiusSq)
                {
                    score++;
                }
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = index;
            }
        }

        return best >= 0
            ? (enemies[best].X, enemies[best].Z)
            : (target.X, target.Z);
    }

    private PilotUnit PickTarget(PilotView view)
    {
        var nearest = Nearest(view.Enemies, view.Self.X, view.Self.Z);

        // A melee pilot with a teammate in trouble always points at whatever
        // is climbing that teammate.
        if (_kit.IsMelee && view.Self.HealthFraction >= _difficulty.RetreatHealthPercent + 0.1f)
        {
            foreach (var ally in view.Allies)
            {
                if (ally.HealthFraction >= _difficulty.RetreatHealthPercent * 0.75f)
                {
                    continue;
                }

                var threat = Nearest(view.Enemies, ally.X, ally.Z);
                if (DistanceSq(threat, ally) <= PeelRadiusMeters * PeelRadiusMeters)
                {
                    return threat;
                }
            }
        }

        // Focus fire: the squad's shared target wins when the detour to it
        // is acceptable.
        if (view.FocusTargetId == 0)
        {
            return nearest;
        }

        PilotUnit? focus = null;
        foreach (var enemy in view.Enemies)
        {
            if (enemy.Id == view.FocusTargetId)
            {
                focus = enemy;
                break;
            }
        }

        if (focus is null || focus.Value.Id == nearest.Id)
        {
            return nearest;
        }

        // These are squared distances, so the detour factor applies to squared lengths. With
        // discipline 1 the factor is 4, which accepts a focus target up to twice as far away as
        // the nearest enemy.
        var nearestDistance = DistanceSq(view.Self, nearest);
        var focusDistance = DistanceSq(view.Self, focus.Value);

        // Discipline widens how much detour we are willing to take for the
        // focus target.
        var detourFactor = 1f + 3f * _difficulty.FocusFireDiscipline;
        return focusDistance <= nearestDistance * detourFactor ? focus.Value : nearest;
    }

    private PilotIntent Engage(PilotView view, PilotUnit target)
    {
        var toTargetX = target.X - view.Self.X;
        var toTargetZ = target.Z - view.Self.Z;
        var directDistance = MathF.Sqrt(toTargetX * toTargetX + toTargetZ * toTargetZ);

        // Without a firing lane the pilot closes in and holds its skills
        // until the lane opens.
        var occluded = view.OccludedEnemies.Contains(target.Id);

        // In a crowd, the back-off distance is judged from the nearest body
        // rather than from the picked target.
        var preferredRange = occluded ? 1.5f : _kit.PreferredRangeMeters;
        var acquireDistance = directDistance;
        var awayX = toTargetX;
        var awayZ = toTargetZ;
        if (view.Enemies.Count > 1)
        {
            var nearestBody = Nearest(view.Enemies, view.Self.X, view.Self.Z);
            acquireDistance = MathF.Sqrt(DistanceSq(view.Self, nearestBody));
            awayX = nearestBody.X - view.Self.X;
            awayZ = nearestBody.Z - view.Self.Z;
        }

        var moveX = 0f;
        var moveZ = 0f;
        var backingOff = false;

        // Backing off starts at 60% of the preferred range. For example, with an 8 m preferred
        // range, the pilot retreats once any body is nearer than 4.8 m.
        if (!_kit.IsMelee && acquireDistance < preferredRange * 0.6f)
        {
            // A ranged pilot with a body too close backs away from the nearest body.
            (moveX, moveZ) = DeflectOffWalls(view, Normalize(-awayX, -awayZ));
            backingOff = true;
        }
        else if (directDistance > preferredRange)
        {
            (moveX, moveZ) = Normalize(toTargetX, toTargetZ);
        }

        // Squad cohesion. Stragglers get pulled in only when at least two
        // enemies are alive.
        if (view.Allies.Count > 0 && view.Enemies.Count >= 2)
        {
            var (centroidX, centroidZ) = Centroid(view.Allies);
            var toCentroidX = centroidX - view.Self.X;
            var toCentroidZ = centroidZ - view.Self.Z;
            if (toCentroidX * toCentroidX + toCentroidZ * toCentroidZ > _difficulty.CohesionRadiusMeters * _difficulty.CohesionRadiusMeters)
            {
                var (cohX, cohZ) = Normalize(toCentroidX, toCentroidZ);

                var (mergedX, mergedZ) = Normalize(moveX + cohX, moveZ + cohZ);
                // A merged heading of near-zero length comes only from the two unit pulls opposing
                // each other, since Normalize returns zero for tiny vectors.
                if (mergedX * mergedX + mergedZ * mergedZ < 0.1f && directDistance > preferredRange)
                {
                    // The two pulls cancel out; chase the target rather
                    // than stand still.
                    (moveX, moveZ) = Normalize(toTargetX, toTargetZ);
                }
                else
                {
                    moveX = mergedX;
                    moveZ = mergedZ;
                }
            }
        }

        // Running is limited to energy above 50, so sprint drain alone never empties the pool from
        // this path.
        var run = (backingOff && _energy > 50f) || (_kit.IsMelee && directDistance > 4f && _energy > 50f);

        var intent = PilotIntent.Idle with
        {
            MoveX = moveX,
            MoveZ = moveZ,
            Run = run,
            // Backing off heads for a point ahead along the retreat;
            // otherwise the destination is the target.
            MoveDestination = backingOff
                ? (view.Self.X + moveX * 8f, view.Self.Z + moveZ * 8f)
                : (target.X, target.Z),
        };

        // An occluded target gets movement only, with no skill, cast or basic attack this
        // decision.
        if (occluded)
        {
            return intent;
        }

        // Skill before swing whenever both are useful.
        foreach (var skill in _kit.Skills)
        {
            if (!CanCast(skill, view))
            {
                continue;
            }

            // A taunt counts the enemies within its own radius of the pilot and needs at least
            // two.
            if (skill.Role == PilotSkillRole.Taunt && _kit.IsMelee && CountWithin(view.Enemies, view.Self, skill.RadiusMeters) >= 2)
            {
                ChargeSlot(skill, view.Tick);
                intent = intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
                return intent;
            }

            if (skill.Role == PilotSkillRole.SelfBuff && acquireDistance <= (_kit.IsMelee ? 12f : 6f))
            {
                ChargeSlot(skill, view.Tick);
                intent = intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
                return intent;
            }
        }

        foreach (var skill in _kit.Skills)
        {
            if (!skill.DealsDamage || directDistance > MathF.Max(skill.RangeMeters, 1.5f) || !CanCast(skill, view))
            {
                continue;
            }

            ChargeSlot(skill, view.Tick);

            // A burst covering one body when three are stacked wastes the
            // press. Centre it on the densest knot the target belongs to.
            var (castX, castZ) = skill.RadiusMeters < 2f || view.Enemies.Count < 2
                ? (target.X, target.Z)
                : ClusterCenter(view.Enemies, target, skill.RadiusMeters);

            intent = intent with { CastSlot = skill.HotbarSlot, CastX = castX, CastZ = castZ };
            return intent;
        }

        // A basic swing respects the in-progress attack and the global cast lock, but not slot
        // cooldowns or energy. Its reach is fixed at 2.2 m.
        if (!view.IsAttacking && view.Tick >= _castReadyAtTick && directDistance <= 2.2f)
        {
            var (aimX, aimZ) = Normalize(toTargetX, toTargetZ);
            return intent with { Attack = true, AttackX = aimX, AttackZ = aimZ };
        }

        return intent;
    }

    private static int EnemySetSignature(IReadOnlyList<PilotUnit> enemies)
    {
        // This is an order-independent XOR of scaled ids mixed with the count, so reordering the
        // same set gives the same signature. Distinct sets can still collide, and a collision
        // skips the reaction delay.
        var signature = enemies.Count;
        foreach (var enemy in enemies)
        {
            signature ^= enemy.Id * 397;
        }

        return signature;
    }

    private static PilotUnit Nearest(IReadOnlyList<PilotUnit> units, float x, float z)
    {
        // The caller must pass a non-empty list. Equal distances resolve to the lower id, so the
        // choice does not depend on list order.
        var best = units[0];
        var bestDistance = float.MaxValue;
        foreach (var unit in units)
        {
            var dx = unit.X - x;
            var dz = unit.Z - z;
            var distance = dx * dx + dz * dz;
            if (distance < bestDistance || (distance == bestDistance && unit.Id < best.Id))
            {
                best = unit;
                bestDistance = distance;
            }
        }

        return best;
    }

    private static float DistanceSq(PilotUnit a, PilotUnit b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static (float X, float Z) Centroid(IReadOnlyList<PilotUnit> units)
    {
        var x = 0f;
        var z = 0f;
        foreach (var unit in units)
        {
            x += unit.X;
            z += unit.Z;
        }

        // With an empty list this divides by zero and yields NaN. The cohesion step only calls it
        // when allies exist.
        return (x / units.Count, z / units.Count);
    }

    private static (float X, float Z) Normalize(float x, float z)
    {
        var length = MathF.Sqrt(x * x + z * z);
        // Vectors shorter than 0.0001 become (0, 0) instead of dividing by a near-zero length.
        return length < 0.0001f ? (0f, 0f) : (x / length, z / length);
    }

    // Rejects a heading whose projected point is outside the playable area,
    // then tries the perpendicular turn that lands nearer the centre.
    private static (float X, float Z) DeflectOffWalls(PilotView view, (float X, float Z) direction)
    {
        var (dirX, dirZ) = direction;

        // Look this far ahead along the heading.
        const float Probe = 5f;

        // The probe point has to stay 3 m inside both arena half-extents to count as inside.
        if (Inside(view, view.Self.X + dirX * Probe, view.Self.Z + dirZ * Probe, 3f))
        {
            return (dirX, dirZ);
        }

        var perpendicularA = (X: -dirZ, Z: dirX);
        var perpendicularB = (X: dirZ, Z: -dirX);

        var a = CenterDistanceSq(view, view.Self.X + perpendicularA.X * Probe, view.Self.Z + perpendicularA.Z * Probe);
        var b = CenterDistanceSq(view, view.Self.X + perpendicularB.X * Probe, view.Self.Z + perpendicularB.Z * Probe);

        // On an equal distance from the centre, the left-hand perpendicular is used.
        var chosen = a <= b ? perpendicularA : perpendicularB;
        if (Inside(view, view.Self.X + chosen.X * Probe, view.Self.Z + chosen.Z * Probe, 3f))
        {
            return chosen;
        }

        // Both lateral turns also leave the arena, which happens in a corner.
        // Give up trying to parallel the wall and walk back to the centre.
        return Normalize(view.ArenaCenterX - view.Self.X, view.ArenaCenterZ - view.Self.Z);
    }

    private static bool Inside(PilotView view, float x, float z, float margin)
    {
        return MathF.Abs(x - view.ArenaCenterX) <= view.ArenaHalfExtentX - margin
            && MathF.Abs(z - view.ArenaCenterZ) <= view.ArenaHalfExtentZ - margin;
    }

    private static float CenterDistanceSq(PilotView view, float x, float z)
    {
        var dx = x - view.ArenaCenterX;
        var dz = z - view.ArenaCenterZ;
        return dx * dx + dz * dz;
    }
}
