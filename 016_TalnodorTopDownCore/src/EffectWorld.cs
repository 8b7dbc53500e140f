/*
 * Runs a fixed-capacity, seeded particle simulation. Play claims an effect slot and returns a
 * generation-checked handle, and Advance splits elapsed time into substeps of at most MaxStep.
 * Each Step ages particles, then lets every live effect's emitters spawn bursts and rate-based
 * particles from a shared free-index pool. Move and Stop act on a live effect through its handle,
 * and Prepare builds a draw list sorted by layer and spawn order in a reused buffer. Random draws
 * come only from each effect's seed, so the same seed and the same calls reproduce the same
 * particles.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>Fixed-capacity particle pools and seeded deterministic effect simulation.</summary>
public sealed class EffectWorld
{
    /// <summary>Update substep ceiling for explicit fixed-step simulation robustness.</summary>
    public const float MaxStep = 1f / 60f;
    /// <summary>
    /// Each effect slot owns this many consecutive entries in _emitters, starting at slot *
    /// EmittersPerEffect.
    /// </summary>
    const int EmittersPerEffect = 16;
    readonly Slot[] _effects;
    readonly EmitterState[] _emitters;
    readonly Particle[] _particles;
    /// <summary>
    /// Stack of free particle indices with its top at _freeCount - 1; Spawn pops from it and
    /// Release pushes back.
    /// </summary>
    readonly int[] _free;
    readonly ulong[] _order;
    /// <summary>
    /// Reused by every Prepare call, so a returned span is overwritten by the next call.
    /// </summary>
    readonly EffectDrawItem[] _draw;
    int _freeCount;
    /// <summary>
    /// Not cleared by Reset, so handles issued before a Reset stay stale afterwards.
    /// </summary>
    uint _generation;
    ulong _sequence;

    public int Capacity => _particles.Length;
    public int ActiveEffects { get; private set; }
    public int ActiveParticles { get; private set; }
    public long Requested { get; private set; }
    public long Dropped { get; private set; }
    /// <summary>
    /// Counts Play calls that found no free slot; calls rejected for an unusable anchor are not
    /// counted.
    /// </summary>
    public long DroppedEffects { get; private set; }

    public EffectWorld(int particleCapacity = 2048, int effectCapacity = 96)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(particleCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(effectCapacity, 1);
        _effects = new Slot[effectCapacity];
        _emitters = new EmitterState[effectCapacity * EmittersPerEffect];
        _particles = new Particle[particleCapacity];
        _free = new int[particleCapacity];
        _order = new ulong[particleCapacity];
        _draw = new EffectDrawItem[particleCapacity];
        Reset();
    }

    /// <summary>Clears all live effects/particles and resets deterministic bounded pools.</summary>
    public void Reset()
    {
        Array.Clear(_effects);
        Array.Clear(_emitters);
        Array.Clear(_particles);
        // Fills the stack in reverse so index 0 is on top: with capacity 4, _free is [3, 2, 1, 0]
        // and the first spawns take 0, 1, 2, 3.
        for (var i = 0; i < _free.Length; i++) _free[i] = _free.Length - 1 - i;
        _freeCount = _free.Length;
        ActiveEffects = ActiveParticles = 0;
        Dropped = DroppedEffects = Requested = 0;
        _sequence = 0;
    }

    /// <summary>Starts a definition at a value anchor; returns None when the effect pool is full.</summary>
    public EffectHandle Play(EffectDefinition definition, uint seed, EffectAnchor anchor, float opacity = 1f)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // An anchor with non-finite values, or a scale outside (0, 10000], yields the None handle
        // without using a slot.
        if (!Usable(anchor)) return default;
        for (var slot = 0; slot < _effects.Length; slot++)
        {
            if (_effects[slot].Definition is not null) continue;
            // Generation 0 is reserved for None, so on wraparound the counter skips to 1.
            _generation++; if (_generation == 0) _generation = 1;
            // A zero seed is replaced because the xorshift in Next would stay at zero forever.
            _effects[slot] = new()
            {
                Definition = definition, Generation = _generation, Anchor = anchor,
                Random = seed == 0 ? 0x9e3779b9u : seed, Opacity = Math.Clamp(opacity, 0, 1)
            };
            // Clears this slot's emitter block, so bursts fire again and no fractional emission
            // carries over from the previous effect.
            Array.Clear(_emitters, slot * EmittersPerEffect, EmittersPerEffect);
            ActiveEffects++;
            return new(slot, _generation);
        }
        DroppedEffects++;
        return default;
    }

    /// <summary>Returns whether a handle still identifies the current live generation.</summary>
    public bool IsAlive(EffectHandle handle) =>
        !handle.IsNone && (uint)handle.Slot < (uint)_effects.Length &&
        _effects[handle.Slot].Definition is not null && _effects[handle.Slot].Generation == handle.Generation;

    /// <summary>Updates a live handle's source value for the next simulation step and Prepare.</summary>
    public bool Move(EffectHandle handle, EffectAnchor anchor)
    {
        if (!IsAlive(handle) || !Usable(anchor)) return false;
        // Local-attached particles follow the new anchor at the next Prepare; world-attached
        // particles only use it if spawned later.
        _effects[handle.Slot].Anchor = anchor;
        return true;
    }

    /// <summary>Stops new emission; immediate removes particles, fade is bounded by fadeSeconds.</summary>
    public bool Stop(EffectHandle handle, EffectStop mode = EffectStop.LetFinish, float fadeSeconds = .2f)
    {
        if (!IsAlive(handle)) return false;
        ref var slot = ref _effects[handle.Slot];
        slot.Stopped = true;
        // Immediate frees the particles and the slot at once, which makes the handle stale.
        // FadeOut starts a fade of at least 0.001 s only when none is running, so repeated calls
        // do not restart it.
        if (mode == EffectStop.Immediate) Free(handle.Slot);
        else if (mode == EffectStop.FadeOut && slot.FadeTotal <= 0)
            slot.FadeTotal = slot.FadeLeft = MathF.Max(.001f, fadeSeconds);
        return true;
    }

    /// <summary>Advances simulation by bounded fixed substeps; vacuum discards stale huge deltas.</summary>
    public void Advance(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds <= 0) return;
        // Deltas over half a second are clipped and the excess time is discarded, which limits one
        // call to about 30 substeps.
        var remaining = MathF.Min(seconds, .5f);
        while (remaining > 0)
        {
            var dt = MathF.Min(remaining, MaxStep);
            Step(dt);
            remaining -= dt;
        }
    }

    void Step(float dt)
    {
        // Particles are aged before emitters run, so particles spawned in this step start aging on
        // the next one.
        for (var i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (!p.Live) continue;
            p.Age += dt;
            if (p.Age >= p.Lifetime) { Release(i); continue; }
            // Gravity updates velocity first, the new velocity moves the particle, and then drag
            // decays velocity by exp(-Drag * dt).
            p.Velocity += p.Gravity * dt;
            p.Position += p.Velocity * dt;
            p.Velocity *= MathF.Exp(-p.Spec.Drag * dt);
            p.Rotation += p.Spec.AngularVelocity * dt;
        }
        for (var owner = 0; owner < _effects.Length; owner++)
        {
            ref var slot = ref _effects[owner];
            if (slot.Definition is not { } definition) continue;
            var previous = slot.Age;
            slot.Age += dt;
            if (slot.FadeTotal > 0)
            {
                slot.FadeLeft -= dt;
                if (slot.FadeLeft <= 0) { Free(owner); continue; }
            }
            // Set while any emitter is waiting for its Delay or still inside its Duration, which
            // keeps the slot alive even with no particles.
            var active = false;
            if (!slot.Stopped)
            {
                for (var e = 0; e < definition.Emitters.Count; e++)
                {
                    var spec = definition.Emitters[e];
                    if (slot.Age < spec.Delay) { active = true; continue; }
                    ref var state = ref _emitters[owner * EmittersPerEffect + e];
                    var requested = 0;
                    if (!state.BurstFired) { requested = spec.Burst; state.BurstFired = true; }
                    var end = spec.Delay + spec.Duration;
                    // Part of this step's time window (previous to Age) that falls inside [Delay,
                    // Delay + Duration].
                    var overlap = MathF.Max(0, MathF.Min(slot.Age, end) - MathF.Max(previous, spec.Delay));
                    // Fractional accumulator: with Rate 50 and dt 1/60, each step adds about 0.83.
                    // The first step spawns none and keeps 0.83; the second spawns 1 and keeps
                    // about 0.67.
                    state.Emission += overlap * spec.Rate;
                    var continuous = (int)state.Emission;
                    state.Emission -= continuous;
                    requested += continuous;
                    Requested += requested;
                    // Requests beyond the free pool are added to Dropped and are not queued for
                    // later steps.
                    var allowed = Math.Min(requested, _freeCount);
                    Dropped += requested - allowed;
                    for (var n = 0; n < allowed; n++) Spawn(owner, spec);
                    if (slot.Age < end) active = true;
                }
            }
            // A slot with no pending or running emitter and no live particles is freed; stopped
            // effects reach this once their last particle expires.
            if (!active && slot.Live == 0) Free(owner);
        }
    }

    /// <summary>
    /// Pops a free index without checking, so callers must limit spawns to _freeCount.
    /// </summary>
    void Spawn(int owner, EmitterSpec spec)
    {
        ref var slot = ref _effects[owner];
        // Every draw advances this effect's own random state, so changing the number or order of
        // draws changes the seeded results.
        var r0 = Next(ref slot.Random); var r1 = Next(ref slot.Random);
        // Circle picks its angle from r1 and interpolates the squared radius between Extent.Y and
        // Extent.X, which spreads points evenly by area. For example, Extent (2, 0) gives radius
        // 2·sqrt(r0).
        Vector2 local = spec.Shape switch
        {
            EffectShape.Line => new((r0 - .5f) * spec.Extent.X, 0),
            EffectShape.Box => new((r0 - .5f) * spec.Extent.X, (r1 - .5f) * spec.Extent.Y),
            EffectShape.Circle => new Vector2(MathF.Cos(r1 * MathF.Tau), MathF.Sin(r1 * MathF.Tau)) *
                MathF.Sqrt(spec.Extent.Y * spec.Extent.Y + r0 * (spec.Extent.X * spec.Extent.X - spec.Extent.Y * spec.Extent.Y)),
            _ => Vector2.Zero
        };
        // Radial emitters aim outward from the shape centre, or in a random direction when the
        // sample sits on the centre; that case alone uses an extra draw.
        var angle = spec.Direction + (spec.Radial ? local.LengthSquared() > 1e-6f ? MathF.Atan2(local.Y, local.X) : Next(ref slot.Random) * MathF.Tau : 0);
        local += spec.Offset;
        var theta = angle + (Next(ref slot.Random) - .5f) * spec.Spread;
        var speed = spec.SpeedMin + Next(ref slot.Random) * (spec.SpeedMax - spec.SpeedMin);
        var velocity = new Vector2(MathF.Cos(theta), MathF.Sin(theta)) * speed;
        var gravity = spec.Gravity;
        var drift = spec.Drift;
        var world = spec.Attachment == EffectAttachment.World;
        // For local particles, Upright pre-rotates gravity and drift by the inverse of the current
        // anchor rotation, which Prepare's rotation then cancels. For world particles it applies
        // only the anchor scale.
        if (spec.Upright)
        {
            var negated = world ? 0 : -slot.Anchor.Rotation;
            var undo = new EffectAnchor(Vector2.Zero, negated, world ? slot.Anchor.Scale : 1);
            gravity = undo.Vector(gravity);
            drift = undo.Vector(drift);
        }
        if (world)
        {
            local = slot.Anchor.Point(local);
            velocity = slot.Anchor.Vector(velocity);
            if (!spec.Upright) { gravity = slot.Anchor.Vector(gravity); drift = slot.Anchor.Vector(drift); }
        }
        // Drift is added once to the starting velocity; it is not applied on each step.
        velocity += drift;
        var index = _free[--_freeCount];
        // Birth snapshots the anchor, whose rotation and scale world particles keep when drawn.
        // Share scales size by a random factor in [SizeFloor, 1].
        _particles[index] = new()
        {
            Live = true, Owner = owner, Spec = spec, Position = local, Velocity = velocity, Gravity = gravity,
            Lifetime = spec.LifetimeMin + Next(ref slot.Random) * (spec.LifetimeMax - spec.LifetimeMin),
            Rotation = spec.Rotation, Birth = slot.Anchor, Sequence = ++_sequence,
            Share = spec.SizeFloor < 1 ? spec.SizeFloor + Next(ref slot.Random) * (1 - spec.SizeFloor) : 1
        };
        ActiveParticles++; slot.Live++;
    }

    /// <summary>Creates a stable back-to-front draw list and is the only allocation-free API bridge.</summary>
    public ReadOnlySpan<EffectDrawItem> Prepare()
    {
        var n = 0;
        for (var i = 0; i < _particles.Length; i++)
        {
            ref readonly var p = ref _particles[i];
            if (!p.Live) continue;
            var spec = p.Spec; ref readonly var owner = ref _effects[p.Owner];
            var t = Math.Clamp(p.Age / p.Lifetime, 0f, 1f);
            var color = spec.ColorOverLife.Sample(t);
            // A running fade scales alpha linearly from 1 down to 0 as FadeLeft falls.
            var fade = owner.FadeTotal > 0 ? Math.Clamp(owner.FadeLeft / owner.FadeTotal, 0f, 1f) : 1f;
            color = color with { A = Math.Clamp(color.A * spec.OpacityOverLife.Sample(t) * owner.Opacity * fade, 0, 1) };
            var local = spec.Attachment == EffectAttachment.Local;
            // Local particles use the owner's current anchor, while world particles use the anchor
            // captured at their birth.
            var anchor = local ? owner.Anchor : p.Birth;
            var point = local ? anchor.Point(p.Position) : p.Position;
            var rotation = p.Rotation + anchor.Rotation;
            if (spec.AlignToVelocity)
            {
                var velocity = local ? anchor.Vector(p.Velocity) : p.Velocity;
                if (velocity.LengthSquared() > 1e-6f) rotation = MathF.Atan2(velocity.Y, velocity.X);
            }
            // Layer is shifted into the top 8 bits and the spawn sequence fills the low 56, so
            // items sort by layer, then oldest first. Keys are unique, so the order repeats even
            // though Array.Sort is unstable.
            _order[n] = ((ulong)spec.Layer << 56) | (p.Sequence & 0x00FF_FFFF_FFFF_FFFF);
            _draw[n] = new(point, spec.Size * (MathF.Max(0, spec.SizeOverLife.Sample(t)) * anchor.Scale * p.Share), rotation, color, spec.Texture, spec.Blend);
            n++;
        }
        Array.Sort(_order, _draw, 0, n);
        return _draw.AsSpan(0, n);
    }

    void Release(int index)
    {
        // The owner is read before the particle is cleared, and the index then goes back on the
        // free stack.
        _effects[_particles[index].Owner].Live--;
        _particles[index] = default;
        _free[_freeCount++] = index;
        ActiveParticles--;
    }

    void Free(int slot)
    {
        for (var i = 0; i < _particles.Length; i++) if (_particles[i].Live && _particles[i].Owner == slot) Release(i);
        _effects[slot] = default; ActiveEffects--;
    }

    static bool Usable(EffectAnchor anchor) =>
        float.IsFinite(anchor.Position.X) && float.IsFinite(anchor.Position.Y) &&
        float.IsFinite(anchor.Rotation) && anchor.Scale is > 0 and <= 10000;

    static float Next(ref uint state)
    {
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        // The upper 24 bits of the state are scaled to a float fraction.
        return (state >> 8) * 5.9604645e-8f;
    }

    struct Slot
    {
        /// <summary>
        /// A null Definition marks an empty slot, Random holds the effect's generator state, and
        /// Live counts its particles in the pool.
        /// </summary>
        public EffectDefinition? Definition; public uint Generation, Random;
        public EffectAnchor Anchor; public float Age, Opacity, FadeLeft, FadeTotal;
        public bool Stopped; public int Live;
    }

    struct EmitterState { public bool BurstFired; public float Emission; }

    struct Particle
    {
        public bool Live; public int Owner; public EmitterSpec Spec;
        public Vector2 Position, Velocity, Gravity; public float Age, Lifetime, Rotation, Share;
        public EffectAnchor Birth; public ulong Sequence;
    }
}
