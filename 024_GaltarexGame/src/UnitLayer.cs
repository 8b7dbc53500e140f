using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Talnodor;
using TalvoVia;

namespace Galtarex.Game;

/// <summary>
/// Draws creatures through ElvoLin.
/// </summary>
public sealed class UnitLayer:GameObject{
    private readonly SnapshotActorLayer _actors;

    public UnitRenderDiagnostics Diagnostics=>_actors.Diagnostics;

    public UnitLayer(IMatchView view,string? rigOverridePath=null):base("",false){
        Depth=0;
        // The scene factory reads the view on every call, so each frame sees the current snapshot
        // and arena.
        _actors=new SnapshotActorLayer(
            ()=>new SnapshotScene(
                view.Snapshot,
                view.Timeline,
                new SurfaceRect(
                    view.Arena.CenterX-view.Arena.HalfExtentX-6,
                    view.Arena.CenterZ-view.Arena.HalfExtentZ-6,
                    view.Arena.Width+12,
                    view.Arena.Depth+12),
                view.SeatId,
                view.PossessedEntityId,
                view.LiveBossCreatureId),
            new RigUnitPainter(RigSet.All,rigOverridePath),
            new UnitPresentationProfile{PlayerKit="challenger",FriendlyTeam=0,HostileTeam=1},
            null,
            true);
    }
    public override void Draw()=>_actors.Draw(Engine);
}
