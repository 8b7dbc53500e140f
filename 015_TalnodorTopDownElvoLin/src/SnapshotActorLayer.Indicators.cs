/*
 * Draws the overlays that sit around actor bodies: contact shadows and team rings, hover,
 * selection and target marks, health bars with name plates, attack telegraphs, facing lines and
 * possession crowns. DrawGroundPass runs before the bodies and walks the same depth-sorted _order.
 * Health and combat overlays are queued while bodies draw and are drawn afterwards, so they sit on
 * top of every body. Several methods reuse the same shapes (_teamRing, _telegraph), so each one
 * sets the size, origin, rotation and colour it depends on rather than trusting what the last user
 * left. The hit-stop constants gate TrackHealth through HitStopFor.
 */
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.UI;
using BrileTec.Simulation.Snapshot;
using System;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class SnapshotActorLayer : IClientLayer, IDisposable
{
    /// <summary>How long a strong hit holds a body.</summary>
    public const float HitStopSeconds = 0.06f;

    /// <summary>Strike strength from which a hit holds the body.</summary>
    public const float HitStopStrength = 0.6f;

    /// <summary>Minimum time between two hit-stops on one actor.</summary>
    public const float HitStopSpacingSeconds = 0.25f;
    /// <summary>Colour of the possession crown.</summary>
    private static readonly Color PossessedColor = new(255, 240, 140);

    /// <summary>Colour of an attack telegraph.</summary>
    private static readonly Color TelegraphColor = new(255, 236, 150, 130);

    /// <summary>
    /// -1 means no timeline has been seen yet. Draw clears all per-actor state whenever the
    /// timeline's epoch differs from this value, and Reset puts it back to -1.
    /// </summary>
    private long _presentationEpoch = -1L;

    /// <summary>Draws the health bar, its frame and the name plate for one projected actor.</summary>
    private void DrawHealth(HealthOverlay overlay)
    {
        var theme = _style.Indicators;
        var ratio = UiLayout.Fraction(overlay.Health, overlay.MaxHealth);
        // Elite and boss bars are scaled by the theme's factors; every other tier uses 1.
        var tierScale = overlay.Tier switch
        {
            UnitTier.Elite => theme.EliteScale, UnitTier.Boss => theme.BossScale, _ => 1f
        };
        var bar = UnitBarGeometry.Health(
            overlay.Lifted.X, overlay.Lifted.Y, overlay.RadiusPixels,
            theme.WidthOfRadius, theme.HeightOfRadius, theme.MinimumHeight, theme.Gap, tierScale);
        var rect = new FloatRect(bar.Left, bar.Top, bar.Width, bar.Height);
        // A theme hostile colour overrides the thresholds for hostile units. Otherwise, if
        // LowBelow were 0.3 and MidBelow 0.6, a ratio of 0.45 would pick HealthMid.
        var colour = overlay.Hostile && theme.HostileHealth is { } hostile ? hostile
            : ratio <= theme.LowBelow ? theme.HealthLow : ratio <= theme.MidBelow ? theme.HealthMid : theme.HealthFull;
        // With damage lag, the bar is first drawn at the lagging value in the damage colour, then
        // the current health is painted over it, leaving a strip of recently lost health showing.
        if (theme.DamageLag is { } damage && overlay.LagHealth > overlay.Health)
        {
            _resourceBar.Draw(Engine.Target, rect, overlay.LagHealth, overlay.MaxHealth, theme.HealthBack, damage);
            if (ratio > 0f)
            {
                // _telegraph may still hold the rotation and origin of a target mark or facing
                // line, so both are reset before it is used as a plain fill.
                _telegraph.Rotation = 0f;
                _telegraph.Origin = default;
                _telegraph.Position = new(rect.Left, rect.Top);
                // For example, a 40 px bar at ratio 0.5 gets a 20 px fill starting at the bar's
                // left edge.
                _telegraph.Size = new(rect.Width * ratio, rect.Height);
                _telegraph.FillColor = colour;
                Engine.Target.Draw(_telegraph);
            }
        }
        else _resourceBar.Draw(Engine.Target, rect, overlay.Health, overlay.MaxHealth, theme.HealthBack, colour);
        // Elite and boss frames fall back to the base frame colour; if that is also unset, no
        // frame is drawn.
        var frame = overlay.Tier switch
        {
            UnitTier.Elite => theme.EliteFrame ?? theme.Frame,
            UnitTier.Boss => theme.BossFrame ?? theme.Frame,
            _ => theme.Frame
        };
        if (frame is { } frameColour)
        {
            // A single stays at the classic 1.0; elite and boss are drawn heavier, because the thing
            // that must not be missed is not the thing that is ubiquitous.
            var frameThickness = overlay.Tier == UnitTier.Normal ? 1f : 1.5f;
            _barFrame.Position = new(rect.Left, rect.Top);
            _barFrame.Size = new(rect.Width, rect.Height);
            _barFrame.FillColor = Color.Transparent;
            _barFrame.OutlineThickness = frameThickness;
            _barFrame.OutlineColor = frameColour;
            Engine.Target.Draw(_barFrame);
        }

        if (overlay.Name is { Length: > 0 } name && theme.NameFont is { } nameFace)
        {
            // The label is rebuilt only when it does not exist yet or the font changed.
            if (_nameLabel is null || _nameFont != nameFace)
            {
                _nameLabel = new(nameFace, theme.NameSize);
                _nameFont = nameFace;
            }
            _nameLabel.Value = name;
            _nameLabel.Color = theme.NameColor;
            _nameLabel.Position = default;
            var characterSize = (float)theme.NameSize;
            var baselineGap = 6f;
            if (theme.NameOnScreen)
            {
                // World units per UI pixel; 1 when the view or reference size is unusable.
                var referenceWidth = Engine.UiSize.X;
                var viewWidth = Engine.Camera.Size.X;
                // For example, a 1280 px UI width over a 640-unit camera view gives 0.5 world
                // units per UI pixel.
                var worldUnits = referenceWidth > 0f && float.IsFinite(viewWidth) && viewWidth > 0f
                    ? viewWidth / referenceWidth : 1f;
                var (resolvedSize, cancel) = UnitBarGeometry.LabelOnScreen(theme.NameSize, Engine.UiScale, worldUnits);
                _nameLabel.CharacterSize = resolvedSize;
                _nameLabel.Scale = new(cancel, cancel);
                // The size and gap are turned into world units so the name sits the same screen
                // distance above the bar at any zoom.
                characterSize = theme.NameSize * worldUnits;
                baselineGap = 6f * worldUnits;
            }
            var width = _nameLabel.GlobalBounds.Width;
            var target = new Vector2f(overlay.Lifted.X - width * 0.5f,
                rect.Top - characterSize - baselineGap);
            // World-space labels snap to whole pixels; on-screen labels keep fractional positions
            // because their scale is cancelled.
            _nameLabel.Position = theme.NameOnScreen ? target : new(MathF.Round(target.X), MathF.Round(target.Y));
            _nameLabel.Draw();
        }
    }

    /// <summary>Shadows, team rings and hover/selection/target marks under every ordered body.</summary>
    private void DrawGroundPass(WorldStateSnapshot snapshot)
    {
        // This uses the same back-to-front order as the bodies, so shadows and rings of nearer
        // units overlap those behind.
        foreach (var (_, drawX, drawZ, index, player) in _order)
        {
            if (player)
            {
                var p = snapshot.Players[index];
                // Players default to 0.8 m when the profile gives no radius function, and Readable
                // enlarges that if it would show too small.
                var radius = Readable(_style.PlayerRadius?.Invoke(p) ?? 0.8f);
                // Only an airborne player passes a jump height, which changes the shadow's scale;
                // agents always pass 0.
                DrawGroundMarker(drawX, drawZ, radius, ChallengerColor, p.IsAirborne ? p.JumpHeight : 0f);
                DrawUnitMarks(new ActorKey(ActorKind.Player, p.PlayerId), drawX, drawZ, radius);
            }
            else
            {
                var agent = snapshot.Agents[index];
                // Friendly-team agents share the player colour; others are Boss or Master
                // depending on the profile's boss test.
                var color = agent.TeamId == _style.FriendlyTeam
                    ? ChallengerColor
                    : _style.IsBoss(agent, _scene) ? BossColor : MasterColor;
                var radius = Readable(AgentBodyRadius(agent));
                DrawGroundMarker(drawX, drawZ, radius, color, 0f);
                DrawUnitMarks(new ActorKey(ActorKind.Agent, agent.EntityId), drawX, drawZ, radius);
            }
        }
    }

    /// <summary>Hover ring, selection ring and four target corner marks for one unit.</summary>
    private void DrawUnitMarks(ActorKey key, float worldX, float worldZ, float radiusMetres)
    {
        var theme = _style.Indicators;
        // Each mark needs both a theme colour and a matching scene key; if none applies, nothing
        // is projected or drawn.
        var hovered = theme.Hover.HasValue && _scene.Hovered == key;
        var selected = theme.Selection.HasValue && _scene.Selected == key;
        var targeted = theme.TargetMark.HasValue && _scene.Target == key;
        if (!hovered && !selected && !targeted) return;
        var centre = _projection.ToScreen(worldX, worldZ);
        var radius = ToPixels(radiusMetres);
        // A selected unit shows only the selection ring, even if it is also hovered.
        if (hovered && !selected)
        {
            var color = theme.Hover!.Value;
            _teamRing.Radius = radius * 1.34f;
            _teamRing.Origin = new(_teamRing.Radius, _teamRing.Radius);
            _teamRing.Scale = new(1f, 1f);
            _teamRing.Position = centre;
            // The fill uses 35% of the colour's alpha, so an alpha of 200 gives a wash of 70.
            _teamRing.FillColor = new Color(color.R, color.G, color.B, (byte)(color.A * 0.35f));
            _teamRing.OutlineThickness = MathF.Max(1f, radius * 0.06f);
            _teamRing.OutlineColor = color;
            Engine.Target.Draw(_teamRing);
        }
        if (selected)
        {
            var color = theme.Selection!.Value;
            _teamRing.Radius = radius * 1.42f;
            _teamRing.Origin = new(_teamRing.Radius, _teamRing.Radius);
            _teamRing.Scale = new(1f, 1f);
            _teamRing.Position = centre;
            // The selection ring is wider and heavier than the hover ring, and its fill drops to
            // 12% alpha.
            _teamRing.FillColor = new Color(color.R, color.G, color.B, (byte)(color.A * 0.12f));
            _teamRing.OutlineThickness = MathF.Max(2f, radius * 0.14f);
            _teamRing.OutlineColor = color;
            Engine.Target.Draw(_teamRing);
        }
        if (targeted)
        {
            var color = theme.TargetMark!.Value;
            // The corner marks sit at 1.62 radii; their length and thickness have pixel floors of
            // 6 and 2 so small units still show them.
            var distance = radius * 1.62f;
            var length = MathF.Max(6f, radius * 0.5f);
            var thickness = MathF.Max(2f, radius * 0.12f);
            _telegraph.Size = new(length, thickness);
            // The origin is at the far end, so after rotation each bar runs from the diagonal
            // point back toward the centre.
            _telegraph.Origin = new(length, thickness * 0.5f);
            _telegraph.FillColor = color;
            for (var corner = 0; corner < 4; corner++)
            {
                // This gives the four diagonals: 45°, 135°, 225° and 315°.
                var degrees = 45f + corner * 90f;
                var radians = degrees * MathF.PI / 180f;
                _telegraph.Position = centre + new Vector2f(MathF.Cos(radians), MathF.Sin(radians)) * distance;
                _telegraph.Rotation = degrees;
                Engine.Target.Draw(_telegraph);
            }
        }
    }

    /// <summary>A contact shadow that shrinks with jump height, and an optional team ring.</summary>
    private void DrawGroundMarker(float worldX, float worldZ, float radiusMetres, Color color, float jumpHeightMetres)
    {
        var centre = _projection.ToScreen(worldX, worldZ);
        var radius = ToPixels(radiusMetres);
        var shadowScale = HeightProjection.ShadowScale(jumpHeightMetres);
        _shadow.Radius = radius * 0.92f * shadowScale;
        _shadow.Origin = new(_shadow.Radius, _shadow.Radius * 0.62f);
        _shadow.Scale = new(1f, 0.62f);
        // The shadow uses the ground position, not the lifted one, and is offset 3 px right and
        // 0.55 radii down.
        _shadow.Position = centre + new Vector2f(3f, radius * 0.55f);
        _shadow.FillColor = new Color(2, 5, 9, _style.ShadowOpacity);
        _shadow.OutlineThickness = 0f;
        Engine.Target.Draw(_shadow);
        // The team ring is drawn only when the profile turns team markers on.
        if (!_style.TeamMarkers) return;
        _teamRing.Radius = radius * 1.18f;
        _teamRing.Origin = new(_teamRing.Radius, _teamRing.Radius);
        _teamRing.Scale = new(1f, 1f);
        _teamRing.Position = centre;
        _teamRing.FillColor = Color.Transparent;
        _teamRing.OutlineThickness = MathF.Max(1.5f, radius * 0.12f);
        _teamRing.OutlineColor = new Color(color.R, color.G, color.B, 190);
        Engine.Target.Draw(_teamRing);
    }

    /// <summary>An attack telegraph bar that lengthens with swing progress.</summary>
    private void DrawTelegraph(float worldX, float worldZ, float dirX, float dirZ, float progress)
    {
        // Progress is clamped, so the bar runs from 1.2 m to 2.1 m; at 32 px per metre that is
        // 38.4 to 67.2 px.
        var length = ToPixels(1.2f + Math.Clamp(progress, 0f, 1f) * 0.9f);
        var centre = _projection.ToScreen(worldX, worldZ);
        _telegraph.Size = new(length, 4f);
        // The origin is at the left-middle, so the bar starts at the body centre and points along
        // the direction.
        _telegraph.Origin = new(0f, 2f);
        _telegraph.Position = centre;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = TelegraphColor;
        Engine.Target.Draw(_telegraph);
    }

    /// <summary>A thin facing line, skipped when there is no direction.</summary>
    private void DrawFacing(float worldX, float worldZ, float dirX, float dirZ, float radiusMetres)
    {
        // A zero direction returns early; otherwise Atan2(0, 0) would draw the line pointing at
        // 0°.
        if (dirX == 0f && dirZ == 0f) return;
        var centre = _projection.ToScreen(worldX, worldZ);
        _telegraph.Size = new(ToPixels(radiusMetres * 1.6f), 1.5f);
        _telegraph.Origin = new(0f, 0.75f);
        _telegraph.Position = centre;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = new Color(255, 255, 255, 70);
        Engine.Target.Draw(_telegraph);
    }

    /// <summary>A small triangle above a possessed body.</summary>
    private void DrawCrown(float worldX, float worldZ, float radiusMetres)
    {
        var centre = _projection.ToScreen(worldX, worldZ);
        var radius = ToPixels(radiusMetres) * 0.45f;
        _crown.Radius = radius;
        _crown.Origin = new(radius, radius);
        // Setting three points turns the circle shape into a triangle.
        _crown.SetPointCount(3u);
        // The crown sits one body radius plus 16 px above the ground centre; jump lift is not
        // added.
        _crown.Position = new(centre.X, centre.Y - ToPixels(radiusMetres) - 16f);
        _crown.FillColor = PossessedColor;
        Engine.Target.Draw(_crown);
    }

    /// <summary>The weapon tip last drawn for one unit, if any.</summary>
    private System.Nullable<RenderedWeaponTip> WeaponTipAt(ActorKey unit)
        => _weaponTips.TryGetValue(_identities.Get(unit), out var tip) ? tip : null;

    /// <summary>
    /// Lifted is the jump-lifted screen centre. LagHealth equals Health for a body whose damage lag
    /// has not been seen yet.
    /// </summary>
    private readonly record struct HealthOverlay(Vector2f Lifted, float RadiusPixels, float Health, float MaxHealth,
        float LagHealth, UnitTier Tier, bool Hostile, string? Name);

    /// <summary>
    /// Telegraph, Crown and Facing choose which of the three overlays Draw renders from this entry.
    /// </summary>
    private readonly record struct CombatOverlay(float X, float Z, float RadiusMetres, float DirectionX,
        float DirectionZ, float Progress, bool Telegraph, bool Crown, bool Facing);
}
