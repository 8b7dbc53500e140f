using System;
using System.Collections.Generic;
using System.IO;
using Talnodor.TopDown.ElvoLin;
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// Paints traps from the match view. A trap is drawn in a muted colour while
/// <see cref="TrapView.Telegraph"/> is false. An arming trap shows a ring closing
/// in on its radius. While a trap is selected, a ghost under the cursor is tinted
/// by whether the placement would be accepted. A detonation plays a brief burst
/// ring and, once per trap, a particle effect.
/// </summary>
public sealed class TrapLayer : GameObject
{
  private readonly IMatchView _view;
  private readonly WorldArtCatalog? _artCatalog;
  private readonly Sprite? _trapSprite;
  private readonly Func<SkillEffectLayer?>? _particles;
  private readonly TrapEffectTimeline _effects = new();
  private readonly CircleShape _ring = new(1f);
  private readonly HashSet<int> _sprung = new();
  private readonly HashSet<int> _bursting = new();

  public int Detonations { get; private set; }

  public TrapLayer(IMatchView view, Func<SkillEffectLayer?>? particles = null)
      : base("", false)
  {
    _view = view;
    _particles = particles;
    Depth = 500;
    var artPath = Path.Combine(AppContext.BaseDirectory, Assets.Root,
        Assets.DataFolderName, "world-art.json");
    _artCatalog = WorldArtCatalog.TryLoad(artPath);
    // Without the catalog or its atlas file, DrawTrapArt draws nothing and only rings show.
    if (_artCatalog is not null
        && File.Exists(Path.Combine(AppContext.BaseDirectory, Assets.Root,
            Assets.ImagesFolderName, _artCatalog.Atlas)))
    {
      _trapSprite = Global.GetSprite(_artCatalog.Atlas);
      _trapSprite.Texture.Smooth = true;
    }
  }

  private static readonly Color ArmingColor = new(255, 196, 96, 150);
  private static readonly Color ArmedColor = new(255, 96, 84, 190);
  private static readonly Color HiddenColor = new(140, 110, 200, 110);
  private static readonly Color GhostColor = new(160, 200, 255, 90);
  private static readonly Color InvalidGhostColor = new(255, 92, 104, 130);

  public override void Draw()
  {
    var tick = _view.CurrentTick;
    // Updated before painting, so Bursts reflects this tick and a finished match can stop them.
    _effects.Update(tick, _view.Traps, _view.IsFinished);
    // Rebuilt every frame so that only trap ids still bursting on this tick survive the
    // intersection with _sprung below.
    _bursting.Clear();
    foreach (var burst in _effects.Bursts)
    {
      TrapLayer.PaintBurst(Engine.Target, _ring, burst, tick);
      _bursting.Add(burst.Trap.Id);
      // Counted once per trap, and handed to the particle layer when there is one.
      if (_sprung.Add(burst.Trap.Id))
      {
        Detonations++;
        var layer = _particles?.Invoke();
        if (layer is not null)
        {
          var (name, tint) = SpringEffect(burst.Trap.Kind);
          // The effect size is floored at 0.6 m. The seed comes from the id alone, so it is the
          // same on every client and frame. Id 0 still gets seed 1, and the uint product wraps
          // rather than failing.
          layer.Play(name, burst.Trap.X, burst.Trap.Z, tint,
              MathF.Max(0.6f, burst.Trap.RadiusMeters),
              0f, (uint)burst.Trap.Id * 2654435761u + 1);
        }
      }
    }
    // Forget traps whose burst is no longer playing.
    _sprung.IntersectWith(_bursting);

    foreach (var trap in _view.Traps)
    {
      var armed = tick >= trap.ArmedAtTick;
      var color = !trap.Telegraph ? HiddenColor
          : armed ? ArmedColor : ArmingColor;
      // An arming trap shows a ring still closing in on its radius.
      var armT = Math.Clamp(Math.Max(0, trap.ArmedAtTick - tick) / 50f, 0f, 1f);
      // Arming ring scale is 1 + 1.4 × (ticks left ÷ 50), capped at 50 ticks. With 25 ticks left
      // it draws at 1.7× the radius, with 50 or more at 2.4×, and from ArmedAtTick on at exactly
      // the radius.
      var radius = armed ? trap.RadiusMeters : trap.RadiusMeters * (1f + 1.4f * armT);
      // White keeps the art's own colours for a telegraphed trap.
      DrawTrapArt(trap.Kind, trap.X, trap.Z, trap.RadiusMeters,
          trap.Telegraph ? Color.White : HiddenColor);
      DrawRing(trap.X, trap.Z, radius, color, armed);
    }

    // Ghost under the cursor while a trap is selected.
    if (!_view.IsFinished && _view.TrapGhostRadius > 0f)
    {
      var (cx, cz) = _view.Cursor;
      var slot = _view.SelectedPaletteIndex;
      // An out-of-range slot costs 0, so the budget check cannot fail it.
      var cost = slot >= 0 && slot < _view.TrapPaletteCosts.Count
          ? _view.TrapPaletteCosts[slot] : 0;
      // MaxLiveTraps of zero or less means no cap on live traps.
      var valid = _view.IsMasterSeat
          && _view.MatchPhase is not (MatchPhase.Lobby or MatchPhase.Countdown)
          && _view.Arena.Contains(cx, cz, 0f) && cost <= _view.LiveBudget
          && (_view.MaxLiveTraps <= 0 || _view.Traps.Count < _view.MaxLiveTraps);
      // Art is drawn only for a slot inside the palette; the ring is drawn regardless.
      if (slot >= 0 && slot < _view.TrapPalette.Count)
        DrawTrapArt(_view.TrapPalette[slot], cx, cz, _view.TrapGhostRadius,
            valid ? GhostColor : InvalidGhostColor);
      DrawRing(cx, cz, _view.TrapGhostRadius,
          valid ? GhostColor : InvalidGhostColor, false);
    }
  }

  private void DrawTrapArt(string kind, float worldX, float worldZ,
      float radiusMetres, Color tint)
  {
    if (_artCatalog is null || _trapSprite is null
        || !_artCatalog.TryTrap(kind, out var part))
      return;
    // Never under 18 px across, and 10% wider than the ring.
    var diameter = MathF.Max(18f, WorldView.ToPixels(radiusMetres) * 2f * 1.1f);
    var center = WorldView.ToScreen(worldX, worldZ);
    // One sprite is shared by every trap and the ghost, so every property is set again on each
    // call.
    _trapSprite.TextureRect = part.Source;
    _trapSprite.Origin = new Vector2f(part.Width * 0.5f, part.Height * 0.5f);
    _trapSprite.Position = center;
    _trapSprite.Scale = new Vector2f(diameter / part.Width, diameter / part.Height);
    _trapSprite.Rotation = 0f;
    _trapSprite.Color = tint;
    Engine.Target.Draw(_trapSprite);
  }

  /// <summary>
  /// The particle effect for a sprung trap kind, with a tint that matches its
  /// art: ice mist for the slow field, dust and stone for the falls, steel for
  /// the spike, and an orange burst otherwise.
  /// </summary>
  internal static (string Name, (byte R, byte G, byte B) Tint) SpringEffect(string kind)
    => kind.ToLowerInvariant() switch
    {
      "slowfield" => ("cloud", (173, 235, 255)),
      "deadfall" or "portcullis" => ("burst", (236, 204, 150)),
      "spike" or "caltrops" => ("burst", (226, 232, 244)),
      _ => ("burst", (255, 174, 84)),
    };

  internal static void PaintBurst(RenderTarget target, CircleShape ring,
      TrapBurst burst, int tick)
  {
    // A burst lasts 18 ticks. At 9 ticks t = 0.5, so the ring is 0.8× the trap radius with alpha
    // 110. From 18 ticks on it stays at 1.15× with alpha 0.
    var t = Math.Clamp((tick - burst.Tick) / (float)TrapEffectTimeline.DurationTicks, 0f, 1f);
    var radius = WorldView.ToPixels(burst.Trap.RadiusMeters * (0.45f + 0.7f * t));
    var alpha = (byte)(220 * (1f - t));
    // Origin at (r, r) centres the circle on the trap.
    ring.Radius = radius;
    ring.Origin = new Vector2f(radius, radius);
    ring.Position = WorldView.ToScreen(burst.Trap.X, burst.Trap.Z);
    // Only the first quarter of the burst (under 4.5 ticks) is filled, at a third of the outline
    // alpha.
    ring.FillColor = t < 0.25f
        ? new Color(255, 174, 84, (byte)(alpha / 3)) : Color.Transparent;
    ring.OutlineThickness = 2f;
    ring.OutlineColor = new Color(255, 174, 84, alpha);
    target.Draw(ring);
  }

  private void DrawRing(float worldX, float worldZ, float radiusMetres,
      Color color, bool filled)
  {
    var radius = WorldView.ToPixels(radiusMetres);
    var center = WorldView.ToScreen(worldX, worldZ);
    _ring.Radius = radius;
    _ring.Origin = new Vector2f(radius, radius);
    _ring.Position = center;
    // A filled ring keeps the colour's RGB at a fixed alpha of 70.
    _ring.FillColor = filled
        ? new Color(color.R, color.G, color.B, 70) : Color.Transparent;
    _ring.OutlineThickness = 2f;
    _ring.OutlineColor = color;
    Engine.Target.Draw(_ring);
  }
}
