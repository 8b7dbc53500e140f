using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.UI;

namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// A data-driven bot pilot (prototype §8.10): a couple plays perfectly and a couple plays
/// badly, and the difference is <see cref="PilotDifficulty"/>, not the brain. A brain reads
/// one <see cref="PilotView"/> and produces one <see cref="PilotIntent"/> — it never reaches
/// into the world, so the same brain drives a PvE bot, an arena bot, and (for a co-op solo)
/// every player character but the couch one.
///
/// Behavior, from the original design's bot report:
/// <list type="bullet">
///   <item>it walks at its range — a ranged pilot wants separation, a melee pilot wants in;</item>
///   <item>it runs when it is out of reach, and only while its <b>Energy</b> allows it;</item>
///   <item>it casts what the kit says to cast — a plunge into a crowd, a taunt when it is
///     crowded, a buff, a damaging skill — each held back by its own cooldown;</item>
///   <item>its reactions, its retreating and its focus are all the difficulty.</item>
/// </list>
/// And it does <i>not</i> farm (decision 7): nothing reads a crown value, nothing calls the
/// classic rematch gate, nothing asks what a character is worth.
/// </summary>
public sealed class BotPilotBrain
{
    private readonly Dictionary<int, int> _slotReadyAtTick = new();
    private PilotKit _kit;
    private readonly PilotDifficulty _difficulty;
    private int _enemySetSignature;
    private int _reactAtTick;
    private bool _retreating;
    private bool _retreatSpent;
    private int _retreatUntilTick;
    private int _energyTick;
    private bool _wasRunning;
    private int _castReadyAtTick;
    /// <summary>
    /// float.MinValue marks an unseeded estimate. The first Decide fills the pool from the kit's
    /// maximum and starts the clock there, so that frame integrates zero seconds.
    /// </summary>
    private float _energy = float.MinValue;

    /// <summary>The simulation's own cost of running, in pool units a second.</summary>
    private const float RunDrainPerSecond = 18f;

    /// <summary>A skill's <c>Radius</c> means its area of effect, not a cast range (that is
    /// <c>Range</c>'s, and the engine reads them apart). A plunge is cast at what it finds
    /// where it lands, so the seat only plunges when someone is in the blast: anything more
    /// generous spends an armed plunge on empty ground a couple of moves too early.</summary>
    private const float PeelRadiusMeters = 3f;

    public BotPilotBrain(PilotKit kit, PilotDifficulty difficulty)
    {
        _kit = kit ?? throw new ArgumentNullException(nameof(kit));
        _difficulty = difficulty ?? throw new ArgumentNullException(nameof(difficulty));
    }

    /// <summary>One frame. Called by the seat's outer-simulation tick, once per frame,
    /// independent of the difficulty's decision cadence.</summary>
    public PilotIntent Decide(PilotView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // A kit in the view replaces the one given at construction, so later casts come from the
        // live hotbar.
        if (view.CurrentKit is { } liveKit) _kit = liveKit;
        if (_energy == float.MinValue)
        {
            _energy = _kit.MaxEnergy;
            _energyTick = view.Tick;
        }

        // Ticks are converted to seconds at 50 ticks a second. For example, 25 ticks is 0.5 s,
        // which drains 9 units while running. A tick that goes backward counts as zero seconds,
        // not negative.
        var seconds = Math.Max(0, view.Tick - _energyTick) / 50f;
        _energyTick = view.Tick;
        // Integrated between the bot's own casts, and spent by its own running — the exact
        // debits the simulation makes. A reported `view.Energy` replaces the estimate.
        _energy = Math.Clamp(_wasRunning
            ? _energy - RunDrainPerSecond * seconds
            : _energy + _kit.EnergyRegenPerSecond * seconds, 0f, _kit.MaxEnergy);
        // A finite reported value wins over the estimate. It is floored at zero but not capped at
        // the maximum.
        if (view.Energy is { } energy && float.IsFinite(energy)) _energy = Math.Max(0f, energy);
        // With a live action readout the readout itself says what is castable, so the
        // brain's own cast hold is released.
        if (view.Actions is not null) _castReadyAtTick = view.Tick;

        var intent = DecideCore(view);
        // This is recorded after the decision, so the drain applies to the interval that follows.
        // A run request with no move direction costs nothing.
        _wasRunning = intent.Run && (intent.MoveX != 0f || intent.MoveZ != 0f);
        return intent;
    }

    private PilotIntent DecideCore(PilotView view)
    {
        // A party member who is out of reach of the whole fight is not holding a position,
        // it is stranded — and a bot walking to a vantage point under Darkness is how a
        // cave or a dungeon room falls apart one pull at a time.
        if (view.EscapeDestination is (var escapeX, var escapeZ))
        {
            var toEscapeX = escapeX - view.Self.X;
            var toEscapeZ = escapeZ - view.Self.Z;
            var escapeLength = MathF.Sqrt(toEscapeX * toEscapeX + toEscapeZ * toEscapeZ);
            // Within a centimeter of the destination there is nowhere to head, so the seat falls
            // through to the normal fight logic.
            if (escapeLength > 0.01f)
            {
                return PilotIntent.Idle with
                {
                    MoveX = toEscapeX / escapeLength,
                    MoveZ = toEscapeZ / escapeLength,
                    // The full run, gated by energy so an empty pool does not drift.
                    Run = _energy > 50f,
                    // The route to the member is the route with walls in it, not a
                    // straight line: the destination is handed on for pathing.
                    MoveDestination = view.EscapeDestination,
                };
            }
        }

        // The signature starts at zero, which is also an empty set's signature, so a first view
        // with no enemies arms no reaction delay.
        var enemySignature = EnemySetSignature(view.Enemies);
        if (enemySignature != _enemySetSignature)
        {
            _enemySetSignature = enemySignature;
            // A new face is something to react to; a seat that never saw it leaves does not.
            _reactAtTick = view.Tick + _difficulty.ReactionDelayTicks;
        }

        // This must come before any Nearest call, because Nearest reads the first element and
        // would throw on an empty list.
        if (view.Enemies.Count == 0) return Rally(view);

        if (view.Tick < _reactAtTick) return PilotIntent.Idle;

        // A kit whose damage needs the ranged weapon swaps to it before anything else.
        if (!view.RangedStance && _kit.Skills.Any(skill => skill is { DealsDamage: true, RequiresRangedWeapon: true }))
        {
            foreach (var skill in _kit.Skills)
            {
                // A swap counts only when it passes the same checks as any other cast. It is aimed
                // at the seat itself.
                if (skill.Role != PilotSkillRole.WeaponSwap || !CanCast(skill, view)) continue;
                ChargeSlot(skill, view.Tick);
                return PilotIntent.Idle with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
            }

            // No swap ready yet: wait rather than fight with the wrong weapon.
            return PilotIntent.Idle;
        }

        // Retreat once per dip below the threshold, for at most three seconds; healing back
        // above the threshold re-arms it.
        var self = view.Self;
        // The threshold has hysteresis. Under Normal the seat retreats below 0.3 health and
        // re-arms only at 0.4 or above, so hovering around 0.3 does not trigger a second retreat.
        if (self.HealthFraction >= _difficulty.RetreatHealthPercent + 0.1f)
        {
            _retreating = false;
            _retreatSpent = false;
        }
        else if (_retreating && view.Tick >= _retreatUntilTick)
        {
            _retreating = false;
        }
        else if (_difficulty.Retreats && !_retreatSpent && self.HealthFraction < _difficulty.RetreatHealthPercent)
        {
            _retreating = true;
            _retreatSpent = true;
            // 150 ticks is three seconds at 50 ticks a second.
            _retreatUntilTick = view.Tick + 150;
        }

        if (_retreating) return Retreat(view);

        var target = PickTarget(view);
        return Engage(view, target);
    }

    /// <summary>True when <paramref name="hotbarSlot"/>'s cooldown and cast have both elapsed.</summary>
    public bool IsSlotReady(int hotbarSlot, int tick) =>
        !_slotReadyAtTick.TryGetValue(hotbarSlot, out var readyAt) || tick >= readyAt;

    /// <summary>
    /// Whether the seat's Energy pays <i>now</i>: its own estimate, which the seat keeps
    /// settling against what the server reports.
    /// </summary>
    private bool CanAfford(in PilotSkill skill) => _energy >= skill.PoolCost;

    private bool CanCast(in PilotSkill skill, PilotView view)
    {
        // An attack, an action in progress or this seat's own cast hold blocks every cast,
        // whichever source the readiness comes from.
        if (view.IsAttacking || view.ActionInProgress || view.Tick < _castReadyAtTick) return false;
        var actions = view.Actions;
        // Without a readout, the seat's own cooldown table and energy estimate decide.
        if (actions is null) return IsSlotReady(skill.HotbarSlot, view.Tick) && CanAfford(skill);
        foreach (var action in actions)
        {
            // An entry must match both slot and skill id. A skill with no matching entry is never
            // castable.
            if (action.HotbarSlot != skill.HotbarSlot || action.SkillId != skill.SkillId) continue;

            if (action.Readiness is not (ActionReadiness.Ready or ActionReadiness.AutoAttacking)) return false;
            // This is an extra wait after the reported cooldown ends. A 100-tick cooldown at
            // aggressiveness 0.7 holds the skill 30 more ticks; at 1 it adds none.
            var extraWait = (action.CooldownDurationTicks ?? 0) * (1f - Math.Clamp(_difficulty.SkillAggressiveness, 0f, 1f));
            // A missing or non-positive cooldown end means no cooldown at all.
            return action.CooldownUntilTick is not > 0 || view.Tick >= action.CooldownUntilTick.Value + extraWait;
        }

        return false;
    }

    private void ChargeSlot(in PilotSkill skill, int tick)
    {
        // The cost is debited at once, so the next decision already sees it before any report
        // arrives.
        _energy = MathF.Max(0f, _energy - skill.PoolCost);
        // The hold is at least one tick, so a zero-cast skill still blocks another cast on the
        // same tick.
        _castReadyAtTick = tick + Math.Max(1, skill.CastTicks);
        // Aggressiveness is eagerness: the more aggressive the seat, the closer its own
        // cooldown estimate gets to the skill's real one.
        var cooldownScale = 2f - Math.Clamp(_difficulty.SkillAggressiveness, 0f, 1f);
        // The multiplier runs from 2 at aggressiveness 0 down to 1 at aggressiveness 1. A 100-tick
        // cooldown is booked as 170 ticks under Easy (0.3) and 100 under Hard, and never less than
        // one tick.
        _slotReadyAtTick[skill.HotbarSlot] = tick + Math.Max(1, (int)(skill.CooldownTicks * cooldownScale));
    }

    /// <summary>No enemies anywhere in view: head for the seat's post.</summary>
    private PilotIntent Rally(PilotView view)
    {
        float offsetX = view.RallyX - view.Self.X, offsetZ = view.RallyZ - view.Self.Z;
        // 4 is two meters squared, so within two meters of the post the seat stands still.
        if (offsetX * offsetX + offsetZ * offsetZ <= 4f)
            return PilotIntent.Idle;

        var (x, z) = Normalize(offsetX, offsetZ);
        return PilotIntent.Idle with { MoveX = x, MoveZ = z };
    }

    /// <summary>Run away from the nearest enemy, leaning toward the rally point, and cast any
    /// damaging skill that reaches it. A bot already at the edge of the arena with nowhere to
    /// go still casts: standing still and casting is better than standing still and dying.</summary>
    private PilotIntent Retreat(PilotView view)
    {
        // The enemy list is non-empty here, because DecideCore rallies first on an empty one. The
        // heading is away from this enemy plus half the offset to the rally point, normalized.
        PilotUnit nearest = Nearest(view.Enemies, view.Self.X, view.Self.Z);
        // Away from the threat, and not through a wall: a cornered seat with a line in the way
        // runs into the rock until it runs out of HP.
        var (retreatX, retreatZ) = DeflectOffWalls(view,
            Normalize(view.Self.X - nearest.X + (view.RallyX - view.Self.X) * 0.5f, view.Self.Z - nearest.Z + (view.RallyZ - view.Self.Z) * 0.5f));

        var intent = PilotIntent.Idle with { MoveX = retreatX, MoveZ = retreatZ, Run = true };

        float gap = MathF.Sqrt(Squared(nearest.X - view.Self.X) + Squared(nearest.Z - view.Self.Z));
        foreach (var skill in _kit.Skills)
        {
            // A skill's reach is its range but never under 1.5 m, so a zero-range skill still hits
            // at contact. The first castable damaging skill in kit order goes.
            if (!skill.DealsDamage || gap > MathF.Max(skill.RangeMeters, 1.5f) || !CanCast(skill, view)) continue;
            ChargeSlot(skill, view.Tick);
            return intent with { CastSlot = skill.HotbarSlot, CastX = nearest.X, CastZ = nearest.Z };
        }

        return intent;
    }

    /// <summary>How many of <paramref name="units"/> stand within <paramref name="radiusMeters"/>
    /// of <paramref name="around"/>.</summary>
    private static int CountWithin(IReadOnlyList<PilotUnit> units, PilotUnit around, float radiusMeters)
    {
        var squaredRadius = radiusMeters * radiusMeters;
        var count = 0;
        foreach (var unit in units)
        {
            var dx = unit.X - around.X;
            var dz = unit.Z - around.Z;
            // The boundary counts as inside, and `around` counts itself if it is in the list.
            if (dx * dx + dz * dz <= squaredRadius) count++;
        }

        return count;
    }

    /// <summary>A position on (or near) <paramref name="target"/> with the most enemies within
    /// <paramref name="radiusMeters"/> of it — where an area skill should be cast so it catches
    /// a clumped pack, not just the one that happens to be closest.</summary>
    private static (float X, float Z) ClusterCenter(IReadOnlyList<PilotUnit> enemies, PilotUnit target, float radiusMeters)
    {
        var squaredRadius = radiusMeters * radiusMeters;
        // The search starts from the target at count zero, so any candidate catching at least one
        // enemy replaces it. Ties keep the earlier candidate.
        var best = target;
        var bestCount = 0;
        for (var i = 0; i < enemies.Count; i++)
        {
            var dx = target.X - enemies[i].X;
            var dz = target.Z - enemies[i].Z;
            // Only enemies within one radius of the target are candidates, so the point never
            // strays further than that. The result is an enemy's position, not an average.
            if (dx * dx + dz * dz > squaredRadius) continue;

            var count = 0;
            foreach (var other in enemies)
            {
                var ox = other.X - enemies[i].X;
                var oz = other.Z - enemies[i].Z;
                if (ox * ox + oz * oz <= squaredRadius) count++;
            }

            if (count > bestCount)
            {
                bestCount = count;
                best = enemies[i];
            }
        }

        return (best.X, best.Z);
    }

    private PilotUnit PickTarget(PilotView view)
    {
        var nearest = Nearest(view.Enemies, view.Self.X, view.Self.Z);

        // A healthy melee seat will not leave a party member to be hit: it switches to the
        // attacker, without anyone having called it.
        if (_kit.IsMelee && view.Self.HealthFraction >= _difficulty.RetreatHealthPercent + 0.1f)
        {
            foreach (var ally in view.Allies)
            {
                // An ally is in trouble below three quarters of the retreat threshold, which is
                // 0.225 under Normal. The first such ally in list order decides.
                if (ally.HealthFraction >= _difficulty.RetreatHealthPercent * 0.75f) continue;
                var attacker = Nearest(view.Enemies, ally.X, ally.Z);
                if (DistanceSq(attacker, ally) <= 3f * 3f)
                    return attacker;
            }
        }

        // Zero means no focus call.
        if (view.FocusTargetId == 0) return nearest;

        PilotUnit? focus = null;
        foreach (var enemy in view.Enemies)
            if (enemy.Id == view.FocusTargetId) { focus = enemy; break; }

        // A focus id not in view, or one that is already the nearest, falls back to the nearest.
        if (focus is null || focus.Value.Id == nearest.Id) return nearest;

        // Focus fire is a preference, not an obsession: a much nearer enemy still wins, or a
        // seat that was called to a focus target walks past the one reaching for it.
        float distanceToNearest = DistanceSq(view.Self, nearest);
        float distanceToFocus = DistanceSq(view.Self, focus.Value);
        // The comparison uses squared distances. At Hard's discipline of 1 the weight is 4, so the
        // focus wins up to twice the nearest's distance; Easy's weight of 1.6 allows about 1.26
        // times.
        float weight = 1f + 3f * _difficulty.FocusFireDiscipline;
        return distanceToFocus <= distanceToNearest * weight ? focus.Value : nearest;
    }

    private PilotIntent Engage(PilotView view, PilotUnit target)
    {
        float offsetX = target.X - view.Self.X, offsetZ = target.Z - view.Self.Z;
        float distance = MathF.Sqrt(offsetX * offsetX + offsetZ * offsetZ);

        // A target behind a wall is closed on but not fought: the bot walks in close and
        // waits for the line to clear.
        bool blocked = view.OccludedEnemies.Contains(target.Id);
        // Behind a wall the seat closes to 1.5 m, whatever its kit's range.
        float desired = blocked ? 1.5f : _kit.PreferredRangeMeters;

        // The nearest enemy can be a different one from the target (focus fire), so the seat
        // also weighs what is right next to it: a ranged pilot backs off from both, a melee
        // one goes in, whichever of them is the real threat.
        float nearestThreat = distance;
        float threatX = offsetX, threatZ = offsetZ;
        // With one enemy the target is the nearest, so its distance is reused.
        if (view.Enemies.Count > 1)
        {
            var closest = Nearest(view.Enemies, view.Self.X, view.Self.Z);
            nearestThreat = MathF.Sqrt(DistanceSq(view.Self, closest));
            threatX = closest.X - view.Self.X;
            threatZ = closest.Z - view.Self.Z;
        }

        float moveX = 0f, moveZ = 0f;
        bool strafing = false;
        // A ranged seat steps back once the closest enemy is inside 60% of the desired range,
        // which is 6 m for a 10 m preference.
        if (!_kit.IsMelee && nearestThreat < desired * 0.6f)
        {
            // Too close for a bow and staff: not a rout back to the rally point, but a step
            // away while the cast goes off.
            (moveX, moveZ) = DeflectOffWalls(view, Normalize(-threatX, -threatZ));
            strafing = true;
        }
        else if (distance > desired)
        {
            (moveX, moveZ) = Normalize(offsetX, offsetZ);
        }

        // Cohesion only while fighting a pack: a seat too far from its allies' centroid bends
        // its move back toward them.
        if (view.Allies.Count > 0 && view.Enemies.Count >= 2)
        {
            // Allies is non-empty here, so the centroid never divides by zero.
            var (anchorX, anchorZ) = Centroid(view.Allies);
            var toAnchorX = anchorX - view.Self.X;
            var toAnchorZ = anchorZ - view.Self.Z;
            if (toAnchorX * toAnchorX + toAnchorZ * toAnchorZ > _difficulty.CohesionRadiusMeters * _difficulty.CohesionRadiusMeters)
            {
                var (anchorDirX, anchorDirZ) = Normalize(toAnchorX, toAnchorZ);
                // Bend toward the group, but never so much that the bot stops closing on
                // its own target.
                (moveX, moveZ) = Normalize(moveX + anchorDirX, moveZ + anchorDirZ);
                // When the two directions nearly cancel (a squared length under 0.1), a seat still
                // out of range heads straight for its target instead.
                if (moveX * moveX + moveZ * moveZ < 0.1f && distance > desired)
                    (moveX, moveZ) = Normalize(offsetX, offsetZ);
            }
        }

        // The seat runs only above 50 Energy, and only while stepping back or, for melee, more
        // than 4 m from its target.
        bool running = (strafing && _energy > 50f) || (
            _kit.IsMelee && distance > 4f && _energy > 50f);
        var intent = PilotIntent.Idle with
        {
            MoveX = moveX,
            MoveZ = moveZ,
            Run = running,
            MoveDestination = strafing ? (view.Self.X + moveX * 8f, view.Self.Z + moveZ * 8f) : (target.X, target.Z),
        };

        if (blocked) return intent;   // closing on the last visible spot; nothing to cast at it

        // A charged skill whose arming condition is met goes off first: a melee seat that
        // dropped into a pack of three with its plunge unspent has lost a turn for certain.
        if (view.PlungeArmed && view.PlungeWeaponEligible && !view.IsAirborne && !view.IsAttacking
            && !view.ActionInProgress && distance <= 2.2f)
        {
            // The plunge is a jump plus an attack within 2.2 m. It bypasses CanCast and
            // ChargeSlot, so no Energy, cast hold or cooldown is booked for it.
            var (hitX, hitZ) = Normalize(offsetX, offsetZ);
            return intent with { Jump = true, Attack = true, AttackX = hitX, AttackZ = hitZ };
        }

        // Utility roles are tried before any damaging skill, in kit order, and the first match
        // ends the frame.
        foreach (var skill in _kit.Skills)
        {
            if (!CanCast(skill, view)) continue;

            // The empowerment is cast only while the closest enemy is already inside the skill's
            // area radius.
            if (skill.Role == PilotSkillRole.PlungeEmpower && view.PlungeWeaponEligible && !view.PlungeArmed
                && !view.IsAirborne && nearestThreat <= skill.RadiusMeters)
            {
                // Cast only once a plunge is actually available: an armed empowerment with
                // nothing to plunge with is a point of Energy for nothing.
                ChargeSlot(skill, view.Tick);
                return intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
            }

            // A taunt needs two or more enemies within its radius of the seat, boundary included.
            if (skill.Role == PilotSkillRole.Taunt && _kit.IsMelee && view.Allies.Count > 0
                && CountWithin(view.Enemies, view.Self, skill.RadiusMeters) >= 2)
            {
                // A tank only taunts while somebody it protects is on the same field.
                ChargeSlot(skill, view.Tick);
                return intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
            }

            // A self-buff goes up once the closest enemy is within 12 m for melee or 6 m for
            // ranged.
            if (skill.Role == PilotSkillRole.SelfBuff && nearestThreat <= (_kit.IsMelee ? 12f : 6f))
            {
                ChargeSlot(skill, view.Tick);
                return intent with { CastSlot = skill.HotbarSlot, CastX = view.Self.X, CastZ = view.Self.Z };
            }
        }

        foreach (var skill in _kit.Skills)
        {
            if (!skill.DealsDamage || distance > MathF.Max(skill.RangeMeters, 1.5f) || !CanCast(skill, view)) continue;

            ChargeSlot(skill, view.Tick);
            // The cast is placed for area coverage only with a radius of at least 2 m and two or
            // more enemies in view; otherwise it lands on the target itself.
            var center = skill.RadiusMeters >= 2f && view.Enemies.Count >= 2
                ? ClusterCenter(view.Enemies, target, skill.RadiusMeters)
                : (target.X, target.Z);
            return intent with { CastSlot = skill.HotbarSlot, CastX = center.X, CastZ = center.Z };
        }

        // No skill went off: attack the target once it is in reach — at the kit's preferred
        // range from a ranged stance, at arm's length otherwise.
        float attackRange = view.RangedStance && !_kit.IsMelee ? _kit.PreferredRangeMeters : 2.2f;
        // The basic attack also waits out the cast hold, so it does not cut into a cast just
        // issued.
        if (!view.IsAttacking && !view.ActionInProgress && view.Tick >= _castReadyAtTick && distance <= attackRange)
        {
            var (attackX, attackZ) = Normalize(offsetX, offsetZ);
            return intent with { Attack = true, AttackX = attackX, AttackZ = attackZ };
        }

        return intent;
    }

    /// <summary>The number and ids of the enemies in view — not any one of them, because ids
    /// are allocated afresh to every enemy the simulation spawns and a different one can come
    /// back under the same number.</summary>
    private static int EnemySetSignature(IReadOnlyList<PilotUnit> enemies)
    {
        // The signature is seeded with the count. XOR does not depend on order, so a reshuffled
        // list of the same enemies does not restart the reaction delay.
        var signature = enemies.Count;
        foreach (var enemy in enemies) signature ^= enemy.Id * 397;

        return signature;
    }

    private static PilotUnit Nearest(IReadOnlyList<PilotUnit> units, float x, float z)
    {
        // This reads the first element, so callers must pass a non-empty list.
        var best = units[0];
        float bestDistance = float.MaxValue;
        foreach (var unit in units)
        {
            float dx = unit.X - x, dz = unit.Z - z;
            float d = dx * dx + dz * dz;
            // A tie goes to the lower id, so the pick does not depend on list order.
            if (d < bestDistance || (d == bestDistance && unit.Id < best.Id))
            {
                best = unit;
                bestDistance = d;
            }
        }

        return best;
    }

    private static float DistanceSq(PilotUnit a, PilotUnit b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static (float x, float z) Centroid(IReadOnlyList<PilotUnit> units)
    {
        float x = 0f, z = 0f;
        foreach (var unit in units) { x += unit.X; z += unit.Z; }

        return (x / units.Count, z / units.Count);
    }

    /// <summary>Unit vector, or zero for a zero input.</summary>
    private static (float x, float z) Normalize(float x, float z)
    {
        float length = MathF.Sqrt(x * x + z * z);
        return length < 0.0001f ? (0f, 0f) : (x / length, z / length);
    }

    private static (float X, float Z) DeflectOffWalls(PilotView view, (float X, float Z) direction)
    {
        var (x, z) = direction;
        // The heading is kept while a point 5 m along it stays at least 3 m inside the arena
        // rectangle.
        if (Inside(view, view.Self.X + x * 5f, view.Self.Z + z * 5f, margin: 3f)) return (x, z);

        var left = (-z, x);
        var right = (z, -x);
        var leftProbe = CenterDistanceSq(view, view.Self.X + left.Item1 * 5f, view.Self.Z + left.Item2 * 5f);
        var rightProbe = CenterDistanceSq(view, view.Self.X + right.Item1 * 5f, view.Self.Z + right.Item2 * 5f);
        // Otherwise the perpendicular whose probe lies nearer the arena center is tried, and ties
        // go left.
        var preferred = leftProbe <= rightProbe ? left : right;
        if (Inside(view, view.Self.X + preferred.Item1 * 5f, view.Self.Z + preferred.Item2 * 5f, margin: 3f)) return preferred;

        // If both fail, the seat heads straight for the center.
        return Normalize(view.ArenaCenterX - view.Self.X, view.ArenaCenterZ - view.Self.Z);
    }

    private static bool Inside(PilotView view, float x, float z, float margin) =>
        MathF.Abs(x - view.ArenaCenterX) <= view.ArenaHalfExtentX - margin &&
        MathF.Abs(z - view.ArenaCenterZ) <= view.ArenaHalfExtentZ - margin;

    private static float CenterDistanceSq(PilotView view, float x, float z)
    {
        float dx = x - view.ArenaCenterX;
        float dz = z - view.ArenaCenterZ;
        return dx * dx + dz * dz;
    }

    private static float Squared(float value) => value * value;
}
