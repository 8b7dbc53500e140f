using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.Talnodor;
using TalvoVia;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// The ground footprint of every committed skill cast, exactly where and as wide as the server
/// resolves it: the area fills while the cast winds up, flashes at its hit tick and fades by its end.
/// </summary>
public sealed class AuthoritativeSkillLayer(WorldProjection projection)
{
    readonly CircleShape _area = new(1f, 48);

    public void Draw(Game game, WorldStateSnapshot snapshot, float tick, PresentationSample frame, CommittedSkillIndex skills)
    {
        foreach (var cast in skills.Visible(tick))
        {
            if (!(cast.Radius > 0f)) continue;
            float x = cast.TargetX, z = cast.TargetZ;
            // A self-targeted area follows its caster as drawn this frame.
            if (cast.TargetMode == SkillTargetMode.Self && SkillCastOrigin.Find(snapshot, cast) is not null)
                (x, z) = snapshot.Players.Any(player => player.PlayerId == cast.CasterEntityId)
                    ? frame.PlayerPosition(cast.CasterEntityId)
                    : frame.AgentPosition(cast.CasterEntityId);
            float windup = Math.Max(1, cast.HitTick - cast.StartTick), fade = Math.Max(1, cast.EndTick - cast.HitTick);
            // Fill rises to 60 over the windup, is 140 on the hit tick, and falls to 0 at the end.
            float alpha = tick < cast.HitTick
                ? 60f * Math.Clamp((tick - cast.StartTick) / windup, 0f, 1f)
                : 140f * Math.Clamp(1f - (tick - cast.HitTick) / fade, 0f, 1f);
            var (r, g, b) = SkillVisualProfiles.Color(cast.Theme);
            float radius = cast.Radius * projection.PixelsPerMetre;
            _area.Radius = radius;
            _area.Origin = new Vector2f(radius, radius);
            _area.Position = projection.ToScreen(x, z);
            _area.FillColor = new Color(r, g, b, (byte)alpha);
            _area.OutlineColor = new Color(r, g, b, (byte)Math.Min(255f, alpha * 1.6f));
            _area.OutlineThickness = 1.5f;
            game.Target.Draw(_area);
        }
    }
}
