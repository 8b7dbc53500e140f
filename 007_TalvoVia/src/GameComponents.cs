using SFML.Graphics;
using SFML.Graphics.Glsl;
using SFML.System;

namespace TalvoVia;

/// <summary>A radial light: full <paramref name="Intensity"/> inside <paramref name="Core"/> of the radius,
/// fading to nothing at <paramref name="Radius"/>; a non-zero <paramref name="PulseHz"/> makes it pulse.</summary>
public readonly record struct Light(Vector2f Position, float Radius, Color Color, float Intensity, float Core, float PulseHz = 0f);

/// <summary>Limits of a lighting quality level.</summary>
public sealed record LightingProfile(int MaxLights);

/// <summary>
/// A world layer that lights the scene: the world is dimmed to <c>ambient</c> and each light of
/// <see cref="LightProvider"/> adds back, as a radial glow, at most what the ambient took, so a lit
/// spot is never brighter than the world as drawn.
/// </summary>
public class LightingLayer : GameObject
{
    private const int Segments = 32;
    private readonly float ambient;
    private readonly float intensity;
    private readonly List<Light> lights = [];
    private readonly Vertex[] glow = new Vertex[Segments * 3];

    /// <param name="ambient">World brightness without lights, 0..1 (1 leaves the world as drawn).</param>
    /// <param name="intensity">Scale of every light's intensity.</param>
    public LightingLayer(float ambient, float intensity) : base("", false)
    {
        this.ambient = Math.Clamp(ambient, 0f, 1f);
        this.intensity = Math.Max(0f, intensity);
    }

    /// <summary>Fills the frame's lights.</summary>
    public Action<List<Light>>? LightProvider { get; set; }

    /// <summary>The quality limits in force; null for the defaults.</summary>
    public LightingProfile? ActiveProfile { get; set; }

    public override void Draw()
    {
        RenderTarget target = Engine.Target!;
        if (ambient < 1f)
        {
            byte level = (byte)(ambient * 255f);
            FloatRect view = Engine.Camera.WorldView;
            using var shade = new RectangleShape(new Vector2f(view.Width, view.Height))
            {
                Position = new Vector2f(view.Left, view.Top),
                FillColor = new Color(level, level, level),
            };
            target.Draw(shade, new RenderStates(BlendPresets.ToBlendMode(BlendPreset.Multiply), Transform.Identity, null, null));
        }

        lights.Clear();
        LightProvider?.Invoke(lights);
        var additive = new RenderStates(BlendPresets.ToBlendMode(BlendPreset.Add), Transform.Identity, null, null);
        foreach (Light light in lights)
        {
            float pulse = light.PulseHz > 0f ? 0.85f + 0.15f * MathF.Sin(Engine.ElapsedSeconds * light.PulseHz * MathF.Tau) : 1f;
            float strength = Math.Clamp(light.Intensity * intensity * pulse, 0f, 1f) * (1f - ambient);
            if (strength <= 0f) continue;
            Glow(light, strength);
            target.Draw(glow, PrimitiveType.Triangles, additive);
        }
    }

    /// <summary>A fan of triangles: the core colour at the centre, transparent at the rim.</summary>
    private void Glow(Light light, float strength)
    {
        var center = new Color(light.Color.R, light.Color.G, light.Color.B, (byte)(strength * 255f));
        var rim = new Color(light.Color.R, light.Color.G, light.Color.B, 0);
        for (int i = 0; i < Segments; i++)
        {
            float a0 = MathF.Tau * i / Segments, a1 = MathF.Tau * (i + 1) / Segments;
            glow[i * 3] = new Vertex(light.Position, center);
            glow[i * 3 + 1] = new Vertex(light.Position + new Vector2f(MathF.Cos(a0), MathF.Sin(a0)) * light.Radius, rim);
            glow[i * 3 + 2] = new Vertex(light.Position + new Vector2f(MathF.Cos(a1), MathF.Sin(a1)) * light.Radius, rim);
        }
    }
}

/// <summary>
/// A post-process (<see cref="Game.PostProcess"/>): draws the scene, then adds the blurred parts brighter
/// than <see cref="Threshold"/>, scaled by <see cref="Strength"/>. Without a working shader it draws the scene only.
/// </summary>
public class Bloom : IDisposable
{
    private const string Source = """
        uniform sampler2D texture;
        uniform vec2 texel;
        uniform float threshold;
        uniform float strength;
        uniform float spread;
        void main()
        {
            vec2 uv = gl_TexCoord[0].xy;
            vec3 sum = vec3(0.0);
            for (int x = -2; x <= 2; x++)
                for (int y = -2; y <= 2; y++)
                {
                    vec3 c = texture2D(texture, uv + vec2(float(x), float(y)) * texel * spread * 2.0).rgb;
                    sum += c * step(threshold, max(c.r, max(c.g, c.b)));
                }
            gl_FragColor = vec4(sum / 25.0 * strength, 1.0);
        }
        """;


    /// <summary>Brightness (0..1) from which a pixel blooms.</summary>
    public float Threshold { get; set; } = 0.8f;
    /// <summary>How much of the bloom is added.</summary>
    public float Strength { get; set; } = 0.2f;
    /// <summary>Blur reach in pixels per tap.</summary>
    public float Spread { get; set; } = 1f;

    /// <summary>Draws <paramref name="scene"/> into <paramref name="output"/> at its current view, then the bloom.</summary>
    public virtual void Apply(RenderTarget output, Texture scene)
    {
        using var sprite = new Sprite(scene);
        output.Draw(sprite);
        Shader? shader = Shaders.GetFragmentFromSource("talvovia.bloom", Source);
        if (shader is null) return;
        shader.SetUniform("texture", Shader.CurrentTexture);
        shader.SetUniform("texel", new Vec2(1f / scene.Size.X, 1f / scene.Size.Y));
        shader.SetUniform("threshold", Threshold);
        shader.SetUniform("strength", Strength);
        shader.SetUniform("spread", Spread);
        output.Draw(sprite, new RenderStates(BlendPresets.ToBlendMode(BlendPreset.Add), Transform.Identity, null, shader));
    }

    /// <summary>Nothing to free: the shader is shared through the <see cref="Shaders"/> cache.</summary>
    public void Dispose()
    {
    }
}

/// <summary>A fixed-capacity pool of short-lived sparks moving outward and slowing down.</summary>
public sealed class ParticlePool
{
    private readonly Particle[] particles;
    private readonly Random random;

    public ParticlePool(int capacity, int seed)
    {
        particles = new Particle[capacity];
        random = new Random(seed);
    }

    public int AliveCount { get; private set; }

    /// <summary>Emits up to <paramref name="count"/> sparks in random directions; a full pool drops the rest.</summary>
    public void Burst(Vector2f position, int count, Color color, float speed, float lifetime, float size)
    {
        for (int i = 0; i < count && AliveCount < particles.Length; i++)
        {
            float angle = (float)(random.NextDouble() * Math.PI * 2);
            float pace = speed * (0.5f + (float)random.NextDouble() * 0.5f);
            particles[AliveCount++] = new Particle(position, new Vector2f(MathF.Cos(angle), MathF.Sin(angle)) * pace,
                color, lifetime, lifetime, size);
        }
    }

    /// <summary>Moves the sparks and drops the ones whose life ran out.</summary>
    public void Tick(float deltaSeconds)
    {
        for (int i = 0; i < AliveCount; i++)
        {
            ref Particle p = ref particles[i];
            p.Life -= deltaSeconds;
            if (p.Life <= 0f)
            {
                particles[i--] = particles[--AliveCount];
                continue;
            }
            p.Position += p.Velocity * deltaSeconds;
            p.Velocity *= MathF.Max(0f, 1f - 2f * deltaSeconds);
        }
    }

    private record struct Particle(Vector2f Position, Vector2f Velocity, Color Color, float Life, float Lifetime, float Size);
}
