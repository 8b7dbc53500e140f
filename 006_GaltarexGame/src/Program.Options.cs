/*
 * Chooses the client window size. Fullscreen uses the whole desktop. An explicit width or height
 * fills in the missing side at 16:9 and is clamped. Otherwise 1600x900 is used when it fits inside
 * 90% of the desktop, or is scaled down to fit, never below 1280x720. For each field, command-line
 * options override the config.
 */
using TalvoVia;
using Galtarex.Contracts;
using BrileTec.Shared;
using Talnodor.TopDown.Talnodor.UI;
using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>One client window, resolved from the command line or the machine.</summary>
public readonly record struct ClientWindowLayout(uint Width, uint Height, bool Fullscreen)
{
    /// <summary>Smallest window size accepted.</summary>
    public const uint MinimumWidth = 1280, MinimumHeight = 720;

    /// <summary>What a roomy desktop gets; a smaller one gets most of its area.</summary>
    private const uint PreferredWidth = 1600, PreferredHeight = 900;

    public static ClientWindowLayout Resolve(GameOptions options, GaltarexClientConfig config, Vector2u desktop)
    {
        if (options.Fullscreen ?? config.Fullscreen)
            return new ClientWindowLayout(desktop.X, desktop.Y, true);

        var width = options.WindowWidth ?? config.WindowWidth;
        var height = options.WindowHeight ?? config.WindowHeight;
        if (width > 0 || height > 0)
        {
            // Height 1080 with width 0 gives width round(1080 × 16 / 9) = 1920. Both sides are
            // then clamped to at least the minimum and at most 16384.
            if (width <= 0) width = (int)MathF.Round(height * 16f / 9f);
            if (height <= 0) height = (int)MathF.Round(width * 9f / 16f);
            return new ClientWindowLayout((uint)Math.Clamp(width, (int)MinimumWidth, 16384),
                (uint)Math.Clamp(height, (int)MinimumHeight, 16384), false);
        }

        var maximumWidth = Math.Max(MinimumWidth, (uint)MathF.Floor(desktop.X * 0.9f));
        var maximumHeight = Math.Max(MinimumHeight, (uint)MathF.Floor(desktop.Y * 0.9f));
        if (PreferredWidth <= maximumWidth && PreferredHeight <= maximumHeight)
            return new ClientWindowLayout(PreferredWidth, PreferredHeight, false);
        // For a 1366x768 desktop, the limits are max(1280, 1229) = 1280 and max(720, 691) = 720.
        // 1600x900 does not fit, so the scale is min(0.8, 0.8) = 0.8, giving 1280x720.
        var scale = MathF.Min(maximumWidth / (float)PreferredWidth, maximumHeight / (float)PreferredHeight);
        return new ClientWindowLayout(Math.Max(MinimumWidth, (uint)MathF.Floor(PreferredWidth * scale)),
            Math.Max(MinimumHeight, (uint)MathF.Floor(PreferredHeight * scale)), false);
    }
}
