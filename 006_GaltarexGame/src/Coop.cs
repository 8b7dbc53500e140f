using System.Globalization;
using System.Text.Json;
using SFML.Graphics;
using SFML.System;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>The host's address entry: a host and a port, with separately reported failures.</summary>
/// <param name="Host">A hostname or IP literal.</param>
public sealed record CoopServerAddress(string Host, int Port)
{
    private const int MaximumTextLength = 300;

    /// <summary>An IPv6 host is written in brackets so its colons don't read as the port separator.</summary>
    public override string ToString() => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

    /// <summary>Parses one typed text. A value that is *not a valid address* is refused with a localised message.</summary>
    /// <returns>Whether the text parsed. The message says *which* part is wrong.</returns>
    public static bool TryParse(string? text, int defaultPort, out CoopServerAddress? address, out string? error)
    {
        address = null;
        error = null;
        // A null text trims to empty and is refused with the empty-address message.
        string trimmed = text?.Trim() ?? string.Empty;

        if (trimmed.Length == 0)
            return Refuse(Loc.T("address.empty"), out error);

        // An address is not a URL or an email — no scheme, no path, no credentials, no query.
        if (trimmed.Length > MaximumTextLength || trimmed.Any(char.IsWhiteSpace)
                                               || trimmed.IndexOfAny(new[] { '/', '\\', '@', '?', '#' }) >= 0)
            return Refuse(Loc.T("address.notUrl"), out error);

        string hostPart;
        string? portPart = null;
        if (trimmed.StartsWith('['))
        {
            // A bracketed IPv6 literal — the port is outside the brackets.
            int close = trimmed.IndexOf(']');
            if (close < 0 || !System.Net.IPAddress.TryParse(trimmed[1..close], out var literal)
                || literal.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return Refuse(Loc.T("address.ipv6"), out error);
            // The host is stored in the parsed, normalised form, so "[0:0::1]" is kept as "::1"
            // and ToString brackets it again.
            hostPart = literal.ToString();
            string rest = trimmed[(close + 1)..];
            if (rest.Length > 0)
            {
                // Anything after the closing bracket must start with a colon. "[::1]" alone takes
                // the default port, and "[::1]:" leaves an empty port that fails the port check.
                if (!rest.StartsWith(':')) return Refuse(Loc.T("address.ipv6Port"), out error);
                portPart = rest[1..];
            }
        }
        else
        {
            int colon = trimmed.IndexOf(':');
            if (colon >= 0)
            {
                // A second colon is an unbracketed IPv6 literal — which must be bracketed to carry a port.
                if (trimmed.IndexOf(':', colon + 1) >= 0)
                    return Refuse(Loc.T("address.ipv6Brackets"), out error);
                hostPart = trimmed[..colon];
                portPart = trimmed[(colon + 1)..];
            }
            else
            {
                hostPart = trimmed;
            }

            bool literalAddress = hostPart.All(c => char.IsAsciiDigit(c) || c == '.');
            if (hostPart.Length == 0 || Uri.CheckHostName(hostPart) == UriHostNameType.Unknown
                || (literalAddress && !System.Net.IPAddress.TryParse(hostPart, out _)))
                return Refuse(Loc.T("address.invalidHost"), out error);
        }

        int port = defaultPort;
        // NumberStyles.None rejects signs, spaces and separators, and an overflowing number fails
        // to parse. The default port is range-checked too, so an out-of-range default refuses
        // every text typed without a port.
        if ((portPart is not null && !int.TryParse(portPart, NumberStyles.None, CultureInfo.InvariantCulture, out port))
            || port is < 1 or > 65535)
            return Refuse(Loc.T("address.port"), out error);

        // Listen-all types as a host but is not an address to connect to.
        if (System.Net.IPAddress.TryParse(hostPart, out var address4)
            && (address4.Equals(System.Net.IPAddress.Any) || address4.Equals(System.Net.IPAddress.IPv6Any)))
            return Refuse(Loc.T("address.any"), out error);

        address = new CoopServerAddress(hostPart, port);
        return true;
    }

    /// <summary>
    /// Always returns false, so a caller can refuse and return in one statement.
    /// </summary>
    private static bool Refuse(string message, out string? error) { error = message; return false; }
}

/// <summary>
/// The brand art, drawn as sprites: the logo lockup and the scene raster, centred in their bounds and either fitted
/// inside them or covering them.
/// </summary>
internal static class BrandArt
{
    // Each sprite is loaded once and reused on every frame it is drawn.
    private static Sprite? _logo, _scene;

    internal static void Logo(RenderTarget target, FloatRect bounds)
        => Draw(target, ref _logo, "brand-lockup.png", bounds, Color.White);

    internal static void Scene(RenderTarget target, FloatRect bounds, byte alpha = 255)
        => Draw(target, ref _scene, "brand-scene.png", bounds, new Color(255, 255, 255, alpha));

    /// <summary>
    /// As <see cref="Scene"/> but COVERING its bounds — uniform scale to the larger fit factor, centred, so the art
    /// overflows the bounds on one axis instead of leaving a margin.
    /// </summary>
    internal static void SceneCover(RenderTarget target, FloatRect bounds, byte alpha = 255)
        => Draw(target, ref _scene, "brand-scene.png", bounds, new Color(255, 255, 255, alpha), cover: true);

    private static void Draw(
        RenderTarget target, ref Sprite? sprite, string file, FloatRect bounds, Color color, bool cover = false)
    {
        // Empty or negative bounds draw nothing and never load the texture. This also avoids a
        // zero scale.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The file is read only when the slot is empty. Scene and SceneCover share one slot and so
        // one loaded texture.
        if (sprite is null)
        {
            sprite = TalvoVia.Global.GetSprite(file);
            sprite.Texture.Smooth = true;                       // downscaled art: bilinear plus mipmaps
            sprite.Texture.GenerateMipmap();
        }
        else
        {
            sprite.Texture.Smooth = true;
        }
        float sx = bounds.Width / sprite.Texture.Size.X;
        float sy = bounds.Height / sprite.Texture.Size.Y;
        // For example, a 1000x500 texture in 400x400 bounds gives sx 0.4 and sy 0.8. Fitting draws
        // 400x200 with 100 above and below; covering draws 800x400 starting 200 left of the
        // bounds.
        float scale = cover ? MathF.Max(sx, sy) : MathF.Min(sx, sy);
        // The centring maths places the top-left corner, so any origin must be cleared.
        sprite.Origin = default;
        sprite.Position = new Vector2f(
            bounds.Left + (bounds.Width - sprite.Texture.Size.X * scale) / 2,
            bounds.Top + (bounds.Height - sprite.Texture.Size.Y * scale) / 2);
        sprite.Scale = new Vector2f(scale, scale);
        sprite.Color = color;
        target.Draw(sprite);
    }
}

/// <summary>
/// A progress ribbon: a sine-squared arch across its bounds, stroked with a width that swells toward the middle, over
/// a muted full trace, in 96 segments. A determinate value fills the arch up to its fraction; an indefinite one sweeps
/// a short dash across it. Flat vertex strips, no textures.
/// </summary>
internal sealed class BrandProgress
{
    private const int Segments = 96;
    private const float MaximumAdvance = 0.1f;
    private const float Period = 2.4f;
    private const float DashFraction = 0.2f;
    private const float Coverage = 1f;

    private static readonly Color Track = new(46, 59, 69);
    private static readonly Color Steel = new(110, 150, 184);
    /// <summary>
    /// Segments+1 sample points, each with an upper and a lower vertex: 2*96+2 = 194.
    /// </summary>
    private readonly Vertex[] _strip = new Vertex[2 * Segments + 2];
    private float _seconds;

    internal void Draw(RenderTarget target, float deltaSeconds, FloatRect bounds, float? progress = null)
    {
        // A long stall advances the sweep by at most 0.1 s, and a negative delta never runs it
        // backwards.
        _seconds += Math.Clamp(deltaSeconds, 0f, MaximumAdvance);
        Stroke(target, bounds, 0f, 1f, Track);
        if (progress is { } value)
        {
            // NaN or infinite progress counts as zero, so only the track is drawn.
            float clamped = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
            if (clamped <= 0f) return;
            Stroke(target, bounds, 0f, clamped, Steel);
        }
        else
        {
            float phase = (_seconds % Period) / Period;
            // The dash start runs from -0.2 to 1.0, so it enters from the left edge and fully
            // leaves on the right. At phase 0.5 the stroke spans 0.4 to 0.6.
            float dash = -DashFraction + (Coverage + DashFraction) * phase;
            Stroke(target, bounds, Math.Max(0f, dash), Math.Min(1f, dash + DashFraction), Steel);
        }
    }

    private void Stroke(RenderTarget target, FloatRect b, float start, float end, Color color)
    {
        for (int segment = 0; segment <= Segments; segment++)
        {
            // The same 96 segments spread over whatever span is stroked, so a short dash is as
            // smooth as the full trace.
            float t = start + (end - start) * segment / Segments;
            float angle = MathF.PI * t;
            float sine = MathF.Sin(angle);
            float x = b.Left + b.Width * t;
            // sin² is 0 at both ends and 1 at t = 0.5, so the stroke meets the top edge at the
            // ends and the bottom edge in the middle.
            float y = b.Top + b.Height * sine * sine;
            // The half-width is width/150 clamped to 1.5–4, times 0.45 at the ends up to 1.0 in
            // the middle. Bounds 300 wide give 0.9 at the ends and 2 at the centre.
            float radius = Math.Clamp(b.Width / 150f, 1.5f, 4f) * (0.45f + 0.55f * sine);
            _strip[2 * segment] = new Vertex(new Vector2f(x, y - radius), color);
            _strip[2 * segment + 1] = new Vertex(new Vector2f(x, y + radius), color);
        }
        target.Draw(_strip, PrimitiveType.TriangleStrip);
    }
}
