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
    private readonly IMatchView _view;
    private readonly HashSet<int> _launched=[];
    private int _playerArrows, _monsterArrows;

    public UnitRenderDiagnostics Diagnostics=>_actors.Diagnostics;
    /// <summary>The skill effects this layer draws.</summary>
    public SkillEffectLayer Effects=>_actors.Effects;
    /// <summary>How each player grip resolved this frame.</summary>
    public GripTally Grips=>_actors.Grips;
    /// <summary>Own-attack cues drawn so far, and the swing cues among them.</summary>
    public (int Attack,int AttackFrames) AttackCueFrames=>(_actors.AttackCuesDrawn,_actors.AttackSwingCuesDrawn);
    /// <summary>Projectiles seen leaving players and monsters so far.</summary>
    public (int Player,int Monster) ArrowLaunches=>(_playerArrows,_monsterArrows);

    public UnitLayer(IMatchView view,string? rigOverridePath=null,Talnodor.TopDown.Talnodor.UI.UnitInspection? inspection=null):base("",false){
        Depth=0;
        _view=view;
        // The scene factory reads the view on every call, so each frame sees the current snapshot
        // and arena; the inspection's hover and selection are marked on the drawn actors.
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
                view.LiveBossCreatureId){
                Hovered=InspectionSource.Actor(inspection?.State.Hovered),
                Selected=InspectionSource.Actor(inspection?.State.Selected)},
            new RigUnitPainter(RigSet.All,rigOverridePath),
            new UnitPresentationProfile{PlayerKit="challenger",FriendlyTeam=0,HostileTeam=1},
            null,
            true);
    }
    public override void Draw(){
        if(_view.Snapshot is {} snapshot)
            foreach(var projectile in snapshot.Projectiles)
                if(_launched.Add(projectile.ProjectileId)){
                    if(projectile.SourceKind==BrileTec.Shared.Combat.DamageSourceKind.Player)_playerArrows++;
                    else _monsterArrows++;
                }
        _actors.Draw(Engine);
    }
}
