/*
 * Blends overlapping sprites into one soft-edged image, drawn as a square centred on a point.
 * Begin sizes and clears two 512-pixel targets. Each Add draws a sprite's shape into the coverage
 * target and its mask-weighted colour, summed, into the colour target. Draw then combines the two
 * through the resolve shader onto the caller's target, so calls run Begin, Add, then Draw.
 */
using System;
using TalvoVia;
using SFML.Graphics;
using SFML.Graphics.Glsl;
using SFML.System;

namespace Talnodor.TopDown.ElvoLin;

internal sealed class SkinComposite : IDisposable
{
    private readonly RenderTexture _colour = new(512, 512) { Smooth = true };
    private readonly RenderTexture _coverage = new(512, 512) { Smooth = true };
    private readonly View _view = new();
    private readonly Sprite _resolved;

    /// <summary>
    /// Remaps the atlas UV into the sprite's own region (0 to 1) to read the mask, floors the
    /// weight at 0.35, and scales it by 0.25, so one fully weighted opaque texel adds 0.25 alpha.
    /// </summary>
    private readonly Shader _weight = Shaders.GetFragmentFromSource("rig.skin-weight.v3", """
uniform sampler2D texture;
uniform sampler2D jointMask;
uniform vec2 atlasSize;
uniform vec4 region;
uniform float hasMask;
void main() {
    vec2 uv = gl_TexCoord[0].xy;
    vec4 c = texture2D(texture,uv) * gl_Color;
    vec2 local = (uv * atlasSize-region.xy)/region.zw;
    float w = mix(1.0,texture2D(jointMask,local).r,hasMask);
    float a = c.a * max(w,0.35) * 0.25;
    gl_FragColor = vec4(c.rgb*a,a);
}
""");

    /// <summary>
    /// Undoes premultiplication on both inputs: summed colour alpha below 0.02 shows coverage
    /// colour, above 0.06 shows the blended colour; alpha comes from coverage only.
    /// </summary>
    private readonly Shader _resolve = Shaders.GetFragmentFromSource("rig.skin-resolve.v2", """
uniform sampler2D texture;
uniform sampler2D coverage;
void main() {
    vec2 uv=gl_TexCoord[0].xy;
    vec4 c=texture2D(texture,uv);
    vec4 base=texture2D(coverage,uv);
    vec3 rgb=mix(base.rgb/max(base.a,0.0001),c.rgb/max(c.a,0.0001),smoothstep(0.02,0.06,c.a));
    gl_FragColor=vec4(rgb,base.a)*gl_Color;
}
""");

    /// <summary>
    /// Adds colour and alpha alike, so overlapping parts sum.
    /// </summary>
    private static readonly BlendMode Sum = new BlendMode(BlendMode.Factor.One, BlendMode.Factor.One, BlendMode.Equation.Add, BlendMode.Factor.One, BlendMode.Factor.One, BlendMode.Equation.Add);

    public bool Available => _weight != null && _resolve != null;

    public SkinComposite()
    {
        _resolved = new Sprite(_colour.Texture);
    }

    public void Begin(Vector2f centre, float head)
    {
        // A head of 10 gives a 45-unit square; below about 7.1 the 32-unit floor applies.
        float size = MathF.Max(head * 4.5f, 32f);
        _view.Center = centre;
        _view.Size = new Vector2f(size, size);
        _colour.SetView(_view);
        _coverage.SetView(_view);
        _colour.Clear(Color.Transparent);
        _coverage.Clear(Color.Transparent);
        _resolved.Position = centre - new Vector2f(size / 2f, size / 2f);
        // Stretches the 512-pixel texture over that square, e.g. 45/512 ≈ 0.088.
        _resolved.Scale = new Vector2f(size / 512f, size / 512f);
    }

    public void Add(Sprite sprite, Texture? mask, Transform transform)
    {
        var original = sprite.Color;
        // Full alpha keeps faded sprites from thinning the coverage shape.
        sprite.Color = new Color(original.R, original.G, original.B, 255);
        _coverage.Draw(sprite, new RenderStates(transform));
        _weight.SetUniform("texture", Shader.CurrentTexture);
        // Without a mask the sprite texture fills the sampler; hasMask 0 ignores it.
        _weight.SetUniform("jointMask", mask ?? sprite.Texture);
        _weight.SetUniform("hasMask", mask == null ? 0f : 1f);
        _weight.SetUniform("atlasSize", new Vec2((float)sprite.Texture.Size.X, (float)sprite.Texture.Size.Y));
        var r = sprite.TextureRect;
        _weight.SetUniform("region", new Vec4(r.Left, r.Top, r.Width, r.Height));
        _colour.Draw(sprite, new RenderStates(Sum, transform, null, _weight));
        sprite.Color = original;
    }

    public void Draw(RenderTarget target, byte alpha)
    {
        // Display finalises both targets before they are sampled.
        _coverage.Display();
        _colour.Display();
        _resolve.SetUniform("texture", Shader.CurrentTexture);
        _resolve.SetUniform("coverage", _coverage.Texture);
        _resolved.Color = new Color(255, 255, 255, alpha);
        target.Draw(_resolved, new RenderStates(_resolve));
    }

    public void Dispose()
    {
        _resolved.Dispose();
        _view.Dispose();
        _colour.Dispose();
        _coverage.Dispose();
    }
}
