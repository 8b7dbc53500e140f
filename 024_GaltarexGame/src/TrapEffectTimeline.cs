/*
 * TrapLayer draws the server's trap snapshot every frame. It first feeds the tick, trap list and
 * finished flag to a TrapEffectTimeline, then paints each live burst as an expanding, fading ring.
 * Next it draws each trap's art with a ring whose color and size follow its telegraph and arming
 * state, and last a placement ghost at the cursor. The timeline remembers the previous snapshot's
 * traps by id and turns a trap that vanished inside its armed window into a burst lasting
 * DurationTicks. A backward tick or a finished match wipes that memory, so no burst fires.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Galtarex.Net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galtarex.Game;

/// <summary>A short-lived impact effect created when a live trap leaves the snapshot
/// normally. Because the trap carries its final server radius, the presentation cannot
/// silently drift away from the simulation constants.</summary>
public readonly record struct TrapBurst(TrapView Trap, int Tick);

/// <summary>Detects normal trap removal between training snapshots. Repeated snapshots and
/// backward server resets replace the set without triggering an effect.</summary>
public sealed class TrapEffectTimeline
{
    public const int DurationTicks = 18;

    /// <summary>
    /// Traps from the last processed snapshot, keyed by id; a key missing from _current marks a
    /// removal.
    /// </summary>
    private readonly Dictionary<int, TrapView> _previous = [];
    private readonly HashSet<int> _current = [];
    private readonly List<TrapBurst> _bursts = [];
    /// <summary>
    /// Starts at -1 so the first update, at any tick of 0 or more, is never taken for a repeat.
    /// </summary>
    private int _lastTick = -1;

    public IReadOnlyList<TrapBurst> Bursts => _bursts;

    public void Update(int tick, IReadOnlyList<TrapView> traps, bool finished)
    {
        // A snapshot drawn again over several frames changes nothing, so it is skipped; a finished
        // flag still passes through so the clearing below runs.
        if (tick == _lastTick && !finished)
        {
            return;
        }

        // After a server reset, traps missing from the new snapshot were not triggered, so history
        // and bursts are dropped instead of compared.
        if (tick < _lastTick || finished)
        {
            _previous.Clear();
            _bursts.Clear();
        }
        _lastTick = tick;
        // A burst made at tick 100 is dropped at tick 118, when 118 - 100 reaches 18.
        _bursts.RemoveAll(burst => tick - burst.Tick >= DurationTicks);

        _current.Clear();
        foreach (TrapView trap in traps)
        {
            _current.Add(trap.Id);
        }

        if (!finished)
        {
            foreach (TrapView trap in _previous.Values)
            {
                // A trap gone before ArmedAtTick was never live and one gone at or after
                // ExpiresAtTick simply expired, so only removals inside the armed window burst.
                if (!_current.Contains(trap.Id) && tick >= trap.ArmedAtTick && tick < trap.ExpiresAtTick)
                {
                    _bursts.Add(new TrapBurst(trap, tick));
                }
            }
        }

        _previous.Clear();
        // When finished, _previous stays empty, so the next update has nothing to compare and
        // cannot burst.
        if (!finished)
        {
            foreach (TrapView trap in traps)
            {
                _previous[trap.Id] = trap;
            }
        }
    }
}

/// <summary>Presents the server's live trap snapshot without recreating trap rules on the
/// client: arming/hidden/armed state and final impact radius are copied from TrapView.</summary>
public sealed class TrapLayer : GameObject
{
    private static readonly Color ArmingColor = new(255, 196, 96, 150);
    private static readonly Color ArmedColor = new(255, 96, 84, 190);
    private static readonly Color HiddenColor = new(140, 110, 200, 110);
    private static readonly Color GhostColor = new(160, 200, 255, 90);
    private static readonly Color InvalidGhostColor = new(255, 92, 104, 130);

    private readonly IMatchView _view;
    private readonly WorldArtCatalog? _artCatalog;
    private readonly Sprite? _trapSprite;
    private readonly TrapEffectTimeline _effects = new();
    /// <summary>
    /// One ring shape is reused for every trap, ghost and burst, so each draw resets all its
    /// properties.
    /// </summary>
    private readonly CircleShape _ring = new(1f);

    public TrapLayer(IMatchView view) : base("", false)
    {
        _view = view;
        Depth = 500;
        // Art is optional: without the catalog or its atlas file, _trapSprite stays null,
        // DrawTrapArt returns early and only rings are drawn.
        var artPath = Path.Combine(AppContext.BaseDirectory, Assets.Root, Assets.DataFolderName, "world-art.json");
        _artCatalog = WorldArtCatalog.TryLoad(artPath);
        if (_artCatalog != null
            && File.Exists(Path.Combine(AppContext.BaseDirectory, Assets.Root, Assets.ImagesFolderName, _artCatalog.Atlas)))
        {
            _trapSprite = Global.GetSprite(_artCatalog.Atlas);
            _trapSprite.Texture.Smooth = true;
        }
    }

    public override void Draw()
    {
        int tick = _view.CurrentTick;
        _effects.Update(tick, _view.Traps, _view.IsFinished);
        foreach (TrapBurst burst in _effects.Bursts)
        {
            PaintBurst(Engine.Target, _ring, burst, tick);
        }
        foreach (TrapView trap in _view.Traps)
        {
            bool armed = tick >= trap.ArmedAtTick;
            Color color = !trap.Telegraph ? HiddenColor : armed ? ArmedColor : ArmingColor;
            // Example: ArmedAtTick 120 at tick 95 gives 25 / 50 = 0.5, so the ring is 1.7 times
            // the radius and shrinks to the true radius at arming; 50 or more ticks out it is 2.4
            // times.
            float progress = Math.Clamp(Math.Max(0, trap.ArmedAtTick - tick) / 50f, 0f, 1f);
            float radius = armed ? trap.RadiusMeters : trap.RadiusMeters * (1f + 1.4f * progress);
            DrawTrapArt(trap.Kind, trap.X, trap.Z, trap.RadiusMeters, trap.Telegraph
                ? Color.White
                : HiddenColor);
            DrawRing(trap.X, trap.Z, radius, color, armed);
        }

        // Show a placement ghost, tinted by whether this client could place it under the latest snapshot.
        if (!_view.IsFinished && _view.TrapGhostRadius > 0f)
        {
            (float ghostX, float ghostZ) = _view.Cursor;
            int selected = _view.SelectedPaletteIndex;
            // An out-of-range selection counts as cost 0 and draws no ghost art, only the ring.
            int cost = selected >= 0 && selected < _view.TrapPaletteCosts.Count ? _view.TrapPaletteCosts[selected] : 0;
            // A MaxLiveTraps of zero or less means no cap on live traps.
            bool canPlace = _view.IsMasterSeat
                && _view.MatchPhase is not (Galtarex.Contracts.MatchPhase.Attack or Galtarex.Contracts.MatchPhase.Buildup)
                && _view.Arena.Contains(ghostX, ghostZ)
                && cost <= _view.LiveBudget
                && (_view.MaxLiveTraps <= 0 || _view.Traps.Count < _view.MaxLiveTraps);
            if (selected >= 0 && selected < _view.TrapPalette.Count)
            {
                DrawTrapArt(_view.TrapPalette[selected], ghostX, ghostZ, _view.TrapGhostRadius, canPlace ? GhostColor : InvalidGhostColor);
            }
            DrawRing(ghostX, ghostZ, _view.TrapGhostRadius, canPlace ? GhostColor : InvalidGhostColor, false);
        }
    }

    private void DrawTrapArt(string kind, float worldX, float worldZ, float radiusMetres, Color tint)
    {
        if (_artCatalog is null || _trapSprite is null || !_artCatalog.TryTrap(kind, out WorldArtPart part))
        {
            return;
        }
        // The art is 10% wider than the ring, with an 18-pixel minimum so small traps stay
        // visible.
        float diameter = MathF.Max(18f, WorldView.ToPixels(radiusMetres) * 2f * 1.1f);
        Vector2f screen = WorldView.ToScreen(worldX, worldZ);
        _trapSprite.TextureRect = part.Source;
        _trapSprite.Origin = new Vector2f(part.Width * 0.5f, part.Height * 0.5f);
        _trapSprite.Position = screen;
        _trapSprite.Scale = new Vector2f(diameter / part.Width, diameter / part.Height);
        _trapSprite.Rotation = 0f;
        _trapSprite.Color = tint;
        Engine.Target.Draw(_trapSprite);
    }

    internal static void PaintBurst(RenderTarget target, CircleShape ring, TrapBurst burst, int tick)
    {
        // Example: 9 of 18 ticks gives progress 0.5, radius 0.8 times the trap radius and alpha
        // 110; the fill shows only in the first quarter, at a third of that alpha.
        float progress = Math.Clamp((tick - burst.Tick) / (float)TrapEffectTimeline.DurationTicks, 0f, 1f);
        float radius = WorldView.ToPixels(burst.Trap.RadiusMeters * (0.45f + progress * 0.7f));
        byte alpha = (byte)(220f * (1f - progress));
        ring.Radius = radius;
        ring.Origin = new Vector2f(radius, radius);
        ring.Position = WorldView.ToScreen(burst.Trap.X, burst.Trap.Z);
        ring.FillColor = progress < 0.25f
            ? new Color(255, 174, 84, (byte)(alpha / 3))
            : Color.Transparent;
        ring.OutlineThickness = 2f;
        ring.OutlineColor = new Color(255, 174, 84, alpha);
        target.Draw(ring);
    }

    private void DrawRing(float worldX, float worldZ, float radiusMetres, Color color, bool filled)
    {
        float radius = WorldView.ToPixels(radiusMetres);
        Vector2f center = WorldView.ToScreen(worldX, worldZ);
        _ring.Radius = radius;
        _ring.Origin = new Vector2f(radius, radius);
        _ring.Position = center;
        // Only armed traps get a fill, at a fixed alpha of 70 whatever the outline's alpha.
        _ring.FillColor = filled ? new Color(color.R, color.G, color.B, 70) : Color.Transparent;
        _ring.OutlineThickness = 2f;
        _ring.OutlineColor = color;
        Engine.Target.Draw(_ring);
    }
}
