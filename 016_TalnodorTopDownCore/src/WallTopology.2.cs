/*
 * Cuts wall rectangles into a grid along every edge and assigns each cell a material unless an
 * opening covers it. Each filled cell is returned with masks of matching neighbours and corners.
 */
using System.Numerics;
namespace Talnodor.TopDown.Core;

/// <summary>Builds shared, seamless wall edges without letting a settlement layout own dimensional topology.</summary>
public static class WallTopology {
	public static IReadOnlyList<WallSurfaceCell> Build(IEnumerable<WallSurfaceBlock> blocks,IEnumerable<SurfaceRect>? openings=null) {
		var walls=blocks.ToArray();var apertures=openings?.ToArray()??[];
		if(walls.Any(w=>!w.Bounds.Valid||string.IsNullOrWhiteSpace(w.Material))||apertures.Any(h=>!h.Valid))throw new ArgumentException("Wall surfaces require finite positive rectangles and a material.");
		if(walls.Length==0)return [];

		var bounds=walls.Select(w=>w.Bounds).Concat(apertures).ToArray();
		// Using every distinct edge as a grid line makes each cell lie wholly inside or wholly
		// outside every rectangle.
		var xs=bounds.SelectMany(r=>new[]{r.X,r.Right}).Distinct().Order().ToArray();
		var ys=bounds.SelectMany(r=>new[]{r.Y,r.Bottom}).Distinct().Order().ToArray();
		var cells=new string?[xs.Length-1,ys.Length-1];
		for(int y=0;y<ys.Length-1;y++)for(int x=0;x<xs.Length-1;x++) {
			float cx=(xs[x]+xs[x+1])/2f,cy=(ys[y]+ys[y+1])/2f;
			// Openings override walls, and among overlapping walls the first one listed supplies
			// the material.
			if(apertures.Any(h=>h.Contains(cx,cy)))continue;
			foreach(var wall in walls)
				if(wall.Bounds.Contains(cx,cy)) {cells[x,y]=wall.Material;break;}
		}

		var result=new List<WallSurfaceCell>();
		for(int y=0;y<ys.Length-1;y++)for(int x=0;x<xs.Length-1;x++) {
			var material=cells[x,y];if(material is null)continue;
			bool Same(int dx,int dy)=>x+dx>=0&&x+dx<xs.Length-1&&y+dy>=0&&y+dy<ys.Length-1&&cells[x+dx,y+dy]==material;
			// Bits 1, 2, 4 and 8 mark matching material at y−1, x+1, y+1 and x−1, and cells past
			// the grid never match.
			int exposure=(Same(0,-1)?1:0)|(Same(1,0)?2:0)|(Same(0,1)?4:0)|(Same(-1,0)?8:0);
			// A corner bit needs both adjoining sides to match while the diagonal does not; for
			// example, exposure 9 with a differing cell at x−1, y−1 sets bit 1.
			int convex=((exposure&0b1001)==0b1001&&!Same(-1,-1)?1:0)|((exposure&0b0011)==0b0011&&!Same(1,-1)?2:0)|((exposure&0b0110)==0b0110&&!Same(1,1)?4:0)|((exposure&0b1100)==0b1100&&!Same(-1,1)?8:0);
			result.Add(new(new SurfaceRect(xs[x],ys[y],xs[x+1]-xs[x],ys[y+1]-ys[y]),material,exposure,convex));
		}
		return result;
	}
}
