/*
 * Layout helpers for a clamped 0–1 ratio, tooltip placement inside an 8-unit viewport margin, and
 * popup placement that avoids protected regions.
 */
using System.Numerics;

namespace Talnodor.TopDown.UI;

public static class UiLayout
{
    public static float Fraction(float value,float maximum)=> !float.IsFinite(value) || !float.IsFinite(maximum) || maximum<=0 ? 0 : Math.Clamp(value/maximum,0,1);
    public static UiRect Tooltip(UiRect anchor,Vector2 measured,Vector2 viewport)
    {
        // Size is capped at viewport minus 16 so both margins fit.
        float w=Math.Clamp(measured.X,1,Math.Max(1,viewport.X-16)), h=Math.Clamp(measured.Y,1,Math.Max(1,viewport.Y-16));
        // The tooltip prefers sitting 8 below the anchor and flips above it when it would pass the
        // bottom margin.
        float y=anchor.Bottom+8; if(y+h>viewport.Y-8) y=anchor.Y-h-8;
        return new(Math.Clamp(anchor.X,8,Math.Max(8,viewport.X-w-8)),Math.Clamp(y,8,Math.Max(8,viewport.Y-h-8)),w,h);
    }
    public static bool TryPlace(Vector2 anchor,Vector2 size,UiRect viewport,IReadOnlyList<UiRect> protectedRegions,out UiRect result)
    {
        // The candidates are centred above the anchor, then 32 higher, left and right. The first
        // that fits the viewport and touches no protected region wins.
        foreach(var c in new[]{new Vector2(0,0),new Vector2(0,-32),new Vector2(-32,0),new Vector2(32,0)})
        {
            var r=new UiRect(anchor.X-size.X/2+c.X,anchor.Y-size.Y-12+c.Y,size.X,size.Y);
            if(r.X>=viewport.X&&r.Y>=viewport.Y&&r.Right<=viewport.Right&&r.Bottom<=viewport.Bottom&&!protectedRegions.Any(r.Intersects)) {result=r;return true;}
        }
        result=default;return false;
    }
}
