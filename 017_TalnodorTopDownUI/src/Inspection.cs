/*
 * Tracks which unit is selected and hovered from per-frame pointer updates, and which unit the
 * camera follows. Synchronize runs Dismiss only when the epoch value changes. Hover lingers
 * briefly after the pointer leaves a unit, and longer if the pointer stays near where it last hit
 * one.
 */
using System.Numerics;

namespace Talnodor.TopDown.UI;
public sealed partial class InspectionState
{
    public UnitKey? Selected{get;private set;}
    public UnitKey? Hovered{get;private set;}
    long? _epoch;Vector2 _rest;float _absence;
    public const float HoverGraceSeconds=.30f;
    public const float DepartureSeconds=.14f;
    public bool Synchronize(long epoch){if(_epoch==epoch)return false;_epoch=epoch;Dismiss();return true;}
    /// <summary>
    /// The score is squared distance to the body centre divided by body area (at least 1), so
    /// larger bodies win close calls. For example, at distance 10 a 10x10 body scores 1 and a 20x20
    /// body scores 0.25. Ties go to Local false, then Kind in ordinal order, then Id.
    /// </summary>
    public static UnitPresentation? Pick(IEnumerable<UnitPresentation>units,Vector2 point)=>units.Where(u=>u.Alive&&u.Body.Contains(point))
        .OrderBy(u=>Vector2.DistanceSquared(u.Body.Center,point)/Math.Max(1,u.Body.Width*u.Body.Height)).ThenBy(u=>u.Local)
        .ThenBy(u=>u.Key.Kind,StringComparer.Ordinal).ThenBy(u=>u.Key.Id).FirstOrDefault();
    public void Update(IReadOnlyList<UnitPresentation>units,Vector2 point,float seconds,bool blocked,float scale=1)
    {
        if(Selected is UnitKey s&&!units.Any(u=>u.Key==s&&u.Alive))Selected=null;
        if(blocked){Hovered=null;_absence=0;return;}
        if(Pick(units,point)is{} target){Hovered=target.Key;_rest=point;_absence=0;return;}
        // Frame time is clamped to 0–0.25 and non-finite values add nothing, so one long frame
        // cannot end a hover at once.
        _absence+=float.IsFinite(seconds)?Math.Clamp(seconds,0,.25f):0;
        var hoverable=Hovered is UnitKey h&&units.Any(u=>u.Key==h&&u.Alive);
        // Within 12 scaled units of the last hit point, hover lasts 0.44s (grace plus departure).
        // Elsewhere it lasts 0.14s.
        var grace=Vector2.DistanceSquared(point,_rest)<=144f*scale*scale?HoverGraceSeconds:0;
        if(!hoverable||_absence>=grace+DepartureSeconds)Hovered=null;
    }
    /// <summary>
    /// Selecting the key already selected toggles the selection off.
    /// </summary>
    public void Select(UnitKey? key)=>Selected=Selected==key?null:key;
}
public sealed class CameraFollowState
{
    public UnitKey? Target{get;private set;}
    /// <summary>
    /// Masters may follow any living unit; others only living allies, and only once their own unit
    /// is dead.
    /// </summary>
    public static bool CanFollow(UnitPresentation unit,bool master,bool localAlive)=>unit.Alive&&(master||(!localAlive&&unit.Ally));
    public bool Follow(UnitPresentation unit,bool master,bool localAlive)
    {
        if(!CanFollow(unit,master,localAlive))return false;
        Target=unit.Key;
        return true;
    }
    public void Reset()=>Target=null;
    public UnitPresentation? Resolve(IReadOnlyList<UnitPresentation>units,bool master,bool localAlive,bool manualPan)
    {
        var unit=units.FirstOrDefault(u=>u.Key==Target);
        // Manual panning, or a target that is gone or no longer followable, drops the follow.
        if(manualPan||unit is null||!CanFollow(unit,master,localAlive)){Reset();return null;}
        return unit;
    }
}
