using System;
using TalvoVia;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Core;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using SFML.Graphics;
using System.IO;

namespace Galtarex.Game;

/// <summary>
/// The arena renderer, fed every frame from the authoritative snapshot. Nothing here is stored
/// on the surface; the room server is the record, and this draws it.
///
/// The generic floor/wall layers live in `Talnodor.TopDown.ElvoLin` (see
/// <c>AldetoArenaSurface</c>); only the game-specific theme mapping stays here.
/// </summary>
public sealed class ArenaLayer : AldetoArenaSurface
{
    /// <summary>
    /// TryLoad yields null when the catalog can't be loaded; every scenario then renders with the
    /// limestone floor.
    /// </summary>
    private static readonly WorldArtCatalog? Catalog = WorldArtCatalog.TryLoad(
        Path.Combine(AppContext.BaseDirectory, Assets.Root, Assets.DataFolderName, "world-art.json"));

    /// <summary>
    /// Each delegate re-reads the view on every call, so the base always sees the current snapshot.
    /// Left and top are centre minus half extent: CenterX 0, HalfExtentX 500 gives left -500.
    /// </summary>
    public ArenaLayer(IMatchView view) : base(
        () => view.ArenaLayout,
        () => view.Snapshot,
        () => new SurfaceRect(
            view.Arena.CenterX - view.Arena.HalfExtentX,
            view.Arena.CenterZ - view.Arena.HalfExtentZ,
            view.Arena.Width, view.Arena.Depth),
        () =>
        {
            // A missing catalog or an unresolved key becomes "neutral", which has no arm below and
            // falls to limestone.
            var scenarioTheme = Catalog?.ThemeKeyFor(view.ScenarioId, view.ScenarioTheme) ?? "neutral";
            return scenarioTheme switch
            {
                "fortress" => "slate",
                "crossroads" => "moss",
                "foundry" => "basalt",
                _ => "limestone"
            };
        },
        32f, true)
    {
    }
}
