/*
 * Tracks which unit the pointer hovers and which is selected, letting hover linger briefly after
 * the pointer leaves a unit. It also decides when the camera may follow a unit, and provides
 * paging ranges, a centered window layout and width-fitted text. Update should run each frame with
 * the current units so dead or missing keys are cleared.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace Talnodor.TopDown.UI;
public sealed partial class InspectionState
{
    long? _epoch;
    public const float HoverGraceSeconds=.30f, DepartureSeconds=.14f;
    Vector2 _rest;
    float _absence;
    /// <summary>
    /// Returns true only when the epoch differs from the stored one, including the first call, and
    /// then clears selection and hover.
    /// </summary>
    public bool Synchronize(long epoch){if(_epoch==epoch)return false;_epoch=epoch;Dismiss();return true;}
    public UnitKey? Selected { get; private set; }
    public UnitKey? Hovered { get; private set; }
    /// <summary>
    /// Among live units whose body contains the point, ranks by squared distance to center divided
    /// by area (area floored at 1). At distance 10 a 10x10 body scores 1 and a 20x20 body 0.25, so
    /// the larger wins. Local, kind and id break ties deterministically.
    /// </summary>
    public static UnitPresentation? Pick(IEnumerable<UnitPresentation> units,Vector2 point)
=>units.Where(u=>u.Alive&&u.Body.Contains(point))
 .OrderBy(u=>Vector2.DistanceSquared(u.Body.Center,point)/MathF.Max(1,u.Body.Width*u.Body.Height))
 .ThenBy(u=>u.Local).ThenBy(u=>u.Key.Kind,StringComparer.Ordinal).ThenBy(u=>u.Key.Id).FirstOrDefault();
    public void Update(IReadOnlyList<UnitPresentation> units,Vector2 point,float seconds,bool blocked,float scale=1)
    {
        // Selection is dropped even when input is blocked.
        if(Selected is {} selected&&!units.Any(u=>u.Key==selected&&u.Alive))Selected=null;
        if(blocked){Hovered=null;_absence=0;return;}
        var hit=Pick(units,point);
        if(hit!=null){Hovered=hit.Key;_rest=point;_absence=0;return;}
        // Each call adds at most 0.25 s and ignores non-finite values, so one long frame cannot
        // skip the grace period.
        _absence+=float.IsFinite(seconds)?Math.Clamp(seconds,0,.25F):0;
        bool hoverable=Hovered is {} h&&units.Any(u=>u.Key==h&&u.Alive);
        // Within 12 units of the last hit point (radius 24 at scale 2), hover survives 0.44 s of
        // absence; farther away, 0.14 s.
        float grace=Vector2.DistanceSquared(point,_rest)<=144*scale*scale?HoverGraceSeconds:0;
        if(!hoverable||_absence>=grace+DepartureSeconds)Hovered=null;
    }
    /// <summary>
    /// Toggles: choosing the selected key again, or passing null, clears the selection.
    /// </summary>
    public void Select(UnitKey? key)=>Selected=key==Selected?null:key;
    /// <summary>
    /// Drops selection and hover; true only when a selection was dropped, so a mere hover never
    /// swallows the key that asked for it.
    /// </summary>
    public bool Dismiss(){var had=Selected!=null;Selected=null;Hovered=null;_absence=0;return had;}
}
public sealed class CameraFollowState
{
    /// <summary>
    /// Needs a live unit, and either master rights or a dead local unit with an allied target.
    /// </summary>
    public static bool CanFollow(UnitPresentation unit,bool master,bool localAlive)=>unit.Alive&&(master||(!localAlive&&unit.Ally));
    public bool Follow(UnitPresentation unit,bool master,bool localAlive){if(!CanFollow(unit,master,localAlive))return false;Target=unit.Key;return true;}
    public void Reset()=>Target=null;
    /// <summary>
    /// Clears the target and returns null on manual pan, or when the target is missing or no longer
    /// followable.
    /// </summary>
    public UnitPresentation? Resolve(IReadOnlyList<UnitPresentation> units,bool master,bool localAlive,bool manualPan)
    {var unit=units.FirstOrDefault(u=>u.Key==Target);if(manualPan||unit==null||!CanFollow(unit,master,localAlive)){Reset();return null;}return unit;}
    public UnitKey? Target { get; private set; }
}
public static class Paging
{
    /// <summary>
    /// Ceiling division with a minimum of one page: 10 items at 4 per page gives 3.
    /// </summary>
    public static int PageCount(int items,int perPage)=>perPage>0&&items>0?(items+perPage-1)/perPage:1;
    public static int Clamp(int page,int pageCount)=>Math.Clamp(page,0,Math.Max(0,pageCount-1));
    public static (int First,int Count)Range(int page,int perPage,int items)
    {if(perPage<=0||items<=0)return(0,0);int first=Clamp(page,PageCount(items,perPage))*perPage;return(first,Math.Min(perPage,items-first));}
    public static int Turn(int page,int step,int pageCount)=>Clamp(Clamp(page,pageCount)+step,pageCount);
    /// <summary>
    /// Negative indices map to page 0.
    /// </summary>
    public static int PageOf(int index,int perPage)=>perPage>0&&index>0?index/perPage:0;
}
public readonly record struct UiWindowLayout(UiRect Bounds,UiRect Header,UiRect Body,UiRect Footer)
{
    public static UiWindowLayout Centered(Vector2 viewport,Vector2 desired,float footerHeight=44)
    {
        // Keeps the window at least 1 and leaves a 12-unit margin on each side of the viewport.
        float width=Math.Clamp(desired.X,1,Math.Max(1,viewport.X-24)), height=Math.Clamp(desired.Y,1,Math.Max(1,viewport.Y-24));
        float x=Math.Max(0,(viewport.X-width)/2F), y=Math.Max(0,(viewport.Y-height)/2F);
        // The inset is at most 24 or a quarter of the smaller side. The body takes the remaining
        // height less an 8-unit gap, floored at 0.
        float inset=Math.Min(24,Math.Min(width,height)/4F);
        float innerW=Math.Max(0,width-inset*2), header=Math.Min(44,Math.Max(0,height-inset*2));
        float footH=Math.Clamp(footerHeight,0,Math.Max(0,height-inset*2-header));
        float bodyY=y+inset+header; float footY=y+height-inset-footH;
        return new(new(x,y,width,height),new(x+inset,y+inset,innerW,header),new(x+inset,bodyY,innerW,Math.Max(0,footY-y-inset-header-8)),new(x+inset,footY,innerW,footH));
    }
}
public static class MeasuredText
{
    public static string Ellipsize(string text,float width,Func<string,float> measure)
    {
        // Binary search over text-element boundaries finds the longest prefix that fits once
        // trimmed and given an ellipsis.
        if(string.IsNullOrEmpty(text)||measure(text)<=width)return text;
        if(width<=0||measure("…")>width)return string.Empty;
        var parts=System.Globalization.StringInfo.ParseCombiningCharacters(text);
        int lo=0,hi=parts.Length;
        while(lo<hi)
        {
            // Rounding up guarantees progress when lo=mid.
            int mid=(lo+hi+1) / 2;
            string candidate=text[..(mid==parts.Length?text.Length:parts[mid])].TrimEnd()+"…";
            if(measure(candidate)<=width)lo=mid;else hi=mid-1;
        }
        return text[..(lo==parts.Length?text.Length:parts[lo])].TrimEnd()+"…";
    }
    public static string Wrap(string text,float width,Func<string,float> measure)
    {
        if(string.IsNullOrEmpty(text)||width<=0)return text;
        var lines=new List<string>();
        // Wraps words greedily, breaking a word that will not fit by text elements. Repeated
        // spaces collapse, and empty paragraphs stay as empty lines.
        foreach(string paragraph in text.Replace("\r","").Split('\n'))
        {
            string line="";
            foreach(string word in paragraph.Split(' ',StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate=line.Length==0?word:$"{line} {word}";
                if(measure(candidate)<=width){line=candidate;continue;}
                if(line.Length>0){lines.Add(line);line="";}
                var atoms=System.Globalization.StringInfo.GetTextElementEnumerator(word);
                while(atoms.MoveNext())
                {
                    string atom=atoms.GetTextElement();
                    if(line.Length>0&&measure(line+atom)>width){lines.Add(line);line="";}
                    line+=atom;
                }
            }
            lines.Add(line);
        }
        return string.Join('\n',lines);
    }
}
