/*
 * Builds the named alpha textures used for effect drawing. Create paints each shape at a fixed
 * size by sampling one alpha function over coordinates normalised to -1..1 across the texture.
 * Colour channels are left white, so a vertex colour tints them fully.
 */
using SFML.Graphics;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Runtime alpha textures used for presentation effects.</summary>
public static class EffectTextures
{
    /// <summary>One alpha-only texture per visual primitive.</summary>
    public static Dictionary<string, Texture> Create() => new(StringComparer.Ordinal)
    {
        ["soft"] = Paint(64, 64, SoftAlpha),
        ["ring"] = Paint(128, 128, RingAlpha),
        ["streak"] = Paint(64, 16, StreakAlpha),
        ["bar"] = Paint(64, 16, BarAlpha),
        ["disc"] = Paint(96, 96, DiscAlpha),
        ["arc"] = Paint(128, 128, ArcAlpha)
    };

    /// <summary>Centre-to-edge quadratic falloff used by additive primitives.</summary>
    public static float SoftAlpha(float x, float y)
    {
        var feather = MathF.Max(0, 1 - MathF.Sqrt(x * x + y * y));
        return feather * feather;
    }

    /// <summary>Soft annulus around radius .88.</summary>
    public static float RingAlpha(float x, float y)
    {
        // Alpha peaks on the ring radius and reaches zero 0.09 away on either side.
        var distance = MathF.Abs(MathF.Sqrt(x * x + y * y) - EffectTexture.RingRadius);
        var feather = MathF.Max(0, 1 - distance / .09f);
        return feather * feather;
    }

    /// <summary>Linear falloff along the streak, quadratic across it.</summary>
    public static float StreakAlpha(float x, float y)
    {
        var horizontal = MathF.Max(0, 1 - MathF.Abs(x));
        var vertical = MathF.Max(0, 1 - MathF.Abs(y));
        return horizontal * vertical * vertical;
    }

    /// <summary>Bar body with short feathered ends and quadratic cross falloff.</summary>
    public static float BarAlpha(float x, float y)
    {
        // Alpha is full except over the outer 0.08 at each end; for example, x = 0.96 gives 0.04 /
        // 0.08 = 0.5.
        var leading = Math.Clamp((1 - MathF.Abs(x)) / .08f, 0, 1);
        var vertical = MathF.Max(0, 1 - MathF.Abs(y));
        return leading * vertical * vertical;
    }

    /// <summary>Uniform-energy blink area.</summary>
    public static float DiscAlpha(float x, float y)
    {
        const float featherFraction = 1 - EffectTexture.DiscRadius;
        // Alpha is full out to twice the feather width from the edge, then falls linearly to zero
        // at radius 1.
        return Math.Clamp((1 - MathF.Sqrt(x * x + y * y)) / (2 * featherFraction), 0, 1);
    }

    /// <summary>Sword arc up to sixty degrees either side: feathered inner edge, sharp outer edge, cubic taper toward the ends.</summary>
    public static float ArcAlpha(float x, float y)
    {
        // Moves the arc's centre to the texture's left edge and halves both axes, so the right
        // edge of the texture lies at radius 1 on the centre line.
        var sourceX = (x + 1) * .5f;
        var sourceY = y * .5f;
        var radius = MathF.Sqrt(sourceX * sourceX + sourceY * sourceY);
        var spread = MathF.Abs(MathF.Atan2(sourceY, sourceX)) / EffectTexture.ArcHalfAngle;
        if (spread >= 1) return 0;
        var fade = 1 - spread * spread * spread;
        // The inner feather narrows as the fade does toward the ends; the 0.001 floor in the
        // division keeps it from dividing by zero.
        var halfFeather = .2f * fade;
        var alpha = radius <= EffectTexture.ArcRadius
            ? Math.Clamp(1 - (EffectTexture.ArcRadius - radius) / MathF.Max(.001f, halfFeather), 0, 1)
            : Math.Clamp(1 - (radius - EffectTexture.ArcRadius) / .02f, 0, 1);
        return alpha * alpha * fade;
    }

    private static Texture Paint(uint width, uint height, Func<float, float, float> alpha)
    {
        var pixels = new byte[checked((int)(width * height * 4))];
        for (uint y = 0; y < height; y++)
            for (uint x = 0; x < width; x++)
            {
                // Pixel centres map into -1..1, so for a 64-pixel width the first column samples
                // -0.984 and the last samples 0.984.
                var sampleX = (x + .5f) / width * 2 - 1;
                var sampleY = (y + .5f) / height * 2 - 1;
                var index = (y * width + x) * 4;
                pixels[index] = pixels[index + 1] = pixels[index + 2] = 255;
                pixels[index + 3] = (byte)Math.Clamp((int)MathF.Round(alpha(sampleX, sampleY) * 255), 0, 255);
            }
        using var image = new Image(width, height, pixels);
        return new(image, false) { Smooth = true };
    }
}
